// BepInEx 宿主的替身（stand-in）：真实的 BepInEx 无法在此获得，这里只有插件用到的成员。
using System;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPluginAttribute(string guid, string name, string version) : Attribute
{
    public string GUID { get; } = guid;
    public string Name { get; } = name;
    public string Version { get; } = version;
}

/// <summary>
/// Unlike BepInEx, this base class does not derive from MonoBehaviour.
/// </summary>
public abstract class BaseUnityPlugin
{
    protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPluginAttribute>()?.Name ?? GetType().Name);
    protected ManualLogSource Logger { get; }
}

public static class Paths
{
    public static string GameRootPath { get; set; } = string.Empty;
}
