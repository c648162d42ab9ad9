/*
 * Keeps a PDF viewer's document state and runs a background text read whose recognized words are
 * written into the document bytes and adopted only while nothing else is changing the document.
 * StartBackgroundTextRead sets _textReadCts as the single marker of a read in flight and starts
 * the read task; LandBackgroundTextAsync waits for QuietForTextLanding, writes and prepares the
 * new bytes on the thread pool, then checks the bytes and page ids again before
 * AdoptBackgroundText swaps them in. CancelBackgroundTextRead and EndBackgroundTextRead clear that
 * marker, but only for the source they were given. The same class names the document, renames it
 * by moving its file or by holding a display name until the first save, computes fit zoom, and
 * writes timestamped share copies under a cache folder.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Pdf.Ocr;
using GALVORIX.Teams;
using Galvorix.Core.Documents;
using Galvorix.Core.Marks;
using Galvorix.Core.Pages;
using Galvorix.Core.Pdf;
using Galvorix.Core.Pictures;
using Galvorix.Core.Text;
using Galvorix.Core.Shapes;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel : ViewModelBase, ITeamDocumentSource
{
    /// <summary>The read in flight, or null while none is running.</summary>
    private CancellationTokenSource? _textReadCts;

    /// <summary>Marks a second request during one read, so the loop reads again after the land rather than going idle.</summary>
    private bool _textReadAgain;

    /// <summary>The read was started by pages arriving rather than by a press.</summary>
    private bool _textReadArrival;

    /// <summary>What the status line held when this read started.</summary>
    private string? _textReadStatusAtStart;

    /// <summary>When this read started, for the duration the log reports.</summary>
    private Stopwatch? _textReadClock;

    /// <summary>Backing store for <see cref="BackgroundTextStatus"/>.</summary>
    private string? _backgroundTextStatus;

    internal const string ArrivalTextLine = "Making the scan searchable…";

    private string? _openedDisplayName;   // what an unsaved document is called until its first save

    private string? _renamedDisplayName;  // set by Rename while the document has no file
    /// <summary>
    /// Holds the document id, not a flag: RenameDocument stores _docId here and
    /// TakeSaveAfterUnsavedRename hands it back once and clears it.
    /// </summary>
    private string? _saveAfterUnsavedRename; // Rename named an unsaved document; the caller finishes with Save

    private readonly AnalyticsService _analytics;
    private byte[]? _pendingEncryptedBytes;
    private string? _pendingEncryptedPath;
    private byte[]? _pendingSignaturePng;
    private double _pendingSignatureAspect;
    private readonly SignatureSyncService _signatureSync;
    private readonly BravelyAccountService? _account;

    private string? _cloudDocumentId;

    private CancellationTokenSource? _renderCts;
    private CancellationTokenSource? _ocrCts;

    private string? _currentPath;   // null while the document has no file

    private bool _openedFromDesktop;

    private int _pageIndex;
    private int _documentEpoch;

    private readonly DraftService _drafts;
    /// <summary>
    /// Compared against the id from TakeSaveAfterUnsavedRename, so a save request left over from
    /// another document is refused.
    /// </summary>
    private string? _docId;
    /// <summary>
    /// Set to true once background words land, because the held bytes then differ from the bytes
    /// that were opened.
    /// </summary>
    private bool _pagesDirty;

    private CancellationTokenSource? _autosaveCts;

    /// <summary>
    /// While this is Saving, QuietForTextLanding is false, so background words wait rather than
    /// landing over a save.
    /// </summary>
    private SaveState _saveState = SaveState.Saved;

    private int _recentRenderFailures;
    private int _recentExportFailures;

    private volatile string? _activeSignSessionPhase;

    private byte[]? _pagePng;

    private ViewerTool _tool = ViewerTool.None;

    private int _annotationColorIndex;

    /// <summary>
    /// While true, background words are held back from landing.
    /// </summary>
    private bool _isBusy;

    private bool _hasDigitalSignature;
    private string? _signerName;
    private string? _signerEmail;
    private string? _signedAt;

    /// <summary>
    /// When true after words land, the search is scheduled again so hits include the new text.
    /// </summary>
    private bool _isFindOpen;
    private bool _findCaseSensitive;
    private bool _findWholeWord;
    private bool _findIndexing;
    private bool _findNoTextLayer;
    private CancellationTokenSource? _searchCts;
    private CancellationTokenSource? _debounceCts;

    private ViewerTool _toolBeforeFind = ViewerTool.None;

    internal const string TeamLibraryOpenSource = "team_library";

    private TaskCompletionSource? _sendDialogOpen;

    /// <summary>The document opened by the OS.</summary>
    private const string DesktopOpenSource = "os_open_with";

    private string? _notice;

    private const uint HighlightAlpha = 0x66000000; // 40% alpha

    public const uint NoteBackgroundAlpha = 0x40000000;

    private double _ocrProgress;
    private bool _isOcrRunning;

    private PdfOverlay _selectedOverlay;
    private OverlayDocument.OverlayState _mutationBefore;
    private bool _mutationActive;
    private PdfOverlay _mutationPartner;
    private OverlayDocument.OverlayState _mutationPartnerBefore;
    private SignFieldKind _pendingFieldType;
    private TextEditSelection _editSelection;
    private TextRunSelection _highlightText;
    private PdfWordService.ReadingFrame _highlightFrame;
    private double? _inkWeight;

    internal const string SignatureDeleteSyncFailed = "Couldn't remove that signature from your other devices just now. It's still here. Try again.";

    private int _signatureSyncs;
    private bool _isSyncingSignatures;
    private string? _signatureSyncError;

    public const string DetectedFieldStepKind = "detected-field";

    private bool _fieldModelValid;
    private string? _selectedFieldId;
    private bool _reviewShown;
    private CancellationTokenSource? _detectCts;
    private bool _isDetectingFields;
    private RelayCommand? _detectFieldsCommand;
    private RelayCommand? _editFieldsCommand;

    private CancellationTokenSource? _noticeCts;
    private bool _pendingSubmitNotice;
    private bool _findSearchPending;
    private int _noticeSeq;
    private NoResultsNotice _findNoResultsNotice;

    private IReadOnlyDictionary<int, IReadOnlyList<FormWidgetSpot>>? _widgetSpots;
    private byte[]? _widgetSpotsBytes;
    private bool _widgetSpotsLoading;
    private Task? _formDisplayRefresh;

    internal const string HistorySource = "history";

    private DocumentHistoryStore? _historyStore;
    private DocumentHistory? _documentHistory;
    /// <summary>
    /// A history step in progress keeps QuietForTextLanding false.
    /// </summary>
    private bool _historyStepInFlight;

    private int _notAnEdit;

    /// <summary>Handler captured for SignedOut cleanup.</summary>
    private Action<string?>? _signedOutAccountHandler;

    private const string DraftRecoverySource = "draft_recovery";

    public const string NudgeStepKind = "nudge";

    private NudgeStep _nudgeStep;

    public const string NewDocumentSource = "new";
    public const string BlankPageStepKind = "blank-page";

    /// <summary>
    /// Compared with NewDocumentSource so a new, never-saved document is called "Untitled" rather
    /// than "document".
    /// </summary>
    private string? _openSource;
    /// <summary>
    /// A step that has not completed blocks landing. A completed task or null does not.
    /// </summary>
    private Task? _pendingPageStep;
    private RelayCommand? _newDocumentCommand;
    private RelayCommand? _insertBlankPageCommand;

    public const string BlankPageFromMenu = "menu";
    public const string BlankPageFromSidebar = "sidebar";

    private PagesSidebarPreference _sidebarPreference;

    public const string ThumbnailDeleteTitle = "Delete Page";

    private CropSession _crop;
    private PictureBorderDefaults _borderDefaults;
    private Guid? _liveBorderPicture;
    private RelayCommand? _insertImageCommand;
    private PictureBarState? _lastPictureBar;

    public const string PictureMime = "application/x-dev.bravely.galvorix.image-stamp+json";

    private bool _placedTextModelValid;
    /// <summary>
    /// Non-null while a placed text is being edited; landing waits until it is cleared.
    /// </summary>
    private PlacedTextEditor? _editor;
    private PlacedTextGroup _selectedPlacedText;
    private TextFavorites _favorites;
    private TextStyleDefaults _styleDefaults;
    private string? _liveInkGroupId;

    public const string PlacedTextMime = "application/x-dev.bravely.galvorix.placed-text+json";

    public const string RotateStepKind = "rotate";
    public const string RotateFromMenu = "menu";
    public const string RotateFromSidebar = "sidebar";
    public const string RotateFromOrganize = "organize";

    private RelayCommand? _rotateLeftCommand;
    private RelayCommand? _rotateRightCommand;

    public const string ShapeStepKind = "shape";

    private bool _shapeModelValid;
    private Guid? _selectedShapeId;
    private ShapeKind? _armedShape;
    private ShapeDefaults _shapeDefaults;
    private ShapeStep _openShapeStyleStep;
    private ShapeBarState _lastShapeBar;

    private int _opensInFlight;
    private bool _takingHandedOpen;
    private string? _openingPath;
    private string? _openFailure;

    private TextBlockSelection _editBlock;
    private byte[]? _editBlockBytes;
    private (int, NormRect)? _editAnchor;
    private byte[]? _editAnchorBytes;

    public const string NoSelectableTextMessage = "No selectable text here — run Make Searchable first.";

    private string? _liveBorderGroupId;

    private IReadOnlyDictionary<int, IReadOnlyList<PdfLink>>? _links;
    private byte[]? _linksBytes;
    private bool _linksLoading;

    private byte[]? _textLayersBytes;
    private PageTextReader _textReader;
    private TextBlockSelection _pageTextSelection;

    /// <summary>The status words the background read shows, or null while it is not running.</summary>
    public string? BackgroundTextStatus
    {
        get => _backgroundTextStatus;
        private set => SetField(ref _backgroundTextStatus, value);
    }

    /// <summary>True while the background read is running.</summary>
    public bool IsReadingTextInBackground => _textReadCts != null;

    /// <summary>
    /// Chooses singular or plural wording: 1 gives "Making 1 new page searchable…", 3 gives "Making
    /// 3 new pages searchable…".
    /// </summary>
    internal static string BackgroundTextLine(int pages) =>
        pages == 1 ? "Making 1 new page searchable…" : $"Making {pages} new pages searchable…";

    /// <summary>Starts the background text read if a document and engine say it can run; a second request during a read asks for one more pass.</summary>
    private void StartBackgroundTextRead(string source, bool arrival = false)
    {
        // No document, no permission to modify, or a foreground recognition already running:
        // return quietly and start nothing.
        if (!HasDocument || !_permissions.CanModify || IsOcrRunning)
        {
            return;
        }
        // With no engine, the failure is reported to analytics with reason no_engine and no read
        // starts.
        if (!_ocr.IsAvailable)
        {
            _analytics?.Track("ocr_failed", Props(("reason", "no_engine")));
            return;
        }
        // Only one read runs at a time; a second request just sets the flag for the running read
        // and returns.
        if (_textReadCts != null)
        {
            _textReadAgain = true;
            return;
        }
        // The status text and clock are captured before the task starts, so AdoptBackgroundText
        // can tell whether someone else changed the status meanwhile and can report the duration.
        var cts = new CancellationTokenSource();
        _textReadCts = cts;
        _textReadArrival = arrival;
        _textReadStatusAtStart = StatusText;
        _textReadClock = Stopwatch.StartNew();
        // Raised after _textReadCts is set, because IsReadingTextInBackground is computed from it.
        OnPropertyChanged(nameof(IsReadingTextInBackground));
        // The task is kept in _textRead so BackgroundTextSettledForTestsAsync can await it.
        _textRead = RunBackgroundTextReadAsync(source, cts, 0);
    }

    private void CancelBackgroundTextRead(string reason)
    {
        // With no read in flight there is nothing to cancel and nothing is logged.
        var cts = _textReadCts;
        if (cts == null)
        {
            return;
        }
        // Cleared before cancelling so no follow-up pass starts after this read stops.
        _textReadAgain = false;
        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed: the read has ended on its own.
        }
        // Clears the in-flight state at once, without waiting for the read task to notice the
        // cancellation.
        EndBackgroundTextRead(cts);
        DiagnosticLogBuffer.Shared.Info("ocr", "background_read_stopped reason=" + reason);
    }

    private void EndBackgroundTextRead(CancellationTokenSource cts)
    {
        // A read that ends after it was cancelled and replaced must not clear the newer read's
        // state, so only the matching source clears it.
        if (!ReferenceEquals(_textReadCts, cts))
        {
            return;
        }
        _textReadCts = null;
        BackgroundTextStatus = null;
        OnPropertyChanged(nameof(IsReadingTextInBackground));
    }

    /// <summary>
    /// Writes the read words into the held bytes off the UI thread, then adopts the result if the
    /// document did not change meanwhile; otherwise tries again. Returns true when some pages were
    /// passed over.
    /// </summary>
    private async Task<bool> LandBackgroundTextAsync(
        IReadOnlyList<(object PageId, OcrPageRead Read)> reads,
        CancellationTokenSource cts,
        string source)
    {
        // Each pass that finds the document changed after writing counts one attempt. After 50
        // such passes the read gives up.
        var ct = cts.Token;
        int attempt = 0;
        while (attempt < 50)
        {
            // Polls every TextLandingPoll until nothing is changing the document. Task.Delay
            // throws when the token is cancelled, so a cancel during this wait ends the method
            // with an exception, not with false.
            while (!ct.IsCancellationRequested && !QuietForTextLanding())
            {
                await Task.Delay(TextLandingPoll, ct).ConfigureAwait(true);
            }
            if (ct.IsCancellationRequested || !HasDocument) { return false; }
            var current = _renderer.CurrentBytes;
            // A page id list out of step with the page count means the ids can't be matched to
            // pages, so nothing lands.
            if (current == null || _pageIds.Count != PageCount)
            {
                return false;
            }
            // Reads are matched by page id against a snapshot, so a page moved since the read
            // still gets its words. A deleted page gives index -1 and is dropped. Example: three
            // reads, one page deleted since, gives placed 2, dropped 1.
            var ids = _pageIds.ToArray();
            var placed = reads.Select(r => (Index: Array.IndexOf(ids, r.PageId), r.Read))
                              .Where(p => p.Index >= 0)
                              .ToList();
            int dropped = reads.Count - placed.Count;
            if (placed.Count == 0)
            {
                DiagnosticLogBuffer.Shared.Info("ocr",
                    $"background_read_dropped pages={dropped}");
                return false;
            }

            // Writing and preparing run off the UI thread on the snapshot bytes. Prepared stays
            // null when the write produced no bytes.
            var (write, prepared) = await Task.Run(async () =>
            {
                var written = OcrService.WriteTextLayers(current, placed);
                PdfRenderService.Prepared? ready = written.Bytes == null
                    ? null
                    : await _renderer.PrepareAsync(written.Bytes, ct).ConfigureAwait(false);
                return (written, ready);
            }, ct).ConfigureAwait(true);

            // A cancel during the write throws the work away.
            if (ct.IsCancellationRequested)
            {
                return false;
            }

            // When BeforeTextLandsForTests is set, it is awaited before the checks below, so the
            // document can be changed between the write and the comparison.
            var beforeLand = BeforeTextLandsForTests;
            if (beforeLand != null)
            {
                await beforeLand().ConfigureAwait(true);
            }

            // The bytes are compared by reference, the page ids in order, and quietness again. Any
            // difference logs and loops, so the words are rewritten onto the fresh bytes.
            if (_renderer.CurrentBytes != current || !_pageIds.SequenceEqual(ids) || !QuietForTextLanding())
            {
                DiagnosticLogBuffer.Shared.Info("ocr",
                    "background_read_rewrite the document changed while the words were written");
            }
            else
            {
                // Passed-over pages are reported even when nothing was written.
                bool passedOver = write.PassedOver.Count > 0;
                if (prepared == null)
                {
                    DiagnosticLogBuffer.Shared.Info("ocr",
                        $"background_read_nothing_written passed_over={write.PassedOver.Count} dropped={dropped}");
                    return passedOver;
                }
                AdoptBackgroundText(prepared, write, dropped, source);
                return passedOver;
            }
            attempt++;
        }
        // Reached only after 50 passes that each found the document changed.
        DiagnosticLogBuffer.Shared.Warn("ocr",
            "background_read_gave_up the document kept changing while the words were written", null);
        return false;
    }

    /// <summary>Nothing else is changing the document, so the background read's words may land.</summary>
    private bool QuietForTextLanding() =>
        HasDocument && !_isBusy && !IsOcrRunning
        && !_historyStepInFlight && _editor == null && !GestureInProgress
        && (_pendingPageStep == null || _pendingPageStep.IsCompleted)
        && _saveState != SaveState.Saving;

    /// <summary>
    /// The renderer takes the prepared bytes. Search and the word layer are reopened on them, so
    /// find and text selection see the new words.
    /// </summary>
    private void AdoptBackgroundText(
        PdfRenderService.Prepared prepared, OcrLayerWrite write, int dropped, string source)
    {
        _renderer.Adopt(prepared);
        var bytes = prepared.Bytes;
        _search.Open(bytes);
        OpenWordLayer(bytes);
        _pagesDirty = true;
        // When pages arriving started the read and history shows these bytes as the opened state,
        // or history already holds an unrecorded edit, OnDirtyChanged runs through NotAnEdit.
        // Otherwise it runs directly.
        if ((_textReadArrival && DocumentHistoryOpenedAs(bytes)) || (_documentHistory?.HasUnrecordedEdit ?? false))
        {
            NotAnEdit(OnDirtyChanged);
        }
        else
        {
            OnDirtyChanged();
        }
        // The success message replaces the status only for an arrival read, and only if the status
        // is unchanged since the read began.
        if (_textReadArrival && StatusText == _textReadStatusAtStart)
        {
            StatusText = "The scan is searchable.";
        }
        RaiseCommandStates();
        if (_isFindOpen)
        {
            ScheduleSearch(true, true);
        }
        // Elapsed is 0 without a clock. The skipped count adds passed-over and dropped pages, so 2
        // passed over and 1 dropped reports 3.
        long elapsed = _textReadClock?.ElapsedMilliseconds ?? 0L;
        DiagnosticLogBuffer.Shared.Info(
            "ocr",
            $"background_read_landed written={write.Written} " +
            $"passed_over={write.PassedOver.Count} dropped={dropped} ms={elapsed}");
        _analytics?.Track("ocr_completed",
            Props(
                ("page_count", PageCount),
                ("ocr_page_count", write.Written),
                ("skipped_page_count", write.PassedOver.Count + dropped),
                ("duration_ms", elapsed)));
        _analytics?.Track("scan_ocr_applied", Props(("source", source)));
    }

    internal Task InsertScannedPagesForTestsAsync(byte[] pdf, int index, bool replace) =>
        InsertScannedPagesAsync(pdf, index, replace, _docId);

    /// <summary>Waits until the background text read, including any read that follows it, has finished.</summary>
    internal async Task BackgroundTextSettledForTestsAsync()
    {
        // Loops because _textRead may be replaced by a follow-up read while the current one is
        // awaited.
        while (!_textRead.IsCompleted)
        {
            await _textRead.ConfigureAwait(true);
        }
    }

    internal Func<Task>? BeforeTextLandsForTests { get; set; }

    /// <summary>
    /// Precedence is file name, then the rename name plus ".pdf", then the opened display name as
    /// given, then "Untitled.pdf". For example, a path ending in Report.pdf gives "Report.pdf".
    /// </summary>
    public string? DocumentName
    {
        get
        {
            if (!HasDocument)
            {
                return null;
            }
            if (_currentPath != null)
            {
                return Path.GetFileName(_currentPath);
            }
            if (_renamedDisplayName != null)
            {
                return _renamedDisplayName + ".pdf";
            }
            if (!string.IsNullOrWhiteSpace(_openedDisplayName))
            {
                return _openedDisplayName;
            }
            return "Untitled.pdf";
        }
    }

    public bool CanRenameDocument => HasDocument;

    /// <summary>
    /// Has no extension. Unlike DocumentName, it ignores _openedDisplayName and falls back to
    /// "Untitled" or "document".
    /// </summary>
    private string DocumentBaseName =>
        _currentPath != null
            ? Path.GetFileNameWithoutExtension(_currentPath)
            : _renamedDisplayName ?? (_openSource == NewDocumentSource ? "Untitled" : "document");

    private void RaiseDocumentName() => OnPropertyChanged(nameof(DocumentName));

    public RenameOutcome RenameDocument(string typed)
    {
        // Cleared first so a rejected or unchanged rename leaves no stale save request behind.
        _saveAfterUnsavedRename = null;
        if (!HasDocument)
        {
            return RenameOutcome.Unchanged;
        }
        // Validate returns a problem to show, or hands back the cleaned name in name.
        var problem = DocumentRename.Validate(typed, out var name);
        if (problem.HasValue)
        {
            return RenameOutcome.Rejected(DocumentRename.Message(problem.Value));
        }
        // Captured before the rename, because AfterRename decides on autosave from the state
        // before.
        bool hadUnsaved = HasUnsavedChanges;
        if (_currentPath == null)
        {
            // The comparison is ordinal, so a change in case alone still counts as a rename.
            if (string.Equals(name, DocumentRename.EditableName(DocumentName ?? string.Empty), StringComparison.Ordinal))
            {
                return RenameOutcome.Unchanged;
            }
            _renamedDisplayName = name;
            AfterRename(false, hadUnsaved);
            // An unsaved document is only renamed for display. The caller takes this id through
            // TakeSaveAfterUnsavedRename to finish with a save.
            _saveAfterUnsavedRename = _docId;
            return RenameOutcome.Renamed;
        }

        // For a taken name, the message names the clashing path. For a failure, the reason is
        // logged redacted and a generic message is shown.
        var result = DocumentRename.Move(_currentPath, name, null);
        switch (result.Kind)
        {
            case RenameMoveKind.Unchanged:
                return RenameOutcome.Unchanged;
            case RenameMoveKind.Taken:
                return RenameOutcome.Rejected(DocumentRename.TakenMessage(result.Path));
            case RenameMoveKind.Failed:
                DiagnosticLogBuffer.Shared.Warn("rename",
                    "rename_failed reason=" + LogRedaction.Redact(result.Reason ?? string.Empty), null);
                return RenameOutcome.Rejected("That file couldn't be renamed. Check you can make changes in the folder it's in.");
            default:
                // After a move, the path, the history's file and the recents entry all follow the
                // new path, and the old recents entry is removed.
                var previous = _currentPath;
                _currentPath = result.Path;
                WithDocumentHistory(h => h.FileMoved(result.Path));
                Recents?.Remove(previous);
                Recents?.Record(result.Path, null);
                AfterRename(true, hadUnsaved);
                return RenameOutcome.Renamed;
        }
    }

    private void AfterRename(bool backedByFile, bool hadUnsaved)
    {
        // Autosave is scheduled only when there were unsaved changes before the rename.
        if (hadUnsaved)
        {
            ScheduleAutosave();
        }
        StatusText = "Renamed.";
        _analytics?.Track("document_renamed", Props(
            ("backed_by_file", backedByFile),
            ("had_unsaved_changes", hadUnsaved)));
        RaiseDocumentName();
    }

    /// <summary>
    /// One-shot: a second call returns null until another unsaved rename sets it again.
    /// </summary>
    public string? TakeSaveAfterUnsavedRename()
    {
        var docId = _saveAfterUnsavedRename;
        _saveAfterUnsavedRename = null;
        return docId;
    }

    /// <summary>
    /// True only for the current document, still without a file, not view-only, idle, not saving,
    /// with Save and Save As both runnable, and not linked to a team.
    /// </summary>
    public bool CanAskWhereToSaveRenamed(string? docId) =>
        !string.IsNullOrEmpty(docId)
        && HasDocument
        && string.Equals(docId, _docId, StringComparison.Ordinal)
        && _currentPath == null
        && _permissions != PdfPermissions.ViewOnly
        && !IsBusy
        && !IsSaving
        && SaveCommand.CanExecute(null)
        && SaveAsCommand.CanExecute(null)
        && TeamsStore.Shared?.Link(_docId) == null;

    /// <summary>
    /// Any value other than the two fit modes is labelled "Actual Size".
    /// </summary>
    public static string FitModeLabel(FitMode mode) => mode switch
    {
        FitMode.FitWidth => "Fit Width",
        FitMode.FitPage => "Fit Page",
        _ => "Actual Size",
    };

    /// <summary>
    /// Example: a 612 by 792 point page in a 1000 by 800 viewport with gutter 16 gives fit width
    /// 968/612 ≈ 1.58. Fit page takes the smaller of that and 768/792 ≈ 0.97, so 0.97, before
    /// clamping to the gesture zoom limits.
    /// </summary>
    public double ZoomFor(FitMode mode, double viewportWidth, double viewportHeight, double gutter = 16d)
    {
        if (mode == FitMode.ActualSize || !HasDocument)
        {
            return 1d;
        }
        // The page index is clamped into range so a stale index still measures a real page.
        var (width, height) = PageSizePoints(Math.Clamp(PageIndex, 0, Math.Max(0, PageCount - 1)));
        // A degenerate page or viewport gives zoom 1 rather than dividing by zero or going
        // negative.
        if (width <= 0d || height <= 0d || viewportWidth <= 0d)
        {
            return 1d;
        }
        double fitWidth = (viewportWidth - 2d * gutter) / width;
        // A non-positive viewport height falls back to fitting the width, even for Fit Page.
        double zoom = mode == FitMode.FitWidth || viewportHeight <= 0d
            ? fitWidth
            : Math.Min(fitWidth, (viewportHeight - 2d * gutter) / height);
        return Math.Clamp(zoom, ZoomGestures.MinZoom, ZoomGestures.MaxZoom);
    }

    public Task SetZoomAsync(FitMode mode, double viewportWidth, double viewportHeight)
    {
        if (!HasDocument)
        {
            return Task.CompletedTask;
        }
        return SetZoomAsync(ZoomFor(mode, viewportWidth, viewportHeight));
    }

    internal static string ShareRoot
    {
        get
        {
            // Uses XDG_CACHE_HOME when it is set and non-empty, otherwise .cache under the user
            // profile.
            var cacheHome = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            var root = !string.IsNullOrEmpty(cacheHome)
                ? cacheHome
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
            return Path.Combine(root, "GALVORIX", "share");
        }
    }

    /// <summary>
    /// The file to hand to a share: the open file itself when it is saved, otherwise a fresh copy
    /// of the current bytes, with any pending marks flattened in. Null if nothing could be prepared.
    /// </summary>
    public async Task<string?> PrepareShareFileAsync()
    {
        if (!HasDocument)
        {
            return null;
        }
        // A live edit is committed first so it is counted in HasUnsavedChanges and in the bytes
        // copied.
        CommitLiveEdit();
        // The saved file itself is handed out only when it has no unsaved changes and still exists
        // on disk.
        if (_currentPath != null && !HasUnsavedChanges && File.Exists(_currentPath))
        {
            return _currentPath;
        }
        var bytes = _renderer.CurrentBytes;
        if (bytes == null)
        {
            return null;
        }
        try
        {
            // Marks are flattened in only when some are pending; otherwise the current bytes are
            // written as they are.
            var output = HasPendingMarks
                ? await _signer.FlattenAsync(bytes, _overlays, _formEdits, PlacedTextsForWriter, false, default).ConfigureAwait(true)
                : bytes;
            // Old copies are pruned before a new folder is made. The UTC timestamp to the
            // millisecond keeps successive shares in separate folders.
            PruneShareCopies();
            var folder = Path.Combine(ShareRoot, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(folder);
            TryMakePrivate(folder);
            var path = Path.Combine(folder, ShareFileName(DocumentBaseName));
            await File.WriteAllBytesAsync(path, output).ConfigureAwait(true);
            return path;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("share",
                "share_copy_failed exception=" + ex.GetType().FullName + " message=" + LogRedaction.Redact(ex.Message), ex);
            StatusText = "Couldn't prepare the PDF to share.";
            return null;
        }
    }

    /// <summary>
    /// Nul and path separators become '-', then the name is trimmed. Examples: "a/b" gives
    /// "a-b.pdf", ".hidden" gives "document.hidden.pdf", and null or blank gives "document.pdf".
    /// </summary>
    internal static string ShareFileName(string? baseName)
    {
        var name = new string((baseName ?? string.Empty)
            .Select(c => c is '\0' or '/' or '\\' ? '-' : c)
            .ToArray()).Trim();
        if (name.Length == 0 || name.StartsWith('.'))
        {
            name = "document" + name;
        }
        return name + ".pdf";
    }

    public void TrackSharedByCopy()
    {
        StatusText = "Copied the PDF. Paste it into a folder, a chat or an email.";
        _analytics?.Track("document_shared", Props(("via", "copy")));
    }

    /// <summary>Removes share copies older than a day.</summary>
    private static void PruneShareCopies()
    {
        try
        {
            var root = ShareRoot;
            if (!Directory.Exists(root))
            {
                return;
            }
            foreach (var folder in Directory.GetDirectories(root))
            {
                // A folder whose creation time is more than 24 hours ago is deleted with its
                // contents. The first exception stops pruning the remaining folders for this call.
                if (Directory.GetCreationTimeUtc(folder) < DateTime.UtcNow.AddDays(-1d))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
        catch
        {
            // Best effort: a copy left behind is pruned next time.
        }
    }

    private static void TryMakePrivate(string folder)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                // On non-Windows systems, only the owner can read, write or enter the folder.
                File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
        }
        catch
        {
            // Best effort: the folder stays usable with its default mode.
        }
    }

    /// <summary>
    /// Chains with no account service.
    /// </summary>
    public PdfViewerViewModel(AnalyticsService analytics)
        : this(analytics, account: null)
    {
    }

    /// <summary>
    /// Chains with three nulls for the remaining constructor arguments.
    /// </summary>
    public PdfViewerViewModel(AnalyticsService analytics, BravelyAccountService? account)
        : this(analytics, account, null, null, null)
    {
    }
}
