// 宿主示例（stand-in）：扮演 BepInEx 创建插件并像 Unity 一样调用 Awake，再扮演游戏分发一整局排位赛的消息。
using System;
using System.Collections.Generic;
using System.Reflection;
using BazaarAssistant.Plugin;
using BazaarGameClient.Domain.Models.Cards;
using BepInEx;
using TheBazaar;
using TheBazaar.UI.EndOfRun;

namespace PluginHost;

public static class Program
{
    /// <summary>
    /// Takes the game root path from the first command-line argument; with no arguments, args[0]
    /// throws IndexOutOfRangeException.
    /// </summary>
    public static void Main(string[] args) => Run(args[0]);

    public static void Run(string gameRoot)
    {
        // Fills the static Data and ClientCache state first, so it is in place before Awake runs
        // and before the messages below are dispatched.
        Data.Run = new("run-1", 13, 4, new("Vanessa", new() { ["Prestige"] = 12, ["HealthMax"] = 300 }, [Card("s1", ECombatantId.Player, 0)]));
        Data.HasActiveRun = true;
        // These card ids (p1, p2, o1, s2) are the same ones the combat events and frames below
        // refer to; p1 and p2 sit in player sockets 0 and 2.
        Data.Cards.AddRange([Card("p1", ECombatantId.Player, 0), Card("p2", ECombatantId.Player, 2), Card("o1", ECombatantId.Opponent, 0), Card("s2", ECombatantId.Opponent, 0)]);
        ClientCache.CurrentSeason.Value = new(7, "第七赛季", "Season 7", new DateTime(2026, 11, 1));

        // Set before Awake so the root path is already available when the plugin starts.
        Paths.GameRootPath = gameRoot;
        // Awake is non-public, so it is found by reflection with Instance | NonPublic; if it is
        // not found, the null-forgiving Invoke throws NullReferenceException.
        typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(new Plugin(), null);

        // The messages follow the order of a ranked run: run start, shop at 9 victories, PvP
        // combat with opponent spawn and skill events, a combat sim with DamageDone per card (p1
        // 120, o1 80), then victory at 10.
        var processor = new NetMessageProcessor();
        processor.DispatchMessage(new NetMessageRunInitialized("run-1", "Ranked"), false);
        processor.DispatchMessage(GameSim("Shop", 9), false);
        processor.DispatchMessage(GameSim("PVPCombat", 9, new GameSimEventCardSpawned("o1", ECombatantId.Opponent, EInventorySection.Hand, 0),
            new GameSimEventPlayerSkillEquipped("s2", ECombatantId.Opponent)), false);
        processor.DispatchMessage(new NetMessageCombatSim(new(ECombatantId.Player, ECombatantId.Opponent,
            [Frame("CardCharge", "p1"), Frame("CardFreeze", "o1")], new() { ["p1"] = new() { ["DamageDone"] = 120 }, ["o1"] = new() { ["DamageDone"] = 80 } })), false);
        processor.DispatchMessage(GameSim("EndRunVictory", 10, new GameSimEventRunCompleted()), false);

        // The current rank is set before Init runs, and Init receives different Gold values; Wait
        // blocks until the returned task completes.
        ClientCache.Rank.Value = new("Gold", 2, 40, 7, 1650);
        new EndOfRunRankController().Init(new(new(new("Gold", 3, 80, 7, 1600)))).Wait();
    }

    /// <summary>
    /// Each card is Silver, Small, in Hand, tagged Weapon with DamageAmount 20; the template id is
    /// "template-" plus the id, so p1 gives template-p1.
    /// </summary>
    private static Card Card(string id, ECombatantId owner, int socket) =>
        new(id, "template-" + id, owner, EInventorySection.Hand, socket, "Silver", "Small", new("Card " + id), ["Weapon"], new() { ["DamageAmount"] = 20 });

    /// <summary>
    /// Gold is fixed at 7; the params events are copied into a list by the spread.
    /// </summary>
    private static NetMessageGameSim GameSim(string stateName, int victories, params object[] events) =>
        new(new(new(stateName, new("rival-account", "Dooley")), new(victories, 3, 13), new(new() { ["Gold"] = 7 }), [.. events]));

    /// <summary>
    /// Each frame has fixed HealthMax values of 300 and 250 and exactly one action from the given
    /// source.
    /// </summary>
    private static CombatFrame Frame(string action, string source) =>
        new(new(new() { ["HealthMax"] = 300 }), new(new() { ["HealthMax"] = 250 }), [new(action, source)]);
}
