/*
 * Builds one sign-in surface theme from brushes in the running WPF application's resources, using
 * fixed colors wherever a brush cannot be found. The theme is built on the first read of Coal and
 * cached, so brushes swapped into the resources later do not reach it.
 */
#nullable enable
using System.Windows;
using System.Windows.Media;
using BravelyAccountWpf;

namespace GALVORIX;

/// <summary>
/// GALVORIX app theme for native BravelyAccountWpf sign-in surfaces, derived from the same palette resources as the shell.
/// </summary>
public static class GalvorixWpfTheme
{
    private static BravelySurfaceTheme? _coal;

    /// <summary>
    /// If this first read happens before an Application exists, every fallback color is cached for
    /// the life of the process.
    /// </summary>
    public static BravelySurfaceTheme Coal => _coal ??= Build();

    /// <summary>
    /// A missing key, a resource that is not a Brush, or a null Application.Current all fall back;
    /// for example, alpha 173 gives white at about 68% opacity.
    /// </summary>
    private static Brush Res(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

    /// <summary>
    /// Shared keys are looked up separately for each property, such as GalvorixElevatedBrush for
    /// CardTop, GsoCardTop and CardSurface.
    /// </summary>
    private static BravelySurfaceTheme Build() => new()
    {
        PageBackground = Res("GalvorixWindowBrush", Color.FromRgb(10, 10, 10)),
        SignInPageBackground = Res("GalvorixWindowBrush", Color.FromRgb(10, 10, 10)),
        Foreground = Res("GalvorixTextPrimaryBrush", Color.FromArgb(255, 255, 255, 255)),
        Muted = Res("GalvorixTextMutedBrush", Color.FromArgb(173, 255, 255, 255)),
        BulletText = Res("GalvorixTextPrimaryBrush", Color.FromArgb(255, 255, 255, 255)),
        OnAccentText = Res("GalvorixOnAccentBrush", Color.FromRgb(22, 22, 26)),
        SuccessGreen = Res("GalvorixSuccessBrush", Color.FromRgb(52, 199, 89)),
        CardTop = Res("GalvorixElevatedBrush", Color.FromRgb(22, 22, 22)),
        CardBottom = Res("GalvorixSurfaceBrush", Color.FromRgb(17, 17, 17)),
        GsoCardTop = Res("GalvorixElevatedBrush", Color.FromRgb(22, 22, 22)),
        CardBorder = Res("GalvorixBorderBrush", Color.FromArgb(46, 255, 255, 255)),
        CardSurface = Res("GalvorixElevatedBrush", Color.FromRgb(22, 22, 22)),
        SignInForeground = Res("GalvorixTextPrimaryBrush", Color.FromArgb(255, 255, 255, 255)),
        SignInMuted = Res("GalvorixTextMutedBrush", Color.FromArgb(173, 255, 255, 255)),
        SignInDanger = Res("GalvorixDangerBrush", Color.FromRgb(255, 59, 48)),
        ProviderGoogleBackground = Res("GalvorixInputSurfaceBrush", Color.FromRgb(22, 22, 22)),
        ProviderGoogleBorder = Res("GalvorixBorderBrush", Color.FromArgb(46, 255, 255, 255)),
        ProviderGoogleForeground = Res("GalvorixTextPrimaryBrush", Color.FromArgb(255, 255, 255, 255)),
    };
}
