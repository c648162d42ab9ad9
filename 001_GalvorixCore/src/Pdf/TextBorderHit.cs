using Galvorix.Core.Geometry;

namespace Galvorix.Core.Pdf;

/// <summary>
/// Попадание точки в рамку группы размещённого текста.
/// </summary>
public static class TextBorderHit
{
    /// <summary>Какая группа своей рамкой включает точку на странице; более поздняя в списке выигрывает.</summary>
    public static PlacedTextGroup GroupFraming(IReadOnlyList<PlacedTextGroup> groups, int pageIndex, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(groups);

        // The search runs backwards so a later group wins where frames overlap; null means no
        // group on that page frames the point.
        for (int i = groups.Count - 1; i >= 0; i--)
        {
            PlacedTextGroup group = groups[i];
            if (group.PageIndex != pageIndex)
                continue;

            if (group.BorderFrame is { } f && f.Contains(x, y))
                return group;
        }
        return null!;
    }
}
