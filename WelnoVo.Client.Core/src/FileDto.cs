/*
 * Immutable record describing one file, with value-based equality from the record type.
 */
using System;

namespace WelnoVo.Client.Core;

/// <summary>
/// Lock may be null, and the last five parameters have defaults so callers can omit them.
/// </summary>
public sealed record FileDto(
    string Id,
    string FolderId,
    string Name,
    long Size,
    string MimeType,
    int? VersionNumber,
    string CreatedBy,
    string CreatedByName,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    LockDto? Lock,
    List<TagDto>? Tags = null,
    bool IsFavorite = false,
    bool IsUnseen = false,
    int CommentCount = 0,
    int OpenCommentCount = 0);
