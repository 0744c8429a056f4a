/*
 * Collects the settings for a new channel. Users are shown as checkbox rows sorted by display
 * name. After ShowDialog returns true, the caller reads the name, description, privacy flag and
 * checked member ids from properties computed from the controls at read time. OK is refused while
 * the trimmed name is empty.
 */
using System.Windows;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views.Dialogs;

public sealed class UserCheckRow
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>
    /// The only mutable field of a row; `SelectedMemberIds` reads it.
    /// </summary>
    public bool IsChecked { get; set; }
}

public partial class NewChannelDialog : Window
{
    private readonly List<UserCheckRow> _rows;

    public string ChannelName => NameBox.Text.Trim();
    /// <summary>
    /// A description that is blank or only whitespace becomes null, not an empty string.
    /// </summary>
    public string? Description => string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text.Trim();
    public bool IsPrivate => PrivateBox.IsChecked == true;
    public List<string> SelectedMemberIds => _rows.Where(r => r.IsChecked).Select(r => r.Id).ToList();

    public NewChannelDialog(IEnumerable<PublicUser> users)
    {
        InitializeComponent();
        _rows = users.OrderBy(u => u.DisplayName).Select(u => new UserCheckRow { Id = u.Id, DisplayName = u.DisplayName }).ToList();
        MembersList.ItemsSource = _rows;
        Loaded += (_, _) => NameBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A name of only spaces trims to length 0, so the dialog shows a warning and stays open.
        if (ChannelName.Length == 0)
        {
            ModernMessageBox.Show(this, "Donnez un nom au salon.", "Nouveau salon",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            NameBox.Focus();
            return;
        }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
