using System.Collections.Generic;
using Galvorix.Core.Shapes;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// A committed shape write, reduced to data: the shapes to write, their document-wide /Z
/// values, and the outcome of the write once it has run.
/// </summary>
public sealed class ShapeWritePlan
{
    /// <summary>Ids of the shapes that were baked in.</summary>
    public IReadOnlyCollection<System.Guid> Baked { get; internal set; } = System.Array.Empty<System.Guid>();

    /// <summary>
    /// Both arguments are required, and null throws ArgumentNullException.
    /// </summary>
    public ShapeWritePlan(
        IReadOnlyList<ShapeModel> shapes,
        IReadOnlyDictionary<System.Guid, long> z)
    {
        // The list is stored as given, not copied.
        Shapes = shapes ?? throw new System.ArgumentNullException(nameof(shapes));
        Z = z ?? throw new System.ArgumentNullException(nameof(z));
    }

    /// <summary>
    /// The shapes to write, in the order they were passed.
    /// </summary>
    public IReadOnlyList<ShapeModel> Shapes { get; }

    /// <summary>
    /// Document-wide /Z of every shape, used to stack shapes with placed marks.
    /// </summary>
    public IReadOnlyDictionary<System.Guid, long> Z { get; }

    /// <summary>
    /// The live shape models at commit time, when available.
    /// </summary>
    public IReadOnlyList<ShapeModel>? LiveModels { get; init; }

    /// <summary>
    /// The binding to the write context, when one was produced.
    /// </summary>
    public ShapeBinding? Binding { get; internal set; }

    /// <summary>
    /// The result of the shape write, once set.
    /// </summary>
    public ShapeWriteResult? Result { get; internal set; }

    /// <summary>Z of a shape, 0 when unknown.</summary>
    public long ZOf(System.Guid id) => Z.TryGetValue(id, out var z) ? z : 0;
}
