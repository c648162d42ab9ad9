// Stands in for the enums of the Tesseract .NET wrapper; values are those of the libtesseract C API.
namespace Tesseract;

/// <summary>OCR engine mode (TessOcrEngineMode).</summary>
public enum EngineMode
{
    TesseractOnly = 0,
    LstmOnly = 1,
    TesseractAndLstm = 2,
    Default = 3,
}

/// <summary>Page segmentation mode (TessPageSegMode).</summary>
public enum PageSegMode
{
    OsdOnly = 0,
    AutoOsd = 1,
    AutoOnly = 2,
    Auto = 3,
    SingleColumn = 4,
    SingleBlockVertText = 5,
    SingleBlock = 6,
    SingleLine = 7,
    SingleWord = 8,
    CircleWord = 9,
    SingleChar = 10,
    SparseText = 11,
    SparseTextOsd = 12,
    RawLine = 13,
}

/// <summary>Iterator level (TessPageIteratorLevel).</summary>
public enum PageIteratorLevel
{
    Block = 0,
    Para = 1,
    TextLine = 2,
    Word = 3,
    Symbol = 4,
}
