namespace GALVORIX.Services.Pdf.Ocr;

/// <summary>
/// Progress callback taking the pages done so far and the total page count.
/// </summary>
public delegate void OcrProgress(int pageDone, int pageTotal);
