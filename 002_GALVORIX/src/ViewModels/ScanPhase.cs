namespace GALVORIX.ViewModels;

/// <summary>
/// Seven scan phases, from Preparing through Received or an end state.
/// </summary>
public enum ScanPhase
{
    Preparing,
    Waiting,
    Opened,
    Received,
    Expired,
    Cancelled,
    Error,
}
