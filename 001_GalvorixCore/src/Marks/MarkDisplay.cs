using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Galvorix.Core.Marks;

/// <summary>
/// Display switches for marks, using the annotation flags that renderers
/// honor (ISO 32000-1, Table 165).
/// </summary>
public static class MarkDisplay
{
   /// <summary>
   /// Sets NoView and clears Hidden on the selected file marks; returns how
   /// many were changed.
   /// </summary>
   public static int Hide(PdfDocument doc, Func<Mark, bool>? which = null)
   {
      ArgumentNullException.ThrowIfNull(doc);
      var hidden = 0;
      for (var p = 0; p < doc.PageCount; p++)
         foreach (FileMark f in MarkReader.FileMarks(doc.Pages[p], p))
            if (which is null || which(f.Model))
            {
               // A missing or non-numeric /F counts as 0.
               int flags = Galvorix.Core.Pdf.PlacedTextReader.TryNumber(f.Dict.Elements["/F"], out double v)
                  ? (int)v : 0;
               // Bit 32 is NoView and bit 2 is Hidden. The other flag bits are kept.
               f.Dict.Elements["/F"] = new PdfInteger((flags | 32) & ~2);
               hidden++;
            }
      return hidden;
   }

   /// <summary>
   /// A copy of the file with marks hidden from renderers (see <see cref="Hide"/>),
   /// or null when the selection matches nothing.
   /// </summary>
   public static byte[]? ScreenCopy(byte[] bytes, Func<Mark, bool>? which = null)
   {
      ArgumentNullException.ThrowIfNull(bytes);
      using PdfDocument doc = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
      // Nothing is saved when no mark matched, and the caller gets null instead of an unchanged
      // copy.
      if (Hide(doc, which) == 0)
         return null;
      using MemoryStream output = new();
      // The stream is left open so that ToArray can read it after Save.
      doc.Save(output, closeStream: false);
      return output.ToArray();
   }
}
