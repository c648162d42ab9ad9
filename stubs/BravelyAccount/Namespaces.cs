// Stands in for the maker's namespaces that the program imports but takes no name from
// (BravelyAccount.Gtk, Bravely.App.Teams, Bravely.App.PasswordManager, Bravely.RevenueCat, TaldaTo,
// TaldaToGtk). A namespace only exists in metadata through a type, so each holds one internal marker.

namespace BravelyAccount.Gtk
{
    internal static class NamespaceMarker { }
}

namespace Bravely.App.Teams
{
    internal static class NamespaceMarker { }
}

namespace Bravely.App.PasswordManager
{
    internal static class NamespaceMarker { }
}

namespace Bravely.RevenueCat
{
    internal static class NamespaceMarker { }
}

namespace TaldaTo
{
    internal static class NamespaceMarker { }
}

namespace TaldaToGtk
{
    internal static class NamespaceMarker { }
}
