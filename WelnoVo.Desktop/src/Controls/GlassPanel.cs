/*
 * Fakes frosted glass by painting a blurred live copy of a backdrop element behind the panel's
 * content, clipped to rounded corners. OnApplyTemplate finds the PART_Clip and PART_Blur template
 * parts; the Loaded handler then subscribes to LayoutUpdated so RefreshBackdrop can keep a
 * VisualBrush's viewbox lined up with where the panel sits over the backdrop. The backdrop comes
 * from an inherited attached property, so one ancestor can set it for every panel below. The blur
 * rectangle and the sampled region are both grown by the blur radius on each side.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace WelnoVo.Desktop.Controls;

public class GlassPanel : ContentControl
{
    /// <summary>
    /// Inherits lets an ancestor set Backdrop once and have every descendant panel read it.
    /// </summary>
    public static readonly DependencyProperty BackdropProperty =
        DependencyProperty.RegisterAttached(
            "Backdrop",
            typeof(UIElement),
            typeof(GlassPanel),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// A new radius reclips at once through UpdateClip.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(double),
            typeof(GlassPanel),
            new FrameworkPropertyMetadata(
                22.0,
                FrameworkPropertyMetadataOptions.AffectsRender,
                static (d, _) => ((GlassPanel)d).UpdateClip()));

    public static readonly DependencyProperty TintProperty =
        DependencyProperty.Register(
            nameof(Tint),
            typeof(Brush),
            typeof(GlassPanel),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromArgb(107, 255, 255, 255))));

    public static readonly DependencyProperty EdgeBrushProperty =
        DependencyProperty.Register(
            nameof(EdgeBrush),
            typeof(Brush),
            typeof(GlassPanel),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromArgb(140, 255, 255, 255))));

    /// <summary>
    /// BlurRadius and IsBlurEnabled both route to ConfigureBlur, which rebuilds the effect and
    /// forces a repaint.
    /// </summary>
    public static readonly DependencyProperty BlurRadiusProperty =
        DependencyProperty.Register(
            nameof(BlurRadius),
            typeof(double),
            typeof(GlassPanel),
            new FrameworkPropertyMetadata(
                30.0,
                static (d, _) => ((GlassPanel)d).ConfigureBlur()));

    /// <summary>
    /// ShadowOpacity, ShadowDepth and ShadowBlur have no change callback, so this class itself
    /// never reacts to them.
    /// </summary>
    public static readonly DependencyProperty ShadowOpacityProperty =
        DependencyProperty.Register(
            nameof(ShadowOpacity),
            typeof(double),
            typeof(GlassPanel),
            new FrameworkPropertyMetadata(0.35));

    public static readonly DependencyProperty ShadowDepthProperty =
        DependencyProperty.Register(
            nameof(ShadowDepth),
            typeof(double),
            typeof(GlassPanel),
            new FrameworkPropertyMetadata(18.0));

    public static readonly DependencyProperty ShadowBlurProperty =
        DependencyProperty.Register(
            nameof(ShadowBlur),
            typeof(double),
            typeof(GlassPanel),
            new FrameworkPropertyMetadata(50.0));

    public static readonly DependencyProperty IsBlurEnabledProperty =
        DependencyProperty.Register(
            nameof(IsBlurEnabled),
            typeof(bool),
            typeof(GlassPanel),
            new FrameworkPropertyMetadata(
                true,
                static (d, _) => ((GlassPanel)d).ConfigureBlur()));

    public static void SetBackdrop(DependencyObject element, UIElement value)
        => element.SetValue(BackdropProperty, value);

    public static UIElement GetBackdrop(DependencyObject element)
        => (UIElement)element.GetValue(BackdropProperty);

    private FrameworkElement _clip;
    private Rectangle _blur;
    private VisualBrush _brush;
    /// <summary>
    /// Cached on load; RefreshBackdrop fetches it lazily if still null.
    /// </summary>
    private UIElement _backdrop;
    /// <summary>
    /// Starts as Rect.Empty so the first computed box never matches it.
    /// </summary>
    private Rect _lastBox = Rect.Empty;

    static GlassPanel()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(GlassPanel),
            new FrameworkPropertyMetadata(typeof(GlassPanel)));
    }

    public double CornerRadius
    {
        get => (double)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public Brush Tint
    {
        get => (Brush)GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }

    public Brush EdgeBrush
    {
        get => (Brush)GetValue(EdgeBrushProperty);
        set => SetValue(EdgeBrushProperty, value);
    }

    public double BlurRadius
    {
        get => (double)GetValue(BlurRadiusProperty);
        set => SetValue(BlurRadiusProperty, value);
    }

    public double ShadowOpacity
    {
        get => (double)GetValue(ShadowOpacityProperty);
        set => SetValue(ShadowOpacityProperty, value);
    }

    public double ShadowDepth
    {
        get => (double)GetValue(ShadowDepthProperty);
        set => SetValue(ShadowDepthProperty, value);
    }

    public double ShadowBlur
    {
        get => (double)GetValue(ShadowBlurProperty);
        set => SetValue(ShadowBlurProperty, value);
    }

    public bool IsBlurEnabled
    {
        get => (bool)GetValue(IsBlurEnabledProperty);
        set => SetValue(IsBlurEnabledProperty, value);
    }

    /// <summary>
    /// Handlers are removed before being added so a re-applied template does not attach them twice.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _clip = GetTemplateChild("PART_Clip") as FrameworkElement;
        _blur = GetTemplateChild("PART_Blur") as Rectangle;
        ConfigureBlur();
        UpdateClip();

        Loaded -= OnLoaded;
        Loaded += OnLoaded;
        Unloaded -= OnUnloaded;
        Unloaded += OnUnloaded;
        SizeChanged -= OnSizeChanged;
        SizeChanged += OnSizeChanged;

        // Loaded does not fire again for an element that is already loaded, so the handler is run
        // directly.
        if (IsLoaded)
        {
            OnLoaded(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Re-reads the backdrop because it may have changed while the panel was unloaded, then forces
    /// a repaint.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _backdrop = GetBackdrop(this);
        LayoutUpdated -= OnLayoutUpdated;
        LayoutUpdated += OnLayoutUpdated;
        RefreshBackdrop(true);
    }

    /// <summary>
    /// Detaching keeps an unloaded panel from doing work on every layout pass.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        LayoutUpdated -= OnLayoutUpdated;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateClip();
    }

    private void OnLayoutUpdated(object sender, EventArgs e)
    {
        RefreshBackdrop(false);
    }

    /// <summary>
    /// The negative margin pushes the rectangle r beyond its slot on each side, matching the box
    /// RefreshBackdrop samples, so the blur's soft fringe falls outside the clip.
    /// </summary>
    private void ConfigureBlur()
    {
        if (_blur is null)
        {
            return;
        }

        var r = BlurRadius;
        _blur.Margin = new Thickness(-r);
        _blur.Effect = IsBlurEnabled && r > 0
            ? new BlurEffect
            {
                Radius = r,
                KernelType = KernelType.Gaussian,
                RenderingBias = RenderingBias.Performance
            }
            : null;

        RefreshBackdrop(true);
    }

    private void UpdateClip()
    {
        if (_clip is null)
        {
            return;
        }

        var w = ActualWidth;
        var h = ActualHeight;
        // Before the first layout pass the actual size is zero, and no clip is set yet.
        if (w <= 0 || h <= 0)
        {
            return;
        }

        // The radius is capped at half the shorter side: a 40x30 panel with CornerRadius 22 gets
        // 15.
        var radius = System.Math.Min(CornerRadius, System.Math.Min(w, h) / 2);
        _clip.Clip = new RectangleGeometry(new Rect(0, 0, w, h), radius, radius);
    }

    /// <summary>
    /// Samples the backdrop region under the enlarged blur rectangle; force bypasses the
    /// unchanged-box check.
    /// </summary>
    private void RefreshBackdrop(bool force)
    {
        if (_blur is null)
        {
            return;
        }

        // Needed when ConfigureBlur runs from OnApplyTemplate before OnLoaded has cached the
        // backdrop.
        var backdrop = _backdrop ?? (_backdrop = GetBackdrop(this));
        if (backdrop is null || !IsBlurEnabled || ActualWidth <= 0 || ActualHeight <= 0)
        {
            // Reset only when a fill is set, and clear _lastBox so the next usable call repaints.
            if (_blur.Fill is not null)
            {
                _blur.Fill = null;
                _brush = null;
                _lastBox = Rect.Empty;
            }
            return;
        }

        Point origin;
        try
        {
            // TransformToVisual throws InvalidOperationException when the two visuals share no
            // common ancestor; the previous fill is kept.
            origin = TransformToVisual(backdrop).Transform(new Point(0, 0));
        }
        catch (InvalidOperationException)
        {
            return;
        }

        // A 200x100 panel at (100,50) in backdrop coordinates with r=30 samples box
        // (70,20,260,160).
        var r = BlurRadius;
        var box = new Rect(
            origin.X - r,
            origin.Y - r,
            ActualWidth + 2 * r,
            ActualHeight + 2 * r);

        // LayoutUpdated fires for any layout pass, so an unmoved panel skips the update.
        if (!force && box == _lastBox)
        {
            return;
        }
        _lastBox = box;

        // The brush is rebuilt only when the backdrop changes; Viewbox is absolute in backdrop
        // coordinates and Stretch.Fill maps it onto the whole rectangle.
        if (_brush is null || !ReferenceEquals(_brush.Visual, backdrop))
        {
            _brush = new VisualBrush(backdrop)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
                Viewport = new Rect(0, 0, 1, 1),
                Stretch = Stretch.Fill,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                TileMode = TileMode.None,
            };
        }
        // Set outside the rebuild, so a blur rectangle from a re-applied template gets the brush too.
        _blur.Fill = _brush;

        // Moving the viewbox is what keeps the blurred image aligned as the panel moves or
        // resizes.
        _brush.Viewbox = box;
    }
}
