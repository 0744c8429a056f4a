namespace WelnoVo.Desktop.ViewModels;

/// <summary>Glyphes de la police d'icônes (Segoe MDL2 / Fluent) partagés par les vues.</summary>
public static class Glyph
{
    public const string Refresh = "\uE72C";
}
