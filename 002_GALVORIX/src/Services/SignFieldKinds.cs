namespace GALVORIX.Services;

/// <summary>
/// Metadata for the five sign-field types: wire strings, default labels, and the
/// presentation dimensions - the single copy of these values.
/// </summary>
public static class SignFieldKinds
{
    /// <summary>Every kind, in palette badge-row order.</summary>
    public static readonly SignFieldKind[] All =
    {
        SignFieldKind.Signature, SignFieldKind.Initials, SignFieldKind.Date, SignFieldKind.Text, SignFieldKind.Checkbox,
    };

    /// <summary>The kind's wire string.</summary>
    public static string Wire(this SignFieldKind kind)
        => kind switch
        {
            SignFieldKind.Signature => "signature",
            SignFieldKind.Initials => "initials",
            SignFieldKind.Date => "date",
            SignFieldKind.Text => "text",
            SignFieldKind.Checkbox => "checkbox",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown signing field type."),
        };

    /// <summary>Parses a wire string. Blank means a signature field; an unknown value gives null.</summary>
    public static SignFieldKind? FromWire(string? wire)
    {
        // A missing or blank wire value defaults to a signature field.
        if (string.IsNullOrWhiteSpace(wire))
            return SignFieldKind.Signature;
        // Case and surrounding space are ignored, so " Date " parses as Date.
        return wire.Trim().ToLowerInvariant() switch
        {
            "signature" => SignFieldKind.Signature,
            "initials" => SignFieldKind.Initials,
            "date" => SignFieldKind.Date,
            "text" => SignFieldKind.Text,
            "checkbox" => SignFieldKind.Checkbox,
            _ => null,
        };
    }

    /// <summary>The label a new field of this kind starts with.</summary>
    public static string DefaultLabel(this SignFieldKind kind)
        => kind switch
        {
            SignFieldKind.Signature => "Signature",
            SignFieldKind.Initials => "Initials",
            SignFieldKind.Date => "Date",
            SignFieldKind.Text => "Text",
            SignFieldKind.Checkbox => "Checkbox",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown signing field type."),
        };

    /// <summary>Default size as (width, height) fractions of the recipient's assigned area.</summary>
    public static (double W, double H) DefaultSize(this SignFieldKind kind)
        => kind switch
        {
            SignFieldKind.Signature => (0.28, 0.07),
            SignFieldKind.Initials => (0.10, 0.06),
            SignFieldKind.Date => (0.18, 0.045),
            SignFieldKind.Text => (0.28, 0.045),
            SignFieldKind.Checkbox => (0.035, 0.025),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown signing field type."),
        };

    /// <summary>Minimum drawable size as (width, height) fractions.</summary>
    public static (double W, double H) MinSize(this SignFieldKind kind)
        => kind == SignFieldKind.Checkbox ? (0.015, 0.012) : (0.08, 0.03);

    /// <summary>Whether fields of this kind are optionable (text and checkbox).</summary>
    public static bool IsOptionable(this SignFieldKind kind)
        => kind == SignFieldKind.Text || kind == SignFieldKind.Checkbox;

    /// <summary>Whether the field shows a tag. Checkboxes have none.</summary>
    public static bool ShowsTag(this SignFieldKind kind)
        => kind != SignFieldKind.Checkbox;

    /// <summary>Whether new fields of this kind start out required.</summary>
    public static bool DefaultRequired(this SignFieldKind kind)
        => kind != SignFieldKind.Checkbox;
}
