namespace Galvorix.Core.Forms;

/// <summary>An end of the selection.</summary>
public enum FieldEnd { Start, End }
