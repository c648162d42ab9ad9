using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BravelyAccount;
using BravelyAccount.Diagnostics;
using GALVORIX.Gtk;
using GALVORIX.Services;
using GALVORIX.Services.Pdf.Fonts;
using GALVORIX.Services.Updates;
using GALVORIX.ViewModels;
using Gio;
using GLib;
using DiagnosticLogBuffer = GALVORIX.Services.DiagnosticLogBuffer;

namespace GALVORIX
{
    internal static class Program
    {
        private const string OpenFileActionName = "open-file";

        [STAThread]
        public static int Main(string[] args)
        {
            // Only Linux gets the working-folder check. If the current folder can't be read or is
            // gone, it falls back to HOME when that exists, otherwise to "/", so a folder that
            // exists is always set before GTK starts.
            if (OperatingSystem.IsLinux())
            {
                // A file manager may launch GALVORIX with a working folder that no longer exists, which leaves
                // native file dialogs on a vanished folder. Re-anchor cwd to a directory that exists before
                // any GTK interaction.
                string? cwd = null;
                try { cwd = Directory.GetCurrentDirectory(); } catch { /* unreadable cwd — treat as gone */ }
                if (cwd == null || !Directory.Exists(cwd))
                {
                    var home = Environment.GetEnvironmentVariable("HOME");
                    Directory.SetCurrentDirectory(
                        !string.IsNullOrEmpty(home) && Directory.Exists(home) ? home : "/");
                }
            }

            // Crash-report capture first, so a crash anywhere in startup is captured.
            CrashCapture.InstallProcessHandlers();
            CrashCapture.InstallDispatcherHandler();
            CrashCapture.InstallGLibHandler();

            // Must run before any UI init: the update provider handles its own startup callbacks.
            UpdateProviderRegistry.HandleStartup(args);
            BravelyNotoFontResolver.EnsureRegistered();
            // Desktop-environment plumbing for the taskbar icon and Open With.
            _ = LinuxDesktopIntegration.EnsureRegisteredAsync();

            // Single-instance handoff: if another GALVORIX already owns the application name, the path is
            // forwarded to it; otherwise this process builds the UI.
            string? openArg = PickOpenArg(args);
            // The application id is the name the single-instance check uses. Two processes only
            // find each other if they share this exact id.
            var app = global::Gtk.Application.New("dev.bravely.galvorix", ApplicationFlags.FlagsNone);

            // Register the action for plain-string paths BEFORE Register(), so a running primary can
            // receive the forwarded path through it.
            var openFileAction = SimpleAction.New(OpenFileActionName, GLib.VariantType.New("s")!);
            app.AddAction(openFileAction);

            // Forwarding is tried only when an argument was picked. With no file, this process
            // goes straight to Run and activates normally.
            if (openArg != null)
            {
                ForwardToRunningInstance(app, openArg);
            }

            // Marshal account-library callbacks onto the GLib main loop.
            BravelyAccountGtk.UiDispatcher.Initialize(static action =>
                GLib.Functions.IdleAdd(200, () => { action(); return false; }));

            MainWindow? shell = null;
            var forwardedFiles = new ForwardedFiles();

            // Primary-side receiver for the handed-off path.
            openFileAction.OnActivate += (sender, a) => forwardedFiles.Arrived(a.Parameter?.GetString(out _));

            // Activate can fire more than once in the primary, for example when a forwarded file
            // arrives. The ForwardedFiles check keeps a second window and a second session from
            // being built.
            app.OnActivate += (_, _) =>
            {
                // An activation already handled by the forwarded-file logic builds no further UI.
                if (forwardedFiles.Activated())
                    return;
                // Capture stderr into the diagnostic log's session section. Begun only in the activated process,
                // so a forwarding proxy never owns the session.
                StderrCapture.Begin(DiagnosticPaths.LogsDirectory, Environment.ProcessId);
                SessionTrail.BeginSession(DiagnosticPaths.LogsDirectory, Constants.Version, Environment.ProcessId, SessionTrail.IsRunningGalvorix);
                AppDomain.CurrentDomain.ProcessExit += (_, _) => SessionTrail.EndSession();
                // Off the UI thread, so the window appears without waiting for the firehose init.
                _ = Task.Run(InitErrorFirehoseAsync);
                // Purge leftovers of the provisional history codepath.
                PdfViewerViewModel.RemoveProvisionalHistoryLeftovers();

                var mainVm = new MainWindowViewModel();
                shell = new MainWindow(app, mainVm);
                // This passes the launch argument and the open callback once the view model
                // exists. Paths that arrived earlier can be handled from here on.
                forwardedFiles.Ready(openArg, mainVm.OpenExternalFile, () => shell?.PresentFrontDocumentWindow());
                shell.Present();
                // InitializeAsync is not awaited, so the window shows before the view model
                // finishes loading.
                mainVm.InitializeAsync();
            };

            // Run blocks until the app quits. EndSession runs here and on ProcessExit, so the
            // session is closed on both a normal return and a process exit.
            int exit = app.RunWithSynchronizationContext(null);
            SessionTrail.EndSession();
            return exit;
        }

        /// <summary>
        /// Registers with the session bus and, when another instance is primary, hands it the full path
        /// through the <see cref="OpenFileActionName"/> action.
        /// </summary>
        private static void ForwardToRunningInstance(Gio.Application app, string path)
        {
            try
            {
                // The action is sent only when registration succeeds and another process is
                // primary. Otherwise this process keeps going and opens the file itself.
                if (app.Register(null) && app.GetIsRemote())
                    app.ActivateAction(OpenFileActionName, GLib.Variant.NewString(Path.GetFullPath(path)));
            }
            catch (Exception ex)
            {
                // Fall through to a local UI rather than ignoring the request.
                DiagnosticLogBuffer.Shared.Warn("App", "Forwarding an Open-With file to the running GALVORIX failed", ex);
            }
        }

        /// <summary>
        /// First argument worth opening — skips flags. Prefers a file that really is a PDF (magic check); the
        /// first <c>.pdf</c>-suffixed name is kept only as the fallback when nothing passes the check.
        /// </summary>
        private static string? PickOpenArg(string[] args)
        {
            // Order of preference: the first existing file that passes the magic check, then the
            // first argument ending in ".pdf". Flags and empty arguments are skipped. With
            // neither, the result is null and the app opens with no document.
            if (args == null)
                return null;

            string? suffixFallback = null;
            foreach (var arg in args)
            {
                if (string.IsNullOrEmpty(arg) || arg.StartsWith('-'))
                    continue;
                try
                {
                    if (!System.IO.File.Exists(arg))
                    {
                        if (suffixFallback == null && arg.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                            suffixFallback = arg;
                        continue;
                    }
                    if (LooksLikePdf(arg))
                        return arg;
                    if (suffixFallback == null && arg.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        suffixFallback = arg;
                }
                catch
                {
                    // An argument that throws while being checked still counts as a ".pdf"-suffix
                    // fallback, so an odd path can still reach the viewer.
                    if (suffixFallback == null && arg.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        suffixFallback = arg;
                }
            }
            return suffixFallback;
        }

        /// <summary>Bring the error firehose up and bridge the local diagnostic log into it.</summary>
        private static async Task InitErrorFirehoseAsync()
        {
            try
            {
                var storage = new LinuxFileStorage("galvorix");
                var installId = await BravelyInstallMetrics.GetOrCreateInstallIdAsync(storage).ConfigureAwait(false);
                await ErrorFirehoseClient.InitializeSharedAsync(storage, installId, "galvorix", "linux",
                    Constants.Version, System.Runtime.InteropServices.RuntimeInformation.OSDescription);
                try
                {
                    // The geo probe gives up after 6 seconds. A timeout is handled by the same
                    // non-EU fallback as any other probe failure.
                    using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                    var result = await new GeoProbeClient().ProbeAsync(probeCts.Token);
                    await ErrorFirehoseClient.Shared.Consent.ResolveRegionAsync(result);
                }
                catch (Exception geoEx)
                {
                    // Fail closed to non-EU without a network call.
                    try { await ErrorFirehoseClient.Shared.Consent.ResolveRegionAsync(new GeoResult(string.Empty, false)); } catch { }
                    DiagnosticLogBuffer.Shared.Warn("App", "Error firehose geo probe failed (non-fatal; defaulting to non-EU)", geoEx);
                }
                // The bridge is installed only after the firehose and its region are set up. Until
                // then, local log entries are not forwarded.
                DiagnosticLogBuffer.FirehoseBridge = (level, cat, msg, ex) =>
                {
                    try
                    {
                        var buf = BravelyAccount.Diagnostics.DiagnosticLogBuffer.Shared;
                        if (level == "warn") buf.Warn(cat, msg, ex);
                        else buf.Error(cat, msg, ex);
                    }
                    catch { /* firehose must never crash the app */ }
                };
            }
            catch (Exception fireEx)
            {
                DiagnosticLogBuffer.Shared.Warn("App", "ErrorFirehoseClient init failed (non-fatal)", fireEx);
            }
            finally
            {
                // Must still run when the firehose init above fails, else a previous crash would never be reported.
                SessionTrail.EmitPreviousSessionReport();
            }
        }

        /// <summary>Cheap "%PDF-" sniff with a 5-byte read (shorter files fail).</summary>
        private static bool LooksLikePdf(string path)
        {
            try
            {
                using var fs = System.IO.File.OpenRead(path);
                Span<byte> sniff = stackalloc byte[5];
                // A file shorter than 5 bytes fails the check, because Read returns fewer bytes
                // than asked.
                return fs.Read(sniff) == 5 &&
                       sniff[0] == (byte)'%' && sniff[1] == (byte)'P' &&
                       sniff[2] == (byte)'D' && sniff[3] == (byte)'F' && sniff[4] == (byte)'-';
            }
            catch
            {
                return false;
            }
        }
    }
}
