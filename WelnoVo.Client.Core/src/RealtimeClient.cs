/*
 * Declares the payloads and public events of the realtime client; the polling loop raises these
 * events from each heartbeat snapshot and from polling the joined task and channel.
 */
namespace WelnoVo.Client.Core;

/// <summary>Event payloads delivered by the realtime client.</summary>
public sealed record FileViewersEvent(string FileId, List<string> Viewers);
/// <summary>
/// When raised for a tasks revision change, Kind is "changed" and TaskId is empty, since the
/// heartbeat carries no task identity.
/// </summary>
public sealed record TasksChangedEvent(string Kind, string TaskId);
public sealed record MessageEvent(MessageDto Message);
public sealed record TypingEvent(string TaskId, string UserId, string DisplayName, bool IsTyping);
public sealed record NotificationEvent(NotificationDto Notification);
public sealed record ChatMessageEvent(ChatMessageDto Message);

public sealed partial class RealtimeClient : IAsyncDisposable
{
    /// <summary>
    /// Becomes true after a successful heartbeat and false after three consecutive failed cycles or
    /// on disposal.
    /// </summary>
    public bool IsConnected => _connected;

    public event Action<List<PresenceUser>>? PresenceUpdated;
    public event Action<List<PresenceSharingDto>>? ScreenSharesChanged;
    public event Action<FilesChangedEvent>? FilesChanged;
    public event Action<LocksChangedEvent>? LocksChanged;
    /// <summary>
    /// Viewers never includes the current user; an empty list means the file dropped out of the
    /// heartbeat.
    /// </summary>
    public event Action<FileViewersEvent>? FileViewersChanged;
    public event Action<TasksChangedEvent>? TasksChanged;
    public event Action<MessageEvent>? MessageReceived;
    public event Action<MessageEvent>? MessageUpdated;
    public event Action<TypingEvent>? TypingChanged;
    public event Action<NotificationEvent>? NotificationReceived;
    public event Action? ChatChanged;
    public event Action<ChatMessageEvent>? ChatMessageReceived;
    public event Action<ChatMessageEvent>? ChatMessageUpdated;
    public event Action? Connected;
    public event Action? Disconnected;
}
