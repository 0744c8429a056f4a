using System.Text.Json;

namespace WelnoVo.Client.Core;

/// <summary>Serializer options shared with the server: camelCase, case-insensitive reading.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
