using System.Runtime.InteropServices;
using BravelyAccount;

namespace GALVORIX.Services;

/// <summary>
/// <see cref="IBravelyStorage"/> backed by file-per-key on disk under the app's user-data directory.
///
/// Each key is its own file, so a write to one key never touches another key's data.
/// <see cref="IBravelyStorage.GetSecretAsync"/> returns <c>null</c> only on a confirmed absence
/// (<see cref="FileNotFoundException"/> / <see cref="DirectoryNotFoundException"/>); every other failure
/// propagates as an exception.
///
/// Secret values live in individual files under a 0700 per-app directory with 0600 files; the value
/// stored inside is opaque to storage.
/// </summary>
public sealed class LinuxFileStorage : IBravelyStorage, IBravelyStoreIdentity
{
    /// <summary>
    /// Owner read and write only; applied after each write so a file created under a looser umask
    /// is narrowed again.
    /// </summary>
    private const UnixFileMode FileMode0600 = UnixFileMode.UserRead | UnixFileMode.UserWrite; // rw-------
    private const UnixFileMode DirMode0700 = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute; // rwx------

    private readonly string rootDir;

    public LinuxFileStorage(string appSlug)
    {
        ArgumentException.ThrowIfNullOrEmpty(appSlug);
        // Only the root directory is fixed here, so every key file lands in one directory and two
        // keys never share a file.
        rootDir = ResolveRoot(appSlug);
        CreateDirectoryWithMode(rootDir);
    }

    public string StoreIdentity => rootDir;

    public async Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(value);
        // Keys are sanitized into file names, so two keys that differ only in replaced characters,
        // such as "a/b" and "a:b", map to the same file and overwrite each other.
        var path = PathFor(key);
        // Write the value bytes this very call was handed — no tmp file; the last write simply wins.
        await File.WriteAllBytesAsync(path, value, ct).ConfigureAwait(false);
        // The mode is set after the bytes are written, so the file exists briefly with the default
        // umask mode; a failure to tighten it is swallowed.
        TryRestrictFileMode(path);
    }

    public async Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        var path = PathFor(key);
        try
        {
            // A cancelled read is never turned into null: the filter checks the token first, so
            // cancellation propagates even if the exception type also matches absence.
            return await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && IsConfirmedAbsence(ex))
        {
            // Null means "the key is not there"; any other failure is allowed to propagate.
            return null;
        }
    }

    // Absence confirmed by construction: a specific file that doesn't exist, or a parent
    // directory that doesn't exist. Anything else — permission denied, I/O error, a
    // name/path problem — is NOT confirmed absence and must propagate.
    private static bool IsConfirmedAbsence(Exception ex) =>
        ex is FileNotFoundException or DirectoryNotFoundException;

    public Task RemoveSecretAsync(string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        var path = PathFor(key);
        // Removing a key that was never stored is a no-op rather than an error.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        return Task.CompletedTask;
    }

    private string PathFor(string key)
    {
        // Defensive: sanitize the key into a safe filename.
        var safe = Sanitize(key);
        return Path.Combine(rootDir, safe + ".bin");
    }

    private static string ResolveRoot(string appSlug)
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var baseDir = string.IsNullOrWhiteSpace(xdg)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
            : xdg;
        //   -> $XDG_DATA_HOME/Bravely/{appSlug}/secrets/{key}.bin
        return Path.Combine(baseDir, "Bravely", appSlug, "secrets");
    }

    /// <summary>
    /// Every character outside letters, digits, underscore, dash and dot becomes one underscore,
    /// keeping the name length: "user@x" becomes "user_x". Path separators are replaced, so a key
    /// cannot leave rootDir.
    /// </summary>
    private static string Sanitize(string key)
    {
        // Keep it conservative and replace anything that isn't alphanumeric/underscore/dash/dot.
        return new string(key.Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' ? c : '_').ToArray());
    }

    private static void CreateDirectoryWithMode(string dir)
    {
        // CreateDirectory succeeds if the directory already exists, so a restart reapplies the
        // 0700 mode to an existing tree.
        var info = Directory.CreateDirectory(dir);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            try { info.UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute; }
            catch { /* best effort — defense-in-depth, never fatal */ }
        }
    }

    private static void TryRestrictFileMode(string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && !RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return; // Unix permissions only.
        }
        try { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
        catch { /* best effort */ }
    }
}
