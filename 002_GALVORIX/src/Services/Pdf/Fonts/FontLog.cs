using System;
using GALVORIX.Services;

namespace GALVORIX.Services.Pdf.Fonts;

/// <summary>
/// Routes font-resolver diagnostics into the app's DiagnosticLogBuffer under the
/// dedicated "fonts" category.
/// </summary>
internal static class FontLog
{
    private const string Category = "fonts";

    /// <summary>
    /// Swallows any failure from the log buffer, since it is called from inside resolver
    /// registration.
    /// </summary>
    public static void Warn(string message, Exception? ex = null)
    {
        try
        {
            DiagnosticLogBuffer.Shared.Warn(Category, message, ex);
        }
        catch
        {
            // Diagnostics are best-effort; never let logging break font resolution.
        }
    }

    public static void Info(string message)
    {
        try
        {
            DiagnosticLogBuffer.Shared.Info(Category, message);
        }
        catch
        {
            // best-effort
        }
    }
}
