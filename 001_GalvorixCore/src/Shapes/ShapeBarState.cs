namespace Galvorix.Core.Shapes;

using Galvorix.Core.Color;
using static Galvorix.Core.Color.TextInk;
using Galvorix.Core.Geometry;

/// <summary>An open inspector's conditions.</summary>
public sealed record ShapeBarState(ShapeKind Kind, ShapeStyle Style)
{
    /// <summary>It is an inspector: it shows rather than toggles.</summary>
    public static ShapeBarState Show(ShapeKind kind, ShapeStyle style) => new(kind, style);

    public const string AccessibilityLabel = "Shape style";
    /// <summary>
    /// Index 0 is outline and index 1 is filled, matching FillSegment and FillPicked.
    /// </summary>
    public static IReadOnlyList<string> FillSegments { get; } = ["Outline", "Filled"];
    public const string FillHelp = "Outline or filled";
    public const string CustomColorHelp = "Custom color";
    public const string WeightHelp = "Line weight";
    public const string ThinnerHelp = "Thinner";
    public const string ThickerHelp = "Thicker";
    public const string OpacityHelp = "Opacity";
    public const string ToolTitle = "Shapes";
    public const string ToolHelp = "Add a shape";
    public const string ToolDisabledHelp = "This document doesn't allow editing.";

    /// <summary>The control's name for the chosen kind's icon segment.</summary>
    public string IconHelp => ShapeKinds.Name(Kind);

    /// <summary>A closed kind's shape reads filled beside an outline.</summary>
    public bool ShowsFill => ShapeKinds.IsClosed(Kind);

    /// <summary>Outline selected, or filled — what the group shows by.</summary>
    public int FillSegment => Style.Filled ? 1 : 0;

    /// <summary>The swatch the line colour matches exactly, if any.</summary>
    public TextInk.Swatch? CurrentSwatch =>
        TextInk.Swatches.FirstOrDefault(s => s.Hex == Style.Ink);

    /// <summary>The line-weight menu, with the chosen weight added when it is not listed.</summary>
    public IReadOnlyList<(double Weight, string Title)> WeightMenu
    {
        get
        {
            var weights = ShapeStyleCatalog.Weights.ToList();
            // An unlisted weight is added and sorted in, so the picker can always show the current
            // choice.
            if (!ShapeStyleCatalog.IsListedWeight(Style.Weight))
            {
                weights.Add(Style.Weight);
                weights.Sort();
            }
            return weights.Select(w => (w, ShapeStyleCatalog.WeightTitle(w))).ToList();
        }
    }

    /// <summary>The chosen weight's row — the weight always reads back as a row.</summary>
    public string SelectedWeightTitle =>
        WeightMenu.First(i => Math.Abs(i.Weight - Style.Weight) < 0.01).Title;

    public bool CanThinner => ShapeStyleCatalog.StepWeight(Style.Weight, up: false) != null;
    public bool CanThicker => ShapeStyleCatalog.StepWeight(Style.Weight, up: true) != null;
    public string OpacityTitle => ShapeStyleCatalog.OpacityTitle(Style.Opacity);

    /// <summary>The control's choice for the fill row's segment.</summary>
    public static ShapeStyleChange FillPicked(int segment) =>
        new ShapeStyleChange.Filled(segment == 1);

    /// <summary>The control's choice for a swatch.</summary>
    public static ShapeStyleChange SwatchPicked(Swatch swatch) =>
        new ShapeStyleChange.Ink(swatch.Hex, Live: false);

    /// <summary>The control's choice for the palette's custom colour.</summary>
    public static ShapeStyleChange CustomColor(Rgb24 colour) =>
        new ShapeStyleChange.Ink(colour.Hex, Live: false);

    /// <summary>A step down; none past the ladder's end.</summary>
    public ShapeStyleChange? Thinner() =>
        ShapeStyleCatalog.StepWeight(Style.Weight, up: false) is { } w
            ? new ShapeStyleChange.Weight(w) : null;

    /// <summary>A step up; none past the ladder's end.</summary>
    public ShapeStyleChange? Thicker() =>
        ShapeStyleCatalog.StepWeight(Style.Weight, up: true) is { } w
            ? new ShapeStyleChange.Weight(w) : null;

    /// <summary>The control's choice for a menu row.</summary>
    public static ShapeStyleChange WeightPicked(double weight) =>
        new ShapeStyleChange.Weight(weight);

    /// <summary>
    /// The opacity the slider lands on: rounded to hundredths,
    /// clamped, and marked live.
    /// </summary>
    public static ShapeStyleChange SliderMoved(double raw) =>
        new ShapeStyleChange.Opacity(
            ShapeStyleCatalog.ClampedOpacity(
                Math.Round(raw * 100, MidpointRounding.AwayFromZero) / 100),
            Live: true);

    /// <summary>
    /// The rectangle an open inspector keeps out of a shape its user drew:
    /// the toolbar's visible frame grown a margin of 30 on
    /// every side.
    /// </summary>
    public static RectD KeepClearOf(RectD visibleRectInView) =>
        visibleRectInView.Inset(-30, -30);
}
