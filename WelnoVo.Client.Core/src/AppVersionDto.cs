/*
 * Immutable app version record; all fields except Available are nullable, so each may be absent.
 */
using System.Text.Json.Serialization;

namespace WelnoVo.Client.Core;

public sealed record AppVersionDto(
    bool Available,
    string? Version,
    string? FileName,
    string? Notes,
    long? SizeBytes,
    string? Sha256,
    DateTimeOffset? PublishedAt,
    string? DownloadUrl);
