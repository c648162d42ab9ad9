/*
 * Builds, once, a table from each diagnostic attribute key to the ordered words it accepts, and
 * exposes it as Tokens. The nested classes of string constants supply the words for the enum-like
 * attributes. Build passes those and plain literal lists through a local Add helper, which merges
 * keys that are named more than once. Some lists are computed from enums by helpers in other
 * namespaces (ShapeKinds, TextBoxAlignmentCodec, TextBlockSelection, PageRotate, InkWeights,
 * ShapeStyleChange). Build therefore runs during static initialization, and any exception from
 * those helpers surfaces as a type initialization failure.
 */
using Galvorix.Core.Marks;
using Galvorix.Core.Pages;
using Galvorix.Core.Shapes;
using Galvorix.Core.Text;

namespace Galvorix.Core.Diagnostics;

/// <summary>
/// The closed word set each diagnostic attribute key is allowed to carry: a word outside
/// its key's set is a finding. A key absent from this table is one whose values are free
/// (e.g., a document title).
/// </summary>
public static class GalvorixDiagnosticsVocabulary
{
    // One closed word set per enum-shaped attribute. Every value is the same string the call
    // site supplies, so a renamed or added value that the table does not name is a finding.
    public static class Screens
    {
        /// <summary>
        /// Each constant is the exact lower-case word recorded in the table, so its spelling and
        /// case must match what a call site sends.
        /// </summary>
        public const string Home = "home";
        public const string Editor = "editor";
    }

    public static class Modals
    {
        public const string None = "none";
        public const string Alert = "alert";
        public const string Confirm = "confirm";
        public const string Prompt = "prompt";
        public const string FileDialog = "file_dialog";
        public const string Other = "other";
        public const string Password = "password";
        public const string SignatureCapture = "signature_capture";
        public const string SendForSignature = "send_for_signature";
        public const string Protect = "protect";
        public const string Merge = "merge";
    }

    /// <summary>
    /// The words in Modes fill the "modes" key, which is plural; the words in Screens fill the
    /// singular "screen" key.
    /// </summary>
    public static class Modes
    {
        public const string ViewOnly = "view_only";
        public const string DetectingFields = "detecting_fields";
        public const string OcrRunning = "ocr_running";
        public const string EntitlementGate = "entitlement_gate";
        public const string CroppingPicture = "cropping_picture";
        public const string FindOpen = "find_open";
        public const string Onboarding = "onboarding";
    }

    public static class Tools
    {
        public const string Select = "select";
        public const string Highlight = "highlight";
        public const string Draw = "draw";
        public const string Note = "note";
        public const string AddText = "add_text";
        public const string EditText = "edit_text";
        public const string Shape = "shape";
        public const string PlaceSignature = "place_signature";
        public const string PlaceSignatureField = "place_signature_field";
        public const string ReviewFields = "review_fields";
    }

    public static class Selections
    {
        public const string None = "none";
        public const string Field = "field";
        public const string TextBox = "text_box";
        public const string Signature = "signature";
        public const string Picture = "picture";
        public const string Shape = "shape";
        public const string Note = "note";
        public const string Markup = "markup";
        public const string Replacement = "replacement";
        public const string TextRange = "text_range";
        public const string Pages = "pages";
    }

    public static class Editors
    {
        public const string None = "none";
        public const string FormField = "form_field";
        public const string TextBox = "text_box";
        public const string EditText = "edit_text";
        public const string Note = "note";
        public const string Title = "title";
    }

    public static class DocStates
    {
        public const string None = "none";
        public const string Saved = "saved";
        public const string Unsaved = "unsaved";
        public const string Saving = "saving";
    }

    /// <summary>
    /// The words in Refusals begin the "reason" key's list, and literal failure words added later
    /// in Build are appended after them.
    /// </summary>
    public static class Refusals
    {
        public const string FieldReview = "field_review";
        public const string ViewOnly = "view_only";
        public const string OcrRunning = "ocr_running";
        public const string FormsLocked = "forms_locked";
        public const string EntitlementGate = "entitlement_gate";
        public const string Busy = "busy";
        public const string PageNotEditable = "page_not_editable";
        public const string NotTextField = "not_text_field";
    }

    /// <summary>
    /// The words in Targets fill the "target" key, where "key" is itself one of the accepted words.
    /// </summary>
    public static class Targets
    {
        public const string Field = "field";
        public const string Page = "page";
        public const string TextBox = "text_box";
        public const string Key = "key";
    }

    public static class Marks
    {
        public const string InputIgnored = "input_ignored";
        public const string InputUnhandled = "input_unhandled";
    }

    public static class Ops
    {
        public const string OpenDocument = "open_document";
        public const string FirstPageDrawn = "first_page_drawn";
        public const string Save = "save";
        public const string Export = "export";
        public const string DetectFields = "detect_fields";
        public const string Ocr = "ocr";
        public const string Print = "print";
        public const string SendForSignature = "send_for_signature";
    }

    /// <summary>
    /// Builds the key-to-words table once. A key named more than once gets the union of its
    /// sets, in the order first named; the sets that come from enums are derived from the
    /// enum's own values so they cannot drift from the code.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<string>> Build()
    {
        // Keys are compared ordinally, so "source" and "Source" would be two separate keys; both
        // this map and the final dictionary use the same comparer.
        var map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Add can be called for a key that already exists, so the order of the calls below sets
        // the order of each key's list.
        void Add(string key, params string[] tokens)
        {
            // A key's list is created the first time it appears; the empty collection expression
            // becomes a List<string>.
            if (!map.TryGetValue(key, out var set))
            {
                map[key] = set = [];
            }
            foreach (var token in tokens)
            {
                // A linear Contains skips a word the key already has and keeps its first position.
                // For example, "source" receives "menu" at the detect/menu call, and the later
                // menu/sidebar/organize call appends only "sidebar" and "organize".
                if (!set.Contains(token))
                {
                    set.Add(token);
                }
            }
        }

        // Screens supplies the two words accepted for "screen".
        Add("screen", Screens.Home, Screens.Editor);
        Add("modal", Modals.None, Modals.Alert, Modals.Confirm, Modals.Prompt, Modals.FileDialog,
            Modals.Other, Modals.Password, Modals.SignatureCapture, Modals.SendForSignature, Modals.Protect, Modals.Merge);
        Add("modes", Modes.ViewOnly, Modes.DetectingFields, Modes.OcrRunning, Modes.EntitlementGate,
            Modes.CroppingPicture, Modes.FindOpen, Modes.Onboarding);
        Add("active_tool", Tools.Select, Tools.Highlight, Tools.Draw, Tools.Note, Tools.AddText, Tools.EditText,
            Tools.Shape, Tools.PlaceSignature, Tools.PlaceSignatureField, Tools.ReviewFields);
        Add("selection_kind", Selections.None, Selections.Field, Selections.TextBox, Selections.Signature,
            Selections.Picture, Selections.Shape, Selections.Note, Selections.Markup, Selections.Replacement,
            Selections.TextRange, Selections.Pages);
        // "open_windows" has no constant class, so its words are written inline here.
        Add("open_windows", "main", "history");
        Add("editor_open", Editors.None, Editors.FormField, Editors.TextBox, Editors.EditText, Editors.Note, Editors.Title);
        Add("doc_state", DocStates.None, DocStates.Saved, DocStates.Unsaved, DocStates.Saving);
        Add("reason", Refusals.FieldReview, Refusals.ViewOnly, Refusals.OcrRunning, Refusals.FormsLocked,
            Refusals.EntitlementGate, Refusals.Busy, Refusals.PageNotEditable, Refusals.NotTextField);
        Add("target", Targets.Field, Targets.Page, Targets.TextBox, Targets.Key);
        Add("op", Ops.OpenDocument, Ops.FirstPageDrawn, Ops.Save, Ops.Export, Ops.DetectFields, Ops.Ocr, Ops.Print,
            Ops.SendForSignature);
        // This is the first of several calls for "source"; its final list is the union of all of
        // them, in order of appearance.
        Add("source", "detect", "menu");
        Add("via", "sign_menu", "context_menu");
        // One word comes from each ShapeKind value through ShapeKinds.RawValue; these words open
        // the "kind" list, ahead of the annotation and save kinds added later.
        Add("kind", Enum.GetValues<ShapeKind>().Select(k => ShapeKinds.RawValue(k)).ToArray());
        // The Kind of one instance of each of the four style changes is read here, so the words
        // stay whatever those records report rather than being copied as literals.
        Add("what", new ShapeStyleChange.Filled(true).Kind, new ShapeStyleChange.Ink("#000000", false).Kind,
            new ShapeStyleChange.Weight(1).Kind, new ShapeStyleChange.Opacity(1, false).Kind);
        Add("what", "font", "size", "color", "border", "border_color", "border_weight", "alignment");
        // Here, and for "scope", "direction" and "weight" below, one word comes from each enum
        // value or weight through the named formatter method group.
        Add("alignment", Enum.GetValues<TextBoxAlignment>().Select(TextBoxAlignmentCodec.Name).ToArray());
        Add("source", "file_picker", "os_open_with", "drag_drop", "scan", "import_photos",
            "recovery", "recent", "onboarding", "team_library", "new");
        // Open-document failure reasons join the same "reason" list as the editing refusals,
        // because both are recorded under one key.
        Add("reason", "no_engine", "render_failed", "encrypted", "cancelled", "recognition_error");
        Add("kind", "highlight", "ink", "note", "text");
        // Counts are recorded as bucket words rather than numbers, so a value such as "3" is not
        // accepted; only "1-5" is.
        Add("result_bucket", "0", "1-5", "6-20", "21+");
        Add("operation", "reorder_delete");
        Add("choice", "set_default", "not_now");
        Add("surface", "home", "settings", "document", "chrome_band", "offer_page", "money_surface");
        Add("theme", "light", "dark");
        Add("role", "unified");
        Add("encryption", "aes-256");
        Add("via", "key", "badge");
        Add("edge", "start", "end");
        Add("action", "edit", "delete", "move", "retype", "resize");
        Add("source", "panel", "drop", "paste", "duplicate");
        // "reason" and "source" both receive "login_first", "settings" and the other entry-point
        // words; the lists are kept per key, so there is no conflict.
        Add("reason", "login_first", "settings", "restore", "scan_from_phone", "send_for_signature",
            "send_for_signature_cancel", "purchase", "browser_callback", "loopback_timeout", "sign_in_interrupted",
            "exchange_network_error", "api_exception", "exception", "unknown");
        // One word per HTTP status a failed sign-in exchange can report.
        Add("reason", new[] { 400, 401, 403, 404, 408, 409, 429, 500, 502, 503, 504 }
            .Select(s => "exchange_http_" + s).ToArray());
        Add("source", "login_first", "settings", "restore", "scan_from_phone", "send_for_signature",
            "send_for_signature_cancel", "purchase", "unknown");
        // Plan words and product identifiers are separate keys, each with its own literal list.
        Add("plan", "monthly", "annual", "lifetime", "premium_annual", "premium_lifetime", "unspecified", "unknown");
        Add("product_id", "galvorix_pro_monthly", "galvorix_pro_annual", "galvorix_pro_lifetime",
            "bravely_premium_annual", "bravely_premium_lifetime");
        Add("source", "money_surface", "trial_nudge", "paywall_win", "e2e");
        Add("source", "upload", "open_document", "personal_library");
        Add("app_slug", "galvorix");
        Add("scope", Enum.GetValues<TextEditScope>().Select(TextBlockSelection.ScopeName).ToArray());
        Add("direction", Enum.GetValues<RotateDirection>().Select(PageRotate.EventDirection).ToArray());
        Add("source", "menu", "sidebar", "organize");
        Add("method", "button", "drag");
        // InkWeights.All is enumerated in its own order, and InkWeights.Name supplies each word.
        Add("weight", InkWeights.All.Select(InkWeights.Name).ToArray());
        Add("type", "highlight", "ink");
        Add("source", "scan_phone", "photos_import");
        Add("surface", "pdf_toolbar", "shortcut");
        Add("send_method", "qr", "email");
        Add("source", "file_drop", "draft_recovery", "onboarding_sample");
        // These words extend the same "kind" list as the shape kinds and the
        // highlight/ink/note/text kinds.
        Add("kind", "save", "flattened_copy", "manual", "auto");
        Add("via", "email", "copy");
        Add("entitlement_state", "pro", "free");
        Add("source", "revenuecat");
        // Each list is wrapped read-only. The lists are reachable only through this dictionary
        // after Build returns, so Tokens cannot change once built.
        return map.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value.AsReadOnly(),
            StringComparer.Ordinal);
    }

    /// <summary>Each attribute key's permitted words; a diagnostics attribute's closed set.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Tokens { get; } = Build();
}
