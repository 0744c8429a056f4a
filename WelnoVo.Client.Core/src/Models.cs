using System.Text.Json.Serialization;

namespace WelnoVo.Client.Core;

// ==================== Files ====================
public sealed record FileVersionDto(string Id, int VersionNumber, long Size, string? Sha256,
    string? Comment, string ChangeType, string CreatedBy, string? CreatedByName,
    DateTimeOffset CreatedAt, bool IsCurrent);

// TrashItemDto — Item in the recycle bin
public sealed record TrashItemDto(string Id, string Type, string Name, long? Size,
    DateTimeOffset DeletedAt, string DeletedBy, string? DeletedByName);

// SearchResultDto — search hit
// IsUnseen — if true, the file was shared with the user and has not been opened yet
public sealed record SearchResultDto(
    string Id,
    string Type,
    string Name,
    string? FolderId,
    long? Size,
    DateTimeOffset UpdatedAt,
    bool IsUnseen = false
);

// UnseenFilesDto — count and list of files shared with the user but never opened
public sealed record UnseenFilesDto(int Count, List<string> FileIds);

/// <summary>
/// TaskFileDto carries only a file id and its name, so size, folder or version details for a task's
/// file have to be fetched separately.
/// </summary>
public sealed record TaskFileDto(string FileId, string Name);
/// <summary>
/// TaskRoleDto — role attached to a task; Color is optional and may be null.
/// </summary>
public sealed record TaskRoleDto(string Id, string Name, string? Color);
