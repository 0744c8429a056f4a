/*
 * Lists tasks ordered by most recent update, each row showing the title and a sub-label of status,
 * priority and assignee. SelectedTask is read from the list's current selection. Double-click and
 * OK close the dialog with true only when a row is selected.
 */
using System.Windows;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>Un élément de la liste : le DTO et le libellé affiché.</summary>
public sealed class TaskPickRow
{
    public required TaskDto Dto { get; init; }
    public string Title => Dto.Title;
    /// <summary>
    /// Gives "status · priority · assignee", with the last part dropped when AssignedToName is
    /// null.
    /// </summary>
    public string SubLabel => Labels.Status(Dto.Status) + " · " + Labels.Priority(Dto.Priority)
        + (Dto.AssignedToName is null ? "" : " · " + Dto.AssignedToName);
}

/// <summary>Choix d'une tâche à embarquer vers une requête.</summary>
public partial class TaskPickerDialog : Window
{
    public TaskDto? SelectedTask => (TasksList.SelectedItem as TaskPickRow)?.Dto;

    public TaskPickerDialog(IEnumerable<TaskDto> tasks)
    {
        InitializeComponent();
        TasksList.ItemsSource = tasks.OrderByDescending(t => t.UpdatedAt)
            .Select(t => new TaskPickRow { Dto = t }).ToList();
        // Preselects the first row so OK works at once; with no tasks nothing is selected and OK
        // does nothing.
        if (TasksList.Items.Count > 0) TasksList.SelectedIndex = 0;
    }

    private void TasksList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (SelectedTask is not null) DialogResult = true; }
    private void Ok_Click(object sender, RoutedEventArgs e)
    { if (SelectedTask is not null) DialogResult = true; }
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
