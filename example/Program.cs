using System;
using System.IO;
using System.Linq;
using ElriRio.TalnedexGPT;
using UnityEngine;

namespace ElriRio.Example;

/// <summary>
/// The start: `example [--root folder] [--without file]...`. The game's folders go under root (by
/// default Game/ next to this program), and the plugins or files named after --without (such as
/// LethalLib.dll or elririo_assets.bundle) are left out of the plugin folder. It loads the plugins, then plays one short round at TalnedexChat HQ
/// on Experimentation.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var root = Path.Combine(AppContext.BaseDirectory, "Game");
        var without = args.Where((a, i) => i > 0 && args[i - 1] == "--without").ToArray();
        var rootAt = Array.IndexOf(args, "--root");
        if (rootAt >= 0 && rootAt + 1 < args.Length) root = args[rootAt + 1];

        // A first start gets a short wait for TalnedexGPT, so the round stays short.
        var config = Path.Combine(root, "BepInEx", "config", "talnedex.elririo.cfg");
        if (!File.Exists(config))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, "[TalnedexGPT]\nArrivesAfterSeconds = 5\n");
        }

        Host.Start(root, without);
        // A few seconds of frames, so what the plugin loads over several frames finishes.
        Engine.Run(3f);
        if (TalnedexGPTBuilder.EnemyType == null) return;

        // The landing on Experimentation: this seed's pick is the HQ interior.
        UnityEngine.Random.InitState(2);
        var round = Round.Build();
        round.Manager.GenerateNewFloor();
        round.Manager.SpawnScrapInLevel();
        round.Manager.SpawnSyncedProps();
        round.Land();
        // Without LethalLevelLoader the game keeps its own interiors, and he doesn't come.
        if (round.Manager.dungeonGenerator.Generator.DungeonFlow != TalnedexAssets.InteriorFlow) return;
        for (float waited = 0f; waited < 300f && UnityEngine.Object.FindObjectOfType<TalnedexGPTAI>() == null; waited += 0.1f)
            Engine.Step(0.1f);
    }
}
