using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>Un rôle, avec ses couleurs et ses compteurs.</summary>
public sealed partial class RoleRowVM : ObservableObject
{
    public string Id { get; init; } = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _color = "#6c7ff2";
    [ObservableProperty]
    private int _memberCount;
    [ObservableProperty]
    private int _folderCount;

    /// <summary>Pastille de couleur liée à la couleur du rôle.</summary>
    public System.Windows.Media.Brush Brush => TagsDialog.BrushFrom(Color);

    /// <summary>« 3 membres · 2 dossiers », libellé de l'en-tête de section.</summary>
    public string CountsLabel =>
        $"{MemberCount} membre{(MemberCount > 1 ? "s" : "")} · " +
        $"{FolderCount} dossier{(FolderCount > 1 ? "s" : "")}";

    /// <summary>
    /// Brush is derived from Color and has no notification of its own, so it must be raised here or
    /// the swatch keeps the old color.
    /// </summary>
    partial void OnColorChanged(string value) => OnPropertyChanged(nameof(Brush));
    /// <summary>
    /// CountsLabel depends on both counts, so each change re-raises it. The plural applies only
    /// above 1, so 0 gives "0 membre · 0 dossier".
    /// </summary>
    partial void OnMemberCountChanged(int value) => OnPropertyChanged(nameof(CountsLabel));
    partial void OnFolderCountChanged(int value) => OnPropertyChanged(nameof(CountsLabel));
}

/// <summary>Un membre de l'équipe et ses rôles dans le groupe.</summary>
public sealed partial class MemberRowVM : ObservableObject
{
    public string UserId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>
    /// This is a plain list, so adding or removing role ids raises no change notification.
    /// </summary>
    public List<string> RoleIds { get; init; } = new();
    [ObservableProperty] private bool _isChecked;
}
