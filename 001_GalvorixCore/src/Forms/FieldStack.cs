namespace Galvorix.Core.Forms;

using Galvorix.Core.Geometry;

/// <summary>One page's widgets in z-order. Each is either a foreign widget from the file or a detected field we draw,
/// and each carries its rectangle.</summary>
public sealed class FieldStack
{
    private FieldStack(int pageIndex, IReadOnlyList<StackedWidget> widgets)
    {
        this.PageIndex = pageIndex;
        this.Widgets = widgets;
    }

    public int PageIndex { get; }

    /// <summary>Bottom-first, the order the page stacks them.</summary>
    public IReadOnlyList<StackedWidget> Widgets { get; }

    /// <param name="fileWidgets">The page's own widget annotations — <c>FormAnalysis.WidgetsOn</c>.</param>
    /// <param name="model">The detected fields — whatever Fields holds.</param>
    public static FieldStack Build(int pageIndex, IReadOnlyList<FormWidget> fileWidgets, IReadOnlyList<DetectedField> model)
    {
        // The first field the model holds under each id on this page.
        var current = new Dictionary<string, DetectedField>(StringComparer.Ordinal);
        // Duplicates under one id keep the first in model order; TryAdd never overwrites, so later
        // copies are never drawn.
        foreach (var field in model.Where(f => f.PageIndex == pageIndex)) {
            current.TryAdd(field.Id, field);
        }

        var shown = new HashSet<string>(StringComparer.Ordinal);
        var widgets = new List<StackedWidget>();
        // Walking the file's widgets in annotation order keeps each detected field at its widget's
        // depth; Widgets stays bottom-first.
        foreach (var widget in fileWidgets.Where(w => w.PageIndex == pageIndex).OrderBy(w => w.AnnotIndex)) {
            if (!widget.IsDetected) {
                widgets.Add(new(widget.Rect, null, widget)); // a foreign widget beneath the fields we draw
            } else if (widget.DetectedFieldId is { } id
                       && current.TryGetValue(id, out var field)
                       && shown.Add(field.Id)) {
                // The field's own rect is used, not the widget's, so a moved or resized field is
                // hit-tested where it is drawn now.
                widgets.Add(new(field.Rect, field, null)); // the detected field at its widget's place in the stack
            }
        }

        // Fields with no widget in the file, or whose widget named another id, go on top, in model
        // order.
        foreach (var field in model.Where(f => f.PageIndex == pageIndex)) {
            // Only the field held under its id is drawn, and only once: one already placed through its widget is skipped.
            if (!current.TryGetValue(field.Id, out var settled) || !ReferenceEquals(settled, field)) {
                continue;
            }

            if (shown.Add(field.Id)) {
                widgets.Add(new(field.Rect, field, null));
            }
        }

        return new(pageIndex, widgets);
    }

    /// <summary>The widget under a page point — topmost when they stack, which is also what the pointer reaches first.</summary>
    public StackedWidget? TopmostAt(double x, double y)
    {
        // Walking from the end finds the topmost first, since Widgets is bottom-first.
        for (var i = this.Widgets.Count - 1; i >= 0; i--) {
            if (this.Widgets[i].Rect.Contains(x, y)) {
                return this.Widgets[i];
            }
        }

        return null;
    }

    /// <summary>The detected field under a page point — what a click, a selection and a drag read off, so they behave the
    /// same whether the field is stacked or not.</summary>
    public DetectedField? DetectedFieldAt(double x, double y) => this.TopmostAt(x, y)?.DetectedField;

    /// <summary>The topmost widget under a page point that takes the in-place editor
    /// (<see cref="StackedWidget.TakesInPlaceEditor"/>), or <see langword="null"/>.</summary>
    public StackedWidget? FillableAt(double x, double y)
    {
        // A non-editable widget on top does not hide an editable one beneath it; the search goes
        // on down the stack.
        for (var i = this.Widgets.Count - 1; i >= 0; i--) {
            if (this.Widgets[i].Rect.Contains(x, y) && this.Widgets[i].TakesInPlaceEditor) {
                return this.Widgets[i];
            }
        }

        return null;
    }

    /// <summary>Whether any widget lies under a page point.</summary>
    public bool AnyWidgetAt(double x, double y) => this.TopmostAt(x, y) is not null;

    /// <summary>The order the cursor moves them in: the fields the user edits, through <see cref="FieldTextLayout.TabOrder"/>.</summary>
    public IReadOnlyList<StackedWidget> TabOrder() =>
        FieldTextLayout.TabOrder(this.Widgets.Where(w => w.TakesInPlaceEditor), w => w.Rect);
}
