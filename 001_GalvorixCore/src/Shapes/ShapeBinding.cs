namespace Galvorix.Core.Shapes;

/// <summary>
/// Shapes of the model bound to where they stand in a file: for each shape id, the
/// <see cref="ShapeSource"/> (object identity and written state) of its annotation.
/// </summary>
public sealed class ShapeBinding
{
    private readonly Dictionary<Guid, ShapeSource> _sources;

    public ShapeBinding(Dictionary<Guid, ShapeSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        _sources = sources;
    }

    /// <summary>Each bound shape's source, by shape id.</summary>
    public IReadOnlyDictionary<Guid, ShapeSource> Sources => _sources;

    /// <summary>
    /// Pairs the shapes known <paramref name="before"/> with the shapes <paramref name="read"/> back from
    /// a file, by what each read shape's source says it is, never by order: the same annotation the earlier
    /// shape came from first, else the first read shape holding that shape's content. A read shape pairs once.
    /// </summary>
    public static ShapeBinding Pair(List<ShapeModel> before, IReadOnlyList<ShapeModel> read)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(read);
        var entries = new Dictionary<Guid, ShapeSource>();
        var taken = new HashSet<ShapeSource>(ReferenceEqualityComparer.Instance);
        foreach (var shape in before)
        {
            var fitted = shape with { Style = shape.Style.FittedTo(shape.Kind) };
            var candidates = read.Where(r => r.Source is { } s && !taken.Contains(s) && s.Describes(fitted)).ToList();
            var match = candidates.FirstOrDefault(r => shape.Source is { } own
                    && r.Source.ObjectNumber == own.ObjectNumber && r.Source.Generation == own.Generation)
                ?? candidates.FirstOrDefault();
            if (match is null) continue;
            taken.Add(match.Source);
            entries[shape.Id] = match.Source;
        }
        return new ShapeBinding(entries);
    }

    /// <summary>The shape with the source this binding holds for it, or null when it holds none.</summary>
    public ShapeModel? Rebind(ShapeModel shape)
    {
        ArgumentNullException.ThrowIfNull(shape);
        return _sources.TryGetValue(shape.Id, out var source) ? shape with { Source = source } : null;
    }
}
