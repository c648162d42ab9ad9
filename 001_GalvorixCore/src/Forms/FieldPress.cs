namespace Galvorix.Core.Forms;

/// <summary>What the page asks of a field after a press lands on it.</summary>
public enum FieldPress { Select, Move, Type, StretchStart, StretchEnd, Delete }
