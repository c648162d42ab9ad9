namespace Galvorix.Core.Forms;

/// <summary>The keys a field acts on that are not a character.</summary>
public enum FieldCommandKey { Delete, Backspace, Escape, Tab, BackTab, Paste }
