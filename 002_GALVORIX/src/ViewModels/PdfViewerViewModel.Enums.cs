using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Galvorix.Core.Geometry;
using Galvorix.Core.Text;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Teams;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace GALVORIX.ViewModels;

/// <summary>
/// ViewModel for the PDF viewer page: drives the document renderer and save state.
/// Platform-neutral: it talks only to services.
/// </summary>
public sealed partial class PdfViewerViewModel : ViewModelBase, ITeamDocumentSource
{
    /// <summary>How the page fit is chosen when the window resizes.</summary>
    public enum FitMode
    {
        /// <summary>Fit the page width to the viewport (the default).</summary>
        FitWidth,

        /// <summary>Fit the whole page (both dims) to the viewport.</summary>
        FitPage,

        /// <summary>100% / 1pt-per-pixel; the page overflows and is panned.</summary>
        ActualSize,
    }

    /// <summary>
    /// Destinations offered when a document is shared rather than sent for signing.
    /// </summary>
    public enum ShareTarget
    {
        Email,
        Copy,
    }

    /// <summary>
    /// Commands from a page's context menu; the phone entries take a page from a paired phone,
    /// either inserting it or replacing the current page.
    /// </summary>
    public enum PageMenuCommand { InsertBlank, InsertFromPhone, ReplaceFromPhone, Delete }

    /// <summary>
    /// The user's answer when an unsaved draft is found for a document being opened.
    /// </summary>
    public enum DraftRecoveryChoice
    {
        Recover,

        Discard,

        OpenOriginal,
    }

    /// <summary>
    /// Print results kept separate so a cancelled dialog is not reported as a failure.
    /// </summary>
    public enum PrintOutcome { Printed, Cancelled, Failed }
    /// <summary>
    /// Results of running text recognition over scanned pages.
    /// </summary>
    public enum MakeSearchableOutcome
    {
        NowSearchable,
        AlreadySearchable,
        Unavailable,
        Restricted,
        Failed,
        Cancelled,
    }
}

/// <summary>
/// Services created once and handed to every opened document's viewer.
/// </summary>
public sealed record ViewerShared(SignatureSyncService SignatureSync, TextFavorites Favorites, DefaultPdfAppViewModel DefaultPdfApp);
