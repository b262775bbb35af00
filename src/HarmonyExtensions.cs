using System;
using HarmonyLib;

namespace ElriRio;

/// <summary>
/// Lib.Harmony patches a whole assembly at once; the plugin applies its patch classes one at a
/// time, so each can be read and switched on its own.
/// </summary>
internal static class HarmonyExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
