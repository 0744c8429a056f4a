/*
 * Rebuilds the whole timeline from scratch on each call. It turns the dated tasks into a sorted
 * list of bars, derives the visible day range from them and stores it in `_first`, `_days` and
 * `_todayIdx`, then draws the day grid, the bars, the label column and the header on four separate
 * canvases. Each bar's `Tag` holds its `Bar`, and its edges are tagged "left" and "right" for the
 * mouse handlers attached here. Last, it updates the footer and zoom buttons and may queue a
 * one-time scroll to today.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelnoVo.Desktop.ViewModels;

namespace WelnoVo.Desktop.Views;

/// <summary>Dessin de la chronologie : grille des jours, en-tête, libellés figés et barres.</summary>
public partial class GanttView
{
    private void Render()
    {
        // Every canvas is emptied first; otherwise each render would pile new shapes on top of the
        // previous ones.
        GridCanvas.Children.Clear();
        BarsCanvas.Children.Clear();
        LabelsCanvas.Children.Clear();
        HeaderCanvas.Children.Clear();

        // Une barre par tâche datée : du début (s'il précède l'échéance) jusqu'à l'échéance.
        var today = DateTime.Today;
        // Only tasks with a due date get a bar. A start date is kept only if its day is not after
        // the due day; otherwise the bar collapses to the due day with `hasStart` false. For
        // example, start on the 12th and due on the 10th gives a one-day bar on the 10th. The sort
        // order decides each bar's row.
        _bars = _tasks.Where(t => t.HasDue).Select(t =>
        {
            var end = Day(t.Dto.DueAt!.Value);
            var hasStart = t.HasStart && Day(t.Dto.StartAt!.Value) <= end;
            return new Bar(t, hasStart ? Day(t.Dto.StartAt!.Value) : end, end, hasStart);
        }).OrderBy(b => b.Start).ThenBy(b => b.End).ToList();

        // Plage affichée : une semaine avant le plus ancien début, trois après la dernière échéance.
        var from = _bars.Select(b => b.Start).Append(today).Min().AddDays(-7);
        // Today is appended to both sequences, so the range always contains today, even with no
        // bars. With no bars, `from` is today minus 7 days and `to` is today plus 21 days, so
        // `_days` is 29 and `_todayIdx` is 7.
        var to = _bars.Select(b => b.End).Append(today).Max().AddDays(21);
        _first = from;
        // The +1 makes the range inclusive of both end days.
        _days = (to - from).Days + 1;
        _todayIdx = (today - from).Days;

        var width = LabelW + _days * Dw;
        // At least one row of height is kept so the empty chart still has a body.
        var height = HeaderH + Math.Max(1, _bars.Count) * RowH;
        Root.Width = width;
        Root.Height = height;
        foreach (var c in new[] { GridCanvas, BarsCanvas, LabelsCanvas, HeaderCanvas })
        {
            c.Width = width;
            c.Height = height;
        }

        var line = B("BorderBrush");
        var ink = B("TextPrimaryBrush");
        var muted = B("TextTertiaryBrush");

        // Colonnes des jours : week-ends grisés, aujourd'hui mis en avant.
        for (var i = 0; i < _days; i++)
        {
            var x = LabelW + i * Dw;
            var date = _first.AddDays(i);
            // Shapes added later draw on top. The weekend shading goes first, the translucent
            // today highlight at opacity 0.12 goes over it, and the day separator line goes last.
            if (date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
                GridCanvas.Children.Add(Rect(x, HeaderH, Dw, height - HeaderH, B("SurfaceAltBrush")));
            if (i == _todayIdx)
                GridCanvas.Children.Add(Rect(x, HeaderH, Dw, height - HeaderH, B("AccentBrush"), 0.12));
            GridCanvas.Children.Add(Line(x, HeaderH, x, height, line));
        }
        // Using `<=` draws one more line than there are rows, so each row is closed top and
        // bottom.
        for (var r = 0; r <= _bars.Count; r++)
            GridCanvas.Children.Add(Line(LabelW, HeaderH + r * RowH, width, HeaderH + r * RowH, line));

        // Barres (Tag = la barre ; poignées gauche et droite pour redimensionner).
        for (var r = 0; r < _bars.Count; r++)
        {
            var b = _bars[r];
            var selected = b.Task.Id == _selectedId;
            var startIdx = (b.Start - _first).Days;
            // The span counts both end days, so a same-day bar spans 1 column. Its width is then
            // `Dw - 2`, and `Math.Max` never lets it go below that.
            var span = (b.End - b.Start).Days + 1;
            var border = new Border
            {
                Width = Math.Max(Dw - 2, span * Dw - 2),
                Height = BarH,
                CornerRadius = new CornerRadius(4),
                Background = PriorityBrush(b.Task.Dto.Priority),
                BorderBrush = ink,
                BorderThickness = new Thickness(selected ? 2 : 0),
                Opacity = b.Task.Dto.Status == "done" ? 0.5 : 1,
                Cursor = Cursors.SizeAll,
                Tag = b,
                ToolTip = $"{b.Task.Title} · {b.Start:dd/MM} → {b.End:dd/MM}",
            };
            var inner = new Grid();
            inner.Children.Add(new TextBlock
            {
                Text = b.Task.Title, Foreground = Brushes.White, FontSize = 11, Margin = new Thickness(HandleW, 0, HandleW, 0),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false,
            });
            // Two transparent strips, `HandleW` wide, sit at the edges of the bar. A transparent
            // background still receives clicks, and the title ignores hit tests, so presses land
            // on either a handle or the bar itself. The title's margin keeps its text clear of
            // both handles.
            foreach (var (tag, align) in new[] { ("left", HorizontalAlignment.Left), ("right", HorizontalAlignment.Right) })
                inner.Children.Add(new Border
                {
                    Width = HandleW, Tag = tag, HorizontalAlignment = align, Background = Brushes.Transparent, Cursor = Cursors.SizeWE,
                });
            border.Child = inner;
            border.MouseLeftButtonDown += Bar_MouseLeftButtonDown;
            border.MouseMove += Bar_MouseMove;
            border.MouseLeftButtonUp += Bar_MouseLeftButtonUp;
            // The +1 offset and the -2 width leave a one-pixel gap on each side of the day
            // columns. The top offset centres the bar vertically in its row.
            Canvas.SetLeft(border, LabelW + startIdx * Dw + 1);
            Canvas.SetTop(border, HeaderH + r * RowH + (RowH - BarH) / 2);
            BarsCanvas.Children.Add(border);
        }

        // Colonne des libellés (figée à gauche) : un clic ouvre la tâche.
        LabelsCanvas.Children.Add(Rect(0, 0, LabelW, height, B("SurfaceBrush")));
        LabelsCanvas.Children.Add(Line(LabelW, 0, LabelW, height, line));
        for (var r = 0; r < _bars.Count; r++)
        {
            var task = _bars[r].Task;
            var y = HeaderH + r * RowH;
            var row = new Border
            {
                Width = LabelW, Height = RowH, Cursor = Cursors.Hand,
                Background = task.Id == _selectedId ? B("SoftCloudBrush") : Brushes.Transparent,
            };
            // `task` is declared inside the loop body, so each row's handler raises `TaskOpened`
            // with its own task.
            row.MouseLeftButtonUp += (_, _) => TaskOpened?.Invoke(task);
            Canvas.SetTop(row, y);
            LabelsCanvas.Children.Add(row);
            var dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = PriorityBrush(task.Dto.Priority), IsHitTestVisible = false };
            Canvas.SetLeft(dot, 12);
            Canvas.SetTop(dot, y + (RowH - 8) / 2);
            LabelsCanvas.Children.Add(dot);
            var label = Text(task.Title, 28, y + 8, ink, 12, task.Id == _selectedId ? FontWeights.SemiBold : FontWeights.Normal);
            label.Width = LabelW - 36;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            LabelsCanvas.Children.Add(label);
        }

        // En-tête figé : mois puis jours.
        HeaderCanvas.Children.Add(Rect(0, 0, width, HeaderH, B("SurfaceBrush")));
        HeaderCanvas.Children.Add(Line(0, HeaderH, width, HeaderH, line));
        for (var i = 0; i < _days; i++)
        {
            var date = _first.AddDays(i);
            var x = LabelW + i * Dw;
            // The month label appears on the first column and on every 1st of the month. `Months`
            // is indexed from 0, hence `Month - 1`.
            if (i == 0 || date.Day == 1)
                HeaderCanvas.Children.Add(Text($"{Months[date.Month - 1]} {date.Year}", x + 4, 4, ink, 11, FontWeights.SemiBold));
            // The weekday prefix is shown only when columns are at least 28 wide. `Dow` is indexed
            // by `DayOfWeek`, where Sunday is 0.
            var dayText = Dw >= 28 ? $"{Dow[(int)date.DayOfWeek]} {date.Day}" : date.Day.ToString();
            var day = Text(dayText, x + 2, 24, i == _todayIdx ? B("AccentBrush") : muted, 10,
                i == _todayIdx ? FontWeights.Bold : FontWeights.Normal);
            day.FontFamily = Mono;
            HeaderCanvas.Children.Add(day);
        }

        // Pied : tâches sans échéance, absentes du diagramme.
        var noDue = _tasks.Count(t => !t.HasDue);
        FootLabel.Text = noDue == 0 ? $"{_bars.Count} tâche(s) planifiée(s)"
            : $"{_bars.Count} tâche(s) planifiée(s) · {noDue} sans échéance (non affichées)";
        NoDueButton.Visibility = noDue > 0 ? Visibility.Visible : Visibility.Collapsed;
        ZoomOut.IsEnabled = _zoom > 0;
        ZoomIn.IsEnabled = _zoom < Zooms.Length - 1;

        ApplyScrollTransforms();
        if (_scrollToToday)
        {
            // The flag is cleared before queuing, so the scroll happens once. `Loaded` priority
            // runs after layout has measured the visible width.
            _scrollToToday = false;
            // Après la mise en page, quand la largeur visible est connue.
            Dispatcher.BeginInvoke(ScrollToToday, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
