using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.ViewModels;

namespace GALVORIX.Teams;

// What the Team Library window shows: one team, one folder of its library at a
// time, the path down to that folder, and the actions on its folders and
// documents.
//
// Everything here goes to the server through `TeamsApiClient`; what the page
// lists is exactly what the server returned for this member, never re-filtered.
// UI-free like `TeamAdminModel`: the window redraws on `PageChanged` and on
// `PropertyChanged`.
public sealed class TeamLibraryModel : ViewModelBase
{
    readonly TeamsStore _store;

    TeamLibraryPage _page = new TeamLibraryPage();
    IReadOnlyList<TeamFolder> _allFolders = Array.Empty<TeamFolder>();
    string? _folderId;
    bool _isLoading;
    string? _loadError;
    string? _notice;
    string? _openingDocumentId;

    // Every load takes the next number; a reply is applied only while its number
    // is still the latest, so a slow folder never replaces the one opened after it.
    int _loadGeneration;

    // The folders and documents with an action in flight, by id.
    readonly HashSet<string> _busyIds = new HashSet<string>(StringComparer.Ordinal);

    public TeamLibraryModel(TeamsStore store, string teamId)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        TeamId = teamId;
    }

    public string TeamId { get; private set; }

    // Raised when what the page lists has changed: the window rebuilds it.
    public event Action? PageChanged;

    // ------------------------------------------------------------ what the
    // page shows.

    public string? FolderId { get => _folderId; private set => SetField(ref _folderId, value); }

    public bool IsLoading { get => _isLoading; private set => SetField(ref _isLoading, value); }

    public string? LoadError { get => _loadError; private set => SetField(ref _loadError, value); }

    // What the page may say about the last action.
    public string? Notice { get => _notice; set => SetField(ref _notice, value); }

    // The document being fetched to open, so its card can stay disabled.
    public string? OpeningDocumentId { get => _openingDocumentId; private set => SetField(ref _openingDocumentId, value); }

    Team? StoreTeam => _store.Team(TeamId);

    // The page's own team record wins; the store's list fills in before the
    // first load.
    public string TeamName => _page.Team?.Name ?? StoreTeam?.Name ?? "Team";

    public bool IsReadOnly => _page.Team?.ReadOnly ?? StoreTeam?.IsReadOnly ?? false;

    public bool HasOversight => _page.Team?.HasOversight ?? StoreTeam?.HasOversight ?? false;

    public TeamStorage Storage => _page.Storage;

    public IReadOnlyList<TeamFolder> Breadcrumb => _page.Path;

    public IReadOnlyList<TeamFolder> Folders => _page.Folders;

    public IReadOnlyList<TeamDocument> Documents => _page.Documents;

    // Every folder the member can move things into.
    public IReadOnlyList<TeamFolder> AllFolders => _allFolders;

    public bool IsEmpty => Folders.Count == 0 && Documents.Count == 0;

    // Said above the list while the team no longer serves its library.
    public string? ReadOnlyNotice
    {
        get
        {
            if (!IsReadOnly) return null;
            var day = TeamTime.Day(_page.Team?.PurgeAfter ?? StoreTeam?.PurgeAfter);
            return day is not null
                ? $"{TeamName} is read only. You can open and download what is here until {day}."
                : $"{TeamName} is read only. You can still open and download what is here.";
        }
    }

    public bool IsBusy(string id) => _busyIds.Contains(id);

    // ------------------------------------------------------------- browsing

    public Task LoadAsync() => LoadPageAsync(FolderId, withFolders: true);

    public Task ReloadAsync() => LoadPageAsync(FolderId, withFolders: true);

    public Task OpenRootAsync() => LoadPageAsync(null, withFolders: false);

    public Task OpenFolderAsync(TeamFolder folder) => LoadPageAsync(folder.Id, withFolders: false);

    // Another team's library, from its root. What the previous team listed is
    // dropped first so it is never shown under the new team's name.
    public Task SwitchTeamAsync(string teamId)
    {
        TeamId = teamId;
        _page = new TeamLibraryPage();
        _allFolders = Array.Empty<TeamFolder>();
        FolderId = null;
        Notice = null;
        LoadError = null;
        PageChanged?.Invoke();
        return LoadPageAsync(null, withFolders: true);
    }

    async Task LoadPageAsync(string? folderId, bool withFolders)
    {
        int generation = ++_loadGeneration;
        string teamId = TeamId;
        IsLoading = true;
        try
        {
            var page = await _store.Api.LibraryAsync(teamId, folderId).ConfigureAwait(false);
            if (generation != _loadGeneration) return;
            _page = page;
            FolderId = string.IsNullOrEmpty(folderId) ? null : folderId;
            LoadError = null;
        }
        catch (Exception ex)
        {
            // A failed read keeps what was listed before; the window shows the error beside it.
            if (generation != _loadGeneration) return;
            LoadError = TeamsApiClient.MessageFor(ex);
            DiagnosticLogBuffer.Shared.Info("teams", "library_load_failed message=" + LogRedaction.Redact(LoadError));
        }
        finally
        {
            if (generation == _loadGeneration) IsLoading = false;
        }

        // The move targets are best-effort: without them only the library's root is offered.
        if (withFolders)
        {
            try
            {
                var folders = await _store.Api.FoldersAsync(teamId).ConfigureAwait(false);
                if (teamId == TeamId) _allFolders = folders;
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Info("teams", "library_folders_unavailable message=" + LogRedaction.Redact(TeamsApiClient.MessageFor(ex)));
            }
        }
        if (generation == _loadGeneration) PageChanged?.Invoke();
    }

    // ------------------------------------------------------------- actions

    public Task CreateFolderAsync(string name)
    {
        string trimmed = name.Trim();
        if (trimmed.Length == 0) return Task.CompletedTask;
        return RunAsync("new-folder", async () =>
        {
            await _store.Api.CreateFolderAsync(TeamId, trimmed, FolderId).ConfigureAwait(false);
            Notice = $"Created {trimmed}.";
        });
    }

    public Task UploadAsync(byte[] bytes, string filename, int pageCount) =>
        RunAsync("upload", async () =>
        {
            await _store.Api.UploadAsync(TeamId, FolderId, bytes, filename, pageCount).ConfigureAwait(false);
            Notice = $"Added {filename}.";
        });

    public Task RenameAsync(TeamFolder folder, string name)
    {
        string trimmed = name.Trim();
        if (trimmed.Length == 0 || trimmed == folder.Name) return Task.CompletedTask;
        return RunAsync(folder.Id, async () =>
        {
            await _store.Api.UpdateFolderAsync(TeamId, folder.Id,
                new Dictionary<string, object?> { ["name"] = trimmed }).ConfigureAwait(false);
            Notice = "Renamed.";
        });
    }

    // The prompt offers the name without ".pdf"; the stored filename keeps the
    // extension it had.
    public Task RenameAsync(TeamDocument document, string name)
    {
        string trimmed = name.Trim();
        if (trimmed.Length == 0 || trimmed == document.DisplayName) return Task.CompletedTask;
        string filename = document.Filename.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                          && !trimmed.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            ? trimmed + ".pdf"
            : trimmed;
        return RunAsync(document.Id, async () =>
        {
            await _store.Api.UpdateDocumentAsync(TeamId, document.Id,
                new Dictionary<string, object?> { ["filename"] = filename }).ConfigureAwait(false);
            Notice = "Renamed.";
        });
    }

    public Task DeleteAsync(TeamFolder folder) =>
        RunAsync(folder.Id, async () =>
        {
            await _store.Api.DeleteFolderAsync(TeamId, folder.Id).ConfigureAwait(false);
            Notice = $"Deleted {folder.Name}.";
        });

    public Task DeleteAsync(TeamDocument document) =>
        RunAsync(document.Id, async () =>
        {
            await _store.Api.DeleteDocumentAsync(TeamId, document.Id).ConfigureAwait(false);
            Notice = $"Deleted {document.DisplayName}.";
        });

    // A null destination is the library's root.
    public Task MoveAsync(TeamFolder folder, string? destinationId) =>
        RunAsync(folder.Id, async () =>
        {
            await _store.Api.UpdateFolderAsync(TeamId, folder.Id,
                new Dictionary<string, object?> { ["parent_id"] = destinationId }).ConfigureAwait(false);
            Notice = $"Moved {folder.Name}.";
        });

    public Task MoveAsync(TeamDocument document, string? destinationId) =>
        RunAsync(document.Id, async () =>
        {
            await _store.Api.UpdateDocumentAsync(TeamId, document.Id,
                new Dictionary<string, object?> { ["folder_id"] = destinationId }).ConfigureAwait(false);
            Notice = $"Moved {document.DisplayName}.";
        });

    public Task SetPermissionAsync(TeamFolder folder, TeamPermission permission) =>
        RunAsync(folder.Id, async () =>
        {
            await _store.Api.UpdateFolderAsync(TeamId, folder.Id,
                new Dictionary<string, object?> { ["permission"] = permission.Wire() }).ConfigureAwait(false);
            Notice = $"{folder.Name} is now {permission.DisplayName()}.";
        });

    public Task SetPermissionAsync(TeamDocument document, TeamPermission permission) =>
        RunAsync(document.Id, async () =>
        {
            await _store.Api.UpdateDocumentAsync(TeamId, document.Id,
                new Dictionary<string, object?> { ["permission"] = permission.Wire() }).ConfigureAwait(false);
            Notice = $"{document.DisplayName} is now {permission.DisplayName()}.";
        });

    // The document's bytes, or null when they could not be fetched (the
    // notice says why).
    public async Task<byte[]?> BytesAsync(TeamDocument document)
    {
        OpeningDocumentId = document.Id;
        PageChanged?.Invoke();
        try
        {
            return await _store.Api.DocumentBytesAsync(TeamId, document.Id).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Notice = TeamsApiClient.MessageFor(ex);
            return null;
        }
        finally
        {
            OpeningDocumentId = null;
        }
    }

    // Where an opened document sits and what this member may do with it, so
    // saving it writes back to the team.
    public TeamDocumentLink LinkFor(TeamDocument document) => new TeamDocumentLink
    {
        TeamId = TeamId,
        TeamName = TeamName,
        DocumentId = document.Id,
        FolderId = document.FolderId ?? FolderId,
        Permission = document.Permission,
        CanEdit = document.CanEdit && !IsReadOnly,
    };

    // ------------------------------------------------------------- plumbing

    // Runs a server call with `key` busy, reports the outcome on Notice, then
    // re-reads the page, since every action changes what it lists.
    async Task RunAsync(string key, Func<Task> work)
    {
        // A second action on the same item while one runs is dropped.
        if (!_busyIds.Add(key)) return;
        Notice = null;
        PageChanged?.Invoke();
        try
        {
            await work().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Notice = TeamsApiClient.MessageFor(ex);
        }
        finally
        {
            _busyIds.Remove(key);
        }
        await LoadPageAsync(FolderId, withFolders: true).ConfigureAwait(false);
    }
}
