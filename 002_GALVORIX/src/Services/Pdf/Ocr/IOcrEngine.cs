using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace GALVORIX.Services.Pdf.Ocr;

/// <summary>
/// OCR engine contract: IsAvailable reports readiness, and RecognizeAsync reads one page bitmap
/// given its index, the rotation already applied, and a cancellation token.
/// </summary>
public interface IOcrEngine
{
    bool IsAvailable { get; }

    Task<OcrPageResult> RecognizeAsync(SKBitmap pageBitmap, int pageIndex, int rotationApplied, CancellationToken ct = default);
}
