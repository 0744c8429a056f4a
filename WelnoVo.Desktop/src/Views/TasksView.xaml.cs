/*
 * Holds one TasksViewModel as its DataContext and keeps the Gantt timeline in step with it.
 * Changes to the filtered list are merged into one timeline redraw queued on the dispatcher, while
 * a change of selection only moves the highlight. Each change to a task, checklist, message or
 * attached file calls App.Api, then reloads the view model where needed (keeping the selection
 * after edits, clearing it when the task leaves the view) and shows any ApiException message in a
 * warning box. EnsureLoadedAsync guards the first load, so Loaded, the quick "new task" action or
 * opening by id can each come first. Opening by id searches in three steps: the current filters,
 * then cleared filters, then the other archive mode.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.ViewModels;
using WelnoVo.Desktop.Views.Dialogs;

namespace WelnoVo.Desktop.Views;

/// <summary>
/// Écran Tâches : colonnes, liste ou chronologie, et le détail de la tâche choisie. L'état est
/// dans <see cref="TasksViewModel"/> ; les actions appellent ApiClient puis rechargent.
/// </summary>
public partial class TasksView : UserControl
{
    /// <summary>
    /// Window.GetWindow gives null while the control is not attached to a window, so dialogs then
    /// fall back to the application's main window as owner.
    /// </summary>
    private Window? Owner => Window.GetWindow(this) ?? Application.Current.MainWindow;
    private readonly TasksViewModel _vm = new();
    private bool _initialized;
    /// <summary>
    /// True from the moment a redraw is queued until it runs, so the many CollectionChanged events
    /// of one rebuild lead to a single SetTasks call.
    /// </summary>
    private bool _ganttPending;

    public TasksView()
    {
        InitializeComponent();
        DataContext = _vm;

        // Loaded can fire again each time the control is re-attached; EnsureLoadedAsync turns
        // every call after the first into a no-op.
        Loaded += async (_, _) => await EnsureLoadedAsync();

        // La chronologie suit chaque rechargement, filtre et sélection : redessinée une fois la
        // liste reconstruite, pas à chaque ajout.
        _vm.AllFiltered.CollectionChanged += (_, _) =>
        {
            // Only the first change of a burst queues a redraw, and the queued call reads
            // AllFiltered as it stands once it runs. For example, a rebuild that clears the list
            // and adds 30 tasks raises 31 events but draws once.
            if (_ganttPending) return;
            _ganttPending = true;
            Dispatcher.BeginInvoke(() =>
            {
                // Reset before drawing, so that a change arriving after this point queues a fresh
                // redraw instead of being dropped.
                _ganttPending = false;
                Gantt.SetTasks(_vm.AllFiltered, _vm.SelectedTask?.Id);
            });
        };
        _vm.PropertyChanged += (_, e) =>
        {
            // A selection change only updates the highlight in the timeline; the full redraw is
            // kept for list changes.
            if (e.PropertyName == nameof(TasksViewModel.SelectedTask)) Gantt.SetSelected(_vm.SelectedTask?.Id);
        };
        _vm.Messages.CollectionChanged += (_, _) =>
            Dispatcher.BeginInvoke(() => MessagesScroll.ScrollToEnd());
        Gantt.TaskOpened += async task => await _vm.SelectTaskAsync(task);
        Gantt.DatesChanged += async (task, startAt, dueAt) =>
        {
            // Seules les dates modifiées sont envoyées.
            var patch = new Dictionary<string, object?>();
            if (startAt != null) patch["startAt"] = startAt;
            if (dueAt != null) patch["dueAt"] = dueAt;
            await UpdateAsync(task.Id, patch);
        };
        // The timeline draws only dated tasks, so the undated ones are shown in the list.
        Gantt.ShowNoDueRequested += () => { _vm.NoDueOnly = true; _vm.Layout = "liste"; };
    }

    /// <summary>Premier chargement, qu'il vienne de Loaded ou d'une action rapide lancée avant.</summary>
    private async Task EnsureLoadedAsync()
    {
        // The flag is set before the await, so a second caller arriving during the first load does
        // not start another load.
        if (_initialized) return;
        _initialized = true;
        await _vm.LoadAsync();
        // The filter choices are built from _vm.Users and _vm.Roles, so they can only be filled
        // after LoadAsync, and they are filled on the first load only.
        FillFilterChoices();
    }

    private void FillFilterChoices()
    {
        // The two fixed choices come first ("tous", "personne"), then one per user whose Id is the
        // user id. With 3 users the box holds 5 choices.
        AssigneeFilter.ItemsSource = new[] { new FilterChoice { Id = "tous", Name = "Tous les assignés" }, new FilterChoice { Id = "personne", Name = "Non assignées" } }
            .Concat(_vm.Users.Select(u => new FilterChoice { Id = u.Id, Name = u.DisplayName })).ToList();
        // Same layout as the assignee box: "tous" and "equipe" first, then one choice per role
        // keyed by role id.
        RoleFilter.ItemsSource = new[] { new FilterChoice { Id = "tous", Name = "Tous les rôles" }, new FilterChoice { Id = "equipe", Name = "Toute l'équipe" } }
            .Concat(_vm.Roles.Select(r => new FilterChoice { Id = r.Id, Name = r.Name })).ToList();
    }

    /// <summary>Action rapide « Nouvelle tâche ».</summary>
    public async void QuickNewTask()
    {
        // The load must finish first, because the edit dialog is given the users and roles of the
        // view model.
        await EnsureLoadedAsync();
        await CreateTaskAsync();
    }

    /// <summary>
    /// Ouvre une tâche par son id (accueil, notifications, recherche, messages) : les filtres qui la
    /// masquent sont levés, et les archives consultées si besoin.
    /// </summary>
    public async Task OpenTaskByIdAsync(string taskId)
    {
        await EnsureLoadedAsync();
        var task = _vm.AllFiltered.FirstOrDefault(t => t.Id == taskId);
        if (task == null)
        {
            // The reset sets every filter to its widest value; the lookup below reads AllFiltered
            // right after these assignments, so it relies on the view model refiltering as each
            // one is set.
            _vm.FilterStatus = "tous";
            _vm.FilterPriority = "toutes";
            _vm.FilterAssignee = "tous";
            _vm.FilterRole = "tous";
            _vm.NoDueOnly = false;
            _vm.SearchText = "";
            task = _vm.AllFiltered.FirstOrDefault(t => t.Id == taskId);
        }
        if (task == null)
        {
            // Archivée ? On bascule sur les archives, qui se rechargent.
            var archived = (await App.Api.GetTasksAsync(archived: !_vm.IsArchiveMode)).Any(t => t.Id == taskId);
            if (archived)
            {
                // The mode is switched and then reloaded so that AllFiltered comes from the other
                // set; the filters cleared above still apply.
                _vm.IsArchiveMode = !_vm.IsArchiveMode;
                await _vm.LoadAsync();
                task = _vm.AllFiltered.FirstOrDefault(t => t.Id == taskId);
            }
        }
        if (task == null)
        {
            // Reached when the id is in neither the active nor the archived set returned for this
            // user.
            ModernMessageBox.Show(Owner, "Cette tâche n'existe plus ou ne vous est pas accessible.", "Tâches",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await _vm.SelectTaskAsync(task);
        var shown = _vm.AllFiltered.FirstOrDefault(t => t.Id == taskId);
        // In list mode the ListBox row is selected too, using the instance found after
        // SelectTaskAsync completes.
        if (_vm.IsListMode && shown != null) TaskList.SelectedItem = shown;
        // Amène la carte à l'écran une fois la vue mise en page (colonnes ou liste).
        await Dispatcher.InvokeAsync(() => FindCard(this, taskId)?.BringIntoView(),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Depth-first walk of the visual tree that returns the first visible element whose Tag is the
    /// task's view model with this id. Hidden elements are skipped, so a card in a collapsed layout
    /// is not chosen over the one shown.
    /// </summary>
    private static FrameworkElement? FindCard(DependencyObject parent, string taskId)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement { Tag: TaskItemVM vm, IsVisible: true } card && vm.Id == taskId) return card;
            if (FindCard(child, taskId) is { } found) return found;
        }
        return null;
    }

    // ── Création, modification, statut, archives, suppression ────────────

    private async void NewTask_Click(object sender, RoutedEventArgs e) => await CreateTaskAsync();

    private async Task CreateTaskAsync()
    {
        // A null task passed to the dialog means creation; EditTask_Click passes the existing
        // task's Dto.
        var dlg = new TaskEditDialog(_vm.Users.ToList(), null, _vm.Roles) { Owner = Owner };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var created = await App.Api.CreateTaskAsync(dlg.TaskTitle, dlg.TaskDescription, dlg.TaskPriority, "todo",
                dlg.TaskAssignee!, dlg.TaskDueAt, dlg.TaskRecurrence, dlg.TaskRoleIds, dlg.TaskStartAt, dlg.TaskItems);
            await _vm.LoadAsync();
            // The created task is selected only if the current filters let it into AllFiltered;
            // otherwise the reload happens with nothing selected.
            if (created != null && _vm.AllFiltered.FirstOrDefault(t => t.Id == created.Id) is { } vm)
                await _vm.SelectTaskAsync(vm);
        }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    /// <summary>
    /// Cards, buttons and menu items carry their task view model in Tag; this gives null for any
    /// other sender, and the handlers then do nothing.
    /// </summary>
    private static TaskItemVM? TaskOf(object sender) => (sender as FrameworkElement)?.Tag as TaskItemVM;

    private async void EditTask_Click(object sender, RoutedEventArgs e)
    {
        if (TaskOf(sender) is not { } task) return;
        var dlg = new TaskEditDialog(_vm.Users.ToList(), task.Dto, _vm.Roles) { Owner = Owner };
        if (dlg.ShowDialog() != true) return;
        // An edit sends every field of the dialog, changed or not, but not the checklist items,
        // which are handled by their own actions.
        await UpdateAsync(task.Id, new Dictionary<string, object?>
        {
            ["title"] = dlg.TaskTitle, ["description"] = dlg.TaskDescription, ["priority"] = dlg.TaskPriority,
            ["assignedTo"] = dlg.TaskAssignee, ["startAt"] = dlg.TaskStartAt, ["dueAt"] = dlg.TaskDueAt,
            ["recurrence"] = dlg.TaskRecurrence, ["roleIds"] = dlg.TaskRoleIds,
        });
    }

    private async void Status_Click(object sender, RoutedEventArgs e)
    {
        // The target status comes from the MenuItem's CommandParameter; picking the current status
        // sends no request.
        if (TaskOf(sender) is { } task && (sender as MenuItem)?.CommandParameter is string status && status != task.Dto.Status)
            await UpdateAsync(task.Id, new Dictionary<string, object?> { ["status"] = status });
    }

    private async Task UpdateAsync(string taskId, Dictionary<string, object?> patch)
    {
        try
        {
            await App.Api.UpdateTaskAsync(taskId, patch);
            // keepSelection keeps the detail pane on the same task after the reload.
            await _vm.LoadAsync(keepSelection: true);
        }
        catch (ApiException ex)
        {
            Warn(ex.Message);
            // La chronologie revient aux dates enregistrées.
            Gantt.SetTasks(_vm.AllFiltered, _vm.SelectedTask?.Id);
        }
    }

    private async void Archive_Click(object sender, RoutedEventArgs e)
    {
        if (TaskOf(sender) is not { CanArchive: true } task) return;
        await RunAsync(() => App.Api.ArchiveTaskAsync(task.Id), task);
    }

    private async void Unarchive_Click(object sender, RoutedEventArgs e)
    {
        if (TaskOf(sender) is not { IsArchived: true } task) return;
        await RunAsync(() => App.Api.UnarchiveTaskAsync(task.Id), task);
    }

    private async void DeleteTask_Click(object sender, RoutedEventArgs e)
    {
        if (TaskOf(sender) is not { } task) return;
        if (ModernMessageBox.Show(Owner, $"Supprimer définitivement la tâche « {task.Title} » ?", "Tâches",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await RunAsync(() => App.Api.DeleteTaskAsync(task.Id), task);
    }

    /// <summary>La tâche quitte la vue : le détail se ferme avant le rechargement.</summary>
    private async Task RunAsync(Func<Task> call, TaskItemVM task)
    {
        try
        {
            // If the call throws, the selection and the list stay as they were and only the
            // warning is shown.
            await call();
            if (_vm.SelectedTask?.Id == task.Id) await _vm.SelectTaskAsync(null);
            await _vm.LoadAsync();
        }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    private void ArchiveMode_Click(object sender, RoutedEventArgs e) => _vm.IsArchiveMode = !_vm.IsArchiveMode;

    // ── Sélection et détail ──────────────────────────────────────────────

    private async void Card_Click(object sender, MouseButtonEventArgs e)
    {
        if (TaskOf(sender) is { } task) await _vm.SelectTaskAsync(task);
    }

    private async void CloseDetail_Click(object sender, RoutedEventArgs e) => await _vm.SelectTaskAsync(null);

    private async void ItemDraft_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter adds the checklist item typed in the draft box; other keys are left to the
        // TextBox.
        if (e.Key == Key.Enter) await _vm.AddItemAsync();
    }

    private static ChecklistItemVM? ItemOf(object sender) => (sender as FrameworkElement)?.Tag as ChecklistItemVM;

    private async void ItemCheck_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) await _vm.ToggleItemAsync(item, (sender as CheckBox)?.IsChecked == true);
    }

    private async void ItemTitle_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double click renames; e.Handled keeps the click from going further once it is
        // handled here.
        if (e.ClickCount < 2 || ItemOf(sender) is not { } item) return;
        e.Handled = true;
        var title = InputDialog.Ask(Owner!, "Renommer l'élément", "Intitulé :", item.Title);
        // A null answer means the dialog was cancelled, and the title is left unchanged.
        if (title != null) await _vm.RenameItemAsync(item, title);
    }

    private async void DeleteItem_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) await _vm.DeleteItemAsync(item);
    }

    private async void ItemUp_Click(object sender, RoutedEventArgs e)
    {
        // Moves the item one place up (-1); ItemDown_Click uses +1 for one place down.
        if (ItemOf(sender) is { } item) await _vm.MoveItemAsync(item, -1);
    }

    private async void ItemDown_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) await _vm.MoveItemAsync(item, 1);
    }

    // ── Messages ─────────────────────────────────────────────────────────

    private async void MessageDraft_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await _vm.SendMessageAsync();
    }

    private async void MessageDraft_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A typing notice is sent on each text change while the draft is not empty; emptying the
        // box sends none.
        if (_vm.MessageDraft.Length > 0) await _vm.NotifyTypingAsync();
    }

    private async void EditMessage_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ChatMessageVM msg || _vm.SelectedTask is not { } task) return;
        // Only the author's own messages that are not deleted can be edited; the same guard
        // applies to deletion.
        if (!msg.IsMine || msg.Dto.IsDeleted) return;
        var content = InputDialog.Ask(Owner!, "Modifier le message", "Message :", msg.Dto.Content, multiline: true);
        // Blank input is treated like cancelling, so an edit can never empty a message; the
        // content is trimmed before it is sent.
        if (string.IsNullOrWhiteSpace(content)) return;
        try
        {
            // The row takes the server's returned copy of the message; a null reply leaves the row
            // as it was.
            if (await App.Api.EditMessageAsync(task.Id, msg.Id, content.Trim()) is { } edited) msg.Dto = edited;
        }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    private async void DeleteMessage_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ChatMessageVM msg || _vm.SelectedTask is not { } task) return;
        if (!msg.IsMine || msg.Dto.IsDeleted) return;
        if (ModernMessageBox.Show(Owner, "Supprimer ce message ?", "Tâches", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;
        try
        {
            await App.Api.DeleteMessageAsync(task.Id, msg.Id);
            // Instead of reloading, the local copy is replaced by a record copy with IsDeleted
            // set.
            msg.Dto = msg.Dto with { IsDeleted = true };
        }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    // ── Fichiers joints ──────────────────────────────────────────────────

    private async void AttachFile_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedTask is not { } task) return;
        var dlg = new FilePickerDialog { Owner = Owner };
        // Cancelling the picker, or closing it with no file chosen, ends the action without a
        // request.
        if (dlg.ShowDialog() != true || dlg.SelectedFile is not { } file) return;
        try
        {
            await App.Api.AttachTaskFileAsync(task.Id, file.Id);
            // The reload with keepSelection shows the new attachment in the detail pane that is
            // still open.
            await _vm.LoadAsync(keepSelection: true);
        }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    private async void DetachFile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not TaskFileDto file || _vm.SelectedTask is not { } task) return;
        try
        {
            await App.Api.DetachTaskFileAsync(task.Id, file.FileId);
            await _vm.LoadAsync(keepSelection: true);
        }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is TaskFileDto file)
            new PreviewWindow(file.FileId, file.Name) { Owner = Owner }.Show();
    }

    /// <summary>
    /// Every ApiException raised by an action here is reported through this one warning box, titled
    /// "Tâches".
    /// </summary>
    private void Warn(string message) => ModernMessageBox.Show(Owner, message, "Tâches", MessageBoxButton.OK, MessageBoxImage.Warning);
}
