namespace GALVORIX.ViewModels;

/// The result of sending a diagnostic report: a short code on success, or the
/// server's error on failure.
public sealed class DiagnosticReportOutcome
{
    public bool Succeeded { get; private init; }
    public string? ShortCode { get; private init; }
    public string? ServerError { get; private init; }

    /// <summary>
    /// Exactly one of ShortCode and ServerError is set, matching Succeeded. The private init keeps
    /// any other mix from being built.
    /// </summary>
    public static DiagnosticReportOutcome Success(string code)
        => new() { Succeeded = true, ShortCode = code };

    public static DiagnosticReportOutcome Failure(string serverError)
        => new() { Succeeded = false, ServerError = serverError };
}
