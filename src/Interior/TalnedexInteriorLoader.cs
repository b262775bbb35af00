using DunGen.Graph;
using LethalLevelLoader;
using UnityEngine;

namespace ElriRio.Interior;

/// <summary>
/// Wraps the interior's DungeonFlow in an ExtendedDungeonFlow and registers it
/// as a custom dungeon with LethalLevelLoader, which matches it to moons and
/// generates it.
///
/// Experimentation is matched by planet name and the other moons by level tag;
/// both weights come from the plugin's settings.
/// </summary>
internal static class TalnedexInteriorLoader {
    /// <summary>The dungeon's name, as LLL knows it.</summary>
    public const string DungeonName = "TalnedexChat HQ";

    /// <summary>
    /// Both weights are read from the settings here, once; later changes to them don't reach the
    /// registered flow.
    /// </summary>
    public static void Register(DungeonFlow flow) {
        var extended = ScriptableObject.CreateInstance<ExtendedDungeonFlow>();
        extended.name = "ElriRioExtendedDungeonFlow";
        extended.contentSourceName = "ElriRio";
        extended.DungeonFlow = flow;
        extended.DungeonName = DungeonName;
        extended.MapTileSize = 1f;

        var levelMatching =
            LevelMatchingProperties.Create(extended);

        // Zero leaves Experimentation out, a positive value is used as it is,
        // and a negative value means "as common as the game's own interiors
        // there together", falling back to 300 until that is known.
        int onExperimentation = Plugin.InteriorExperimentationWeight.Value;
        int onOtherMoons = Plugin.InteriorOtherMoonsWeight.Value;
        if (onExperimentation != 0) {
            var experimentation =
                new StringWithRarity("Experimentation", onExperimentation > 0 ? onExperimentation : 300);
            levelMatching.planetNames.Add(experimentation);
            // The entry is passed by reference, so the hook can change its weight after
            // registration.
            if (onExperimentation < 0) {
                // The game's weights are read once LLL is about to set up.
                LethalLevelLoader.Plugin.onBeforeSetup += () => MatchVanillaWeight(experimentation);
            }
        } else {
            // Matched by name at weight 0, so the level tags below can't add Experimentation back.
            levelMatching.planetNames.Add(new StringWithRarity("Experimentation", 0));
        }
        // Zero or a negative value leaves every other moon out; only a positive weight adds the
        // two tags.
        if (onOtherMoons > 0) {
            // Vanilla and Custom both: LLL tags each moon's level as one or the
            // other depending where it came from.
            levelMatching.levelTags.Add(new StringWithRarity("Vanilla", onOtherMoons));
            levelMatching.levelTags.Add(new StringWithRarity("Custom", onOtherMoons));
        }

        extended.LevelMatchingProperties = levelMatching;

        LethalLevelLoader.PatchedContent.RegisterExtendedDungeonFlow(extended);

        Plugin.Log.LogInfo(
            $"Registered interior '{DungeonName}' with LethalLevelLoader " +
            $"(Experimentation weight {(onExperimentation < 0 ? "50/50" : onExperimentation.ToString())}, " +
            $"other moons {onOtherMoons}).");
    }

    /// <summary>
    /// Sets the entry's weight to the sum of the weights of the interiors
    /// Experimentation already lists. If those numbers are missing or add up
    /// to nothing, the entry keeps the weight it has.
    /// </summary>
    private static void MatchVanillaWeight(StringWithRarity entry) {
        // Any failure is only logged, and the entry keeps the 300 it started with.
        try {
            var round = Object.FindObjectOfType<StartOfRound>();
            if (round == null || round.levels == null) return;
            foreach (var level in round.levels) {
                if (level == null || level.PlanetName == null) continue;
                // Contains rather than equality, so a planet name with more around it still
                // matches. Only the first matching level is used.
                if (!level.PlanetName.Contains("Experimentation")) continue;
                if (level.dungeonFlowTypes == null) continue;
                int vanillaTotal = 0;
                foreach (var entryType in level.dungeonFlowTypes)
                    if (entryType != null) vanillaTotal += entryType.rarity;
                // Returning here also stops the search, so a later level with the same name is
                // never tried.
                if (vanillaTotal <= 0) return;
                // Rarities of 300 and 100 give this interior 400, half the chances on that moon.
                entry.Rarity = vanillaTotal;
                Plugin.Log.LogInfo(
                    $"TalnedexChat HQ weighs {vanillaTotal} on Experimentation, the same as the game's interiors there together.");
                return;
            }
        } catch (System.Exception failure) {
            Plugin.Log.LogWarning($"Couldn't match Experimentation's interior weights: {failure.Message}");
        }
    }
}
