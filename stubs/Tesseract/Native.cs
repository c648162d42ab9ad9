// Stands in for the native layer of the Tesseract .NET wrapper: P/Invoke into Debian's
// libtesseract5 (libtesseract.so.5) and Leptonica (liblept.so.5) C APIs.
using System.Runtime.InteropServices;

namespace Tesseract;

/// <summary>
/// Declares P/Invoke entry points for the libtesseract and Leptonica C functions, bound by their
/// .so.5 library names. Each method passes its arguments straight to the C function of the same
/// name, with enum values passed as plain ints.
/// </summary>
internal static class Native
{
    private const string Tess = "libtesseract.so.5";
    private const string Lept = "liblept.so.5";

    [DllImport(Tess)] internal static extern IntPtr TessBaseAPICreate();
    [DllImport(Tess)] internal static extern void TessBaseAPIDelete(IntPtr handle);
    [DllImport(Tess)] internal static extern void TessBaseAPIEnd(IntPtr handle);

    [DllImport(Tess)]
    internal static extern int TessBaseAPIInit2(IntPtr handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string datapath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string language, int oem);

    [DllImport(Tess)] internal static extern void TessBaseAPISetPageSegMode(IntPtr handle, int mode);
    [DllImport(Tess)] internal static extern void TessBaseAPISetImage2(IntPtr handle, IntPtr pix);
    [DllImport(Tess)] internal static extern int TessBaseAPIRecognize(IntPtr handle, IntPtr monitor);
    [DllImport(Tess)] internal static extern void TessBaseAPIClear(IntPtr handle);
    [DllImport(Tess)] internal static extern IntPtr TessBaseAPIGetIterator(IntPtr handle);

    [DllImport(Tess)] internal static extern void TessResultIteratorDelete(IntPtr it);
    [DllImport(Tess)] internal static extern IntPtr TessResultIteratorGetPageIterator(IntPtr it);
    [DllImport(Tess)] internal static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr it, int level);
    [DllImport(Tess)] internal static extern float TessResultIteratorConfidence(IntPtr it, int level);
    [DllImport(Tess)] internal static extern int TessResultIteratorNext(IntPtr it, int level);
    [DllImport(Tess)] internal static extern void TessDeleteText(IntPtr text);

    [DllImport(Tess)] internal static extern void TessPageIteratorBegin(IntPtr it);
    [DllImport(Tess)]
    internal static extern int TessPageIteratorBoundingBox(IntPtr it, int level,
        out int left, out int top, out int right, out int bottom);

    [DllImport(Lept)] internal static extern IntPtr pixReadMem(byte[] data, UIntPtr size);
    [DllImport(Lept)] internal static extern void pixDestroy(ref IntPtr pix);
}
