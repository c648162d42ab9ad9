using BravelyAccountGtk;
using Gdk;
using Gtk;

namespace GALVORIX.Gtk;

/// <summary>
/// Shared shell for the chooser and expiry screens: widths, CSS names, and the two reusable
/// builders. Layout lives here so the screens differ only in their content, never in chrome.
/// </summary>
internal static class GalvorixChooserChrome
{
    public const int ColumnWidth = 460;
    public const int IconPixelSize = 56;

    public const string DoorClass = "money-door";
    public const string PrimaryDoorClass = "money-door-primary";
    public const string SecondaryDoorClass = "money-door-secondary";
    public const string DoorTitleClass = "money-door-title";
    public const string DoorTagClass = "money-door-tag";
    public const string TitleClass = "money-title";
    public const string HeadlineClass = "money-headline";
    public const string BodyClass = "money-body";
    public const string ErrorClass = "money-error";
    public const string FooterClass = "money-footer";
    public const string FooterLinkClass = "money-footer-link";

    internal enum FooterLink
    {
        UseDifferentAccount,
        RestorePurchases,
        Terms,
        Privacy,
        Quit,
        SignOut,
    }

    /// <summary>
    /// Every enum value needs a label here; a value added without one throws as soon as a footer
    /// containing it is built.
    /// </summary>
    internal static string Label(FooterLink link) => link switch
    {
        FooterLink.UseDifferentAccount => "Use a different account",
        FooterLink.RestorePurchases => "Sync purchases",
        FooterLink.Terms => "Terms",
        FooterLink.Privacy => "Privacy",
        FooterLink.Quit => "Quit",
        FooterLink.SignOut => "Sign out",
        _ => throw new ArgumentOutOfRangeException(nameof(link), link, null),
    };

    /// <summary>
    /// The links that would change sign-in state wait out the request in flight;
    /// the others stay live so the user is never trapped.
    /// </summary>
    internal static bool WaitsWhileBusy(FooterLink link) =>
        link is FooterLink.UseDifferentAccount or FooterLink.RestorePurchases or FooterLink.SignOut;

    /// <summary>
    /// Signed out, only "Use a different account" and "Sign out" are hidden; every other link shows
    /// in either state.
    /// </summary>
    internal static bool ShowsInFooter(FooterLink link, bool signedIn) =>
        signedIn || link is not (FooterLink.UseDifferentAccount or FooterLink.SignOut);

    /// <summary>
    /// Order here is the left-to-right order in the footer row.
    /// </summary>
    internal static IReadOnlyList<FooterLink> ChooserFooterLinks { get; } =
    [
        FooterLink.UseDifferentAccount,
        FooterLink.RestorePurchases,
        FooterLink.Terms,
        FooterLink.Privacy,
        FooterLink.Quit,
        FooterLink.SignOut,
    ];

    /// <summary>
    /// The expiry screen offers only Quit, so its footer has no separators and nothing that waits
    /// while busy.
    /// </summary>
    internal static IReadOnlyList<FooterLink> ExpiryFooterLinks { get; } = [FooterLink.Quit];

    /// <summary>
    /// Content centred, footer pinned to the bottom — the same two-zone page both screens
    /// use, so the visible difference between them is only what the content says.
    /// </summary>
    public static Box Page(Widget column, Widget footer)
    {
        var page = GtkUi.Box(Orientation.Vertical, 0);
        page.Hexpand = true;
        page.Vexpand = true;
        // The column takes all spare height and centres itself in it, which pushes the footer to
        // the bottom of the page.
        column.Vexpand = true;
        column.Valign = Align.Center;
        column.Halign = Align.Center;
        page.Append(column);
        page.Append(footer);
        return page;
    }

    public static Box Column()
    {
        var column = GtkUi.Box(Orientation.Vertical, 0);
        // Width is a request, not a cap: the column can grow if its content asks for more.
        column.WidthRequest = ColumnWidth;
        column.MarginStart = 24;
        column.MarginEnd = 24;
        column.MarginTop = 20;
        return column;
    }

    /// <summary>
    /// Returns null when there is no texture, so callers must skip appending rather than add an
    /// empty image.
    /// </summary>
    public static Image? Icon(Texture? texture)
    {
        if (texture is null)
        {
            return null;
        }
        var image = new Image { Halign = Align.Center };
        // The icon is drawn at a fixed 56 pixels whatever the texture's own size.
        image.SetPixelSize(IconPixelSize);
        image.SetFromPaintable(texture);
        return image;
    }

    public static Label Text(string text, string cssClass, int marginTop)
    {
        var label = new Label
        {
            Halign = Align.Center,
            Wrap = true,
            Justify = Justification.Center,
            MaxWidthChars = 46,
            MarginTop = marginTop,
        };
        label.AddCssClass(cssClass);
        label.SetText(text);
        return label;
    }

    /// <summary>A button-styled door with a title and an optional tag.</summary>
    public static Button Door(string title, string tag, bool primary)
    {
        var content = GtkUi.Box(Orientation.Horizontal, 0);
        content.Halign = Align.Center;
        content.Valign = Align.Center;

        var titleLabel = new Label { Valign = Align.Center };
        titleLabel.AddCssClass(DoorTitleClass);
        titleLabel.SetText(title);
        content.Append(titleLabel);

        // A null, empty or whitespace tag adds no tag label, leaving the title alone and centred.
        if (!string.IsNullOrWhiteSpace(tag))
        {
            var tagLabel = new Label { Valign = Align.Center, MarginStart = 10 };
            tagLabel.AddCssClass(DoorTagClass);
            tagLabel.SetText(tag);
            content.Append(tagLabel);
        }

        var button = Button.New();
        button.SetChild(content);
        button.Hexpand = true;
        button.AddCssClass(DoorClass);
        button.AddCssClass(primary ? PrimaryDoorClass : SecondaryDoorClass);
        return button;
    }

    /// <summary>A hidden label whose visibility is driven by <see cref="ShowError"/>.</summary>
    public static Label Error()
    {
        var label = Text(string.Empty, ErrorClass, 14);
        // Starts hidden so the margin above it takes no space until there is an error to show.
        label.Visible = false;
        return label;
    }

    public static void ShowError(Label label, string? message)
    {
        label.SetText(message ?? string.Empty);
        // A null, empty or whitespace message hides the line, so passing null is how callers clear
        // an error.
        label.Visible = !string.IsNullOrWhiteSpace(message);
    }
}

/// <summary>
/// The footer both chooser and expiry end with: a quiet account line over a row of links. The
/// same widget on both screens, so the chrome is identical and only the link set differs.
/// </summary>
internal sealed class GalvorixChooserFooter
{
    private readonly Label _signedIn;
    /// <summary>
    /// Each link maps to its button and the separator drawn before it; the first link has no
    /// separator, so hiding a link also hides the dot to its left.
    /// </summary>
    private readonly Dictionary<GalvorixChooserChrome.FooterLink, (Button Link, Label? Separator)> _links = new();
    /// <summary>
    /// Read by the click handlers, so a click that slips past an insensitive button is still
    /// dropped while a request runs.
    /// </summary>
    private bool _isBusy;

    public GalvorixChooserFooter(IReadOnlyList<GalvorixChooserChrome.FooterLink> links,
        Action<GalvorixChooserChrome.FooterLink> onClick)
    {
        Root = GtkUi.Box(Orientation.Vertical, 4);
        Root.Halign = Align.Center;
        Root.MarginStart = 24;
        Root.MarginEnd = 24;
        Root.MarginTop = 16;
        Root.MarginBottom = 20;

        _signedIn = new Label { Halign = Align.Center, MaxWidthChars = 80, Ellipsize = Pango.EllipsizeMode.Middle, Visible = false };
        _signedIn.AddCssClass(GalvorixChooserChrome.FooterClass);
        Root.Append(_signedIn);

        var row = GtkUi.Box(Orientation.Horizontal, 0);
        row.Halign = Align.Center;
        foreach (var link in links)
        {
            Label? separator = null;
            // A separator is only added once a link is already in the dictionary, so a single-link
            // footer such as the expiry one shows no dot at all.
            if (_links.Count > 0)
            {
                separator = new Label { Valign = Align.Center, MarginStart = 6, MarginEnd = 6 };
                separator.AddCssClass(GalvorixChooserChrome.FooterClass);
                separator.SetText("·");
                row.Append(separator);
            }

            var button = Button.NewWithLabel(GalvorixChooserChrome.Label(link));
            button.AddCssClass(GalvorixChooserChrome.FooterLinkClass);
            button.OnClicked += (_, _) =>
            {
                // "Use a different account", "Sync purchases" and "Sign out" each change
                // sign-in state; re-firing one mid-request would race two requests.
                // The other links stay live, so the user can always walk away.
                if (_isBusy && GalvorixChooserChrome.WaitsWhileBusy(link))
                {
                    return;
                }
                onClick(link);
            };
            _links[link] = (button, separator);
            row.Append(button);
        }
        Root.Append(row);
    }

    public Box Root { get; }

    /// <summary>
    /// Swap which links are live while a request is in flight. Quit and the account line stay.
    /// </summary>
    public void Update(string? signedInEmail, bool isBusy)
    {
        _isBusy = isBusy;
        // A blank or null email leaves the label empty and hidden, and the footer is treated as
        // signed out.
        _signedIn.SetText(string.IsNullOrWhiteSpace(signedInEmail) ? string.Empty : "Signed in as " + signedInEmail);
        _signedIn.Visible = !string.IsNullOrWhiteSpace(signedInEmail);

        var signedIn = !string.IsNullOrWhiteSpace(signedInEmail);
        foreach (var (link, (button, separator)) in _links)
        {
            // A link that does not apply to the current state is hidden rather than disabled, so
            // "Sign out" can not appear under a line saying nobody is signed in.
            var show = GalvorixChooserChrome.ShowsInFooter(link, signedIn);
            button.Visible = show;
            if (separator is not null)
            {
                separator.Visible = show;
            }
            // Only the sign-in-changing links go insensitive while busy; Terms, Privacy and Quit
            // stay clickable throughout.
            button.Sensitive = !isBusy || !GalvorixChooserChrome.WaitsWhileBusy(link);
        }
    }
}
