using System;
using System.IO;
using System.Reflection;

namespace GALVORIX;

/// <summary>
/// App-wide constants: the version this build reports and the per-user configuration folder
/// ($XDG_CONFIG_HOME/GALVORIX, or ~/.config/GALVORIX) that settings, recents, signatures and
/// onboarding state are kept in.
/// </summary>
internal static class Constants
{
    /// <summary>The build's version, e.g. "1.4.2", without any "+commit" suffix.</summary>
    public static readonly string Version = ReadVersion();

    public static string ConfigDir
    {
        get
        {
            // A blank XDG_CONFIG_HOME falls back to ~/.config, as the XDG spec prescribes.
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var configHome = string.IsNullOrWhiteSpace(xdg)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
                : xdg;
            return Path.Combine(configHome, "GALVORIX");
        }
    }

    private static string ReadVersion()
    {
        var assembly = typeof(Constants).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            int plus = informational.IndexOf('+');
            return plus < 0 ? informational : informational[..plus];
        }
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
