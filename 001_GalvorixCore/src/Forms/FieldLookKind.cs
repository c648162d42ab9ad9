namespace Galvorix.Core.Forms;

/// <summary>How an interactive field is marked: its own look, tinted, or outlined.</summary>
public enum FieldLookKind { Own, Tinted, Outlined }
