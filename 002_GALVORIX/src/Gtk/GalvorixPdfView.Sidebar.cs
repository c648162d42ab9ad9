using GALVORIX.Services;
using GALVORIX.ViewModels;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pages;
using BravelyAccountGtk;
using Gdk;
using GLib;
using Gtk;
using SkiaSharp;

namespace GALVORIX.Gtk;

// The pages sidebar: thumbnails of the loaded document. The width and toggle
// policy live in Galvorix.Core.Pages; this file puts them on screen.
internal sealed partial class GalvorixPdfView
{
  // Builds the panel, hidden until SyncSidebar shows it, and starts the width watch.
  private Widget BuildSidebar()
  {
    _sidebar = new PagesSidebarView(_vm, RenderThumbnailAsync);
    _sidebar.Widget.Visible = false;

    // A placed-text change repaints the thumbnails (Invalidate in the view).
    _vm.PlacedTextChanged += () => UiDispatcher.Post(() => _sidebar.Invalidate());

    // The width decides whether the panel shows (Fits) and how the tabs lay out,
    // so it is watched at a steady rate.
    _widthWatch = new UiTimer { Interval = TimeSpan.FromMilliseconds(250) };
    _widthWatch.Tick += () =>
    {
      var width = GetWidth();
      // The watch runs every tick, so an unchanged width returns early and skips the resync of the
      // panel and the tabs.
      if (width == _lastWidth)
      {
        return;
      }

      // Recorded before syncing, so a second tick at this width does nothing.
      _lastWidth = width;
      SyncSidebar();
      SyncTabs();
    };
    _widthWatch.Start();

    return _sidebar.Widget;
  }

  // The toolbar's sidebar toggle; its tooltip and sensitivity follow SyncSidebar.
  private Button BuildSidebarToggle()
  {
    _sidebarToggle = IconButton(
      ToolbarGlyph.Sidebar,
      PagesSidebarLayout.ToggleHelp(shown: true, SidebarKey),
      ToggleSidebar,
      18 // matches the other top-row icon buttons
    );
    _sidebarToggle.AddCssClass("tb-cell-icon");
    return _sidebarToggle;
  }

  // The width this view's content area has now. Its own width, never the window's:
  // the panel sits inside the PDF view and a sibling tab shares the window.
  private double ContentWidth() => Math.Max(0, GetWidth());

  private void ToggleSidebar()
  {
    if (!_vm.HasDocument)
    {
      return;
    }

    var content = ContentWidth();
    // The toggle flips the user's wish; the current content width is passed so the policy can also
    // ask for room.
    PagesSidebarToggle toggle = PagesSidebarLayout.Toggle(_vm.PagesSidebarWanted, content);

    _vm.PagesSidebarWanted = toggle.Visible;
    _vm.TrackPagesSidebarToggled(toggle.Visible);

    // The window is widened only when the panel is wanted, room was asked for, and the current
    // content width cannot hold it.
    if (toggle.Visible && toggle.MakeRoom && !PagesSidebarLayout.Fits(content))
    {
      WidenForSidebar(content);
    }

    SyncSidebar();
  }

  // Widen the window so the sidebar fits, for the case MakeRoom promises and the
  // window has no room to give, clamped into the monitor the window is on.
  private void WidenForSidebar(double contentWidth)
  {
    if (Root is not Window window)
    {
      return;
    }

    var frame = new RectD(0, 0, window.GetWidth(), window.GetHeight());
    // Null means no clamp; any failure to find the monitor leaves it null and the widening goes
    // ahead unclamped.
    RectD? monitor = null;
    try
    {
      var surface = window.GetSurface();
      if (surface != null && window.GetDisplay()?.GetMonitorAtSurface(surface) is { } found)
      {
        var box = found.Geometry;
        // Only the monitor's size counts; its origin is dropped and the rectangle starts at zero,
        // like the frame.
        monitor = new RectD(0, 0, box.Width, box.Height);
      }
    }
    catch
    {
      // no monitor to clamp against
    }

    if (PagesSidebarLayout.WindowWidening(frame, contentWidth, monitor) is not { } widened)
    {
      return;
    }

    // Only the width grows; the height stays as it is. Rounding up keeps the new width from
    // falling a fraction short of what the sidebar needs.
    window.SetDefaultSize((int)Math.Ceiling(widened.Width), (int)frame.Height);
  }

  // Reconcile the panel with the display state the model now holds: shown when the
  // user wants it, there is a document, and the width allows (the wish stays true
  // across a too-narrow window, so the panel returns as the window widens).
  // Visibility is a display switch, not a rebuild: the host rebuilds the thumbnails
  // only when the open document changes.
  private void SyncSidebar()
  {
    if (_sidebar == null)
    {
      return;
    }

    var shown = PagesSidebarLayout.IsShown(_vm.PagesSidebarWanted, _vm.HasDocument, ContentWidth());
    // The change is worked out before _sidebarShown is overwritten, so the refresh below runs once
    // per hide-to-show and not on every sync.
    var changed = shown != _sidebarShown;
    _sidebarShown = shown;

    _sidebar.Widget.Visible = shown;
    _sidebarToggle.TooltipText = PagesSidebarLayout.ToggleHelp(shown, SidebarKey);
    _sidebarToggle.Sensitive = _vm.HasDocument;
    // The pages menu button stands in for the panel while the panel is hidden.
    _pagesMenuButton.Visible = !shown;

    if (changed && shown)
    {
      // Refresh now; centre on the current page once the panel has its width.
      _sidebar.Refresh();
      // Deferred because a panel just made visible has no allocated width yet; centring now would
      // use a stale size.
      UiDispatcher.Post(() =>
      {
        _sidebar.CentreCurrent();
        _sidebar.RequestVisible();
      });
    }
  }

  // The thumbnail renderer behind the sidebar: one page at the requested pixel
  // width, its marks, form fields and placed text drawn over a scratch surface,
  // encoded as PNG into a GdkTexture.
  private async Task<Texture?> RenderThumbnailAsync(int pageIndex, int pixelWidth)
  {
    var png = await _vm.RenderThumbnailPageAsync(pageIndex, pixelWidth);
    // Both a null result and an empty buffer mean no thumbnail for this page.
    if (png is not { Length: > 0 })
    {
      return null;
    }

    using var bitmap = SKBitmap.Decode(png);
    if (bitmap == null)
    {
      return null;
    }

    // A fresh premultiplied RGBA surface the size of the decoded page, so the overlays are drawn
    // onto a copy and never onto the decoded bitmap.
    using var surface = SKSurface.Create(
      new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Premul)
    );
    if (surface == null)
    {
      return null;
    }

    var canvas = surface.Canvas;
    canvas.DrawBitmap(bitmap, 0, 0);
    // Order matters: the marks, then the form fields, then the placed text, each painted over the
    // one before.
    DrawPageMarks(pageIndex, canvas, bitmap.Width, bitmap.Height);
    _ptView.DrawFieldsForThumbnail(pageIndex, canvas, bitmap.Width);
    _ptView.DrawTextForThumbnail(pageIndex, canvas, bitmap.Width);

    using var image = surface.Snapshot();
    // The quality argument has no effect on PNG, which is lossless.
    using var data = image.Encode(SKEncodedImageFormat.Png, 100);
    return Texture.NewFromBytes(Bytes.New(data.ToArray()));
  }

  // The model changes the sidebar follows; a closed panel skips its refresh.
  private void SidebarOnModelChanged(string property)
  {
    if (_sidebar == null)
    {
      return;
    }

    switch (property)
    {
      case nameof(PdfViewerViewModel.HasDocument)
        or nameof(PdfViewerViewModel.PagesSidebarWanted):
        SyncSidebar();
        if (_sidebarShown)
        {
          _sidebar.Refresh();
        }
        break;

      // A new document rebuilds the thumbnails, but only while the panel shows; a hidden panel
      // picks it up through the Refresh in SyncSidebar when it next shows.
      case nameof(PdfViewerViewModel.DocumentEpoch):
        if (_sidebarShown)
        {
          // The rebuild comes before the sync, so a panel that stays shown is already rebuilt when
          // SyncSidebar runs.
          _sidebar.Rebuild();
        }
        SyncSidebar();
        break;

      case nameof(PdfViewerViewModel.PageIndex)
        or nameof(PdfViewerViewModel.PageLabel)
        or nameof(PdfViewerViewModel.IsBusy)
        or nameof(PdfViewerViewModel.IsOcrRunning):
        if (_sidebarShown)
        {
          _sidebar.Refresh();
        }
        break;

      case nameof(PdfViewerViewModel.PagePng):
        // The page image changed, so the cached thumbnails are marked stale even while the panel
        // is hidden.
        _sidebar.Invalidate();
        break;
    }
  }
}
