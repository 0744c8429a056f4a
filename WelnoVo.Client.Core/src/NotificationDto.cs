/*
 * Immutable notification record whose optional Payload holds an untyped JSON element.
 */
using System.Text.Json;

namespace WelnoVo.Client.Core;

public sealed record NotificationDto(
    string Id,
    string Type,
    string Title,
    string? Body,
    JsonElement? Payload,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ReadAt);
