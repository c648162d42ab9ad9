namespace GALVORIX.ViewModels;

/// <summary>
/// The "no results" notice Find raises for a query that matched nothing. <see cref="Id"/> is a new
/// sequence number per notice, so the view shows each one once; <see cref="NoTextLayer"/> says the
/// document has no text to search (a scan), which the view answers by offering Make Searchable.
/// </summary>
public sealed record NoResultsNotice(int Id, string Text, bool CaseSensitive, bool WholeWord, bool NoTextLayer)
{
    public string Title => NoTextLayer ? "This document has no searchable text" : "No results";

    public string Message
    {
        get
        {
            if (NoTextLayer)
                return $"Nothing matched “{Text}”. This document looks like a scan, so its text can't be searched until it is made searchable.";
            string options = (CaseSensitive, WholeWord) switch
            {
                (true, true) => " with Match Case and Whole Words on",
                (true, false) => " with Match Case on",
                (false, true) => " with Whole Words on",
                _ => "",
            };
            return $"Nothing in this document matches “{Text}”{options}.";
        }
    }
}
