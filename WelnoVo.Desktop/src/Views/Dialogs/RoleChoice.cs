/*
 * A checkable, observable choice with an id, name and color, whose Brush parses the Color text
 * into a WPF brush and falls back to gray when the text cannot be parsed.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelnoVo.Desktop.Views.Dialogs;

public sealed partial class RoleChoice : ObservableObject
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Color { get; init; } = "#6c7ff2";
    [ObservableProperty] private bool _isChecked;

    public Brush Brush
    {
        get
        {
            try
            {
                return (Brush)new BrushConverter().ConvertFromString(Color)!;
            }
            catch
            {
                return Brushes.Gray;
            }
        }
    }
}
