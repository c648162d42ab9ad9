using System.Globalization;

namespace Galvorix.Core.Forms;

/// <summary>
/// The formatting chosen for detected form fields.
/// </summary>
public static class DetectedFieldFormat
{
    /// <summary>What a detected field paints text at — at most 12 point.</summary>
    public static double FontSize(double height) => height >= 16 ? 12 : Math.Max(8, Math.Floor(height * 0.75));

    /// <summary>
    /// The size is cast to long so the operator reads as an integer; FontSize only yields whole
    /// numbers. A height of 13 gives floor(9.75) = 9, so "/Helvetica 9 Tf 0 g".
    /// </summary>
    public static string DefaultAppearance(double height) =>
        $"/Helvetica {((long)FontSize(height)).ToString(CultureInfo.InvariantCulture)} Tf 0 g";
}
