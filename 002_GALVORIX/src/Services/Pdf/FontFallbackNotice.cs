namespace GALVORIX.Services.Pdf;

/// <summary>
/// Process-wide, content-agnostic signal: a PDF operation produced output where text could not be
/// rendered in the original font and a substitute was used.
/// Observer-only — raised by PDF services, handled by the UI. Carries no document content.
/// </summary>
public static class FontFallbackNotice
{
    public const string Message =
        "Some characters were shown with a substitute font.";

    /// <summary>Raised on an arbitrary thread; the UI subscriber marshals with its own Dispatcher.</summary>
    public static event Action<string>? Raised;

    public static void Raise(string message)
    {
        // Handlers run in sequence, so a throwing handler stops the handlers after it from being
        // called.
        try { Raised?.Invoke(message); }
        catch
        {
            // a leaf observer fault must never break the cascade that raised it
        }
    }
}
