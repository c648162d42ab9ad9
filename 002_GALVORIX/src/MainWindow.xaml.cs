using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Signing;
using GALVORIX.Views;
using BravelyAccount.Offer;
using BravelyAccountWpf;
using PdfAnnotationItem = GALVORIX.Services.Pdf.PdfAnnotationItem;

namespace GALVORIX;

public partial class MainWindow : Window
{
	internal static MainWindow? Current { get; private set; }

	internal ModalOverlayHost? ModalHost => _modalHost;

	private readonly MagicSigningClient _cloudClient = new(null);
	private int _selPage = -1;                                  // page with an active selection
	private readonly Ellipse[] _selHandleVisuals = new Ellipse[4];
	private int _fieldAdjustPage = -1;
	private readonly List<SignField> _stagedSignFields = new();

	private readonly PdfRenderService _renderer = new();
	private readonly SignatureStampService _stamper = new();
	private readonly PageOrganizeService _pageOrganizer = new();
	private readonly ObservableCollection<PageViewModel> _pages = [];
	private readonly List<StampPlacement> _placements = [];
	private readonly DraftStore _draftStore = new(AppPaths.DraftsDirectory);
	private GALVORIX.Services.Pdf.PdfPermissions _permissions = GALVORIX.Services.Pdf.PdfPermissions.All;
	private readonly Dictionary<int, IReadOnlyList<OcrWord>> _ocrPageWords = new();
	private int _zoomPercent = 100;
	private readonly LinkedList<int> _renderedLru = new();
	private readonly HashSet<int> _renderInFlight = new();
	private double _pendingAspect = 3;
	private System.Windows.Media.Color _annotationColor = AnnotationPalette.Default;
	private readonly List<PdfAnnotationItem> _annotations = [];
	private readonly List<FormFieldEdit> _formEdits = [];
	private readonly EditHistory _history = new();
	private readonly List<Ellipse> _paletteSwatches = new();
	private readonly List<Point> _inkDragPoints = new();      // page-local points while drawing ink
	private readonly List<SearchMatch> _searchMatches = new();
	private int _searchCurrentIndex = -1;
	private DateTime _lastFocusRearmUtc = DateTime.MinValue;

	public MainWindow()
	{
		InitializeComponent();
		Current = this;
		_modalHost = new ModalOverlayHost(this);
		PagesList.ItemsSource = _pages;
		BuildColorPalette();
		CommandBindings.Add(new CommandBinding(ApplicationCommands.Print, Print_CommandExecuted, Print_CanExecute));
		InputBindings.Add(new KeyBinding(ApplicationCommands.Print, new KeyGesture(Key.P, ModifierKeys.Control)));
		// Undo/Redo: Ctrl+Z / Ctrl+Y (+Ctrl+Shift+Z).
		CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo,
			(_, _) => Undo(),
			(_, e) => e.CanExecute = _history.CanUndo));
		CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo,
			(_, _) => Redo(),
			(_, e) => e.CanExecute = _history.CanRedo));
		InputBindings.Add(new KeyBinding(ApplicationCommands.Undo, new KeyGesture(Key.Z, ModifierKeys.Control)));
		InputBindings.Add(new KeyBinding(ApplicationCommands.Redo, new KeyGesture(Key.Y, ModifierKeys.Control)));
		InputBindings.Add(new KeyBinding(ApplicationCommands.Redo, new KeyGesture(Key.Z, ModifierKeys.Control | ModifierKeys.Shift)));
		Closed += (_, _) => _renderer.Dispose();
		Closed += (_, _) => { _searchCts?.Cancel(); _searchService?.Dispose(); };
		Closed += (_, _) => CleanupDecryptedScratch();
		PreviewKeyDown += MainWindow_PreviewKeyDown;
		PagesList.AddHandler(ScrollViewer.ScrollChangedEvent,
			new ScrollChangedEventHandler(PagesList_ScrollChanged));
		AllowDrop = true;
		DragEnter += MainWindow_DragOver;
		DragOver += MainWindow_DragOver;
		Drop += MainWindow_Drop;

		// Font-fallback notices are surfaced on the status line, the window's
		// general-purpose message area.
		Action<string> onFontNotice = msg =>
			Dispatcher.BeginInvoke(() => StatusText.Text = msg);
		// The handler may run off the UI thread, so the status write is marshalled through the
		// dispatcher; the lambda is kept in a local so the same delegate can be unsubscribed on
		// close.
		FontFallbackNotice.Raised += onFontNotice;
		Closed += (_, _) => FontFallbackNotice.Raised -= onFontNotice;

		ConfigureEntitlementGate();
		Activated += MainWindow_Activated;
		Closed += (_, _) =>
		{
			_focusActivationCts?.Cancel();
			_focusActivationCts?.Dispose();
			_gateActivationCts?.Cancel();
			_gateActivationCts?.Dispose();
		};
		Closing += MainWindow_Closing;
		Loaded += async (_, _) => await ApplyGateAndOpenPendingSafelyAsync();
		Deactivated += async (_, _) => await FlushAutosaveAsync();
		Closed += (_, _) => _autosaveDebounce?.Stop();

		ActivationService.Instance.EntitlementChanged += OnEntitlementChanged;
		Closed += (_, _) => ActivationService.Instance.EntitlementChanged -= OnEntitlementChanged;
	}

	/// <summary>
	/// Entitlement changes can arrive from any thread; Invoke hops to the UI thread before the gate
	/// is touched. The async lambda returns at its first await, so Invoke does not wait for the
	/// whole apply-and-open.
	/// </summary>
	private void OnEntitlementChanged() => Dispatcher.Invoke(async () => await ApplyGateAndOpenPendingSafelyAsync());

	/// <summary>
	/// Single choke point for every entitlement-driven open. Any throw during apply or the pending-open
	/// must NOT escape silently — that would leave a free user's window uncovered.
	/// On failure we log and FAIL CLOSED by re-surfacing the gate.
	/// </summary>
	private async Task ApplyGateAndOpenPendingSafelyAsync()
	{
		try
		{
			ApplyEntitlementGate(ActivationService.Instance);
			await TryOpenPendingIfUnlockedAsync();
			if (ActivationService.Instance.IsPro)
			{
				await OfferRecoveryIfAnyAsync();
			}
		}
		catch (Exception ex) { EnsureGateCoveredOnError("Entitlement gate apply/open failed; covering the editor (fail-closed).", ex); }
	}

	/// <summary>Best-effort log + fail-closed cover. Never propagates.</summary>
	private void EnsureGateCoveredOnError(string message, Exception? ex)
	{
		try { DiagnosticLogBuffer.Shared.Error("gate", message, ex); } catch { }
		try
		{
			// Reading IsPro can itself throw here; a throw counts as not Pro so the gate still
			// covers the editor.
			bool pro; try { pro = ActivationService.Instance.IsPro; } catch { pro = false; }
			if (!pro)
			{
				EntitlementGate.Visibility = Visibility.Visible;
				EntitlementGate.IsHitTestVisible = true;
			}
		}
		catch { }
	}

	private async void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
	{
		// Closing while the gate is up without a license shuts the whole app down.
		if (EntitlementGate.Visibility == Visibility.Visible && !ActivationService.Instance.IsPro)
		{
			Application.Current?.Shutdown();
			return;
		}

		// Set only after the user agreed to discard, so the Close() call below passes straight
		// through instead of asking again.
		if (_closeConfirmed)
		{
			return;
		}

		// No document, or nothing changed → close immediately.
		if (!HasUnsavedChanges)
		{
			return;
		}

		// There are unsaved changes: intercept the close, ask for confirmation.
		e.Cancel = true;
		var discard = await ConfirmDiscardUnsavedAsync().ConfigureAwait(true);
		if (discard)
		{
			_closeConfirmed = true;
			// Re-enters this handler; _closeConfirmed makes that second pass return without
			// cancelling.
			Close();
		}
		// If they cancel, the window stays open with their edits intact.
	}

	/// <summary>
	/// Toolbar account pill: opens the in-app settings/account window.
	/// </summary>
	private void Account_Click(object sender, RoutedEventArgs e)
	{
		(System.Windows.Application.Current as App)?.ShowSettings();
	}

	/// <summary>
	/// Themes and fills the in-window entitlement gate: the plan offer grid and the
	/// activation overlay shown while a purchase is verified.
	/// </summary>
	private void ConfigureEntitlementGate()
	{
		GateOfferGrid.Theme = OfferTheme.For("galvorix");
		GateOfferGrid.SurfaceTheme = GalvorixWpfTheme.Coal;
		// Slot identifiers here must match the tokens tracked in ApplyEntitlementGateCore and
		// mapped in BeginGateCheckout.
		GateOfferGrid.Slots = BravelyOffer.Slots("GALVORIX", "galvorix", default, true, null);
		GateOfferGrid.Eyebrow = "GALVORIX · PDF Editor & Signing";
		GateOfferGrid.Headline = "Edit, sign, and send any PDF. ASAP.";
		GateOfferGrid.Subhead = "A fast, native PDF editor for Mac, Windows, iPhone, iPad, and the web. Send a document and watch the signature land in real time.";
		GateOfferGrid.SlotPurchaseRequested += GateOfferGrid_SlotPurchaseRequested;
		GateActivationOverlay.Theme = OfferTheme.For("galvorix");
		GateActivationOverlay.SurfaceTheme = GalvorixWpfTheme.Coal;
	}

	/// <summary>
	/// Applies the ActivationService state to the in-window gate. Visible +
	/// hit-testable until a valid entitlement exists; everything else (the editor
	/// shell) is unchanged.
	/// First cover to appear while the window is restored snaps to the offer's
	/// launch size/position; the original bounds are restored the moment editing
	/// is permitted again.
	/// </summary>
	public void ApplyEntitlementGate(ActivationService activation)
	{
		try { ApplyEntitlementGateCore(activation); }
		catch (Exception ex) { EnsureGateCoveredOnError("ApplyEntitlementGate failed; covering the editor (fail-closed).", ex); }
	}

	private void ApplyEntitlementGateCore(ActivationService activation)
	{
		// Footer toggle MUST run before the IsPro early-return so signed-in/out copy stays correct when Pro.
		GateFooterSignedIn.Visibility = ActivationService.Instance.IsSignedIn
			? Visibility.Visible
			: Visibility.Collapsed;
		GateFooterSignedOut.Visibility = ActivationService.Instance.IsSignedIn
			? Visibility.Collapsed
			: Visibility.Visible;

		if (activation.IsPro)
		{
			// Only the transition from covered to uncovered restores bounds; repeated Pro applies
			// leave the window alone.
			if (EntitlementGate.Visibility != Visibility.Collapsed)
			{
				EntitlementGate.Visibility = Visibility.Collapsed;
				EntitlementGate.IsHitTestVisible = false;
				if (_gateSized)
				{
					_gateSized = false;
					// Bounds are put back only in the normal state; a maximized or minimized
					// window keeps its state and the saved bounds are dropped with _gateSized.
					if (WindowState == WindowState.Normal)
					{
						Left = _preGateBounds.Left;
						Top = _preGateBounds.Top;
						Width = _preGateBounds.Width;
						Height = _preGateBounds.Height;
						QueueFitNormalBounds();
					}
				}
			}
			return;
		}

		// The sizing and the paywall analytics run only on the transition to visible, so repeated
		// applies while already gated do not resize or double-count views.
		if (EntitlementGate.Visibility != Visibility.Visible)
		{
			if (!_gateSized && WindowState == WindowState.Normal)
			{
				// ActualWidth/ActualHeight are 0 before the first layout pass, so the requested
				// Width/Height are saved instead.
				_preGateBounds = new Rect(Left, Top,
					ActualWidth > 0 ? ActualWidth : Width,
					ActualHeight > 0 ? ActualHeight : Height);
				var size = BravelyOfferWindowSizer.Preferred(
					SystemParameters.WorkArea.Width,
					SystemParameters.WorkArea.Height,
					OfferWindowStep.Grid); // plan grid clearance
				Width = size.Width;
				Height = size.Height;
				// Centres the offer size in the work area, e.g. a 1920-wide area at Left 0 with an
				// 1100-wide size gives Left = (1920 − 1100) / 2 = 410.
				Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - size.Width) / 2d;
				Top = SystemParameters.WorkArea.Top + (SystemParameters.WorkArea.Height - size.Height) / 2d;
				_gateSized = true;
			}
			EntitlementGate.Visibility = Visibility.Visible;
			EntitlementGate.IsHitTestVisible = true;
			// One paywall view = each visible plan slot gets its presentation event.
			AnalyticsService.Instance.TrackPaywallShown("in_window_gate");
			AnalyticsService.Instance.TrackSlotViewed("GSO");
			AnalyticsService.Instance.TrackSlotViewed("FRONT_LTV");
			AnalyticsService.Instance.TrackSlotViewed("HOOK");
		}
	}

	private async System.Threading.Tasks.Task TryOpenPendingIfUnlockedAsync()
	{
		// Guards against a second open from overlapping entitlement events, activation and sync
		// all calling this at once.
		if (_gateOpenInFlight) return;
		if (!ActivationService.Instance.IsPro) return;

		var app = System.Windows.Application.Current as App;
		var pending = app?.PendingFilePath;
		if (string.IsNullOrWhiteSpace(pending)) return;

		var fileSystemPath = pending;
		// A path that no longer exists stays pending rather than being consumed.
		if (!System.IO.File.Exists(fileSystemPath)) return;

		_gateOpenInFlight = true;
		try
		{
			// Consumed before the await so a re-entrant call after the flag clears cannot open the
			// same file twice.
			app?.ConsumePendingFilePath();
			await OpenDocumentAsync(fileSystemPath, restartOnboarding: true, source: OpenSource.OsOpenWith);
		}
		finally
		{
			_gateOpenInFlight = false;
		}
	}

	// ----- Purchase / restore / sync / sign-in / sign-out actions -----

	private void GateOfferGrid_SlotPurchaseRequested(object? sender, BravelyAccountWpf.OfferSlotEventArgs e)
		=> _ = BeginGateCheckout(e.Slot);

	/// <summary>
	/// Any slot other than GSO and FrontLtv falls back to the monthly plan, matching the "HOOK"
	/// analytics token below.
	/// </summary>
	private static string PlanTokenForSlot(OfferSlot slot) => slot switch
	{
		OfferSlot.GSO => "premium_annual",
		OfferSlot.FrontLtv => "premium_lifetime",
		_ => "monthly"
	};

	/// <summary>
	/// Creates a checkout session and opens it in the default browser, then waits
	/// for the entitlement to activate so the unlock lands without any account re-linking.
	/// </summary>
	private async Task BeginGateCheckout(OfferSlot slot)
	{
		var plan = PlanTokenForSlot(slot);
		var slotToken = slot switch
		{
			OfferSlot.GSO => "GSO",
			OfferSlot.FrontLtv => "FRONT_LTV",
			_ => "HOOK",
		};
		AnalyticsService.Instance.TrackSlotSelected(slotToken);
		AnalyticsService.Instance.TrackPricingCtaClicked(plan, "in_window_gate");
		GateOfferGrid.BusySlot = slot;
		ShowGateStatus("Opening secure checkout in your browser…");
		try
		{
			var result = await ActivationService.Instance.CreateCheckoutSessionAsync(plan);
			if (!result.IsSuccess || string.IsNullOrWhiteSpace(result.CheckoutUrl))
			{
				ShowGateStatus(result.Message ?? "Couldn't start checkout. Try again in a minute.");
				GateOfferGrid.BusySlot = null;
				return;
			}
			// Checkout runs in the browser; the app waits here for the entitlement rather than
			// receiving a callback.
			OpenExternalUrl(result.CheckoutUrl!);
			// Stay on the activation overlay WHILE waiting for the purchase to land.
			GateOfferGrid.BusySlot = null;
			GateActivationOverlay.Detail = "Finish your purchase in your browser. We'll verify it and unlock GALVORIX automatically.";
			GateActivationOverlay.Show();
			// Cancellable so "continue in background" stops the wait.
			_gateActivationCts?.Cancel();
			_gateActivationCts?.Dispose();
			_gateActivationCts = new System.Threading.CancellationTokenSource();
			bool activated;
			try { activated = await ActivationService.Instance.WaitForActivationAsync(_gateActivationCts.Token); }
			catch (OperationCanceledException) { return; }
			GateActivationOverlay.Hide();
			if (activated)
			{
				AnalyticsService.Instance.TrackSubscriptionActivated(plan);
				ApplyEntitlementGate(ActivationService.Instance);
				await TryOpenPendingIfUnlockedAsync();
			}
			else
			{
				// Pending, not failure: the gate stays up with honest copy and
				// unlocks on a later entitlement refresh.
				ShowGateStatus("Your purchase is being processed. Your subscription will activate automatically — this screen will unlock as soon as it does.");
			}
		}
		catch (Exception ex)
		{
			GateActivationOverlay.Hide();
			// Only the exception type name is logged, not the message.
			DiagnosticFailureLog.LogCheckoutFailure("gate_checkout", null, raw: null, errorName: ex.GetType().Name, extra: null);
			ShowGateStatus("Couldn't start checkout. Check your connection and try again.");
			GateOfferGrid.BusySlot = null;
		}
	}

	private void GateActivationOverlay_ContinueInBackgroundRequested(object? sender, EventArgs e)
	{
		DiagnosticLogBuffer.Shared.Info("activation", "Gate activation overlay dismissed by user (continue in background); shared wait cancelled.");
		_gateActivationCts?.Cancel();
		GateActivationOverlay.Hide();
		ShowGateStatus("No problem — finish checkout in your browser anytime. GALVORIX unlocks automatically once your purchase lands, or tap Sync purchases.");
	}

	/// <summary>
	/// Re-checks the entitlement when the window regains focus, so a person returning
	/// from checkout never gets a "reopen the desktop app" dead end. One in-flight
	/// guard plus a minimum interval between re-checks.
	/// </summary>
	private void MainWindow_Activated(object? sender, EventArgs e)
	{
		if (ActivationService.Instance.IsPro) return;
		if (!ActivationService.Instance.IsSignedIn) return;
		var now = DateTime.UtcNow;
		// Rate-limits re-checks on frequent focus changes; the timestamp is set before the
		// in-flight check, so a skipped attempt still starts the interval.
		if (now - _lastFocusRearmUtc < FocusRefreshMinInterval) return;
		_lastFocusRearmUtc = now;
		// Atomic 0→1 claim; a re-check already running makes this focus event a no-op. The flag is
		// reset in finally so a failure cannot leave it stuck.
		if (System.Threading.Interlocked.CompareExchange(ref _activationInFlight, 1, 0) != 0) return;
		// Cancels the previous token without disposing it, as the earlier background task may
		// still hold it.
		_focusActivationCts?.Cancel();
		_focusActivationCts = new System.Threading.CancellationTokenSource();
		var token = _focusActivationCts.Token;
		// Runs off the UI thread; any unlock reaches the window through EntitlementChanged rather
		// than here.
		_ = System.Threading.Tasks.Task.Run(async () =>
		{
			try { await ActivationService.Instance.AttemptEntitlementActivationAsync(token); }
			catch (OperationCanceledException) { }
			catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("activation", "Focus entitlement re-check failed.", ex); }
			finally { System.Threading.Interlocked.Exchange(ref _activationInFlight, 0); }
		});
	}

	private async void GateSyncPurchases_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		AnalyticsService.Instance.TrackRestoreStarted();
		ShowGateStatus("Syncing your purchases…");
		try
		{
			await ActivationService.Instance.RefreshEntitlementsAsync();
			// Entitlements are refreshed first, then the ledger; IsPro is read only after both
			// complete.
			await PaywallProviderRegistry.Current.RefreshSubscriptionLedgerAsync(CancellationToken.None);
			var active = ActivationService.Instance.IsPro;
			AnalyticsService.Instance.TrackRestoreCompleted(active);
			ApplyEntitlementGate(ActivationService.Instance);
			await TryOpenPendingIfUnlockedAsync();
			if (!active)
			{
				ShowGateStatus("No active subscription was found for this account. Choose a plan above to unlock GALVORIX.");
			}
			else
			{
				HideGateStatus();
			}
		}
		catch (Exception ex)
		{
			DiagnosticFailureLog.LogCheckoutFailure("gate_sync_purchases", null, raw: null, errorName: ex.GetType().Name, extra: null);
			ShowGateStatus("Couldn't sync your purchases. Check your connection and try again.");
		}
	}

	/// <summary>
	/// Sign out / switch account: signs this device out so the user can sign back in
	/// here. Non-destructive to documents.
	/// </summary>
	private void GateSignOut_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		try
		{
			// Only the account state changes; open documents and pending files are left alone.
			ActivationService.Instance.SignOut();
			ShowGateStatus("Signed out. Sign in to sync purchases on this PC.");
		}
		catch (Exception ex)
		{
			DiagnosticLogBuffer.Shared.Warn("auth", "Gate sign-out failed.", ex);
			ShowGateStatus("Couldn't sign out. Try again.");
		}
	}

	private async void GateSignIn_Click(object sender, System.Windows.RoutedEventArgs e)
	{
		ShowGateStatus("Opening sign-in in your browser…");
		try
		{
			var result = await ActivationService.Instance.EnsureSignedInAsync("restore");
			if (result.IsSuccess)
			{
				await ActivationService.Instance.RefreshEntitlementsAsync();
				ApplyEntitlementGate(ActivationService.Instance);
				await TryOpenPendingIfUnlockedAsync();
				if (!ActivationService.Instance.IsPro)
				{
					ShowGateStatus("You're signed in. Choose a plan to unlock GALVORIX, or your access will appear here once it's restored.");
				}
				else
				{
					HideGateStatus();
				}
				return;
			}
			ShowGateStatus(result.Message ?? "Couldn't finish sign-in. Try again.");
		}
		catch (Exception ex)
		{
			DiagnosticFailureLog.LogAuthFailure("exception", null, raw: null, errorName: ex.GetType().Name, extra: null, phase: "gate_sign_in", stateCode: null, latencyMs: null);
			ShowGateStatus("Couldn't reach your account. Check your connection and try again.");
		}
	}

	private void GateTerms_Click(object sender, System.Windows.RoutedEventArgs e) => OpenExternalUrl("https://vendor.example/terms/galvorix");
	private void GatePrivacy_Click(object sender, System.Windows.RoutedEventArgs e) => OpenExternalUrl("https://vendor.example/privacy/galvorix");
	private void GateSupport_Click(object sender, System.Windows.RoutedEventArgs e) => OpenExternalUrl("https://vendor.example/contact?app=galvorix&platform=windows");

	// ----- Status helpers -----

	private void ShowGateStatus(string message)
	{
		GateStatusMessage.Text = message;
		GateStatusMessage.Visibility = Visibility.Visible;
	}

	private void HideGateStatus() => GateStatusMessage.Visibility = Visibility.Collapsed;

	/// <summary>
	/// Opens a URL in the default browser. Used for Terms/Privacy/Support and
	/// the checkout URL: the app never navigates to an arbitrary URL in-place.
	/// </summary>
	private static void OpenExternalUrl(string url)
	{
		try
		{
			// UseShellExecute is required on .NET to hand a URL to the default browser instead of
			// trying to run it as a program.
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
		}
		catch (Exception ex)
		{
			// Failures are only logged; the caller shows its own status text and is not told the
			// launch failed.
			DiagnosticLogBuffer.Shared.Warn("commerce", "OpenExternalUrl failed for " + url, ex);
		}
	}

	// ----------------- Annotation markers: whiteout + replacement text -----------------

	/// <summary>
	/// Commits a box-selected text edit: covers the selection with a whiteout and,
	/// unless only deleting, places the replacement text the user entered over it.
	/// </summary>
	private async void CommitTextEdit(Grid grid, int pageIndex, PdfPageWords pageWords, NormRect rect, string originalText, bool deleteOnly)
	{
		string? replacement = null;
		if (!deleteOnly)
		{
			// Marks the modal edit as open for the whole sheet, and the finally clears it even
			// when the user cancels.
			_textEditCommitInFlight = true;
			try
			{
				var dialog = new TextNoteView(originalText, "Edit text",
					"The original text is covered and your replacement is placed over it, baked in on save.",
					actionLabel: "Save");
				var result = await _modalHost!.ShowSheetAsync<string>(dialog,
					() => dialog.NoteText, canClose: true, widthDip: 440);
				// Cancel or blank input drops the whole edit, including the whiteout; use
				// delete-only to remove text.
				if (!result.Confirmed || string.IsNullOrWhiteSpace(result.Value))
				{
					RemoveTextEditHighlight();
					return;
				}
				replacement = result.Value!.Trim();
			}
			finally
			{
				_textEditCommitInFlight = false;
			}
		}

		RemoveTextEditHighlight();

		// The cover goes through WhiteoutRect against the page size; the replacement
		// block keeps the selection's own rect.
		var coverRect = TextEditGeometry.WhiteoutRect(rect, pageWords.PageWidthPt, pageWords.PageHeightPt);
		// The undo snapshot is taken before either annotation is added, so one undo removes both
		// the cover and the replacement.
		RecordUndoState();
		_annotations.Add(new PdfAnnotationItem
		{
			Kind = AnnotationKind.Whiteout,
			PageIndex = pageIndex,
			NormX = coverRect.X, NormY = coverRect.Y, NormWidth = coverRect.W, NormHeight = coverRect.H
		});
		if (!deleteOnly && !string.IsNullOrWhiteSpace(replacement))
		{
			var annot = new PdfAnnotationItem
			{
				Kind = AnnotationKind.ReplacementText,
				PageIndex = pageIndex,
				NormX = rect.X, NormY = rect.Y, NormWidth = rect.W, NormHeight = rect.H,
				Text = replacement
			};
			_annotations.Add(annot);
		}
		AnalyticsService.Instance.TrackTextEditUsed(deleteOnly ? "delete" : "edit");
		RedrawAllMarkers(0);
		UpdateToolbarEnabled();
		MarkEdited();
		StatusText.Text = deleteOnly
			? $"Text removed on page {pageIndex + 1}."
			: $"Text replaced on page {pageIndex + 1}.";
	}

	private void RemoveTextEditHighlight()
	{
		// The highlight is removed only when both its element and its grid are known; both
		// references are cleared either way.
		if (_textEditHighlight != null && _textEditHighlightGrid != null)
		{
			_textEditHighlightGrid.Children.Remove(_textEditHighlight);
		}
		_textEditHighlight = null;
		_textEditHighlightGrid = null;
	}

	// ----------------- Open / print / drag-and-drop -----------------

	private async void OpenPdf_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new OpenFileDialog
		{
			Title = "Open PDF",
			Filter = "PDF documents (*.pdf)|*.pdf|All files (*.*)|*.*",
			CheckFileExists = true
		};
		if (dialog.ShowDialog(this) != true)
		{
			return;
		}
		await OpenDocumentAsync(dialog.FileName, restartOnboarding: true, source: OpenSource.FilePicker);
	}

	private void Print_CanExecute(object sender, CanExecuteRoutedEventArgs e)
	{
		e.CanExecute = _renderer.IsLoaded;
		e.Handled = true;
	}

	private void Print_CommandExecuted(object sender, ExecutedRoutedEventArgs e)
	{
		Print_Click(sender, e);
		e.Handled = true;
	}

	/// <summary>Turns the mouse wheel into horizontal scrolling over the toolbar.</summary>
	private void Toolbar_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
	{
		if (sender is ScrollViewer viewer && viewer.ScrollableWidth > 0)
		{
			// Subtracting Delta makes wheel-down (negative Delta) scroll right.
			viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset - e.Delta);
			e.Handled = true;
		}
	}

	private void Print_Click(object sender, RoutedEventArgs e)
	{
		if (!_renderer.IsLoaded)
		{
			return;
		}
		var printDialog = new PrintDialog();
		if (printDialog.ShowDialog() != true)
		{
			return;
		}
		var dpi = PrintDpi(printDialog);
		var paginator = new PdfPrintPaginator(_renderer, _renderer.PageCount,
			new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight), dpi);
		printDialog.PrintDocument(paginator, DocumentDisplayName);
	}

	/// <summary>Printer resolution from the ticket (300 when unknown), kept within 96–600 DPI.</summary>
	private static int PrintDpi(PrintDialog printDialog)
	{
		// Horizontal resolution wins; vertical is used only when X is missing, then 300.
		var dpi = printDialog.PrintTicket.PageResolution?.X
			?? printDialog.PrintTicket.PageResolution?.Y
			?? 300;
		// For example a 1200-DPI ticket renders at 600 and a 72-DPI one at 96.
		return Math.Clamp(dpi, 96, 600);
	}

	private void MainWindow_DragOver(object sender, DragEventArgs e)
	{
		e.Effects = CanAcceptDrop(e) ? DragDropEffects.Copy : DragDropEffects.None;
		e.Handled = true;
	}

	private async void MainWindow_Drop(object sender, DragEventArgs e)
	{
		// Marked handled even when refused so the drop does not bubble to child controls.
		e.Handled = true;
		if (!CanAcceptDrop(e))
		{
			return;
		}
		var path = SingleDroppedPdfPath(e);
		if (path == null)
		{
			return;
		}
		await OpenDocumentAsync(path, restartOnboarding: true, source: OpenSource.DragDrop);
	}

	/// <summary>Drops are refused while the entitlement gate covers the editor.</summary>
	private bool CanAcceptDrop(DragEventArgs e)
	{
		// Refusing here also sets DragDropEffects.None in DragOver, so the cursor shows no drop
		// while gated.
		if (EntitlementGate.Visibility == Visibility.Visible)
		{
			return false;
		}
		return SingleDroppedPdfPath(e) != null;
	}
}
