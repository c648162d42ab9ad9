using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using Galvorix.Core;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using CoreMarks = Galvorix.Core.Marks;
using Galvorix.Core.Forms;
using Galvorix.Core.Marks;
using Galvorix.Core.Shapes;
using Galvorix.Core.Text;
using BravelyAccount.Onboarding;
using Gdk;
using SkiaSharp;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel : ViewModelBase, Teams.ITeamDocumentSource
{
    /// <summary>
    /// Starts as an already-completed task, so awaiting it before any text read has begun returns
    /// at once.
    /// </summary>
    private Task _textRead = Task.CompletedTask;
    /// <summary>
    /// Interval between checks for a page's text layer; 150 ms by default.
    /// </summary>
    internal TimeSpan TextLandingPoll { get; set; } = TimeSpan.FromMilliseconds(150);
    private readonly PdfRenderService _renderer = new PdfRenderService();
    private readonly PdfSigningService _signer = new PdfSigningService();
    private readonly PdfPageService _pages = new PdfPageService();
    private readonly OverlayDocument _overlays = new OverlayDocument();
    private readonly SignatureLibraryStore _signatures = new SignatureLibraryStore();
    private readonly PdfTextSearchService _search = new PdfTextSearchService();
    private readonly PdfWordService _words = new PdfWordService();
    /// <summary>
    /// Not readonly, unlike the other services, so this engine can be replaced after construction.
    /// </summary>
    private GALVORIX.Services.Pdf.Ocr.OcrService _ocr = new GALVORIX.Services.Pdf.Ocr.OcrService(
        new GALVORIX.Services.Pdf.Ocr.TesseractOcrEngine(null, SettingsStore.OcrLanguage), null);
    private PdfPermissions _permissions = PdfPermissions.All;
    private readonly ImagesToPdfService _imagesToPdf = new ImagesToPdfService();
    private double _zoom = 1.0;
    private double _renderScale = 1.0;
    private string _statusText = "Open a PDF to get started.";
    private SavedSignature[] _library = Array.Empty<SavedSignature>();
    private FormFieldInfo[] _formFields = Array.Empty<FormFieldInfo>();
    private readonly List<FormFieldEdit> _formEdits = new List<FormFieldEdit>();
    private string _findText = string.Empty;
    /// <summary>
    /// -1 means no current find match; it stays -1 while _matches is empty.
    /// </summary>
    private int _findCurrentIndex = -1;
    private readonly List<SearchMatch> _matches = new List<SearchMatch>();
    public bool SearchFollowsHit { get; private set; } = true;
    private readonly Dictionary<Guid, SKBitmap> _inkMasks = new Dictionary<Guid, SKBitmap>();
    private readonly List<PlacedSignatureField> _placedFields = new List<PlacedSignatureField>();
    /// <summary>
    /// -1 means no placed signature field is active.
    /// </summary>
    private int _activeFieldIndex = -1;
    /// <summary>
    /// -1 on both highlight-text fields means no page.
    /// </summary>
    private int _highlightTextPage = -1;
    private int _highlightTextPending = -1;
    private Task _recognition = Task.CompletedTask;
    /// <summary>
    /// Upper bound on how long stopping recognition may wait, ten seconds by default.
    /// </summary>
    private TimeSpan _recognitionStopLimit = TimeSpan.FromSeconds(10);
    private readonly List<DetectedField> _detectedFields = new List<DetectedField>();
    private List<DetectedField> _detectedFieldBaseline = new List<DetectedField>();
    private IReadOnlyList<FormWidget> _fileWidgets = Array.Empty<FormWidget>();
    private IReadOnlyDictionary<(int, int), FieldBorder> _fieldBorders = new Dictionary<(int, int), FieldBorder>();
    private readonly Dictionary<int, FieldStack> _fieldStacks = new Dictionary<int, FieldStack>();
    /// <summary>
    /// Guards _rulesCache. The cache holds tasks rather than results, so callers asking for the
    /// same (int, int) key while work is in flight share one computation instead of starting
    /// another.
    /// </summary>
    private readonly object _rulesGate = new object();
    private readonly Dictionary<(int, int), Task<(IReadOnlyList<RuledLine>, ITextLayer)>> _rulesCache =
        new Dictionary<(int, int), Task<(IReadOnlyList<RuledLine>, ITextLayer)>>();
    private readonly NoResultsNoticePolicy _noResultsPolicy = new NoResultsNoticePolicy();
    internal int NoResultsNoticeGraceMs { get; set; } = 700;
    /// <summary>
    /// Volatile and replaced as a whole array, never changed in place. The screen-copy builder
    /// reads it through the lambda set in the constructor, so a reader always sees one complete
    /// snapshot of the edits.
    /// </summary>
    private volatile FormFieldEdit[] _formEditsForDisplay = Array.Empty<FormFieldEdit>();
    private IReadOnlyDictionary<string, FormFieldInfo> _fieldInfos = new Dictionary<string, FormFieldInfo>();
    /// <summary>
    /// Ordinal comparison, so field names that differ only in case or culture-sensitive form are
    /// separate keys.
    /// </summary>
    private readonly Dictionary<string, FormFieldEdit> _heldFormValues = new Dictionary<string, FormFieldEdit>(StringComparer.Ordinal);
    private Task _historyStep = Task.CompletedTask;
    private readonly Queue<bool> _historyPressesWaiting = new Queue<bool>();
    private Task _historyStepDraftWrite = Task.CompletedTask;
    private readonly Dictionary<Guid, (int Page, OverlayDocument.OverlayState State)> _savedMarks =
        new Dictionary<Guid, (int Page, OverlayDocument.OverlayState State)>();
    private Dictionary<int, PdfOverlay> _nativeByOrdinal = new Dictionary<int, PdfOverlay>();
    /// <summary>
    /// Keyed by the identity of the byte array, not its contents. An entry lives only as long as
    /// that array does, so equal bytes held in a different array get their own tint.
    /// </summary>
    private readonly ConditionalWeakTable<byte[], SignatureTint> _signatureTints = new ConditionalWeakTable<byte[], SignatureTint>();
    private readonly NudgeBurst _nudgeBurst = new NudgeBurst();
    /// <summary>
    /// Clock used by nudge bursts; by default UTC now, so bursts are timed independently of local
    /// clock changes.
    /// </summary>
    internal Func<DateTime> NudgeClock { get; set; } = () => DateTime.UtcNow;
    private readonly List<object> _pageIds = new List<object>();
    /// <summary>
    /// DateTime.MinValue on these timestamps means "never", so the first comparison against now
    /// always treats the last event as long past.
    /// </summary>
    private DateTime _liveBorderAt = DateTime.MinValue;
    private readonly List<PlacedTextGroup> _placedTexts = new List<PlacedTextGroup>();
    private List<PlacedTextGroup> _placedTextBaseline = new List<PlacedTextGroup>();
    private readonly Dictionary<int, (RectD, int)> _ptPageBoxes = new Dictionary<int, (RectD, int)>();
    private DateTime _lastLiveInk = DateTime.MinValue;
    internal IPreferenceStore PlacedTextPreferences { get; set; } = new SettingsPreferenceStore();
    private readonly List<ShapeModel> _shapes = new List<ShapeModel>();
    private List<ShapeModel> _shapeBaseline = new List<ShapeModel>();
    private readonly Dictionary<Guid, ShapeSource> _shapeSources = new Dictionary<Guid, ShapeSource>();
    private readonly Dictionary<Guid, long> _shapeZ = new Dictionary<Guid, long>();
    private readonly HashSet<Guid> _bakedShapes = new HashSet<Guid>();
    private readonly LiveEditStream<ShapeStyle> _shapeStream = new LiveEditStream<ShapeStyle>();
    /// <summary>
    /// -1 means no shape style edit is open.
    /// </summary>
    private int _openShapeStyleDepth = -1;
    /// <summary>
    /// Ordinal, as with the held form values.
    /// </summary>
    private readonly HashSet<string> _signaturesPlacedThisSession = new HashSet<string>(StringComparer.Ordinal);
    private DateTime _lastLiveBorder = DateTime.MinValue;
    private readonly Dictionary<int, ITextLayer> _textLayers = new Dictionary<int, ITextLayer>();

    public PdfViewerViewModel(AnalyticsService analytics, BravelyAccountService account, DraftService drafts,
        RecentDocuments? recents = null, ViewerShared? shared = null)
    {
        _analytics = analytics;
        _account = account;
        // A null drafts service is replaced by one built with null, so _drafts is never null after
        // construction.
        _drafts = drafts ?? new DraftService(null);
        InitDocumentHistory(account);
        Recents = recents;
        _favorites = shared?.Favorites;
        DefaultPdfApp = shared?.DefaultPdfApp ?? new DefaultPdfAppViewModel(analytics);
        // Not awaited: the view model is built without waiting on the default-app check.
        DefaultPdfApp.RefreshAsync();
        // Signature sync is created only when there is an account. Without one, _signatureSync is
        // left unassigned here even if a shared instance exists.
        if (account != null)
            _signatureSync = shared?.SignatureSync ?? new SignatureSyncService(_signatures,
                () => account.IsSignedIn,
                ct => account.GetSessionTokenAsync(ct));

        // Every command that reads _isBusy goes disabled while the view model is busy. Only the
        // commands that also accept IsOcrRunning stay live during recognition.
        OpenCommand = new RelayCommand(OpenAsync, () => !_isBusy);
        SaveCommand = new RelayCommand(SaveAsync, () => HasDocument && !_isBusy);
        PrintCommand = new RelayCommand(PrintAsync, () => HasDocument && !_isBusy);
        SaveAsCommand = new RelayCommand(SaveAsAsync, () => HasDocument && !_isBusy);
        SaveFlattenedCopyCommand = new RelayCommand(SaveFlattenedCopyAsync, () => HasDocument && !_isBusy);
        ProtectWithPasswordCommand = new RelayCommand(ProtectWithPasswordAsync, () => HasDocument && !_isBusy);
        ScanFromPhoneCommand = new RelayCommand(ScanFromPhoneAsync, () => !_isBusy);
        ImportPhotosCommand = new RelayCommand(ImportPhotosAsync, () => !_isBusy);
        MergePdfsCommand = new RelayCommand(MergePdfsAsync, () => HasDocument && _permissions.CanModify && !_isBusy);
        // Page navigation and zoom stay usable during OCR even though OCR sets busy, so the user
        // can keep reading while pages are recognized.
        NextPageCommand = new RelayCommand(() => GoToPageAsync(_pageIndex + 1),
            () => HasDocument && _pageIndex < PageCount - 1 && (!_isBusy || IsOcrRunning));
        PrevPageCommand = new RelayCommand(() => GoToPageAsync(_pageIndex - 1),
            () => HasDocument && _pageIndex > 0 && (!_isBusy || IsOcrRunning));
        ZoomInCommand = new RelayCommand(() => SetZoomAsync(StepZoom(_zoom, +1)), () => HasDocument && (!_isBusy || IsOcrRunning));
        ZoomOutCommand = new RelayCommand(() => SetZoomAsync(StepZoom(_zoom, -1)), () => HasDocument && (!_isBusy || IsOcrRunning));
        ZoomFitCommand = new RelayCommand(() => SetZoomAsync(1.0), () => HasDocument && (!_isBusy || IsOcrRunning));
        // An open editor enables Undo and Redo even when neither the overlays nor the history have
        // a step.
        UndoCommand = new RelayCommand(UndoAsync, () => HasDocument && (_editor != null || _overlays.CanUndo || CanUndoThroughHistory) && !_isBusy);
        RedoCommand = new RelayCommand(RedoAsync, () => HasDocument && (_editor != null || _overlays.CanRedo || CanRedoThroughHistory) && !_isBusy);
        CaptureSignatureCommand = new RelayCommand(CaptureSignatureAsync, () => HasDocument && !_isBusy);
        SendForSignatureCommand = new RelayCommand(SendForSignature, () => HasDocument && _permissions.CanModify && !_isBusy);
        CloseDocumentCommand = new RelayCommand(CloseDocumentAsync, () => HasDocument && !_isBusy);
        OpenHistoryCommand = new RelayCommand(OpenHistory);
        SetToolNoneCommand = new RelayCommand(() => Tool = ViewerTool.None);
        // The markup tools are off while Find is open or OCR is running. The None tool stays
        // available, so the user can always leave a tool.
        SetToolHighlightCommand = new RelayCommand(() => Tool = ViewerTool.Highlight, () => !_isFindOpen && !IsOcrRunning);
        SetToolFreehandCommand = new RelayCommand(() => Tool = ViewerTool.Freehand, () => !_isFindOpen && !IsOcrRunning);
        SetToolTextCommand = new RelayCommand(() => Tool = ViewerTool.TextNote, () => !_isFindOpen && !IsOcrRunning);
        SetToolAddTextCommand = new RelayCommand(() => Tool = ViewerTool.AddText, () => !_isFindOpen && !IsOcrRunning);
        SetToolEditTextCommand = new RelayCommand(() => Tool = ViewerTool.EditText, () => !_isFindOpen && !IsOcrRunning);
        FillFormCommand = new RelayCommand(FillFormAsync, () => HasFormFields && !_isBusy);
        OrganizePagesCommand = new RelayCommand(OrganizePagesAsync, () => HasDocument && !_isBusy);
        MakeSearchableCommand = new RelayCommand(MakeSearchableAsync, () => HasDocument && _permissions.CanModify && !_isBusy);
        MakeSearchableFromFindCommand = new RelayCommand(() => MakeSearchableAsync(fromFind: true),
            () => HasDocument && _permissions.CanModify && !_isBusy);
        // Enabled only while recognition runs. The lambda returns a completed task because
        // cancelling is synchronous.
        CancelMakeSearchableCommand = new RelayCommand(() => { CancelMakeSearchable(); return Task.CompletedTask; }, () => IsOcrRunning);
        OpenFindCommand = new RelayCommand(OpenFind, () => HasDocument);
        CloseFindCommand = new RelayCommand(() => { CloseFind(); return Task.CompletedTask; });
        // Find Next and Find Previous need at least one match. With none, they are disabled rather
        // than wrapping over an empty list.
        FindNextCommand = new RelayCommand(() => { FindNext(); return Task.CompletedTask; }, () => _matches.Count > 0);
        FindPrevCommand = new RelayCommand(() => { FindPrev(); return Task.CompletedTask; }, () => _matches.Count > 0);
        // The lambda reads _formEditsForDisplay each time it runs, not when it is created, so
        // later swaps of that array reach the renderer.
        _renderer.ScreenCopyBuilder = bytes => BuildScreenCopy(bytes, _formEditsForDisplay);
        _signer.ShapesProvider = ShapePlanForWriter;
        _signer.DetectedFieldsProvider = () => DetectedFieldsForWriter;
        _signer.SignatureColorProvider = SignatureColorOf;
        // Font warm-up and library sync are started here without awaiting, so the constructor
        // returns before either finishes.
        PlacedTextFonts.WarmUpAsync();
        ReloadLibrary();
        SyncLibraryAsync();
    }

    public Func<Task<string>>? OpenFileProvider { get; set; }
    public Func<string, Task<string>>? SaveFileProvider { get; set; }
    public Func<Task<(byte[] Bytes, double Aspect, bool Smooth)?>>? CaptureSignatureProvider { get; set; }
    public Func<string, Task<string>>? TextNoteProvider { get; set; }
    public Func<string, Task<string>>? TextItemProvider { get; set; }
    public Func<IReadOnlyList<FormFieldInfo>, IReadOnlyList<FormFieldEdit>, Task<IReadOnlyList<FormFieldEdit>>>? FillFormProvider { get; set; }
    public Func<SendForSignatureViewModel, Task>? SendForSignatureProvider { get; set; }
    public Func<GALVORIX.Services.SignSessionClient, Task>? SignHistoryProvider { get; set; }
    public Func<OrganizePagesViewModel, Task>? OrganizePagesProvider { get; set; }
    public Func<Task<SignedSaveChoice>>? ConfirmSaveOverSignatureProvider { get; set; }
    public Func<bool, Task<string?>>? PasswordProvider { get; set; }
    /// Ask for a password to lock a new copy.
    public Func<Task<string?>>? ProtectPasswordProvider { get; set; }
    /// Pick image files to turn into a PDF (multi-select).
    public Func<Task<IReadOnlyList<ImagesToPdfService.ImageInput>>>? PickImagesProvider { get; set; }
    /// Pick two or more PDF files to merge (multi-select).
    public Func<Task<IReadOnlyList<byte[]>>>? PickPdfsProvider { get; set; }
    /// As PickPdfsProvider, but each file's name rides along beside its bytes, in order.
    public Func<Task<IReadOnlyList<(string Name, byte[] Bytes)>>>? PickNamedPdfsProvider { get; set; }
    /// The shell's password prompt for MERGE sources only: (file name, is the saved one).
    public Func<string, bool, Task<string?>>? MergePasswordProvider { get; set; }
    public Func<ScanSessionViewModel, Task>? ScanSessionProvider { get; set; }
    public Func<string, Task<DraftRecoveryChoice>>? RecoverDraftProvider { get; set; }
    /// Asked before closing a document with unsaved changes: Save / Save as / Keep as draft,
    /// or discard it.
    public Func<Task<CloseUnsavedChoice>>? ConfirmCloseUnsavedProvider { get; set; }
    /// Asked of a document with unsaved changes when the app quits.
    public Func<Task<CloseUnsavedChoice>>? ConfirmQuitUnsavedProvider { get; set; }
    public bool HasDocument => _renderer.HasDocument;
    public int PageCount => _renderer.PageCount;

    string? Teams.ITeamDocumentSource.DocId => _docId;
    string? Teams.ITeamDocumentSource.FilePath => _currentPath;
    /// <summary>
    /// With no current path, the team gets the fixed name document.pdf.
    /// </summary>
    string Teams.ITeamDocumentSource.Filename => _currentPath is null
        ? "document.pdf" : System.IO.Path.GetFileName(_currentPath);
    string? Teams.ITeamDocumentSource.PersonalCloudDocumentId => _cloudDocumentId;
    async Task<byte[]?> Teams.ITeamDocumentSource.CurrentTeamBytesAsync(CancellationToken ct)
    {
        // Null tells the caller there is nothing to submit: no document, no bytes, a declined
        // confirm or a failed flatten.
        if (!HasDocument) return null;
        // Flush an in-progress live edit first so it is part of the submitted revision.
        CommitLiveEdit();
        var sourceBytes = _renderer.CurrentBytes;
        // An empty byte array is treated the same as no bytes.
        if (sourceBytes is null || sourceBytes.Length == 0) return null;
        // The same confirm a local save of this state gets (it submits OVER this
        // same signature set) -- never a silent sign of a changed document.
        if (!await ConfirmSignaturePreservingSaveAsync(sourceBytes)) return null;
        // Exactly the bytes a local Save would write. A flatten failure is absent,
        // not a crash in the caller's click handler.
        try
        {
            // Flattens the overlays, form edits and placed texts onto the current bytes, so the
            // team revision carries the same markup a local save would.
            return await _signer.FlattenAsync(sourceBytes, _overlays,
                _formEdits, PlacedTextsForWriter, false, ct);
        }
        catch (Exception ex)
        {
            // Only the exception type and a redacted message are logged; the document bytes never
            // reach the log.
            GALVORIX.Services.DiagnosticLogBuffer.Shared.Warn("teams",
                $"team_bytes_flatten_failed exception={ex.GetType().FullName} "
                + $"message={GALVORIX.Services.LogRedaction.Redact(ex.Message)}", ex);
            return null;
        }
    }
    void Teams.ITeamDocumentSource.ShowTeamStatus(string message) => StatusText = message;

    /// <summary>Opens a downloaded team draft and remembers which cloud document it is so
    /// the toolbar's Save / Save As write back to the team.</summary>
    public async Task OpenTeamDocumentAsync(byte[] bytes, string displayName, Teams.TeamDocumentLink link)
    {
        // Hand the open to a window already showing this document rather than opening a
        // second draft of it.
        CommitLiveEdit();
        // If another window already shows this document, the open runs there through its own
        // OpenTeamDocumentHereAsync, and this window opens nothing.
        if (await OpenedElsewhereAsync(null, v
                => v.OpenTeamDocumentHereAsync(bytes, displayName, link))) return;
        await OpenTeamDocumentHereAsync(bytes, displayName, link);
    }

    private async Task OpenTeamDocumentHereAsync(byte[] bytes, string displayName, Teams.TeamDocumentLink link)
    {
        await OpenBytesAsync(bytes, displayName, TeamLibraryOpenSource);
        // The id is read after the open completes, because OpenBytesAsync is what sets _docId.
        var id = _docId;
        // A null or empty id leaves the team link unset.
        if (id is not {Length: > 0}) return;
        // Only an open that produced a document id is ever linked.
        Teams.TeamsStore.Shared?.SetLink(id, link);
    }

    /// The team document this one is linked to, when that link allows editing.
    private string? TeamDocumentIdForSigning =>
        Teams.TeamsStore.Shared?.Link(_docId) is { CanEdit: true } team ? team.DocumentId : null;

    /// <summary>Recently-opened documents, most recent first.</summary>
    public RecentDocuments? Recents { get; }

    public DefaultPdfAppViewModel DefaultPdfApp { get; }

    /// <summary>Onboarding signals, provided by the shell.</summary>
    public OnboardingSignals? OnboardingSignals { get; init; }

    /// <summary>Completes when the send-for-signature dialog closes; already complete when
    /// none is open.</summary>
    internal Task WaitForSendDialogAsync() =>
        System.Threading.Volatile.Read(ref _sendDialogOpen)?.Task ?? Task.CompletedTask;
    /// <summary>
    /// RunContinuationsAsynchronously keeps waiters from running inline inside EndSendDialog's
    /// TrySetResult. A second Begin replaces the earlier source, and waiters already holding the
    /// earlier task are then never released by End.
    /// </summary>
    internal void BeginSendDialog() => System.Threading.Volatile.Write(ref _sendDialogOpen,
        new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
    /// <summary>
    /// Interlocked.Exchange clears the field and completes it in one step. A repeated End finds
    /// null and does nothing, and a dialog is never completed twice.
    /// </summary>
    internal void EndSendDialog() =>
        System.Threading.Interlocked.Exchange(ref _sendDialogOpen, null)?.TrySetResult();

    /// <summary>
    /// Checked before sending for signature; null means "never gate" (nothing injected,
    /// as in tests).
    /// </summary>
    public Func<CancellationToken, Task<bool>>? EnsureSendAccessAsync { get; init; }

    public bool OpenedFromDesktop
    {
        get => _openedFromDesktop;
        private set => SetField(ref _openedFromDesktop, value);
    }
    public bool HasDigitalSignature
    {
        get => _hasDigitalSignature;
        private set => SetField(ref _hasDigitalSignature, value);
    }
    public string SignerName
    {
        get => _signerName;
        private set => SetField(ref _signerName, value);
    }
    public string SignerEmail
    {
        get => _signerEmail;
        private set => SetField(ref _signerEmail, value);
    }
    public string SignedAt
    {
        get => _signedAt;
        private set => SetField(ref _signedAt, value);
    }
    public PdfPermissions Permissions
    {
        get => _permissions;
        private set
        {
            // Equal permissions return early, so re-assigning the same value raises no
            // notifications and no command re-checks.
            if (Equals(_permissions, value)) return;
            _permissions = value;
            OnPropertyChanged(nameof(CanModifyDocument));
            OnPropertyChanged(nameof(CanAnnotateDocument));
            OnPropertyChanged(nameof(CanFillFormsDocument));
            OnPropertyChanged(nameof(CanOrganizeDocument));
            OnPropertyChanged(nameof(AnnotateRestrictedTip));
            OnPropertyChanged(nameof(FillFormsRestrictedTip));
            OnPropertyChanged(nameof(OrganizeRestrictedTip));
            OnPropertyChanged(nameof(MakeSearchableRestrictedTip));
            OnPropertyChanged(nameof(SendForSignatureRestrictedTip));
            // These commands depend on CanModify in their can-execute checks, so they must be
            // re-evaluated whenever permissions change. The other gates are driven by the bound
            // properties above.
            MakeSearchableCommand.RaiseCanExecuteChanged();
            MakeSearchableFromFindCommand.RaiseCanExecuteChanged();
            SendForSignatureCommand.RaiseCanExecuteChanged();
            MergePdfsCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Inverse of the document's no-modify permission. Bound by toolbars that want to gray out
    /// the whole edit surface when the author has restricted modification; per-panel gates (annotate,
    /// fill forms, organize) use the more specific bindings below.</summary>
    public bool CanModifyDocument => _permissions.CanModify;

    /// <summary>Whether the document allows annotations — the gate for the annotate tools.</summary>
    public bool CanAnnotateDocument => _permissions.CanAnnotate;

    /// <summary>Whether the document allows form filling — the gate for the form-fill panel.</summary>
    public bool CanFillFormsDocument => _permissions.CanFillForms;

    /// <summary>True unless the document forbids assembling it (inserting, rotating, deleting pages) — the
    /// gate for the Organize Pages panel.</summary>
    public bool CanOrganizeDocument => _permissions.CanOrganizePages;

    /// <summary>Tooltip shown over the highlight / freehand / text tool toolbar buttons: the restriction
    /// when annotations are not allowed, otherwise what the tools do.</summary>
    public string AnnotateRestrictedTip => !_permissions.CanAnnotate ? "This document doesn't allow annotations." : "Mark up the document — highlight, draw, add notes, or sign";

    /// <summary>Tooltip for the Fill form toolbar button.</summary>
    public string FillFormsRestrictedTip => !_permissions.CanFillForms ? "This document doesn't allow form filling." : "Type values into this document's form fields";

    /// <summary>Tooltip for the Organize Pages toggle.</summary>
    public string OrganizeRestrictedTip => !_permissions.CanOrganizePages ? "This document doesn't allow page editing." : "Organize pages — reorder, delete, or split";

    /// <summary>Tooltip/label for the Make searchable action -- it needs permission
    /// to modify, so its message carries its own restriction rather than overloading
    /// [OrganizeRestrictedTip]/[AnnotateRestrictedTip], which describe different capabilities.</summary>
    public string MakeSearchableRestrictedTip => !_permissions.CanModify ? "This document doesn't allow changes, so it can't be made searchable." : "Recognize text on scanned pages so the document is searchable";

    /// <summary>Tooltip for the Send toolbar button — needs permission to modify, so
    /// the message carries its own restriction, like <c>MakeSearchableRestrictedTip</c></summary>
    public string SendForSignatureRestrictedTip => !_permissions.CanModify ? "This document doesn't allow changes, so it can't be sent for signature." : "Send this document to someone for signature";

    /// <summary>The current page image shown in the viewer.</summary>
    public byte[]? PagePng
    {
        get => _pagePng;
        private set => SetField(ref _pagePng, value);
    }

}
