using GALVORIX.ViewModels;
using BravelyAccountGtk;

namespace GALVORIX.Gtk;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using global::Gtk;
using Pango;

/// <summary>
/// Linux GTK 4 host for the shared <see cref="PdfViewerViewModel"/>.
///
/// The view deliberately owns only GTK widgets and input capture; document and
/// export semantics stay in the shared ViewModel.
/// </summary>
internal sealed partial class GalvorixPdfView : Box
{
    private readonly PdfViewerViewModel _vm;
    private readonly Func<global::Gtk.Window> _window;
    private readonly Widget _emptyState;
    private readonly Stack _bodyStack;
    private Box? _homeBottom;
    private Box? _defaultAppCard;
    private Label? _defaultAppError;
    private Button? _defaultAppMakeButton;
    private Box? _recentSection;
    private Box? _recentList;
    private Box? _defaultAppBar;
    private Label? _defaultAppBarError;
    private Button? _defaultAppBarMakeButton;
    private string? _lastHomeCardReason;
    private const string DefaultAppPromptTitle = "Make GALVORIX your default PDF app?";

    private readonly Label _statusLabel;
    private readonly Label _backgroundTextLabel;
    private Label _pageLabel;
    private Label _zoomLabel;
    private readonly Label _saveStateLabel;
    private readonly Box _findBar;
    private readonly Box _fieldBar;
    private Label? _fieldHint;
    private Entry? _fieldNameEntry;
    private Label? _fieldNameLabel;
    private CheckButton? _fieldOptionalCheck;
    private Button? _fieldAddButton;
    private Button? _fieldRemoveButton;
    private Button? _fieldCreateButton;
    private bool _refreshingFieldUi;
    private readonly Entry _findEntry;
    private readonly Label _findCountLabel;
    private MenuButton _signMenuButton;
    private Image _signGlyph;
    private Popover _signMenuPopover;
    private Box _signMenuSaved;
    private Box _signMenuList;
    private Box _signSyncRow;
    private Label _signSyncError;
    private Box _swatchRow;
    private Box _selectionActions;
    private Button _replaceSignatureButton;
    private Button _noteNoBackgroundButton;
    private Box _noteBackgroundRow;
    private Box _signatureColorRow;

    private readonly GalvorixContinuousView _continuousView;
    private readonly PlacedTextView _ptView;

    private Button _undoButton;
    private Box? _favoritesSlot;
    private Button _redoButton;
    private Button _themeToggleButton;

    // drag state (view coords, presses/releases are in view space too)
    private bool _dragging;
    // Typed-field placement is a click, not a drag, but it still previews a rect
    // the same way an annotation does.
    private bool _placingField;
    private double _pressX, _pressY;
    private double _dragStartX, _dragStartY, _dragCurX, _dragCurY;
    private BrowseDrag _browseDrag;

    // Frozen canvas-px rect captured at gesture start.
    private SkiaSharp.SKRect _gestureStartRectPx;

    // Record-size refinement baselines.
    private double _noteDragStartFraction;

    private const float HandleRadius = 5.5f;

    // The on-screen rect is the record plus a band of padding (see PadInkRect): its
    // eight handles sit 5.5pt out from that padded rect, and each handle caps what
    // RecordScreenRect can ever return along its own axis. Add the padding to the
    // slop so any grab within the corner's visible reach resizes.
    private const double HandleHitSlop = 12;

    private bool _syncingPageFromColumn;
    private bool _badgeWandered;

    private Guid _badgeOverlayId;
    private Button _sendButton;
    private Button _highlightButton;

    public event Action? SettingsRequested;

    public Widget HighlightAnchor => _highlightButton;
    public Widget SendForSignatureAnchor => _sendButton;
    public Widget? SignatureOptions => _fieldBar;

    public event Action? AnchorsMapped;
    private Button? _closeButton;
    private const string LightGlyph = "☀";
    private const string DarkGlyph = "☾";

    private const int HomeColumnWidth = 460;
    private Button? _homeOpenButton;
    private Button? _homeNewButton;
    private Button? _teamLibraryButton;
    private Teams.AddToTeamLibraryControl? _addToTeamControl;
    private double _dragStartXInk, _dragStartYInk;

    // Edit-text popover state (shared vm model). See
    // UI-spec/modifying-text.md: the popover is always editable; Escape is the
    // only "Cancel" gesture. A commit fires on Escape, Enter, OR popover close;
    // _editTextCommitted guards against double commits.
    private Popover? _editTextPopover;
    private bool _editTextCommitted;
    private bool _editTextSwitching;

    private Button? _detectFieldsButton;
    private GlyphIcon? _detectFieldsIcon;
    private Button? _editFieldsItem;
    private Box _fieldReviewBar;
    private Label _fieldReviewMessage;
    private Button _fieldReviewDone;
    private Button _findClearButton;
    private ToggleButton _findCaseToggle;
    private ToggleButton _findWordToggle;
    private Button _findPrevButton;
    private Button _findNextButton;
    private Box _findScanStrip;
    private Label _findScanLabel;
    private ProgressBar _findScanProgress;
    private Button _findScanStop;
    private Button _findScanMake;
    private bool _syncingFindControls;
    private int _shownNoticeId;
    private GuidedMarkMove _guideMove;
    private bool _guidePending;
    private Galvorix.Core.Guides.GuideModifiers _dragMods;
    private double _lastDragOffsetX;
    private double _lastDragOffsetY;

    // Picture gesture state (UI-spec/pictures.md's gesture model).
    private const float PictureHandleGrab = 3f;
    private const float CropHandleReach = 10f;
    private const float CropCornerSize = 11f;
    private const float CropEdgeLength = 18f;
    private const float CropEdgeThickness = 7f;
    private Galvorix.Core.Pictures.CropHandle _cropHandle;
    private Galvorix.Core.Geometry.RectD _cropStartKept;
    private Galvorix.Core.Geometry.PointD _cropStartPoint;
    private bool _cropEscaped;
    private bool _pictureMoveStarted;
    private bool _dragShift;
    private static (nint, string)? _localPicture;
    // Picture-bar chrome. The bar is a window-level overlay (not a per-page one)
    // shown only while a picture is selected; _imageBarCropping swaps the bar's
    // content between the normal and crop-mode strips.
    private Box _imageBar;
    private Overlay? _imageBarHost;
    private Box _imageBarNormal;
    private Box _imageBarCropping;
    private Button _cropButton;
    private Button _resetCropButton;
    private Switch? _borderSwitch;
    private Box _borderControls;
    private Widget? _borderCustom;
    private Button _weightDown;
    private Label _weightLabel;
    private Button _weightUp;
    private Button _deleteImageButton;
    private Button _doneButton;
    private bool _syncingImageBar;
    // Inside the More panel, whether we are showing the main verb menu
    // or the recent-documents picker.
    private Popover? _morePopover;
    private Stack? _moreStack;
    private Box? _moreRecentPage;
    private Button? _openRecentRow;

    // Shape draw gesture state (UI-spec/shapes.md): empty space + active
    // Shape tool.
    private ShapeDrawGesture _shapeDraw;
    private ShapeEditGesture _shapeEdit;
    private ShapeCanvasMap? _shapeMap;
    private Guid _shapeBadgeId;
    // MenuButton shape cell + its popover.
    private MenuButton? _shapesCell;
    private Popover? _shapesMenu;
    private Box? _shapeBar;
    private Overlay? _shapeBarHost;
    private GlyphIcon? _shapeBarIcon;
    private Box? _shapeFillGroup;
    private ToggleButton? _shapeOutline;
    private ToggleButton? _shapeFilled;
    private Widget? _shapeCustom;
    private Button? _shapeThinner;
    private MenuButton? _shapeWeightMenu;
    private Popover? _shapeWeightPopover;
    private Button? _shapeThicker;
    private Scale? _shapeOpacity;
    private Label? _shapeOpacityLabel;
    private bool _syncingShapeBar;
    private int _shapePage = -1;
    private readonly List<(Button btn, Galvorix.Core.Shapes.ShapeKind kind)> _shapesMenuItems = new();
    private readonly List<(Button btn, Galvorix.Core.Color.TextInk.Swatch swatch)> _shapeSwatches = new();

    private PagesSidebarView? _sidebar;
    private Button? _sidebarToggle;
    private bool _sidebarShown;

    // The action panel collapses, in declared order, as the window
    // narrows below its minimum — one step on a timer rather than one per resize
    // event.
    private UiTimer? _widthWatch;
    private int _lastWidth = -1;

    private const string SidebarKey = "F9";

    private readonly List<GlyphIcon> _icons = new();
    private readonly List<(Widget cell, GlyphIcon icon, ViewerTool tool)> _toolCells = new();
    private readonly List<Widget> _documentOnly = new();
    private readonly List<(Button btn, GlyphIcon icon, double width)> _penButtons = new();

    // The window's open-documents chrome.
    private readonly IDocumentTabsChrome? _tabs;
    private readonly Guid _ownTab;
    private DocumentTabStrip? _tabStrip;

    // T1 fallback: the document title cannot truthfully fit one tab's
    // column by construction, so the tab reserves only this width instead.
    private double? _titleWidthInTab;
    private bool _retired;

    private bool _editTextShiftPress;
    private Popover? _editTextEditor;
    private int _editTextGesture;
    private int _editTextEndPage;
    private uint _editTextAutoscroll;
    private double _editTextAutoscrollSpeed;
    private double _editTextDragX;
    private double _editTextDragY;
    private Box? _docToolsCluster;
    private Button? _printButton;
    private MenuButton? _pagesMenuButton;
    private MenuButton? _shareMenuButton;
    private Button? _searchableButton;
    private GlyphIcon? _searchableIcon;
    private Button? _saveButton;
    private Button? _findButton;
    private GlyphIcon? _favoritesIcon;
    private Button? _historyButton;
    private Button? _cloudLibraryButton;
    private Button? _openButton;
    private MenuButton? _moreMenuButton;
    private GlyphIcon? _themeIcon;
    private Button? _zoomInButton;
    private Button? _zoomOutButton;
    private Label? _hintLabel;

    private Stack _titleStack;
    private Label _titleLabel;
    private Entry _titleEntry;
    private Label _titleReason;
    private bool _renaming;
    private bool _renameCommitting;
    // A rename refused before OnRenameRefused has had a chance to read this —
    // see the comment there.
    private string _refusedName;

    // Top row (new) — Open … [title] … Save / Settings / Edit-text (§2).
    private Box _penRow;

    private MenuButton _fitMenuButton;
    private Label _fitLabel;
    private PdfViewerViewModel.FitMode? _fitMode;

    private Button _imageCell;
    // The file menu carries "Insert Blank Page" between Open… and
    // Export To…, matching the Mac verb order.
    private Button? _insertBlankPageItem;

    // Favorites is the one surviving header slot; the face + popover
    // it hosts (PlacedTextView.BuildFavoritesButton).
    private Widget? _favoritesFace;

    private CheckButton _guidesToggle;

    // Each tool button keeps its own mark glyph; _fieldTypeButtons is every
    // button of that string form (toolbar + field-bar segments), so one call
    // recolors them together (rule 3.6). _swatchButtons is the swatch row.
    private readonly List<ToggleButton> _fieldTypeButtons = new();
    private readonly List<Button> _swatchButtons = new();
    private readonly List<Button> _noteBackgroundButtons = new();
    private readonly List<(string id, Button btn)> _signatureColorButtons = new();

    private readonly List<(Button btn, ViewerTool tool)> _toolButtons = new();

    // Gesture state for placed-text marks.
    private int _gesturePage = -1;
    private bool _gestureSettled = true;

    /// <summary>
    /// Pen mode freehand path captured on the canvas (image-space
    /// points).
    /// </summary>
    private readonly List<SkiaSharp.SKPoint> _inkPoints = new();

    private int _guidePage = -1;
    private readonly List<(Button btn, string color)> _borderSwatches = new();

    // 8 corner handles in clockwise order starting top-left:
    //   0=TL 1=TR 2=BR 3=BL 4=top 5=right-edge 6=bottom 7=left-edge
    // (matches PlacedTextView.RecordScreenRect)
    private int _resizeCorner = -1;

    public GalvorixPdfView(PdfViewerViewModel vm, Func<global::Gtk.Window> window,
                         (IDocumentTabsChrome tabs, Guid ownTab)? tabs = null) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        _window = window;
        _tabs = tabs?.tabs;
        // A view without tab chrome keeps Guid.Empty as its own tab id.
        _ownTab = tabs?.ownTab ?? Guid.Empty;
        Hexpand = true;
        Vexpand = true;

        // Unsubscribed on unrealize so the static theme event does not keep a hidden view alive or
        // repaint widgets that are gone. Unlike the recents and default-app handlers, this one is
        // never re-added on realize.
        GalvorixTheme.Changed += OnThemeChanged;
        OnUnrealize += (_, _) => GalvorixTheme.Changed -= OnThemeChanged;

        if (_vm.Recents is { } recents)
        {
            OnRealize += (_, _) =>
            {
                recents.Changed -= OnRecentsChanged;
                recents.Changed += OnRecentsChanged;
            };
            // Subscribed once at construction as well, because the view may receive changes before
            // it is first realized; the remove-then-add in OnRealize keeps this from doubling up.
            recents.Changed += OnRecentsChanged;
            OnUnrealize += (_, _) => recents.Changed -= OnRecentsChanged;
        }

        // Live updates while the page is open: the callout's own button flips its
        // title the moment the promised association lands.
        OnRealize += (_, _) =>
        {
            // Removing before adding keeps exactly one handler live however many times the view is
            // realized; without it, each realize would add another copy and every change would
            // refresh the home surfaces more than once.
            _vm.DefaultPdfApp.PropertyChanged -= OnDefaultPdfAppChanged;
            _vm.DefaultPdfApp.PropertyChanged += OnDefaultPdfAppChanged;
            RefreshHomeSurfaces();
        };
        _vm.DefaultPdfApp.PropertyChanged += OnDefaultPdfAppChanged;
        OnUnrealize += (_, _) => _vm.DefaultPdfApp.PropertyChanged -= OnDefaultPdfAppChanged;

        var topRow = BuildTopRow();
        var toolRow = BuildToolRow();

        Append(topRow);
        Append(toolRow);

        // Workspace: the resizable, collapsible sidebar beside the document stack.
        var workspaceRow = GtkUi.Box(Orientation.Horizontal, 0);
        workspaceRow.Hexpand = true;
        workspaceRow.Vexpand = true;

        // Body stack: empty state ↔ per-page document state.
        _bodyStack = new Stack { Hexpand = true, Vexpand = true };
        _emptyState = BuildEmptyState();
        _bodyStack.AddNamed(_emptyState, "empty");

        _continuousView = new GalvorixContinuousView(_vm, RenderPageInto, WireSlotGestures);

        _ptView = new PlacedTextView(_vm, _continuousView, window);
        // The favorites slot is filled only once _ptView exists; if BuildTopRow created no slot,
        // the favorites button is not placed at all.
        _favoritesSlot?.Append(_ptView.BuildFavoritesButton(_favoritesFace));

        // W1.30: page label follows the topmost visible page as the reader scrolls.
        _continuousView.PageChanged += idx =>
        {
            _syncingPageFromColumn = true;
            try { _vm.SetActivePage(idx); }
            finally { _syncingPageFromColumn = false; }
        };

        // Document column: the default-app bar and the field review bar sit above
        // the scrolling pages.
        var documentColumn = GtkUi.Box(Orientation.Vertical, 0);
        documentColumn.Hexpand = true;
        documentColumn.Vexpand = true;
        _defaultAppBar = BuildDefaultAppBar();
        documentColumn.Append(_defaultAppBar);
        documentColumn.Append(BuildFieldReviewBar());

        var contentOverlay = Overlay.New();
        contentOverlay.Hexpand = true;
        contentOverlay.Vexpand = true;
        contentOverlay.SetChild(_continuousView.Widget);
        _continuousView.AttachZoomGestures(contentOverlay);
        _ptView.InstallStyleBar(contentOverlay);
        InstallImageBar(contentOverlay);
        InstallShapeBar(contentOverlay);
        // The cursor preview while the Shape tool is active.
        _ptView.ShapeCursorProvider = ShapeCursor;
        _ptView.BrowseCursorProvider = BrowseCursor;
        _ptView.PageTextMenuProvider = PageTextMenu;
        // A recolor must repaint the page immediately.
        _vm.ShapesChanged += () => UiDispatcher.Post(() =>
        {
            RefreshShapeBar();
            RepaintAllPages();
        });
        documentColumn.Append(contentOverlay);

        _bodyStack.AddNamed(documentColumn, "continuous");

        WireViewKeys();
        WireCommitOnOutsidePress();
        WirePictureDrop(_continuousView.Widget, _emptyState);

        _bodyStack.SetVisibleChildName("empty");
        workspaceRow.Append(BuildSidebar());
        workspaceRow.Append(_bodyStack);
        Append(workspaceRow);

        _fieldBar = BuildFieldPlacementBar();
        Append(_fieldBar);

        (_findBar, _findEntry, _findCountLabel) = BuildFindBar();
        Append(_findBar);
        Append(BuildFindScanStrip());

        var statusRow = GtkUi.Box(Orientation.Horizontal, 12);
        statusRow.MarginStart = 12;
        statusRow.MarginEnd = 12;
        statusRow.MarginTop = 4;
        statusRow.MarginBottom = 4;
        _statusLabel = GtkUi.LeadLabel(_vm.StatusText, true);
        _statusLabel.AddCssClass("muted");
        _statusLabel.Ellipsize = EllipsizeMode.Middle;
        statusRow.Append(_statusLabel);
        _backgroundTextLabel = new Label { Visible = false };
        _backgroundTextLabel.AddCssClass("muted");
        _backgroundTextLabel.Ellipsize = EllipsizeMode.End;
        statusRow.Append(_backgroundTextLabel);
        _pageLabel = new Label
        {
            Hexpand = true,
            Halign = Align.End,
        };
        _pageLabel.AddCssClass("muted");
        _pageLabel.SetText(_vm.HasDocument ? _vm.PageLabel : "");
        statusRow.Append(_pageLabel);
        _saveStateLabel = new Label();
        _saveStateLabel.AddCssClass("status");
        _saveStateLabel.Halign = Align.End;
        statusRow.Append(_saveStateLabel);
        Append(statusRow);

        WireProviders();
        WireFieldChrome();
        _vm.PropertyChanged += OnVmPropertyChanged;
        // RefreshAll runs only after the property-change handler is attached and every bar is
        // built, so no widget field it reads is still unassigned.
        RefreshAll();
        // The menu item's "(N saved)" count is set here, not in RefreshAll,
        // which deliberately never rewrites popover children while one is open (it
        // would close the menu out from under a user who has just clicked into it).
        ReloadSignMenu();

        KeepKeyboardOut(topRow);
        KeepKeyboardOut(toolRow);

        // AnchorsMapped fires each time the send button is mapped, not only the first time, so
        // subscribers must tolerate repeated calls.
        _sendButton.OnMap += (_, _) => AnchorsMapped?.Invoke();
    }

    private void SyncTeamControls()
    {
        if (_teamLibraryButton != null)
            _teamLibraryButton.Visible = Teams.TeamsStore.Shared is { HasTeams: true };
        _addToTeamControl?.Refresh();
    }

    /// <summary>
    /// The task is discarded on purpose; ShowTeamLibraryAsync itself returns at once when there are
    /// no teams.
    /// </summary>
    private void OpenTeamLibrary() => _ = ShowTeamLibraryAsync(Win());

    private Task ShowTeamLibraryAsync(global::Gtk.Window? parent)
    {
        var store = Teams.TeamsStore.Shared;
        // With no shared store, or a store without teams, nothing opens and a completed task
        // returns; callers never see a null task.
        if (store is not { HasTeams: true })
            return Task.CompletedTask;
        return Teams.TeamLibraryWindow.ShowAsync(parent ?? Win(), store,
            (bytes, document, link) => _vm.OpenTeamDocumentAsync(bytes, document.DisplayName, link));
    }

    // ─── Swatch row / mini-bar / selection actions ──────────────────────────

    private Box BuildSwatchRow()
    {
        var outer = GtkUi.Box(Orientation.Horizontal, 12);
        outer.Valign = Align.Center;
        for (var i = 0; i < PdfViewerViewModel.AnnotationPalette.Length; i++)
        {
            // The loop index is copied so each click handler captures its own palette slot rather
            // than the shared loop variable.
            var idx = i;
            var rgb = PdfViewerViewModel.AnnotationPalette[i];
            var b = Button.New();
            b.AddCssClass("swatch");
            b.Valign = Align.Center;
            // The palette entry is read as 0xRRGGBB with the top byte ignored; for example
            // 0xFFCC00 becomes "#FFCC00".
            var hex = $"#{(rgb >> 16) & 0xFF:X2}{(rgb >> 8) & 0xFF:X2}{rgb & 0xFF:X2}";
            GtkUi.AddInlineCss(b, $"button.swatch {{ background-image:none; background-color:{hex}; }}");
            // New palette color → PATCH the selected highlight without changing the
            // pen default (matches SwiftUI selectAnnotationColor).
            b.OnClicked += (_, _) => { _vm.SelectAnnotationColor(idx); _vm.RecolorSelectedMark(idx); RefreshSwatchRings(); };
            b.TooltipText = "Annotation color";
            _swatchButtons.Add(b);
            outer.Append(b);
        }
        return outer;
    }

    /// <summary>
    /// A note's background row for the selection actions: the palette swatches
    /// tint the note's background plus a "No background" button; the ring shows
    /// the note's own background color.
    /// </summary>
    private Box BuildNoteBackgroundRow()
    {
        var outer = GtkUi.Box(Orientation.Horizontal, 8);
        outer.Valign = Align.Center;
        // The row starts hidden and is shown by selection refresh only while a note is selected.
        outer.Visible = false;
        var label = new Label { Valign = Align.Center };
        label.AddCssClass("muted");
        label.SetText("Note background");
        outer.Append(label);
        var swatches = GtkUi.Box(Orientation.Horizontal, 12);
        swatches.Valign = Align.Center;
        for (var i = 0; i < PdfViewerViewModel.AnnotationPalette.Length; i++)
        {
            var idx = i;
            var rgb = PdfViewerViewModel.AnnotationPalette[i];
            var b = Button.New();
            b.AddCssClass("swatch");
            b.Valign = Align.Center;
            var hex = $"#{(rgb >> 16) & 0xFF:X2}{(rgb >> 8) & 0xFF:X2}{rgb & 0xFF:X2}";
            GtkUi.AddInlineCss(b, $"button.swatch {{ background-image:none; background-color:{hex}; }}");
            b.OnClicked += (_, _) => { _vm.SetSelectedNoteBackgroundColor(idx); RefreshNoteBackgroundRings(); };
            b.TooltipText = "Note background color";
            _noteBackgroundButtons.Add(b);
            swatches.Append(b);
        }
        outer.Append(swatches);
        _noteNoBackgroundButton = ToolbarButton("No background", () =>
        {
            _vm.ClearSelectedNoteBackground();
            RefreshNoteBackgroundRings();
        });
        _noteNoBackgroundButton.TooltipText
            = "Remove this note's background. Pick a color to bring it back.";
        outer.Append(_noteNoBackgroundButton);
        return outer;
    }

    private Box BuildSignatureColorRow()
    {
        var outer = GtkUi.Box(Orientation.Horizontal, 8);
        outer.Valign = Align.Center;
        // The row starts hidden like the note row and is shown only while a signature is selected.
        outer.Visible = false;
        var label = new Label { Valign = Align.Center };
        label.AddCssClass("muted");
        label.SetText("Signature color");
        outer.Append(label);
        var swatches = GtkUi.Box(Orientation.Horizontal, 12);
        swatches.Valign = Align.Center;
        foreach (var id in SignatureColors.All)
        {
            var b = Button.New();
            b.AddCssClass("swatch");
            b.Valign = Align.Center;
            GtkUi.AddInlineCss(
                b,
                $"button.swatch {{ background-image:none; background-color:{SignatureColors.Hex(id)}; }}");
            // The id is copied into a local for the closure, so each button keeps its own colour
            // id.
            var chosen = id;
            b.OnClicked += (_, _) => { _vm.RecolorSelectedSignature(chosen); RefreshSignatureColorRings(); };
            b.TooltipText = SignatureColors.Title(id);
            PlacedTextView.SetAccessibleLabel(b, SignatureColors.AccessibleName(id));
            _signatureColorButtons.Add((id, b));
            swatches.Append(b);
        }
        outer.Append(swatches);
        return outer;
    }

    private void RefreshSignatureColorRings()
    {
        var selected = _vm.SelectedSignatureColor;
        // Exactly the button whose id equals the selected colour gets the ring; if the selected
        // colour matches no id, every ring is cleared.
        foreach (var (id, button) in _signatureColorButtons)
        {
            if (id == selected)
                button.AddCssClass("swatch-selected");
            else
                button.RemoveCssClass("swatch-selected");
        }
    }

    private void RefreshNoteBackgroundRings()
    {
        // When no note is selected, or its background is not a palette entry, the index matches no
        // button and every ring is cleared.
        var active = _vm.SelectedNoteBackgroundIndex;
        for (var i = 0; i < _noteBackgroundButtons.Count; i++)
        {
            // The index is compared by position, so the buttons must stay in AnnotationPalette
            // order, which is the order BuildNoteBackgroundRow adds them.
            if (i == active)
                _noteBackgroundButtons[i].AddCssClass("swatch-selected");
            else
                _noteBackgroundButtons[i].RemoveCssClass("swatch-selected");
        }
        // The "No background" button is "active" (tool-active) while the
        // selected note has no background.
        if (_vm.IsNoteSelected && !_vm.SelectedNoteHasBackground)
            _noteNoBackgroundButton.AddCssClass("tool-active");
        else
            _noteNoBackgroundButton.RemoveCssClass("tool-active");
    }

    private void RefreshSwatchRings()
    {
        // A selected mark's own colour takes precedence; only when nothing is selected, or the
        // selection has no palette colour, does the ring show the pen default.
        int active = _vm.SelectedMarkColorIndex ?? _vm.AnnotationColorIndex;
        for (var i = 0; i < _swatchButtons.Count; i++)
        {
            if (i == active)
                _swatchButtons[i].AddCssClass("swatch-selected");
            else
                _swatchButtons[i].RemoveCssClass("swatch-selected");
        }
    }
}
