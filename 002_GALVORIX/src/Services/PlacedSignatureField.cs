namespace GALVORIX.Services;

/// <summary>
/// One placed signing field awaiting export. All coordinates are normalized 0..1.
/// </summary>
public sealed record PlacedSignatureField
{
    /// <summary>
    /// The page defaults to 1 when not set.
    /// </summary>
    public int Page { get; init; } = 1;
    public double X { get; init; }
    public double Y { get; init; }
    public double W { get; init; }
    public double H { get; init; }
    public SignFieldKind Type { get; init; }
    public string Label { get; init; } = "";
    public bool Required { get; init; } = true;

    /// <summary>The trimmed label, or the kind's default label when it is blank.</summary>
    public string EffectiveLabel =>
        string.IsNullOrWhiteSpace(Label) ? SignFieldKinds.DefaultLabel(Type) : Label.Trim();

    /// <summary>
    /// What the canvas draws for a box. Kinds that show no tag get the bare "required"/"optional"
    /// word; the others get their label, qualified with "(optional)" when not required.
    /// </summary>
    public string CanvasCaption
    {
        get
        {
            if (!SignFieldKinds.ShowsTag(Type))
            {
                return Required ? "required" : "optional";
            }

            if (!Required)
            {
                return $"{EffectiveLabel} (optional)";
            }

            return EffectiveLabel;
        }
    }

    /// <summary>
    /// A new placement centered on the given point, at the kind's default size, clamped in-bounds.
    /// </summary>
    public static PlacedSignatureField Default(SignFieldKind kind, int page, double centerX, double centerY)
    {
        var (w, h) = SignFieldKinds.DefaultSize(kind);
        return new PlacedSignatureField
        {
            Page = page,
            Type = kind,
            Required = SignFieldKinds.DefaultRequired(kind),
            W = w,
            H = h,
            X = Math.Clamp(centerX - w / 2, 0, 1 - w),
            Y = Math.Clamp(centerY - h / 2, 0, 1 - h),
        };
    }

    /// <summary>Clamped into the page with the kind's minimum size floored first.</summary>
    public PlacedSignatureField Clamped()
    {
        var (minW, minH) = SignFieldKinds.MinSize(Type);
        // The minimum is floored before clamping, so a too-small box grows to the kind's minimum.
        // Example: W 0.01 with minW 0.05 becomes 0.05. A MinSize above 1 would make Clamp throw.
        double w = Math.Clamp(Math.Max(W, minW), minW, 1);
        double h = Math.Clamp(Math.Max(H, minH), minH, 1);
        // X and Y are clamped against the final size, so the box always ends within 0..1 on both
        // axes.
        return this with { W = w, H = h, X = Math.Clamp(X, 0, 1 - w), Y = Math.Clamp(Y, 0, 1 - h) };
    }
}

/// <summary>Converts placed fields to the wire form sent when creating a signing session.</summary>
public static class SignFieldWire
{
    /// <summary>
    /// The most fields sent in one request; any beyond this are dropped.
    /// </summary>
    public const int MaxFields = 50;

    public static List<SignField> ToCreateFields(IEnumerable<PlacedSignatureField> placed)
    {
        var fields = new List<SignField>();
        foreach (var p in placed)
        {
            // The count is checked before adding, so exactly MaxFields are sent and the rest are
            // dropped without any signal.
            if (fields.Count >= MaxFields)
            {
                break;
            }

            // Each field is clamped here, so the wire never carries an out-of-page or undersized
            // box.
            var c = p.Clamped();
            fields.Add(new SignField
            {
                Page = c.Page,
                X = c.X,
                Y = c.Y,
                W = c.W,
                H = c.H,
                Type = SignFieldKinds.Wire(c.Type),
                Label = c.EffectiveLabel,
                // Kinds that can't be made optional are always sent as required.
                Required = SignFieldKinds.IsOptionable(c.Type) ? c.Required : true,
                TabIndex = fields.Count,
            });
        }

        return fields;
    }
}
