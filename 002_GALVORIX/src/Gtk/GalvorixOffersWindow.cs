using BravelyAccount.Offer;
using BravelyAccountGtk;
using Gtk;
using GALVORIX.Services;
using GALVORIX.ViewModels;
using Window = Gtk.Window;

namespace GALVORIX.Gtk;

/// The plans presentation: an ordinary resizable Window sized from the
/// thirds step. Closing it is the escape door.
internal static class GalvorixOffersWindow
{
	public static Window Present(
		PaywallViewModel vm,
		(double Width, double Height) sizingArea,
		Action closed)
	{
		// Each call builds a new window. The caller keeps the returned one.
		var window = Window.New();
		window.Title = "GALVORIX Plans";
		window.SetResizable(true);
		window.AddCssClass("galvorix-root");
		// Preferred default size from the sizing area, in the thirds step.
		var preferred = BravelyOfferWindowSizer.Preferred(
			sizingArea.Width, sizingArea.Height, OfferWindowStep.Thirds);
		// The preferred size can be fractional, so it is rounded to whole pixels. For example,
		// 1066.6 becomes 1067.
		window.SetDefaultSize(
			(int)Math.Round(preferred.Width),
			(int)Math.Round(preferred.Height));
		window.SetChild(new GalvorixOffersView(vm));

		// On a later focus the person may have just approved a purchase
		// elsewhere and come back, so confirm both gates. The first enter
		// is just the window opening.
		var opened = false;
		var focus = EventControllerFocus.New();
		focus.OnEnter += (_, _) =>
		{
			if (!opened) { opened = true; return; }
			vm.ConfirmOnResume();
			vm.RearmActivationPollIfPending();
		};
		window.AddController(focus);

		window.OnCloseRequest += (_, _) =>
		{
			// The callback runs on every close request, before the window goes away.
			closed();
			// Returning false lets the close proceed.
			return false;
		};

		window.Present();
		return window;
	}

	/// Live monitor dimensions when known; otherwise the parent's size.
	internal static (double Width, double Height) SizingArea(
		(double Width, double Height) monitor,
		double parentWidth,
		double parentHeight) =>
		monitor.Width > 0 && monitor.Height > 0
			? monitor
			: (parentWidth, parentHeight);
}
