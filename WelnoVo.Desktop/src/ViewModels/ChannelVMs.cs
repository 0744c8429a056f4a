using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;

namespace WelnoVo.Desktop.ViewModels;

/// <summary>Un élément de la liste des salons.</summary>
public sealed partial class ChannelItemVM : ObservableObject
{
    [ObservableProperty] private ChannelDto _dto = null!;

    public string Id => Dto.Id;
    public bool IsDm => Dto.Kind == "dm";
    public bool IsMember => Dto.IsMember;
    public int UnreadCount => Dto.UnreadCount;
    public bool HasUnread => Dto.UnreadCount > 0;
    public FontWeight NameWeight => HasUnread ? FontWeights.SemiBold : FontWeights.Normal;

    /// <summary>
    /// Others excludes the current user by Id. If no user is signed in, the Id is null and every
    /// member with a non-null UserId is kept.
    /// </summary>
    public List<ChannelMemberDto> Others =>
        (Dto.Members ?? new()).Where(m => m.UserId != App.Api.CurrentUser?.Id).ToList();

    /// <summary>
    /// A DM whose only member is me, so that Others is empty, is shown as a note to self.
    /// </summary>
    public string DisplayName => IsDm
        ? (Others.Count == 0 ? "Moi" : string.Join(", ", Others.Select(o => o.DisplayName)))
        : Dto.Name ?? "";

    public string Initials
    {
        get
        {
            // This falls back to my own name for a DM with myself, and to "?" for an empty name.
            var name = Others.FirstOrDefault()?.DisplayName ?? App.Api.CurrentUser?.DisplayName ?? "?";
            if (name.Length == 0) name = "?";
            var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // With two or more words, the first letters of the first two are used, for example
            // "Anne Marie Roy" gives "AM". A single word gives only its first letter.
            return parts.Length >= 2
                ? $"{char.ToUpper(parts[0][0])}{char.ToUpper(parts[1][0])}"
                : char.ToUpper(name[0]).ToString();
        }
    }

    public string Subtitle
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Dto.Description)) return Dto.Description!;
            var names = (Dto.Members ?? new()).Select(m => m.DisplayName).ToList();
            // The private check comes first, so a DM flagged private is labelled as a private
            // room.
            var kind = Dto.IsPrivate ? "Salon privé · " : IsDm ? "" : "Salon public · ";
            // When there are no members, the trailing " · " separator is trimmed, so a private
            // room shows just "Salon privé". A DM gives an empty string.
            if (names.Count == 0) return kind.TrimEnd(' ', '·');
            return $"{kind}{names.Count} membre{(names.Count > 1 ? "s" : "")} : {string.Join(", ", names)}";
        }
    }

    // ── Réunion en cours ─────────────────────────────────────────────────────

    public int CallCount => Dto.CallParticipants?.Count ?? 0;
    /// <summary>
    /// A call is considered in progress as soon as it has at least one participant. A null list
    /// counts as 0.
    /// </summary>
    public bool HasCall => CallCount > 0;
    public Visibility CallVisibility => HasCall ? Visibility.Visible : Visibility.Collapsed;
    public string CallLabel => CallCount == 1 ? "1 en réunion" : $"{CallCount} en réunion";

    public string CallTooltip => HasCall
        ? "En réunion : " + string.Join(", ", Dto.CallParticipants!.Select(p => p.DisplayName))
        : "";

    public string CallButtonLabel => HasCall ? "Rejoindre" : "Réunion";

    public bool IsOwner =>
        (Dto.Members ?? new()).Any(m => m.UserId == App.Api.CurrentUser?.Id && m.Role == "owner");

    /// <summary>
    /// Managing a room needs either its owner role or the global admin role.
    /// </summary>
    public bool CanManage => IsOwner || App.Api.CurrentUser?.Role == "admin";

    /// <summary>
    /// Any status other than online or away, including offline, gets the tertiary brush. Each theme
    /// resource has a fixed colour as fallback when it is missing.
    /// </summary>
    public Brush StatusBrush => PresenceStatus switch
    {
        "online" => (Brush)(System.Windows.Application.Current.TryFindResource("SuccessBrush") ?? Brushes.Green),
        "away" => (Brush)(System.Windows.Application.Current.TryFindResource("WarningBrush") ?? Brushes.Orange),
        _ => (Brush)(System.Windows.Application.Current.TryFindResource("TextTertiaryBrush") ?? Brushes.Gray),
    };

    [ObservableProperty] private string _presenceStatus = "offline";

    /// <summary>
    /// Every computed property here reads Dto, so replacing it raises PropertyChanged with an empty
    /// name, which tells WPF bindings that all properties changed.
    /// </summary>
    partial void OnDtoChanged(ChannelDto value) => OnPropertyChanged(string.Empty);
    /// <summary>
    /// StatusBrush is computed from PresenceStatus, which lives outside Dto, so it needs its own
    /// notification.
    /// </summary>
    partial void OnPresenceStatusChanged(string value) => OnPropertyChanged(nameof(StatusBrush));
}

/// <summary>Un message dans un salon.</summary>
public sealed partial class ChannelMessageVM : ObservableObject
{
    [ObservableProperty] private ChatMessageDto _dto = null!;
    [ObservableProperty] private string? _dayLabel;            // pastille de jour au-dessus du message
    [ObservableProperty] private bool _isGroupContinuation;    // même auteur que le précédent → pas de nom
    [ObservableProperty] private bool _isGroupEnd = true;      // dernier du groupe → affiche l'heure

    public string Id => Dto.Id;
    public string ChannelId => Dto.ChannelId;
    /// <summary>
    /// If no user is signed in, this is true only for messages with a null AuthorId.
    /// </summary>
    public bool IsMine => Dto.AuthorId == App.Api.CurrentUser?.Id;
    public bool IsSystem => Dto.IsSystem;
    public bool IsRoot => Dto.ReplyToId == null;

    public string AuthorLabel => Dto.IsSystem ? "Système" : Dto.AuthorName ?? "?";
    public string TimeLabel => Dto.CreatedAt.LocalDateTime.ToString("HH:mm")
                               + (Dto.EditedAt != null ? " · modifié" : "");

    public string DisplayContent => Dto.IsDeleted ? "Message supprimé" : Dto.Content;

    // ── Pièces jointes ────────────────────────────────────────────────────────

    /// <summary>Pièces jointes affichées avec leur propre rendu (vide si supprimé).</summary>
    public List<ChatAttachmentDto> Attachments => Dto.IsDeleted ? new() : (Dto.Attachments ?? new());
    public Visibility AttachmentsVisibility => Attachments.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public List<ChatAttachmentDto> ImageAttachments => Attachments.Where(a => a.IsImage).ToList();
    public List<ChatAttachmentDto> FileAttachments => Attachments.Where(a => !a.IsImage).ToList();
    public Visibility ImagesVisibility => ImageAttachments.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FilesVisibility => FileAttachments.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Le texte n'est masqué que lorsque le serveur a inséré un texte de remplacement
    /// pour des messages qui ne contiennent que des pièces jointes.
    /// </summary>
    public Visibility TextVisibility =>
        !Dto.IsDeleted
        && ImageAttachments.Count > 0
        && FileAttachments.Count == 0
        && (Dto.Content == "Pièce jointe"
            || Dto.Content == "Pièces jointes"
            || Dto.Content == "GIF"
            || Dto.Content.Trim().Length == 0)
            ? Visibility.Collapsed
            : Visibility.Visible;

    /// <summary>Un peu d'air entre le texte et les images lorsqu'il y a les deux.</summary>
    public Thickness ImagesMargin => TextVisibility == Visibility.Visible
        ? new Thickness(0, 6, 0, 0)
        : new Thickness(0);

    public Visibility SystemVisibility => IsSystem ? Visibility.Visible : Visibility.Collapsed;
    public Visibility BubbleVisibility => IsSystem ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Mes messages à droite, les autres à gauche (style conversation).</summary>
    public HorizontalAlignment BubbleAlignment =>
        IsMine ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    /// <summary>Légère pointe du côté de l'auteur.</summary>
    public CornerRadius BubbleRadius => IsMine
        ? new CornerRadius(12, 12, 4, 12)
        : new CornerRadius(12, 12, 12, 4);

    /// <summary>Le nom de l'auteur n'apparaît qu'au premier message du groupe.</summary>
    public Visibility AuthorVisibility =>
        IsMine || IsSystem || IsGroupContinuation ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>L'heure n'apparaît qu'au dernier message du groupe (ou s'il a été modifié).</summary>
    public Visibility TimeVisibility =>
        (IsGroupEnd || Dto.EditedAt != null) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Sans l'en-tête « auteur », on resserre un peu l'espace entre les messages du groupe.</summary>
    public Thickness BubbleMargin => new(0, IsGroupContinuation ? 2 : 8, 0, 0);

    public int ReplyCount => Dto.ReplyCount;
    /// <summary>
    /// A count of 0 would read "0 réponses", but ReplyVisibility hides the label in that case.
    /// </summary>
    public string ReplyLabel => Dto.ReplyCount == 1 ? "1 réponse" : $"{Dto.ReplyCount} réponses";
    /// <summary>
    /// Only root messages show the reply counter. Replies inside a thread never do.
    /// </summary>
    public Visibility ReplyVisibility =>
        (IsRoot && Dto.ReplyCount > 0) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The actions on my own messages disappear once the message is deleted.
    /// </summary>
    public Visibility MineVisibility => (IsMine && !Dto.IsDeleted) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DayVisibility => DayLabel != null ? Visibility.Visible : Visibility.Collapsed;

    // ── Épingles & enregistrements ─────────────────────────────────────────────

    public string ChannelLabel => Dto.ChannelName ?? "";
    /// <summary>
    /// The room name is left out when it is unknown, so no separator is left dangling.
    /// </summary>
    public string SearchMeta => string.IsNullOrEmpty(ChannelLabel)
        ? Format.Date(Dto.CreatedAt)
        : $"{ChannelLabel} · {Format.Date(Dto.CreatedAt)}";

    /// <summary>
    /// A deleted message never shows as pinned, even if the server still flags it.
    /// </summary>
    public bool IsPinned => Dto.IsPinned && !Dto.IsDeleted;
    public bool IsSaved => Dto.IsSaved;

    public Visibility PinnedVisibility => IsPinned ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SavedVisibility => IsSaved ? Visibility.Visible : Visibility.Collapsed;

    public string PinMenuLabel => IsPinned ? "Désépingler" : "Épingler dans le salon";
    public string SaveMenuLabel => IsSaved ? "Retirer des enregistrés" : "Enregistrer";

    public Visibility NotDeletedVisibility => Dto.IsDeleted ? Visibility.Collapsed : Visibility.Visible;

    // ── Sondage ────────────────────────────────────────────────────────────────

    public bool HasPoll => Dto.Poll != null && !Dto.IsDeleted;
    public Visibility PollVisibility => HasPoll ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Lorsque le message porte un sondage, son texte est masqué.</summary>
    public Visibility TextOrPollVisibility => HasPoll ? Visibility.Collapsed : TextVisibility;

    public string PollQuestion => Dto.Poll?.Question ?? "";

    /// <summary>Options avec la barre de progression, recalculées depuis le sondage à chaque mise à jour.</summary>
    public List<PollOptionVM> PollOptions
    {
        get
        {
            var p = Dto.Poll;
            if (p == null) return new();
            // The (int?) cast makes Max return null on an empty option list instead of throwing.
            // Clamping to at least 1 keeps the shared base non-zero when every option has 0 votes,
            // because a row of 0* and 0* has no width.
            var max = Math.Max(1, (p.Options ?? new()).Max(o => (int?)o.Votes) ?? 1);
            return (p.Options ?? new()).Select(o => new PollOptionVM(this, o, p, max)).ToList();
        }
    }

    public string PollFooter
    {
        get
        {
            var p = Dto.Poll;
            if (p == null) return "";
            // Singular and plural are chosen by hand: 0 gives "Aucun vote", 1 gives the singular.
            var label = p.TotalVoters == 0
                ? "Aucun vote"
                : p.TotalVoters == 1 ? "1 participant" : $"{p.TotalVoters} participants";
            if (p.Multiple) label += " · plusieurs réponses";
            if (p.IsClosed)
            {
                // Once a poll is closed, the actual closing time is preferred and the planned one
                // is the fallback. If neither is known, only "Clos" is shown.
                var closed = p.ClosedAt ?? p.ClosesAt;
                label += " · Clos" + (closed != null ? $" le {closed.Value.LocalDateTime:dd/MM HH:mm}" : "");
            }
            else if (p.ClosesAt != null)
            {
                label += $" · Se clôt le {p.ClosesAt.Value.LocalDateTime:dd/MM HH:mm}";
            }
            return label;
        }
    }

    /// <summary>
    /// The close button needs both the permission and a poll that is still open.
    /// </summary>
    public Visibility PollCloseVisibility =>
        (Dto.Poll?.CanClose == true && !Dto.Poll.IsClosed) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Modifier ne s'applique pas à un sondage (on le supprime à la place).</summary>
    public Visibility EditMenuVisibility => (IsMine && !Dto.IsDeleted && !HasPoll) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Same rule as the channel item: a new Dto refreshes every derived property at once. DayLabel
    /// and the grouping flags are not part of Dto, so they notify their own dependents below.
    /// </summary>
    partial void OnDtoChanged(ChatMessageDto value) => OnPropertyChanged(string.Empty);
    partial void OnDayLabelChanged(string? value) => OnPropertyChanged(nameof(DayVisibility));
    /// <summary>
    /// AuthorVisibility and BubbleMargin both depend on IsGroupContinuation. Any new property that
    /// reads it must be added here too, or it will show stale values.
    /// </summary>
    partial void OnIsGroupContinuationChanged(bool value)
    {
        OnPropertyChanged(nameof(AuthorVisibility));
        OnPropertyChanged(nameof(BubbleMargin));
    }
    partial void OnIsGroupEndChanged(bool value) => OnPropertyChanged(nameof(TimeVisibility));
}

/// <summary>Une option d'un sondage, avec sa barre de progression.</summary>
public sealed class PollOptionVM
{
    private readonly PollDto _poll;
    private readonly int _max;

    public ChannelMessageVM Message { get; }
    public PollOptionDto Dto { get; }

    public PollOptionVM(ChannelMessageVM message, PollOptionDto dto, PollDto poll, int max)
    {
        Message = message;
        Dto = dto;
        _poll = poll;
        _max = max;
    }

    public string Id => Dto.Id;
    public string Label => Dto.Label;
    public bool Mine => Dto.Mine;
    /// <summary>
    /// Voting is allowed only while the poll is open. There is no check on Multiple here.
    /// </summary>
    public bool CanVote => !_poll.IsClosed;

    /// <summary>
    /// The share is taken over voters, not over votes, so in a multiple-choice poll the percentages
    /// can sum to more than 100. For example, 3 votes out of 4 voters gives "3 · 75%". The
    /// TotalVoters == 0 check avoids dividing by zero.
    /// </summary>
    public string CountLabel => _poll.TotalVoters == 0
        ? Dto.Votes.ToString()
        : $"{Dto.Votes} · {(int)Math.Round(100.0 * Dto.Votes / _poll.TotalVoters)}%";

    public string VotersTooltip => Dto.Voters is { Count: > 0 } v ? string.Join(", ", v) : "Aucun vote";

    // Barre proportionnelle : la part de l'option, le reste jusqu'à l'option la plus votée (base partagée).
    public GridLength BarWidth => new(_poll.TotalVoters == 0 ? 0 : Dto.Votes, GridUnitType.Star);
    /// <summary>
    /// RestWidth fills the rest of the row up to the most-voted option, so all bars share the scale
    /// _max. For example, with votes 3, 1 and 0, _max is 3 and the bar/rest pairs are 3/0, 1/2 and
    /// 0/3. With no voters, the row is all rest (0/1).
    /// </summary>
    public GridLength RestWidth => new(_poll.TotalVoters == 0 ? 1 : Math.Max(0, _max - Dto.Votes), GridUnitType.Star);

    // Choix simple : rond ; choix multiple : carré arrondi.
    public CornerRadius MarkRadius => _poll.Multiple ? new CornerRadius(3) : new CornerRadius(8);

    public Visibility MineVisibility => Mine ? Visibility.Visible : Visibility.Collapsed;
    public Brush MarkBrush => Mine
        ? (Brush)(System.Windows.Application.Current.TryFindResource("AccentBrush") ?? Brushes.Teal)
        : (Brush)(System.Windows.Application.Current.TryFindResource("SurfaceBrush") ?? Brushes.White);
    public Brush MarkBorder => Mine
        ? (Brush)(System.Windows.Application.Current.TryFindResource("AccentBrush") ?? Brushes.Teal)
        : (Brush)(System.Windows.Application.Current.TryFindResource("BorderStrongBrush") ?? Brushes.Gray);
}
