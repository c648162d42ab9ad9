namespace Galvorix.Core.Guides;

/// <summary>One snap step: the snapped value, the snap result behind it, and whether
/// guides were suspended for the step.</summary>
public readonly record struct GuideStep<T>(T Value, GuideResult Snap, bool Suspended)
{
    /// <summary>
    /// These forward the snap result, so a suspended or unsnapped step has no guides and zero
    /// offset.
    /// </summary>
    public IReadOnlyList<GuideSegment> Guides => Snap.Segments;
    public double Dx => Snap.Dx;
    public double Dy => Snap.Dy;
}
