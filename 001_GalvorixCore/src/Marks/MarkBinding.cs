using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Galvorix.Core.Marks;

/// <summary>
/// The written marks bound to the annotations a save laid down for them: for each mark's id, the
/// source (object, generation, state as read, page rotation) it has in the saved bytes.
/// </summary>
public sealed class MarkBinding
{
    private MarkBinding(IReadOnlyDictionary<Guid, MarkSource> sources) => Sources = sources;

    /// <summary>Each bound mark's source in the saved bytes, by mark id. A mark not found is absent.</summary>
    public IReadOnlyDictionary<Guid, MarkSource> Sources { get; }

    /// <summary>
    /// Reads <paramref name="savedBytes"/> back and pairs each of <paramref name="written"/> with the first
    /// mark annotation on its page that holds the same content and no earlier mark has taken.
    /// </summary>
    public static MarkBinding AfterSave(IReadOnlyList<Mark> written, byte[] savedBytes)
    {
        ArgumentNullException.ThrowIfNull(written);
        ArgumentNullException.ThrowIfNull(savedBytes);
        var sources = new Dictionary<Guid, MarkSource>();
        if (written.Count == 0) return new MarkBinding(sources);
        using var doc = PdfReader.Open(new MemoryStream(savedBytes, false), PdfDocumentOpenMode.Import);
        foreach (var page in written.GroupBy(m => m.PageIndex))
        {
            if (page.Key < 0 || page.Key >= doc.PageCount) continue;
            var files = MarkReader.FileMarks(doc.Pages[page.Key], page.Key);
            var claimed = new HashSet<FileMark>();
            foreach (var mark in page)
            {
                var file = files.FirstOrDefault(f => !claimed.Contains(f) && f.Model.SameContent(mark));
                if (file is null) continue;
                claimed.Add(file);
                sources[mark.Id] = file.Model.Source;
            }
        }
        return new MarkBinding(sources);
    }
}
