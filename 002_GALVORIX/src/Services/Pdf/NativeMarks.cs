using Galvorix.Core.Color;
using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using Galvorix.Core.Marks;
using Galvorix.Core.Text;

namespace GALVORIX.Services.Pdf;

/// Native marks: the bridge between the editor's `PdfOverlay` and the file's
/// `Mark`s.
///
///   - Captures page-upright fractions (0…1, y-down) → the Y-up USER space the
///     file uses, honouring the page box's rotation and offset.
///   - Font → face + true point size, so a mark keeps the chosen font.
public static class NativeMarks
{
    /// Page-upright fraction (0…1, y-down) → PDF USER point at the box's
    /// rotation (90/180/270; anything else is upright).
    public static PointD ToUser(double nx, double ny, in PageGeometry.Box b)
    {
        // The page coordinates are scaled by the displayed size, which is the size after rotation.
        // For example, with an upright 600×800 box at offset 0, (0.25, 0.5) gives x=150 and y=400,
        // and the result is (150, 800−400=400) because user space is Y-up.
        var x = nx * PageGeometry.DisplayedW(in b);
        var y = ny * PageGeometry.DisplayedH(in b);
        // Each arm must stay the exact inverse of the matching arm in `FromUser`. Imported marks
        // and round-trip identity both depend on that pairing.
        return b.Rotation switch
        {
            90 => new PointD(b.OffX + y, b.OffY + x),
            180 => new PointD(b.OffX + b.Uw - x, b.OffY + y),
            270 => new PointD(b.OffX + b.Uw - y, b.OffY + b.Uh - x),
            _ => new PointD(b.OffX + x, b.OffY + b.Uh - y)
        };
    }

    /// PDF USER point → page-upright fraction; the inverse of `ToUser`. A
    /// degenerate box yields (0, 0).
    public static (double X, double Y) FromUser(PointD p, in PageGeometry.Box b)
    {
        var w = PageGeometry.DisplayedW(in b);
        var h = PageGeometry.DisplayedH(in b);
        // Written as `!(w > 0)` so that a NaN size is rejected along with zero or negative sizes.
        // Without this check the division below would yield NaN or infinity.
        if (!(w > 0) || !(h > 0)) return (0, 0);
        // These swap and flip steps undo `ToUser` arm by arm, so a rotation added there must be
        // added here too.
        var (dx, dy) = b.Rotation switch
        {
            90 => (p.Y - b.OffY, p.X - b.OffX),
            180 => (b.OffX + b.Uw - p.X, p.Y - b.OffY),
            270 => (b.OffY + b.Uh - p.Y, b.OffX + b.Uw - p.X),
            _ => (p.X - b.OffX, b.OffY + b.Uh - p.Y)
        };
        return (dx / w, dy / h);
    }

    /// The same conversion for a rectangle, returned as a user-space frame.
    public static RectD ToUserRect(double nx, double ny, double nw, double nh, in PageGeometry.Box b) =>
        PictureGeometry.ToUserFrame(
            PictureGeometry.ToDisplay(nx, ny, nw, nh, PageGeometry.DisplayedW(in b), PageGeometry.DisplayedH(in b)),
            in b);

    /// PDF user rect → page-upright fraction rectangle (0…1, y-down, top-left
    /// origin): the rectangle's opposite user-space CORNERS map back to
    /// fractions by min/max so the result is well-formed whatever the rotation.
    public static (double X, double Y, double Width, double Height) FromUserRect(RectD r, in PageGeometry.Box b)
    {
        // At 90/180/270 the user-space min corner can become any corner of the upright rectangle.
        // Taking the min and max of both mapped corners keeps the width and height non-negative.
        var (ax, ay) = FromUser(new PointD(r.MinX, r.MinY), in b);
        var (bx, by) = FromUser(new PointD(r.MaxX, r.MaxY), in b);
        var x = System.Math.Min(ax, bx);
        var y = System.Math.Min(ay, by);
        return (x, y, System.Math.Max(ax, bx) - x, System.Math.Max(ay, by) - y);
    }

    /// 0xRRGGBB → `#rrggbb`.
    public static string Hex(uint argb) =>
        new Rgb24((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb).Hex;

    /// `#rrggbb` → 0xRRGGBB with the given alpha; unparseable → black (the
    /// safe, visible default).
    public static uint Argb(string hex, byte alpha = 255)
    {
        var rgb = Rgb24.Parse(hex) ?? Rgb24.Black;
        // Packs alpha into the top byte. For example, alpha 64 with #ff8000 gives 0x40FF8000.
        return ((uint)alpha << 24) | ((uint)rgb.R << 16) | ((uint)rgb.G << 8) | rgb.B;
    }

    /// The overlay's fill → the mark's optional fill hex: zero alpha = none
    /// (`null`), any other alpha = a colour.
    public static string? BackgroundOf(uint argb) =>
        argb >> 24 == 0 ? null : Hex(argb);

    /// The mark's optional fill hex → the overlay's fill: `null` = no fill
    /// (zero), a palette name is translucent, any other colour is opaque.
    public static uint BackgroundArgb(string? hex) =>
        hex is null ? 0u : Argb(hex, MarkPalette.IsPalette(hex) ? (byte)64 : (byte)255);

    /// The overlay's font fraction → the font SIZE in points at this box's
    /// displayed height. A non-positive or non-finite result falls back to 13pt.
    public static double SizeOf(PdfOverlay o, in PageGeometry.Box b)
    {
        // This is the inverse of `NoteFontFraction = size / h` in `TextOverlay`. For example, 0.02
        // × an 800pt displayed height gives 16pt.
        var fraction = o.NoteFontFraction * PageGeometry.DisplayedH(in b);
        return fraction > 0 && double.IsFinite(fraction) ? fraction : 13;
    }

    /// Overlay face → the face string; an unset face is the system font.
    public static string FaceOf(PdfOverlay o) =>
        string.IsNullOrEmpty(o.NoteFace) ? ".AppleSystemUIFont" : o.NoteFace;

    /// A face + size → the shared `TextFont` resolved through the catalog
    /// (at least 4pt).
    public static TextFont FontOf(string? face, double size, FontCatalog catalog) =>
        new(catalog.ResolveOrSystem(string.IsNullOrEmpty(face) ? ".AppleSystemUIFont" : face),
            Math.Max(4, size));

    /// The text the note displays: the shared `NoteLayout.Lines` at the note's
    /// width (at least 1pt), joined with LF.
    public static string DisplayLines(string text, TextFont font, double widthPt) =>
        string.Join("\n", NoteLayout.Lines(
            NoteLayout.Normalize(text), font, Math.Max(1, widthPt)));

    /// Does a page-upright fraction fall on the overlay's freehand ink: within
    /// the larger of half the pen weight and `reachPt` of any stroke segment
    /// (a single-point stroke is a dot), measured in page points.
    public static bool InkHits(PdfOverlay o, double nx, double ny,
        double pageWidthPt, double pageHeightPt, double reachPt)
    {
        // Overlay fractions → page-upright points (y-down).
        PointD ToUpright(PointD u) => new((o.X + u.X * o.Width) * pageWidthPt,
            (o.Y + u.Y * o.Height) * pageHeightPt);

        // An overlay with no ink paths can never be hit.
        if (o.InkPaths is not { } paths) return false;
        // The pen weight is raised to at least 1 before it is halved. The tolerance is then the
        // larger of that half-weight and `reachPt`. For example, weight 6 with reachPt 4 gives 4,
        // and weight 10 gives 5.
        var reach = System.Math.Max(System.Math.Max(o.InkWeight, 1) / 2, reachPt);
        var point = new PointD(nx * pageWidthPt, ny * pageHeightPt);
        foreach (var path in paths)
        {
            // Empty strokes are skipped so that `path[0]` is never read out of range.
            if (path.Count == 0) continue;
            var previous = ToUpright(path[0]);
            // A lone point has no segment to walk, so it is tested as a dot. Longer strokes are
            // tested segment by segment below.
            if (path.Count == 1 && Distance(point, previous, previous) <= reach) return true;
            for (var i = 1; i < path.Count; i++)
            {
                var next = ToUpright(path[i]);
                if (Distance(point, previous, next) <= reach) return true;
                previous = next;
            }
        }
        return false;
    }

    /// Distance from `p` to the segment `a`–`b` (a point when they coincide).
    private static double Distance(PointD p, PointD a, PointD b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        // `t` is the projection of `p` onto the segment, clamped to 0…1 so the nearest point stays
        // between `a` and `b`. A zero-length segment uses t=0, which avoids dividing by zero.
        var t = lengthSquared > 0
            ? System.Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0, 1)
            : 0;
        var ex = a.X + t * dx - p.X;
        var ey = a.Y + t * dy - p.Y;
        return System.Math.Sqrt(ex * ex + ey * ey);
    }

    /// Overlay → file mark at this box. An unedited overlay returns its source
    /// mark; a pure move translates it; anything else is rebuilt.
    public static Mark? ToMark(PdfOverlay o, in PageGeometry.Box b, RectD mediaBox)
    {
        ArgumentNullException.ThrowIfNull(o);
        if (!o.IsNativeMark) return null;

        var source = o.NativeSource;
        var now = OverlayDocument.Capture(o);
        // The fast paths below apply only when the overlay still has its imported state and its
        // kind maps to the source mark's kind. Any other overlay is rebuilt from scratch.
        if (source is not null && o.NativeState is { } captured && source.FileState.Kind == KindOf(o.Kind))
        {
            // Nothing changed since import, so the file's own mark is reused as is and only
            // rebound to the overlay's identity.
            if (captured.Equals(now)) return Bind(source.FileState, o, source);
            // Only the position changed: translate the source mark.
            var dragged = captured with { X = now.X, Y = now.Y };
            // Copying only X and Y from `now` into `captured` makes it equal `now` exactly when
            // every other captured field is unchanged. In other words, the overlay was only moved.
            if (dragged == now)
            {
                var before = ToUserRect(captured.X, captured.Y, captured.Width, captured.Height, b);
                var after = ToUserRect(now.X, now.Y, now.Width, now.Height, b);
                // The delta is taken in user space after converting both rectangles. This keeps a
                // move correct at any page rotation, which an upright-fraction delta would not be.
                var dx = after.MinX - before.MinX;
                var dy = after.MinY - before.MinY;
                // Ink points are offset one by one, and the mark is pinned to the current media
                // box. Other kinds use the mark's own `Translated`.
                return source.FileState is InkMark ink
                    ? Bind(ink with
                    {
                        Paths = Offset(ink.Paths, dx, dy),
                        FileRect = mediaBox
                    }, o, source)
                    : Bind(source.FileState.Translated(dx, dy), o, source);
            }
        }
        return Build(o, b, mediaBox, source);
    }

    /// Rebind a mark to its overlay identity (`Id`, `PageIndex`) and source.
    private static Mark Bind(Mark m, PdfOverlay o, MarkSource? source) =>
        m with { Id = o.Id, PageIndex = o.PageIndex, Source = source };

    /// Overlay kind → mark kind.
    private static MarkKind KindOf(OverlayKind kind) => kind switch
    {
        OverlayKind.TextNote => MarkKind.Note,
        OverlayKind.Whiteout => MarkKind.Cover,
        OverlayKind.TextEdit => MarkKind.Replacement,
        OverlayKind.Highlight => MarkKind.Highlight,
        _ => MarkKind.Ink
    };

    /// Overlay → a fresh mark of its kind; a freehand overlay without paths,
    /// or an unknown kind, yields null.
    private static Mark? Build(PdfOverlay o, in PageGeometry.Box b, RectD mediaBox, MarkSource? source)
    {
        // `in` parameters cannot be captured by lambdas, so a local copy is used inside the
        // `Select` calls below.
        var box = b;
        var rect = ToUserRect(o.X, o.Y, o.Width, o.Height, b);
        switch (o.Kind)
        {
            case OverlayKind.TextNote:
                return new NoteMark
                {
                    Id = o.Id,
                    PageIndex = o.PageIndex,
                    Source = source,
                    Rect = rect,
                    Text = NoteLayout.Normalize(o.NoteText),
                    Face = FaceOf(o),
                    Size = SizeOf(o, b),
                    Ink = Hex(o.NoteArgb),
                    Background = BackgroundOf(o.NoteBackgroundArgb),
                    UserSized = o.NoteUserSized,
                    Alignment = o.NoteAlignment
                };
            case OverlayKind.Whiteout:
                return new CoverMark
                {
                    Id = o.Id,
                    PageIndex = o.PageIndex,
                    Source = source,
                    Rect = rect,
                    PairId = o.PairId
                };
            case OverlayKind.TextEdit:
                return new ReplacementMark
                {
                    Id = o.Id,
                    PageIndex = o.PageIndex,
                    Source = source,
                    Rect = rect,
                    PairId = o.PairId,
                    Text = NoteLayout.Normalize(o.NoteText),
                    Face = FaceOf(o),
                    Size = SizeOf(o, b),
                    Ink = Hex(o.NoteArgb)
                };
            case OverlayKind.Highlight:
                // No per-quad data = the whole overlay rectangle.
                var quads = (o.HighlightQuads ?? new[] { UnitBox })
                    .Select(q => new Quad(At(o, q[0], box), At(o, q[1], box), At(o, q[2], box), At(o, q[3], box)))
                    .ToList();
                return new HighlightMark
                {
                    Id = o.Id,
                    PageIndex = o.PageIndex,
                    Source = source,
                    Quads = quads,
                    Ink = Hex(o.HighlightColor),
                    Opacity = o.HighlightOpacity
                };
            // A freehand overlay with null paths falls through and yields null.
            case OverlayKind.Freehand when o.InkPaths is { } paths:
                return new InkMark
                {
                    Id = o.Id,
                    PageIndex = o.PageIndex,
                    Source = source,
                    Ink = Hex(o.InkArgb),
                    Weight = o.InkWeight,
                    FileRect = mediaBox,
                    Paths = paths.Select(p => (IReadOnlyList<PointD>)p.Select(u => At(o, u, box)).ToList()).ToList()
                };
        }
        return null;
    }

    /// One quad/point: overlay-normalized → document user space.
    private static PointD At(PdfOverlay o, PointD unit, in PageGeometry.Box b) =>
        ToUser(o.X + unit.X * o.Width, o.Y + unit.Y * o.Height, b);

    /// Translated copies — fresh path instances; the overlay's poll and the
    /// stored mark must never share memory.
    private static IReadOnlyList<IReadOnlyList<PointD>> Offset(
        IReadOnlyList<IReadOnlyList<PointD>> paths, double dx, double dy) =>
        paths.Select(p => (IReadOnlyList<PointD>)p.Select(q => q.Offset(dx, dy)).ToList()).ToList();

    /// A file mark → an overlay at this box.
    /// Null = a degenerate box or a mark kind with no overlay.
    public static PdfOverlay? FromMark(Mark m, in PageGeometry.Box b, FontCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(catalog);
        var w = PageGeometry.DisplayedW(b);
        var h = PageGeometry.DisplayedH(b);
        // A zero or negative displayed size would make the font fraction (`size / h`) and every
        // point fraction meaningless. This check also guarantees that `TextOverlay` never divides
        // by zero.
        if (w <= 0 || h <= 0) return null;
        PdfOverlay? overlay =
            m is NoteMark note
                ? TextOverlay(OverlayKind.TextNote, note, note.Rect, note.Text, note.Face, note.Size, note.Ink, b, catalog,
                    o =>
                    {
                        o.NoteBackgroundArgb = BackgroundArgb(note.Background);
                        o.NoteAlignment = note.Alignment;
                        o.NoteUserSized = note.UserSized;
                    }) :
            m is ReplacementMark replacement
                ? TextOverlay(OverlayKind.TextEdit, replacement, replacement.Rect, replacement.Text, replacement.Face,
                    replacement.Size, replacement.Ink, b, catalog, o => o.PairId = replacement.PairId) :
            m is CoverMark cover
                ? Boxed(OverlayKind.Whiteout, cover, cover.Rect, b, o => o.PairId = cover.PairId) :
            m is HighlightMark highlight ? Highlight(highlight, b) :
            m is InkMark ink ? Ink(ink, b) :
            null;
        if (overlay is null) return null;
        // Round trip identity: remember the source and the state as imported,
        // so an unedited overlay maps back to its file mark.
        overlay.NativeSource = m.Source;
        // The state is captured only after the kind-specific fill has run. That way `ToMark`
        // compares against the fully populated overlay, and an untouched import returns its source
        // mark.
        overlay.NativeState = OverlayDocument.Capture(overlay);
        return overlay;
    }

    private static PdfOverlay Boxed(OverlayKind kind, Mark m, RectD rect, in PageGeometry.Box b,
        Action<PdfOverlay>? fill = null)
    {
        var (x, y, width, height) = FromUserRect(rect, b);
        var o = new PdfOverlay
        {
            Id = m.Id,
            Kind = kind,
            PageIndex = m.PageIndex,
            X = x,
            Y = y,
            Width = width,
            Height = height
        };
        fill?.Invoke(o);
        return o;
    }

    private static PdfOverlay TextOverlay(OverlayKind kind, Mark m, RectD rect, string text,
        string? face, double size, string ink, in PageGeometry.Box b, FontCatalog catalog,
        Action<PdfOverlay>? fill)
    {
        var w = PageGeometry.DisplayedW(b);
        var h = PageGeometry.DisplayedH(b);
        var o = Boxed(kind, m, rect, b);
        o.NoteText = text;
        // The system-font name is mapped back to null, the inverse of `FaceOf`, so an unset face
        // stays unset after a round trip.
        o.NoteFace = face == ".AppleSystemUIFont" ? null : face;
        o.NoteFontFraction = size / h;
        o.NoteArgb = Argb(ink, 255);
        // No fill unless the caller's fill sets one.
        o.NoteBackgroundArgb = 0;
        // The display width is the overlay's fraction of the displayed page width, in points. This
        // matches the width the note is laid out at.
        o.NoteDisplayText = DisplayLines(text,
            FontOf(face, size, catalog),
            o.Width * w);
        fill?.Invoke(o);
        return o;
    }

    private static PdfOverlay Highlight(HighlightMark h, in PageGeometry.Box b)
    {
        // This is a local copy for the lambda, for the same reason as in `Build`.
        var box = b;
        var o = Boxed(OverlayKind.Highlight, h, h.QuadBounds, b);
        o.HighlightOpacity = h.Opacity;
        // Opacity is clamped and scaled into the alpha byte. For example, 0.5 gives
        // `Math.Round(127.5)`, which is 128.
        o.HighlightColor = Argb(h.Ink, (byte)Math.Round(Math.Clamp(h.Opacity, 0, 1) * 255));
        // A single quad that IS the full overlay rectangle (all four corners
        // coincide with the overlay bounds) is stored as null, which `Build`
        // reads back as the whole rectangle. Anything else (a multi-quad
        // per-line highlight, a skewed quad) is kept as exact per-quad data.
        var quads = h.Quads
            .Select(q => new[] { Unit(o, q.TopLeft, box), Unit(o, q.TopRight, box),
                                 Unit(o, q.BottomLeft, box), Unit(o, q.BottomRight, box) })
            .ToList();
        // `Near` allows a 1e-6 tolerance, so floating-point error from the rotation round trip
        // still counts as the full rectangle.
        var full = quads.Count == 1 && quads[0].Zip(UnitBox)
            .All(p => Near(p.First, p.Second));
        o.HighlightQuads = full ? null : quads;
        return o;
    }

    private static PdfOverlay Ink(InkMark k, in PageGeometry.Box b)
    {
        // This is a local copy for the lambda, for the same reason as in `Build`.
        var box = b;
        var o = Boxed(OverlayKind.Freehand, k, k.StrokeBounds, b);
        o.InkArgb = Argb(k.Ink, 255);
        // A non-positive stroke weight is replaced by 1 so that the overlay always draws a visible
        // pen.
        o.InkWeight = k.Weight > 0 ? k.Weight : 1;
        // Project each stroke point into overlay-normalized space (so the
        // overlay's own normalized→page-point mapping carries it back exactly).
        o.InkPaths = k.Paths.Select(p => (IReadOnlyList<PointD>)p.Select(q => Unit(o, q, box)).ToList()).ToList();
        return o;
    }

    /// User point → this overlay's normalized fraction (inverse of `At`:
    /// user → page-upright fraction, then the overlay bounds' own
    /// normalization).
    private static PointD Unit(PdfOverlay o, PointD user, in PageGeometry.Box b)
    {
        var (dx, dy) = FromUser(user, b);
        // Zero-width or zero-height bounds map that axis to 0 instead of dividing by zero.
        return new PointD(o.Width > 0 ? (dx - o.X) / o.Width : 0, o.Height > 0 ? (dy - o.Y) / o.Height : 0);
    }

    private static bool Near(PointD a, PointD b) =>
        System.Math.Abs(a.X - b.X) < 1e-6 && System.Math.Abs(a.Y - b.Y) < 1e-6;

    /// <summary>
    /// The order is top-left, top-right, bottom-left, bottom-right in overlay fractions (y-down).
    /// It must match the corner order used in `Build` and `Highlight`.
    /// </summary>
    private static readonly PointD[] UnitBox =
    [
        new(0, 0), new(1, 0), new(0, 1), new(1, 1)
    ];
}
