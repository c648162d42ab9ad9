using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.ViewModels;

namespace GALVORIX.Teams;

/// <summary>
/// Puts the open document into a team's library, replaces the team's copy with what is on
/// screen, or takes it out again; and remembers which local file went to which team document,
/// so reopening that file shows it as in the team library again.
/// </summary>
public static class TeamDocumentActions
{
    /// <summary>
    /// Copies the document as it is on screen into the team's library, at its root, and links
    /// the open document to the copy.
    /// </summary>
    public static async Task AddAsync(ITeamDocumentSource document, TeamsStore store, Team team)
    {
        string docId = document.DocId;
        if (string.IsNullOrEmpty(docId)) return;
        store.BeginAdding(docId);
        try
        {
            var bytes = await document.CurrentTeamBytesAsync();
            // No bytes means nothing to add: no document, a declined confirm or a failed flatten.
            if (bytes is not { Length: > 0 })
            {
                store.EndAdding(docId);
                return;
            }

            // The personal cloud copy it came from, when there is one, rides along so the server
            // can tell the team copy's origin.
            Dictionary<string, string>? extras = null;
            if (!string.IsNullOrEmpty(document.PersonalCloudDocumentId))
                extras = new Dictionary<string, string> { ["source_document_id"] = document.PersonalCloudDocumentId };

            var added = await store.Api.UploadAsync(team.Id, null, bytes, document.Filename, document.PageCount, extras);
            var link = new TeamDocumentLink
            {
                TeamId = team.Id,
                TeamName = team.Name,
                DocumentId = added.Id,
                FolderId = added.FolderId,
                Permission = added.Permission,
                CanEdit = added.CanEdit,
            };
            store.SetLink(docId, link);
            Remember(document.FilePath, link, store.SignedInEmail);
            store.Track("team_document_added", team.Id);
            document.ShowTeamStatus($"Added to {team.Name}'s library.");
        }
        catch (Exception ex)
        {
            store.EndAdding(docId);
            document.ShowTeamStatus(TeamsApiClient.MessageFor(ex));
        }
    }

    /// <summary>Replaces the team's copy with the document as it is on screen.</summary>
    public static async Task UpdateAsync(ITeamDocumentSource document, TeamsStore store)
    {
        // Only a link that allows editing is written back.
        if (store.Link(document.DocId) is not { CanEdit: true } link) return;
        try
        {
            var bytes = await document.CurrentTeamBytesAsync();
            if (bytes is not { Length: > 0 }) return;
            await store.Api.ReplaceDocumentAsync(link.TeamId, link.DocumentId, bytes, document.Filename, document.PageCount);
            document.ShowTeamStatus($"Updated the copy in {link.TeamName}.");
        }
        catch (Exception ex)
        {
            document.ShowTeamStatus(TeamsApiClient.MessageFor(ex));
        }
    }

    /// <summary>
    /// Takes the team's copy out of the library once <paramref name="confirm"/>, asked with the
    /// team's name, agrees. The open document stays as it is.
    /// </summary>
    public static async Task RemoveAsync(ITeamDocumentSource document, TeamsStore store, Func<string, Task<bool>> confirm)
    {
        if (store.Link(document.DocId) is not { CanEdit: true } link) return;
        if (!await confirm(link.TeamName)) return;
        try
        {
            await store.Api.DeleteDocumentAsync(link.TeamId, link.DocumentId);
            store.ClearLink(document.DocId);
            Forget(document.FilePath);
            document.ShowTeamStatus($"Removed from {link.TeamName}.");
        }
        catch (Exception ex)
        {
            document.ShowTeamStatus(TeamsApiClient.MessageFor(ex));
        }
    }

    /// <summary>
    /// Links a freshly opened document to the team copy its file was added as, when the same
    /// account is signed in and still belongs to that team.
    /// </summary>
    public static void RestoreLinkFromIndex(PdfViewerViewModel viewModel, TeamsStore store)
    {
        ITeamDocumentSource document = viewModel;
        if (string.IsNullOrEmpty(document.DocId) || string.IsNullOrEmpty(document.FilePath)) return;
        if (Recall(document.FilePath) is not { } entry) return;
        // A link belongs to whoever made it; another account never inherits it.
        if (!string.Equals(entry.Email, store.SignedInEmail, StringComparison.OrdinalIgnoreCase)) return;
        if (store.Team(entry.TeamId ?? string.Empty) is not { } team) return;
        store.SetLink(document.DocId, new TeamDocumentLink
        {
            TeamId = team.Id,
            TeamName = team.Name,
            DocumentId = entry.DocumentId ?? string.Empty,
            FolderId = entry.FolderId,
            Permission = TeamPermissions.FromWire(entry.Permission),
            CanEdit = entry.CanEdit && !team.IsReadOnly,
        });
    }

    // ---------------------------------------------------------------- the index

    // One settings entry per local file, keyed by its full path.
    private static string IndexKey(string path) => "teams.documentLink." + path;

    private sealed class IndexEntry
    {
        public string? Email { get; set; }
        public string? TeamId { get; set; }
        public string? DocumentId { get; set; }
        public string? FolderId { get; set; }
        public string? Permission { get; set; }
        public bool CanEdit { get; set; }
    }

    private static void Remember(string? path, TeamDocumentLink link, string email)
    {
        if (string.IsNullOrEmpty(path)) return;
        var entry = new IndexEntry
        {
            Email = email,
            TeamId = link.TeamId,
            DocumentId = link.DocumentId,
            FolderId = link.FolderId,
            Permission = link.Permission.Wire(),
            CanEdit = link.CanEdit,
        };
        SettingsStore.SetString(IndexKey(Path.GetFullPath(path)), JsonSerializer.Serialize(entry));
    }

    // The settings map has no removal, so a forgotten entry is stored empty.
    private static void Forget(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        SettingsStore.SetString(IndexKey(Path.GetFullPath(path)), string.Empty);
    }

    private static IndexEntry? Recall(string path)
    {
        var raw = SettingsStore.GetString(IndexKey(Path.GetFullPath(path)));
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            var entry = JsonSerializer.Deserialize<IndexEntry>(raw);
            return entry is { DocumentId.Length: > 0, TeamId.Length: > 0 } ? entry : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
