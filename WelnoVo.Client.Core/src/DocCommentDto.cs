/*
 * Immutable record for a document comment at an anchor, with resolution time and replies.
 */
using System.Collections.Generic;

namespace WelnoVo.Client.Core;

public sealed record DocCommentDto(
    string Id,
    string Anchor,
    string AuthorId,
    string AuthorName,
    string Content,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ResolvedAt,
    List<DocCommentReply> Replies);
