using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALVORIX.Services;

/// <summary>
/// One document the user has opened before.
/// </summary>
/// <param name="Path">
/// Absolute, because the app can be launched from any working directory, and a relative entry from
/// one launch would be wrong in the next.
/// </param>
/// <param name="OpenedAt">
/// When it was last <b>opened</b>, not saved.
/// </param>
public sealed record RecentDocument(string Path, DateTimeOffset OpenedAt)
{
    /// <summary>The name the Home tile and menu show, without the folder.</summary>
    public string FileName => System.IO.Path.GetFileName(Path);
}

/// <summary>
/// The recent-documents list, kept as a small JSON file of absolute paths, most recent first.
///
/// <para>
/// Only files that currently exist are offered by <see cref="Visible"/>, so an entry whose file has
/// gone away is simply not rendered.
/// </para>
/// </summary>
public sealed class RecentDocuments
{
    /// <summary>How many entries are remembered.</summary>
    public const int StoredLimit = 20;

    /// <summary>How many a surface <i>shows</i>.</summary>
    public const int HomeLimit = 8;

    private readonly string _filePath;

    // Loaded on first use and kept for the session.
    private List<RecentDocument>? _entries;
    private readonly object _gate = new();

    public RecentDocuments(string filePath) => _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));

    public static RecentDocuments CreateDefault()
        => new(System.IO.Path.Combine(Constants.ConfigDir, "recents.json"));

    /// <summary>
    /// Raised when the list changes, so the Home tile and the File-menu submenu can refresh.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Whether a request source means a document has been opened and should be recorded.
    /// </summary>
    public static bool IsRecordableOpenSource(string? source)
        => source is "file_picker" or "os_open_with" or "recent" or "file_drop";

    /// <summary>The whole list, most recent first, with anything whose file is gone still included.</summary>
    public IReadOnlyList<RecentDocument> All
    {
        get
        {
            lock (_gate)
            {
                // A copy is returned so callers never see later edits made under the lock.
                return Entries().ToArray();
            }
        }
    }

    /// <summary>
    /// Records an opened document at the top of the list.
    ///
    /// <para>
    /// Reopening an old file moves it up, and opening the file that is already first re-dates it
    /// without duplicating it.
    /// </para>
    /// </summary>
    /// <param name="at">Defaults to now. Injectable so ordering is deterministic in tests.</param>
    public void Record(string path, DateTimeOffset? at = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Normalised before the lock; GetFullPath touches no shared state.
        string key = Key(path);
        lock (_gate)
        {
            List<RecentDocument> list = Entries();
            // The comparison is ordinal, so paths that differ only in letter case are kept as
            // separate entries.
            list.RemoveAll(e => string.Equals(e.Path, key, StringComparison.Ordinal));
            list.Insert(0, new RecentDocument(key, at ?? DateTimeOffset.UtcNow));

            if (list.Count > StoredLimit)
            {
                // Only the oldest entries beyond StoredLimit are cut; the new entry is always at
                // index 0.
                list.RemoveRange(StoredLimit, list.Count - StoredLimit);
            }

            Save(list);
        }

        // Raised after the lock is released, so a handler that reads All or Visible runs with no
        // lock held.
        Changed?.Invoke();
    }

    /// <summary>
    /// Removes one entry without touching the file itself.
    /// </summary>
    public bool Remove(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string key = Key(path);
        bool removed;
        lock (_gate)
        {
            List<RecentDocument> list = Entries();
            removed = list.RemoveAll(e => string.Equals(e.Path, key, StringComparison.Ordinal)) > 0;
            if (removed)
            {
                Save(list);
            }
        }

        if (removed)
        {
            Changed?.Invoke();
        }

        return removed;
    }

    /// <summary>Clears the list.</summary>
    public void Clear()
    {
        bool had;
        lock (_gate)
        {
            List<RecentDocument> list = Entries();
            had = list.Count > 0;
            list.Clear();
            // The file is rewritten even when the list was already empty, which replaces any
            // corrupt file with an empty array.
            Save(list);
        }

        if (had)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The entries a surface may render: most recent first, existing files only, <paramref name="max"/> of them.
    /// </summary>
    /// <param name="fileExists">Injected so a test never has to create real files. Defaults to <c>File.Exists</c>.</param>
    public IReadOnlyList<RecentDocument> Visible(Func<string, bool>? fileExists = null, int max = HomeLimit)
    {
        if (fileExists == null)
        {
            fileExists = System.IO.File.Exists;
        }

        RecentDocument[] snapshot;
        lock (_gate)
        {
            snapshot = Entries().ToArray();
        }

        // A negative max is treated as 0 for capacity. Any max ≤ 0 returns an empty list.
        var shown = new List<RecentDocument>(Math.Min(Math.Max(max, 0), snapshot.Length));
        foreach (RecentDocument entry in snapshot)
        {
            // The check comes before the file probe, so no existence checks are made once max rows
            // are found.
            if (shown.Count >= max)
            {
                break;
            }

            // A filesystem can throw where a missing path merely returns false; one bad row must
            // not blank the whole tile.
            bool exists;
            try
            {
                exists = fileExists(entry.Path);
            }
            catch
            {
                exists = false;
            }

            if (exists)
            {
                shown.Add(entry);
            }
        }

        return shown;
    }

    /// <summary>
    /// Where the document lives, as a caption: the directory, with the user's own home collapsed to
    /// <c>~</c>. A path without a folder yields an empty string.
    /// </summary>
    /// <param name="home">Usually <c>$HOME</c>; injected so the function stays pure.</param>
    public static string DisplayFolder(string path, string? home)
    {
        string? folder = System.IO.Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(folder))
        {
            return string.Empty;
        }

        // A home of "/" would collapse every path, so it is not abbreviated.
        if (!string.IsNullOrEmpty(home) && home != "/")
        {
            // A trailing slash on home is dropped. Example: home "/home/u/" with folder
            // "/home/u/docs" gives "~/docs".
            string h = home.TrimEnd('/');
            if (string.Equals(folder, h, StringComparison.Ordinal))
            {
                return "~";
            }

            // The "/" suffix stops home "/home/u" from matching the folder "/home/ux".
            if (folder.StartsWith(h + "/", StringComparison.Ordinal))
            {
                return "~" + folder.Substring(h.Length);
            }
        }

        return folder;
    }

    /// <summary>
    /// The menu labels for a set of rows: the filename, qualified by folder only where two rows share
    /// a filename.
    /// </summary>
    public static IReadOnlyList<string> MenuTitles(
        IReadOnlyList<RecentDocument> rows, string? home)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (RecentDocument entry in rows)
        {
            // These counts are by bare filename, ordinal. "a.pdf" and "A.pdf" count as different
            // names.
            counts[entry.FileName] = counts.TryGetValue(entry.FileName, out int n) ? n + 1 : 1;
        }

        var titles = new List<string>(rows.Count);
        foreach (RecentDocument entry in rows)
        {
            // Example: two rows named x.pdf in ~/a and ~/b become "x.pdf · ~/a" and "x.pdf · ~/b".
            titles.Add(counts[entry.FileName] > 1
                ? entry.FileName + " · " + DisplayFolder(entry.Path, home)
                : entry.FileName);
        }

        return titles;
    }

    /// <summary>
    /// "2 hours ago" — coarse buckets rather than an exact time.
    /// </summary>
    public static string OpenedLabel(DateTimeOffset openedAt, DateTimeOffset now)
    {
        string Count(long n, string unit) => n == 1 ? $"1 {unit} ago" : $"{n} {unit}s ago";

        TimeSpan age = now - openedAt;
        // A negative age, where openedAt is after now, also falls here and reads "now".
        if (age < TimeSpan.FromSeconds(1))
        {
            return "now";
        }

        if (age < TimeSpan.FromMinutes(1))
        {
            // The casts truncate, so 59.9 seconds reads "59 seconds ago".
            return Count((long)age.TotalSeconds, "second");
        }

        if (age < TimeSpan.FromHours(1))
        {
            return Count((long)age.TotalMinutes, "minute");
        }

        if (age < TimeSpan.FromDays(1))
        {
            return Count((long)age.TotalHours, "hour");
        }

        // Days are truncated: 1 to 1.99 days is "yesterday", and 7 to 13 days is "last week".
        long days = (long)age.TotalDays;
        if (days == 1)
        {
            return "yesterday";
        }

        if (days < 7)
        {
            return Count(days, "day");
        }

        if (days < 14)
        {
            return "last week";
        }

        if (days < 30)
        {
            return Count(days / 7, "week");
        }

        // Months are 30-day blocks. 45 days gives 1, which is "last month". 364 days gives 12
        // months.
        long months = days / 30;
        if (days < 365)
        {
            return months > 1 ? Count(months, "month") : "last month";
        }

        // Years are 365-day blocks. 729 days is still "last year".
        long years = days / 365;
        return years == 1 ? "last year" : Count(years, "year");
    }

    /// <summary>
    /// One key form for one document.
    ///
    /// <para>
    /// <c>/home/u/x.pdf</c>, <c>/home/u//x.pdf</c> and <c>/home/u/./x.pdf</c> are three strings for
    /// the same file; normalising them keeps the list from showing that file three times.
    /// </para>
    /// </summary>
    internal static string Key(string path)
    {
        try
        {
            // Relative paths are resolved against the current directory. A path GetFullPath
            // rejects is kept as given.
            return System.IO.Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }

    /// <summary>The on-disk shape.</summary>
    internal static string Serialize(IEnumerable<RecentDocument> entries)
        => JsonSerializer.Serialize(
            entries.Select(e => new Entry { Path = e.Path, OpenedAt = e.OpenedAt }).ToArray(),
            JsonOptions);

    internal static List<RecentDocument> Deserialize(string json)
    {
        var result = new List<RecentDocument>();
        Entry[]? entries;
        try
        {
            // A JSON null yields null, which is handled below.
            entries = JsonSerializer.Deserialize<Entry[]>(json);
        }
        catch
        {
            return result;
        }

        if (entries == null)
        {
            return result;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Entry entry in entries)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Path))
            {
                continue;
            }

            // Normalised on the way in as well as on the way out: a file written by an older build,
            // or hand-edited, would otherwise reintroduce exactly the duplicates Key prevents.
            string key = Key(entry.Path);
            // The first occurrence wins. The file is stored most recent first, so that is the
            // newest entry.
            if (seen.Add(key))
            {
                result.Add(new RecentDocument(key, entry.OpenedAt));

                // The list is capped on load too, so an oversized file never yields more than
                // StoredLimit entries.
                if (result.Count >= StoredLimit)
                {
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The backing list, loaded on first touch and kept for the session.
    ///
    /// <para>
    /// A corrupt recents.json yields an empty list rather than an exception, and the next
    /// <see cref="Record"/> rewrites the file anyway.
    /// </para>
    /// </summary>
    private List<RecentDocument> Entries()
    {
        // The list is read from disk once per instance; later changes to the file by anything else
        // are not seen.
        if (_entries != null)
        {
            return _entries;
        }

        try
        {
            // A read failure, such as a permission error, falls to the catch and yields an empty
            // list.
            _entries = System.IO.File.Exists(_filePath)
                ? Deserialize(System.IO.File.ReadAllText(_filePath))
                : new List<RecentDocument>();
        }
        catch
        {
            _entries = new List<RecentDocument>();
        }

        return _entries;
    }

    private void Save(List<RecentDocument> list)
    {
        // Write to a temporary file, then move it over the original, so a crash mid-write does not
        // leave half a JSON array behind.
        try
        {
            string? dir = System.IO.Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The temporary file sits beside the target, so the move stays in the same directory.
            string tmp = _filePath + ".tmp";
            File.WriteAllText(tmp, Serialize(list));
            File.Move(tmp, _filePath, overwrite: true);
        }
        catch
        {
            // An unwritable config dir loses history for the session; it must not surface as an
            // error on a document the user has actually opened successfully.
        }
    }

    /// <summary>
    /// The output is indented so the file stays readable if edited by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private sealed class Entry
    {
        [JsonPropertyName("path")]
        public string? Path { get; set; }

        [JsonPropertyName("openedAt")]
        public DateTimeOffset OpenedAt { get; set; }
    }
}
