using BravelyAccount.Onboarding;

namespace GALVORIX.Onboarding;

/// <summary>
/// Host-surface rules the GALVORIX coach relies on.
/// </summary>
internal static class GuidedSurface
{
    /// <summary>
    /// Leaving the canvas — closing the sample back to the chooser — ends a running first
    /// run: a tour the user walked away from must not outlive the document it points at.
    /// Only a run that actually left counts.
    /// </summary>
    internal static bool LeavingEndsTheRun(bool runIsRunning, bool documentWasOpen, bool documentIsOpen)
        => runIsRunning && documentWasOpen && !documentIsOpen;
}
