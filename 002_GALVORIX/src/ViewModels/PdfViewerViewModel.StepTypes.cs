using System.Collections.Concurrent;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Teams;
using System;
using System.Collections.Generic;
using System.Text.Json;
using Galvorix.Core.Fonts;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pages;
using Galvorix.Core.Pdf;
using Galvorix.Core.Pictures;
using Galvorix.Core.Shapes;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel : ViewModelBase, ITeamDocumentSource
{
    // A picture waiting to be placed: the image, its optional size, its crop area and its border.
    private sealed record PictureToPlace(PictureImage Image, SizeD? Size, RectD Crop, PictureBorder Border);

    // The working model read from the document bytes: boxes per key, placed text groups, shapes and fields.
    private sealed record WorkingBytesModel(bool Valid, Dictionary<int, (RectD, int)> Boxes,
        IReadOnlyList<PlacedTextGroup> Groups, IReadOnlyList<ShapeModel> Shapes, FieldRead Fields)
    {
        /// <summary>
        /// Shared empty model with Valid false; Shapes and Fields are null here, not empty, so
        /// callers must check Valid or null before reading them.
        /// </summary>
        public static WorkingBytesModel None { get; } = new WorkingBytesModel(false,
            new Dictionary<int, (RectD, int)>(), Array.Empty<PlacedTextGroup>(), null, null);
    }

    // One captured turn for ONE document — the overlay state, its paths and quads, and the pixel size.
    private sealed record TurnSnapshot(OverlayDocument.OverlayState State, IReadOnlyList<IReadOnlyList<PointD>> Paths,
        IReadOnlyList<PointD[]> Quads, int PixelWidth, int PixelHeight);

    // One page-turn step — the rotation before and after, its direction, and each document's snapshot
    // before and after the turn.
    private sealed record RotateStep(object Token, int Before, int After, RotateDirection Direction,
        IReadOnlyDictionary<PdfOverlay, TurnSnapshot> BeforeStates,
        IReadOnlyDictionary<PdfOverlay, TurnSnapshot> AfterStates);

    // One shape step — the document's shape list before and after a change, with the shape id to keep
    // selected (null when there is none).
    private sealed class ShapeStep
    {
        /// <summary>
        /// Stores the given lists as they are, without copying, so a later change to either list
        /// also changes this step.
        /// </summary>
        public ShapeStep(
            List<ShapeModel> before,
            List<ShapeModel> after,
            Guid? keep)
            {
                this.Before = before;
                this.After = after;
                this.Keep = keep;
            }

        public List<ShapeModel> Before { get; }

        /// <summary>
        /// After has a setter, unlike Before and Keep, so the result list can be replaced once the
        /// step already exists.
        /// </summary>
        public List<ShapeModel> After { get; set; }

        /// <summary>
        /// Null means no shape stays selected when the step is applied.
        /// </summary>
        public Guid? Keep { get; }
    }

    /// <summary>The bar-set state for a picture-crop selection — cropped, mid-crop, and the border round
    /// its crop area.</summary>
    public readonly partial record struct PictureBarState(bool IsCropped, bool IsCropping, PictureBorder Border);
}
