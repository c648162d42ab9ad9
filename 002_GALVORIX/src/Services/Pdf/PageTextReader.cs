using System.Buffers;
using System.Runtime.CompilerServices;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace GALVORIX.Services.Pdf;

/// <summary>Pulls a page's selectable text from a document's bytes. An upright page is read from the
/// original bytes; a rotated page is read from an upright copy of the document (every page at
/// /Rotate 0), which is built once and cached. When that copy can't be built, a rotated page has no
/// text. PdfPig is used only here, so the application never sees its reader type.</summary>
public sealed class PageTextReader
{
    private readonly byte[] _bytes;
    private byte[]? _upright;
    private readonly object _gate = new();
    private bool _uprightFailed;

    public PageTextReader(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        _bytes = bytes;
    }

    public byte[] Bytes => _bytes;

    /// <summary>A page's text layer. The 0-degree pages read off the bytes as they are; a turned page
    /// reads the shared upright copy, whose pages have no /Rotate.</summary>
    public Galvorix.Core.Forms.ITextLayer Read(int pageIndex)
    {
        using (var document = UglyToad.PdfPig.PdfDocument.Open(_bytes))
        {
            var page = document.GetPage(pageIndex + 1);
            // Rotation can arrive negative or above 360 (-90, 450), so the double modulo folds it
            // into 0..359 first; -90 becomes 270, and only an exact 0 is read from the original
            // bytes.
            if (((page.Rotation.Value % 360) + 360) % 360 == 0)
            {
                return Galvorix.Core.Forms.PdfPigTextLayer.FromPage(document, page);
            }
        }
        var upright = Upright();
        if (upright == null) return Galvorix.Core.Forms.TextLayer.Empty;
        using var uprightDocument = UglyToad.PdfPig.PdfDocument.Open(upright);
        // Page indices match between the two documents because the upright copy only rewrites
        // /Rotate and keeps every page in its place.
        return Galvorix.Core.Forms.PdfPigTextLayer.FromPage(uprightDocument, uprightDocument.GetPage(pageIndex + 1));
    }

    /// <summary>The upright copy of these bytes, fetched at most once and cached — null when the
    /// document can't be rewritten, so a rotated page's text stays unavailable.</summary>
    private byte[]? Upright()
    {
        lock (_gate)
        {
            // A failed build is remembered in its own flag, since a null _upright alone can't tell
            // "not tried yet" from "tried and failed".
            if (_upright != null || _uprightFailed) return _upright;
            _upright = SharedUprightCopy(_bytes);
            _uprightFailed = _upright == null;
            return _upright;
        }
    }

    /// <summary>One upright copy per document byte array.</summary>
    private static readonly ConditionalWeakTable<byte[], Lazy<byte[]?>> UprightCopies = new();

    /// <summary>The shared upright copy of these document bytes, or null when it can't be built.</summary>
    public static byte[]? SharedUprightCopy(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The table is keyed on the array's identity, not its contents, so two equal byte arrays
        // each build their own copy; an entry goes away once its array is collected.
        return UprightCopies.GetValue(bytes, static b => new Lazy<byte[]?>(() =>
        {
            try
            {
                return UprightCopy(b);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("pdf", "upright_copy_failed (a turned page's text is not selectable)", ex);
                return null;
            }
        }, LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    /// <summary>A copy of a PDF whose every page has its /Rotate set to 0.</summary>
    public static byte[] UprightCopy(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        using var document = PdfReader.Open(new MemoryStream(bytes));
        foreach (var page in document.Pages)
        {
            // Every page is set to 0, including pages with no /Rotate entry, so each page of the
            // copy reads upright.
            page.Elements.SetInteger("/Rotate", 0);
        }
        using var rewritten = new MemoryStream();
        // closeStream: false keeps the MemoryStream open after Save so ToArray can still read it.
        document.Save(rewritten, closeStream: false);
        return rewritten.ToArray();
    }
}
