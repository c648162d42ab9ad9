using System;
using PdfSharp.Pdf;
using Galvorix.Core.Pictures;

namespace Galvorix.Core.Shapes;

/// <summary>
/// One drawing action the baking walk replays onto a page.
/// </summary>
public abstract record BakeStep
{
    /// <summary>A picture bake.</summary>
    public sealed record Picture(PictureBake Bake) : BakeStep;

    /// <summary>A shape to bake.</summary>
    public sealed record Shape(ShapeModel Model) : BakeStep;

    /// <summary>A drawing action supplied by the caller; the callback
    /// receives the page.</summary>
    public sealed record Client(Action<PdfPage> Draw) : BakeStep;
}
