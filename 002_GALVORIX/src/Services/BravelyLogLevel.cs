namespace GALVORIX.Services;

/// <summary>
/// Four log levels numbered Debug=0 to Error=3, so numeric comparisons follow the declared order.
/// </summary>
public enum BravelyLogLevel
{
    Debug,
    Info,
    Warn,
    Error,
}
