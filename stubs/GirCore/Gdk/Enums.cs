// Stands in for the GirCore GTK 4 binding: Gdk enums and key constants (X keysym values).
namespace Gdk;

/// <summary>
/// GdkModifierType also defines Button4Mask (1 &lt;&lt; 11) and Button5Mask (1 &lt;&lt; 12), which
/// this stub leaves out.
/// </summary>
[Flags]
public enum ModifierType : uint
{
    NoModifierMask = 0,
    ShiftMask = 1 << 0,
    LockMask = 1 << 1,
    ControlMask = 1 << 2,
    AltMask = 1 << 3,
    Button1Mask = 1 << 8,
    Button2Mask = 1 << 9,
    Button3Mask = 1 << 10,
    SuperMask = 1 << 26,
    HyperMask = 1 << 27,
    MetaMask = 1 << 28,
}

[Flags]
public enum DragAction : uint
{
    None = 0,
    Copy = 1 << 0,
    Move = 1 << 1,
    Link = 1 << 2,
    Ask = 1 << 3,
}

public enum ScrollUnit
{
    Wheel = 0,
    Surface = 1,
}

public enum Key : uint
{
    Tab = 0xff09,
    ISO_Left_Tab = 0xfe20,
    Page_Up = 0xff55,
    Page_Down = 0xff56,
    F1 = 0xffbe,
    KP_Tab = 0xff89,
    KP_Page_Up = 0xff9a,
    KP_Page_Down = 0xff9b,
    KP_Add = 0xffab,
    KP_Subtract = 0xffad,
    KP_0 = 0xffb0,
    KP_8 = 0xffb8,
    KP_9 = 0xffb9,
    Shift_L = 0xffe1,
    Shift_R = 0xffe2,
    Control_L = 0xffe3,
    Control_R = 0xffe4,
    plus = 0x02b,
    comma = 0x02c,
    minus = 0x02d,
    slash = 0x02f,
    _0 = 0x030,
    _8 = 0x038,
    _9 = 0x039,
    equal = 0x03d,
    question = 0x03f,
    L = 0x04c,
    P = 0x050,
    T = 0x054,
    W = 0x057,
    l = 0x06c,
    p = 0x070,
    t = 0x074,
    w = 0x077,
}

/// <summary>
/// Only these key constants exist here, whereas the real Gdk.Constants has a KEY_ constant for
/// every keysym.
/// </summary>
public static class Constants
{
    public const uint KEY_BackSpace = 0xff08;
    public const uint KEY_Return = 0xff0d;
    public const uint KEY_Escape = 0xff1b;
    public const uint KEY_Delete = 0xffff;
    public const uint KEY_Left = 0xff51;
    public const uint KEY_Up = 0xff52;
    public const uint KEY_Right = 0xff53;
    public const uint KEY_Down = 0xff54;
    public const uint KEY_F9 = 0xffc6;
    public const uint KEY_ISO_Enter = 0xfe34;
    public const uint KEY_KP_Enter = 0xff8d;
    public const uint KEY_KP_Left = 0xff96;
    public const uint KEY_KP_Up = 0xff97;
    public const uint KEY_KP_Right = 0xff98;
    public const uint KEY_KP_Down = 0xff99;
    public const uint KEY_KP_Delete = 0xff9f;
    public const uint KEY_V = 0x056;
    public const uint KEY_f = 0x066;
    public const uint KEY_o = 0x06f;
    public const uint KEY_s = 0x073;
    public const uint KEY_v = 0x076;
    public const uint KEY_y = 0x079;
    public const uint KEY_z = 0x07a;
}
