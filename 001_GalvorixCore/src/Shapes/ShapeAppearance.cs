using System;
using System.Globalization;
using System.Text;
using Galvorix.Core.Color;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Galvorix.Core.Shapes;

/// <summary>
/// The Shape annotation's content stream and its appearance form. Every
/// number is written with the invariant culture, rounded to four decimals.
/// Translucency uses one ExtGState named GS1, written only when the opacity
/// is below 0.9995.
/// </summary>
public static class ShapeAppearance
{
    /// <summary>The name of the ExtGState that carries the opacity.</summary>
    public const string OpacityStateName = "GS1";

    /// <summary>The paint stream for <paramref name="rect"/>: clipped to the
    /// written rect's size, the opacity state when translucent, the ink, the
    /// stroke setup for stroked paint, then the path translated by the rect's
    /// origin and filled or stroked.</summary>
    public static string Content(ShapePaint paint, RectD rect)
    {
        // Rounding the rect once here keeps the clip size equal to the BBox that Form writes from
        // the same rounded values.
        var W = Written(rect);
        var sb = new StringBuilder();
        // Clip to the written rect so nothing is drawn outside it.
        sb.Append("q 0 0 ")
          .Append(N(W.Width)).Append(' ').Append(N(W.Height))
          .Append(" re W n\n");
        // A null paint or empty path still yields a valid stream: just the clip inside q/Q,
        // painting nothing.
        if (paint != null && !paint.Path.IsEmpty)
        {
            // The gs operator names the state that Form adds to the resources under the same
            // condition, so the stream and the resources stay in step.
            if (Translucent(paint.Opacity))
                sb.Append('/').Append(OpacityStateName).Append(" gs\n");
            // Fill or stroke ink as [0,1] components.
            sb.Append(Rgb(paint.Ink)).Append(paint.Mode == ShapePaintMode.Fill ? " rg\n" : " RG\n");
            if (paint.Mode == ShapePaintMode.Stroke)
                // Butt cap, the paint's join, miter limit 10.
                sb.Append(N(paint.LineWidth)).Append(" w 0 J ")
                  .Append(paint.Join == ShapeLineJoin.Round ? "1" : "0")
                  .Append(" j 10 M\n");
            // The path is in page coordinates; shifting by the written rect's negated origin maps
            // its corner to the form's 0 0, e.g. MinX 100.5 gives -100.5.
            sb.Append("1 0 0 1 ").Append(N(-W.MinX)).Append(' ').Append(N(-W.MinY)).Append(" cm\n");
            AppendPath(sb, paint.Path);
            sb.Append(paint.Mode == ShapePaintMode.Fill ? "f\n" : "S\n");
        }
        sb.Append("Q\n");
        return sb.ToString();
    }

    /// <summary>
    /// The appearance form XObject: its BBox is the written rect's size, its
    /// resources hold the opacity ExtGState only when the paint is drawn and
    /// translucent, and its stream is <see cref="Content"/>.
    /// </summary>
    public static PdfDictionary Form(PdfDocument doc, ShapePaint paint, RectD rect)
    {
        var W = Written(rect);
        var form = new PdfDictionary(doc);
        form.Elements["/Type"] = new PdfName("/XObject");
        form.Elements["/Subtype"] = new PdfName("/Form");
        form.Elements["/BBox"] = new PdfArray(doc,
            new PdfInteger(0), new PdfInteger(0), Number(W.Width), Number(W.Height));

        var resources = new PdfDictionary(doc);
        // This must match the condition in Content, or the stream would name a GS1 state that the
        // resources lack.
        if (paint != null && !paint.Path.IsEmpty && Translucent(paint.Opacity))
        {
            var state = new PdfDictionary(doc);
            state.Elements["/Type"] = new PdfName("/ExtGState");
            // Fill opacity or stroke opacity, whichever the mode uses.
            state.Elements[paint.Mode == ShapePaintMode.Fill ? "/ca" : "/CA"] = Number(paint.Opacity);

            var states = new PdfDictionary(doc);
            states.Elements["/" + OpacityStateName] = state;
            resources.Elements["/ExtGState"] = states;
        }
        form.Elements["/Resources"] = resources;

        AppearanceWriter.SetStream(form, Encoding.ASCII.GetBytes(Content(paint, rect)));
        // Registering the form makes it an indirect object so an annotation's appearance
        // dictionary can reference it.
        doc.Internals.AddObject(form);
        return form;
    }

    /// <summary>The annotation's normal appearance stream, or null when it
    /// has none.</summary>
    public static PdfDictionary? Normal(PdfDictionary annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);

        var appearance = annotation.Elements["/AP"];
        // /AP may be stored inline or as an indirect reference; both forms are accepted.
        var states = appearance as PdfDictionary
            ?? (appearance as PdfReference)?.Value as PdfDictionary;
        if (states == null)
            return null;

        var normal = states.Elements["/N"];
        // An /N that is a state dictionary without a stream, as with appearance states, returns
        // null.
        var stream = normal is PdfReference { Value: PdfDictionary r } ? r : normal as PdfDictionary;
        return stream is { Stream: not null } ? stream : null;
    }

    /// <summary>The rect with each corner rounded to four decimals.</summary>
    public static RectD Written(RectD rect)
    {
        double x0 = R4(rect.MinX), y0 = R4(rect.MinY);
        double x1 = R4(rect.MaxX), y1 = R4(rect.MaxY);
        // Width and height come from the rounded corners, not by rounding the size, so the far
        // edges land on rounded positions; 0.12344 to 1.00006 gives 0.1234 to 1.0001, width
        // 0.8767.
        return new RectD(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>Whether the opacity needs the ExtGState.</summary>
    internal static bool Translucent(double opacity) => opacity < 0.9995;

    /// <summary>
    /// Rounds to four decimals, midpoints away from zero, and never returns
    /// negative zero.
    /// </summary>
    internal static double R4(double v)
    {
        var r = Math.Round(v, 4, MidpointRounding.AwayFromZero);
        // Folds -0 into 0 so the output never shows "-0", e.g. R4(-0.00001).
        return r == 0 ? 0 : r;
    }

    /// <summary>
    /// A rounded value as a PDF number: integral values as integers, the rest
    /// as reals.
    /// </summary>
    internal static PdfItem Number(double v)
    {
        double r = R4(v);
        // The int.MaxValue bound keeps the cast from overflowing; large integral values fall back
        // to a real.
        return r == Math.Round(r) && Math.Abs(r) < int.MaxValue
            ? new PdfInteger((int)r) : new PdfReal(r);
    }

    /// <summary>A rounded value as a content-stream number.</summary>
    internal static string N(double v) => R4(v).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>An ink as three space-separated [0,1] components.</summary>
    internal static string Rgb(Rgb24 c) => $"{Comp(c.R)} {Comp(c.G)} {Comp(c.B)}";

    /// <summary>An 8-bit component scaled to [0,1], rounded to seven
    /// decimals.</summary>
    internal static double Component(byte v) => Math.Round(v / 255.0, 7, MidpointRounding.AwayFromZero);

    static string Comp(byte v) => Component(v).ToString("0.#######", CultureInfo.InvariantCulture);

    /// <summary>Writes the path as m, l, c and h operators.</summary>
    internal static void AppendPath(StringBuilder sb, ShapePath path)
    {
        foreach (var op in path.Ops)
            switch (op.Verb)
            {
                case ShapePathVerb.MoveTo: sb.Append(N(op.P1.X)).Append(' ').Append(N(op.P1.Y)).Append(" m\n"); break;
                case ShapePathVerb.LineTo: sb.Append(N(op.P1.X)).Append(' ').Append(N(op.P1.Y)).Append(" l\n"); break;
                case ShapePathVerb.CurveTo:
                    sb.Append(N(op.P1.X)).Append(' ').Append(N(op.P1.Y)).Append(' ')
                      .Append(N(op.P2.X)).Append(' ').Append(N(op.P2.Y)).Append(' ')
                      .Append(N(op.P3.X)).Append(' ').Append(N(op.P3.Y)).Append(" c\n"); break;
                case ShapePathVerb.Close: sb.Append("h\n"); break;
            }
    }
}
