/*
 * Shows the trial-ended screen: a headline and reassurance text, a See Offers door, a one-time +24
 * hours door, an error label and a footer. Door clicks are ignored while the view model is busy.
 * Otherwise the choice is logged on the journey when one is present, and the matching expiry
 * action runs on the view model. View-model property changes post a refresh of door sensitivity,
 * extension visibility and the error text.
 */
using BravelyAccount.Onboarding;
using BravelyAccountGtk;
using Gtk;
using GALVORIX.ViewModels;
using Box = Gtk.Box;
using Button = Gtk.Button;
using Label = Gtk.Label;
using Orientation = Gtk.Orientation;
using Window = Gtk.Window;
using static BravelyAccountGtk.GtkUi;

namespace GALVORIX.Gtk;

/// The trial-ended door: see offers, or extend the trial one time.
internal sealed class GalvorixTrialExpiryView : Box
{
	private readonly PaywallViewModel _vm;
	private readonly Button _seeOffers;
	private readonly Button _extend;
	private readonly Label _error;
	private readonly GalvorixChooserFooter _footer;
	private readonly BravelySurfaceImpression _impression = new();

	public GalvorixTrialExpiryView(PaywallViewModel vm) : base(NoArgs)
	{
		ConfigureBox(this, Orientation.Vertical, 0);
		_vm = vm;
		Hexpand = true;
		Vexpand = true;

		var column = GalvorixChooserChrome.Column();

		column.Append(GalvorixChooserChrome.Text(
			"Your 24-hour trial is up.", "money-headline", 0));
		column.Append(GalvorixChooserChrome.Text(
			"Everything you made is still here.", "money-body", 10));

		_seeOffers = GalvorixChooserChrome.Door("See Offers", null, true);
		_seeOffers.MarginTop = 26;
		_seeOffers.OnClicked += (_, _) =>
		{
			if (_vm.IsBusy) return;
			_vm.Journey?.EmitTrialExpiryChoice(TrialExpiryChoice.SeeOffers);
			_vm.ChooseExpirySeeOffers();
		};
		column.Append(_seeOffers);

		_extend = GalvorixChooserChrome.Door("+24 Hours", "1 time only", false);
		_extend.MarginTop = 12;
		_extend.OnClicked += (_, _) =>
		{
			// ExtensionAvailable is also checked at click time, on top of hiding the door in
			// RefreshState.
			if (_vm.IsBusy || !_vm.ExtensionAvailable) return;
			_vm.Journey?.EmitTrialExpiryChoice(TrialExpiryChoice.Extend);
			_vm.ExtendTrial();
		};
		column.Append(_extend);

		_error = GalvorixChooserChrome.Error();
		column.Append(_error);

		_footer = new GalvorixChooserFooter(GalvorixChooserChrome.ExpiryFooterLinks,
			_ => _vm.Quit());
		Append(GalvorixChooserChrome.Page(column, _footer.Root));

		_vm.PropertyChanged += OnVmPropertyChanged;
		RefreshState();

		// The expiry-shown impression fires on map, with no extra data, unlike the chooser's
		// availability flag.
		OnMap += (_, _) => _impression.Fire(
			_vm.Journey, null, journey => journey.EmitTrialExpiryChooserShown());
	}

	private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
		UiDispatcher.Post(RefreshState);

	private void RefreshState()
	{
		var busy = _vm.IsBusy;
		_seeOffers.Sensitive = !busy;
		_extend.Sensitive = !busy;
		_extend.Visible = _vm.ExtensionAvailable;
		GalvorixChooserChrome.ShowError(_error, _vm.ErrorMessage);
		// Unlike the trial chooser, the footer gets no signed-in email here, only the busy flag.
		_footer.Update(null, busy);
	}
}
