/*
 * Data shapes for one recorded opening battle. A battle record holds the run context, an opponent
 * alias and four card lists, split by side and by item or skill. Each card carries its template,
 * tags and integer attributes, and battle metric records describe per-side measurements with their
 * unit and coverage.
 */
using System;
using System.Collections.Generic;

namespace BazaarAssistant.Recorder;

public enum CaptureStatus { Exact, Mixed }

public sealed class OpeningBattleRecord
{
    /// <summary>
    /// Required members must be set in every object initializer; the compiler rejects any
    /// construction that omits them.
    /// </summary>
    public required string BattleId { get; init; }
    public DateTimeOffset RecordedAtUtc { get; init; }
    /// <summary>
    /// RunId and GameDataEtag use set rather than init, so they can be filled in after the record
    /// is built.
    /// </summary>
    public string? RunId { get; set; }
    public string? GameMode { get; init; }
    public int? Day { get; init; }
    public int? Hour { get; init; }
    public string? PlayerHero { get; init; }
    public int? PlayerGold { get; init; }
    public string? OpponentHero { get; init; }
    public required string OpponentAlias { get; init; }
    public CaptureStatus CaptureStatus { get; init; }
    public string? GameDataEtag { get; set; }
    public required IReadOnlyList<OpeningCardRecord> PlayerItems { get; init; }
    public required IReadOnlyList<OpeningCardRecord> PlayerSkills { get; init; }
    public required IReadOnlyList<OpeningCardRecord> OpponentItems { get; init; }
    public required IReadOnlyList<OpeningCardRecord> OpponentSkills { get; init; }
}

public sealed class OpeningCardRecord
{
    public required string TemplateId { get; init; }
    public string? InstanceId { get; init; }
    public string? Name { get; init; }
    public string? Tier { get; init; }
    public string? Size { get; init; }
    public string? Enchant { get; init; }
    public required IReadOnlyList<string> Tags { get; init; }
    /// <summary>
    /// Attribute values are integers only, keyed by attribute name.
    /// </summary>
    public required IReadOnlyDictionary<string, int> Attributes { get; init; }
    public string? BoardSection { get; init; }
    public string? Socket { get; init; }
}

public sealed class BattleMetricRecord
{
    public required string Side { get; init; }
    public string? SourceInstanceId { get; init; }
    public required string SourceKind { get; init; }
    public required string Metric { get; init; }
    /// <summary>
    /// Value may be null while EventCount still counts events; EventCount defaults to 0.
    /// </summary>
    public int? Value { get; init; }
    public required string Unit { get; init; }
    public int EventCount { get; init; }
    public required string Coverage { get; init; }
}
