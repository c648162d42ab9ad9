namespace GALVORIX.Services.Updates;

/// <summary>
/// Six results of an update check, from up to date to failed.
/// </summary>
public enum UpdateCheckStatus
{
    UpToDate,
    UpdateStaged,
    UpdateReady,
    AlreadyPending,
    NotInstalled,
    Failed,
}
