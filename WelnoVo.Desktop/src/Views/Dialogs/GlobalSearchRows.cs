/*
 * Read-only wrappers that expose search hits to list bindings and derive display text from the
 * underlying record on each read.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>Ligne de résultat de noms (fichier ou dossier).</summary>
public sealed class NameHitRow
{
    public required SearchResultDto Dto { get; init; }
    public string Name => Dto.Name;
    /// <summary>
    /// Any type other than "folder" gets the file glyph.
    /// </summary>
    public string Icon => Dto.Type == "folder" ? "\uE8B7" : "\uE7C3";
}

/// <summary>Ligne de résultat de messages.</summary>
public sealed class MessageHitRow
{
    public required GlobalSearchMessageHit Dto { get; init; }
    /// <summary>
    /// Hits with no author name are shown as "Système".
    /// </summary>
    public string Author => Dto.AuthorName ?? "Système";
    public string Meta => $"· {Dto.ChannelName} · {Helpers.Format.Date(Dto.CreatedAt)}";
    public string Snippet => Dto.Snippet;
}
