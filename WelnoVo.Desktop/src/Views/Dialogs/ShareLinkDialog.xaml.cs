/*
 * Manages a file's share links, listing them, creating new ones and revoking existing ones through
 * App.Api. Each server call is followed by LoadAsync, which rebuilds _links from the server and
 * calls Render. Render filters the list by _showInactive and updates the empty text and the
 * inactive-toggle button. Creating a link copies its URL to the clipboard, and API errors are
 * shown as warnings.
 */
using System.Windows;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views.Dialogs;

public partial class ShareLinkDialog : Window
{
    private readonly string _fileId;
    private List<ShareLinkRow> _links = [];
    private bool _showInactive;

    public ShareLinkDialog(string fileId, string fileName)
    {
        InitializeComponent();
        _fileId = fileId;
        Title = $"Partager par lien — {fileName}";
        HeaderText.Text = fileName;
        // The first fetch waits until the window has loaded, so its controls and the spinner exist
        // before LoadAsync touches them.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        Loading.Visibility = Visibility.Visible;
        try
        {
            var links = await App.Api.GetShareLinksAsync(_fileId);
            _links = links.Select(l => new ShareLinkRow { Dto = l }).ToList();
            Render();
        }
        catch (ApiException ex)
        {
            Warn(ex.Message);
        }
        finally
        {
            // The spinner is hidden whether the fetch succeeded or threw.
            Loading.Visibility = Visibility.Collapsed;
        }
    }

    private void Render()
    {
        // Inactive links stay hidden until the user turns the toggle on.
        var shown = _links.Where(l => _showInactive || l.IsActive).ToList();
        LinksList.ItemsSource = shown;
        EmptyText.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = _showInactive ? "Aucun lien." : "Aucun lien actif.";

        var inactive = _links.Count(l => !l.IsActive);
        // The toggle only appears when there is something to reveal, and its caption counts the
        // hidden links, e.g. three inactive links give "Inactifs (3)".
        InactiveToggle.Visibility = inactive > 0 ? Visibility.Visible : Visibility.Collapsed;
        InactiveToggle.Content = _showInactive ? "Masquer les inactifs" : $"Inactifs ({inactive})";
    }

    private void ToggleInactive_Click(object sender, RoutedEventArgs e)
    {
        _showInactive = !_showInactive;
        Render();
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        // The selected expiry item carries its number of hours in Tag. With a Tag of "24" the link
        // expires 24 hours from now. A missing item, a missing tag or "0" gives h = 0, so no
        // expiry is sent.
        var hours = (ExpiryBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
        var h = hours != null ? int.Parse(hours) : 0;
        // "o" produces a round-trip ISO 8601 timestamp that includes the local offset.
        var expiresAt = h > 0 ? DateTimeOffset.Now.AddHours(h).ToString("o") : null;
        var password = string.IsNullOrWhiteSpace(PasswordBox.Text) ? null : PasswordBox.Text.Trim();

        int? maxDl = null;
        if (!string.IsNullOrWhiteSpace(MaxBox.Text))
        {
            // An empty box means no download cap, so null is sent. Text such as "abc", "0" or "-2"
            // stops the creation before any request is made.
            if (!int.TryParse(MaxBox.Text.Trim(), out var m) || m < 1)
            {
                Warn("Le nombre de téléchargements doit être un entier positif.");
                return;
            }
            maxDl = m;
        }

        // The button is disabled while the request is pending so repeated clicks cannot create
        // duplicates. The finally block re-enables it even after a failure.
        CreateButton.IsEnabled = false;
        try
        {
            var created = await App.Api.CreateShareLinkAsync(_fileId, expiresAt, password, maxDl);
            PasswordBox.Text = "";
            MaxBox.Text = "";
            // The list is reloaded so the new link appears, and then the link built from the
            // returned DTO is copied.
            await LoadAsync();
            // Lien prêt : on le copie directement pour le partager sans friction.
            CopyToClipboard(new ShareLinkRow { Dto = created }.Url);
        }
        catch (ApiException ex)
        {
            Warn(ex.Message);
        }
        finally
        {
            CreateButton.IsEnabled = true;
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // The clicked control's Tag holds the row it belongs to.
        if ((sender as FrameworkElement)?.Tag is ShareLinkRow row) CopyToClipboard(row.Url);
    }

    private void CopyToClipboard(string url)
    {
        try
        {
            // Clipboard access can throw when another process holds the clipboard, so the catch
            // still shows the URL for manual copying.
            Clipboard.SetText(url);
            ModernMessageBox.Show(this, "Lien copié dans le presse-papiers :\n" + url,
                "Partager par lien", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch
        {
            ModernMessageBox.Show(this, "Copie impossible. Lien :\n" + url,
                "Partager par lien", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Revoke_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is revoked unless the user answers Yes.
        if ((sender as FrameworkElement)?.Tag is not ShareLinkRow row) return;
        if (ModernMessageBox.Show(this, "Révoquer ce lien ? Il cessera de fonctionner immédiatement.",
                "Révoquer le lien", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await App.Api.RevokeShareLinkAsync(_fileId, row.Dto.Id);
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            Warn(ex.Message);
        }
    }

    private void Warn(string message) =>
        ModernMessageBox.Show(this, message, "Partager par lien", MessageBoxButton.OK, MessageBoxImage.Warning);
}
