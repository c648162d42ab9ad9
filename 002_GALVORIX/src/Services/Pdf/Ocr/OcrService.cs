using System.Diagnostics;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using UglyToad.PdfPig.Content;

namespace GALVORIX.Services.Pdf.Ocr;

/// <summary>Outcome of an OCR run.</summary>
public sealed record OcrRunResult(
    bool Success,
    byte[]? Bytes,
    int PageCount,
    int OcrPageCount,
    int SkippedPageCount,
    long DurationMs,
    string? FailureReason);

/// <summary>
/// One pre-OCR plan entry. Every page that must be rendered and read is enumerated up-front so the UI can
/// show determinate progress with a meaningful total. The <see cref="Box"/> captured at plan time is the
/// geometry the write phase reconciles against — any write whose box no longer matches the current document
/// state is passed over.
/// </summary>
public readonly record struct OcrPageJob(int PageIndex, PageGeometry.Box Box);

/// <summary>One page's OCR read and the <see cref="OcrPageJob"/> it came from.</summary>
public sealed record OcrPageRead(OcrPageJob Job, OcrPageResult Result);

/// <summary>
/// Sequential mutation phase's outcome.
///
/// <para><see cref="Bytes"/> is null when no pages got embedded. <see cref="PassedOver"/> lists the page
/// indexes whose write was aborted because the index was out of range or <see cref="PageGeometry.Read"/> no
/// longer matched the plan-time <see cref="OcrPageJob.Box"/>.</para>
/// </summary>
public sealed record OcrLayerWrite(
    byte[]? Bytes,
    int Written,
    IReadOnlyList<int> PassedOver);

/// <summary>
/// Adds an invisible, selectable/searchable text layer to a scanned PDF using a local OCR engine. The pages
/// that need OCR are rendered at recognition resolution, read by the engine, and the resulting words are
/// overlaid as invisible text on the page.
/// </summary>
public sealed class OcrService
{
    private readonly IOcrEngine _engine;
    private readonly OcrRenderService _render;

    public OcrService(IOcrEngine engine, OcrRenderService? render = null)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _render = render ?? new OcrRenderService();
    }

    /// <summary>True when the caller may offer OCR at all (engine probe succeeded).</summary>
    public bool IsAvailable => _engine.IsAvailable;

    /// <summary>
    /// Runs OCR over <paramref name="sourceBytes"/> and returns rebuilt bytes carrying an invisible text
    /// layer. Bytes only populated when at least one page got a text layer.
    /// </summary>
    public Task<OcrRunResult> MakeSearchableAsync(
        byte[] sourceBytes,
        OcrProgress? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sourceBytes);
        return Task.Run(async () =>
        {
            var started = Stopwatch.StartNew();
            if (!_engine.IsAvailable)
                return Fail("no_engine", started.ElapsedMilliseconds);

            // Find pages that already carry real selectable text and skip them. Only characters that are
            // not whitespace count, and a page needs MORE than 8 of them.
            HashSet<int> textBearing;
            int pageTotal;
            try
            {
                // The text scan opens the bytes with PdfPig separately from the PDFsharp document
                // below; if it throws, the run fails before any page is modified.
                textBearing = ComputeTextBearingPages(sourceBytes, out pageTotal);
                DiagnosticLogBuffer.Shared.Info("ocr",
                    $"text_bearing_read pages={pageTotal} with_text={textBearing.Count} ms={started.ElapsedMilliseconds}");
            }
            catch
            {
                return Fail("render_failed", started.ElapsedMilliseconds);
            }

            // An empty or unreadable page count ends the run here rather than producing a success
            // with zero pages.
            if (pageTotal <= 0)
                return Fail("render_failed", started.ElapsedMilliseconds);

            PdfDocument? doc = null;
            try
            {
                using var input = new MemoryStream(sourceBytes, writable: false);
                doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify, new PdfReaderOptions());

                int ocrPages = 0;
                int skipped = 0;
                int attempted = 0;
                int recognizedNothing = 0;
                bool cancelledMidRun = false;

                // Page indexes here are 0-based, matching the 0-based set returned by the text
                // scan.
                for (int i = 0; i < doc.PageCount; i++)
                {
                    if (ct.IsCancellationRequested)
                    {
                        cancelledMidRun = true;
                        break;
                    }

                    var page = doc.Pages[i];
                    // Skipped pages still report progress so the bar reaches the full page count.
                    if (OcrTextLayerWriter.IsAlreadyOcrd(page) || textBearing.Contains(i))
                    {
                        skipped++;
                        progress?.Invoke(i + 1, doc.PageCount);
                        continue;
                    }

                    SKBitmap? bmp = null;
                    try
                    {
                        var box = PageGeometry.Read(page);
                        int rotation = box.Rotation;
                        var pageClock = Stopwatch.StartNew();
                        bmp = await _render.RenderForOcrAsync(
                            sourceBytes, i, PageGeometry.DisplayedW(in box), PageGeometry.DisplayedH(in box), ct)
                            .ConfigureAwait(false);
                        if (bmp is null)
                        {
                            // A failed render still counts as attempted, so a run where every
                            // render fails reports a recognition error rather than "nothing to
                            // do".
                            attempted++;
                            recognizedNothing++;
                            continue;
                        }
                        attempted++;
                        long renderMs = pageClock.ElapsedMilliseconds;
                        // Rotation is passed from the page geometry read above, not from the
                        // rendered bitmap.
                        var read = await _engine.RecognizeAsync(bmp, i, rotation, ct).ConfigureAwait(false);
                        DiagnosticLogBuffer.Shared.Info("ocr",
                            $"page_read index={i} px={bmp.Width}x{bmp.Height} render_ms={renderMs} " +
                            $"recognize_ms={pageClock.ElapsedMilliseconds - renderMs} words={read.Words.Count}");
                        // The text layer is written into the open document in place; nothing
                        // reaches the output bytes until the save after the loop.
                        if (OcrTextLayerWriter.AppendInvisibleText(page, read))
                        {
                            ocrPages++;
                            continue;
                        }
                        // The engine ran but found nothing worth embedding (blank / photographic page). Counted
                        // separately from pages that already had text.
                        recognizedNothing++;
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancel after some pages were embedded still saves and returns those
                        // pages, since the check below only fails when none were written.
                        cancelledMidRun = true;
                        break;
                    }
                    catch
                    {
                        // One undecodable page must not sink the rest of the document.
                        recognizedNothing++;
                    }
                    finally
                    {
                        bmp?.Dispose();
                        // Progress fires once per page in every outcome, including cancellation,
                        // before the loop exits.
                        progress?.Invoke(i + 1, doc.PageCount);
                    }
                }

                if (cancelledMidRun && ocrPages == 0)
                    return Fail("cancelled", started.ElapsedMilliseconds);

                // With nothing attempted and nothing written, every page was skipped, so this is
                // reported as success without bytes.
                if (ocrPages == 0 && attempted == 0)
                    // Every page already had its own text. Nothing useful to embed — return no bytes so the
                    // caller doesn't save a no-op copy of the same file, and distinguish this from a real
                    // render/recognition failure so the user-facing message can tell them the truth.
                    return new OcrRunResult(
                        Success: true,
                        Bytes: null,
                        PageCount: doc.PageCount,
                        OcrPageCount: 0,
                        SkippedPageCount: skipped,
                        DurationMs: started.ElapsedMilliseconds,
                        FailureReason: null);

                if (ocrPages == 0)
                    // We tried to OCR pages but every one failed or recognised nothing — a recognition error.
                    return new OcrRunResult(
                        Success: false,
                        Bytes: null,
                        PageCount: doc.PageCount,
                        OcrPageCount: 0,
                        SkippedPageCount: skipped + recognizedNothing,
                        DurationMs: started.ElapsedMilliseconds,
                        FailureReason: "recognition_error");

                int total = doc.PageCount;
                using var output = new MemoryStream();
                // The stream is kept open because ToArray is called on it afterwards.
                doc.Save(output, closeStream: false);
                return new OcrRunResult(
                    Success: true,
                    Bytes: output.ToArray(),
                    PageCount: total,
                    OcrPageCount: ocrPages,
                    SkippedPageCount: skipped + recognizedNothing,
                    DurationMs: started.ElapsedMilliseconds,
                    FailureReason: null);
            }
            catch (OperationCanceledException)
            {
                return Fail("cancelled", started.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("ocr", "make_searchable_failed exception=" + ex.GetType().FullName +
                    " message=" + LogRedaction.Redact(ex.Message), ex);
                return Fail("recognition_error", started.ElapsedMilliseconds);
            }
            finally
            {
                // The document is disposed on every return path, including the early failure
                // returns inside the try.
                doc?.Dispose();
            }
        }, ct);
    }

    /// <summary>
    /// Enumerates the pages that actually need OCR. Decides the text-bearing skip set purely from bytes (no
    /// bitmap work) and emits an <see cref="OcrPageJob"/> per candidate page. Already-OCR'd / text-bearing
    /// pages are omitted up-front so the UI's determinate progress total is honest.
    ///
    /// <para>Engine unavailable → empty list. A document with no eligible pages or one that cannot be read
    /// → empty list.</para>
    /// </summary>
    public Task<IReadOnlyList<OcrPageJob>> PlanAsync(byte[] sourceBytes, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sourceBytes);
        return Task.Run<IReadOnlyList<OcrPageJob>>(() =>
        {
            if (!_engine.IsAvailable) return Array.Empty<OcrPageJob>();
            try
            {
                var textBearing = ComputeTextBearingPages(sourceBytes, out _);
                // Import mode is enough here because the plan only reads pages and never saves.
                using var doc = PdfReader.Open(new MemoryStream(sourceBytes, writable: false), PdfDocumentOpenMode.Import);
                var jobs = new List<OcrPageJob>();
                for (int i = 0; i < doc.PageCount; i++)
                {
                    // Cancellation is rethrown rather than turned into an empty plan, so a caller
                    // can tell a cancelled plan from a document with no eligible pages.
                    ct.ThrowIfCancellationRequested();
                    var page = doc.Pages[i];
                    if (OcrTextLayerWriter.IsAlreadyOcrd(page) || textBearing.Contains(i)) continue;
                    // The geometry captured here is the reference that the write phase compares
                    // against before embedding.
                    jobs.Add(new OcrPageJob(i, PageGeometry.Read(page)));
                }
                return jobs;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("ocr", "plan_failed exception=" + ex.GetType().FullName, ex);
                return Array.Empty<OcrPageJob>();
            }
        }, ct);
    }

    /// <summary>
    /// Renders one page and reads it with the OCR engine, returning the result and the
    /// <see cref="OcrPageJob"/> it came from so <see cref="WriteTextLayers"/> can reconcile geometry. The
    /// render uses the box snapshot captured at plan time. Returns null when the page cannot be rendered.
    /// </summary>
    public async Task<OcrPageRead?> ReadPageAsync(byte[] sourceBytes, OcrPageJob job, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sourceBytes);
        var clock = Stopwatch.StartNew();
        var box = job.Box;
        // The bitmap is disposed when the method returns, after recognition has finished with it.
        using var bmp = await _render.RenderForOcrAsync(sourceBytes, job.PageIndex,
            PageGeometry.DisplayedW(in box), PageGeometry.DisplayedH(in box), ct).ConfigureAwait(false);
        // A failed render yields null, while a cancellation or engine exception propagates to the
        // caller.
        if (bmp is null) return null;
        long renderMs = clock.ElapsedMilliseconds;
        var result = await _engine.RecognizeAsync(bmp, job.PageIndex, job.Box.Rotation, ct).ConfigureAwait(false);
        DiagnosticLogBuffer.Shared.Info("ocr",
            $"page_read index={job.PageIndex} px={bmp.Width}x{bmp.Height} render_ms={renderMs} " +
            $"recognize_ms={clock.ElapsedMilliseconds - renderMs} words={result.Words.Count}");
        return new OcrPageRead(job, result);
    }

    /// <summary>
    /// The sequential, in-order mutation phase. Decodes <paramref name="currentBytes"/> ONCE, applies every
    /// accepted <see cref="OcrPageRead"/>'s write through <see cref="OcrTextLayerWriter.AppendInvisibleText"/>,
    /// and re-serialises ONCE. A page whose write is skipped because <see cref="PageGeometry.Read"/> no longer
    /// matches the plan-time <see cref="OcrPageJob.Box"/> is recorded in
    /// <see cref="OcrLayerWrite.PassedOver"/> — never a corrupted geometry, never a write to the wrong page.
    /// </summary>
    public static OcrLayerWrite WriteTextLayers(
        byte[] currentBytes,
        IReadOnlyList<(int PageIndex, OcrPageRead Read)> pages)
    {
        ArgumentNullException.ThrowIfNull(currentBytes);
        ArgumentNullException.ThrowIfNull(pages);
        // Each call decodes the current bytes afresh, so reads taken from older bytes are checked
        // against whatever the document holds now.
        using var doc = PdfReader.Open(new MemoryStream(currentBytes, writable: false), PdfDocumentOpenMode.Modify);
        int written = 0;
        var passedOver = new List<int>();
        foreach (var (idx, read) in pages)
        {
            // An index outside the current page range is recorded as passed over rather than
            // thrown, so one stale entry does not abort the other writes.
            if (idx < 0 || idx >= doc.PageCount) { passedOver.Add(idx); continue; }
            var page = doc.Pages[idx];
            // A page that already has an OCR layer is skipped silently and is not listed as passed
            // over.
            if (OcrTextLayerWriter.IsAlreadyOcrd(page)) continue;
            // Box reconciliation: if the geometry read from the current document doesn't match what
            // plan-time recorded, refuse to write — a changed /Rotate, /CropBox or /UserUnit must not be
            // silently corrupted.
            if (PageGeometry.Read(page) != read.Job.Box) { passedOver.Add(idx); continue; }
            if (OcrTextLayerWriter.AppendInvisibleText(page, read.Result)) written++;
        }
        // When nothing was written no bytes are returned, and the caller keeps its current bytes.
        if (written == 0) return new OcrLayerWrite(null, 0, passedOver);
        using var output = new MemoryStream();
        doc.Save(output, closeStream: false);
        return new OcrLayerWrite(output.ToArray(), written, passedOver);
    }

    /// <summary>
    /// Failures report zero pages and zero skips whatever was processed before the failure.
    /// </summary>
    private static OcrRunResult Fail(string reason, long ms) => new(
        Success: false, Bytes: null, PageCount: 0, OcrPageCount: 0, SkippedPageCount: 0,
        DurationMs: ms, FailureReason: reason);

    /// <summary>
    /// 0-based indexes of pages carrying real selectable text, i.e. more than 8 non-whitespace characters.
    /// PdfPig parses the content stream as-is, so an existing OCR layer also counts and is not stacked upon.
    /// </summary>
    private static HashSet<int> ComputeTextBearingPages(byte[] bytes, out int pageTotal)
    {
        var bearing = new HashSet<int>();
        using var doc = UglyToad.PdfPig.PdfDocument.Open(bytes);
        pageTotal = doc.NumberOfPages;
        // PdfPig page numbers are 1-based; the stored index is shifted down by one to match
        // PDFsharp's 0-based pages.
        for (int n = 1; n <= doc.NumberOfPages; n++)
        {
            try
            {
                Page page = doc.GetPage(n);
                int nonWhitespace = 0;
                string text = page.Text;
                for (int c = 0; c < text.Length; c++)
                {
                    if (!char.IsWhiteSpace(text[c])) nonWhitespace++;
                    // Counting stops at nine, since the threshold only needs to know whether the
                    // count goes past 8.
                    if (nonWhitespace > OcrConstants.ExistingTextCharThreshold) break;
                }
                // Strictly MORE than 8 real characters.
                if (nonWhitespace > OcrConstants.ExistingTextCharThreshold) bearing.Add(n - 1);
            }
            catch
            {
                // An unreadable page is treated as image-only.
            }
        }
        return bearing;
    }
}
