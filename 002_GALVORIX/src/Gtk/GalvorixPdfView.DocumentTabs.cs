using GALVORIX.Teams;
using Gtk;

namespace GALVORIX.Gtk;

// Per-document chrome: the document tab strip in the title slot, focus when the
// pane comes into view, and retirement.
internal sealed partial class GalvorixPdfView
{
  internal Guid OwnTab => _ownTab;
  internal bool IsRetired => _retired;

  private Widget BuildTitleSlot(Widget title)
  {
    if (_tabs == null)
    {
      return title;
    }

    // Without a tab collection the title is used bare and no strip is built.
    _tabStrip = new DocumentTabStrip(_ownTab, title, _tabs, SetTitleWidthInTab);
    return _tabStrip;
  }

  private void SetTitleWidthInTab(double? width)
  {
    // Repeated calls with the same width do nothing, so no layout or title change is made.
    if (_titleWidthInTab == width)
    {
      return;
    }

    _titleWidthInTab = width;
    var inTab = width.HasValue;
    _titleStack.Hexpand = inTab;
    _titleLabel.Hexpand = inTab;
    // In a tab the title gets a width of 1 character and then fills the space the tab gives it; -1
    // gives back GTK's natural size.
    _titleLabel.MaxWidthChars = inTab ? 1 : -1;
    _titleEntry.Hexpand = inTab;
    _titleEntry.WidthChars = inTab ? 1 : -1;
    _titleEntry.MaxWidthChars = inTab ? 1 : -1;
    SyncDocumentTitle();
  }

  internal void SyncTabs()
  {
    if (_tabStrip == null || _retired)
    {
      return;
    }

    _tabStrip.Sync(WindowWidthForTabs(), _vm.HasDocument);
  }

  private double WindowWidthForTabs()
  {
    var width = 0;
    // A window that is missing or fails to report counts as 0, and the view's own width is tried
    // next.
    try { width = Win()?.GetWidth() ?? 0; } catch { }
    if (width <= 0)
    {
      width = GetWidth();
    }

    // 1180 is the fallback when neither the window nor the view has a width yet.
    return width > 0 ? width : 1180;
  }

  // The pane came into view: re-sync the tabs, then hand focus to the document
  // (or the home screen's Open button) once idle.
  internal void CameIntoView()
  {
    if (_retired)
    {
      return;
    }

    SyncTabs();
    if (TeamsStore.Shared is not null)
    {
      TeamLibraryLauncher.Initialize(ShowTeamLibraryAsync);
    }
    if (!_vm.HasDocument)
    {
      RefreshHomeSurfaces();
    }

    // The focus grab waits for idle so the pane is mapped first. Every path returns false, so it
    // runs only once.
    GLib.Functions.IdleAdd(200, () =>
    {
      try
      {
        // No focus is taken while the pane is retired, unmapped, or being renamed, so a hidden
        // pane does not take it from the visible one.
        if (_retired || !GetMapped() || _renaming)
        {
          return false;
        }

        if (GalvorixDialogs.IsModalOpenOver(Win()))
        {
          return false;
        }

        if (_vm.HasDocument)
        {
          _continuousView.Widget.GrabFocus();
        }
        else
        {
          _homeOpenButton?.GrabFocus();
        }
      }
      catch
      {
        // Native focus is best effort; hidden retained panes must not steal it.
      }

      return false;
    });
  }

  internal void Retire()
  {
    if (_retired)
    {
      return;
    }

    // The flag is set first, so SyncTabs and the pending focus callback stop even if the timer
    // does not stop.
    _retired = true;
    try
    {
      _widthWatch?.Stop();
    }
    catch
    {
      // Stopping the timer is best effort.
    }
    _vm.PropertyChanged -= OnVmPropertyChanged;
  }

  internal object? ProbeTabs()
  {
    return _tabStrip?.Probe(Root as Widget ?? this);
  }
}
