using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

namespace Galvorix.Core.Forms;

/// <summary>One page the scanner needs: its raster for ink / ruling work and its text
/// for word spacing and caption assignment. <c>Occupied</c> lists rectangles where an
/// underline would always be decoration - table cells, bordered boxes - so the dotted
/// border of a grid of tick boxes is not mistaken for a row of dotted answer lines.</summary>
public sealed record FieldScanPage(GreyBitmap Grey, ITextLayer Text,
    IReadOnlyList<RectD> Occupied);

/// <summary>Where an answer could go: the two line kinds and the blank answer regions.</summary>
public sealed record FieldScan(IReadOnlyList<RuledLine> Rules,
    IReadOnlyList<RuledLine> DotLeaders, IReadOnlyList<RectD> Blanks);
