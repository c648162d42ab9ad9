// Stands in for the maker library's diagnostic log buffer that feeds the error firehose. It sends
// nothing: the last warn/error lines are kept in memory.
namespace BravelyAccount.Diagnostics;

public sealed class DiagnosticLogBuffer
{
    private const int Capacity = 500;
    private readonly Queue<string> _lines = new();

    public static DiagnosticLogBuffer Shared { get; } = new();

    public void Warn(string category, string message, Exception? exception = null) => Add("warn", category, message, exception);

    public void Error(string category, string message, Exception? exception = null) => Add("error", category, message, exception);

    /// <summary>A copy of the kept lines, oldest first.</summary>
    public IReadOnlyList<string> Snapshot()
    {
        lock (_lines) return _lines.ToArray();
    }

    private void Add(string level, string category, string message, Exception? exception)
    {
        var line = $"{DateTimeOffset.UtcNow:o} {level} [{category}] {message}"
            + (exception is null ? string.Empty : $" ({exception.GetType().FullName}: {exception.Message})");
        lock (_lines)
        {
            _lines.Enqueue(line);
            while (_lines.Count > Capacity) _lines.Dequeue();
        }
    }
}
