// Stands in for the GirCore GTK 4 binding: the native library names (Debian 12 SONAMEs).
namespace GirCore;

internal static class Lib
{
    public const string Gtk = "libgtk-4.so.1";
    public const string GLib = "libglib-2.0.so.0";
    public const string GObject = "libgobject-2.0.so.0";
    public const string Gio = "libgio-2.0.so.0";
    public const string Pango = "libpango-1.0.so.0";
    public const string Cairo = "libcairo.so.2";

    public static readonly string[] All = { Gtk, Gio, GObject, GLib, Pango, Cairo };
}
