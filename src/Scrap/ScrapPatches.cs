/*
 * Two Harmony patches tie the scrap to the game's rounds. The first has TalnedexScrap borrow
 * icons, sounds and spawn groups when StartOfRound wakes. The second puts the items into the
 * current level's scrap list only for the duration of one SpawnScrapInLevel call.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace ElriRio.Scrap
{
    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    static class ScrapBorrowPatch
    {
        static void Postfix(StartOfRound __instance)
        {
            TalnedexScrap.BorrowFromGame(__instance);
        }
    }

    // Adds the scrap to the level's list for this one spawn and takes it out
    // again afterwards, whatever happens in between.
    [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
    static class ScrapSpawnPatch
    {
        /// <summary>
        /// Shared by Prefix and Finalizer. It holds exactly the entries Prefix added, so Finalizer
        /// removes those and nothing the level already had.
        /// </summary>
        static readonly List<SpawnableItemWithRarity> added = new List<SpawnableItemWithRarity>();

        static void Prefix(RoundManager __instance)
        {
            added.Clear();
            int rarity = Plugin.ScrapRarity.Value;
            if (rarity <= 0 || __instance.currentLevel == null || TalnedexScrap.All.Count == 0)
                return;

            bool inHq;
            try
            {
                // An exception while checking the interior counts as not being in it, so with
                // OnlyInElriRio on, the items are simply left out.
                inHq = TalnedexScrap.InElriRio(__instance);
            }
            catch
            {
                inHq = false;
            }
            if (!inHq && Plugin.ScrapOnlyInHQ.Value)
                return;

            foreach (var item in TalnedexScrap.All)
            {
                var entry = new SpawnableItemWithRarity(item, rarity);
                __instance.currentLevel.spawnableScrap.Add(entry);
                added.Add(entry);
            }
            Plugin.Log.LogInfo($"Added {added.Count} TalnedexChat HQ scrap items to this level's scrap (rarity {rarity} each).");
        }

        /// <summary>
        /// A Harmony finalizer runs even when SpawnScrapInLevel throws, so the added entries are
        /// taken out again after a failed spawn too.
        /// </summary>
        static void Finalizer(RoundManager __instance)
        {
            if (__instance.currentLevel != null)
            {
                foreach (var entry in added)
                    __instance.currentLevel.spawnableScrap.Remove(entry);
            }
            added.Clear();
        }
    }
}
