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
