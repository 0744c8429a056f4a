/*
 * Lets the user pick one to eight people from a list of users for a new conversation. The
 * constructor builds one check row per user, sorted by display name. SelectedUserIds reads the
 * rows' current check state each time it is read, so callers take it after the dialog returns
 * true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views.Dialogs;

public partial class NewDmDialog : Window
{
    private readonly List<UserCheckRow> _rows;

    public List<string> SelectedUserIds =>
        _rows.Where(r => r.IsChecked).Select(r => r.Id).ToList();

    public NewDmDialog(IEnumerable<PublicUser> users)
    {
        InitializeComponent();
        _rows = users
            .OrderBy(u => u.DisplayName)
            .Select(u => new UserCheckRow { Id = u.Id, DisplayName = u.DisplayName })
            .ToList();
        UsersList.ItemsSource = _rows;
        EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var n = SelectedUserIds.Count;
        // Zero checked rows or more than eight shows a warning and keeps the dialog open; for
        // example, nine checked rows give n = 9 and the "8 personnes au plus." message.
        if (n == 0 || n > 8)
        {
            ModernMessageBox.Show(this,
                n == 0 ? "Choisissez au moins une personne." : "8 personnes au plus.",
                "Nouvelle conversation",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
