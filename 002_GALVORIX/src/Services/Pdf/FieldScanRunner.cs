using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using Galvorix.Core.Shapes;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PDFtoImage;
using SkiaSharp;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace GALVORIX.Services.Pdf;

using static FieldDetectionPdf;

/// <summary>
/// Runs the field scan: re-reads the saved file, walks every page and turns
/// what it finds into <see cref="FieldProposalPage"/>s.
/// </summary>
public static class FieldScanRunner
{
    /// <summary>
    /// Every PDFium render in the viewer goes through here. PDFium has no
    /// thread safety of its own, so two renders overlapping would corrupt
    /// each other.
    /// </summary>
    private static readonly object PdfiumGate = new();

    /// <summary>
    /// Renders one page to a grey bitmap. Every PDFium render has to run under
    /// <see cref="PdfiumGate"/>; the time spent waiting for the gate and the
    /// time spent rendering go to the trace.
    /// </summary>
    public static GreyBitmap RenderGrey(byte[] pdf, int pageIndex, RectD cropBox, FieldScanTrace? trace = null)
    {
        (int w, int h) = GreyBitmap.PixelSize(cropBox);
        // Taken before the lock, so the difference to the next reading is the time spent waiting
        // for the gate, not rendering.
        long startAt = trace?.Ms ?? 0;
        lock (PdfiumGate)
        {
            // Taken inside the lock: gate wait is within minus startAt, render time is the rest.
            // Waiting 40 ms and rendering 200 ms logs gate=40 render=200.
            long within = trace?.Ms ?? 0;
            try
            {
                // A white backdrop, because the thresholds read the page as
                // edges against white.
                using SKBitmap image = PDFtoImage.Conversion.ToImage(pdf, pageIndex,
                    options: new RenderOptions(Dpi: 300, WithAnnotations: false,
                        Width: w, Height: h,
                        BackgroundColor: SKColors.White));
                // PDFium does not promise BGRA_8888: rows can be padded beyond
                // width * 4, and other targets use a different byte order.
                if (image.ColorType == SKColorType.Bgra8888)
                {
                    // RowBytes, not width times four, is the row stride here; a 2550-wide page has
                    // at least 10200 bytes per row and may have more.
                    return GreyBitmap.FromBgra(image.GetPixelSpan(), image.Width, image.Height, image.RowBytes, cropBox,
                        image.AlphaType == SKAlphaType.Premul);
                }
                using SKBitmap canonical = image.Copy(SKColorType.Bgra8888);
                // The copy converts both the padded-row and the other-byte-order cases into one
                // layout; RowBytes is still passed because padding may remain.
                return GreyBitmap.FromBgra(canonical.GetPixelSpan(), canonical.Width, canonical.Height, canonical.RowBytes,
                    cropBox, canonical.AlphaType == SKAlphaType.Premul);
            }
            finally
            {
                // In the finally, so a page whose render throws still gets its gate and render
                // times logged; with no trace both come out as zero.
                trace?.Rendered(pageIndex, gateMs: within - startAt, renderMs: (trace?.Ms ?? 0) - within);
            }
        }
    }

    /// <summary>
    /// What a scan hands back: the proposals, and every field name the saved
    /// file already carries -- not only the ones that were detected.
    /// </summary>
    public sealed record Result(IReadOnlyList<FieldProposalPage> Pages, IReadOnlyCollection<string> Taken);

    public static Result Run(byte[] bytes, IReadOnlyList<DetectedField> model,
        IReadOnlyDictionary<int, IReadOnlyList<RectD>> held,
        bool placedTextIsLive, bool shapesAreLive,
        IProgress<FieldScanProgress> progress, CancellationToken ct, FieldScanTrace? trace = null)
    {
        using PdfDocument doc = PdfReader.Open(new MemoryStream(bytes, writable: false), PdfDocumentOpenMode.Import);
        using PigDocument pig = PigDocument.Open(bytes);
        // Collected once for the whole document, before any page runs, and returned unchanged in
        // the result.
        IReadOnlyCollection<string> taken = TakenNames(doc, model);
        // Returning null from this callback marks a page as not scanned; taken goes along so
        // detection can avoid names the file already holds.
        IReadOnlyList<FieldProposalPage> pages = FieldDetector.DetectDocument(doc.PageCount, pageIndex =>
        {
            // Checked once per page, so cancellation takes effect at a page boundary, not partway
            // through a render.
            ct.ThrowIfCancellationRequested();
            trace?.PageStart(pageIndex);
            PdfPage page = doc.Pages[pageIndex];
            if (!Scans(page))
            {
                trace?.PageSkipped(pageIndex, "rotated");
                return null;
            }
            // The same PageBox the rest of the viewer uses, and a size guard:
            // a page that cannot be rendered is skipped.
            RectD cropBox = PlacedTextWriter.PageBox(page);
            if (!GreyBitmap.CanRender(cropBox))
            {
                trace?.PageSkipped(pageIndex, "size");
                return null;
            }
            GreyBitmap grey = RenderGrey(bytes, pageIndex, cropBox, trace);
            long textAt = trace?.Ms ?? 0;
            // PdfPig numbers pages from 1 while PDFsharp and the render use a 0-based index, hence
            // the plus one.
            ITextLayer? layer = PdfPigTextLayer.FromPage(pig, pig.GetPage(pageIndex + 1));
            trace?.TextRead(pageIndex, textMs: (trace?.Ms ?? 0) - textAt);
            // Occupied areas come from three places: annotations the filter accepts, fields
            // already in the model for this page, and the rects the caller holds.
            IReadOnlyList<RectD> occupied = OccupiedRects(page, annot =>
                DetectedFieldReader.IsDetectedWidget(annot) // never block our own re-scan
                || (placedTextIsLive && PlacedTextReader.IsMember(annot))
                || (shapesAreLive && ShapeReader.IsShape(annot)))
                .Concat(model.Where(f => f.PageIndex == pageIndex).Select(f => f.Rect))
                // Rects the caller holds for this page that the saved file
                // does not show.
                .Concat(held.TryGetValue(pageIndex, out IReadOnlyList<RectD>? h) ? h : []).ToList();
            return new FieldScanPage(grey, layer, occupied);
        }, taken, progress, ct);
        return new Result(pages, taken);
    }

    /// <summary>The page's printed rules plus its text layer, for the rule scan.</summary>
    /// <returns>The printed rules, and the page's text layer -- read only when the page has a printed rule, and null when the read failed.</returns>
    public static (IReadOnlyList<RuledLine> Lines, ITextLayer? Text) RulesAndText(byte[] bytes, int pageIndex, RectD cropBox)
    {
        // No trace here, so this render's gate and render times go unlogged.
        GreyBitmap grey = RenderGrey(bytes, pageIndex, cropBox);
        IReadOnlyList<RuledLine> printedLines = RuledLineDetector.Lines(grey);
        ITextLayer? text = null;
        if (printedLines.Count > 0)
        {
            // The document is opened only here, so pages without a printed rule skip the text read
            // entirely; a failed read is logged and leaves text null rather than failing the rule
            // scan.
            try { using PigDocument doc = PigDocument.Open(bytes); text = PdfPigTextLayer.FromPage(doc, doc.GetPage(pageIndex + 1)); }
            catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("fields", "A page's text could not be read for text on printed rules.", ex); }
        }
        return (printedLines, text);
    }
}

/// <summary>Timings for one field scan, written to the diagnostic log.</summary>
public sealed class FieldScanTrace : IDisposable
{
    private const string Category = "fields";
    private static readonly TimeSpan StillRunningEvery = TimeSpan.FromSeconds(5);

    private readonly DiagnosticLogBuffer _log;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Timer _watch;
    private readonly object _sync = new();
    private readonly Dictionary<int, PageTimes> _pages = [];
    private long _progressLatencyMax;
    private bool _done;
    private string _phase = "requested";
    private long _runCalledAt = -1;
    private long _workerStartAt = -1;
    private long _workerEndAt = -1;
    private long _yieldMs = -1;
    private long _resumeMs = -1;

    public FieldScanTrace(int pageCount, int modelFields, DiagnosticLogBuffer? log = null, TimeSpan? stillRunningEvery = null)
    {
        _log = log ?? DiagnosticLogBuffer.Shared;
        _log.Info(Category,
            $"detect_fields requested pages={pageCount} fields={modelFields} thread={Environment.CurrentManagedThreadId}");
        TimeSpan every = stillRunningEvery ?? StillRunningEvery;
        // Fires every five seconds by default, beginning after the first interval, so scans
        // shorter than that log no still-running line.
        _watch = new Timer(_ => StillRunning(), null, every, every);
    }

    public long Ms => _clock.ElapsedMilliseconds;

    /// <summary>
    /// The id of whichever thread logs the line, so a log shows whether work ran on the UI or a
    /// worker thread.
    /// </summary>
    private static string T => Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture);

    private void Phase(string phase, string? debugLine = null)
    {
        lock (_sync)
        {
            _phase = phase;
        }
        if (debugLine is not null)
        {
            _log.Debug(Category, $"detect_fields {debugLine} at={Ms}ms thread={T}");
        }
    }

    /// <summary>
    /// These step setters write their fields outside the lock; only the phase text and per-page
    /// data are guarded.
    /// </summary>
    public void UiTurn() { _yieldMs = Ms; Phase("queued", "ui_turn"); }

    public void RunCalled() { _runCalledAt = Ms; Phase("waiting for a worker thread", "worker_requested"); }

    /// <summary>A page's progress reached the screen; records how long after it was posted.</summary>
    public void ProgressShown(int pagesDone, long postedAt)
    {
        long latency = Ms - postedAt;
        lock (_sync)
        {
            _progressLatencyMax = Math.Max(_progressLatencyMax, latency);
        }
        _log.Debug(Category, $"detect_fields p{pagesDone} progress_shown latency={latency}ms at={Ms}ms thread={T}");
    }

    /// <summary>
    /// The viewmodel resumed. <c>after</c> is the span from the worker ending
    /// to this point, or -1 when the worker's end was not recorded.
    /// </summary>
    public void UiResumed()
    {
        // -1 when WorkerEnd never ran, so a missing step shows as -1 instead of a large false
        // span.
        _resumeMs = _workerEndAt >= 0 ? Ms - _workerEndAt : -1;
        Phase("adding the fields", $"ui_resumed after={_resumeMs}ms");
    }
    /// <summary>
    /// queued is off by one when RunCalled never ran, since _runCalledAt stays -1.
    /// </summary>
    public void WorkerStart() { _workerStartAt = Ms; Phase("reading the pages", $"worker_start queued={_workerStartAt - _runCalledAt}ms"); }
    public void WorkerEnd() { _workerEndAt = Ms; Phase("waiting for the UI", "worker_end"); }
    public void PageStart(int index)
    {
        lock (_sync)
        {
            // A fresh entry per page start replaces any earlier one for the same index.
            _pages[index] = new PageTimes { StartAt = Ms };
        }
        Phase($"page {index + 1}");
    }

    public void PageSkipped(int index, string why)
    {
        lock (_sync)
        {
            // Only a page that PageStart recorded can be marked; any other index is ignored.
            if (_pages.TryGetValue(index, out PageTimes? p))
            {
                p.Skipped = why;
            }
        }
    }

    public void Rendered(int index, long gateMs, long renderMs)
    {
        lock (_sync)
        {
            if (_pages.TryGetValue(index, out PageTimes? p))
            {
                p.GateMs = gateMs;
                p.RenderMs = renderMs;
            }
        }
        Phase($"page {index + 1} text");
    }

    /// <summary>
    /// The read time, and when the read ended -- so the page's line can say
    /// how long the detect phase after it took.
    /// </summary>
    public void TextRead(int index, long textMs)
    {
        lock (_sync)
        {
            if (_pages.TryGetValue(index, out PageTimes? p))
            {
                p.TextMs = textMs;
                p.ProviderEndAt = Ms;
            }
        }
        Phase($"page {index + 1} detect");
    }


    /// <summary>Logs the finished page's times and returns the time its progress was posted.</summary>
    public long ProgressPosted(int pagesDone)
    {
        long at = Ms;
        PageTimes? p = null;
        lock (_sync)
        {
            // Progress for pagesDone pages belongs to the page at index pagesDone - 1, assuming
            // pages finish in order. Detect time is the span from the text read ending to now, so
            // a skipped page keeps DetectMs at -1.
            if (_pages.TryGetValue(pagesDone - 1, out p) && p.ProviderEndAt >= 0)
            {
                p.DetectMs = at - p.ProviderEndAt;
            }
            if (p is not null)
            {
                p.PostedAt = at;
            }
        }

        if (p is not null)
        {
            // A skipped page logs only its reason, since its other times were never filled in.
            _log.Debug(Category, p.Skipped is null
                ? $"detect_fields p{pagesDone} start={p.StartAt}ms gate={p.GateMs}ms render={p.RenderMs}ms text={p.TextMs}ms detect={p.DetectMs}ms posted={at}ms thread={T}"
                : $"detect_fields p{pagesDone} skipped={p.Skipped} at={at}ms thread={T}");
        }
        return at;
    }

    public void Done(string outcome, string? detail = null)
    {
        long gateTotal = 0, gateMax = 0, renderTotal = 0, renderMax = 0, textTotal = 0, detectTotal = 0;
        int pages = 0;
        long progressMax;
        lock (_sync)
        {
            // Done runs its summary once; later calls return at once, so cancel and finish paths
            // can both call it.
            if (_done)
            {
                return;
            }
            _done = true;

            foreach (PageTimes p in _pages.Values)
            {
                if (p.Skipped is not null)
                {
                    continue;
                }
                pages++;
                gateTotal += p.GateMs;
                gateMax = Math.Max(gateMax, p.GateMs);
                renderTotal += p.RenderMs;
                renderMax = Math.Max(renderMax, p.RenderMs);
                textTotal += p.TextMs;
                // Only positive detect times add up, so a page left at -1 cannot lower the total.
                if (p.DetectMs > 0)
                {
                    detectTotal += p.DetectMs;
                }
            }
            progressMax = _progressLatencyMax;
        }
        // Stopped outside the lock; _done already being set keeps any tick that still fires
        // silent.
        _watch.Dispose();

        // How long the worker waited before the scan body ran, and how long it
        // ran -- -1 when a step was not recorded.
        long queued = _workerStartAt >= 0 && _runCalledAt >= 0 ? _workerStartAt - _runCalledAt : -1;
        long worker = _workerEndAt >= 0 && _workerStartAt >= 0 ? _workerEndAt - _workerStartAt : -1;
        _log.Info(Category, $"detect_fields {outcome}{(detail is null ? "" : " " + detail)} total={Ms}ms ui_turn={_yieldMs}ms queued={queued}ms worker={worker}ms " +
            $"pages_read={pages} render={renderTotal}ms(max {renderMax}) pdfium_wait={gateTotal}ms(max {gateMax}) text={textTotal}ms detect={detectTotal}ms " +
            $"progress_latency_max={progressMax}ms ui_resume={_resumeMs}ms");
    }

    /// <summary>
    /// Logs the current phase while the scan runs; once <see cref="Done"/> has
    /// run it stays silent.
    /// </summary>
    private void StillRunning()
    {
        lock (_sync)
        {
            if (_done)
            {
                return;
            }

            // Logged inside the lock so that it cannot interleave with Done setting _done.
            _log.Info(Category, $"detect_fields still running after {Ms / 1000.0:0.0}s phase=\"{_phase}\"");
        }
    }

    /// <summary>
    /// Disposing the timer does not write the summary; only Done does.
    /// </summary>
    public void Dispose() => _watch.Dispose();

    private sealed class PageTimes
    {
        public long StartAt = -1;
        public long GateMs;
        public long RenderMs;
        public long TextMs;
        public long ProviderEndAt = -1;
        public long DetectMs = -1;
        public long PostedAt = -1;
        public string? Skipped;
    }
}
