namespace WelnoVo.Client.Core;

/// <summary>Chat message search hit.</summary>
public sealed record GlobalSearchMessageHit(
    string MessageId,
    string ChannelId,
    string ChannelName,
    string AuthorId,
    string AuthorName,
    string Snippet,
    DateTimeOffset CreatedAt);
