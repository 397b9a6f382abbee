// 《The Bazaar》游戏客户端的替身（stand-in）：只有插件读取的类型与成员，都是普通数据，不含游戏逻辑。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BazaarGameClient.Domain.Models.Cards;

namespace TheBazaar;

public enum ECombatantId { Player, Opponent }
public enum EInventorySection { Hand }

public sealed class NetMessageProcessor
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DispatchMessage(object message, bool isSpectatePlayback) { }
}

public sealed record NetMessageRunInitialized(string RunId, string PlayMode);
public sealed record NetMessageGameSim(GameSimData Data);
public sealed record GameSimData(GameState CurrentState, RunProgress Run, SimPlayer Player, List<object> Events, Dictionary<string, Card>? Cards = null);
public sealed record GameState(string StateName, PvpOpponent? PvpOpponent = null);
public sealed record PvpOpponent(string Name, string Hero);
public sealed record RunProgress(int Victories, int Defeats, int Day);
public sealed record SimPlayer(Dictionary<string, int> Attributes);
public sealed record GameSimEventCardSpawned(string InstanceId, ECombatantId CombatantId, EInventorySection Section, int Socket);
public sealed record GameSimEventPlayerSkillEquipped(string InstanceId, ECombatantId Owner);
public sealed record GameSimEventRunCompleted;

public sealed record NetMessageCombatSim(CombatSimData Data);
public sealed record CombatSimData(ECombatantId Winner, ECombatantId Loser, List<CombatFrame> Frames, Dictionary<string, Dictionary<string, int>> CardStats);
public sealed record CombatFrame(CombatantUpdate PlayerUpdates, CombatantUpdate OpponentUpdates, List<CombatEvent> Events);
public sealed record CombatantUpdate(Dictionary<string, int> Attributes);
public sealed record CombatEvent(string ActionType, string Source);

public sealed record RunState(string Id, int Day, int Hour, RunPlayer Player);
public sealed record RunPlayer(string Hero, Dictionary<string, int> Attributes, List<Card> Skills);

public static class Data
{
    public static RunState? Run { get; set; }
    public static PvpOpponent? SimPvpOpponent { get; set; }
    public static bool HasActiveRun { get; set; }
    public static List<Card> Cards { get; } = [];
    public static Card? GetCard(string instanceId) => Cards.Find(card => card.InstanceId == instanceId);
    public static List<T> GetCards<T>(ECombatantId owner, EInventorySection section) =>
        Cards.Where(card => card.Owner == owner && card.Section == section).OfType<T>().ToList();
}

public static class ClientCache
{
    public static RankCache Rank { get; } = new();
    public static SeasonCache CurrentSeason { get; } = new();
}

public sealed class RankCache
{
    public SeasonRank? Value { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
}

public sealed record SeasonRank(string Rank, int Division, int RankPoints, int SeasonID, int Rating);

public sealed class SeasonCache
{
    public Season? Value { get; set; }
}

public sealed record Season(int id, string name, string title, DateTime start);
