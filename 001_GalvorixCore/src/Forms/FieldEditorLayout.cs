using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

namespace Galvorix.Core.Forms;

/// <summary>
/// The editor's geometry for a form field.
///
/// Everything a caret needs comes from <see cref="TextEditorLayout"/>. The face, the lanes, the floor
/// and where each line starts are <see cref="FieldTextLayout"/>'s. Because of that, the editor lays the
/// text where the field draws it at rest. A one-line field's text is not wrapped.
/// </summary>
public sealed class FieldEditorLayout
{
    // A one-line field's lane is this wide, so its text never wraps.
    private const double NoWrapWidth = 1_000_000;

    // How far each band's line is shifted from its lane's start to sit where the field's alignment puts it.
    private readonly double[] _offsets;

    public FieldEditorLayout(
        RectD box,
        TextFieldFormat format,
        string text,
        FontCatalog catalog)
    {
        Box = box;
        Format = format;
        Text = text;
        Font = FieldTextLayout.Font(box, format, catalog);
        Multiline = format.IsMultiline;
        // Spec, floor and font come from FieldTextLayout, so the editor and the field at rest
        // agree.
        var spec = FieldTextLayout.Spec(box, Font, Multiline);
        Floor = FieldTextLayout.Floor(box, spec, Font, Multiline);
        // Shown has the same length as text, so an index into one is an index into the other.
        Shown = OneForOne(text, Multiline);
        var first = spec.Lane(0);
        // A one-line field keeps the first lane's start and only its width grows.
        Lanes = Multiline ? spec : spec.WithLanes(new[] { new TextLane(first.StartX, first.StartX + NoWrapWidth) });
        // Laid left-aligned; the field's own alignment is the offsets below.
        Inner = new TextEditorLayout(
            Shown,
            Font,
            Lanes,
            Floor,
            TextBoxAlignment.Left,
            false);
        // At least one offset even with no bands, so Offset always has an entry to clamp to.
        _offsets = new double[Math.Max(1, Inner.BandCount)];
        for (var band = 0; band < _offsets.Length; band++)
        {
            // Multiline measures each band's laid line, with an empty band measuring 0; one-line
            // measures the whole text.
            var measure = Multiline
                ? Inner.Lines.FirstOrDefault(l => l.Band == band)?.Width ?? 0
                : Font.Width(Shown);
            // Example: lane at 10 and alignment start at 40 give an offset of 30 for that band.
            _offsets[band] = FieldTextLayout.StartX(box, measure, format.Alignment) - Lanes.Lane(band).StartX;
        }
    }

    public RectD Box { get; }
    public TextFieldFormat Format { get; }
    public bool Multiline { get; }
    public string Text { get; }

    /// <summary>The text as laid out: line breaks of a one-line field shown as spaces, index for index.</summary>
    public string Shown { get; }
    public TextFont Font { get; }

    /// <summary>The lanes the text is laid in; a one-line field's single lane is too wide to wrap.</summary>
    public TextLaneSpec Lanes { get; }
    public RectD Floor { get; }

    /// <summary>The editor draws inside the field's box.</summary>
    public RectD Clip => Box;

    public TextEditorLayout Inner { get; }

    /// <summary>The writing's own shift of a band, on top of its lane's start.</summary>
    public double Offset(int band) => _offsets[Math.Clamp(band, 0, _offsets.Length - 1)];

    public double LineX(int band) => Lanes.Lane(band).StartX + Offset(band);

    public double Baseline(int band) => Inner.Baseline(band);

    public (int Band, double X) Caret(int index)
    {
        var (b, x) = Inner.Caret(index);
        return (b, x + Offset(b));
    }

    public int IndexAt(double x, double y)
    {
        var band = BandAt(y);
        // The offset is taken off before asking the left-aligned inner layout, the reverse of
        // Caret.
        return Inner.IndexAt(x - Offset(band), y);
    }

    public IReadOnlyList<(int Band, double X0, double X1)> SelectionSpans(int start, int end) =>
        Inner.SelectionSpans(start, end).Select(s =>
        {
            var off = Offset(s.Band);
            return (s.Band, s.X0 + off, s.X1 + off);
        }).ToList();

    public (int Start, int End) LineRange(int index) => Inner.LineRange(index);

    // One band up or down from the caret's; past the first band is the start, past the last the end.
    public int Vertical(int index, double x, int direction)
    {
        // Only the sign of direction counts, so any step is a single band.
        var target = Inner.CaretBand(index) + Math.Sign(direction);
        if (target < 0)
        {
            return 0;
        }
        if (target > LastBand)
        {
            return Text.Length;
        }
        // x is kept, so moving up or down stays near the same column.
        return IndexAt(x, Baseline(target));
    }

    /// <summary>Every line of the writing as the editor draws it.</summary>
    public IReadOnlyList<FieldLine> Lines =>
        string.IsNullOrWhiteSpace(Shown)
            ? Array.Empty<FieldLine>()
            : Multiline
                ? Inner.Lines.Select(l => new FieldLine(l.Text, LineX(l.Band), Baseline(l.Band), l.Band, l.Width)).ToList()
                : new[] { new FieldLine(Shown, LineX(0), Baseline(0), 0, Font.Width(Shown)) };

    // A one-line field shows line breaks as spaces. A multiline one turns a lone '\r' into '\n' and the
    // '\r' of "\r\n" into a space. Either way every character keeps its index.
    private static string OneForOne(string text, bool multiline)
    {
        // Text without changes is returned as is, with no copy.
        if (text.IndexOf('\r') < 0 && (multiline || text.IndexOf('\n') < 0))
        {
            return text;
        }
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (!multiline)
            {
                if (chars[i] is '\n' or '\r')
                {
                    chars[i] = ' ';
                }
            }
            else if (chars[i] == '\r')
            {
                // For "a\r\nb" the '\r' becomes a space and the '\n' stays, so there is one break,
                // not two.
                chars[i] = i + 1 < chars.Length && chars[i + 1] == '\n' ? ' ' : '\n';
            }
        }
        return new string(chars);
    }

    // The last band that holds text or the caret at the end of the text.
    private int LastBand => Math.Max(Inner.Fragments.Count != 0 ? Inner.Fragments[^1].Band : 0, Inner.CaretBand(Text.Length));

    // Bands run down from the first lane's bottom, one pitch apart.
    private int BandAt(double y) =>
        Text.Length == 0 || Inner.Fragments.Count == 0
            ? 0
            : Math.Clamp((int)Math.Floor((Lanes.FirstBottomY + Inner.Pitch - y) / Inner.Pitch), 0, LastBand);
}
