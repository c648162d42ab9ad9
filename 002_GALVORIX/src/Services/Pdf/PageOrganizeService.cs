using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Saves page reorder/delete/rotate as a new PDF via PdfSharp. The original file is read
/// (never overwritten), the page operation is applied to an in-memory copy, and the
/// result is written atomically to <c>destinationPath</c> — so a failed or cancelled
/// save leaves the source untouched. Pages are moved/removed/rotated without
/// re-rasterizing, so text and vectors are preserved.
/// </summary>
public sealed class PageOrganizeService
{
    /// <summary>Moves the page at zero-based <paramref name="fromIndex"/> to <paramref name="toIndex"/>.</summary>
    public void MovePage(string sourcePath, string destinationPath, int fromIndex, int toIndex)
        => Mutate(sourcePath, destinationPath, doc =>
        {
            int count = doc.PageCount;
            // Out-of-range indexes are ignored here rather than rejected, so the file is still
            // re-saved unchanged.
            if (fromIndex < 0 || fromIndex >= count) return;
            if (toIndex < 0   || toIndex   >= count) return;
            if (fromIndex == toIndex) return;
            doc.Pages.MovePage(fromIndex, toIndex);
        });

    /// <summary>Removes the page at zero-based <paramref name="index"/>. Keeps at least one page.</summary>
    public void DeletePage(string sourcePath, string destinationPath, int index)
        => Mutate(sourcePath, destinationPath, doc =>
        {
            // The one-page check comes first, so a single-page document always gets this message
            // even when the index is out of range.
            if (doc.PageCount <= 1) throw new PdfSaveException("A PDF must keep at least one page.");
            if (index < 0 || index >= doc.PageCount) throw new PdfSaveException("That page no longer exists.");
            doc.Pages.RemoveAt(index);
        });

    /// <summary>Rotates the page at zero-based <paramref name="pageIndex"/> 90 degrees clockwise.</summary>
    public void RotatePage(string sourcePath, string destinationPath, int pageIndex)
        => Mutate(sourcePath, destinationPath, doc =>
        {
            // There is no range check here; a bad index surfaces as the generic save error through
            // the catch in Mutate.
            PdfPage page = doc.Pages[pageIndex];
            // Adding 90 before the modulo keeps the result in 0–270; a page at 270 goes back to 0.
            page.Rotate = (page.Rotate + 90) % 360;
        });

    /// <summary>
    /// Writes the pages from <paramref name="startIndex"/> (zero-based) to the end into a
    /// new PDF at <paramref name="destinationPath"/>. The source is opened for import
    /// only and its pages are added to a fresh <see cref="PdfDocument"/>, so text and
    /// vectors are kept. <paramref name="startIndex"/> must be after the first page and
    /// before the end. A failed split leaves <paramref name="sourcePath"/> untouched.
    /// </summary>
    public void SplitFromPage(string sourcePath, string destinationPath, int startIndex)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !System.IO.File.Exists(sourcePath))
            throw new PdfSaveException("The original PDF could not be found.");
        if (string.IsNullOrWhiteSpace(destinationPath))
            throw new PdfSaveException("No save location was provided.");

        byte[] output;
        try
        {
            using PdfDocument source = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import);
            // Index 0 would copy the whole document and the last index plus one leaves nothing, so
            // the split point must fall strictly inside the page range.
            if (startIndex <= 0 || startIndex >= source.PageCount)
                throw new PdfSaveException("Choose a later page to split there.");

            using var split = new PdfDocument();
            for (int i = startIndex; i < source.PageCount; i++)
                split.AddPage(source.Pages[i]);
            if (split.PageCount == 0)
                throw new PdfSaveException("There are no pages to split off.");

            using var ms = new MemoryStream();
            split.Save(ms, closeStream: false);
            output = ms.ToArray();
        }
        catch (PdfSaveException) { throw; }
        catch (PdfReaderException ex)
        {
            throw new PdfSaveException("This PDF can't be split. It may be password-protected or use an unsupported format.", ex);
        }
        catch (Exception ex)
        {
            throw new PdfSaveException("The split PDF couldn't be saved. Please try again.", ex);
        }

        // The file is written only after the whole document has been serialized to memory, so any
        // failure above leaves the destination unwritten.
        SignatureStampService.WriteOutputAtomic(output, destinationPath);
    }

    /// <summary>
    /// Writes a re-saved copy of the source, without page changes, to the destination.
    /// </summary>
    public void SaveCopy(string sourcePath, string destinationPath)
        => Mutate(sourcePath, destinationPath, _ => { });

    /// <summary>
    /// Opens the source for modification, applies <paramref name="mutation"/> in memory
    /// and writes the result atomically to <paramref name="destinationPath"/>.
    /// </summary>
    private static void Mutate(string sourcePath, string destinationPath, Action<PdfDocument> mutation)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !System.IO.File.Exists(sourcePath))
            throw new PdfSaveException("The original PDF could not be found.");
        if (string.IsNullOrWhiteSpace(destinationPath))
            throw new PdfSaveException("No save location was provided.");

        byte[] output;
        try
        {
            using PdfDocument doc = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Modify);
            mutation(doc);

            using var ms = new MemoryStream();
            doc.Save(ms, closeStream: false);
            output = ms.ToArray();
        }
        catch (PdfSaveException) { throw; }
        catch (PdfReaderException ex)
        {
            throw new PdfSaveException("This PDF can't be edited. It may be password-protected or use an unsupported format.", ex);
        }
        catch (Exception ex)
        {
            throw new PdfSaveException("The page change couldn't be saved. Please try again.", ex);
        }

        SignatureStampService.WriteOutputAtomic(output, destinationPath);
    }
}
