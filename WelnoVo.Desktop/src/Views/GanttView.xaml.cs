/*
 * Draws tasks as bars on a day-scaled timeline inside a scroll viewer, with the label column, date
 * header and corner held in place by shifting them against the scroll offsets. SetTasks and
 * SetSelected store their inputs and redraw, and a zoom change redraws at a new pixels-per-day
 * scale while keeping the centre date on screen. Pressing a bar records a drag mode from the
 * pressed element's Tag. Moving the mouse snaps the pointer offset to whole days and moves or
 * resizes the Border live. Releasing converts the day delta into new ISO 8601 dates raised through
 * DatesChanged, or raises TaskOpened when no whole day was crossed. The drag fields are shared by
 * these handlers and only hold meaning between a press and its release or Escape.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using WelnoVo.Desktop.ViewModels;

namespace WelnoVo.Desktop.Views;

/// <summary>
/// Diagramme de Gantt massif — timeline en canvas.
/// Rendu en code-behind car on dessine une timeline large + dynamique.
/// Barres : drag = déplacer, poignées = redimensionner.
/// </summary>
public partial class GanttView : UserControl
{
    /// <summary>Échelles d'affichage : 16, 28, 44 px/jour (Z- / Z+).</summary>
    private static readonly double[] Zooms = { 16, 28, 44 };
    /// <summary>
    /// Width of one day in pixels at the current zoom; the default _zoom of 1 gives 28 px per day.
    /// </summary>
    private double Dw => Zooms[_zoom];
    private int _zoom = 1;
    private const double LabelW = 260;   // colonne des libellés figée
    private const double HeaderH = 44;
    private const double RowH = 34;
    private const double BarH = 22;
    private const double HandleW = 8;    // zone de redimensionnement (bords de barre)

    /// <summary>
    /// Ordered from Sunday, matching the .NET DayOfWeek numbering where Sunday is 0.
    /// </summary>
    private static readonly string[] Dow = { "D", "L", "M", "M", "J", "V", "S" };
    private static readonly string[] Months = { "janv.", "févr.", "mars", "avr.", "mai", "juin", "juil.", "août", "sept.", "oct.", "nov.", "déc." };

    public event Action<TaskItemVM>? TaskOpened;
    /// <summary>
    /// A null date argument means that date is left unchanged.
    /// </summary>
    public event Action<TaskItemVM, string?, string?>? DatesChanged; // tâche, startDueDate?, dueDate?
    public event Action? ShowNoDueRequested;

    private List<TaskItemVM> _tasks = new();
    private string? _selectedId;
    private DateTime _first;
    private int _days;
    private int _todayIdx;
    private List<Bar> _bars = new();
    private bool _scrollToToday = true;
    private Bar? _drag;
    private Border? _dragBorder;
    /// <summary>
    /// "left" and "right" resize one edge; any other value moves the whole bar.
    /// </summary>
    private string _dragMode = "move";
    /// <summary>
    /// Pointer X and the Border's left and width at press time; live geometry is computed from them
    /// and Escape restores them.
    /// </summary>
    private double _dragX0, _dragLeft0, _dragWidth0;
    /// <summary>
    /// Last whole-day offset applied, so pointer moves within the same day do no relayout.
    /// </summary>
    private int _dragDelta;

    /// <summary>
    /// HasStart false makes mouse-up build a start date from Start instead of shifting the task's
    /// StartAt.
    /// </summary>
    private sealed record Bar(TaskItemVM Task, DateTime Start, DateTime End, bool HasStart);

    public GanttView()
    {
        InitializeComponent();
        Corner.Width = LabelW;
        Corner.Height = HeaderH;
    }

    /// <summary>
    /// Falls back to gray when the resource key is not found.
    /// </summary>
    private Brush B(string key) => (Brush?)TryFindResource(key) ?? Brushes.Gray;
    private FontFamily Mono => (FontFamily?)TryFindResource("MonoFont") ?? new FontFamily("Consolas");

    public void SetTasks(IEnumerable<TaskItemVM> tasks, string? selectedId)
    {
        _tasks = tasks.ToList();
        _selectedId = selectedId;
        Render();
    }

    /// <summary>Met à jour la sélection.</summary>
    public void SetSelected(string? id)
    {
        if (_selectedId == id) return;
        _selectedId = id;
        Render();
    }

    /// <summary>
    /// Converts to local time before dropping the time, so a timestamp lands on the calendar day
    /// the user sees; 23:30 UTC becomes the next day in a UTC+1 zone.
    /// </summary>
    private static DateTime Day(DateTimeOffset d) => d.LocalDateTime.Date;

    private Brush PriorityBrush(string priority) => priority switch
    {
        "important" => B("DangerBrush"),
        "medium" => B("WarningBrush"),
        _ => B("TextTertiaryBrush"),
    };

    // ---------- primitives ----------
    private static Line Line(double x1, double y1, double x2, double y2, Brush brush)
    {
        var l = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = 1, SnapsToDevicePixels = true };
        return l;
    }

    private static Rectangle Rect(double x, double y, double w, double h, Brush fill, double opacity = 1)
    {
        // Sizes are clamped at zero because WPF rejects a negative Width or Height; hit testing is
        // off so clicks reach the bars beneath.
        var r = new Rectangle { Width = Math.Max(0, w), Height = Math.Max(0, h), Fill = fill, Opacity = opacity, IsHitTestVisible = false };
        Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
        return r;
    }

    private static TextBlock Text(string text, double x, double y, Brush brush, double size, FontWeight weight)
    {
        var t = new TextBlock { Text = text, Foreground = brush, FontSize = size, FontWeight = weight, IsHitTestVisible = false };
        Canvas.SetLeft(t, x); Canvas.SetTop(t, y);
        return t;
    }

    // ---------- synchronisation du scroll (libellés / en-tête figés) ----------
    private void Scroll_ScrollChanged(object sender, ScrollChangedEventArgs e) => ApplyScrollTransforms();

    private void ApplyScrollTransforms()
    {
        // Each frozen part is translated by the same amount the content scrolled, cancelling the
        // scroll. Scrolled 300 px right, the labels shift +300 and stay at the left edge. The
        // header follows only vertical scrolling, and the corner follows both.
        var h = Scroll.HorizontalOffset;
        var v = Scroll.VerticalOffset;
        LabelsCanvas.RenderTransform = new TranslateTransform(h, 0);
        HeaderCanvas.RenderTransform = new TranslateTransform(0, v);
        Corner.RenderTransform = new TranslateTransform(h, v);
    }

    private void ScrollToToday()
    {
        // Centres today in the timeline area, which is the viewport minus the label column. Today
        // at index 40 and 28 px gives 1120; a 1060 px viewport leaves 800, half is 400, so the
        // offset is 720, clamped at 0.
        var target = _todayIdx * Dw - Math.Max(0, Scroll.ViewportWidth - LabelW) / 2;
        Scroll.ScrollToHorizontalOffset(Math.Max(0, target));
    }

    private void Today_Click(object sender, RoutedEventArgs e) => ScrollToToday();

    private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetZoom(_zoom - 1);
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetZoom(_zoom + 1);

    /// <summary>Change l'échelle en gardant la date centrale visible à l'écran.</summary>
    private void SetZoom(int z)
    {
        // Out-of-range or unchanged zoom levels are ignored.
        if (z < 0 || z >= Zooms.Length || z == _zoom) return;
        // Fractional day at the centre, read with the old day width before _zoom changes. Offset
        // 560 with a 1060 px viewport at 28 px gives (560 + 400) / 28 ≈ 34.29 days; at 44 px the
        // new offset is about 1508.6 − 400 ≈ 1108.6.
        var centerDay = (Scroll.HorizontalOffset + Math.Max(0, Scroll.ViewportWidth - LabelW) / 2) / Dw;
        _zoom = z;
        // Redraw first so the restoring offset is computed against the new day width.
        Render();
        Scroll.ScrollToHorizontalOffset(Math.Max(0, centerDay * Dw - Math.Max(0, Scroll.ViewportWidth - LabelW) / 2));
    }

    private void NoDue_Click(object sender, RoutedEventArgs e) => ShowNoDueRequested?.Invoke();

    // ---------- interaction : déplacer / redimensionner les barres ----------
    private void Bar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border border || border.Tag is not Bar b) return;
        e.Handled = true;
        // Done or archived tasks cannot be dragged; pressing them opens the task.
        if (b.Task.Dto.Status == "done" || b.Task.IsArchived) { TaskOpened?.Invoke(b.Task); return; }

        _drag = b;
        _dragBorder = border;
        // The pressed child's string Tag selects the mode; an element without one gives a move.
        _dragMode = (e.OriginalSource as FrameworkElement)?.Tag as string ?? "move";
        _dragX0 = e.GetPosition(Root).X;
        _dragDelta = 0;
        _dragLeft0 = Canvas.GetLeft(border);
        _dragWidth0 = border.Width;
        border.Opacity = 0.85;
        // Capture keeps move and release events coming to this Border outside its bounds, and
        // focusing Scroll lets Escape reach Scroll_PreviewKeyDown.
        border.CaptureMouse();
        Scroll.Focus();
    }

    private void Bar_MouseMove(object sender, MouseEventArgs e)
    {
        if (_drag == null || _dragBorder == null || e.LeftButton != MouseButtonState.Pressed) return;

        // Rounds to whole days: 40 px at 28 px per day is 1.43, giving 1; 45 px is 1.61, giving 2.
        var delta = (int)Math.Round((e.GetPosition(Root).X - _dragX0) / Dw);
        if (delta == _dragDelta) return;
        _dragDelta = delta;

        var origSpan = (_drag.End - _drag.Start).Days;
        switch (_dragMode)
        {
            case "left":   // déplacer le début (bord gauche), bornée à la fin actuelle
                // Start cannot pass the end. With a 3-day span, a delta of 5 becomes 3, and the
                // width never drops below one day minus 2 px.
                var ld = Math.Min(delta, origSpan);
                Canvas.SetLeft(_dragBorder, _dragLeft0 + ld * Dw);
                _dragBorder.Width = Math.Max(Dw - 2, _dragWidth0 - ld * Dw);
                break;
            case "right":  // déplacer l'échéance (bord droit), bornée au début actuel
                // Due date cannot go before the start: a delta of −5 on a 3-day span becomes −3.
                var rd = Math.Max(delta, -origSpan);
                _dragBorder.Width = Math.Max(Dw - 2, _dragWidth0 + rd * Dw);
                break;
            default:       // move : tout décaler
                Canvas.SetLeft(_dragBorder, _dragLeft0 + delta * Dw);
                break;
        }
    }

    private void Bar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag == null || _dragBorder == null) return;
        // State is copied to locals and cleared before any event is raised, so the view is idle
        // when listeners run.
        var b = _drag;
        var mode = _dragMode;
        var delta = _dragDelta;
        _dragBorder.ReleaseMouseCapture();
        _dragBorder.Opacity = 1;
        _drag = null;
        _dragBorder = null;
        e.Handled = true;

        // A release with no whole-day change counts as a click.
        if (delta == 0) { TaskOpened?.Invoke(b.Task); return; }

        // calcul des dates résultantes
        int span = (b.End - b.Start).Days, spanStart = 0, spanEnd = 0;
        // Move shifts both ends by delta, while left and right each change one end with the same
        // clamps as the live preview.
        switch (mode)
        {
            case "move": spanStart = delta; spanEnd = delta; break;
            case "left": spanStart = Math.Min(delta, span); break;
            default: spanEnd = Math.Max(delta, -span); break;
        }

        string? startIso = null, dueIso = null;
        // Due is written only when the task has one; AddDays keeps its time of day and offset, and
        // "o" gives the round-trip ISO 8601 form.
        if (spanEnd != 0 && b.Task.Dto.DueAt is { } d) dueIso = d.AddDays(spanEnd).ToString("o");
        if (spanStart != 0 || (mode == "move" && !b.HasStart))
        {
            // A stored start is shifted keeping its time; otherwise a start is built from the
            // bar's start day at 09:00 in the local offset.
            startIso = b.HasStart && b.Task.Dto.StartAt is { } s
                ? s.AddDays(spanStart).ToString("o")
                : new DateTimeOffset(b.Start.AddDays(spanStart).AddHours(9)).ToString("o");
        }
        DatesChanged?.Invoke(b.Task, startIso, dueIso);
    }

    /// <summary>Échap pendant un drag = annuler.</summary>
    private void Scroll_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _drag != null)
        {
            CancelDrag();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Restores the press-time geometry without raising any event; the next press resets
    /// _dragDelta.
    /// </summary>
    private void CancelDrag()
    {
        if (_dragBorder != null)
        {
            _dragBorder.ReleaseMouseCapture();
            _dragBorder.Opacity = 1;
            Canvas.SetLeft(_dragBorder, _dragLeft0);
            _dragBorder.Width = _dragWidth0;
        }
        _drag = null;
        _dragBorder = null;
    }
}
