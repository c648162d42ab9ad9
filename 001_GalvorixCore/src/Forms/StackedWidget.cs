using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

namespace Galvorix.Core.Forms;

/// One member of a stacked group: its box, the detected field it may be, and the widget it came from.
public sealed record StackedWidget(RectD Rect, DetectedField? DetectedField, FormWidget Author)
{
    public bool IsDetected => DetectedField is not null;

    /// <summary>
    /// A detected field decides by its own format, checked as a text field ("Tx"). Only otherwise
    /// does the source widget decide.
    /// </summary>
    public bool TakesInPlaceEditor =>
        DetectedField is not null ? FieldTextLayout.TakesInPlaceEditor("Tx", DetectedField.Format) : Author.TakesInPlaceEditor;
}
