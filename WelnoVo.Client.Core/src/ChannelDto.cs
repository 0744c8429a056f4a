/*
 * Describes chat channels as immutable records: a channel carries its member list and, optionally,
 * the people currently in its call, each modelled as a small record of user id and display name.
 */
using System.Text.Json;

namespace WelnoVo.Client.Core;

public sealed record ChannelMemberDto(
    string UserId,
    string DisplayName,
    string Role);

/// <summary>
/// PinnedCount and CallParticipants have defaults, so construction may omit them; CallParticipants
/// then stays null rather than an empty list, and readers must allow for that.
/// </summary>
public sealed record ChannelDto(
    string Id,
    string Kind,
    string Name,
    string Description,
    bool IsPrivate,
    string CreatedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? ArchivedAt,
    List<ChannelMemberDto> Members,
    int MemberCount,
    bool IsMember,
    int UnreadCount,
    DateTimeOffset? LastMessageAt,
    string LastMessagePreview,
    int PinnedCount = 0,
    List<CallParticipantDto>? CallParticipants = null);

/// <summary>One person currently sitting in a channel's call.</summary>
public sealed record CallParticipantDto(
    string UserId,
    string DisplayName);
