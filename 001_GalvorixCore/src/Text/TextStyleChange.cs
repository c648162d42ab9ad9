using System;
using System.Collections.Generic;
using Galvorix.Core.Pdf;

namespace Galvorix.Core.Text;

/// <summary>
/// One change the editor chrome makes to the style of the text box being
/// edited, expressed as nothing but values.
///
/// It is a closed union rather than a method per control: each case carries
/// exactly one parameter, and the host decides how to apply it.
///
/// The kind strings are "font" "size" "color" "border" "border_color"
/// "border_weight" "alignment".
/// </summary>
public abstract record TextStyleChange
{
    /// <summary>
    /// The telemetry action every change is recorded under. The property
    /// "what" carries which control it came from.
    /// </summary>
    public const string AnalyticsEvent = "text_style_changed";

    // Only an ink or border ink flagged as live repaints under the caret;
    // every other change waits for the commit.
    public bool IsLive =>
        this switch
        {
            Ink { Live: true } => true,
            BorderInk { Live: true } => true,
            _ => false
        };

    /// <summary>
    /// Border, border ink and border weight changes go through ApplyToBorder, not ApplyTo.
    /// </summary>
    public bool IsBorder =>
        this is Border or BorderInk or BorderWeight;

    public bool IsAlignment => this is Align;

    /// <summary>
    /// Ink has no arm of its own and reaches the default arm, so any case added later without an
    /// arm would also report "color".
    /// </summary>
    public string Kind =>
        this switch
        {
            Face => "font",
            Size => "size",
            Border => "border",
            BorderInk => "border_color",
            BorderWeight => "border_weight",
            Align => "alignment",
            _ => "color"
        };

    /// <summary>
    /// typing is recorded as given, so the same change is reported alike whether or not the caret
    /// is in the text.
    /// </summary>
    public IReadOnlyDictionary<string, object> AnalyticsProperties(bool typing)
    {
        // Ordinal keys keep lookups exact and independent of culture.
        var properties = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["what"] = Kind,
            ["typing"] = typing
        };

        // "on" is false exactly when the change removes the stroke, that is Border(null).
        if (this is Border border)
        {
            properties["on"] = border.Value is not null;
        }

        if (this is Align align)
        {
            // Alignment is reported by its codec name, so a renamed enum member does not change
            // the reported value.
            properties["alignment"] = TextBoxAlignmentCodec.Name(align.Value);
        }

        return properties;
    }

    /// <summary>
    /// Only face, size and ink touch the text style; border and alignment changes return it
    /// unchanged and are applied through ApplyToBorder and ApplyToAlignment.
    /// </summary>
    public PlacedTextStyle ApplyTo(PlacedTextStyle style) =>
        this switch
        {
            Face face => style.WithFace(face.Name),
            Size size => style.WithSize(size.Points),
            Ink ink => style.WithInk(ink.Hex),
            _ => style
        };

    /// <summary>
    /// The border as this change leaves it. Null means "no stroke", which is
    /// what Border(null) says; an ink or weight change on no stroke keeps
    /// no stroke.
    /// </summary>
    public TextBorder? ApplyToBorder(TextBorder? border) =>
        this switch
        {
            Border border2 => border2.Value,
            BorderInk ink => border?.WithInk(ink.Hex),
            BorderWeight weight => border?.WithWeight(weight.Points),
            _ => border
        };

    /// <summary>
    /// Every change other than Align keeps the current alignment.
    /// </summary>
    public TextBoxAlignment ApplyToAlignment(TextBoxAlignment alignment) =>
        this is Align align ? align.Value : alignment;

    public sealed record Face(string Name) : TextStyleChange;

    public sealed record Size(double Points) : TextStyleChange;

    public sealed record Ink(string Hex, bool Live) : TextStyleChange;

    public sealed record Border(TextBorder? Value) : TextStyleChange;

    public sealed record BorderInk(string Hex, bool Live) : TextStyleChange;

    public sealed record BorderWeight(double Points) : TextStyleChange;

    public sealed record Align(TextBoxAlignment Value) : TextStyleChange;
}
