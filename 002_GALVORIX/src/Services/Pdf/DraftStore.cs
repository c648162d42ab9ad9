using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Crash-recovery draft store. One subject-agnostic store so any working PDF can be recovered,
/// whatever its source.
///
/// On-disk shape (under the drafts root):
///   index.json                      — recovery list, schema 2
///   {docId}\working.pdf             — the editable working PDF bytes
///   {docId}\manifest.json           — sidecar metadata (source kind/ref, page count, view state…)
/// Every JSON write is temp-file + atomic rename with copy+delete fallback (a drafts dir is not
/// guaranteed to be on the same volume). Crash-recovery data is stored as plain files.
/// Public methods (other than the constructor) swallow IO faults; a fault in one draft (or in
/// the index) must never trip the app.
/// </summary>
public sealed class DraftStore
{
    public const int SchemaVersion = 2;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _draftsRoot;
    private readonly object _gate = new();

    public DraftStore(string draftsRoot)
    {
        if (string.IsNullOrWhiteSpace(draftsRoot)) throw new ArgumentException("A drafts root is required.", nameof(draftsRoot));
        // Relative roots are resolved once, against the current directory at construction time.
        _draftsRoot = Path.GetFullPath(draftsRoot); // normalised for stable per-draft path checks
    }

    private string IndexPath => Path.Combine(_draftsRoot, "index.json");
    private string DraftDir(string docId) => Path.Combine(_draftsRoot, docId);
    private string WorkingPath(string docId) => Path.Combine(DraftDir(docId), "working.pdf");
    private string ManifestPath(string docId) => Path.Combine(DraftDir(docId), "manifest.json");

    /// <summary>A fresh, unique 32-char hex doc id (time-prefixed: stable folder sort order).</summary>
    public static string NewDocId()
    {
        // 48-bit millisecond timestamp written over the first 6 bytes of a random GUID:
        // collision-free across sessions, strictly path-safe.
        long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        byte[] bytes = Guid.NewGuid().ToByteArray();
        // Big-endian order so ids generated later sort after earlier ones by their leading hex
        // digits.
        bytes[0] = (byte)((ms >> 40) & 0xFF);
        bytes[1] = (byte)((ms >> 32) & 0xFF);
        bytes[2] = (byte)((ms >> 24) & 0xFF);
        bytes[3] = (byte)((ms >> 16) & 0xFF);
        bytes[4] = (byte)((ms >> 8) & 0xFF);
        bytes[5] = (byte)(ms & 0xFF);
        // Version-7 / variant bits for the random tail.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x70);
        // Sets the top two bits of byte 8 to binary 10, the RFC 4122 variant.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes).ToString("N");
    }

    /// <summary>
    /// Persists a draft: working.pdf + manifest.json on disk, then the index entry (HasUnsavedChanges
    /// = true). Metadata is caller-supplied — the store never reads or caches the source bytes.
    /// Never throws: returns false on any fault.
    /// </summary>
    public bool SaveDraft(string docId, byte[] workingPdfBytes, DraftManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(docId) || workingPdfBytes == null || manifest == null) return false;
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(DraftDir(docId));
                AtomicPdfWriter.Write(workingPdfBytes, WorkingPath(docId));

                // These fields are set by the store and overwrite whatever the caller supplied.
                manifest.Schema = SchemaVersion;
                manifest.DocId = docId;
                manifest.WorkingPdf = "working.pdf";
                manifest.HasUnsavedChanges = true;
                manifest.UpdatedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // CreatedUnix is kept from an earlier save when the caller passes it back in; only
                // a zero value takes the current time.
                if (manifest.CreatedUnix == 0) manifest.CreatedUnix = manifest.UpdatedUnix;
                WriteJsonAtomic(ManifestPath(docId), manifest);

                // The index is written last, so a fault here leaves working.pdf and manifest.json
                // on disk with no index entry; the folder scan in RecoveryCandidates can still
                // find them.
                UpsertIndex(docId, manifest, hasUnsaved: true);
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("persist", $"DraftStore.SaveDraft failed for docId='{docId}'; crash-recovery draft was not updated.", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Removes a draft. File removal is best-effort (a locked read-only file can't fail this call);
    /// the index entry is always removed so recovery can't resurface a deleted draft.
    /// </summary>
    public void DeleteDraft(string docId)
    {
        if (string.IsNullOrWhiteSpace(docId)) return;
        lock (_gate)
        {
            try
            {
                if (Directory.Exists(DraftDir(docId)))
                {
                    Directory.Delete(DraftDir(docId), recursive: true);
                }
            }
            catch
            {
                // best-effort; don't block index cleanup
            }

            try
            {
                // Runs even when the folder delete failed, so the entry goes away either way.
                var index = ReadIndexUnlocked();
                // The index is rewritten only when an entry was actually removed.
                if (index.Entries.RemoveAll(e => e.DocId == docId) > 0)
                    WriteJsonAtomic(IndexPath, index);
            }
            catch
            {
            }
        }
    }

    /// <summary>The draft's working PDF bytes (an independent copy), or null if absent/unreadable.</summary>
    public byte[] ReadWorkingBytes(string docId)
    {
        if (string.IsNullOrWhiteSpace(docId)) return null;
        try
        {
            string p = WorkingPath(docId);
            return File.Exists(p) ? File.ReadAllBytes(p) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The draft's manifest, or null if absent/unreadable.</summary>
    public DraftManifest? ReadManifest(string docId)
    {
        if (string.IsNullOrWhiteSpace(docId)) return null;
        try
        {
            string p = ManifestPath(docId);
            if (!File.Exists(p)) return null;
            return JsonSerializer.Deserialize<DraftManifest>(File.ReadAllText(p), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Drafts flagged HasUnsavedChanges whose working PDF still exists, newest first.
    /// Enumerates the drafts root when index.json is unreadable or corrupt (a failed index write
    /// can leave a working.pdf + manifest.json behind with nothing in the index). Any fault is
    /// logged and yields an empty list.
    /// </summary>
    public IReadOnlyList<DraftIndexEntry> RecoveryCandidates()
    {
        lock (_gate)
        {
            try
            {
                // Reliability decides between trusting the index and rebuilding the list by
                // scanning folders.
                var index = ReadIndexUnlocked(out bool reliable);
                if (reliable)
                {
                    // index.json is missing or deserialized cleanly (null Entries already defaulted
                    // to an empty list by ReadIndexUnlocked): trust it as-is, even if Entries is
                    // empty — no directory enumeration needed.
                    return index.Entries
                        .Where(e => e.HasUnsavedChanges && File.Exists(WorkingPath(e.DocId)))
                        .OrderByDescending(e => e.UpdatedUnix)
                        .ToList();
                }

                // index.json unreadable or Deserialize returned null: no trust — rebuild from disk
                // so an orphan working.pdf + manifest.json (a failed index write) is still
                // recoverable.
                if (!Directory.Exists(_draftsRoot)) return Array.Empty<DraftIndexEntry>();
                var results = new List<DraftIndexEntry>();
                // Each subfolder name is taken as a docId; folders without a working.pdf or a
                // manifest flagged unsaved are skipped.
                foreach (string dir in Directory.EnumerateDirectories(_draftsRoot))
                {
                    string docId = Path.GetFileName(dir);
                    if (!File.Exists(WorkingPath(docId))) continue;
                    var m = ReadManifest(docId);
                    if (m == null || !m.HasUnsavedChanges) continue;
                    results.Add(new DraftIndexEntry
                    {
                        DocId = docId,
                        SourceKind = m.Source?.Kind ?? "none",
                        SourceRef = m.Source?.Ref,
                        DisplayName = m.DisplayName,
                        SourceMtimeUnix = m.Source?.SourceMtimeUnix ?? 0,
                        CreatedUnix = m.CreatedUnix,
                        UpdatedUnix = m.UpdatedUnix,
                        HasUnsavedChanges = m.HasUnsavedChanges
                    });
                }
                return results.OrderByDescending(e => e.UpdatedUnix).ToList();
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("persist", "DraftStore.RecoveryCandidates: enumeration failed; returning empty.", ex);
                return Array.Empty<DraftIndexEntry>();
            }
        }
    }

    /// <summary>
    /// Removes drafts older than <paramref name="maxAgeDays"/> (by UpdatedUnix) or whose working
    /// PDF is missing, plus any orphan folder present on disk but absent from the index (only when
    /// the index was read reliably). Never throws.
    /// </summary>
    public void PruneStale(int maxAgeDays = 30)
    {
        lock (_gate)
        {
            try
            {
                if (!Directory.Exists(_draftsRoot)) return;

                var index = ReadIndexUnlocked(out bool indexReliable);
                // Math.Abs means a negative maxAgeDays acts like the positive value; with 30,
                // anything last updated more than 30 days before now is stale.
                long cutoff = DateTimeOffset.UtcNow.AddDays(-Math.Abs(maxAgeDays)).ToUnixTimeSeconds();

                bool changed = false;
                // Iterates over a copy because matching entries are removed from index.Entries
                // inside the loop.
                foreach (var e in index.Entries.ToList())
                {
                    // An entry with UpdatedUnix of 0 is never counted as too old; it is removed
                    // only when its working PDF is missing.
                    bool tooOld = e.UpdatedUnix > 0 && e.UpdatedUnix < cutoff;
                    bool missing = !File.Exists(WorkingPath(e.DocId));
                    if (tooOld || missing)
                    {
                        try
                        {
                            if (Directory.Exists(DraftDir(e.DocId))) Directory.Delete(DraftDir(e.DocId), recursive: true);
                        }
                        catch { }
                        index.Entries.Remove(e);
                        changed = true;
                    }
                }
                if (changed) WriteJsonAtomic(IndexPath, index);

                // Orphan folders (on disk, absent from the index) are only provably orphaned when
                // the index was read from disk cleanly. A failed/corrupt index read (RecoveryCandidates
                // has the same guard) leaves Entries empty even though real live drafts still have
                // folders and a valid working.pdf on disk — sweeping from that empty set would delete
                // the user's crash-recovery data rather than orphan garbage.
                if (!indexReliable) return;
                // Case-insensitive match so a folder whose name differs from its index id only by
                // letter case is kept, not swept as an orphan.
                var known = new HashSet<string>(index.Entries.Select(e => e.DocId), StringComparer.OrdinalIgnoreCase);
                foreach (string dir in Directory.EnumerateDirectories(_draftsRoot))
                {
                    string docId = Path.GetFileName(dir);
                    if (known.Contains(docId)) continue;
                    try { Directory.Delete(dir, recursive: true); } catch { }
                }
            }
            catch
            {
                // Crash-recovery housekeeping must never surface a fault.
            }
        }
    }

    private void UpsertIndex(string docId, DraftManifest manifest, bool hasUnsaved)
    {
        var index = ReadIndexUnlocked();
        // DocId match is ordinal and case-sensitive here, unlike the orphan sweep in PruneStale.
        var entry = index.Entries.FirstOrDefault(e => e.DocId == docId);
        if (entry == null)
        {
            // CreatedUnix is set only when the entry is first added; later saves never change it.
            entry = new DraftIndexEntry { DocId = docId, CreatedUnix = manifest.CreatedUnix };
            index.Entries.Add(entry);
        }
        entry.SourceKind = manifest.Source?.Kind ?? "none";
        entry.SourceRef = manifest.Source?.Ref;
        entry.DisplayName = manifest.DisplayName;
        entry.SourceMtimeUnix = manifest.Source?.SourceMtimeUnix ?? 0;
        entry.UpdatedUnix = manifest.UpdatedUnix;
        entry.HasUnsavedChanges = hasUnsaved;
        WriteJsonAtomic(IndexPath, index);
    }

    private DraftIndex ReadIndexUnlocked() => ReadIndexUnlocked(out _);

    /// <summary>
    /// Missing index.json is a valid empty index (a normal first-run state, reliable). An existing
    /// but unparseable index.json is corrupt: that fault is swallowed, and the "no trust" answer
    /// (empty entries) is returned with <paramref name="reliable"/> false — callers like
    /// RecoveryCandidates/PruneStale must treat that as "directory state unknown," not "no drafts
    /// exist," or a corrupt index + valid draft dirs on disk would be misread as an empty store
    /// (and, for PruneStale, could delete the surviving good draft folders).
    /// </summary>
    private DraftIndex ReadIndexUnlocked(out bool reliable)
    {
        // Only a missing file counts as a reliable empty index; any other failure falls through to
        // the unreliable result.
        if (!File.Exists(IndexPath)) { reliable = true; return new DraftIndex(); }
        try
        {
            var index = JsonSerializer.Deserialize<DraftIndex>(File.ReadAllText(IndexPath), JsonOptions);
            // A JSON "null" document deserializes to null and is treated as corrupt, the same as a
            // parse failure.
            if (index != null) { index.Entries ??= new List<DraftIndexEntry>(); reliable = true; return index; }
        }
        catch { }
        reliable = false;
        return new DraftIndex();
    }

    private static void WriteJsonAtomic<T>(string path, T value)
    {
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // A random temp name keeps two writers of the same target from clobbering each other's
        // temp file.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        string json = JsonSerializer.Serialize(value, JsonOptions);
        File.WriteAllText(tmp, json);
        try
        {
            // File.Replace needs an existing destination, so a first write uses Move instead.
            if (File.Exists(path))
                File.Replace(tmp, path, destinationBackupFileName: null, ignoreMetadataErrors: true);
            else
                File.Move(tmp, path);
        }
        catch
        {
            // Cross-volume rename fallback: copy onto the destination, then drop the temp file.
            try { File.Copy(tmp, path, overwrite: true); }
            finally
            {
                try { File.Delete(tmp); } catch { }
            }
        }
    }
}

public sealed class DraftIndex
{
    [JsonPropertyName("schema")] public int Schema { get; set; } = DraftStore.SchemaVersion;
    [JsonPropertyName("entries")] public List<DraftIndexEntry> Entries { get; set; } = new();
}

public sealed class DraftIndexEntry
{
    [JsonPropertyName("doc_id")] public string DocId { get; set; } = "";
    [JsonPropertyName("source_kind")] public string SourceKind { get; set; } = "none";
    [JsonPropertyName("source_ref")] public string SourceRef { get; set; }
    [JsonPropertyName("display_name")] public string DisplayName { get; set; }
    [JsonPropertyName("source_mtime_unix")] public long SourceMtimeUnix { get; set; }
    [JsonPropertyName("created_unix")] public long CreatedUnix { get; set; }
    [JsonPropertyName("updated_unix")] public long UpdatedUnix { get; set; }
    [JsonPropertyName("has_unsaved_changes")] public bool HasUnsavedChanges { get; set; }
}

public sealed class DraftManifest
{
    [JsonPropertyName("schema")] public int Schema { get; set; } = DraftStore.SchemaVersion;
    [JsonPropertyName("doc_id")] public string DocId { get; set; } = "";
    [JsonPropertyName("working_pdf")] public string WorkingPdf { get; set; } = "working.pdf";
    [JsonPropertyName("display_name")] public string DisplayName { get; set; }
    [JsonPropertyName("source")] public DraftSource Source { get; set; }
    [JsonPropertyName("page_count")] public int PageCount { get; set; }
    [JsonPropertyName("has_unsaved_changes")] public bool HasUnsavedChanges { get; set; }
    [JsonPropertyName("created_unix")] public long CreatedUnix { get; set; }
    [JsonPropertyName("updated_unix")] public long UpdatedUnix { get; set; }
    [JsonPropertyName("app_version")] public string AppVersion { get; set; }
    [JsonPropertyName("form_values")] public Dictionary<string, JsonElement> FormValues { get; set; }
    [JsonPropertyName("overlays")] public List<JsonElement> Overlays { get; set; }
    [JsonPropertyName("view_state")] public DraftViewState ViewState { get; set; }
}

public sealed class DraftViewState
{
    [JsonPropertyName("page_index")] public int PageIndex { get; set; }
    [JsonPropertyName("zoom_percent")] public int ZoomPercent { get; set; }
    [JsonPropertyName("scroll_offset")] public double ScrollOffset { get; set; }
}

public sealed class DraftSource
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = "none";
    [JsonPropertyName("ref")] public string Ref { get; set; }
    [JsonPropertyName("source_mtime_unix")] public long SourceMtimeUnix { get; set; }
}
