/*
 * Runs the chat screen. It keeps the channel and direct-message lists, the open channel's
 * messages, a reply thread, the draft text and attachments, and the search, browse, pins and saved
 * panels. InitializeAsync wires realtime events once, and Dispatch runs each one on the UI thread;
 * it then loads users and channels. SelectChannelAsync resets per-channel state and fetches
 * history. It passes that history to AddMessage, which indexes each message by id in _all and
 * inserts it in date order into Messages or ThreadMessages. The computed Visibility properties
 * raise no change events of their own, so NotifyChannelState or explicit OnPropertyChanged calls
 * must follow every change to the selection or to a mode flag.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Views;

namespace WelnoVo.Desktop.ViewModels;

/// <summary>
/// Messagerie temps réel : la vue est *toujours* chargée (son draft et son scroll
/// doivent survivre aux changements de section), on pilote l'affichage à la main.
/// </summary>
public sealed partial class ChatViewModel : ObservableObject
{
    /// <summary>
    /// Null means no channel is open. Setting it raises only its own change event, so callers
    /// follow it with NotifyChannelState to refresh the dependent visibilities.
    /// </summary>
    [ObservableProperty] private ChannelItemVM? _selectedChannel;
    /// <summary>
    /// Root message of the open thread panel; null closes the panel, and OnThreadRootChanged
    /// re-raises IsThreadOpen and ThreadVisibility.
    /// </summary>
    [ObservableProperty] private ChannelMessageVM? _threadRoot;
    [ObservableProperty] private string _messageDraft = "";
    [ObservableProperty] private string _threadDraft = "";
    [ObservableProperty] private string _searchText = "";
    /// <summary>
    /// The four mode flags are independent and can be true together. The visibility getters resolve
    /// this with a fixed precedence: search over pins, pins over saved, saved over browse, and any
    /// mode over the channel pane.
    /// </summary>
    [ObservableProperty] private bool _isSearchMode;
    [ObservableProperty] private bool _isBrowseMode;
    [ObservableProperty] private bool _isPinsMode;
    [ObservableProperty] private bool _isSavedMode;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    /// <summary>
    /// Starts true, so the GIF button shows until ProbeGifsAsync learns the server lacks the
    /// feature.
    /// </summary>
    [ObservableProperty] private bool _gifsAvailable = true;

    /// <summary>
    /// Every message of the open channel seen so far, keyed by id, including replies that are not
    /// shown in the main list. AddMessage uses it to reject duplicates, and OpenThreadAsync scans
    /// it to build a thread. It is cleared whenever the channel changes.
    /// </summary>
    private readonly Dictionary<string, ChannelMessageVM> _all = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest presence snapshot, from user id to status; UpdatePresence replaces it wholesale and
    /// ApplyPresence reads it.
    /// </summary>
    private readonly Dictionary<string, string> _presence = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards the event wiring in InitializeAsync, because that method can run again. Without it,
    /// each call would add another set of handlers, and every realtime event would be handled
    /// several times.
    /// </summary>
    private bool _wired;
    /// <summary>
    /// Set from outside this class; OnMessage marks incoming messages read only while it is true.
    /// </summary>
    public bool IsVisible { get; set; }

    /// <summary>
    /// Several getters below depend on it, so it is raised through NotifyChannelState rather than
    /// by a generated hook.
    /// </summary>
    public bool HasSelection => SelectedChannel != null;
    public bool IsThreadOpen => ThreadRoot != null;
    public Visibility ThreadVisibility => IsThreadOpen ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>« Sélectionnez une discussion ».</summary>
    public Visibility NoSelectionVisibility =>
        !HasSelection && !IsSearchMode && !IsBrowseMode && !IsSavedMode && !IsPinsMode
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Non-DM channels in server order, kept in place by Merge.
    /// </summary>
    public ObservableCollection<ChannelItemVM> Channels { get; } = new();
    /// <summary>
    /// Direct-message channels whose Kind is "dm", also kept in place by Merge so presence and
    /// selection survive reloads.
    /// </summary>
    public ObservableCollection<ChannelItemVM> Dms { get; } = new();
    /// <summary>
    /// Directory listing filled by BrowseAsync; these items may be channels the user has not
    /// joined.
    /// </summary>
    public ObservableCollection<ChannelItemVM> BrowseChannels { get; } = new();

    /// <summary>Le salon ouvert, sous forme de messages ordonnés par date.</summary>
    public ObservableCollection<ChannelMessageVM> Messages { get; } = new();

    /// <summary>Les réponses du thread courant.</summary>
    public ObservableCollection<ChannelMessageVM> ThreadMessages { get; } = new();

    /// <summary>Résultats de la recherche.</summary>
    public ObservableCollection<ChannelMessageVM> SearchResults { get; } = new();

    /// <summary>
    /// Filled by OpenPinsAsync; TogglePinAsync removes an entry as soon as it is unpinned.
    /// </summary>
    public ObservableCollection<ChannelMessageVM> PinnedResults { get; } = new();
    /// <summary>
    /// Filled by OpenSavedAsync; ToggleSaveAsync removes an entry once it is unsaved.
    /// </summary>
    public ObservableCollection<ChannelMessageVM> SavedResults { get; } = new();

    /// <summary>Pièces jointes du brouillon de message principal.</summary>
    public ObservableCollection<DraftAttachment> DraftAttachments { get; } = new();

    /// <summary>
    /// Only active users, loaded by InitializeAsync; a failed load leaves the previous list in
    /// place.
    /// </summary>
    public ObservableCollection<PublicUser> Users { get; } = new();

    /// <summary>
    /// The channel pane needs a selection and no active mode, which makes it the lowest-priority
    /// view.
    /// </summary>
    public Visibility ChannelVisibility =>
        HasSelection && !IsSearchMode && !IsBrowseMode && !IsSavedMode && !IsPinsMode
            ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SearchVisibility => IsSearchMode ? Visibility.Visible : Visibility.Collapsed;
    public Visibility BrowseVisibility =>
        IsBrowseMode && !IsSearchMode && !IsSavedMode && !IsPinsMode
            ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PinsVisibility => IsPinsMode && !IsSearchMode ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SavedVisibility =>
        IsSavedMode && !IsSearchMode && !IsPinsMode ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The property pattern also yields Collapsed when nothing is selected.
    /// </summary>
    public Visibility PinBarVisibility =>
        SelectedChannel?.Dto is { PinnedCount: > 0 } ? Visibility.Visible : Visibility.Collapsed;

    public string PinBarLabel
    {
        get
        {
            // For example, PinnedCount 3 gives "3 messages épinglés", 1 gives the singular, and 0
            // or no selection gives an empty label.
            var n = SelectedChannel?.Dto.PinnedCount ?? 0;
            if (n <= 0) return "";
            return n == 1 ? "1 message épinglé" : $"{n} messages épinglés";
        }
    }

    /// <summary>
    /// The "#" prefix applies only to non-DM channels; with no selection only the fixed prefix text
    /// remains.
    /// </summary>
    public string PinsTitle =>
        "Épinglés dans " + (SelectedChannel is { IsDm: false } ? "#" : "") + SelectedChannel?.DisplayName;

    /// <summary>
    /// Members get the composer and non-members get the join banner; for a selected channel exactly
    /// one of the two shows, and with no selection neither does.
    /// </summary>
    public Visibility ComposerVisibility =>
        SelectedChannel is { IsMember: true } ? Visibility.Visible : Visibility.Collapsed;

    public Visibility JoinVisibility =>
        SelectedChannel is { IsMember: false } ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Renommer : gestionnaire d'un salon, pas d'une discussion privée.</summary>
    public Visibility ManageVisibility =>
        SelectedChannel is { IsMember: true, IsDm: false, CanManage: true } ? Visibility.Visible : Visibility.Collapsed;

    public Visibility LeaveVisibility =>
        SelectedChannel is { IsMember: true, IsDm: false } ? Visibility.Visible : Visibility.Collapsed;

    public Visibility MembersVisibility =>
        SelectedChannel is { IsMember: true, IsDm: false } ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>États intermédiaires : on n'affiche pas « nouvelle conversation » avant le fetch.</summary>
    public Visibility EmptyMessagesVisibility =>
        HasSelection && Messages.Count == 0 && !IsLoading ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Re-raised by the DraftAttachments CollectionChanged handler wired in InitializeAsync.
    /// </summary>
    public Visibility DraftAttachmentsVisibility =>
        DraftAttachments.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility GifVisibility => GifsAvailable ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Computed from SearchText, which has no change hook, so SearchAsync raises this title after
    /// each search.
    /// </summary>
    public string SearchTitle => $"Résultats pour « {SearchText.Trim()} »";

    /// <summary>
    /// Sums both lists on each read but is not observed automatically; LoadChannelsAsync and
    /// MarkReadAsync raise it after unread counts change.
    /// </summary>
    public int TotalUnread => Channels.Sum(c => c.UnreadCount) + Dms.Sum(c => c.UnreadCount);

    partial void OnThreadRootChanged(ChannelMessageVM? value)
    {
        OnPropertyChanged(nameof(IsThreadOpen));
        OnPropertyChanged(nameof(ThreadVisibility));
    }

    /// <summary>
    /// Each mode flag change re-evaluates every dependent Visibility through NotifyChannelState.
    /// </summary>
    partial void OnIsSearchModeChanged(bool value) => NotifyChannelState();
    partial void OnIsBrowseModeChanged(bool value) => NotifyChannelState();
    partial void OnIsPinsModeChanged(bool value) => NotifyChannelState();
    partial void OnIsSavedModeChanged(bool value) => NotifyChannelState();
    partial void OnGifsAvailableChanged(bool value) => OnPropertyChanged(nameof(GifVisibility));

    public async Task InitializeAsync()
    {
        if (!_wired)
        {
            _wired = true;
            // A generic chat change triggers a full channel reload; the task is discarded because
            // Dispatch takes a synchronous action.
            App.Realtime.ChatChanged += () => Dispatch(() => _ = LoadChannelsAsync());
            // New messages and edits share OnMessage; the updated flag only decides whether a
            // fresh arrival may mark the channel read.
            App.Realtime.ChatMessageReceived += e => Dispatch(() => OnMessage(e.Message, updated: false));
            App.Realtime.ChatMessageUpdated += e => Dispatch(() => OnMessage(e.Message, updated: true));
            App.Realtime.PresenceUpdated += p => Dispatch(() => UpdatePresence(p));
            DraftAttachments.CollectionChanged += (_, _) => OnPropertyChanged(nameof(DraftAttachmentsVisibility));
            // EmptyMessagesVisibility depends on Messages.Count, which raises no property change
            // of its own.
            Messages.CollectionChanged += (_, _) => OnPropertyChanged(nameof(EmptyMessagesVisibility));
        }
        try
        {
            // A user-list failure is swallowed so that the channels still load below.
            var users = await App.Api.GetUsersAsync();
            Users.Clear();
            foreach (var u in users.Where(u => u.IsActive)) Users.Add(u);
        }
        catch { }
        await LoadChannelsAsync();
        // Not awaited, so opening the chat does not wait on the GIF probe.
        _ = ProbeGifsAsync();
    }

    /// <summary>
    /// La fonctionnalité GIF est optionnelle côté serveur : on la détecte a l'ouverture
    /// de la messagerie plutôt que de proposer un bouton qui échouera.
    /// </summary>
    private async Task ProbeGifsAsync()
    {
        // Asks for a single GIF only to test availability. A 503 status turns the feature off; any
        // other failure leaves GifsAvailable at its current value.
        try
        {
            await App.Api.GetChatGifsAsync(limit: 1);
            GifsAvailable = true;
        }
        catch (ApiException ex) when (ex.StatusCode == 503)
        {
            GifsAvailable = false;
        }
        catch { }
    }

    public async Task LoadChannelsAsync()
    {
        try
        {
            // Channels and DMs come in one list and are split by Kind below.
            var all = await App.Api.GetChannelsAsync();
            Merge(Channels, all.Where(c => c.Kind != "dm"));
            Merge(Dms, all.Where(c => c.Kind == "dm"));
            ErrorMessage = null;

            // Refreshes the open channel from the new list. When the server's DTO differs, it is
            // replaced. When the channel has vanished and the user was a member outside browse
            // mode, the channel is closed. A channel previewed from the directory stays open even
            // though it is absent.
            if (SelectedChannel is { } sel)
            {
                var fresh = all.FirstOrDefault(c => c.Id == sel.Id);
                if (fresh != null && fresh != sel.Dto)
                    sel.Dto = fresh;
                else if (fresh == null && sel.IsMember && !IsBrowseMode)
                    await CloseChannelAsync();
            }
            // These getters all read SelectedChannel.Dto or the list counts, which may have
            // changed without SelectedChannel itself changing.
            OnPropertyChanged(nameof(TotalUnread));
            OnPropertyChanged(nameof(ManageVisibility));
            OnPropertyChanged(nameof(MembersVisibility));
            OnPropertyChanged(nameof(LeaveVisibility));
            OnPropertyChanged(nameof(CurrentMembers));
            OnPropertyChanged(nameof(PinBarVisibility));
            OnPropertyChanged(nameof(PinBarLabel));
        }
        catch (ApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch
        {
            ErrorMessage = "Impossible de charger la messagerie.";
        }
    }

    /// <summary>
    /// Fusionne la liste serveur dans la collection observée sans la reconstruire :
    /// le ré-ordonnancement de l'ObservableCollection recrée les visuels et fait
    /// sauter le scroll a chaque chargement.
    /// </summary>
    private void Merge(ObservableCollection<ChannelItemVM> target, IEnumerable<ChannelDto> source)
    {
        // Pass one deletes from the end so the remaining indices stay valid. Pass two walks the
        // server order, moving known items and inserting new ones. Example: target [A,B,C] with
        // want [C,A,D]. B is removed, giving [A,C]; C moves from 1 to 0, giving [C,A]; A is
        // already at 1; D is inserted at 2, giving [C,A,D].
        var want = source.ToList();
        // Captured before removals; removed ids are never looked up because want lacks them.
        var existing = target.ToDictionary(c => c.Id);

        for (var i = target.Count - 1; i >= 0; i--)
            if (want.All(c => c.Id != target[i].Id)) target.RemoveAt(i);

        for (var targetIndex = 0; targetIndex < want.Count; targetIndex++)
        {
            var dto = want[targetIndex];
            if (existing.TryGetValue(dto.Id, out var item))
            {
                if (item.Dto != dto) item.Dto = dto; // PropertyChanged -> la vue bouge seule
                var cur = target.IndexOf(item);
                if (cur != targetIndex && targetIndex < target.Count) target.Move(cur, targetIndex);
            }
            else
            {
                // New items get presence right away, so a fresh DM shows its status without
                // waiting for the next presence event.
                var fresh = new ChannelItemVM { Dto = dto };
                ApplyPresence(fresh);
                // The insert is at targetIndex, or at the end when the list is shorter.
                target.Insert(Math.Min(targetIndex, target.Count), fresh);
            }
        }
    }

    private void UpdatePresence(List<PresenceUser> presence)
    {
        // Each event carries the full snapshot, so users missing from it fall back to "offline".
        _presence.Clear();
        foreach (var p in presence) _presence[p.UserId] = p.Status;
        // Only DMs are refreshed, because ApplyPresence ignores group channels.
        foreach (var dm in Dms) ApplyPresence(dm);
    }

    /// <summary>Une DM a deux personnes : on montre la présence de l'autre.</summary>
    private void ApplyPresence(ChannelItemVM item)
    {
        // Presence applies to DMs only. A DM whose Others does not hold exactly one person shows
        // "offline", and so does a person absent from the snapshot.
        if (!item.IsDm) return;
        var others = item.Others;
        if (others.Count != 1) { item.PresenceStatus = "offline"; return; }
        item.PresenceStatus = _presence.TryGetValue(others[0].UserId, out var status) ? status : "offline";
    }

    public async Task SelectChannelAsync(ChannelItemVM? item)
    {
        // Re-selecting the open channel with no mode active does nothing. With a mode active, it
        // falls through to close the mode and reload the channel. A null item always falls through
        // and acts as a deselect.
        if (item == SelectedChannel && !IsSearchMode && !IsBrowseMode && !IsSavedMode && !IsPinsMode && item != null)
            return;

        // Leaves the previous channel's realtime group before switching, so its messages stop
        // arriving.
        if (SelectedChannel is { } previous)
            await App.Realtime.LeaveChannelAsync(previous.Id);

        IsSearchMode = IsSavedMode = IsPinsMode = false;
        // Browse mode stays on while previewing a channel the user has not joined, and closes only
        // when opening a member channel.
        if (item is { IsMember: true }) IsBrowseMode = false;

        SelectedChannel = item;
        ThreadRoot = null;
        // Per-channel state, including the main draft and its attachments, is dropped; the thread
        // draft is reset later by OpenThreadAsync.
        Messages.Clear();
        ThreadMessages.Clear();
        _all.Clear();
        DraftAttachments.Clear();
        MessageDraft = "";
        NotifyChannelState();

        if (item == null) return;

        if (item.IsMember)
        {
            if (Application.Current?.MainWindow is { DataContext: MainViewModel main })
                _ = main.MarkChatNotificationsReadAsync(item.Id);
        }

        IsLoading = true;
        try
        {
            var history = await App.Api.GetChannelMessagesAsync(item.Id, limit: 200);
            // If another channel was selected during the request, the stale history is discarded;
            // the finally block still clears IsLoading.
            if (SelectedChannel != item) return;
            foreach (var message in history) AddMessage(message);

            // Cache mémoire : ouvrir ce salon plus tard, ou un hors-ligne, donne l'historique.
            App.Realtime.PrimeChannelMessages(history);

            if (item.IsMember)
            {
                // Only members join the realtime group and mark the channel read; a directory
                // preview stays passive.
                await App.Realtime.JoinChannelAsync(item.Id);
                await MarkReadAsync(item);
            }
            ErrorMessage = null;
        }
        catch (ApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch
        {
            ErrorMessage = "Impossible de charger les messages.";
        }
        finally
        {
            IsLoading = false;
            // EmptyMessagesVisibility also depends on IsLoading, which has no change hook.
            OnPropertyChanged(nameof(EmptyMessagesVisibility));
        }
    }

    /// <summary>Notification cliquée : ouvre le salon ciblé.</summary>
    public async Task OpenChannelByIdAsync(string channelId)
    {
        // Tries three sources in turn: the local lists, the lists after a reload, then the public
        // directory. A directory hit opens as a non-member preview, and an id found nowhere is
        // ignored silently.
        var item = Channels.Concat(Dms).FirstOrDefault(c => c.Id == channelId);
        if (item == null)
        {
            await LoadChannelsAsync();
            item = Channels.Concat(Dms).FirstOrDefault(c => c.Id == channelId);
        }
        if (item == null)
        {
            try
            {
                var dto = (await App.Api.BrowseChannelsAsync()).FirstOrDefault(c => c.Id == channelId);
                if (dto != null) item = new ChannelItemVM { Dto = dto };
            }
            catch { }
        }
        if (item == null) return;
        await SelectChannelAsync(item);
    }

    public async Task CloseChannelAsync()
    {
        // Unlike SelectChannelAsync, this keeps the drafts and the search, browse and saved modes;
        // only pins mode closes, because it belongs to the channel.
        if (SelectedChannel is { } current)
            await App.Realtime.LeaveChannelAsync(current.Id);

        SelectedChannel = null;
        ThreadRoot = null;
        IsPinsMode = false;
        Messages.Clear();
        ThreadMessages.Clear();
        _all.Clear();
        NotifyChannelState();
    }

    private void NotifyChannelState()
    {
        // Raises every property that depends on SelectedChannel or the mode flags, since none of
        // them are raised automatically.
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(NoSelectionVisibility));
        OnPropertyChanged(nameof(ChannelVisibility));
        OnPropertyChanged(nameof(SearchVisibility));
        OnPropertyChanged(nameof(BrowseVisibility));
        OnPropertyChanged(nameof(ComposerVisibility));
        OnPropertyChanged(nameof(JoinVisibility));
        OnPropertyChanged(nameof(ManageVisibility));
        OnPropertyChanged(nameof(LeaveVisibility));
        OnPropertyChanged(nameof(MembersVisibility));
        OnPropertyChanged(nameof(ThreadVisibility));
        OnPropertyChanged(nameof(IsThreadOpen));
        OnPropertyChanged(nameof(EmptyMessagesVisibility));
        OnPropertyChanged(nameof(CurrentMembers));
        OnPropertyChanged(nameof(PinsVisibility));
        OnPropertyChanged(nameof(SavedVisibility));
        OnPropertyChanged(nameof(PinBarVisibility));
        OnPropertyChanged(nameof(PinBarLabel));
        OnPropertyChanged(nameof(PinsTitle));
    }

    /// <summary>Épingler / désépingler (gestionnaire du salon).</summary>
    public async Task TogglePinAsync(ChannelMessageVM message)
    {
        try
        {
            // The request carries the desired new state, which is the inverse of the current flag.
            var updated = await App.Api.PinMessageAsync(message.ChannelId, message.Id, !message.IsPinned);
            // Carries the channel name already shown over onto the returned DTO, as the same
            // pattern does for save, vote and poll closing.
            message.Dto = updated with { ChannelName = message.Dto.ChannelName };

            if (!updated.IsPinned)
                foreach (var p in PinnedResults.Where(p => p.Id == message.Id).ToList()) PinnedResults.Remove(p);

            // Reloads the channels so PinnedCount, and with it the pin bar, reflects the change.
            await LoadChannelsAsync();
        }
        catch (ApiException ex) { ErrorMessage = ex.Message; }
    }

    /// <summary>Sauvegarder / retirer des sauvegardés.</summary>
    public async Task ToggleSaveAsync(ChannelMessageVM message)
    {
        try
        {
            var updated = await App.Api.SaveMessageAsync(message.ChannelId, message.Id, !message.IsSaved);
            message.Dto = updated with { ChannelName = message.Dto.ChannelName };

            if (!updated.IsSaved)
                foreach (var s in SavedResults.Where(s => s.Id == message.Id).ToList()) SavedResults.Remove(s);
        }
        catch (ApiException ex) { ErrorMessage = ex.Message; }
    }

    public async Task OpenPinsAsync()
    {
        // Pins are per channel, so nothing opens without a selection.
        if (SelectedChannel is not { } channel) return;
        try
        {
            var pinned = await App.Api.GetPinnedMessagesAsync(channel.Id);
            PinnedResults.Clear();
            foreach (var dto in pinned) PinnedResults.Add(new ChannelMessageVM { Dto = dto });
            IsPinsMode = true;
            ErrorMessage = null;
        }
        catch (ApiException ex) { ErrorMessage = ex.Message; }
    }

    public void ClosePins() => IsPinsMode = false;

    public async Task OpenSavedAsync()
    {
        try
        {
            var saved = await App.Api.GetSavedMessagesAsync();
            SavedResults.Clear();
            foreach (var dto in saved) SavedResults.Add(new ChannelMessageVM { Dto = dto });
            // Saved view is exclusive with search, browse and pins; they are switched off before
            // it turns on.
            IsSearchMode = IsBrowseMode = IsPinsMode = false;
            IsSavedMode = true;
            ErrorMessage = null;
        }
        catch (ApiException ex) { ErrorMessage = ex.Message; }
    }

    public void CloseSaved() => IsSavedMode = false;

    public async Task CreatePollAsync(string question, IEnumerable<string> options, bool multiple, string? closesAt)
    {
        // Only members of the open channel can post a poll.
        if (SelectedChannel is not { IsMember: true } channel) return;
        try
        {
            var message = await App.Api.CreatePollAsync(channel.Id, question, options, multiple, closesAt);
            // Skipped if the realtime echo already delivered the message.
            if (!_all.ContainsKey(message.Id)) AddMessage(message);
            ErrorMessage = null;
        }
        catch (ApiException ex) { ErrorMessage = ex.Message; }
    }

    public async Task VoteAsync(PollOptionVM option)
    {
        var message = option.Message;
        var poll = message.Dto.Poll;
        // A missing or closed poll ignores the click.
        if (poll is null || poll.IsClosed) return;

        // Builds the complete new selection that is sent to the server. Multiple choice toggles
        // one option: mine [a,b] clicking b gives [a], and clicking c gives [a,b,c]. Single
        // choice: mine [a] clicking a gives an empty list, which retracts the vote, and clicking b
        // gives [b].
        var mine = (poll.Options ?? new List<PollOptionDto>())
            .Where(o => o.Mine).Select(o => o.Id).ToList();
        List<string> next;
        if (poll.Multiple)
            next = mine.Contains(option.Id)
                ? mine.Where(id => id != option.Id).ToList()
                : [.. mine, option.Id];
        else
            next = mine.Contains(option.Id) ? [] : [option.Id];

        try
        {
            var updated = await App.Api.VotePollAsync(message.ChannelId, poll.Id, next);
            message.Dto = updated with { ChannelName = message.Dto.ChannelName };
        }
        catch (ApiException ex) { ErrorMessage = ex.Message; }
    }

    public async Task ClosePollAsync(ChannelMessageVM message)
    {
        var poll = message.Dto.Poll;
        if (poll is null) return;
        try
        {
            var updated = await App.Api.ClosePollAsync(message.ChannelId, poll.Id);
            message.Dto = updated with { ChannelName = message.Dto.ChannelName };
        }
        catch (ApiException ex) { ErrorMessage = ex.Message; }
    }

    private async Task MarkReadAsync(ChannelItemVM item)
    {
        try
        {
            await App.Api.MarkChannelReadAsync(item.Id);
            // The local count is zeroed only after the server call succeeds; any failure is
            // ignored and leaves the count as it was.
            if (item.UnreadCount > 0)
            {
                item.Dto = item.Dto with { UnreadCount = 0 };
                OnPropertyChanged(nameof(TotalUnread));
            }
        }
        catch { }
    }

    private void AddMessage(ChatMessageDto dto)
    {
        // Ids already known are ignored, which lets history, realtime echoes and send results
        // overlap.
        if (_all.ContainsKey(dto.Id)) return;
        var vm = new ChannelMessageVM { Dto = dto };
        _all[dto.Id] = vm;

        // Top-level messages go to the main list. A reply goes to the thread list only if it
        // belongs to the open thread; otherwise it stays in _all alone until OpenThreadAsync finds
        // it.
        if (dto.ReplyToId == null)
        {
            // insertion triée — les messages arrivent souvent hors ordre
            var i = Messages.Count;
            while (i > 0 && Messages[i - 1].Dto.CreatedAt > dto.CreatedAt) i--;
            // The insertion point comes from scanning back from the end. For example, with times
            // 10:00, 10:05 and 10:10, a 10:03 message lands at index 1. Equal timestamps keep
            // arrival order because the comparison is strict.
            Messages.Insert(i, vm);
            RecomputeGroups(Messages, dayLabels: true);
        }
        else if (ThreadRoot is { } root && dto.ReplyToId == root.Id)
        {
            // Same sorted insertion as the main list, but with no day separators.
            var i = ThreadMessages.Count;
            while (i > 0 && ThreadMessages[i - 1].Dto.CreatedAt > dto.CreatedAt) i--;
            ThreadMessages.Insert(i, vm);
            RecomputeGroups(ThreadMessages, dayLabels: false);
        }
    }

    /// <summary>
    /// Recomputes grouping over the whole list after each insertion. A message continues the
    /// previous group when both fall on the same local day and the same local clock minute, share
    /// an author, and neither is a system message. For example, one author at 14:02:10 and 14:02:50
    /// groups, but 14:02:59 followed by 14:03:00 splits.
    /// </summary>
    private static void RecomputeGroups(IList<ChannelMessageVM> list, bool dayLabels)
    {
        DateTime? currentDay = null;
        ChannelMessageVM? prev = null;
        foreach (var vm in list)
        {
            var local = vm.Dto.CreatedAt.LocalDateTime;
            var day = local.Date;

            // Only the first message of each local day gets a label; the rest are cleared to null.
            if (dayLabels) vm.DayLabel = currentDay != day ? DayLabelFor(day) : null;

            var continuation = prev != null && currentDay == day && !vm.IsSystem && !prev.IsSystem
                && prev.Dto.AuthorId == vm.Dto.AuthorId
                && prev.Dto.CreatedAt.LocalDateTime.ToString("yyyyMMddHHmm") == local.ToString("yyyyMMddHHmm");
            vm.IsGroupContinuation = continuation;
            // Every message starts as a group end, and the previous one is reopened when the
            // current message continues it.
            if (prev != null) prev.IsGroupEnd = !continuation;
            vm.IsGroupEnd = true;

            currentDay = day;
            prev = vm;
        }
    }

    private static string DayLabelFor(DateTime day)
    {
        // Compared against today's local date: today and yesterday get fixed words, and older days
        // get the full French date in upper case.
        var today = DateTime.Today;
        if (day == today) return "AUJOURD'HUI";
        if (day == today.AddDays(-1)) return "HIER";
        return day.ToString("dddd d MMMM yyyy", new System.Globalization.CultureInfo("fr-FR"))
                  .ToUpperInvariant();
    }

    private void OnMessage(ChatMessageDto message, bool updated)
    {
        // Events for any channel other than the open one are ignored.
        if (SelectedChannel == null || message.ChannelId != SelectedChannel.Id) return;

        if (_all.TryGetValue(message.Id, out var existing))
        {
            // An edit replaces the DTO on the existing view model, so the list position and thread
            // references stay valid.
            existing.Dto = message; // message.updated : les références de thread restent valides
            return;
        }
        AddMessage(message);
        // Only a fresh message from someone else, in a visible channel the user belongs to, marks
        // the channel read.
        if (!updated && IsVisible && SelectedChannel.IsMember && message.AuthorId != App.Api.CurrentUser?.Id)
            _ = MarkReadAsync(SelectedChannel);
    }

    public async Task SendAsync(bool inThread = false)
    {
        if (SelectedChannel is not { IsMember: true } channel) return;

        // A thread reply sends the thread draft with no attachments and points at ThreadRoot; a
        // main send takes the text draft plus a copy of the attachment list.
        var content = (inThread ? ThreadDraft : MessageDraft).Trim();
        var drafts = inThread ? new List<DraftAttachment>() : DraftAttachments.ToList();
        if (content.Length == 0 && drafts.Count == 0) return;

        var replyTo = inThread ? ThreadRoot?.Id : null;
        try
        {
            // Un envoi rapide ne doit pas partir avant la fin d'un import
            foreach (var upload in drafts.Where(d => d.Upload != null))
            {
                // Failures are swallowed here because UploadImageAsync records them in Error,
                // which is checked next.
                try { await upload.Upload!; } catch { }
            }

            // The first failed attachment aborts the send and keeps the drafts, so the user can
            // remove it.
            if (drafts.FirstOrDefault(d => d.Error != null) is { } failed)
            {
                ErrorMessage = failed.Error;
                return;
            }

            // Drafts whose ToInput returns null are dropped.
            var attachments = drafts.Select(d => d.ToInput()).Where(a => a != null).Cast<ChatAttachmentInput>().ToList();
            // An attachment-only message gets placeholder text: "GIF" when every attachment is a
            // GIF, otherwise the singular or plural label by count.
            if (content.Length == 0)
                content = attachments.All(a => a.Kind == "gif") ? "GIF"
                    : attachments.Count == 1 ? "Pièce jointe" : "Pièces jointes";

            var message = await App.Api.SendChannelMessageAsync(channel.Id, content, replyTo, attachments);
            // Drafts are cleared only after the server accepts the message.
            if (inThread) ThreadDraft = "";
            else
            {
                MessageDraft = "";
                DraftAttachments.Clear();
            }

            // Le temps réel renvoie aussi le message, AddMessage est idempotent
            if (!_all.ContainsKey(message.Id)) AddMessage(message);
            // Bumps the root's reply count locally, so the count shown stays in step without a
            // reload.
            if (replyTo != null && ThreadRoot is { } tr)
                tr.Dto = tr.Dto with { ReplyCount = tr.Dto.ReplyCount + 1 };
            ErrorMessage = null;
        }
        catch (ApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch
        {
            ErrorMessage = "Envoi impossible.";
        }
    }

    public async Task EditMessageAsync(ChannelMessageVM message, string content)
    {
        if (SelectedChannel == null) return;
        try
        {
            var updated = await App.Api.EditChannelMessageAsync(SelectedChannel.Id, message.Id, content);
            message.Dto = updated;
        }
        catch (ApiException ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    public async Task DeleteMessageAsync(ChannelMessageVM message)
    {
        if (SelectedChannel == null) return;
        try
        {
            await App.Api.DeleteChannelMessageAsync(SelectedChannel.Id, message.Id);
            // The deletion is applied locally by flagging the message and blanking its text.
            message.Dto = message.Dto with { IsDeleted = true, Content = "" };
        }
        catch (ApiException ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    public async Task OpenThreadAsync(ChannelMessageVM root)
    {
        // The thread is first built from messages already in _all, sorted by date.
        ThreadRoot = root;
        ThreadMessages.Clear();
        ThreadDraft = "";

        foreach (var vm in _all.Values.Where(m => m.Dto.ReplyToId == root.Id)
                                        .OrderBy(m => m.Dto.CreatedAt))
            ThreadMessages.Add(vm);
        RecomputeGroups(ThreadMessages, dayLabels: false);

        // la fenêtre récente peut ne pas couvrir un vieux message : on rattrape
        if (ThreadMessages.Count < root.ReplyCount && SelectedChannel is { } channel)
        {
            try
            {
                var older = await App.Api.GetChannelMessagesAsync(channel.Id, limit: 1000);
                // un autre salon a pu être ouvert pendant la requête
                if (SelectedChannel?.Id != channel.Id) return;
                foreach (var dto in older) AddMessage(dto);
                App.Realtime.PrimeChannelMessages(older);
            }
            catch { }
        }
    }

    public void CloseThread() => ThreadRoot = null;

    /// <summary>
    /// Matching is by extension only and ignores case.
    /// </summary>
    public static bool IsImagePath(string path)
        => ImageExtensions.Contains(System.IO.Path.GetExtension(path));
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" };

    /// <summary>Fichiers déposés sur la zone de saisie : on garde les images, on les envoie tout de suite.</summary>
    public void AddLocalImages(IEnumerable<string> paths)
    {
        // Non-image paths are skipped silently, and a path already in the drafts is not added
        // twice.
        foreach (var path in paths.Where(IsImagePath))
        {
            if (DraftAttachments.Any(d => d.LocalPath == path)) continue;

            var draft = new DraftAttachment
            {
                Kind = "file",
                Name = System.IO.Path.GetFileName(path),
                LocalPath = path,
                IsUploading = true
            };
            // L'envoi ne peut pas lire un fichier local : il attend la fin du transfert.
            draft.Upload = UploadImageAsync(draft);
            DraftAttachments.Add(draft);
        }
    }

    private static async Task UploadImageAsync(DraftAttachment draft)
    {
        try
        {
            // Progress<T> is created on the calling thread and reports back through its context.
            // For example, 512 of 2048 bytes gives 25, and an unknown total of 0 reports 0.
            var progress = new Progress<(long Sent, long Total)>(p =>
                draft.Progress = p.Total > 0 ? Math.Min(100, 100.0 * p.Sent / p.Total) : 0);
            var uploaded = await Services.MessagingImages.UploadAsync(draft.LocalPath!, progress);
            draft.Id = uploaded.FileId;
            draft.Progress = 100;
        }
        catch (ApiException ex)
        {
            // Errors are stored on the draft instead of thrown, so the Upload task always
            // completes normally.
            draft.Error = ex.Message;
        }
        catch (Exception ex)
        {
            draft.Error = "Envoi de l'image impossible : " + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the spinner always stops.
            draft.IsUploading = false;
        }
    }

    public void AddGif(ChatGifDto gif)
    {
        // The same GIF URL is not added twice.
        if (DraftAttachments.Any(d => d.Kind == "gif" && d.Url == gif.Url)) return;
        DraftAttachments.Add(new DraftAttachment
        {
            Kind = "gif",
            Name = "GIF",
            Url = gif.Url
        });
    }

    public void AddCloudAttachment(string kind, string id, string name)
    {
        // A cloud item is deduplicated by kind and id.
        if (DraftAttachments.Any(d => d.Kind == kind && d.Id == id)) return;
        DraftAttachments.Add(new DraftAttachment { Kind = kind, Id = id, Name = name });
    }

    // ---------- recherche ----------

    public async Task SearchAsync()
    {
        var q = SearchText.Trim();
        // A query shorter than two characters after trimming leaves search mode instead of calling
        // the server.
        if (q.Length < 2) { IsSearchMode = false; return; }
        try
        {
            var results = await App.Api.SearchChatAsync(q);
            SearchResults.Clear();
            foreach (var dto in results) SearchResults.Add(new ChannelMessageVM { Dto = dto });
            IsSearchMode = true;
            OnPropertyChanged(nameof(SearchTitle));
            ErrorMessage = null;
        }
        catch (ApiException ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    public void ClearSearch()
    {
        // Also empties the results so a later search starts from a clean list.
        SearchText = "";
        SearchResults.Clear();
        IsSearchMode = false;
    }

    // ---------- salons : parcourir / créer / gérer ----------

    public async Task BrowseAsync()
    {
        try
        {
            var list = await App.Api.BrowseChannelsAsync();
            BrowseChannels.Clear();
            foreach (var c in list) BrowseChannels.Add(new ChannelItemVM { Dto = c });
            // Browse turns search off, but an open pins or saved view still hides the directory.
            IsSearchMode = false;
            IsBrowseMode = true;
            ErrorMessage = null;
        }
        catch (ApiException ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    public void CloseBrowse() => IsBrowseMode = false;

    /// <summary>Crée un salon puis l'ouvre.</summary>
    public async Task<ChannelItemVM?> CreateChannelAsync(string name, string description, bool isPrivate, IEnumerable<string> memberIds)
    {
        // No catch here: API failures propagate to the caller. The method returns null when the
        // reloaded channel list lacks the new id.
        var dto = await App.Api.CreateChannelAsync(name, description, isPrivate, memberIds);
        await LoadChannelsAsync();
        var item = Channels.FirstOrDefault(c => c.Id == dto.Id);
        if (item is not null) await SelectChannelAsync(item);
        return item;
    }

    /// <summary>Démarre (ou reprend) une discussion privée avec ces personnes.</summary>
    public async Task OpenDmAsync(IEnumerable<string> userIds)
    {
        // Reloads first, so the returned DM is present in Dms before it is selected.
        var dto = await App.Api.OpenDmAsync(userIds);
        await LoadChannelsAsync();
        var item = Dms.FirstOrDefault(c => c.Id == dto.Id);
        if (item is not null) await SelectChannelAsync(item);
    }

    /// <summary>Rejoindre un salon public depuis le répertoire.</summary>
    public async Task JoinAsync()
    {
        // API failures propagate to the caller. After joining, the reloaded list entry is used, or
        // a new item built from the returned DTO.
        if (SelectedChannel is not { } channel) return;
        var dto = await App.Api.JoinChannelAsync(channel.Id);
        IsBrowseMode = false;
        await LoadChannelsAsync();

        var item = Channels.FirstOrDefault(c => c.Id == dto.Id) ?? new ChannelItemVM { Dto = dto };
        // Clearing the selection first skips SelectChannelAsync's same-item check and its realtime
        // leave of the previewed channel.
        SelectedChannel = null;
        await SelectChannelAsync(item);
    }

    public async Task LeaveAsync()
    {
        if (SelectedChannel is not { } channel) return;
        // Leave, close, then reload, so the channel disappears from the list after the view has
        // already closed.
        await App.Api.LeaveChannelAsync(channel.Id);
        await CloseChannelAsync();
        await LoadChannelsAsync();
    }

    public async Task ArchiveAsync()
    {
        if (SelectedChannel is not { } channel) return;
        // Same sequence as LeaveAsync, with the channel archived on the server.
        await App.Api.ArchiveChannelAsync(channel.Id);
        await CloseChannelAsync();
        await LoadChannelsAsync();
    }

    public async Task RenameAsync(string name, string description)
    {
        if (SelectedChannel is not { } channel) return;
        var dto = await App.Api.UpdateChannelAsync(channel.Id, name, description);
        // The returned DTO is applied at once, so the header updates before the reload finishes.
        channel.Dto = dto;
        await LoadChannelsAsync();
    }

    public async Task RefreshSelectedAsync()
    {
        await LoadChannelsAsync();
        OnPropertyChanged(nameof(CurrentMembers));
    }

    /// <summary>
    /// Empty when nothing is selected or the DTO has no member list.
    /// </summary>
    public List<ChannelMemberDto> CurrentMembers => SelectedChannel?.Dto.Members ?? [];

    /// <summary>
    /// Invoke blocks the raising thread until the action has run on the UI thread; async work
    /// started inside the action is not awaited.
    /// </summary>
    private static void Dispatch(Action action) => Application.Current.Dispatcher.Invoke(action);
}
