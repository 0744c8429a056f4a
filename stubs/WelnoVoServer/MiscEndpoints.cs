// Stand-in for the WelnoVo server: notifications, presence heartbeat, dashboard, global search,
// admin stats and activity (with CSV), app version, installer and the update feed.
using System.Security.Cryptography;
using System.Text;
using WelnoVo.Client.Core;
using static WelnoVo.Server.AuthEndpoints;

namespace WelnoVo.Server;

public sealed partial class Store
{
    public List<SearchResultDto> SearchNames(User u, string q)
    {
        q = q.Trim();
        if (q.Length < 2) return new();
        return Folders.Where(f => Alive(f.Id) && CanSee(u, f.Id) && f.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(f => new SearchResultDto(f.Id, "folder", f.Name, f.ParentId, null, f.UpdatedAt))
            .Concat(VisibleFiles(u).Where(f => f.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Select(f => new SearchResultDto(f.Id, "file", f.Name, f.FolderId, f.Current.Data.Length, f.UpdatedAt, IsUnseen(u, f))))
            .ToList();
    }

    private static string Snippet(string text, string q)
    {
        var i = text.IndexOf(q, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return text.Length > 120 ? text[..120] : text;
        var start = Math.Max(0, i - 40);
        return (start > 0 ? "…" : "") + text.Substring(start, Math.Min(text.Length - start, q.Length + 80)).Replace('\n', ' ');
    }

    public GlobalSearchResult GlobalSearch(User u, string q, string? type, string? author)
    {
        q = q.Trim();
        bool Want(string t) => string.IsNullOrEmpty(type) || type == t;
        bool By(string id) => string.IsNullOrEmpty(author) || id == author;
        if (q.Length < 2) return new(new(), new(), new(), new());
        var names = Want("files") ? SearchNames(u, q).Where(r => r.Type == "folder"
            ? By(FolderById(r.Id)!.CreatedBy) : By(Files.First(f => f.Id == r.Id).CreatedBy)).ToList() : new();
        var contents = Want("files") ? VisibleFiles(u).Where(f => By(f.CreatedBy))
            .Select(f => (f, text: FileEndpoints.ExtractText(f.Name, f.Current.Data)))
            .Where(x => x.text?.Contains(q, StringComparison.OrdinalIgnoreCase) == true)
            .Select(x => new GlobalSearchContentHit(x.f.Id, x.f.Name, x.f.FolderId, Snippet(x.text!, q))).ToList() : new();
        var tasks = Want("tasks") ? Tasks.Where(t => CanSee(u, t) && By(t.CreatedBy)
                && (t.Title + "\n" + t.Description).Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(t => new GlobalSearchTaskHit(t.Id, t.Title, Snippet(t.Title + " — " + t.Description, q))).ToList() : new();
        var messages = Want("messages") ? ChatMessages.Where(m => !m.IsDeleted && By(m.AuthorId)
                && Channels.First(c => c.Id == m.ChannelId).Members.ContainsKey(u.Id)
                && m.Content.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(m => new GlobalSearchMessageHit(m.Id, m.ChannelId, ChannelName(Channels.First(c => c.Id == m.ChannelId), u),
                m.AuthorId, NameOf(m.AuthorId), Snippet(m.Content, q), m.CreatedAt)).ToList() : new();
        return new GlobalSearchResult(names, contents, tasks, messages);
    }
}

public static class MiscEndpoints
{
    private static readonly Dictionary<string, string> Families = new()
    {
        ["auth"] = "Connexions", ["user"] = "Utilisateurs", ["folder"] = "Dossiers", ["file"] = "Fichiers",
        ["comment"] = "Commentaires", ["share"] = "Partages", ["task"] = "Tâches",
    };

    public static void Map(RouteGroupBuilder open, RouteGroupBuilder api, Store s, IConfiguration cfg)
    {
        // ─── Notifications ──────────────────────────────────────────
        api.MapGet("/notifications", (string? unread, HttpContext ctx) => Results.Json(new
        {
            notifications = s.Notifications.Where(n => n.UserId == ctx.Me().Id && (unread != "true" || n.ReadAt is null))
                .OrderByDescending(n => n.CreatedAt).Take(100).Select(s.ToDto),
        }));
        api.MapPost("/notifications/{id}/read", (string id, HttpContext ctx) =>
        {
            var n = s.Notifications.FirstOrDefault(x => x.Id == id && x.UserId == ctx.Me().Id);
            if (n is null) return NotFound();
            n.ReadAt ??= DateTimeOffset.UtcNow;
            return Store.Ok();
        });
        api.MapPost("/notifications/read-all", (HttpContext ctx) =>
        {
            foreach (var n in s.Notifications.Where(x => x.UserId == ctx.Me().Id && x.ReadAt is null))
                n.ReadAt = DateTimeOffset.UtcNow;
            return Store.Ok();
        });

        // ─── Presence ───────────────────────────────────────────────
        api.MapPost("/presence/heartbeat", async (HttpContext ctx) =>
        {
            var me = ctx.Me();
            var b = await Body(ctx);
            me.Status = Store.Str(b, "status") == "away" ? "away" : "online";
            me.ViewingFileId = Store.Str(b, "viewingFileId");
            me.LastBeat = me.LastSeenAt = DateTimeOffset.UtcNow;
            var online = s.Users.Where(u => u.LastBeat > DateTimeOffset.UtcNow.AddSeconds(-30)).ToList();
            return Results.Json(new PresenceHeartbeatDto(
                online.Select(u => new PresenceUserDto(u.Id, u.Status)).ToList(),
                online.Where(u => u.ViewingFileId is not null).GroupBy(u => u.ViewingFileId!)
                    .ToDictionary(g => g.Key, g => g.Select(u => u.Id).ToList()),
                new RevisionDto(s.FilesRev, s.TasksRev, s.NotifRev.GetValueOrDefault(me.Id), s.ChatRev),
                online.Where(u => u.Sharing).Select(u => new PresenceSharingDto(u.Id, u.DisplayName)).ToList()));
        });
        // The screen-share page says when its capture starts and stops.
        api.MapPost("/presence/sharing", (HttpContext ctx) => { ctx.Me().Sharing = true; return Store.Ok(); });
        api.MapDelete("/presence/sharing", (HttpContext ctx) => { ctx.Me().Sharing = false; return Store.Ok(); });
        api.MapPost("/presence/offline", (HttpContext ctx) =>
        {
            ctx.Me().LastBeat = null;
            ctx.Me().ViewingFileId = null;
            ctx.Me().Sharing = false;
            return Store.Ok();
        });

        // ─── Dashboard, search ──────────────────────────────────────
        api.MapGet("/me/dashboard", (HttpContext ctx) =>
        {
            var me = ctx.Me();
            var today = DateTimeOffset.UtcNow.Date;
            var mine = s.Tasks.Where(t => t.AssignedTo == me.Id && t.Status != "done" && t.ArchivedAt is null)
                .OrderBy(t => t.DueAt).ToList();
            List<TaskDto> Bucket(Func<TaskRec, bool> p) => mine.Where(p).Select(t => s.ToDto(t, me)).ToList();
            var tasks = new DashboardTasksDto(
                Bucket(t => t.DueAt is { } d && d.UtcDateTime.Date < today),
                Bucket(t => t.DueAt is { } d && d.UtcDateTime.Date == today),
                Bucket(t => t.DueAt is { } d && d.UtcDateTime.Date > today),
                Bucket(t => t.DueAt is null));
            var unread = new DashboardUnreadDto(
                s.Channels.Where(c => c.ArchivedAt is null && c.Members.ContainsKey(me.Id)).Sum(c => s.ToDto(c, me).UnreadCount),
                s.Tasks.Where(t => s.CanSee(me, t) && t.ArchivedAt is null).Sum(t => s.ToDto(t, me).UnreadCount),
                s.VisibleFiles(me).Count(f => s.IsUnseen(me, f)));
            return Results.Json(new DashboardDto(tasks,
                s.VisibleFiles(me).OrderByDescending(f => f.UpdatedAt).Take(8).Select(f => s.ToDto(f, me)).ToList(),
                s.Notifications.Where(n => n.UserId == me.Id && n.ReadAt is null && n.Type.EndsWith(".mention"))
                    .OrderByDescending(n => n.CreatedAt).Select(s.ToDto).ToList(),
                unread));
        });
        api.MapGet("/search", (string? q, string? type, string? author, HttpContext ctx)
            => Results.Json(s.GlobalSearch(ctx.Me(), q ?? "", type, author)));

        // ─── Admin ──────────────────────────────────────────────────
        api.MapGet("/admin/stats", (HttpContext ctx) =>
        {
            if (ctx.Me().Role != "admin") return Forbidden();
            long Size(Folder f) => s.Files.Where(x => x.FolderId == f.Id && x.DeletedAt is null).Sum(x => (long)x.Current.Data.Length)
                                   + s.Folders.Where(c => c.ParentId == f.Id && c.DeletedAt is null).Sum(Size);
            return Results.Json(new AdminStatsDto(
                new AdminStorageDto(s.Files.Sum(f => f.Versions.Sum(v => (long)v.Data.Length)), 0, s.Files.Sum(f => f.Versions.Count)),
                new AdminCountsDto(s.Files.Count(f => f.DeletedAt is null), s.Folders.Count(f => f.DeletedAt is null),
                    s.Files.Count(f => f.DeletedAt is not null) + s.Folders.Count(f => f.DeletedAt is not null),
                    s.Tasks.Count(t => t.Status != "done" && t.ArchivedAt is null)),
                s.Folders.Where(f => f.ParentId is null && f.DeletedAt is null).Select(f => new AdminTopFolderDto(f.Id, f.Name, Size(f)))
                    .OrderByDescending(f => f.Size).Take(10).ToList(),
                s.Users.Select(u => new AdminUserDto(u.Id, u.DisplayName, u.Username, u.Role, u.IsActive, u.LastSeenAt)).ToList(),
                Store.TrashPurgeDays));
        });
        IEnumerable<Activity> Filtered(HttpRequest r)
        {
            string? Q(string k) => r.Query[k].FirstOrDefault() is { Length: > 0 } v ? v : null;
            var from = Q("from") is { } f ? DateTimeOffset.Parse(f) : (DateTimeOffset?)null;
            var to = Q("to") is { } t ? DateTimeOffset.Parse(t) : (DateTimeOffset?)null;
            var text = Q("q");
            return s.Log.Where(a => (Q("user") is not { } u || a.UserId == u)
                    && (Q("action") is not { } fam || a.Action.Split('.')[0] == fam)
                    && (from is null || a.CreatedAt >= from) && (to is null || a.CreatedAt <= to)
                    && (text is null || (s.NameOf(a.UserId) + " " + a.Label + " " + a.EntityName).Contains(text, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(a => a.CreatedAt).Take(int.TryParse(Q("limit"), out var l) ? l : 500);
        }
        api.MapGet("/admin/activity", (HttpContext ctx) => ctx.Me().Role != "admin" ? Forbidden() : Results.Json(new AdminActivityResult(
            Filtered(ctx.Request).Select(a => new AdminActivityEntryDto(a.Id, a.Action, a.Label, s.NameOf(a.UserId), a.UserId,
                a.EntityType, a.EntityId, a.EntityName, a.Details, a.CreatedAt)).ToList(), Families)));
        api.MapGet("/admin/activity.csv", (HttpContext ctx) =>
        {
            if (ctx.Me().Role != "admin") return Forbidden();
            static string Cell(string v) => "\"" + v.Replace("\"", "\"\"") + "\"";
            var sb = new StringBuilder("Date;Utilisateur;Action;Libellé;Type;Élément\r\n");
            foreach (var a in Filtered(ctx.Request))
                sb.Append(string.Join(";", new[] { a.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"), s.NameOf(a.UserId), a.Action,
                    a.Label, a.EntityType, a.EntityName }.Select(Cell))).Append("\r\n");
            return Results.File(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray(), "text/csv; charset=utf-8");
        });

        // ─── App version, installer, update feed ────────────────────
        var installer = cfg["App:InstallerPath"];
        api.MapGet("/app/version", () =>
        {
            if (string.IsNullOrEmpty(installer) || !File.Exists(installer) || cfg["App:Version"] is not { } version)
                return Results.Json(new AppVersionDto(false, null, null, null, null, null, null, null));
            var bytes = File.ReadAllBytes(installer);
            var name = Path.GetFileName(installer);
            return Results.Json(new AppVersionDto(true, version, name, cfg["App:Notes"], bytes.Length,
                Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), File.GetLastWriteTimeUtc(installer),
                "/download/" + Uri.EscapeDataString(name)));
        });
        open.MapGet("/download/{fileName}", (string fileName) =>
            !string.IsNullOrEmpty(installer) && File.Exists(installer) && fileName == Path.GetFileName(installer)
                ? Results.File(File.ReadAllBytes(installer), "application/octet-stream", fileName) : NotFound());
        // An empty Velopack feed: no release is offered.
        open.MapGet("/download/velopack/releases.win.json", () => Results.Json(new { Assets = Array.Empty<object>() },
            new System.Text.Json.JsonSerializerOptions()));

        StandIns.Map(open, api, s);
    }
}
