/*
 * Checks the seven scrap items the plugin adds: their names, value ranges, weights and flags, the
 * parts they take from the game's Teapot, and how they enter a level's spawnable scrap. Each test
 * builds a fresh round with Round.Build. ScrapRound seeds the random generator and fixes the count
 * at 400 so that shares can be counted. Spawn runs the manager's SpawnScrapInLevel in a chosen
 * interior and keeps only the new pieces of the plugin's items. Dispose sets the plugin settings
 * the tests change back to the values ScrapRound's Teapot weight assumes.
 */
using System;
using System.Linq;
using DunGen.Graph;
using ElriRio.Example;
using ElriRio.Scrap;
using UnityEngine;
using Xunit;

namespace ElriRio.Tests;

/// <summary>Jobs 14 and 15: the scrap joins the game, borrows from its scrap and spawns.</summary>
public class ScrapTests : GameTest
{
    /// <summary>
    /// The interior treated as HQ here; Spawn compares spawns inside it with spawns in any other
    /// flow.
    /// </summary>
    static DungeonFlow Hq => (DungeonFlow)TalnedexGPT.TalnedexAssets.InteriorFlow;

    /// <summary>
    /// Rarity 35 and HQ-only are the values ScrapRound's 7 × 35 Teapot weight and the elsewhere
    /// test start from, so they are restored even when a test fails.
    /// </summary>
    public override void Dispose()
    {
        (Plugin.ScrapRarity.Value, Plugin.ScrapOnlyInHQ.Value) = (35, true);
        base.Dispose();
    }

    [Fact]
    public void ScrapJoinsTheGameAndBorrowsFromItsScrap()
    {
        var round = Round.Build();
        // Skip(1) leaves out the list's first item, so the seven compared below are the plugin's,
        // in the order they were added.
        var items = round.Start.allItemsList.itemsList.Skip(1).ToArray();
        // Weights are rounded to three places because they are floats; the comparison is ordered,
        // so any change in registration order fails here.
        Assert.Equal(new[] { ("Golden balloon", 112, 238, 1f), ("Party die", 70, 150, 1.038f), ("Festival melon", 125, 250, 1.229f),
                ("Casino chips", 50, 130, 1.019f), ("Golden king", 200, 350, 1.152f), ("TalnedexGPT's spare hat", 75, 175, 1.01f),
                ("TalnedexChat mug", 30, 90, 1.029f) },
            items.Select(i => (i.itemName, i.minValue, i.maxValue, MathF.Round(i.weight, 3))));
        Assert.Equal(new[] { "Festival melon" }, items.Where(i => i.twoHanded).Select(i => i.itemName));
        Assert.Equal(new[] { "Golden king" }, items.Where(i => i.isConductiveMetal).Select(i => i.itemName));
        // Each spawn prefab needs a BoxCollider of its own, not one on a child.
        Assert.All(items, i => Assert.NotNull(i.spawnPrefab.GetComponent<BoxCollider>()));
        // The scan node may sit on an inactive child, hence the true; its header must repeat the
        // item's name.
        Assert.Equal(items.Select(i => i.itemName), items.Select(i => i.spawnPrefab.GetComponentInChildren<ScanNodeProperties>(true).headerText));
        Assert.All(items, i => Assert.Equal(("TeapotIcon", "TeapotGrab", "TeapotDrop"), (i.itemIcon.name, i.grabSFX.name, i.dropSFX.name)));
        // Only the first letter of each spawn position type's name is compared, one string per
        // item.
        Assert.Equal(new[] { "G", "GST", "G", "GST", "GST", "G", "GST" },
            items.Select(i => string.Concat(i.spawnPositionTypes.Select(g => g.name[0]))));
    }

    /// <summary>
    /// Two builds in a row act as two wakes of the plugin against fresh game assets.
    /// </summary>
    [Fact]
    public void SecondWakeKeepsWhatWasBorrowedAndFillsWhatIsMissing()
    {
        Round.Build();
        // The first item keeps what it borrowed; the second has one borrowed field cleared before
        // the second wake.
        var (kept, emptied) = (TalnedexScrap.All[0], TalnedexScrap.All[1]);
        var icon = kept.itemIcon;
        emptied.grabSFX = null;
        var second = Round.Build();
        Assert.Same(icon, kept.itemIcon);
        // The second round's Teapot has a different icon, so keeping the first icon is a real
        // choice and not a coincidence.
        Assert.NotSame(second.Teapot.itemIcon, kept.itemIcon);
        // The cleared sound is filled again, from the new Teapot.
        Assert.Same(second.Teapot.grabSFX, emptied.grabSFX);
    }

    [Fact]
    public void ScrapSpawnsAtHqAtItsRarity()
    {
        var round = ScrapRound();
        var ours = Spawn(round, Hq);
        // The seven at rarity 35 each weigh as much as the level's Teapot: about half of the 400.
        Assert.InRange(ours.Length, 170, 230);
        // All seven items show up among the roughly 200 pieces.
        Assert.Equal(7, ours.Select(s => s.itemProperties).Distinct().Count());
        // The bounds are 0.4 times the item's 200–350 range.
        Assert.All(ours.Where(s => s.itemProperties.itemName == "Golden king"), s => Assert.InRange(s.scrapValue, 80, 140));
        Assert.Contains("[Info:ElriRio] Added 7 TalnedexChat HQ scrap items to this level's scrap (rarity 35 each).", BepInEx.Logging.Logger.Lines);
    }

    [Fact]
    public void ScrapStaysOutElsewhereAtRarityZeroAndLeavesTheListAsItWasWhenTheSpawnThrows()
    {
        var round = ScrapRound();
        var elsewhere = round.Manager.dungeonFlowTypes[0].dungeonFlow;
        // With HQ-only on, nothing of ours spawns in another interior.
        Assert.Empty(Spawn(round, elsewhere));
        Plugin.ScrapOnlyInHQ.Value = false;
        Assert.NotEmpty(Spawn(round, elsewhere));
        Plugin.ScrapRarity.Value = 0;
        // Rarity 0 keeps the scrap out even in HQ.
        Assert.Empty(Spawn(round, Hq));

        // No AI nodes make the spawn fail at its first piece, after the patch has added the scrap.
        Plugin.ScrapRarity.Value = 35;
        // A null AI-node list makes the spawn throw after the plugin has added its entries.
        round.Manager.insideAINodes = null;
        var before = round.Experimentation.spawnableScrap.ToList();
        Assert.Throws<NullReferenceException>(() => round.Manager.SpawnScrapInLevel());
        // The entries are taken out again even though the spawn threw.
        Assert.Equal(before, round.Experimentation.spawnableScrap);
    }

    // A round whose level holds the game's Teapot at the weight of the seven together and spawns 400 pieces.
    static Round ScrapRound()
    {
        // A fixed seed makes the 400 draws repeatable, so the 170–230 range holds.
        UnityEngine.Random.InitState(3);
        var round = Round.Build();
        // Weight 245 equals the seven items at 35 each, so ours should get half the draws: 200 of
        // 400.
        round.Experimentation.spawnableScrap.Add(new SpawnableItemWithRarity(round.Teapot, 7 * 35));
        // Equal minimum and maximum pin the piece count at exactly 400.
        round.Experimentation.minScrap = round.Experimentation.maxScrap = 400;
        return round;
    }

    // Spawns the level's scrap in that interior and returns the pieces of ours it made; the level's list is as before.
    static GrabbableObject[] Spawn(Round round, DungeonFlow interior)
    {
        // The patch decides HQ or not from the generator's current flow.
        round.Manager.dungeonGenerator.Generator.DungeonFlow = interior;
        var before = round.Experimentation.spawnableScrap.ToList();
        // Objects already in the scene are left out of the result.
        var old = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
        round.Manager.SpawnScrapInLevel();
        // The plugin's additions must not remain in the level's list after the spawn.
        Assert.Equal(before, round.Experimentation.spawnableScrap);
        return UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Except(old).Where(s => TalnedexScrap.All.Contains(s.itemProperties)).ToArray();
    }
}
