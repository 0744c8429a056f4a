/*
 * Builds a non-resizable window in code around an animated image of one GIF attachment, centred on
 * its owner and sized to the image. It closes on Escape or when the left mouse button is released
 * anywhere in it.
 */
using System.Windows;
using System.Windows.Input;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>
/// Lecteur plein écran d'un GIF (GIFzy, PC) : clic ou Échap ferme la fenêtre.
/// </summary>
public sealed class GifViewerWindow : Window
{
    public GifViewerWindow(ChatAttachmentDto gif)
    {
        Title = "GIF";
        Style = (Style)Application.Current.FindResource("AppWindow");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("WindowBrush");

        // The image is capped at 80% of the work area, for example 1536 by 832 on a 1920 by 1040
        // work area.
        var image = new AnimatedImage
        {
            Attachment = gif,
            CornerRadius = 0,
            MaxWidth = SystemParameters.WorkArea.Width * 0.8,
            MaxHeight = SystemParameters.WorkArea.Height * 0.8,
            Margin = new Thickness(16),
            PlaceholderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("SurfaceAltBrush"),
        };
        Content = image;

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };
        MouseLeftButtonUp += (_, _) => Close();
    }
}
