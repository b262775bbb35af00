// Stand-in for BepInEx's chainloader, which finds, orders and starts the plugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static readonly ManualLogSource log = Logging.Logger.CreateLogSource("BepInEx");
    private static GameObject manager;

    // The plugin being created right now; its constructor takes its info from here.
    internal static PluginInfo Creating;

    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

    public static void Initialize(string gameRootPath)
    {
        Paths.GameRootPath = Path.GetFullPath(gameRootPath);
        Directory.CreateDirectory(Paths.PluginPath);
        Directory.CreateDirectory(Paths.ConfigPath);
    }

    public static void Start()
    {
        var found = new List<PluginInfo>();
        // Unlike BepInEx, which reads plugin types with Mono.Cecil before loading anything, this
        // stub loads every DLL under the plugins folder into the process just to look for plugin
        // classes.
        foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            foreach (var info in PluginTypes(file).Select(t => new PluginInfo(t, file)))
            {
                if (PluginInfos.ContainsKey(info.Metadata.GUID) || found.Any(f => f.Metadata.GUID == info.Metadata.GUID)) log.LogWarning($"Skipping {info.Metadata.GUID} in {file}: already there");
                else found.Add(info);
            }
        }

        // Depth first, so each plugin comes after the present plugins it depends on.
        var ordered = new List<PluginInfo>();
        var seen = new HashSet<PluginInfo>();
        void Visit(PluginInfo info)
        {
            if (!seen.Add(info)) return;
            foreach (var dependency in info.Type.GetCustomAttributes<BepInDependency>())
                if (found.Find(f => f.Metadata.GUID == dependency.DependencyGUID) is { } target) Visit(target);
            ordered.Add(info);
        }
        found.ForEach(Visit);

        ordered.ForEach(Load);
        log.LogInfo("Chainloader startup complete");
    }

    private static void Load(PluginInfo info)
    {
        var name = $"[{info.Metadata.Name} {info.Metadata.Version}]";
        // Only the GUID is checked here, whereas BepInEx also checks a dependency's minimum
        // version and refuses plugins marked incompatible.
        var missing = info.Type.GetCustomAttributes<BepInDependency>()
            .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID))
            .Select(d => d.DependencyGUID).ToList();
        if (missing.Count > 0)
        {
            log.LogError($"Could not load {name} because it has missing dependencies: {string.Join(", ", missing)}");
            return;
        }
        log.LogInfo($"Loading {name}");
        PluginInfos[info.Metadata.GUID] = info;
        try
        {
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            Creating = info;
            manager.AddComponent(info.Type);
        }
        catch (Exception e)
        {
            // A plugin that could not be made is not loaded, so no other plugin may count on it.
            PluginInfos.Remove(info.Metadata.GUID);
            log.LogError($"Error loading {name}: {(e as TargetInvocationException)?.InnerException ?? e}");
        }
        finally
        {
            Creating = null;
        }
    }

    private static IEnumerable<Type> PluginTypes(string file)
    {
        Type[] types;
        try { types = Assembly.LoadFrom(file).GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
        catch (BadImageFormatException) { return []; }
        return types.Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.IsDefined(typeof(BepInPlugin)));
    }
}
