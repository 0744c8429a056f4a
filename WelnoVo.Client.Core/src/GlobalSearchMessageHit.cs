namespace WelnoVo.Client.Core;

/// <summary>群聊訊息搜尋命中。</summary>
public sealed record GlobalSearchMessageHit(
    string MessageId,
    string ChannelId,
    string ChannelName,
    string AuthorId,
    string AuthorName,
    string Snippet,
    DateTimeOffset CreatedAt);
