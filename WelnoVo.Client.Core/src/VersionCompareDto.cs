/*
 * A comparison holds a kind and two sides, each a version number with its lines.
 */
namespace WelnoVo.Client.Core;

public sealed record VersionCompareSide(int VersionNumber, List<string> Lines);

public sealed record VersionCompareDto(string Kind, VersionCompareSide A, VersionCompareSide B);
