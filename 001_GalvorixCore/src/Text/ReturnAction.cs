namespace Galvorix.Core.Text;

/// <summary>What Return does: finish the edit, break the line, or leave the system's default.</summary>
public enum ReturnAction { Finish, LineBreak, System }
