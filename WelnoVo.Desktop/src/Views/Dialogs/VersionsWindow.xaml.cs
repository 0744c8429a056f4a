/*
 * Displays the version history of one file, wrapping each FileVersionDto in a VersionRow that
 * supplies display labels. Each row's buttons carry that row in their Tag. Download saves a chosen
 * version to a local path, and Restore asks for confirmation and then reloads the list. Compare
 * works in two clicks: the first click remembers a row, clicking the same row again cancels, and
 * clicking a different row orders the pair by version number and opens a DiffWindow. Only
 * ApiException is caught and shown in a message box.
 */
using System.Windows;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;
using WelnoVo.Desktop.Services;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>Ligne d'historique avec libellés.</summary>
public sealed class VersionRow
{
    public required FileVersionDto Version { get; init; }
    public string VersionLabel => $"v{Version.VersionNumber}";
    public string Author => Version.CreatedByName ?? "?";
    public string DateLabel => Format.Date(Version.CreatedAt);
    public string SizeLabel => Format.Size(Version.Size);
    /// <summary>
    /// Any change type not listed, including null, is labelled "Création".
    /// </summary>
    public string ChangeLabel => Version.ChangeType switch
    {
        "upload" => "Envoi",
        "edit" => "Édition",
        "coedit" => "Coédition",
        "restore" => "Restauration",
        "office" => "Bureautique",
        _ => "Création"
    };
    /// <summary>
    /// Exactly one of these two visibilities is Visible: the current version shows its marker and
    /// hides its restore button.
    /// </summary>
    public Visibility CurrentVisibility => Version.IsCurrent ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RestoreVisibility => Version.IsCurrent ? Visibility.Collapsed : Visibility.Visible;
}

public partial class VersionsWindow : Window
{
    private readonly string _fileId;
    private readonly string _fileName;
    /// <summary>
    /// First pick of a pending comparison. It is null when no comparison is in progress.
    /// </summary>
    private VersionRow? _compareFrom;

    public VersionsWindow(string fileId, string fileName)
    {
        InitializeComponent();
        _fileId = fileId;
        _fileName = fileName;
        Title = "Historique — " + fileName;
        TitleText.Text = "Historique des versions de « " + fileName + " »";
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var versions = await App.Api.GetVersionsAsync(_fileId);
            VersionsList.ItemsSource = versions.Select(v => new VersionRow { Version = v }).ToList();
        }
        catch (ApiException ex) { ModernMessageBox.Show(this, ex.Message, "WelnoVo", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        // The handler is shared by every row's button and reads the row from Tag. Senders without
        // a VersionRow tag are ignored.
        if ((sender as FrameworkElement)?.Tag is not VersionRow row) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"v{row.Version.VersionNumber}_{_fileName}",
            Title = "Télécharger cette version",
        };
        if (dlg.ShowDialog(this) != true) return;
        // Passes the row's version id along with the file id.
        await TransferService.Instance.DownloadFileAsync(_fileId, _fileName, dlg.FileName, row.Version.Id);
    }

    private async void Compare_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not VersionRow row) return;

        if (_compareFrom is null)
        {
            _compareFrom = row;
            CompareHint.Text = $"Comparaison depuis la version {row.Version.VersionNumber} — cliquez « Comparer » sur une autre version.";
            return;
        }

        // Rows are matched by version Id, so a second click on the same version cancels the
        // comparison instead of diffing it with itself.
        if (_compareFrom.Version.Id == row.Version.Id)
        {
            _compareFrom = null;
            CompareHint.Text = "Comparaison annulée.";
            return;
        }

        // Example: picking v5 and then v2 gives older v2 and newer v5. Equal numbers keep the
        // first pick as older.
        var (older, newer) = _compareFrom.Version.VersionNumber <= row.Version.VersionNumber ? (_compareFrom, row) : (row, _compareFrom);
        // Cleared before the await, so a failed request does not leave a stale first pick.
        _compareFrom = null;
        CompareHint.Text = "Astuce : « Comparer » sur une version, puis sur une autre, pour voir les différences.";

        try
        {
            var diff = await App.Api.CompareVersionsAsync(_fileId, older.Version.Id, newer.Version.Id);
            new DiffWindow(_fileName, diff) { Owner = this }.ShowDialog();
        }
        catch (ApiException ex) { ModernMessageBox.Show(this, ex.Message, "WelnoVo", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not VersionRow row) return;
        if (ModernMessageBox.Show(this, $"Restaurer la version {row.Version.VersionNumber} ? Une nouvelle version sera créée (rien n'est perdu).", "Restaurer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await App.Api.RestoreVersionAsync(_fileId, row.Version.Id);
            // Reloading shows the new version created by the restore and updates which row is
            // current.
            await LoadAsync();
        }
        catch (ApiException ex) { ModernMessageBox.Show(this, ex.Message, "WelnoVo", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
