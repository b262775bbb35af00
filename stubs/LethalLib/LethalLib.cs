// Stand-in for LethalLib, the plugin that registers other plugins' network prefabs, items and enemies with the game.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin(ModGUID, "LethalLib", "0.16.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "evaisa.lethallib";

        private void Awake()
        {
            new Harmony(ModGUID).Patch(AccessTools.Method(typeof(StartOfRound), "Awake"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(JoinRound)));
        }

        // When the round wakes, what was registered joins the game's lists.
        private static void JoinRound(StartOfRound __instance)
        {
            Modules.Items.JoinRound(__instance);
            Modules.Enemies.JoinRound(__instance);
        }
    }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        private static GameObject holder;

        // A prefab sits under an inactive holder, so it never runs itself; its copies do.
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (holder == null)
            {
                holder = new GameObject("LethalLib network prefabs");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }

    public static class Levels
    {
        [System.Flags]
        public enum LevelTypes
        {
            All = -1,
        }
    }

    public static class Items
    {
        public static readonly List<Item> Registered = new();

        public static void RegisterItem(Item item) => Registered.Add(item);

        internal static void JoinRound(StartOfRound round)
        {
            if (round.allItemsList == null) return;
            foreach (var item in Registered.Where(i => !round.allItemsList.itemsList.Contains(i)))
                round.allItemsList.itemsList.Add(item);
        }
    }

    public static class Enemies
    {
        public enum SpawnType
        {
            Default = 0,
        }

        public static readonly List<(EnemyType type, int rarity, Levels.LevelTypes levels, SpawnType spawnType)> Registered = new();

        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType,
            TerminalNode infoNode = null, TerminalKeyword infoKeyword = null) =>
            Registered.Add((enemy, rarity, levelFlags, spawnType));

        // All is the only level set here, so every level takes each enemy into its inside list.
        internal static void JoinRound(StartOfRound round)
        {
            foreach (var (type, rarity, _, _) in Registered)
                foreach (var level in round.levels.Where(l => l != null && l.Enemies.All(e => e.enemyType != type)))
                    level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = type, rarity = rarity });
        }
    }
}
