namespace WelnoVo.Desktop.Services;

/// <summary>
/// Marque des entrées injectées à distance (prise en main) : la valeur accompagne chaque message
/// souris injecté (GetMessageExtraInfo), ce qui les distingue de la vraie souris.
/// </summary>
public static class RemoteInputInjector
{
    public static readonly nint InjectedSignature = unchecked((nint)0x574C4E56); // « WLNV »
}
