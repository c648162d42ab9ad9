using System.Globalization;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using PdfSharp;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Galvorix.Core.Pages;

/// <summary>
/// The thumbnail's rendering geometry: page size and rotation read from the
/// document, the point-to-pixel transform, and the cache's bounds. Everything
/// the views share and nothing either one must redo; pure arithmetic except
/// the reads, and Core carries no drawing code.
/// </summary>
public static class PageThumbnail
{
    /// <summary>Every slot fits this width.</summary>
    public const double Width = 116;

    /// <summary>The clamp carries over both extreme page proportions.</summary>
    public const double SlotMinHeight = 72;

    /// <summary>
    /// The tallest slot; it is also the fallback for a first page with no usable size.
    /// </summary>
    public const double SlotMaxHeight = 160;

    /// <summary>The most thumbnails the cache holds by default.</summary>
    public const int CacheCapacity = 120;

    /// <summary>
    /// How long a stale thumbnail waits before it is redrawn, so a reflow can
    /// settle first.
    /// </summary>
    public const int RedrawDelayMilliseconds = 300;

    /// <summary>The same delay as a time span.</summary>
    public static TimeSpan RedrawDelay => TimeSpan.FromMilliseconds(RedrawDelayMilliseconds);

    /// <summary>
    /// The slot every thumbnail is drawn into and the frame that keeps the
    /// column steady: <see cref="Width"/> by the first page's proportions,
    /// clamped to the range. A degenerate first page falls back to the
    /// tallest slot rather than dividing by zero.
    /// </summary>
    public static SizeD Slot(SizeD firstPage)
    {
        // Negated comparisons so NaN sides fall back as well.
        if (!(firstPage.Width > 0) || !(firstPage.Height > 0))
        {
            return new SizeD(Width, SlotMaxHeight);
        }

        // A 612 by 792 letter page gives 116 * 792 / 612 = 150.1, rounded to 150, inside the 72 to
        // 160 range.
        double height = Round(Width * firstPage.Height / firstPage.Width);
        return new SizeD(Width, Math.Min(Math.Max(height, SlotMinHeight), SlotMaxHeight));
    }

    /// <summary>
    /// The box inscribed in a page's proportions instead of drawn stretched:
    /// the largest one that fits, to whole pixels.
    /// </summary>
    public static SizeD Fitted(SizeD size, SizeD box)
    {
        // Any non-positive or NaN side draws nothing rather than dividing by zero.
        if (!(size.Width > 0) || !(size.Height > 0) || !(box.Width > 0) || !(box.Height > 0))
        {
            return new SizeD(0, 0);
        }

        // The smaller ratio keeps both sides inside the box. A 612 by 792 page in a 116 by 150 box
        // scales by 0.1895, giving 116 by 150.
        double scale = Math.Min(box.Width / size.Width, box.Height / size.Height);
        return new SizeD(
            Math.Max(1, Round(size.Width * scale)),
            Math.Max(1, Round(size.Height * scale)));
    }

    /// <summary>
    /// The pixel size a slot draws at: the page's displayed points times the
    /// display scale, at least one pixel a side and always whole ones. A scale
    /// below 1 draws at point density; a non-finite one draws there too.
    /// </summary>
    public static SizeD PixelSize(SizeD points, double scale)
    {
        // A scale of 0.5 or NaN draws at 1, so a thumbnail never renders below point density.
        double value = double.IsFinite(scale) ? Math.Max(scale, 1) : 1;
        return new SizeD(
            Math.Max(1, Round(points.Width * value)),
            Math.Max(1, Round(points.Height * value)));
    }

    /// <summary>
    /// A page's displayed size, sides swapped for the 90 and 270 rotations.
    /// </summary>
    public static SizeD DisplayedSize(PdfPage page)
    {
        // The box is read before rotation; the sides swap only afterwards.
        RectD visible = VisibleBox(page);
        int rotation = Rotation(page);
        return rotation is 90 or 270
            ? new SizeD(visible.Height, visible.Width)
            : new SizeD(visible.Width, visible.Height);
    }

    /// <summary>
    /// The visible box: the intersection of MediaBox and CropBox, with the
    /// page's own box standing in for a missing MediaBox. An empty
    /// intersection degenerates to a zero-size box, which
    /// <see cref="Fitted"/> reads as drawing nothing.
    /// </summary>
    public static RectD VisibleBox(PdfPage page)
    {
        ArgumentNullException.ThrowIfNull(page);

        // MediaBox is read first because CropBox is clipped to it.
        RectD media = ReadBox(page, "/MediaBox") ?? PlacedTextWriter.PageBox(page);
        if (ReadBox(page, "/CropBox") is not { } crop)
        {
            return media;
        }

        // Intersect edge by edge; a crop reaching past the media is trimmed to the media.
        double x = Math.Max(crop.MinX, media.MinX);
        double y = Math.Max(crop.MinY, media.MinY);
        double maxX = Math.Min(crop.MaxX, media.MaxX);
        double maxY = Math.Min(crop.MaxY, media.MaxY);
        // A crop that does not overlap the media keeps its corner but has zero size.
        return maxX > x && maxY > y
            ? RectD.FromEdges(x, y, maxX, maxY)
            : new RectD(x, y, 0, 0);
    }

    /// <summary>
    /// The page's normalized rotation in clockwise degrees, read from its
    /// /Rotate entry; zero when the entry is missing or not a number.
    /// </summary>
    public static int Rotation(PdfPage page)
    {
        ArgumentNullException.ThrowIfNull(page);

        // /Rotate may be an indirect object, so a reference is resolved before its number is read.
        PdfItem? item = page.Elements["/Rotate"] is PdfReference reference
            ? reference.Value
            : page.Elements["/Rotate"];
        return PlacedTextReader.TryNumber(item, out double rotate)
            ? NormalizeRotation(rotate)
            : 0;
    }

    /// <summary>
    /// Any finite number to a multiple of 90 in [0, 360). Values that are not
    /// themselves multiples round first, as viewers read Rotate.
    /// </summary>
    public static int NormalizeRotation(double rotate)
    {
        if (!double.IsFinite(rotate))
        {
            return 0;
        }

        // Snap to quarter turns, with halves going away from zero: 45 becomes 90 and -45 becomes
        // -90.
        double snapped = Math.Round(rotate / 90, MidpointRounding.AwayFromZero);
        // Guards the long cast and the multiplication against huge values; anything beyond 1e9
        // quarter turns reads as unrotated.
        if (Math.Abs(snapped) > 1e9)
        {
            return 0;
        }

        // The added 360 lifts C#'s negative remainder into range: -90 gives -90 % 360 = -90, then
        // 270.
        return (int)((((long)snapped * 90) % 360 + 360) % 360);
    }

    /// <summary>
    /// The transform from <see cref="VisibleBox"/>'s points to a pixel rect of
    /// <paramref name="pixels"/>' size with its origin at the bottom left, the
    /// page's rotation applied. A page with no displayed area maps through the
    /// identity.
    /// </summary>
    public static Affine Transform(PdfPage page, SizeD pixels)
    {
        RectD visible = VisibleBox(page);
        SizeD displayed = DisplayedSize(page);
        // A zero-area page would divide by zero in the scales below.
        if (!(displayed.Width > 0) || !(displayed.Height > 0))
        {
            return Affine.Identity;
        }

        // The scales are taken against the displayed size, so for 90 and 270 the box's width lands
        // on the pixel height.
        double scaleX = pixels.Width / displayed.Width;
        double scaleY = pixels.Height / displayed.Height;
        double x = visible.MinX;
        double y = visible.MinY;
        double width = visible.Width;
        double height = visible.Height;
        // Each case carries the visible box's corner to the pixel origin at the bottom left. For
        // 90, the point (x, y + h) maps to (h * scaleX, 0).
        return Rotation(page) switch
        {
            90 => new Affine(0, -scaleY, scaleX, 0, -y * scaleX, (x + width) * scaleY),
            180 => new Affine(-scaleX, 0, 0, -scaleY, (x + width) * scaleX, (y + height) * scaleY),
            270 => new Affine(0, scaleY, -scaleX, 0, (y + height) * scaleX, -x * scaleY),
            _ => new Affine(scaleX, 0, 0, scaleY, -x * scaleX, -y * scaleY),
        };
    }

    /// <summary>
    /// <see cref="Transform"/> in a bitmap whose rows run downward.
    /// </summary>
    public static Affine PixelTransform(PdfPage page, SizeD pixels)
    {
        // Flipping Y negates the Y output rows and moves the translation to height minus Ty.
        Affine up = Transform(page, pixels);
        return new Affine(up.A, -up.B, up.C, -up.D, up.Tx, pixels.Height - up.Ty);
    }

    /// <summary>
    /// Rounds halves away from zero, so 0.5 becomes 1 rather than banker's 0.
    /// </summary>
    internal static double Round(double value)
    {
        return Math.Round(value, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The rectangle at <paramref name="key"/> in the page's own dictionary:
    /// four finite numbers or nothing.
    /// </summary>
    private static RectD? ReadBox(PdfPage page, string key)
    {
        // Box entries may also be indirect, so the reference is resolved first.
        PdfItem? item = page.Elements[key] is PdfReference reference ? reference.Value : page.Elements[key];
        // FromEdges takes the two corners, so either corner order is accepted.
        if (item is PdfRectangle rectangle)
        {
            RectD value = RectD.FromEdges(rectangle.X1, rectangle.Y1, rectangle.X2, rectangle.Y2);
            return IsFinite(value) ? value : null;
        }

        // Anything but a four-element array, including a missing entry, yields nothing.
        if (item is not PdfArray { Elements.Count: 4 } array)
        {
            return null;
        }

        double[] numbers = new double[4];
        for (int i = 0; i < 4; i++)
        {
            // A single non-numeric or infinite element rejects the whole box.
            if (!PlacedTextReader.TryNumber(array.Elements[i], out numbers[i]) || !double.IsFinite(numbers[i]))
            {
                return null;
            }
        }

        return RectD.FromEdges(numbers[0], numbers[1], numbers[2], numbers[3]);
    }

    private static bool IsFinite(RectD r)
    {
        return double.IsFinite(r.X) && double.IsFinite(r.Y) && double.IsFinite(r.Width) && double.IsFinite(r.Height);
    }
}

/// <summary>
/// One rendered page: the image beside the document revision and pixel size
/// it was drawn from, structural, so freshness is component equality.
/// </summary>
public readonly record struct ThumbnailEntry<TImage>(TImage Image, long Revision, SizeD Pixels)
{
    /// <summary>
    /// Whether a stored entry still shows this document revision at this
    /// pixel size.
    /// </summary>
    public bool IsFresh(long revision, SizeD pixels) => Revision == revision && Pixels == pixels;
}

/// <summary>
/// Thumbnails keyed by page id with the usage order the capacity rule reads,
/// bounded with least-recently-used eviction. Usage order is node order: get
/// and re-store move a node to the back, the front node evicts.
/// </summary>
public sealed class ThumbnailCache<TKey, TImage> where TKey : notnull
{
    /// <summary>
    /// Each key maps to its list node, so touching and removing take constant time with no list
    /// search.
    /// </summary>
    private readonly Dictionary<TKey, LinkedListNode<(TKey Key, ThumbnailEntry<TImage> Entry)>> _entries;
    private readonly LinkedList<(TKey Key, ThumbnailEntry<TImage> Entry)> _order = new();
    /// <summary>
    /// Kept only for the reference comparison in Use.
    /// </summary>
    private object? _document;

    /// <summary>
    /// At least one entry: Count never exceeds Capacity after a store, so a
    /// non-positive capacity could never hold the bitmap a get or a store is
    /// about to return.
    /// </summary>
    public ThumbnailCache(int capacity = PageThumbnail.CacheCapacity, IEqualityComparer<TKey>? comparer = null)
    {
        // A zero or negative capacity is raised to 1.
        Capacity = Math.Max(1, capacity);
        _entries = new Dictionary<TKey, LinkedListNode<(TKey, ThumbnailEntry<TImage>)>>(
            comparer ?? EqualityComparer<TKey>.Default);
    }

    public int Capacity { get; }

    public int Count => _entries.Count;

    /// <summary>
    /// Record the document being shown, wiping when it is not the same object
    /// as last time.
    /// </summary>
    public void Use(object document)
    {
        // Reference equality on object, so an equal but distinct document still wipes the cache.
        if (document == _document)
        {
            return;
        }

        // Cleared before the swap so no bitmap from the previous document survives into the new
        // one.
        Clear();
        _document = document;
    }

    public void Clear()
    {
        _entries.Clear();
        _order.Clear();
    }

    /// <summary>
    /// The entry at <paramref name="key"/>, moved to the back, or null.
    /// </summary>
    public ThumbnailEntry<TImage>? Get(TKey key)
    {
        if (!_entries.TryGetValue(key, out LinkedListNode<(TKey Key, ThumbnailEntry<TImage> Entry)>? node))
        {
            return null;
        }

        Touch(node);
        return node.Value.Entry;
    }

    /// <summary>
    /// Store at <paramref name="key"/> at the back and evict from the front
    /// until the bound holds.
    /// </summary>
    public bool Store(TKey key, TImage image, long revision, SizeD pixels)
    {
        ThumbnailEntry<TImage> entry = new(image, revision, pixels);
        if (_entries.TryGetValue(key, out LinkedListNode<(TKey Key, ThumbnailEntry<TImage> Entry)>? node))
        {
            // A bitmap drawn for an older revision than the stored entry never
            // lands: a slower render of old content cannot replace a newer one.
            if (node.Value.Entry.Revision > revision)
            {
                // An equal revision still replaces the entry, so a redraw at a new pixel size
                // lands.
                return false;
            }

            // The node is updated in place and keeps its dictionary slot.
            node.Value = (node.Value.Key, entry);
            Touch(node);
        }
        else
        {
            // A new key goes to the back as the most recently used.
            _entries[key] = _order.AddLast((key, entry));
        }

        // Eviction runs after the insert, so storing one more than Capacity evicts the front node,
        // possibly the entry just stored when Capacity is 1 and a different key was in use.
        while (_entries.Count > Capacity && _order.First is { } oldest)
        {
            // List and dictionary are trimmed together so Count always equals the node count.
            _order.RemoveFirst();
            _entries.Remove(oldest.Value.Key);
        }

        return true;
    }

    /// <summary>
    /// Drop a page's entry, if there is one.
    /// </summary>
    public bool Remove(TKey key)
    {
        // Both structures must be updated, or a stale node would later evict a live key.
        if (!_entries.Remove(key, out LinkedListNode<(TKey, ThumbnailEntry<TImage>)>? node))
        {
            return false;
        }

        _order.Remove(node);
        return true;
    }

    /// <summary>
    /// Whether a cell's entry is missing or stale against the revision and
    /// pixel size it wants.
    /// </summary>
    public bool IsStale(TKey key, long revision, SizeD pixels)
    {
        // Unlike Get, this check leaves the usage order alone.
        return !_entries.TryGetValue(key, out LinkedListNode<(TKey Key, ThumbnailEntry<TImage> Entry)>? node) ||
            !node.Value.Entry.IsFresh(revision, pixels);
    }

    /// <summary>
    /// What a cell does: draw now when there is no entry, draw after the delay
    /// when the entry is stale, nothing when it is fresh.
    /// </summary>
    public ThumbnailRefresh Refresh(TKey key, long revision, SizeD pixels)
    {
        // A missing entry draws at once, since the cell has nothing to show yet; a stale one keeps
        // its old image until the delay passes.
        if (!_entries.TryGetValue(key, out LinkedListNode<(TKey Key, ThumbnailEntry<TImage> Entry)>? node))
        {
            return ThumbnailRefresh.DrawNow;
        }

        return node.Value.Entry.IsFresh(revision, pixels)
            ? ThumbnailRefresh.Fresh
            : ThumbnailRefresh.DrawAfterDelay;
    }

    private void Touch(LinkedListNode<(TKey, ThumbnailEntry<TImage>)> node)
    {
        // The back node is already the most recent, so it is not moved.
        if (node != _order.Last)
        {
            _order.Remove(node);
            _order.AddLast(node);
        }
    }
}

/// <summary>
/// The Pages panel's summary of one merge: the appends and the inputs the
/// merge could not read.
/// </summary>
/// <param name="AppendedPages">Pages added to the document.</param>
/// <param name="SkippedUnreadable">
/// Chosen PDF inputs that could not be read.
/// </param>
/// <param name="SkippedProtected">
/// Password-protected inputs, refused rather than merged.
/// </param>
public sealed record MergeResult(
    int AppendedPages,
    int SkippedUnreadable,
    int SkippedProtected)
{
    /// <summary>
    /// The summary sentence for this merge, or null when nothing was appended
    /// and no protected input was skipped.
    /// </summary>
    public string? Status => StatusFor(AppendedPages, SkippedProtected);

    /// <summary>
    /// The merge panel's summary sentence, also used by the host-owned merge
    /// picker. Unreadable inputs return null because their immediate notices
    /// explain why the pages are absent.
    /// </summary>
    public static string? StatusFor(int appendedPages, int skippedProtected)
    {
        // Invariant digits so the count reads the same on every locale.
        string count = appendedPages.ToString(CultureInfo.InvariantCulture);
        // Zero takes the plural, though only counts above zero reach the sentence.
        string noun = appendedPages == 1 ? "page" : "pages";
        // The protected notice shows even with no pages appended, since nothing else reports it.
        if (skippedProtected > 0)
        {
            return appendedPages > 0
                ? $"Merged {count} {noun}. Some PDFs were password-protected and weren't merged."
                : "Some PDFs were password-protected and weren't merged.";
        }

        // Unreadable inputs never change the result, because their own notices already explain the
        // gap.
        return appendedPages > 0
            ? $"Merged {count} {noun}."
            : null;
    }
}
