// Stand-in for LethalLevelLoader, the plugin that adds custom interiors to the game's moons.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using DunGen.Graph;
using HarmonyLib;
using UnityEngine;

namespace LethalLevelLoader
{
    [BepInPlugin("imabatby.lethallevelloader", "LethalLevelLoader", "1.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        // Every level of the game itself carries this tag.
        private const string GameTag = "Vanilla";
        private static readonly Dictionary<SelectableLevel, List<(DungeonFlow flow, int weight)>> Matched = new();

        public static event Action onBeforeSetup;

        private void Awake()
        {
            var harmony = new Harmony(Info.Metadata.GUID);
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Awake"), postfix: new HarmonyMethod(typeof(Plugin), nameof(Setup)));
            harmony.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(PickInterior)));
        }

        // Matches each registered interior to the game's levels: by a planet name the level's name
        // contains, else by one of the level's tags.
        private static void Setup(StartOfRound __instance)
        {
            onBeforeSetup?.Invoke();
            Matched.Clear();
            foreach (var level in __instance.levels.Where(l => l != null))
            {
                Matched[level] = new List<(DungeonFlow, int)>();
                foreach (var extended in PatchedContent.ExtendedDungeonFlows)
                {
                    var matching = extended.LevelMatchingProperties;
                    var entry = matching.planetNames.FirstOrDefault(p => level.PlanetName.Contains(p.Name, StringComparison.OrdinalIgnoreCase))
                        ?? matching.levelTags.FirstOrDefault(t => t.Name == GameTag);
                    if (entry != null && entry.Rarity > 0) Matched[level].Add((extended.DungeonFlow, entry.Rarity));
                }
            }
        }

        // A landing picks the interior by weight among the level's own interiors and the matched ones.
        private static bool PickInterior(RoundManager __instance)
        {
            var level = __instance.currentLevel;
            var choices = level.dungeonFlowTypes.Where(t => t.rarity > 0)
                .Select(t => (flow: __instance.dungeonFlowTypes[t.id].dungeonFlow, weight: t.rarity)).ToList();
            if (Matched.TryGetValue(level, out var extra)) choices.AddRange(extra);
            int roll = UnityEngine.Random.Range(0, choices.Sum(c => c.weight));
            foreach (var (flow, weight) in choices)
            {
                if ((roll -= weight) >= 0) continue;
                __instance.dungeonGenerator.Generator.DungeonFlow = flow;
                break;
            }
            return false;
        }
    }

    public class ExtendedContent : ScriptableObject
    {
        public string contentSourceName = "";
    }

    public class ExtendedDungeonFlow : ExtendedContent
    {
        public DungeonFlow DungeonFlow;
        public string DungeonName = "";
        public float MapTileSize = 1f;
        public LevelMatchingProperties LevelMatchingProperties;
    }

    public class LevelMatchingProperties : ScriptableObject
    {
        public List<StringWithRarity> planetNames = new();
        public List<StringWithRarity> levelTags = new();

        public static LevelMatchingProperties Create(ExtendedContent extendedContent)
        {
            var properties = CreateInstance<LevelMatchingProperties>();
            properties.name = extendedContent.name + "LevelMatchingProperties";
            return properties;
        }
    }

    [Serializable]
    public class StringWithRarity
    {
        public string Name;
        public int Rarity;

        public StringWithRarity(string name, int rarity)
        {
            Name = name;
            Rarity = rarity;
        }
    }

    public static class PatchedContent
    {
        public static readonly List<ExtendedDungeonFlow> ExtendedDungeonFlows = new();

        public static void RegisterExtendedDungeonFlow(ExtendedDungeonFlow extendedDungeonFlow) => ExtendedDungeonFlows.Add(extendedDungeonFlow);
    }
}
