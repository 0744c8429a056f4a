using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Services;

namespace WelnoVo.Desktop.Views;

/// <summary>
/// État de la fenêtre principale : utilisateur, équipe et statuts, compteurs de la cloche
/// (notifications non lues) et de la navigation Fichiers (fichiers jamais consultés).
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private string? _displayName;

    /// <summary>
    /// NotifyPropertyChangedFor raises NotificationsBadge whenever the count changes. For example,
    /// 120 unread shows "99+".
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NotificationsBadge))]
    private int _notificationsUnread;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FilesNavLabel))]
    private int _filesUnseen;

    public ObservableCollection<TeamMember> Team { get; } = new();

    /// <summary>Vide quand tout est lu, sinon le nombre (plafonné à « 99+ »).</summary>
    public string NotificationsBadge => NotificationsUnread <= 0 ? "" : NotificationsUnread > 99 ? "99+" : NotificationsUnread.ToString();

    /// <summary>
    /// With 3 unseen this gives "Fichiers (3)".
    /// </summary>
    public string FilesNavLabel => FilesUnseen > 0 ? $"Fichiers ({FilesUnseen})" : "Fichiers";

    public async Task InitializeAsync()
    {
        // This is read once here. UpdateGreeting in MainWindow falls back to it when CurrentUser
        // is null.
        DisplayName = App.Api.CurrentUser?.DisplayName;
        // Les événements temps réel arrivent sur le thread d'interrogation.
        App.Realtime.PresenceUpdated += users => Dispatch(() => ApplyPresence(users));
        App.Realtime.NotificationReceived += e => Dispatch(() => OnNotification(e.Notification));
        App.Realtime.FilesChanged += e => Dispatch(() => _ = RefreshFilesBadgeAsync());
        // The handlers are attached before connecting, so events raised right after connection are
        // not missed.
        await App.Realtime.ConnectAsync(App.Api);

        try
        {
            // When CurrentUser is null, me is null and nobody is excluded.
            var me = App.Api.CurrentUser?.Id;
            // Cleared before refilling, so a second call does not duplicate members.
            Team.Clear();
            foreach (var u in (await App.Api.GetUsersAsync()).Where(u => u.IsActive && u.Id != me))
                Team.Add(new TeamMember { Id = u.Id, DisplayName = u.DisplayName });
        }
        catch { /* la barre d'équipe reste vide */ }
        // On failure the previous count is kept.
        try { NotificationsUnread = (await App.Api.GetNotificationsAsync(unreadOnly: true)).Count; }
        catch { }
        await RefreshFilesBadgeAsync();
    }

    /// <summary>
    /// During shutdown Application.Current can be null, and the action is then dropped.
    /// </summary>
    private static void Dispatch(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);

    private void ApplyPresence(List<PresenceUser> users)
    {
        // A member missing from the presence list is set back to "offline".
        foreach (var member in Team)
            member.Status = users.FirstOrDefault(u => u.UserId == member.Id)?.Status ?? "offline";
    }

    private void OnNotification(NotificationDto n)
    {
        // Only unread notifications raise the count, but the sound and toast play for every
        // notification.
        if (n.ReadAt is null) NotificationsUnread++;
        NotificationSounds.PlayIfEnabled();
        if (App.Settings.ToastsEnabled) WindowsToasts.Show(n.Title, n.Body ?? "", ShowNotificationsSection);
    }

    /// <summary>Clic sur un toast : la fenêtre principale revient au premier plan, sur les notifications.</summary>
    private static void ShowNotificationsSection()
    {
        if (Application.Current?.MainWindow is not MainWindow win) return;
        if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
        win.Activate();
        win.NavigateToSection("notifications");
    }

    public void ResetNotificationsUnread() => NotificationsUnread = 0;

    /// <summary>
    /// Clamped at zero, so decrements that arrive after a reset cannot make the badge negative.
    /// </summary>
    public void MarkNotificationsSeen(int count) => NotificationsUnread = Math.Max(0, NotificationsUnread - count);

    public Task MarkChatNotificationsReadAsync(string channelId) => MarkReadWhereAsync("channelId", channelId);

    public Task MarkTaskNotificationsReadAsync(string taskId) => MarkReadWhereAsync("taskId", taskId);

    /// <summary>Marque lues les notifications non lues dont la charge utile désigne cet élément.</summary>
    private async Task MarkReadWhereAsync(string key, string id)
    {
        try
        {
            var unread = await App.Api.GetNotificationsAsync(unreadOnly: true);
            // A payload value that is neither a string nor null makes GetString throw, which ends
            // the loop in the catch below.
            foreach (var n in unread.Where(n => n.Payload is { ValueKind: JsonValueKind.Object } p
                                                && p.TryGetProperty(key, out var v) && v.GetString() == id))
            {
                await App.Api.MarkNotificationReadAsync(n.Id);
                // The badge drops by one per notification marked, with no refetch of the count.
                MarkNotificationsSeen(1);
            }
        }
        catch { /* les compteurs seront recalés au prochain chargement */ }
    }

    public void DecrementFilesUnseen(int count) => FilesUnseen = Math.Max(0, FilesUnseen - count);

    public void ResetFilesUnseen() => FilesUnseen = 0;

    public async Task RefreshFilesBadgeAsync()
    {
        // A null result counts as zero unseen files.
        try { FilesUnseen = (await App.Api.GetUnseenFilesAsync())?.Count ?? 0; }
        catch { }
    }
}
