// BepInEx 日志的替身（stand-in）：每条日志写成一行带级别的控制台输出。
using System;

namespace BepInEx.Logging;

public sealed class ManualLogSource(string sourceName)
{
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);
    /// <summary>
    /// Prints directly; BepInEx dispatches to registered listeners.
    /// </summary>
    private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
}
