/*
 * Builds the settings screen: when the control loads it fills local preferences and account
 * details, then the Jarvis card, and for users whose role is "admin" the user list and the
 * statistics dashboard. The checkbox handlers write preferences back through SessionStore, while
 * the profile, password, Jarvis sample and user-management handlers send changes through App.Api
 * and reload the user list after a change. API failures show the ApiException message, and the
 * dashboard and Jarvis cards hide themselves when their loading fails.
 */
using System.Windows;
using System.Windows.Controls;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Services;
using WelnoVo.Desktop.Views.Dialogs;

namespace WelnoVo.Desktop.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Stays false until InitAsync has copied the saved preferences into the checkboxes, so change
    /// events raised during that filling are not written back to the settings file.
    /// </summary>
    private bool _initialized;

    public SettingsView()
    {
        InitializeComponent();
        // Loaded fires again each time the control is put back into a visual tree, so every
        // reattachment reruns InitAsync and reloads all the data.
        Loaded += async (_, _) => await InitAsync();
    }

    /// <summary>
    /// Null when the control is not hosted in a window, in which case dialogs open without an
    /// owner.
    /// </summary>
    private Window? Owner => Window.GetWindow(this);

    private async Task InitAsync()
    {
        SoundsBox.IsChecked = App.Settings.SoundsEnabled;
        ToastsBox.IsChecked = App.Settings.ToastsEnabled;
        ServerText.Text = "Connecté à : " + App.Api.BaseUrl;
        DisplayNameBox.Text = App.Api.CurrentUser?.DisplayName ?? "";
        VersionText.Text = "Version installée : " + UpdateService.CurrentVersionText;
        // Set before the first await so the toggles can save even while the network calls below
        // are still running.
        _initialized = true;
        await LoadJarvisAsync();
        // The admin calls run one after another, so the dashboard only starts loading once the
        // user list has finished or failed.
        if (App.Api.CurrentUser?.Role == "admin")
        {
            AdminCard.Visibility = Visibility.Visible;
            await LoadUsersAsync();
            await LoadDashboardAsync();
        }
    }

    private async Task LoadDashboardAsync()
    {
        try
        {
            var stats = await App.Api.GetAdminStatsAsync();
            StatFilesText.Text = stats.Counts.Files.ToString("N0");
            StatFoldersText.Text = stats.Counts.Folders.ToString("N0");
            StatTrashText.Text = stats.Counts.Trash.ToString("N0");
            StatTasksText.Text = stats.Counts.OpenTasks.ToString("N0");

            var used = stats.Storage.UsedBytes;
            var quota = stats.Storage.QuotaBytes;
            // Gives a percentage from 0 to 100: 30 GB used of a 120 GB quota gives 25, usage above
            // the quota is capped at 100, and a quota of 0 gives 0 instead of dividing by zero.
            StorageBar.Value = quota > 0 ? Math.Min(100, used * 100.0 / quota) : 0;
            var versions = $"{stats.Storage.VersionCount:N0} versions de fichiers conservées";
            StorageText.Text = quota > 0
                ? $"{Helpers.Format.Size(used)} utilisés sur {Helpers.Format.Size(quota)} · {versions}"
                : $"{Helpers.Format.Size(used)} utilisés · {versions}";

            // The divisor is at least 1, so folders that all have size 0 cannot cause a division
            // by zero; the largest folder gets a 280-wide bar, so sizes 500 and 100 give 280 and
            // 56, and no bar is narrower than 2.
            var max = stats.TopFolders.Count > 0 ? Math.Max(1, stats.TopFolders.Max(f => f.Size)) : 1;
            TopFoldersList.ItemsSource = stats.TopFolders.Select(f => new
            {
                f.Name,
                SizeLabel = Helpers.Format.Size(f.Size),
                BarWidth = Math.Max(2, 280.0 * f.Size / max),
            }).ToList();

            // Users who have never connected sort last because a missing date counts as
            // DateTimeOffset.MinValue.
            UsersSeenList.ItemsSource = stats.Users
                .OrderByDescending(u => u.LastSeenAt ?? DateTimeOffset.MinValue)
                .Select(u => new
                {
                    Name = u.DisplayName + (u.IsActive ? "" : " (désactivé)"),
                    SeenLabel = RelativeSeen(u.LastSeenAt),
                })
                .ToList();

            PurgeInfoText.Text = $"Les éléments de la corbeille sont supprimés définitivement après {stats.TrashPurgeDays} jours.";
            DashboardCard.Visibility = Visibility.Visible;
        }
        catch
        {
            // Silencieux : le tableau de bord reste simplement masqué.
        }
    }

    /// <summary>
    /// Examples: 90 minutes ago gives "il y a 1 h", 30 hours ago gives "hier", and 3 days ago gives
    /// the local date; a time in the future gives a negative span, which falls into "à l'instant".
    /// </summary>
    private static string RelativeSeen(DateTimeOffset? seen)
    {
        if (seen is null) return "jamais connecté";
        var d = DateTimeOffset.Now - seen.Value;
        if (d < TimeSpan.FromMinutes(2)) return "à l'instant";
        if (d < TimeSpan.FromHours(1)) return $"il y a {(int)d.TotalMinutes} min";
        if (d < TimeSpan.FromHours(24)) return $"il y a {(int)d.TotalHours} h";
        if (d < TimeSpan.FromDays(2)) return "hier";
        return "le " + seen.Value.LocalDateTime.ToString("dd/MM/yyyy");
    }

    private async Task LoadUsersAsync()
    {
        try
        {
            var users = await App.Api.GetUsersAsync();
            // Each user is wrapped in a UserRow so the row buttons can carry it in their Tag for
            // the reset and toggle handlers.
            UsersList.ItemsSource = users.Select(u => new UserRow { Dto = u }).ToList();
        }
        catch (Exception ex)
        {
            // Errors other than ApiException get a generic message because their text is not meant
            // for the user.
            ModernMessageBox.Show(Owner, ex is ApiException ae ? ae.Message : "Impossible de charger les utilisateurs.", "WelnoVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Sounds_Changed(object sender, RoutedEventArgs e)
    {
        if (!_initialized) return;
        App.Settings.SoundsEnabled = SoundsBox.IsChecked == true;
        SessionStore.SaveSettings(App.Settings);
    }

    private void Toasts_Changed(object sender, RoutedEventArgs e)
    {
        if (!_initialized) return;
        App.Settings.ToastsEnabled = ToastsBox.IsChecked == true;
        SessionStore.SaveSettings(App.Settings);
    }

    private async Task LoadJarvisAsync()
    {
        try
        {
            var status = await App.Api.JarvisStatusAsync();
            // When Jarvis is disabled, only admins see the card, showing the setup message with
            // the usage line and sample panel hidden.
            if (!status.Enabled)
            {
                JarvisCard.Visibility = App.Api.CurrentUser?.Role == "admin" ? Visibility.Visible : Visibility.Collapsed;
                JarvisModelsText.Text = "Jarvis n'est pas configuré : la clé OPENAI_API_KEY manque dans le .env du serveur.";
                JarvisUsageText.Visibility = JarvisSamplePanel.Visibility = Visibility.Collapsed;
                return;
            }
            JarvisCard.Visibility = Visibility.Visible;
            JarvisModelsText.Text = $"Rédaction : {status.WriteModel} · Recherche : {status.SearchModel}";
            JarvisUsageText.Text = $"{status.MonthCalls} appels ce mois · {status.MonthUsd:0.00} $ sur {status.BudgetUsd} $ de plafond";
            // The writing sample is fetched only when Jarvis is enabled, after the status line is
            // already shown.
            JarvisSampleBox.Text = await App.Api.GetJarvisSampleAsync();
        }
        catch
        {
            // Any failure, including the sample fetch, hides the whole card, even if it was made
            // visible a moment earlier.
            JarvisCard.Visibility = Visibility.Collapsed;
        }
    }

    private async void SaveJarvisSample_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await App.Api.SetJarvisSampleAsync(JarvisSampleBox.Text);
            // Saving blank text counts as clearing the sample, so the status text says so.
            JarvisSampleStatus.Text = string.IsNullOrWhiteSpace(JarvisSampleBox.Text)
                ? "Échantillon effacé."
                : "Échantillon enregistré.";
        }
        catch (Exception ex)
        {
            JarvisSampleStatus.Text = ex is ApiException api ? api.Message : "Échec de l'enregistrement.";
        }
    }

    private async void SaveDisplayName_Click(object sender, RoutedEventArgs e)
    {
        var name = DisplayNameBox.Text.Trim();
        // A blank name is ignored without any message.
        if (name.Length == 0) return;
        try
        {
            await App.Api.UpdateMeAsync(new { displayName = name });
            ModernMessageBox.Show(Owner, "Nom d'affichage mis à jour.", "WelnoVo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (ApiException ex)
        {
            ModernMessageBox.Show(Owner, ex.Message, "WelnoVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Both password boxes are cleared only on success, so after a rejection the user can
            // correct the input and retry.
            await App.Api.UpdateMeAsync(new { currentPassword = CurrentPasswordBox.Password, newPassword = NewPasswordBox.Password });
            CurrentPasswordBox.Clear();
            NewPasswordBox.Clear();
            ModernMessageBox.Show(Owner, "Mot de passe modifié.", "WelnoVo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (ApiException ex)
        {
            ModernMessageBox.Show(Owner, ex.Message, "WelnoVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button prevents a second check from starting while this one runs; finally
        // turns it back on whatever the outcome.
        CheckUpdateButton.IsEnabled = false;
        UpdateStatusText.Text = "Vérification en cours…";
        UpdateProgress.Visibility = Visibility.Collapsed;
        try
        {
            // The callbacks update the status and progress bar during the check, a null progress
            // hides the bar, and the returned string becomes the final status.
            UpdateStatusText.Text = await UpdateService.CheckInteractiveAsync(Owner,
                status => UpdateStatusText.Text = status,
                progress =>
                {
                    if (progress is null) UpdateProgress.Visibility = Visibility.Collapsed;
                    else { UpdateProgress.Visibility = Visibility.Visible; UpdateProgress.Value = progress.Value; }
                });
        }
        catch (ApiException ex)
        {
            UpdateStatusText.Text = "Échec : " + ex.Message;
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = "Impossible de vérifier les mises à jour : " + ex.Message;
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }

    private void AdminActivity_Click(object sender, RoutedEventArgs e)
    {
        new AdminActivityWindow { Owner = Owner }.Show();
    }

    private async void ManageRoles_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the dialog closes, and the list is then reloaded because role
        // changes can affect the rows.
        new RolesAdminDialog { Owner = Owner }.ShowDialog();
        await LoadUsersAsync();
    }

    private async void NewUser_Click(object sender, RoutedEventArgs e)
    {
        // Any cancelled prompt stops the creation, and the display name defaults to the login. The
        // password minimum appears only in the prompt text and is not checked here.
        var username = InputDialog.Ask(Owner, "Nouvel utilisateur", "Identifiant de connexion :");
        if (username is null) return;
        var name = InputDialog.Ask(Owner, "Nouvel utilisateur", "Nom d'affichage :", username);
        if (name is null) return;
        var pass = InputDialog.Ask(Owner, "Nouvel utilisateur", "Mot de passe initial (8 caractères min.) :");
        if (pass is null) return;
        try
        {
            await App.Api.CreateUserAsync(username, pass, name, null);
            await LoadUsersAsync();
        }
        catch (ApiException ex)
        {
            ModernMessageBox.Show(Owner, ex.Message, "WelnoVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        // The Tag must hold the UserRow of the clicked row, otherwise the click does nothing.
        if ((sender as Button)?.Tag is not UserRow row) return;
        var pass = InputDialog.Ask(Owner, "Réinitialiser le mot de passe", $"Nouveau mot de passe pour {row.Dto.DisplayName} :");
        if (pass is null) return;
        try
        {
            await App.Api.UpdateUserAsync(row.Dto.Id, new { password = pass });
            ModernMessageBox.Show(Owner, "Mot de passe réinitialisé.", "WelnoVo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (ApiException ex)
        {
            ModernMessageBox.Show(Owner, ex.Message, "WelnoVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void ToggleActive_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not UserRow row) return;
        try
        {
            // The new state is the opposite of the loaded Dto value, so the list is reloaded to
            // pick up the result from the server.
            await App.Api.UpdateUserAsync(row.Dto.Id, new { isActive = !row.Dto.IsActive });
            await LoadUsersAsync();
        }
        catch (ApiException ex)
        {
            ModernMessageBox.Show(Owner, ex.Message, "WelnoVo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

/// <summary>Ligne de la liste des utilisateurs (administration).</summary>
public sealed class UserRow
{
    /// <summary>
    /// Holds the user data as returned by GetUsersAsync, read for the name, id and active state.
    /// </summary>
    public required PublicUser Dto { get; init; }
}
