/*
 * Immutable record pairing a kind label with an HTML string.
 */
namespace WelnoVo.Client.Core;

public sealed record PreviewDto(string Kind, string Html);
