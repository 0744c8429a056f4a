using System.IO;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;
using WelnoVo.Desktop.Services;
using WelnoVo.Desktop.ViewModels;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace WelnoVo.Desktop.Views.Dialogs;

public sealed record TemplateChoice(string DisplayName, string SuggestedName, string Extension, byte[]? BuiltInBytes, string? SourceFileId);

public sealed class BuiltInCard
{
    public required BuiltInTemplate Template { get; init; }
    public string DisplayName => Template.DisplayName;
    public string Description => Template.Description;
    /// <summary>
    /// A dummy file name is enough for the lookup, which only uses the extension.
    /// </summary>
    public string IconSource => FileSystemItem.FileIconImage("x." + Template.Extension);
}

public sealed class CustomCard
{
    public required FileDto Dto { get; init; }
    public string Name => Dto.Name;
    public string SizeLabel => Format.Size(Dto.Size);

    /// <summary>
    /// Compared case-insensitively with the dot removed; any unlisted extension gets the generic
    /// glyph.
    /// </summary>
    public string Icon => Path.GetExtension(Dto.Name).TrimStart('.').ToLowerInvariant() switch
    {
        "docx" or "doc" or "odt" => "\uE8A5",
        "xlsx" or "ods" or "xls" or "csv" => "\uE9D5",
        "pdf" => "\uE8A5",
        _ => "\uE7C3"
    };
}
