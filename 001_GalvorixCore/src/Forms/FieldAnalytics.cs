/*
 * Defines the field-review analytics event names and the source and via labels, plus builders that
 * turn each event's inputs into a new property dictionary with snake_case keys. Removed and Signed
 * report only whether the prior value was non-empty, never the value itself. Signed gets its
 * height ratio from FieldSignature.HeightRatio.
 */
namespace Galvorix.Core.Forms;

/// <summary>
/// Names for the field-review analytics events, and the property shapes the shells emit.
/// </summary>
public static class FieldAnalytics
{
    public const string FieldsDetected = "fields_detected";
    public const string FieldReviewStarted = "field_review_started";
    public const string FieldReviewEnded = "field_review_ended";
    public const string FieldRemoved = "field_removed";
    public const string FieldSigned = "field_signed";

    public const string SourceDetect = "detect";
    public const string SourceMenu = "menu";

    public const string ViaSignMenu = "sign_menu";
    public const string ViaContextMenu = "context_menu";

    /// <summary>
    /// Each builder call makes a new dictionary, and the int counts are boxed as object values.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, object?> Detected(int fields, int pages)
        => new System.Collections.Generic.Dictionary<string, object?> { ["fields"] = fields, ["pages"] = pages };

    public static System.Collections.Generic.IReadOnlyDictionary<string, object?> ReviewStarted(string source, int fields)
        => new System.Collections.Generic.Dictionary<string, object?> { ["source"] = source, ["fields"] = fields };

    public static System.Collections.Generic.IReadOnlyDictionary<string, object?> ReviewEnded(int fields)
        => new System.Collections.Generic.Dictionary<string, object?> { ["fields"] = fields };

    /// <summary>
    /// valueBefore must not be null, because its Length is read without a guard. An empty string
    /// gives had_value false.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, object?> Removed(string valueBefore, bool whileTyping)
        => new System.Collections.Generic.Dictionary<string, object?>
        {
            ["had_value"] = valueBefore.Length > 0,
            ["while_typing"] = whileTyping,
        };

    /// <summary>
    /// The signing event, with the ratio of the stamp's height to the field's.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, object?> Signed(
        string via, bool reviewing, string valueBefore, double stampHeight, double fieldHeight)
        => new System.Collections.Generic.Dictionary<string, object?>
        {
            ["via"] = via,
            ["reviewing"] = reviewing,
            ["had_value"] = valueBefore.Length > 0,
            ["height_ratio"] = FieldSignature.HeightRatio(stampHeight, fieldHeight),
        };
}
