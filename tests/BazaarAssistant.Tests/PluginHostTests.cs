/*
 * End-to-end tests that start the plugin host once with HOME pointed at a temporary folder and
 * then inspect what it wrote: the database, the opponent secret and one gameplay trace file. The
 * Lazy Folder performs this setup on first use and shares the output between both facts. The
 * replay fact feeds every trace line through a fresh PvpOpeningObserver into a second database. It
 * then requires the opening and metric rows to match the host's own.
 */
using System;
using System.IO;
using System.Linq;
using BazaarAssistant.Plugin;
using BazaarAssistant.Recorder;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BazaarAssistant.Tests;

public sealed class PluginHostTests
{
    /// <summary>
    /// battle_id and recorded_at are left out, so the replay only has to reproduce the captured
    /// content.
    /// </summary>
    private const string Opening = """
        SELECT run_id, game_mode, day, hour, player_hero, player_gold, opponent_hero, opponent_alias, capture_status, game_data_etag,
            player_items, player_skills, opponent_items, opponent_skills, player_board, result, duration_ms FROM opening_battles
        """;
    /// <summary>
    /// The ordering lets the two row lists be compared element by element, whatever order the rows
    /// were inserted in.
    /// </summary>
    private const string Metrics = "SELECT side, source_instance_id, source_kind, metric, value, unit, event_count, coverage FROM battle_metrics ORDER BY side, source_instance_id, metric";
    /// <summary>
    /// Lazy runs this setup at most once, even though both facts read Folder.
    /// </summary>
    private static readonly Lazy<string> Folder = new(() =>
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var cache = Directory.CreateDirectory(Path.Combine(root, "AppData", "LocalLow", "Tempo Storm", "The Bazaar", "prod", "cache")).FullName;
        // The host is expected to store this ETag without its quotes and in lowercase, as
        // 00112233445566778899aabb.
        File.WriteAllText(Path.Combine(cache, "manifest.json"), """{"GameData": {"ETag": "\"00112233445566778899AABB\""}}""");
        var home = Environment.GetEnvironmentVariable("HOME");
        // HOME points at the temporary root only while Run executes and is then restored. The
        // output folder is expected at root/BazaarAssistant.
        Environment.SetEnvironmentVariable("HOME", root);
        PluginHost.Program.Run(root);
        Environment.SetEnvironmentVariable("HOME", home);
        return Path.Combine(root, "BazaarAssistant");
    });
    private static string Database => Path.Combine(Folder.Value, "battles.db");
    /// <summary>
    /// Built from the secret the host stored, so the expected aliases match the ones it wrote.
    /// </summary>
    private static OpponentAnonymizer Anonymizer => new(File.ReadAllBytes(Path.Combine(Folder.Value, "opponent-secret.bin")));
    /// <summary>
    /// Single fails unless exactly one trace file exists.
    /// </summary>
    private static string[] TraceLines => File.ReadAllLines(Directory.GetFiles(Path.Combine(Folder.Value, "gameplay-traces")).Single());

    [Fact]
    public void StartedPluginRecordsTheRankedRunDispatchedThroughTheGame()
    {
        // SQLite integers come back as long. season_rank is read as JSON with ->> for Tier and
        // BeforeRating.
        Assert.Equal(new object?[] { "Ranked", 10L, 1L, "win", 12L, "Gold", 1600L },
            Sql.Row(Database, "SELECT game_mode, wins, settled, result, prestige, season_rank ->> '$.Tier', season_rank ->> '$.BeforeRating' FROM runs WHERE run_id = 'run-1'"));
        // Expects two player items, one opponent item, one skill on each side, a win with duration
        // 50 and 8 metric rows.
        Assert.Equal(new object?[] { Anonymizer.Alias("rival-account"), "00112233445566778899aabb", 2L, 1L, 1L, 1L, "win", 50L, 8L },
            Sql.Row(Database, "SELECT opponent_alias, game_data_etag, json_array_length(player_items), json_array_length(opponent_items), json_array_length(player_skills), json_array_length(opponent_skills), result, duration_ms, (SELECT count(*) FROM battle_metrics) FROM opening_battles"));
        Assert.Equal(5, TraceLines.Length);
    }

    [Fact]
    public void TraceReplaysThroughTheMapperToTheSameOpening()
    {
        var replay = Path.Combine(Folder.Value, "replay.db");
        var store = new SqliteOpeningBattleStore(replay);
        store.Initialize();
        JToken? state = null;
        // The mapper and the etag callback both read the state of the current trace line, so each
        // message is mapped against the state recorded beside it. Any reported error fails the
        // test.
        var observer = new PvpOpeningObserver(_ => { }, message => Assert.Fail(message), new OpeningSnapshotMapper(() => state), store,
            Anonymizer, () => (string)state!["GameDataEtag"]!);
        foreach (var line in TraceLines.Select(JObject.Parse))
        {
            // The state must be set before Observe, because the callbacks read it during the call.
            state = line["State"];
            observer.Observe(line["Message"], [line["Message"]]);
        }
        Assert.Equal(Sql.Row(Database, Opening), Sql.Row(replay, Opening));
        Assert.Equal(Sql.Rows(Database, Metrics), Sql.Rows(replay, Metrics));
    }
}
