/*
 * Wraps task, checklist-item and chat-message DTOs as bindable WPF view models that derive labels,
 * visibilities, star widths and brushes on each read, alongside two plain holders for the tag
 * filter and trash rows. Each view model keeps its DTO in one generated observable property.
 * Assigning a new DTO raises a change notification with an empty property name, which WPF treats
 * as "all properties changed", so every derived getter is re-read. Changing fields inside the same
 * DTO instance raises nothing here, so callers refresh a row by assigning a new DTO.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;

namespace WelnoVo.Desktop.ViewModels;

/// <summary>Filtre par étiquette dans la barre d'outils des tâches.</summary>
public sealed class TagFilterChoice
{
    /// <summary>null = toutes les étiquettes.</summary>
    public static readonly TagFilterChoice All = new() { Id = null, Name = "Toutes les étiquettes" };
    public string? Id { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// Returning Name lets a combo box or list without an item template show the label instead of
    /// the type name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Immutable holder with preformatted labels and no change notification, so an entry that changes
/// must be replaced in its collection.
/// </summary>
public sealed class TrashItemVM
{
    public string Id { get; init; } = "";
    public string Type { get; init; } = "";
    public string Name { get; init; } = "";
    public string SizeLabel { get; init; } = "";
    public string DeletedLabel { get; init; } = "";
    public string Icon { get; init; } = "";
}

public sealed partial class TaskItemVM : ObservableObject
{
    /// <summary>
    /// Must be assigned before any binding reads this object, because every derived property
    /// dereferences Dto without a null check.
    /// </summary>
    [ObservableProperty] private TaskDto _dto = null!;

    public string Id => Dto.Id;
    public string Title => Dto.Title;
    public string PriorityLabel => Labels.Priority(Dto.Priority);
    public string StatusLabel => Labels.Status(Dto.Status);
    public string AssigneeLabel => Dto.AssignedToName ?? "Non assignée";
    public string MetaLabel => $"créée par {Dto.CreatedByName ?? "?"} · {Format.Date(Dto.CreatedAt)}";
    public int UnreadCount => Dto.UnreadCount;
    public bool IsArchived => Dto.ArchivedAt is not null;
    public bool HasStart => Dto.StartAt is not null;
    public bool HasDue => Dto.DueAt is not null;
    public int MessageCount => Dto.MessageCount;

    /// <summary>Rôles métier requis (affichés sous forme de mini-badges colorés).</summary>
    public List<TagChip> RoleChips => (Dto.Roles ?? new List<TaskRoleDto>())
        .Select(r => new TagChip { Id = r.Id, Name = r.Name, Color = r.Color })
        .ToList();

    /// <summary>
    /// A null list and an empty list both count as no roles, so RolesTooltip only reaches its
    /// Dto.Roles! dereference when the list exists.
    /// </summary>
    public bool HasRoles => (Dto.Roles?.Count ?? 0) > 0;
    public Visibility RolesVisibility => HasRoles ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Tooltip : qui peut prendre la tâche.</summary>
    public string RolesTooltip => HasRoles
        ? "Réservée aux services : " + string.Join(", ", Dto.Roles!.Select(r => r.Name))
        : "";

    // ── Échéance ──
    public Visibility DueVisibility => HasDue ? Visibility.Visible : Visibility.Collapsed;
    public bool IsOverdue => Dto.DueAt is { } d && Dto.Status != "done" && d < System.DateTimeOffset.Now;

    public string DueLabel
    {
        get
        {
            if (Dto.DueAt is not { } d) return "";
            return IsOverdue ? $"En retard · {d.LocalDateTime:dd/MM/yyyy}" : $"Échéance {d.LocalDateTime:dd/MM/yyyy}";
        }
    }

    // ── Récurrence ──
    public bool IsRecurring => Dto.Recurrence is "daily" or "weekly" or "monthly";
    public Visibility RecurrenceVisibility => IsRecurring ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Any other recurrence value, including null, gives an empty label and IsRecurring false, so
    /// the badge stays collapsed.
    /// </summary>
    public string RecurrenceLabel => Dto.Recurrence switch
    {
        "daily" => "Quotidienne",
        "weekly" => "Hebdomadaire",
        "monthly" => "Mensuelle",
        _ => ""
    };

    // ── Checklist : avancement (fait / total) ──
    /// <summary>Éléments cochés : l'agrégat Progress s'il est présent, sinon la liste.</summary>
    public int ItemsDone => Dto.Progress?.Done ?? (Dto.Items ?? new List<TaskItemDto>()).Count(i => i.Done);
    /// <summary>Nombre total d'éléments (cochés ou non).</summary>
    public int ItemsTotal => Dto.Progress?.Total ?? (Dto.Items ?? new List<TaskItemDto>()).Count;
    /// <summary>
    /// The Progress aggregate takes precedence over Items even when both are present; with both
    /// null the counts are 0/0 and the bar is hidden.
    /// </summary>
    public bool HasProgress => ItemsTotal > 0;
    public Visibility ProgressVisibility => HasProgress ? Visibility.Visible : Visibility.Collapsed;
    public string ProgressLabel => $"{ItemsDone}/{ItemsTotal}";
    public string ProgressTooltip => $"Checklist : {ItemsDone} sur {ItemsTotal}";

    /// <summary>Barre de progression en proportions (étoiles, gère 0 élément) : couleur d'accent
    /// tant que la checklist n'est pas terminée, grisée ensuite.</summary>
    public GridLength ProgressDoneWidth => new(ItemsDone, GridUnitType.Star);
    /// <summary>
    /// With 3 of 5 done the columns are 3* and 2*, so 60% is filled; Max keeps the rest at zero if
    /// an aggregate reports more done than total, since GridLength rejects negative values.
    /// </summary>
    public GridLength ProgressRestWidth => new(System.Math.Max(0, ItemsTotal - ItemsDone), GridUnitType.Star);
    /// <summary>
    /// Resolved from application resources on every read: a finished checklist such as 4/4 uses the
    /// tertiary text brush, anything else uses the accent brush, and a missing key falls back to
    /// gray.
    /// </summary>
    public Brush ProgressBrush => (Brush?)Application.Current.TryFindResource(
        ItemsTotal > 0 && ItemsDone == ItemsTotal ? "TextTertiaryBrush" : "AccentBrush") ?? Brushes.Gray;

    // ── Planning ──
    public string StartLabel => Dto.StartAt is { } s ? $"Début {s.LocalDateTime:dd/MM/yyyy}" : "";
    public Visibility StartVisibility => HasStart ? Visibility.Visible : Visibility.Collapsed;

    // ── Pièces jointes : badge ──
    public List<TaskFileDto> Files => Dto.Files ?? new List<TaskFileDto>();

    /// <summary>Visible uniquement s'il y a des pièces jointes.</summary>
    public Visibility FilesVisibility => Files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Archiving is offered only for completed tasks that are not already archived, while the two
    /// menu items switch on archive state alone.
    /// </summary>
    public bool CanArchive => !IsArchived && Dto.Status == "done";
    public Visibility ArchiveItemVisibility => IsArchived ? Visibility.Collapsed : Visibility.Visible;
    public Visibility UnarchiveItemVisibility => IsArchived ? Visibility.Visible : Visibility.Collapsed;

    partial void OnDtoChanged(TaskDto value) => OnPropertyChanged(string.Empty);
}

public sealed partial class ChecklistItemVM : ObservableObject
{
    [ObservableProperty] private TaskItemDto _dto = null!;
    /// <summary>
    /// Kept apart from Dto.Done so the checkbox can toggle locally; OnDtoChanged overwrites it with
    /// the server value whenever a new DTO arrives.
    /// </summary>
    [ObservableProperty] private bool _isDone;

    public string Id => Dto.Id;
    public string Title => Dto.Title;
    /// <summary>
    /// The checker's name appears only for done items with a known name, and the date is added only
    /// when DoneAt is set.
    /// </summary>
    public string Tooltip => Dto.Done && Dto.DoneByName != null
        ? $"Coché par {Dto.DoneByName}" + (Dto.DoneAt is { } d ? $" le {Format.Date(d)}" : "")
        : "Double-clic pour renommer";

    partial void OnDtoChanged(TaskItemDto value)
    {
        IsDone = value.Done;
        OnPropertyChanged(string.Empty);
    }
}

public sealed partial class ChatMessageVM : ObservableObject
{
    [ObservableProperty] private MessageDto _dto = null!;

    public string Id => Dto.Id;
    /// <summary>
    /// Reads the signed-in user from App.Api on each access, so App.Api must be initialized before
    /// messages are bound.
    /// </summary>
    public bool IsMine => Dto.AuthorId == App.Api.CurrentUser?.Id;
    public bool IsSystem => Dto.IsSystem;
    public string AuthorLabel => Dto.IsSystem ? "Système" : (Dto.AuthorName ?? "?");
    public string TimeLabel => Format.Date(Dto.CreatedAt) + (Dto.EditedAt == null ? "" : " (modifié)");
    public string DisplayContent => Dto.IsDeleted ? "Message supprimé" : Dto.Content;
    /// <summary>
    /// The system check comes first, so a system message is centered even if its author is the
    /// current user.
    /// </summary>
    public HorizontalAlignment Alignment => IsSystem ? HorizontalAlignment.Center : IsMine ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    partial void OnDtoChanged(MessageDto value) => OnPropertyChanged(string.Empty);
}
