using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;

namespace Galvorix.Core.Shapes;

/// <summary>
/// What this one style edit from the panel did to the shape -- the host branches on this rather than
/// reading the stream's internals, so "a fresh action" vs. "the run it was already doing" stays
/// legible at the call site.
/// </summary>
public enum ShapeStyleEditKind
{
    /// <summary>The chosen value is what the shape already has; nothing changed, nothing happened.</summary>
    None,

    /// <summary>A new step opened -- the first tick of a drag, or a single click -- ready to undo.</summary>
    NewStep,

    /// <summary>A tick of a run already under way folded into the shape it opened; undo still rewinds to
    /// where the run started.</summary>
    Amended,
}

/// <summary>
/// One style edit for an open document: first drag tick, later ticks, and a single click all arrive
/// through <see cref="ShapeStyleEdits.Apply"/>. <see cref="Shape"/> is the edited shape, already
/// restyled. <see cref="Before"/> and <see cref="After"/> are the shape's own style before and after --
/// the host pushes an undo step for the pair on <see cref="ShapeStyleEditKind.NewStep"/>; on
/// <see cref="ShapeStyleEditKind.Amended"/> <see cref="Before"/> is where the run started.
/// <see cref="Applied"/> is false when nothing happened, which is exactly <see cref="Kind"/> being
/// <see cref="ShapeStyleEditKind.None"/>. <see cref="SendsAnalytics"/> says whether the host should
/// report this edit -- true for a choice that is not live, which closes any run.
/// </summary>
public sealed record ShapeStyleEdit(
    ShapeStyleEditKind Kind,
    ShapeModel? Shape,
    ShapeStyle Before,
    ShapeStyle After,
    bool Applied,
    bool SendsAnalytics);

/// <summary>
/// The style-edit edit itself: restyling a drawn shape through <see cref="LiveEditStream{TState}"/>.
/// </summary>
public static class ShapeStyleEdits
{
    /// <summary>
    /// Apply one widget's pick to <paramref name="shape"/> through <paramref name="stream"/>, reporting
    /// what happened. <paramref name="change"/> is the panel's whole output for this edit -- the changed
    /// field and whether the choice is live (see <see cref="ShapeStyleChange.IsLive"/>).
    /// </summary>
    public static ShapeStyleEdit Apply(ShapeModel shape, ShapeStyleChange change, LiveEditStream<ShapeStyle> stream,
        DateTime now)
    {
        ArgumentNullException.ThrowIfNull(shape);
        ArgumentNullException.ThrowIfNull(change);
        ArgumentNullException.ThrowIfNull(stream);
        // Both styles are fitted against the shape as it stands now, so an edit after a resize is
        // judged the same way as the first one.
        var before = shape.Style.FittedTo(shape.Kind);
        var after = before.Applying(change).FittedTo(shape.Kind);
        // Comparing the fitted styles means a pick that fitting pulls back to the current value
        // counts as no change, with no step and no report.
        if (after.Equals(before))
            return new ShapeStyleEdit(ShapeStyleEditKind.None, shape, before, before, Applied: false, SendsAnalytics: false);

        var restyled = shape.Restyled(after);
        // Only a live choice may fold into the running step; Amend returning false falls through
        // to open a fresh step instead.
        if (change.IsLive && stream.Amend(shape.Id, after, now))
        {
            // On an amend the undo's before is the run's starting style, so one undo rewinds the
            // whole drag; the local before is used only if the stream holds none.
            return new ShapeStyleEdit(ShapeStyleEditKind.Amended, restyled, stream.Before ?? before, after,
                Applied: true, SendsAnalytics: false);
        }

        // A live choice that could not amend starts a new run; a choice that is not live closes
        // any run so the next tick cannot fold into this step.
        if (change.IsLive)
            stream.Opened(shape.Id, before, after, now);
        else
            stream.Close();
        return new ShapeStyleEdit(ShapeStyleEditKind.NewStep, restyled, before, after,
            Applied: true, SendsAnalytics: !change.IsLive);
    }
}

/// <summary>
/// A drawn shape's <b>screen</b> display: the shape's PDF NoView flag on its own annotation keeps it
/// off the screen. This file is a thin document-level verb over it.
/// </summary>
public static class ShapeDisplay
{
    /// <summary>
    /// Set every drawn-shape annotation's NoView flag (<see cref="PdfAnnotationFlags.NoView"/>) and clear
    /// its Hidden flag -- all of them, or just the ones <paramref name="which"/> picks. Returns how many
    /// annotations were set.
    /// </summary>
    public static int Hide(PdfDocument doc, Func<ShapeModel, bool>? which = null)
    {
        ArgumentNullException.ThrowIfNull(doc);
        var count = 0;
        for (var i = 0; i < doc.PageCount; i++)
        {
            foreach (var shape in ShapeReader.FileShapes(doc.Pages[i], i))
            {
                // With no filter every shape is set; with one, only the shapes it accepts are set
                // and counted.
                if (which != null && !which(shape.Model))
                    continue;
                // A missing or non-numeric /F reads as 0, so such an annotation ends up with
                // NoView alone.
                var current = Galvorix.Core.Pdf.PlacedTextReader.TryNumber(shape.Dict.Elements["/F"], out var bits)
                    ? (int)bits
                    : 0;
                // OR-ing in NoView keeps every other flag bit already set; masking out Hidden
                // matters because Hidden would also drop the shape from print, not just the
                // screen. Example: flags 4 (Print) become 36 (Print plus NoView).
                shape.Dict.Elements["/F"] = new PdfInteger((current | (int)PdfAnnotationFlags.NoView) & ~(int)PdfAnnotationFlags.Hidden);
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// A <b>screen-only copy</b> of <paramref name="bytes"/>: the same bytes with the shapes (all of them,
    /// or just <paramref name="which"/>) hidden. <paramref name="bytes"/> itself is never touched.
    /// Returns null when there is nothing to hide.
    /// </summary>
    public static byte[]? ScreenCopy(byte[] bytes, Func<ShapeModel, bool>? which = null)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Opening from a stream over the caller's array and saving to a separate stream leaves the
        // input bytes untouched.
        using var doc = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
        // When nothing matched, no save is done and null tells the caller there is no separate
        // copy.
        if (Hide(doc, which) == 0)
            return null; // nothing to hide -- the caller shows the ordinary way
        using var copy = new MemoryStream();
        // closeStream false keeps the stream open so ToArray can still read it after saving.
        doc.Save(copy, closeStream: false);
        return copy.ToArray();
    }
}
