namespace Galvorix.Core.Guides;

/// <summary>
/// The modifier-suspension latch shared by the Add Box and Add Text alignment-guide
/// drags. It is deliberately small: the modifier state is a snapshot passed with every
/// pointer event, so no retained flag or refresh poll can keep guides suppressed after
/// the user releases the key.
/// </summary>
public struct AlignmentGuideSuspension : IEquatable<AlignmentGuideSuspension>
{
    /// <summary>
    /// The modifier state at press decides suspension before the first move, so a key already held
    /// when the drag starts suppresses guides right away.
    /// </summary>
    public AlignmentGuideSuspension(GuideModifiers atPress) =>
        IsSuspended = AlignmentGuideTargets.IsSuspended(atPress);

    public bool IsSuspended { get; private set; }

    public bool Update(GuidePointerEvent pointerEvent, GuideModifiers modifiers)
    {
        // A release keeps the last sampled state, so the final snapped value matches what was
        // shown while the drag ran.
        if (pointerEvent != GuidePointerEvent.Release)
        {
            IsSuspended = AlignmentGuideTargets.IsSuspended(modifiers);
        }

        return IsSuspended;
    }

    public readonly bool Equals(AlignmentGuideSuspension other) => IsSuspended == other.IsSuspended;

    public override readonly bool Equals(object? obj) =>
        obj is AlignmentGuideSuspension other && Equals(other);

    public override readonly int GetHashCode() => IsSuspended.GetHashCode();
}
