/*
 * Unit tests that feed PvpOpeningObserver JSON messages and check the rows a real
 * SqliteOpeningBattleStore writes. Each test gets its own database file and a mutable JSON state,
 * which the snapshot mapper and the etag callback read on every call, so a test can change that
 * state between messages. Helpers build run-start, game-sim and combat messages. Each message goes
 * to Observe with an argument array whose second element is the spectate flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BazaarAssistant.Plugin;
using BazaarAssistant.Recorder;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BazaarAssistant.Tests;

public sealed class PvpOpeningObserverTests
{
    /// <summary>
    /// A fixed 32-byte secret, so expected aliases can be computed with the same anonymizer.
    /// </summary>
    private static readonly OpponentAnonymizer Anonymizer = new(new byte[32]);
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test writes to a fresh database
    /// file.
    /// </summary>
    private readonly string _database = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
    /// <summary>
    /// Many expected values come from here: day 3, hour 2, hero Vanessa, player item p1 and skill
    /// s1, opponent cards o1 and s2, prestige 15 and HealthMax 300.
    /// </summary>
    private readonly JObject _state = JObject.Parse("""
        {"HasActiveRun": true, "GameDataEtag": "abc", "PlayerItems": [{"TemplateId": "item-p", "InstanceId": "p1"}],
         "Run": {"Id": "state-run", "Day": 3, "Hour": 2, "Player": {"Hero": "Vanessa", "Skills": [{"TemplateId": "skill-p", "InstanceId": "s1"}],
                 "Attributes": [{"Key": "Prestige", "Value": 15}, {"Key": "HealthMax", "Value": 300}]}},
         "Cards": [{"Key": "o1", "Value": {"TemplateId": "item-o", "InstanceId": "o1"}}, {"Key": "s2", "Value": {"TemplateId": "skill-o", "InstanceId": "s2"}}]}
        """);
    private readonly PvpOpeningObserver _observer;

    public PvpOpeningObserverTests()
    {
        var store = new SqliteOpeningBattleStore(_database);
        store.Initialize();
        _observer = new(_ => { }, message => Assert.Fail(message), new OpeningSnapshotMapper(() => _state), store, Anonymizer, () => (string)_state["GameDataEtag"]!);
    }

    [Fact]
    public void RunStartStoresTheServerRunWithItsMode()
    {
        StartRun();
        Assert.Equal(new object?[] { "run-1", "Ranked" }, Row("SELECT run_id, game_mode FROM runs"));
    }

    [Fact]
    public void PvpOpeningStoresBothSidesUnderTheServerRun()
    {
        StartRun();
        OpenPvp();
        var row = Row("""
            SELECT run_id, game_mode, day, hour, player_hero, player_gold, opponent_hero, opponent_alias, capture_status, game_data_etag,
                player_items ->> '$[0].InstanceId', player_skills ->> '$[0].InstanceId', opponent_items ->> '$[0].InstanceId', opponent_skills ->> '$[0].InstanceId'
            FROM opening_battles
            """);
        // Day and hour come from the state (3 and 2), not from the message's day 4. Gold 12 and
        // hero Dooley come from the message. The alias is stored instead of the raw name rival.
        Assert.Equal(new object?[] { "run-1", "Ranked", 3L, 2L, "Vanessa", 12L, "Dooley", Anonymizer.Alias("rival"), "Exact", "abc", "p1", "s1", "o1", "s2" }, row);
    }

    [Fact]
    public void CombatCompletesTheOpeningWithBoardResultDurationAndMetrics()
    {
        StartRun();
        OpenPvp();
        // Winner Player should become the result "win". Because ghost is not among the known
        // cards, its charge event ends up unattributed.
        Observe("""
            {"$type": "NetMessageCombatSim", "Data": {"Winner": "Player", "Loser": "Opponent", "CardStats": [{"Key": "p1", "Value": [{"Key": "DamageDone", "Value": 40}]}],
             "Frames": [{"Events": [{"ActionType": "CardFreeze", "Source": "o1"}]}, {"Events": [{"ActionType": "CardCharge", "Source": "ghost"}]}]}}
            """);
        Assert.Equal(new object?[] { "p1", "win", 50L }, Row("SELECT player_board ->> '$[0].InstanceId', result, duration_ms FROM opening_battles"));
        // Rows are sorted as text. concat_ws skips NULL values, so the freeze event row shows no
        // number, while p1's damage 40 comes from CardStats.
        Assert.Equal(["opponent o1 freeze_event exact", "player health 300 exact", "player health_max 300 exact", "player p1 damage 40 exact", "unattributed ghost charge unattributed"],
            Rows("SELECT concat_ws(' ', side, source_instance_id, metric, value, coverage) FROM battle_metrics ORDER BY 1").Select(row => (string)row[0]!));
    }

    [Fact]
    public void ShopStepStoresProgressAndPrestige()
    {
        StartRun();
        GameSim("Shop", victories: 2);
        // Wins 2, losses 1 and day 4 come from the message, settled stays 0, and prestige 15 comes
        // from the state's Attributes.
        Assert.Equal(new object?[] { 2L, 1L, 4L, 0L, 15L }, Row("SELECT wins, losses, day, settled, prestige FROM runs"));
    }

    /// <summary>
    /// A victory end with 10 wins settles the run, while the same end with 9 wins does not. A
    /// defeat settles it. In the Shop case HasActiveRun is false, which records no result.
    /// completed_at is set in all four cases.
    /// </summary>
    [Theory]
    [InlineData("EndRunVictory", 10, true, "win", 1L)]
    [InlineData("EndRunVictory", 9, true, "win", 0L)]
    [InlineData("EndRunDefeat", 2, true, "loss", 1L)]
    [InlineData("Shop", 2, false, null, 0L)]
    public void RunEndSettlesAReportedCompletionAndAwaitsItsSeasonRank(string stateName, int victories, bool stillActive, string? result, long settled)
    {
        StartRun();
        GameSim("Shop", victories: 1);
        // Written into the state before the ending step, so the observer sees it during that step.
        _state["HasActiveRun"] = stillActive;
        GameSim(stateName, victories);
        // Called in every case, but the row keeps the rank only where a result was recorded.
        _observer.SaveSeasonRank("run-1", "{}");
        Assert.Equal(new object?[] { result, settled, 1L, result is null ? null : "{}" }, Row("SELECT result, settled, completed_at IS NOT NULL, season_rank FROM runs"));
    }

    [Fact]
    public void RunEndAfterAResumeKeepsTheStoredPrestige()
    {
        StartRun();
        GameSim("Shop", victories: 1);
        // The run is started again under the same id, and Attributes is then removed, so the
        // ending step sees no prestige. The 15 from the earlier shop step must survive.
        StartRun();
        ((JObject)_state["Run"]!["Player"]!).Remove("Attributes");
        GameSim("EndRunDefeat", 2);
        Assert.Equal(new object?[] { "loss", 15L }, Row("SELECT result, prestige FROM runs"));
    }

    [Fact]
    public void SpectatePlaybackIsSkipped()
    {
        StartRun(spectate: true);
        // A spectated run start must write nothing.
        Assert.Equal(new object?[] { 0L }, Row("SELECT count(*) FROM runs"));
    }

    [Fact]
    public void AliasIsStablePerSecretAndNeverTheRawId()
    {
        var alias = Anonymizer.Alias("rival");
        Assert.Equal(alias, new OpponentAnonymizer(new byte[32]).Alias("rival"));
        // A different secret must give a different alias for the same name.
        Assert.NotEqual(alias, new OpponentAnonymizer(Enumerable.Repeat((byte)1, 32).ToArray()).Alias("rival"));
        Assert.DoesNotContain("rival", alias);
    }

    private void StartRun(bool spectate = false) => Observe("""{"$type": "NetMessageRunInitialized", "RunId": "run-1", "PlayMode": "Ranked"}""", spectate);

    /// <summary>
    /// Enters PVPCombat with opponent card o1 spawned in hand and opponent skill s2 equipped. These
    /// ids match the state's Cards entries.
    /// </summary>
    private void OpenPvp() => GameSim("PVPCombat", 2, """
        {"$type": "GameSimEventCardSpawned", "InstanceId": "o1", "CombatantId": "Opponent", "Section": "Hand", "Socket": 0},
        {"$type": "GameSimEventPlayerSkillEquipped", "InstanceId": "s2", "Owner": "Opponent"}
        """);

    /// <summary>
    /// The $$$ raw string interpolates only with triple braces, so the JSON's single and double
    /// braces stay literal. Defeats 1, day 4 and gold 12 are fixed.
    /// </summary>
    private void GameSim(string stateName, int victories, string events = "") => Observe($$$"""
        {"$type": "NetMessageGameSim", "Data": {"CurrentState": {"StateName": "{{{stateName}}}", "PvpOpponent": {"Name": "rival", "Hero": "Dooley"}},
         "Run": {"Victories": {{{victories}}}, "Defeats": 1, "Day": 4}, "Player": {"Attributes": [{"Key": "Gold", "Value": 12}]}, "Events": [{{{events}}}]}}
        """);

    private void Observe(string json, bool spectate = false)
    {
        var message = JObject.Parse(json);
        _observer.Observe(message, [message, spectate]);
    }

    private object?[] Row(string sql) => Sql.Row(_database, sql);

    private List<object?[]> Rows(string sql) => Sql.Rows(_database, sql);
}
