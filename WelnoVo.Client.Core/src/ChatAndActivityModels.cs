using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelnoVo.Client.Core;

/// <summary>
/// Result of the admin activity query: the audit-log entries plus the
/// families dictionary that comes with them.
/// </summary>
public sealed record AdminActivityResult(
    List<AdminActivityEntryDto> Entries,
    Dictionary<string, string> Families);

/// <summary>
/// One poll on a room. <c>CanClose</c> means this account may close the poll.
/// </summary>
public sealed record PollDto(
    string Id, string Question, bool Multiple,
    DateTimeOffset? ClosesAt, DateTimeOffset? ClosedAt,
    bool IsClosed, int TotalVoters, bool CanClose,
    List<PollOptionDto> Options);

/// <summary>
/// One option's running tally. <c>Voters</c> is display names; <c>Mine</c>
/// is whether the authenticated user picked this option.
/// </summary>
public sealed record PollOptionDto(
    string Id, string Label, int Votes, List<string> Voters, bool Mine);

/// <summary>
/// One attachment on a chat message.
/// </summary>
public sealed record ChatAttachmentDto(
    string Kind, string Id, string Name,
    string MimeType = null, bool IsImage = false, string Url = null);

/// <summary>
/// One attachment to send along with a new chat message, given by
/// kind and either an id or a URL.
/// </summary>
public sealed record ChatAttachmentInput(
    string Kind, string Id = null, string Url = null);

/// <summary>
/// One GIF search result for the chat GIF picker. `Url` is the full-size
/// media URL and `Preview` a smaller one for the picker grid.
/// </summary>
public sealed record ChatGifDto(string Id, string Url, string Preview, int Width, int Height);
