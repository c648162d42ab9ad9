/*
 * Builds a tabbed GTK settings panel whose widgets take their starting values from a
 * SettingsViewModel and send user actions to its commands and setters. Changes come back through
 * five sources: the view model's PropertyChanged, its DefaultPdfApp view model, the
 * DiagnosticResultReady event, the shared TeamsStore and GalvorixTheme.Changed. Each handler posts
 * its widget work through UiDispatcher. Widgets that change later are kept in fields that are
 * filled while the tabs are built. For that reason the constructor builds every tab before it
 * subscribes and calls RefreshVmState.
 */
using System.ComponentModel;
using Galvorix.Core;
using GALVORIX;
using GALVORIX.Teams;
using GALVORIX.Tabs;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using Gdk;
using Gtk;

namespace GALVORIX.Gtk;

/// <summary>
/// GTK settings layout (Account, an optional Team tab, General, Updates, About), live from
/// <see cref="SettingsViewModel"/>.
/// </summary>
internal sealed class GalvorixSettingsView : Box
{
	/// <summary>
	/// The view model supplies every value and command. The constructor subscribes to its
	/// PropertyChanged, to DefaultPdfApp.PropertyChanged and to DiagnosticResultReady.
	/// </summary>
	private readonly SettingsViewModel _vm;
	/// <summary>
	/// Called each time a parent window is needed, so the window is looked up when a dialog opens
	/// rather than when the view is built.
	/// </summary>
	private readonly Func<Window> _window;

	private readonly Label _accountLabel;
	private readonly Label _subscriptionLabel;
	private readonly Label _statusLabel;
	/// <summary>
	/// The nullable widget fields below are assigned only while the tabs are built, which is why
	/// every sync method checks them for null first.
	/// </summary>
	private Button? _sendDiagnosticButton;
	private Label? _diagnosticSignedOutHint;
	private Switch? _cloudSaveSwitch;
	private Label? _defaultAppStatusLabel;
	private Button? _defaultAppButton;
	private Label? _defaultAppError;
	private Label? _updatesStatusLabel;
	private Button? _upgradeButton;
	private Button? _startTrialButton;
	private Box? _accountLinks;
	private Switch? _lightModeSwitch;
	/// <summary>
	/// True only while SyncLightModeSwitch sets the switch itself, so the switch callback can tell
	/// a programmatic change from a user click.
	/// </summary>
	private bool _syncingLightMode;
	private Box? _updateReadyRow;

	public GalvorixSettingsView(SettingsViewModel vm, Func<Window> window)
		: base(GtkUi.NoArgs)
	{
		GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
		_vm = vm;
		_window = window;
		Hexpand = true;
		Vexpand = true;

		// These three labels are created before the tabs because BuildAccountTab appends the same
		// instances; their text is filled in later by RefreshVmState.
		_accountLabel = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
		_accountLabel.AddCssClass("muted");
		_subscriptionLabel = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
		_statusLabel = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
		_statusLabel.AddCssClass("muted");

		var notebook = new Notebook { Hexpand = true, Vexpand = true };
		// Each tab body scrolls inside its own notebook page, so a page taller
		// than the settings window does not clip its rows.
		notebook.AppendPage(WrapTab(BuildAccountTab()), Label.New("Account"));
		// A null store makes the comparison false, so the Team tab appears only when a store
		// exists and reports a team surface. This is checked once here, so a later change neither
		// adds nor removes the tab.
		var teams = TeamsStore.Shared;
		if (teams?.ShowsAnyTeamSurface == true)
		{
			notebook.AppendPage(
				WrapTab(new TeamSettingsView(teams, _window, () => TeamLibraryLauncher.Open(_window()))),
				Label.New("Team"));
		}
		notebook.AppendPage(WrapTab(BuildGeneralTab()), Label.New("General"));
		notebook.AppendPage(WrapTab(BuildUpdatesTab()), Label.New("Updates"));
		notebook.AppendPage(WrapTab(BuildAboutTab()), Label.New("About"));
		Append(notebook);

		// Subscribing after all tabs are built ensures the widget fields that the handlers touch
		// are already assigned.
		_vm.PropertyChanged += OnVmPropertyChanged;
		_vm.DefaultPdfApp.PropertyChanged += (_, _) =>
			UiDispatcher.Post(SyncDefaultAppRow);
		_vm.DiagnosticResultReady += outcome =>
			UiDispatcher.Post(() => ShowDiagnosticResult(outcome));
		// PropertyChanged only reports later changes, so the current account, status, diagnostic
		// and default-app state is copied into the widgets once here.
		RefreshVmState();
	}

	/// <summary>
	/// A tab body scrolls inside its own notebook page.
	/// </summary>
	private static Widget WrapTab(Widget content)
	{
		// The scrolled window expands to fill the notebook page, and its single child is the tab
		// body.
		var scroll = new ScrolledWindow { Hexpand = true, Vexpand = true };
		scroll.SetChild(content);
		return scroll;
	}

	/// <summary>
	/// Gives every tab body the same look: a vertical box with 10 px between rows and 16 px margins
	/// on all four sides.
	/// </summary>
	private static Box TabBody()
	{
		var box = GtkUi.Box(Orientation.Vertical, 10);
		box.MarginStart = 16;
		box.MarginEnd = 16;
		box.MarginTop = 16;
		box.MarginBottom = 16;
		return box;
	}

	/// <summary>
	/// Assigns _upgradeButton, _startTrialButton and _accountLinks. Their visibility and
	/// sensitivity are left to SyncAccountRows rather than set here.
	/// </summary>
	private Widget BuildAccountTab()
	{
		var box = TabBody();
		box.Append(SectionTitle("Account"));
		box.Append(_accountLabel);

		var subRow = GtkUi.Box(Orientation.Horizontal, 8);
		// The label takes the spare width, which pushes the Upgrade button to the end of the row.
		_subscriptionLabel.Hexpand = true;
		subRow.Append(_subscriptionLabel);
		_upgradeButton = Button.NewWithLabel("Upgrade");
		_upgradeButton.AddCssClass("cta-loud");
		_upgradeButton.Valign = Align.Center;
		_upgradeButton.OnClicked += (_, _) => _vm.UpgradeCommand.Execute(null);
		subRow.Append(_upgradeButton);
		box.Append(subRow);

		box.Append(BuildSeatProvidedByTeamRow());

		_startTrialButton = Button.NewWithLabel("Start 7-day free trial");
		_startTrialButton.OnClicked += (_, _) => _vm.StartTrialCommand.Execute(null);
		box.Append(_startTrialButton);

		var restore = Button.NewWithLabel("Sync purchases");
		restore.OnClicked += (_, _) => _vm.RestorePurchasesCommand.Execute(null);
		box.Append(restore);

		var manage = Button.NewWithLabel("Manage subscription");
		manage.OnClicked += (_, _) => _vm.ManageSubscriptionCommand.Execute(null);
		box.Append(manage);

		var signOut = Button.NewWithLabel("Sign out");
		signOut.AddCssClass("destructive-action");
		signOut.OnClicked += (_, _) => _vm.SignOutCommand.Execute(null);
		box.Append(signOut);

		// The three browser links share one box so SyncAccountRows can show or hide them together
		// from IsSignedIn.
		_accountLinks = GtkUi.Box(Orientation.Vertical, 2);
		(string Label, RelayCommand Command)[] links =
		[
			("Manage devices", _vm.ManageDevicesCommand),
			("Export my data", _vm.ExportDataCommand),
			("Delete account", _vm.DeleteAccountCommand),
		];
		// A C# foreach gives each iteration a fresh deconstructed variable, so each click handler
		// runs its own command.
		foreach (var (label, command) in links)
		{
			var button = Button.NewWithLabel(label + " ↗");
			button.AddCssClass("flat");
			button.Halign = Align.Start;
			button.TooltipText = "Opens your Bravely Account in your browser";
			button.OnClicked += (_, _) => command.Execute(null);
			_accountLinks.Append(button);
		}

		box.Append(_accountLinks);

		box.Append(SectionTitle("Privacy"));
		// The initial value is read once, and OnVmPropertyChanged has no case for
		// TelemetryEnabled, so this switch only changes when the user flips it.
		box.Append(Toggle("Share anonymous usage analytics", _vm.TelemetryEnabled,
			v => _vm.TelemetryEnabled = v));
		box.Append(Muted(_vm.TelemetryDescription));

		box.Append(_statusLabel);
		return box;
	}

	/// <summary>
	/// The "Your seat is provided by &lt;Team&gt;" sentence — shown only while
	/// <c>TeamsStore.SeatProvidedByTeam</c> is non-null, hidden otherwise.
	/// </summary>
	private Widget BuildSeatProvidedByTeamRow()
	{
		// The label starts empty; Refresh fills the text and sets visibility before the label is
		// returned.
		Label label = Muted(string.Empty);
		var store = TeamsStore.Shared;

		void Refresh()
		{
			// Reads TeamsStore.Shared again on each refresh rather than using the captured store.
			// With no store or no seat team, the text is empty and the label is hidden.
			Team? seatTeam = TeamsStore.Shared?.SeatProvidedByTeam;
			label.SetText(seatTeam is null ? string.Empty : "Your seat is provided by " + seatTeam.Name);
			label.Visible = seatTeam is not null;
		}

		void OnStoreChanged() => UiDispatcher.Post(Refresh);

		if (store is not null)
		{
			store.Changed += OnStoreChanged;
			// Detaching on unrealize stops the store from posting refreshes for a label that is no
			// longer on screen.
			label.OnUnrealize += (_, _) => store.Changed -= OnStoreChanged;
		}

		Refresh();
		return label;
	}

	private Widget BuildGeneralTab()
	{
		var box = TabBody();
		box.Append(SectionTitle("Appearance"));
		box.Append(Toggle("Light mode", GalvorixTheme.IsLight, on =>
		{
			// Ignores changes made by SyncLightModeSwitch, and also clicks that match the current
			// theme. For example, if the theme turns light elsewhere, the sync sets the switch on,
			// this callback sees the flag and returns, and SetMode and tracking are skipped.
			if (_syncingLightMode || on == GalvorixTheme.IsLight) return;
			GalvorixTheme.SetMode(on ? GalvorixThemeMode.Light : GalvorixThemeMode.Dark);
			// Tracked only after the mode has actually changed, never for an echo from a sync.
			_vm.TrackAppearanceChanged(on);
		}, out Switch lightMode));
		_lightModeSwitch = lightMode;
		box.Append(Muted("Changes the app's chrome only. Your documents always render exactly as authored."));

		void OnThemeChanged() => UiDispatcher.Post(SyncLightModeSwitch);

		GalvorixTheme.Changed += OnThemeChanged;
		// The theme subscription is dropped when the switch is unrealized, so theme changes stop
		// posting syncs for it.
		lightMode.OnUnrealize += (_, _) => GalvorixTheme.Changed -= OnThemeChanged;

		box.Append(SectionTitle("Default PDF app"));
		_defaultAppStatusLabel = Muted(_vm.DefaultPdfApp.SettingsStatusText);
		box.Append(_defaultAppStatusLabel);

		var makeDefault = Button.NewWithLabel("Make Default");
		makeDefault.AddCssClass("cta-ghost");
		makeDefault.Halign = Align.Start;
		// The task is not awaited here. Progress, the button state and any error arrive through
		// DefaultPdfApp.PropertyChanged and are shown by SyncDefaultAppRow.
		makeDefault.OnClicked += (_, _) => _vm.DefaultPdfApp.MakeDefaultAsync(false);
		makeDefault.Visible = _vm.DefaultPdfApp.ShowMakeDefaultButton;
		_defaultAppButton = makeDefault;
		box.Append(makeDefault);

		var defaultError = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
		defaultError.AddCssClass("home-card-error");
		// Hidden until SyncDefaultAppRow finds non-empty ErrorText.
		defaultError.Visible = false;
		_defaultAppError = defaultError;
		box.Append(defaultError);

		box.Append(SectionTitle("Documents"));
		box.Append(BuildNewDocumentPlacementRow());
		box.Append(Muted("Used when you open a document while another is already open."));
		// The switch is kept so that a CloudSaveEnabled change from the view model can update it.
		box.Append(Toggle(_vm.CloudSaveLabel, _vm.CloudSaveEnabled, v => _vm.CloudSaveEnabled = v,
			out Switch cloudSave));
		_cloudSaveSwitch = cloudSave;
		box.Append(Muted(_vm.CloudSaveDescription));

		AddOcrSection(box);
		return box;
	}

	private Widget BuildNewDocumentPlacementRow()
	{
		var box = GtkUi.Box(Orientation.Horizontal, 8);
		Label label = GtkUi.LeadLabel("Open new documents in", wrap: true);
		label.Wrap = true;
		label.Xalign = 0f;
		label.Valign = Align.Center;
		box.Append(label);

		// The dropdown items follow the order of choices, so a selected index maps straight back
		// to a placement.
		IReadOnlyList<NewDocumentPlacement> choices = NewDocumentPlacements.All;
		var items = new string[choices.Count];
		// Stays 0, the first placement, when the current placement is not in the list.
		uint selected = 0;
		for (int i = 0; i < choices.Count; i++)
		{
			items[i] = NewDocumentPlacements.Title(choices[i]);
			if (choices[i] == _vm.NewDocumentPlacement)
			{
				selected = (uint)i;
			}
		}

		var dropdown = DropDown.NewFromStrings(items);
		dropdown.SetSelected(selected);
		dropdown.Valign = Align.Center;
		dropdown.TooltipText = "Open new documents in";
		// OnNotify fires for every property change on the dropdown, so anything other than
		// "selected" is ignored.
		dropdown.OnNotify += (_, e) =>
		{
			if (e.Pspec.GetName() != "selected")
			{
				return;
			}

			int index = (int)dropdown.GetSelected();
			// With no selection, GTK returns its invalid position, the largest uint, which becomes
			// -1 after the int cast. The lower-bound check rejects it and leaves the view model
			// unchanged.
			if (index >= 0 && index < choices.Count)
			{
				_vm.NewDocumentPlacement = choices[index];
			}
		};
		box.Append(dropdown);

		return box;
	}

	private void AddOcrSection(Box box)
	{
		box.Append(SectionTitle("Text recognition"));
		var row = GtkUi.Box(Orientation.Horizontal, 8);
		row.Append(GtkUi.LeadLabel("OCR language", wrap: true));
		IReadOnlyList<string> languages = _vm.AvailableOcrLanguages;
		var items = new string[languages.Count];
		uint selected = 0;
		for (int i = 0; i < languages.Count; i++)
		{
			items[i] = languages[i];
			// Matches without regard to case, but items keep the view model's own spelling, so a
			// pick writes back the list's exact string. With no match the first language is
			// selected.
			if (string.Equals(languages[i], _vm.SelectedOcrLanguage, StringComparison.OrdinalIgnoreCase))
			{
				selected = (uint)i;
			}
		}

		var dropdown = DropDown.NewFromStrings(items);
		dropdown.SetSelected(selected);
		dropdown.OnNotify += (_, e) =>
		{
			if (e.Pspec.GetName() != "selected") return;
			int idx = (int)dropdown.GetSelected();
			// Skips the invalid position, which is -1 after the cast, as in the placement
			// dropdown.
			if (idx >= 0 && idx < items.Length)
				_vm.SelectedOcrLanguage = items[idx];
		};
		row.Append(dropdown);
		box.Append(row);
		box.Append(Muted("The language used when making a scanned PDF searchable."));
	}

	private Widget BuildUpdatesTab()
	{
		var box = TabBody();
		box.Append(SectionTitle("Updates"));

		var check = Button.NewWithLabel("Check for updates…");
		check.OnClicked += (_, _) => _vm.CheckForUpdatesCommand.Execute(null);
		box.Append(check);

		var updatesStatus = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
		updatesStatus.AddCssClass("muted");
		// This label repeats StatusMessage on the Updates tab. OnVmPropertyChanged keeps it in
		// step with _statusLabel on the Account tab.
		updatesStatus.SetText(_vm.StatusMessage ?? string.Empty);
		updatesStatus.Visible = !string.IsNullOrEmpty(_vm.StatusMessage);
		_updatesStatusLabel = updatesStatus;
		box.Append(updatesStatus);

		var readyRow = GtkUi.Box(Orientation.Horizontal, 8);
		var installNow = Button.NewWithLabel("Install now");
		installNow.AddCssClass("cta-loud");
		installNow.OnClicked += (_, _) => _vm.InstallUpdateCommand.Execute(null);
		readyRow.Append(installNow);
		var later = Button.NewWithLabel("Later");
		later.AddCssClass("flat");
		later.OnClicked += (_, _) => _vm.DeferUpdateCommand.Execute(null);
		readyRow.Append(later);
		// The Install now and Later row appears only while the view model reports a ready update.
		// Its later changes are handled in OnVmPropertyChanged.
		readyRow.Visible = _vm.UpdateReadyVisible;
		_updateReadyRow = readyRow;
		box.Append(readyRow);

		// Like the other toggles, the beta switch shows the value at build time and is not
		// refreshed from the view model afterwards.
		box.Append(Toggle(_vm.BetaUpdatesLabel, _vm.BetaUpdatesEnabled, v => _vm.BetaUpdatesEnabled = v));
		box.Append(Muted(_vm.BetaUpdatesDescription));
		return box;
	}

	private Widget BuildAboutTab()
	{
		var box = TabBody();

		var header = GtkUi.Box(Orientation.Vertical, 6);
		header.Halign = Align.Center;
		header.MarginTop = 6;
		header.MarginBottom = 6;

		var icon = new Image { Halign = Align.Center };
		icon.SetPixelSize(44);
		// When no icon can be loaded, the image is hidden and the header shows only text.
		var iconTexture = GalvorixUi.LoadAppIcon();
		if (iconTexture != null) icon.SetFromPaintable(iconTexture);
		icon.Visible = iconTexture != null;
		header.Append(icon);

		var name = new Label { Halign = Align.Center, Justify = Justification.Center };
		name.AddCssClass("h2");
		name.SetText(_vm.AppName);
		header.Append(name);

		var tagline = new Label { Halign = Align.Center, Justify = Justification.Center, Wrap = true };
		tagline.AddCssClass("muted");
		tagline.SetText(_vm.AboutTagline);
		header.Append(tagline);

		var version = new Label { Halign = Align.Center, Justify = Justification.Center };
		version.AddCssClass("muted");
		version.SetText(_vm.VersionLabel);
		header.Append(version);

		box.Append(header);

		box.Append(SectionTitle(_vm.DiagnosticsSectionTitle));

		var sendDiag = Button.NewWithLabel(_vm.SendDiagnosticLabel);
		sendDiag.AddCssClass("cta-ghost");
		sendDiag.Halign = Align.Start;
		sendDiag.OnClicked += (_, _) => _vm.SendDiagnosticReportCommand.Execute(null);
		sendDiag.Visible = _vm.DiagnosticButtonVisible;
		// Stored so the label, sensitivity and visibility can follow SendDiagnosticLabel,
		// IsSendingDiagnostic and DiagnosticButtonVisible.
		_sendDiagnosticButton = sendDiag;
		box.Append(sendDiag);

		// The signed-out hint is shown in place of a usable send action; its visibility comes from
		// DiagnosticSignedOutHintVisible.
		var sendDiagHint = Muted(_vm.DiagnosticSignedOutHint);
		sendDiagHint.Visible = _vm.DiagnosticSignedOutHintVisible;
		_diagnosticSignedOutHint = sendDiagHint;
		box.Append(sendDiagHint);

		box.Append(Toggle(_vm.DiagnosticsToggleLabel, _vm.DiagnosticsEnabled,
			v => _vm.DiagnosticsEnabled = v));
		box.Append(Muted(_vm.DiagnosticsToggleDescription));
		box.Append(Toggle(_vm.ErrorTelemetryToggleLabel, _vm.ErrorTelemetryEnabled,
			v => _vm.ErrorTelemetryEnabled = v));
		box.Append(Muted(_vm.ErrorTelemetryToggleDescription));
		box.Append(Toggle(_vm.VerboseDiagnosticsToggleLabel, _vm.VerboseDiagnosticsEnabled,
			v => _vm.VerboseDiagnosticsEnabled = v));

		box.Append(SectionTitle("Support"));
		box.Append(LinkButton("Privacy Policy", () => _vm.OpenPrivacyCommand.Execute(null)));
		box.Append(LinkButton("Terms of Service", () => _vm.OpenTermsCommand.Execute(null)));
		box.Append(LinkButton("Contact Support", () => _vm.OpenSupportCommand.Execute(null)));
		box.Append(LinkButton("Report an Issue", () => _vm.OpenReportIssueCommand.Execute(null)));
		return box;
	}

	/// <summary>
	/// Values are read from _vm when the posted callback runs, not when the event was raised, so
	/// the widgets show the latest value. Property names without a case are ignored.
	/// </summary>
	private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		UiDispatcher.Post(() =>
		{
			switch (e.PropertyName)
			{
				// ShowUpgrade and IsSignedIn have no case of their own. The account rows are
				// resynced whenever the account label, subscription label or trial availability
				// changes.
				case nameof(SettingsViewModel.AccountLabel):
					_accountLabel.SetText(_vm.AccountLabel);
					SyncAccountRows();
					break;
				case nameof(SettingsViewModel.SubscriptionStatusLabel):
					_subscriptionLabel.SetText(_vm.SubscriptionStatusLabel);
					SyncAccountRows();
					break;
				case nameof(SettingsViewModel.CanStartTrial):
					SyncAccountRows();
					break;
				// A single StatusMessage drives two labels, each hidden while the message is null
				// or empty.
				case nameof(SettingsViewModel.StatusMessage):
					_statusLabel.SetText(_vm.StatusMessage ?? string.Empty);
					_statusLabel.Visible = !string.IsNullOrEmpty(_vm.StatusMessage);
					if (_updatesStatusLabel is not null)
					{
						_updatesStatusLabel.SetText(_vm.StatusMessage ?? string.Empty);
						_updatesStatusLabel.Visible = !string.IsNullOrEmpty(_vm.StatusMessage);
					}
					break;
				case nameof(SettingsViewModel.UpdateReadyVisible):
					if (_updateReadyRow is not null)
					{
						_updateReadyRow.Visible = _vm.UpdateReadyVisible;
					}
					break;
				case nameof(SettingsViewModel.SendDiagnosticLabel):
					_sendDiagnosticButton?.SetLabel(_vm.SendDiagnosticLabel);
					break;
				case nameof(SettingsViewModel.IsSendingDiagnostic):
					if (_sendDiagnosticButton is not null)
					{
						_sendDiagnosticButton.Sensitive = !_vm.IsSendingDiagnostic;
					}
					break;
				case nameof(SettingsViewModel.DiagnosticButtonVisible):
					if (_sendDiagnosticButton is not null)
					{
						_sendDiagnosticButton.Visible = _vm.DiagnosticButtonVisible;
					}
					break;
				case nameof(SettingsViewModel.DiagnosticSignedOutHintVisible):
					if (_diagnosticSignedOutHint is not null)
					{
						_diagnosticSignedOutHint.Visible = _vm.DiagnosticSignedOutHintVisible;
					}
					break;
				case nameof(SettingsViewModel.CloudSaveEnabled):
					// Keeps the cloud-save switch in step when the setting changes from outside
					// this view.
					GtkUi.SetSwitchValue(_cloudSaveSwitch, _vm.CloudSaveEnabled);
					break;
			}
		});
	}

	/// <summary>
	/// Returns early when the switch already matches the theme. Otherwise it raises the flag around
	/// the update so the toggle callback ignores it, and clears the flag in finally even if the
	/// update throws.
	/// </summary>
	private void SyncLightModeSwitch()
	{
		if (_lightModeSwitch is null || _lightModeSwitch.Active == GalvorixTheme.IsLight)
			return;
		_syncingLightMode = true;
		try
		{
			GtkUi.SetSwitchValue(_lightModeSwitch, GalvorixTheme.IsLight);
		}
		finally
		{
			_syncingLightMode = false;
		}
	}

	/// <summary>
	/// Upgrade visibility, trial availability and the signed-in account links all
	/// follow the view model.
	/// </summary>
	private void SyncAccountRows()
	{
		// Runs from RefreshVmState and from the account-related property cases, so all three rows
		// follow the view model together.
		if (_upgradeButton is not null)
		{
			_upgradeButton.Visible = _vm.ShowUpgrade;
		}

		if (_startTrialButton is not null)
		{
			// Disable the button rather than hide it.
			_startTrialButton.Sensitive = _vm.CanStartTrial;
		}

		if (_accountLinks is not null)
		{
			_accountLinks.Visible = _vm.IsSignedIn;
		}
	}

	/// <summary>
	/// The Updates status label and the ready row are not touched here, because BuildUpdatesTab
	/// already set them from the view model.
	/// </summary>
	private void RefreshVmState()
	{
		_accountLabel.SetText(_vm.AccountLabel);
		_subscriptionLabel.SetText(_vm.SubscriptionStatusLabel);
		SyncAccountRows();
		_statusLabel.SetText(_vm.StatusMessage ?? string.Empty);
		_statusLabel.Visible = !string.IsNullOrEmpty(_vm.StatusMessage);
		if (_sendDiagnosticButton is not null)
		{
			_sendDiagnosticButton.SetLabel(_vm.SendDiagnosticLabel);
			_sendDiagnosticButton.Sensitive = !_vm.IsSendingDiagnostic;
			_sendDiagnosticButton.Visible = _vm.DiagnosticButtonVisible;
		}

		if (_diagnosticSignedOutHint is not null)
		{
			_diagnosticSignedOutHint.Visible = _vm.DiagnosticSignedOutHintVisible;
		}

		SyncDefaultAppRow();
	}

	/// <summary>
	/// Runs once from RefreshVmState and then, through UiDispatcher, on every DefaultPdfApp
	/// property change.
	/// </summary>
	private void SyncDefaultAppRow()
	{
		DefaultPdfAppViewModel defaultApp = _vm.DefaultPdfApp;
		_defaultAppStatusLabel?.SetText(defaultApp.SettingsStatusText);
		if (_defaultAppButton is not null)
		{
			_defaultAppButton.Visible = defaultApp.ShowMakeDefaultButton;
			// Disabled while the make-default step is in flight rather than hidden.
			_defaultAppButton.Sensitive = !defaultApp.IsWorking;
		}

		if (_defaultAppError is not null)
		{
			_defaultAppError.SetText(defaultApp.ErrorText ?? string.Empty);
			// The error label shows only when ErrorText has content; a null value is treated as
			// empty.
			_defaultAppError.Visible = !string.IsNullOrEmpty(defaultApp.ErrorText);
		}
	}

	/// <summary>
	/// Presents <c>BravelyDiagnosticReportDialog</c> over the settings window, with its
	/// retry action wired back to the view model's send command.
	/// </summary>
	private void ShowDiagnosticResult(DiagnosticReportOutcome outcome)
	{
		// A successful outcome passes its short code to the dialog, and a failed one passes the
		// server error.
		var native = outcome.Succeeded
			? BravelyDiagnosticReportOutcome.Success(outcome.ShortCode)
			: BravelyDiagnosticReportOutcome.Failure(outcome.ServerError);
		// The retry action runs the same send command again, so its result comes back through
		// DiagnosticResultReady and opens another dialog.
		BravelyDiagnosticReportDialog.Present(
			_window(), native, () => _vm.SendDiagnosticReportCommand.Execute(null));
	}

	/// <summary>
	/// Uppercase section title.
	/// </summary>
	private static Label SectionTitle(string text)
	{
		var label = new Label { Halign = Align.Start, MarginTop = 6 };
		label.AddCssClass("section-title");
		// ToUpperInvariant gives the same capitals whatever the user's culture is.
		label.SetText(text.ToUpperInvariant());
		return label;
	}

	private static Label Muted(string text)
	{
		var label = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
		label.AddCssClass("muted");
		label.SetText(text);
		return label;
	}

	private static Button LinkButton(string label, Action onClick)
	{
		// The row built by GtkUi.LinkRow is left-aligned to match the other controls in the tab.
		var button = GtkUi.LinkRow(label, onClick);
		button.Halign = Align.Start;
		return button;
	}

	/// <summary>
	/// A full-width switch row built by <c>GtkUi.SwitchRow</c>.
	/// </summary>
	private static Widget Toggle(string label, bool initial, Action<bool> onToggle) =>
		GtkUi.SwitchRow(label, initial, onToggle);

	/// <inheritdoc cref="Toggle(string, bool, Action{bool})"/>
	private static Widget Toggle(string label, bool initial, Action<bool> onToggle, out Switch toggle) =>
		GtkUi.SwitchRow(label, initial, onToggle, out toggle);
}
