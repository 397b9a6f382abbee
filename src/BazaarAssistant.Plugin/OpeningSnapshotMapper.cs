/*
 * Builds opening-battle and combat-metric records from loosely typed objects: JSON messages, live
 * runtime objects reached by reflection, or a replay state supplied to the constructor. All reads
 * go through the Value, Values, Text, Integer and DictionaryValue helpers, and these yield null or
 * empty instead of failing on missing members. Map merges spawned-card events with live or
 * replayed state into items, skills, run identity and gold for both sides. CaptureMetrics then
 * reuses that opening record to tie per-card stats, frame actions and hero health to a side and
 * source kind, and sums them. With a replay delegate, State, GetCard and CapturePlayerItems read
 * recorded state instead of the static game data type, so the same mapping runs offline.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BazaarAssistant.Recorder;
using Newtonsoft.Json.Linq;

namespace BazaarAssistant.Plugin;

internal sealed class OpeningSnapshotMapper
{
    /// <summary>
    /// When null, state comes from the static game data type. Otherwise the delegate is invoked on
    /// every State call, so each read sees whatever it currently returns.
    /// </summary>
    private readonly System.Func<object?>? replayState;

    public OpeningSnapshotMapper(System.Func<object?>? replayState = null) => this.replayState = replayState;
    /// <summary>
    /// In live mode this returns the Type object itself, and Value then reads static members from
    /// it.
    /// </summary>
    private object? State() => replayState is null ? GameData() : replayState();

    public OpeningBattleRecord Map(object message, OpponentAnonymizer anonymizer, string? gameMode = null)
    {
        var data = Value(message, "Data");
        var events = Values(Value(data, "Events")).ToList();
        var spawned = events.Where(item => Kind(item) == "GameSimEventCardSpawned").ToList();
        // Live or replayed hand items win. Only when that read is empty, including after a caught
        // failure, are the message's spawned-card events used.
        var playerItems = CapturePlayerItems(out _);
        if (playerItems.Count == 0)
            playerItems = ReadSpawnedCards(data, spawned, "Player");
        var opponentItems = ReadSpawnedCards(data, spawned, "Opponent");
        var playerSkills = ReadLivePlayerSkills();
        var opponentSkills = ReadOpponentSkills(data, events);
        // The opponent comes from the message's current state first, then the state's simulated
        // opponent, then the run's opponent.
        var opponent = Value(Value(data, "CurrentState"), "PvpOpponent") ?? Value(State(), "SimPvpOpponent") ?? Value(Value(State(), "Run"), "Opponent");
        // Opponents with neither an account id nor a name are all aliased from the literal
        // "unknown".
        var opponentId = Text(Value(Value(opponent, "PlayerLoadout"), "accountId")) ?? Text(Value(opponent, "Name")) ?? "unknown";
        // The capture counts as exact only when both sides produced at least one item. Otherwise
        // it is marked mixed.
        bool captureComplete = playerItems.Count > 0 && opponentItems.Count > 0;
        // The run id tries the state's run, then the message's RunId, then the message's Id. Gold
        // prefers the message's player over the state's player.
        return new() {
            BattleId = System.Guid.NewGuid().ToString("N"), RecordedAtUtc = System.DateTimeOffset.UtcNow,
            RunId = Text(Value(Value(State(), "Run"), "Id")) ?? Text(Value(Value(data, "CurrentState"), "RunId")) ?? Text(Value(Value(data, "CurrentState"), "Id")),
            GameMode = gameMode,
            Day = Integer(Value(Value(State(), "Run"), "Day")), Hour = Integer(Value(Value(State(), "Run"), "Hour")),
            PlayerHero = Text(Value(Value(Value(State(), "Run"), "Player"), "Hero")),
            PlayerGold = ReadGold(Value(data, "Player")) ?? ReadGold(Value(Value(State(), "Run"), "Player")),
            OpponentHero = Text(Value(opponent, "Hero")), OpponentAlias = anonymizer.Alias(opponentId),
            CaptureStatus = captureComplete ? Recorder.CaptureStatus.Exact : Recorder.CaptureStatus.Mixed,
            PlayerItems = playerItems, PlayerSkills = playerSkills, OpponentItems = opponentItems, OpponentSkills = opponentSkills
        };
    }

    public IReadOnlyList<OpeningCardRecord> CapturePlayerItems(out string? failure)
    {
        try
        {
            // Live mode calls the generic GetCards through reflection. Replay mode reads the
            // PlayerItems key that TraceLiveState records.
            var items = replayState is null ? LivePlayerItems() : Value(State(), "PlayerItems");
            failure = null;
            return Values(items).Select(MapLiveCard).ToList();
        }
        catch (System.Exception failed)
        {
            // Example text: "MissingMemberException: GetCards=missing; CardType=found".
            failure = failed.GetType().Name + ": " + failed.Message;
            return System.Array.Empty<OpeningCardRecord>();
        }
    }

    public bool? HasActiveRun()
    {
        var value = Value(State(), "HasActiveRun");
        // Accepts a real bool or text that bool.TryParse understands, such as "True". Anything
        // else gives null.
        return value is bool active ? active : bool.TryParse(Text(value), out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Non-terminal calls return the message's own run progress when present. Terminal calls prefer
    /// the replayed run only if no live value exists, or if it is not behind on any counter. For
    /// example, live (3,1,5) and replay (4,1,5) returns replay, but replay (4,0,5) returns live
    /// because its losses are lower.
    /// </summary>
    public (int Victories, int Losses, int Day)? ResolveRunProgress(object message, bool terminal)
    {
        try
        {
            var live = ReadRunProgress(Value(Value(message, "Data"), "Run"));
            if (live is not null && !terminal) return live;
            var replay = ReadRunProgress(Value(State(), "Run"));
            if (replay is not null && (live is null ||
                (replay.Value.Day >= live.Value.Day && replay.Value.Victories >= live.Value.Victories && replay.Value.Losses >= live.Value.Losses)))
                return replay;
            return live;
        }
        catch { return null; }
    }

    private static (int Victories, int Losses, int Day)? ReadRunProgress(object? run)
    {
        var victories = Integer(Value(run, "Victories"));
        // "Defeats" is read first and "Losses" is the fallback.
        var losses = Integer(Value(run, "Defeats") ?? Value(run, "Losses"));
        var day = Integer(Value(run, "Day"));
        // All three counters must parse and be non-negative, or the whole result is null.
        return victories is >= 0 && losses is >= 0 && day is >= 0
            ? (victories.Value, losses.Value, day.Value) : null;
    }

    private static int? ReadGold(object? player)
    {
        var attributes = Value(player, "Attributes");
        // Gold may be a direct member or a Key/Value entry in an attribute collection.
        var value = Value(attributes, "Gold") ?? DictionaryValue(attributes, "Gold");
        // Unwraps an attribute object that carries a CurrentValue. Otherwise the raw value is
        // kept.
        value = Value(value, "CurrentValue") ?? value;
        var gold = Integer(value);
        return gold is >= 0 ? gold : null;
    }

    public int? ResolvePlayerPrestige()
    {
        try
        {
            var run = Value(State(), "Run");
            var player = Value(run, "Player");
            // The first "Prestige" entry decides the result. An out-of-range value returns null
            // and does not fall through to the member lookups below.
            foreach (var entry in Values(Value(player, "Attributes")))
            {
                if (Text(Value(entry, "Key")) != "Prestige")
                    continue;
                var attribute = Integer(Value(entry, "Value"));
                // Only values from 0 to 20 are accepted.
                return attribute is >= 0 and <= 20 ? attribute : null;
            }
            var prestige = Integer(Value(player, "Prestige") ?? Value(run, "Prestige"));
            return prestige is >= 0 and <= 20 ? prestige : null;
        }
        catch
        {
            return null;
        }
    }

    public string? ResolveResult(object combatMessage)
    {
        var data = Value(combatMessage, "Data");
        var winner = Text(Value(data, "Winner"));
        var loser = Text(Value(data, "Loser"));
        // Winner is checked before Loser. If neither names "Player", the result is null.
        return winner == "Player" ? "win" : loser == "Player" ? "loss" : null;
    }

    private List<OpeningCardRecord> ReadLivePlayerSkills()
    {
        try
        {
            // Skills are read only from state, never from message events. A reflection failure
            // gives an empty list.
            var cards = Value(Value(Value(State(), "Run"), "Player"), "Skills");
            return Values(cards).Select(MapLiveCard).ToList();
        }
        catch
        {
            return new List<OpeningCardRecord>();
        }
    }

    /// <summary>
    /// Keeps hand cards of one owner, ordered by socket as text (so "10" sorts before "2"). Cards
    /// whose id is blank map to null and are filtered out.
    /// </summary>
    private List<OpeningCardRecord> ReadSpawnedCards(object? data, IEnumerable<object> events, string owner) => events
        .Where(item => Text(Value(item, "CombatantId")) == owner && Text(Value(item, "Section")) == "Hand")
        .OrderBy(item => Text(Value(item, "Socket"))).Select(item => MapOpeningCard(
            data, item, Text(Value(item, "InstanceId")))!)
        .Where(item => item is not null).ToList();

    private List<OpeningCardRecord> ReadOpponentSkills(object? data, IEnumerable<object> events)
    {
        // Materialized once because the events are scanned twice below.
        var orderedEvents = events.ToList();
        // Maps each non-blank instance id to its first spawn event. Later duplicates are ignored.
        var spawnedCards = orderedEvents.Where(item => Kind(item) == "GameSimEventCardSpawned")
            .Select(item => new { InstanceId = Text(Value(item, "InstanceId")), Event = item })
            .Where(item => !string.IsNullOrWhiteSpace(item.InstanceId))
            .GroupBy(item => item.InstanceId!, System.StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Event,
                System.StringComparer.Ordinal);
        // Each opponent skill-equip event is paired with its spawn event if one exists. An equip
        // without an id is dropped by MapOpeningCard.
        return orderedEvents.Where(item =>
            Kind(item) == "GameSimEventPlayerSkillEquipped" && Text(Value(item, "Owner")) == "Opponent")
            .Select(item => { var id = Text(Value(item, "InstanceId")); spawnedCards.TryGetValue(id ?? string.Empty, out var spawned); return MapOpeningCard(data, spawned, id); })
            .Where(item => item is not null).Cast<OpeningCardRecord>().ToList();
    }

    /// <summary>
    /// A card found in live or replayed state is mapped directly. Otherwise the record is assembled
    /// from the message's Cards entry, with the spawn event's TemplateId taking priority. Name
    /// stays unset on this path.
    /// </summary>
    private OpeningCardRecord? MapOpeningCard(object? data, object? spawned, string? instanceId)
    {
        if (string.IsNullOrWhiteSpace(instanceId))
            return null;
        var live = GetCard(instanceId!);
        if (live is not null)
            return MapLiveCard(live);
        var card = DictionaryValue(Value(data, "Cards"), instanceId!);
        return new OpeningCardRecord {
            TemplateId = Text(Value(spawned, "TemplateId")) ?? Text(Value(card, "TemplateId")) ?? string.Empty,
            InstanceId = instanceId, Tier = Text(Value(card, "Tier")), Size = Text(Value(card, "Size")), Enchant = ReadEnchantment(card),
            Tags = Values(Value(card, "Tags")).Select(Text).Where(tag => tag is not null).Cast<string>().ToList(),
            Attributes = Attributes(Value(card, "Attributes")),
            BoardSection = Text(Value(Value(card, "Placement"), "Section")), Socket = Text(Value(Value(card, "Placement"), "Socket"))
        };
    }

    /// <summary>
    /// Name prefers the localized title text and falls back to the template's internal name. Socket
    /// comes from LeftSocketId.
    /// </summary>
    private static OpeningCardRecord MapLiveCard(object card) => new()
    {
        TemplateId = Text(Value(card, "TemplateId")) ?? string.Empty, InstanceId = Text(Value(card, "InstanceId")),
        Name = Text(Value(Value(Value(Value(card, "Template"), "Localization"), "Title"), "Text")) ?? Text(Value(Value(card, "Template"), "InternalName")),
        Tier = Text(Value(card, "Tier")), Size = Text(Value(card, "Size")), Enchant = ReadEnchantment(card),
        Tags = Values(Value(card, "Tags")).Select(Text).Where(tag => tag is not null).Cast<string>().ToList(),
        Attributes = Attributes(Value(card, "Attributes")),
        BoardSection = Text(Value(card, "Section")), Socket = Text(Value(card, "LeftSocketId"))
    };

    /// <summary>
    /// CardStats is expected as Key (source instance id) to Value (a Key/Value list of stats). Stat
    /// keys missing from the table are dropped, and count stats use the "applications" unit. For
    /// example, source "c1" with DamageDone 12 and UseCount 3 yields damage 12 "amount" and
    /// use_count 3 "applications".
    /// </summary>
    public IReadOnlyList<BattleMetricRecord> CaptureMetrics(
        object combatMessage, OpeningBattleRecord opening, IReadOnlyList<OpeningCardRecord> completedPlayerItems)
    {
        // Player items come from the caller's list rather than opening.PlayerItems.
        var sources = MetricSources(opening, completedPlayerItems);
        var data = Value(combatMessage, "Data");
        var entries = Value(data, "CardStats");
        var names = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["DamageDone"] = "damage", ["ShieldAdded"] = "shield", ["HealAdded"] = "healing",
            ["PoisonAdded"] = "poison", ["BurnAdded"] = "burn",
            ["HastedCardsCount"] = "haste", ["SlowedCardsCount"] = "slow", ["FrozenCardsCount"] = "freeze",
            ["UseCount"] = "use_count", ["RegenAdded"] = "regen", ["RageAdded"] = "rage",
            ["TempoAdded"] = "tempo_added", ["TempoSpent"] = "tempo_spent"
        };
        var metrics = Values(entries).SelectMany(entry => Values(Value(entry, "Value")).Select(stat =>
                new { Source = Text(Value(entry, "Key")), Type = Text(Value(stat, "Key")), Value = Integer(Value(stat, "Value")) }))
            .Where(x => x.Source is not null && x.Type is not null && x.Value is not null && names.ContainsKey(x.Type!))
            .Select(x => SourceMetric(sources, x.Source!, names[x.Type!], x.Value,
                x.Type is "HastedCardsCount" or "SlowedCardsCount" or "FrozenCardsCount" or "UseCount" ? "applications" : "amount"));
        // Stat, frame and health metrics are merged and then grouped, so repeated source/metric
        // pairs add up.
        return AggregateMetrics(metrics
            .Concat(CaptureFrameMetrics(combatMessage, sources))
            .Concat(CaptureHealthMetrics(combatMessage)));
    }

    private IEnumerable<BattleMetricRecord> CaptureHealthMetrics(object combatMessage)
    {
        int? playerMax = null;
        int? opponentMax = null;
        int? playerInitial = null;
        int? opponentInitial = null;
        // A base maximum from the state's player attributes takes priority over frame readings.
        var playerAttributes = Attributes(Value(Value(Value(State(), "Run"), "Player"), "Attributes"));
        if (playerAttributes.TryGetValue("HealthMax", out var basePlayerMax)) playerMax = basePlayerMax;
        else if (playerAttributes.TryGetValue("MaxHealth", out basePlayerMax)) playerMax = basePlayerMax;
        // Frames are scanned until both maxima are known. The first positive health reading per
        // side is kept as a fallback.
        foreach (var frame in Values(Value(Value(combatMessage, "Data"), "Frames")))
        {
            ReadHealthMax(Value(frame, "PlayerUpdates"), ref playerMax);
            ReadHealthMax(Value(frame, "OpponentUpdates"), ref opponentMax);
            ReadHealthFirst(Value(frame, "PlayerUpdates"), ref playerInitial);
            ReadHealthFirst(Value(frame, "OpponentUpdates"), ref opponentInitial);
            // After this break the initial values may stay unset, but they are only used when a
            // maximum is missing.
            if (playerMax.HasValue && opponentMax.HasValue) break;
        }
        playerMax ??= playerInitial;
        opponentMax ??= opponentInitial;

        // Both health and health_max are emitted with the same maximum value.
        if (playerMax is > 0)
        {
            yield return HealthMetric("player", "health", playerMax.Value);
            yield return HealthMetric("player", "health_max", playerMax.Value);
        }
        if (opponentMax is > 0)
        {
            yield return HealthMetric("opponent", "health", opponentMax.Value);
            yield return HealthMetric("opponent", "health_max", opponentMax.Value);
        }
    }

    private static void ReadHealthMax(object? update, ref int? max)
    {
        // Does nothing once a maximum is set. Within one update, a later matching entry overwrites
        // an earlier one.
        if (update is null || max is not null) return;
        foreach (var item in Values(Value(update, "Attributes")))
        {
            var type = Text(Value(item, "Key")) ?? Text(Value(item, "AttributeType"));
            if (type != "HealthMax" && type != "MaxHealth") continue;
            // Tries Value.CurrentValue, then item.CurrentValue, then Value itself.
            var value = Integer(Value(Value(item, "Value") ?? item, "CurrentValue"))
                ?? Integer(Value(item, "CurrentValue")) ?? Integer(Value(item, "Value"));
            if (value is > 0) max = value;
        }
    }

    /// <summary>
    /// Unlike ReadHealthMax, also accepts "Health" and stops at the first positive value.
    /// </summary>
    private static void ReadHealthFirst(object? update, ref int? initial)
    {
        if (update is null || initial is not null) return;
        foreach (var item in Values(Value(update, "Attributes")))
        {
            var type = Text(Value(item, "Key")) ?? Text(Value(item, "AttributeType"));
            if (type != "Health" && type != "HealthMax" && type != "MaxHealth") continue;
            var value = Integer(Value(Value(item, "Value") ?? item, "CurrentValue"))
                ?? Integer(Value(item, "CurrentValue")) ?? Integer(Value(item, "Value"));
            if (value is > 0)
            {
                initial = value;
                break;
            }
        }
    }

    private static BattleMetricRecord HealthMetric(string side, string metric, int value) => new()
    {
        Side = side, SourceKind = "hero", Metric = metric, Value = value, Unit = "amount",
        EventCount = 1, Coverage = "exact"
    };

    public int? ResolveCombatDurationMilliseconds(object combatMessage)
    {
        int frameCount = Values(Value(Value(combatMessage, "Data"), "Frames")).Count();
        // Frames are assumed 50 ms apart: 1 frame gives 0 and 21 frames give 1000.
        return frameCount <= 0 ? null : (frameCount - 1) * 50;
    }

    private static IEnumerable<BattleMetricRecord> CaptureFrameMetrics(
        object combatMessage, IReadOnlyDictionary<string, MetricSource> sources)
    {
        // Each matching frame action counts as one application with no value.
        var actionMetrics = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["CardCharge"] = "charge", ["CardHaste"] = "haste_event", ["CardSlow"] = "slow_event",
            ["CardFreeze"] = "freeze_event", ["CardDestroy"] = "destroy",
            ["CardModifyAttribute"] = "attribute_change", ["FlyingStart"] = "flying",
            ["CardDisable"] = "disable", ["CardForceUse"] = "force_use"
        };
        foreach (var frame in Values(Value(Value(combatMessage, "Data"), "Frames")))
            foreach (var action in Values(Value(frame, "Events")))
            {
                var type = Text(Value(action, "ActionType"));
                var source = Text(Value(action, "Source"));
                // Sources not found in the lookup still produce a metric, marked unattributed.
                if (type is not null && source is not null && actionMetrics.TryGetValue(type, out var metric))
                    yield return SourceMetric(sources, source, metric, null, "applications");
            }
    }

    private static BattleMetricRecord SourceMetric(
        IReadOnlyDictionary<string, MetricSource> sources, string sourceId, string metric, int? value, string unit)
    {
        // Coverage is "exact" only when the source id is known. Side and kind then fall back to
        // "unattributed" and "unknown".
        var known = sources.TryGetValue(sourceId, out var source);
        return new() {
            Side = source?.Side ?? "unattributed", SourceInstanceId = sourceId, SourceKind = source?.Kind ?? "unknown",
            Metric = metric, Value = value, Unit = unit, EventCount = 1, Coverage = known ? "exact" : "unattributed"
        };
    }

    /// <summary>
    /// Value is summed only when every grouped metric has one. Any null, as frame metrics always
    /// have, makes the total null. For example, damage 5 and 7 from one source gives 12 with
    /// EventCount 2.
    /// </summary>
    private static IReadOnlyList<BattleMetricRecord> AggregateMetrics(IEnumerable<BattleMetricRecord> metrics) => metrics
        .GroupBy(metric => new { metric.Side, metric.SourceInstanceId, metric.SourceKind, metric.Metric, metric.Unit, metric.Coverage })
        .Select(group => new BattleMetricRecord {
            Side = group.Key.Side, SourceInstanceId = group.Key.SourceInstanceId, SourceKind = group.Key.SourceKind,
            Metric = group.Key.Metric, Value = group.All(metric => metric.Value is not null) ? group.Sum(metric => metric.Value!.Value) : null,
            Unit = group.Key.Unit, EventCount = group.Sum(metric => metric.EventCount),
            Coverage = group.Key.Coverage
        }).ToList();

    private sealed class MetricSource
    {
        public MetricSource(string side, string kind) { Side = side; Kind = kind; }
        public string Side { get; }
        public string Kind { get; }
    }

    private static Dictionary<string, MetricSource> MetricSources(
        OpeningBattleRecord opening, IReadOnlyList<OpeningCardRecord> completedPlayerItems)
    {
        var sources = new Dictionary<string, MetricSource>(System.StringComparer.Ordinal);
        // The indexer overwrites earlier entries, so for a shared instance id the later call wins
        // and opponent skills take final precedence.
        AddSources(sources, completedPlayerItems, "player", "item");
        AddSources(sources, opening.PlayerSkills, "player", "skill");
        AddSources(sources, opening.OpponentItems, "opponent", "item");
        AddSources(sources, opening.OpponentSkills, "opponent", "skill");
        return sources;
    }

    private static void AddSources(IDictionary<string, MetricSource> sources, IEnumerable<OpeningCardRecord> cards, string side, string kind)
    {
        foreach (var card in cards)
            if (!string.IsNullOrWhiteSpace(card.InstanceId))
                sources[card.InstanceId] = new MetricSource(side, kind);
    }

    /// <summary>
    /// Each value is read from Value.Value first, then from Value. Entries missing a key or an
    /// integer are skipped, and a repeated key makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, int> Attributes(object? source) => Values(source)
        .Select(entry => { var key = Text(Value(entry, "Key")); var value = Integer(Value(Value(entry, "Value"), "Value")) ?? Integer(Value(entry, "Value")); return new { key, value }; })
        .Where(entry => entry.key is not null && entry.value is not null).ToDictionary(entry => entry.key!, entry => entry.value!.Value);
    /// <summary>
    /// Enum parameters may be nullable, and Enum.Parse needs the underlying enum type.
    /// </summary>
    private static System.Type UnderlyingEnum(System.Type type) => System.Nullable.GetUnderlyingType(type) ?? type;
    private object? GetCard(string id) => replayState is null ? LiveCard(id) : DictionaryValue(Value(State(), "Cards"), id);
    private static object? LiveCard(string id)
    {
        // Looks up a static GetCard that takes one string. Any lookup or invocation failure gives
        // null.
        try { return GameData()?.GetMethod("GetCard", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string) }, null)?.Invoke(null, new object[] { id }); }
        catch { return null; }
    }

    private static object? LivePlayerItems()
    {
        // Finds the generic GetCards with two parameters. The enum values "Player" and "Hand" are
        // parsed from those parameters' own types and passed in.
        var getCards = GameData()?.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .FirstOrDefault(candidate => candidate.Name == "GetCards" &&
                candidate.IsGenericMethodDefinition && candidate.GetParameters().Length == 2);
        var cardType = FindType("BazaarGameClient.Domain.Models.Cards.Card");
        // Throws, reporting which of the two pieces is missing. CapturePlayerItems turns this into
        // its failure text.
        if (getCards is null || cardType is null)
            throw new System.MissingMemberException(
                "GetCards=" + (getCards is null ? "missing" : "found") +
                "; CardType=" + (cardType is null ? "missing" : "found"));
        var parameters = getCards.GetParameters();
        var owner = System.Enum.Parse(UnderlyingEnum(parameters[0].ParameterType), "Player");
        var zone = System.Enum.Parse(UnderlyingEnum(parameters[1].ParameterType), "Hand");
        return getCards.MakeGenericMethod(cardType).Invoke(null, new[] { owner, zone });
    }

    /// <summary>
    /// Produces a snapshot whose keys match what replay-mode reads expect. Each read is wrapped in
    /// BestEffort, so one failing member leaves null rather than aborting the snapshot.
    /// </summary>
    internal static object TraceLiveState(object message)
    {
        var type = GameData();
        var result = new Dictionary<string, object?>
        {
            ["Run"] = BestEffort(() => Value(type, "Run")),
            ["SimPvpOpponent"] = BestEffort(() => Value(type, "SimPvpOpponent")),
            ["HasActiveRun"] = BestEffort(() => Value(type, "HasActiveRun"))
        };
        var data = Value(message, "Data");
        bool isCombat = Kind(message) == "NetMessageCombatSim";
        bool isPvp = Text(Value(Value(data, "CurrentState"), "StateName")) == "PVPCombat";
        // Items are captured only for combat messages or PvP combat states.
        if (isCombat || isPvp) result["PlayerItems"] = BestEffort(LivePlayerItems);
        if (isPvp)
        {
            result["GameDataEtag"] = PvpOpeningObserver.CurrentGameDataEtag();
            // Cards are stored as Key/Value pairs so DictionaryValue can later find them by
            // instance id. Each distinct id is looked up once.
            result["Cards"] = Values(Value(data, "Events"))
                .Select(item => Text(Value(item, "InstanceId")))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .Select(id => new KeyValuePair<string, object?>(id!, LiveCard(id!)))
                .ToArray();
        }
        return result;
    }

    private static object? BestEffort(System.Func<object?> read)
    {
        try { return read(); }
        catch { return null; }
    }
    private static System.Type? GameData() => FindType("TheBazaar.Data");
    /// <summary>
    /// Returns the type from the first loaded assembly that defines this full name.
    /// </summary>
    private static System.Type? FindType(string fullName) => System.AppDomain.CurrentDomain.GetAssemblies()
        .Select(assembly => assembly.GetType(fullName, false)).FirstOrDefault(type => type is not null);
    /// <summary>
    /// Tries the Enchantment member, then EnchantmentType, then a parameterless GetEnchantment
    /// method.
    /// </summary>
    private static string? ReadEnchantment(object? card) { if (card is null) return null; return Text(Value(card, "Enchantment") ?? Value(card, "EnchantmentType") ?? Call(card, "GetEnchantment")); }
    /// <summary>
    /// JSON objects report their "$type" field. Runtime objects report their short type name.
    /// </summary>
    internal static string? Kind(object? source) =>
        source is JObject json ? (string?)json["$type"] : source?.GetType().Name;
    internal static object? Value(object? source, string name)
    {
        // Scalar tokens are unwrapped to their raw value. Nested tokens are returned as tokens.
        if (source is JObject json) return json[name] is JValue scalar ? scalar.Value : json[name];
        // A Type source reads static members: property first, then field.
        if (source is System.Type type) return type.GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null)
                ?? type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null);
        // A property that returns null falls through to a field of the same name.
        return source?.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(source)
            ?? source?.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(source);
    }
    private static object? Call(object source, string name) { try { return source.GetType().GetMethod(name, System.Type.EmptyTypes)?.Invoke(source, null); } catch { return null; } }
    /// <summary>
    /// JSON scalars are unwrapped, and null items are dropped from any sequence.
    /// </summary>
    private static IEnumerable<object> Values(object? source) => source switch
    {
        JArray array => array.Select(item => item is JValue value ? value.Value : item).OfType<object>(),
        IEnumerable enumerable => enumerable.Cast<object?>().Where(item => item is not null)!,
        _ => Enumerable.Empty<object>()
    };
    /// <summary>
    /// Linear scan that matches entries by the text of their Key and returns the first match's
    /// Value.
    /// </summary>
    private static object? DictionaryValue(object? source, string key) { var entry = Values(source).FirstOrDefault(item => Text(Value(item, "Key")) == key); return entry is null ? null : Value(entry, "Value"); }
    private static string? Text(object? value) => value?.ToString();
    /// <summary>
    /// Parses the value's text, so 12, 12L and "12" all work. Fractions or values outside the int
    /// range give null.
    /// </summary>
    private static int? Integer(object? value) => value is not null && int.TryParse(value.ToString(), out var number) ? number : null;
}
