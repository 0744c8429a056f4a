using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>
/// Feuille modale « comparaison entre deux versions » : vue uni-diff de
/// <c>VersionCompareDto.A</c> vers <c>.B</c>. Volontairement en code-behind
/// pur, sans XAML.
/// </summary>
public sealed class DiffWindow : Window
{
    /// <summary>
    /// Changes appear in the order produced by BuildDiff: lines removed from A come before lines
    /// added in B when the LCS allows either order.
    /// </summary>
    public DiffWindow(string fileName, VersionCompareDto cmp)
    {
        Title = $"Comparaison v{cmp.A.VersionNumber} → v{cmp.B.VersionNumber} — {fileName}";
        Width = 760;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Style de fenêtre de l'application s'il existe (sinon chrome de l'OS).
        if (Application.Current.MainWindow?.TryFindResource("AppWindow") is Style appWindow)
            Style = appWindow;
        SetResourceReference(BackgroundProperty, "WindowBrush");

        var mono = Application.Current.TryFindResource("MonoFont") as FontFamily
                   ?? new FontFamily("Consolas, Courier New, monospace");

        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(new TextBlock
        {
            Text = fileName,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"Version {cmp.A.VersionNumber} comparée à la version {cmp.B.VersionNumber}",
            FontSize = 12,
            Foreground = Res("TextSecondaryBrush", Brushes.Gray),
            Margin = new Thickness(0, 2, 0, 10),
        });
        var divider = new Border { Height = 1, Margin = new Thickness(0, 0, 0, 10), SnapsToDevicePixels = true };
        divider.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
        stack.Children.Add(divider);

        // An empty result only happens when both truncated sides are empty; identical non-empty
        // files still produce ' ' lines.
        var ops = BuildDiff(cmp.A.Lines, cmp.B.Lines);
        if (ops.Count == 0)
            stack.Children.Add(new TextBlock
            {
                Text = "Les deux versions sont identiques.",
                Foreground = (Brush)Res("TextSecondaryBrush", Brushes.Gray),
            });
        foreach (var (op, text) in ops)
        {
            // The removal prefix is a minus sign character, not a hyphen; every prefix is two
            // characters wide, so lines stay aligned in the monospace font.
            var (bg, fg, prefix) = op switch
            {
                '+' => (Res("SuccessSoftBrush", Brushes.Transparent), Res("SuccessBrush", Brushes.Green), "+ "),
                '-' => (Res("DangerSoftBrush", Brushes.Transparent), Res("DangerBrush", Brushes.Red), "− "),
                _ => ((Brush)Brushes.Transparent, (Brush)Res("TextSecondaryBrush", Brushes.Gray), "  "),
            };
            stack.Children.Add(new Border
            {
                Background = bg,
                Padding = new Thickness(8, 1, 8, 1),
                Child = new TextBlock
                {
                    Text = prefix + text,
                    Foreground = fg,
                    FontFamily = mono,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                },
            });
        }

        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = stack,
        };
    }

    /// <summary>Trouve une ressource par clé, avec repli sûr.</summary>
    private static Brush Res(string key, Brush fallback)
        => Application.Current.TryFindResource(key) as Brush ?? fallback;

    /// <summary>Longueur max. de chaque côté du LCS (évite le pic mémoire sur les gros fichiers).</summary>
    private const int MaxLines = 4000;
    /// <summary>Lignes de contexte conservées de chaque côté des regroupements de ±.</summary>
    private const int Context = 3;

    /// <summary>
    /// LCS (Longest Common Subsequence, en O(n·m)) transformé en séquence d'opérations
    /// ' ' (commun) / '-' (retiré de A) / '+' (ajouté dans B), puis les longues plages
    /// communes sont réduites à <see cref="Context"/> lignes de chaque côté des ajouts/suppressions.
    /// </summary>
    private static List<(char Op, string Text)> BuildDiff(List<string> a, List<string> b)
    {
        // Only the first MaxLines lines of each side are compared, so anything past line 4000
        // never shows in the diff. The dp table is (n+1)·(m+1) ints, about 16 million cells at the
        // cap.
        var la = a.Count > MaxLines ? a.GetRange(0, MaxLines) : a;
        var lb = b.Count > MaxLines ? b.GetRange(0, MaxLines) : b;
        int n = la.Count, m = lb.Count;
        var dp = new int[n + 1, m + 1];
        // Filled from the end backwards, so dp[i, j] is the LCS length of la[i..] and lb[j..]; the
        // extra row and column stay zero as base cases.
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                dp[i, j] = la[i] == lb[j] ? dp[i + 1, j + 1] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);

        var ops = new List<(char Op, string Text)>();
        int x = 0, y = 0;
        while (x < n && y < m)
        {
            // Ties prefer '-', so in a replaced block the old lines are listed before the new
            // ones.
            if (la[x] == lb[y]) { ops.Add((' ', la[x])); x++; y++; }
            else if (dp[x + 1, y] >= dp[x, y + 1]) { ops.Add(('-', la[x])); x++; }
            else { ops.Add(('+', lb[y])); y++; }
        }
        while (x < n) ops.Add(('-', la[x++]));
        while (y < m) ops.Add(('+', lb[y++]));

        return Collapse(ops);
    }

    // Conserve `Context` lignes de chaque côté d'une suite de changements ;
    // le reste d'une longue suite de lignes communes est résumé.
    private static List<(char Op, string Text)> Collapse(List<(char Op, string Text)> ops)
    {
        var result = new List<(char Op, string Text)>();
        int i = 0;
        while (i < ops.Count)
        {
            if (ops[i].Op != ' ') { result.Add(ops[i]); i++; continue; }
            int j = i; while (j < ops.Count && ops[j].Op == ' ') j++;
            int count = j - i;
            // A run of up to 2·Context (6) lines is kept whole, because a summary line would hide
            // almost nothing. For a run of 10, lines 1–3 and 8–10 are kept and "4 lignes
            // inchangées" replaces the rest.
            if (count <= Context * 2)
            {
                for (int k = i; k < j; k++) result.Add(ops[k]);
            }
            else
            {
                for (int k = i; k < i + Context; k++) result.Add(ops[k]);
                // The summary is tagged ' ', so the display treats it like a common line.
                result.Add((' ', $"… ({count - Context * 2} lignes inchangées) …"));
                for (int k = j - Context; k < j; k++) result.Add(ops[k]);
            }
            i = j;
        }
        return result;
    }
}
