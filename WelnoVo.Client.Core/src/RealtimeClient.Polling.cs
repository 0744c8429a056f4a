using System.Collections.Concurrent;
using System.Linq;

namespace WelnoVo.Client.Core;

/// <summary>
/// Polling side of the realtime client. Each cycle sends a heartbeat, raises
/// presence, viewer, sharing and revision-change events from the snapshot,
/// and then polls the joined task room and chat channel for new or edited
/// messages.
///
/// <para>
/// Only one task and one channel are joined at a time: joining another one
/// replaces the previous join and resets the seen-message state.
/// </para>
/// </summary>
public sealed partial class RealtimeClient
{
    public Task JoinChannelAsync(string channelId)
    {
        _joinedChannelId = channelId;
        // Cleared so messages of the newly joined channel are raised once as new rather than
        // matched against another channel's ids.
        _seenChatMessages.Clear();
        return Task.CompletedTask;
    }

    public Task LeaveChannelAsync(string channelId)
    {
        // Leaving a channel that isn't the joined one is a no-op, so a late leave can't undo a
        // newer join.
        if (_joinedChannelId == channelId)
        {
            _joinedChannelId = null;
            _seenChatMessages.Clear();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Records the latest channel-message state (after a send or bulk load) so
    /// the polling loop doesn't raise the echo back as a duplicate new-message
    /// event. The REST responses are already the authoritative copy.
    /// </summary>
    public void PrimeChannelMessages(IEnumerable<ChatMessageDto> messages)
    {
        foreach (var m in messages)
        {
            // Overwrites rather than adds, so a message already seen with older state is brought
            // up to date and won't be raised as an edit.
            _seenChatMessages[m.Id] = (m.EditedAt, m.IsDeleted, m.ReplyCount);
        }
    }

    public Task SetStatusAsync(string status)
    {
        // Only "online" / "away" are client-settable; the next heartbeat
        // publishes it.
        _status = status == "away" ? "away" : "online";
        return Task.CompletedTask;
    }

    public Task JoinTaskAsync(string taskId)
    {
        _joinedTaskId = taskId;
        _seenMessages.Clear();
        return Task.CompletedTask;
    }

    public Task LeaveTaskAsync(string taskId)
    {
        // A late leave for an older task must not clear the newer join.
        if (_joinedTaskId == taskId)
        {
            _joinedTaskId = null;
            _seenMessages.Clear();
        }
        return Task.CompletedTask;
    }

    public Task SetTypingAsync(string taskId, bool isTyping)
        => Task.CompletedTask;

    public Task ViewFileAsync(string fileId)
    {
        _viewingFileId = fileId;
        return Task.CompletedTask;
    }

    public Task UnviewFileAsync(string fileId)
    {
        // Only clears when it matches, so an unview arriving after a switch to another file keeps
        // the new file viewed.
        if (_viewingFileId == fileId)
        {
            _viewingFileId = null;
        }
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the loop stops issuing heartbeats; an in-flight heartbeat could
        // otherwise republish the status after the offline call below.
        _cts?.Cancel();
        if (_api is not null)
        {
            // Failures are swallowed so disposal always finishes; the loop is still awaited and
            // the token source disposed even when going offline fails.
            try { await _api.SetOfflineAsync().ConfigureAwait(false); } catch { }
        }
        if (_loop is not null)
        {
            // The loop exits through its OperationCanceledException handlers, so awaiting it here
            // means no heartbeat touches _api after disposal.
            try { await _loop.ConfigureAwait(false); } catch { }
        }
        _cts?.Dispose();
        _cts = null;
        _connected = false;
    }

    private string _status = "online"; // online | away
    private int _lastFilesRev = -1;
    private int _lastTasksRev = -1;
    private int _lastNotifRev = -1;
    private int _lastChatRev = -1;
    // id -> (EditedAt, IsDeleted, ReplyCount); concurrent because joins and primes come from the UI
    // thread while the loop writes.
    private readonly ConcurrentDictionary<string, (DateTimeOffset? EditedAt, bool IsDeleted, int ReplyCount)> _seenChatMessages = new();
    private readonly HashSet<string> _seenNotifications = new();
    private readonly ConcurrentDictionary<string, (DateTimeOffset? EditedAt, bool IsDeleted)> _seenMessages = new();
    private readonly Dictionary<string, List<string>> _lastViewers = new();
    private List<string> _lastSharing = new();
    private async Task PollLoopAsync(CancellationToken ct)
    {
        // The first successful snapshot only records the revisions as a baseline, so nothing is
        // raised for changes made before connecting.
        var first = true;
        var primed = false;
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var snap = await _api!.HeartbeatAsync(_status, _viewingFileId, ct).ConfigureAwait(false);
                // Any success resets the count, so only consecutive failures can lead to a
                // disconnect.
                failures = 0;

                if (!_connected)
                {
                    _connected = true;
                    Connected?.Invoke();
                }

                var users = snap.Users
                    .Select(u => new PresenceUser(u.UserId, u.Status))
                    .ToList();
                PresenceUpdated?.Invoke(users);

                EmitViewerChanges(snap.Viewers);
                EmitSharingChanges(snap.Sharing);

                // first stays true until a heartbeat succeeds, so the baseline is taken from the
                // first successful snapshot, not the first attempt.
                if (first)
                {
                    _lastFilesRev = snap.Revision.Files;
                    _lastTasksRev = snap.Revision.Tasks;
                    _lastNotifRev = snap.Revision.Notif;
                    _lastChatRev = snap.Revision.Chat;
                    primed = await PrimeNotificationsAsync(ct).ConfigureAwait(false);
                    first = false;
                }
                else
                {
                    // Compared for inequality rather than greater-than, so a counter that goes
                    // down also raises an event.
                    if (snap.Revision.Files != _lastFilesRev)
                    {
                        // Stored before raising so a handler that throws doesn't make the next
                        // cycle raise the same change again.
                        _lastFilesRev = snap.Revision.Files;
                        FilesChanged?.Invoke(new FilesChangedEvent("changed", null, null));
                    }
                    if (snap.Revision.Tasks != _lastTasksRev)
                    {
                        _lastTasksRev = snap.Revision.Tasks;
                        TasksChanged?.Invoke(new TasksChangedEvent("changed", string.Empty));
                    }
                    // Until priming succeeds each cycle primes again, so notifications already there
                    // are not raised as new; the revision is stored only once a fetch succeeded.
                    if (!primed)
                    {
                        primed = await PrimeNotificationsAsync(ct).ConfigureAwait(false);
                    }
                    else if (snap.Revision.Notif != _lastNotifRev
                        && await EmitNewNotificationsAsync(ct).ConfigureAwait(false))
                    {
                        _lastNotifRev = snap.Revision.Notif;
                    }
                    if (snap.Revision.Chat != _lastChatRev)
                    {
                        _lastChatRev = snap.Revision.Chat;
                        ChatChanged?.Invoke();
                    }
                }

                // Read afresh each cycle, so a join or leave takes effect on the next poll.
                if (_joinedTaskId is not null)
                {
                    await PollMessagesAsync(_joinedTaskId, ct).ConfigureAwait(false);
                }
                if (_joinedChannelId is not null)
                {
                    await PollChannelMessagesAsync(_joinedChannelId, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Normal during shutdown.
                break;
            }
            catch
            {
                failures++;
                // With a 4-second interval and 3 failures, disconnect is raised after roughly 12
                // seconds of misses; it is raised once until a heartbeat succeeds again.
                if (_connected && failures >= FailuresBeforeDisconnect)
                {
                    _connected = false;
                    Disconnected?.Invoke();
                }
            }

            try
            {
                // The delay also runs after failures, so retries keep the same 4-second pace with
                // no backoff.
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Derives the set of users with an active share from the heartbeat's
    /// sharing field, the same way viewer changes are derived, and raises
    /// <see cref="ScreenSharesChanged"/> only when that set changes.
    /// </summary>
    private void EmitSharingChanges(List<PresenceSharingDto>? sharing)
    {
        var list = sharing ?? new List<PresenceSharingDto>();
        // Sorted ids form the fingerprint, so the same sharers in a different order don't raise an
        // event.
        var fp = list.Select(s => s.UserId).OrderBy(s => s).ToList();
        if (fp.SequenceEqual(_lastSharing))
        {
            return;
        }
        _lastSharing = fp;
        ScreenSharesChanged?.Invoke(list);
    }

    private void EmitViewerChanges(Dictionary<string, List<string>> viewers)
    {
        var me = _api?.CurrentUser?.Id;
        foreach (var (fileId, ids) in viewers)
        {
            // The current user is dropped so its own viewing of a file never shows up as another
            // viewer.
            var filtered = ids.Where(u => u != me).ToList();
            // A file seen for the first time always raises, even with an empty filtered list.
            if (!_lastViewers.TryGetValue(fileId, out var prev) || !prev.SequenceEqual(filtered))
            {
                _lastViewers[fileId] = filtered;
                FileViewersChanged?.Invoke(new FileViewersEvent(fileId, filtered));
            }
        }

        // Files that dropped to zero viewers are absent from the heartbeat
        // payload entirely; clear them instead of freezing on the last known set.
        foreach (var fileId in _lastViewers.Keys.Where(k => !viewers.ContainsKey(k)).ToList())
        {
            _lastViewers.Remove(fileId);
            FileViewersChanged?.Invoke(new FileViewersEvent(fileId, new List<string>()));
        }
    }

    /// <summary>
    /// Primes the "already seen" set at sign-in so notifications that existed
    /// before the client connected don't replay as a burst of events.
    /// </summary>
    private async Task<bool> PrimeNotificationsAsync(CancellationToken ct)
    {
        try
        {
            foreach (var n in await _api!.GetNotificationsAsync(ct: ct).ConfigureAwait(false))
            {
                _seenNotifications.Add(n.Id);
            }
            return true;
        }
        catch { return false; /* the next cycle primes again */ }
    }

    private async Task<bool> EmitNewNotificationsAsync(CancellationToken ct)
    {
        try
        {
            var notifications = await _api!.GetNotificationsAsync(ct: ct).ConfigureAwait(false);
            // Walked in reverse so the oldest new notification is raised first, assuming the
            // server returns newest first.
            foreach (var n in notifications.AsEnumerable().Reverse())
            {
                // Add returns false for ids already seen, which also suppresses duplicates within
                // one response.
                if (!_seenNotifications.Add(n.Id))
                {
                    continue;
                }
                NotificationReceived?.Invoke(new NotificationEvent(n));
            }
            return true;
        }
        catch { return false; /* transient */ }
    }

    private async Task PollMessagesAsync(string taskId, CancellationToken ct)
    {
        try
        {
            var list = await _api!.GetMessagesAsync(taskId, ct).ConfigureAwait(false);
            // Bail if the joined task changed while the request was in flight.
            if (_joinedTaskId != taskId) return;
            foreach (var m in list)
            {
                if (!_seenMessages.TryGetValue(m.Id, out var seen))
                {
                    _seenMessages[m.Id] = (m.EditedAt, m.IsDeleted);
                    MessageReceived?.Invoke(new MessageEvent(m));
                    continue;
                }
                // Only EditedAt and IsDeleted are compared; other field changes never raise
                // MessageUpdated.
                if (seen.EditedAt != m.EditedAt || seen.IsDeleted != m.IsDeleted)
                {
                    _seenMessages[m.Id] = (m.EditedAt, m.IsDeleted);
                    MessageUpdated?.Invoke(new MessageEvent(m));
                }
            }
        }
        catch { /* transient; next cycle will retry */ }
    }

    /// <summary>
    /// Poll the joined channel for new messages and for edits, deletions or
    /// reply-count changes on messages already seen.
    /// </summary>
    private async Task PollChannelMessagesAsync(string channelId, CancellationToken ct)
    {
        try
        {
            // Only the latest 200 messages are fetched; older ones outside that window are never
            // raised.
            var list = await _api!.GetChannelMessagesAsync(channelId, before: null, limit: 200, ct).ConfigureAwait(false);
            // Bail if the joined channel changed while the request was in flight.
            if (_joinedChannelId != channelId) return;
            foreach (var m in list)
            {
                if (!_seenChatMessages.TryGetValue(m.Id, out var seen))
                {
                    _seenChatMessages[m.Id] = (m.EditedAt, m.IsDeleted, m.ReplyCount);
                    ChatMessageReceived?.Invoke(new ChatMessageEvent(m));
                    continue;
                }
                // ReplyCount is compared too, so a new thread reply raises an update on the parent
                // message.
                if (seen.EditedAt != m.EditedAt || seen.IsDeleted != m.IsDeleted || seen.ReplyCount != m.ReplyCount)
                {
                    _seenChatMessages[m.Id] = (m.EditedAt, m.IsDeleted, m.ReplyCount);
                    ChatMessageUpdated?.Invoke(new ChatMessageEvent(m));
                }
            }
        }
        catch { /* next cycle retries */ }
    }
}
