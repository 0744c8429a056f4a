/*
 * Immutable record for a search hit inside a file's content, with its snippet.
 */
namespace WelnoVo.Client.Core;

public sealed record GlobalSearchContentHit(
    string FileId,
    string Name,
    string FolderId,
    string Snippet);
