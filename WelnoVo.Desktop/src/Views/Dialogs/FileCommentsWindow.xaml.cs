/*
 * Dialog code-behind for one file's comment threads: it loads the threads from `App.Api`, filters
 * and summarizes them for display, and sends new comments, replies, resolutions and deletions.
 * After each successful change it sets `Changed` and reloads the full list from the server. A
 * second flow runs as the user types: the text box offers an `@` mention popup filled from a user
 * list fetched once when the window loads. Keyboard handling gives the open popup first claim on
 * navigation keys, and Ctrl+Enter sends otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>Fil de commentaires d'un fichier (chat) : mentions, réponses, résolution.</summary>
public partial class FileCommentsWindow : Window
{
    private readonly string _fileId;
    private bool _showResolved;
    /// <summary>
    /// Holds every thread from the last load, resolved ones included, and `Render` filters it again
    /// whenever the toggle flips.
    /// </summary>
    private List<CommentThreadVM> _threads = new();
    /// <summary>
    /// Mention candidates: only active users other than the signed-in one.
    /// </summary>
    private List<PublicUser> _users = new();

    /// <summary>True si le fil a changé (un commentaire ajouté/supprimé/résolu).</summary>
    public bool Changed { get; private set; }

    public FileCommentsWindow(string fileId, string fileName)
    {
        InitializeComponent();
        _fileId = fileId;
        Title = "Commentaires — " + fileName;
        HeaderText.Text = fileName;
        Loaded += async (_, _) =>
        {
            // If fetching users fails, the list stays empty, so the mention popup never opens, but
            // the comments still load.
            try { _users = (await App.Api.GetUsersAsync()).Where(u => u.IsActive && u.Id != App.Api.CurrentUser?.Id).ToList(); }
            catch { }
            await LoadAsync();
            NewBox.Focus();
        };
    }

    private async Task LoadAsync()
    {
        Loading.Visibility = Visibility.Visible;
        try
        {
            var list = await App.Api.GetDocCommentsAsync(_fileId);
            // Each load replaces the whole list, so no view model outlives a reload.
            _threads = list.Select(c => new CommentThreadVM { Dto = c }).ToList();
            Render();
        }
        catch (ApiException ex) { Warn(ex.Message); }
        finally { Loading.Visibility = Visibility.Collapsed; }
    }

    private void Render()
    {
        var visible = _threads.Where(t => _showResolved || !t.IsResolved).ToList();
        ThreadsList.ItemsSource = visible;
        EmptyText.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty message depends on whether there are no threads at all or only resolved ones
        // that are currently hidden.
        EmptyText.Text = _threads.Count == 0 ? "Aucun commentaire. Écrivez le premier." : "Aucun commentaire ouvert.";
        var resolvedCount = _threads.Count(t => t.IsResolved);
        ResolvedToggle.Visibility = resolvedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        ResolvedToggle.Content = _showResolved ? "Masquer les résolus" : $"Résolus ({resolvedCount})";
        var open = _threads.Count - resolvedCount;
        // Pluralizes both counts: 3 threads with 1 resolved gives "3 fils · 2 ouverts", while 1
        // thread with 1 resolved gives "1 fil · 0 ouvert".
        SubText.Text = _threads.Count == 0 ? "Commentaires du fichier" : $"{_threads.Count} fil{(_threads.Count > 1 ? "s" : "")} · {open} ouvert{(open > 1 ? "s" : "")}";
    }

    private void ToggleResolved_Click(object sender, RoutedEventArgs e)
    {
        _showResolved = !_showResolved;
        Render();
    }

    private async void Send_Click(object sender, RoutedEventArgs e) => await SendAsync();

    private async Task SendAsync()
    {
        var content = NewBox.Text.Trim();
        // Whitespace-only input is dropped without a call, and the box keeps its text.
        if (content.Length == 0) return;
        try
        {
            await App.Api.AddDocCommentAsync(_fileId, content);
            // The box is cleared only after the server accepts the comment, so a failed send keeps
            // the draft.
            NewBox.Text = "";
            Changed = true;
            await LoadAsync();
        }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    private async void Reply_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not CommentThreadVM t) return;
        var reply = InputDialog.Ask(this, "Répondre au commentaire", "Votre réponse :", "", multiline: true);
        if (string.IsNullOrWhiteSpace(reply)) return;
        try
        {
            // The reply goes to the same file, with the thread's `Dto.Id` as the last argument and
            // `null` before it.
            await App.Api.AddDocCommentAsync(_fileId, reply.Trim(), null, t.Dto.Id);
            Changed = true;
            await LoadAsync();
        }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    private async void Resolve_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not CommentThreadVM t) return;
        try
        {
            await App.Api.ResolveDocCommentAsync(_fileId, t.Dto.Id);
            Changed = true;
            await LoadAsync();
        }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not CommentThreadVM t) return;
        // The server call runs only if the user answers Yes.
        if (ModernMessageBox.Show(this, "Supprimer ce commentaire et ses réponses ?", "Supprimer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await App.Api.DeleteDocCommentAsync(_fileId, t.Dto.Id);
            Changed = true;
            await LoadAsync();
        }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    /// <summary>Envoi avec Ctrl+Entrée ; navigation dans le popup de mentions.</summary>
    private async void NewBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While the popup is open it takes Up, Down, Enter, Tab and Escape, so Ctrl+Enter then
        // inserts a mention instead of sending.
        if (MentionPopup.IsOpen)
        {
            switch (e.Key)
            {
                case Key.Down:
                    // Clamped to the last item; Up is clamped to 0.
                    MentionList.SelectedIndex = Math.Min(MentionList.Items.Count - 1, MentionList.SelectedIndex + 1);
                    e.Handled = true; return;
                case Key.Up:
                    MentionList.SelectedIndex = Math.Max(0, MentionList.SelectedIndex - 1);
                    e.Handled = true; return;
                case Key.Enter or Key.Tab:
                    InsertMention(); e.Handled = true; return;
                case Key.Escape:
                    MentionPopup.IsOpen = false; e.Handled = true; return;
            }
        }
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            await SendAsync();
        }
    }

    /// <summary>«@mot» en cours avant le curseur : (position du @, mot tapé). Null sinon.</summary>
    private (int at, string word)? CurrentMentionWord()
    {
        var text = NewBox.Text;
        // Clamps the caret so the backward scan never reads past the end of the text.
        var caret = Math.Min(NewBox.CaretIndex, text.Length);
        var ws = caret;
        while (ws > 0 && !char.IsWhiteSpace(text[ws - 1])) ws--;
        // Returns null when the caret directly follows whitespace or the text start, or when the
        // word does not begin with `@`. For "hi @Jo" with the caret at 6, the scan stops at 3 and
        // yields (3, "Jo").
        if (ws >= caret || text[ws] != '@') return null;
        return (ws, text.Substring(ws + 1, caret - ws - 1));
    }

    private void UpdateMentionPopup()
    {
        var mw = CurrentMentionWord();
        if (mw is null || _users.Count == 0) { MentionPopup.IsOpen = false; return; }
        var word = mw.Value.word;
        // A bare `@` matches every user; otherwise the match is a case-insensitive substring of
        // the display name, sorted by that name.
        var filtered = _users.Where(u => word.Length == 0 || u.DisplayName.Contains(word, StringComparison.CurrentCultureIgnoreCase))
                             .OrderBy(u => u.DisplayName).ToList();
        if (filtered.Count == 0) { MentionPopup.IsOpen = false; return; }
        MentionList.ItemsSource = filtered;
        // Preselects the first match so that Enter or Tab inserts it at once.
        MentionList.SelectedIndex = 0;
        MentionPopup.IsOpen = true;
    }

    private void NewBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateMentionPopup();

    private void InsertMention()
    {
        if (MentionList.SelectedItem is not PublicUser user || CurrentMentionWord() is not { } mw)
        {
            MentionPopup.IsOpen = false; return;
        }
        var text = NewBox.Text;
        var caret = Math.Min(NewBox.CaretIndex, text.Length);
        var insertion = "@" + user.DisplayName + " ";
        // Replaces the text from the `@` up to the caret and keeps the rest. "hi @Jo rest" with
        // the caret at 6 and user "Joanne" becomes "hi @Joanne  rest", with the caret at 11.
        NewBox.Text = text[..mw.at] + insertion + text[caret..];
        NewBox.CaretIndex = mw.at + insertion.Length;
        // Closing the popup last overrides any reopening caused by the text change above.
        MentionPopup.IsOpen = false;
    }

    private void MentionList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        InsertMention();
        // Returns focus to the box so the user can keep typing after a mouse pick.
        NewBox.Focus();
    }

    private void Warn(string message) => ModernMessageBox.Show(this, message, "Commentaires", MessageBoxButton.OK, MessageBoxImage.Warning);
}

/// <summary>Ligne du sélecteur de fichiers d'un groupe (fichiers du cloud non joints).</summary>
public sealed class FilePickRow
{
    /// <summary>
    /// All three values must be set at creation and cannot change afterward.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string SubLabel { get; init; }
}
