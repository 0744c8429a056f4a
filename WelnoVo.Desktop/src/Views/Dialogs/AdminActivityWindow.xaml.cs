/*
 * Admin view of the global activity log. The constructor seeds the user and action filters with an
 * "all" entry, then on Loaded fetches users, sets _ready and runs the first load. Filter changes
 * go through a 250 ms debounce timer, and Enter in the search box loads at once. Both paths call
 * LoadAsync, which reads the controls through Filters and rebinds the list. The action filter is
 * filled from the first server response, and export re-reads the same filters and writes the
 * server's CSV bytes to the chosen file.
 */
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>Ligne du journal global formatée pour l'affichage.</summary>
public sealed class AdminActivityRow
{
    public required AdminActivityEntryDto Dto { get; init; }
    public string DateLabel => Format.Date(Dto.CreatedAt);
    public string User => Dto.UserName ?? "—";
    public string Label => Dto.Label;
    public string Entity => Dto.EntityName ?? "";

    /// <summary>Action, suivie du détail JSON brut s'il y en a un.</summary>
    public string DetailsText
    {
        get
        {
            // The detail is appended only for a JSON object with at least one property; null,
            // arrays, scalars and {} leave just the action code.
            if (Dto.Details is { ValueKind: System.Text.Json.JsonValueKind.Object } d
                && d.EnumerateObject().Any())
            {
                return $"{Dto.Action} · {d.GetRawText()}";
            }
            return Dto.Action;
        }
    }
}

/// <summary>Journal d'activité global (admin) : filtres + export CSV.</summary>
public partial class AdminActivityWindow : Window
{
    /// <summary>
    /// Gate for LoadAsync and Debounced: false until the user list has been tried, and during
    /// Clear_Click so that resetting each control does not queue loads.
    /// </summary>
    private bool _ready;
    private DispatcherTimer? _debounce;

    public AdminActivityWindow()
    {
        InitializeComponent();
        UserBox.Items.Add(new ComboBoxItem { Tag = "", Content = "Tous les utilisateurs", IsSelected = true });
        FamilyBox.Items.Add(new ComboBoxItem { Tag = "", Content = "Toutes les actions", IsSelected = true });
        Loaded += async (_, _) =>
        {
            try
            {
                // If this fails, only the "all users" entry remains, but the first load still
                // runs.
                var users = await App.Api.GetUsersAsync();
                foreach (var u in users.OrderBy(u => u.DisplayName))
                    UserBox.Items.Add(new ComboBoxItem { Tag = u.Id, Content = u.DisplayName + (u.IsActive ? "" : " (désactivé)") });
            }
            catch { /* filtre utilisateur non disponible : non bloquant */ }
            _ready = true;
            await LoadAsync();
        };
    }

    /// <summary>
    /// Empty tags (the "all" items) and blank search text become null, so the API gets no filter
    /// for them.
    /// </summary>
    private (string? userId, string? family, DateTimeOffset? from, DateTimeOffset? to, string? q) Filters()
    {
        var userId = (UserBox.SelectedItem as ComboBoxItem)?.Tag as string;
        var family = (FamilyBox.SelectedItem as ComboBoxItem)?.Tag as string;
        DateTimeOffset? from = FromPicker.SelectedDate is { } f ? new DateTimeOffset(f.Date) : null;
        // The end date is inclusive: a picked day becomes the last tick before the next midnight,
        // so the whole day matches; both bounds take the machine's local offset.
        DateTimeOffset? to = ToPicker.SelectedDate is { } t ? new DateTimeOffset(t.Date.AddDays(1).AddTicks(-1)) : null;
        return (string.IsNullOrEmpty(userId) ? null : userId, string.IsNullOrEmpty(family) ? null : family, from, to,
                string.IsNullOrWhiteSpace(QueryBox.Text) ? null : QueryBox.Text.Trim());
    }

    private async Task LoadAsync()
    {
        if (!_ready) return;
        Loading.Visibility = Visibility.Visible;
        try
        {
            var (userId, family, from, to, q) = Filters();
            var result = await App.Api.GetAdminActivityAsync(userId, family, from, to, q);

            // Sélecteur d'actions du serveur, rempli une seule fois avec les familles renvoyées.
            if (FamilyBox.Items.Count == 1 && result.Families is not null)
            {
                foreach (var (id, labelFr) in result.Families.OrderBy(k => k.Value))
                    FamilyBox.Items.Add(new ComboBoxItem { Tag = id, Content = labelFr });
            }
            List.ItemsSource = result.Entries.Select(e => new AdminActivityRow { Dto = e }).ToList();
            EmptyText.Visibility = result.Entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // At 500 or more entries the text suggests narrowing the filters or exporting instead
            // of giving a count; otherwise it shows "1 entrée" or "N entrées".
            CountText.Text = result.Entries.Count >= 500
                ? "500 entrées affichées (les plus récentes) : affinez les filtres ou exportez en CSV."
                : $"{result.Entries.Count} entrée{(result.Entries.Count > 1 ? "s" : "")}";
        }
        catch (ApiException ex)
        {
            Warn(ex.Message);
        }
        catch (Exception ex)
        {
            Warn("Chargement impossible : " + ex.Message);
        }
        finally { Loading.Visibility = Visibility.Collapsed; }
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e) => Debounced();

    private void QueryBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; _ = LoadAsync(); }
    }

    private void Debounced()
    {
        if (!_ready) return;
        // Each change restarts the one timer, so a burst of quick changes triggers a single load
        // after 250 ms of quiet; removing the handler before adding it keeps it attached once.
        _debounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _debounce.Stop();
        _debounce.Tick -= DebounceTick;
        _debounce.Tick += DebounceTick;
        _debounce.Start();
    }

    private async void DebounceTick(object? sender, EventArgs e)
    {
        // Stopping here makes the timer fire once per burst instead of every 250 ms.
        _debounce?.Stop();
        await LoadAsync();
    }

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        _ready = false;
        // Index 0 is the "all" item added in the constructor.
        UserBox.SelectedIndex = 0;
        FamilyBox.SelectedIndex = 0;
        FromPicker.SelectedDate = null;
        ToPicker.SelectedDate = null;
        QueryBox.Text = "";
        _ready = true;
        await LoadAsync();
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        // Exporte le résultat FILTRÉ courant : fidèle à l'affichage.
        var dialog = new SaveFileDialog
        {
            Title = "Exporter le journal d'activité",
            Filter = "Fichier CSV (*.csv)|*.csv",
            FileName = $"journal-{DateTime.Now:yyyy-MM-dd}.csv"
        };
        // Cancelling the dialog exports nothing.
        if (dialog.ShowDialog(this) != true) return;

        // The button stays disabled through the download and the write, so a second click cannot
        // start a parallel export.
        ExportButton.IsEnabled = false;
        try
        {
            // Filters are read again at click time rather than taken from the last load.
            var (userId, family, from, to, q) = Filters();
            var bytes = await App.Api.DownloadAdminActivityCsvAsync(userId, family, from, to, q);
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            ModernMessageBox.Show(this, $"Journal exporté : {dialog.FileName}", "Exporter CSV",
                icon: MessageBoxImage.Information);
        }
        catch (ApiException ex)
        {
            Warn(ex.Message);
        }
        catch (Exception ex)
        {
            Warn("Export impossible : " + ex.Message);
        }
        finally { ExportButton.IsEnabled = true; }
    }

    private void Warn(string message)
        => ModernMessageBox.Show(this, message, "Journal d'activité",
            icon: MessageBoxImage.Warning);
}
