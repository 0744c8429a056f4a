/*
 * Shows the user's notifications and reloads the whole list when the control loads, when the
 * unread-only filter changes, when any realtime notification arrives, and after an item is marked
 * read. Marking read always calls the API first, then updates the main window's unread counter,
 * then reloads. A double-click reads a channel or task id from the notification's JSON payload,
 * marks the item read if it is unread, and opens that destination.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Views.Dialogs;

namespace WelnoVo.Desktop.Views;

public partial class NotificationsView : UserControl
{
    public NotificationsView()
    {
        InitializeComponent();
        // The list is fetched again every time the control is loaded, not only the first time.
        Loaded += async (_, _) => await LoadAsync();
        // LoadAsync touches UI controls, so it is run through the Dispatcher. Any incoming
        // notification causes a full refetch rather than inserting the single item.
        App.Realtime.NotificationReceived += _ => Dispatcher.Invoke(LoadAsync);
    }

    private async Task LoadAsync()
    {
        try
        {
            // IsChecked is a nullable bool, so only an explicit true filters; null or
            // indeterminate fetches everything.
            var unreadOnly = UnreadOnlyBox.IsChecked == true;
            var list = await App.Api.GetNotificationsAsync(unreadOnly);
            // Each DTO is wrapped in a NotificationRow so the list can bind IsUnread. A fresh list
            // replaces ItemsSource on every load.
            List.ItemsSource = list.Select(n => new NotificationRow { Dto = n }).ToList();
            EmptyText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Signalé seulement à l'écran : un rechargement en arrière-plan reste muet.
            if (IsVisible) Warn(ex is ApiException ae ? ae.Message : "Impossible de charger les notifications.");
        }
    }

    private async void UnreadOnly_Changed(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void MarkAll_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The local unread counter is reset only after the server call succeeds, and the
            // reload then clears the unread state of the rows.
            await App.Api.MarkAllNotificationsReadAsync();
            (Window.GetWindow(this)?.DataContext as MainViewModel)?.ResetNotificationsUnread();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Warn(ex is ApiException ae ? ae.Message : "Impossible de tout marquer comme lu.");
        }
    }

    private void Warn(string message)
        => ModernMessageBox.Show(Window.GetWindow(this), message, "Notifications", MessageBoxButton.OK, MessageBoxImage.Warning);

    // Double-clic = ouvrir la destination (canal / tâche) et marquer lu
    private async void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks that don't land on a selected row are ignored.
        if (List.SelectedItem is not NotificationRow row) return;
        var payload = row.Dto.Payload;
        // The payload must be a JSON object; a missing payload or any other JSON kind stops here.
        if (payload is not { ValueKind: System.Text.Json.JsonValueKind.Object }) return;
        string? channelId = payload.Value.TryGetProperty("channelId", out var c) ? c.GetString() : null;
        string? taskId = payload.Value.TryGetProperty("taskId", out var t) ? t.GetString() : null;
        // With neither id there is nowhere to go, so the item is not marked read either.
        if (string.IsNullOrEmpty(channelId) && string.IsNullOrEmpty(taskId)) return;

        // Failures to mark read are swallowed so that navigation still happens; on success the
        // counter drops by exactly one.
        if (row.IsUnread)
        {
            try
            {
                await App.Api.MarkNotificationReadAsync(row.Dto.Id);
                (Window.GetWindow(this)?.DataContext as MainViewModel)?.MarkNotificationsSeen(1);
            }
            catch { }
        }
        // A channel takes precedence when both ids are present. Otherwise the check above
        // guarantees taskId is non-empty.
        if (!string.IsNullOrEmpty(channelId)) (Window.GetWindow(this) as MainWindow)?.NavigateToChannel(channelId);
        else (Window.GetWindow(this) as MainWindow)?.NavigateToTask(taskId!);
    }

    private async void MarkOne_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries its row; any other sender or Tag is ignored.
        if ((sender as Button)?.Tag is not NotificationRow row) return;
        try
        {
            await App.Api.MarkNotificationReadAsync(row.Dto.Id);
            (Window.GetWindow(this)?.DataContext as MainViewModel)?.MarkNotificationsSeen(1);
            // The list is reloaded so the row loses its unread state. Errors are silent.
            await LoadAsync();
        }
        catch { }
    }
}

/// <summary>Ligne de la liste : non lue tant que ReadAt est vide.</summary>
public sealed class NotificationRow
{
    public required NotificationDto Dto { get; init; }
    /// <summary>
    /// A notification counts as unread exactly while ReadAt is null.
    /// </summary>
    public bool IsUnread => Dto.ReadAt is null;
}
