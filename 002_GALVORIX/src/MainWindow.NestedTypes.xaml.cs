/*
 * Waits for an activation signal and hands it to the UI thread, and declares the small enums and
 * Win32-shaped structs that MainWindow uses for tools, open sources and selection dragging. The
 * poll awaits the activation service off the UI thread, clears the in-flight flag whatever the
 * outcome, then dispatches handling back to the window.
 */
using Microsoft.Win32;
using PdfSharp.Pdf.IO;
using System;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using GALVORIX.Services.Bookmarks;
using GALVORIX.Services.Encryption;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Rendering;

namespace GALVORIX;

[SupportedOSPlatform("windows")]
public partial class MainWindow : Window
{
    private async System.Threading.Tasks.Task PollActivationPipeAsync(System.Threading.CancellationToken token)
    {
        bool ok;
        try
        {
            // ConfigureAwait(false) lets the continuation run on a pool thread, which is why the
            // handler below is marshalled through the Dispatcher.
            ok = await ActivationService.Instance.WaitForActivationAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }
        finally { System.Threading.Interlocked.Exchange(ref _activationInFlight, 0); }
        if (!ok) return;
        // LastArgs is read inside the lambda, so it is fetched on the UI thread when the callback
        // runs.
        await Dispatcher.InvokeAsync(() => HandleIncomingActivation(ActivationService.Instance.LastArgs));
    }

    private enum AnnotationTool
    {
        Browse = 0,
        Highlight = 1,
        Ink = 2,
        Note = 3,
        EditText = 4,
    }

    /// <summary>
    /// Field order and types mirror the Win32 MONITORINFO layout.
    /// </summary>
    private struct MONITORINFO
    {
        public uint cbSize;
        public WinRect rcMonitor;
        public WinRect rcWork;
        public uint dwFlags;
    }

    private enum OpenSource
    {
        FilePicker = 0,
        OsOpenWith = 1,
        DragDrop = 2,
        Scan = 3,
        ImportPhotos = 4,
        Recovery = 5,
    }

    private enum SelDrag
    {
        None = 0,
        Move = 1,
        TopLeft = 2,
        TopRight = 3,
        BottomLeft = 4,
        BottomRight = 5,
    }

    private enum SelTarget
    {
        None = 0,
        Stamp = 1,
        Note = 2,
        Field = 3,
    }

    private struct WinRect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
