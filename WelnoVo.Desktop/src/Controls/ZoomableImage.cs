using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WelnoVo.Desktop.Controls;

/// <summary>
/// Image d'un message que Ctrl+molette agrandit et que le glisser déplace une fois agrandie. Un
/// glisser terminé lève <see cref="SuppressClick"/> pour que le relâchement n'ouvre pas la visionneuse.
/// </summary>
public sealed class ZoomableImage : Border
{
    private const double MaxScale = 4;
    private readonly ScaleTransform _scale = new();
    private readonly TranslateTransform _pan = new();
    private Point? _start;
    private Point _panStart;

    /// <summary>Vrai quand le dernier clic a servi à déplacer l'image.</summary>
    public static bool SuppressClick { get; private set; }

    public ZoomableImage()
    {
        ClipToBounds = true;
        Loaded += (_, _) =>
        {
            if (Child is UIElement child)
            {
                child.RenderTransformOrigin = new Point(0, 0);
                child.RenderTransform = new TransformGroup { Children = { _scale, _pan } };
            }
        };
        // Double-clic : retour à la taille d'origine.
        MouseDown += (_, e) => { if (e.ClickCount == 2) Reset(); };
    }

    private void Reset()
    {
        _scale.ScaleX = _scale.ScaleY = 1;
        _pan.X = _pan.Y = 0;
    }

    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        // Sans Ctrl, la molette fait défiler la conversation.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        var p = e.GetPosition(this);
        var old = _scale.ScaleX;
        var scale = Math.Clamp(old * (e.Delta > 0 ? 1.25 : 0.8), 1, MaxScale);
        // Le point sous le curseur reste en place.
        _pan.X = p.X - (p.X - _pan.X) * scale / old;
        _pan.Y = p.Y - (p.Y - _pan.Y) * scale / old;
        _scale.ScaleX = _scale.ScaleY = scale;
        if (scale == 1) Reset();
        Clamp();
        e.Handled = true;
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        SuppressClick = false;
        if (_scale.ScaleX <= 1) return;
        _start = e.GetPosition(this);
        _panStart = new Point(_pan.X, _pan.Y);
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        if (_start is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
        var delta = e.GetPosition(this) - start;
        if (!SuppressClick && delta.Length < 3) return;
        // Au-delà de quelques pixels, c'est un déplacement et non un clic.
        if (!SuppressClick) CaptureMouse();
        SuppressClick = true;
        _pan.X = _panStart.X + delta.X;
        _pan.Y = _panStart.Y + delta.Y;
        Clamp();
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        _start = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    /// <summary>L'image agrandie couvre toujours le cadre.</summary>
    private void Clamp()
    {
        var w = ActualWidth * (_scale.ScaleX - 1);
        var h = ActualHeight * (_scale.ScaleY - 1);
        _pan.X = Math.Clamp(_pan.X, -w, 0);
        _pan.Y = Math.Clamp(_pan.Y, -h, 0);
    }
}
