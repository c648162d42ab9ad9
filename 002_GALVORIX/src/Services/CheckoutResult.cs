/*
 * Holds a checkout outcome, created only through the three factories below.
 */
namespace GALVORIX.Services;

/// <summary>Outcome of a checkout attempt.</summary>
public sealed class CheckoutResult
{
    public bool DidOpen { get; private init; }
    public bool WasCancelled { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static CheckoutResult Opened() => new() { DidOpen = true };
    public static CheckoutResult Cancelled() => new() { WasCancelled = true };
    /// <summary>
    /// Fail leaves DidOpen and WasCancelled false; only ErrorMessage marks the failure.
    /// </summary>
    public static CheckoutResult Fail(string message) => new() { ErrorMessage = message };
}
