/*
 * Settles a pending website purchase once the user has a session: it loads the saved claim record,
 * fetches the account's session token and posts the claim token to the consume endpoint. The local
 * record is cleared only when that call reports the claim settled. With no session token, a
 * failure or a cancellation, the record stays in place, so a later call tries again.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace GALVORIX.Services;

/// <summary>
/// Completes a website checkout once the app has a session: the pending claim token is consumed
/// against the account, then the local pending record is cleared.
/// </summary>
public static class PayFirstCheckoutService
{
    /// <summary>
    /// Read once, when the class is first used, not on every call.
    /// </summary>
    private static readonly string ClaimsConsumeUrl = ServerAddress.Resolve("GALVORIX_PAYFIRST_CLAIMS_URL", "https://identity.payfirst.example/api/payfirst/claims/consume");

    /// <summary>
    /// One client is shared by all calls; when the 30-second timeout expires, the client throws a
    /// cancellation-type exception, which ConsumeAsync turns into false without logging a failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task TryConsumeAsync(BravelyAccountService account, AnalyticsService? analytics, CancellationToken ct = default)
    {
        PendingClaimStore store = PendingClaimStore.Load();
        if (!store.HasPendingPurchase)
        {
            return;
        }

        var appSessionToken = await account.GetSessionTokenAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(appSessionToken))
        {
            DiagnosticLogBuffer.Shared.Info("payfirst", "claim_consume_skipped reason=no_session_token_offline");
            return;
        }

        // The link event and the clearing happen only on a true result; a missing offer slot is
        // tracked as an empty string.
        if (await ConsumeAsync(store.PendingClaimToken, appSessionToken, ct).ConfigureAwait(false))
        {
            analytics?.Track(
                "account_linked",
                new Dictionary<string, object> { ["offer_slot"] = store.PendingOfferSlot ?? string.Empty });
            store.ClearPendingPurchase();
        }
    }

    private static async Task<bool> ConsumeAsync(string? claimToken, string appSessionToken, CancellationToken ct)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { claim_token = claimToken });
            using var request = new HttpRequestMessage(HttpMethod.Post, ClaimsConsumeUrl);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", appSessionToken);
            request.Headers.TryAddWithoutValidation("X-Bravely-App-Session", appSessionToken);

            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;

            // Not found, conflict and gone also clear pending — the claim is already settled.
            if (status is 404 or 409 or 410)
            {
                return true;
            }

            if (response.IsSuccessStatusCode)
            {
                return true;
            }

            DiagnosticFailureLog.LogCheckoutFailure("claim_consume", status, null, null, ClaimsConsumeUrl);
            return false;
        }
        catch (OperationCanceledException)
        {
            // This catches both caller cancellation and the client timeout, and writes no log
            // entry.
            return false;
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, not its message.
            DiagnosticFailureLog.LogCheckoutFailure("claim_consume", null, null, ex.GetType().FullName, ClaimsConsumeUrl);
            return false;
        }
    }
}
