namespace GALVORIX.Services;

/// <summary>
/// Four outcomes of a cancel request, from cancelled to transport error.
/// </summary>
public enum CancelOutcome
{
    Cancelled,
    AlreadySigned,
    NotFound,
    TransportError,
}
