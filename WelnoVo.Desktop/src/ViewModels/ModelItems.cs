using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;
using Media = System.Windows.Media;

namespace WelnoVo.Desktop.ViewModels;

/// <summary>Élément de fil d'Ariane.</summary>
public sealed class BreadcrumbItem
{
    public string FolderId { get; init; }   // null = racine
    public string Name { get; init; } = "";
}

/// <summary>Élément de l'accès rapide (favoris ou récents).</summary>
public sealed class QuickAccessItem
{
    public string Name { get; init; } = "";
    public string FolderId { get; init; }   // null => récents
    public bool IsRecents { get; init; }
    public int UnseenCount { get; init; }

    public string Glyph => IsRecents ? "\uE823" : "\uE840";
    public string UnseenTooltip => UnseenCount == 1 ? "1 nouveau" : UnseenCount + " nouveaux";
}

/// <summary>Étiquette réputée, affichée en pastille colorée.</summary>
public sealed class TagChip
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Color { get; init; } = "#64748b";

    /// <summary>Couleur, parsée à la demande (ligne + fiche d'aperçu).</summary>
    public Media.Brush Brush
    {
        get
        {
            try
            {
                // BrushConverter throws on a colour string it cannot parse, and the catch then
                // falls back to gray. A new brush is built on every read.
                return (Media.Brush)new Media.BrushConverter().ConvertFromString(Color);
            }
            catch
            {
                return Media.Brushes.Gray;
            }
        }
    }
}

/// <summary>Ligne de la liste (le dossier courant inclus, retour par double-clic).</summary>
public sealed partial class FileSystemItem : ObservableObject
{
    public string Id { get; init; } = "";
    [ObservableProperty] private string _name = "";
    public bool IsFolder { get; init; }
    public long Size { get; init; }
    public string TypeLabel { get; init; } = "";
    public DateTimeOffset UpdatedAt { get; init; }
    public string OwnerName { get; init; } = "";
    [ObservableProperty] private bool _isFavorite;
    [ObservableProperty] private LockDto _lock;
    [ObservableProperty] private int _viewersCount;
    public bool CanWrite { get; init; } = true;
    public List<TagChip> Tags { get; init; } = [];
    [ObservableProperty] private bool _isDropTarget;
    [ObservableProperty] private bool _isUnseen;
    [ObservableProperty] private int _commentCount;
    [ObservableProperty] private int _openCommentCount;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editName = "";
    public int? VersionNumber { get; init; }
    /// <summary>Fichier tel que le serveur l'a décrit (copies de travail) ; null pour un dossier.</summary>
    public FileDto? Dto { get; init; }
    public List<TagChip> Roles { get; init; } = [];
    [ObservableProperty] private Media.ImageSource _thumbnail;
    private bool _thumbnailRequested;

    /// <summary>
    /// Folders have no meaningful size, so the column shows a dash instead of a formatted zero.
    /// </summary>
    public string SizeLabel => IsFolder ? "—" : Format.Size(Size);
    public string UpdatedLabel => Format.Date(UpdatedAt);
    public string Icon => IsFolder ? "\uE8B7" : FileIcon(Name);

    /// <summary>Chemin de l'icône de fichier.</summary>
    public string IconImage => IsFolder ? FolderIconUri : FileIconImage(Name);
    /// <summary>
    /// False whenever FileIconImage has no mapping for the extension and returns null.
    /// </summary>
    public bool HasIconImage => IconImage != null;
    /// <summary>Vrai pour une image d'icône (pack URI), faux pour un glyphe (PDF, archives).</summary>
    public bool IconIsUri => IconImage?.StartsWith("pack:") == true;

    // Le dossier emprunte le même chemin UriSource que les icônes de fichier.
    internal const string FolderIconUri = "pack://application:,,,/Assets/FileIcons/folder.png";

    internal static string FileIconImage(string name) =>
        System.IO.Path.GetExtension(name).TrimStart('.').ToLowerInvariant() switch
        {
            "xlsx" or "xls" or "ods" or "csv" => "pack://application:,,,/Assets/FileIcons/excel.png",
            "docx" or "odt" or "doc" => "pack://application:,,,/Assets/FileIcons/word.png",
            "txt" or "log" => "pack://application:,,,/Assets/FileIcons/txt.png",
            // PDF et archives n'ont pas de visuel dédié : glyphe, teinte en couleur.
            "pdf" => "\uE8A5",
            "zip" or "rar" or "7z" => "\uE7B8",
            _ => null,
        };

    // Info-bulle d'étiquettes (liste et arbre) : noms joints.
    public string TagsTooltip => Tags.Count == 0 ? null : string.Join(", ", Tags.Select(t => t.Name));
    public string FavoriteIcon => IsFavorite ? "\uE735" : "\uE734";
    partial void OnIsFavoriteChanged(bool value) => OnPropertyChanged(nameof(FavoriteIcon));
    partial void OnLockChanged(LockDto value) => OnPropertyChanged(nameof(StateLabel));
    partial void OnViewersCountChanged(int value) => OnPropertyChanged(nameof(StateLabel));
    public string UnseenTooltip => !IsUnseen ? null : "Nouveau ou modifié depuis votre dernière consultation";
    partial void OnIsUnseenChanged(bool value) => OnPropertyChanged(nameof(UnseenTooltip));
    public bool HasComments => CommentCount > 0;

    // Sans commentaire ouvert, réduire le décompte à l'historique ferait un point
    // rouge vide : on montre alors le nombre total en couleur secondaire.
    public string CommentLabel => (OpenCommentCount > 0 ? OpenCommentCount : CommentCount).ToString();
    public string CommentTooltip => CommentCount == 0 ? null
        : $"{CommentCount} commentaire{(CommentCount > 1 ? "s" : "")}"
          + (OpenCommentCount > 0 ? $" ({OpenCommentCount} ouvert{(OpenCommentCount > 1 ? "s" : "")})" : "");
    /// <summary>
    /// Looked up in the application resources on every read. If the key is missing the brush falls
    /// back to gray.
    /// </summary>
    public Media.Brush CommentBrush => (Media.Brush)Application.Current.TryFindResource(
        OpenCommentCount > 0 ? "AccentTextBrush" : "TextTertiaryBrush") ?? Media.Brushes.Gray;
    /// <summary>
    /// The total count feeds four computed properties. Leaving any notification out keeps that
    /// binding stale.
    /// </summary>
    partial void OnCommentCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasComments));
        OnPropertyChanged(nameof(CommentLabel));
        OnPropertyChanged(nameof(CommentTooltip));
        OnPropertyChanged(nameof(CommentBrush));
    }
    /// <summary>
    /// HasComments depends only on the total, so it is not raised here.
    /// </summary>
    partial void OnOpenCommentCountChanged(int value)
    {
        OnPropertyChanged(nameof(CommentLabel));
        OnPropertyChanged(nameof(CommentTooltip));
        OnPropertyChanged(nameof(CommentBrush));
    }

    /// <summary>Le format a-t-il une miniature ?</summary>
    public bool IsImage => !IsFolder && Services.ThumbnailService.IsThumbnailable(Name, Size);

    /// <summary>Charge la miniature depuis le serveur (au plus une fois par élément).</summary>
    public void EnsureThumbnail()
    {
        // Every call after the first is ignored, including calls for names or sizes the thumbnail
        // service rejects.
        if (!IsImage || _thumbnailRequested) return;
        // The flag is set before the background work starts, so repeated calls during scrolling
        // never queue a second load. It is never reset, so a failed or null load is not retried.
        _thumbnailRequested = true;
        // Values are copied before Task.Run so the background task never reads the observable Name
        // or other properties off the UI thread. A missing version number is sent as 0.
        var id = Id; var version = VersionNumber ?? 0; var name = Name;
        Task.Run(async () =>
        {
            var bmp = await Services.ThumbnailService.GetAsync(id, version, name);
            // Thumbnail drives UI bindings, so it is assigned on the dispatcher thread. A null
            // result leaves the current value unchanged.
            if (bmp != null) Application.Current.Dispatcher.Invoke(() => Thumbnail = bmp);
        });
    }

    /// <summary>
    /// Also true for read-only items without roles, so the indicator still shows the read-only
    /// state.
    /// </summary>
    public bool HasRoles => Roles.Count > 0 || !CanWrite;
    public string RolesTooltip => Roles.Count == 0
        ? (CanWrite ? null : "Lecture seule pour vous")
        : "Accès restreint : " + string.Join(", ", Roles.Select(r => r.Name))
          + (CanWrite ? "" : " — lecture seule pour vous");

    /// <summary>État lisible dans la colonne : verrou puis consultation.</summary>
    public string StateLabel
    {
        get
        {
            // Folders never show a lock or viewer state.
            if (IsFolder) return "";
            // A lock takes precedence over the viewer count, so a locked file never shows "en
            // consultation".
            if (Lock != null)
                return Lock.LockedBy == App.Api.CurrentUser?.Id ? "Verrouillé par vous" : "Verrouillé par " + Lock.LockedByName;
            if (ViewersCount > 0) return $"{ViewersCount} en consultation";
            return "";
        }
    }

    private static string FileIcon(string name) => System.IO.Path.GetExtension(name).TrimStart('.').ToLowerInvariant() switch
    {
        "png" or "jpg" or "jpeg" or "gif" or "bmp" or "webp" or "svg" => "\uE8B5",
        "mp4" or "avi" or "mkv" or "mov" => "\uE714",
        "mp3" or "wav" or "flac" => "\uE8D6",
        "zip" or "rar" or "7z" => "\uE7B8",
        "pdf" => "\uE8A5",
        "doc" or "docx" or "odt" => "\uE8A5",
        "xls" or "xlsx" or "ods" or "csv" => "\uE9D5",
        "ppt" or "pptx" or "odp" => "\uE8A5",
        "msi" or "exe" => "\uE713",
        "txt" or "json" or "js" or "ts" or "cs" or "py" or "html" or "css" or "xml" or "php" or "md" => "\uE8A4",
        _ => "\uE7C3"
    };
}

/// <summary>Option d'une liste de filtre (type de fichier).</summary>
public sealed class FilterChoice
{
    /// <summary>
    /// A null Id is the "Tous" option, meaning no type filter.
    /// </summary>
    public string Id { get; init; }   // null = « Tous »
    public string Name { get; init; } = "";
    /// <summary>
    /// Overridden so controls that display items via ToString show the name.
    /// </summary>
    public override string ToString() => Name;
}
