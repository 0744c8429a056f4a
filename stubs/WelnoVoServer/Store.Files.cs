// Stand-in for the WelnoVo server: folder visibility by roles, and file records as the client
// reads them.
using System.Security.Cryptography;
using WelnoVo.Client.Core;

namespace WelnoVo.Server;

public sealed partial class Store
{
    public Folder? FolderById(string? id) => Folders.FirstOrDefault(f => f.Id == id);

    /// <summary>A folder is alive while neither it nor an ancestor is in the trash.</summary>
    public bool Alive(string? folderId)
    {
        for (var f = FolderById(folderId); f is not null; f = FolderById(f.ParentId))
            if (f.DeletedAt is not null) return false;
        return string.IsNullOrEmpty(folderId) || FolderById(folderId) is not null;
    }

    /// <summary>The nearest folder, itself or an ancestor, that names roles decides access.</summary>
    private List<FolderRoleAssign> EffectiveRoles(string? folderId)
    {
        for (var f = FolderById(folderId); f is not null; f = FolderById(f.ParentId))
            if (f.Roles.Count > 0) return f.Roles;
        return new List<FolderRoleAssign>();
    }

    public bool CanSee(User u, string? folderId)
    {
        var roles = EffectiveRoles(folderId);
        return u.Role == "admin" || roles.Count == 0 || roles.Any(r => u.RoleIds.Contains(r.RoleId));
    }

    public bool CanWrite(User u, string? folderId)
    {
        var roles = EffectiveRoles(folderId);
        return u.Role == "admin" || roles.Count == 0
            || roles.Any(r => r.Access == "write" && u.RoleIds.Contains(r.RoleId));
    }

    public Folder? VisibleFolder(User u, string? id)
        => FolderById(id) is { } f && Alive(f.Id) && CanSee(u, f.Id) ? f : null;

    public IEnumerable<FileRec> VisibleFiles(User u)
        => Files.Where(f => f.DeletedAt is null && Alive(f.FolderId) && CanSee(u, f.FolderId));

    public FileRec? VisibleFile(User u, string id) => VisibleFiles(u).FirstOrDefault(f => f.Id == id);

    public bool IsUnseen(User u, FileRec f) => f.CreatedBy != u.Id && !Seen.Contains((u.Id, f.Id));

    public List<TagDto> TagsOf(string type, string id)
        => EntityTags.TryGetValue((type, id), out var ids) ? ids.Where(Tags.ContainsKey).Select(t => Tags[t]).ToList() : new();

    public FileDto ToDto(FileRec f, User u)
    {
        var threads = Comments.Where(c => c.FileId == f.Id && c.ParentId is null).ToList();
        LockDto? lockDto = f.Lock is { } l && l.ExpiresAt > DateTimeOffset.UtcNow ? new LockDto(l.UserId, NameOf(l.UserId)) : null;
        return new FileDto(f.Id, f.FolderId, f.Name, f.Current.Data.Length, MimeType(f.Name), f.Current.Number,
            f.CreatedBy, NameOf(f.CreatedBy), f.CreatedAt, f.UpdatedAt, lockDto, TagsOf("file", f.Id),
            Favorites.Contains((u.Id, "file", f.Id)), IsUnseen(u, f), threads.Count,
            threads.Count(c => c.ResolvedAt is null));
    }

    public FolderNode Node(Folder f, User u)
    {
        var children = Folders.Where(c => c.ParentId == f.Id && c.DeletedAt is null && CanSee(u, c.Id))
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Select(c => Node(c, u)).ToList();
        return new FolderNode
        {
            Id = f.Id, ParentId = f.ParentId, Name = f.Name, CreatedAt = f.CreatedAt, CreatedBy = f.CreatedBy,
            CanWrite = CanWrite(u, f.Id), UpdatedAt = f.UpdatedAt, Tags = TagsOf("folder", f.Id),
            IsFavorite = Favorites.Contains((u.Id, "folder", f.Id)),
            Roles = f.Roles.Select(r => Roles.TryGetValue(r.RoleId, out var role)
                ? new FolderRoleDto(role.Id, role.Name, role.Color, r.Access) : null).OfType<FolderRoleDto>().ToList(),
            UnseenCount = Files.Count(x => x.FolderId == f.Id && x.DeletedAt is null && IsUnseen(u, x))
                          + children.Sum(c => c.UnseenCount),
            Children = children,
        };
    }

    public RoleDto RoleDto(RoleDto r) => r with
    {
        MemberCount = Users.Count(u => u.RoleIds.Contains(r.Id)),
        FolderCount = Folders.Count(f => f.Roles.Any(x => x.RoleId == r.Id)),
    };

    public Version AddVersion(FileRec f, byte[] data, User by, string changeType, string? comment)
    {
        var v = new Version
        {
            Number = f.Versions.Count == 0 ? 1 : f.Current.Number + 1, Data = data, CreatedBy = by.Id,
            ChangeType = changeType, Comment = comment,
            Sha256 = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(),
        };
        f.Versions.Add(v);
        f.UpdatedAt = v.CreatedAt;
        FilesRev++;
        return v;
    }

    /// <summary>"a.txt" becomes "a (2).txt" while the folder already holds the name.</summary>
    public string UniqueName(string folderId, string name, string? exceptId = null)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var candidate = name;
        for (var i = 2; Files.Any(f => f.FolderId == folderId && f.DeletedAt is null && f.Id != exceptId
                                       && string.Equals(f.Name, candidate, StringComparison.OrdinalIgnoreCase)); i++)
            candidate = $"{stem} ({i}){ext}";
        return candidate;
    }

    public FileRec NewFile(string folderId, string name, byte[] data, User by, string changeType = "upload")
    {
        var f = new FileRec { FolderId = folderId, Name = UniqueName(folderId, name), CreatedBy = by.Id };
        Files.Add(f);
        AddVersion(f, data, by, changeType, null);
        Record(by, "file.upload", "Fichier ajouté", "file", f.Id, f.Name);
        return f;
    }

    public static string MimeType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".txt" or ".md" or ".log" or ".csv" => "text/plain",
        ".json" => "application/json",
        ".html" or ".htm" => "text/html",
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".zip" => "application/zip",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => "application/octet-stream",
    };
}
