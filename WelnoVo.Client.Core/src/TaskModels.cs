namespace WelnoVo.Client.Core;

/// <summary>Nested checklist row on a task.</summary>
public sealed record TaskItemDto(
    string Id,
    string Title,
    bool Done,
    DateTimeOffset? DoneAt,
    string? DoneByName,
    int Position);

/// <summary>Checklist progress of a task.</summary>
public sealed record TaskProgressDto(int Done, int Total);

/// <summary>Task envelope.</summary>
public sealed record TaskDto(
    string Id,
    string Title,
    string Description,
    string Priority,
    string Status,
    string CreatedBy,
    string? CreatedByName,
    string? AssignedTo,
    string? AssignedToName,
    DateTimeOffset? DueAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    int UnreadCount,
    int MessageCount,
    string Recurrence = "none",
    List<TaskFileDto>? Files = null,
    DateTimeOffset? ArchivedAt = null,
    List<TaskRoleDto>? Roles = null,
    DateTimeOffset? StartAt = null,
    List<TaskItemDto>? Items = null,
    TaskProgressDto? Progress = null);
