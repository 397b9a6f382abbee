/*
 * Harmony postfix on the game's NetMessageProcessor.DispatchMessage. After each dispatch it hands
 * the message to the optional opening observer, then to the optional trace.
 */
using System.Reflection;
using Bazaar.Diagnostics;
using HarmonyLib;

namespace BazaarAssistant.Plugin;

internal static class NetMessageDispatchTarget
{
    public static MethodInfo? Resolve() => AccessTools.Method("TheBazaar.NetMessageProcessor:DispatchMessage");
}

internal static class NetMessageDispatchPatch
{
    internal static PvpOpeningObserver? Observer { get; set; }
    internal static GameplayTrace? Trace { get; set; }

    /// <summary>
    /// __args holds the original arguments in order; a null message still reaches Observer but is
    /// not traced.
    /// </summary>
    public static void Postfix(object?[] __args)
    {
        var message = __args[0];
        Observer?.Observe(message, __args);
        if (message is not null) Trace?.Record(message, OpeningSnapshotMapper.TraceLiveState(message));
    }
}
