/*
 * End-to-end tests that drive the client API against a real server started in-process, each test
 * starting its own server so no data carries over between tests. Each test signs in the admin plus
 * one or two users the admin creates, then walks a feature through create, change, read-back and
 * delete steps, asserting on what the server returns to each user. Later steps reuse ids and
 * counts from earlier ones, so the order of calls inside a test matters: moving or dropping a step
 * changes the expected counts further down.
 */
using System.Text;

namespace WelnoVo.Client.Core.Tests;

public class TaskChatTests
{
    [Fact]
    public async Task Tasks_ItemsMessagesFilesAndArchive()
    {
        // Disposal at the end of the test stops the server; because every test starts fresh, the
        // Single and Empty checks below see only data made in this test.
        await using var srv = await TestServer.StartAsync();
        var marie = await srv.NewUserAsync("marie", "Marie");
        var api = srv.Admin;
        // The task is assigned to the second user with two initial items, so the progress total
        // starts at 2.
        var task = (await api.CreateTaskAsync("Budget", null, "important", "todo", marie.CurrentUser!.Id,
            dueAt: DateTimeOffset.Now.AddDays(2).ToString("o"), items: new[] { "Collecter", "Valider" }))!;
        Assert.Equal(("Marie", 2), (task.AssignedToName, task.Progress!.Total));

        var added = (await marie.AddTaskItemAsync(task.Id, "Envoyer"))!;
        var done = (await marie.UpdateTaskItemAsync(task.Id, task.Items![0].Id, done: true))!;
        Assert.Equal(("Marie", "Collecter"), (done.DoneByName, done.Title));
        // The reorder list names every current item id: the newly added item first, then the two
        // original items.
        await marie.ReorderTaskItemsAsync(task.Id, new[] { added.Id, task.Items[0].Id, task.Items[1].Id });
        await marie.DeleteTaskItemAsync(task.Id, task.Items[1].Id);
        // After the second original item is deleted, the order left is the added item then the
        // first original, and only the first original is done, so Done is 1.
        var reread = (await api.GetTasksAsync()).Single();
        Assert.Equal(new[] { "Envoyer", "Collecter" }, reread.Items!.Select(i => i.Title));
        Assert.Equal(1, reread.Progress!.Done);

        var msg = (await marie.SendMessageAsync(task.Id, "Chiffres envoyés"))!;
        // A message from the assignee counts as unread for the admin until MarkTaskReadAsync runs
        // for that task.
        Assert.Equal(1, (await api.GetTasksAsync()).Single().UnreadCount);
        await api.MarkTaskReadAsync(task.Id);
        Assert.Equal(0, (await api.GetTasksAsync()).Single().UnreadCount);
        await marie.EditMessageAsync(task.Id, msg.Id, "Chiffres corrigés");
        // Only the author may edit a message, so the admin's edit is expected to fail with
        // ApiException.
        await Assert.ThrowsAsync<ApiException>(() => api.EditMessageAsync(task.Id, msg.Id, "non"));
        await marie.DeleteMessageAsync(task.Id, msg.Id);
        // Deleting keeps the message in the list, flagged IsDeleted, instead of removing it.
        Assert.True((await api.GetMessagesAsync(task.Id)).Single().IsDeleted);

        // The upload returns a FileId, which is what attaching and detaching refer to.
        var file = await api.UploadNewFileAsync("", "pj.txt", new MemoryStream(Encoding.UTF8.GetBytes("x")));
        await marie.AttachTaskFileAsync(task.Id, file.FileId);
        Assert.Equal("pj.txt", (await api.GetTasksAsync()).Single().Files!.Single().Name);
        await marie.DetachTaskFileAsync(task.Id, file.FileId);

        // Passing dueAt as an explicit null in the anonymous object clears the due date, while the
        // title, not sent, stays unchanged.
        var updated = (await api.UpdateTaskAsync(task.Id, new { status = "done", dueAt = (string?)null }))!;
        Assert.Equal(("done", null, "Budget"), (updated.Status, updated.DueAt, updated.Title));
        await api.ArchiveTaskAsync(task.Id);
        // Archived tasks drop out of the default list and come back only when archived: true is
        // passed.
        Assert.Empty(await api.GetTasksAsync());
        Assert.NotNull((await api.GetTasksAsync(archived: true)).Single().ArchivedAt);
        await api.UnarchiveTaskAsync(task.Id);
        await api.DeleteTaskAsync(task.Id);
        Assert.Empty(await api.GetTasksAsync());
    }

    [Fact]
    public async Task Tasks_WithRoles_AreHiddenFromOthers()
    {
        await using var srv = await TestServer.StartAsync();
        var role = (await srv.Admin.CreateRoleAsync("RH", null))!;
        var marie = await srv.NewUserAsync("marie");
        var paul = await srv.NewUserAsync("paul");
        await srv.Admin.SetUserRolesAsync(marie.CurrentUser!.Id, new[] { role.Id });
        // No assignee is given, so visibility comes only from the role: the user holding the role
        // sees the task and the other user sees nothing.
        await srv.Admin.CreateTaskAsync("Entretiens", null, "medium", "todo", null!, roleIds: new[] { role.Id });
        Assert.Equal("RH", (await marie.GetTasksAsync()).Single().Roles!.Single().Name);
        Assert.Empty(await paul.GetTasksAsync());
    }

    [Fact]
    public async Task Notifications_FromAssignmentAndMentions()
    {
        await using var srv = await TestServer.StartAsync();
        var marie = await srv.NewUserAsync("marie", "Marie");
        var task = (await srv.Admin.CreateTaskAsync("Relire", null, "low", "todo", marie.CurrentUser!.Id))!;
        await srv.Admin.SendMessageAsync(task.Id, "@marie peux-tu regarder ?");
        await srv.Admin.CreateTaskAsync("Pour moi", null, "low", "todo", srv.Admin.CurrentUser!.Id);

        var list = await marie.GetNotificationsAsync(unreadOnly: true);
        // The mention was sent after the assignment yet is listed first. The admin assigning a
        // task to itself leaves the admin with no notifications.
        Assert.Equal(new[] { "task.mention", "task.assigned" }, list.Select(n => n.Type));
        Assert.All(list, n => Assert.Equal(task.Id, n.Payload!.Value.GetProperty("taskId").GetString()));
        Assert.Empty(await srv.Admin.GetNotificationsAsync());

        // Marking one read leaves one unread; read notifications still appear when unreadOnly is
        // omitted, so the full count stays 2.
        await marie.MarkNotificationReadAsync(list[0].Id);
        Assert.Single(await marie.GetNotificationsAsync(unreadOnly: true));
        await marie.MarkAllNotificationsReadAsync();
        Assert.Empty(await marie.GetNotificationsAsync(unreadOnly: true));
        Assert.Equal(2, (await marie.GetNotificationsAsync()).Count);
    }

    [Fact]
    public async Task Channels_MessagesThreadsPinsSavedAndMembers()
    {
        await using var srv = await TestServer.StartAsync();
        var marie = await srv.NewUserAsync("marie", "Marie");
        var paul = await srv.NewUserAsync("paul", "Paul");
        var api = srv.Admin;
        // The creator becomes owner and the listed user becomes a member; the third user can
        // browse the channel but is not a member until joining.
        var general = (await api.CreateChannelAsync("général", "Tout le monde", false, new[] { marie.CurrentUser!.Id }))!;
        Assert.Equal("owner", general.Members.Single(m => m.UserId == api.CurrentUser!.Id).Role);
        Assert.False((await paul.BrowseChannelsAsync()).Single().IsMember);
        await paul.JoinChannelAsync(general.Id);

        var root = (await marie.SendChannelMessageAsync(general.Id, "Bonjour @Paul"))!;
        // Passing the root message id makes this message a thread reply.
        var reply = (await paul.SendChannelMessageAsync(general.Id, "Salut", root.Id))!;
        Assert.Equal(root.Id, reply.ReplyToId);
        // Both messages come from other users, so the admin sees 2 unread; the mention of the
        // third user's display name yields a notification carrying the channel id.
        Assert.Equal(2, (await api.GetChannelsAsync()).Single().UnreadCount);
        Assert.Equal(general.Id, (await paul.GetNotificationsAsync()).Single().Payload!.Value.GetProperty("channelId").GetString());
        await api.MarkChannelReadAsync(general.Id);
        Assert.Equal(0, (await api.GetChannelsAsync()).Single().UnreadCount);

        var messages = await api.GetChannelMessagesAsync(general.Id);
        Assert.Equal(1, messages.Single(m => m.Id == root.Id).ReplyCount);
        // limit caps how many messages are returned.
        Assert.Single(await api.GetChannelMessagesAsync(general.Id, limit: 1));
        await marie.EditChannelMessageAsync(general.Id, root.Id, "Bonjour à tous");
        await Assert.ThrowsAsync<ApiException>(() => paul.EditChannelMessageAsync(general.Id, root.Id, "non"));

        // Pins are shared and counted on the channel, while saves are per user, so the author's
        // saved list stays empty after the other user saves.
        Assert.True((await api.PinMessageAsync(general.Id, root.Id, true))!.IsPinned);
        Assert.Equal(1, (await api.GetChannelsAsync()).Single().PinnedCount);
        Assert.Equal("Bonjour à tous", (await paul.GetPinnedMessagesAsync(general.Id)).Single().Content);
        Assert.False((await api.PinMessageAsync(general.Id, root.Id, false))!.IsPinned);
        Assert.True((await paul.SaveMessageAsync(general.Id, root.Id, true))!.IsSaved);
        Assert.Equal("général", (await paul.GetSavedMessagesAsync()).Single().ChannelName);
        Assert.Empty(await marie.GetSavedMessagesAsync());
        Assert.Equal(root.Id, (await paul.SearchChatAsync("tous")).Single().Id);

        await paul.DeleteChannelMessageAsync(general.Id, reply.Id);
        // Deleting the only reply brings the root's ReplyCount back to 0.
        Assert.Equal(0, (await api.GetChannelMessagesAsync(general.Id)).Single(m => m.Id == root.Id).ReplyCount);
        await api.UpdateChannelAsync(general.Id, "annonces", null);
        // A plain member, not the owner, is refused when archiving the channel.
        await Assert.ThrowsAsync<ApiException>(() => marie.ArchiveChannelAsync(general.Id));
        await paul.LeaveChannelAsync(general.Id);
        await api.RemoveChannelMemberAsync(general.Id, marie.CurrentUser.Id);
        // After one user leaves and the other is removed, the removed user sees no channels;
        // re-adding the other user then shows the renamed channel.
        Assert.Empty(await marie.GetChannelsAsync());
        await api.AddChannelMembersAsync(general.Id, new[] { paul.CurrentUser!.Id });
        Assert.Equal("annonces", (await paul.GetChannelsAsync()).Single().Name);
        await api.ArchiveChannelAsync(general.Id);
        Assert.Empty(await api.GetChannelsAsync());
    }

    [Fact]
    public async Task DirectMessages_AreFoundAgainByTheirMembers()
    {
        await using var srv = await TestServer.StartAsync();
        var marie = await srv.NewUserAsync("marie", "Marie");
        // A DM opened from either side with the other's id resolves to the same conversation,
        // named after the other participant, and DMs are not listed when browsing channels.
        var dm = (await srv.Admin.OpenDmAsync(new[] { marie.CurrentUser!.Id }))!;
        Assert.Equal(("dm", "Marie"), (dm.Kind, dm.Name));
        var again = (await marie.OpenDmAsync(new[] { srv.Admin.CurrentUser!.Id }))!;
        Assert.Equal((dm.Id, "Administrateur"), (again.Id, again.Name));
        Assert.Empty(await marie.BrowseChannelsAsync());
    }

    [Fact]
    public async Task Polls_VoteAndClose()
    {
        await using var srv = await TestServer.StartAsync();
        var marie = await srv.NewUserAsync("marie", "Marie");
        var channel = (await srv.Admin.CreateChannelAsync("sondages", null, true, new[] { marie.CurrentUser!.Id }))!;
        var msg = (await srv.Admin.CreatePollAsync(channel.Id, "Quel jour ?", new[] { "Lundi", "Mardi" }, false, null))!;
        var poll = msg.Poll!;
        // Voting for every option at once is rejected for this poll, while voting for a single
        // option succeeds.
        await Assert.ThrowsAsync<ApiException>(() => marie.VotePollAsync(channel.Id, poll.Id, poll.Options.Select(o => o.Id)));
        var voted = (await marie.VotePollAsync(channel.Id, poll.Id, new[] { poll.Options[1].Id }))!.Poll!;
        Assert.Equal((1, true, "Marie"), (voted.TotalVoters, voted.Options[1].Mine, voted.Options[1].Voters.Single()));
        // The voter cannot close the poll, so CanClose is false and ClosePollAsync fails for that
        // user; once the admin closes it, even an empty vote is refused.
        Assert.False(voted.CanClose);
        await Assert.ThrowsAsync<ApiException>(() => marie.ClosePollAsync(channel.Id, poll.Id));
        Assert.True((await srv.Admin.ClosePollAsync(channel.Id, poll.Id))!.Poll!.IsClosed);
        await Assert.ThrowsAsync<ApiException>(() => marie.VotePollAsync(channel.Id, poll.Id, Array.Empty<string>()));
    }

    [Fact]
    public async Task Gifs_ComeFromTheFileStore_Or503()
    {
        await using var srv = await TestServer.StartAsync();
        // With no GIF in the file store, the endpoint answers with status 503.
        var none = await Assert.ThrowsAsync<ApiException>(() => srv.Admin.GetChatGifsAsync());
        Assert.Equal(503, none.StatusCode);
        var gif = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 32, 0, 16, 0, 0, 0, 0, 0x3B };
        await srv.Admin.UploadNewFileAsync("", "chat.gif", new MemoryStream(gif));
        // The query matches part of the file name; the reported size must match the width and
        // height the test expects for the uploaded bytes.
        var found = (await srv.Admin.GetChatGifsAsync("cha"))!.Gifs.Single();
        Assert.Equal((32, 16), (found.Width, found.Height));
        using var http = new HttpClient();
        // The returned Url is fetched directly and must serve the uploaded bytes unchanged; a
        // query matching no name returns an empty list.
        Assert.Equal(gif, await http.GetByteArrayAsync(found.Url));
        Assert.Empty((await srv.Admin.GetChatGifsAsync("chien"))!.Gifs);
    }
}
