using System.Collections;
using HarmonyLib;
using ElriRio.Scrap;
using UnityEngine;
using UnityEngine.AI;

namespace ElriRio.TalnedexGPT;

/// <summary>
/// When the ship lands at TalnedexChat HQ, TalnedexGPT shows up inside the building a while later,
/// at the spot furthest from the crew.
/// </summary>
[HarmonyPatch(typeof(RoundManager), "SpawnSyncedProps")]
internal static class TalnedexGPTHomePatch
{
    /// <summary>
    /// Only one arrival is pending at a time. A new SpawnSyncedProps cancels the earlier one.
    /// </summary>
    private static Coroutine? waiting;

    private static void Postfix(RoundManager __instance)
    {
        if (!__instance.IsServer || !Plugin.TalnedexGPTAlwaysInHQ.Value) return;
        if (TalnedexGPTBuilder.EnemyType == null) return; // assets failed to load — never make a null spawn

        bool atHQ;
        // Any exception from the check counts as not being at HQ.
        try { atHQ = TalnedexScrap.InElriRio(__instance); } catch { atHQ = false; }
        if (!atHQ) return;

        if (waiting != null) Plugin.Coroutines.StopCoroutine(waiting);
        // The map seed identifies the day the arrival belongs to.
        waiting = Plugin.Coroutines.StartCoroutine(Arrive(StartOfRound.Instance.randomMapSeed));
    }

    private static IEnumerator Arrive(int day)
    {
        float waited = 0f;
        while (StartOfRound.Instance != null && !StartOfRound.Instance.shipHasLanded)
        {
            // Gives up if the ship hasn't landed within 120 seconds.
            if ((waited += Time.deltaTime) > 120f) yield break;
            yield return null;
        }

        // not instant: the crew arrives, the ship settles, and then he turns up
        var after = Plugin.TalnedexGPTArrivesAfter.Value;
        // Example: with ArrivesAfter at 60, the delay falls between 36 and 84 seconds.
        yield return new WaitForSeconds(Random.Range(after * 0.6f, after * 1.4f));

        var start = StartOfRound.Instance;
        var rm = RoundManager.Instance;
        waiting = null;
        // A different seed means another day has started, so this arrival is dropped.
        if (start == null || rm == null || start.randomMapSeed != day || start.inShipPhase
            || !start.shipHasLanded || start.shipIsLeaving) yield break;
        if (Object.FindObjectOfType<TalnedexGPTAI>() != null) yield break; // he beat us to it

        // no inside nodes, nowhere to put him
        if (rm.insideAINodes == null || rm.insideAINodes.Length == 0) yield break;

        // the node the crew is furthest from
        var spot = Vector3.zero;
        float best = -1f;
        foreach (var node in rm.insideAINodes)
        {
            if (node == null) continue;
            float nearest = float.MaxValue;
            foreach (var p in start.allPlayerScripts)
            {
                // With no living players, nearest stays at MaxValue, and the first non-null node
                // wins.
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                nearest = Mathf.Min(nearest, Vector3.Distance(p.transform.position, node.transform.position));
            }
            if (nearest > best) { best = nearest; spot = node.transform.position; }
        }
        // Below zero only when every node was null.
        if (best < 0f) yield break;
        // Snaps to the NavMesh within 4 units, or skips the spawn.
        if (!NavMesh.SamplePosition(spot, out var hit, 4f, NavMesh.AllAreas)) yield break;

        var enemy = TalnedexGPTBuilder.EnemyType;
        rm.SpawnEnemyGameObject(hit.position, Random.Range(0f, 360f), -1, enemy);
        // Counted in enemy power and spawn count the same way as a regular spawn.
        rm.currentEnemyPower += enemy.PowerLevel;
        enemy.numberSpawned++;
        Plugin.Log.LogInfo("TalnedexGPT has come in to work at TalnedexChat HQ.");
    }
}
