/*
 * Immutable record for a task search hit with its snippet.
 */
namespace WelnoVo.Client.Core;

public sealed record GlobalSearchTaskHit(
    string TaskId,
    string Title,
    string Snippet);
