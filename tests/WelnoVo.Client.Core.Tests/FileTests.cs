/*
 * Drives the file features of ApiClient against a new TestServer per test. It covers folders,
 * listings and the unseen state, uploads and their version checks, chunked and resumed uploads,
 * version history, locks, tags and favourites, roles, comments, share links, the trash and
 * activity. Most tests act through the server's admin client. Others call NewUserAsync to add a
 * second account, so that permissions, notifications and per-user state can be checked from
 * another user's side. Text wraps a string as UTF-8 bytes for upload, and DownloadTextAsync reads
 * a file or one of its versions back as a string.
 */
using System.IO.Compression;
using System.Text;

namespace WelnoVo.Client.Core.Tests;

public class FileTests
{
    private static MemoryStream Text(string s) => new(Encoding.UTF8.GetBytes(s));

    /// <summary>
    /// Passing versionId fetches that version instead of the current one.
    /// </summary>
    private static async Task<string> DownloadTextAsync(ApiClient api, string fileId, string? versionId = null)
    {
        using var ms = new MemoryStream();
        await api.DownloadFileAsync(fileId, ms, versionId);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    [Fact]
    public async Task Folders_CreateRenameMoveCopyDeleteAndZip()
    {
        await using var srv = await TestServer.StartAsync();
        var api = srv.Admin;
        var docs = await api.CreateFolderAsync(null!, "Documents");
        var sub = await api.CreateFolderAsync(docs.Id, "Contrats");
        await api.UploadNewFileAsync(sub.Id, "a.txt", Text("alpha"));
        // Folder names clash without regard to case, so "contrats" collides with "Contrats". The
        // 409 is a plain conflict, not a version conflict.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.CreateFolderAsync(docs.Id, "contrats"));
        Assert.Equal(409, ex.StatusCode);
        Assert.False(ex.IsVersionConflict);

        await api.RenameFolderAsync(sub.Id, "Accords");
        var archive = await api.CreateFolderAsync(null!, "Archives");
        await api.MoveFolderAsync(sub.Id, archive.Id);
        // Moving a folder into its own subfolder is refused.
        await Assert.ThrowsAsync<ApiException>(() => api.MoveFolderAsync(archive.Id, sub.Id));
        // The copy keeps the uploaded file: the later check finds exactly one file in "Accords 2".
        await api.CopyFolderAsync(sub.Id, docs.Id, "Accords 2");
        var tree = await api.GetFolderTreeAsync();
        // The root comes back in the order asserted here: "Archives" before "Documents".
        Assert.Equal(new[] { "Archives", "Documents" }, tree.Select(n => n.Name));
        Assert.Equal("Accords", tree[0].Children.Single().Name);
        Assert.Single(await api.GetFilesAsync(tree[1].Children.Single().Id));

        using var zip = new MemoryStream();
        await api.DownloadFolderZipAsync(archive.Id, zip);
        using (var z = new ZipArchive(new MemoryStream(zip.ToArray())))
            Assert.Equal("Accords/a.txt", z.Entries.Single().FullName);

        await api.DeleteFolderAsync(archive.Id);
        // Deleting "Archives" also removes "Accords" inside it, leaving only "Documents" (which
        // holds the copy).
        Assert.Equal("Documents", (await api.GetFolderTreeAsync()).Single().Name);
    }

    [Fact]
    public async Task Listing_Recent_Search_AndSeen()
    {
        await using var srv = await TestServer.StartAsync();
        var folder = await srv.Admin.CreateFolderAsync(null!, "Partage");
        var up = await srv.Admin.UploadNewFileAsync(folder.Id, "rapport.txt", Text("texte"));
        await srv.Admin.UploadNewFileAsync(folder.Id, "budget.txt", Text("chiffres"));
        var marie = await srv.NewUserAsync("marie");

        // Marie has never opened either file, so both are unseen to her and the folder's
        // UnseenCount is 2.
        Assert.True((await marie.GetFilesAsync(folder.Id)).All(f => f.IsUnseen));
        Assert.Equal(2, (await marie.GetFolderTreeAsync()).Single().UnseenCount);
        // budget.txt was uploaded last and must come first in the recent list.
        Assert.Equal("budget.txt", (await marie.GetRecentFilesAsync())[0].Name);
        var hit = Assert.Single(await marie.SearchAsync("rapp"));
        Assert.Equal(("file", folder.Id), (hit.Type, hit.FolderId));
        // Both files sit in "Partage", so the root lists none.
        Assert.Empty(await marie.GetFilesAsync(null!));

        await marie.MarkFileSeenAsync(up.FileId);
        Assert.Equal(1, (await marie.GetUnseenFilesAsync())!.Count);
        // One file was already marked seen, so marking the whole folder reports 1 change, not 2.
        Assert.Equal(1, await marie.MarkAllFilesSeenAsync(folder.Id));
        Assert.Equal(0, (await marie.GetUnseenFilesAsync())!.Count);
    }

    [Fact]
    public async Task Upload_NewVersion_ConflictCopy_AndDownloadHeaders()
    {
        await using var srv = await TestServer.StartAsync();
        var api = srv.Admin;
        var folder = await api.CreateFolderAsync(null!, "F");
        var progress = new List<long>();
        var first = await api.UploadNewFileAsync(folder.Id, "note.txt", Text("v1"), new SyncProgress<long>(progress.Add));
        Assert.Equal(1, first.VersionNumber);
        // The last progress report equals the byte count of "v1", which is 2.
        Assert.Equal(2L, progress.Last());
        // A second upload under an existing name is renamed rather than rejected, so "note.txt"
        // becomes "note (2).txt".
        Assert.Equal("note (2).txt", (await api.UploadNewFileAsync(folder.Id, "note.txt", Text("x"))).Name);

        var second = await api.UploadNewVersionAsync(first.FileId, 1, Text("v2"), "relu");
        Assert.Equal(2, second.VersionNumber);
        // The file is now at version 2, so an upload still based on version 1 is a version
        // conflict.
        var conflict = await Assert.ThrowsAsync<ApiException>(() => api.UploadNewVersionAsync(first.FileId, 1, Text("v2bis")));
        Assert.True(conflict.IsVersionConflict);
        // The conflicting content is saved as a separate new file instead of overwriting version
        // 2.
        var copy = await api.UploadConflictCopyAsync(first.FileId, Text("v2bis"));
        Assert.True(copy.ConflictCopy);
        Assert.NotEqual(first.FileId, copy.FileId);

        using var ms = new MemoryStream();
        var (version, sha) = await api.DownloadFileAsync(first.FileId, ms);
        Assert.Equal(2, version);
        // The returned hash is the lowercase hex SHA-256 of the downloaded bytes.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(ms.ToArray())).ToLowerInvariant(), sha);
        var v1 = (await api.GetVersionsAsync(first.FileId)).Single(v => v.VersionNumber == 1);
        Assert.Equal("v1", await DownloadTextAsync(api, first.FileId, v1.Id));
    }

    [Fact]
    public async Task ChunkedUpload_NewFileAndNewVersion()
    {
        await using var srv = await TestServer.StartAsync();
        var folder = await srv.Admin.CreateFolderAsync(null!, "Gros");
        var path = Path.GetTempFileName();
        try
        {
            // Just over 9 MiB, so the upload needs more than one chunk; the test expects exactly
            // two progress reports.
            var data = new byte[9 * 1024 * 1024 + 17];
            new Random(1).NextBytes(data);
            await File.WriteAllBytesAsync(path, data);
            var reports = new List<(long, long)>();
            // Each report is a (sent, total) pair, and the last one must equal (length, length).
            var result = await srv.Admin.UploadFileChunkedAsync(path, folder.Id, progress: new SyncProgress<(long, long)>(reports.Add));
            Assert.Equal(2, reports.Count);
            Assert.Equal((data.LongLength, data.LongLength), reports[^1]);
            using var ms = new MemoryStream();
            await srv.Admin.DownloadFileAsync(result.FileId, ms);
            Assert.Equal(data, ms.ToArray());

            // The same file, sent as a new version on top of version 1, becomes version 2. Sending
            // it again on base 1 is then stale.
            var next = await srv.Admin.UploadFileChunkedAsync(path, fileId: result.FileId, baseVersionNumber: 1);
            Assert.Equal(2, next.VersionNumber);
            var stale = await Assert.ThrowsAsync<ApiException>(
                () => srv.Admin.UploadFileChunkedAsync(path, fileId: result.FileId, baseVersionNumber: 1));
            Assert.True(stale.IsVersionConflict);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task Chunks_ResumeFromTheServersReceivedBytes()
    {
        await using var srv = await TestServer.StartAsync();
        var api = srv.Admin;
        var folder = await api.CreateFolderAsync(null!, "R");
        var data = Encoding.UTF8.GetBytes("0123456789");
        // The session starts empty for a 10-byte upload ("0123456789").
        var session = await api.CreateUploadSessionAsync("r.txt", data.Length, folder.Id);
        Assert.Equal(0, session.ReceivedBytes);
        // Offset 0 with 6 bytes leaves the server at 6 received.
        Assert.Equal(6, await api.UploadChunkAsync(session.UploadId, 0, data, 6));
        // A re-sent chunk that overlaps what the server holds only appends its tail.
        Assert.Equal(8, await api.UploadChunkAsync(session.UploadId, 4, data[4..], 4));
        Assert.Equal(8, (await api.GetUploadSessionAsync(session.UploadId)).ReceivedBytes);
        // Completing at 8 of 10 bytes fails.
        await Assert.ThrowsAsync<ApiException>(() => api.CompleteUploadAsync(session.UploadId));
        // Offset 9 would leave byte 8 missing, so this chunk is refused.
        await Assert.ThrowsAsync<ApiException>(() => api.UploadChunkAsync(session.UploadId, 9, data[9..], 1));
        // Offset 8 with 2 bytes fills the gap exactly: 8 + 2 = 10.
        Assert.Equal(10, await api.UploadChunkAsync(session.UploadId, 8, data[8..], 2));
        var done = await api.CompleteUploadAsync(session.UploadId);
        Assert.Equal("0123456789", await DownloadTextAsync(api, done.FileId));
    }

    [Fact]
    public async Task Versions_RestoreAndCompare()
    {
        await using var srv = await TestServer.StartAsync();
        var api = srv.Admin;
        var f = await api.UploadNewFileAsync("", "a.txt", Text("un\ndeux"));
        await api.UploadNewVersionAsync(f.FileId, 1, Text("un\ntrois"));
        var versions = await api.GetVersionsAsync(f.FileId);
        // Versions are listed newest first, with the newest marked current.
        Assert.Equal(new[] { 2, 1 }, versions.Select(v => v.VersionNumber));
        Assert.True(versions[0].IsCurrent);

        var cmp = await api.CompareVersionsAsync(f.FileId, versions[1].Id, versions[0].Id);
        Assert.Equal(new[] { "un", "deux" }, cmp!.A.Lines);
        Assert.Equal(new[] { "un", "trois" }, cmp.B.Lines);

        // Restoring version 1 adds a new version 3 with version 1's content; it does not rewind
        // history.
        var restored = await api.RestoreVersionAsync(f.FileId, versions[1].Id);
        Assert.Equal(3, restored.VersionNumber);
        Assert.Equal("un\ndeux", await DownloadTextAsync(api, f.FileId));
        Assert.Equal("restore", (await api.GetVersionsAsync(f.FileId))[0].ChangeType);
        // The HTML preview shows the restored content.
        Assert.Contains("deux", (await api.GetFilePreviewAsync(f.FileId))!.Html);
    }

    [Fact]
    public async Task Locks_KeepOthersOut()
    {
        await using var srv = await TestServer.StartAsync();
        var f = await srv.Admin.UploadNewFileAsync("", "a.txt", Text("x"));
        var marie = await srv.NewUserAsync("marie", "Marie");
        // Marie takes the lock; 60 is passed as the duration.
        var held = await marie.AcquireLockAsync(f.FileId, 60);
        Assert.Equal(marie.CurrentUser!.Id, held!.LockedBy);
        Assert.Equal("Marie", (await srv.Admin.GetLockAsync(f.FileId))!.LockedByName);

        var refused = await Assert.ThrowsAsync<ApiException>(() => srv.Admin.UploadNewVersionAsync(f.FileId, 1, Text("y")));
        // While Marie holds the lock, the admin's new version gets 423 (Locked), and a second lock
        // attempt fails.
        Assert.Equal(423, refused.StatusCode);
        await Assert.ThrowsAsync<ApiException>(() => srv.Admin.AcquireLockAsync(f.FileId));
        await srv.Admin.RequestLockReleaseAsync(f.FileId);
        // A release request reaches the lock holder as a notification of type "file.lock_request".
        Assert.Equal("file.lock_request", (await marie.GetNotificationsAsync()).Single().Type);

        await marie.ReleaseLockAsync(f.FileId);
        Assert.Null((await srv.Admin.GetFilesAsync("")).Single().Lock);
        // Once the lock is released, the same upload on base version 1 succeeds as version 2.
        Assert.Equal(2, (await srv.Admin.UploadNewVersionAsync(f.FileId, 1, Text("y"))).VersionNumber);
    }

    [Fact]
    public async Task Tags_Favorites_AndTheFilter()
    {
        await using var srv = await TestServer.StartAsync();
        var api = srv.Admin;
        var folder = await api.CreateFolderAsync(null!, "Projets");
        var a = await api.UploadNewFileAsync(folder.Id, "a.txt", Text("a"));
        var b = await api.UploadNewFileAsync(folder.Id, "b.txt", Text("b"));
        var urgent = (await api.CreateTagAsync("Urgent", "#EF4444"))!;
        // Tag names match without regard to case, so creating "urgent" returns the existing
        // "Urgent" tag.
        Assert.Equal(urgent.Id, (await api.CreateTagAsync("urgent", null))!.Id);
        await api.SetEntityTagsAsync("file", a.FileId, new[] { urgent.Id });
        await api.SetEntityTagsAsync("folder", folder.Id, new[] { urgent.Id });
        await api.SetFavoriteAsync("file", b.FileId, true);
        await api.SetFavoriteAsync("file", a.FileId, true);

        // The filter takes a tag id and a favourites-only flag. By tag alone it returns both the
        // tagged file and the tagged folder.
        var byTag = await api.GetFilteredEntitiesAsync(urgent.Id, false);
        Assert.Equal("a.txt", byTag!.Files.Single().Name);
        Assert.Equal("Projets", byTag.Folders.Single().Name);
        // An empty tag id with favourites only returns both favourite files.
        Assert.Equal(2, (await api.GetFilteredEntitiesAsync("", true))!.Files.Count);
        await api.SetFavoriteAsync("file", a.FileId, false);
        // Tag and favourite together must both match; a.txt lost its favourite, so nothing is
        // left.
        Assert.Empty((await api.GetFilteredEntitiesAsync(urgent.Id, true))!.Files);

        await api.UpdateTagAsync(urgent.Id, color: "#000000");
        // The update changes only the colour; the name stays "Urgent".
        Assert.Equal(("Urgent", "#000000"), ((await api.GetTagsAsync()).Single() is var t ? (t.Name, t.Color) : default));
        await api.DeleteTagAsync(urgent.Id);
        // Deleting a tag removes it from every file that carried it.
        Assert.Empty((await api.GetFilesAsync(folder.Id)).SelectMany(f => f.Tags!));
    }

    [Fact]
    public async Task Roles_AndFolderRoles()
    {
        await using var srv = await TestServer.StartAsync();
        var api = srv.Admin;
        var rh = (await api.CreateRoleAsync("RH", "#10B981"))!;
        var compta = (await api.CreateRoleAsync("Compta", null))!;
        var secret = await api.CreateFolderAsync(null!, "Paie");
        var marie = await srv.NewUserAsync("marie");
        var paul = await srv.NewUserAsync("paul");
        await api.SetUserRolesAsync(marie.CurrentUser!.Id, new[] { rh.Id });
        await api.SetUserRolesAsync(paul.CurrentUser!.Id, new[] { compta.Id });
        // Folder access goes through roles: the RH role gets write access, the Compta role gets
        // read access.
        await api.SetFolderRolesAsync(secret.Id, new[] { new FolderRoleAssign(rh.Id, "write"), new FolderRoleAssign(compta.Id, "read") });

        var roles = await api.GetRolesAsync();
        // The RH role has one member (Marie) and one folder (Paie).
        Assert.Equal((1, 1), roles.Single(r => r.Id == rh.Id) is var r ? (r.MemberCount, r.FolderCount) : default);
        Assert.True((await marie.GetFolderTreeAsync()).Single().CanWrite);
        var paulsNode = (await paul.GetFolderTreeAsync()).Single();
        Assert.False(paulsNode.CanWrite);
        Assert.Equal("read", paulsNode.Roles!.Single(x => x.Id == compta.Id).Access);
        // Read access shows the folder but refuses uploads with 403.
        Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(
            () => paul.UploadNewFileAsync(secret.Id, "x.txt", Text("x")))).StatusCode);

        var other = await srv.NewUserAsync("jean");
        // A user with no role on the folder does not see it at all.
        Assert.Empty(await other.GetFolderTreeAsync());
        await api.UpdateRoleAsync(rh.Id, name: "Ressources humaines");
        await api.DeleteRoleAsync(compta.Id);
        Assert.Equal("Ressources humaines", (await paul.GetRolesAsync()).Single().Name);
        // Deleting the Compta role takes away Paul's only path to the folder.
        Assert.Empty(await paul.GetFolderTreeAsync());
    }

    [Fact]
    public async Task Comments_RepliesResolveAndMentions()
    {
        await using var srv = await TestServer.StartAsync();
        var f = await srv.Admin.UploadNewFileAsync("", "plan.docx", Text("x"));
        var marie = await srv.NewUserAsync("marie", "Marie Durand");
        // The text mentions "@Marie Durand", Marie's full display name, and is anchored at "B12".
        await srv.Admin.AddDocCommentAsync(f.FileId, "À revoir @Marie Durand", "B12");
        var thread = (await marie.GetDocCommentsAsync(f.FileId)).Single();
        await marie.AddDocCommentAsync(f.FileId, "D'accord", parentId: thread.Id);
        await marie.ResolveDocCommentAsync(f.FileId, thread.Id);

        thread = (await srv.Admin.GetDocCommentsAsync(f.FileId)).Single();
        Assert.Equal(("B12", "D'accord"), (thread.Anchor, thread.Replies.Single().Content));
        Assert.NotNull(thread.ResolvedAt);
        var file = (await srv.Admin.GetFilesAsync("")).Single();
        // The thread and its reply count as one comment, and after resolving none are open.
        Assert.Equal((1, 0), (file.CommentCount, file.OpenCommentCount));
        var mention = (await marie.GetNotificationsAsync()).Single();
        Assert.Contains("« plan.docx »", mention.Title);
        // The mention notification carries the file id in its JSON payload.
        Assert.Equal(f.FileId, mention.Payload!.Value.GetProperty("fileId").GetString());

        // Marie cannot delete the admin's thread (403), while the admin can.
        Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => marie.DeleteDocCommentAsync(f.FileId, thread.Id))).StatusCode);
        await srv.Admin.DeleteDocCommentAsync(f.FileId, thread.Id);
        Assert.Empty(await marie.GetDocCommentsAsync(f.FileId));
    }

    [Fact]
    public async Task ShareLinks_CreateDownloadRevoke()
    {
        await using var srv = await TestServer.StartAsync();
        var f = await srv.Admin.UploadNewFileAsync("", "a.txt", Text("public"));
        // The link expires in an hour, needs the password "secret" and takes a final argument of
        // 1; after one download it is listed as inactive.
        var link = (await srv.Admin.CreateShareLinkAsync(f.FileId, DateTimeOffset.Now.AddHours(1).ToString("o"), "secret", 1))!;
        Assert.True(link.HasPassword && link.IsActive);
        using var http = new HttpClient();
        // Without the password the public URL answers 403.
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await http.GetAsync(link.Url)).StatusCode);
        Assert.Equal("public", await http.GetStringAsync(link.Url + "?password=secret"));

        var listed = (await srv.Admin.GetShareLinksAsync(f.FileId)).Single();
        Assert.Equal(1, listed.Downloads);
        Assert.False(listed.IsActive);
        var open = (await srv.Admin.CreateShareLinkAsync(f.FileId, null, null, null))!;
        await srv.Admin.RevokeShareLinkAsync(f.FileId, open.Id);
        Assert.NotNull((await srv.Admin.GetShareLinksAsync(f.FileId)).First().RevokedAt);
        // Once revoked, the open link answers 404 and is listed with RevokedAt set.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync(open.Url)).StatusCode);
    }

    [Fact]
    public async Task Trash_DeleteRestorePurge()
    {
        await using var srv = await TestServer.StartAsync();
        var api = srv.Admin;
        var folder = await api.CreateFolderAsync(null!, "Vieux");
        var f = await api.UploadNewFileAsync(folder.Id, "a.txt", Text("a"));
        await api.DeleteFileAsync(f.FileId);
        await api.DeleteFolderAsync(folder.Id);
        var trash = await api.GetTrashAsync();
        // The trash reports a 30-day purge period.
        Assert.Equal(30, trash.PurgeDays);
        // The folder is listed before the file, the reverse of the order they were deleted in.
        Assert.Equal(new[] { "folder", "file" }, trash.Items.Select(i => i.Type));

        await api.RestoreTrashItemAsync("folder", folder.Id);
        // Restoring the folder does not bring back the file that was deleted on its own before it.
        Assert.Empty(await api.GetFilesAsync(folder.Id));
        await api.RestoreTrashItemAsync("file", f.FileId);
        Assert.Single(await api.GetFilesAsync(folder.Id));

        await api.DeleteFolderAsync(folder.Id);
        // Purging the folder also purges the file inside it: the trash ends empty and the file can
        // no longer be downloaded.
        await api.PurgeTrashItemAsync("folder", folder.Id);
        Assert.Empty((await api.GetTrashAsync()).Items);
        await Assert.ThrowsAsync<ApiException>(() => api.DownloadFileAsync(f.FileId, new MemoryStream()));
    }

    [Fact]
    public async Task Activity_ForAnEntity()
    {
        await using var srv = await TestServer.StartAsync();
        var f = await srv.Admin.UploadNewFileAsync("", "a.txt", Text("a"));
        await srv.Admin.RenameFileAsync(f.FileId, "b.txt");
        var entries = await srv.Admin.GetActivityAsync("file", f.FileId);
        // The rename is listed before the upload, and each entry names the file as it is now,
        // "b.txt".
        Assert.Equal(new[] { "file.rename", "file.upload" }, entries.Select(e => e.Action));
        Assert.Equal(("Administrateur", "b.txt"), (entries[0].UserName, entries[0].EntityName));
        // Without an entity filter, the log also holds entries beyond these two.
        Assert.True((await srv.Admin.GetActivityAsync()).Count > 2);
    }
}

/// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;.</summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
