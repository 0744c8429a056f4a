/*
 * Covers the realtime client, the dashboard, global search, the Jarvis assistant, admin statistics
 * and activity, and the app-installer endpoints. Each test starts a new TestServer and works
 * through the server's admin client, adding a second user where another user's view matters.
 * Realtime tests attach event handlers before connecting. They then await TaskCompletionSources or
 * a channel with timeouts, so a missing event fails the test instead of hanging it.
 */
using System.Text;

namespace WelnoVo.Client.Core.Tests;

public class MiscTests
{
    private static MemoryStream Text(string s) => new(Encoding.UTF8.GetBytes(s));

    [Fact]
    public async Task Heartbeat_DrivesTheRealtimeEvents()
    {
        await using var srv = await TestServer.StartAsync();
        var marie = await srv.NewUserAsync("marie", "Marie");
        var f = await srv.Admin.UploadNewFileAsync("", "a.txt", Text("a"));
        // Marie reports herself as "away" and viewing the file, so the realtime client can see
        // both as soon as it connects.
        await marie.HeartbeatAsync("away", f.FileId);

        var rt = new RealtimeClient();
        // Completions run asynchronously so the test's awaits don't continue inline on the
        // realtime client's event-raising thread.
        const TaskCreationOptions async = TaskCreationOptions.RunContinuationsAsynchronously;
        var connected = new TaskCompletionSource(async);
        var presence = new TaskCompletionSource<List<PresenceUser>>(async);
        var viewers = new TaskCompletionSource<FileViewersEvent>(async);
        var files = new TaskCompletionSource(async);
        var notified = new TaskCompletionSource<NotificationEvent>(async);
        var chat = new TaskCompletionSource<ChatMessageEvent>(async);
        rt.Connected += () => connected.TrySetResult();
        rt.PresenceUpdated += p => presence.TrySetResult(p);
        rt.FileViewersChanged += e => viewers.TrySetResult(e);
        rt.FilesChanged += _ => files.TrySetResult();
        rt.NotificationReceived += n => notified.TrySetResult(n);
        rt.ChatMessageReceived += m => chat.TrySetResult(m);
        var channel = (await srv.Admin.CreateChannelAsync("direct", null, false, new[] { marie.CurrentUser!.Id }))!;
        // The channel is joined before connecting, so its chat messages are delivered on this
        // connection.
        await rt.JoinChannelAsync(channel.Id);
        await rt.ConnectAsync(srv.Admin);
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Presence must show Marie with the status she sent.
        Assert.Equal("away", (await presence.Task).Single(p => p.UserId == marie.CurrentUser!.Id).Status);
        var seen = await viewers.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The viewer event names the file and Marie as its only viewer.
        Assert.Equal((f.FileId, marie.CurrentUser!.Id), (seen.FileId, seen.Viewers.Single()));
        await Task.Delay(500); // the first cycle primes the notifications already there

        await marie.RenameFileAsync(f.FileId, "b.txt");
        await marie.CreateTaskAsync("Pour l'admin", null, "low", "todo", srv.Admin.CurrentUser!.Id);
        await marie.SendChannelMessageAsync(channel.Id, "Bonjour");
        await files.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The rename, the task assignment and the chat message must each arrive through their own
        // event.
        Assert.Equal("Bonjour", (await chat.Task.WaitAsync(TimeSpan.FromSeconds(10))).Message.Content);
        Assert.Equal("task.assigned", (await notified.Task.WaitAsync(TimeSpan.FromSeconds(10))).Notification.Type);
        Assert.True(rt.IsConnected);
        await rt.DisposeAsync();
        // The presence list given back to Marie's heartbeat holds a single user.
        Assert.Single((await marie.HeartbeatAsync("online", null))!.Users);
    }

    [Fact]
    public async Task ScreenShares_FollowTheSharePage()
    {
        await using var srv = await TestServer.StartAsync();
        var marie = await srv.NewUserAsync("marie", "Marie");
        await marie.HeartbeatAsync("online", null);
        // An unbounded channel keeps every ScreenSharesChanged list in order, so the start of the
        // share and its end can be read one after the other.
        var changes = System.Threading.Channels.Channel.CreateUnbounded<List<PresenceSharingDto>>();
        var rt = new RealtimeClient();
        rt.ScreenSharesChanged += list => changes.Writer.TryWrite(list);
        // What share.html sends with the token the view hands it.
        using var http = new HttpClient();
        // Marie's own access token is used, so the share is registered as hers.
        http.DefaultRequestHeaders.Authorization = new("Bearer", marie.AccessToken);
        (await http.PostAsync(srv.Url + "/api/presence/sharing", null)).EnsureSuccessStatusCode();

        await rt.ConnectAsync(srv.Admin);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var sharing = await changes.Reader.ReadAsync(cts.Token);
        Assert.Equal(("Marie", marie.CurrentUser!.Id), (sharing.Single().DisplayName, sharing.Single().UserId));
        (await http.DeleteAsync(srv.Url + "/api/presence/sharing")).EnsureSuccessStatusCode();
        // Ending the share yields an empty list as the next change.
        Assert.Empty(await changes.Reader.ReadAsync(cts.Token));
        await rt.DisposeAsync();
    }

    [Fact]
    public async Task Dashboard_GroupsMyTasksAndCounts()
    {
        await using var srv = await TestServer.StartAsync();
        var marie = await srv.NewUserAsync("marie", "Marie");
        var me = marie.CurrentUser!.Id;
        // One task due three days ago, one due in five days, one with no date, and one already
        // done. The done one must appear in none of the dashboard groups.
        await srv.Admin.CreateTaskAsync("En retard", null, "low", "todo", me, dueAt: DateTimeOffset.Now.AddDays(-3).ToString("o"));
        await srv.Admin.CreateTaskAsync("Plus tard", null, "low", "todo", me, dueAt: DateTimeOffset.Now.AddDays(5).ToString("o"));
        await srv.Admin.CreateTaskAsync("Sans date", null, "low", "todo", me);
        await srv.Admin.CreateTaskAsync("Finie", null, "low", "done", me);
        await srv.Admin.UploadNewFileAsync("", "a.txt", Text("a"));
        var channel = (await srv.Admin.CreateChannelAsync("c", null, false, new[] { me }))!;
        await srv.Admin.SendChannelMessageAsync(channel.Id, "Coucou @Marie");

        var d = (await marie.GetDashboardAsync())!;
        Assert.Equal("En retard", d.Tasks.Overdue.Single().Title);
        Assert.Empty(d.Tasks.Today);
        Assert.Equal("Plus tard", d.Tasks.Upcoming.Single().Title);
        Assert.Equal("Sans date", d.Tasks.NoDue!.Single().Title);
        Assert.Equal("a.txt", d.RecentFiles.Single().Name);
        Assert.Equal("chat.mention", d.Mentions.Single().Type);
        // Unread counts: the mention gives 1 chat, the assigned tasks count 0, and the new file
        // counts 1.
        Assert.Equal((1, 0, 1), (d.Unread.Chat, d.Unread.Tasks, d.Unread.Files));
    }

    [Fact]
    public async Task GlobalSearch_AcrossFilesTasksAndMessages()
    {
        await using var srv = await TestServer.StartAsync();
        var marie = await srv.NewUserAsync("marie");
        var api = srv.Admin;
        await api.UploadNewFileAsync("", "budget.txt", Text("total annuel"));
        await api.UploadNewFileAsync("", "notes.txt", Text("le budget de mars"));
        await marie.CreateTaskAsync("Préparer le budget", null, "low", "todo", null!);
        var c = (await api.CreateChannelAsync("c", null, true))!;
        await api.SendChannelMessageAsync(c.Id, "budget validé");

        var r = (await api.GlobalSearchAsync("budget"))!;
        // A name match and a content match go into separate result lists.
        Assert.Equal("budget.txt", r.Names.Single().Name);
        Assert.Equal("notes.txt", r.Contents.Single().Name);
        Assert.Equal("Préparer le budget", r.Tasks.Single().Title);
        Assert.Equal("c", r.Messages.Single().ChannelName);
        var mine = (await api.GlobalSearchAsync("budget", author: marie.CurrentUser!.Id))!;
        // The author filter keeps only Marie's task.
        Assert.Equal((0, 0, 1, 0), (mine.Names.Count, mine.Contents.Count, mine.Tasks.Count, mine.Messages.Count));
        // Marie's search returns no messages from channel "c".
        Assert.Empty((await marie.GlobalSearchAsync("budget"))!.Messages);
    }

    [Fact]
    public async Task Jarvis_WritesSearchesAndKeepsTheSample()
    {
        await using var srv = await TestServer.StartAsync();
        var api = srv.Admin;
        Assert.True((await api.JarvisStatusAsync())!.Enabled);
        // "fix" returns the test sentence with its extra spaces removed, capitalised and ended
        // with a full stop.
        var fixedText = (await api.JarvisWriteAsync(new JarvisWriteRequest("win-1", "fix", null, "bonjour   tout le monde", "")))!;
        Assert.Equal("Bonjour tout le monde.", fixedText.Text);
        // The job is stored under the window id "win-1" and can be read back, already done, with
        // the same text.
        var job = (await api.JarvisJobAsync("win-1"))!;
        Assert.True(job.Done);
        Assert.Equal(fixedText.Text, job.Text);
        Assert.Equal("Un. Deux.", (await api.JarvisWriteAsync(new JarvisWriteRequest("win-2", "shorten", null, "Un. Deux. Trois.", "")))!.Text);

        // Jarvis search finds the file by name and returns it as a "file" reference.
        var f = await api.UploadNewFileAsync("", "contrat.txt", Text("x"));
        var found = (await api.JarvisSearchAsync("contrat"))!;
        Assert.Equal(("file", f.FileId), (found.Refs.Single().Kind, found.Refs.Single().Id));
        Assert.Contains("contrat.txt", found.Answer);

        await api.SetJarvisSampleAsync("Style sobre.");
        Assert.Equal("Style sobre.", await api.GetJarvisSampleAsync());
        Assert.True((await api.JarvisStatusAsync())!.HasSample);
    }

    [Fact]
    public async Task AdminStats()
    {
        await using var srv = await TestServer.StartAsync();
        var folder = await srv.Admin.CreateFolderAsync(null!, "Docs");
        var f = await srv.Admin.UploadNewFileAsync(folder.Id, "a.txt", Text("12345"));
        await srv.Admin.UploadNewVersionAsync(f.FileId, 1, Text("123"));
        var marie = await srv.NewUserAsync("marie");

        var stats = (await srv.Admin.GetAdminStatsAsync())!;
        // Storage counts every version: 5 bytes plus 3 bytes make 8 bytes over 2 versions.
        Assert.Equal((8L, 2), (stats.Storage.UsedBytes, stats.Storage.VersionCount));
        Assert.Equal((1, 1), (stats.Counts.Files, stats.Counts.Folders));
        // The folder's size counts only the current version, which is 3 bytes.
        Assert.Equal(("Docs", 3L), (stats.TopFolders.Single().Name, stats.TopFolders.Single().Size));
        Assert.Equal(2, stats.Users.Count);
        Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => marie.GetAdminStatsAsync())).StatusCode);
    }

    [Fact]
    public async Task AdminActivity_FiltersAndCsv()
    {
        await using var srv = await TestServer.StartAsync();
        var marie = await srv.NewUserAsync("marie", "Marie");
        var f = await marie.UploadNewFileAsync("", "rapport.txt", Text("a"));
        await srv.Admin.CreateTaskAsync("Tâche", null, "low", "todo", null!);
        var api = srv.Admin;

        var all = (await api.GetAdminActivityAsync())!;
        Assert.Equal("Fichiers", all.Families["file"]);
        // Filtering by Marie lists her upload before her login.
        Assert.Equal(new[] { "file.upload", "auth.login" },
            (await api.GetAdminActivityAsync(user: marie.CurrentUser!.Id))!.Entries.Select(e => e.Action));
        Assert.Equal("task.create", (await api.GetAdminActivityAsync(action: "task"))!.Entries.Single().Action);
        // Leading and trailing spaces in the query are ignored.
        Assert.Equal(f.FileId, (await api.GetAdminActivityAsync(q: " rapport "))!.Entries.Single().EntityId);
        // Nothing was logged before yesterday, while a five-minute window holds everything.
        Assert.Empty((await api.GetAdminActivityAsync(to: DateTimeOffset.UtcNow.AddDays(-1)))!.Entries);
        Assert.Equal(all.Entries.Count, (await api.GetAdminActivityAsync(from: DateTimeOffset.UtcNow.AddMinutes(-5)))!.Entries.Count);
        Assert.Single((await api.GetAdminActivityAsync(limit: 1))!.Entries);

        var csv = Encoding.UTF8.GetString(await api.DownloadAdminActivityCsvAsync(action: "file"));
        // The CSV starts with a byte-order mark and uses CRLF line endings. Its fields are
        // separated by semicolons, with the values in quotes.
        var lines = csv.TrimStart('\uFEFF').Trim().Split("\r\n");
        Assert.Equal("Date;Utilisateur;Action;Libellé;Type;Élément", lines[0]);
        Assert.Contains("\"Marie\";\"file.upload\"", lines.Single(l => l.Contains("rapport.txt")));
        await Assert.ThrowsAsync<ApiException>(() => marie.GetAdminActivityAsync());
    }

    [Fact]
    public async Task AppVersion_AndInstaller()
    {
        // A random suffix keeps parallel runs from sharing the installer file.
        var installer = Path.Combine(Path.GetTempPath(), "WelnoVo-Setup-" + Guid.NewGuid().ToString("N")[..6] + ".exe");
        await File.WriteAllBytesAsync(installer, new byte[3000]);
        try
        {
            await using (var bare = await TestServer.StartAsync())
                Assert.False((await bare.Admin.GetAppVersionAsync())!.Available);
            await using var srv = await TestServer.StartAsync("--App:Version", "1.2.0", "--App:InstallerPath", installer);
            var v = (await srv.Admin.GetAppVersionAsync())!;
            Assert.Equal((true, "1.2.0", 3000L), (v.Available, v.Version, v.SizeBytes));
            using var ms = new MemoryStream();
            var percents = new List<double>();
            await srv.Admin.DownloadInstallerAsync(v.DownloadUrl!, ms, new SyncProgress<double>(percents.Add));
            Assert.Equal(3000, ms.Length);
            // Progress is reported as a percentage, ending at 100.
            Assert.Equal(100, percents[^1]);
            // The advertised hash is the lowercase hex SHA-256 of the downloaded bytes.
            Assert.Equal(v.Sha256, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(ms.ToArray())).ToLowerInvariant());
        }
        finally { File.Delete(installer); }
    }
}
