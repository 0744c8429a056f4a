using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelnoVo.Client.Core;

public record LoginRequest(string Email, string Password);
public record RegisterRequest(string Email, string Password, string? Role);
public record RefreshRequest(string RefreshToken);
public record LogoutRequest(string RefreshToken);
public record RevealCredentialsRequest(string Password);

public record ProvisionRequest(string PublicKey, string EncryptedPrivateKey, string ProvisionNonce);

public record TokenPair(string AccessToken, string RefreshToken, int ExpiresIn);

/// <summary>
/// Each field may be null, unlike the admin form, which always carries recovery key material.
/// </summary>
public record UserRevealCredentials(string? PublicKey, string? EncryptedPrivateKey, string? ProvisionNonce);
public record AdminRevealCredentials(string PublicKey, string EncryptedPrivateKey, string ProvisionNonce, string RecoveryKeyWrapped, string RecoveryKeyNonce);

/// <summary>
/// VersionNumber and ConflictCopy are nullable, so an upload result lacking them deserializes with
/// null rather than 0 or false.
/// </summary>
public sealed record UploadResultDto(string FileId, int? VersionNumber, string Name, bool? ConflictCopy);

public sealed record ApiErrorBody(ApiErrorDetail Error);
public sealed record ApiErrorDetail(string Code, string Message);

/// <summary>
/// Chat defaults to 0, so a revision body without a chat counter still deserializes and reads as no
/// chat changes.
/// </summary>
public sealed record RevisionDto(int Files, int Tasks, int Notif, int Chat = 0);
/// <summary>
/// Sharing defaults to null when the heartbeat omits it, so readers must treat null as nobody
/// sharing.
/// </summary>
public sealed record PresenceHeartbeatDto(List<PresenceUserDto> Users, Dictionary<string, List<string>> Viewers, RevisionDto Revision, List<PresenceSharingDto>? Sharing = null);
public sealed record PresenceUserDto(string UserId, string Status);
public sealed record PresenceSharingDto(string UserId, string DisplayName);
public sealed record TrashResultDto(List<TrashItemDto> Items, int PurgeDays = 0);

/// <summary>
/// Account as the server shows it; Role is "admin" or a plain user role. RoleIds may be null when
/// the server sends none.
/// </summary>
public sealed record PublicUser(string Id, string Username, string DisplayName, string Role,
    bool IsActive, List<string>? RoleIds = null);

/// <summary>Login and refresh both answer with the user and a fresh token pair.</summary>
public sealed record LoginResponse(PublicUser User, TokenPair Tokens);

/// <summary>LockedBy is the holder's user id.</summary>
public sealed record LockDto(string LockedBy, string LockedByName);

public sealed record TagDto(string Id, string Name, string Color);
public sealed record RoleDto(string Id, string Name, string Color, int MemberCount = 0, int FolderCount = 0);
