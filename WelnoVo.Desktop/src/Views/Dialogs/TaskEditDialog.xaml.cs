/*
 * Collects a task's fields in a modal window and exposes them as read-only properties computed
 * from the controls each time they are read, so callers read them after the dialog closes with
 * true. The constructor fills the role checklist and the assignee list. When an existing task is
 * passed, it also preloads that task's values, relabels the confirm button and hides the checklist
 * section. Start and due dates are checked against each other on every picker change and again on
 * confirm, which also refuses an empty title. The Jarvis button, when shown, writes or rewrites
 * the description.
 */
using System.Windows;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.ViewModels;
using MessageBox = System.Windows.MessageBox;

namespace WelnoVo.Desktop.Views.Dialogs;

public partial class TaskEditDialog : Window
{
    private readonly List<RoleChoice> _roles = [];
    /// <summary>
    /// Ids of the checked roles, in the order the roles were given; an empty list matches the
    /// "visible to the whole team" hint.
    /// </summary>
    public List<string> TaskRoleIds => _roles.Where(r => r.IsChecked).Select(r => r.Id).ToList();
    public string TaskTitle => TitleBox.Text.Trim();
    public string? TaskDescription => string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text.Trim();
    /// <summary>
    /// Falls back to "medium" when nothing is selected or the item's Tag is not a string.
    /// </summary>
    public string TaskPriority => (PriorityBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "medium";
    /// <summary>
    /// The "Personne" item carries a null Tag, so choosing it yields null, meaning no assignee.
    /// </summary>
    public string? TaskAssignee => (AssigneeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
    /// <summary>
    /// A due date becomes that day at 18:00 and a start date that day at 9:00, serialized as a
    /// round-trip "o" string with the machine's current UTC offset.
    /// </summary>
    public string? TaskDueAt => DueDatePicker.SelectedDate is { } d ? new DateTimeOffset(d.Date.AddHours(18)).ToString("o") : null;
    public string? TaskStartAt => StartDatePicker.SelectedDate is { } d ? new DateTimeOffset(d.Date.AddHours(9)).ToString("o") : null;
    public string TaskRecurrence => (RecurrenceBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "none";
    /// <summary>
    /// Trimming each line also strips the '\r' of Windows line endings, and blank lines are
    /// dropped: "a\r\n\r\nb" gives ["a", "b"].
    /// </summary>
    public List<string> TaskItems => ChecklistBox.Text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

    public TaskEditDialog(List<PublicUser> users, TaskDto? existing = null, IEnumerable<RoleDto>? roles = null)
    {
        InitializeComponent();
        // The button keeps its XAML visibility until the asynchronous check returns after the
        // window has loaded.
        Loaded += async (_, _) => JarvisButton.Visibility = await App.JarvisEnabledAsync() ? Visibility.Visible : Visibility.Collapsed;
        Title = existing is null ? "Nouvelle tâche" : "Modifier la tâche";
        HeaderText.Text = Title;
        // Role ids already attached to the edited task; for a new task the set is empty, so every
        // role starts unchecked.
        var taken = (existing?.Roles ?? []).Select(r => r.Id).ToHashSet();
        foreach (var r in roles ?? [])
            _roles.Add(new RoleChoice { Id = r.Id, Name = r.Name, Color = r.Color, IsChecked = taken.Contains(r.Id) });
        RolesList.ItemsSource = _roles;
        RolesEmpty.Visibility = _roles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateRolesHint();
        // Added first and preselected, so it stays selected unless the loop below finds a user
        // matching existing.AssignedTo.
        AssigneeBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Tag = null, Content = "Personne", IsSelected = true });
        foreach (var u in users)
            AssigneeBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Tag = u.Id, Content = u.DisplayName });
        if (existing is not null)
        {
            OkButton.Content = "Enregistrer";
            // A checklist can only be entered when creating a task.
            ChecklistSection.Visibility = Visibility.Collapsed;
            TitleBox.Text = existing.Title;
            // Server timestamps are converted to local time, then cut to the date because the
            // picker shows days only.
            if (existing.StartAt is { } start) StartDatePicker.SelectedDate = start.LocalDateTime.Date;
            DescriptionBox.Text = existing.Description ?? "";
            // If no item's Tag equals existing.Priority, the selection made in XAML is kept; the
            // same holds for recurrence below.
            foreach (System.Windows.Controls.ComboBoxItem item in PriorityBox.Items)
                if ((string)item.Tag == existing.Priority) PriorityBox.SelectedItem = item;
            // The "as string" comparison lets the null-tagged "Personne" item match a task whose
            // AssignedTo is null.
            foreach (System.Windows.Controls.ComboBoxItem item in AssigneeBox.Items)
                if ((item.Tag as string) == existing.AssignedTo) AssigneeBox.SelectedItem = item;
            if (existing.DueAt is { } due) DueDatePicker.SelectedDate = due.LocalDateTime.Date;
            foreach (System.Windows.Controls.ComboBoxItem item in RecurrenceBox.Items)
                if ((string)item.Tag == existing.Recurrence) RecurrenceBox.SelectedItem = item;
        }
        Loaded += (_, _) => TitleBox.Focus();
    }

    private void ClearDue_Click(object sender, RoutedEventArgs e) => DueDatePicker.SelectedDate = null;
    private void ClearStart_Click(object sender, RoutedEventArgs e) => StartDatePicker.SelectedDate = null;

    private void Dates_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (DatesError is null) return; // déclenché pendant InitializeComponent, avant que TextBlock n'existe
        DatesError.Visibility = StartAfterDue ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Compares calendar days only, so start and due on the same day is allowed; false when either
    /// picker is empty.
    /// </summary>
    private bool StartAfterDue
        => StartDatePicker.SelectedDate is { } s && DueDatePicker.SelectedDate is { } d && s.Date > d.Date;

    private void Role_Toggled(object sender, RoutedEventArgs e) => UpdateRolesHint();

    private void UpdateRolesHint()
    {
        var n = _roles.Count(r => r.IsChecked);
        RolesHint.Text = n switch { 0 => "Visible par toute l'équipe", 1 => "Réservée à 1 service", _ => $"Réservée à {n} services" };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Title is checked before dates; each failure shows a message and leaves the dialog open.
        if (TaskTitle.Length == 0)
        {
            ModernMessageBox.Show(this, "Le titre est obligatoire.", "WelnoVo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (StartAfterDue)
        {
            ModernMessageBox.Show(this, "Le début doit précéder l'échéance.", "WelnoVo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DialogResult = true;
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Jarvis_Click(object sender, RoutedEventArgs e)
    {
        // "write" mode when the description is blank, otherwise "rewrite" of the current text; a
        // null answer leaves the description unchanged.
        var answer = JarvisDialog.Ask(this,
            string.IsNullOrWhiteSpace(DescriptionBox.Text) ? "write" : "rewrite",
            DescriptionBox.Text, null, null, "Mettre dans la description", false);
        if (answer is not null) DescriptionBox.Text = answer;
    }
}
