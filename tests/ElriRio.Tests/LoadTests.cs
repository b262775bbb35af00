/*
 * Checks what the plugin leaves behind after the chainloader starts it: its log lines, the enemy,
 * items, knight and interior it registered, the Harmony patches it owns and the config file it
 * writes. The last two tests rerun the example with one file left out and read its console output
 * instead of the shared game state.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using LethalLevelLoader;
using LethalLib.Modules;
using Xunit;

namespace ElriRio.Tests;

/// <summary>Jobs 1 and 2: the plugin's start through the chainloader, and its settings.</summary>
public class LoadTests : GameTest
{
    [Fact]
    public void StartRegistersEverythingAndPatchesTheGame()
    {
        Assert.Contains("[Info:ElriRio] ElriRio 0.2.1 loaded.", BepInEx.Logging.Logger.Lines);
        var gpt = Assert.Single(Enemies.Registered, e => e.type.enemyName == "TalnedexGPT");
        Assert.Equal((40, Levels.LevelTypes.All), (gpt.rarity, gpt.levels));
        // Item names are compared in registration order.
        Assert.Equal(new[] { "Golden balloon", "Party die", "Festival melon", "Casino chips", "Golden king", "TalnedexGPT's spare hat", "TalnedexChat mug" },
            Items.Registered.Select(i => i.itemName));
        Assert.NotNull(Knight.KnightBuilder.EnemyType.enemyPrefab.GetComponent<Knight.KnightAI>());
        var flow = Assert.Single(PatchedContent.ExtendedDungeonFlows);
        Assert.Equal(("TalnedexChat HQ", "ElriRioFlow"), (flow.DungeonName, flow.DungeonFlow.name));

        // Collects every prefix, postfix and finalizer on every patched method, keeps those whose
        // owner is the plugin's Guid and reduces them to distinct class names; transpilers are not
        // counted.
        var patchClasses = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
            .Where(p => p.owner == Plugin.Guid).Select(p => p.PatchMethod.DeclaringType.Name).Distinct();
        Assert.Equal(new[] { "DealerSpotPatch", "DeathCauseFix", "KnightSpotPatch", "LootBugPatch", "ScrapBorrowPatch", "ScrapSpawnPatch", "TalnedexGPTHomePatch" },
            patchClasses.Order());
    }

    [Fact]
    public void SettingsAreWrittenWithTheirDescriptionsAndEditsAreRead()
    {
        var text = File.ReadAllText(Path.Combine(Root, "BepInEx", "config", "talnedex.elririo.cfg"));
        // Splitting before each line that starts with '[' gives one piece per section, and Skip(1)
        // drops the text before the first header. Each piece maps its name, up to ']', to the
        // number of lines shaped 'Name = ', which are the settings, since description lines start
        // with '#'.
        var sections = Regex.Split(text, @"^\[", RegexOptions.Multiline).Skip(1)
            .ToDictionary(s => s[..s.IndexOf(']')], s => Regex.Matches(s, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Equal(new[] { ("TalnedexGPT", 15), ("Dealer", 3), ("InteriorOdds", 2), ("Scrap", 2), ("Knight", 6), ("LootBug", 1) },
            sections.Select(s => (s.Key, s.Value)));
        // A description is written as a '##' line, followed by the type and the default, then the
        // setting line.
        Assert.Contains("## Hits to kill (a shovel hit is 1). He never heals.\n# Setting type: Int32\n# Default value: 7\nHealth = 7\n", text);
        // The file holds 2 and the bound setting reads 2f, so the value is taken from the file.
        Assert.Contains("ArrivesAfterSeconds = 2\n", text);
        Assert.Equal(2f, Plugin.TalnedexGPTArrivesAfter.Value);
    }

    [Fact]
    public void WithoutTheBundleTheFallbacksAreUsedAndTheRestLoads()
    {
        var output = Example(null, "--without", "elririo_assets.bundle");
        // Without the bundle every part that needs a model warns and is skipped, yet the plugin
        // still finishes loading.
        Assert.Contains("[Warning:ElriRio] No elririo_assets.bundle next to the DLL: TalnedexGPT uses the placeholder monitor.", output);
        Assert.Contains("[Warning:ElriRio] Bundle has no model for scrap 'TalnedexMug': skipped.", output);
        Assert.Contains("[Info:ElriRio] Registered 0 TalnedexChat HQ scrap items.", output);
        Assert.Contains("[Warning:ElriRio] Bundle has no knight model: the Knight is skipped.", output);
        Assert.Contains("[Warning:ElriRio] The asset bundle has no interior: TalnedexChat HQ is not registered.", output);
        Assert.Contains("[Info:ElriRio] ElriRio 0.2.1 loaded.", output);
    }

    [Fact]
    public void ChainloaderRefusesThePluginWithoutLethalLib()
    {
        var output = Example(null, "--without", "LethalLib.dll");
        Assert.Contains("[Error:BepInEx] Could not load [ElriRio 0.2.1] because it has missing dependencies: evaisa.lethallib", output);
        // Not even the plugin's own loaded line appears in the output.
        Assert.DoesNotContain("loaded.", output);
    }
}
