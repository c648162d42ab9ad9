namespace GALVORIX.Services.Pdf.Ocr;

/// <summary>
/// One word recovered by OCR: its displayed text plus a page-normalised bounding box.
/// Coordinates live in <c>0..1</c> of the page's width and height as <em>displayed</em> —
/// i.e. after the OCR pipeline rotated the render upright. The caller is responsible for
/// translating to whatever native coordinate system it needs.
/// </summary>
public readonly record struct OcrWord(
    string Text,
    double X,
    double Y,
    double W,
    double H,
    double Confidence);

/// <summary>
/// One OCR pass's results for a single 0-indexed page: the winning rotation, the
/// DPI the bitmap was rendered at, and every word Tesseract emitted in reading order.
/// </summary>
public sealed record OcrPageResult(
    int PageIndex,
    int RotationApplied,
    int RenderDpi,
    IReadOnlyList<OcrWord> Words);
