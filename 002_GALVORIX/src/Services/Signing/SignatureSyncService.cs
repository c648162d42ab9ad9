/*
 * Coordinates the client with the local SignatureLibrary for a signed-in user. SyncAsync pulls
 * remote rows the library doesn't yet know by remote id, decoding their data URLs, then uploads
 * pending local entries and records each returned remote id so later pulls recognise them.
 * UploadNewAsync and DeleteAsync handle single entries outside a full sync. Failures are logged to
 * the diagnostic buffer instead of being thrown, except that DeleteAsync reports a failed remote
 * delete as false. The pull step never removes local entries.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using GALVORIX.Services.Pdf;

namespace GALVORIX.Services.Signing
{
    /// <summary>
    /// Reconciles the local <see cref="SignatureLibrary"/> with the user's cloud library:
    /// pull first, push after, additive-only, only for a signed-in user.
    /// </summary>
    public sealed class SignatureSyncService
    {
        public static readonly SignatureSyncService Instance = new();

        private readonly SignatureSyncClient _client = new();
        /// <summary>
        /// Only SyncAsync takes this gate.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        private SignatureSyncService() { }

        /// <summary>Pull cloud signatures, then push local ones that aren't on the server yet.</summary>
        public async Task SyncAsync(CancellationToken ct = default)
        {
            if (!ActivationService.Instance.IsSignedIn)
            {
                return;
            }
            // A zero timeout makes an overlapping call return at once instead of queueing; if ct
            // is already cancelled this throws before the try, so the gate is not released for a
            // wait that never acquired it.
            if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
            {
                return;
            }
            try
            {
                // Pull runs before push; since both share one try, a pull failure also skips the
                // push for this run.
                await PullAsync(ct).ConfigureAwait(false);
                await PushPendingAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // cancelled — leave state untouched so the next sync retries cleanly
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("signature-sync", "SyncAsync failed (non-fatal)", ex);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>Upload a freshly confirmed local signature and stamp its remote id. No-op offline/signed-out.</summary>
        public async Task UploadNewAsync(string localId, byte[] pngBytes, string? name, string source = "drawn", CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(localId) || pngBytes is null || pngBytes.Length == 0)
            {
                return;
            }
            if (!ActivationService.Instance.IsSignedIn)
            {
                return;
            }
            try
            {
                var remote = await _client.UploadAsync(pngBytes, name, source, ct).ConfigureAwait(false);
                // A null result (signed out, or empty body) or a blank id leaves the local entry
                // without a remote id.
                if (remote is not null && !string.IsNullOrWhiteSpace(remote.Id))
                {
                    SignatureLibrary.Instance.MarkUploaded(localId, remote.Id);
                }
            }
            catch (Exception ex)
            {
                // Catches everything, including cancellation, so callers never see an exception
                // from this method.
                DiagnosticLogBuffer.Shared.Warn("signature-sync", "UploadNewAsync failed (non-fatal)", ex);
            }
        }

        /// <summary>Delete remotely (best-effort) then locally. Returns false only when the remote delete fails.</summary>
        public async Task<bool> DeleteAsync(string localId, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(localId))
            {
                return false;
            }
            var remoteId = SignatureLibrary.Instance.GetRemoteId(localId);
            if (!string.IsNullOrWhiteSpace(remoteId) && ActivationService.Instance.IsSignedIn)
            {
                try
                {
                    // Either client result ends in a local delete and true: false (no session
                    // token) deletes here, true falls through below.
                    if (!await _client.DeleteAsync(remoteId!, ct).ConfigureAwait(false))
                    {
                        SignatureLibrary.Instance.Delete(localId);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Warn("signature-sync", "DeleteAsync remote delete failed", ex);
                    // The local entry is kept when the remote call throws, so local and remote
                    // copies stay matched.
                    return false;
                }
            }
            // Reached when there is no remote id, the user is signed out, or the remote delete
            // succeeded.
            SignatureLibrary.Instance.Delete(localId);
            return true;
        }

        // ── internal helpers ──────────────────────────────────────────────────

        private async Task PullAsync(CancellationToken ct)
        {
            var remotes = await _client.ListAllAsync(ct).ConfigureAwait(false);
            // An empty listing, including the no-token case, changes nothing locally.
            if (remotes.Count == 0)
            {
                return;
            }
            // Matching is by remote id only; rows already linked locally are skipped, so repeated
            // pulls don't add duplicates.
            var known = SignatureLibrary.Instance.KnownRemoteIds();
            foreach (var remote in remotes)
            {
                if (string.IsNullOrWhiteSpace(remote.Id) || known.Contains(remote.Id))
                {
                    continue;
                }
                var png = DecodeDataUrl(remote.DataUrl);
                // Rows with missing or undecodable image data are skipped instead of failing the
                // whole pull.
                if (png is null)
                {
                    continue;
                }
                SignatureLibrary.Instance.AddFromRemote(remote.Id, png, remote.Name, ParseCreatedAt(remote.CreatedAt));
            }
        }

        private async Task PushPendingAsync(CancellationToken ct)
        {
            var pending = SignatureLibrary.Instance.EntriesPendingUpload();
            foreach (var (entry, png) in pending)
            {
                ct.ThrowIfCancellationRequested();
                // Only SignatureSyncException is caught per entry; cancellation or any other
                // exception leaves the loop and reaches SyncAsync's handlers.
                try
                {
                    // Pending entries are always sent with source "drawn".
                    var remote = await _client.UploadAsync(png, entry.Name, "drawn", ct).ConfigureAwait(false);
                    if (remote is not null && !string.IsNullOrWhiteSpace(remote.Id))
                    {
                        SignatureLibrary.Instance.MarkUploaded(entry.Id, remote.Id);
                    }
                }
                catch (SignatureSyncException ex)
                {
                    // Leave this entry pending; the next sync retries it.
                    DiagnosticLogBuffer.Shared.Warn("signature-sync", "Pending push of '" + entry.Id + "' failed (non-fatal)", ex);
                }
            }
        }

        internal static byte[]? DecodeDataUrl(string? dataUrl)
        {
            if (string.IsNullOrWhiteSpace(dataUrl))
            {
                return null;
            }
            var trimmed = dataUrl!.Trim();
            var comma = trimmed.IndexOf(',');
            // "data:image/png;base64,AAAA" keeps only "AAAA" after the first comma, which decodes
            // to 3 bytes; a string without the data: prefix is decoded whole as base64.
            if (trimmed.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
            {
                trimmed = trimmed[(comma + 1)..];
            }
            try
            {
                return Convert.FromBase64String(trimmed);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("sync", "DecodeDataUrl: invalid base64 in remote signature payload; row skipped.", ex);
                return null;
            }
        }

        internal static long ParseCreatedAt(string? createdAt)
        {
            if (!string.IsNullOrWhiteSpace(createdAt))
            {
                // A positive integer is returned unchanged, matching the Unix-seconds units of the
                // other branches, e.g. "1700000000" gives 1700000000; zero or negative values fall
                // through to date parsing.
                if (long.TryParse(createdAt, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric) && numeric > 0)
                {
                    return numeric;
                }
                // A timestamp without an offset is read as UTC; one with an offset is converted to
                // UTC before taking Unix seconds.
                if (DateTimeOffset.TryParse(createdAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
                {
                    return parsed.ToUnixTimeSeconds();
                }
            }
            // Blank or unparseable input falls back to the current time.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
