/*
 * Holds a sign-in outcome, built only through the three factories because every setter is private
 * init.
 */
namespace GALVORIX.Services;

/// <summary>Outcome of a sign-in attempt.</summary>
public sealed class AuthResult
{
    public bool Succeeded { get; private init; }
    public bool WasCancelled { get; private init; }
    public string? BravelyAccountId { get; private init; }
    public string? Email { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static AuthResult Success(string baId, string? email) => new() { Succeeded = true, BravelyAccountId = baId, Email = email };
    public static AuthResult Fail(string message) => new() { Succeeded = false, ErrorMessage = message };
    /// <summary>
    /// Cancellation also reports Succeeded false but leaves ErrorMessage null; WasCancelled tells
    /// it apart from Fail.
    /// </summary>
    public static AuthResult Cancelled() => new() { Succeeded = false, WasCancelled = true };
}
