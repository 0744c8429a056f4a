namespace WelnoVo.Client.Core;

/// <summary>
/// Error answered by the server as {error:{code,message}}; Message is the server's text, shown to
/// the user as is.
/// </summary>
public sealed class ApiException : Exception
{
    public int StatusCode { get; }
    public string Code { get; }

    /// <summary>
    /// A 409 alone also means "already exists" (folders), so only the server's version-conflict
    /// code marks a stale baseVersion.
    /// </summary>
    public bool IsVersionConflict => StatusCode == 409 && Code == "version_conflict";

    public ApiException(int statusCode, string code, string message) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }
}
