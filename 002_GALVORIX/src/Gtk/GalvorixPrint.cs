using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using Gtk;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unit = Gtk.Unit;
namespace GALVORIX.Gtk;

/// <summary>
/// The print dialog: GTK's <see cref="PrintOperation"/>. Each page renders on a background task with deferred drawing, then paints on the UI thread.
/// </summary>
internal static class GalvorixPrint
{
	// Remembered across prints: the last setup seeds the next dialog.
	private static PrintSettings? _lastSettings;

	/// <summary>
	/// Each entry is removed in Settle or when Run throws.
	/// </summary>
	private static readonly HashSet<PrintOperation> Running = new();

	public static Task<PdfViewerViewModel.PrintOutcome> ShowAsync(Window parent, PdfViewerViewModel.PrintRequest request)
	{
		var done = new TaskCompletionSource<PdfViewerViewModel.PrintOutcome>();
		var sizes = PrintPages.PageSizes(request.Pdf);
		// With no pages there is nothing to print. The task fails at once, before any operation is
		// created or registered.
		if (sizes.Count == 0)
			return Task.FromResult(PdfViewerViewModel.PrintOutcome.Failed);

		var op = PrintOperation.New();
		// GTK only keeps the print job alive and fires DrawPage and Done while something references the PrintOperation.
		Running.Add(op);
		op.SetJobName(request.JobName);
		op.SetNPages(sizes.Count);
		// A stale current page is pulled into range. For example, page 5 in a 3-page document
		// becomes page 2.
		op.SetCurrentPage(Math.Clamp(request.CurrentPage, 0, sizes.Count - 1));
		op.SetUnit(Unit.Points);
		// The PDF page fits the printable area; its orientation is set in RequestPageSetup.
		op.SetUseFullPage(false);
		op.SetShowProgress(true);
		op.SetAllowAsync(true);
		op.SetEmbedPageSetup(true);
		// Without saved settings, the dialog opens with GTK's defaults.
		var saved = _lastSettings;
		if (saved is not null)
		{
			op.SetPrintSettings(saved);
		}

		op.OnRequestPageSetup += (_, args) =>
		{
			// Page numbers outside the document leave the setup unchanged.
			if (args.PageNr < 0 || args.PageNr >= sizes.Count) return;
			var (width, height) = sizes[args.PageNr];
			// The orientation only, the paper comes from the saved setup or the printer's default.
			var orientation = PrintPages.IsLandscape(width, height) ? PageOrientation.Landscape : PageOrientation.Portrait;
			if (args.Setup.GetOrientation() != orientation)
				args.Setup.SetOrientation(orientation);
		};

		op.OnDrawPage += (_, args) =>
		{
			// The context and page number are copied to locals because painting happens later, in
			// the posted callback.
			var context = args.Context;
			var page = args.PageNr;
			if (page < 0 || page >= sizes.Count) return;
			var (pageW, pageH) = sizes[page];
			// The page renders off the UI thread; painting returns to it and finishes the deferred page.
			op.SetDeferDrawing();
			// The continuation runs whether the render succeeded or faulted, so every deferred
			// page still reaches DrawPageFinish.
			Task.Run(() => PrintPages.Render(request.Pdf, page, pageW, pageH)).ContinueWith(render => UiDispatcher.Post(() =>
			{
				try
				{
					// A failed render is logged and the page stays blank.
					if (render.IsCompletedSuccessfully)
					{
						// The rendered bitmap is disposed once it has been painted.
						using var memory = render.Result;
						Paint(context, memory!, pageW, pageH);
					}
					else DiagnosticLogBuffer.Shared.Warn("document", $"print_page_failed page={page} exception={render.Exception?.GetBaseException().GetType().FullName}", render.Exception?.GetBaseException());
				}
				catch (Exception ex)
				{
					// The GLib-invoked lambda cannot throw into native code.
					DiagnosticLogBuffer.Shared.Warn("document", $"print_paint_failed page={page} exception={ex.GetType().FullName}", ex);
				}
				finally
				{
					// Without it the job waits for the deferred page forever.
					op.DrawPageFinish();
				}
			}), TaskScheduler.Default);
		};

		op.OnDone += (_, args) => Settle(args.Result);

		try
		{
			var result = op.Run(PrintOperationAction.PrintDialog, parent);
			if (result != PrintOperationResult.InProgress) Settle(result);
			// InProgress: the print backend finishes separately and Done arrives.
		}
		catch (Exception ex)
		{
			// A GLib error from the dialog or spooling is logged instead of crashing the app.
			DiagnosticLogBuffer.Shared.Warn("document", "print_dialog_failed exception=" + ex.GetType().FullName + " message=" + LogRedaction.Redact(ex.Message), ex);
			Running.Remove(op);
			done.TrySetResult(PdfViewerViewModel.PrintOutcome.Failed);
		}
		return done.Task;

		// Settles the outcome once: Apply remembers the settings for the next dialog, Error is logged.
		void Settle(PrintOperationResult result)
		{
			// Run's return value and the Done signal can both report a result, so only the first
			// one counts.
			if (done.Task.IsCompleted) return;
			if (result == PrintOperationResult.Apply)
			{
				try { _lastSettings = op.GetPrintSettings(); }
				catch { /* no settings: the next dialog shows the defaults */ }
			}
			else if (result == PrintOperationResult.Error)
			{
				// GetError throws the operation's error.
				try { op.GetError(); }
				catch (Exception ex)
				{
					DiagnosticLogBuffer.Shared.Warn("document", "print_error message=" + LogRedaction.Redact(ex.Message), ex);
				}
			}
			Running.Remove(op);
			// Any result other than Apply or Cancel, including Error, counts as a failure.
			done.TrySetResult(result switch
			{
				PrintOperationResult.Apply => PdfViewerViewModel.PrintOutcome.Printed,
				PrintOperationResult.Cancel => PdfViewerViewModel.PrintOutcome.Cancelled,
				_ => PdfViewerViewModel.PrintOutcome.Failed
			});
		}
	}

	/// <summary>
	/// Paints a rendered page bitmap onto its print page, scaled and placed within the printable area.
	/// </summary>
	private static void Paint(PrintContext context, SkiaSharp.SKBitmap bitmap, double pageW, double pageH)
	{
		var cairo = context.GetCairoContext();
		var placement = PrintPages.Fit(pageW, pageH, context.GetWidth(), context.GetHeight());
		// SKColorType.Bgra8888 is Cairo's ARGB32 in memory for a little-endian machine.
		using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, bitmap.Width, bitmap.Height);
		var destination = surface.GetData();
		var destinationStride = surface.Stride;
		var pixels = bitmap.GetPixelSpan();
		var rowBytes = bitmap.RowBytes;
		// Rows can be padded differently in the bitmap and in the Cairo surface, so only the bytes
		// both rows share are copied, one row at a time.
		var bytesPerRow = Math.Min(rowBytes, destinationStride);
		for (var row = 0; row < bitmap.Height; row++)
			pixels.Slice(row * rowBytes, bytesPerRow).CopyTo(destination.Slice(row * destinationStride, bytesPerRow));
		surface.MarkDirty();

		cairo.Save();
		cairo.Translate(placement.OffsetX, placement.OffsetY);
		// Maps bitmap pixels back to page points, then applies the fit scale. For example, a 612
		// pt wide page rendered to 1224 px with a fit scale of 0.9 gives 0.9 × 612 / 1224 = 0.45
		// on x.
		cairo.Scale(placement.Scale * pageW / bitmap.Width, placement.Scale * pageH / bitmap.Height);
		cairo.SetSourceSurface(surface, 0, 0);
		cairo.Paint();
		cairo.Restore();
		surface.Flush();
	}
}
