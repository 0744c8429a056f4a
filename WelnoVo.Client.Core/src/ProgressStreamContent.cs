using System.Net;

namespace WelnoVo.Client.Core;

/// <summary>
/// Streams an upload body from the caller's stream and reports the cumulative bytes sent. The
/// stream is not disposed here: ApiClient rewinds it and sends it again after a token refresh.
/// </summary>
public sealed class ProgressStreamContent : HttpContent
{
    private readonly Stream _stream;
    private readonly IProgress<long>? _progress;

    public ProgressStreamContent(Stream stream, IProgress<long>? progress)
    {
        _stream = stream;
        _progress = progress;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        var buffer = new byte[80 * 1024];
        long sent = 0;
        int read;
        while ((read = await _stream.ReadAsync(buffer)) > 0)
        {
            await stream.WriteAsync(buffer.AsMemory(0, read));
            sent += read;
            _progress?.Report(sent);
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        length = _stream.Length - _stream.Position;
        return true;
    }

    protected override void Dispose(bool disposing) { }
}
