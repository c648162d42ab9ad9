/*
 * Hosts the trial upsell widget, seeded with the trial's age, its remaining time and the nudge
 * card set. A purchase click is ignored while busy; otherwise it first switches the view model to
 * nudge plans and then starts the slot purchase. Keep-trying hands back to the free trial.
 * Property changes post refreshes of busy state, busy slot and remaining time, and Cards changes
 * reapply the screens.
 */
using Gtk;
using GALVORIX.ViewModels;
using Box = Gtk.Box;
using Orientation = Gtk.Orientation;
using Window = Gtk.Window;
using static BravelyAccountGtk.GtkUi;

namespace GALVORIX.Gtk;

/// The trial upsell: one way forward, one way back.
internal sealed class GalvorixTrialNudgeView : Box
{
	private readonly PaywallViewModel _vm;
	private readonly BravelyAccountGtk.BravelyTrialNudge _nudge;

	public GalvorixTrialNudgeView(PaywallViewModel vm) : base(NoArgs)
	{
		ConfigureBox(this, Orientation.Vertical, 0);
		_vm = vm;
		Hexpand = true;
		Vexpand = true;

		_nudge = new BravelyAccountGtk.BravelyTrialNudge(vm.Theme)
		{
			Hexpand = true,
			Vexpand = true,
			AppName = vm.AppName,
			TrialAge = vm.TrialAge,
			Remaining = vm.TrialRemaining,
			Journey = vm.Journey
		};
		_nudge.ApplyOfferScreens(vm.Screens, vm.Cards.Nudge);

		_nudge.SlotPurchaseRequested += (_, args) =>
		{
			if (_vm.IsBusy) return;
			// The plans choice is made before the purchase starts, and the purchase task is not
			// awaited.
			_vm.ChooseNudgePlans();
			_ = _vm.BuySlotAsync(args.Copy);
		};
		_nudge.KeepTryingRequested += (_, _) => _vm.KeepTryingForFree();
		Append(_nudge);

		_vm.PropertyChanged += OnVmPropertyChanged;
		RefreshState();
	}

	private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(PaywallViewModel.Cards))
		{
			UiDispatcher.Post(() => _nudge.ApplyOfferScreens(_vm.Screens, _vm.Cards.Nudge));
		}

		UiDispatcher.Post(RefreshState);
	}

	private void RefreshState()
	{
		_nudge.IsBusy = _vm.IsBusy;
		_nudge.BusySlot = _vm.BusySlot;
		_nudge.Remaining = _vm.TrialRemaining;
	}
}
