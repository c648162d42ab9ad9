namespace Galvorix.Core.Marks;

/// <summary>How far a text edit reaches, a word, a line or the whole block.</summary>
public enum TextEditScope { Word, Line, Block }
