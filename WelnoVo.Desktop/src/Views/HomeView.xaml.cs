/*
 * Fills the home dashboard with a greeting, today's date, unread counters, tasks grouped by due
 * date, unread mentions and recent files, all from one GetDashboardAsync call. LoadAsync runs when
 * the view loads, on each 60-second tick while visible, and when realtime task changes arrive.
 * Click handlers navigate through the hosting MainWindow or open editor, preview or comment
 * windows. A mention click marks the notification read and then reloads.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Started on Loaded and stopped on Unloaded, so a detached view does not poll.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(60) };

    // Extensions ouvertes dans l'éditeur intégré.
    internal static readonly HashSet<string> EditorExtensions = new()
        { "txt", "md", "markdown", "csv", "json", "xml", "html", "css", "js", "docx", "xlsx" };

    public HomeView()
    {
        InitializeComponent();

        // The timer starts before the first load, so the next refresh comes 60 s later.
        Loaded += async (_, _) =>
        {
            _timer.Start();
            await LoadAsync();
        };
        Unloaded += (_, _) => _timer.Stop();
        _timer.Tick += async (_, _) =>
        {
            // Ticks while hidden do nothing.
            if (IsVisible) await LoadAsync();
        };

        // The reload is posted to the dispatcher so controls are touched on their own thread, and
        // IsVisible is checked there.
        App.Realtime.TasksChanged += e =>
            Dispatcher.BeginInvoke(() => { if (IsVisible) _ = LoadAsync(); });
    }

    private Window? Owner => Window.GetWindow(this);
    /// <summary>
    /// Null when not hosted in a MainWindow, which makes navigation calls do nothing.
    /// </summary>
    private MainWindow? Main => Owner as MainWindow;

    /// <summary>Salutation selon l'heure de la journée.</summary>
    private static string GreetingText()
    {
        // Hours 5–11 give morning, 12–17 afternoon, 18–23 evening and 0–4 night.
        int h = DateTime.Now.Hour;
        if (h >= 5 && h < 12) return "Bonjour";
        if (h >= 12 && h < 18) return "Bon après-midi";
        return h >= 18 ? "Bonsoir" : "Bonne nuit";
    }

    /// <summary>Charge le tableau de bord — une seule requête réseau.</summary>
    public async Task LoadAsync()
    {
        // Takes the first word of the display name; a missing or blank name gives "" and no comma.
        string firstName =
            (App.Api.CurrentUser?.DisplayName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() ?? "";
        Greeting.Text = GreetingText() + (firstName == "" ? "" : ", " + firstName);
        var culture = CultureInfo.GetCultureInfo("fr-FR");
        string rawDate = DateTime.Now.ToString("dddd d MMMM", culture);
        // French day names are lowercase, so only the first letter is uppercased.
        DateText.Text = char.ToUpper(rawDate[0], culture) + rawDate[1..];

        Loading.Visibility = Visibility.Visible;
        try
        {
            var overview = await App.Api.GetDashboardAsync();
            // A successful fetch clears any earlier error.
            ErrorText.Visibility = Visibility.Collapsed;

            ChatCount.Text = overview.Unread.Chat.ToString();
            TasksCount.Text = overview.Unread.Tasks.ToString();
            FilesCount.Text = overview.Unread.Files.ToString();
            // Only one counter is "hot", by priority chat, then tasks, then files: with chat 0,
            // tasks 2 and files 5, only tasks is hot.
            ChatCounter.Tag = overview.Unread.Chat > 0 ? "hot" : "cold";
            TasksCounter.Tag = overview.Unread.Chat == 0 && overview.Unread.Tasks > 0 ? "hot" : "cold";
            FilesCounter.Tag = overview.Unread.Chat == 0 && overview.Unread.Tasks == 0 && overview.Unread.Files > 0 ? "hot" : "cold";

            // Tâches par échéance ; vide = aucune tâche.
            Fill(OverdueHead, OverdueList, overview.Tasks.Overdue, late: true);
            Fill(TodayHead, TodayList, overview.Tasks.Today);
            Fill(UpcomingHead, UpcomingList, overview.Tasks.Upcoming);
            // NoDue may be null, in which case it is shown as an empty group.
            Fill(NoDueHead, NoDueList, overview.Tasks.NoDue ?? []);
            int tasksTotal = overview.Tasks.Overdue.Count + overview.Tasks.Today.Count
                             + overview.Tasks.Upcoming.Count + (overview.Tasks.NoDue?.Count ?? 0);
            TasksEmpty.Visibility = tasksTotal == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Mentions non lues — clic : marque lu + ouvre la cible.
            MentionsList.ItemsSource = overview.Mentions.Select(n => new HomeMentionRow { Dto = n }).ToList();
            MentionsCount.Text = overview.Mentions.Count.ToString();
            MentionsEmpty.Visibility = overview.Mentions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Fichiers récemment modifiés — bureau.
            FilesList.ItemsSource = overview.RecentFiles.Select(f => new HomeFileRow { Dto = f }).ToList();
            FilesEmpty.Visibility = overview.RecentFiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (ApiException ex)
        {
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
        catch
        {
            // Réseau / décodage : on garde les données affichées.
        }
        finally
        {
            // The spinner is hidden whatever the outcome.
            Loading.Visibility = Visibility.Collapsed;
        }
    }

    private static void Fill(TextBlock head, ItemsControl list, List<TaskDto> tasks, bool late = false)
    {
        // IsLate is true only for the overdue list.
        list.ItemsSource = tasks.Select(t => new HomeTaskRow { Dto = t, IsLate = late }).ToList();
        // A group's header is hidden when the group is empty.
        head.Visibility = tasks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Task_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is HomeTaskRow row)
            Main?.NavigateToTask(row.Dto.Id);
    }

    private void File_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not HomeFileRow row) return;
        var f = row.Dto;
        // Extension without its dot and lowercased, matching the EditorExtensions entries; a
        // native preview wins even for editor extensions.
        string ext = Path.GetExtension(f.Name).TrimStart('.').ToLowerInvariant();
        if (!Dialogs.PreviewWindow.IsNativePreview(f.Name) && EditorExtensions.Contains(ext))
            new EditorWindow(f.Id, f.Name, false) { Owner = Owner }.Show();
        else
            new Dialogs.PreviewWindow(f.Id, f.Name) { Owner = Owner }.Show();
    }

    private async void Mention_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not HomeMentionRow row) return;
        // A failed mark-read is ignored so navigation still happens.
        try { await App.Api.MarkNotificationReadAsync(row.Dto.Id); } catch { }

        var payload = row.Dto.Payload;
        // Keys are tried in order channelId, taskId, fileId, and the first one holding a string
        // wins.
        if (payload is { ValueKind: JsonValueKind.Object } p)
        {
            if (p.TryGetProperty("channelId", out var cid) && cid.GetString() is { } channelId)
                Main?.NavigateToChannel(channelId);
            else if (p.TryGetProperty("taskId", out var tid) && tid.GetString() is { } taskId)
                Main?.NavigateToTask(taskId);
            else if (p.TryGetProperty("fileId", out var fid) && fid.GetString() is { } fileId)
            {
                string fname = row.Dto.Title;
                // The file name is taken between the first « and the last »: a title ending in «
                // plan.docx » gives "plan.docx". Without both marks in that order, the whole title
                // is used.
                int i = fname.IndexOf('«');
                int j = fname.LastIndexOf('»');
                if (i >= 0 && j > i) fname = fname.Substring(i + 1, j - i - 1).Trim();
                new Dialogs.FileCommentsWindow(fileId, fname) { Owner = Owner }.Show();
            }
        }
        // Reloading refreshes the mention list and counters after the read.
        await LoadAsync();
    }

    private void GoChat_Click(object sender, RoutedEventArgs e) => Main?.NavigateToSection("chat");
    private void GoTasks_Click(object sender, RoutedEventArgs e) => Main?.NavigateToSection("tasks");
    private void GoFiles_Click(object sender, RoutedEventArgs e) => Main?.NavigateToSection("files");
}
