/*
 * Builds PDF appearance streams for note, replacement, cover, highlight and ink marks. Each
 * appearance is a form XObject that is stored as the mark dictionary's /AP /N entry. Text marks go
 * through two phases: QueueNote and QueueReplacement shape and wrap the text at once and register
 * its glyphs with the shared AppearanceWriter. Flush then calls _fonts.Flush once and writes every
 * queued text, taking embedded fonts and CIDs from that writer. Cover, Highlight and Ink write
 * their appearance at once. Every coordinate passes through N or Real, which round to four
 * decimals.
 */
using System.Globalization;
using System.Text;
using Galvorix.Core.Color;
using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;
using PdfSharp.Pdf;

namespace Galvorix.Core.Marks;

/// <summary>
/// Writes appearance streams for marks, using fonts resolved through the
/// font catalog.
/// </summary>
internal sealed class MarkAppearanceWriter
{
   private readonly PdfDocument _doc;
   private readonly FontCatalog _catalog;
   /// <summary>
   /// Shared by all queued text marks: Queue registers glyphs with it, and WriteText later takes
   /// embedded font objects and CIDs from it.
   /// </summary>
   private readonly AppearanceWriter _fonts;
   /// <summary>
   /// Holds text marks between Queue and Flush, already shaped into lines of glyphs.
   /// </summary>
   private readonly List<PendingText> _pending = [];

   public MarkAppearanceWriter(PdfDocument doc, FontCatalog catalog)
   {
      _doc = doc;
      _catalog = catalog;
      _fonts = new AppearanceWriter(doc);
   }

   /// <summary>Queue a positioned note for later flushing, including rotation and alignment.</summary>
   public void QueueNote(PdfDictionary dict, NoteMark m, int rotate) =>
      Queue(dict, m.Rect, m.Text, FontFor(m.Face, m.Size), m.Ink, m.Background,
         m.BackgroundOpacity, rotate, m.Alignment, clip: true);

   /// <summary>
   /// Unlike a note, a replacement has no background wash, is always left-aligned (0) and is not
   /// clipped to the rect.
   /// </summary>
   public void QueueReplacement(PdfDictionary dict, ReplacementMark m, int rotate) =>
      Queue(dict, m.Rect, m.Text, FontFor(m.Face, m.Size), m.Ink, null, 0, rotate, 0, clip: false);

   public TextFont FontFor(string face, double size) =>
      new(_catalog.ResolveOrSystem(face), size);

   private void Queue(
      PdfDictionary dict, RectD rect, string text, TextFont font, string ink,
      string? wash, double washAlpha, int rotate, int alignment, bool clip)
   {
      // At 90 or 270 the text runs along the rect's height, so a 100x300 rect rotated 90 wraps
      // lines at 300.
      bool swap = rotate is 90 or 270;
      double lineWidth = swap ? rect.Height : rect.Width;
      List<IReadOnlyList<ShapedGlyph>> lines = [];
      foreach (string line in NoteLayout.Lines(text, font, lineWidth))
      {
         // Trailing spaces are trimmed so they add no advance when aligning, and glyphs for tab,
         // LF and CR are dropped after shaping.
         var glyphs = font.Shape(line.TrimEnd(' ')).Where(g => g.CodePoint is not (9 or 10 or 13)).ToList();
         // Registers the glyphs now so the shared writer knows all of them before Flush embeds the
         // fonts.
         _fonts.Use(glyphs);
         lines.Add(glyphs);
      }

      // An ink string that Rgb24.Parse cannot read (null) falls back to black.
      _pending.Add(new PendingText(dict, rect, font, lines, Rgb24.Parse(ink) ?? Rgb24.Black,
         wash, washAlpha, rotate, alignment, clip));
   }

   /// <summary>Write every queued appearance, embedding the fonts they used.</summary>
   public void Flush()
   {
      // With nothing queued, _fonts is left untouched.
      if (_pending.Count == 0)
         return;
      // Fonts are flushed once for all pending marks before any text appearance asks for embedded
      // fonts or CIDs.
      _fonts.Flush();
      foreach (PendingText p in _pending)
         WriteText(p);
      // Clearing the queue means a later Flush won't write these dictionaries again.
      _pending.Clear();
   }

   /// <summary>
   /// Maps the note's upright top-start coordinates onto the rotated
   /// appearance space, 2pt inside the edges.
   /// </summary>
   internal static string RotationCm(int rotate, double w, double h) => rotate switch
   {
      90 => "0 1 -1 0 2 2",
      180 => $"-1 0 0 -1 {N(w - 2)} 2",
      270 => $"0 -1 1 0 {N(w - 2)} {N(h - 2)}",
      _ => $"1 0 0 1 2 {N(h - 2)}",
   };

   /// <summary>
   /// Composes an optional background wash, then a clipped, rotated text block, and wraps the
   /// result in a form with bbox 0 0 w h.
   /// </summary>
   private void WriteText(PendingText p)
   {
      double w = p.Rect.Width, h = p.Rect.Height;
      PdfDictionary resources = new(_doc);
      StringBuilder ap = new();
      // The wash is drawn only when a colour is given and its alpha is positive, and it is clipped
      // to the whole rect.
      if (p.Wash != null && p.WashAlpha > 0)
      {
         ap.Append("q 0 0 ").Append(N(w)).Append(' ').Append(N(h)).Append(" re W n ")
            .Append(Rgb(p.Wash)).Append(" rg ");
         // At alpha 1 no ExtGState is needed. Below 1, /GS1 sets the fill alpha.
         if (p.WashAlpha < 1)
         {
            PdfDictionary gs = new(_doc);
            gs.Elements["/GS1"] = ExtGState(p.WashAlpha, multiply: false);
            resources.Elements["/ExtGState"] = gs;
            ap.Append("/GS1 gs ");
         }
         ap.Append("0 0 ").Append(N(w)).Append(' ').Append(N(h)).Append(" re f Q\n");
      }

      // Without any glyphs there is no text block and no /Font resource.
      if (p.Lines.Any(l => l.Count > 0))
      {
         PdfDictionary fonts = new(_doc);
         // Reference equality gives each distinct font object its own name, F1, F2 and so on, in
         // the order it first appears in this appearance.
         Dictionary<OpenTypeFont, string> names = new(ReferenceEqualityComparer.Instance);
         ap.Append("q ");
         // Clips 2pt inside each edge, matching the 2pt offset in RotationCm. Math.Max keeps a
         // tiny rect from getting a negative size.
         if (p.Clip)
            ap.Append("2 2 ").Append(N(Math.Max(0, w - 4))).Append(' ')
               .Append(N(Math.Max(0, h - 4))).Append(" re W n ");
         Rgb24 ink = p.Ink;
         ap.Append(N(ink.R / 255.0)).Append(' ').Append(N(ink.G / 255.0)).Append(' ')
            .Append(N(ink.B / 255.0)).Append(" rg ");
         // Rotate the upright text to match the page rotation.
         ap.Append(RotationCm(p.Rotate, w, h)).Append(" cm BT\n");
         // After the rotation cm, text lines flow along the note's x-axis and
         // step along its y-axis, which for 90/270 is the rect's height.
         double lineExtent = p.Rotate is 90 or 270 ? h : w;
         double ascent = p.Font.BaselineFromTop - 2;
         string fs = N(p.Font.Size);
         for (var i = 0; i < p.Lines.Count; i++)
         {
            IReadOnlyList<ShapedGlyph> glyphs = p.Lines[i];
            // A skipped empty line still advances i, so a blank line leaves a vertical gap.
            if (glyphs.Count == 0)
               continue;
            double width = glyphs.Sum(g => g.Advance);
            double avail = Math.Max(0, lineExtent - 4);
            double x = p.Alignment switch
            {
               1 => (avail - width) / 2,
               2 => avail - width,
               _ => 0,
            };
            // Tm sets an absolute matrix for each line, so no line depends on where the previous
            // one ended.
            double y = -(ascent + i * p.Font.Pitch);
            ap.Append("1 0 0 1 ").Append(N(x)).Append(' ').Append(N(y)).Append(" Tm ");
            OpenTypeFont? current = null;
            StringBuilder hex = new();
            // Emits the hex run built so far as one Tj. It is called before each font change so
            // every run is shown in the font that was selected for it.
            void Flush()
            {
               if (hex.Length > 0)
               {
                  ap.Append('<').Append(hex).Append("> Tj ");
                  hex.Clear();
               }
            }
            foreach (ShapedGlyph g in glyphs)
            {
               // Fallback glyphs inside a line can switch fonts, and each switch emits a new Tf at
               // the same size.
               if (g.Font != current)
               {
                  Flush();
                  current = g.Font;
                  if (!names.TryGetValue(g.Font, out string? name))
                  {
                     name = "F" + (names.Count + 1).ToString(CultureInfo.InvariantCulture);
                     names[g.Font] = name;
                     fonts.Elements["/" + name] = _fonts.EmbeddedFont(g.Font);
                  }
                  ap.Append('/').Append(name).Append(' ').Append(fs).Append(" Tf ");
               }
               // Each glyph is written as a four-digit hex CID, so every code in the Tj string
               // takes two bytes.
               hex.Append(_fonts.Cid(g.Font, g.GlyphId).ToString("X4", CultureInfo.InvariantCulture));
            }
            if (hex.Length > 0)
               ap.Append('<').Append(hex).Append("> Tj");
            ap.Append('\n');
         }
         ap.Append("ET Q");
         resources.Elements["/Font"] = fonts;
      }
      // When nothing was drawn, "q Q" keeps the content stream from being empty.
      if (ap.Length == 0)
         ap.Append("q Q");
      p.Dict.Elements["/AP"] = Appearance(_doc, new RectD(0, 0, w, h), resources, ap.ToString());
   }

   /// <summary>
   /// Cover appearance: a white rectangle inset by 0.25pt, filled and
   /// outlined with a 0.5pt white stroke.
   /// </summary>
   public void Cover(PdfDictionary dict, RectD rect)
   {
      double w = rect.Width, h = rect.Height;
      // A 0.25pt inset leaves room for half of the 0.5pt stroke, so the outline reaches the bbox
      // edge exactly.
      string inset = $"0.25 0.25 {N(Math.Max(0, w - 0.5))} {N(Math.Max(0, h - 0.5))} re";
      dict.Elements["/AP"] = Appearance(_doc, new RectD(0, 0, w, h), new PdfDictionary(_doc),
         $"q 1 g {inset} f 0.5 w 1 G {inset} S Q");
   }

   /// <summary>Multiply-blended fill of every quad; axis-aligned quads become rounded bands.</summary>
   public void Highlight(PdfDictionary dict, HighlightMark m)
   {
      RectD bounds = m.Bounds;
      // The colour is set once, and the single f at the end fills every quad's subpath together.
      StringBuilder ap = new StringBuilder("q ").Append(Rgb(m.Ink)).Append(" rg ");
      PdfDictionary resources = new(_doc);
      PdfDictionary gs = new(_doc);
      // The Multiply blend mode darkens what lies beneath instead of painting over it, and
      // m.Opacity sets the fill alpha.
      gs.Elements["/GS1"] = ExtGState(m.Opacity, multiply: true);
      resources.Elements["/ExtGState"] = gs;
      ap.Append("/GS1 gs\n");
      foreach (Quad quad in m.Quads)
      {
         // Shifts each quad into the appearance's local space, whose bbox starts at 0,0. A quad at
         // x 110 with bounds MinX 100 lands at x 10.
         Quad q = quad.Offset(-bounds.MinX, -bounds.MinY);
         if (q.IsAxisAligned)
            Band(ap, q.Bounds);
         else
            ap.Append(N(q.TopLeft.X)).Append(' ').Append(N(q.TopLeft.Y)).Append(" m ")
              .Append(N(q.TopRight.X)).Append(' ').Append(N(q.TopRight.Y)).Append(" l ")
              .Append(N(q.BottomRight.X)).Append(' ').Append(N(q.BottomRight.Y)).Append(" l ")
              .Append(N(q.BottomLeft.X)).Append(' ').Append(N(q.BottomLeft.Y)).Append(" l h\n");
      }
      // One fill with the nonzero rule paints overlapping quads only once, so overlaps are not
      // darkened twice.
      ap.Append("f Q");
      dict.Elements["/AP"] = Appearance(_doc, new RectD(0, 0, bounds.Width, bounds.Height), resources, ap.ToString());
   }

   /// <summary>A rounded-ended rectangle traced around one line's geometry.</summary>
   private static void Band(StringBuilder s, RectD b)
   {
      // For a band with left 0, bottom 0 and height 10, the path starts at (0,5) and curves up to
      // (2,9). It then runs straight along y 9 to right minus 2, curves down through the right end
      // and returns along y 1.
      double left = b.MinX, right = b.MaxX, bottom = b.MinY, height = b.Height;
      double mid = bottom + height / 2, top = bottom + 0.9 * height, lowTop = bottom + 0.1 * height,
         inTop = bottom + 0.7 * height, inBottom = bottom + 0.3 * height;
      s.Append(N(left)).Append(' ').Append(N(mid)).Append(" m ")
       .Append(N(left)).Append(' ').Append(N(inTop)).Append(' ').Append(N(left + .1 * height)).Append(' ').Append(N(top))
       .Append(' ').Append(N(left + .2 * height)).Append(' ').Append(N(top)).Append(" c ")
       .Append(N(right - .2 * height)).Append(' ').Append(N(top)).Append(" l ")
       .Append(N(right - .1 * height)).Append(' ').Append(N(top)).Append(' ').Append(N(right)).Append(' ').Append(N(inTop))
       .Append(' ').Append(N(right)).Append(' ').Append(N(mid)).Append(" c ")
       .Append(N(right)).Append(' ').Append(N(inBottom)).Append(' ').Append(N(right - .1 * height)).Append(' ').Append(N(lowTop))
       .Append(' ').Append(N(right - .2 * height)).Append(' ').Append(N(lowTop)).Append(" c ")
       .Append(N(left + .2 * height)).Append(' ').Append(N(lowTop)).Append(" l ")
       .Append(N(left + .1 * height)).Append(' ').Append(N(lowTop)).Append(' ').Append(N(left)).Append(' ').Append(N(inBottom))
       .Append(' ').Append(N(left)).Append(' ').Append(N(mid)).Append(" c\n");
   }

   public void Ink(PdfDictionary dict, InkMark m)
   {
      RectD bounds = m.Bounds;
      StringBuilder ap = new("q ");
      // Width is written only when it differs from 1, the PDF default.
      if (Math.Abs(m.Weight - 1) > 1e-9)
         ap.Append(N(m.Weight)).Append(" w ");
      // Round caps and joins, combined with the zero-length segment below, make a one-point path
      // show as a dot.
      ap.Append("1 J 1 j ").Append(Rgb(m.Ink)).Append(" RG\n");
      foreach (IReadOnlyList<PointD> path in m.Paths)
      {
         if (path.Count == 0) continue;
         ap.Append(N(path[0].X)).Append(' ').Append(N(path[0].Y)).Append(" m");
         if (path.Count == 1)
            ap.Append(' ').Append(N(path[0].X)).Append(' ').Append(N(path[0].Y)).Append(" l");
         for (var i = 1; i < path.Count; i++)
            ap.Append(' ').Append(N(path[i].X)).Append(' ').Append(N(path[i].Y)).Append(" l");
         ap.Append(" S\n");
      }
      ap.Append('Q');
      // The ink bounds serve as the bbox unshifted, so path points stay in their own coordinates,
      // unlike highlight quads.
      dict.Elements["/AP"] = Appearance(_doc, bounds, new PdfDictionary(_doc), ap.ToString());
   }

   /// <summary>
   /// Builds the form XObject and adds it to the document as an indirect object. It returns an /AP
   /// dictionary whose /N points at that object's reference.
   /// </summary>
   private static PdfDictionary Appearance(PdfDocument doc, RectD bbox, PdfDictionary resources, string content)
   {
      PdfDictionary xObject = new(doc);
      xObject.Elements["/Type"] = new PdfName("/XObject");
      xObject.Elements["/Subtype"] = new PdfName("/Form");
      xObject.Elements["/BBox"] = new PdfArray(doc, [Real(bbox.MinX), Real(bbox.MinY), Real(bbox.MaxX), Real(bbox.MaxY)]);
      xObject.Elements["/Resources"] = resources;
      // ASCII is enough because the content holds only operators, numbers, names and hex strings.
      AppearanceWriter.SetStream(xObject, Encoding.ASCII.GetBytes(content));
      doc.Internals.AddObject(xObject);
      PdfDictionary ap = new(doc);
      ap.Elements["/N"] = xObject.Reference!;
      return ap;
   }

   private PdfDictionary ExtGState(double alpha, bool multiply)
   {
      PdfDictionary gs = new(_doc);
      gs.Elements["/Type"] = new PdfName("/ExtGState");
      // Clamps alpha into 0 to 1 before storing /ca.
      gs.Elements["/ca"] = Real(Math.Clamp(alpha, 0, 1));
      if (multiply)
         gs.Elements["/BM"] = new PdfName("/Multiply");
      return gs;
   }

   internal static string Rgb(string hex)
   {
      double[] c = MarkPalette.Components(hex);
      return $"{N(c[0])} {N(c[1])} {N(c[2])}";
   }

   /// <summary>
   /// Rounds to four decimals, with midpoints away from zero, before MarkPalette formats the
   /// number.
   /// </summary>
   internal static string N(double v) => MarkPalette.N(Math.Round(v, 4, MidpointRounding.AwayFromZero));

   internal static PdfReal Real(double v) => new(Math.Round(v, 4, MidpointRounding.AwayFromZero));

   private sealed record PendingText(
       PdfDictionary Dict, RectD Rect, TextFont Font, IReadOnlyList<IReadOnlyList<ShapedGlyph>> Lines,
       Rgb24 Ink, string? Wash, double WashAlpha, int Rotate, int Alignment, bool Clip);
}
