/*
 * Hosts the last-chance offers widget and wires it to the shared paywall view model. Widget events
 * become view-model calls. Each view-model property change is posted to the UI dispatcher, which
 * copies busy, slot, status and activation state back onto the widget. Offer screens are applied
 * once at construction with the final card set, and again whenever Cards changes.
 */
using Gtk;
using GALVORIX.ViewModels;
using Box = Gtk.Box;
using Orientation = Gtk.Orientation;
using Window = Gtk.Window;
using static BravelyAccountGtk.GtkUi;

namespace GALVORIX.Gtk;

/// Final retention offer: the offers carousel with last-chance framing.
internal sealed class GalvorixFinalPaywallView : Box
{
	private readonly PaywallViewModel _vm;
	private readonly BravelyAccountGtk.BravelyFinalPaywall _wall;

	public GalvorixFinalPaywallView(PaywallViewModel vm) : base(NoArgs)
	{
		ConfigureBox(this, Orientation.Vertical, 0);
		_vm = vm;
		Hexpand = true;
		Vexpand = true;

		_wall = new BravelyAccountGtk.BravelyFinalPaywall(vm.Theme)
		{
			Hexpand = true,
			Vexpand = true,
			AppName = vm.AppName,
			Journey = vm.Journey
		};
		_wall.ApplyOfferScreens(vm.Screens, vm.Cards.Final);

		_wall.SlotPurchaseRequested += (_, args) =>
		{
			// A purchase starts only when the view model is not busy, and the returned task is
			// discarded, so its outcome reaches this view only through later property changes.
			if (!_vm.IsBusy) _ = _vm.BuySlotAsync(args.Copy);
		};
		_wall.SyncPurchasesRequested += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
		_wall.SignOutRequested += (_, _) => _vm.SignOut();
		_wall.QuitRequested += (_, _) => _vm.Quit();
		_wall.ContinueInBackgroundRequested += () =>
			_vm.ContinueActivationInBackground();
		Append(_wall);

		_vm.PropertyChanged += OnVmPropertyChanged;
		RefreshState();
	}

	private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(PaywallViewModel.Cards))
		{
			UiDispatcher.Post(() => _wall.ApplyOfferScreens(_vm.Screens, _vm.Cards.Final));
		}

		UiDispatcher.Post(RefreshState);
	}

	private void RefreshState()
	{
		_wall.IsBusy = _vm.IsBusy;
		_wall.BusySlot = _vm.BusySlot;
		_wall.StatusMessage = _vm.StatusMessage;
		_wall.Activating = _vm.Activating;
	}
}
