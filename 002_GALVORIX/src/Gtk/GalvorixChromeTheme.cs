using System.Reflection;
using System.Text;
using BravelyAccountGtk;

namespace GALVORIX.Gtk;

/// <summary>
/// Turns the platform-neutral <see cref="GalvorixPalette"/> into a stylesheet that restyles GALVORIX's
/// own chrome. It is chrome only: standard widgets come from the library.
/// </summary>
internal static class GalvorixChromeTheme
{
    public static string BuildSheet(GalvorixPalette palette)
    {
        var markup = LoadChromeCss();
        // With no stylesheet available, no colours are defined either and the theme is skipped
        // entirely.
        if (string.IsNullOrWhiteSpace(markup))
        {
            return string.Empty;
        }
        // The palette colours are defined ahead of the chrome rules so the rules can refer to them.
        return "@define-color canvas " + palette.Canvas + ";\n"
               + "@define-color surface " + palette.Surface + ";\n"
               + "@define-color text " + palette.Text + ";\n"
               + "@define-color muted " + palette.Muted + ";\n"
               + "@define-color border " + palette.Border + ";\n"
               + "@define-color accent " + palette.Accent + ";\n"
               + "@define-color accentink " + palette.AccentInk + ";\n"
               + "@define-color onaccent " + palette.OnAccent + ";\n"
               + markup;
    }

    private static string LoadChromeCss()
    {
        try
        {
            // The resource name has to match the embedded file's manifest name exactly; any
            // mismatch gives null here and an empty theme.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GALVORIX.Assets.gtk-chrome.css");
            if (stream is null)
            {
                return string.Empty;
            }
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch
        {
            return string.Empty;
        }
    }
}
