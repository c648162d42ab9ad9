// Stands in for the GirCore GTK 4 binding (Gtk enumerations): values are GTK 4.8's own.
namespace Gtk;

public enum AccessibleProperty
{
    Autocomplete = 0,
    Description = 1,
    HasPopup = 2,
    KeyShortcuts = 3,
    Label = 4,
}

public enum AccessibleRole
{
    /// <summary>
    /// Only two GtkAccessibleRole members are declared here, at GTK's values. GirCore's enum names
    /// every role.
    /// </summary>
    Tab = 64,
    TabList = 66,
}

public enum PolicyType
{
    Always = 0,
    Automatic = 1,
    Never = 2,
    External = 3,
}

public enum PositionType
{
    Left = 0,
    Right = 1,
    Top = 2,
    Bottom = 3,
}

public enum Justification
{
    Left = 0,
    Right = 1,
    Center = 2,
    Fill = 3,
}

public enum WrapMode
{
    None = 0,
    Char = 1,
    Word = 2,
    WordChar = 3,
}

public enum SelectionMode
{
    None = 0,
    Single = 1,
    Browse = 2,
    Multiple = 3,
}

public enum StackTransitionType
{
    None = 0,
    Crossfade = 1,
    SlideRight = 2,
    SlideLeft = 3,
    SlideUp = 4,
    SlideDown = 5,
    SlideLeftRight = 6,
    SlideUpDown = 7,
}

public enum PropagationPhase
{
    None = 0,
    Capture = 1,
    Bubble = 2,
    Target = 3,
}

[System.Flags]
public enum EventControllerScrollFlags
{
    None = 0,
    Vertical = 1,
    Horizontal = 2,
    BothAxes = 3,
    Discrete = 4,
    Kinetic = 8,
}

public enum EventSequenceState
{
    None = 0,
    Claimed = 1,
    Denied = 2,
}

public enum InputPurpose
{
    Freeform = 0,
}

[System.Flags]
public enum InputHints
{
    None = 0,
    Spellcheck = 1,
    NoSpellcheck = 2,
    NoEmoji = 1024,
}

public enum PageOrientation
{
    Portrait = 0,
    Landscape = 1,
    ReversePortrait = 2,
    ReverseLandscape = 3,
}

public enum PrintOperationAction
{
    PrintDialog = 0,
    Print = 1,
    Preview = 2,
    Export = 3,
}

public enum PrintOperationResult
{
    Error = 0,
    Apply = 1,
    Cancel = 2,
    InProgress = 3,
}

public enum Unit
{
    None = 0,
    Points = 1,
    Inch = 2,
    Mm = 3,
}
