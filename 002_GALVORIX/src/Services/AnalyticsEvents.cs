/*
 * Analytics event names kept as string constants, so every caller uses one shared spelling per
 * event instead of typing literals. Because they are const, each value is compiled into the code
 * that uses it, so changing a string takes effect only after those callers are rebuilt. The names
 * cover launch and theme, annotations, pages, fields, text, documents, images and shapes,
 * purchases and updates, signing and forms, passwords and OCR.
 */
namespace GALVORIX.Services;

public static class AnalyticsEvents
{
    /// <summary>
    /// Each string is its constant's name in lowercase snake_case, e.g. AppFirstOpened becomes
    /// app_first_opened; keep that pattern when adding events.
    /// </summary>
    public const string AppFirstOpened = "app_first_opened";
    public const string AppRelaunched = "app_relaunched";
    public const string ThemeChanged = "theme_changed";
    public const string AnnotationAdded = "annotation_added";
    public const string InkWeightChanged = "ink_weight_changed";
    public const string AnnotationDeleted = "annotation_deleted";
    public const string PagesSidebarToggled = "pages_sidebar_toggled";
    public const string AlignmentGuidesToggled = "alignment_guides_toggled";
    public const string BlankPageInserted = "blank_page_inserted";
    public const string PageDeleted = "page_deleted";
    public const string DocumentSplit = "document_split";
    public const string PdfsMerged = "pdfs_merged";
    public const string FlattenedCopySaved = "flattened_copy_saved";
    public const string FieldsDetected = "fields_detected";
    /// <summary>
    /// Review start and end are separate names, so a review is seen as a pair of events.
    /// </summary>
    public const string FieldReviewStarted = "field_review_started";
    public const string FieldReviewEnded = "field_review_ended";
    public const string FieldRemoved = "field_removed";
    public const string FieldSigned = "field_signed";
    /// <summary>
    /// Text events run from starting placement through placing, breaking lines, styling, resizing,
    /// aligning and pasting.
    /// </summary>
    public const string TextPlacementStarted = "text_placement_started";
    public const string TextPlaced = "text_placed";
    public const string TextLineBreak = "text_line_break";
    public const string TextStyleChanged = "text_style_changed";
    public const string TextFavoriteToggled = "text_favorite_toggled";
    public const string TextBoxResized = "text_box_resized";
    public const string TextLinesAlignedLeft = "text_lines_aligned_left";
    public const string TextPasted = "text_pasted";
    public const string DocumentRenamed = "document_renamed";
    public const string DocumentShared = "document_shared";
    public const string DocumentCreated = "document_created";
    public const string ImageInserted = "image_inserted";
    public const string ImageCropped = "image_cropped";
    public const string ImageCropReset = "image_crop_reset";
    public const string PictureBorderChanged = "picture_border_changed";
    public const string ShapeAdded = "shape_added";
    public const string ShapeStyleChanged = "shape_style_changed";
    public const string DefaultHandlerPromptViewed = "default_handler_prompt_viewed";
    /// <summary>
    /// Subscription and purchase names sit beside account linking and update names; none of them
    /// share a string.
    /// </summary>
    public const string SubscriptionActivated = "subscription_activated";
    public const string SubscriptionRestored = "subscription_restored";
    public const string AccountLinked = "account_linked";
    public const string PurchaseCompleted = "purchase_completed";
    public const string UpdateInstalled = "update_installed";
    public const string UpdateAvailable = "update_available";
    public const string BetaUpdatesSettingChanged = "beta_updates_setting_changed";
    public const string SignatureDrawn = "signature_drawn";
    public const string SendForSignatureInitiated = "send_for_signature_initiated";
    public const string FormFilled = "form_filled";
    public const string FormSavedOverSignature = "form_saved_over_signature";
    public const string DocumentPasswordRequired = "document_password_required";
    public const string DocumentUnlocked = "document_unlocked";
    public const string DocumentProtected = "document_protected";
    /// <summary>
    /// OCR has three names: one for the start and one each for completion and failure.
    /// </summary>
    public const string OcrStarted = "ocr_started";
    public const string OcrCompleted = "ocr_completed";
    public const string OcrFailed = "ocr_failed";
}
