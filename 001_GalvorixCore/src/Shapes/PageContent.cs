#nullable enable

using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Galvorix.Core.Shapes;

/// <summary>
/// Page-content plumbing shared by the image baker, the shape baker, and
/// flattening: page-owned resources and wrap-and-append.
/// </summary>
internal static class PageContent
{
    // PdfPage caches its resources on first read; once the page's /Resources
    // has been replaced, that cache is dropped so later reads see the new
    // dictionary. Looked up by name, so a missing field is simply skipped.
    private static readonly FieldInfo? PageResourcesCache =
        typeof(PdfPage).GetField("_resources", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// The page's own <c>/XObject</c> dictionary, created under the page's
    /// <c>/Resources</c> when needed — the sanctioned path (copy
    /// the inherited dictionaries, never mutate a shared one). A page with
    /// no own resources gets a copy of the inherited ones.
    /// </summary>
    public static PdfDictionary OwnXObjects(PdfDocument doc, PdfPage page)
    {
        // The page always ends up with its own /Resources dictionary: its own, or a copy of the
        // inherited one, or an empty one.
        var resources = OwnDictionary(doc, page.Elements, "/Resources",
            Inherited(page, "/Resources"));
        // Entries are copied as stored, so a referenced XObject dictionary is replaced by a fresh
        // one on each call.
        var xobjects = OwnDictionary(doc, resources.Elements, "/XObject", null);
        // After this call, page reads of its resources see the copied dictionaries rather than a
        // stale cached one.
        ForgetCachedResources(page);
        return xobjects;
    }

    /// <summary>
    /// <paramref name="prefix"/> plus the lowest number whose name the
    /// dictionary hasn't taken — never overwrite a sibling's resource.
    /// </summary>
    public static string FreeName(PdfDictionary dict, string prefix)
    {
        var n = 1;
        // For example, with /BravelyShape1 and /BravelyShape3 taken, this returns /BravelyShape2.
        while (dict.Elements.ContainsKey(prefix + n.ToString(CultureInfo.InvariantCulture)))
        {
            n++;
        }
        return prefix + n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Append a content fragment to the page. Existing content is wrapped
    /// in <c>q … Q</c> first, so an unbalanced stream can't
    /// swallow the new paint by merging with its half-finished state.
    /// </summary>
    public static void Append(PdfDocument doc, PdfPage page, string content)
    {
        if (content.Length == 0)
        {
            return;
        }

        var existing = ExistingContents(doc, page);
        if (existing.Count == 0)
        {
            // With no content yet there is no state to guard, so the fragment becomes the whole
            // /Contents.
            page.Elements["/Contents"] = AddStream(doc, Encoding.ASCII.GetBytes(content));
            return;
        }

        var open = AddStream(doc, Encoding.ASCII.GetBytes("q\n"));
        // The close and the new content share one stream, so the fragment runs right after the old
        // state is restored.
        var close = AddStream(doc, Encoding.ASCII.GetBytes("Q\n" + content));
        // Streams in, so the new operators run after the old content. An
        // indirect array may be shared by several pages — rewriting it would
        // leak one page's fragment into every aliasing page — so it is left
        // alone and a fresh array built.
        if (page.Elements["/Contents"] is PdfArray { IsIndirect: false } array
            && array.Elements.All(e => e is PdfReference))
        {
            array.Elements.Insert(0, open);
            array.Elements.Add(close);
        }
        else
        {
            var rebuilt = new PdfArray(doc);
            rebuilt.Elements.Add(open);
            foreach (var item in existing)
            {
                rebuilt.Elements.Add(item);
            }
            rebuilt.Elements.Add(close);
            page.Elements["/Contents"] = rebuilt;
        }
    }

    /// <summary>
    /// Add a content stream as an indirect object and return its reference.
    /// </summary>
    private static PdfReference AddStream(PdfDocument doc, byte[] bytes)
    {
        var stream = new PdfDictionary(doc);
        stream.CreateStream(bytes);
        doc.Internals.AddObject(stream);
        return stream.Reference!;
    }

    /// <summary>
    /// The page's <c>/Contents</c> as a list of references — parking a
    /// direct stream as an indirect object first.
    /// </summary>
    private static List<PdfItem> ExistingContents(PdfDocument doc, PdfPage page)
    {
        var items = new List<PdfItem>();
        var contents = page.Elements["/Contents"];
        // Follows one reference, so /Contents may be a referenced array or stream, as well as a
        // direct one.
        switch (contents is PdfReference { Value: { } target } ? target : contents)
        {
            case PdfArray array:
                foreach (var element in array.Elements)
                {
                    switch (element)
                    {
                        case PdfReference:
                            items.Add(element);
                            break;
                        // A direct stream in the array is parked as an
                        // indirect object.
                        case PdfDictionary { Reference: null } child:
                            doc.Internals.AddObject(child);
                            items.Add(child.Reference!);
                            break;
                    }
                }
                break;
            case PdfDictionary stream:
                // A referenced stream is kept by its existing reference rather than parked again.
                if (contents is PdfReference)
                {
                    items.Add(contents!);
                }
                else
                {
                    if (stream.Reference is null) doc.Internals.AddObject(stream);
                    items.Add(stream.Reference!);
                }
                break;
        }
        return items;
    }

    /// <summary>Drop the page's cached resources, when the field is there.</summary>
    private static void ForgetCachedResources(PdfPage page)
    {
        PageResourcesCache?.SetValue(page, null);
    }

    /// <summary>
    /// Copy the dictionary <paramref name="key"/> refers to under
    /// <paramref name="owner"/> — or the fallback, or a fresh one when
    /// there is neither — then repoint the entry at the copy.
    /// </summary>
    private static PdfDictionary OwnDictionary(PdfDocument doc,
        PdfDictionary.DictionaryElements owner, string key, PdfItem? fallback)
    {
        // A missing entry falls back, so a page with no own /Resources gets the inherited one
        // copied.
        var item = owner[key] ?? fallback;
        var source = (item as PdfReference)?.Value as PdfDictionary ?? item as PdfDictionary;
        var copy = new PdfDictionary(doc);
        if (source is not null)
        {
            foreach (var child in source.Elements.Keys)
            {
                // A shallow copy: nested dictionaries held directly are still shared with the
                // source.
                copy.Elements[child] = source.Elements[child];
            }
        }
        // The owner always ends up pointing at the new copy, even when nothing was found to copy.
        owner[key] = copy;
        return copy;
    }

    /// <summary>The nearest same-named entry up the page tree, as stored.</summary>
    private static PdfItem? Inherited(PdfPage page, string key)
    {
        // The page's own entry wins, so no inherited value is needed.
        if (page.Elements[key] is not null)
        {
            return null;
        }
        var parent = (page.Elements["/Parent"] as PdfReference)?.Value as PdfDictionary
                  ?? page.Elements["/Parent"] as PdfDictionary;
        // At most 32 levels up, so a cyclic /Parent chain can't loop forever.
        for (var depth = 0; parent != null && depth < 32; depth++)
        {
            var found = parent.Elements[key];
            if (found is not null)
            {
                return found;
            }
            parent = (parent.Elements["/Parent"] as PdfReference)?.Value as PdfDictionary
                  ?? parent.Elements["/Parent"] as PdfDictionary;
        }
        return null;
    }
}
