using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Galvorix.Core.Documents;

/// <summary>
/// The on-disk store beneath <see cref="DocumentHistory"/>: one folder per kept document under
/// the root, holding <c>manifest.json</c> and one <c>{seq}.state</c> file per kept state. New
/// content is first staged under <c>staging/</c> and then adopted into its history, so a state
/// file is never seen half written. Every failure is reported and answered with false or null;
/// the store never throws at its caller over disk trouble.
/// </summary>
public sealed class DocumentHistoryStore
{
    private const string ManifestName = "manifest.json";
    private const string StateExtension = ".state";
    private const string SessionLockName = "session.lock";
    private const string StagingFolder = "staging";
    private const string ProvisionalPrefix = "provisional-";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly string _root;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Action<string, Exception>? _report;
    private readonly TimeSpan _keepFor;
    private readonly object _gate = new();

    /// <param name="root">The folder every history lives under.</param>
    /// <param name="caps">The limits; <see cref="Limits.Default"/> when null.</param>
    /// <param name="clock">The time source; the system clock when null.</param>
    /// <param name="report">Where a failure is told, with a sentence and the exception.</param>
    /// <param name="keepFor">How long a history not opened again is kept; 30 days when null.</param>
    public DocumentHistoryStore(string root, Limits? caps = null, Func<DateTimeOffset>? clock = null,
                                Action<string, Exception>? report = null, TimeSpan? keepFor = null)
    {
        _root = Path.GetFullPath(root);
        Caps = caps ?? Limits.Default;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _report = report;
        _keepFor = keepFor ?? TimeSpan.FromDays(30);
    }

    /// <summary>The limits eviction keeps each history and all of them together within.</summary>
    public sealed record Limits(long BytesPerDocument, int StatesPerDocument, long BytesInAll)
    {
        public static Limits Default { get; } = new(256L * 1024 * 1024, 100, 2L * 1024 * 1024 * 1024);
    }

    public Limits Caps { get; }

    public long NowUnix => _clock().ToUnixTimeSeconds();

    // ---- Model

    /// <summary>One history's record: which states exist, which of them the last save includes.</summary>
    public sealed class Manifest
    {
        public string Path { get; set; } = "";
        public string? Owner { get; set; }
        public long CreatedUnix { get; set; }
        public long LastOpenedUnix { get; set; }
        public int NextSeq { get; set; }
        /// <summary>The saved chain, oldest first; its last entry is the saved state.</summary>
        public List<int> Committed { get; set; } = new();
        public List<State> States { get; set; } = new();

        /// <summary>The bytes every state of this history stands for.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public long TotalBytes => States.Sum(s => s.ByteCount);

        public State? StateOf(int seq) => States.FirstOrDefault(s => s.Seq == seq);
    }

    /// <summary>One kept state. <see cref="InFile"/> while its bytes are still only the opened file's.</summary>
    public sealed class State
    {
        public int Seq { get; set; }
        public long ByteCount { get; set; }
        public bool InFile { get; set; }
        /// <summary>The SHA-256 of a saved state's bytes, null for the others.</summary>
        public string? Sha256 { get; set; }
    }

    /// <summary>A file's size and last write time, enough to notice it changed.</summary>
    public readonly record struct FileStamp(long Size, long WriteTicksUtc)
    {
        /// <summary>Null when the file is missing or cannot be read.</summary>
        public static FileStamp? Of(string path)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) return null;
                return new FileStamp(info.Length, info.LastWriteTimeUtc.Ticks);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                           or NotSupportedException)
            {
                return null;
            }
        }
    }

    // ---- Keys and hashes

    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>Null when the file cannot be read.</summary>
    public static string? Sha256OfFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The owner as the manifest names it: a hash, so no account name lies on disk.</summary>
    public static string? OwnerToken(string? owner) =>
        string.IsNullOrEmpty(owner) ? null : Sha256Hex(Encoding.UTF8.GetBytes(owner));

    /// <summary>A key for a document that has no file yet; its history lives only while held.</summary>
    public static string NewProvisionalKey() => ProvisionalPrefix + Guid.NewGuid().ToString("N");

    public static bool IsProvisional(string? key) =>
        key is not null && key.StartsWith(ProvisionalPrefix, StringComparison.Ordinal);

    /// <summary>The key of the history kept for one file and owner.</summary>
    public string KeyFor(string path, string? owner) =>
        Sha256Hex(Encoding.UTF8.GetBytes(OwnerToken(owner) + "\n" + Path.GetFullPath(path)))[..32];

    public string DirectoryFor(string key) => Path.Combine(_root, key);

    private string StatePath(int seq, string key) => Path.Combine(DirectoryFor(key), seq + StateExtension);

    private string ManifestPath(string key) => Path.Combine(DirectoryFor(key), ManifestName);

    public void Report(string sentence, Exception ex) => _report?.Invoke(sentence, ex);

    private bool Try(string sentence, Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Report(sentence, ex);
            return false;
        }
    }

    // ---- Manifest

    /// <summary>Null when the history has no readable manifest.</summary>
    public Manifest? ReadManifest(string key)
    {
        var path = ManifestPath(key);
        if (!File.Exists(path)) return null;
        Manifest? found = null;
        Try("A document history could not be read.", () =>
            found = JsonSerializer.Deserialize<Manifest>(File.ReadAllBytes(path), Json));
        return found;
    }

    public bool SaveManifest(Manifest? manifest, string key)
    {
        if (manifest is null) return false;
        lock (_gate)
        {
            return Try("A document history could not be written.", () =>
            {
                Directory.CreateDirectory(DirectoryFor(key));
                var target = ManifestPath(key);
                var temp = target + ".tmp";
                File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(manifest, Json));
                File.Move(temp, target, overwrite: true);
            });
        }
    }

    // ---- States

    public bool HasState(int seq, string key) => File.Exists(StatePath(seq, key));

    /// <summary>Null when the state is gone or cannot be read.</summary>
    public byte[]? ReadState(int seq, string key)
    {
        byte[]? data = null;
        var path = StatePath(seq, key);
        if (!File.Exists(path)) return null;
        Try("A kept state of the document could not be read.", () => data = File.ReadAllBytes(path));
        return data;
    }

    public bool WriteState(byte[] data, int seq, string key)
    {
        var staged = StageBytes(data);
        if (staged is not null && AdoptState(staged, seq, key)) return true;
        DiscardStaged(staged);
        return false;
    }

    public void RemoveState(int seq, string key)
    {
        var path = StatePath(seq, key);
        if (File.Exists(path)) Try("A kept state of the document could not be removed.", () => File.Delete(path));
    }

    // ---- Staging

    private string NewStagedPath()
    {
        var folder = Path.Combine(_root, StagingFolder);
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
    }

    /// <summary>Writes content to a staging file; null when that failed.</summary>
    public string? StageBytes(byte[] data)
    {
        string? staged = null;
        if (Try("The document's content could not be staged for its history.", () =>
            {
                staged = NewStagedPath();
                File.WriteAllBytes(staged, data);
            }))
            return staged;
        DiscardStaged(staged);
        return null;
    }

    /// <summary>
    /// Copies a file to staging as long as it still matches <paramref name="stamp"/> before and
    /// after the copy; null otherwise.
    /// </summary>
    public string? StageCopy(string source, FileStamp stamp)
    {
        if (FileStamp.Of(source) != stamp) return null;
        string? staged = null;
        if (!Try("The file as it was opened could not be copied for its history.", () =>
            {
                staged = NewStagedPath();
                File.Copy(source, staged, overwrite: true);
            }))
        {
            DiscardStaged(staged);
            return null;
        }
        if (FileStamp.Of(source) == stamp) return staged;
        DiscardStaged(staged);
        return null;
    }

    public void DiscardStaged(string? stagedPath)
    {
        if (stagedPath is null || !File.Exists(stagedPath)) return;
        Try("A staged copy could not be removed.", () => File.Delete(stagedPath));
    }

    /// <summary>Moves a staged file into the history as state <paramref name="seq"/>.</summary>
    public bool AdoptState(string stagedPath, int seq, string key)
    {
        if (!File.Exists(stagedPath)) return false;
        lock (_gate)
        {
            return Try("A kept state of the document could not be stored.", () =>
            {
                Directory.CreateDirectory(DirectoryFor(key));
                File.Move(stagedPath, StatePath(seq, key), overwrite: true);
            });
        }
    }

    /// <summary>Removes every file of the history that is neither its manifest nor a committed state.</summary>
    public void RemoveStrayFiles(string key, IEnumerable<int> committed)
    {
        var dir = DirectoryFor(key);
        if (!Directory.Exists(dir)) return;
        var keep = committed.Select(seq => seq + StateExtension)
            .Append(ManifestName).Append(SessionLockName).ToHashSet(StringComparer.Ordinal);
        Try("Stray files of a document history could not be removed.", () =>
        {
            foreach (var file in Directory.GetFiles(dir))
                if (!keep.Contains(Path.GetFileName(file))) File.Delete(file);
        });
    }

    // ---- Histories

    public void RemoveHistory(string key)
    {
        var dir = DirectoryFor(key);
        lock (_gate)
        {
            if (Directory.Exists(dir))
                Try("A document history could not be removed.", () => Directory.Delete(dir, recursive: true));
        }
    }

    /// <summary>Moves a history under another key, replacing what was there.</summary>
    public bool MoveHistory(string from, string to)
    {
        if (from == to) return true;
        var source = DirectoryFor(from);
        if (!Directory.Exists(source)) return false;
        lock (_gate)
        {
            return Try("A document history could not follow its file.", () =>
            {
                var target = DirectoryFor(to);
                if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
                Directory.Move(source, target);
            });
        }
    }

    private IEnumerable<string> Keys()
    {
        if (!Directory.Exists(_root)) return [];
        try
        {
            return Directory.GetDirectories(_root).Select(Path.GetFileName)
                .Where(k => k is not null && k != StagingFolder).Select(k => k!).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Report("The document histories could not be listed.", ex);
            return [];
        }
    }

    private static long FolderBytes(string dir)
    {
        try
        {
            return new DirectoryInfo(dir).EnumerateFiles().Sum(f => f.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>The bytes on disk of every history but <paramref name="key"/>'s.</summary>
    public long TotalBytes(string key) =>
        Keys().Where(k => k != key).Sum(k => FolderBytes(DirectoryFor(k)));

    /// <summary>
    /// Removes other histories, least recently opened first and never one a window holds, until
    /// they and <paramref name="ownBytes"/> fit <see cref="Limits.BytesInAll"/>. Returns the bytes
    /// the others still use.
    /// </summary>
    public long MakeRoomInAll(string key, long ownBytes)
    {
        var others = Keys().Where(k => k != key)
            .Select(k => (Key: k, Bytes: FolderBytes(DirectoryFor(k)), Opened: ReadManifest(k)?.LastOpenedUnix ?? 0))
            .OrderBy(o => o.Opened).ToList();
        long total = others.Sum(o => o.Bytes);
        foreach (var other in others)
        {
            if (total + ownBytes <= Caps.BytesInAll) break;
            if (IsHeld(other.Key)) continue;
            RemoveHistory(other.Key);
            if (!Directory.Exists(DirectoryFor(other.Key))) total -= other.Bytes;
        }
        return total;
    }

    /// <summary>Removes every history kept for <paramref name="owner"/>.</summary>
    public void RemoveHistoriesOf(string owner)
    {
        var token = OwnerToken(owner);
        if (token is null) return;
        foreach (var key in Keys())
            if (ReadManifest(key)?.Owner == token) RemoveHistory(key);
    }

    /// <summary>
    /// Removes histories not opened within <paramref name="olderThan"/> (the store's keeping time
    /// when null), histories without a readable manifest, and leftover staged files.
    /// </summary>
    public void PruneStale(TimeSpan? olderThan)
    {
        long cutoff = NowUnix - (long)(olderThan ?? _keepFor).TotalSeconds;
        foreach (var key in Keys())
        {
            if (IsHeld(key)) continue;
            var manifest = ReadManifest(key);
            if (manifest is null || manifest.LastOpenedUnix < cutoff) RemoveHistory(key);
        }
        var staging = Path.Combine(_root, StagingFolder);
        if (Directory.Exists(staging))
            Try("Leftover staged copies could not be removed.", () =>
            {
                foreach (var file in Directory.GetFiles(staging))
                    if (File.GetLastWriteTimeUtc(file) < _clock().UtcDateTime - TimeSpan.FromDays(1)) File.Delete(file);
            });
    }

    // ---- Provisional sessions

    /// <summary>
    /// Holds a provisional history for this window: an exclusively opened lock file, released by
    /// disposing it. Null when the hold could not be taken.
    /// </summary>
    public IDisposable? HoldSession(string key)
    {
        try
        {
            Directory.CreateDirectory(DirectoryFor(key));
            return new FileStream(Path.Combine(DirectoryFor(key), SessionLockName), FileMode.OpenOrCreate,
                                  FileAccess.ReadWrite, FileShare.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Report("A new document's history could not be held for this window.", ex);
            return null;
        }
    }

    private bool IsHeld(string key)
    {
        var lockPath = Path.Combine(DirectoryFor(key), SessionLockName);
        if (!File.Exists(lockPath)) return false;
        try
        {
            using var probe = new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>Removes the histories of new documents whose window no longer holds them (a crash or quit).</summary>
    public void RemoveProvisionalLeftovers()
    {
        foreach (var key in Keys())
            if (IsProvisional(key) && !IsHeld(key)) RemoveHistory(key);
    }
}
