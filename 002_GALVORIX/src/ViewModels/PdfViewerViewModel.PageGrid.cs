using System.Threading.Tasks;
using Galvorix.Core.Pages;

namespace GALVORIX.ViewModels;

/// <summary>
/// Page operations driven from the page grid.
/// </summary>
public sealed partial class PdfViewerViewModel
{
    /// <summary>Moves the page at <paramref name="from"/> to <paramref name="to"/>
    /// after a drag in the page grid, when moving pages is available and both
    /// indices are valid and different.</summary>
    public async Task MovePageToAsync(int from, int to)
    {
        // The move check is evaluated as if the first page were current, so availability does not
        // depend on where the user is viewing.
        var context = PageActionContext with { CurrentIndex = 0 };
        // Out-of-range or identical indices from the grid are ignored silently instead of
        // throwing.
        if (!PageActions.IsAvailable(PageAction.MoveDown, context) ||
            from < 0 || from >= PageCount ||
            to < 0 || to >= PageCount ||
            from == to)
            return;

        // Positions in the status text are one-based; dragging index 0 to 2 reports page 1 to
        // position 3.
        await MovePageAsync(from, to, "drag", $"Moved page {from + 1} to position {to + 1}.").ConfigureAwait(true);
    }
}
