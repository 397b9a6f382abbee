/*
 * Hooks the game's network message dispatcher with Harmony postfixes and turns the messages it
 * sees into local battle and run records. Awake first builds the SQLite store and the anonymizer,
 * then patches the dispatch target, and only then assigns the observer to NetMessageDispatchPatch.
 * If store setup fails or no target is found, nothing is patched. PvpOpeningObserver carries
 * per-run state from one message to the next: a run-initialized message sets the run id and mode,
 * a game-sim message in PVPCombat records an opening, the next combat-sim message completes it,
 * and a terminal state closes the run. SeasonRankCapture saves a ranked run's final rank after
 * CompleteActiveRun marks that run as pending.
 */
using BazaarAssistant.Recorder;
using BepInEx;
using BepInEx.Logging;
using Bazaar.Diagnostics;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BazaarAssistant.Plugin;

[BepInPlugin(PluginId, "大巴扎助手", "0.1.16")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginId = "dev.bazaar.assistant";

    private void Awake()
    {
        PvpOpeningObserver observer;
        try
        {
            // Creating the store and anonymizer can throw from file or database setup. Any such
            // failure is logged, and Awake returns before any Harmony patch is applied, so the
            // game runs unhooked.
            var (store, anonymizer) = RecorderBootstrap.Create();
            observer = new PvpOpeningObserver(message => Logger.LogInfo(message), message => Logger.LogError(message), new OpeningSnapshotMapper(), store, anonymizer);
        }
        catch (Exception error)
        {
            Logger.LogError($"无法初始化本地战绩存储：{error.Message}");
            return;
        }
        var target = NetMessageDispatchTarget.Resolve();
        if (target is null)
        {
            Logger.LogWarning("未找到 NetMessageProcessor 消息分发方法；本次不会采集 PvP 开局。");
            return;
        }

        var harmony = new Harmony(PluginId);
        harmony.Patch(target,
            postfix: new(typeof(NetMessageDispatchPatch), nameof(NetMessageDispatchPatch.Postfix)));
        NetMessageDispatchPatch.Observer = observer;
        // Rank capture is optional. Install throws when the rank cache, its Value setter or the
        // end-of-run Init method cannot be resolved, and only the exception type is logged. The
        // dispatch patch stays in place.
        try { SeasonRankCapture.Install(harmony, observer, message => Logger.LogWarning(message)); } catch (Exception error) { Logger.LogWarning($"局末段位监听不可用：{error.GetType().Name}"); }
        // Trace files go under the game root. The platform tag is "windows" on Windows and "macos"
        // on every other OS.
        NetMessageDispatchPatch.Trace = new GameplayTrace(Path.Combine(Paths.GameRootPath, "BazaarAssistant", "gameplay-traces"), RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "windows" : "macos", snapshot => JsonConvert.SerializeObject(snapshot));
        Logger.LogInfo($"已只读监听 {target.DeclaringType?.FullName}.{target.Name}，等待 PvP 开局兼容性验证。");
    }
}

internal sealed class PvpOpeningObserver(
    Action<string> info,
    Action<string> error,
    OpeningSnapshotMapper mapper,
    SqliteOpeningBattleStore store,
    OpponentAnonymizer anonymizer,
    Func<string?>? readEtag = null)
{
    private readonly Func<string?> _readEtag = readEtag ?? CurrentGameDataEtag;
    /// <summary>
    /// Compared by reference, so a message object dispatched again while in PVPCombat does not
    /// record a second opening.
    /// </summary>
    private object? _lastOpeningMessage;
    private OpeningBattleRecord? _pendingOpening;
    private string? _serverRunId, _activeRunId, _gameMode;
    /// <summary>
    /// Nullable so that "unknown" differs from false. A run end is detected only on a true-to-false
    /// transition.
    /// </summary>
    private bool? _lastHasActiveRun;
    private int? _lastPrestige;
    internal string? PendingRankRun { get; private set; }
    /// <summary>
    /// Writes only while runId still equals the pending run, then clears it. A second call, or a
    /// call for an older run, writes nothing.
    /// </summary>
    internal void SaveSeasonRank(string runId, string snapshot) { if (PendingRankRun == runId) { store.SetSeasonRank(runId, snapshot); PendingRankRun = null; } }

    public void Observe(object? message, object?[] args)
    {
        // A true second argument marks spectate playback, and those messages are ignored entirely.
        if (message is null || IsSpectatePlayback(args)) return;
        if (OpeningSnapshotMapper.Kind(message) == "NetMessageRunInitialized")
        {
            var serverRunId = ReadPath(message, "RunId")?.ToString();
            if (!string.IsNullOrWhiteSpace(serverRunId))
            {
                // A new server run id drops any rank still pending from the previous run.
                PendingRankRun = null;
                // The mode resets only when the run id changes. A repeated initialization for the
                // same run without a recognised PlayMode keeps the earlier mode.
                if (_serverRunId != serverRunId) _gameMode = null;
                var playMode = ReadPath(message, "PlayMode")?.ToString();
                if (playMode is "Ranked" or "Unranked") { _gameMode = playMode; store.SetRunMode(serverRunId, playMode); }
                // Resetting prestige and active-run tracking makes the first game-sim of this run
                // write prestige, and it cannot inherit a stale run-end transition.
                _serverRunId = serverRunId; _activeRunId = serverRunId; _lastPrestige = null; _lastHasActiveRun = null; info("已获取服务端 RunId，后续 PvP 将按同一局归档。");
            }
            return;
        }
        if (OpeningSnapshotMapper.Kind(message) == "NetMessageCombatSim") { CompletePendingBattle(message); return; }
        if (OpeningSnapshotMapper.Kind(message) != "NetMessageGameSim") return;
        var prestige = mapper.ResolvePlayerPrestige();
        if (prestige.HasValue)
        {
            if (prestige != _lastPrestige && !string.IsNullOrWhiteSpace(_activeRunId)) { store.SetRunPrestige(_activeRunId, prestige.Value); info($"威望更新：{prestige.Value}"); }
            _lastPrestige = prestige;
        }
        var stateName = ReadPath(message, "Data", "CurrentState", "StateName")?.ToString();
        var terminal = TerminalRunResult(stateName);
        var hasActiveRun = mapper.HasActiveRun();
        // Example: the previous game-sim saw an active run (true) and this one sees false, so
        // runEnded is true. A null reading leaves _lastHasActiveRun untouched and cannot trigger
        // an end.
        var runEnded = _lastHasActiveRun == true && hasActiveRun == false;
        if (hasActiveRun.HasValue) _lastHasActiveRun = hasActiveRun;
        // Completion comes from either the state name or a GameSimEventRunCompleted event. Only
        // the state name supplies a win or loss result.
        var completed = terminal.Completed || HasRunCompletedEvent(message);
        var progress = mapper.ResolveRunProgress(message, completed);
        // Settled progress is written first, because CompleteActiveRun clears _activeRunId, and
        // after that CaptureRunProgress would do nothing.
        if (completed || runEnded)
        { CaptureRunProgress(progress, completed, terminal.Result); CompleteActiveRun(terminal.Result, completed); return; }
        if (!string.Equals(stateName, "PVPCombat", StringComparison.Ordinal)) { CaptureRunProgress(progress, false, null); return; }
        if (ReferenceEquals(message, _lastOpeningMessage)) return;
        _lastOpeningMessage = message;
        var record = mapper.Map(message, anonymizer, _gameMode);
        record.GameDataEtag = _readEtag();
        var originalRunId = record.RunId;
        // Used only in the log line. It follows the same priority as the id chosen below.
        var runSource = !string.IsNullOrWhiteSpace(_serverRunId) ? "server" : !string.IsNullOrWhiteSpace(originalRunId) ? "game-state" : "process-fallback";
        // Priority: the server run id, then the id the mapper read from game state, then the
        // current active run, then a fresh GUID as 32 hex digits without hyphens.
        record.RunId = _serverRunId ?? originalRunId ?? _activeRunId ?? Guid.NewGuid().ToString("N");
        store.InsertIfAbsent(record);
        // Set after the insert so that the progress write below and later prestige updates target
        // this record's run.
        _activeRunId = record.RunId;
        CaptureRunProgress(progress, false, null);
        // Held until the next combat-sim message fills in the player's board, result and metrics.
        _pendingOpening = record;
        info($"已记录 PvP 开局：第 {record.Day?.ToString() ?? "?"} 天，RunId 来源 {runSource}，双方物品 {record.PlayerItems.Count}/{record.OpponentItems.Count}，技能 {record.PlayerSkills.Count}/{record.OpponentSkills.Count}，等待本方棋盘与结果。");
    }

    private void CaptureRunProgress((int Wins, int Losses, int Day)? progress, bool settled, string? result = null)
    {
        // Nothing is written before a run id exists or when the mapper returned no progress.
        if (_activeRunId is null || progress is not { } value) return;
        // A "win" with fewer than 10 wins is not written. Example: Wins 9 skips the write, while
        // Wins 10 passes.
        if (result == "win" && value.Wins < 10) return;
        store.SetRunProgress(_activeRunId, value.Wins, value.Losses, value.Day, settled);
    }

    private void CompletePendingBattle(object combatMessage)
    {
        // A combat sim with no opening recorded since the last completion is ignored.
        if (_pendingOpening is null) return;
        var items = mapper.CapturePlayerItems(out var reason);
        var result = mapper.ResolveResult(combatMessage);
        var duration = mapper.ResolveCombatDurationMilliseconds(combatMessage);
        var metrics = mapper.CaptureMetrics(combatMessage, _pendingOpening, items);
        // Board, result and duration are saved outside the try. A failure there propagates and
        // leaves _pendingOpening set, while a metrics failure is only logged and the opening is
        // still cleared.
        store.CompletePlayerOpening(_pendingOpening.BattleId, items, result, duration);
        try
        {
            store.ReplaceMetrics(_pendingOpening.BattleId, metrics);
            info($"已补全 PvP 开局：本方物品 {items.Count}，复盘指标 {metrics.Count}，逻辑时长 {duration?.ToString() ?? "unknown"}ms，结果 {result ?? "unknown"}{(reason is null ? string.Empty : "，读取失败：" + reason)}。");
        }
        catch (Exception exception) { error("补全 PvP 指标失败：" + exception.GetType().Name + ": " + exception.Message); }
        _pendingOpening = null;
    }

    private void CompleteActiveRun(string? result, bool reportedCompletion)
    {
        if (string.IsNullOrWhiteSpace(_activeRunId)) return;
        // Prefers a fresh prestige reading and falls back to the last value seen.
        var completedPrestige = mapper.ResolvePlayerPrestige() ?? _lastPrestige;
        store.CompleteRun(_activeRunId, DateTimeOffset.UtcNow, result, completedPrestige);
        info("已结束当前 run 生命周期" + (completedPrestige.HasValue ? $"，威望 {completedPrestige}" : string.Empty) + "。");
        // A rank is awaited only when completion was reported by state or event and the mode was
        // Ranked. A run that merely stopped being active sets none.
        PendingRankRun = reportedCompletion && _gameMode == "Ranked" ? _activeRunId : null;
        // With the server id cleared, the next opening without a new initialization falls back to
        // the game-state id or a GUID.
        _serverRunId = null;
        _activeRunId = null;
        _gameMode = null;
        _lastHasActiveRun = null;
    }

    /// <summary>
    /// Checks several candidate cache folders under the user profile in order and takes the first
    /// one holding manifest.json. It returns that folder's lowercase GameData ETag, or null if no
    /// folder matches, the pattern fails, or any read throws.
    /// </summary>
    internal static string? CurrentGameDataEtag()
    {
        try
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var cache = Array.Find(new[] { Path.Combine(profile, "Library", "Application Support", "com.TempoStorm.TheBazaar", "prod", "cache"), Path.Combine(profile, "AppData", "LocalLow", "com.TempoStorm.TheBazaar", "prod", "cache"), Path.Combine(profile, "AppData", "LocalLow", "TempoStorm", "TheBazaar", "prod", "cache"), Path.Combine(profile, "AppData", "LocalLow", "Tempo Storm", "The Bazaar", "prod", "cache") }, cache => File.Exists(Path.Combine(cache, "manifest.json")));
            if (cache is null) return null;
            var manifest = File.ReadAllText(Path.Combine(cache, "manifest.json"));
            // Takes the first ETag inside the GameData object before any nested brace, allows an
            // escaped quote ahead of the value, and captures 16 to 128 hex characters.
            var match = System.Text.RegularExpressions.Regex.Match(manifest, "\"GameData\"\\s*:\\s*\\{[^{}]*?\"ETag\"\\s*:\\s*\"(?:\\\\\")?(?<etag>[0-9a-fA-F]{16,128})");
            return match.Success ? match.Groups["etag"].Value.ToLowerInvariant() : null;
        }
        catch { return null; }
    }

    private static (bool Completed, string? Result) TerminalRunResult(string? stateName)
    {
        // Case-insensitive substring checks, with victory tested before defeat. Example:
        // "EndRunVictoryState" gives (true, "win"), "GameOverScreen" gives (true, null), and blank
        // gives (false, null).
        if (string.IsNullOrWhiteSpace(stateName)) return (false, null);
        if (stateName!.IndexOf("EndRunVictory", StringComparison.OrdinalIgnoreCase) >= 0) return (true, "win");
        if (stateName.IndexOf("EndRunDefeat", StringComparison.OrdinalIgnoreCase) >= 0) return (true, "loss");
        return (stateName.IndexOf("RunComplete", StringComparison.OrdinalIgnoreCase) >= 0 || stateName.IndexOf("GameOver", StringComparison.OrdinalIgnoreCase) >= 0 || stateName.IndexOf("RunOver", StringComparison.OrdinalIgnoreCase) >= 0, null);
    }

    private static bool HasRunCompletedEvent(object message)
    {
        // A null or non-enumerable Data.Events means no completion event.
        if (ReadPath(message, "Data", "Events") is not System.Collections.IEnumerable events) return false;
        foreach (var @event in events) if (OpeningSnapshotMapper.Kind(@event) == "GameSimEventRunCompleted") return true;
        return false;
    }

    private static bool IsSpectatePlayback(object?[] args) => args.Length > 1 && args[1] is bool playback && playback;

    private static object? ReadPath(object source, params string[] names)
    {
        var current = source;
        // Each name is applied to the previous step's result, so a missing link yields whatever
        // Value returns for it.
        foreach (var name in names) current = OpeningSnapshotMapper.Value(current, name);
        return current;
    }
}
/// <summary>
/// Creates the BazaarAssistant folder and the battles database, and writes a 32-byte random key
/// file only when none exists. Later sessions reuse that file, so the anonymizer receives the same
/// bytes each time.
/// </summary>
internal static class RecorderBootstrap
{
    public static (SqliteOpeningBattleStore Store, OpponentAnonymizer Anonymizer) Create()
    {
        var directory = Path.Combine(Paths.GameRootPath, "BazaarAssistant");
        Directory.CreateDirectory(directory);
        var secretPath = Path.Combine(directory, "opponent-secret.bin");
        if (!File.Exists(secretPath))
        {
            var secret = new byte[32];
            using (var generator = System.Security.Cryptography.RandomNumberGenerator.Create()) generator.GetBytes(secret);
            File.WriteAllBytes(secretPath, secret);
        }

        var store = new SqliteOpeningBattleStore(Path.Combine(directory, "battles.db"));
        // Initialize runs before the store is handed to the observer.
        store.Initialize();
        return (store, new OpponentAnonymizer(File.ReadAllBytes(secretPath)));
    }
}

/// <summary>
/// Captures the end-of-run rank through two postfixes. The rank cache's Value setter records which
/// pending run the refresh belongs to. The rank screen's Init waits for its task and saves the rank
/// only when both point at the same pending run.
/// </summary>
internal static class SeasonRankCapture
{
    private static PvpOpeningObserver? _observer;
    private static Action<string>? _warning;
    private static object? _rankCache, _seasonCache;
    private static string? _refreshedRun;
    internal static void Install(Harmony harmony, PvpOpeningObserver observer, Action<string> warning)
    {
        _observer = observer; _warning = warning;
        // Rank is required and throws when missing. CurrentSeason may be null, which only drops
        // the season name, title and start.
        _rankCache = Read(AccessTools.TypeByName("TheBazaar.ClientCache"), "Rank") ?? throw new MissingMemberException("TheBazaar.ClientCache.Rank");
        _seasonCache = Read(AccessTools.TypeByName("TheBazaar.ClientCache"), "CurrentSeason");
        var set = AccessTools.PropertySetter(_rankCache.GetType(), "Value") ?? throw new MissingMethodException("Rank.Value setter");
        var init = AccessTools.Method(AccessTools.TypeByName("TheBazaar.UI.EndOfRun.EndOfRunRankController"), "Init") ?? throw new MissingMethodException("EndOfRunRankController.Init");
        harmony.Patch(set, postfix: new(typeof(SeasonRankCapture), nameof(RankUpdated)));
        harmony.Patch(init, postfix: new(typeof(SeasonRankCapture), nameof(RankReady)));
    }
    private static void RankUpdated(object __instance)
    {
        // Only the ClientCache rank instance counts. Other instances of the same type are ignored.
        if (ReferenceEquals(__instance, _rankCache))
            _refreshedRun = _observer?.PendingRankRun;
    }
    /// <summary>
    /// Being async void, the postfix returns at once and the remainder runs when Init's task
    /// completes. Nothing awaits it, so failures are caught here.
    /// </summary>
    private static async void RankReady(object __instance, object __0, Task<bool> __result)
    {
        var runId = _observer?.PendingRankRun;
        if (runId is null || runId != _refreshedRun) return;
        try
        {
            // The pre-run rating is read from Init's first argument before awaiting.
            var before = Read(Read(__0, "CommonData"), "CurrentSeasonRank");
            var beforeSeason = Number(before, "SeasonID");
            var beforeRating = Number(before, "Rating");
            // During the await the pending run may have been saved or replaced, so both ids are
            // checked again. A false task result also stops here.
            if (!await __result || runId != _observer?.PendingRankRun || runId != _refreshedRun) return;
            var rank = Read(_rankCache, "Value");
            var tier = Read(rank, "Rank")?.ToString();
            if (tier is not ("Bronze" or "Silver" or "Gold" or "Diamond" or "Legendary")) return;
            // The cache must match the controller's post-run tier, division and points, so a rank
            // that does not agree with the screen is not saved.
            if (tier != Read(__instance, "postRunRank")?.ToString()) return;
            if (Read(rank, "Division") is not int division || division != Number(__instance, "postRunRankDivision")) return;
            if (Read(rank, "RankPoints") is not int points || points != Number(__instance, "postRunRankPoints")) return;
            if (Read(rank, "SeasonID") is not int season || season <= 0) return;
            var leaderboardPosition = Number(__instance, "postRunLeaderboardPosition");
            var current = Read(_seasonCache, "Value");
            var sameSeason = Number(current, "id") == season;
            // The earlier rating is kept only for the same season. Example: a before value in
            // season 5 with a current season of 5 keeps its rating, but season 4 becomes null.
            var beforeSnapshot = beforeSeason == season ? beforeRating : null;
            var name = sameSeason ? Read(current, "name") as string : null;
            var title = sameSeason ? Read(current, "title") as string : null;
            // The start is kept only after year 2000, in round-trip "O" format.
            var started = sameSeason && Read(current, "start") is DateTime start && start.Year > 2000 ? start.ToString("O") : null;
            // The leaderboard position is emitted only for Legendary with a positive value, and
            // SaveSeasonRank rechecks the pending run before writing.
            _observer.SaveSeasonRank(runId, JsonConvert.SerializeObject(new { SeasonId = season, Tier = tier, Division = division, RankPoints = points, Rating = Number(rank, "Rating"), BeforeRating = beforeSnapshot, Name = name, Title = title, SeasonStart = started, LeaderboardPosition = tier == "Legendary" && leaderboardPosition > 0 ? leaderboardPosition : null, CapturedAt = DateTimeOffset.UtcNow.ToString("O") }));
        }
        catch (Exception error) { _warning?.Invoke("局末段位采集失败：" + error.GetType().Name); }
    }
    private static object? Read(object? source, string name) => OpeningSnapshotMapper.Value(source, name);
    /// <summary>
    /// Only a boxed int counts. Null or any other type yields null.
    /// </summary>
    private static int? Number(object? source, string name) => Read(source, name) is int value ? value : null;
}
