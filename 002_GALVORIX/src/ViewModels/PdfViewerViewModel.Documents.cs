/*
 * Turns a list of picked images into one PDF and opens it as a new document. The PDF is built from
 * the images first, then the count of images left out is sent to analytics, and the bytes are
 * opened under a time-based scan name. Busy and opening state are set before the build and cleared
 * in the finally block. A text-recognition pass runs only after that, and only if a new document
 * actually replaced the previous one.
 */
using System;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Teams;

namespace GALVORIX.ViewModels;

// The image-scan importer.
public sealed partial class PdfViewerViewModel
{
    /// <summary>
    /// Builds one document from photos/scans (in the order given) and opens it.
    /// Must be called on the UI thread.
    /// </summary>
    public async Task ImportPickedImagesHereAsync(System.Collections.Generic.IReadOnlyList<ImagesToPdfService.ImageInput> images)
    {
        IsBusy = true;
        StatusText = "Building your document…";
        BeginOpening();
        bool openedScan = false;
        try
        {
            var result = await _imagesToPdf.BuildAsync(images);
            // Null or empty bytes mean no image could be used, so nothing opens and analytics
            // counts every input as skipped.
            if (result.Pdf is not { Length: > 0 })
            {
                Notice = "We couldn't read those images. Try JPEG or PNG, or scan from your phone.";
                _analytics?.Track("photos_imported", Props(("page_count", 0), ("skipped", images.Count)));
                return;
            }
            int skipped = 0;
            // An image with Included false was left out of the PDF, so three inputs with one
            // unreadable give page_count 2 and skipped 1.
            foreach (var im in result.Images)
                if (!im.Included)
                    skipped++;
            _analytics?.Track("photos_imported", Props(("page_count", result.PageCount), ("skipped", skipped)));
            var previousDoc = _docId;
            await OpenBytesAsync(result.Pdf, ScanDocumentName(DateTime.Now), "photos_import");
            // Comparing the document id before and after the open keeps a failed open, which
            // leaves the old document loaded, from triggering the searchable pass.
            openedScan = HasDocument && _docId != previousDoc;
            if (skipped > 0)
                Notice = skipped == 1
                    ? "One image couldn't be read and was skipped."
                    : $"{skipped} images couldn't be read and were skipped.";
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("document",
                $"photos_import_failed exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}", ex);
            StatusText = "Couldn't import those images. Please try again.";
            _openFailure = StatusText;
        }
        finally { EndOpening(); IsBusy = false; }
        // This runs after the finally block, so EndOpening has already run and IsBusy is false
        // before recognition starts.
        if (openedScan) await AutoMakeSearchableAsync("photos_import");
    }
}
