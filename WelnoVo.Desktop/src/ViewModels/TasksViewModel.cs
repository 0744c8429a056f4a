using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Services;
using WelnoVo.Desktop.Views;
using WelnoVo.Desktop.Views.Dialogs;

namespace WelnoVo.Desktop.ViewModels;

/// <summary>Page Tâches : 3 états en filtres, vue Liste/Colonnes, chat temps réel avec indicateur « écrit… ».</summary>
public sealed partial class TasksViewModel : ObservableObject
{
    // Normalise la valeur issue des préférences : 3 vues, défaut Colonnes (un ancien réglage
    // « calendrier » retombe ainsi sur le défaut).
    private static string NormalizeLayout(string v) =>
        v is "liste" or "chronologie" ? v : "colonnes";

    public ObservableCollection<TaskItemVM> Todo { get; } = new();
    public ObservableCollection<TaskItemVM> InProgress { get; } = new();
    public ObservableCollection<TaskItemVM> Done { get; } = new();
    public ObservableCollection<TaskItemVM> AllFiltered { get; } = new();
    public ObservableCollection<ChatMessageVM> Messages { get; } = new();
    public ObservableCollection<PublicUser> Users { get; } = new();
    public ObservableCollection<RoleDto> Roles { get; } = new();
    public ObservableCollection<ChecklistItemVM> Checklist { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _layout = NormalizeLayout(App.Settings.TasksLayout); // colonnes | liste | chronologie

    partial void OnLayoutChanged(string value)
    {
        // Mémorisé : on revient toujours sur la dernière vue choisie.
        App.Settings.TasksLayout = value;
        // A failure to save the settings is ignored; the new layout still applies for this
        // session.
        try { SessionStore.SaveSettings(App.Settings); } catch { }
        // The derived visibility flags depend on Layout, so their bindings are notified here.
        OnPropertyChanged(nameof(IsKanban)); OnPropertyChanged(nameof(ShowKanban)); OnPropertyChanged(nameof(ShowGantt)); OnPropertyChanged(nameof(IsListMode));
    }

    public bool IsKanban => Layout == "colonnes";

    // Vues des tâches EN COURS : Liste, Colonnes (Kanban) ou Chronologie. Les archives passent
    // TOUJOURS en liste (filtrée sur date de fin + archives), quelle que soit la préférence gardée
    // pour les tâches — le basculement de mode force la liste sans toucher au réglage.
    public bool ShowKanban => Layout == "colonnes" && !IsArchiveMode;
    public bool ShowGantt => Layout == "chronologie" && !IsArchiveMode;
    /// <summary>
    /// List mode is whatever is neither Kanban nor timeline, which covers the archive mode with any
    /// saved layout.
    /// </summary>
    public bool IsListMode => !ShowKanban && !ShowGantt;

    [ObservableProperty] private bool _isArchiveMode;

    [ObservableProperty] private string _itemDraft = "";

    [ObservableProperty] private bool _noDueOnly; // n'affiche que les tâches sans échéance

    // Filtres : barrette du haut (statut + priorité) et filtre « assigné » (liste déroulante).
    [ObservableProperty] private string _filterStatus = "tous"; // tous | todo | in_progress | done
    [ObservableProperty] private string _filterPriority = "toutes"; // toutes | important | medium | low
    [ObservableProperty] private string _filterAssignee = "tous"; // tous | personne | <id>
    [ObservableProperty] private string _filterRole = "tous"; // tous | equipe (sans rôle) | <idRôle>
    [ObservableProperty] private string _searchText = "";

    private bool _rolesLoaded;

    // Recharge le contenu (tâches actives ou archivées) quand on bascule.
    partial void OnIsArchiveModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowKanban));
        OnPropertyChanged(nameof(ShowGantt));
        OnPropertyChanged(nameof(IsListMode));
        OnPropertyChanged(nameof(TasksTitle));
        OnPropertyChanged(nameof(ArchiveButtonLabel));
        // The reload is started without awaiting, because partial change hooks are synchronous.
        _ = SwitchArchiveAsync();
    }

    private async Task SwitchArchiveAsync()
    {
        // Clearing the selection first leaves the chat room and empties the detail panel before
        // the other set of tasks is loaded.
        await SelectTaskAsync(null);
        await LoadAsync(false);
    }

    public string TasksTitle => IsArchiveMode ? "Tâches archivées" : "Tâches";
    public string ArchiveButtonLabel => IsArchiveMode ? "Retour aux tâches" : "Archives";

    [ObservableProperty] private TaskItemVM? _selectedTask;
    [ObservableProperty] private string? _typingLabel;
    [ObservableProperty] private string _messageDraft = "";

    private List<TaskDto> _all = new();

    partial void OnNoDueOnlyChanged(bool value) => ApplyFilters();
    partial void OnFilterStatusChanged(string value) => ApplyFilters();
    partial void OnFilterPriorityChanged(string value) => ApplyFilters();
    partial void OnFilterAssigneeChanged(string value) => ApplyFilters();
    partial void OnFilterRoleChanged(string value) => ApplyFilters();
    partial void OnSearchTextChanged(string value) => ApplyFilters();

    public TasksViewModel()
    {
        // Realtime events can be raised off the UI thread, so each handler is marshalled onto the
        // WPF dispatcher before touching the bound collections. Invoke waits for the action to run
        // there; the reload task itself is not awaited.
        App.Realtime.TasksChanged += _ => Dispatch(() => LoadAsync(keepSelection: true));
        App.Realtime.MessageReceived += e => Dispatch(() => OnMessage(e.Message, false));
        App.Realtime.MessageUpdated += e => Dispatch(() => OnMessage(e.Message, true));
        App.Realtime.TypingChanged += e => Dispatch(() => OnTyping(e));
    }

    public async Task LoadAsync(bool keepSelection = false)
    {
        // The id is captured before reloading because ApplyFilters clears every list and builds
        // new TaskItemVM instances, so the old selection object no longer belongs to them.
        var selectedId = keepSelection ? SelectedTask?.Id : null;
        IsLoading = true;
        try
        {
            _all = await App.Api.GetTasksAsync(IsArchiveMode);
            // Users are fetched only while the list is empty, so accounts added later appear only
            // after a restart.
            if (Users.Count == 0)
                // Exclut les comptes inactifs (soft-delete) du sélecteur d'assignation.
                foreach (var u in await App.Api.GetUsersAsync())
                    if (u.IsActive) Users.Add(u);
            await LoadRolesAsync(); // charge aussi les rôles (filtre « par rôle »)
            ApplyFilters();
            if (selectedId != null)
                SelectedTask = AllFiltered.FirstOrDefault(t => t.Id == selectedId) ?? SelectedTask;
            SyncChecklist(); // mettre à jour la checklist quand la vue est chargée
        }
        catch { /* session invalide → la fenêtre principale gère */ }
        finally { IsLoading = false; }
    }

    private async Task LoadRolesAsync()
    {
        // Roles are cached after the first success. A failed fetch leaves the flag unset, so the
        // next load retries.
        if (_rolesLoaded) return;
        try
        {
            var roles = await App.Api.GetRolesAsync();
            Roles.Clear();
            foreach (var r in roles.OrderBy(r => r.Name)) Roles.Add(r);
            _rolesLoaded = true;
        }
        catch { /* liste vide → le filtre « Tous les rôles » reste utilisable */ }
    }

    private void ApplyFilters()
    {
        IEnumerable<TaskDto> q = _all;
        if (FilterStatus != "tous") q = q.Where(t => t.Status == FilterStatus);
        // "equipe" matches tasks with a null or empty role list. Any other value is compared to
        // role ids.
        if (FilterRole != "tous")
            q = FilterRole == "equipe"
                ? q.Where(t => t.Roles == null || t.Roles.Count == 0) // aucun rôle = tâche d'équipe
                : q.Where(t => t.Roles != null && t.Roles.Any(r => r.Id == FilterRole));
        if (FilterPriority != "toutes") q = q.Where(t => t.Priority == FilterPriority);
        // "personne" keeps only tasks with no assignee. Any other value is compared to the
        // assignee id.
        if (FilterAssignee != "tous")
            q = FilterAssignee == "personne" ? q.Where(t => t.AssignedTo == null) : q.Where(t => t.AssignedTo == FilterAssignee);
        if (NoDueOnly) q = q.Where(t => t.DueAt == null); // filtre « sans échéance »
        // The search is trimmed, so text made only of spaces applies no filter. It matches title
        // or description, ignoring case.
        var txt = SearchText.Trim();
        if (txt.Length > 0)
            q = q.Where(t => t.Title.Contains(txt, StringComparison.OrdinalIgnoreCase)
                          || (t.Description?.Contains(txt, StringComparison.OrdinalIgnoreCase) ?? false));
        // Tri : importance d'abord (Kanban), puis récence.
        var ordered = q.OrderBy(t => t.Priority == "important" ? 0 : t.Priority == "medium" ? 1 : 2)
                       .ThenByDescending(t => t.UpdatedAt).ToList();

        Todo.Clear(); InProgress.Clear(); Done.Clear(); AllFiltered.Clear();
        foreach (var t in ordered)
        {
            var vm = new TaskItemVM { Dto = t };
            AllFiltered.Add(vm);
            switch (t.Status)
            {
                case "todo": Todo.Add(vm); break;
                case "in_progress": InProgress.Add(vm); break;
                default: Done.Add(vm); break;
            }
        }
    }

    public async Task SelectTaskAsync(TaskItemVM? task)
    {
        // The previous chat room is left only when switching to a different task. Reselecting the
        // same task joins its room again without leaving it first.
        if (SelectedTask is not null && SelectedTask.Id != task?.Id)
            await App.Realtime.LeaveTaskAsync(SelectedTask.Id);
        SelectedTask = task;
        Messages.Clear(); TypingLabel = null; ItemDraft = "";
        SyncChecklist();
        if (task is null) return;

        await App.Realtime.JoinTaskAsync(task.Id);
        if (System.Windows.Application.Current.MainWindow?.DataContext is MainViewModel main)
            _ = main.MarkTaskNotificationsReadAsync(task.Id);
        try
        {
            var msgs = await App.Api.GetMessagesAsync(task.Id);
            foreach (var m in msgs) Messages.Add(new ChatMessageVM { Dto = m });
            // Marks the thread read up to its last message. An empty thread uses the overload
            // without a message id.
            if (msgs.Count > 0) await App.Api.MarkTaskReadAsync(task.Id, msgs[^1].Id);
            else await App.Api.MarkTaskReadAsync(task.Id);
            // Reloads with keepSelection so the newly selected task stays selected and its
            // checklist is resynced.
            await LoadAsync(keepSelection: true);
        }
        catch { /* fil inaccessible */ }
    }

    private void OnMessage(MessageDto message, bool updated)
    {
        if (SelectedTask?.Id != message.TaskId) return;
        if (updated)
        {
            var existing = Messages.FirstOrDefault(m => m.Id == message.Id);
            if (existing is not null) existing.Dto = message;
            return;
        }
        // A message already added by SendMessageAsync from the API response is ignored when its
        // broadcast arrives, and the reverse also holds.
        if (Messages.Any(m => m.Id == message.Id)) return; // dédup (optimiste/diffusion)
        Messages.Add(new ChatMessageVM { Dto = message });
        _ = App.Api.MarkTaskReadAsync(message.TaskId, message.Id);
        // Son de notification chat — message reçu d'un autre utilisateur, hors messages système.
        if (message.AuthorId != App.Api.CurrentUser?.Id && !message.IsSystem)
            NotificationSounds.PlayIfEnabled();
    }

    private void OnTyping(TypingEvent e)
    {
        if (SelectedTask?.Id != e.TaskId || e.UserId == App.Api.CurrentUser?.Id) return;
        // A stop signal clears the label. Only one typer is shown, and the last event received
        // wins.
        TypingLabel = e.IsTyping ? $"{e.DisplayName} écrit…" : null;
    }

    private DateTime _lastTypingSent = DateTime.MinValue;

    public async Task NotifyTypingAsync()
    {
        if (SelectedTask is null) return;
        // At most one "typing" signal every 2 seconds. The first call always passes because
        // _lastTypingSent starts at DateTime.MinValue.
        if ((DateTime.UtcNow - _lastTypingSent).TotalSeconds < 2) return; // throttle
        _lastTypingSent = DateTime.UtcNow;
        await App.Realtime.SetTypingAsync(SelectedTask.Id, true);
    }

    public async Task SendMessageAsync()
    {
        if (SelectedTask is null) return;
        var content = MessageDraft.Trim();
        if (content.Length == 0) return;
        // The draft is cleared before the network calls and restored only when an ApiException is
        // caught, so the text is not lost on a refused send.
        MessageDraft = "";
        try
        {
            await App.Realtime.SetTypingAsync(SelectedTask.Id, false);
            var sent = await App.Api.SendMessageAsync(SelectedTask.Id, content);
            // Ajout optimiste : la diffusion socket arrive plus tard et est dédupliquée (Id).
            if (!Messages.Any(m => m.Id == sent.Id)) Messages.Add(new ChatMessageVM { Dto = sent });
        }
        catch (ApiException ex)
        {
            ModernMessageBox.Show(ex.Message, "Envoi impossible", icon: System.Windows.MessageBoxImage.Warning);
            MessageDraft = content;
        }
    }

    // === Checklist (sous-tâches) — gérée depuis le panneau détail de la fiche tâche ===

    /// <summary>Libellé de progression (« x/y, n%») du panneau détail — vide sans sous-tâche.</summary>
    public string ChecklistProgressLabel => SelectedTask is { HasProgress: true } t ? t.ProgressLabel : "";

    /// <summary>
    /// Resynchronise la checklist du panneau détail sur le DTO de la tâche sélectionnée :
    /// les items sont réutilisés (par Id) pour ne pas recréer les brosses/suppressions d'édition.
    /// </summary>
    private void SyncChecklist()
    {
        // With no selection, an empty list makes the loops below remove every item.
        var items = SelectedTask?.Dto.Items ?? new List<TaskItemDto>();
        // Walks backwards so that RemoveAt does not shift the indices still to be visited.
        for (var i = Checklist.Count - 1; i >= 0; i--)
            if (items.All(x => x.Id != Checklist[i].Id)) Checklist.RemoveAt(i);
        for (var target = 0; target < items.Count; target++)
        {
            var dto = items[target];
            var vm = Checklist.FirstOrDefault(c => c.Id == dto.Id);
            if (vm is null)
            {
                // Clamps the insertion index, since earlier removals can leave Checklist shorter
                // than the target position.
                Checklist.Insert(Math.Min(target, Checklist.Count), new ChecklistItemVM { Dto = dto });
            }
            else
            {
                if (!ReferenceEquals(vm.Dto, dto)) vm.Dto = dto;
                var current = Checklist.IndexOf(vm);
                // Moves an existing item into the DTO order. Guarded because a position past the
                // end cannot be a Move target.
                if (current != target && target < Checklist.Count) Checklist.Move(current, target);
            }
        }
        OnPropertyChanged(nameof(ChecklistProgressLabel));
    }

    /// <summary>Ajout / coche / renommage / suppression / déplacement d'une sous-tâche.</summary>
    private async Task ChecklistCallAsync(Func<Task> call)
    {
        // Any successful call is followed by a full reload, so the server's state replaces every
        // optimistic change.
        try { await call(); await LoadAsync(keepSelection: true); } // resync (re-SyncChecklist)
        catch (ApiException ex)
        {
            ModernMessageBox.Show(ex.Message, "Checklist", icon: System.Windows.MessageBoxImage.Warning);
            // On error the checklist is rebuilt from the unchanged DTO. For example, an item
            // removed optimistically is inserted again because the DTO still contains it.
            SyncChecklist(); // rollback visuel
        }
    }

    public async Task AddItemAsync()
    {
        if (SelectedTask is null) return;
        var title = ItemDraft.Trim();
        if (title.Length == 0) return;
        ItemDraft = "";
        // The task id is captured before awaiting, because SelectedTask may change while the call
        // is pending.
        var id = SelectedTask.Id;
        await ChecklistCallAsync(() => App.Api.AddTaskItemAsync(id, title));
    }

    public async Task ToggleItemAsync(ChecklistItemVM item, bool done)
    {
        if (SelectedTask is null) return;
        // The checkbox is updated before the server call so the UI reacts at once.
        item.IsDone = done; // optimiste (rollback via SyncChecklist si erreur)
        var taskId = SelectedTask.Id;
        await ChecklistCallAsync(() => App.Api.UpdateTaskItemAsync(taskId, item.Id, done: done));
    }

    public async Task RenameItemAsync(ChecklistItemVM item, string title)
    {
        // The title is compared after trimming, so a rename that only adds spaces sends nothing.
        if (SelectedTask is null || title.Trim().Length == 0 || title.Trim() == item.Title) return;
        var taskId = SelectedTask.Id;
        await ChecklistCallAsync(() => App.Api.UpdateTaskItemAsync(taskId, item.Id, title: title.Trim()));
    }

    public async Task DeleteItemAsync(ChecklistItemVM item)
    {
        if (SelectedTask is null) return;
        var taskId = SelectedTask.Id;
        Checklist.Remove(item); // optimiste
        await ChecklistCallAsync(() => App.Api.DeleteTaskItemAsync(taskId, item.Id));
    }

    /// <summary>Déplace une sous-tâche : reorder optimiste + persistance de l'ordre complet.</summary>
    public async Task MoveItemAsync(ChecklistItemVM item, int delta)
    {
        if (SelectedTask is null) return;
        var from = Checklist.IndexOf(item);
        var to = from + delta;
        // Rejects an item missing from the list (IndexOf returns -1) and any move past either end.
        // For example, delta -1 on the first item does nothing.
        if (from < 0 || to < 0 || to >= Checklist.Count) return;
        Checklist.Move(from, to); // optimiste
        var taskId = SelectedTask.Id;
        // The whole order is sent after the local move, not just the moved item. For example,
        // moving the item at index 2 with delta -1 sends the ids with indices 1 and 2 swapped.
        var order = Checklist.Select(c => c.Id).ToList();
        await ChecklistCallAsync(() => App.Api.ReorderTaskItemsAsync(taskId, order));
    }

    private static void Dispatch(Action action) =>
        System.Windows.Application.Current.Dispatcher.Invoke(action);
}
