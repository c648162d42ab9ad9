using System.Threading;

namespace GALVORIX.Services;

/// <summary>
/// Counters only, never a PDF body, selected area, filename, response body,
/// crash dump, or stack trace.
/// </summary>
public static class DiagnosticState
{
    private static int _openDocumentCount;      // 0|1 (single-doc window)
    private static int _currentPageCount;       // current page count, 0 when no doc open
    private static int _recentRenderFailures;   // reset when a document is replaced
    /// <summary>
    /// Despite the name this counter is never reset here; only RecordExportFailure touches it, so
    /// it keeps growing for the life of the process.
    /// </summary>
    private static int _recentExportFailures;   // monotonic lifetime total
    private static string? _activeSignSessionPhase; // null when blank

    public static int OpenDocumentCount => Volatile.Read(ref _openDocumentCount);
    public static int CurrentPageCount => Volatile.Read(ref _currentPageCount);
    public static int RecentRenderFailures => Volatile.Read(ref _recentRenderFailures);
    public static int RecentExportFailures => Volatile.Read(ref _recentExportFailures);
    public static string? ActiveSignSessionPhase => Volatile.Read(ref _activeSignSessionPhase);

    /// <summary>
    /// Opening a document always sets the count to 1 rather than incrementing, so a second open
    /// replaces the first; render failures restart at zero for the new document.
    /// </summary>
    public static void SetActiveDocument(int pageCount)
    {
        Volatile.Write(ref _openDocumentCount, 1);
        // Negative page counts clamp to 0, so readers never see a value below zero.
        Volatile.Write(ref _currentPageCount, pageCount < 0 ? 0 : pageCount);
        Volatile.Write(ref _recentRenderFailures, 0);
    }

    public static void SetCurrentPageCount(int pageCount)
    {
        Volatile.Write(ref _currentPageCount, pageCount < 0 ? 0 : pageCount);
    }

    /// <summary>
    /// Interlocked keeps increments from concurrent render threads from being lost; reads go
    /// through Volatile.
    /// </summary>
    public static void RecordRenderFailure() => Interlocked.Increment(ref _recentRenderFailures);

    public static void RecordExportFailure() => Interlocked.Increment(ref _recentExportFailures);

    public static void SetSignSessionPhase(string? phase)
    {
        // Blank or whitespace phases are stored as null, so readers only need to test for null.
        Volatile.Write(ref _activeSignSessionPhase, string.IsNullOrWhiteSpace(phase) ? null : phase);
    }
}
