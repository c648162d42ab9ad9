using System;
using System.Collections.Generic;
using GALVORIX.Services.Pdf;
using SkiaSharp;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel : ViewModelBase, GALVORIX.Teams.ITeamDocumentSource
{
	/// <summary>
	/// Signs a detected Sign Here field with a signature PNG: crops it to its ink, fits it into
	/// the field, and replaces the field with a signature overlay as one undoable step.
	/// Returns false when the field can't be signed right now, the image won't decode or the
	/// field is gone.
	/// </summary>
	public bool SignIntoField(Galvorix.Core.Forms.DetectedField field, byte[] png, string via)
	{
		// Signing is refused while busy or while the find bar is open, and an empty or null PNG
		// never reaches the decoder.
		if (!CanDetectFields || _isBusy || _isFindOpen || png == null || png.Length <= 0)
		{
			return false;
		}
		if (!IsFieldEditablePage(field.PageIndex))
		{
			return false;
		}
		var signature = CropSignatureToInk(png);
		if (signature == null)
		{
			return false;
		}
		// Only the page box is used here; the second item, which marks a page that can't take
		// placed text, is dropped because IsFieldEditablePage has already gated the page.
		var crop = PlacedTextPageBox(field.PageIndex).Item1;
		// Captured before CommitLiveEdit, since committing may change the review state that
		// analytics reports.
		bool wasReviewing = IsReviewingFields;
		CommitLiveEdit();
		// The field is looked up again by id after the commit, because the commit can replace or
		// drop the instance passed in.
		var current = Galvorix.Core.Forms.DetectedFieldEdits.Find(_detectedFields, field.Id);
		if (current == null)
		{
			return false;
		}
		// A null stamp means the ink can't be fitted into the field within the page box, so
		// nothing is changed.
		if (Galvorix.Core.Forms.FieldSignature.StampRect(signature.Width, signature.Height, signature.Margin,
			current.Rect, crop) is not { } stamp)
		{
			return false;
		}
		if (_tool != ViewerTool.None)
		{
			Tool = ViewerTool.None;
		}
		// The pending signature is cleared so a later page click can't place a second copy.
		_pendingSignaturePng = null;
		_pendingSignatureAspect = 0;
		SelectOverlay(null);
		SelectedPlacedText = null;
		SetSelectedField(null);
		// Remove hands back the field's index so undo can reinsert it at the same position; a null
		// gone means another edit already removed it.
		var (remaining, gone, index) = Galvorix.Core.Forms.DetectedFieldEdits.Remove(_detectedFields, current.Id);
		if (gone == null)
		{
			return false;
		}
		var (x, y, width, height) = GALVORIX.Services.GuideSpace.For(crop, 0).ToNormalized(stamp);
		var overlay = new PdfOverlay
		{
			Kind = OverlayKind.Signature, PageIndex = current.PageIndex,
			X = x, Y = y, Width = width, Height = height, ImagePng = signature.Png,
		};
		ApplyFieldModel(remaining);
		// The overlay and the field removal form one undo step: undo reinserts the field at its
		// old index, and redo removes it again by id.
		_overlays.AddLinked(overlay,
			() => ApplyFieldModel(Galvorix.Core.Forms.DetectedFieldEdits.Insert(_detectedFields, gone, index)),
			() => ApplyFieldModel(Galvorix.Core.Forms.DetectedFieldEdits.Remove(_detectedFields, gone.Id).Item1));
		NoteSignaturePlaced(overlay);
		SelectOverlay(overlay);
		OnDirtyChanged();
		RaiseCommandStates();
		RaiseRepaint();
		TrackField("field_signed", Galvorix.Core.Forms.FieldAnalytics.Signed(via, wasReviewing, gone.Value,
			stamp.Height, gone.Rect.Height));
		StatusText = "Signature placed in the field. Drag it to move, or drag a corner to resize.";
		return true;
	}

	// Crops a signature PNG to its ink. An image that is all ink (or has none) is kept as it is.
	internal static SignatureImage? CropSignatureToInk(byte[] png)
	{
		const double inkMargin = 0.04;
		try
		{
			using var decoded = SKBitmap.Decode(png);
			if (decoded == null || decoded.Width <= 0 || decoded.Height <= 0)
			{
				return null;
			}
			// The pixel span handed to CropToInk is read as 32-bit RGBA or BGRA, so any other
			// format is converted first.
			using var bitmap = decoded.ColorType is SKColorType.Rgba8888 or SKColorType.Bgra8888
				? decoded.Copy()
				: decoded.Copy(SKColorType.Rgba8888);
			if (bitmap == null)
			{
				return null;
			}
			var ink = Galvorix.Core.Forms.SignatureInk.CropToInk(bitmap.GetPixelSpan(), bitmap.Width, bitmap.Height,
				bitmap.RowBytes);
			// When there is no ink, or the ink fills the whole image, the original bytes are kept.
			// Only the ink case gets the margin, because an image with no ink has nothing to pad.
			if (ink is not { } box
				|| (box.X == 0 && box.Y == 0 && box.Width == bitmap.Width && box.Height == bitmap.Height))
			{
				return new SignatureImage(png, bitmap.Width, bitmap.Height, ink.HasValue ? inkMargin : 0);
			}
			using var cropped = new SKBitmap(box.Width, box.Height, bitmap.ColorType, bitmap.AlphaType);
			if (!bitmap.ExtractSubset(cropped, new SKRectI(box.X, box.Y, box.X + box.Width, box.Y + box.Height)))
			{
				// If the subset can't be extracted, the uncropped image is used without a margin
				// rather than failing the signing.
				return new SignatureImage(png, bitmap.Width, bitmap.Height, 0);
			}
			using var image = SKImage.FromBitmap(cropped);
			// PNG encoding is lossless, so the quality argument of 100 has no effect on pixels.
			using var data = image.Encode(SKEncodedImageFormat.Png, 100);
			return new SignatureImage(data.ToArray(), box.Width, box.Height, inkMargin);
		}
		catch (Exception ex)
		{
			GALVORIX.Services.DiagnosticLogBuffer.Shared.Warn("fields", "A signature could not be read for Sign Here.", ex);
			return null;
		}
	}

	/// <summary>
	/// Signs a detected Sign Here field straight from a chosen saved signature. Returns false
	/// (status line set) when the stored PNG can't be loaded; otherwise as the PNG overload.
	/// </summary>
	public bool SignIntoField(Galvorix.Core.Forms.DetectedField field, GALVORIX.Services.SavedSignature signature, string via)
	{
		byte[] png = _signatures.ReadPng(signature);
		if (png == null || png.Length <= 0)
		{
			StatusText = "That signature couldn't be loaded.";
			return false;
		}
		return SignIntoField(field, png, via);
	}
}
