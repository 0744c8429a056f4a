/*
 * Immutable record for one task message, with its author, timestamps and edit and deletion flags.
 */
namespace WelnoVo.Client.Core;

public sealed record MessageDto(
    string Id,
    string TaskId,
    string AuthorId,
    string AuthorName,
    string Content,
    bool IsSystem,
    DateTimeOffset CreatedAt,
    DateTimeOffset? EditedAt,
    bool IsDeleted);
