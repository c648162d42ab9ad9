using System.Runtime.ExceptionServices;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Galvorix.Core.Pages;

/// <summary>
/// The outcome of inserting source pages at a position rather than appending them.
/// </summary>
public sealed record InsertResult(int InsertedPages, int SkippedUnreadable, int SkippedProtected);

/// <summary>
/// Inserts the pages of other PDFs into the open document, in place of appending them.
/// A source that needs a password is asked for through the <c>askPassword</c> callback,
/// which receives its name and whether this is a retry; returning <see langword="null"/>
/// skips the file.
/// </summary>
public static class PdfMerge
{
    public const string ChooseButton = "Merge";
    public const string ChooseMessage = "Choose PDFs to append to this document";

    public const string PasswordTitle = "Enter password";
    public const string PasswordPlaceholder = "Password";
    public const string UnlockButton = "Unlock";
    public const string SkipButton = "Skip";
    public const string ProtectedSentence = "Some PDFs were password-protected and weren't merged.";

    /// <summary>
    /// The prompt for one file that needs a password.
    /// </summary>
    public static string PasswordMessage(string name, bool retry) => retry
        ? $"That password didn't open \"{name}\". Try again, or skip this file."
        : $"\"{name}\" is password-protected. Enter its password to merge it.";

    /// <summary>
    /// Caps the prompts on one file, so a file that never opens degrades to a skip rather
    /// than asking forever.
    /// </summary>
    public const int MaxPasswordAttempts = 100;

    /// <summary>
    /// Appends each readable source, in order, and reports what was added and what was not —
    /// see <see cref="InsertAt(PdfSharp.Pdf.PdfDocument, int, IEnumerable{ValueTuple{string,byte[]}}, Func{string,bool,string}, int?)"/>
    /// for the unreadable / protected distinction.
    /// </summary>
    public static MergeResult Append(PdfDocument target,
        IEnumerable<(string Name, byte[] Bytes)> sources, Func<string, string?> askPassword)
    {
        ArgumentNullException.ThrowIfNull(askPassword);
        return Append(target, sources, (name, _) => askPassword(name));
    }

    /// <summary>
    /// As above, but <paramref name="askPassword"/> gets whether this is a retry, so a
    /// wrong password can be told from a missing one.
    /// </summary>
    public static MergeResult Append(PdfDocument target,
        IEnumerable<(string Name, byte[] Bytes)> sources, Func<string, bool, string?> askPassword)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(askPassword);

        InsertResult inserted = InsertAt(target, target.PageCount, sources, askPassword);
        return new(inserted.InsertedPages, inserted.SkippedUnreadable, inserted.SkippedProtected);
    }

    /// <summary>
    /// Inserts each readable source's pages, in order, starting at
    /// <paramref name="position"/>. The widgets on the inserted pages are listed in the
    /// target's form under names not yet taken there. Unreadable and protected sources are
    /// skipped and counted apart: one won't open at all, the other opens only with a
    /// password the caller declined. <paramref name="fitTo"/> (an index of the document
    /// being modified) fits each inserted page to that page's visible size. Targets
    /// outside the document are refused. A source that fails partway is rolled back whole.
    /// </summary>
    public static InsertResult InsertAt(PdfDocument target, int position,
        IEnumerable<(string Name, byte[] Bytes)> sources, Func<string, bool, string?>? askPassword = null,
        int? fitTo = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentOutOfRangeException.ThrowIfNegative(position);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(position, target.PageCount);
        (double Width, double Height)? fit = null;
        if (fitTo is { } fitIndex)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(fitIndex);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(fitIndex, target.PageCount);
            fit = PageFit.VisibleSize(target.Pages[fitIndex]);
        }
        // With no callback every protected source is declined at once and counted as protected.
        askPassword ??= (_, _) => null;

        // Names are collected once before the loop; Claim records each new name, so later sources
        // see the names earlier ones took.
        FieldNames existing = FieldNames.Of(target);
        int added = 0, skippedUnreadable = 0, skippedProtected = 0;
        foreach ((string name, byte[] bytes) in sources)
        {
            PdfDocument? source = Open(name, bytes, askPassword, out bool locked);
            if (source is null)
            {
                if (locked) skippedProtected++; else skippedUnreadable++;
                continue;
            }

            using (source)
            {
                // Sources are placed one after another: with position 3 and a first source of 2
                // pages, the second source starts at index 5.
                int firstPage = position + added;
                int pagesBefore = target.PageCount;
                int inserted;
                try
                {
                    int count = source.PageCount;
                    if (count == 0)
                    {
                        skippedUnreadable++;
                        // An empty source inserts nothing and is counted as unreadable; the using
                        // block still disposes it.
                        continue;
                    }
                    for (int page = 0; page < count; page++)
                        target.InsertPage(firstPage + page, source.Pages[page]);
                    if (fit is { } size)
                        for (int index = firstPage; index < firstPage + count; index++)
                            PageFit.FitInto(target.Pages[index], size.Width, size.Height);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Undo the partial insert and carry on.
                    for (int page = target.PageCount - pagesBefore; page > 0; page--)
                        target.Pages.RemoveAt(firstPage);
                    skippedUnreadable++;
                    continue;
                }
                // The count comes from the target's growth rather than from the source, so it
                // reflects what InsertPage actually added.
                inserted = target.PageCount - pagesBefore;

                // The widgets on the inserted pages get their fields listed in the form.
                ListFields(target, firstPage, firstPage + inserted, existing);
                added += inserted;
            }
        }
        return new(added, skippedUnreadable, skippedProtected);
    }

    /// <summary>
    /// Opens <paramref name="bytes"/> for importing pages. If a password is needed,
    /// <paramref name="askPassword"/> takes it (with whether this is a retry) and may
    /// answer null to give up. <paramref name="locked"/> tells a file the user declined
    /// to unlock from one that could not be read. An exception thrown by
    /// <paramref name="askPassword"/> is rethrown to the caller.
    /// </summary>
    private static PdfDocument? Open(string name, byte[] bytes, Func<string, bool, string?> askPassword, out bool locked)
    {
        locked = false;

        // Nothing to read.
        if (bytes is null || bytes.Length == 0) return null;

        // asked counts the prompts so MaxPasswordAttempts bounds them.
        int asked = 0;
        bool aborted = false;
        Exception? callerFailure = null;
        PdfDocument? doc;
        try
        {
            doc = PdfReader.Open(new MemoryStream(bytes, writable: false), PdfDocumentOpenMode.Import,
                new PdfPasswordProvider(args =>
                {
                    string? asAnswered = null;
                    if (asked < MaxPasswordAttempts)
                    {
                        // The first prompt passes retry false; every later one passes true, so the
                        // caller can word a wrong-password message differently from the first
                        // request.
                        try { asAnswered = askPassword(name, asked > 0); }
                        catch (Exception ex) { callerFailure = ex; }
                    }
                    asked++;
                    if (asAnswered is null) { aborted = true; args.Abort = true; }
                    else args.Password = asAnswered;
                }));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The caller's fault must reach its caller.
            if (callerFailure is not null) ExceptionDispatchInfo.Capture(callerFailure).Throw();
            // A failed open after the user declined counts as protected; any other failure,
            // including a password prompt that was never answered with null, counts as unreadable.
            locked = aborted;
            return null;
        }
        if (callerFailure is not null)
        {
            // The open may have succeeded even though the caller threw on an earlier prompt; the
            // document is disposed before the caller's exception propagates.
            doc?.Dispose();
            ExceptionDispatchInfo.Capture(callerFailure).Throw();
        }

        // Abort can leave a document behind without throwing; it is still treated as declined and
        // never returned.
        if (doc is null || aborted)
        {
            doc?.Dispose();
            locked = true;
            return null;
        }
        return doc;
    }

    /// <summary>
    /// Lists the root field of each widget on the given pages in the target's form,
    /// renaming it when its name is already taken there. Unnamed roots are skipped,
    /// except detected fields, which get a generated name.
    /// </summary>
    private static void ListFields(PdfDocument target, int firstPage, int endPage, FieldNames names)
    {
        List<PdfDictionary> added = new();
        HashSet<PdfDictionary> claimed = new(ReferenceEqualityComparer.Instance);
        bool detectedArrived = false;
        for (int page = firstPage; page < endPage; page++)
        {
            foreach (PdfDictionary annot in Annots(target.Pages[page]))
            {
                if (annot.Elements.GetName("/Subtype") != "/Widget") continue;
                PdfDictionary root = RootField(annot);
                // A root shared by several widgets, such as radio buttons or the same field on
                // many pages, is renamed and listed only once; roots that are not indirect objects
                // are skipped because /Fields needs a reference to them.
                if (root.Reference is null || !claimed.Add(root)) continue;

                // Only a widget with no parent can be a detected field; it is kept even when
                // unnamed and then receives a generated "Field N" name.
                bool detected = ReferenceEquals(root, annot) && annot.Elements.ContainsKey("/BravelyDetectedField");
                string? name = Galvorix.Core.Pdf.PdfTextString.Read(Resolve(root.Elements["/T"]));
                if (detected)
                {
                    detectedArrived = true;
                    // Claim also records the name it returns, so later roots in this same insert
                    // cannot take it again.
                    string next = names.Claim(string.IsNullOrEmpty(name) ? null : name);
                    // /T is rewritten only when the name actually changed, so an untouched field
                    // keeps its original string encoding.
                    if (next != name)
                        root.Elements["/T"] = Galvorix.Core.Pdf.PdfTextString.Create(next);
                }
                else if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                else
                {
                    string next = names.Claim(name);
                    if (next != name)
                        root.Elements["/T"] = Galvorix.Core.Pdf.PdfTextString.Create(next);
                }
                added.Add(root);
            }
        }

        if (added.Count > 0) AddToForm(target, added, detectedArrived);
    }

    /// <summary>Walks <c>/Parent</c> to the field that carries the name; depth and cycles
    /// are bounded.</summary>
    private static PdfDictionary RootField(PdfDictionary widget)
    {
        PdfDictionary root = widget;
        HashSet<PdfDictionary> seen = new(ReferenceEqualityComparer.Instance) { widget };
        while (Resolve(root.Elements["/Parent"]) is PdfDictionary parent && seen.Add(parent))
        {
            // The walk stops after 64 distinct nodes, and seen stops it at a parent cycle, so a
            // malformed chain still yields a root.
            if (seen.Count >= 64) break;
            root = parent;
        }
        return root;
    }

    /// <summary>
    /// Adds the roots to the target's form, creating it with a Helvetica <c>/DA</c> when
    /// the target has none. A field already listed is not listed twice. Helvetica is
    /// registered in the form's resources when the form was created here or a detected
    /// field arrived.
    /// </summary>
    private static void AddToForm(PdfDocument target, List<PdfDictionary> roots, bool detectedArrived)
    {
        PdfCatalog catalog = target.Internals.Catalog;
        bool created = false;
        if (Resolve(catalog.Elements["/AcroForm"]) is not PdfDictionary acroForm)
        {
            acroForm = new PdfDictionary(target);
            // A size of 0 in /DA selects auto-sized text for fields that declare no appearance of
            // their own.
            acroForm.Elements["/DA"] = new PdfString("/Helvetica 0 Tf 0 g");
            catalog.Elements["/AcroForm"] = acroForm;
            created = true;
        }

        if (Resolve(acroForm.Elements["/Fields"]) is not PdfArray fields)
        {
            fields = new PdfArray(target);
            acroForm.Elements["/Fields"] = fields;
        }

        HashSet<PdfDictionary> listed = new(ReferenceEqualityComparer.Instance);
        foreach (PdfItem item in fields.Elements)
            if (Resolve(item) is PdfDictionary listedField) listed.Add(listedField);

        foreach (PdfDictionary root in roots)
            if (listed.Add(root)) fields.Elements.Add(root.Reference!);

        // An existing form gets Helvetica only when a detected field arrived, since only that case
        // relies on the form's default font.
        if (created || detectedArrived)
            EnsureHelvetica(target, acroForm);
    }

    /// <summary>
    /// Creates the <c>/DR /Font</c> path as needed and registers the standard Helvetica
    /// font there, so appearances that name it resolve. A form that already declares one
    /// is left alone.
    /// </summary>
    private static void EnsureHelvetica(PdfDocument target, PdfDictionary form)
    {
        if (Resolve(form.Elements["/DR"]) is not PdfDictionary dr)
        {
            dr = new PdfDictionary(target);
            form.Elements["/DR"] = dr;
        }
        if (Resolve(dr.Elements["/Font"]) is not PdfDictionary fonts)
        {
            fonts = new PdfDictionary(target);
            dr.Elements["/Font"] = fonts;
        }
        // An existing /Helvetica entry is kept as it is, even if it is defined differently.
        if (fonts.Elements.ContainsKey("/Helvetica")) return;

        PdfDictionary helvetica = new(target);
        helvetica.Elements["/Type"] = new PdfName("/Font");
        helvetica.Elements["/Subtype"] = new PdfName("/Type1");
        helvetica.Elements["/BaseFont"] = new PdfName("/Helvetica");
        helvetica.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        // The font is added as an indirect object so the /Font entry can hold a reference to it.
        target.Internals.AddObject(helvetica);
        fonts.Elements["/Helvetica"] = helvetica.Reference!;
    }

    private static PdfItem? Resolve(PdfItem? item) =>
        item is PdfReference { Value: var value } ? value : item;

    /// <summary>
    /// Every dictionary in <c>/Annots</c>, with indirect references followed.
    /// </summary>
    internal static IEnumerable<PdfDictionary> Annots(PdfPage page)
    {
        if (Resolve(page.Elements["/Annots"]) is not PdfArray annots) yield break;
        foreach (PdfItem item in annots.Elements)
            if (Resolve(item) is PdfDictionary dictionary) yield return dictionary;
    }

    /// <summary>
    /// The names already in use in the target, per field tree in <c>/AcroForm /Fields</c>
    /// and per widget anywhere on a page.
    /// </summary>
    internal sealed class FieldNames
    {
        private readonly HashSet<string> _taken = new(StringComparer.Ordinal);
        private int _next = 1;

        public static FieldNames Of(PdfDocument document)
        {
            FieldNames names = new();
            if (Resolve(document.Internals.Catalog.Elements["/AcroForm"]) is PdfDictionary acroForm
                && Resolve(acroForm.Elements["/Fields"]) is PdfArray fields)
            {
                HashSet<PdfDictionary> seen = new(ReferenceEqualityComparer.Instance);
                foreach (PdfItem item in fields.Elements)
                    names.TakeTree(Resolve(item) as PdfDictionary, null, seen);
            }

            // Page widgets can name fields the form tree never lists; each name along the
            // parent chain is taken, and the full dotted name too.
            for (int page = 0; page < document.PageCount; page++)
            {
                foreach (PdfDictionary annot in Annots(document.Pages[page]))
                {
                    if (annot.Elements.GetName("/Subtype") != "/Widget") continue;
                    List<string> chain = new();
                    HashSet<PdfDictionary> seen = new(ReferenceEqualityComparer.Instance);
                    for (PdfDictionary? node = annot; node is not null
                        && seen.Add(node) && seen.Count < 64;
                        node = Resolve(node.Elements["/Parent"]) as PdfDictionary)
                    {
                        string? name = Galvorix.Core.Pdf.PdfTextString.Read(Resolve(node.Elements["/T"]));
                        if (name is { Length: > 0 }) { names.Take(name); chain.Insert(0, name); }
                    }
                    if (chain.Count > 0) names.Take(string.Join(".", chain));
                }
            }
            return names;
        }

        private void TakeTree(PdfDictionary? node, string? prefix, HashSet<PdfDictionary> visited,
            int depth = 0)
        {
            // visited prevents a kids cycle or a shared subtree from being walked twice, and the
            // depth limit bounds recursion on a corrupt tree.
            if (node is null || depth > 64 || !visited.Add(node)) return;
            string? full = prefix;
            string? name = Galvorix.Core.Pdf.PdfTextString.Read(Resolve(node.Elements["/T"]));
            if (name is { Length: > 0 })
            {
                Take(name);
                full = prefix is null ? name : prefix + "." + name;
                Take(full);
            }
            if (Resolve(node.Elements["/Kids"]) is PdfArray kids)
                foreach (PdfItem item in kids.Elements)
                    TakeTree(Resolve(item) as PdfDictionary, full, visited, depth + 1);
        }

        private void Take(string name) => _taken.Add(Key(name));
        private bool IsTaken(string name) => _taken.Contains(Key(name));

        /// <summary>
        /// Canonical Unicode comparison (composed form); a name that cannot be normalized
        /// is compared as it stands.
        /// </summary>
        private static string Key(string name)
        {
            // FormC makes a composed and a decomposed spelling of the same name count as one name;
            // normalization throws on invalid UTF-16 such as a lone surrogate.
            try { return name.Normalize(System.Text.NormalizationForm.FormC); }
            catch (ArgumentException) { return name; }
        }

        /// <summary>
        /// Lands on <paramref name="label"/>, suffixed when that name is already taken, and
        /// claims it; a null label falls back to a fresh generated name instead.
        /// </summary>
        public string Claim(string? label)
        {
            if (label is not null)
            {
                string name = label;
                // The first copy suffix is " 2": if "Name" and "Name 2" are taken, "Name 3" is
                // used.
                for (int copy = 2; IsTaken(name); copy++)
                    name = label + " " + copy.ToString(System.Globalization.CultureInfo.InvariantCulture);
                Take(name);
                return name;
            }
            while (IsTaken("Field " + _next.ToString(System.Globalization.CultureInfo.InvariantCulture))) _next++;
            string generated = "Field " + _next.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Take(generated);
            _next++;
            return generated;
        }
    }
}
