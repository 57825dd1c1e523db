/*
 * Immutable records for one worker event and its optional segment, whose optional word list gives
 * each word's start, end and text.
 */
namespace EvteFen.Core.Models;

/// <summary>
/// Only Type is required; every other field defaults to null, so an event sets just the fields it
/// carries.
/// </summary>
public sealed record AiWorkerEvent(
    string Type,
    double? Percent = null,
    AiWorkerSegment? Segment = null,
    string? Language = null,
    double? Probability = null,
    string? Message = null,
    string? Runtime = null,
    double? Seconds = null);

public sealed record AiWorkerSegment(
    double Start,
    double End,
    string Text,
    float Probability,
    IReadOnlyList<AiWorkerWord>? Words);

public sealed record AiWorkerWord(double Start, double End, string Text);
