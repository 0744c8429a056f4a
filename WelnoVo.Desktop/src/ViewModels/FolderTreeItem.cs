/*
 * Holds one node of the folder tree for binding, with fixed identity, child nodes, write
 * permission and role chips, plus observable counters and UI flags. Tooltip texts are computed
 * from these values, so UnseenCount changes also notify UnseenTooltip.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelnoVo.Desktop.ViewModels;

/// <summary>Nœud de l'arbre des dossiers.</summary>
public sealed partial class FolderTreeItem : ObservableObject
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public ObservableCollection<FolderTreeItem> Children { get; } = [];
    public bool CanWrite { get; init; } = true;
    public List<TagChip> Roles { get; init; } = [];
    [ObservableProperty]
    private int _unseenCount;
    [ObservableProperty]
    private bool _isExpanded;
    [ObservableProperty]
    private bool _isDropTarget;

    public bool HasRoles => Roles.Count > 0;
    /// <summary>
    /// Null when there are no roles and write access; roles A and B with read-only access give
    /// "Accès restreint : A, B — lecture seule pour vous".
    /// </summary>
    public string RolesTooltip => Roles.Count == 0
        ? (CanWrite ? null : "Lecture seule pour vous")
        : "Accès restreint : " + string.Join(", ", Roles.Select(r => r.Name))
          + (CanWrite ? "" : " — lecture seule pour vous");
    public string UnseenTooltip => UnseenCount == 1 ? "1 nouveau" : UnseenCount + " nouveaux";
    /// <summary>
    /// UnseenTooltip has no setter, so bound views learn of its change only through this hook.
    /// </summary>
    partial void OnUnseenCountChanged(int value) => OnPropertyChanged(nameof(UnseenTooltip));
}
