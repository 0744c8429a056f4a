/*
 * Wraps comment-thread and reply DTOs in view models whose computed properties derive display
 * labels and opacity from the DTO on each read.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;
using WelnoVo.Desktop.ViewModels;

namespace WelnoVo.Desktop.Views;

/// <summary>VM for a single thread, used by the XAML template.</summary>
public sealed partial class CommentThreadVM
{
    public required DocCommentDto Dto { get; init; }
    /// <summary>
    /// Null or empty anchors both fall back to "Document".
    /// </summary>
    public string AnchorLabel => Dto.Anchor is { Length: > 0 } a ? a : "Document";
    /// <summary>
    /// A missing author name shows as "?".
    /// </summary>
    public string MetaLabel => $"{Dto.AuthorName ?? "?"} · {Format.Date(Dto.CreatedAt)}";
    public string Content => Dto.Content;
    public bool IsResolved => Dto.ResolvedAt is not null;
    public string ResolveLabel => IsResolved ? "Rouvrir" : "Résoudre";
    /// <summary>
    /// Resolved threads are dimmed to 0.55 opacity; open ones stay fully opaque.
    /// </summary>
    public double Opacity => IsResolved ? 0.55 : 1.0;
    public List<CommentReplyVM> Replies { get; init; } = [];
}

public sealed class CommentReplyVM
{
    public required DocCommentReply Dto { get; init; }
    public string MetaLabel => $"{Dto.AuthorName ?? "?"} · {Format.Date(Dto.CreatedAt)}";
    public string Content => Dto.Content;
}
