// Stand-in for the WelnoVo server: its in-memory state, the token rules, and the mapping of
// records to the DTOs the client reads.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelnoVo.Client.Core;

namespace WelnoVo.Server;

public sealed class User
{
    public string Id = Store.NewId(), Username = "", PasswordHash = "", DisplayName = "", Role = "user";
    public bool IsActive = true, Sharing;
    public List<string> RoleIds = new();
    public DateTimeOffset? LastSeenAt, LastBeat;
    public string Status = "online";
    public string? ViewingFileId;
    public PublicUser Dto() => new(Id, Username, DisplayName, Role, IsActive, RoleIds.ToList());
}

public sealed class Folder
{
    public string Id = Store.NewId(), Name = "", CreatedBy = "";
    public string? ParentId, DeletedBy;
    public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow;
    public DateTimeOffset? DeletedAt;
    public List<FolderRoleAssign> Roles = new();
}

public sealed class Version
{
    public string Id = Store.NewId(), ChangeType = "upload", CreatedBy = "", Sha256 = "";
    public int Number;
    public byte[] Data = Array.Empty<byte>();
    public string? Comment;
    public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
}

public sealed class FileRec
{
    public string Id = Store.NewId(), FolderId = "", Name = "", CreatedBy = "";
    public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow;
    public DateTimeOffset? DeletedAt;
    public string? DeletedBy;
    public List<Version> Versions = new();
    public (string UserId, DateTimeOffset ExpiresAt)? Lock;
    public Version Current => Versions[^1];
}

public sealed record Comment(string Id, string FileId, string? ParentId, string? Anchor, string AuthorId,
    string Content, DateTimeOffset CreatedAt)
{
    public DateTimeOffset? ResolvedAt { get; set; }
}

public sealed class ShareRec
{
    public string Id = Store.NewId(), FileId = "", Token = Store.NewToken(), CreatedBy = "";
    public DateTimeOffset? ExpiresAt, RevokedAt;
    public string? PasswordHash;
    public int? MaxDownloads;
    public int Downloads;
    public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
    public bool IsActive => RevokedAt is null && (ExpiresAt is null || ExpiresAt > DateTimeOffset.UtcNow)
                            && (MaxDownloads is null || Downloads < MaxDownloads);
}

public sealed record Activity(string Id, string Action, string Label, string UserId, string EntityType,
    string EntityId, string EntityName, JsonElement? Details, DateTimeOffset CreatedAt);

public sealed class Notification
{
    public string Id = Store.NewId(), UserId = "", Type = "", Title = "";
    public string? Body;
    public Dictionary<string, string> Payload = new();
    public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
    public DateTimeOffset? ReadAt;
}

public sealed class Upload
{
    public string Id = Store.NewId(), UserId = "", FileName = "";
    public long TotalSize;
    public string? FolderId, FileId, Comment;
    public int? BaseVersion;
    public MemoryStream Data = new();
}

public sealed partial class Store
{
    public const long ChunkSize = 8L * 1024 * 1024;
    public const int TrashPurgeDays = 30;
    private readonly int _accessSeconds;
    public readonly List<User> Users = new();
    private readonly Dictionary<string, (string UserId, DateTimeOffset Expires)> _access = new();
    private readonly Dictionary<string, string> _refresh = new();
    public readonly Dictionary<string, RoleDto> Roles = new();
    public readonly List<Folder> Folders = new();
    public readonly List<FileRec> Files = new();
    public readonly List<Comment> Comments = new();
    public readonly List<ShareRec> Shares = new();
    public readonly List<Activity> Log = new();
    public readonly List<Notification> Notifications = new();
    public readonly Dictionary<string, Upload> Uploads = new();
    public readonly Dictionary<string, TagDto> Tags = new();
    public readonly Dictionary<(string Type, string Id), HashSet<string>> EntityTags = new();
    public readonly HashSet<(string UserId, string Type, string Id)> Favorites = new();
    public readonly HashSet<(string UserId, string FileId)> Seen = new();
    public int FilesRev, TasksRev, ChatRev;
    public readonly Dictionary<string, int> NotifRev = new();

    public Store(string adminName, string adminPassword, int accessSeconds)
    {
        _accessSeconds = accessSeconds;
        Users.Add(new User { Username = adminName, PasswordHash = Hash(adminPassword), DisplayName = "Administrateur", Role = "admin" });
    }

    public static string NewId() => Guid.NewGuid().ToString("N")[..16];
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    public static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    public static IResult Error(int status, string code, string message)
        => Results.Json(new { error = new { code, message } }, statusCode: status);
    public static IResult Ok() => Results.Json(new { ok = true });

    // ─── Tokens ─────────────────────────────────────────────────────

    public LoginResponse Issue(User u)
    {
        var access = NewToken();
        var refresh = NewToken();
        _access[access] = (u.Id, DateTimeOffset.UtcNow.AddSeconds(_accessSeconds));
        _refresh[refresh] = u.Id;
        return new LoginResponse(u.Dto(), new TokenPair(access, refresh, _accessSeconds));
    }

    /// <summary>A refresh token is used once: the answer carries a new pair.</summary>
    public LoginResponse? Rotate(string refreshToken)
    {
        if (!_refresh.Remove(refreshToken, out var userId)) return null;
        var u = UserById(userId);
        return u is { IsActive: true } ? Issue(u) : null;
    }

    public void Revoke(string refreshToken) => _refresh.Remove(refreshToken);

    public User? Authenticate(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ")) return null;
        if (!_access.TryGetValue(header[7..], out var t)) return null;
        if (t.Expires <= DateTimeOffset.UtcNow) { _access.Remove(header[7..]); return null; }
        var u = UserById(t.UserId);
        return u is { IsActive: true } ? u : null;
    }

    public User? UserById(string? id) => Users.FirstOrDefault(u => u.Id == id);
    public string NameOf(string? id) => UserById(id)?.DisplayName ?? "";

    // ─── Revisions, activity, notifications ─────────────────────────

    public void Record(User by, string action, string label, string entityType, string entityId,
        string entityName, object? details = null)
        => Log.Add(new Activity(NewId(), action, label, by.Id, entityType, entityId, entityName,
            details is null ? null : JsonSerializer.SerializeToElement(details), DateTimeOffset.UtcNow));

    public void Notify(string userId, string type, string title, string? body, Dictionary<string, string> payload)
    {
        Notifications.Add(new Notification { UserId = userId, Type = type, Title = title, Body = body, Payload = payload });
        NotifRev[userId] = NotifRev.GetValueOrDefault(userId) + 1;
    }

    /// <summary>Notifies each other active user named as "@Display Name" or "@username" in the text.</summary>
    public void NotifyMentions(User author, string text, string type, string title, Dictionary<string, string> payload)
    {
        foreach (var u in Users.Where(u => u.IsActive && u.Id != author.Id))
            if (text.Contains("@" + u.DisplayName, StringComparison.OrdinalIgnoreCase)
                || text.Contains("@" + u.Username, StringComparison.OrdinalIgnoreCase))
                Notify(u.Id, type, title, text.Length > 140 ? text[..140] : text, payload);
    }

    public NotificationDto ToDto(Notification n) => new(n.Id, n.Type, n.Title, n.Body,
        JsonSerializer.SerializeToElement(n.Payload), n.CreatedAt, n.ReadAt);

    public static string? Str(JsonElement body, string name)
        => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
    public static bool Has(JsonElement body, string name)
        => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out _);
    public static List<string> Strings(JsonElement body, string name)
        => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
    public static DateTimeOffset? Date(JsonElement body, string name)
        => Str(body, name) is { } s && DateTimeOffset.TryParse(s, out var d) ? d : null;
}

public static class HttpContextExtensions
{
    public static User Me(this HttpContext ctx) => (User)ctx.Items["user"]!;
}
