using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Galvorix.Core.Pdf;

/// <summary>
/// The screen copy of a document for placed text: the Text Boxes (and their border squares) are taken
/// off the renderer's path, because the viewer draws them itself. A box the viewer cannot draw
/// (its face is not available) is copied onto a blank sprite page of its own, so its region can be
/// rendered from the file's appearance on a transparent background and laid where the box is.
/// </summary>
public static class PlacedTextDisplay
{
    /// <summary>How one Text Box shows in the screen copy.</summary>
    public enum Mode
    {
        /// <summary>Hidden from the renderer; the viewer paints it.</summary>
        Clear,

        /// <summary>Hidden on its page, and visible on a blank sprite page of its own.</summary>
        VisibleWhite,
    }

    /// <summary>
    /// A Text Box's region on its sprite page: <see cref="PageIndex"/> is the document page,
    /// <see cref="SpritePageIndex"/> the screen copy's page that holds it, in the same page space.
    /// </summary>
    public sealed record Sprite(int PageIndex, string GroupId, RectD Bounds, int SpritePageIndex);

    /// <summary>The screen copy's bytes, the document's page count (the sprite pages follow it) and the sprites.</summary>
    public sealed record ScreenCopy(byte[] Bytes, int Pages, IReadOnlyList<Sprite> Sprites);

    /// <summary>
    /// The screen copy of <paramref name="bytes"/>, each Text Box shown as <paramref name="modeFor"/>
    /// says (given the box and its page index); null when the document holds no Text Box.
    /// </summary>
    public static ScreenCopy? Build(byte[] bytes, Func<PlacedTextGroup, int, Mode> modeFor, FontCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentNullException.ThrowIfNull(modeFor);
        ArgumentNullException.ThrowIfNull(catalog);
        using PdfDocument doc = PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Modify);
        int pages = doc.PageCount;
        List<Sprite> sprites = [];
        int hidden = 0;
        for (int p = 0; p < pages; p++)
        {
            PdfPage page = doc.Pages[p];
            foreach (FileGroup file in PlacedTextReader.FileGroups(page, p))
            {
                PlacedTextGroup group = PlacedTextReader.ToModel(file, p, catalog);
                PdfArray? spriteAnnots = null;
                if (modeFor(group, p) == Mode.VisibleWhite)
                {
                    // A blank page in the same page space as the box's own, unrotated.
                    RectD box = PlacedTextWriter.PageBox(page);
                    PdfPage spritePage = doc.AddPage();
                    spritePage.Elements["/MediaBox"] = new PdfArray(doc, AppearanceWriter.Real(box.MinX), AppearanceWriter.Real(box.MinY),
                        AppearanceWriter.Real(box.MaxX), AppearanceWriter.Real(box.MaxY));
                    spriteAnnots = new PdfArray(doc);
                    spritePage.Elements["/Annots"] = spriteAnnots;
                    sprites.Add(new Sprite(p, group.Id, group.Bounds, doc.PageCount - 1));
                }
                foreach (FileMember m in file.Members)
                {
                    if (spriteAnnots != null)
                    {
                        PdfDictionary copy = (PdfDictionary)m.Dict.Clone();
                        copy.Elements.Remove("/P");
                        copy.Elements.Remove("/Popup");
                        copy.Elements["/F"] = new PdfInteger(4);
                        doc.Internals.AddObject(copy);
                        spriteAnnots.Elements.Add(copy.Reference!);
                    }
                    Hide(m.Dict);
                    hidden++;
                }
            }
            // The viewer draws the borders too.
            if (PlacedTextReader.Annots(page) is { } annots)
                foreach (PdfItem item in annots.Elements)
                    if (PlacedTextReader.Resolve(item) is { } d && TextBorderSquares.IsSquare(d))
                        Hide(d);
        }
        if (hidden == 0) return null;
        using MemoryStream output = new();
        doc.Save(output, false);
        return new ScreenCopy(output.ToArray(), pages, sprites);
    }

    /// <summary>Sets NoView and clears Hidden, keeping the other flags.</summary>
    private static void Hide(PdfDictionary annot)
    {
        int flags = PlacedTextReader.TryNumber(annot.Elements["/F"], out double v) ? (int)v : 0;
        annot.Elements["/F"] = new PdfInteger((flags | 32) & ~2);
    }
}
