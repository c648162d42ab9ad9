using System;
using System.IO;
using PdfSharp.Fonts;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Writes bytes with no partial state on failure. Bytes are first written to a temp file
/// in the destination's own directory and flushed, then published.
///
/// <para>For a new path the temp file is MOVED into place: every step either finishes or
/// leaves the destination absent, without pre-deleting anything first. The in-place Save
/// path therefore replaces via <see cref="File.Replace(string, string, string?, bool)"/>, which is also
/// atomic on Windows. A failure before publication never leaves a partial destination.</para>
/// </summary>
public static class AtomicPdfWriter
{
    /// <summary>Atomically publishes <paramref name="output"/> at <paramref name="destinationPath"/>.</summary>
    public static void Write(byte[] output, string destinationPath) {
        if (output == null) throw new PdfSaveException("There is nothing to save.");
        if (string.IsNullOrWhiteSpace(destinationPath))
            throw new PdfSaveException("No save location was provided.");

        // Resolving to a full path first lets the temp file sit in the same directory as the
        // destination, so the move or replace stays within one volume.
        var final = Path.GetFullPath(destinationPath);
        var dir = Path.GetDirectoryName(final);
        if (!string.IsNullOrEmpty(dir)) {
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex) {
                throw new PdfSaveException("Couldn't prepare that location to save. Please try again.", ex);
            }
        }
        var tempPath = Path.Combine(
            string.IsNullOrEmpty(dir) ? "." : dir,
            "." + Path.GetFileName(final) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        var published = false;

        try {
            // Materialise and flush the whole PDF to disk FIRST. Any failure from here
            // leaves the destination untouched.
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                stream.Write(output, 0, output.Length);
                // Flushing with true pushes the bytes past the OS cache before publication, so a
                // crash after publishing cannot expose an unwritten file.
                stream.Flush(true);            // force to disk before publish
            }

            if (File.Exists(final)) {
                try {
                    // A null backup name means no backup copy is kept; the old destination is
                    // swapped out in one step.
                    File.Replace(tempPath, final, null, ignoreMetadataErrors: true);
                    published = true;
                }
                catch (Exception ex) when (ex is PlatformNotSupportedException or IOException or
                                                  UnauthorizedAccessException) {
                    // A keep-an-edge-copy backup is not the job here: this Save overwrites the
                    // one file, in place. So an unreplaceable destination means the save could
                    // not land — it must not be reported as if it did. A new sibling file (what
                    // Save As does) would also leave the user looking at a stale copy.
                    throw new PdfSaveException(
                        "This location doesn't support safe in-place saving. Use Save As to write a new copy.", ex);
                }
            } else {
                // File.Move throws if the destination appeared after the Exists check, and that
                // lands in the generic save failure below.
                File.Move(tempPath, final);
                published = true;
            }
        }
        catch (PdfSaveException) {
            // Already user-facing, so rethrown as is instead of being wrapped a second time.
            throw;
        }
        catch (Exception ex) {
            throw new PdfSaveException("The file couldn't be saved. Please try again.", ex);
        }
        finally {
            // Cleanup runs only when nothing was published; after a successful Move or Replace the
            // temp name no longer exists.
            if (!published) {
                // Never leave an orphan temp.
                try {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch { }
            }
        }
    }
}
