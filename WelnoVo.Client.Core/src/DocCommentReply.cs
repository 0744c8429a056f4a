namespace WelnoVo.Client.Core;

/// <summary>Comment reply on a doc comment.</summary>
public sealed record DocCommentReply(
    string Id, string AuthorId, string AuthorName, string Content, DateTimeOffset CreatedAt);
