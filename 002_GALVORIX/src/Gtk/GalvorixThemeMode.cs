/*
 * Two theme modes, Dark and Light; Dark is zero, so it is the enum's default value.
 */
namespace GALVORIX.Gtk;

internal enum GalvorixThemeMode
{
    Dark,
    Light,
}
