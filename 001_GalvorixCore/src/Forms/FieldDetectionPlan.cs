using System.Collections.Generic;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Forms;

/// <summary>
/// Rect is in page coordinates, as read by Bounds.
/// </summary>
public sealed record FieldProposal(RectD Rect, string Name);
/// <summary>
/// PageIndex is zero-based into the document's pages.
/// </summary>
public sealed record FieldProposalPage(int PageIndex, IReadOnlyList<FieldProposal> Fields);

/// <summary>How far a whole-document scan has got, for a progress indicator.</summary>
/// <param name="PagesDone">Pages finished — including ones that yielded nothing.</param>
public readonly record struct FieldScanProgress(int PagesDone, int PageCount);
