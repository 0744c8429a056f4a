/*
 * Declares records for realtime events: user presence status, file or folder changes, and lock
 * changes.
 */
using System.Text.Json;

namespace WelnoVo.Client.Core;

public sealed record PresenceUser(string UserId, string Status);
public sealed record FilesChangedEvent(string Kind, string? FolderId, string? FileId);
public sealed record LocksChangedEvent(string FileId, LockDto? Lock);
