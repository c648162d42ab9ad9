namespace GALVORIX.Services.Pdf;

using Galvorix.Core.Geometry;

/// <summary>A page's link annotations and declared navigations, reduced to what a click needs: where it
/// is, and what it does — a web address to open, or a place in the document to go to.</summary>
/// <param name="PageIndex">Zero-based page.</param>
/// <param name="Rect">Hit rectangle, normalised.</param>
/// <param name="Uri">A web address, for a web link; otherwise <c>null</c>.</param>
/// <param name="TargetPage">The destination page for an in-document jump; otherwise <c>null</c>.</param>
/// <param name="TargetTop">The top edge of the view at the destination, when the target fixes one.</param>
public sealed record PdfLink(int PageIndex, RectD Rect, string? Uri, int? TargetPage, double? TargetTop)
{
    /// <summary>True when this link opens a web address rather than jumping within the document.</summary>
    public bool IsWeb => Uri is not null;
}
