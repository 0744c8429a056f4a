/*
 * Holds one admin activity log entry as an immutable record, keeping Details as optional raw JSON.
 */
using System.Text.Json;

namespace WelnoVo.Client.Core;

public sealed record AdminActivityEntryDto(
    string Id,
    string Action,
    string Label,
    string UserName,
    string UserId,
    string EntityType,
    string EntityId,
    string EntityName,
    JsonElement? Details,
    DateTimeOffset CreatedAt);
