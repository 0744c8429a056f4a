/*
 * Defines immutable records that System.Text.Json fills from the server's JSON replies: device
 * pairing with tokens and user context, folder browsing and crawl results, resumable upload steps,
 * share links, activity entries and a dashboard summary. Snake_case wire names are bound to the
 * positional parameters through JsonPropertyName attributes, while unattributed names are left to
 * the serializer's settings. The records nest: pairing carries a DeviceContext of user, workspaces
 * and storage, each crawl location wraps a full BrowseResponse, and the dashboard groups task
 * lists, files, mentions and unread counts.
 */
using System.Text.Json.Serialization;

namespace WelnoVo.Client.Core;

// Response models only — request bodies are anonymous types at call sites and are
// case-insensitively bound by the server. Unknown JSON fields are ignored on deserialize.

public sealed record PairDeviceResponse(
    bool Success,
    string? Message,
    [property: JsonPropertyName("device")] DeviceInfo? Device,
    [property: JsonPropertyName("access_token")] string? AccessToken,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken,
    [property: JsonPropertyName("device_secret")] string? DeviceSecret,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("context")] DeviceContext? Context);

/// <summary>
/// UserId is nullable, so code reading a paired device must handle it arriving without an owning
/// user.
/// </summary>
public sealed record DeviceInfo(
    string Id,
    string Name,
    string Platform,
    [property: JsonPropertyName("user_id")] string? UserId);

/// <summary>
/// User, Workspaces and Storage are separate lists; StorageSummary rows point back to workspaces
/// only through their WorkspaceId string.
/// </summary>
public sealed record DeviceContext(
    [property: JsonPropertyName("user")] UserInfo User,
    [property: JsonPropertyName("workspaces")] IReadOnlyList<WorkspaceInfo> Workspaces,
    [property: JsonPropertyName("storage")] IReadOnlyList<StorageSummary> Storage);

public sealed record UserInfo(
    string Id,
    [property: JsonPropertyName("display_name")] string? DisplayName,
    string? Email,
    string? Role);

/// <summary>Per-workspace presentation fields plus the caller's own annotation
/// (pin / stored sidebar section — empty/null when they have none).</summary>
public sealed record WorkspaceDisplay(
    string Color,
    string Icon,
    [property: JsonPropertyName("pin_index")] int? PinIndex = null,
    [property: JsonPropertyName("my_section")] string? MySection = null);

/// <summary>
/// Display is required here, but its PinIndex and MySection have null defaults, so a reply that
/// omits them deserializes with both null.
/// </summary>
public sealed record WorkspaceInfo(
    string Id,
    string Name,
    string? Role,
    WorkspaceDisplay Display);

/// <summary>
/// TotalSizeBytes is a long because a byte total such as 3,000,000,000 already exceeds int.MaxValue
/// of 2,147,483,647.
/// </summary>
public sealed record StorageSummary(
    [property: JsonPropertyName("workspace_id")] string WorkspaceId,
    [property: JsonPropertyName("locations_count")] int LocationsCount,
    [property: JsonPropertyName("files_count")] int FilesCount,
    [property: JsonPropertyName("total_size_bytes")] long TotalSizeBytes);

public sealed record LocationDto(
    string Id,
    [property: JsonPropertyName("workspace_id")] string? WorkspaceId,
    string? Name,
    string? Path,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt);

/// <summary>
/// TotalEntries is read as its own number from the reply, not computed from Entries.
/// </summary>
public sealed record BrowseResponse(
    string Path,
    IReadOnlyList<DirectoryEntry> Entries,
    [property: JsonPropertyName("total_entries")] int TotalEntries,
    IReadOnlyList<string> Warnings);

public sealed record DirectoryEntry(
    string Title,
    string? Path,
    [property: JsonPropertyName("entry_type")] string? EntryType,
    [property: JsonPropertyName("size_bytes")] long? SizeBytes,
    [property: JsonPropertyName("modified_at")] DateTimeOffset? ModifiedAt);

// Resumable multipart upload.
public sealed record UploadInitiateResponse(
    [property: JsonPropertyName("upload_id")] string UploadId,
    [property: JsonPropertyName("part_size")] int PartSize);

/// <summary>
/// FileId and OriginalPath are what the finished multipart upload yields.
/// </summary>
public sealed record UploadCompleteResponse(
    [property: JsonPropertyName("file_id")] string FileId,
    [property: JsonPropertyName("original_path")] string OriginalPath);

/// <summary>
/// UploadedParts holds the part numbers already stored, which lets a resumed upload send only the
/// parts not listed, each sized by the PartSize from the initiate reply.
/// </summary>
public sealed record UploadStatusResponse(
    [property: JsonPropertyName("uploaded_parts")] IReadOnlyList<int> UploadedParts);

public sealed record BrowseCrawlResponse(
    string Query,
    [property: JsonPropertyName("locations_count")] int LocationsCount,
    IReadOnlyList<CrawlResultLocation> Locations);

/// <summary>
/// Each crawl hit embeds a complete BrowseResponse, so one crawl reply can carry many full
/// listings.
/// </summary>
public sealed record CrawlResultLocation(
    [property: JsonPropertyName("browse_data")] BrowseResponse BrowseData,
    string Path,
    string Title);

/// <summary>
/// IsActive is taken from the server as sent rather than derived here from RevokedAt, ExpiresAt or
/// Downloads against MaxDownloads.
/// </summary>
public sealed record ShareLinkDto(
    string Id,
    string Url,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("has_password")] bool HasPassword,
    [property: JsonPropertyName("max_downloads")] int? MaxDownloads,
    int Downloads,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("created_by")] string? CreatedBy,
    [property: JsonPropertyName("created_by_name")] string? CreatedByName,
    [property: JsonPropertyName("revoked_at")] DateTimeOffset? RevokedAt,
    [property: JsonPropertyName("is_active")] bool IsActive);

public sealed record ActivityEntryDto(
    string Id,
    string Action,
    string Label,
    [property: JsonPropertyName("user_name")] string? UserName,
    [property: JsonPropertyName("entity_type")] string? EntityType,
    [property: JsonPropertyName("entity_id")] string? EntityId,
    [property: JsonPropertyName("entity_name")] string? EntityName,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt);

/// <summary>
/// Overdue, Today and Upcoming are required lists, while NoDue defaults to null when the reply
/// leaves it out.
/// </summary>
public sealed record DashboardTasksDto(
    List<TaskDto> Overdue,
    List<TaskDto> Today,
    List<TaskDto> Upcoming,
    [property: JsonPropertyName("no_due")] List<TaskDto>? NoDue = null);

/// <summary>
/// Three separate unread counters, one for chat, tasks and files.
/// </summary>
public sealed record DashboardUnreadDto(
    int Chat,
    int Tasks,
    int Files);

public sealed record DashboardDto(
    DashboardTasksDto Tasks,
    [property: JsonPropertyName("recent_files")] List<FileDto> RecentFiles,
    List<NotificationDto> Mentions,
    DashboardUnreadDto Unread);
