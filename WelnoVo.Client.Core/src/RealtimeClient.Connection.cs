namespace WelnoVo.Client.Core;

/// <summary>
/// Presence/change sync, implemented by polling the platform's heartbeat
/// endpoint. Each heartbeat returns presence, the change-revision counters,
/// per-file viewers and active screen shares, which is all this client needs
/// to keep its views live.
/// </summary>
public sealed partial class RealtimeClient
{
    public RealtimeClient()
    {
    }

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(4);

    // 3 consecutive misses flip us to "disconnected" so a single dropped
    // request doesn't show transient offline UI.
    private const int FailuresBeforeDisconnect = 3;

    private ApiClient? _api;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private string? _viewingFileId;
    private string? _joinedTaskId;
    private string? _joinedChannelId;
    private bool _connected;

    public Task ConnectAsync(ApiClient api)
    {
        _api = api;
        // Cancels any previous loop without awaiting it, so for a short time two loops can be
        // running.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        // The loop runs on the thread pool, so every event is raised off the UI thread.
        _loop = Task.Run(() => PollLoopAsync(_cts.Token));
        return Task.CompletedTask;
    }
}
