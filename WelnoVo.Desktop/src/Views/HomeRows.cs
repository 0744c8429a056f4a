using System.Windows;
using System.Windows.Controls;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;
using WelnoVo.Desktop.ViewModels;

namespace WelnoVo.Desktop.Views;

public sealed class HomeTaskRow
{
    public required TaskDto Dto { get; init; }
    /// <summary>Classe due_date_late du web : date d'échéance dépassée.</summary>
    public bool IsLate { get; init; }

    public string Title => Dto.Title;
    /// <summary>
    /// Shown as a local day and month; no due date gives an empty label.
    /// </summary>
    public string DueLabel => Dto.DueAt is { } d ? d.LocalDateTime.ToString("dd/MM") : "";
    /// <summary>
    /// Shown only when there are subtasks; a total of zero gives an empty label.
    /// </summary>
    public string ProgressLabel => Dto.Progress is { Total: > 0 } p ? $"{p.Done}/{p.Total}" : "";
    /// <summary>
    /// Resources are looked up at the application level, with gray as the fallback when a key is
    /// missing.
    /// </summary>
    private static System.Windows.Media.Brush B(string key) => (System.Windows.Media.Brush?)Application.Current.TryFindResource(key) ?? System.Windows.Media.Brushes.Gray;
    public System.Windows.Media.Brush PriorityBrush => Dto.Priority switch
    {
        "important" => B("DangerBrush"),
        "medium" => B("WarningBrush"),
        _ => B("TextTertiaryBrush"),
    };
    // due_date_late du web : tâche late → échéance et titre en rouge.
    public System.Windows.Media.Brush DueBrush => IsLate ? B("DangerBrush") : B("TextTertiaryBrush");
    /// <summary>
    /// Late tasks are red in both the title and the due date.
    /// </summary>
    public System.Windows.Media.Brush TitleBrush => IsLate ? B("DangerBrush") : B("TextPrimaryBrush");
}

/// <summary>Ligne « fichiers récents » — nom normal / medium si non consulté.</summary>
public sealed class HomeFileRow
{
    public required FileDto Dto { get; init; }
    public string Name => Dto.Name;
    public string Author => Dto.CreatedByName ?? "";
    public string DateLabel => Format.Date(Dto.UpdatedAt);
    /// <summary>Fichier jamais consulté => nom plus marqué.</summary>
    public bool IsUnseen => Dto.IsUnseen;
    /// <summary>
    /// Unseen files use Medium weight, not Bold.
    /// </summary>
    public FontWeight NameWeight => IsUnseen ? FontWeights.Medium : FontWeights.Normal;
}

/// <summary>Ligne « dernières mentions » — web : titre, extrait, date + icône de type.</summary>
public sealed class HomeMentionRow
{
    public required NotificationDto Dto { get; init; }
    public string Title => Dto.Title;
    public string Body => Dto.Body;
    public string DateLabel => Format.Date(Dto.CreatedAt);
    /// <summary>chat_* => message ; file_* => fichier ; sinon icône générique.</summary>
    public string Glyph => Dto.Type.StartsWith("chat") ? "\uE8BD" : Dto.Type.StartsWith("file") ? "\uE7C3" : "\uE9D5";
}
