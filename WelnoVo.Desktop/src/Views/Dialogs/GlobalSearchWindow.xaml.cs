/*
 * Searches messages, file names, file contents and tasks from one query and shows each result
 * group under its own header, hiding headers of empty groups. The constructor queues a Loaded
 * handler that fills the author filter, reads whether Jarvis is enabled, then runs a first search
 * if the initial query is long enough. Enter, the search button and filter changes go through
 * SearchAsync, while Ctrl+Enter and the Jarvis row go through AskJarvisAsync, whose cited sources
 * become clickable chips. Opening a hit or chip either shows a file preview owned by this window
 * or navigates the owning MainWindow and closes the search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views.Dialogs;

public partial class GlobalSearchWindow : Window
{
    /// <summary>
    /// Filter_Changed can fire while the combo boxes are first filled; until this is set, after the
    /// user fetch succeeds or fails, filter changes start no search.
    /// </summary>
    private bool _ready;   // true une fois le filtre auteur rempli
    private bool _jarvisEnabled;
    /// <summary>
    /// Each SearchAsync takes the next value and applies its response only if no later search
    /// started meanwhile. E.g. search A takes 1, search B takes 2, A returns: 1 ≠ 2, so A's results
    /// are dropped and the loading bar stays visible for B.
    /// </summary>
    private int _searchGeneration; // seule la dernière recherche lancée affiche sa réponse

    public GlobalSearchWindow(string? initialQuery = null)
    {
        InitializeComponent();
        QueryBox.Text = initialQuery ?? "";

        // Filtre auteur : « Tous » + les membres actifs.
        AuthorBox.Items.Add(new ComboBoxItem { Tag = "", Content = "Tous les auteurs", IsSelected = true });
        // The steps run in this order so the Jarvis flag is known before the first search decides
        // whether to show the Jarvis row.
        Loaded += async (_, _) =>
        {
            try
            {
                var me = App.Api.CurrentUser?.Id;
                // Active users are sorted with the current user first (key 0 against 1), then by
                // display name; a failed fetch leaves only the all-authors entry.
                foreach (var u in (await App.Api.GetUsersAsync()).Where(u => u.IsActive).OrderBy(u => u.Id == me ? 0 : 1).ThenBy(u => u.DisplayName))
                    AuthorBox.Items.Add(new ComboBoxItem { Tag = u.Id, Content = u.Id == me ? "Moi" : u.DisplayName });
            }
            catch { }
            _ready = true;

            _jarvisEnabled = await App.JarvisEnabledAsync();

            QueryBox.Focus();
            // An initial query of two or more non-space characters is searched at once, the same
            // minimum that SearchAsync enforces.
            if (QueryBox.Text.Trim().Length >= 2) await SearchAsync();
        };
    }

    private void QueryBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Entrée → Jarvis explicite (pas d'auto-déclenchement, pour garder la main sur les tokens).
        if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            AskJarvisAsync();
            return;
        }
        // Plain Enter is tested after Ctrl+Enter, since an Enter with Control held would also
        // match this check.
        if (e.Key == Key.Enter) { SearchAsync(); return; }
        if (e.Key == Key.Escape) Close();
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_ready && QueryBox.Text.Trim().Length >= 2) await SearchAsync();
    }

    private async Task SearchAsync()
    {
        var q = QueryBox.Text.Trim();
        if (q.Length < 2) return;
        // An item without a string tag falls back to "all"; the author entry with an empty tag
        // becomes null below, meaning no author filter.
        var type = (TypeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";
        var authorId = (AuthorBox.SelectedItem as ComboBoxItem)?.Tag as string;

        HintText.Visibility = EmptyText.Visibility = Visibility.Collapsed;
        LoadingBar.Visibility = Visibility.Visible;
        // Taken before the await so that any search started while this request is pending
        // supersedes it.
        var generation = ++_searchGeneration;
        try
        {
            var res = await App.Api.GlobalSearchAsync(q, type, string.IsNullOrEmpty(authorId) ? null : authorId);
            if (generation != _searchGeneration) return;
            // A null message list is treated as empty so the header and empty-state checks below
            // can count it.
            var messages = res.Messages ?? new List<GlobalSearchMessageHit>();
            MessagesList.ItemsSource = messages.Select(m => new MessageHitRow { Dto = m }).ToList();
            NamesList.ItemsSource = res.Names.Select(n => new NameHitRow { Dto = n }).ToList();
            ContentsList.ItemsSource = res.Contents;
            TasksList.ItemsSource = res.Tasks;
            MessagesHeader.Visibility = messages.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            NamesHeader.Visibility = res.Names.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ContentsHeader.Visibility = res.Contents.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            TasksHeader.Visibility = res.Tasks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            var empty = res.Names.Count == 0 && res.Contents.Count == 0 && res.Tasks.Count == 0 && messages.Count == 0;
            // With LooksLikeQuestion this decides the Jarvis row: "devis client" has two words and
            // no '?', so the row appears only when nothing is found; "où est le devis" has four
            // words, so it is offered whenever Jarvis is enabled.
            EmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;

            // Jarvis : proposé sur une question explicite, ou quand la recherche ne trouve rien.
            JarvisRow.Visibility = _jarvisEnabled && (LooksLikeQuestion(q) || empty) ? Visibility.Visible : Visibility.Collapsed;
            // Any Jarvis answer from an earlier query is hidden; only the row offering to ask is
            // shown.
            JarvisAnswer.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) { ModernMessageBox.Show(this, ex is ApiException a ? a.Message : "Recherche impossible.", "Recherche globale", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { if (generation == _searchGeneration) LoadingBar.Visibility = Visibility.Collapsed; }
    }

    /// <summary>Sur une question (« ? » ou phrase longue), Jarvis est proposé d'office, sans Ctrl+Entrée.</summary>
    private static bool LooksLikeQuestion(string q) => q.EndsWith('?') || q.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 3;

    private async void JarvisRow_Click(object sender, MouseButtonEventArgs e) => await AskJarvisAsync();

    /// <summary>Lance Jarvis sur la requête. Il peut citer des sources — affichées en chips cliquables
    /// qui ouvrent la cible.</summary>
    private async Task AskJarvisAsync()
    {
        var q = QueryBox.Text.Trim();
        // Does nothing when Jarvis is disabled, so Ctrl+Enter and the row click are inert then;
        // the two-character minimum matches SearchAsync.
        if (q.Length < 2 || !_jarvisEnabled) return;

        HintText.Visibility = EmptyText.Visibility = Visibility.Collapsed;
        // Both the row and the answer area are forced visible, since a search may have collapsed
        // them.
        JarvisRow.Visibility = JarvisAnswer.Visibility = Visibility.Visible;
        // Chips from a previous answer are removed before the new ones are added.
        JarvisChips.Children.Clear();
        JarvisText.Text = "Jarvis cherche…";
        LoadingBar.Visibility = Visibility.Visible;
        try
        {
            var result = await App.Api.JarvisSearchAsync(q);
            JarvisText.Text = result.Answer;
            foreach (var r in result.Refs)
            {
                // Each cited source gets a glyph by its Kind; any kind other than folder, task or
                // message gets the last one.
                var glyph = r.Kind switch { "folder" => "\uE8B7", "task" => "\uE9D5", "message" => "\uE8BD", _ => "\uE8A5" };
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new TextBlock { Text = glyph, Style = (Style)FindResource("Glyph"), FontSize = 13, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(new TextBlock { Text = r.Title, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis });
                var chip = new Button
                {
                    Content = row, Style = (Style)FindResource("SecondaryButton"),
                    Margin = new Thickness(0, 0, 6, 6), MinHeight = 28, Padding = new Thickness(10, 0, 12, 0),
                    Tag = r
                };
                // The reference itself is stored in Tag, which RefChip_Click reads back to decide
                // what to open.
                chip.Click += RefChip_Click;
                JarvisChips.Children.Add(chip);
            }
        }
        catch (Exception ex)
        {
            // An API error shows its own message in place of the answer; any other exception shows
            // a generic unavailability text.
            JarvisText.Text = ex is ApiException a ? a.Message : "Jarvis est indisponible.";
        }
        finally { LoadingBar.Visibility = Visibility.Collapsed; }
    }

    /// <summary>Ouvre la source d'une citation Jarvis (aperçu fichier, tâche, message, dossier).</summary>
    private void RefChip_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not JarvisRef r) return;
        switch (r.Kind)
        {
            // A file opens a preview owned by this window and keeps the search open; the other
            // cases navigate the main window and close the search.
            case "file": new PreviewWindow(r.Id, r.Title) { Owner = this }.Show(); break;
            case "task": (Owner as MainWindow)?.NavigateToTask(r.Id); Close(); break;
            // A message without a channel id does nothing and the search stays open.
            case "message": if (r.ChannelId != null) { (Owner as MainWindow)?.NavigateToChannel(r.ChannelId); Close(); } break;
            // Folders and any unknown kind go to the files section rather than to a specific item.
            default: (Owner as MainWindow)?.NavigateToSection("files"); Close(); break;
        }
    }

    private void NameHit_Click(object sender, MouseButtonEventArgs e)
    {
        // Single clicks are ignored; only a double-click acts on a hit.
        if (e.ClickCount < 2 || (sender as FrameworkElement)?.Tag is not NameHitRow r) return;
        // Name hits of any type other than file do nothing.
        if (r.Dto.Type == "file") new PreviewWindow(r.Dto.Id, r.Dto.Name) { Owner = this }.Show();
    }

    private void ContentHit_Click(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount < 2 || (sender as FrameworkElement)?.Tag is not GlobalSearchContentHit r) return;
        new PreviewWindow(r.FileId, r.Name) { Owner = this }.Show();
    }

    private void TaskHit_Click(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount < 2 || (sender as FrameworkElement)?.Tag is not GlobalSearchTaskHit r) return;
        (Owner as MainWindow)?.NavigateToTask(r.TaskId);
        Close();
    }

    private void MessageHit_Click(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount < 2 || (sender as FrameworkElement)?.Tag is not MessageHitRow r) return;
        (Owner as MainWindow)?.NavigateToChannel(r.Dto.ChannelId);
        Close();
    }
}
