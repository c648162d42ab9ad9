/*
 * Builds the plans page: an offers widget fed the offers card set, followed by a read-only team
 * library line and a purchase-for-a-team line. Widget events for purchase, back, sync, sign-out,
 * quit and background activation all go to the shared view model. Each view-model property change
 * posts a refresh of busy, slot, status, activation and origin state to the UI dispatcher, and a
 * Cards change also posts a reapply of the offer screens.
 */
using Gtk;
using GALVORIX.Teams;
using GALVORIX.ViewModels;
using Box = Gtk.Box;
using Orientation = Gtk.Orientation;
using Window = Gtk.Window;
using static BravelyAccountGtk.GtkUi;

namespace GALVORIX.Gtk;

/// Plans page of the paywall window: an offers carousel that drives the
/// shared PaywallViewModel (purchase, sync, sign-out/quit doors).
internal sealed class GalvorixOffersView : Box
{
	private readonly PaywallViewModel _vm;
	private readonly BravelyAccountGtk.BravelyOffersPage _page;

	public GalvorixOffersView(PaywallViewModel vm) : base(NoArgs)
	{
		ConfigureBox(this, Orientation.Vertical, 0);
		_vm = vm;
		Hexpand = true;
		Vexpand = true;

		_page = new BravelyAccountGtk.BravelyOffersPage(vm.Theme)
		{
			Hexpand = true,
			Vexpand = true,
			AppName = vm.AppName,
			ShowQuit = true,
			Journey = vm.Journey
		};
		_page.ApplyOfferScreens(vm.Screens, vm.Cards.Offers);

		_page.SlotPurchaseRequested += (_, args) =>
		{
			// The busy check stops a second purchase from starting while one is running, and the
			// task is not awaited, so failures show up only through the view model's state.
			if (!_vm.IsBusy) _ = _vm.BuySlotAsync(args.Copy);
		};
		_page.BackRequested += (_, _) => _vm.OffersBack();
		_page.SyncPurchasesRequested += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
		_page.SignOutRequested += (_, _) => _vm.SignOut();
		_page.QuitRequested += (_, _) => _vm.Quit();
		_page.ContinueInBackgroundRequested += () =>
			_vm.ContinueActivationInBackground();
		Append(_page);
		Append(TeamMoneySurfaceLines.ReadOnlyTeamLibrary(TeamsStore.Shared, OpenTeamLibrary));
		Append(TeamMoneySurfaceLines.PurchaseForATeam());

		_vm.PropertyChanged += OnVmPropertyChanged;
		RefreshState();
	}

	private void OpenTeamLibrary()
	{
		var store = GALVORIX.Teams.TeamsStore.Shared;
		// Opening the library does nothing when there is no shared store or the store holds no
		// teams; otherwise the window is parented to whatever TeamChrome resolves for this view.
		if (store is null || !store.HasTeams) return;
		GALVORIX.Teams.TeamLibraryWindow.ShowAsync(TeamChrome.WindowFor(this), store, null);
	}

	private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(PaywallViewModel.Cards))
		{
			UiDispatcher.Post(() => _page.ApplyOfferScreens(_vm.Screens, _vm.Cards.Offers));
		}

		UiDispatcher.Post(RefreshState);
	}

	private void RefreshState()
	{
		_page.IsBusy = _vm.IsBusy;
		_page.BusySlot = _vm.BusySlot;
		_page.StatusMessage = _vm.StatusMessage;
		_page.Activating = _vm.Activating;
		_page.Origin = _vm.OffersOrigin;
	}
}
