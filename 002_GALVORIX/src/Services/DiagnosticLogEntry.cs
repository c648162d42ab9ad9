namespace GALVORIX.Services;

/// <summary>
/// One captured log line of <see cref="DiagnosticLogBuffer"/>: UTC timestamp, level, category and
/// the already-redacted message, with the exception's type name and redacted message when one was
/// attached.
/// </summary>
public sealed record DiagnosticLogEntry(
    string Ts,
    string Level,
    string Category,
    string Msg,
    string? ExceptionType,
    string? ExceptionMessage);
