/*
 * Keeps a shared snapshot of the copied or cut entries as folder flag, id and name, plus whether
 * the operation is a cut.
 */
using System.Collections.Generic;
using System.Linq;
using WelnoVo.Desktop.ViewModels;

namespace WelnoVo.Desktop.Views;

/// <summary>
/// Presse-papiers interne du module Fichiers.
/// </summary>
internal static class FilesClipboard
{
    public static bool IsCut { get; set; }
    public static List<(bool IsFolder, string Id, string Name)> Items { get; } = new();

    public static bool HasItems => Items.Count > 0;

    public static void Set(IEnumerable<FileSystemItem> items, bool cut)
    {
        // Replaces rather than appends.
        Items.Clear();
        Items.AddRange(items.Select(i => (i.IsFolder, i.Id, i.Name)));
        IsCut = cut;
    }

    public static void Clear()
    {
        // IsCut keeps its last value.
        Items.Clear();
    }
}
