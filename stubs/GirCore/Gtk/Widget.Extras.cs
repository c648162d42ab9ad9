// Stands in for the GirCore GTK 4 binding: the Gtk.Widget members that use other Gtk types
// (event controllers, style context, tooltips, accessible role).
using System.Runtime.InteropServices;
using GirCore;

namespace Gtk;

public partial class Widget
{
    /// <summary>"accessible-role" is construct-only in GTK: setting it later throws.</summary>
    public AccessibleRole AccessibleRole
    {
        get => GetProperty<AccessibleRole>("accessible-role");
        set => SetProperty("accessible-role", value);
    }

    public void AddController(EventController controller) =>
        gtk_widget_add_controller(Handle.DangerousGetHandle(), GObjectNative.g_object_ref(PtrOf(controller)));

    public StyleContext GetStyleContext() => Wrap<StyleContext>(gtk_widget_get_style_context(Handle.DangerousGetHandle()))!;

    /// <summary>"query-tooltip": return true to show the tooltip.</summary>
    public event GObject.ReturningSignalHandler<Widget, QueryTooltipSignalArgs, bool>? OnQueryTooltip
    {
        add => AddSignal("query-tooltip", value);
        remove => RemoveSignal("query-tooltip", value);
    }

    // query-tooltip(int x, int y, gboolean keyboard_mode, GtkTooltip *tooltip)
    public class QueryTooltipSignalArgs : GObject.SignalArgs
    {
        public int X => Get<int>(0);
        public int Y => Get<int>(1);
        public Tooltip Tooltip => Get<Tooltip>(3);
    }

    [DllImport(Lib.Gtk)] private static extern void gtk_widget_add_controller(IntPtr w, IntPtr controller);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_widget_get_style_context(IntPtr w);
}
