/*
 * Holds the outcome of a sign-in or activation attempt; a new instance reports SignedOut until
 * Type is set.
 */
namespace GALVORIX;

/// <summary>
/// Result of a sign-in / activate flow.
/// </summary>
public sealed class ActivationResult
{
    public ActivationResultType Type { get; set; } = ActivationResultType.SignedOut;
    public string? Plan { get; set; }
    public string? Message { get; set; }
    public string? Reason { get; set; }
    public string? CheckoutUrl { get; set; }

    public bool IsSuccess => Type == ActivationResultType.Success;
}
