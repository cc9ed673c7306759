/*
 * Immutable records describe a manga plan as nested data. A plan holds its cast and pages, each
 * page holds panels, and each panel holds its prompts and balloons.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MangaPanelGeneratorWin.Models;

internal sealed record MangaPlan(
    int Version,
    string Preset,
    string Title,
    string Synopsis,
    string StylePrompt,
    string NegativePrompt,
    List<MangaCharacterPlan> Cast,
    List<MangaPagePlan> Pages);

internal sealed record MangaCharacterPlan(
    string Name,
    string Appearance);

internal sealed record MangaPagePlan(
    List<MangaPanelPlan> Panels);

internal sealed record MangaPanelPlan(
    string StoryBeat,
    string PositivePrompt,
    string NegativePrompt,
    List<MangaBalloonPlan> Balloons);

internal sealed record MangaBalloonPlan(
    string PresetId,
    string Text,
    string Placement,
    string? Speaker,
    string? SpeakerPlacement);

/// <summary>
/// Index and the X and Y coordinates are stored as given, with no range checks.
/// </summary>
internal sealed record MangaBalloonAnchor(
    int Index,
    double X,
    double Y);
