namespace Galvorix.Core.Marks;

/// <summary>The kinds of underlying mark: a note, a cover, replacement text, a highlight, and an ink mark.</summary>
public enum MarkKind { Note, Cover, Replacement, Highlight, Ink }
