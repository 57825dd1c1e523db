/*
 * Bundles the settings for one render into an immutable positional record that holds data and runs
 * no logic.
 */
namespace App.Layout;

using System;
using System.Collections.Generic;

/// <summary>
/// Record equality compares the list, dictionary and delegate members by reference, not by content.
/// Stems, LoopFiles and ReadsFromFileStart are null unless a caller passes them.
/// </summary>
public sealed record RenderPlan(
    IReadOnlyList<ClipMix> Lanes,
    string MainPath,
    Segment Window,
    IReadOnlyList<Segment> Keep,
    double Speed,
    double PictureSeconds,
    int FirstInputIndex,
    string NoiseFilter,
    Func<double, IReadOnlyList<string>> FinalFilters,
    bool PlainMapAllowed = true,
    bool LegacyEngine = false,
    bool JoinLanePieces = false,
    IReadOnlyList<Stem> Stems = null,
    IReadOnlyDictionary<string, string> LoopFiles = null,
    int MainSoundInput = 0,
    bool MainReadFromFileStart = false,
    Func<string, double, bool> ReadsFromFileStart = null,
    int DuckAmount = 1);
