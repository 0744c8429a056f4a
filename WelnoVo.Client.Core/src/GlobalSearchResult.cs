/*
 * Groups search hits by kind; Messages stays null unless a list is passed.
 */
using System.Collections.Generic;

namespace WelnoVo.Client.Core;

public sealed record GlobalSearchResult(
    List<SearchResultDto> Names,
    List<GlobalSearchContentHit> Contents,
    List<GlobalSearchTaskHit> Tasks,
    List<GlobalSearchMessageHit> Messages = null!);
