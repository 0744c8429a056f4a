/*
 * Loads an image into a scene sized to its pixel dimensions, lets the user draw annotations on an
 * overlay layer, and saves the flattened scene as a temporary PNG. Pressing the mouse creates a
 * draft shape for the current tool and colour, and moving reshapes it. Releasing either discards
 * the draft as a click or commits it to the undo list; text labels are committed at the press. At
 * release, a blur region becomes a shrunken snapshot of the scene, drawn back at full size with
 * nearest-neighbour scaling. After the dialog closes with true, the caller reads ResultPath and
 * SendAsIs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>
/// Minimal visual annotation editor: pen, arrow, rectangle, text over the captured image, color
/// palette and flat undo. Returns the flattened PNG ready to be used as an attachment.
/// </summary>
public partial class AnnotateImageDialog : Window
{
    /// <summary>
    /// The first entry is the starting colour, used both by the field initialiser and by the swatch
    /// selected in the constructor.
    /// </summary>
    private static readonly (string Name, string Hex)[] Colors =
    {
        ("danger", "#C2362B"), ("accent", "#0E7C7B"), ("ink", "#1E2226"), ("warning", "#A8690C"),
    };

    /// <summary>
    /// Stroke width in scene units, which are image pixels.
    /// </summary>
    private const double Stroke = 3;
    private readonly BitmapSource _source;
    private readonly string _sourcePath;
    /// <summary>
    /// The default must match one of the tool button tags ("pen", "arrow", "rect", "text", "blur").
    /// Any other value draws nothing on press.
    /// </summary>
    private string _tool = "arrow";
    private Brush _color = (Brush)new BrushConverter().ConvertFromString(Colors[0].Hex)!;
    /// <summary>
    /// Stack of committed elements, in commit order. Undo pops from the end.
    /// </summary>
    private readonly List<UIElement> _shapes = new();
    private readonly List<Border> _swatches = new();

    /// <summary>
    /// The shape being dragged. It sits in Layer while the drag lasts and is null between drags.
    /// </summary>
    private UIElement? _draft;
    private Point _start;
    private Polyline? _pen;

    public string? ResultPath { get; private set; }

    /// <summary>True when the user wants the original image sent unchanged.</summary>
    public bool SendAsIs { get; private set; }

    public AnnotateImageDialog(string imagePath)
    {
        InitializeComponent();
        _sourcePath = imagePath;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        // new Uri rejects a relative string, so imagePath must be absolute. OnLoad reads the whole
        // file during EndInit, so the file is not held open afterwards.
        bitmap.UriSource = new Uri(imagePath);
        bitmap.EndInit();
        bitmap.Freeze();
        _source = bitmap;
        BaseImage.Source = bitmap;
        // Scene and Layer take the image's pixel size, so canvas coordinates are image pixels, and
        // Render's 96-DPI target maps one unit to one output pixel.
        Scene.Width = bitmap.PixelWidth;
        Scene.Height = bitmap.PixelHeight;
        Layer.Width = bitmap.PixelWidth;
        Layer.Height = bitmap.PixelHeight;
        SizeLabel.Text = $"{bitmap.PixelWidth} × {bitmap.PixelHeight} px";

        foreach (var (name, hex) in Colors)
        {
            var brush = (Brush)new BrushConverter().ConvertFromString(hex)!;
            var swatch = new Border
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                Background = brush, Margin = new Thickness(0, 0, 6, 0),
                BorderThickness = new Thickness(2), BorderBrush = Brushes.Transparent,
                Cursor = Cursors.Hand, ToolTip = name, Tag = brush,
            };
            // Each swatch carries its brush in Tag, which SelectColor reads back.
            swatch.MouseLeftButtonDown += (_, _) => SelectColor(swatch);
            _swatches.Add(swatch);
            ColorsPanel.Children.Add(swatch);
        }
        SelectColor(_swatches[0]);

        PreviewKeyDown += (_, e) =>
        {
            // Only Ctrl on its own counts, because Modifiers is compared for equality.
            // Ctrl+Shift+Z does nothing.
            if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control) { Undo(); e.Handled = true; return; }
            if (e.Key == Key.Escape)
            {
                // The first Escape abandons an unfinished shape, and only a second one closes the
                // dialog.
                if (_draft is not null) CancelDraft();
                else DialogResult = false;
            }
        };
    }

    private void SelectColor(Border swatch)
    {
        _color = (Brush)swatch.Tag!;
        foreach (var other in _swatches)
            other.BorderBrush = ReferenceEquals(other, swatch) ? (Brush)(TryFindResource("TextPrimaryBrush") ?? Brushes.Black) : Brushes.Transparent;
    }

    private void Tool_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton button || button.Tag is not string tool) return;
        _tool = tool;
        // Works like radio buttons: clicking an already checked tool leaves it checked.
        foreach (var other in new[] { PenTool, ArrowTool, RectTool, TextTool, BlurTool })
            other.IsChecked = ReferenceEquals(other, button);
        Scene.Cursor = tool == "text" ? Cursors.IBeam : Cursors.Cross;
    }

    private void Scene_MouseDown(object sender, MouseButtonEventArgs e)
    {
        var point = e.GetPosition(Layer);
        if (_tool == "text")
        {
            // Text is placed at once on press, with no drag, capture or draft.
            var text = InputDialog.Ask(this, "Texte", "Texte à écrire :", "", multiline: false);
            if (string.IsNullOrWhiteSpace(text)) return;
            var label = new TextBlock
            {
                Text = text.Trim(), Foreground = _color, FontSize = 18, FontWeight = FontWeights.SemiBold,
            };
            var box = new Border { Background = new SolidColorBrush(Color.FromArgb(210, 255, 255, 255)), Padding = new Thickness(4, 2, 4, 2), Child = label };
            // The offsets equal the box's left and top padding, so the text itself starts at the
            // click point.
            Canvas.SetLeft(box, point.X - 4);
            Canvas.SetTop(box, point.Y - 2);
            Commit(box);
            return;
        }
        _start = point;
        // Capture keeps move and release events coming to Scene when the pointer leaves it
        // mid-drag.
        Scene.CaptureMouse();
        switch (_tool)
        {
            case "pen":
                _pen = new Polyline { Stroke = _color, StrokeThickness = Stroke, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                _pen.Points.Add(point);
                _draft = _pen;
                break;
            case "rect":
                _draft = new Rectangle { Stroke = _color, StrokeThickness = Stroke, Width = 0, Height = 0 };
                Canvas.SetLeft(_draft, point.X);
                Canvas.SetTop(_draft, point.Y);
                break;
            case "arrow":
                _draft = new Path { Stroke = _color, Fill = _color, StrokeThickness = Stroke, StrokeLineJoin = PenLineJoin.Round, Data = ArrowGeometry(point, point) };
                break;
            case "blur":
                _draft = new Rectangle { Stroke = (Brush)(TryFindResource("AccentBrush") ?? Brushes.Teal), StrokeDashArray = new DoubleCollection { 4, 3 }, StrokeThickness = 1.5, Fill = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), Width = 0, Height = 0 };
                Canvas.SetLeft(_draft, point.X);
                Canvas.SetTop(_draft, point.Y);
                break;
        }
        if (_draft is not null) Layer.Children.Add(_draft);
    }

    private void Scene_MouseMove(object sender, MouseEventArgs e)
    {
        if (_draft is null || e.LeftButton != MouseButtonState.Pressed) return;
        var point = e.GetPosition(Layer);
        // Points are clamped to the layer, so shapes can't extend outside the image.
        point = new Point(Math.Clamp(point.X, 0, Layer.Width), Math.Clamp(point.Y, 0, Layer.Height));
        switch (_draft)
        {
            case Polyline pen:
                pen.Points.Add(point);
                break;
            case Rectangle rect:
                // The rectangle is normalised for any drag direction. From (50,40) to (20,10) it
                // gets left 20, top 10 and a size of 30×30.
                Canvas.SetLeft(rect, Math.Min(_start.X, point.X));
                Canvas.SetTop(rect, Math.Min(_start.Y, point.Y));
                rect.Width = Math.Abs(point.X - _start.X);
                rect.Height = Math.Abs(point.Y - _start.Y);
                break;
            case Path arrow:
                arrow.Data = ArrowGeometry(_start, point);
                break;
        }
    }

    private void Scene_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_draft is null) return;
        Scene.ReleaseMouseCapture();
        var end = e.GetPosition(Layer);
        // Drags of 2 px or less in both axes count as clicks and are discarded. This uses the
        // unclamped end point, unlike MouseMove; a pen stroke that went farther counts even when
        // it loops back near its start.
        var moved = Math.Abs(end.X - _start.X) > 2 || Math.Abs(end.Y - _start.Y) > 2
            || _draft is Polyline stroke && stroke.Points.Any(p => Math.Abs(p.X - _start.X) > 2 || Math.Abs(p.Y - _start.Y) > 2);
        var draft = _draft;
        _draft = null;
        _pen = null;
        // The draft is removed before Pixelate renders the scene, so the dashed blur preview is
        // not baked into the snapshot. Commit adds other drafts back.
        Layer.Children.Remove(draft);
        if (!moved) return;
        if (_tool == "blur" && draft is Rectangle region)
        {
            // Position and size are truncated to whole pixels for the crop.
            var pixelated = Pixelate(new Int32Rect((int)Canvas.GetLeft(region), (int)Canvas.GetTop(region), (int)region.Width, (int)region.Height));
            if (pixelated is null) return;
            Canvas.SetLeft(pixelated, Canvas.GetLeft(region));
            Canvas.SetTop(pixelated, Canvas.GetTop(region));
            Commit(pixelated);
            return;
        }
        Commit(draft);
    }

    private void CancelDraft()
    {
        if (_draft is not null) Layer.Children.Remove(_draft);
        _draft = null;
        _pen = null;
        Scene.ReleaseMouseCapture();
    }

    private void Commit(UIElement element)
    {
        // The element is added only when absent, so it never becomes a duplicate child.
        if (!Layer.Children.Contains(element)) Layer.Children.Add(element);
        _shapes.Add(element);
        UndoButton.IsEnabled = true;
    }

    private void Undo_Click(object sender, RoutedEventArgs e) => Undo();

    private void Undo()
    {
        if (_shapes.Count == 0) return;
        var last = _shapes[^1];
        _shapes.RemoveAt(_shapes.Count - 1);
        // A pixelated patch is a separate overlay, so undoing it shows the unblurred pixels again.
        Layer.Children.Remove(last);
        UndoButton.IsEnabled = _shapes.Count > 0;
    }

    private static Geometry ArrowGeometry(Point a, Point b)
    {
        var group = new GeometryGroup();
        group.Children.Add(new LineGeometry(a, b));
        // Atan2(0,0) is 0, so a zero-length arrow gets a head pointing right.
        var angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
        var head = 12.0;
        // The head's wings go 12 units back from the tip at ±30°. From (0,0) to (100,0) they are
        // (89.6, 6) and (89.6, -6).
        var p1 = new Point(b.X - head * Math.Cos(angle - Math.PI / 6), b.Y - head * Math.Sin(angle - Math.PI / 6));
        var p2 = new Point(b.X - head * Math.Cos(angle + Math.PI / 6), b.Y - head * Math.Sin(angle + Math.PI / 6));
        var figure = new PathFigure { StartPoint = b, IsClosed = true, IsFilled = true };
        figure.Segments.Add(new LineSegment(p1, true));
        figure.Segments.Add(new LineSegment(p2, true));
        var wing = new PathGeometry();
        wing.Figures.Add(figure);
        group.Children.Add(wing);
        return group;
    }

    /// <summary>Returns a pixelated <see cref="Image"/> covering <paramref name="rect"/> of the current scene.</summary>
    private Image? Pixelate(Int32Rect rect)
    {
        // The rect is clipped to the layer. If it starts beyond the edge, its width or height goes
        // negative and the next check returns null.
        rect = new Int32Rect(Math.Max(0, rect.X), Math.Max(0, rect.Y),
            Math.Min(rect.Width, (int)Layer.Width - Math.Max(0, rect.X)),
            Math.Min(rect.Height, (int)Layer.Height - Math.Max(0, rect.Y)));
        if (rect.Width < 2 || rect.Height < 2) return null;
        var flattened = Render();
        var crop = new CroppedBitmap(flattened, rect);
        // Each axis shrinks to a tenth, with at least 1 pixel. A 200×50 region becomes 20×5, so
        // each block is 10×10. A 15×8 region becomes 1×1, a single colour.
        var block = Math.Max(1, rect.Width / 10);
        var blockH = Math.Max(1, rect.Height / 10);
        var small = new TransformedBitmap(crop, new ScaleTransform((double)block / rect.Width, (double)blockH / rect.Height));
        var image = new Image
        {
            Source = small, Width = rect.Width, Height = rect.Height,
            Stretch = System.Windows.Media.Stretch.Fill,
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        return image;
    }

    private RenderTargetBitmap Render()
    {
        // Measure and Arrange at image size make the render independent of how the window
        // currently lays out or scales Scene.
        Scene.Measure(new Size(Layer.Width, Layer.Height));
        Scene.Arrange(new Rect(0, 0, Layer.Width, Layer.Height));
        var target = new RenderTargetBitmap((int)Layer.Width, (int)Layer.Height, 96, 96, PixelFormats.Pbgra32);
        target.Render(Scene);
        return target;
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        // Dropping the draft first keeps an unfinished shape out of the saved image.
        CancelDraft();
        try
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WelnoVo", "ChatPaste");
            Directory.CreateDirectory(dir);
            // The name has one-second resolution, so two saves in the same second use the same
            // path and File.Create overwrites it.
            var path = System.IO.Path.Combine(dir, $"Capture {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(Render()));
            using (var stream = File.Create(path)) encoder.Save(stream);
            ResultPath = path;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open and ResultPath is not set.
            ModernMessageBox.Show(this, "Enregistrement impossible : " + ex.Message, "Annoter l'image", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AsIs_Click(object sender, RoutedEventArgs e)
    {
        SendAsIs = true;
        // Annotations are ignored, and the original file path is returned as is.
        ResultPath = _sourcePath;
        DialogResult = true;
    }

    /// <summary>
    /// ResultPath stays null on cancel.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
