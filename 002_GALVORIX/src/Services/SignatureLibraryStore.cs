using System.Security.Cryptography;

namespace GALVORIX.Services;

/// <summary>
/// On-disk store of drawn or uploaded signatures, kept locally and available offline.
///
/// A local cache and also the repository of record when sync is off: account signatures are
/// lazily pulled into it and locally-created ones pushed up. Callers that only need local work
/// keep the sync-free API; sync bookkeeping goes through
/// <see cref="KnownRemoteIds"/>, <see cref="AddFromRemote"/>, <see cref="PendingUploads"/>,
/// <see cref="MarkUploaded"/>, and <see cref="ContentHash"/>.
/// </summary>
public sealed class SignatureLibraryStore
{
    /// <summary>
    /// One process-wide lock shared by every instance, so two stores over the same directory never
    /// interleave a load-modify-save of the index.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Set by the last index load when the file existed but could not be read.</summary>
    private bool _indexUnreadable;

    private string Dir => Path.Combine(Constants.ConfigDir, "signatures");
    private string IndexPath => Path.Combine(Dir, "index.json");

    public IReadOnlyList<SavedSignature> List()
    {
        // Newest first; the index itself keeps insertion order.
        lock (Gate)
            return LoadIndex().OrderByDescending(s => s.CreatedAtUnix).ToList();
    }

    /// <summary>Number of saved signatures. Only the index is read, so this never
    /// reads a PNG.</summary>
    public int Count()
    {
        lock (Gate)
            return LoadIndex().Count;
    }

    /// <summary>
    /// No lock here, so the file can vanish between the exists check and the read; any I/O failure
    /// comes back as null rather than an exception.
    /// </summary>
    public byte[]? ReadPng(SavedSignature sig)
    {
        try
        {
            var p = Path.Combine(Dir, sig.FileName);
            return File.Exists(p) ? File.ReadAllBytes(p) : null;
        }
        catch
        {
            return null;
        }
    }

    public byte[]? ReadPng(string id)
    {
        lock (Gate)
        {
            // Ids are compared with default string equality; an unknown id gives null, never an
            // exception.
            var sig = LoadIndex().FirstOrDefault(s => s.Id == id);
            return sig == null ? null : ReadPng(sig);
        }
    }

    /// <summary>
    /// A freshly created signature, optionally with its sync metadata already known - e.g.
    /// created and pushed through an API when the user is signed in. Passing a
    /// <paramref name="remoteId"/> stores it already synced, so the next sync pass leaves it
    /// alone instead of pushing a duplicate. Returns null when <paramref name="png"/> is
    /// unusable or the file can't be written: a library entry must always point at a real,
    /// readable image, and failures are logged.
    /// </summary>
    public SavedSignature? Save(byte[] png, string label, string? remoteId = null, string? source = null)
    {
        // An empty or null image is rejected before the lock, so no index entry can exist without
        // bytes behind it.
        if (png == null || png.Length == 0)
            return null;
        lock (Gate)
        {
            // The index is loaded before the write so the new entry lands in the same list that is
            // saved back.
            var index = LoadIndex();
            if (_indexUnreadable)
                return null;
            try
            {
                // The directory is created on first save; the PNG is written before the index so a
                // failed write leaves no entry pointing at a missing file.
                Directory.CreateDirectory(Dir);
                var sig = new SavedSignature
                {
                    Label = string.IsNullOrWhiteSpace(label) ? "Signature" : label.Trim(),
                    FileName = $"sig_{Guid.NewGuid():N}.png",
                    RemoteId = string.IsNullOrWhiteSpace(remoteId) ? null : remoteId,
                    Uploaded = !string.IsNullOrWhiteSpace(remoteId),
                    Source = source,
                };
                // A fresh GUID file name means two saves of identical bytes get separate files,
                // and duplicates are caught later by content hash.
                File.WriteAllBytes(Path.Combine(Dir, sig.FileName), png);
                index.Add(sig);
                SaveIndex(index);
                return sig;
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn(
                    "signature",
                    $"save_failed label={LogRedaction.Redact(label)} exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}",
                    ex);
                return null;
            }
        }
    }

    public bool Delete(string id)
    {
        lock (Gate)
        {
            var index = LoadIndex();
            var sig = index.FirstOrDefault(s => s.Id == id);
            // Unknown id is reported as false and leaves the index untouched.
            if (sig == null)
                return false;
            try
            {
                // A missing or undeletable PNG is ignored so the entry still leaves the index;
                // otherwise a broken entry could never be removed.
                var p = Path.Combine(Dir, sig.FileName);
                if (File.Exists(p))
                    File.Delete(p);
            }
            catch
            {
            }

            index.Remove(sig);
            SaveIndex(index);
            return true;
        }
    }

    // --- Sync support ------------------------------------------------------------

    /// <summary>Signatures that have never been pushed upstream: no remote id and not marked
    /// uploaded.</summary>
    public IReadOnlyList<SavedSignature> PendingUploads()
    {
        // Both conditions must hold: an entry with a remote id, or flagged uploaded, is never
        // pushed again.
        lock (Gate)
            return LoadIndex()
                .Where(s => string.IsNullOrEmpty(s.RemoteId) && !s.Uploaded)
                .OrderByDescending(s => s.CreatedAtUnix)
                .ToList();
    }

    /// <summary>Every remote id a stored signature already claims - the pull pass's "do we
    /// already have this one?" set.</summary>
    public HashSet<string> KnownRemoteIds()
    {
        lock (Gate)
            return LoadIndex()
                .Where(s => !string.IsNullOrEmpty(s.RemoteId))
                .Select(s => s.RemoteId!)
                .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Records that a locally-created signature now exists upstream, so the next
    /// sync pass treats it as claimed instead of pushing it again. False when nothing changed.</summary>
    public bool MarkUploaded(string localId, string remoteId)
    {
        // Blank ids are refused so an entry is never marked uploaded without a usable remote id.
        if (string.IsNullOrWhiteSpace(localId) || string.IsNullOrWhiteSpace(remoteId))
            return false;
        lock (Gate)
        {
            var index = LoadIndex();
            var sig = index.FirstOrDefault(s => s.Id == localId);
            if (sig == null)
                return false;
            sig.RemoteId = remoteId;
            sig.Uploaded = true;
            SaveIndex(index);
            return true;
        }
    }

    /// <summary>
    /// Adopts a signature that exists only upstream into the local library. Already-known
    /// remote ids are a no-op (returns the existing entry), so the pull pass is safe to run
    /// repeatedly. Returns null when the PNG is unusable.
    /// </summary>
    public SavedSignature? AddFromRemote(string remoteId, byte[] png, string label, long createdAtUnix, string? source = null)
    {
        if (string.IsNullOrWhiteSpace(remoteId) || png == null || png.Length == 0)
            return null;
        lock (Gate)
        {
            var index = LoadIndex();
            if (_indexUnreadable)
                return null;
            // Ordinal match on the remote id makes repeated pulls idempotent; the existing entry
            // is returned, not replaced.
            var existing = index.FirstOrDefault(s => string.Equals(s.RemoteId, remoteId, StringComparison.Ordinal));
            if (existing != null)
                return existing;
            try
            {
                Directory.CreateDirectory(Dir);
                var sig = new SavedSignature
                {
                    Label = string.IsNullOrWhiteSpace(label) ? "Signature" : label.Trim(),
                    FileName = $"sig_{Guid.NewGuid():N}.png",
                    CreatedAtUnix = createdAtUnix > 0 ? createdAtUnix : DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    RemoteId = remoteId,
                    Uploaded = true,
                    Source = source,
                };
                File.WriteAllBytes(Path.Combine(Dir, sig.FileName), png);
                index.Add(sig);
                SaveIndex(index);
                return sig;
            }
            catch
            {
                // Any write failure yields null, and the pull pass then leaves the id unknown so
                // it is retried next time.
                return null;
            }
        }
    }

    /// <summary>Content hash of the stored PNG, used to recognize one drawn again (either on
    /// this machine or on another, where the remote id is unknown). Null when the PNG can't
    /// be read.</summary>
    public string? ContentHash(SavedSignature sig)
    {
        var png = ReadPng(sig);
        // Same bytes always give the same hash, which is what lets the push pass match a local PNG
        // to one already on the account.
        return png == null || png.Length == 0 ? null : HashBytes(png);
    }

    /// <summary>Lowercase hex SHA-256 of the given bytes.</summary>
    public static string HashBytes(byte[] bytes)
        => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private List<SavedSignature> LoadIndex()
    {
        // A missing, unreadable or malformed index reads as empty; a missing or malformed one is
        // then overwritten by a later save, while an unreadable one makes saves refuse.
        _indexUnreadable = false;
        try
        {
            if (File.Exists(IndexPath))
                return System.Text.Json.JsonSerializer.Deserialize<List<SavedSignature>>(File.ReadAllText(IndexPath)) ?? new();
        }
        catch (Exception ex)
        {
            _indexUnreadable = ex is IOException or UnauthorizedAccessException;
        }

        return new List<SavedSignature>();
    }

    private void SaveIndex(List<SavedSignature> index)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // The whole index is rewritten on every change; a write failure is only logged, so the
            // PNG may exist on disk without an entry.
            File.WriteAllText(IndexPath, System.Text.Json.JsonSerializer.Serialize(index, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("signature", "index_write_failed exception=" + ex.GetType().FullName + " message=" + LogRedaction.Redact(ex.Message), ex);
        }
    }
}
