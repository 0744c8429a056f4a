using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>
/// Une réponse d'un fil de commentaires. Wrapper fin autour du DTO.
/// </summary>
public sealed class CommentReplyVM
{
    /// <summary>DTO sous-jacent. Même pattern que <see cref="CommentThreadVM"/>.</summary>
    public required DocCommentReply Dto { get; init; }

    public string Author => Dto.AuthorName ?? "Membre";
    public string DateLabel => Format.Date(Dto.CreatedAt);
    public string Content => Dto.Content;
}

public sealed partial class CommentThreadVM
{
    public required DocCommentDto Dto { get; init; }
    public string Author => Dto.AuthorName ?? "Membre";

    public string Initials
    {
        get
        {
            // Splitting on spaces ignores repeated spaces; "jean  du pont" gives "JD" because only
            // the first two words count.
            var words = Author.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length >= 2)
                return $"{char.ToUpper(words[0][0])}{char.ToUpper(words[1][0])}";
            // Author[0] throws on an empty AuthorName; only null falls back to "Membre".
            return char.ToUpper(Author[0]).ToString();
        }
    }

    public string DateLabel => Format.Date(Dto.CreatedAt);
    public string Content => Dto.Content;
    public bool IsResolved => Dto.ResolvedAt is not null;

    // Un fil résolu s'efface visuellement mais reste accessible (icône inversée).
    public double Opacity => IsResolved ? 0.6 : 1.0;
    /// <summary>
    /// Glyph code points from the platform's icon font, shown by the item template.
    /// </summary>
    public string ResolveGlyph => IsResolved ? "\uE72C" /* rouvrir */ : "\uE73E" /* coche */;
    public string ResolveTooltip => IsResolved ? "Rouvrir" : "Marquer comme résolu";
    public System.Windows.Visibility ResolvedVisibility =>
        IsResolved ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    // Les réponses ne s'ajoutent pas à un fil déjà résolu.
    public System.Windows.Visibility ReplyVisibility =>
        IsResolved ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    /// <summary>Auteur ou admin uniquement.</summary>
    public bool CanDelete =>
        Dto.AuthorId == App.Api.CurrentUser?.Id || App.Api.CurrentUser?.Role == "admin";

    /// <summary>Libellé lisible de l'ancre : "Cellule B12 (Feuil1)" en xlsx, extrait sinon.</summary>
    public string AnchorLabel
    {
        get
        {
            var a = Dto.Anchor ?? "";
            // Matches an optional sheet name before the last '!' and a cell reference made of
            // letters then digits, e.g. "Feuil1!b12" gives "Cellule B12 (Feuil1)" and "C3" gives
            // "Cellule C3".
            var m = Regex.Match(a, @"^(?:(.*)!)?([A-Za-z]+\d+)$");
            if (m.Success)
                return "Cellule " + m.Groups[2].Value.ToUpperInvariant()
                    + (m.Groups[1].Success ? " (" + m.Groups[1].Value + ")" : "");
            // Other anchors are cut to 24 characters plus an ellipsis; an empty anchor returns ""
            // and is hidden by AnchorVisibility anyway.
            return a.Length <= 24 ? a : a[..24] + "…";
        }
    }

    // Pas d'ancre → libellé caché.
    public System.Windows.Visibility AnchorVisibility =>
        string.IsNullOrEmpty(Dto.Anchor) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    /// <summary>Réponses du fil.</summary>
    public List<CommentReplyVM> Replies =>
        (Dto.Replies ?? new List<DocCommentReply>()).Select(r => new CommentReplyVM { Dto = r }).ToList();
}
