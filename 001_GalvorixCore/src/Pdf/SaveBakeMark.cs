using System;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pictures;
using Galvorix.Core.Shapes;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Galvorix.Core.Pdf;

/// <summary>
/// Immutable bake mark passed from save planning into rewriting.
/// </summary>
public abstract record SaveBakeMark {
    /// <summary>Page-space frame the mark occupies.</summary>
    public abstract RectD Bounds { get; }

    protected SaveBakeMark() { }
    /// <summary>
    /// Records call this copy constructor for `with` expressions. The base holds no state, so it
    /// copies nothing and each derived record copies its own members.
    /// </summary>
    protected SaveBakeMark(SaveBakeMark original) { }

    /// <summary>Raster bake to composite onto the final PDF.</summary>
    public sealed record Picture(PictureBake Bake) : SaveBakeMark {
        public override RectD Bounds => Bake.Frame;
    }

    /// <summary>Stamp raster bake; its bounds are the frame of the stamp's bake.</summary>
    public sealed record Stamp(PictureStamp Mark) : SaveBakeMark {
        /// <summary>
        /// Bounds read through the stamp's bake on each access, so they follow that bake's current
        /// frame.
        /// </summary>
        public override RectD Bounds => Mark.Bake.Frame;
    }

    /// <summary>Caller-supplied direct draw closure that draws into the destination page.</summary>
    public sealed record Drawn(
        RectD Frame,
        Action<PdfPage> Draw) : SaveBakeMark {
        /// <summary>
        /// Value equality compares the Draw delegate by delegate equality, not by what it draws, so
        /// two marks with the same frame and separately created closures are unequal.
        /// </summary>
        public override RectD Bounds => Frame;
    }

    /// <summary>Vector shape mark; its bounds are the shape model's bounds.</summary>
    public sealed record Shape(ShapeModel Model) : SaveBakeMark {
        public override RectD Bounds => Model.Bounds;
    }

    /// <summary>Comment anchor mark. Carries the source annotation object number and generation
    /// together with the frame it occupies.</summary>
    public sealed record Anchor(int ObjectNumber, int Generation, RectD Frame) : SaveBakeMark {
        public override RectD Bounds => Frame;
    }
}
