namespace GALVORIX.Services;

/// <summary>
/// Keeps a user's signatures in step between this machine's <see cref="SignatureLibraryStore"/>
/// and their account, over the <see cref="SignatureSyncClient"/> endpoints.
///
/// Three guarantees shape this class:
/// - Sync is strictly additive. Neither direction deletes anything: the pull never drops a
///   local entry for a remotely-missing one, and the push never issues a remote delete. A
///   signature created here, or pulled from the account, only disappears when its owner
///   deletes it - and then only via <see cref="DeleteAsync"/>, which removes both sides.
/// - Sync is best-effort and quiet. Offline, mid-edit, token-expired, whatever fails: the
///   local library is always the thing the user actually uses, so a failed sync is logged
///   and retried later, never surfaced.
/// - Signed-out is a clean no-op. Nothing here touches the network while signed out or
///   without a token.
/// A sync pass is serialized per instance (a skip-if-running gate), so the filesystem and
/// the server are seen in a consistent pairing rather than as a moving target: pulls
/// snapshot the index, pushes reconcile against whatever is still there.
/// </summary>
public sealed class SignatureSyncService
{
    private readonly SignatureLibraryStore _store;
    private readonly Func<bool> _isSignedIn;
    private readonly Func<CancellationToken, Task<string>> _tokenProvider;
    private readonly SignatureSyncClient _client;
    /// <summary>
    /// Capacity one: at most one sync pass runs at a time per service instance.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);

    public SignatureSyncService(SignatureLibraryStore store, Func<bool> isSignedIn, Func<CancellationToken, Task<string>> tokenProvider)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _isSignedIn = isSignedIn ?? throw new ArgumentNullException(nameof(isSignedIn));
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _client = new SignatureSyncClient(tokenProvider);
    }

    /// <summary>True once the latest sync pass has reached the server (its pull succeeded).</summary>
    public bool LastSyncReachedServer { get; private set; }

    /// <summary>
    /// One full sync pass: pull first (adopt anything new on the account locally), then
    /// push whatever this machine created while offline or on another session. Returns
    /// whether the local library changed, so callers can skip pointless UI refreshes.
    /// No-ops quietly while signed out, with no token, or while another pass is running.
    /// </summary>
    public async Task<bool> SyncAsync(CancellationToken ct = default)
    {
        // Reset up front so every early return reports that the server was not reached.
        LastSyncReachedServer = false;

        if (!_isSignedIn())
            return false;

        string token;
        try
        {
            // The token is fetched only to check one is available before the pass; each request
            // fetches its own through the client.
            token = await _tokenProvider(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogSyncFailure("token_acquire", ex);
            return false;
        }

        if (string.IsNullOrWhiteSpace(token))
            return false;

        // Skip-if-running rather than queue behind another pass: the caller will sync again
        // whenever the next trigger fires, and a queued backlog of passes would only re-walk
        // the same snapshot. 0ms wait = try once, give up if another pass holds the gate.
        if (!await _syncGate.WaitAsync(0, ct).ConfigureAwait(false))
            return false;

        try
        {
            bool changed;
            changed = await PullAsync(ct).ConfigureAwait(false);
            // Set only after the pull returned, so a failed list leaves it false even though the
            // push never ran.
            LastSyncReachedServer = true;
            // Pull runs first so entries just adopted from the account carry remote ids and are
            // never pushed back as pending.
            changed |= await PushPendingAsync(ct).ConfigureAwait(false);
            return changed;
        }
        catch (Exception ex)
        {
            LogSyncFailure("sync", ex);
            return false;
        }
        finally
        {
            _syncGate.Release();
        }
    }

    private async Task<bool> PullAsync(CancellationToken ct)
    {
        var remote = await _client.ListAllAsync(ct).ConfigureAwait(false);
        // An empty account list changes nothing and skips reading the index.
        if (remote.Count == 0)
            return false;

        var known = _store.KnownRemoteIds();
        var changed = false;
        foreach (var sig in remote)
        {
            // Rows without an id, or already held locally, are skipped; nothing local is removed
            // for ids missing upstream.
            if (string.IsNullOrWhiteSpace(sig.Id) || known.Contains(sig.Id))
                continue;

            var png = DecodeDataUrl(sig.DataUrl);
            // An undecodable data URL is skipped quietly and retried on the next pass.
            if (png == null || png.Length == 0)
                continue;

            var label = string.IsNullOrWhiteSpace(sig.Name) ? "Signature" : sig.Name!;
            if (_store.AddFromRemote(sig.Id, png, label, sig.CreatedAt, sig.Source) != null)
            {
                // Recording the id guards against the same id appearing twice in one listing.
                known.Add(sig.Id);
                changed = true;
            }
        }

        return changed;
    }

    private async Task<bool> PushPendingAsync(CancellationToken ct)
    {
        // Pending entries are read after the pull, so the list reflects anything the pull adopted.
        var pending = _store.PendingUploads();
        if (pending.Count == 0)
            return false;

        // Content hashes already on the account, for recognizing a signature drawn again on
        // another machine (the remote's <c>id</c> is per-row, so the PNG bytes are the only
        // stable identity across machines). If the probe fails, the pass degrades to pushing
        // everything left, and a duplicate upstream remains the accepted failure mode.
        var remoteByHash = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var remote = await _client.ListAllAsync(ct).ConfigureAwait(false);
            foreach (var r in remote)
            {
                if (string.IsNullOrWhiteSpace(r.Id))
                    continue;
                var png = DecodeDataUrl(r.DataUrl);
                // If two remote rows share bytes, the later one's id wins; either id is enough to
                // claim the local entry.
                if (png != null && png.Length > 0)
                    remoteByHash[SignatureLibraryStore.HashBytes(png)] = r.Id;
            }
        }
        catch (Exception ex)
        {
            // The probe failure is logged but not rethrown, so the pass still pushes with an empty
            // hash map.
            LogSyncFailure("list-all (bytes-dedup probe)", ex);
        }

        var changed = false;
        foreach (var local in pending)
        {
            // Cancellation is checked per entry so a long backlog stops between uploads rather
            // than mid-request.
            ct.ThrowIfCancellationRequested();

            var hash = _store.ContentHash(local);
            if (hash == null)
                continue; // PNG unreadable (deleted out from under the index): nothing to push

            // Same bytes already on the account (uploaded here or on another machine) -
            // adopt that remote id instead of pushing another copy. This is what stops a
            // signature drawn once from piling up duplicate rows.
            if (remoteByHash.TryGetValue(hash, out var existing))
            {
                // Adopting an existing remote id uploads nothing; a false return means the entry
                // vanished locally meanwhile.
                if (_store.MarkUploaded(local.Id, existing))
                    changed = true;
                continue;
            }

            var png = _store.ReadPng(local);
            if (png == null || png.Length == 0)
                continue;

            try
            {
                // Entries without a recorded source are pushed as drawn.
                var created = await _client
                    .CreateAsync(Convert.ToBase64String(png), local.Label, local.Source ?? "drawn", ct)
                    .ConfigureAwait(false);
                if (_store.MarkUploaded(local.Id, created.Id))
                {
                    remoteByHash[hash] = created.Id; // dedup later entries in this same pass
                    changed = true;
                }
            }
            catch (Exception ex)
            {
                // Leave it pending; the next pass tries again. One bad row must not block
                // the rest of the backlog, so this is not re-thrown.
                LogSyncFailure("push", ex);
            }
        }

        return changed;
    }

    /// <summary>
    /// Best-effort push of one just-created signature. Failures are swallowed: the entry stays
    /// unmarked and the next <see cref="SyncAsync"/> pass picks it up.
    /// </summary>
    public async Task PushNewAsync(string localId, byte[] png, string label, string source, CancellationToken ct = default)
    {
        // Signed-out or empty input returns without a request; the entry stays pending for the
        // next pass.
        if (!_isSignedIn() || string.IsNullOrWhiteSpace(localId) || png == null || png.Length == 0)
            return;
        try
        {
            var created = await _client
                .CreateAsync(Convert.ToBase64String(png), label, source ?? "drawn", ct)
                .ConfigureAwait(false);
            // The return value is ignored: if the entry was deleted meanwhile there is nothing to
            // mark.
            _store.MarkUploaded(localId, created.Id);
        }
        catch (Exception ex)
        {
            LogSyncFailure("push-new", ex);
        }
    }

    /// <summary>
    /// User-initiated removal from the Sign library: deletes the remote copy (when signed in
    /// and the row was synced) and the local entry + PNG together, so a synced signature
    /// can never resurface from the server on the next pull. Returns false when nothing was
    /// removed (unknown entry, or a network failure while still signed in).
    /// </summary>
    public async Task<bool> DeleteAsync(SavedSignature sig, CancellationToken ct = default)
    {
        if (sig == null)
            return false;
        // Entries never synced, or deleted while signed out, are removed locally only, with no
        // remote call.
        if (!string.IsNullOrEmpty(sig.RemoteId) && _isSignedIn())
        {
            try
            {
                await _client.DeleteAsync(sig.RemoteId!, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogSyncFailure("delete", ex);
                // Returning before the local delete keeps the entry and its remote id, so the user
                // can retry rather than leave an orphan upstream.
                return false;
            }
        }

        return _store.Delete(sig.Id);
    }

    /// <summary>Decodes a server <c>data:</c> URL (prefix optional) back to PNG bytes.</summary>
    private static byte[]? DecodeDataUrl(string? dataUrl)
    {
        if (string.IsNullOrWhiteSpace(dataUrl))
            return null;
        try
        {
            var s = dataUrl.Trim();
            // Only a leading data: scheme is stripped; a bare base64 string is decoded as is.
            var comma = s.IndexOf(',');
            if (s.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
                s = s[(comma + 1)..];
            // Invalid base64 throws and is turned into null below.
            return Convert.FromBase64String(s);
        }
        catch
        {
            return null;
        }
    }

    private static void LogSyncFailure(string operation, Exception ex)
    {
        // Cancelled passes write nothing to the log.
        if (ex is OperationCanceledException)
            return; // cancellation is the caller stopping on purpose, not a failure
        try
        {
            // A logging failure is swallowed so it never fails a sync.
            DiagnosticLogBuffer.Shared.Warn("signature-sync", "signature " + operation + " failed", ex);
        }
        catch
        {
        }
    }
}
