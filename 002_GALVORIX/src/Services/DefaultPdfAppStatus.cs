namespace GALVORIX.Services;

/// <summary>
/// Three states: unavailable, not the default PDF app, or the default.
/// </summary>
public enum DefaultPdfAppStatus
{
    Unavailable,
    NotDefault,
    IsDefault,
}
