/*
 * Mutable folder tree node whose Children list starts empty rather than null, so it can be walked
 * or appended to without a null check.
 */
using System;
using System.Collections.Generic;

namespace WelnoVo.Client.Core;

/// <summary>
/// Node in the hierarchical folder tree.
/// </summary>
public sealed class FolderNode
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Nullable, unlike the other string properties, which default to empty strings.
    /// </summary>
    public string? ParentId { get; set; }
    public string Name { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public string CreatedBy { get; set; } = "";
    /// <summary>
    /// Defaults to true unless set.
    /// </summary>
    public bool CanWrite { get; set; } = true;
    public DateTimeOffset UpdatedAt { get; set; }
    public List<TagDto>? Tags { get; set; }
    public bool IsFavorite { get; set; }
    public List<FolderRoleDto>? Roles { get; set; }
    public int UnseenCount { get; set; }
    public List<FolderNode> Children { get; set; } = new();
}
