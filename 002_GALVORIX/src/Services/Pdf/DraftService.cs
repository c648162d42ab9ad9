using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALVORIX.Services.Pdf;

public sealed class DraftService
{
    private readonly string _root;
    
    private readonly object _indexLock = new();

    /// <summary>
    /// Create a service. <paramref name="rootOverride"/> is for tests; production
    /// uses <see cref="DefaultRoot"/>.
    /// </summary>
    public DraftService(string? rootOverride = null)
    {
        // Any failure while creating or restricting the root is ignored. Later writes still call
        // CreateDirectory on their own.
        _root = rootOverride ?? DefaultRoot();
        try
        {
            Directory.CreateDirectory(_root);
            ChmodOwnerOnly(_root, directory: true);
        }
        catch { }
    }

    /// <summary>
    /// Restrict a path to the owning user (0700 dirs, 0600 files) on Unix — drafts hold full
    /// personal PDFs and must not be readable by other local accounts on a shared machine.
    /// No-op on Windows and when the path doesn't exist yet.
    /// </summary>
    private static void ChmodOwnerOnly(string path, bool directory)
    {
        if (OperatingSystem.IsWindows()) return;
        try
        {
            const UnixFileMode DirMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute; // 0700
            const UnixFileMode FileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;                           // 0600
            // The existence check keeps SetUnixFileMode from being called on a path that has not
            // been created yet. A failure to set the mode is swallowed.
            if (directory ? Directory.Exists(path) : File.Exists(path))
                File.SetUnixFileMode(path, directory ? DirMode : FileMode);
        }
        catch { }
    }

    /// <summary>
    /// Default draft root: $XDG_DATA_HOME/GALVORIX/drafts, falling back to the
    /// local application data folder (~/.local/share on Linux).
    /// </summary>
    public static string DefaultRoot()
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A blank or whitespace-only XDG_DATA_HOME is treated as unset.
        string baseDir = string.IsNullOrWhiteSpace(xdg)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
            : xdg!;
        return Path.Combine(baseDir, "GALVORIX", "drafts");
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so the id works as a single folder name
    /// under the root.
    /// </summary>
    public static string NewDocId() => "d_" + Guid.NewGuid().ToString("N");

    private string DraftDir(string docId) => Path.Combine(_root, docId);
    private string WorkingPath(string docId) => Path.Combine(DraftDir(docId), "working.pdf");
    private string ManifestPath(string docId) => Path.Combine(DraftDir(docId), "manifest.json");
    private string IndexPath => Path.Combine(_root, "index.json");

    // ---- Public API -------------------------------------------------------

    /// <summary>
    /// Persist a snapshot of the in-memory working PDF (as bytes). Atomic on the
    /// working copy + manifest; the index is updated best-effort.
    /// </summary>
    public async Task SaveDraftAsync(
        string docId,
        byte[] workingBytes,
        string displayName,
        string? sourcePath,
        int pageCount,
        System.Threading.CancellationToken ct = default)
    {
        // An empty or null snapshot never replaces an existing working copy. The call returns
        // without logging anything.
        if (string.IsNullOrEmpty(docId) || workingBytes is null || workingBytes.Length == 0) return;
        try
        {
            Directory.CreateDirectory(DraftDir(docId));
            ChmodOwnerOnly(DraftDir(docId), directory: true);

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // First-seen time must survive later snapshots — read the existing manifest's
            // created_unix before overwriting it.
            long created = ReadExistingCreatedUnix(docId) ?? now;
            // The working copy is written before the manifest. A crash between the two leaves new
            // bytes with the previous manifest, or no manifest, and RebuildFromManifests skips a
            // folder that has no manifest.
            await PdfSigningService.WriteAtomicAsync(WorkingPath(docId), workingBytes, ct).ConfigureAwait(false);

            var manifest = new DraftManifest
            {
                DocId = docId,
                DisplayName = displayName ?? "document",
                PageCount = pageCount,
                HasUnsavedChanges = true,
                CreatedUnix = created,
                UpdatedUnix = now,
                AppVersion = Constants.Version,
                Source = new DraftSource
                {
                    Kind = string.IsNullOrEmpty(sourcePath) ? "none" : "file",
                    Ref = sourcePath,
                    SourceMtimeUnix = SafeMtime(sourcePath),
                },
            };
            byte[] manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
            await PdfSigningService.WriteAtomicAsync(ManifestPath(docId), manifestBytes, ct).ConfigureAwait(false);
            // Permissions are set after the atomic writes, because each write produces a new file
            // at the path, so a mode applied earlier would not carry over to it.
            ChmodOwnerOnly(WorkingPath(docId), directory: false);
            ChmodOwnerOnly(ManifestPath(docId), directory: false);

            // The index is updated last and only after both files are in place. If this step
            // fails, WriteIndex only logs the failure, and the draft can still be found through
            // the directory scan when the index is broken.
            UpsertIndex(docId, displayName ?? "document", sourcePath, now, hasUnsaved: true);
        }
        catch (Exception ex)
        {
            // Autosave must never crash the app; swallow but surface in the log.
            DiagnosticLogBuffer.Shared.Warn("draft",
                $"autosave_failed docId={docId} exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}", ex);
        }
    }

    /// <summary>Load the working snapshot for a draft, or null if missing/unreadable.</summary>
    public byte[]? LoadWorkingBytes(string docId)
    {
        try
        {
            string path = WorkingPath(docId);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch { return null; }
    }

    /// <summary>Remove a draft (clean close / discard). Tolerant of missing entries.</summary>
    public void DeleteDraft(string docId)
    {
        if (string.IsNullOrEmpty(docId)) return;
        try
        {
            if (Directory.Exists(DraftDir(docId))) Directory.Delete(DraftDir(docId), recursive: true);
        }
        catch { }
        // The index entry is removed even if deleting the folder failed, so the index no longer
        // lists it. The folder can still turn up in a later directory scan if its files remain.
        RemoveFromIndex(docId);
    }

    /// <summary>All recoverable drafts (unsaved work), most recent first.</summary>
    public IReadOnlyList<RecoverableDraft> ListRecoverable()
    {
        var index = ReadIndex(out bool unparseable);
        // If the index is missing or unreadable, fall back to a directory scan so drafts
        // are NEVER silently stranded just because index.json was corrupted.
        if (unparseable || index.Count == 0)
        {
            var scanned = RebuildFromManifests();
            // A non-empty scan always wins here. An empty scan is returned only when the index was
            // unparseable; a missing or empty index with no draft folders falls through to the
            // index loop, which then yields an empty list.
            if (scanned.Count > 0 || unparseable) return scanned; // scan authoritative when index broken
        }

        var result = new List<RecoverableDraft>();
        var dead = new List<string>();
        foreach (var (docId, entry) in index)
        {
            // Entries marked as saved are left on disk and in the index here. PruneOld removes
            // them once they are old enough.
            if (!entry.HasUnsavedChanges) continue;
            // Silently purge drafts whose working copy vanished (a deletion, not a recovery event).
            if (!File.Exists(WorkingPath(docId))) { dead.Add(docId); continue; }
            result.Add(new RecoverableDraft(docId,
                entry.DisplayName,
                entry.SourceRef,
                entry.UpdatedUnix));
        }
        // Purging happens after the loop, because DeleteDraft rewrites index.json and would
        // otherwise change the store while the entries are being read.
        foreach (string d in dead) DeleteDraft(d);
        return result.OrderByDescending(r => r.UpdatedUnix).ToList();
    }

    /// <summary>
    /// Reconstruct the index by scanning per-draft directories on disk. Used when
    /// index.json is missing or corrupt so unsaved work is discovered rather than lost.
    /// </summary>
    private IReadOnlyList<RecoverableDraft> RebuildFromManifests()
    {
        var result = new List<RecoverableDraft>();
        try
        {
            if (!Directory.Exists(_root)) return result;
            foreach (var dir in Directory.EnumerateDirectories(_root))
            {
                try
                {
                    // The folder name is taken as the docId, so every path this method touches
                    // comes from ManifestPath and WorkingPath for that name. The doc_id stored
                    // inside the manifest is not used.
                    string docId = Path.GetFileName(dir);
                    if (string.IsNullOrEmpty(docId)) continue;
                    string manifestPath = ManifestPath(docId);
                    if (!File.Exists(manifestPath)) continue;
                    // Only count it if the working copy also exists — same rule as
                    // ListRecoverable, so we never resurrect a half-deleted draft.
                    if (!File.Exists(WorkingPath(docId))) continue;
                    var manifest = JsonSerializer.Deserialize<DraftManifest>(
                        File.ReadAllText(manifestPath), JsonOptions);
                    // Drafts already marked as saved are skipped here, just as ListRecoverable
                    // skips them.
                    if (manifest is null || !manifest.HasUnsavedChanges) continue;
                    result.Add(new RecoverableDraft(
                        docId,
                        string.IsNullOrEmpty(manifest.DisplayName) ? "document" : manifest.DisplayName,
                        manifest.Source?.Ref,
                        manifest.UpdatedUnix));
                }
                catch { /* skip one bad draft, keep scanning */ }
            }
        }
        catch { }
        return result.OrderByDescending(r => r.UpdatedUnix).ToList();
    }

    /// <summary>Drop drafts whose last update is older than the threshold.</summary>
    public void PruneOld(int maxAgeDays = 30)
    {
        // Math.Abs turns a negative age into a positive one, so -7 and 7 give the same cutoff.
        // With maxAgeDays 30 and now at 1,700,000,000, cutoff is 1,700,000,000 - 2,592,000 =
        // 1,697,408,000.
        long cutoff = DateTimeOffset.UtcNow.AddDays(-Math.Abs(maxAgeDays)).ToUnixTimeSeconds();
        foreach (var (docId, entry) in ReadIndex())
        {
            // Only drafts listed in the index are considered. DeleteDraft removes each one from
            // the index while this loop walks a separate dictionary returned by ReadIndex.
            if (entry.UpdatedUnix < cutoff) DeleteDraft(docId);
        }
    }

    // ---- Index helpers ----------------------------------------------------
    // The read-modify-write of index.json is guarded by _indexLock so concurrent
    // autosaves/updates on the UI thread can't drop each other's entries.

    internal Action? IndexReadForTests { get; set; }

    private Dictionary<string, IndexEntry> ReadIndex() => ReadIndex(out _);

    private Dictionary<string, IndexEntry> ReadIndex(out bool unparseable)
    {
        // Monitor locks are re-entrant, so UpsertIndex and RemoveFromIndex can hold _indexLock and
        // still call ReadIndex and WriteIndex, which take the same lock again on that thread.
        lock (_indexLock)
        {
        unparseable = false;
        try
        {
            if (!File.Exists(IndexPath)) return new();
            string json = File.ReadAllText(IndexPath);
            // A blank file is handled like a missing one: unparseable stays false, so
            // ListRecoverable scans and returns that scan only if it finds drafts.
            if (string.IsNullOrWhiteSpace(json)) return new();
            var parsed = JsonSerializer.Deserialize<Dictionary<string, IndexEntry>>(json, JsonOptions);
            // The literal JSON "null" deserializes to null. It is flagged as unparseable rather
            // than treated as an empty index, so the caller rescans the folders.
            if (parsed is null) { unparseable = true; return new(); }
            return parsed;
        }
        catch
        {
            // A missing file is normal; a present-but-corrupt file is signalled so the
            // caller can fall back to a directory scan instead of stranding drafts.
            unparseable = true;
            return new();
        }
        }
    }

    private void WriteIndex(Dictionary<string, IndexEntry> index)
    {
        lock (_indexLock)
        {
            try
            {
                Directory.CreateDirectory(_root);
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(index, JsonOptions);
                // Route the save through the same atomic write primitive the
                // critical signing path uses.
                PdfSigningService.WriteAtomicAsync(IndexPath, bytes).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("draft",
                    "index_write_failed exception=" + ex.GetType().FullName + " message=" + LogRedaction.Redact(ex.Message), ex);
            }
        }
    }

    private void UpsertIndex(string docId, string displayName, string? sourceRef, long updated, bool hasUnsaved)
    {
        lock (_indexLock)
        {
            var index = ReadIndex(out bool unparseable);
            // A missing, blank or corrupt index is seeded from the draft folders on disk, so the
            // rewrite keeps listing every other unsaved draft.
            if (unparseable || index.Count == 0)
            {
                foreach (var d in RebuildFromManifests())
                {
                    index[d.DocId] = new IndexEntry
                    {
                        DisplayName = d.DisplayName,
                        SourceRef = d.SourcePath,
                        UpdatedUnix = d.UpdatedUnix,
                        HasUnsavedChanges = true,
                    };
                }
            }
            // This test hook runs between the read and the write while the lock is held. A test
            // can use it to start a competing update and check that no entry is lost.
            IndexReadForTests?.Invoke();
            index[docId] = new IndexEntry
            {
                DisplayName = displayName,
                SourceRef = sourceRef,
                UpdatedUnix = updated,
                HasUnsavedChanges = hasUnsaved,
            };
            WriteIndex(index);
        }
    }

    private void RemoveFromIndex(string docId)
    {
        lock (_indexLock)
        {
            var index = ReadIndex();
            IndexReadForTests?.Invoke();
            // The file is rewritten only when an entry was actually removed, so deleting an
            // unknown id leaves index.json untouched.
            if (index.Remove(docId)) WriteIndex(index);
        }
    }

    /// <summary>The manifest's created_unix, or null if absent/unreadable. Best-effort.</summary>
    private long? ReadExistingCreatedUnix(string docId)
    {
        try
        {
            string p = ManifestPath(docId);
            if (!File.Exists(p)) return null;
            var m = JsonSerializer.Deserialize<DraftManifest>(File.ReadAllText(p), JsonOptions);
            // A zero or negative created_unix counts as absent, so the caller falls back to the
            // current time instead of keeping a zero.
            return (m is not null && m.CreatedUnix > 0) ? m.CreatedUnix : (long?)null;
        }
        catch { return null; }
    }

    private static long SafeMtime(string? path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;
            // A missing or unreadable source gives 0, so 0 in source_mtime_unix means the time
            // could not be read.
            return new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds();
        }
        catch { return 0; }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    // ---- JSON shapes ------------------------------------------------------

    public sealed class DraftManifest
    {
        /// <summary>
        /// New manifests are written with schema 2. Older files that lack the field read back as 2
        /// as well, because of this default.
        /// </summary>
        [JsonPropertyName("schema")] public int Schema { get; set; } = 2;
        [JsonPropertyName("doc_id")] public string DocId { get; set; } = "";
        [JsonPropertyName("display_name")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("source")] public DraftSource Source { get; set; } = new();
        [JsonPropertyName("working_pdf")] public string WorkingPdf { get; set; } = "working.pdf";
        [JsonPropertyName("page_count")] public int PageCount { get; set; }
        [JsonPropertyName("has_unsaved_changes")] public bool HasUnsavedChanges { get; set; }
        [JsonPropertyName("created_unix")] public long CreatedUnix { get; set; }
        [JsonPropertyName("updated_unix")] public long UpdatedUnix { get; set; }
        [JsonPropertyName("app_version")] public string AppVersion { get; set; } = "";
    }

    public sealed class DraftSource
    {
        [JsonPropertyName("kind")] public string Kind { get; set; } = "none";
        [JsonPropertyName("ref")] public string? Ref { get; set; }
        [JsonPropertyName("source_mtime_unix")] public long SourceMtimeUnix { get; set; }
    }

    private sealed class IndexEntry
    {
        [JsonPropertyName("display_name")] public string DisplayName { get; set; } = "document";
        [JsonPropertyName("source_ref")] public string? SourceRef { get; set; }
        [JsonPropertyName("updated_unix")] public long UpdatedUnix { get; set; }
        [JsonPropertyName("has_unsaved_changes")] public bool HasUnsavedChanges { get; set; }
    }

    /// <summary>Summary handed to the recovery UI.</summary>
    public sealed record RecoverableDraft(string DocId, string DisplayName, string? SourcePath, long UpdatedUnix);
}
