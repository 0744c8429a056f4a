using CommunityToolkit.Mvvm.ComponentModel;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.ViewModels;

/// <summary>
/// A file, GIF image or gallery image staged in the compose box. Files first get an
/// uploaded id (shown with an upload percentage); GIF pictures have a source URL.
/// Ingredients of a future post.
/// </summary>
public sealed partial class DraftAttachment : ObservableObject
{
    /// <summary>"file", "gif" or "gallery".</summary>
    public string Kind { get; init; } = "file";
    /// <summary>
    /// Defaults to empty so the preview always has a name, even for a GIF.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>Uploaded id (file attachments).</summary>
    public string? Id { get; set; }
    /// <summary>Source URL (GIF pictures).</summary>
    public string? Url { get; init; }
    /// <summary>Local disk preview of an attached image.</summary>
    public string? LocalPath { get; init; }

    /// <summary>Running upload, if any.</summary>
    public Task? Upload { get; set; }

    /// <summary>
    /// Upload percentage for file items while IsUploading is true.
    /// </summary>
    [ObservableProperty] private double _progress;

    [ObservableProperty]
    private bool _isUploading;

    [ObservableProperty] private string? _error;

    /// <summary>GIFs and pictures with a local preview are shown as just their picture; files keep
    /// the name box.</summary>
    public bool IsImage => Kind == "gif" || LocalPath is not null;

    /// <summary>
    /// ImageVisibility and NameVisibility are exact opposites, so an item shows either its picture
    /// or its name box, never both. Neither raises change notice, which holds because Kind and
    /// LocalPath are init-only.
    /// </summary>
    public System.Windows.Visibility ImageVisibility => IsImage ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility NameVisibility => IsImage ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    public System.Windows.Visibility ProgressVisibility => IsUploading ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    /// <summary>Wire input for sending: an uploaded id, or a GIF URL.</summary>
    public ChatAttachmentInput? ToInput() => Kind == "gif"
        ? (Url is null ? null : new ChatAttachmentInput("gif", null, Url))
        : (Id is null ? null : new ChatAttachmentInput(Kind, Id, null));

    /// <summary>Draft-only preview as a server attachment, for the shared attachment box.
    /// Not posted: the real send path uses <see cref="ToInput"/>.</summary>
    public ChatAttachmentDto PreviewDto => new(Kind, Id ?? "", Name, null, IsImage, Url);

    /// <summary>
    /// ProgressVisibility is computed from IsUploading, so the generated change hook raises it by
    /// hand; without this the upload bar would never appear or hide when an upload starts or ends.
    /// </summary>
    partial void OnIsUploadingChanged(bool value) => OnPropertyChanged(nameof(ProgressVisibility));
}
