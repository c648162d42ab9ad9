using Galvorix.Core.Marks;
using Galvorix.Core.Pages;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Page-level structural operations on a PDF byte stream. Each method opens a fresh
/// <see cref="PdfDocument"/>, makes one structural change, and saves a new byte array.
/// The source bytes are never modified.
/// </summary>
public sealed class PdfPageService
{
    /// <summary>Moves the page at <paramref name="sourceIndex"/> to
    /// <paramref name="destinationIndex"/>. A same-index move still re-saves.</summary>
    public Task<byte[]> MovePageAsync(byte[] sourcePdf, int sourceIndex,
        int destinationIndex, CancellationToken ct = default)
    {
        // Null is rejected before Task.Run, so it throws straight to the caller rather than from
        // inside the returned task.
        ArgumentNullException.ThrowIfNull(sourcePdf);
        return Task.Run<byte[]>(() =>
        {
            using var input = new MemoryStream(sourcePdf, writable: false);
            // Modify mode is needed because the same document is changed and then saved.
            using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
            int count = doc.PageCount;
            // Both indices are checked against the opened page count, which is unknown until the
            // bytes are parsed.
            if (sourceIndex < 0 || sourceIndex >= count)
                throw new ArgumentOutOfRangeException(nameof(sourceIndex));
            if (destinationIndex < 0 || destinationIndex >= count)
                throw new ArgumentOutOfRangeException(nameof(destinationIndex));
            // Equal indices skip the move, but the document is still saved below, so the caller
            // always gets fresh bytes.
            if (sourceIndex != destinationIndex)
            {
                ct.ThrowIfCancellationRequested();
                doc.Pages.MovePage(sourceIndex, destinationIndex);
            }
            return Save(doc, ct);
        }, ct);
    }

    /// <summary>Deletes the page at <paramref name="index"/>. Returns <c>null</c> when fewer than
    /// two pages exist, since a PDF with zero pages saves nothing worth keeping.</summary>
    public Task<byte[]> DeletePageAsync(byte[] sourcePdf, int index, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePdf);
        return Task.Run<byte[]>(() =>
        {
            using var input = new MemoryStream(sourcePdf, writable: false);
            using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
            int count = doc.PageCount;
            if (index < 0 || index >= count)
                throw new ArgumentOutOfRangeException(nameof(index));
            // This check comes after the range check, so on a one-page document index 0 returns
            // null and any other index throws.
            if (count <= 1)
                return null;
            ct.ThrowIfCancellationRequested();
            doc.Pages.RemoveAt(index);
            return Save(doc, ct);
        }, ct);
    }

    /// <summary>Keeps pages from <paramref name="startIndex"/> through the end, dropping
    /// everything before. Returns <c>null</c> when the source has fewer than two pages, when
    /// <paramref name="startIndex"/> is 0 or out of range, or when the split would produce an
    /// empty document. The pages are imported into a new document.</summary>
    public Task<byte[]> SplitFromAsync(byte[] sourcePdf, int startIndex,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePdf);
        return Task.Run<byte[]>(() =>
        {
            using var input = new MemoryStream(sourcePdf, writable: false);
            // Import mode is what lets this document's pages be added to a different document.
            using var source = PdfReader.Open(input, PdfDocumentOpenMode.Import);
            int count = source.PageCount;
            // A startIndex of 0 would copy every page, so it returns null. For example, with 5
            // pages and startIndex 2, pages 2, 3 and 4 are kept and the result has 3 pages.
            if (count <= 1 || startIndex <= 0 || startIndex >= count)
                return null;
            using var output = new PdfDocument();
            for (int i = startIndex; i < count; i++)
            {
                ct.ThrowIfCancellationRequested();
                _ = output.AddPage(source.Pages[i]);
            }
            return output.PageCount == 0 ? null : Save(output, ct);
        }, ct);
    }

    /// <summary>
    /// Appends each PDF in <paramref name="others"/> onto <paramref name="sourcePdf"/>'s page
    /// list, in order. Each input is opened with <see cref="PdfDocumentOpenMode.Import"/>.
    ///
    /// <para>One input's failure is skipped rather than fatal: the rest of the batch still lands,
    /// and <see cref="MergeResult.Skipped"/> counts what was dropped. Pages a failed input had
    /// already added are removed again before the failure is recorded.</para>
    /// </summary>
    public Task<MergeResult> MergeAsync(byte[] sourcePdf, IReadOnlyList<byte[]> others,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePdf);
        ArgumentNullException.ThrowIfNull(others);
        return Task.Run<MergeResult>(() =>
        {
            using var input = new MemoryStream(sourcePdf, writable: false);
            using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
            int added = 0;
            int skipped = 0;
            foreach (var bytes in others)
            {
                ct.ThrowIfCancellationRequested();
                // Null or empty entries are counted as skipped without being opened.
                if (bytes is null || bytes.Length <= 0)
                {
                    skipped++;
                    continue;
                }
                // This input's starting count marks where a rollback must stop, so pages from
                // earlier inputs survive this input's failure.
                int before = doc.PageCount;
                try
                {
                    using var incoming = new MemoryStream(bytes, writable: false);
                    using var source = PdfReader.Open(incoming, PdfDocumentOpenMode.Import);
                    for (int i = 0; i < source.PageCount; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        _ = doc.AddPage(source.Pages[i]);
                    }
                    // The page-count difference is taken only after the whole input is added. For
                    // example, with 3 pages before and a 4-page input, added grows by 4.
                    added += doc.PageCount - before;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown, so it aborts the whole merge instead of being
                    // counted as a skipped input.
                    throw;
                }
                catch
                {
                    // Pages are trimmed from the end back to the recorded count, which undoes a
                    // partly added input.
                    while (doc.PageCount > before)
                        doc.Pages.RemoveAt(doc.PageCount - 1);
                    skipped++;
                }
            }
            // When nothing was added, no save happens and Bytes is null, but the skip count is
            // still reported.
            return new MergeResult(added > 0 ? Save(doc, ct) : null, added, skipped);
        }, ct);
    }

    /// <summary>Result of <see cref="MergeAsync"/>.</summary>
    /// <param name="Bytes">
    /// The merged document, or <c>null</c> when no page was added.
    /// </param>
    /// <param name="PagesAdded">
    /// How many pages the merge added across every input.
    /// </param>
    /// <param name="Skipped">
    /// How many inputs were skipped as empty or unreadable.
    /// </param>
    public readonly record struct MergeResult(byte[]? Bytes, int PagesAdded, int Skipped);

    /// <summary>Inserts a blank page right after <paramref name="afterIndex"/>, carrying that
    /// page's own format over. The carried <see cref="BlankPageSpec"/> is returned with the new
    /// bytes; <c>null</c> when <paramref name="afterIndex"/> is not a valid page index, when no
    /// spec matches that page, or when the page could not be inserted.</summary>
    public Task<BlankPageResult?> InsertBlankAsync(byte[] sourcePdf, int afterIndex,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePdf);
        return Task.Run<BlankPageResult?>(() =>
        {
            using var input = new MemoryStream(sourcePdf, writable: false);
            using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
            if (afterIndex < 0 || afterIndex >= doc.PageCount)
                return null;
            // The format comes from the page the new blank follows.
            BlankPageSpec? spec = BlankPages.SpecMatching(doc.Pages[afterIndex]);
            if (spec is not { } carried)
                return null;
            // Inserting at afterIndex + 1 places the page directly after it; when afterIndex is
            // the last page, the blank is appended.
            return BlankPages.Insert(doc, afterIndex + 1, carried) == null
                ? null
                : new BlankPageResult(Save(doc, ct), carried);
        }, ct);
    }

    /// <summary>Writes a blank page at <paramref name="position"/>. Unlike
    /// <see cref="InsertBlankAsync"/> the format comes from the caller. Returns the new document,
    /// or <c>null</c> when the page could not be inserted.</summary>
    public Task<byte[]?> InsertBlankAtAsync(byte[] sourcePdf, int position, BlankPageSpec spec,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePdf);
        return Task.Run<byte[]?>(() =>
        {
            using var input = new MemoryStream(sourcePdf, writable: false);
            using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
            return BlankPages.Insert(doc, position, spec) == null ? null : Save(doc, ct);
        }, ct);
    }

    /// <summary>Removes the page at <paramref name="index"/> only if it is still
    /// the blank this app would have written, judged by looking at the page itself.</summary>
    /// <remarks>
    /// The check works off PdfSharp's own objects, not bytes. A /Filter isn't checked
    /// explicitly: the content stream is read in its decoded form.
    /// </remarks>
    public Task<(BlankRemoval Result, byte[]? Bytes)> RemoveBlankPageAsync(byte[] sourcePdf,
        int index, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePdf);
        return Task.Run<(BlankRemoval, byte[]?)>(() =>
        {
            using var input = new MemoryStream(sourcePdf, writable: false);
            using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
            // The uint cast folds negative indices into the upper-bound test, because -1 becomes
            // 4294967295. A one-page document is refused even when its only page is blank.
            if ((uint)index >= (uint)doc.PageCount || doc.PageCount <= 1)
                return (BlankRemoval.Refused, null);
            if (!IsPristineBlank(doc.Pages[index]))
                return (BlankRemoval.NotBlank, null);
            doc.Pages.RemoveAt(index);
            return (BlankRemoval.Removed, Save(doc, ct));
        }, ct);
    }

    /// <summary>Outcome of <see cref="RemoveBlankPageAsync"/>. Only <c>Removed</c>
    /// comes with new bytes; the other two return <c>null</c> bytes. <c>Refused</c>
    /// means the index was out of range or the document has a single page.</summary>
    public enum BlankRemoval
    {
        Removed,
        NotBlank,
        Refused,
    }

    /// <summary>True when <paramref name="page"/> has a single content stream that
    /// decodes to <c>1 g 0 0 {w} {h} re f</c>, nothing else. Annotations are allowed
    /// only when every one of them is a mark this app recognises; any other
    /// annotation, or a stream that won't decode, disqualifies the page.</summary>
    internal static bool IsPristineBlank(PdfPage page)
    {
        // Read through Elements["/Contents"], not Contents: the convenience
        // property silently creates the entry when absent, which would mutate
        // exactly the caller state this check is meant to respect.
        if (page.Elements["/Annots"] is { } annots)
        {
            // /Annots may be an indirect reference to an array or an inline array, so both forms
            // are resolved.
            var list = (annots as PdfReference)?.Value as PdfArray ?? annots as PdfArray;
            // Every entry must resolve to a dictionary that MarkReader recognises. An empty array
            // passes, because All is true on no elements.
            if (list is null || !list.Elements.All(item =>
                (((item as PdfReference)?.Value as PdfDictionary) ?? item as PdfDictionary)
                    is { } annot && MarkReader.KindOf(annot) is not null))
                return false;
        }
        // If /Contents is an array of streams, neither cast matches and target stays null, which
        // is what limits a match to a single stream.
        var target = (page.Elements["/Contents"] as PdfReference)?.Value as PdfDictionary
                     ?? page.Elements["/Contents"] as PdfDictionary;
        if (target?.Stream is null)
            return false;
        byte[] bytes;
        try
        {
            // Decoding can throw on a filter that can't be undone, and such a page is treated as
            // not blank.
            bytes = target.Stream.UnfilteredValue;
        }
        catch
        {
            return false;
        }
        // Trim drops surrounding whitespace, and the anchors forbid any other operator. "1 g 0 0
        // 612 792 re f" matches. Signs and exponents are not accepted in the size.
        return System.Text.RegularExpressions.Regex.IsMatch(
            System.Text.Encoding.ASCII.GetString(bytes).Trim(),
            @"^1 g 0 0 [0-9.]+ [0-9.]+ re f$");
    }

    /// <summary>Result of <see cref="InsertBlankAsync"/>. Named rather than a bare tuple so a
    /// call site reads as what the caller actually uses: new bytes and the spec they carried.</summary>
    public readonly record struct BlankPageResult(byte[] Bytes, BlankPageSpec Spec);

    private static byte[] Save(PdfDocument doc, CancellationToken ct)
    {
        // This last cancellation check runs before the save, which is the costly step.
        ct.ThrowIfCancellationRequested();
        using var output = new MemoryStream();
        // The stream is left open so ToArray can still read it after the save.
        doc.Save(output, closeStream: false);
        return output.ToArray();
    }
}
