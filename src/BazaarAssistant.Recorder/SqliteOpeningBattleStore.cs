/*
 * Stores PvP opening battles, run progress and per-battle metrics in a SQLite file with three
 * tables: runs, opening_battles and battle_metrics. Initialize must run first to create them. Each
 * public call opens its own connection through Open, runs its SQL through Run and disposes the
 * connection, so calls share no connection state. Only ReplaceMetrics wraps its statements in a
 * transaction. A battle row is written by InsertIfAbsent and filled in later by
 * CompletePlayerOpening, while run rows are created or merged column by column through SetRun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BazaarAssistant.Recorder;

public sealed class SqliteOpeningBattleStore(string path)
{
    /// <summary>
    /// Only the data source is set, and the builder escapes the path rather than pasting it into
    /// the string.
    /// </summary>
    private readonly string _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();

    /// <summary>
    /// IF NOT EXISTS lets this run on every start without touching existing rows. battle_metrics
    /// has no key, so duplicate metric rows are kept out only because ReplaceMetrics deletes before
    /// it inserts.
    /// </summary>
    public void Initialize() => Execute("""
        CREATE TABLE IF NOT EXISTS runs (run_id TEXT PRIMARY KEY, game_mode TEXT, wins INTEGER, losses INTEGER, day INTEGER, settled INTEGER,
            prestige INTEGER, result TEXT, completed_at TEXT, season_rank TEXT);
        CREATE TABLE IF NOT EXISTS opening_battles (battle_id TEXT PRIMARY KEY, run_id TEXT, recorded_at TEXT, game_mode TEXT, day INTEGER, hour INTEGER,
            player_hero TEXT, player_gold INTEGER, opponent_hero TEXT, opponent_alias TEXT, capture_status TEXT, game_data_etag TEXT,
            player_items TEXT, player_skills TEXT, opponent_items TEXT, opponent_skills TEXT, player_board TEXT, result TEXT, duration_ms INTEGER);
        CREATE TABLE IF NOT EXISTS battle_metrics (battle_id TEXT, side TEXT, source_instance_id TEXT, source_kind TEXT, metric TEXT, value INTEGER,
            unit TEXT, event_count INTEGER, coverage TEXT);
        """);

    /// <summary>
    /// INSERT OR IGNORE keeps the first write in both tables: an existing run keeps its mode, and a
    /// repeated battle_id changes nothing. Lists are stored as JSON text, the time as a round-trip
    /// "O" string and the capture status by its enum name. player_board, result and duration_ms
    /// stay null until CompletePlayerOpening runs.
    /// </summary>
    public void InsertIfAbsent(OpeningBattleRecord record) => Execute("""
        INSERT OR IGNORE INTO runs (run_id, game_mode) VALUES ($run, $mode);
        INSERT OR IGNORE INTO opening_battles (battle_id, run_id, recorded_at, game_mode, day, hour, player_hero, player_gold, opponent_hero,
            opponent_alias, capture_status, game_data_etag, player_items, player_skills, opponent_items, opponent_skills)
        VALUES ($battle, $run, $at, $mode, $day, $hour, $hero, $gold, $opponentHero, $alias, $status, $etag, $playerItems, $playerSkills, $opponentItems, $opponentSkills);
        """, ("$battle", record.BattleId), ("$run", record.RunId), ("$at", record.RecordedAtUtc.ToString("O")), ("$mode", record.GameMode),
        ("$day", record.Day), ("$hour", record.Hour), ("$hero", record.PlayerHero), ("$gold", record.PlayerGold), ("$opponentHero", record.OpponentHero),
        ("$alias", record.OpponentAlias), ("$status", record.CaptureStatus.ToString()), ("$etag", record.GameDataEtag),
        ("$playerItems", JsonSerializer.Serialize(record.PlayerItems)), ("$playerSkills", JsonSerializer.Serialize(record.PlayerSkills)),
        ("$opponentItems", JsonSerializer.Serialize(record.OpponentItems)), ("$opponentSkills", JsonSerializer.Serialize(record.OpponentSkills)));

    /// <summary>
    /// All three columns are overwritten unconditionally, so a null result or duration clears an
    /// earlier value. An unknown battleId updates zero rows without raising an error.
    /// </summary>
    public void CompletePlayerOpening(string battleId, IReadOnlyList<OpeningCardRecord> items, string? result, int? durationMs) => Execute(
        "UPDATE opening_battles SET player_board = $board, result = $result, duration_ms = $duration WHERE battle_id = $battle",
        ("$battle", battleId), ("$board", JsonSerializer.Serialize(items)), ("$result", result), ("$duration", durationMs));

    /// <summary>
    /// Replaces a battle's whole metric set; an empty list simply removes the old rows.
    /// </summary>
    public void ReplaceMetrics(string battleId, IReadOnlyList<BattleMetricRecord> metrics)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        Run(connection, "DELETE FROM battle_metrics WHERE battle_id = $battle", ("$battle", battleId));
        // The INSERT has no column list, so the values must stay in the same order as the
        // battle_metrics columns in Initialize.
        foreach (var metric in metrics)
            Run(connection, "INSERT INTO battle_metrics VALUES ($battle, $side, $source, $kind, $metric, $value, $unit, $count, $coverage)",
                ("$battle", battleId), ("$side", metric.Side), ("$source", metric.SourceInstanceId), ("$kind", metric.SourceKind), ("$metric", metric.Metric),
                ("$value", metric.Value), ("$unit", metric.Unit), ("$count", metric.EventCount), ("$coverage", metric.Coverage));
        // If an insert throws before this line, disposing the uncommitted transaction rolls back
        // the delete too, and the previous metrics survive.
        transaction.Commit();
    }

    public void SetRunMode(string runId, string mode) => SetRun(runId, ("game_mode", mode));
    public void SetRunPrestige(string runId, int prestige) => SetRun(runId, ("prestige", prestige));
    /// <summary>
    /// The bool settled is bound as the integer 0 or 1.
    /// </summary>
    public void SetRunProgress(string runId, int wins, int losses, int day, bool settled) =>
        SetRun(runId, ("wins", wins), ("losses", losses), ("day", day), ("settled", settled));
    /// <summary>
    /// A null result or prestige keeps the stored value because SetRun coalesces. For example, a
    /// completion with a null prestige leaves an earlier 15 in place.
    /// </summary>
    public void CompleteRun(string runId, DateTimeOffset completedAt, string? result, int? prestige) =>
        SetRun(runId, ("completed_at", completedAt.ToString("O")), ("result", result), ("prestige", prestige));
    public void SetSeasonRank(string runId, string snapshot) => SetRun(runId, ("season_rank", snapshot));

    /// <summary>
    /// Upserts only the given columns. For ("wins", 2) and ("day", 4) it builds INSERT INTO runs
    /// (run_id, wins, day) VALUES ($run, $wins, $day) ON CONFLICT (run_id) DO UPDATE SET wins =
    /// coalesce(excluded.wins, wins), day = coalesce(excluded.day, day). Because of coalesce, null
    /// never erases a value, so a column cannot be cleared this way. Column names are spliced into
    /// the SQL text and only values are parameters, so callers must pass fixed column names, as the
    /// wrappers above do.
    /// </summary>
    private void SetRun(string runId, params (string Column, object? Value)[] columns) => Execute(
        $"INSERT INTO runs (run_id, {string.Join(", ", columns.Select(column => column.Column))}) VALUES ($run, {string.Join(", ", columns.Select(column => "$" + column.Column))}) " +
        $"ON CONFLICT (run_id) DO UPDATE SET {string.Join(", ", columns.Select(column => $"{column.Column} = coalesce(excluded.{column.Column}, {column.Column})"))}",
        [("$run", runId), .. columns.Select(column => ("$" + column.Column, column.Value))]);

    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var connection = Open();
        Run(connection, sql, parameters);
    }

    /// <summary>
    /// Returns an opened connection that the caller owns and must dispose.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private static void Run(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Null is mapped to DBNull.Value so the column gets SQL NULL. The coalesce in SetRun
        // depends on this.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }
}
