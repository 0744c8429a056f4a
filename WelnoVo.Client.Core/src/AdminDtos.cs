/*
 * Immutable records forming one admin statistics snapshot, in which AdminStatsDto nests storage
 * usage, item counts, top folders and users.
 */
using System.Text.Json.Serialization;

namespace WelnoVo.Client.Core;

public sealed record AdminStorageDto(long UsedBytes, long QuotaBytes, int VersionCount);
public sealed record AdminCountsDto(int Files, int Folders, int Trash, int OpenTasks);
public sealed record AdminTopFolderDto(string Id, string Name, long Size);
/// <summary>
/// LastSeenAt is nullable, so a user record may carry no last-seen time.
/// </summary>
public sealed record AdminUserDto(string Id, string DisplayName, string Username, string Role,
                                  bool IsActive, DateTimeOffset? LastSeenAt);

public sealed record AdminStatsDto(
    AdminStorageDto Storage,
    AdminCountsDto Counts,
    List<AdminTopFolderDto> TopFolders,
    List<AdminUserDto> Users,
    int TrashPurgeDays);
