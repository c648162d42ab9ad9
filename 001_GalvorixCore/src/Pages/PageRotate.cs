using PdfSharp.Pdf;

namespace Galvorix.Core.Pages;

/// <summary>
/// A reviewable, undoable record of one page's rotation: before/after for exactly one page.
/// Undo restores the page's prior rotation, redo reproduces the completed edit, both through
/// the same <see cref="PageRotate.SetRotation"/>.
/// </summary>
public sealed record PageRotation(int PageIndex, int Before, int After, RotateDirection Direction)
{
    /// <summary>Reverts to the rotation the page had before the edit. False on a bad index.</summary>
    public bool Undo(PdfDocument doc, Fonts.FontCatalog catalog) =>
        PageRotate.SetRotation(doc, PageIndex, Before, catalog);

    /// <summary>Reapplies the rotation the edit was first made with. False on a bad index.</summary>
    public bool Redo(PdfDocument doc, Fonts.FontCatalog catalog) =>
        PageRotate.SetRotation(doc, PageIndex, After, catalog);
}

/// <summary>
/// Single-page Rotate Left/Right as one small toolkit-free command. The new value is computed
/// from the same normalized rotation <see cref="PageThumbnail.Rotation"/> reads, so this command
/// only picks the new value.
/// </summary>
public static class PageRotate
{
    /// <summary>Command titles — "Rotate Left"/"Rotate Right".</summary>
    public const string LeftTitle = "Rotate Left";
    public const string RightTitle = "Rotate Right";

    /// <summary>The shared primary-button label.</summary>
    public const string ButtonTitle = "Rotate";

    /// <summary>The journaled entry's name — "page_rotated", direction "left"/"right".</summary>
    public const string EventName = "page_rotated";

    /// <summary>Journal direction wording ("left"/"right").</summary>
    public static string EventDirection(RotateDirection direction) =>
        direction == RotateDirection.Right ? "right" : "left";

    /// <summary>The command title for <paramref name="direction"/> ("Rotate Left"/"Rotate Right").</summary>
    public static string Title(RotateDirection direction) =>
        direction == RotateDirection.Right ? RightTitle : LeftTitle;

    /// <summary>
    /// The new <c>/Rotate</c> value given the page's current one and the user's action
    /// (<see cref="PageThumbnail.NormalizeRotation"/>): left = -90° (reads as 270°),
    /// right = +90°, wrapping modulo 360.
    /// </summary>
    public static int Rotated(int rotate, RotateDirection direction)
    {
        // Normalizing first lets any stored value, including a negative one, wrap correctly.
        int current = PageThumbnail.NormalizeRotation(rotate);
        int delta = direction == RotateDirection.Right ? 90 : -90;
        // From 0, left gives -90 % 360 = -90, which the next line turns into 270.
        int next = (current + delta) % 360;
        return next < 0 ? next + 360 : next;
    }

    /// <summary>
    /// Applies the edit and returns the reviewable record. <see langword="null"/> on a bad index,
    /// without changing anything.
    /// </summary>
    public static PageRotation? Rotate(PdfDocument doc, int pageIndex, RotateDirection direction,
        Fonts.FontCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // The index is checked before anything is read, so a bad index changes nothing.
        if (pageIndex < 0 || pageIndex >= doc.PageCount) return null;
        int before = PageThumbnail.Rotation(doc.Pages[pageIndex]);
        int after = Rotated(before, direction);
        // The result is ignored because the index was already checked.
        SetRotation(doc, pageIndex, after, catalog);
        return new PageRotation(pageIndex, before, after, direction);
    }

    /// <summary>
    /// Normalizes <paramref name="rotate"/> and stores it on the page. The document's marks are
    /// read before the change and written back through <see cref="Marks.MarkWriter.Apply"/>
    /// afterwards. <see langword="false"/> on an out-of-range index, without changing anything.
    /// </summary>
    public static bool SetRotation(PdfDocument doc, int pageIndex, int rotate, Fonts.FontCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(catalog);
        if (pageIndex < 0 || pageIndex >= doc.PageCount) return false;
        // Marks are read before the Rotate change and re-applied after it, so they are written
        // against the new rotation.
        var marks = Marks.MarkReader.Read(doc);
        doc.Pages[pageIndex].Elements["/Rotate"] =
            new PdfSharp.Pdf.PdfInteger(PageThumbnail.NormalizeRotation(rotate));
        Marks.MarkWriter.Apply(doc, marks, catalog);
        return true;
    }
}
