/*
 * Builds a modal GTK dialog that takes a signature, either drawn on a SignaturePad or imported
 * from a file chooser, a drag-and-drop or the clipboard, and returns a task that completes with
 * the PNG bytes, stroke width and save flag, or null. CaptureAsync wires its widgets to local
 * functions that share the pad, the error and hint labels, and a closed flag. Every import goes
 * through importAsync, which loads and keys the picture on the thread pool via LoadAndKey and then
 * hands the source and result to the pad. The pad's IsImporting flag turns away a second import
 * while one runs, and updateState recomputes every button's visibility and sensitivity from the
 * pad's state after each change. The task is completed by finish or by the window's close request,
 * and only the first result set is kept.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using BravelyAccountGtk;
using Gdk;
using Gio;
using GLib;
using Gtk;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;

using Task = System.Threading.Tasks.Task;
using TaskCompletionSource = System.Threading.Tasks.TaskCompletionSource<System.Nullable<(byte[], double, bool)>>;

// Signature capture: draw with the pointer, as many strokes as needed, or import a
// picture of a signature and crop it down to the ink. Saving it for reuse is a checkbox.
// Returns (png, strokeWidthPx, saveForReuse) or null.
namespace GALVORIX.Gtk
{
    /// <summary>
    /// Holds no state of its own: each CaptureAsync call builds its own dialog, and its local
    /// functions close over that call's widgets.
    /// </summary>
    internal static class SignatureCaptureWindow
    {
        /// <summary>
        /// Pad height while drawing or showing an import; updateState swaps it with CropPadHeight
        /// whenever crop mode starts or ends.
        /// </summary>
        private const int PadHeight = 200;

        // Near-square while cropping, so the picture keeps its shape and you can see
        // what portion of it you're picking out.
        private const int CropPadHeight = 320;

        // Shown when the clipboard holds no image, say copied text.
        private const string NoClipboardImage =
            "There's no image on the clipboard. Take a screenshot of your signature, " +
            "copy it, then try again.";

        // The advice that needs your eyes: nothing wrong with the file, but the whole
        // picture isn't the signature, so keying paints background over much of it.
        private const string WholePictureDidNotKey =
            "We couldn't pick a signature out of the whole picture. Drag a box around your signature.";

        /// <summary>
        /// Shown in the hint label only while the pad is cropping.
        /// </summary>
        private const string CropHint =
            "Drag a box around your signature. Everything outside it is left behind, and " +
            "the ink inside it is lifted off its background.";

        /// <summary>
        /// Shown outside crop mode once the pad holds an imported picture with a source, so the
        /// user can still trim it.
        /// </summary>
        private const string RecropHint =
            "Picked up more than your signature? Crop the picture down to it.";

        /// <summary>
        /// Replaces the generic no-ink message only when applyCrop fails, since the box the user
        /// drew is what held no ink.
        /// </summary>
        private const string NoInkInBox =
            "There's no signature inside that box. Drag it around the ink itself and try again.";

        /// <summary>
        /// Used for crop failures that aren't a SignatureImportException; those are logged first.
        /// </summary>
        private const string BoxUnreadable = "That box couldn't be read. Try drawing it again.";
        /// <summary>
        /// Used for import failures that aren't a SignatureImportException; those are logged first.
        /// </summary>
        private const string ImportFallback = "That image couldn't be imported. Try a PNG or JPEG.";

        /// <summary>
        /// Returns as soon as the dialog is shown; the task completes with null on Cancel or when
        /// the window is closed, and with a value only from Use signature.
        /// </summary>
        public static Task<(byte[] png, double strokeWidthPx, bool save)?> CaptureAsync(global::Gtk.Window parent)
        {
            // The alias makes this a source of the nullable tuple; TrySetResult is used
            // everywhere, so once a result is set any later attempt does nothing.
            TaskCompletionSource tcs = new TaskCompletionSource();
            global::Gtk.Window dialog = GalvorixDialogs.NewModal(parent, "Draw your signature");
            dialog.SetDefaultSize(560, 420);
            // Set by finish and by the close request; async work checks it after each await so it
            // stops updating the closed dialog's widgets.
            bool closed = false;

            Box body = GalvorixDialogs.ModalBox();
            Label title = new Label() { Halign = Align.Start };
            title.AddCssClass("h2");
            title.SetText("Draw your signature");
            body.Append(title);

            Frame padFrame = Frame.New(null);
            padFrame.Hexpand = true;
            padFrame.Vexpand = true;
            SignaturePad pad = new SignaturePad { HeightRequest = PadHeight };
            padFrame.SetChild(pad);
            body.Append(padFrame);

            Label error = new Label()
            {
                Halign = Align.Start,
                Wrap = true,
                MaxWidthChars = 60,
                Xalign = 0f,
                Visible = false
            };
            error.AddCssClass("sig-import-error");
            body.Append(error);

            Label hint = GalvorixDialogs.WrapLabel(string.Empty);
            hint.MaxWidthChars = 60;
            hint.Visible = false;
            body.Append(hint);

            Box importRow = GtkUi.Box(Orientation.Horizontal, 8);
            Button upload = ImportButton("Upload image",
                "Upload a photo, scan, or screenshot of a signature you already have.");
            Button paste = ImportButton("Paste screenshot",
                "Paste a screenshot you've just copied. Ctrl+V works too.");
            // Crop gets its handler here; upload and paste are wired further down to their async
            // functions.
            Button crop = ImportButton("Crop",
                "Trim the picture down to just your signature.", enterCrop);
            importRow.Append(upload);
            importRow.Append(paste);
            importRow.Append(crop);
            body.Append(importRow);

            Box cropRow = GtkUi.Box(Orientation.Horizontal, 8);
            // This row is visible only while cropping, in place of the import row and the bottom
            // buttons.
            Button useBox = GalvorixDialogs.ModalButton("Use this box", true, applyCrop);
            Button leaveCrop = GalvorixDialogs.ModalButton("Start over", false, cancelCrop);
            cropRow.Append(useBox);
            cropRow.Append(leaveCrop);
            body.Append(cropRow);

            CheckButton save = CheckButton.NewWithLabel("Save to my signatures");
            save.Active = true;
            body.Append(save);

            Box buttons = GalvorixDialogs.ButtonRow();
            Button clear = GalvorixDialogs.ModalButton("Clear", false, () =>
            {
                pad.Clear();
                showError(null);
            });
            buttons.Append(clear);
            Button cancel = GalvorixDialogs.ModalButton("Cancel", false, () => finish(null));
            buttons.Append(cancel);
            // When ExportPng yields null the click does nothing and the dialog stays open.
            Button use = GalvorixDialogs.ModalButton("Use signature", true, () =>
            {
                (byte[] Png, double StrokeWidthPx)? saved = pad.ExportPng();
                if (saved != null)
                {
                    (byte[] png, double strokeWidthPx) = saved.Value;
                    finish((png, strokeWidthPx, save.Active));
                }
            });
            buttons.Append(use);
            body.Append(buttons);

            // The tasks from both async handlers are discarded; each function reports its own
            // failures through the error label.
            upload.OnClicked += (_, _) => importFromFileAsync();
            paste.OnClicked += (_, _) => pasteFromClipboardAsync();
            pad.StateChanged += () => updateState();
            pad.InkChanged += () => updateState();
            // A drop arrives as a path, or as null when it wasn't a usable file.
            pad.FileDropped += importFromGesture;

            // Ctrl+V pastes a screenshot straight in, from wherever keyboard focus
            // sits. Only while no text field has it, so pasting into a field still
            // does what it says.
            EventControllerKey clipboardKey = EventControllerKey.New();
            // In the capture phase the dialog sees the key before the focused widget does;
            // returning true consumes it, and false lets it go on to that widget.
            clipboardKey.SetPropagationPhase(PropagationPhase.Capture);
            clipboardKey.OnKeyPressed += (_, args) =>
            {
                // Only the Control bit is tested, so Ctrl+Shift+V also passes; the uppercase
                // keyval covers Shift and Caps Lock.
                if (!((ModifierType)args.State).HasFlag(ModifierType.ControlMask))
                {
                    return false;
                }

                uint key = args.Keyval;
                if (key != Gdk.Constants.KEY_v && key != Gdk.Constants.KEY_V)
                {
                    return false;
                }

                // A focused text widget, or one inside one, keeps Ctrl+V for its own paste.
                if (IsTextEntryFocused(dialog))
                {
                    return false;
                }

                pasteFromClipboardAsync();
                return true;
            };
            dialog.AddController(clipboardKey);

            // Runs once before the dialog is shown, so the crop row starts hidden and the Crop
            // button shows only if the pad already has a source.
            updateState();
            dialog.SetChild(body);

            // Returning false lets the window close. When finish started the close, its result is
            // already set and this null is ignored.
            dialog.OnCloseRequest += (_, _) =>
            {
                closed = true;
                tcs.TrySetResult(null);
                return false;
            };

            dialog.Present();
            return tcs.Task;

            void enterCrop()
            {
                showError(null);
                pad.EnterCrop();
            }

            void cancelCrop()
            {
                showError(null);
                pad.CancelCrop();
            }

            // closed and the result are set before Close, so the close request that follows can't
            // replace the result with null.
            void finish((byte[] png, double strokeWidthPx, bool save)? result)
            {
                closed = true;
                tcs.TrySetResult(result);
                dialog.Close();
            }

            // Passing null clears and hides the error label.
            void showError(string message)
            {
                error.SetText(message ?? string.Empty);
                error.Visible = !string.IsNullOrEmpty(message);
            }

            // While cropping, the import row, save box and bottom buttons hide, the crop row shows
            // and the pad grows from 200 to 320 pixels; while importing, every button that could
            // start new work is disabled and Upload reads "Reading…".
            void updateState()
            {
                bool cropping = pad.IsCropping;
                bool importing = pad.IsImporting;
                importRow.Visible = !cropping;
                cropRow.Visible = cropping;
                save.Visible = !cropping;
                buttons.Visible = !cropping;
                hint.Visible = cropping || (pad.HasImport && pad.HasSource);
                hint.SetText(cropping ? CropHint : RecropHint);
                upload.SetLabel(importing ? "Reading…" : "Upload image");
                upload.Sensitive = !importing;
                paste.Sensitive = !importing;
                crop.Visible = pad.HasSource;
                crop.Sensitive = !importing;
                useBox.Sensitive = pad.CropReady && !importing;
                // With an import loaded, leaving crop mode keeps the whole picture; without one,
                // the same button starts over.
                leaveCrop.SetLabel(pad.HasImport ? "Keep the whole picture" : "Start over");
                leaveCrop.Sensitive = !importing;
                clear.Sensitive = !importing;
                cancel.Sensitive = !importing;
                use.Sensitive = !importing;
                int height = cropping ? CropPadHeight : PadHeight;
                // The height request is assigned only when it differs, so state changes that keep
                // the mode don't request a new size.
                if (pad.HeightRequest != height)
                {
                    pad.HeightRequest = height;
                }
            }

            void importFromGesture(string path)
            {
                // A drop during an import is ignored.
                if (pad.IsImporting)
                {
                    return;
                }

                if (path == null)
                {
                    showError(SignatureInkKeying.Message(SignatureImportError.NotAnImage));
                    return;
                }

                // The file's name serves as the name hint; reading happens later inside
                // LoadAndKey, off the UI thread.
                importAsync(() => ReadFile(path), System.IO.Path.GetFileName(path));
            }

            // Loading and keying run off the UI thread.
            async Task importAsync(Func<byte[]> read, string nameHint)
            {
                if (pad.IsImporting)
                {
                    return;
                }

                // Set before the first await so any click or drop that arrives meanwhile returns
                // at its own guard; updateState then disables the buttons.
                pad.IsImporting = true;
                showError(null);
                updateState();
                try
                {
                    (SignatureSource source, SignatureImportResult? result, SignatureImportException failure) =
                        await Task.Run(() => LoadAndKey(read, nameHint));
                    // If the dialog closed while this ran, nothing is shown; the finally block
                    // still clears IsImporting.
                    if (closed)
                    {
                        return;
                    }

                    // The source is handed to the pad even when keying failed, together with the
                    // null result.
                    pad.ShowImport(source, result);
                    if (result == null)
                    {
                        // A whole picture with no ink found, or a null failure, gets the advice to
                        // drag a box; any other reason gets that reason's own message.
                        showError(failure != null && failure.Reason != SignatureImportError.NoInkFound
                            ? SignatureInkKeying.Message(failure.Reason)
                            : WholePictureDidNotKey);
                    }
                }
                catch (SignatureImportException ex)
                {
                    if (!closed)
                    {
                        showError(SignatureInkKeying.Message(ex.Reason));
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Warn("signature",
                        $"import_failed exception={ex.GetType().FullName} " +
                        $"message={LogRedaction.Redact(ex.Message)}", ex);
                    if (!closed)
                    {
                        showError(ImportFallback);
                    }
                }
                finally
                {
                    // Cleared even when the dialog has closed, but the widgets are refreshed only
                    // while it is open.
                    pad.IsImporting = false;
                    if (!closed)
                    {
                        updateState();
                    }
                }
            }

            async Task importFromFileAsync()
            {
                if (pad.IsImporting)
                {
                    return;
                }

                showError(null);
                FileDialog chooser = FileDialog.New();
                chooser.SetTitle("Upload a picture of your signature");
                chooser.SetDefaultFilter(ImageFilter());
                Gio.File chosen;
                try
                {
                    // Dismissing the chooser makes OpenAsync throw; the catch below treats any
                    // exception from it as a dismissal.
                    chosen = await chooser.OpenAsync(dialog);
                }
                catch
                {
                    return; // Dismissed: nothing to do.
                }

                if (chosen == null || closed)
                {
                    return;
                }

                // GetPath gives null or empty for a file with no local path, which is reported as
                // unreadable.
                string path = chosen.GetPath();
                if (string.IsNullOrEmpty(path))
                {
                    showError(SignatureInkKeying.Message(SignatureImportError.Unreadable));
                    return;
                }

                // The chooser's basename is preferred as the name hint, falling back to the path's
                // last part.
                await importAsync(() => ReadFile(path), chosen.GetBasename() ?? System.IO.Path.GetFileName(path));
            }

            async Task pasteFromClipboardAsync()
            {
                if (pad.IsImporting)
                {
                    return;
                }

                showError(null);
                Gdk.Texture texture;
                try
                {
                    Clipboard clipboard = dialog.GetClipboard();
                    // Checked first so copied text gets the specific clipboard message rather than
                    // a failed read.
                    if (!OffersImage(clipboard))
                    {
                        showError(NoClipboardImage);
                        return;
                    }

                    texture = await ReadClipboardTextureAsync(clipboard);
                }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Warn("signature",
                        $"clipboard_read_failed exception={ex.GetType().FullName} " +
                        $"message={LogRedaction.Redact(ex.Message)}", ex);
                    texture = null;
                }

                // A texture that arrived after the dialog closed is disposed without being used.
                if (closed)
                {
                    texture?.Dispose();
                    return;
                }

                if (texture == null)
                {
                    showError(SignatureInkKeying.Message(SignatureImportError.Unreadable));
                    return;
                }

                byte[] png;
                try
                {
                    // The texture is disposed in the finally block whether or not the conversion
                    // succeeded; the byte array it produces is a separate copy.
                    png = TexturePng(texture);
                }
                catch
                {
                    showError(SignatureInkKeying.Message(SignatureImportError.Unreadable));
                    return;
                }
                finally
                {
                    texture.Dispose();
                }

                // The read function returns bytes already in hand, and a pasted screenshot has no
                // name hint.
                await importAsync(() => png, null);
            }

            // Unlike an import, cropping runs on the UI thread and doesn't set IsImporting.
            void applyCrop()
            {
                if (!pad.CropReady || pad.IsImporting)
                {
                    return;
                }

                try
                {
                    pad.ApplyCrop();
                    showError(null);
                }
                catch (SignatureImportException ex)
                {
                    // A box with no ink gets its own message; other reasons use the shared message
                    // for that reason.
                    showError(ex.Reason == SignatureImportError.NoInkFound
                        ? NoInkInBox
                        : SignatureInkKeying.Message(ex.Reason));
                }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Warn("signature",
                        $"crop_failed exception={ex.GetType().FullName} " +
                        $"message={LogRedaction.Redact(ex.Message)}", ex);
                    showError(BoxUnreadable);
                }
            }
        }

        // A text button in the import row. The class is what gives the row a border
        // and a raised idle state in the dark theme; these can't be links, because
        // a link is reachable only with a pointer.
        private static Button ImportButton(string label, string tooltip, System.Action onClick = null)
        {
            // When onClick is null no handler is attached here, and the caller wires the button
            // itself.
            Button button = Button.NewWithLabel(label);
            button.AddCssClass("cta-ghost");
            button.TooltipText = tooltip;
            if (onClick != null)
            {
                button.OnClicked += (_, _) => onClick();
            }

            return button;
        }

        // Loads the picture and keys it. Returns the source too, so Crop can key the
        // picked-out portion again.
        private static (SignatureSource Source, SignatureImportResult? Result,
            SignatureImportException Error) LoadAndKey(Func<byte[]> read, string nameHint)
        {
            // Load sits outside the try, so its exceptions reach importAsync with no source, while
            // an Extract failure is returned alongside the loaded source.
            SignatureSource source = SignatureImageImport.Load(read(), nameHint);
            try
            {
                return (source, SignatureImageImport.Extract(source), null);
            }
            catch (SignatureImportException ex)
            {
                return (source, null, ex);
            }
        }

        /// <summary>
        /// I/O and permission errors become an Unreadable import error; any other exception passes
        /// up to importAsync's general catch and shows the fallback message.
        /// </summary>
        private static byte[] ReadFile(string path)
        {
            try
            {
                return System.IO.File.ReadAllBytes(path);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                throw new SignatureImportException(SignatureImportError.Unreadable);
            }
        }

        // Native file dialogs filter on the OS MIME database, not the extension,
        // and PNG is missing from some of those databases, which leaves that file
        // greyed out in exactly the dialog you opened to find it. The image is
        // still accepted; the dialog is just told about the names people use.
        private static FileFilter ImageFilter()
        {
            // Both MIME types and suffixes are added, so a file shows as selectable if either one
            // matches.
            FileFilter filter = FileFilter.New();
            filter.SetName("Images");
            string[] mimeTypes =
            [
                "image/png",
                "image/jpeg",
                "image/webp",
                "image/gif",
                "image/bmp",
                "image/x-bmp",
                "image/vnd.microsoft.icon",
                "image/x-icon"
            ];
            foreach (string mime in mimeTypes)
            {
                filter.AddMimeType(mime);
            }

            string[] extensions = ["png", "jpg", "jpeg", "jpe", "webp", "gif", "bmp", "ico"];
            foreach (string extension in extensions)
            {
                filter.AddSuffix(extension);
            }

            return filter;
        }

        /// <summary>
        /// True when the clipboard offers a texture type directly, or otherwise any MIME type
        /// beginning with image/, compared case-insensitively.
        /// </summary>
        private static bool OffersImage(Clipboard clipboard)
        {
            ContentFormats formats = clipboard.GetFormats();
            if (formats.ContainGtype(Gdk.Texture.GetGType()))
            {
                return true;
            }

            // The MIME list can come back null, which counts as no image.
            string[] mimeTypes = formats.GetMimeTypes(out _);
            return mimeTypes != null && mimeTypes.Any(m => m.StartsWith("image/", StringComparison.OrdinalIgnoreCase));
        }

        // The texture is read from the clipboard through the raw async call.
        private static Task<Gdk.Texture> ReadClipboardTextureAsync(Clipboard clipboard)
        {
            // Turns the callback-style read into a task: the callback completes it with the
            // texture, or with the exception ReadTextureFinish throws.
            TaskCompletionSource<Gdk.Texture> tcs = new TaskCompletionSource<Gdk.Texture>();
            AsyncReadyCallback callback = (_, result, _) =>
            {
                try
                {
                    tcs.TrySetResult(clipboard.ReadTextureFinish(result));
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            };
            var asyncHandler = new Gio.Internal.AsyncReadyCallbackAsyncHandler(callback);
            // Called with no cancellable and no user data; the callback completes the task.
            Gdk.Internal.Clipboard.ReadTextureAsync(
                ((GObject.Object)clipboard).Handle.DangerousGetHandle(), IntPtr.Zero, asyncHandler.NativeCallback, IntPtr.Zero);

            return tcs.Task;
        }

        /// <summary>
        /// Copies the texture's PNG encoding out of a GLib Bytes into a managed array; a
        /// zero-length result returns an empty array without asking for a region.
        /// </summary>
        private static byte[] TexturePng(Gdk.Texture texture)
        {
            using Bytes bytes = texture.SaveToPngBytes();
            int size = (int)bytes.GetSize();
            byte[] png = new byte[size];
            if (size == 0)
            {
                return png;
            }

            // Asks for size elements of one byte each starting at offset 0; for a 1024-byte PNG
            // that is GetRegion(1, 0, 1024). A null pointer means the region couldn't be given and
            // is reported as unreadable.
            IntPtr region = bytes.GetRegion(1, 0, unchecked((nuint)size));
            if (region == IntPtr.Zero)
            {
                throw new SignatureImportException(SignatureImportError.Unreadable);
            }

            Marshal.Copy(region, png, 0, size);
            return png;
        }

        /// <summary>
        /// Walks from the focused widget up through its parents and returns true at the first
        /// Entry, TextView, SearchEntry or Text; with no focus, or none of those among the
        /// ancestors, it returns false.
        /// </summary>
        private static bool IsTextEntryFocused(global::Gtk.Window window)
        {
            for (Widget widget = window.GetFocus(); widget != null; widget = widget.GetParent())
            {
                if (widget is Entry || widget is TextView || widget is SearchEntry || widget is Text)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
