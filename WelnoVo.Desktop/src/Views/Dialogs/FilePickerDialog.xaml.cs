/*
 * Shows either recent files or file search results for the trimmed search box text, and lets the
 * user pick one. Each keystroke restarts a 300 ms timer. A refresh runs when the window loads and
 * when the timer fires, reloading the list through App.Api. A generation counter discards replies
 * that arrive after a newer refresh has begun, so only the latest query fills the list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;

namespace WelnoVo.Desktop.Views.Dialogs;

/// Fichiers récents, ou résultats de recherche de fichiers ; valider → <see cref="SelectedFile"/>.
public partial class FilePickerDialog : Window
{
    private int _generation;
    private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };

    public FilePickRow SelectedFile =>
        FilesList.SelectedItem as FilePickRow;

    public FilePickerDialog()
    {
        InitializeComponent();
        _searchTimer.Tick += async (_, _) =>
        {
            _searchTimer.Stop();
            await RefreshAsync();
        };
        Loaded += async (_, _) => await RefreshAsync();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Stopping and then starting restarts the countdown, so a refresh runs only after 300 ms
        // without typing.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private async Task RefreshAsync()
    {
        var generation = ++_generation;
        var query = SearchBox.Text.Trim();
        List<FilePickRow> rows;
        try
        {
            // Empty text lists recent files. Otherwise only search results whose Type is "file"
            // are kept, and a result with no size shows "?".
            if (query.Length == 0)
                rows = (await App.Api.GetRecentFilesAsync())
                    .Select(f => new FilePickRow
                    {
                        Id = f.Id,
                        Name = f.Name,
                        SubLabel = $"{Format.Size(f.Size)} · modifié le {Format.Date(f.UpdatedAt)}",
                    }).ToList();
            else
                rows = (await App.Api.SearchAsync(query))
                    .Where(r => r.Type == "file")
                    .Select(r => new FilePickRow
                    {
                        Id = r.Id,
                        Name = r.Name,
                        SubLabel = $"{(r.Size is long size ? Format.Size(size) : "?")} · modifié le {Format.Date(r.UpdatedAt)}",
                    }).ToList();
        }
        catch (ApiException)
        {
            // An API error leaves an empty list, which shows the empty hint.
            rows = [];
        }

        // If typing "ab" starts refresh 1 and "abc" starts refresh 2, a late reply to refresh 1
        // sees 1 != 2 and is dropped.
        if (generation != _generation) return;
        FilesList.ItemsSource = rows;
        EmptyHint.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Preselecting the first row lets OK or a double-click accept without a first click.
        if (rows.Count > 0) FilesList.SelectedIndex = 0;
    }

    private void FilesList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (SelectedFile is not null) DialogResult = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedFile is not null) DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
