using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;

namespace ElriRio.Example;

/// <summary>
/// The host's part: what the game and BepInEx do around the plugin, and nothing more.
/// </summary>
public static class Host
{
    /// <summary>The plugins the game's BepInEx folder holds, each in its own folder, with the files beside them.</summary>
    public static readonly string[][] Plugins =
    {
        new[] { "ElriRio.dll", "elririo_assets.bundle" },
        new[] { "LethalLib.dll" },
        new[] { "LethalLevelLoader.dll" },
    };

    /// <summary>
    /// Lays out the game's folders under root, puts the built plugins and their files (all but
    /// those named in without) in the plugin folder, starts the network host and runs the
    /// chainloader.
    /// </summary>
    public static void Start(string root, params string[] without)
    {
        Chainloader.Initialize(root);
        foreach (var files in Plugins.Where(p => !without.Contains(p[0])))
        {
            var folder = Path.Combine(BepInEx.Paths.PluginPath, Path.GetFileNameWithoutExtension(files[0]));
            Directory.CreateDirectory(folder);
            foreach (var file in files.Where(f => !without.Contains(f))) File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file), true);
        }
        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        UnityEngine.Object.DontDestroyOnLoad(network.gameObject);
        network.StartHost();
        Chainloader.Start();
    }
}
