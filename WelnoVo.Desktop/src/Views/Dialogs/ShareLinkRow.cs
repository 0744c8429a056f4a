using System.Windows;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>Vue VM-friendly d'un lien (le DTO a des DateTimeOffset / bool — pour le binding direct c'est ok, mais
/// on veut aussi l'URL absolue et un libellé d'état). On ne duplique pas le DTO : on lit dedans.</summary>
public sealed class ShareLinkRow
{
    public required ShareLinkDto Dto { get; init; }
    public string Url => Dto.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? Dto.Url : App.Api.BaseUrl.TrimEnd('/') + Dto.Url;
    public bool IsActive => Dto.IsActive;
    public double Opacity => IsActive ? 1.0 : 0.55;
    /// <summary>
    /// Order sets precedence: revocation beats expiry, which beats the download cap, so a revoked
    /// and expired link shows "Révoqué".
    /// </summary>
    public string Status => Dto.RevokedAt is not null ? "Révoqué"
        : Dto.ExpiresAt is { } exp && exp <= DateTimeOffset.Now ? "Expiré"
        : Dto.MaxDownloads is { } max && Dto.Downloads >= max ? "Maximum atteint"
        : "Actif";
    public string Meta
    {
        get
        {
            var bits = new List<string> { Status };
            if (Dto.HasPassword) bits.Add("mot de passe");
            bits.Add(Dto.ExpiresAt is { } e ? $"expire le {Format.Date(e)}" : "sans expiration");
            // Zero and one download stay singular; with a cap of 10 and 3 downloads this reads "3
            // téléchargements / 10".
            bits.Add($"{Dto.Downloads} téléchargement{(Dto.Downloads > 1 ? "s" : "")}{(Dto.MaxDownloads is { } max ? $" / {max}" : "")}");
            bits.Add($"créé par {Dto.CreatedByName ?? "?"} le {Format.Date(Dto.CreatedAt)}");
            return string.Join(" · ", bits);
        }
    }
}
