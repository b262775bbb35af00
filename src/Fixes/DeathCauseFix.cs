using GameNetcodeStuff;
using HarmonyLib;

namespace ElriRio.Fixes;

/// <summary>
/// When KillPlayer kills the local player, the cause of death it was called
/// with is written back onto the player afterwards, so it is the one that is
/// kept.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
internal static class DeathCauseFix {
    [HarmonyPrefix, HarmonyPriority(800)]
    private static void Prefix(PlayerControllerB __instance, out bool __state) {
        // True only if this client owns the player and the player was alive going in. A remote
        // player, or one already dead, is left untouched.
        __state = __instance.IsOwner && !__instance.isPlayerDead;
    }

    [HarmonyPostfix]
    private static void Postfix(PlayerControllerB __instance, bool __state, CauseOfDeath causeOfDeath) {
        // Applies only when this very call did the killing.
        if (__state && __instance.isPlayerDead) {
            __instance.causeOfDeath = causeOfDeath;
        }
    }
}
