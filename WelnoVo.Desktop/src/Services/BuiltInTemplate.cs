/*
 * Record describing a built-in template, with a callback that builds its file bytes.
 */
using System.IO.Compression;

namespace WelnoVo.Desktop.Services;

public sealed record BuiltInTemplate(
    string Key,
    string DisplayName,
    string Description,
    string Extension,
    string SuggestedName,
    Func<byte[]> Build);
