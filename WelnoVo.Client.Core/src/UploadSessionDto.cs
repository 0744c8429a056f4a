/*
 * Immutable record pairing an upload id with chunk size and bytes received.
 */
namespace WelnoVo.Client.Core;

public sealed record UploadSessionDto(string UploadId, long ChunkSize, long ReceivedBytes);
