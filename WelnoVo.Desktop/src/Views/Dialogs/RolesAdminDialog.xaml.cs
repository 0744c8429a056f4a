/*
 * Administers roles: it lists the roles fetched from the API and shows a detail panel for the
 * selected role, with its name, its colour and a checklist of active users. Every edit is sent to
 * the API right away. LoadAsync refetches both roles and users, then restores the previous
 * selection by Id. A selection change rebuilds the member rows from the cached user list, so that
 * cache has to follow each membership change. The _squelch flag is raised whenever the code writes
 * to controls itself, so the change handlers do not send those writes back to the server.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>
/// Administration des rôles : créer / renommer / recolorier / supprimer les rôles et choisir leurs
/// membres.
/// </summary>
public partial class RolesAdminDialog : Window
{
    /// <summary>
    /// Ten colours shared by both colour pickers. Index 5 is the default for a new role: the
    /// constructor preselects it, and CreateRole_Click falls back to it when nothing is picked.
    /// </summary>
    private static readonly string[] Palette = ["#ef4444", "#f97316", "#ca8a04", "#22c55e", "#0ea5e9", "#6366f1", "#a855f7", "#ec4899", "#64748b", "#0d9488"];

    private readonly ObservableCollection<RoleRowVM> _roles = [];
    private readonly ObservableCollection<MemberRowVM> _members = [];
    /// <summary>
    /// User list from the last load. RolesList_SelectionChanged rebuilds the checkboxes from this
    /// list, not from the server.
    /// </summary>
    private List<PublicUser> _users = [];
    /// <summary>
    /// While true, EditColor_SelectionChanged and Member_Toggled return at once.
    /// </summary>
    private bool _squelch;

    public RolesAdminDialog()
    {
        InitializeComponent();
        RolesList.ItemsSource = _roles;
        MembersList.ItemsSource = _members;
        // Both pickers get the same List instance, which RolesList_SelectionChanged casts back to
        // List<ColorChoice> to find the role's colour.
        var palette = Palette.Select(h => new ColorChoice { Hex = h }).ToList();
        NewColorList.ItemsSource = palette;
        NewColorList.SelectedIndex = 5;
        EditColorList.ItemsSource = palette;

        Loaded += async (_, _) => await LoadAsync();
    }

    private RoleRowVM? SelectedRole => RolesList.SelectedItem as RoleRowVM;

    private async Task LoadAsync()
    {
        try
        {
            // The Id is read before _roles is cleared, because Clear drops the selection.
            // Reselecting the row with the same Id fires SelectionChanged, which rebuilds the
            // members from the fresh users. A deleted role matches no row, so nothing is selected.
            string? selectedId = SelectedRole?.Id;
            var roles = await App.Api.GetRolesAsync();
            _users = await App.Api.GetUsersAsync();
            _roles.Clear();
            foreach (var r in roles) _roles.Add(new RoleRowVM { Id = r.Id, Name = r.Name, Color = r.Color, MemberCount = r.MemberCount, FolderCount = r.FolderCount });
            var keep = _roles.FirstOrDefault(r => r.Id == selectedId);
            if (keep is not null) RolesList.SelectedItem = keep;
        }
        catch (Exception ex) { ModernMessageBox.Show(this, ex.Message, "Rôles", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void RolesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var role = SelectedRole;
        DetailPanel.Visibility = role is null ? Visibility.Collapsed : Visibility.Visible;
        NoSelectionText.Visibility = role is null ? Visibility.Visible : Visibility.Collapsed;
        if (role is null) return;

        _squelch = true;
        RoleNameBox.Text = role.Name;
        // The hex match ignores case. A colour outside the palette finds no item, so the picker
        // shows no selection.
        EditColorList.SelectedItem = (EditColorList.ItemsSource as List<ColorChoice>)?.FirstOrDefault(c => string.Equals(c.Hex, role.Color, StringComparison.OrdinalIgnoreCase));

        _members.Clear();
        // Inactive users are skipped and the rest are sorted by display name. A null RoleIds
        // becomes empty, so the row starts unchecked.
        foreach (var u in _users.Where(u => u.IsActive).OrderBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            _members.Add(new MemberRowVM
            {
                UserId = u.Id, DisplayName = u.Role == "admin" ? u.DisplayName + " (admin — accès à tout)" : u.DisplayName,
                RoleIds = u.RoleIds ?? [], IsChecked = (u.RoleIds ?? []).Contains(role.Id),
            });
        _squelch = false;
    }

    private void NewRoleName_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) CreateRole_Click(sender, e); }

    private async void CreateRole_Click(object sender, RoutedEventArgs e)
    {
        string name = NewRoleName.Text.Trim();
        if (name.Length == 0) return;
        // Uses the default colour when no picker item is selected.
        string color = (NewColorList.SelectedItem as ColorChoice)?.Hex ?? Palette[5];
        try
        {
            var created = await App.Api.CreateRoleAsync(name, color);
            NewRoleName.Text = "";
            await LoadAsync();
            // Selects the new role once the reload has added its row.
            RolesList.SelectedItem = _roles.FirstOrDefault(r => r.Id == created.Id);
        }
        catch (Exception ex) { ModernMessageBox.Show(this, ex.Message, "Rôles", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void RenameRole_Click(object sender, RoutedEventArgs e)
    {
        var role = SelectedRole;
        if (role is null) return;
        string name = RoleNameBox.Text.Trim();
        // A blank or unchanged name makes no API call.
        if (name.Length == 0 || name == role.Name) return;
        // The local name changes only after the API call succeeds.
        try { await App.Api.UpdateRoleAsync(role.Id, name: name); role.Name = name; }
        catch (Exception ex) { ModernMessageBox.Show(this, ex.Message, "Rôles", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void EditColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_squelch || SelectedRole is not { } role) return;
        // No call is made when the picked colour equals the role's colour, for example when the
        // selection was set to the current colour.
        if (EditColorList.SelectedItem is not ColorChoice choice || string.Equals(choice.Hex, role.Color, StringComparison.OrdinalIgnoreCase)) return;
        try { await App.Api.UpdateRoleAsync(role.Id, color: choice.Hex); role.Color = choice.Hex; }
        catch (Exception ex) { ModernMessageBox.Show(this, ex.Message, "Rôles", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void Member_Toggled(object sender, RoutedEventArgs e)
    {
        if (_squelch || SelectedRole is not { } role || (sender as CheckBox)?.DataContext is not MemberRowVM member) return;
        // Example: the row has {a, b}. Checking role c sends {a, b, c}; unchecking b sends {a}.
        var roleIds = new HashSet<string>(member.RoleIds);
        if (member.IsChecked) roleIds.Add(role.Id); else roleIds.Remove(role.Id);
        try
        {
            await App.Api.SetUserRolesAsync(member.UserId, roleIds);
            // The row's list is refilled in place, so later toggles start from the saved set.
            member.RoleIds.Clear(); member.RoleIds.AddRange(roleIds);
            // Met à jour le cache local (la liste des PublicUser sert à recalculer les cases au changement de rôle).
            var cached = _users.FirstOrDefault(u => u.Id == member.UserId);
            // The cached user is replaced by a copy with the new ids, so reselecting a role shows
            // the current state.
            if (cached is not null) _users[_users.IndexOf(cached)] = cached with { RoleIds = roleIds.ToList() };
            // The count goes up by one on check and down by one on uncheck.
            role.MemberCount += member.IsChecked ? 1 : -1;
        }
        catch (Exception ex)
        {
            // On failure the checkbox is reverted under _squelch, so the revert does not send
            // another request.
            _squelch = true; member.IsChecked = !member.IsChecked; _squelch = false;
            ModernMessageBox.Show(this, ex.Message, "Rôles", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void DeleteRole_Click(object sender, RoutedEventArgs e)
    {
        var role = SelectedRole;
        if (role is null) return;
        if (ModernMessageBox.Show(this, $"Supprimer le rôle « {role.Name} » ?\n\nIl sera retiré de tous les utilisateurs et de tous les dossiers. Les dossiers qui n'auront plus aucun rôle redeviendront visibles par tous.", "Rôles", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The reload finds no row for the deleted Id, so the selection empties and the detail
        // panel collapses.
        try { await App.Api.DeleteRoleAsync(role.Id); await LoadAsync(); }
        catch (Exception ex) { ModernMessageBox.Show(this, ex.Message, "Rôles", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
