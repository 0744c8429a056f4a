/*
 * Code-behind for the chat screen. It creates a ChatViewModel, makes it the DataContext, and turns
 * list selections, buttons, context menus, keystrokes, clipboard pastes and drag-and-drop into
 * view-model calls or dialog and window openings. The Loaded handler and InitializeOnceAsync share
 * the _initialized flag, so the view model is initialized once, whichever runs first. The
 * _syncingSelection flag stops the two channel lists and the view model's SelectedChannel from
 * triggering each other in a loop. ApiException failures from user actions are shown through Warn
 * rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.ViewModels;
using WelnoVo.Desktop.Views.Dialogs;
using Microsoft.Win32;
using Clipboard = System.Windows.Clipboard;

namespace WelnoVo.Desktop.Views;

public partial class ChatView : UserControl
{
    /// <summary>
    /// Looked up on every access; it is null while the control is not inside a window, and dialogs
    /// then open without an owner.
    /// </summary>
    private Window? Owner => Window.GetWindow(this);
    /// <summary>
    /// The single view model behind every binding and handler in this view.
    /// </summary>
    private readonly ChatViewModel _vm = new();
    /// <summary>
    /// Set before InitializeAsync is awaited. A second caller arriving during that await therefore
    /// returns at once instead of initializing again, without waiting for the first call to finish.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Re-entrancy guard: assigning SelectedItem in code raises SelectionChanged, and both list
    /// handlers return early while this is true.
    /// </summary>
    private bool _syncingSelection;

    public ChatView()
    {
        InitializeComponent();
        DataContext = _vm;

        // Loaded can fire again each time the control re-enters the visual tree; only the
        // initialization below is limited to the first time.
        Loaded += async (_, _) =>
        {
            _vm.IsVisible = true;
            // Evaluated before the _initialized check, so the Jarvis button's visibility is
            // refreshed on every load.
            JarvisButton.Visibility = await App.JarvisEnabledAsync() ? Visibility.Visible : Visibility.Collapsed;
            if (_initialized) return;
            _initialized = true;
            await _vm.InitializeAsync();
        };
        Unloaded += (_, _) => _vm.IsVisible = false;
        // Tracks hiding and showing while the control stays loaded, which Loaded and Unloaded
        // alone would miss.
        IsVisibleChanged += (_, e) => _vm.IsVisible = (bool)e.NewValue;

        // Any change to the message collection queues a scroll to the bottom instead of scrolling
        // inside the change notification; the null check covers the scroll viewer not being
        // available.
        _vm.Messages.CollectionChanged += (_, _) =>
            Dispatcher.BeginInvoke(() => MessagesScroll?.ScrollToEnd());
        _vm.ThreadMessages.CollectionChanged += (_, _) =>
            Dispatcher.BeginInvoke(() => ThreadScroll?.ScrollToEnd());

        _vm.PropertyChanged += (_, e) =>
        {
            // Only SelectedChannel changes are mirrored into the two lists; other view-model
            // properties reach the UI through bindings.
            if (e.PropertyName == nameof(ChatViewModel.SelectedChannel)) SyncListSelection();
        };
    }

    /// <summary>Lancé par la barre latérale.</summary>
    public async Task OpenChannelAsync(string channelId)
    {
        // The sidebar may call this before Loaded has run, so initialization is awaited first.
        await InitializeOnceAsync();
        await _vm.OpenChannelByIdAsync(channelId);
    }

    private void SyncListSelection()
    {
        // Guard against re-entry from the SelectionChanged handlers that the assignments below
        // raise.
        if (_syncingSelection) return;
        _syncingSelection = true;
        try
        {
            var selected = _vm.SelectedChannel;
            // A channel is highlighted only in the list that holds it. For example, selecting a DM
            // sets ChannelsList to null and DmsList to that DM, and a null SelectedChannel clears
            // both lists.
            ChannelsList.SelectedItem = selected is { IsDm: false } && _vm.Channels.Contains(selected) ? selected : null;
            DmsList.SelectedItem = selected is { IsDm: true } && _vm.Dms.Contains(selected) ? selected : null;
        }
        finally { _syncingSelection = false; }
    }

    private async void ChannelsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by SyncListSelection and deselections, whose SelectedItem is
        // null.
        if (_syncingSelection || ChannelsList.SelectedItem is not ChannelItemVM channel) return;
        _syncingSelection = true;
        // Clears the other list under the guard so only one list shows a selection.
        DmsList.SelectedItem = null;
        _syncingSelection = false;
        // The view model then raises SelectedChannel, and SyncListSelection re-applies the same
        // selection.
        await _vm.SelectChannelAsync(channel);
    }

    private async void DmsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSelection || DmsList.SelectedItem is not ChannelItemVM dm) return;
        _syncingSelection = true;
        ChannelsList.SelectedItem = null;
        _syncingSelection = false;
        await _vm.SelectChannelAsync(dm);
    }

    /// <summary>
    /// Every known user except the signed-in one; while CurrentUser is null, no one is excluded.
    /// </summary>
    private IEnumerable<PublicUser> OtherUsers =>
        _vm.Users.Where(u => u.Id != App.Api.CurrentUser?.Id);

    /// <summary>Raccourci global : créer un salon.</summary>
    public async void QuickNewChannel()
    {
        await InitializeOnceAsync();
        // Reuses the button handler with a synthetic event, so shortcuts and the button share one
        // path.
        NewChannel_Click(this, new RoutedEventArgs());
    }

    /// <summary>Raccourci global : nouveau message direct.</summary>
    public async void QuickNewDm()
    {
        await InitializeOnceAsync();
        NewDm_Click(this, new RoutedEventArgs());
    }

    /// <summary>Les raccourcis et la barre latérale peuvent précéder Loaded : les membres doivent être chargés d'abord.</summary>
    private async Task InitializeOnceAsync()
    {
        // Shares the flag with the Loaded handler, so whichever runs first does the
        // initialization.
        if (_initialized) return;
        _initialized = true;
        await _vm.InitializeAsync();
    }

    private async void NewChannel_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new NewChannelDialog(OtherUsers) { Owner = Owner };
        // Cancelling the dialog creates nothing.
        if (dialog.ShowDialog() != true) return;
        try { await _vm.CreateChannelAsync(dialog.ChannelName, dialog.Description, dialog.IsPrivate, dialog.SelectedMemberIds); }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    private async void NewDm_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new NewDmDialog(OtherUsers) { Owner = Owner };
        // Confirming with no user selected is treated like cancelling.
        if (dialog.ShowDialog() != true || dialog.SelectedUserIds.Count == 0) return;
        try { await _vm.OpenDmAsync(dialog.SelectedUserIds); }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    private async void Browse_Click(object sender, RoutedEventArgs e) => await _vm.BrowseAsync();
    private void CloseBrowse_Click(object sender, RoutedEventArgs e) => _vm.CloseBrowse();

    private async void BrowseJoin_Click(object sender, RoutedEventArgs e)
    {
        // The browse list's button carries its channel item in Tag.
        if ((sender as Button)?.Tag is not ChannelItemVM channel) return;
        try
        {
            // JoinAsync takes no channel argument, so the browsed channel is made the selected one
            // first.
            await _vm.SelectChannelAsync(channel);
            await _vm.JoinAsync();
        }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    private async void Join_Click(object sender, RoutedEventArgs e)
    {
        try { await _vm.JoinAsync(); }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    private void Call_Click(object sender, RoutedEventArgs e)
    {
        var channel = _vm.SelectedChannel;
        // Calls start only for channels the user belongs to; a null SelectedChannel also fails
        // this pattern.
        if (channel is not { IsMember: true }) return;
        CallWindow.Open(Owner, channel.Id, channel.DisplayName);
    }

    private async void Members_Click(object sender, RoutedEventArgs e)
    {
        var channel = _vm.SelectedChannel;
        if (channel is null) return;
        // ShowDialog is modal, and the channel is refreshed after it closes, whatever the dialog's
        // result, so membership changes made inside it appear.
        new ChannelMembersDialog(channel.Dto, _vm.Users.ToList(), channel.CanManage) { Owner = Owner }.ShowDialog();
        await _vm.RefreshSelectedAsync();
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        var channel = _vm.SelectedChannel;
        if (channel is null) return;
        var name = InputDialog.Ask(Owner, "Renommer le salon", "Nom du salon :", channel.Dto.Name ?? "");
        // Cancelling either prompt aborts the whole rename.
        if (name is null) return;
        var description = InputDialog.Ask(Owner, "Description du salon", "Description (facultative) :",
            channel.Dto.Description ?? "");
        if (description is null) return;
        // Both values are trimmed; a blank description is sent as null.
        try { await _vm.RenameAsync(name.Trim(), string.IsNullOrWhiteSpace(description) ? null : description.Trim()); }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    private async void Archive_Click(object sender, RoutedEventArgs e)
    {
        var channel = _vm.SelectedChannel;
        if (channel is null) return;
        // Archiving happens only on an explicit Yes.
        if (ModernMessageBox.Show(Owner,
                $"Archiver le salon « {channel.DisplayName} » ? Il disparaîtra des listes de tous les membres ; les messages sont conservés.",
                "Archiver le salon", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { await _vm.ArchiveAsync(); }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    private async void Leave_Click(object sender, RoutedEventArgs e)
    {
        var channel = _vm.SelectedChannel;
        if (channel is null) return;
        if (ModernMessageBox.Show(Owner, $"Quitter le salon « {channel.DisplayName} » ?",
                "Quitter le salon", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { await _vm.LeaveAsync(); }
        catch (ApiException ex) { Warn(ex.Message); }
    }

    private async void Send_Click(object sender, RoutedEventArgs e) => await _vm.SendAsync();

    /// <summary>Jarvis sur le brouillon : soit une réponse inspirée du salon
    /// (texte vide), soit une réécriture (« reply » / « rewrite ») acceptée
    /// dans le champ de message.</summary>
    private void Jarvis_Click(object sender, RoutedEventArgs e)
    {
        // Builds the context from the last 20 messages that are neither system messages nor
        // deleted, one per line as "author (HH:mm local time) : content", with "?" for a missing
        // author.
        var context = string.Join("\n", _vm.Messages
            .Where(m => !m.IsSystem && !m.Dto.IsDeleted)
            .TakeLast(20)
            .Select(m => $"{m.Dto.AuthorName ?? "?"} ({m.Dto.CreatedAt.ToLocalTime():HH:mm}) : {m.Dto.Content}"));
        var draft = _vm.MessageDraft ?? "";
        // A blank draft asks for a reply; a non-blank draft asks for a rewrite of that draft.
        var text = JarvisDialog.Ask(Owner,
            string.IsNullOrWhiteSpace(draft) ? "reply" : "rewrite", draft, context,
            applyLabel: "Mettre dans le message", allowReply: true);
        // A null result means the dialog was closed without applying anything.
        if (text is null) return;
        _vm.MessageDraft = text;
        MessageInput.Focus();
        // Puts the caret after the inserted text.
        MessageInput.CaretIndex = text.Length;
    }

    private async void MessageInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While the mention popup is open, navigation keys drive the list; any other key falls
        // through to normal handling below.
        if (MentionPopup.IsOpen)
        {
            switch (e.Key)
            {
                case Key.Up:
                    // Clamped at both ends: Up from index 0 stays at 0, and Down from the last
                    // index stays there.
                    MentionList.SelectedIndex = Math.Max(0, MentionList.SelectedIndex - 1);
                    e.Handled = true;
                    return;
                case Key.Down:
                    MentionList.SelectedIndex = Math.Min(MentionList.Items.Count - 1, MentionList.SelectedIndex + 1);
                    e.Handled = true;
                    return;
                // Enter and Tab accept the highlighted member instead of sending or moving focus.
                case Key.Enter or Key.Tab:
                    InsertMention();
                    e.Handled = true;
                    return;
                case Key.Escape:
                    MentionPopup.IsOpen = false;
                    e.Handled = true;
                    return;
            }
        }
        // Only plain Ctrl+V is handled here. When TryPasteImage returns false the key is left
        // unhandled, so the TextBox does its normal text paste.
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && TryPasteImage())
        {
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter) return;
        // Shift+Enter adds a line break by hand, since Enter is otherwise consumed for sending.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            InsertNewLine(MessageInput);
            e.Handled = true;
            return;
        }
        // Marked handled before the await so the TextBox does not also process the Enter key.
        e.Handled = true;
        await _vm.SendAsync();
    }

    /// <summary>Ctrl+V avec une image dans le presse-papier (capture d'écran, etc.) :
    /// l'image est ajoutée en pièce jointe (comme Slack / Teams). Renvoie false s'il
    /// n'y a pas d'image : le collage texte normal est alors conservé.</summary>
    private bool TryPasteImage()
    {
        try
        {
            // Copied files are checked first. Non-image files make this return false, which falls
            // back to text pasting.
            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList().Cast<string>().Where(ChatViewModel.IsImagePath).ToList();
                if (files.Count == 0) return false;
                _vm.AddLocalImages(files);
                return true;
            }
            // Otherwise a bitmap on the clipboard is saved to a file and opened for annotation
            // before being attached.
            var saved = Services.MessagingImages.SaveClipboardImage();
            if (saved is null) return false;
            var annotated = Services.MessagingImages.Annotate(Owner, saved);
            if (annotated is null) return true; // fermé sans valider : ne rien coller en texte
            _vm.AddLocalImages([annotated]);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void InsertNewLine(TextBox box)
    {
        // Example: for text "ab" with the caret at 1, the text becomes "a" + newline + "b" and the
        // caret lands just after the newline.
        var caret = box.CaretIndex;
        box.Text = box.Text.Insert(caret, Environment.NewLine);
        box.CaretIndex = caret + Environment.NewLine.Length;
    }

    // --- Mentions @ ---

    private void MessageInput_TextChanged(object sender, TextChangedEventArgs e) => UpdateMentionPopup();

    /// <summary>Mot en cours sous le curseur s'il commence par @ : (index du @, texte après le @).</summary>
    private (int At, string Word)? CurrentMentionWord()
    {
        var text = MessageInput.Text;
        // Clamps the caret to the text length before indexing.
        var caret = Math.Min(MessageInput.CaretIndex, text.Length);
        var start = caret;
        while (start > 0 && !char.IsWhiteSpace(text[start - 1])) start--;
        // Example: "hi @jo" with the caret at 6 scans back to index 3, finds '@' there and returns
        // (3, "jo"). A caret right after whitespace gives start == caret, which means there is no
        // mention.
        if (start >= caret || text[start] != '@') return null;
        return (start, text[(start + 1)..caret]);
    }

    private void UpdateMentionPopup()
    {
        var mention = CurrentMentionWord();
        if (mention is null || _vm.SelectedChannel is null)
        {
            MentionPopup.IsOpen = false;
            return;
        }
        var word = mention.Value.Word;
        // Candidates are the channel's members other than the signed-in user, matched
        // case-insensitively by substring, sorted by display name. A bare "@" lists them all.
        var candidates = _vm.CurrentMembers
            .Where(m => m.UserId != App.Api.CurrentUser?.Id)
            .Where(m => word.Length == 0 || m.DisplayName.Contains(word, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(m => m.DisplayName)
            .ToList();
        // Closes the popup rather than showing an empty list.
        if (candidates.Count == 0)
        {
            MentionPopup.IsOpen = false;
            return;
        }
        MentionList.ItemsSource = candidates;
        // Preselects the first match so Enter or Tab inserts it at once.
        MentionList.SelectedIndex = 0;
        MentionPopup.IsOpen = true;
    }

    private void InsertMention()
    {
        // Without a selected member or an "@" word under the caret, the popup simply closes.
        if (MentionList.SelectedItem is not ChannelMemberDto member || CurrentMentionWord() is not { } mention)
        {
            MentionPopup.IsOpen = false;
            return;
        }
        var text = MessageInput.Text;
        var caret = Math.Min(MessageInput.CaretIndex, text.Length);
        var inserted = "@" + member.DisplayName + " ";
        // Replaces the text from the '@' to the caret. Example: "hi @jo" with member "Joan"
        // becomes "hi @Joan " with the caret at 9, and any text after the caret is kept.
        MessageInput.Text = text[..mention.At] + inserted + text[caret..];
        MessageInput.CaretIndex = mention.At + inserted.Length;
        MentionPopup.IsOpen = false;
    }

    private void MentionList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Clicking moves focus to the list, so focus goes back to the input for further typing.
        InsertMention();
        MessageInput.Focus();
    }

    private void AttachFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new FilePickerDialog { Owner = Owner };
        // Cancelling, or confirming with no file, attaches nothing.
        if (dialog.ShowDialog() != true || dialog.SelectedFile is not { } file) return;
        // Stored as a "file" attachment that refers to the cloud file by id.
        _vm.AddCloudAttachment("file", file.Id, file.Name);
    }

    private void AttachImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Envoyer une image",
            Multiselect = true,
            Filter = "Images (*.png;*.jpg;*.jpeg;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.gif;*.webp|Tous les fichiers|*.*"
        };
        if (dialog.ShowDialog(Owner) != true) return;
        // The "All files" filter lets any file through, so non-images are dropped here.
        var images = dialog.FileNames.Where(ChatViewModel.IsImagePath).ToList();
        if (images.Count == 0)
        {
            Warn("Choisissez une image (PNG, JPG, GIF ou WebP).");
            return;
        }
        _vm.AddLocalImages(images);
        MessageInput.Focus();
    }

    private void AttachGif_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new GifPickerDialog { Owner = Owner };
        if (dialog.ShowDialog() != true || dialog.SelectedGif is not { } gif) return;
        _vm.AddGif(gif);
        MessageInput.Focus();
    }

    private void Messages_DragOver(object sender, DragEventArgs e)
    {
        // The copy cursor appears only for a member of the selected channel dragging at least one
        // image file.
        var ok = _vm.SelectedChannel is { IsMember: true } && DroppedImages(e).Count > 0;
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Messages_Drop(object sender, DragEventArgs e)
    {
        var images = DroppedImages(e);
        // The same checks are repeated on drop, because dropping does not depend on the DragOver
        // result.
        if (images.Count == 0 || _vm.SelectedChannel is not { IsMember: true }) return;
        _vm.AddLocalImages(images);
        MessageInput.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// Returns an empty list when the drag carries no file-drop data.
    /// </summary>
    private static List<string> DroppedImages(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop)
            ? (e.Data.GetData(DataFormats.FileDrop) as string[] ?? []).Where(ChatViewModel.IsImagePath).ToList()
            : [];

    private void Image_Click(object sender, MouseButtonEventArgs e)
    {
        if (Controls.ZoomableImage.SuppressClick) return; // fin de pan/zoom : ne pas ouvrir la visionneuse
        // The clicked element's Tag carries its attachment.
        if ((sender as FrameworkElement)?.Tag is not ChatAttachmentDto attachment) return;
        e.Handled = true;
        // GIF attachments open in their own viewer; every other kind goes through OpenFile.
        if (attachment.Kind == "gif")
        {
            new GifViewerWindow(attachment) { Owner = Owner }.Show();
            return;
        }
        OpenFile(attachment.Id, attachment.Name);
    }

    private async void AttachTask_Click(object sender, RoutedEventArgs e)
    {
        List<TaskDto> tasks;
        // Les tâches terminées ne sont pas proposées.
        try { tasks = (await App.Api.GetTasksAsync()).Where(t => t.Status != "done").ToList(); }
        catch (ApiException ex) { Warn(ex.Message); return; }
        var dialog = new TaskPickerDialog(tasks) { Owner = Owner };
        if (dialog.ShowDialog() != true || dialog.SelectedTask is not { } task) return;
        _vm.AddCloudAttachment("task", task.Id, task.Title);
    }

    private void RemoveAttachment_Click(object sender, RoutedEventArgs e)
    {
        // Removes only the draft attachment carried in the button's Tag.
        if ((sender as Button)?.Tag is DraftAttachment draft) _vm.DraftAttachments.Remove(draft);
    }

    private void Attachment_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ChatAttachmentDto attachment) return;
        // Task attachments navigate within the main window instead of opening a file; nothing
        // happens if the owner is not a MainWindow.
        if (attachment.Kind == "task")
        {
            (Owner as MainWindow)?.NavigateToTask(attachment.Id);
            return;
        }
        OpenFile(attachment.Id, attachment.Name);
    }

    /// <summary>
    /// Extensions are held without the dot, in lowercase, to match the normalized value in
    /// OpenFile.
    /// </summary>
    private static readonly HashSet<string> CoeditableExtensions =
    [
        "txt", "md", "markdown", "json", "xml", "csv", "html", "htm", "css", "scss", "less",
        "js", "jsx", "ts", "tsx", "cs", "php", "py", "rb", "java", "c", "cpp", "h", "hpp",
        "sql", "sh", "ps1", "bat", "yml", "yaml", "toml", "ini", "cfg", "conf", "log", "svg", "docx", "xlsx"
    ];

    private void OpenFile(string fileId, string name)
    {
        try
        {
            // Order matters: a native preview wins first, then known editable extensions open in
            // the editor, and anything else falls back to the preview.
            if (PreviewWindow.IsNativePreview(name))
            {
                new PreviewWindow(fileId, name) { Owner = Owner }.Show();
                return;
            }
            // Example: "Notes.MD" gives "md", which opens in the editor unless a native preview
            // claimed it first.
            var extension = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
            if (CoeditableExtensions.Contains(extension))
            {
                new EditorWindow(fileId, name, readOnly: false) { Owner = Owner }.Show();
                return;
            }
            new PreviewWindow(fileId, name) { Owner = Owner }.Show();
        }
        catch (Exception ex)
        {
            // Any failure while creating a window is reported instead of propagating out of the
            // click handler.
            Warn("Impossible d'ouvrir le fichier : " + ex.Message);
        }
    }

    // --- Fils de discussion ---

    private async void OpenThread_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ChannelMessageVM message) return;
        // Replies open their root's thread. If the root is not among the loaded messages, the
        // reply itself is used.
        await _vm.OpenThreadAsync(message.IsRoot ? message : FindRoot(message) ?? message);
    }

    /// <summary>Menu « Répondre » d'un message : ouvre son fil et place le curseur dans la saisie du fil.</summary>
    private async void ReplyMenu_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.Tag is not ChannelMessageVM message) return;
        var root = message.IsRoot ? message : FindRoot(message) ?? message;
        await _vm.OpenThreadAsync(root);
        // Focus is set after the thread has opened.
        ThreadInput.Focus();
    }

    /// <summary>
    /// Looks only in the loaded main message list.
    /// </summary>
    private ChannelMessageVM? FindRoot(ChannelMessageVM reply) =>
        _vm.Messages.FirstOrDefault(m => m.Id == reply.Dto.ReplyToId);

    private void CloseThread_Click(object sender, RoutedEventArgs e) => _vm.CloseThread();
    private async void ThreadSend_Click(object sender, RoutedEventArgs e) => await _vm.SendAsync(inThread: true);

    private async void ThreadInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Same Enter and Shift+Enter rules as the main input, but sends into the open thread.
        if (e.Key != Key.Enter) return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            InsertNewLine(ThreadInput);
            e.Handled = true;
            return;
        }
        e.Handled = true;
        await _vm.SendAsync(inThread: true);
    }

    // --- Modifier / supprimer / épingler / enregistrer ---

    private async void EditMessage_Click(object sender, RoutedEventArgs e)
    {
        // Only the author's own messages can be edited.
        if ((sender as MenuItem)?.Tag is not ChannelMessageVM message || !message.IsMine) return;
        var text = InputDialog.Ask(Owner, "Modifier le message", "Texte :", message.Dto.Content);
        // A cancelled, blank or unchanged edit sends nothing.
        if (string.IsNullOrWhiteSpace(text) || text == message.Dto.Content) return;
        await _vm.EditMessageAsync(message, text.Trim());
    }

    private async void DeleteMessage_Click(object sender, RoutedEventArgs e)
    {
        // Only the author's own messages can be deleted, and only after a Yes.
        if ((sender as MenuItem)?.Tag is not ChannelMessageVM message || !message.IsMine) return;
        if (ModernMessageBox.Show(Owner, "Supprimer ce message ?", "Supprimer",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await _vm.DeleteMessageAsync(message);
    }

    private async void PinMenu_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.Tag is ChannelMessageVM message) await _vm.TogglePinAsync(message);
    }

    private async void SaveMenu_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.Tag is ChannelMessageVM message) await _vm.ToggleSaveAsync(message);
    }

    private async void PinBar_Click(object sender, RoutedEventArgs e) => await _vm.OpenPinsAsync();
    private void ClosePins_Click(object sender, RoutedEventArgs e) => _vm.ClosePins();
    private async void Saved_Click(object sender, RoutedEventArgs e) => await _vm.OpenSavedAsync();
    private void CloseSaved_Click(object sender, RoutedEventArgs e) => _vm.CloseSaved();

    // --- Sondages ---

    private async void NewPoll_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new NewPollDialog { Owner = Owner };
        if (dialog.ShowDialog() != true) return;
        // Passes the dialog's question, options, multiple-choice flag and closing time straight
        // through.
        await _vm.CreatePollAsync(dialog.Question, dialog.Options, dialog.Multiple, dialog.ClosesAt);
    }

    private async void PollOption_Click(object sender, RoutedEventArgs e)
    {
        // Each option button carries its option view model in Tag.
        if ((sender as Button)?.Tag is PollOptionVM option) await _vm.VoteAsync(option);
    }

    private async void ClosePoll_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ChannelMessageVM message) return;
        if (ModernMessageBox.Show(Owner, "Clore le sondage ? Plus personne ne pourra voter ; les résultats restent visibles.", "Clore le sondage",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Closing the poll happens only after a Yes.
        await _vm.ClosePollAsync(message);
    }

    // --- Recherche ---

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter runs the search and Escape clears it; other keys are left to the text box.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await _vm.SearchAsync();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            _vm.ClearSearch();
        }
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e) => _vm.ClearSearch();

    private async void SearchHit_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ChannelMessageVM message) return;
        // Clears the search and closes the saved-messages panel before switching to the hit's
        // channel.
        _vm.ClearSearch();
        _vm.CloseSaved();
        await _vm.OpenChannelByIdAsync(message.ChannelId);
    }

    /// <summary>
    /// Shared warning box for every failure shown in this view.
    /// </summary>
    private void Warn(string message) =>
        ModernMessageBox.Show(Owner, message, "Messages", MessageBoxButton.OK, MessageBoxImage.Warning);
}
