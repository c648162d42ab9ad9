using Galvorix.Core.Geometry;
using PdfSharp.Pdf;

namespace Galvorix.Core.Pdf;

/// <summary>One annotation-backed member of a placed text group as read from a file,
/// with the stamped keys it carries.
/// </summary>
internal sealed class FileMember
{
    /// <summary>
    /// Dict, AnnotsItem and AnnotIndex locate the annotation inside the page's annotation array.
    /// </summary>
    public required PdfDictionary Dict { get; init; }
    public required PdfItem AnnotsItem { get; init; }
    public required int AnnotIndex { get; init; }

    /// <summary>
    /// The stamped keys are kept as raw strings; a key missing from the annotation is null.
    /// </summary>
    public string? GroupKey { get; init; }
    public int Line { get; init; }
    public RectD Rect { get; set; }
    public string? FullText { get; set; }
    public string? LanesJson { get; set; }
    public string? FontKey { get; set; }
    public DefaultAppearance Da { get; set; }
    public string? BorderKey { get; set; }
    public string? AlignKey { get; set; }
    public string? WidthSetKey { get; set; }
    /// <summary>
    /// Contents defaults to the empty string, so it is never null.
    /// </summary>
    public string Contents { get; set; } = "";
}

/// <summary>The file members that form one placed text group.
/// </summary>
internal sealed class FileGroup
{
    public required string Id { get; init; }
    /// <summary>
    /// Legacy marks a group whose members carry no stamped identity.
    /// </summary>
    public bool Legacy { get; init; }
    public required List<FileMember> Members { get; init; }
}
