/*
 * Declares positional records for Jarvis writing and search: a write request with job id and mode,
 * results carrying usage and US dollar cost, job status, and references.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;

namespace WelnoVo.Client.Core;

public sealed record JarvisWriteRequest(string JobId, string Mode,
    string? Instruction, string? Text, string? Context);

public sealed record JarvisWriteResult(string Text, JarvisUsage? Usage, double CostUsd);
public sealed record JarvisJob(string? Text, bool Done, string? Error);

/// <summary>
/// ChannelId defaults to null, so callers may omit it when constructing a reference.
/// </summary>
public sealed record JarvisRef(string Kind, string Id, string? Title, string? ChannelId = null);

public sealed record JarvisSearchResult(string Answer, List<JarvisRef> Refs, JarvisUsage? Usage, double CostUsd);
