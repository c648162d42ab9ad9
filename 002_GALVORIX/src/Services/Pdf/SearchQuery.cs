namespace GALVORIX.Services.Pdf;

/// <summary>What Find looks for: the text and the two options of the find bar.</summary>
public sealed record SearchQuery(string Text, bool CaseSensitive, bool WholeWord);
