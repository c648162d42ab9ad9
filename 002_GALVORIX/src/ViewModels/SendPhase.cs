namespace GALVORIX.ViewModels;

/// <summary>
/// Eight send phases, from Preparing through Signed or an end state.
/// </summary>
public enum SendPhase
{
    Preparing,
    Waiting,
    Opened,
    Signing,
    Signed,
    Expired,
    Cancelled,
    Error,
}
