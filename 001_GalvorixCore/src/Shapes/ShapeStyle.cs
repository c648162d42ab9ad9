using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Galvorix.Core.Color;
using Galvorix.Core.Text;

using PdfSharp.Pdf;

namespace Galvorix.Core.Shapes;

/// <summary>
/// How a shape is drawn, as the user chose it.
/// </summary>
public sealed record ShapeStyle
{
    /// <summary>A fresh black stroke.</summary>
    public const string FreshInk = "#000000";

    /// <summary>Fresh shapes: an outline, black, 2pt, fully opaque.</summary>
    public static ShapeStyle Fresh { get; } = new ShapeStyle(
        filled: false,
        FreshInk,
        2,
        1
    );

    /// <summary>
    /// The general constructor, keeping every value in its working catalog
    /// range and an unusable colour out.
    /// </summary>
    /// <param name="filled"><c>true</c> filled, <c>false</c>
    /// outlined.</param>
    /// <param name="ink">Stroke colour — <c>#RRGGBB</c>.</param>
    /// <param name="weight">Stroke width, points.</param>
    /// <param name="opacity">Opacity, 0.1–1.</param>
    public ShapeStyle(bool filled, string? ink, double weight, double opacity)
    {
        this.Filled = filled;
        // Null or invalid ink falls back to black. A valid ink is trimmed and uppercased, so Ink
        // always holds the uppercase form.
        this.Ink = ShapeInk.Normalized(ink) ?? FreshInk;
        // Non-finite values become 2 and 1, which match Fresh.
        this.Weight = ShapeStyleCatalog.ClampedWeight(weight);
        this.Opacity = ShapeStyleCatalog.ClampedOpacity(opacity);
    }

    /// <summary><c>true</c> filled, <c>false</c> outlined.</summary>
    public bool Filled { get; }

    /// <summary>Stroke colour — <c>#RRGGBB</c>, uppercase.</summary>
    public string Ink { get; }

    /// <summary>Stroke width, points.</summary>
    public double Weight { get; }

    /// <summary>Opacity, 0.1–1.</summary>
    public double Opacity { get; }

    /// <summary>The stroke colour as a <see cref="Rgb24"/>.</summary>
    public Rgb24 Color => Rgb24.Parse(Ink) ?? Rgb24.Black;

    /// <summary>A copy with the fill flag changed.</summary>
    public ShapeStyle WithFilled(bool filled)
    {
        return new ShapeStyle(filled, this.Ink, this.Weight, this.Opacity);
    }

    /// <summary>A copy with the stroke colour changed; an invalid colour keeps
    /// the current one.</summary>
    public ShapeStyle WithInk(string ink)
    {
        // A valid lowercase ink passes through here and is then uppercased by the constructor.
        return new ShapeStyle(this.Filled, ShapeInk.IsValid(ink) ? ink : Ink, this.Weight, this.Opacity);
    }

    public ShapeStyle WithWeight(double weight)
    {
        return new ShapeStyle(this.Filled, this.Ink, weight, this.Opacity);
    }

    public ShapeStyle WithOpacity(double opacity)
    {
        return new ShapeStyle(this.Filled, this.Ink, this.Weight, opacity);
    }

    /// <summary>
    /// The style with one change applied; an unknown change leaves it as is.
    /// </summary>
    public ShapeStyle Applying(ShapeStyleChange change)
    {
        // Each branch goes through a With method and so through the constructor, which means every
        // change is clamped and validated.
        return change switch
        {
            ShapeStyleChange.Filled t => this.WithFilled(t.Value),
            ShapeStyleChange.Ink k => this.WithInk(k.Hex),
            ShapeStyleChange.Weight w => this.WithWeight(w.Points),
            ShapeStyleChange.Opacity o => this.WithOpacity(o.Value),
            _ => this
        };
    }

    /// <summary>A straight line encloses no area, so a fill is dropped for a
    /// line; every other kind keeps the style as it is.</summary>
    public ShapeStyle FittedTo(ShapeKind kind)
    {
        // A line that is not filled comes back as the same instance, with no copy made.
        return ShapeKinds.IsLine(kind) && this.Filled
            ? this.WithFilled(false)
            : this;
    }

    /// <summary>
    /// Value-equality with a small tolerance on the continuous components.
    /// </summary>
    public bool Equals(ShapeStyle? other)
    {
        // Weight and opacity compare with a tolerance rather than exactly, so values that differ
        // only by floating-point noise count as the same style. For example, weights 2 and 2.004
        // are equal, but 2 and 2.02 are not. Opacity uses a tighter 0.005 tolerance because its
        // steps are only a tenth apart.
        return other is not null
            && this.Filled == other.Filled
            && this.Ink == other.Ink
            && Math.Abs(this.Weight - other.Weight) < 0.01
            && Math.Abs(this.Opacity - other.Opacity) < 0.005;
    }

    /// <summary>Overridden consistently with <see cref="Equals(ShapeStyle?)"/>
    /// on its discrete parts.</summary>
    public override int GetHashCode()
    {
        // Only the exact parts feed the hash. Two styles that are equal within the tolerance must
        // hash alike, and hashing Weight or Opacity would split them.
        return HashCode.Combine(this.Filled, this.Ink);
    }

    public override string ToString()
    {
        return string.Create(CultureInfo.InvariantCulture,
            $"{(this.Filled ? "filled" : "outline")} {this.Ink} {this.Weight:0.##} pt {this.Opacity:0.###}");
    }
}

/// <summary>
/// One requested shape-appearance change.
/// </summary>
public abstract record ShapeStyleChange
{
    /// <summary>Whether the change is a live preview: an ink or opacity change
    /// marked live.</summary>
    public bool IsLive
    {
        get
        {
            // Only Ink and Opacity carry a Live flag; Filled and Weight are never live.
            return this switch
            {
                ShapeStyleChange.Ink ink => ink.Live,
                ShapeStyleChange.Opacity opacity => opacity.Live,
                _ => false
            };
        }
    }

    /// <summary>The wire name of the change — <c>fill</c>, <c>color</c>, <c>weight</c>
    /// or <c>opacity</c>.</summary>
    public string Kind
    {
        get
        {
            // Opacity falls to the default arm, so any case not listed here also reports
            // "opacity".
            return this switch
            {
                ShapeStyleChange.Filled => "fill",
                ShapeStyleChange.Ink => "color",
                ShapeStyleChange.Weight => "weight",
                _ => "opacity"
            };
        }
    }

    /// <summary>Turns a fill on or off.</summary>
    public sealed record Filled(bool Value) : ShapeStyleChange;
    /// <summary>A new stroke colour.</summary>
    /// <param name="Hex">The requested colour — <c>#RRGGBB</c></param>
    /// <param name="Live">Whether to update live</param>
    public sealed record Ink(string Hex, bool Live) : ShapeStyleChange;
    /// <summary>A stroke width, points.</summary>
    /// <param name="Points">The requested stroke width</param>
    public sealed record Weight(double Points) : ShapeStyleChange;
    /// <summary>A translucency, 0–1.</summary>
    /// <param name="Value">The requested opacity</param>
    /// <param name="Live">Whether to update live</param>
    public sealed record Opacity(double Value, bool Live) : ShapeStyleChange;
}

/// <summary>
/// <see cref="Galvorix.Core.Text.IPreferenceStore"/>-backed defaults for
/// fresh shapes: whether they are filled, their ink, weight and opacity,
/// remembered from the user's style changes.
/// </summary>
public sealed class ShapeDefaults
{
    private readonly IPreferenceStore _store;

    public ShapeDefaults(IPreferenceStore store)
    {
        _store = store;
    }

    /// <summary>The preference stored for whether new shapes are filled.</summary>
    public const string FilledKey = "galvorix.shape.filled";
    /// <summary>The preference stored for new-shape ink.</summary>
    public const string InkKey = "galvorix.shape.ink";
    /// <summary>The preference stored for new-shape stroke weight.</summary>
    public const string WeightKey = "galvorix.shape.weight";
    /// <summary>The preference stored for new-shape opacity.</summary>
    public const string OpacityKey = "galvorix.shape.opacity";

    /// <summary>What the next fresh shape looks like: the preferences, or
    /// <see cref="ShapeStyle.Fresh"/> for each one never set or set to an
    /// unusable value.</summary>
    public ShapeStyle Style
    {
        get
        {
            // Starting from Fresh means each key that is missing or unreadable falls back on its
            // own, while the other keys still apply.
            ShapeStyle style = ShapeStyle.Fresh;
            if (ParseBool(this._store.GetString(FilledKey)) is { } filled)
            {
                style = style.WithFilled(filled);
            }

            if (ShapeInk.Normalized(this._store.GetString(InkKey)) is { } ink)
            {
                style = style.WithInk(ink);
            }

            // A stored weight outside the catalog range is ignored rather than clamped, so 20
            // leaves Fresh's 2 in place instead of becoming 12.
            if (ParseNumber(this._store.GetString(WeightKey)) is { } weight
                && weight >= ShapeStyleCatalog.MinimumWeight
                    && weight <= ShapeStyleCatalog.MaximumWeight)
            {
                style = style.WithWeight(weight);
            }

            // As with weight, an out-of-range stored opacity leaves Fresh's 1 instead of being
            // clamped.
            if (ParseNumber(this._store.GetString(OpacityKey)) is { } opacity
                && opacity >= ShapeStyleCatalog.MinimumOpacity
                    && opacity <= ShapeStyleCatalog.MaximumOpacity)
            {
                style = style.WithOpacity(opacity);
            }

            return style;
        }
    }

    /// <summary>Remembers a change as the next shape's default —
    /// exact round-trip, invariant culture.</summary>
    public void Remember(ShapeStyleChange change)
    {
        switch (change)
        {
            case ShapeStyleChange.Filled t:
                // Writes lowercase "true" or "false", which ParseBool accepts on the way back.
                this._store.SetString(FilledKey, t.Value ? "true" : "false");
                break;
            // An invalid ink matches no case, so nothing is written and the earlier default stays.
            case ShapeStyleChange.Ink k when ShapeInk.Normalized(k.Hex) is { } hex:
                this._store.SetString(InkKey, hex);
                break;
            case ShapeStyleChange.Weight w:
                // The value is clamped before it is stored, so it always passes the range check
                // when read back. The "R" format with invariant culture makes it parse back to the
                // same double.
                this._store.SetString(WeightKey,
                    ShapeStyleCatalog.ClampedWeight(w.Points).ToString("R", CultureInfo.InvariantCulture));
                break;
            case ShapeStyleChange.Opacity o:
                this._store.SetString(OpacityKey,
                    ShapeStyleCatalog.ClampedOpacity(o.Value).ToString("R", CultureInfo.InvariantCulture));
                break;
        }
    }

    /// <summary>Remembers a change unless it is a live preview that was not
    /// applied.</summary>
    public void Remember(ShapeStyleChange change, bool applied)
    {
        // Only a live preview that was not applied is skipped. Non-live changes are always
        // remembered, whether applied or not.
        if (applied || !change.IsLive)
        {
            this.Remember(change);
        }
    }

    /// <summary><c>"true"</c>/<c>"false"</c>, case-insensitive, and the digit forms —
    /// and nothing else: a garbled stored value is absent, so the
    /// fresh default holds.</summary>
    private static bool? ParseBool(string? text)
    {
        string? trimmed = text?.Trim();
        // Only true, false, 1 and 0 are recognised after trimming. Anything else, such as "yes",
        // reads as absent.
        return trimmed is null
            ? null
            : string.Equals(trimmed, "true", StringComparison.OrdinalIgnoreCase) || trimmed == "1"
                ? true
                : trimmed.Equals("false", StringComparison.OrdinalIgnoreCase) || trimmed == "0"
                    ? false
                    : null;
    }

    /// <summary>A stored number that is absent, garbled or non-finite reads as
    /// absent, so the fresh default holds.</summary>
    private static double? ParseNumber(string? text)
    {
        // TryParse fails on null, so a missing key reads as absent too. NaN and infinity parse
        // successfully but are rejected here.
        return !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value)
            ? null
            : value;
    }
}

/// <summary>
/// Shape-ink validation and normalization.
/// </summary>
public static class ShapeInk
{
    /// <summary>
    /// Whether <paramref name="hex"/> is a six-digit hex colour, any case,
    /// prefixed by <c>#</c>, ignoring surrounding white space.
    /// </summary>
    public static bool IsValid(string? hex)
    {
        if (hex is null)
        {
            return false;
        }

        string body = hex.Trim();
        if (!body.StartsWith('#')) { return false; }

        body = body[1..];
        // char.IsAsciiHexDigit accepts both cases, so "#ff00aa" is valid here.
        return body.Length == 6 && body.All(char.IsAsciiHexDigit);
    }

    /// <summary>The trimmed uppercase value for a valid ink, or
    /// null when the input is absent or invalid.</summary>
    public static string? Normalized(string? hex)
    {
        // The null check comes before IsValid and Trim, so a null input returns null without
        // calling either.
        return hex is null || !IsValid(hex) ? null : hex.Trim().ToUpperInvariant();
    }
}

/// <summary>The numeric side of shape appearance: the stroke-weight steps
/// and the opacity bounds.</summary>
public static class ShapeStyleCatalog
{
    /// <summary>The thinnest stroke weight, points.</summary>
    public const double MinimumWeight = 0.5;

    /// <summary>The widest stroke weight, points.</summary>
    public const double MaximumWeight = 12;

    /// <summary>The lowest opacity — 10%.</summary>
    public const double MinimumOpacity = 0.1;

    /// <summary>The fully opaque upper opacity bound.</summary>
    public const double MaximumOpacity = 1;

    /// <summary>The opacity steps in these increments,
    /// a tenth each.</summary>
    public const double OpacityStep = 0.1;

    /// <summary>Every stroke weight the sizing steps go through, narrowest
    /// first.</summary>
    public static IReadOnlyList<double> Weights { get; } =
        [0.5, 1, 1.5, 2, 3, 4, 6, 8, 10, 12];

    /// <summary>A weight held inside the allowed range; a non-finite weight
    /// becomes 2.</summary>
    public static double ClampedWeight(double weight)
    {
        // 2 is Fresh's weight, so a non-finite weight behaves like an unset one.
        return !double.IsFinite(weight)
            ? 2
            : Math.Min(MaximumWeight, Math.Max(MinimumWeight, weight));
    }

    /// <summary>An opacity held inside the allowed range; a non-finite opacity
    /// becomes 1.</summary>
    public static double ClampedOpacity(double opacity)
    {
        // 1 is Fresh's opacity, fully opaque.
        return !double.IsFinite(opacity)
            ? 1
            : Math.Min(MaximumOpacity, Math.Max(MinimumOpacity, opacity));
    }

    /// <summary>The next stroke weight up or down from <paramref name="weight"/>,
    /// or <c>null</c> at the end of the scale.</summary>
    public static double? StepWeight(double weight, bool up)
    {
        if (up)
        {
            foreach (double candidate in Weights)
            {
                // The 0.01 slack keeps a weight that is already on a step from returning that same
                // step. So from 2.005 going up gives 3, not 2. A weight between steps, such as
                // 2.5, goes up to 3 and down to 2.
                if (candidate > weight + 0.01) { return candidate; }
            }
            return null;
        }

        // Scans from the widest end so the first hit is the largest step below the weight.
        for (int i = Weights.Count - 1; i >= 0; i -= 1)
        {
            if (Weights[i] < weight - 0.01) { return Weights[i]; }
        }
        return null;
    }

    /// <summary>The stroke-weight label: points, tenths rounded,
    /// the decimal dropped when exact.</summary>
    public static string WeightTitle(double weight)
    {
        // Rounds to tenths, with halves rounded away from zero. For example, 1.25 becomes 12.5,
        // then 13, then 1.3, giving "1.3 pt". And 2.96 becomes 29.6, then 30, then 3, which prints
        // as "3 pt" with no decimal.
        double rounded = Math.Round(weight * 10, MidpointRounding.AwayFromZero) / 10;
        return rounded == Math.Round(rounded)
            ? $"{((long)rounded).ToString(CultureInfo.InvariantCulture)} pt"
            : $"{rounded.ToString("0.0", CultureInfo.InvariantCulture)} pt";
    }

    /// <summary>Whether a weight is one of the listed steps.</summary>
    public static bool IsListedWeight(double weight)
    {
        // This uses the same 0.01 tolerance as StepWeight, so a weight that StepWeight treats as
        // on a step counts as listed.
        return Weights.Any(candidate => Math.Abs(candidate - weight) < 0.01);
    }

    /// <summary>The opacity one <see cref="OpacityStep"/> in the given direction from
    /// <paramref name="opacity"/> — rounded to the step grid first, so an opacity
    /// set by dragging a slider still steps cleanly — or <c>null</c> at either
    /// end of the range.</summary>
    public static double? StepOpacity(double opacity, bool up)
    {
        // Snaps to the tenth grid first, then moves one step. For example, 0.47 up: 4.7 rounds to
        // 5, plus 1 gives 6, times 0.1 gives about 0.6. Likewise 0.1 down gives 0, and 1 up gives
        // 1.1.
        double stepped =
            (Math.Round(opacity / OpacityStep, MidpointRounding.AwayFromZero)
                + (up ? 1 : -1))
                * OpacityStep;
        // The 0.001 slack absorbs float error in the product, so a value like 0.6000000000000001
        // still counts as inside the range. Anything truly past 0.1 or 1 is the end of the scale.
        // Clamping then pins the in-range result to the exact bounds.
        return stepped is < MinimumOpacity - 0.001 or > MaximumOpacity + 0.001
            ? null
            : ClampedOpacity(stepped);
    }

    /// <summary>The opacity readout: a whole percentage.</summary>
    public static string OpacityTitle(double opacity)
    {
        // The value is clamped before rounding, so 0.456 reads "46%" and 0.05 reads "10%".
        return ((int)Math.Round(ClampedOpacity(opacity) * 100,
            MidpointRounding.AwayFromZero))
                .ToString(CultureInfo.InvariantCulture) + "%";
    }
}

/// <summary>
/// What a shape write did: how many shapes were left, moved, redrawn, created
/// and removed, and <see cref="AnnotationOf"/> to locate a shape's written
/// annotation.
/// </summary>
public sealed class ShapeWriteResult
    {
    private readonly Dictionary<Guid, (PdfDictionary Annotation, ShapeModel Model)> _written;
    /// <summary>
    /// The set starts empty, so every written shape is bound until Baked is called for it.
    /// </summary>
    private readonly HashSet<Guid> _baked = new();

    internal ShapeWriteResult(
        int untouched,
        int moved,
        int redrawn,
        int created,
        int removed,
        Dictionary<Guid, (PdfDictionary Annotation, ShapeModel Model)> written)
    {
        this.Untouched = untouched;
        this.Moved = moved;
        this.Redrawn = redrawn;
        this.Created = created;
        this.Removed = removed;
        this._written = written;
    }

    /// <summary>Shapes already on the page, left untouched.</summary>
    public int Untouched { get; }

    /// <summary>Shapes whose geometry alone changed.</summary>
    public int Moved { get; }

    /// <summary>Shapes whose annotation was redrawn.</summary>
    public int Redrawn { get; }

    /// <summary>Shapes created anew on the page.</summary>
    public int Created { get; }

    /// <summary>Shapes whose annotation was removed.</summary>
    public int Removed { get; }

    /// <summary>
    /// The dictionary written for <paramref name="id"/>, or <c>null</c>.
    /// </summary>
    public PdfDictionary? AnnotationOf(Guid id)
    {
        return this._written.TryGetValue(id, out (PdfDictionary Annotation, ShapeModel Model) entry)
            ? entry.Annotation
            : null;
    }

    internal IEnumerable<(Guid Id, PdfDictionary Annotation, ShapeModel Model)> Written =>
        this._written.Select(kv => (kv.Key, kv.Value.Annotation, kv.Value.Model));

    /// <summary>
    /// A binding of every written shape to its annotation's object number and
    /// generation. Shapes marked as baked are excluded.
    /// </summary>
    public ShapeBinding Binding()
    {
        Dictionary<Guid, ShapeSource> entries = new();

        foreach ((Guid id, (PdfDictionary annotation, ShapeModel model)) in this._written)
        {
            // A shape marked baked gets no binding entry at all, even though AnnotationOf still
            // returns its dictionary.
            if (this._baked.Contains(id))
            {
                continue;
            }

            // An annotation with no reference has no object ID, and its entry is bound as object
            // 0, generation 0.
            PdfObjectID? oid = annotation.Reference?.ObjectID;

            entries[id] = ShapeSource.Of(
                model,
                oid?.ObjectNumber ?? 0,
                oid?.GenerationNumber ?? 0);
        }

        return new ShapeBinding(entries);
    }

    /// <summary>
    /// Marks <paramref name="id"/> as baked, so it is excluded from
    /// <see cref="Binding"/>.
    /// </summary>
    internal void Baked(Guid id)
    {
        this._baked.Add(id);
    }
}
