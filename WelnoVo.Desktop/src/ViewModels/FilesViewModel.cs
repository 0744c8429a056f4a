/*
 * Drives a file-browser view. It tracks the current folder, the active mode (folder, recent,
 * search, trash, favorites or tag filter) and the type, author and period filters. It fetches
 * entries through App.Api and fills the bound collections Items, Breadcrumb, TrashItems, Tree and
 * QuickAccess. RefreshAsync is the main path: it reloads the folder tree into _treeCache, rebuilds
 * the sidebar tree, quick access and filter choices, then hands off to LoadRecentAsync or
 * ApplyViewAsync, and every listing ends in FillItems, which applies PassesFilters. _treeCache is
 * shared state that write permissions, breadcrumbs and unseen counters are all read from, so it
 * must be loaded before those lookups give real answers.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.ViewModels;

public sealed partial class FilesViewModel : ObservableObject
{
    // ── État observable ──────────────────────────────────────────────────
    [ObservableProperty] private string? _currentFolderId;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isTrashMode;
    [ObservableProperty] private bool _isRecentMode;
    [ObservableProperty] private bool _isSearchMode;
    [ObservableProperty] private bool _favoritesOnly;
    [ObservableProperty] private string? _tagFilterId;
    [ObservableProperty] private int _trashPurgeDays;
    [ObservableProperty] private bool _filtersVisible;
    [ObservableProperty] private string? _filterType;
    [ObservableProperty] private string? _filterAuthor;
    [ObservableProperty] private string? _filterPeriod;
    [ObservableProperty] private string _searchText = "";
    /// <summary>
    /// View mode and preview pane start from the saved settings, and their change handlers write
    /// every change back.
    /// </summary>
    [ObservableProperty] private string _viewMode = App.Settings.FilesViewMode;
    [ObservableProperty] private bool _previewPaneVisible = App.Settings.PreviewPaneVisible;

    /// <summary>
    /// While true, changes to FavoritesOnly and TagFilterId do not start ApplyViewAsync; it is set
    /// around programmatic resets so that only one reload runs afterwards.
    /// </summary>
    private bool _squelchFilterRefresh;
    /// <summary>
    /// Set only after a successful user fetch, so the author list is loaded once per instance and a
    /// failed fetch is retried on the next refresh.
    /// </summary>
    private bool _authorsLoaded;

    public ObservableCollection<FileSystemItem> Items { get; } = new();
    public ObservableCollection<BreadcrumbItem> Breadcrumb { get; } = new();
    public ObservableCollection<TrashItemVM> TrashItems { get; } = new();
    /// <summary>
    /// The All entry comes first; LoadTagChoicesAsync re-adds it first after each clear.
    /// </summary>
    public ObservableCollection<TagFilterChoice> TagChoices { get; } = new() { TagFilterChoice.All };

    /// <summary>
    /// The Ids are the keys PassesFilters switches on; the entry with a null Id means no type
    /// filter.
    /// </summary>
    public ObservableCollection<FilterChoice> TypeChoices { get; } = new()
    {
        new FilterChoice { Id = null, Name = "Tous les types" },
        new FilterChoice { Id = "doc", Name = "Documents (Word, texte)" },
        new FilterChoice { Id = "sheet", Name = "Feuilles de calcul" },
        new FilterChoice { Id = "image", Name = "Images" },
        new FilterChoice { Id = "pdf", Name = "PDF" },
        new FilterChoice { Id = "archive", Name = "Archives" },
        new FilterChoice { Id = "other", Name = "Autres" }
    };

    /// <summary>
    /// Holds only the placeholder until LoadAuthorChoicesAsync fills it; author Ids are display
    /// names because PassesFilters compares them with OwnerName, which is the creator name.
    /// </summary>
    public ObservableCollection<FilterChoice> AuthorChoices { get; } = new()
    {
        new FilterChoice { Id = null, Name = "Tous les auteurs" }
    };

    /// <summary>
    /// PassesFilters turns each Id into a cutoff time; null keeps every date.
    /// </summary>
    public ObservableCollection<FilterChoice> PeriodChoices { get; } = new()
    {
        new FilterChoice { Id = null, Name = "Toutes les dates" },
        new FilterChoice { Id = "today", Name = "Aujourd'hui" },
        new FilterChoice { Id = "7d", Name = "7 derniers jours" },
        new FilterChoice { Id = "30d", Name = "30 derniers jours" }
    };

    /// <summary>Lecteurs actuels de chaque fichier (identifiants d'utilisateurs).</summary>
    private readonly Dictionary<string, List<string>> _viewers = new();

    /// <summary>
    /// Each realtime handler goes through Dispatch, so collections and item properties are only
    /// touched on the UI thread.
    /// </summary>
    public FilesViewModel()
    {
        // Any file change starts a full RefreshAsync without awaiting it; RefreshAsync reports its
        // own failures through ErrorMessage.
        App.Realtime.FilesChanged += e => Dispatch(() => { _ = RefreshAsync(); });
        App.Realtime.LocksChanged += e => Dispatch(() =>
        {
            // Only files can match, so a folder with the same id is skipped; a file not currently
            // listed is ignored and gets its lock from the next load.
            var item = Items.FirstOrDefault(i => !i.IsFolder && i.Id == e.FileId);
            if (item != null) item.Lock = e.Lock;
        });
        App.Realtime.FileViewersChanged += e => Dispatch(() =>
        {
            // The viewer list is stored even when the file is not listed, so ToItem can set
            // ViewersCount when the file appears later.
            _viewers[e.FileId] = e.Viewers;
            var item = Items.FirstOrDefault(i => !i.IsFolder && i.Id == e.FileId);
            if (item != null)
                item.ViewersCount = e.Viewers.Count(v => v != App.Api.CurrentUser?.Id);
        });
    }

    // ── Affichage ────────────────────────────────────────────────────────
    public bool IsListMode => ViewMode == "liste";
    public string ViewModeGlyph => IsListMode ? "\uE8A9" : "\uE8FD";

    /// <summary>
    /// The computed IsListMode and ViewModeGlyph raise no notifications of their own, so they are
    /// raised here; the choice is saved at once.
    /// </summary>
    partial void OnViewModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsListMode));
        OnPropertyChanged(nameof(ViewModeGlyph));
        App.Settings.FilesViewMode = value;
        SessionStore.SaveSettings(App.Settings);
    }

    /// <summary>
    /// Saved immediately, like the view mode.
    /// </summary>
    partial void OnPreviewPaneVisibleChanged(bool value)
    {
        App.Settings.PreviewPaneVisible = value;
        SessionStore.SaveSettings(App.Settings);
    }

    // ── Filtres ──────────────────────────────────────────────────────────
    public bool IsFilterMode => FavoritesOnly || TagFilterId != null;
    public string FavoritesFilterIcon => FavoritesOnly ? "\uE735" : "\uE734";
    /// <summary>
    /// Covers only type, author and period; favorites and tag are separate because they switch the
    /// loading path through IsFilterMode.
    /// </summary>
    public bool HasActiveFilters => FilterType != null || FilterAuthor != null || FilterPeriod != null;

    /// <summary>
    /// Favorites switches between folder and filtered listing, so the view is reloaded through
    /// ApplyViewAsync unless a caller has set the squelch flag.
    /// </summary>
    partial void OnFavoritesOnlyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsFilterMode));
        OnPropertyChanged(nameof(FavoritesFilterIcon));
        if (!_squelchFilterRefresh) _ = ApplyViewAsync();
    }

    partial void OnTagFilterIdChanged(string? value)
    {
        OnPropertyChanged(nameof(IsFilterMode));
        if (!_squelchFilterRefresh) _ = ApplyViewAsync();
    }

    /// <summary>
    /// Type, author and period changes are never squelched; each one reloads the active view
    /// through ReapplyAsync.
    /// </summary>
    partial void OnFilterTypeChanged(string? value)
    {
        OnPropertyChanged(nameof(HasActiveFilters));
        _ = ReapplyAsync();
    }

    partial void OnFilterAuthorChanged(string? value)
    {
        OnPropertyChanged(nameof(HasActiveFilters));
        _ = ReapplyAsync();
    }

    partial void OnFilterPeriodChanged(string? value)
    {
        OnPropertyChanged(nameof(HasActiveFilters));
        _ = ReapplyAsync();
    }

    private Task ReapplyAsync()
    {
        // Changing the type, author or period filter reloads whatever view is active, so the
        // filter applies to search and recent results too (but for the author, which search hits lack).
        if (IsSearchMode) return SearchAsync();
        if (IsRecentMode) return LoadRecentAsync();
        // In folder or favorites/tag mode, ApplyViewAsync chooses between the filtered listing and
        // the folder listing.
        return ApplyViewAsync();
    }

    /// <summary>
    /// Returns true only when the item passes every filter that is set. Folders are kept only when
    /// there is no type filter, and they return before the author and period checks.
    /// </summary>
    private bool PassesFilters(FileSystemItem item)
    {
        if (item.IsFolder) return FilterType == null;

        if (FilterType != null)
        {
            // The extension is taken without its dot and in lower case: "Report.DOCX" gives
            // "docx", which matches "doc"; a name with no extension gives "", which only matches
            // "other".
            var ext = System.IO.Path.GetExtension(item.Name).TrimStart('.').ToLowerInvariant();
            var matches = FilterType switch
            {
                "doc" => ext is "doc" or "docx" or "odt" or "txt" or "md" or "rtf",
                "sheet" => ext is "xls" or "xlsx" or "ods" or "csv",
                "image" => ext is "png" or "jpg" or "jpeg" or "gif" or "webp" or "bmp" or "svg" or "tif" or "tiff",
                "pdf" => ext == "pdf",
                "archive" => ext is "zip" or "rar" or "7z",
                "other" => !(ext is "doc" or "docx" or "odt" or "txt" or "md" or "rtf"
                    or "xls" or "xlsx" or "ods" or "csv"
                    or "png" or "jpg" or "jpeg" or "gif" or "webp" or "bmp" or "svg" or "tif" or "tiff"
                    or "pdf" or "zip" or "rar" or "7z"),
                _ => true
            };
            if (!matches) return false;
        }

        // Search hits carry no author, so the author filter cannot narrow them.
        if (FilterAuthor != null && !IsSearchMode && item.OwnerName != FilterAuthor) return false;

        if (FilterPeriod != null)
        {
            // "today" cuts at local midnight, while "7d" and "30d" are rolling windows: at 15:00,
            // "7d" keeps items updated since 15:00 seven days earlier.
            DateTimeOffset since = FilterPeriod switch
            {
                "today" => DateTimeOffset.Now.Date,
                "7d" => DateTimeOffset.Now.AddDays(-7),
                "30d" => DateTimeOffset.Now.AddDays(-30),
                _ => DateTimeOffset.MinValue
            };
            // An unknown period Id yields MinValue, so nothing is excluded.
            if (item.UpdatedAt < since) return false;
        }
        return true;
    }

    /// <summary>
    /// Replaces the whole list; entries that fail the filters are neither added nor asked for a
    /// thumbnail.
    /// </summary>
    private void FillItems(IEnumerable<FileSystemItem> source)
    {
        Items.Clear();
        foreach (var item in source)
        {
            if (!PassesFilters(item)) continue;
            Items.Add(item);
            item.EnsureThumbnail();
        }
    }

    // ── Barre latérale : arbre des dossiers ─────────────────────────────
    public ObservableCollection<FolderTreeItem> Tree { get; } = new();

    /// <summary>Arbre complet (avec compteurs de non-vus) servant de cache local pour
    /// le fil d'ariane et la navigation synchrone. Rechargé par
    /// <see cref="RefreshAsync"/>.</summary>
    private List<FolderNode> _treeCache = new();

    /// <summary>Étiquettes disponibles, aussi proposées comme filtre.</summary>
    public List<TagDto> AllTags { get; private set; } = new();

    /// <summary>
    /// Depth-first search of the cached tree; it returns null before the tree has loaded or when
    /// the id is missing.
    /// </summary>
    public FolderNode? FindNode(string folderId)
        => folderId == null ? null : FindIn(_treeCache, folderId);

    /// <summary>
    /// The root is writable, and an id missing from the cache also counts as writable, so only a
    /// cached node with CanWrite false makes the folder read-only.
    /// </summary>
    public bool CurrentFolderCanWrite => CurrentFolderId == null || (FindNode(CurrentFolderId)?.CanWrite ?? true);
    public bool CurrentFolderReadOnly => !CurrentFolderCanWrite;

    /// <summary>Sous-dossiers du dossier demandé (ou de la racine).</summary>
    private List<FolderNode> FindChildren(string? folderId)
    {
        // The root case returns the cache list itself; an unknown folder gives an empty list, so
        // its listing shows files only.
        if (folderId == null) return _treeCache;
        return FindNode(folderId)?.Children ?? new List<FolderNode>();
    }

    /// <summary>
    /// Preorder recursion that returns the first node with the id at any depth.
    /// </summary>
    private static FolderNode? FindIn(List<FolderNode> nodes, string folderId)
    {
        foreach (var n in nodes)
        {
            if (n.Id == folderId) return n;
            var found = FindIn(n.Children, folderId);
            if (found != null) return found;
        }
        return null;
    }

    // ── Chargement ───────────────────────────────────────────────────────
    /// <summary>Après une action de l'utilisateur : relance la recherche en mode recherche, sinon recharge la vue.</summary>
    public Task ReloadAfterActionAsync() => IsSearchMode ? SearchAsync() : RefreshAsync();

    /// <summary>
    /// Trash mode loads the trash instead. In search mode nothing is reloaded, so realtime file
    /// changes do not replace search results. Tree, quick access, tags and authors load before the
    /// view, so permission lookups and filter labels see fresh data.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (IsTrashMode)
        {
            await LoadTrashAsync();
            return;
        }
        if (IsSearchMode) return;

        // The error paths here clear IsLoading themselves because this block has no finally; the
        // view loaders set and clear it again.
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            _treeCache = await App.Api.GetFolderTreeAsync();
            BuildTree();
            BuildQuickAccess();
            await LoadTagChoicesAsync();
            await LoadAuthorChoicesAsync();
        }
        catch (ApiException ex) { ErrorMessage = ex.Message; IsLoading = false; return; }
        catch (Exception) { ErrorMessage = "Impossible de charger les fichiers."; IsLoading = false; return; }

        // The reloaded tree may have changed the current folder's permission.
        OnPropertyChanged(nameof(CurrentFolderCanWrite));
        OnPropertyChanged(nameof(CurrentFolderReadOnly));
        if (IsRecentMode)
        {
            await LoadRecentAsync();
            return;
        }
        await ApplyViewAsync();
    }

    /// <summary>
    /// Favorites/tag mode takes precedence over the folder listing, and IsLoading is always cleared
    /// in finally.
    /// </summary>
    public async Task ApplyViewAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            if (IsFilterMode)
            {
                await LoadFilteredAsync();
                return;
            }
            // BuildBreadcrumb runs first because it resets CurrentFolderId to null when the folder
            // has left the tree, so the root is then loaded instead.
            BuildBreadcrumb();
            await LoadFolderAsync();
        }
        catch (ApiException ex) { ErrorMessage = ex.Message; }
        catch (Exception) { ErrorMessage = "Impossible de charger les fichiers."; }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Subfolders come from the cached tree and files from the API; folders are listed first, and
    /// every file gets the current folder's write permission.
    /// </summary>
    private async Task LoadFolderAsync()
    {
        var files = await App.Api.GetFilesAsync(CurrentFolderId);
        var folders = FindChildren(CurrentFolderId);
        var canWrite = CurrentFolderCanWrite;
        var items = new List<FileSystemItem>();
        foreach (var folder in folders) items.Add(ToFolderItem(folder));
        foreach (var file in files) items.Add(ToItem(file, canWrite));
        FillItems(items);
    }

    /// <summary>
    /// Sets the mode flags itself, so calling it directly switches the view; FavoritesOnly and
    /// TagFilterId are left unchanged.
    /// </summary>
    public async Task LoadRecentAsync()
    {
        IsRecentMode = true;
        IsTrashMode = false;
        IsSearchMode = false;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            Breadcrumb.Clear();
            Breadcrumb.Add(new BreadcrumbItem { FolderId = null, Name = "Récents" });
            var files = await App.Api.GetRecentFilesAsync();
            FillItems(files.Select(f =>
            {
                // Each file takes the permission of its own cached folder; files at the root, or
                // whose folder is not cached, count as writable.
                var canWrite = f.FolderId != null ? FindNode(f.FolderId)?.CanWrite ?? true : true;
                return ToItem(f, canWrite);
            }));
        }
        catch (ApiException ex) { ErrorMessage = ex.Message; }
        catch (Exception) { ErrorMessage = "Impossible de charger les fichiers récents."; }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// The label combines both filters: favorites plus the tag "Urgent" gives "Favoris · étiquette
    /// « Urgent »", and the tag alone gives "Étiquette « Urgent »".
    /// </summary>
    private async Task LoadFilteredAsync()
    {
        Breadcrumb.Clear();
        var label = FavoritesOnly ? "Favoris" : "";
        if (TagFilterId != null)
        {
            // A tag id missing from AllTags falls back to the generic word.
            var tagName = AllTags.FirstOrDefault(t => t.Id == TagFilterId)?.Name ?? "étiquette";
            label = string.IsNullOrEmpty(label)
                ? "Étiquette « " + tagName + " »"
                : label + " · étiquette « " + tagName + " »";
        }
        // A single breadcrumb entry pointing at the root.
        Breadcrumb.Add(new BreadcrumbItem { FolderId = null, Name = label });

        var result = await App.Api.GetFilteredEntitiesAsync(TagFilterId, FavoritesOnly);
        var items = new List<FileSystemItem>();
        // Filtered folders use the FilteredFolderDto overload, which carries no roles and leaves
        // CanWrite at its default.
        foreach (var folder in result.Folders) items.Add(ToFolderItem(folder));
        foreach (var file in result.Files)
        {
            var canWrite = file.FolderId != null ? FindNode(file.FolderId)?.CanWrite ?? true : true;
            items.Add(ToItem(file, canWrite));
        }
        FillItems(items);
    }

    private async Task LoadTagChoicesAsync()
    {
        try
        {
            // Every exception is caught here, not only ApiException.
            AllTags = await App.Api.GetTagsAsync();
        }
        catch
        {
            // The previous tags and the tag filter stay in place until a later refresh succeeds.
            return;
        }
        // The selection is saved before TagChoices is cleared, because clearing can make a bound
        // selector push null back into TagFilterId. The rebuild runs with the squelch flag set,
        // because RefreshAsync goes on to load the view itself and a second reload would race
        // with it.
        var selected = TagFilterId;
        _squelchFilterRefresh = true;
        TagChoices.Clear();
        TagChoices.Add(TagFilterChoice.All);
        foreach (var tag in AllTags)
            TagChoices.Add(new TagFilterChoice { Id = tag.Id, Name = tag.Name });
        // The selected tag is no longer among the tags: the filter is cleared. Otherwise the saved
        // selection is assigned back.
        if (selected != null && AllTags.All(t => t.Id != selected))
        {
            // L'étiquette filtrée n'existe plus : on retire le filtre sans recharger.
            TagFilterId = null;
        }
        else
        {
            TagFilterId = selected;
        }
        _squelchFilterRefresh = false;
    }

    private async Task LoadAuthorChoicesAsync()
    {
        // After the first success the list is never fetched again, so users added later are not
        // offered.
        if (_authorsLoaded) return;
        try
        {
            var users = await App.Api.GetUsersAsync();
            var selected = FilterAuthor;
            AuthorChoices.Clear();
            AuthorChoices.Add(new FilterChoice { Id = null, Name = "Tous les auteurs" });
            // Only active users are offered, sorted by display name, which serves as both Id and
            // label.
            foreach (var user in users.Where(u => u.IsActive).OrderBy(u => u.DisplayName))
                AuthorChoices.Add(new FilterChoice { Id = user.DisplayName, Name = user.DisplayName });
            _authorsLoaded = true;
            // The saved author is restored in case clearing the choices made a bound selector
            // reset it. Unlike tags, this runs without a squelch flag, so a real change reloads
            // through ReapplyAsync.
            if (selected != null) FilterAuthor = selected;
        }
        catch
        {
        }
    }

    // ── Conversion des DTO ───────────────────────────────────────────────
    private static List<TagChip> ToChips(IEnumerable<TagDto>? src)
        => (src ?? new List<TagDto>()).Select(t => new TagChip { Id = t.Id, Name = t.Name, Color = t.Color }).ToList();

    /// <summary>
    /// canWrite defaults to true. ViewersCount comes from _viewers, so viewer data received earlier
    /// survives a reload.
    /// </summary>
    private FileSystemItem ToItem(FileDto f, bool canWrite = true)
    {
        return new FileSystemItem
        {
            IsFolder = false,
            Id = f.Id,
            Name = f.Name,
            Size = f.Size,
            TypeLabel = TypeFromName(f.Name),
            OwnerName = f.CreatedByName ?? "",
            UpdatedAt = f.UpdatedAt,
            VersionNumber = f.VersionNumber,
            Dto = f,
            Lock = f.Lock,
            Tags = ToChips(f.Tags),
            IsFavorite = f.IsFavorite,
            IsUnseen = f.IsUnseen,
            CommentCount = f.CommentCount,
            OpenCommentCount = f.OpenCommentCount,
            CanWrite = canWrite,
            ViewersCount = _viewers.TryGetValue(f.Id, out var viewers)
                ? viewers.Count(x => x != App.Api.CurrentUser?.Id)
                : 0
        };
    }

    /// <summary>
    /// A read-only role gets a suffix: role "Compta" with Access "read" shows "Compta (lecture)".
    /// </summary>
    private static FileSystemItem ToFolderItem(FolderNode folder)
    {
        return new FileSystemItem
        {
            IsFolder = true,
            Id = folder.Id,
            Name = folder.Name,
            TypeLabel = "Dossier",
            UpdatedAt = folder.UpdatedAt,
            OwnerName = "",
            Tags = ToChips(folder.Tags),
            IsFavorite = folder.IsFavorite,
            CanWrite = folder.CanWrite,
            Roles = (folder.Roles ?? new()).Select(r => new TagChip
            {
                Id = r.Id,
                Name = r.Name + (r.Access == "read" ? " (lecture)" : ""),
                Color = r.Color
            }).ToList()
        };
    }

    /// <summary>
    /// The filtered DTO has no roles, so Roles and CanWrite keep their FileSystemItem defaults.
    /// </summary>
    private static FileSystemItem ToFolderItem(FilteredFolderDto folder)
    {
        return new FileSystemItem
        {
            IsFolder = true,
            Id = folder.Id,
            Name = folder.Name,
            TypeLabel = "Dossier",
            UpdatedAt = folder.UpdatedAt,
            OwnerName = "",
            Tags = ToChips(folder.Tags),
            IsFavorite = folder.IsFavorite
        };
    }

    /// <summary>
    /// "plan.pdf" gives "Fichier PDF", "a.tar.gz" gives "Fichier GZ" and "README" gives "Fichier".
    /// </summary>
    private static string TypeFromName(string name)
    {
        var ext = System.IO.Path.GetExtension(name).TrimStart('.').ToUpperInvariant();
        return string.IsNullOrEmpty(ext) ? "Fichier" : "Fichier " + ext;
    }

    /// <summary>
    /// Rebuilds the sidebar from the cache while keeping each folder's expanded state by id;
    /// folders new to the tree start collapsed.
    /// </summary>
    private void BuildTree()
    {
        // Conserver l'état déplié avant reconstruction.
        var expanded = new HashSet<string>();
        void Collect(IEnumerable<FolderTreeItem> items)
        {
            foreach (var it in items)
            {
                if (it.IsExpanded) expanded.Add(it.Id);
                Collect(it.Children);
            }
        }
        Collect(Tree);

        FolderTreeItem Build(FolderNode n)
        {
            var item = new FolderTreeItem
            {
                Id = n.Id,
                Name = n.Name,
                CanWrite = n.CanWrite,
                UnseenCount = n.UnseenCount,
                Roles = (n.Roles ?? new()).Select(r => new TagChip
                {
                    Id = r.Id,
                    Name = r.Name + (r.Access == "read" ? " (lecture)" : ""),
                    Color = r.Color
                }).ToList()
            };
            item.IsExpanded = expanded.Contains(n.Id);
            foreach (var c in n.Children) item.Children.Add(Build(c));
            return item;
        }

        // The tree is cleared only after the expanded ids have been collected from it.
        Tree.Clear();
        foreach (var node in _treeCache) Tree.Add(Build(node));
    }

    /// <summary>Accès rapides : « Récents » puis les dossiers épinglés (supprimés
    /// s'ils ont quitté l'arbre). Le nombre mis en avant est le compteur des
    /// fichiers non vus du dossier.</summary>
    public ObservableCollection<QuickAccessItem> QuickAccess { get; } = new();

    /// <summary>
    /// Must run after _treeCache has loaded: against an empty cache every pin counts as gone and is
    /// removed from settings. Pins keep their stored order after Recents.
    /// </summary>
    public void BuildQuickAccess()
    {
        QuickAccess.Clear();
        QuickAccess.Add(new QuickAccessItem { IsRecents = true, Name = "Récents" });
        var kept = new List<string>();
        foreach (var folderId in App.Settings.PinnedFolderIds)
        {
            var node = FindNode(folderId);
            if (node == null) continue;
            kept.Add(folderId);
            QuickAccess.Add(new QuickAccessItem
            {
                FolderId = folderId, Name = node.Name, UnseenCount = node.UnseenCount
            });
        }
        // Settings are saved only when at least one pin was dropped.
        if (kept.Count != App.Settings.PinnedFolderIds.Count)
        {
            App.Settings.PinnedFolderIds = kept;
            SessionStore.SaveSettings(App.Settings);
        }
    }

    public bool IsPinned(string folderId) => App.Settings.PinnedFolderIds.Contains(folderId);

    /// <summary>
    /// Remove returns false when the id is absent, so the same call pins or unpins it; a new pin
    /// goes to the end.
    /// </summary>
    public void TogglePin(string folderId)
    {
        if (!App.Settings.PinnedFolderIds.Remove(folderId))
            App.Settings.PinnedFolderIds.Add(folderId);
        SessionStore.SaveSettings(App.Settings);
        BuildQuickAccess();
    }

    /// <summary>
    /// The root entry always comes first, followed by the path from the root down to the current
    /// folder.
    /// </summary>
    private void BuildBreadcrumb()
    {
        Breadcrumb.Clear();
        Breadcrumb.Add(new BreadcrumbItem { FolderId = null, Name = "Racine" });
        if (CurrentFolderId == null) return;

        var path = new List<FolderNode>();
        bool Find(List<FolderNode> nodes)
        {
            foreach (var n in nodes)
            {
                path.Add(n);
                // A backtracking search: each node is pushed and popped again unless it or a
                // descendant matches. With A{B{C}} and C current, the breadcrumb reads Racine > A
                // > B > C.
                if (n.Id == CurrentFolderId || Find(n.Children)) return true;
                path.RemoveAt(path.Count - 1);
            }
            return false;
        }

        if (!Find(_treeCache))
        {
            CurrentFolderId = null; // dossier introuvable : retour racine
            return;
        }

        foreach (var n in path)
            Breadcrumb.Add(new BreadcrumbItem { FolderId = n.Id, Name = n.Name });
    }

    // ── Onglets + navigation (Précédent/Suivant + historique) ────────────
    private readonly List<string?> _history = new() { null };
    /// <summary>
    /// History starts with the root at index 0 and is only edited by NavigateAsync.
    /// </summary>
    private int _historyIndex = 0;

    public bool CanGoBack => _historyIndex > 0;
    public bool CanGoForward => _historyIndex < _history.Count - 1;

    private void NotifyHistory()
    {
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoForward));
    }

    /// <summary>
    /// The index moves before navigating, and recordHistory false keeps the list unchanged.
    /// </summary>
    public async Task GoBackAsync()
    {
        if (!CanGoBack) return;
        _historyIndex--;
        NotifyHistory();
        await NavigateAsync(_history[_historyIndex], recordHistory: false);
    }

    public async Task GoForwardAsync()
    {
        if (!CanGoForward) return;
        _historyIndex++;
        NotifyHistory();
        await NavigateAsync(_history[_historyIndex], recordHistory: false);
    }

    /// <summary>
    /// Leaves every special mode. Favorites and tag are cleared under the squelch flag, so only the
    /// final RefreshAsync reloads.
    /// </summary>
    public async Task NavigateAsync(string? folderId, bool recordHistory = true)
    {
        IsTrashMode = false;
        IsSearchMode = false;
        IsRecentMode = false;
        if (IsFilterMode)
        {
            _squelchFilterRefresh = true;
            FavoritesOnly = false;
            TagFilterId = null;
            _squelchFilterRefresh = false;
        }
        // Revisiting the current entry adds nothing. From [null, A, B] at index 1, navigating to C
        // gives [null, A, C] at index 2.
        if (recordHistory && _history[_historyIndex] != folderId)
        {
            // Naviguer efface les "suivants" comme un vrai navigateur.
            _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
            _history.Add(folderId);
            _historyIndex = _history.Count - 1;
            NotifyHistory();
        }
        CurrentFolderId = folderId;
        OnPropertyChanged(nameof(CurrentFolderCanWrite));
        OnPropertyChanged(nameof(CurrentFolderReadOnly));
        await RefreshAsync();
    }

    /// <summary>
    /// The query is trimmed, and anything shorter than two characters leaves search mode and
    /// reloads the normal view: " a " becomes "a", which has length 1.
    /// </summary>
    public async Task SearchAsync()
    {
        var q = SearchText.Trim();
        if (q.Length < 2)
        {
            IsSearchMode = false;
            await RefreshAsync();
            return;
        }
        IsSearchMode = true;
        IsTrashMode = false;
        IsRecentMode = false;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var results = await App.Api.SearchAsync(q);
            FillItems(results.Select(r =>
            {
                bool canWrite;
                // Folder hits use their own node's permission, and file hits use their folder's
                // permission.
                if (r.Type == "folder")
                    canWrite = FindNode(r.Id)?.CanWrite ?? true;
                else if (r.FolderId != null)
                    canWrite = FindNode(r.FolderId)?.CanWrite ?? true;
                else
                    canWrite = true;
                // Search items have no OwnerName or Dto, which is why PassesFilters skips the
                // author filter in search mode.
                return new FileSystemItem
                {
                    IsFolder = r.Type == "folder",
                    Id = r.Id,
                    Name = r.Name,
                    Size = r.Size ?? 0,
                    TypeLabel = r.Type == "folder" ? "Dossier" : TypeFromName(r.Name),
                    UpdatedAt = r.UpdatedAt,
                    IsUnseen = r.Type == "file" && r.IsUnseen,
                    CanWrite = canWrite
                };
            }));
        }
        catch (ApiException ex) { ErrorMessage = ex.Message; }
        catch (Exception) { ErrorMessage = "Recherche impossible."; }
        finally { IsLoading = false; }
    }

    // ── Trash ─────────────────────────────────────────────────────────────

    public string TrashPurgeLabel => TrashPurgeDays > 0
        ? $"Suppression définitive automatique après {TrashPurgeDays} jours."
        : "";

    /// <summary>
    /// Fills TrashItems rather than Items; a null size is shown as a dash.
    /// </summary>
    public async Task LoadTrashAsync()
    {
        IsLoading = true;
        try
        {
            var result = await App.Api.GetTrashAsync();
            TrashPurgeDays = result.PurgeDays;
            // TrashPurgeLabel is computed, so it is raised by hand; zero days gives an empty
            // label.
            OnPropertyChanged(nameof(TrashPurgeLabel));
            TrashItems.Clear();
            foreach (var i in result.Items)
            {
                TrashItems.Add(new TrashItemVM
                {
                    Id = i.Id,
                    Type = i.Type,
                    Name = i.Name,
                    SizeLabel = i.Size != null ? Helpers.Format.Size(i.Size.Value) : "—",
                    DeletedLabel = $"supprimé {Helpers.Format.Date(i.DeletedAt)} par {i.DeletedByName ?? "?"}",
                    Icon = i.Type == "folder" ? "\uE8B7" : "\uE7C3"
                });
            }
        }
        catch (ApiException ex) { ErrorMessage = ex.Message; }
        catch (Exception) { ErrorMessage = "Impossible de charger la corbeille."; }
        finally { IsLoading = false; }
    }

    // ── Non vus : comptage local instantané ──

    /// <summary>Marque le fichier comme vu et décrémente les compteurs de
    /// non-vus de son dossier.</summary>
    public void MarkSeen(FileSystemItem item)
    {
        // Only an unseen file counts, so calling this twice on the same item decrements nothing
        // the second time.
        if (item.IsFolder || !item.IsUnseen) return;
        item.IsUnseen = false;
        // The folder is only known in the plain folder view; otherwise the tree counts stay
        // unchanged and only the global badge drops.
        var folderId = FolderIdOfItem(item);
        DecrementTreeCounts(folderId);
        (System.Windows.Application.Current.MainWindow?.DataContext as Views.MainViewModel)?.DecrementFilesUnseen(1);
        // The server call is not awaited, and the OnlyOnFaulted continuation observes a failure
        // without rolling back the local state.
        App.Api.MarkFileSeenAsync(item.Id).ContinueWith(_ => { }, TaskContinuationOptions.OnlyOnFaulted);
    }

    public async Task MarkAllSeenAsync()
    {
        // Pas de dossier ciblé en mode Récents / Recherche / Filtre : on marque
        // tout.
        var scoped = !IsRecentMode && !IsSearchMode && !IsFilterMode;
        try
        {
            await App.Api.MarkAllFilesSeenAsync(scoped ? CurrentFolderId : null, true);
        }
        catch (ApiException ex) { ErrorMessage = ex.Message; return; }
        foreach (var i in Items) i.IsUnseen = false;
        var main = System.Windows.Application.Current.MainWindow?.DataContext as Views.MainViewModel;
        // At the root CurrentFolderId is null, so the call covered everything and the badge is
        // reset rather than re-read.
        if (scoped && CurrentFolderId != null)
        {
            // Les sous-dossiers ont aussi été marqués : on relit les totaux
            // plutôt que de soustraire les compteurs d'éventuels enfants.
            if (main != null) await main.RefreshFilesBadgeAsync();
        }
        else
        {
            main?.ResetFilesUnseen();
        }
        // The reload brings server counters back into the tree, replacing the local ones.
        await RefreshAsync();
    }

    private string? FolderIdOfItem(FileSystemItem item)
        => IsRecentMode || IsSearchMode || IsFilterMode ? null : CurrentFolderId;

    /// <summary>
    /// Every folder on the path from the root to folderId loses one unseen item in both Tree and
    /// the cache, never going below zero: a file in A/B/C decrements A, B and C.
    /// </summary>
    private void DecrementTreeCounts(string? folderId)
    {
        if (folderId == null) return;
        // Chemin racine → dossier (cache), corrigé dans les deux arbres.
        var path = new List<string>();
        bool Find(List<FolderNode> nodes)
        {
            foreach (var n in nodes)
            {
                path.Add(n.Id);
                if (n.Id == folderId || Find(n.Children)) return true;
                path.RemoveAt(path.Count - 1);
            }
            return false;
        }
        if (!Find(_treeCache)) return;
        var ids = path.ToHashSet();
        void walk(IEnumerable<FolderTreeItem> items)
        {
            foreach (var i in items)
            {
                // The walk only descends into folders on the path, so siblings are untouched.
                if (!ids.Contains(i.Id)) continue;
                if (i.UnseenCount > 0) i.UnseenCount--;
                walk(i.Children);
            }
        }
        walk(Tree);
        foreach (var id in path)
        {
            var n = FindNode(id);
            if (n != null && n.UnseenCount > 0) n.UnseenCount--;
        }
        // Quick access is rebuilt so pinned folders show the decremented cache counts.
        BuildQuickAccess();
    }

    /// <summary>
    /// Invoke runs synchronously: a background caller waits until the action has finished on the UI
    /// thread.
    /// </summary>
    private static void Dispatch(Action action)
        => System.Windows.Application.Current.Dispatcher.Invoke(action);
}
