/*
 * Checks that building and initializing the shell starts work no test triggers directly: a launch
 * with a pending-update marker records the first open and removes the marker, and a saved
 * verbose-diagnostics switch sets the shared log buffer to Debug. Each test gets a fresh settings
 * home first.
 */
using BravelyAccount.Onboarding;
using System.Text.Json;
using GALVORIX.Services;
using GALVORIX.ViewModels;
using Xunit;
using static GALVORIX.Tests.TestFiles;

namespace GALVORIX.Tests;

/// <summary>Parts the program sets out that only work once something starts them or hands them on.</summary>
[Collection(nameof(ShellTests))]
public class WiringTests
{
    public WiringTests()
    {
        NewUserHome("galvorix-wiring-");
    }

    [Fact]
    public async Task TheLaunchMarksTheFirstOpenAndReportsAnUpdateThatLanded()
    {
        var marker = Path.Combine(Constants.ConfigDir, "pending-update.json");
        Directory.CreateDirectory(Constants.ConfigDir);
        await File.WriteAllTextAsync(marker, JsonSerializer.Serialize(new { FromVersion = "0.0.1", ToVersion = Constants.Version }));

        var shell = new MainWindowViewModel();
        await shell.InitializeAsync();

        // Polls every 50 ms, up to 200 tries (about 10 s), because the first-open mark may be
        // written after InitializeAsync returns.
        await Until(() => SettingsStore.GetString(SettingsStore.InstallFirstOpenedAtKey) is not null);
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public void VerboseLoggingSwitchedOnInSettingsHoldsFromTheNextLaunch()
    {
        SettingsStore.SetBool(SettingsStore.VerboseDiagnosticsKey, true);
        SettingsStore.SetString(SettingsStore.VerboseDiagnosticsEnabledAtKey, DateTimeOffset.UtcNow.ToString("O"));
        // The log buffer is shared by every test in the process, so its level is put back to Info
        // even when the assert fails.
        try
        {
            _ = new MainWindowViewModel();
            Assert.Equal(BravelyLogLevel.Debug, DiagnosticLogBuffer.Shared.MinLevel);
        }
        finally { DiagnosticLogBuffer.Shared.MinLevel = BravelyLogLevel.Info; }
    }
}
