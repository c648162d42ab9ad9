using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Tesseract;

namespace GALVORIX.Services.Pdf.Ocr;

/// <summary>
/// Local OCR engine backed by Tesseract.NET. Runs on the machine (no cloud
/// calls) so document contents never leave the machine.
/// </summary>
public sealed class TesseractOcrEngine : IOcrEngine
{
    private readonly Lazy<bool> _available;
    private readonly string _languages;

    /// <param name="tessdataPath">
    /// Directory containing the <c>*.traineddata</c> language files. When
    /// <c>null</c>, auto-discovers: app base <c>tessdata</c> folder, then
    /// <c>$TESSDATA_PREFIX</c>, then common system locations.
    /// </param>
    /// <param name="language">Tesseract language code(s), e.g. <c>"eng"</c> or <c>"eng+fra"</c>.</param>
    public TesseractOcrEngine(string? tessdataPath = null, string language = "eng")
    {
        // A blank language falls back to "eng", so every path below always gets at least one code.
        _languages = string.IsNullOrWhiteSpace(language) ? "eng" : language;
        // An explicit path is used as given, with no check that the language files exist.
        TessdataPath = tessdataPath ?? ResolveDefaultTessdataDir(_languages);
        // The probe builds a full TesseractEngine, so it is deferred to first use and then cached
        // for the engine's lifetime.
        _available = new Lazy<bool>(ProbeAvailability, isThreadSafe: true);
    }

    // Common system tessdata locations on Linux, checked after the bundled folder
    // and $TESSDATA_PREFIX.
    private static readonly string[] SystemTessdataDirs =
    {
        "/usr/share/tesseract-ocr/5/tessdata",
        "/usr/share/tesseract-ocr/4.00/tessdata",
        "/usr/share/tesseract-ocr/tessdata",
        "/usr/share/tessdata",
        "/usr/local/share/tessdata",
        "/usr/share/tesseract/tessdata",
    };

    /// <summary>
    /// On Linux, Tesseract's native import of <c>libdl</c> may not resolve because no
    /// plain <c>libdl.so</c> file exists. Redirect it to <c>libc.so.6</c>, falling back
    /// to <c>libdl.so.2</c>.
    /// </summary>
    static TesseractOcrEngine()
    {
        // Only Linux has a separate libdl image; Windows/macOS use the OS loader.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return;
        }

        try
        {
            // The resolver applies only to imports from the Tesseract assembly; returning Zero for
            // other names hands them back to the default loader.
            NativeLibrary.SetDllImportResolver(typeof(TesseractEngine).Assembly, (name, _, _) =>
            {
                if (name == "libdl")
                {
                    // On current glibc the dl functions live in libc.so.6, so it is tried first
                    // and libdl.so.2 only if that fails.
                    if (NativeLibrary.TryLoad("libc.so.6", out nint libc))
                    {
                        return libc;
                    }
                    if (NativeLibrary.TryLoad("libdl.so.2", out nint libdl))
                    {
                        return libdl;
                    }
                }
                return IntPtr.Zero;
            });
        }
        catch
        {
            // If registration fails (another resolver owns Tesseract's native
            // import), the default native loading applies.
        }
    }

    private static string ResolveDefaultTessdataDir(string languages)
    {
        string[] langs = languages.Split('+', StringSplitOptions.RemoveEmptyEntries);

        bool HasAllLanguages(string dir)
        {
            // A folder counts only if it holds every requested language; one missing file rejects
            // it.
            if (langs.Length == 0 || string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                return false;
            }

            foreach (var code in langs)
            {
                if (!File.Exists(Path.Combine(dir, code + ".traineddata")))
                {
                    return false;
                }
            }

            return true;
        }

        var bundled = Path.Combine(AppContext.BaseDirectory, "tessdata");
        if (HasAllLanguages(bundled))
        {
            return bundled;
        }

        var prefix = Environment.GetEnvironmentVariable("TESSDATA_PREFIX");
        if (!string.IsNullOrWhiteSpace(prefix))
        {
            if (HasAllLanguages(prefix))
            {
                return prefix;
            }

            var nested = Path.Combine(prefix, "tessdata");
            if (HasAllLanguages(nested))
            {
                return nested;
            }
        }

        foreach (var dir in SystemTessdataDirs)
        {
            if (HasAllLanguages(dir))
            {
                return dir;
            }
        }

        // Nothing matched, so the bundled path is returned even if it lacks data; IsAvailable then
        // reports false.
        return bundled;
    }

    /// <summary>Resolved tessdata directory (may not exist if OCR is unavailable).</summary>
    public string TessdataPath { get; }

    /// <summary>
    /// The exact location the engine is initialized with; currently the same as
    /// <see cref="TessdataPath"/>.
    /// </summary>
    public string EngineDataPath => TessdataPath;

    public bool IsAvailable => _available.Value;

    private bool ProbeAvailability()
    {
        // Cheap filesystem probe for whichever languages were requested.
        try
        {
            if (!Directory.Exists(TessdataPath))
            {
                return false;
            }

            // Unlike path resolution, this passes if any single language file exists; the engine
            // construction below then fails if any other one is missing.
            bool anyData = false;
            foreach (var code in _languages.Split(
                '+',
                StringSplitOptions.RemoveEmptyEntries))
            {
                if (File.Exists(Path.Combine(TessdataPath, code + ".traineddata")))
                {
                    anyData = true;
                    break;
                }
            }

            if (!anyData)
            {
                return false;
            }

            // Instantiating the engine here also verifies the native Tesseract
            // assets are loadable. A failure here must NOT throw — it just marks
            // OCR unavailable (the app then skips OCR).
            using var probe = new TesseractEngine(EngineDataPath, _languages, EngineMode.Default);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public Task<OcrPageResult> RecognizeAsync(
        SKBitmap pageBitmap,
        int pageIndex,
        int rotationApplied,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pageBitmap);

        return Task.Run(() =>
        {
            // 300 is fixed in every result, whatever the bitmap's real resolution.
            var empty = new OcrPageResult(pageIndex, rotationApplied, OcrConstants.RenderDpi, Array.Empty<OcrWord>());

            if (!IsAvailable)
            {
                return empty;
            }

            try
            {
                ct.ThrowIfCancellationRequested();
                var words = TesseractRecognizer.Recognize(pageBitmap, EngineDataPath, _languages, ct);
                if (words is null || words.Count == 0)
                {
                    return empty;
                }

                return new OcrPageResult(pageIndex, rotationApplied, OcrConstants.RenderDpi, words);
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through to the caller; every other fault becomes an empty
                // result.
                throw;
            }
            catch
            {
                // Per-page best-effort: swallow engine faults so one bad page doesn't
                // abort the whole-document OCR pass.
                return empty;
            }
        }, ct);
    }
}
