/*
 * Lists every role as a checkable row with a read or write mode, sorted by name without regard to
 * case and prefilled from the current assignments. The rows are bound to the list and edited in
 * place by the user. Reading SelectedAssignments turns the checked rows into new assignments each
 * time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>
/// Choix des rôles ayant accès à un dossier, avec le mode (Lecture / Écriture) par rôle coché.
/// </summary>
public partial class FolderRolesDialog : Window
{
    /// <summary>Les rôles cochés avec leur mode.</summary>
    public List<FolderRoleAssign> SelectedAssignments => _rows
        .Where(r => r.IsChecked)
        .Select(r => new FolderRoleAssign(r.Id, r.AccessIndex == 1 ? "read" : "write"))
        .ToList();

    private readonly System.Collections.ObjectModel.ObservableCollection<FolderRoleRowVM> _rows = new();

    public FolderRolesDialog(string folderName, IEnumerable<RoleDto> allRoles,
        IEnumerable<FolderRoleAssign> current)
    {
        InitializeComponent();
        PromptText.Text = $"Rôles d'accès de « {folderName} »";

        // Maps role id to access. ToDictionary throws if current contains the same role id twice.
        var currentById = current.ToDictionary(a => a.RoleId, a => a.Access);
        foreach (var role in allRoles.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // A role is checked when current contains it. Only an access of exactly "read" gives
            // index 1, so "write" or any other value becomes index 0 and comes back out as
            // "write".
            _rows.Add(new FolderRoleRowVM
            {
                Id = role.Id,
                Name = role.Name,
                Color = role.Color,
                IsChecked = currentById.ContainsKey(role.Id),
                AccessIndex = currentById.TryGetValue(role.Id, out var a) && a == "read" ? 1 : 0,
            });
        }
        RolesList.ItemsSource = _rows;
        // The empty text appears only when there are no roles at all.
        EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

/// <summary>Ligne mutable d'un rôle (case cochée + mode) ; <see cref="Brush"/> est la pastille.</summary>
public sealed partial class FolderRoleRowVM : ObservableObject
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Color { get; init; } = "#64748b";
    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private int _accessIndex;   // 0 Écriture (défaut), 1 Lecture
    public Brush Brush => TagsDialog.BrushFrom(Color);
}
