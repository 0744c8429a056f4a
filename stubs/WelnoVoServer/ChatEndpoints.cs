// Stand-in for the WelnoVo server: channels and DMs with messages, threads, pins, saved messages,
// polls, unread counts and read marks.
using System.Text.Json;
using WelnoVo.Client.Core;
using static WelnoVo.Server.AuthEndpoints;

namespace WelnoVo.Server;

public sealed class ChannelRec
{
    public string Id = Store.NewId(), Kind = "channel", Name = "", Description = "", CreatedBy = "";
    public bool IsPrivate;
    public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow;
    public DateTimeOffset? ArchivedAt;
    /// <summary>userId → (role "owner"|"member", last read time).</summary>
    public Dictionary<string, (string Role, DateTimeOffset ReadAt)> Members = new();
    /// <summary>Members in the channel's call, as the call page reports them.</summary>
    public HashSet<string> InCall = new();
}

public sealed class ChatMsg
{
    public string Id = Store.NewId(), ChannelId = "", AuthorId = "", Content = "";
    public string? ReplyToId;
    public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
    public DateTimeOffset? EditedAt;
    public bool IsDeleted, IsPinned;
    public List<ChatAttachmentInput> Attachments = new();
    public PollRec? Poll;
}

public sealed class PollRec
{
    public string Id = Store.NewId(), Question = "", CreatedBy = "";
    public bool Multiple;
    public DateTimeOffset? ClosesAt, ClosedAt;
    public List<(string Id, string Label)> Options = new();
    public Dictionary<string, List<string>> Votes = new();
    public bool IsClosed => ClosedAt is not null || ClosesAt <= DateTimeOffset.UtcNow;
}

public sealed partial class Store
{
    public readonly List<ChannelRec> Channels = new();
    public readonly List<ChatMsg> ChatMessages = new();
    public readonly HashSet<(string UserId, string MessageId)> Saved = new();

    /// <summary>A DM is named after its other members, as the caller sees it.</summary>
    public string ChannelName(ChannelRec c, User u) => c.Kind == "dm"
        ? string.Join(", ", c.Members.Keys.Where(id => id != u.Id).Select(NameOf).DefaultIfEmpty(u.DisplayName))
        : c.Name;

    public ChannelDto ToDto(ChannelRec c, User u)
    {
        var msgs = ChatMessages.Where(m => m.ChannelId == c.Id && !m.IsDeleted).ToList();
        var last = msgs.LastOrDefault();
        var isMember = c.Members.TryGetValue(u.Id, out var me);
        return new ChannelDto(c.Id, c.Kind, ChannelName(c, u), c.Description, c.IsPrivate, c.CreatedBy, c.CreatedAt, c.UpdatedAt,
            c.ArchivedAt, c.Members.Select(m => new ChannelMemberDto(m.Key, NameOf(m.Key), m.Value.Role)).ToList(),
            c.Members.Count, isMember,
            isMember ? msgs.Count(m => m.AuthorId != u.Id && m.CreatedAt > me.ReadAt) : 0,
            last?.CreatedAt, last?.Content ?? "", msgs.Count(m => m.IsPinned),
            c.InCall.Select(id => new CallParticipantDto(id, NameOf(id))).ToList());
    }

    public ChatMessageDto ToDto(ChatMsg m, User u)
    {
        var channel = Channels.First(c => c.Id == m.ChannelId);
        var attachments = m.IsDeleted ? new List<ChatAttachmentDto>() : m.Attachments.Select(a =>
        {
            if (a.Kind == "gif") return new ChatAttachmentDto("gif", a.Url ?? "", "GIF", "image/gif", true, a.Url);
            if (a.Kind == "task")
                return new ChatAttachmentDto("task", a.Id ?? "", Tasks.FirstOrDefault(t => t.Id == a.Id)?.Title ?? "Tâche");
            var file = Files.FirstOrDefault(f => f.Id == a.Id);
            var mime = file is null ? "application/octet-stream" : MimeType(file.Name);
            return new ChatAttachmentDto(a.Kind, a.Id ?? "", file?.Name ?? "Fichier", mime, mime.StartsWith("image/"));
        }).ToList();
        PollDto? poll = m.Poll is not { } p ? null : new PollDto(p.Id, p.Question, p.Multiple, p.ClosesAt, p.ClosedAt,
            p.IsClosed, p.Votes.Count(v => v.Value.Count > 0),
            p.CreatedBy == u.Id || u.Role == "admin" || channel.Members.GetValueOrDefault(u.Id).Role == "owner",
            p.Options.Select(o => new PollOptionDto(o.Id, o.Label, p.Votes.Count(v => v.Value.Contains(o.Id)),
                p.Votes.Where(v => v.Value.Contains(o.Id)).Select(v => NameOf(v.Key)).ToList(),
                p.Votes.GetValueOrDefault(u.Id)?.Contains(o.Id) == true)).ToList());
        return new ChatMessageDto(m.Id, m.ChannelId, m.AuthorId, NameOf(m.AuthorId), m.IsDeleted ? "" : m.Content,
            false, m.ReplyToId, ChatMessages.Count(r => r.ReplyToId == m.Id && !r.IsDeleted), m.CreatedAt, m.EditedAt,
            m.IsDeleted, attachments, ChannelName(channel, u), m.IsPinned, Saved.Contains((u.Id, m.Id)), poll);
    }
}

public static class ChatEndpoints
{
    public static void Map(RouteGroupBuilder api, Store s)
    {
        // Members read; a public channel is also readable before joining.
        ChannelRec? Readable(HttpContext ctx, string id)
            => s.Channels.FirstOrDefault(c => c.Id == id) is { } c
               && (c.Members.ContainsKey(ctx.Me().Id) || (!c.IsPrivate && c.Kind != "dm")) ? c : null;
        ChannelRec? Member(HttpContext ctx, string id)
            => s.Channels.FirstOrDefault(c => c.Id == id && c.ArchivedAt is null && c.Members.ContainsKey(ctx.Me().Id));
        bool CanManage(HttpContext ctx, ChannelRec c)
            => ctx.Me().Role == "admin" || c.Members.GetValueOrDefault(ctx.Me().Id).Role == "owner";
        IResult ChannelJson(ChannelRec c, HttpContext ctx) => Results.Json(new { channel = s.ToDto(c, ctx.Me()) });
        IResult MessageJson(ChatMsg m, HttpContext ctx) => Results.Json(new { message = s.ToDto(m, ctx.Me()) });
        IResult Messages(IEnumerable<ChatMsg> list, HttpContext ctx)
            => Results.Json(new { messages = list.Select(m => s.ToDto(m, ctx.Me())) });
        ChatMsg? Msg(ChannelRec? c, string messageId) => c is null ? null
            : s.ChatMessages.FirstOrDefault(m => m.Id == messageId && m.ChannelId == c.Id);
        IResult NoChannel() => Store.Error(404, "not_found", "Canal introuvable.");

        api.MapGet("/chat/channels", (HttpContext ctx) => Results.Json(new
        {
            channels = s.Channels.Where(c => c.ArchivedAt is null && c.Members.ContainsKey(ctx.Me().Id))
                .OrderByDescending(c => s.ChatMessages.LastOrDefault(m => m.ChannelId == c.Id)?.CreatedAt ?? c.CreatedAt)
                .Select(c => s.ToDto(c, ctx.Me())),
        }));
        api.MapGet("/chat/channels/browse", (HttpContext ctx) => Results.Json(new
        {
            channels = s.Channels.Where(c => c.ArchivedAt is null && c.Kind != "dm" && !c.IsPrivate)
                .OrderBy(c => c.Name).Select(c => s.ToDto(c, ctx.Me())),
        }));
        api.MapPost("/chat/channels", async (HttpContext ctx) =>
        {
            var me = ctx.Me();
            var b = await Body(ctx);
            var name = Store.Str(b, "name")?.Trim() ?? "";
            if (name.Length == 0) return Store.Error(400, "invalid", "Nom requis.");
            var c = new ChannelRec
            {
                Name = name, Description = Store.Str(b, "description") ?? "", CreatedBy = me.Id,
                IsPrivate = b.TryGetProperty("isPrivate", out var p) && p.GetBoolean(),
            };
            c.Members[me.Id] = ("owner", DateTimeOffset.UtcNow);
            foreach (var id in Store.Strings(b, "memberIds").Where(id => s.UserById(id) is not null && id != me.Id))
                c.Members[id] = ("member", DateTimeOffset.MinValue);
            s.Channels.Add(c);
            s.ChatRev++;
            return ChannelJson(c, ctx);
        });
        api.MapPost("/chat/dm", async (HttpContext ctx) =>
        {
            var me = ctx.Me();
            var ids = Store.Strings(await Body(ctx), "userIds").Where(id => s.UserById(id) is not null).Append(me.Id).ToHashSet();
            var c = s.Channels.FirstOrDefault(x => x.Kind == "dm" && x.Members.Keys.ToHashSet().SetEquals(ids));
            if (c is null)
            {
                c = new ChannelRec { Kind = "dm", IsPrivate = true, CreatedBy = me.Id };
                foreach (var id in ids) c.Members[id] = ("member", DateTimeOffset.MinValue);
                s.Channels.Add(c);
                s.ChatRev++;
            }
            return ChannelJson(c, ctx);
        });
        api.MapPatch("/chat/channels/{id}", async (string id, HttpContext ctx) =>
        {
            var c = Member(ctx, id);
            if (c is null) return NoChannel();
            if (!CanManage(ctx, c)) return Store.Error(403, "forbidden", "Réservé au propriétaire du canal.");
            var b = await Body(ctx);
            if (Store.Str(b, "name") is { Length: > 0 } name) c.Name = name.Trim();
            if (Store.Has(b, "description")) c.Description = Store.Str(b, "description") ?? "";
            c.UpdatedAt = DateTimeOffset.UtcNow;
            s.ChatRev++;
            return ChannelJson(c, ctx);
        });
        api.MapPost("/chat/channels/{id}/archive", (string id, HttpContext ctx) =>
        {
            var c = Member(ctx, id);
            if (c is null) return NoChannel();
            if (!CanManage(ctx, c)) return Store.Error(403, "forbidden", "Réservé au propriétaire du canal.");
            c.ArchivedAt = DateTimeOffset.UtcNow;
            s.ChatRev++;
            return Store.Ok();
        });
        api.MapPost("/chat/channels/{id}/join", (string id, HttpContext ctx) =>
        {
            var c = s.Channels.FirstOrDefault(x => x.Id == id && x.ArchivedAt is null && x.Kind != "dm" && !x.IsPrivate);
            if (c is null) return NoChannel();
            c.Members.TryAdd(ctx.Me().Id, ("member", DateTimeOffset.UtcNow));
            s.ChatRev++;
            return ChannelJson(c, ctx);
        });
        api.MapPost("/chat/channels/{id}/leave", (string id, HttpContext ctx) =>
        {
            var c = Member(ctx, id);
            if (c is null) return NoChannel();
            c.Members.Remove(ctx.Me().Id);
            s.ChatRev++;
            return Store.Ok();
        });
        // The call page says when its media has started (members only) and when it leaves the call.
        IResult SetInCall(ChannelRec? c, HttpContext ctx, bool inCall)
        {
            if (c is null) return NoChannel();
            if (inCall ? c.InCall.Add(ctx.Me().Id) : c.InCall.Remove(ctx.Me().Id)) s.ChatRev++;
            return Store.Ok();
        }
        api.MapPost("/chat/channels/{id}/call", (string id, HttpContext ctx) => SetInCall(Member(ctx, id), ctx, true));
        api.MapDelete("/chat/channels/{id}/call", (string id, HttpContext ctx)
            => SetInCall(s.Channels.FirstOrDefault(c => c.Id == id), ctx, false));
        api.MapPost("/chat/channels/{id}/members", async (string id, HttpContext ctx) =>
        {
            var c = Member(ctx, id);
            if (c is null) return NoChannel();
            foreach (var uid in Store.Strings(await Body(ctx), "userIds").Where(u => s.UserById(u) is not null))
                c.Members.TryAdd(uid, ("member", DateTimeOffset.MinValue));
            s.ChatRev++;
            return ChannelJson(c, ctx);
        });
        api.MapDelete("/chat/channels/{id}/members/{userId}", (string id, string userId, HttpContext ctx) =>
        {
            var c = Member(ctx, id);
            if (c is null) return NoChannel();
            if (userId != ctx.Me().Id && !CanManage(ctx, c)) return Store.Error(403, "forbidden", "Réservé au propriétaire du canal.");
            c.Members.Remove(userId);
            s.ChatRev++;
            return Store.Ok();
        });

        api.MapGet("/chat/channels/{id}/messages", (string id, int? limit, DateTimeOffset? before, HttpContext ctx) =>
        {
            var c = Readable(ctx, id);
            if (c is null) return NoChannel();
            var list = s.ChatMessages.Where(m => m.ChannelId == id && (before is null || m.CreatedAt < before)).ToList();
            return Messages(list.Skip(Math.Max(0, list.Count - (limit ?? 200))), ctx);
        });
        api.MapPost("/chat/channels/{id}/messages", async (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var c = Member(ctx, id);
            if (c is null) return NoChannel();
            var b = await Body(ctx);
            var content = Store.Str(b, "content")?.Trim() ?? "";
            var replyTo = Store.Str(b, "replyToId");
            if (content.Length == 0) return Store.Error(400, "invalid", "Message vide.");
            if (replyTo is not null && Msg(c, replyTo) is null) return Store.Error(404, "not_found", "Message introuvable.");
            var m = new ChatMsg { ChannelId = id, AuthorId = me.Id, Content = content, ReplyToId = replyTo };
            if (b.TryGetProperty("attachments", out var atts) && atts.ValueKind == JsonValueKind.Array)
                m.Attachments = atts.EnumerateArray().Select(a => new ChatAttachmentInput(Store.Str(a, "kind") ?? "file",
                    Store.Str(a, "id")!, Store.Str(a, "url")!)).ToList();
            s.ChatMessages.Add(m);
            c.Members[me.Id] = (c.Members[me.Id].Role, m.CreatedAt);
            c.UpdatedAt = m.CreatedAt;
            s.ChatRev++;
            s.NotifyMentions(me, content, "chat.mention",
                $"{me.DisplayName} vous a mentionné dans {(c.Kind == "dm" ? "un message direct" : "#" + c.Name)}",
                new() { ["channelId"] = c.Id });
            return MessageJson(m, ctx);
        });
        api.MapPatch("/chat/channels/{id}/messages/{messageId}", async (string id, string messageId, HttpContext ctx) =>
        {
            var m = Msg(Member(ctx, id), messageId);
            if (m is null || m.IsDeleted) return Store.Error(404, "not_found", "Message introuvable.");
            if (m.AuthorId != ctx.Me().Id) return Store.Error(403, "forbidden", "Seul l'auteur peut modifier ce message.");
            m.Content = Store.Str(await Body(ctx), "content")?.Trim() ?? m.Content;
            m.EditedAt = DateTimeOffset.UtcNow;
            s.ChatRev++;
            return MessageJson(m, ctx);
        });
        api.MapDelete("/chat/channels/{id}/messages/{messageId}", (string id, string messageId, HttpContext ctx) =>
        {
            var c = Member(ctx, id);
            var m = Msg(c, messageId);
            if (c is null || m is null) return Store.Error(404, "not_found", "Message introuvable.");
            if (m.AuthorId != ctx.Me().Id && !CanManage(ctx, c)) return Store.Error(403, "forbidden", "Seul l'auteur peut supprimer ce message.");
            m.IsDeleted = true;
            m.IsPinned = false;
            s.ChatRev++;
            return Store.Ok();
        });
        api.MapPost("/chat/channels/{id}/read", (string id, HttpContext ctx) =>
        {
            var c = Member(ctx, id);
            if (c is null) return NoChannel();
            c.Members[ctx.Me().Id] = (c.Members[ctx.Me().Id].Role, DateTimeOffset.UtcNow);
            s.ChatRev++;
            return Store.Ok();
        });

        api.MapGet("/chat/search", (string? q, HttpContext ctx) => Messages(s.ChatMessages.Where(m => !m.IsDeleted
                && (q ?? "").Trim().Length > 0 && m.Content.Contains(q!.Trim(), StringComparison.OrdinalIgnoreCase)
                && Member(ctx, m.ChannelId) is not null).OrderByDescending(m => m.CreatedAt).Take(100), ctx));
        api.MapGet("/chat/channels/{id}/pins", (string id, HttpContext ctx) => Readable(ctx, id) is null ? NoChannel()
            : Messages(s.ChatMessages.Where(m => m.ChannelId == id && m.IsPinned), ctx));
        api.MapGet("/chat/saved", (HttpContext ctx) => Messages(s.ChatMessages.Where(m => !m.IsDeleted
            && s.Saved.Contains((ctx.Me().Id, m.Id)) && Readable(ctx, m.ChannelId) is not null), ctx));
        foreach (var pin in new[] { true, false })
        {
            Delegate pinHandler = (string id, string messageId, HttpContext ctx) =>
            {
                var m = Msg(Member(ctx, id), messageId);
                if (m is null || m.IsDeleted) return Store.Error(404, "not_found", "Message introuvable.");
                m.IsPinned = pin;
                s.ChatRev++;
                return MessageJson(m, ctx);
            };
            Delegate saveHandler = (string id, string messageId, HttpContext ctx) =>
            {
                var m = Msg(Readable(ctx, id), messageId);
                if (m is null) return Store.Error(404, "not_found", "Message introuvable.");
                if (pin) s.Saved.Add((ctx.Me().Id, m.Id)); else s.Saved.Remove((ctx.Me().Id, m.Id));
                return MessageJson(m, ctx);
            };
            var method = new[] { pin ? "POST" : "DELETE" };
            api.MapMethods("/chat/channels/{id}/messages/{messageId}/pin", method, pinHandler);
            api.MapMethods("/chat/channels/{id}/messages/{messageId}/save", method, saveHandler);
        }

        api.MapPost("/chat/channels/{id}/polls", async (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var c = Member(ctx, id);
            if (c is null) return NoChannel();
            var b = await Body(ctx);
            var question = Store.Str(b, "question")?.Trim() ?? "";
            var options = Store.Strings(b, "options").Select(o => o.Trim()).Where(o => o.Length > 0).ToList();
            if (question.Length == 0 || options.Count < 2)
                return Store.Error(400, "invalid", "Une question et au moins deux options sont requises.");
            var poll = new PollRec
            {
                Question = question, CreatedBy = me.Id, ClosesAt = Store.Date(b, "closesAt"),
                Multiple = b.TryGetProperty("multiple", out var mu) && mu.GetBoolean(),
                Options = options.Select(o => (Store.NewId(), o)).ToList(),
            };
            var m = new ChatMsg { ChannelId = id, AuthorId = me.Id, Content = "📊 " + question, Poll = poll };
            s.ChatMessages.Add(m);
            s.ChatRev++;
            return MessageJson(m, ctx);
        });
        api.MapPost("/chat/channels/{id}/polls/{pollId}/vote", async (string id, string pollId, HttpContext ctx) =>
        {
            var m = s.ChatMessages.FirstOrDefault(x => x.ChannelId == id && x.Poll?.Id == pollId);
            if (m is null || Member(ctx, id) is null) return Store.Error(404, "not_found", "Sondage introuvable.");
            var poll = m.Poll!;
            if (poll.IsClosed) return Store.Error(409, "poll_closed", "Ce sondage est clos.");
            var chosen = Store.Strings(await Body(ctx), "optionIds").Where(o => poll.Options.Any(x => x.Id == o)).Distinct().ToList();
            if (!poll.Multiple && chosen.Count > 1) return Store.Error(400, "invalid", "Un seul choix possible.");
            poll.Votes[ctx.Me().Id] = chosen;
            s.ChatRev++;
            return MessageJson(m, ctx);
        });
        api.MapPost("/chat/channels/{id}/polls/{pollId}/close", (string id, string pollId, HttpContext ctx) =>
        {
            var m = s.ChatMessages.FirstOrDefault(x => x.ChannelId == id && x.Poll?.Id == pollId);
            if (m is null || Member(ctx, id) is null) return Store.Error(404, "not_found", "Sondage introuvable.");
            if (!s.ToDto(m, ctx.Me()).Poll!.CanClose) return Store.Error(403, "forbidden", "Seul l'auteur peut clore ce sondage.");
            m.Poll!.ClosedAt ??= DateTimeOffset.UtcNow;
            s.ChatRev++;
            return MessageJson(m, ctx);
        });
    }
}
