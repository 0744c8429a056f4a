/*
 * Displays a chat image, given as an attachment or a file path, and animates GIFs with their own
 * frame timing. Setting either property calls Reload, which resolves an attachment to a file
 * through ChatImageCache, decodes it on a worker thread, and applies the result only if no newer
 * load has begun. Animated results are drawn frame by frame into a shared pixel buffer and
 * WriteableBitmap by ComposeFrame, driven by a dispatcher timer that starts when the element loads
 * or becomes visible and stops when it unloads or is hidden. MeasureOverride sizes the element
 * from the decoded pixel size, and OnRender fills a rounded rectangle with the bitmap, or with a
 * placeholder that shows a cross after an error.
 */
namespace WelnoVo.Desktop.Helpers;

using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelnoVo.Client.Core;

/// <summary>
/// Renders chat images with well-reserved space and correct GIF timing. WPF's built-in GIF
/// support ignores the frame delays, so we decode and compose frames honoring each delay (delays
/// under 20 ms become 100 ms, as browsers do). Single-frame GIFs and static pictures use a still bitmap.
/// </summary>
public sealed class AnimatedImage : FrameworkElement
{
    /// <summary>
    /// A change to Attachment starts a fresh load. Path wins when it is non-empty, so the
    /// attachment is then never fetched.
    /// </summary>
    public static readonly DependencyProperty AttachmentProperty =
        DependencyProperty.Register(nameof(Attachment), typeof(ChatAttachmentDto), typeof(AnimatedImage),
            new FrameworkPropertyMetadata(null, static (d, _) => ((AnimatedImage)d).Reload()));

    public static readonly DependencyProperty PathProperty =
        DependencyProperty.Register(nameof(Path), typeof(string), typeof(AnimatedImage),
            new FrameworkPropertyMetadata(null, static (d, _) => ((AnimatedImage)d).Reload()));

    /// <summary>
    /// Corner radius and placeholder brush only need a redraw, so they use AffectsRender instead of
    /// reloading.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(AnimatedImage),
            new FrameworkPropertyMetadata(8d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PlaceholderBrushProperty =
        DependencyProperty.Register(nameof(PlaceholderBrush), typeof(Brush), typeof(AnimatedImage),
            new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));

    public ChatAttachmentDto? Attachment
    {
        get => (ChatAttachmentDto?)GetValue(AttachmentProperty);
        set => SetValue(AttachmentProperty, value);
    }

    public string? Path
    {
        get => (string?)GetValue(PathProperty);
        set => SetValue(PathProperty, value);
    }

    public double CornerRadius
    {
        get => (double)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public Brush? PlaceholderBrush
    {
        get => (Brush?)GetValue(PlaceholderBrushProperty);
        set => SetValue(PlaceholderBrushProperty, value);
    }

    /// <summary>Pixel width a large picture is decoded to (lighter memory; renders sharply enough).</summary>
    public int DecodeWidth { get; set; } = 640;

    /// <summary>True once the image has been fetched and decoded.</summary>
    public bool IsImageLoaded { get; private set; }

    /// <summary>True when the image failed to fetch or decode.</summary>
    public bool HasError { get; private set; }

    /// <summary>
    /// Only one display mode is set at a time: _still holds a static bitmap, while _frames, _pixels
    /// and _canvas hold an animation. _pixels is the canvas-sized Pbgra32 working buffer, and
    /// _previous is the snapshot used by disposal mode 3.
    /// </summary>
    private BitmapSource? _still;
    private List<GifFrame>? _frames;
    private int _frameIndex;
    private byte[]? _pixels;
    private byte[]? _previous;
    private WriteableBitmap? _canvas;
    private System.Windows.Threading.DispatcherTimer? _timer;
    private int _pixelWidth, _pixelHeight;
    /// <summary>
    /// Each Reload bumps this value. Awaited continuations compare it with their captured copy, so
    /// that results from a superseded load are dropped.
    /// </summary>
    private int _loadToken;

    /// <summary>
    /// Tying the timer to Loaded, Unloaded and visibility keeps off-screen images from animating.
    /// StartTimer checks its own preconditions, so these handlers can call it freely.
    /// </summary>
    public AnimatedImage()
    {
        Loaded += (_, _) => { if (_frames != null) StartTimer(); };
        Unloaded += (_, _) => StopTimer();
        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue) { if (_frames != null) StartTimer(); }
            else StopTimer();
        };
    }

    private async void Reload()
    {
        var token = ++_loadToken;
        Reset();
        var attachment = Attachment;
        var path = Path;
        // With nothing to show, measure falls back to the 160x100 placeholder size.
        if (attachment is null && string.IsNullOrEmpty(path)) { InvalidateMeasure(); InvalidateVisual(); return; }

        try
        {
            if (string.IsNullOrEmpty(path))
                path = await ChatImageCache.GetAsync(attachment!);

            // DecodeWidth is read on the UI thread before the work is handed to the thread pool.
            // Decode freezes its bitmaps, so they can cross back to the UI thread.
            var decoded = await Task.Run(() => Decode(path!, DecodeWidth));
            // If Attachment or Path changed during either await, a newer Reload owns the state, so
            // this result is discarded.
            if (token != _loadToken) return;
            Apply(decoded);
        }
        catch
        {
            // A failure from a superseded load must not mark the current one as failed.
            if (token != _loadToken) return;
            HasError = true;
        }

        // This is set after an error too, so it means "attempt finished" rather than "succeeded".
        IsImageLoaded = true;
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Clears every result so that the placeholder shows until the new load completes.
    /// </summary>
    private void Reset()
    {
        StopTimer();
        _still = null; _frames = null; _canvas = null;
        _pixels = null; _previous = null; _frameIndex = 0;
        _pixelWidth = _pixelHeight = 0;
        IsImageLoaded = false; HasError = false;
    }

    /// <summary>
    /// Pixels cover only the frame's own rectangle. Left and Top place it on the canvas, DelayMs is
    /// already in milliseconds, and Disposal is the raw GIF disposal code.
    /// </summary>
    private sealed record GifFrame(byte[] Pixels, int Width, int Height, int Left, int Top, int DelayMs, int Disposal);

    /// <summary>
    /// Decode fills exactly one of Still or Frames.
    /// </summary>
    private sealed record Decoded(BitmapSource? Still, List<GifFrame>? Frames, int Width, int Height);

    /// <summary>Decodes on a background thread (frozen outputs, safe to pass to the UI thread).</summary>
    private static Decoded Decode(string path, int decodeWidth)
    {
        var bytes = File.ReadAllBytes(path);
        // A file is detected as a GIF from its first three bytes, whatever its name. Every other
        // format goes through BitmapImage.
        if (bytes.Length > 6 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F')
        {
            var decoder = new GifBitmapDecoder(new MemoryStream(bytes), BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            // The canvas starts at the logical screen size from the GIF header. A missing or
            // unreadable header leaves it at 0, and the frame extents below then decide it.
            int canvasWidth = 0, canvasHeight = 0;
            try
            {
                var metadata = (BitmapMetadata?)decoder.Metadata;
                if (metadata?.GetQuery("/logscrdesc/Width") is ushort width) canvasWidth = width;
                if (metadata?.GetQuery("/logscrdesc/Height") is ushort height) canvasHeight = height;
            }
            catch { }

            var frames = new List<GifFrame>(decoder.Frames.Count);
            foreach (var raw in decoder.Frames)
            {
                // The defaults are a delay of 10 hundredths of a second and disposal 0, for frames
                // whose metadata is missing.
                int left = 0, top = 0, delay = 10, disposal = 0;
                try
                {
                    var metadata = (BitmapMetadata?)raw.Metadata;
                    if (metadata?.GetQuery("/imgdesc/Left") is ushort l) left = l;
                    if (metadata?.GetQuery("/imgdesc/Top") is ushort t) top = t;
                    if (metadata?.GetQuery("/grctlext/Delay") is ushort d) delay = d;
                    if (metadata?.GetQuery("/grctlext/Disposal") is byte disp) disposal = disp;
                }
                catch { }
                // The delay is in hundredths of a second, so a stored 0 or 1 becomes 10, which is
                // 100 ms after the multiplication below. A stored 5 stays 5, which is 50 ms.
                if (delay < 2) delay = 10; // browsers treat tiny delays as 100 ms

                // Converting to premultiplied BGRA lets ComposeFrame blend with plain integer
                // arithmetic at 4 bytes per pixel.
                var converted = new FormatConvertedBitmap(raw, PixelFormats.Pbgra32, null, 0);
                int stride = converted.PixelWidth * 4;
                var pixels = new byte[stride * converted.PixelHeight];
                converted.CopyPixels(pixels, stride, 0);

                frames.Add(new GifFrame(pixels, converted.PixelWidth, converted.PixelHeight, left, top, delay * 10, disposal));
                // The canvas grows to hold every frame. For example, a 100x100 header with a frame
                // at left 90 and width 20 gives a width of 110.
                canvasWidth = Math.Max(canvasWidth, left + raw.PixelWidth);
                canvasHeight = Math.Max(canvasHeight, top + raw.PixelHeight);
            }

            // A single-frame GIF is just a picture — skip the timing machinery.
            if (frames.Count == 1)
            {
                var only = frames[0];
                // A lone frame is shown at its own size, ignoring its offset and the header canvas
                // size.
                var still = BitmapSource.Create(only.Width, only.Height, 96, 96, PixelFormats.Pbgra32, null, only.Pixels, only.Width * 4);
                still.Freeze();
                return new Decoded(still, null, only.Width, only.Height);
            }
            return new Decoded(null, frames, canvasWidth, canvasHeight);
        }

        // Still picture: decode downsized when wider than the decode width.
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        image.StreamSource = new MemoryStream(bytes);
        // 0 means full-size decoding. The probe below reads only the header, through
        // DelayCreation, to decide whether to shrink. A 1920-wide photo with DecodeWidth 640
        // decodes at 640 wide, and since only the width is set, the height scales to keep the
        // aspect ratio. If the probe fails, the picture stays full size.
        image.DecodePixelWidth = 0;
        using (var probe = new MemoryStream(bytes))
        {
            try
            {
                var fullWidth = BitmapDecoder.Create(probe, BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None).Frames[0].PixelWidth;
                if (fullWidth > decodeWidth) image.DecodePixelWidth = decodeWidth;
            }
            catch { }
        }
        image.EndInit();
        image.Freeze();
        // After a downsized decode, PixelWidth is the reduced width, which in turn drives
        // measuring.
        return new Decoded(image, null, image.PixelWidth, image.PixelHeight);
    }

    /// <summary>
    /// Runs on the UI thread. If the width or height is zero, no canvas is built, and OnRender
    /// keeps drawing the placeholder.
    /// </summary>
    private void Apply(Decoded decoded)
    {
        _still = decoded.Still;
        _frames = decoded.Frames;
        _pixelWidth = decoded.Width;
        _pixelHeight = decoded.Height;

        if (_frames != null && _pixelWidth > 0 && _pixelHeight > 0)
        {
            _pixels = new byte[_pixelWidth * 4 * _pixelHeight];
            _canvas = new WriteableBitmap(_pixelWidth, _pixelHeight, 96, 96, PixelFormats.Pbgra32, null);
            // Frame 0 is composed right away so that something shows before the first tick.
            ComposeFrame(0);
            if (IsVisible) StartTimer();
        }
    }

    private void StartTimer()
    {
        if (_frames == null || _frames.Count < 2) return;
        // The timer is created once at Render priority and reused across reloads.
        _timer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(100),
        };
        // Removing the handler before adding it keeps repeated StartTimer calls from subscribing
        // twice, which would advance frames twice per tick.
        _timer.Tick -= Tick;
        _timer.Tick += Tick;
        // Resuming uses the delay of the frame currently on screen, so a hidden-then-shown
        // animation keeps its timing.
        _timer.Interval = TimeSpan.FromMilliseconds(_frames[_frameIndex].DelayMs);
        _timer.Start();
    }

    private void StopTimer() => _timer?.Stop();

    private void Tick(object? sender, EventArgs e)
    {
        if (_frames == null || _canvas == null) { StopTimer(); return; }
        // After the last frame the index wraps to 0, and ComposeFrame clears the canvas for the
        // new loop.
        int next = (_frameIndex + 1) % _frames.Count;
        ComposeFrame(next);
        // The new interval is how long the frame just composed stays on screen.
        _timer!.Interval = TimeSpan.FromMilliseconds(_frames[next].DelayMs);
        InvalidateVisual();
    }

    /// <summary>Composes <paramref name="index"/> onto the canvas honoring per-frame disposal.</summary>
    private void ComposeFrame(int index)
    {
        if (_frames == null || _pixels == null || _canvas == null) return;
        int stride = _pixelWidth * 4;

        // Each loop starts from a fully transparent canvas.
        if (index == 0)
        {
            Array.Clear(_pixels);
        }
        else
        {
            // _frameIndex still names the frame currently shown, because it is updated only at the
            // end. Its disposal therefore runs before the next frame is drawn.
            var previous = _frames[_frameIndex];
            switch (previous.Disposal)
            {
                // Mode 2 clears the previous frame's rectangle to transparent, mode 3 restores the
                // snapshot taken before that frame was drawn, and other codes leave the canvas as
                // it is.
                case 2: ClearRect(previous.Left, previous.Top, previous.Width, previous.Height); break; // restore to background
                case 3: if (_previous != null) Buffer.BlockCopy(_previous, 0, _pixels, 0, _pixels.Length); break; // restore saved
            }
        }

        var frame = _frames[index];
        // The snapshot is taken before drawing, so that the following frame can undo this one.
        if (frame.Disposal == 3) _previous = (byte[])_pixels.Clone();

        // The frame rectangle is clipped to the canvas, so offsets or sizes beyond the canvas
        // never index outside _pixels.
        int minX = Math.Max(0, frame.Left), minY = Math.Max(0, frame.Top);
        int maxX = Math.Min(_pixelWidth, frame.Left + frame.Width), maxY = Math.Min(_pixelHeight, frame.Top + frame.Height);
        int frameStride = frame.Width * 4;

        for (int y = minY; y < maxY; y++)
        {
            int dstRow = y * stride;
            int srcRow = (y - frame.Top) * frameStride;
            for (int x = minX; x < maxX; x++)
            {
                int src = srcRow + (x - frame.Left) * 4;
                byte a = frame.Pixels[src + 3];
                // Fully transparent pixels are skipped, so earlier frames show through them.
                if (a == 0) continue;
                int dst = dstRow + x * 4;
                if (a == 255)
                {
                    _pixels[dst] = frame.Pixels[src];
                    _pixels[dst + 1] = frame.Pixels[src + 1];
                    _pixels[dst + 2] = frame.Pixels[src + 2];
                    _pixels[dst + 3] = 255;
                }
                else
                {
                    // Premultiplied source-over: out = src + dst * (1 - a).
                    int inv = 255 - a;
                    // For example, a source channel of 100 with alpha 128 over a destination of
                    // 200 gives 100 + 200*127/255 = 100 + 99 = 199, using integer division.
                    _pixels[dst] = (byte)(frame.Pixels[src] + _pixels[dst] * inv / 255);
                    _pixels[dst + 1] = (byte)(frame.Pixels[src + 1] + _pixels[dst + 1] * inv / 255);
                    _pixels[dst + 2] = (byte)(frame.Pixels[src + 2] + _pixels[dst + 2] * inv / 255);
                    _pixels[dst + 3] = (byte)(a + _pixels[dst + 3] * inv / 255);
                }
            }
        }

        // The whole canvas is uploaded each time, not just the changed rectangle.
        _canvas.WritePixels(new Int32Rect(0, 0, _pixelWidth, _pixelHeight), _pixels, stride, 0);
        _frameIndex = index;
    }

    private void ClearRect(int left, int top, int width, int height)
    {
        if (_pixels == null) return;
        int stride = _pixelWidth * 4;
        int minX = Math.Max(0, left), minY = Math.Max(0, top);
        int maxX = Math.Min(_pixelWidth, left + width), maxY = Math.Min(_pixelHeight, top + height);
        // Rows outside the canvas are skipped by the loop bounds, and Math.Max keeps the count
        // from going negative when the clipped width is empty.
        for (int y = minY; y < maxY; y++) Array.Clear(_pixels, y * stride + minX * 4, Math.Max(0, (maxX - minX) * 4));
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Without an explicit MaxWidth or MaxHeight, the caps are 320 wide (or less if less space
        // is available) and 240 high.
        double maxWidth = double.IsInfinity(MaxWidth) ? Math.Min(availableSize.Width, 320) : MaxWidth;
        double maxHeight = double.IsInfinity(MaxHeight) ? 240 : MaxHeight;
        if (!double.IsInfinity(availableSize.Width)) maxWidth = Math.Min(maxWidth, availableSize.Width);

        // With an image loaded, preserve its aspect ratio, never upscale past its scaled pixel size.
        if (_pixelWidth <= 0 || _pixelHeight <= 0) return new Size(Math.Min(160, maxWidth), Math.Min(100, maxHeight));
        // Scale never exceeds 1, so images are shrunk to fit but never enlarged. For example,
        // 640x480 within 320x240 gives a scale of 0.5 and a size of 320x240, while 100x50 stays
        // 100x50.
        double scale = Math.Min(1d, Math.Min(maxWidth / _pixelWidth, maxHeight / _pixelHeight));
        // A non-finite ratio falls back to the natural pixel size.
        if (double.IsNaN(scale) || double.IsInfinity(scale)) scale = 1;
        return new Size(Math.Max(1, _pixelWidth * scale), Math.Max(1, _pixelHeight * scale));
    }

    /// <summary>
    /// The element takes all of its final size, and OnRender stretches the bitmap over RenderSize.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize) => finalSize;

    protected override void OnRender(DrawingContext dc)
    {
        var rect = new Rect(0, 0, RenderSize.Width, RenderSize.Height);
        if (rect.Width <= 0 || rect.Height <= 0) return;

        var radius = CornerRadius;
        // A still bitmap takes precedence over the animation canvas.
        var source = _still ?? _canvas;
        if (source == null)
        {
            dc.DrawRoundedRectangle(PlaceholderBrush, null, rect, radius, radius);
            // A failed load adds a faint diagonal cross over the placeholder.
            if (HasError)
            {
                var pen = new Pen(new SolidColorBrush(Color.FromArgb(90, 128, 128, 128)), 1);
                dc.DrawLine(pen, new Point(rect.Width * 0.3, rect.Height * 0.3), new Point(rect.Width * 0.7, rect.Height * 0.7));
                dc.DrawLine(pen, new Point(rect.Width * 0.7, rect.Height * 0.3), new Point(rect.Width * 0.3, rect.Height * 0.7));
            }
            return;
        }

        // High-quality scaling matters because pictures are usually drawn smaller than their
        // decoded size.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        // Fill stretches to the arranged rectangle, since MeasureOverride already keeps the aspect
        // ratio. Drawing through a rounded rectangle clips the corners.
        var brush = new ImageBrush(source) { Stretch = Stretch.Fill };
        dc.DrawRoundedRectangle(brush, null, rect, radius, radius);
    }
}
