namespace WelnoVo.Client.Core;

/// <summary>
/// Access defaults to "write" when not given.
/// </summary>
public sealed record FolderRoleDto(string Id, string Name, string Color, string Access = "write");
public sealed record FolderRoleAssign(string RoleId, string Access);
