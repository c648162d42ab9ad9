// Stands in for the maker GTK library's shared screen chrome: the small label, button and link
// builders the ready-made screens are made of, and opening a link in the desktop's browser.
using System.Diagnostics;
using Gtk;

namespace BravelyAccountGtk;

internal static class Chrome
{
    public static Label Text(string? text, string cssClass, bool wrap = true, Align halign = Align.Center)
    {
        var label = Label.New(text ?? string.Empty);
        label.AddCssClass(cssClass);
        label.Wrap = wrap;
        label.Halign = halign;
        label.Justify = halign == Align.Center ? Justification.Center : Justification.Left;
        label.Xalign = halign == Align.Center ? 0.5f : 0f;
        return label;
    }

    public static Button Button(string label, string cssClass, Action onClick)
    {
        var button = global::Gtk.Button.NewWithLabel(label);
        button.AddCssClass(cssClass);
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    /// <summary>A link-styled button that opens <paramref name="uri"/> (read when clicked).</summary>
    public static Button Link(string label, Func<string?> uri)
        => Button(label, "account-link", () => Open(uri()));

    public static void SetText(Label label, string? text)
    {
        label.SetText(text ?? string.Empty);
        label.Visible = !string.IsNullOrEmpty(text);
    }

    /// <summary>Opens a web address with the desktop's handler (xdg-open); a failure is only logged.</summary>
    public static void Open(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri)) return;
        try
        {
            using var process = Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { uri }, UseShellExecute = false });
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Opening {uri} failed: {ex.Message}");
        }
    }

    /// <summary>The app icon at <paramref name="size"/> points, or nothing when there is none.</summary>
    public static void SetIcon(Image image, Gdk.Texture? icon, int size)
    {
        image.SetFromPaintable(icon);
        image.SetPixelSize(size);
        image.Visible = icon is not null;
    }

    public static string Duration(TimeSpan span)
    {
        if (span <= TimeSpan.Zero) return "0m";
        if (span.TotalHours >= 1) return $"{(int)span.TotalHours}h {span.Minutes}m";
        return $"{Math.Max(1, (int)Math.Ceiling(span.TotalMinutes))}m";
    }
}
