/*
 * Immutable record types that carry chat data: messages with their attachments and an optional
 * poll, GIF results tagged with their provider, and the status, monthly spend and token counts for
 * Jarvis.
 */
namespace WelnoVo.Client.Core
{
    public sealed record ChatGifsResult(string Provider, List<ChatGifDto> Gifs);
    /// <summary>
    /// The first twelve parameters are required. ChannelName and Poll default to null, and IsPinned
    /// and IsSaved default to false, so callers can leave them out.
    /// </summary>
    public sealed record ChatMessageDto(
        string Id,
        string ChannelId,
        string AuthorId,
        string AuthorName,
        string Content,
        bool IsSystem,
        string? ReplyToId,
        int ReplyCount,
        DateTimeOffset CreatedAt,
        DateTimeOffset? EditedAt,
        bool IsDeleted,
        List<ChatAttachmentDto> Attachments,
        string? ChannelName = null,
        bool IsPinned = false,
        bool IsSaved = false,
        PollDto? Poll = null);
    public sealed record JarvisStatus(bool Enabled, string WriteModel, string SearchModel, double MonthUsd, int MonthCalls, double BudgetUsd, bool HasSample);
    public sealed record JarvisUsage(int InputTokens, int OutputTokens, int CachedTokens);
}
