using Galvorix.Core.Geometry;

namespace Galvorix.Core.Forms;

/// <summary>
/// What an open field is drawn with on top of its own drawing, in user space and points: the outline
/// and a grip at each end.
/// </summary>
public sealed record FieldChrome(RectD Rect, RectD StartHandle, RectD EndHandle);
