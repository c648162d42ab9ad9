namespace GALVORIX.Services.Pdf.Ocr;

/// <summary>
/// Shared OCR values: render at 300 DPI, cap the long edge at 4000 px, drop results below 0.3
/// confidence.
/// </summary>
public static class OcrConstants
{
    public const int RenderDpi = 300;
    public const int MaxLongEdgePx = 4000;
    public const double MinConfidence = 0.3;
    public const int ExistingTextCharThreshold = 8;
    public const string PageMarkerKey = "/GALVORIXOcr";
}
