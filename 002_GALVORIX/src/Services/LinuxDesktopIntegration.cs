using System.Diagnostics;

namespace GALVORIX.Services;

/// <summary>
/// On Linux, make GALVORIX an ordinary PDF application: put a desktop entry
/// where the launcher can see them, so right-clicking a PDF offers GALVORIX
/// and double-clicking opens in it.
/// </summary>
/// <remarks>
///   Runs at launch, because launch always knows the running copy's current
///   location, so the entry's <c>Exec=</c> stays in step with it.
/// </remarks>
public static class LinuxDesktopIntegration
{
    /// <summary>
    /// This name is the desktop ID that xdg-mime reports, and it is what IsOurDesktopId compares
    /// against, so renaming the file changes how the default is detected.
    /// </summary>
    private const string DesktopFileName = "dev.bravely.galvorix.desktop";
    private const string PdfMime = "application/pdf";
    private const string MimeAppsFileName = "mimeapps.list";
    internal const string DefaultApplicationsSection = "[Default Applications]";
    private const int ProcessTimeoutMs = 5000;

    public static Task EnsureRegisteredAsync() =>
        !OperatingSystem.IsLinux()
            ? Task.CompletedTask
            : Task.Run(() =>
            {
                // Registration is best-effort at launch, so any failure is swallowed and never
                // reaches startup.
                try { Register(); } catch { }
            });

    /// <summary>The verdict the Preferences row renders. Unavailable off Linux.</summary>
    public static Task<DefaultPdfAppStatus> QueryDefaultPdfAppAsync() =>
        !OperatingSystem.IsLinux()
            ? Task.FromResult(DefaultPdfAppStatus.Unavailable)
            : Task.Run(() => QueryDefaultPdfApp(RunProcess, UserMimeApps()));

    /// <summary>
    /// Try to claim application/pdf for GALVORIX, then answer the query again.
    /// </summary>
    public static Task<DefaultPdfAppStatus> MakeDefaultPdfAppAsync() =>
        !OperatingSystem.IsLinux()
            ? Task.FromResult(DefaultPdfAppStatus.Unavailable)
            : Task.Run(() => MakeDefaultPdfApp(RunProcess, EnsureDesktopEntry, UserMimeApps()));

    // ----- registration ---------------------------------------------------

    private static void Register() => EnsureDesktopEntry();

    private static readonly string[] SystemApplicationsDirs =
        ["/usr/share/applications", "/usr/local/share/applications"];

    private static void EnsureDesktopEntry()
    {
        // A package-managed install owns its own desktop entry. Shadowing it at
        // user level would leave stale entries around if the user later removes
        // the package.
        if (IsDebManagedInstall()) return;

        var dir = ApplicationsDir();
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, DesktopFileName);
        var wanted = BuildDesktopEntry(LauncherExec());

        // Rewrite only when the content differs, so that repeated launches leave the file and its
        // timestamp alone.
        if (!File.Exists(path) || !string.Equals(SafeReadAll(path), wanted, StringComparison.Ordinal))
        {
            // Write through a temp file so a reader never sees half an entry.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, wanted);
            // The move replaces the old entry in one step. Any stale .tmp file left from an
            // earlier crash is overwritten by the next write.
            File.Move(tmp, path, overwrite: true);
        }

        // Refresh the per-user MIME cache. Best-effort.
        RunProcess("update-desktop-database", [dir]);
    }

    // ----- default-app status ---------------------------------------------

    /// <summary>Runs an external program; null when it could not be run or timed out.</summary>
    internal delegate ProcessOutcome? ProcessRunner(
        string fileName, IReadOnlyList<string> arguments);

    internal static DefaultPdfAppStatus QueryDefaultPdfApp(
        ProcessRunner run, MimeAppsFile? mimeApps = null)
    {
        // Prefer xdg-mime: it consults every MIME source the desktop defines.
        // Fall back to reading the user's mimeapps.list when it cannot run.
        ProcessOutcome? xdg;
        try
        {
            // A null result means xdg-mime could not run or timed out. A non-null result is
            // trusted even when the exit code is non-zero.
            xdg = run("xdg-mime", ["query", "default", PdfMime]);
        }
        catch
        {
            xdg = null;
        }

        // Any output at all, including empty output, counts as xdg-mime's answer, and the file
        // fallback is skipped.
        if (xdg is { } outcome)
            return IsOurDesktopId(outcome.StandardOutput) ? DefaultPdfAppStatus.IsDefault : DefaultPdfAppStatus.NotDefault;

        // An empty string, meaning the file is absent, still returns NotDefault. Only an
        // unreadable or unlocatable file returns Unavailable.
        string? fileText = ReadMimeApps(mimeApps);
        if (fileText is null)
            return DefaultPdfAppStatus.Unavailable;

        return IsOurDesktopId(ReadDefaultId(fileText, PdfMime)) ? DefaultPdfAppStatus.IsDefault : DefaultPdfAppStatus.NotDefault;
    }

    /// <summary>Whether a handler listing names GALVORIX's desktop entry first.</summary>
    internal static bool IsOurDesktopId(string? output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return false;
        // Both xdg-mime output and mimeapps.list values may list several IDs separated by
        // semicolons. Only the first one is the default.
        var first = output
            .Split(['\n', '\r', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();
        return string.Equals(first, DesktopFileName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Register the desktop entry, ask xdg-mime to make it the PDF default and,
    /// if that did not take, write the default into the user's mimeapps.list.
    /// </summary>
    internal static DefaultPdfAppStatus MakeDefaultPdfApp(
        ProcessRunner run, Action ensureDesktopEntry, MimeAppsFile? mimeApps = null)
    {
        // The entry must exist before xdg-mime can point the type at it. A failure here is ignored
        // so the later steps still run.
        try { ensureDesktopEntry(); } catch { }

        try { run("xdg-mime", ["default", DesktopFileName, PdfMime]); } catch { }

        var status = QueryDefaultPdfApp(run, mimeApps);
        if (status == DefaultPdfAppStatus.IsDefault)
            return status;

        // Fall back to editing mimeapps.list directly, then query again so the status reflects
        // what the system now reports.
        if (WriteDefaultToMimeApps(mimeApps))
            return QueryDefaultPdfApp(run, mimeApps);

        return status;
    }

    private static string? ReadMimeApps(MimeAppsFile? mimeApps)
    {
        if (mimeApps is null)
            return null;
        try
        {
            return mimeApps.Read();
        }
        catch
        {
            return null;
        }
    }

    private static bool WriteDefaultToMimeApps(MimeAppsFile? mimeApps)
    {
        if (mimeApps is null)
            return false;
        string? fileText = ReadMimeApps(mimeApps);
        if (fileText is null)
            return false;
        try
        {
            return mimeApps.Write(SetDefaultId(fileText, PdfMime, DesktopFileName));
        }
        catch
        {
            return false;
        }
    }

    private static bool IsDebManagedInstall()
    {
        string? appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return IsDebManagedInstall(appImage, localAppData, SystemApplicationsDirs);
    }

    internal static bool IsDebManagedInstall(
        string? appImageEnv, string localAppDataDir, IEnumerable<string> systemAppDirs)
    {
        if (!string.IsNullOrWhiteSpace(appImageEnv))
        {
            // An AppImage at this managed path is treated as package-owned, so no user-level entry
            // is written for it.
            string managed = Path.Combine(localAppDataDir, "galvorix", "GALVORIX.AppImage");
            try
            {
                // GetFullPath normalises both paths before comparing. A malformed APPIMAGE value
                // makes it throw ArgumentException, and that falls through to the directory check.
                if (string.Equals(Path.GetFullPath(appImageEnv), Path.GetFullPath(managed), StringComparison.Ordinal))
                    return true;
            }
            catch (ArgumentException)
            {
            }
        }

        // A system-wide entry with the same file name means a package already provides the
        // launcher.
        return systemAppDirs.Any(dir => File.Exists(Path.Combine(dir, DesktopFileName)));
    }

    /// <summary>
    /// The handler named for <paramref name="mime"/> in the file's
    /// [Default Applications] section, or null.
    /// </summary>
    internal static string? ReadDefaultId(string? fileText, string mime)
    {
        if (string.IsNullOrEmpty(fileText))
            return null;

        // Only the [Default Applications] section names the default. A
        // [Added Associations] entry, a comment, or an unrelated section using
        // the same type name must not be read as one.
        bool inDefaults = false;
        foreach (var raw in fileText.Split('\n'))
        {
            var line = raw.Trim();
            // A line starting with a section header switches the state. Entries before any header
            // are never read.
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[')
            {
                inDefaults = string.Equals(line, DefaultApplicationsSection, StringComparison.Ordinal);
                continue;
            }
            if (!inDefaults) continue;

            var eq = line.IndexOf('=');
            // An eq value of 0 means the key is empty, and -1 means the line has no '=' at all.
            // Both are skipped.
            if (eq <= 0) continue;
            if (!string.Equals(line[..eq].Trim(), mime, StringComparison.Ordinal)) continue;

            return line[(eq + 1)..].Trim();
        }
        return null;
    }

    /// <summary>
    /// The file's text after <paramref name="desktopId"/> has been set as
    /// <paramref name="mime"/>'s default: an existing line for the type is
    /// replaced, otherwise one is added to [Default Applications], which is
    /// created at the end when missing.
    /// </summary>
    internal static string SetDefaultId(string? fileText, string mime, string desktopId)
    {
        string entry = mime + "=" + desktopId;
        var lines = new List<string>((fileText ?? string.Empty).Split('\n'));
        // Dropping the trailing empty element from the final newline keeps JoinLines from adding a
        // second blank line.
        if (lines.Count > 0 && lines[^1].Length == 0)
            lines.RemoveAt(lines.Count - 1);

        int header = lines.FindIndex(l => string.Equals(l.Trim(), DefaultApplicationsSection, StringComparison.Ordinal));
        if (header < 0)
        {
            // Separate the new section from existing content with one blank line. Empty input gets
            // no leading blank line.
            if (lines.Count > 0 && lines[^1].Trim().Length > 0)
                lines.Add(string.Empty);
            lines.Add(DefaultApplicationsSection);
            lines.Add(entry);
            return JoinLines(lines);
        }

        int end = lines.Count;
        for (int i = header + 1; i < lines.Count; i++)
        {
            // The section ends at the next header, or at the end of the file if no header follows.
            if (lines[i].TrimStart().StartsWith("[", StringComparison.Ordinal))
            {
                end = i;
                break;
            }
        }

        for (int i = header + 1; i < end; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            int eq = line.IndexOf('=');
            if (eq > 0 && string.Equals(line[..eq].Trim(), mime, StringComparison.Ordinal))
            {
                // Only the first matching key is replaced, and it loses its original indentation
                // and any handlers listed after it.
                lines[i] = entry;
                return JoinLines(lines);
            }
        }

        // Add after the section's last non-blank line.
        int insertAt = end;
        // Back up over trailing blank lines so the new key joins the section's block instead of
        // following the gap before the next header.
        while (insertAt > header + 1 && lines[insertAt - 1].Trim().Length == 0)
            insertAt--;
        lines.Insert(insertAt, entry);
        return JoinLines(lines);
    }

    private static MimeAppsFile UserMimeApps() =>
        new(ReadUserMimeApps, WriteUserMimeApps);

    private static string ConfigHome()
    {
        string? configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (!string.IsNullOrWhiteSpace(configHome))
            return configHome;
        return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    }

    private static string? ReadUserMimeApps()
    {
        try
        {
            string dir = ConfigHome();
            if (string.IsNullOrEmpty(dir))
                return null;
            string path = Path.Combine(dir, MimeAppsFileName);
            // A missing file reads as empty text rather than null, so SetDefaultId can create it
            // from nothing.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
        catch
        {
            return null;
        }
    }

    private static bool WriteUserMimeApps(string contents)
    {
        try
        {
            string dir = ConfigHome();
            if (string.IsNullOrEmpty(dir))
                return false;
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, MimeAppsFileName);
            // Write through a temp file so a reader never sees half a file.
            string tmp = path + ".galvorix.tmp";
            File.WriteAllText(tmp, contents);
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string ApplicationsDir()
    {
        string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        string root = !string.IsNullOrWhiteSpace(dataHome)
            ? dataHome
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "applications");
    }

    private static string LauncherExec()
    {
        string? appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        string path = string.IsNullOrWhiteSpace(appImage)
            ? Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "GALVORIX"
            : appImage;
        // The path is quoted so that spaces survive. %f passes a single file to the program.
        return "\"" + path + "\" %f";
    }

    private static string BuildDesktopEntry(string exec) =>
        "[Desktop Entry]\n" +
        "Type=Application\n" +
        "Name=GALVORIX\n" +
        "GenericName=PDF Editor\n" +
        "Comment=Edit, sign, and send PDFs for signature\n" +
        "Exec=" + exec + "\n" +
        "Icon=dev.bravely.galvorix\n" +
        "Terminal=false\n" +
        "Categories=Office;Utility;\n" +
        "MimeType=application/pdf;\n" +
        "StartupNotify=true\n" +
        "StartupWMClass=GALVORIX\n";

    private static ProcessOutcome? RunProcess(string fileName, IReadOnlyList<string> arguments)
    {
        Process? process;
        try
        {
            var startInfo = new ProcessStartInfo(fileName)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var argument in arguments)
                startInfo.ArgumentList.Add(argument);
            process = Process.Start(startInfo);
        }
        catch
        {
            return null;
        }

        if (process is null)
            return null;

        using (process)
        {
            try
            {
                var stdout = process.StandardOutput.ReadToEndAsync();
                // Stderr is drained but discarded, so that a full pipe cannot block the child
                // process before the timeout.
                _ = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(ProcessTimeoutMs))
                {
                    // A process that times out is killed together with its children, and the call
                    // reports null as if it had never run.
                    try { process.Kill(entireProcessTree: true); } catch { }
                    return null;
                }
                // Stdout is given one extra second to finish after exit. If it does not, the
                // result is empty output instead of blocking.
                return new ProcessOutcome(process.ExitCode, stdout.Wait(1000) ? stdout.Result : string.Empty);
            }
            catch
            {
                return null;
            }
        }
    }

    private static string SafeReadAll(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch
        {
            // An unreadable entry reads as empty, which never equals the wanted text, so the entry
            // is rewritten.
            return string.Empty;
        }
    }

    internal static string JoinLines(List<string> lines) =>
        string.Join("\n", lines) + "\n";

    internal readonly record struct ProcessOutcome(int ExitCode, string StandardOutput);

    internal sealed record MimeAppsFile(Func<string?> Read, Func<string, bool> Write);
}
