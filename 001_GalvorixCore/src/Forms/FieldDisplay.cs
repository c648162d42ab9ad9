using Galvorix.Core.Pdf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Galvorix.Core.Forms;

/// <summary>
/// Keeps a widget's own drawing off the document's screen, for a client that draws the same widgets in
/// its own renderer. The appearance stream is left where it was, because something still has to print.
///
/// A viewer that lays an in-place editor over the field and does not switch its rendering off shows the
/// field twice: once drawn from the appearance stream, once drawn by the editor, the cursor and the
/// selection on top.
///
/// A client that decides which fields it draws from <see cref="FieldDisplay.ClientDrawsLikeTheMac"/>
/// shows none of this; the editor is the only thing that draws a field's content and display can be left
/// alone.
/// </summary>
public static class FieldDisplay
{
    // PDF 32000-1, 12.5.3, table 165.
    private const int NoViewBit = 1 << 5;

    /// <summary>The widgets the client draws itself: those that take an in-place editor.</summary>
    public static bool ClientDrawsLikeTheMac(FormWidget widget) => widget.TakesInPlaceEditor;

    /// <param name="clientDraws">One <see cref="FieldDisplay.ClientDrawsLikeTheMac"/> answers.</param>
    /// <returns>How many widgets the client was given.</returns>
    public static int Hide(PdfDocument doc, Func<FormWidget, bool> clientDraws)
    {
        var widgets = DetectedFieldReader.ReadWidgets(doc);
        var file = DetectedFieldReader.FileWidgets(doc);
        var hidden = 0;
        // Widgets and file widgets are matched by index, so both reads must list the same widgets
        // in the same order.
        for (var i = 0; i < file.Count; i++)
        {
            if (!clientDraws(widgets[i]))
            {
                continue;
            }
            var dict = file[i].Dict;
            // Existing flags are kept; a missing or non-numeric /F counts as 0.
            var flags = PlacedTextReader.TryNumber(dict.Elements["/F"], out var f) ? (int)f : 0;
            // Only the no-view bit is added, so printing still uses the appearance stream.
            dict.Elements["/F"] = new PdfInteger(flags | NoViewBit);
            // Counted even when the bit was already set, so a second call reports the same number.
            hidden++;
        }
        return hidden;
    }

    /// <summary>The saved document with those widgets not drawn; <code>null</code> when there is none.</summary>
    public static byte[]? Build(byte[] bytes, Func<FormWidget, bool> clientDraws)
    {
        using var doc = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
        // Nothing to hide means the input bytes are already the answer, and saving is skipped.
        if (Hide(doc, clientDraws) == 0)
        {
            return null;
        }
        using var ms = new MemoryStream();
        // closeStream false keeps ms open so ToArray can still read it.
        doc.Save(ms, closeStream: false);
        return ms.ToArray();
    }
}
