/*
 * Shows the no-card trial chooser: app icon and name, body copy, a plans door and a 24-hour trial
 * door, an error label, a team library line and a footer of account and legal links. Each door
 * click first checks the view model's busy state, records the choice on the journey when one
 * exists, and then asks the view model to act. Any view-model property change posts a refresh that
 * sets door sensitivity, trial door visibility, the error text and the footer.
 */
using BravelyAccount.Onboarding;
using BravelyAccountGtk;
using Gtk;
using GALVORIX.Services;
using GALVORIX.Teams;
using GALVORIX.ViewModels;
using Box = Gtk.Box;
using Button = Gtk.Button;
using Label = Gtk.Label;
using Orientation = Gtk.Orientation;
using Window = Gtk.Window;
using static BravelyAccountGtk.GtkUi;

namespace GALVORIX.Gtk;

/// The no-card trial door: choose between paid plans and the 24-hour trial.
internal sealed class GalvorixTrialChooserView : Box
{
	private readonly PaywallViewModel _vm;
	private readonly Button _seeOffers;
	private readonly Button _tryNow;
	private readonly Label _error;
	private readonly GalvorixChooserFooter _footer;
	/// <summary>
	/// Fired on each map of this view, with the trial-availability flag read at that moment and
	/// passed to the chooser-shown event.
	/// </summary>
	private readonly BravelySurfaceImpression _impression = new();

	public GalvorixTrialChooserView(PaywallViewModel vm) : base(NoArgs)
	{
		ConfigureBox(this, Orientation.Vertical, 0);
		_vm = vm;
		Hexpand = true;
		Vexpand = true;

		var column = GalvorixChooserChrome.Column();

		var icon = GalvorixChooserChrome.Icon(GalvorixUi.LoadAppIcon());
		if (icon is not null) column.Append(icon);

		// The title gets a top margin of 12 only when an icon sits above it; with no icon from
		// LoadAppIcon the margin is 0.
		column.Append(GalvorixChooserChrome.Text(vm.AppName, "money-title",
			icon is not null ? 12 : 0));
		column.Append(GalvorixChooserChrome.Text(
			OnboardingCopy.ChooserBody(vm.AppName), "money-body", 14));

		_seeOffers = GalvorixChooserChrome.Door("See Offers Now", null, true);
		_seeOffers.MarginTop = 26;
		_seeOffers.OnClicked += (_, _) =>
		{
			if (_vm.IsBusy) return;
			_vm.Journey?.EmitTrialChooserChoice(TrialChooserChoice.SeeOffers);
			_vm.ChooseSeeOffers();
		};
		column.Append(_seeOffers);

		// The no-card trial door sits right under the plans door.
		_tryNow = GalvorixChooserChrome.Door("Try Now, No Card Required",
			"24 HOURS", false);
		_tryNow.MarginTop = 12;
		_tryNow.OnClicked += (_, _) =>
		{
			// TryNowAvailable is checked again at click time, not only through the door's
			// visibility, so a trial is not started once the view model stops offering it.
			if (_vm.IsBusy || !_vm.TryNowAvailable) return;
			_vm.Journey?.EmitTrialChooserChoice(TrialChooserChoice.StartTrial);
			_vm.StartNoCardTrial();
		};
		column.Append(_tryNow);

		_error = GalvorixChooserChrome.Error();
		column.Append(_error);

		column.Append(TeamMoneySurfaceLines.ReadOnlyTeamLibrary(
			TeamsStore.Shared, OpenTeamLibrary));

		_footer = new GalvorixChooserFooter(
			GalvorixChooserChrome.ChooserFooterLinks, OnFooterLink);
		Append(GalvorixChooserChrome.Page(column, _footer.Root));

		_vm.PropertyChanged += OnVmPropertyChanged;
		RefreshState();

		OnMap += (_, _) => _impression.Fire(
			_vm.Journey,
			null,
			journey => journey.EmitTrialChooserShown(_vm.TryNowAvailable));
	}

	private void OpenTeamLibrary()
	{
		var store = GALVORIX.Teams.TeamsStore.Shared;
		if (store is null || !store.HasTeams) return;
		GALVORIX.Teams.TeamLibraryWindow.ShowAsync(TeamChrome.WindowFor(this), store, null);
	}

	private void OnFooterLink(GalvorixChooserChrome.FooterLink link)
	{
		switch (link)
		{
			// Using a different account and signing out share one path, the view model's sign-out.
			case GalvorixChooserChrome.FooterLink.UseDifferentAccount:
			case GalvorixChooserChrome.FooterLink.SignOut:
				_vm.SignOut();
				break;
			case GalvorixChooserChrome.FooterLink.RestorePurchases:
				_vm.SyncPurchasesCommand.Execute(null);
				break;
			// Terms and Privacy open fixed vendor pages through the platform launcher; any link
			// value not listed falls through the switch with no action.
			case GalvorixChooserChrome.FooterLink.Terms:
				PlatformLauncher.OpenUrl("https://vendor.example/terms/galvorix");
				break;
			case GalvorixChooserChrome.FooterLink.Privacy:
				PlatformLauncher.OpenUrl("https://vendor.example/privacy/galvorix");
				break;
			case GalvorixChooserChrome.FooterLink.Quit:
				_vm.Quit();
				break;
		}
	}

	private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
		UiDispatcher.Post(RefreshState);

	private void RefreshState()
	{
		var busy = _vm.IsBusy;
		_seeOffers.Sensitive = !busy;
		_tryNow.Sensitive = !busy;
		_tryNow.Visible = _vm.TryNowAvailable;
		GalvorixChooserChrome.ShowError(_error, _vm.ErrorMessage);
		// The footer is given the signed-in email and the busy flag, so it can show the account
		// and follow the same busy state as the doors.
		_footer.Update(_vm.SignedInEmail, busy);
	}
}
