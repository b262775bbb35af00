// Stand-in for BepInEx's plugin base class, plugin attributes and folder paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin(string guid, string name, string version) : Attribute
{
    public string GUID { get; } = guid;
    public string Name { get; } = name;
    public string Version { get; } = version;
}

/// <summary>
/// Unlike BepInEx, this attribute takes no minimum dependency version.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency(string dependencyGUID, BepInDependency.DependencyFlags flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
{
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2,
    }

    public string DependencyGUID { get; } = dependencyGUID;
    public DependencyFlags Flags { get; } = flags;
}

public sealed class PluginInfo
{
    /// <summary>
    /// Unlike BepInEx, this PluginInfo carries no Instance, Dependencies or Processes.
    /// </summary>
    internal PluginInfo(Type type, string location)
    {
        Type = type;
        Metadata = type.GetCustomAttribute<BepInPlugin>();
        Location = location;
    }

    internal Type Type { get; }

    public BepInPlugin Metadata { get; }
    public string Location { get; }
}

public static class Paths
{
    /// <summary>
    /// Until Chainloader.Initialize sets it, the root is the working directory, not the game's
    /// folder as in BepInEx.
    /// </summary>
    public static string GameRootPath { get; internal set; } = Directory.GetCurrentDirectory();
    public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
    public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        // The chainloader's info knows where the DLL was found; a plugin made elsewhere describes itself.
        Info = Chainloader.Creating?.Type == GetType() ? Chainloader.Creating : new PluginInfo(GetType(), GetType().Assembly.Location);
        var metadata = Info.Metadata ?? throw new InvalidOperationException($"{GetType()} has no [BepInPlugin].");
        Logger = Logging.Logger.CreateLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
    }

    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
    public PluginInfo Info { get; }
}
