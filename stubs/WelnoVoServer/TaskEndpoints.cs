// Stand-in for the WelnoVo server: tasks with checklist items, messages, files, roles and archive.
using System.Text.Json;
using WelnoVo.Client.Core;
using static WelnoVo.Server.AuthEndpoints;

namespace WelnoVo.Server;

public sealed class TaskRec
{
    public string Id = Store.NewId(), Title = "", Description = "", Priority = "medium", Status = "todo",
        CreatedBy = "", Recurrence = "none";
    public string? AssignedTo;
    public DateTimeOffset? DueAt, StartAt, ArchivedAt;
    public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow;
    public List<string> RoleIds = new(), FileIds = new();
    public List<TaskItemRec> Items = new();
    public List<MessageRec> Messages = new();
    public Dictionary<string, DateTimeOffset> ReadAt = new();
}

public sealed class TaskItemRec
{
    public string Id = Store.NewId(), Title = "";
    public bool Done;
    public DateTimeOffset? DoneAt;
    public string? DoneBy;
    public int Position;
}

public sealed class MessageRec
{
    public string Id = Store.NewId(), AuthorId = "", Content = "";
    public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
    public DateTimeOffset? EditedAt;
    public bool IsDeleted;
}

public sealed partial class Store
{
    public readonly List<TaskRec> Tasks = new();

    /// <summary>A task naming roles is seen by their members, its creator, its assignee and admins.</summary>
    public bool CanSee(User u, TaskRec t)
        => t.RoleIds.Count == 0 || u.Role == "admin" || t.CreatedBy == u.Id || t.AssignedTo == u.Id
           || t.RoleIds.Any(u.RoleIds.Contains);

    public TaskDto ToDto(TaskRec t, User u)
    {
        var read = t.ReadAt.GetValueOrDefault(u.Id, DateTimeOffset.MinValue);
        var items = t.Items.OrderBy(i => i.Position).Select(i => new TaskItemDto(i.Id, i.Title, i.Done, i.DoneAt,
            i.DoneBy is null ? null : NameOf(i.DoneBy), i.Position)).ToList();
        return new TaskDto(t.Id, t.Title, t.Description, t.Priority, t.Status, t.CreatedBy, NameOf(t.CreatedBy),
            t.AssignedTo, t.AssignedTo is null ? null : NameOf(t.AssignedTo), t.DueAt, t.CreatedAt, t.UpdatedAt,
            t.Messages.Count(m => !m.IsDeleted && m.AuthorId != u.Id && m.CreatedAt > read),
            t.Messages.Count(m => !m.IsDeleted), t.Recurrence,
            t.FileIds.Select(id => Files.FirstOrDefault(f => f.Id == id)).OfType<FileRec>()
                .Select(f => new TaskFileDto(f.Id, f.Name)).ToList(),
            t.ArchivedAt,
            t.RoleIds.Where(Roles.ContainsKey).Select(r => new TaskRoleDto(r, Roles[r].Name, Roles[r].Color)).ToList(),
            t.StartAt, items, new TaskProgressDto(items.Count(i => i.Done), items.Count));
    }

    public MessageDto ToDto(MessageRec m, TaskRec t)
        => new(m.Id, t.Id, m.AuthorId, NameOf(m.AuthorId), m.IsDeleted ? "" : m.Content, false, m.CreatedAt, m.EditedAt, m.IsDeleted);
}

public static class TaskEndpoints
{
    public static void Map(RouteGroupBuilder api, Store s)
    {
        TaskRec? Find(HttpContext ctx, string id)
            => s.Tasks.FirstOrDefault(t => t.Id == id) is { } t && s.CanSee(ctx.Me(), t) ? t : null;
        IResult TaskJson(TaskRec t, HttpContext ctx) => Results.Json(new { task = s.ToDto(t, ctx.Me()) });
        void Changed(TaskRec t) { t.UpdatedAt = DateTimeOffset.UtcNow; s.TasksRev++; }
        void NotifyAssigned(User me, TaskRec t)
        {
            if (t.AssignedTo is { } to && to != me.Id)
                s.Notify(to, "task.assigned", $"{me.DisplayName} vous a assigné « {t.Title} »", null, new() { ["taskId"] = t.Id });
        }
        // Keys present are set, a null clears; missing keys leave the field as it is.
        static void Apply(TaskRec t, JsonElement b, Store s)
        {
            if (Store.Str(b, "title") is { Length: > 0 } title) t.Title = title.Trim();
            if (Store.Has(b, "description")) t.Description = Store.Str(b, "description") ?? "";
            if (Store.Str(b, "priority") is { } p) t.Priority = p;
            if (Store.Str(b, "status") is { } st) t.Status = st;
            if (Store.Has(b, "assignedTo")) t.AssignedTo = s.UserById(Store.Str(b, "assignedTo"))?.Id;
            if (Store.Has(b, "dueAt")) t.DueAt = Store.Date(b, "dueAt");
            if (Store.Has(b, "startAt")) t.StartAt = Store.Date(b, "startAt");
            if (Store.Has(b, "recurrence")) t.Recurrence = Store.Str(b, "recurrence") ?? "none";
            if (Store.Has(b, "roleIds")) t.RoleIds = Store.Strings(b, "roleIds").Where(s.Roles.ContainsKey).ToList();
        }

        api.MapGet("/tasks", (string? archived, HttpContext ctx) => Results.Json(new
        {
            tasks = s.Tasks.Where(t => s.CanSee(ctx.Me(), t) && (t.ArchivedAt is not null) == (archived == "1"))
                .OrderBy(t => t.DueAt ?? DateTimeOffset.MaxValue).Select(t => s.ToDto(t, ctx.Me())),
        }));
        api.MapPost("/tasks", async (HttpContext ctx) =>
        {
            var me = ctx.Me();
            var b = await Body(ctx);
            if (string.IsNullOrWhiteSpace(Store.Str(b, "title"))) return Store.Error(400, "invalid", "Titre requis.");
            var t = new TaskRec { CreatedBy = me.Id };
            Apply(t, b, s);
            var i = 0;
            foreach (var title in Store.Strings(b, "items").Where(x => x.Trim().Length > 0))
                t.Items.Add(new TaskItemRec { Title = title.Trim(), Position = i++ });
            s.Tasks.Add(t);
            Changed(t);
            s.Record(me, "task.create", "Tâche créée", "task", t.Id, t.Title);
            NotifyAssigned(me, t);
            return TaskJson(t, ctx);
        });
        api.MapPatch("/tasks/{id}", async (string id, HttpContext ctx) =>
        {
            var t = Find(ctx, id);
            if (t is null) return NotFound();
            var before = t.AssignedTo;
            Apply(t, await Body(ctx), s);
            Changed(t);
            s.Record(ctx.Me(), "task.update", "Tâche modifiée", "task", t.Id, t.Title);
            if (t.AssignedTo != before) NotifyAssigned(ctx.Me(), t);
            return TaskJson(t, ctx);
        });
        api.MapDelete("/tasks/{id}", (string id, HttpContext ctx) =>
        {
            var t = Find(ctx, id);
            if (t is null) return NotFound();
            s.Tasks.Remove(t);
            s.TasksRev++;
            s.Record(ctx.Me(), "task.delete", "Tâche supprimée", "task", t.Id, t.Title);
            return Store.Ok();
        });
        api.MapPost("/tasks/{id}/archive", (string id, HttpContext ctx) =>
        {
            var t = Find(ctx, id);
            if (t is null) return NotFound();
            t.ArchivedAt ??= DateTimeOffset.UtcNow;
            Changed(t);
            return Store.Ok();
        });
        api.MapPost("/tasks/{id}/unarchive", (string id, HttpContext ctx) =>
        {
            var t = Find(ctx, id);
            if (t is null) return NotFound();
            t.ArchivedAt = null;
            Changed(t);
            return Store.Ok();
        });

        // ─── Checklist ──────────────────────────────────────────────
        IResult ItemJson(TaskRec t, TaskItemRec i)
            => Results.Json(new { item = new TaskItemDto(i.Id, i.Title, i.Done, i.DoneAt, i.DoneBy is null ? null : s.NameOf(i.DoneBy), i.Position) });
        api.MapPost("/tasks/{id}/items", async (string id, HttpContext ctx) =>
        {
            var t = Find(ctx, id);
            if (t is null) return NotFound();
            var title = Store.Str(await Body(ctx), "title")?.Trim() ?? "";
            if (title.Length == 0) return Store.Error(400, "invalid", "Intitulé requis.");
            var item = new TaskItemRec { Title = title, Position = t.Items.Count == 0 ? 0 : t.Items.Max(i => i.Position) + 1 };
            t.Items.Add(item);
            Changed(t);
            return ItemJson(t, item);
        });
        api.MapPatch("/tasks/{id}/items/{itemId}", async (string id, string itemId, HttpContext ctx) =>
        {
            var t = Find(ctx, id);
            var item = t?.Items.FirstOrDefault(i => i.Id == itemId);
            if (t is null || item is null) return NotFound();
            var b = await Body(ctx);
            if (Store.Str(b, "title") is { Length: > 0 } title) item.Title = title.Trim();
            if (b.TryGetProperty("done", out var done) && done.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                item.Done = done.GetBoolean();
                item.DoneAt = item.Done ? DateTimeOffset.UtcNow : null;
                item.DoneBy = item.Done ? ctx.Me().Id : null;
            }
            Changed(t);
            return ItemJson(t, item);
        });
        api.MapDelete("/tasks/{id}/items/{itemId}", (string id, string itemId, HttpContext ctx) =>
        {
            var t = Find(ctx, id);
            if (t is null || t.Items.RemoveAll(i => i.Id == itemId) == 0) return NotFound();
            Changed(t);
            return Store.Ok();
        });
        api.MapPost("/tasks/{id}/items/reorder", async (string id, HttpContext ctx) =>
        {
            var t = Find(ctx, id);
            if (t is null) return NotFound();
            var order = Store.Strings(await Body(ctx), "itemIds");
            foreach (var item in t.Items)
                item.Position = order.IndexOf(item.Id) is >= 0 and var p ? p : order.Count + item.Position;
            Changed(t);
            return Store.Ok();
        });

        // ─── Messages ───────────────────────────────────────────────
        api.MapGet("/tasks/{id}/messages", (string id, HttpContext ctx) =>
            Find(ctx, id) is { } t ? Results.Json(new { messages = t.Messages.Select(m => s.ToDto(m, t)) }) : NotFound());
        api.MapPost("/tasks/{id}/messages", async (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var t = Find(ctx, id);
            if (t is null) return NotFound();
            var content = Store.Str(await Body(ctx), "content")?.Trim() ?? "";
            if (content.Length == 0) return Store.Error(400, "invalid", "Message vide.");
            var m = new MessageRec { AuthorId = me.Id, Content = content };
            t.Messages.Add(m);
            t.ReadAt[me.Id] = m.CreatedAt;
            Changed(t);
            s.NotifyMentions(me, content, "task.mention", $"{me.DisplayName} vous a mentionné dans « {t.Title} »",
                new() { ["taskId"] = t.Id });
            return Results.Json(new { message = s.ToDto(m, t) });
        });
        api.MapPatch("/tasks/{id}/messages/{messageId}", async (string id, string messageId, HttpContext ctx) =>
        {
            var t = Find(ctx, id);
            var m = t?.Messages.FirstOrDefault(x => x.Id == messageId && !x.IsDeleted);
            if (t is null || m is null) return NotFound();
            if (m.AuthorId != ctx.Me().Id) return Store.Error(403, "forbidden", "Seul l'auteur peut modifier ce message.");
            m.Content = Store.Str(await Body(ctx), "content")?.Trim() ?? m.Content;
            m.EditedAt = DateTimeOffset.UtcNow;
            Changed(t);
            return Results.Json(new { message = s.ToDto(m, t) });
        });
        api.MapDelete("/tasks/{id}/messages/{messageId}", (string id, string messageId, HttpContext ctx) =>
        {
            var t = Find(ctx, id);
            var m = t?.Messages.FirstOrDefault(x => x.Id == messageId);
            if (t is null || m is null) return NotFound();
            if (m.AuthorId != ctx.Me().Id && ctx.Me().Role != "admin")
                return Store.Error(403, "forbidden", "Seul l'auteur peut supprimer ce message.");
            m.IsDeleted = true;
            Changed(t);
            return Store.Ok();
        });
        api.MapPost("/tasks/{id}/read", async (string id, HttpContext ctx) =>
        {
            var t = Find(ctx, id);
            if (t is null) return NotFound();
            var last = Store.Str(await Body(ctx), "lastMessageId");
            t.ReadAt[ctx.Me().Id] = t.Messages.FirstOrDefault(m => m.Id == last)?.CreatedAt ?? DateTimeOffset.UtcNow;
            s.TasksRev++;
            return Store.Ok();
        });

        // ─── Files ──────────────────────────────────────────────────
        api.MapPost("/tasks/{id}/files", async (string id, HttpContext ctx) =>
        {
            var t = Find(ctx, id);
            var fileId = Store.Str(await Body(ctx), "fileId");
            if (t is null || fileId is null || s.VisibleFile(ctx.Me(), fileId) is null) return NotFound();
            if (!t.FileIds.Contains(fileId)) t.FileIds.Add(fileId);
            Changed(t);
            return Store.Ok();
        });
        api.MapDelete("/tasks/{id}/files/{fileId}", (string id, string fileId, HttpContext ctx) =>
        {
            var t = Find(ctx, id);
            if (t is null || !t.FileIds.Remove(fileId)) return NotFound();
            Changed(t);
            return Store.Ok();
        });
    }
}
