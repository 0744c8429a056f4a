using System;
using System.Collections.Generic;

namespace WelnoVo.Client.Core;

/// <summary>
/// Flat folder row of a filter result. Carries no children.
/// </summary>
public sealed record FilteredFolderDto(
    string Id,
    string? ParentId,
    string Name,
    DateTimeOffset UpdatedAt,
    List<TagDto>? Tags,
    bool IsFavorite);

/// <summary>
/// Envelope of a filter result holding both files and folders.
/// </summary>
public sealed record FilteredEntitiesDto(
    List<FileDto> Files,
    List<FilteredFolderDto> Folders);
