namespace Galvorix.Core.Pages;

/// <summary>The actions offered on pages.</summary>
public enum PageAction { Organize, InsertBlank, Merge, Split, Delete, MoveUp, MoveDown }
