namespace Galvorix.Core.Shapes;

// Toolbar display order.
public static class ShapeKinds
{
    /// <summary>
    /// New kinds must also be added to RawValue, FromRawValue and Name, or those switches throw or
    /// return null for them.
    /// </summary>
    public static IReadOnlyList<ShapeKind> All { get; } =
    [
        ShapeKind.Line, ShapeKind.Arrow, ShapeKind.Rectangle, ShapeKind.Square,
        ShapeKind.Circle, ShapeKind.Oval, ShapeKind.Star,
    ];

    // The wire value for a kind, kept apart from any display string so a rename
    // cannot start writing a new analytics key.
    public static string RawValue(this ShapeKind kind) => kind switch
    {
        ShapeKind.Line => "line",
        ShapeKind.Arrow => "arrow",
        ShapeKind.Rectangle => "rectangle",
        ShapeKind.Square => "square",
        ShapeKind.Circle => "circle",
        ShapeKind.Oval => "oval",
        ShapeKind.Star => "star",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    // For replaying an analytics event back into a kind; the inverse of `RawValue`.
    public static ShapeKind? FromRawValue(string raw) => raw switch
    {
        "line" => ShapeKind.Line,
        "arrow" => ShapeKind.Arrow,
        "rectangle" => ShapeKind.Rectangle,
        "square" => ShapeKind.Square,
        "circle" => ShapeKind.Circle,
        "oval" => ShapeKind.Oval,
        "star" => ShapeKind.Star,
        _ => null,
    };

    // The two-ended kinds: line and arrow.
    public static bool IsLine(this ShapeKind kind) =>
        kind is ShapeKind.Line or ShapeKind.Arrow;

    /// <summary>
    /// Every kind that is not line or arrow counts as closed, so a new kind is closed unless IsLine
    /// lists it.
    /// </summary>
    public static bool IsClosed(this ShapeKind kind) => !IsLine(kind);

    // The kinds a drag holds to an equal width and height.
    public static bool IsUniform(this ShapeKind kind) =>
        kind is ShapeKind.Square or ShapeKind.Circle;

    /// <summary>
    /// Display text only; analytics use RawValue, so editing these strings leaves stored keys
    /// unchanged.
    /// </summary>
    public static string Name(this ShapeKind kind) => kind switch
    {
        ShapeKind.Line => "Line",
        ShapeKind.Arrow => "Arrow",
        ShapeKind.Rectangle => "Rectangle",
        ShapeKind.Square => "Square",
        ShapeKind.Circle => "Circle",
        ShapeKind.Oval => "Oval",
        ShapeKind.Star => "Star",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    // 绘制时显示的当前工具提示。
    public static string DrawHint(this ShapeKind kind)
    {
        // The article is picked per kind, because only "arrow" and "oval" start with a vowel here.
        var noun = Name(kind).ToLowerInvariant();
        var article = kind is ShapeKind.Arrow or ShapeKind.Oval ? "an" : "a";

        // Square, circle and star get no Shift sentence, and the empty string leaves no trailing
        // space in the hint.
        var constraint = kind switch
        {
            ShapeKind.Line or ShapeKind.Arrow => "Shift keeps the angle even.",
            ShapeKind.Rectangle => "Shift makes it a square.",
            ShapeKind.Oval => "Shift makes it a circle.",
            _ => "",
        };
        // For example, Oval gives "Drag on the page to draw an oval, or click to place one. Shift
        // makes it a circle."
        return $"Drag on the page to draw {article} {noun}, or click to place one."
               + (constraint.Length == 0 ? "" : " " + constraint);
    }

    // PDF annotation subtype: rectangles and squares serialize as /Square, circles
    // and ovals as /Circle, the star as /Stamp, while /Line carries the two-ended kinds.
    public static string Subtype(this ShapeKind kind) => kind switch
    {
        ShapeKind.Rectangle or ShapeKind.Square => "/Square",
        ShapeKind.Circle or ShapeKind.Oval => "/Circle",
        ShapeKind.Star => "/Stamp",
        _ => "/Line",
    };
}
