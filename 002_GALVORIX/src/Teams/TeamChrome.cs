using System;
using BravelyAccountGtk;
using Gtk;
using GalvorixTheme = GALVORIX.Gtk.GalvorixTheme;

namespace GALVORIX.Teams;

// Small widget factories shared by the Teams pages, built on
// `BravelyAccountGtk.GtkUi`.
internal static class TeamChrome
{
    public static Label SectionTitle(string text)
    {
        var l = new Label { Halign = Align.Start, MarginTop = 6 };
        l.AddCssClass("section-title");
        // The text is uppercased in code, so callers pass ordinary case.
        l.SetText(text.ToUpperInvariant());
        return l;
    }

    public static Label Muted(string text)
    {
        var l = new Label { Halign = Align.Start, Wrap = true, Xalign = 0f };
        l.AddCssClass("muted");
        l.SetText(text);
        return l;
    }

    public static Label Lead(string text, bool expand = true, bool bold = false)
    {
        var l = new Label { Halign = Align.Start, Wrap = true, Xalign = 0f, Hexpand = expand };
        if (bold) l.AddCssClass("heading");
        l.SetText(text);
        return l;
    }

    public static Box Card(int spacing = 10)
    {
        var box = GtkUi.Box(Orientation.Vertical, spacing);
        box.AddCssClass("card");
        box.MarginTop = 2;
        box.MarginBottom = 2;
        return box;
    }

    public static Box Row(int spacing = 8)
    {
        var box = GtkUi.Box(Orientation.Horizontal, spacing);
        box.Hexpand = true;
        return box;
    }

    // A colour hint beside the permission's name, never the whole statement:
    // the accent colour for Private, `muted` for team view, and a quiet green
    // for the rest.
    public static Label PermissionBadge(TeamPermission permission)
    {
        var l = new Label { Halign = Align.Start, Xalign = 0f };
        l.AddCssClass(permission switch
        {
            TeamPermission.Private => "accent",
            TeamPermission.TeamView => "muted",
            _ => "ok-text",
        });
        l.SetText(TeamPermissions.DisplayName(permission));
        l.TooltipText = TeamPermissions.Explanation(permission);
        return l;
    }

    // A status line under a list: shown only when it has something to say.
    public static Label Notice(string? text, bool error = false)
    {
        var l = new Label { Halign = Align.Start, Wrap = true, Xalign = 0f };
        l.AddCssClass(error ? "error-text" : "muted");
        l.SetText(text ?? string.Empty);
        // A null or empty text hides the label entirely rather than leaving an empty line that
        // still takes up space.
        l.Visible = !string.IsNullOrEmpty(text);
        return l;
    }

    public static void SetNotice(Label label, string? text)
    {
        // A null label is ignored, so a page that has not built its notice yet can still be handed
        // text.
        if (label is null) return;
        label.SetText(text ?? string.Empty);
        label.Visible = !string.IsNullOrEmpty(text);
    }

    // A flat button that may carry its own tooltip, so an unexplained icon is
    // never the only label it has.
    public static Button SmallButton(string label, Action onClick, string? tooltip = null)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        button.Valign = Align.Center;
        if (tooltip is not null) button.TooltipText = tooltip;
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    public static Button PrimaryButton(string label, Action onClick)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("cta-loud");
        button.Halign = Align.Start;
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    public static Button GhostButton(string label, Action onClick)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("cta-ghost");
        button.Halign = Align.Start;
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    public static Window? WindowFor(Widget widget)
    {
        try
        {
            // GetRoot can return a root that is not a Window; that comes back as null, the same as
            // a failure.
            return widget.GetRoot() as Window;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void ClearChildren(Box box)
    {
        var child = box.GetFirstChild();
        while (child is not null)
        {
            // The next sibling is read before Remove, because a removed child has no sibling left
            // to follow.
            var next = child.GetNextSibling();
            box.Remove(child);
            child = next;
        }
    }

    // One row in a popover action list: flat and filling the list's width,
    // closing the popover before acting so a dialog is never raised behind
    // it, and dimmed when the choice does not apply.
    public static Button MenuItem(Popover popover, string label, Action onClick,
        bool enabled = true, string? tooltip = null)
    {
        var item = Button.NewWithLabel(label);
        item.AddCssClass("flat");
        item.SetHalign(Align.Fill);
        item.Sensitive = enabled;
        if (tooltip is not null) item.TooltipText = tooltip;
        item.OnClicked += (_, _) =>
        {
            // Popdown comes before the action, so a dialog the action opens is not raised under
            // the popover.
            popover.Popdown();
            onClick();
        };
        return item;
    }

    public static Box MenuList()
    {
        var list = GtkUi.Box(Orientation.Vertical, 2);
        list.MarginStart = 6; list.MarginEnd = 6; list.MarginTop = 6; list.MarginBottom = 6;
        return list;
    }

    // A document's sharing permission as a menu: the current choice ticked
    // and unavailable, every other one offered with the explanation the
    // badges carry as tooltips.
    public static void AppendPermissionItems(Popover popover, Box list,
        TeamPermission current, Action<TeamPermission> onPick)
    {
        list.Append(Muted("Permission"));
        foreach (TeamPermission permission in TeamPermissions.All)
        {
            bool chosen = permission == current;
            // Unchosen names are indented by three spaces so they line up with the ticked one in
            // the same list.
            string label = chosen ? "✓ " + TeamPermissions.DisplayName(permission) : "   " + TeamPermissions.DisplayName(permission);
            // The value is copied into a local so each item's closure holds its own permission.
            var pick = permission;
            list.Append(MenuItem(popover, label, () => onPick(pick),
                enabled: !chosen, tooltip: TeamPermissions.Explanation(permission)));
        }
    }

    // "Move to" for a document or folder. The library itself is offered
    // first and the current location never is, so a no-op move cannot be
    // picked by accident.
    public static void AppendMoveItems(Popover popover, Box list,
        System.Collections.Generic.IReadOnlyList<TeamFolder> targets, string? excludeId,
        Action<string?> onPick)
    {
        list.Append(Muted("Move to"));
        // The library root is offered as null, always first and never excluded, even when
        // excludeId is null.
        list.Append(MenuItem(popover, "Team Library", () => onPick(null)));
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var folder in targets)
        {
            // Empty Ids, the current location and repeated Ids are skipped, so a list that names a
            // folder twice still shows it once.
            if (folder.Id.Length == 0 || folder.Id == excludeId || !seen.Add(folder.Id)) continue;
            string? destination = folder.Id;
            list.Append(MenuItem(popover, folder.Name, () => onPick(destination)));
        }
    }
}

// The team's storage use as an even bar with the usage said in the same
// sentence: a colour change would say nothing to anyone who cannot tell
// colours apart.
internal sealed class TeamStorageMeter : Box
{
    readonly ProgressBar _bar;
    readonly Label _caption;
    bool _nearlyFull;

    // Recoloured when the theme changes, which is why the provider outlives one
    // lookup of the theme.
    readonly CssProvider _barCss = CssProvider.New();

    public TeamStorageMeter() : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 5);
        Hexpand = true;
        _bar = new ProgressBar { Hexpand = true };
        // Priority 600 is above the user-level priority of 400, so this trimming wins over the
        // theme's own progress bar styling.
        _bar.GetStyleContext().AddProvider(_barCss, priority: 600);
        Append(_bar);
        _caption = TeamChrome.Muted(string.Empty);
        Append(_caption);

        GalvorixTheme.Changed += Restyle;
        // The handler comes off on unrealize; without that the static theme event would keep this
        // widget alive.
        OnUnrealize += (_, _) => GalvorixTheme.Changed -= Restyle;
        Update(new TeamStorage());
    }

    public void Update(TeamStorage storage)
    {
        var fraction = storage.Fraction ?? 0;
        // Ninety percent is the warning threshold. An unknown fraction is treated as 0, so it
        // shows an empty bar with no warning.
        var nearlyFull = fraction >= 0.9;
        _bar.SetFraction(fraction);
        _caption.SetText(nearlyFull
            ? storage.Summary + ". Add seats or remove documents to make room."
            : storage.Summary);
        // The opposite class is removed first, so repeated updates never leave the caption
        // carrying both classes.
        _caption.RemoveCssClass(nearlyFull ? "muted" : "error-text");
        _caption.AddCssClass(nearlyFull ? "error-text" : "muted");
        _nearlyFull = nearlyFull;
        Restyle();
    }

    // An ordinary progress bar is far too thick to read as space left on disk,
    // so the trough and the fill are trimmed here rather than left as themed.
    void Restyle()
    {
        var palette = GalvorixTheme.Palette;
        var fill = _nearlyFull ? GalvorixTheme.ErrorInkColor : palette.Accent;
        var css = $$"""
            progressbar trough {
                min-height: 6px;
                background-color: {{palette.Border}};
                border-radius: 999px;
            }
            progressbar progress {
                min-height: 6px;
                background-color: {{fill}};
                border-radius: 999px;
            }
            """;
        // The length passed is the UTF-8 byte count, not the character count, to match the bytes
        // the text encodes to.
        _barCss.LoadFromData(css, System.Text.Encoding.UTF8.GetByteCount(css));
    }
}
