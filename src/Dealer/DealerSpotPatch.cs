using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ElriRio.Dealer;

/// <summary>
/// A transform called TalnedexDealerSpot anywhere in a level spawns the Dealer's
/// table at it. The host spawns it once the round's synced props are spawned,
/// and adds it to the round's synced objects.
/// </summary>
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnSyncedProps))]
internal static class DealerSpotPatch {
    /// <summary>The name of the transform that marks where the table goes.</summary>
    public const string MarkerName = "TalnedexDealerSpot";

    private static void Postfix(RoundManager __instance) {
        // Only the host spawns the table; the network spawn brings it to clients. A null Prefab
        // means the table was never built.
        if (!__instance.IsServer || DealerBuilder.Prefab == null) return;

        // Searches every transform in the scene; only the first marker found gets a table.
        foreach (var transform in Object.FindObjectsOfType<Transform>()) {
            if (transform.name != MarkerName) continue;

            // A null container leaves the table at the scene root.
            var container = __instance.mapPropsContainer != null
                ? __instance.mapPropsContainer.transform
                : null;
            var table = Object.Instantiate(
                DealerBuilder.Prefab,
                transform.position,
                transform.rotation,
                container
            );
            table.GetComponent<NetworkObject>().Spawn(true);
            // Tracked with the round's other synced objects.
            __instance.spawnedSyncedObjects.Add(table);
            Plugin.Log.LogInfo("Spawned the Dealer's table in the casino room.");
            return;
        }
    }
}
