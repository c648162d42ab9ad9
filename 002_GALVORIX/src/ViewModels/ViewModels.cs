using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galvorix.Core.Geometry;
using Galvorix.Core.Guides;
using GALVORIX.Services;

namespace GALVORIX.ViewModels
{
    /// <param name="query">Live probe of the default PDF app status.</param>
    /// <param name="makeDefault">Registration as the default PDF app.</param>
    /// <param name="dismissed">Whether the user already declined the Home prompt (`defaultPdfAppPromptDismissed`).</param>
    /// <param name="persistDismissed">Persists a new dismissal via the settings store (remembers across restarts).</param>
    /// <param name="track">Analytics hook; null disables telemetry.</param>
    public sealed class DefaultPdfAppViewModel : ViewModelBase
    {
        /// <summary>Shown after a failed attempt to become the default PDF app.</summary>
        public const string CouldNotChangeMessage =
            "GALVORIX couldn't be made your default PDF app. In your file manager, right-click a PDF, choose Open With, and set GALVORIX as the default.";

        /// <summary>
        /// Both delegates are awaited inside try/catch. A throwing query is treated as Unavailable,
        /// and a throwing registration as NotDefault.
        /// </summary>
        private readonly Func<Task<DefaultPdfAppStatus>> _query;
        private readonly Func<Task<DefaultPdfAppStatus>> _makeDefault;
        private readonly Action _persistDismissed;
        private readonly Action<string, IDictionary<string, object>> _track;
        private DefaultPdfAppStatus? _status;
        private bool _dismissed;
        private bool _isWorking;
        private bool _isChecking;
        private string? _errorText;

        internal DefaultPdfAppViewModel(
            Func<Task<DefaultPdfAppStatus>> query,
            Func<Task<DefaultPdfAppStatus>> makeDefault,
            bool dismissed,
            Action persistDismissed,
            Action<string, IDictionary<string, object>> track)
        {
            _query = query;
            _makeDefault = makeDefault;
            _dismissed = dismissed;
            _persistDismissed = persistDismissed;
            _track = track;
        }

        /// <summary>The desktop wiring: the xdg-mime probe and registration, the dismissal kept in the
        /// settings store, and <paramref name="analytics"/> (null disables telemetry).</summary>
        public DefaultPdfAppViewModel(AnalyticsService? analytics)
            : this(LinuxDesktopIntegration.QueryDefaultPdfAppAsync,
                LinuxDesktopIntegration.MakeDefaultPdfAppAsync,
                SettingsStore.GetBool(SettingsStore.DefaultPdfAppPromptDismissedKey, false),
                () => SettingsStore.SetBool(SettingsStore.DefaultPdfAppPromptDismissedKey, true),
                analytics is null ? null! : (name, props) => analytics.Track(name, props!))
        {
        }

        /// <summary>Current status: <c>null</c> until the first query settles.</summary>
        public DefaultPdfAppStatus? Status
        {
            get => _status;
            private set
            {
                if (SetField(ref _status, value))
                {
                    OnPropertyChanged(nameof(ShowHomeCard));
                    OnPropertyChanged(nameof(ShowMakeDefaultButton));
                    OnPropertyChanged(nameof(SettingsStatusText));
                }
            }
        }

        /// <summary>
        /// Home-card visibility: shown when the status is NotDefault and the user didn't dismiss it, or while a
        /// failed attempt's error text is showing.
        /// </summary>
        public bool ShowHomeCard => DecideHomeCard(_status, _dismissed, _errorText != null);

        /// <summary>
        /// Dismissal and IsDefault always hide the card, even when error text is showing.
        /// Unavailable or null status shows the card only while a failed attempt's error is
        /// present.
        /// </summary>
        internal static bool DecideHomeCard(DefaultPdfAppStatus? status, bool dismissed, bool hasError)
        {
            if (dismissed || status == DefaultPdfAppStatus.IsDefault)
                return false;
            return status == DefaultPdfAppStatus.NotDefault || hasError;
        }

        /// <summary>One reason the Home card is currently hidden, or "shown".</summary>
        internal string HiddenReason => DescribeHidden(_status, _dismissed);

        /// <summary>
        /// The checks run in order, so dismissal is reported first. Both NotDefault and a status
        /// not yet checked-then-set fall through to "shown".
        /// </summary>
        internal static string DescribeHidden(DefaultPdfAppStatus? status, bool dismissed)
            => dismissed
                ? "dismissed"
                : !status.HasValue
                    ? "not_checked_yet"
                    : status.Value == DefaultPdfAppStatus.IsDefault
                        ? "already_default"
                        : status.Value == DefaultPdfAppStatus.Unavailable
                            ? "cannot_check"
                            : "shown";

        /// <summary>Document-bar visibility: only for a document opened from the desktop, and only while the Home card would show.</summary>
        internal static bool DecideDocumentBar(DefaultPdfAppStatus? status, bool dismissed, bool openedFromDesktop, bool hasError = false)
            => openedFromDesktop && DecideHomeCard(status, dismissed, hasError);

        /// <summary>
        /// Document-bar visibility for the current state.
        /// </summary>
        public bool ShowDocumentBarFor(bool openedFromDesktop)
            => DecideDocumentBar(_status, _dismissed, openedFromDesktop, _errorText != null);

        /// <summary>Whether the "Set as default" action is offered.</summary>
        public bool ShowMakeDefaultButton => _status == DefaultPdfAppStatus.NotDefault;

        /// <summary>True while a registration runs, so one gesture never issues two registration calls.</summary>
        public bool IsWorking
        {
            get => _isWorking;
            private set => SetField(ref _isWorking, value);
        }

        /// <summary>Exact <see cref="CouldNotChangeMessage"/> after a failed registration, otherwise null.</summary>
        public string? ErrorText
        {
            get => _errorText;
            private set
            {
                if (SetField(ref _errorText, value))
                    OnPropertyChanged(nameof(ShowHomeCard));
            }
        }

        /// <summary>Preferences status line: one sentence per status, "Checking…" until the first query settles.</summary>
        public string SettingsStatusText => _status switch
        {
            DefaultPdfAppStatus.IsDefault => "GALVORIX is your default PDF app.",
            DefaultPdfAppStatus.NotDefault => "GALVORIX isn't your default PDF app.",
            DefaultPdfAppStatus.Unavailable => "GALVORIX can't check or change the default PDF app on this system.",
            _ => "Checking…",
        };

        /// <summary>
        /// One live probe. A throwing query counts as Unavailable. Never throws; a refresh arriving while a
        /// probe or attempt is already in flight is ignored.
        /// </summary>
        public async Task RefreshAsync()
        {
            // _isChecking is a plain field with no change notification. Only _isWorking reaches
            // the UI. A refresh never runs during a registration, so a stale probe can't overwrite
            // the registration result.
            if (_isChecking || _isWorking)
                return;
            _isChecking = true;
            try
            {
                DefaultPdfAppStatus current;
                try { current = await _query(); }
                catch { current = DefaultPdfAppStatus.Unavailable; }
                Status = current;
                // A probe clears a leftover error only once the app has actually become the
                // default. Any other result leaves the failure message in place.
                if (current == DefaultPdfAppStatus.IsDefault)
                    ErrorText = null;
            }
            finally { _isChecking = false; }
        }

        /// <summary>
        /// Tries to register the app as the default PDF app; anything but IsDefault afterwards shows
        /// <see cref="CouldNotChangeMessage"/>. A throwing registration counts as NotDefault.
        /// </summary>
        /// <param name="fromHomePrompt">True for the Home-prompt "Set as default" link — sends <c>choice=set_default</c> before registration.
        /// Otherwise no event is sent.</param>
        public async Task MakeDefaultAsync(bool fromHomePrompt)
        {
            // A second call while one is running returns before tracking. That way a double click
            // sends only one set_default event.
            if (_isWorking)
                return;
            if (fromHomePrompt)
                TrackChoice("set_default");
            IsWorking = true;
            // The previous error is cleared before the attempt, so the card's visibility follows
            // the new result instead of the old failure.
            ErrorText = null;
            try
            {
                DefaultPdfAppStatus result;
                try { result = await _makeDefault(); }
                catch { result = DefaultPdfAppStatus.NotDefault; }
                Status = result;
                ErrorText = result == DefaultPdfAppStatus.IsDefault ? null : CouldNotChangeMessage;
            }
            finally { IsWorking = false; }
        }

        /// <summary>
        /// "Not now": hides the Home card permanently (a throwing store must not veto the hide) and sends
        /// <c>choice=not_now</c>. Idempotent: a second call neither re-tracks nor re-persists.
        /// </summary>
        public void NotNow()
        {
            // _dismissed is set before persisting. If the store throws, the hide still takes
            // effect for this session.
            if (_dismissed) return;
            _dismissed = true;
            try { _persistDismissed(); } catch { }
            TrackChoice("not_now");
            OnPropertyChanged(nameof(ShowHomeCard));
        }

        private void TrackChoice(string choice)
        {
            // A null track delegate disables telemetry. A throwing tracker is ignored so the
            // prompt flow carries on.
            try { _track?.Invoke("default_handler_prompt_viewed", new Dictionary<string, object>
            {
                ["choice"] = choice,
            }); } catch { }
        }
    }

    /// <summary>
    /// One in-flight guided move of a mark box: whole-box alignment guides, kept on the page, and a commit
    /// that carries the mark's width and height unchanged.
    /// </summary>
    public sealed class GuidedMarkMove
    {
        private readonly BoxGuideMove _move;
        private readonly double _widthPx, _heightPx;

        public GuidedMarkMove(
            GuideSpace space,
            (double X, double Y, double W, double H) startNorm,
            double pressPx, double pressPy, double widthPx, double heightPx,
            AlignmentGuideDrag guides)
        {
            Space = space;
            StartNorm = startNorm;
            _widthPx = widthPx;
            _heightPx = heightPx;
            // The start box and press point are both converted into guide space. The page clamp
            // then works in the same units as the guides.
            var startBox = space.FromNormalized(startNorm.X, startNorm.Y, startNorm.W, startNorm.H);
            var press = space.FromView(pressPx, pressPy, widthPx, heightPx);
            // Every candidate rectangle is clamped to the page, so the whole box stays on the page
            // and not just the pointer.
            _move = GuideMove.Box(startBox, press, guides,
                r => GuideMove.KeepOnPage(r, space.Page));
        }

        public GuideSpace Space { get; }
        /// <summary>The mark's <b>normalized</b> bounds at move start (the commit carries its W/H
        /// unchanged — box MOVE, never resize).</summary>
        public (double X, double Y, double W, double H) StartNorm { get; }
        public IReadOnlyList<GuideSegment> Guides => _move.Guides;
        public bool IsReleased => _move.IsReleased;
        /// <summary>Whether the move differs from its start.</summary>
        public bool Changed => _move.Changed;

        /// <summary>Whether the move has alignment guides to snap to.</summary>
        public bool HasGuides => _move.Drag != null;

        /// <summary>One sampled step: normalized overlay bounds + guide state.</summary>
        public (double X, double Y, double W, double H) Sample(double px, double py, GuideModifiers mods)
        {
            var p = Space.FromView(px, py, _widthPx, _heightPx);
            var step = _move.Sample(p.X, p.Y, mods);
            return Norm(step.Value);
        }

        /// <summary>Re-render at the last hit. Null before any sample.</summary>
        public (double X, double Y, double W, double H)? Replay(GuideModifiers mods)
        {
            var step = _move.Replay(mods);
            if (!step.HasValue) return null;
            return Norm(step.Value.Value);
        }

        /// <summary>Release the grab at the given view point and commit; an unchanged move returns <see cref="StartNorm"/>.</summary>
        public (double X, double Y, double W, double H) Release(double px, double py, GuideModifiers mods)
        {
            var p = Space.FromView(px, py, _widthPx, _heightPx);
            var step = _move.Release(p.X, p.Y, mods);
            // An unchanged move returns the exact starting tuple. This avoids round-off from
            // converting back to normalized units.
            if (!_move.Changed) return StartNorm;
            return Norm(step.Value);
        }

        /// <summary>Release without a fresh view sample, at the last sampled position.</summary>
        public (double X, double Y, double W, double H) ReleaseAtLastSample()
        {
            var step = _move.Release();
            if (!_move.Changed) return StartNorm; // a plain click never drags
            return Norm(step.Value);
        }

        public (double X, double Y, double W, double H) Cancel()
        {
            _move.Cancel();
            return StartNorm;
        }

        /// <summary>Raw box result → normalized bounds. Box MOVE only: W/H are the pressed mark's
        /// own.</summary>
        private (double X, double Y, double W, double H) Norm(RectD value)
        {
            // If the result equals the starting rectangle, StartNorm is returned directly, so a
            // move with no effect reproduces its input exactly.
            if (value == _move.Start) return StartNorm;
            var normalized = Space.ToNormalized(value);
            // Only X and Y come from the moved box. W and H stay at the start values, so a clamp
            // or snap can never resize the mark.
            return (normalized.NX, normalized.NY, StartNorm.W, StartNorm.H);
        }
    }

}
