/*
 * Names the shape tool's analytics events and builds their payloads. A kind is sent as its
 * RawValue wire string, together with whether the shape was dragged.
 */
namespace Galvorix.Core.Shapes;

// Analytics event names and payloads for the shape tool.
public static class ShapeAnalytics
{
    public const string ShapeAdded = "shape_added";

    public const string ShapeStyleChanged = "shape_style_changed";

    public static IReadOnlyDictionary<string, object> Added(ShapeKind kind, bool dragged) =>
        new Dictionary<string, object>
        {
            ["kind"] = kind.RawValue(),
            ["dragged"] = dragged,
        };

    /// <summary>
    /// The payload carries only the change's Kind.
    /// </summary>
    public static IReadOnlyDictionary<string, object> StyleChanged(ShapeStyleChange change) =>
        new Dictionary<string, object>
        {
            ["what"] = change.Kind,
        };
}
