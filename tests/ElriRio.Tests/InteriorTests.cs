/*
 * Checks how often level generation picks the TalnedexChat HQ interior under different weight
 * settings, and that the interior is skipped when the loader is absent. HqShare seeds Unity's
 * random source with 5, generates 2000 floors on each of two moons and counts how many used the HQ
 * flow. HqShareRegisteredWith swaps the registered flows and the weight settings for one
 * measurement and puts both back, even when that measurement fails.
 */
using System.Linq;
using ElriRio.Example;
using ElriRio.Interior;
using LethalLevelLoader;
using UnityEngine;
using Xunit;

namespace ElriRio.Tests;

/// <summary>Job 16: the interior is registered with the loader at the set odds.</summary>
public class InteriorTests : GameTest
{
    /// <summary>
    /// The flow object the registered interior must point at; each generated floor's flow is
    /// compared against it.
    /// </summary>
    static Object Hq => TalnedexGPT.TalnedexAssets.InteriorFlow;

    [Fact]
    public void LandingsPickHqAsOftenAsTheGameInteriorsOnExperimentationAndAtOtherMoonsElsewhere()
    {
        var round = Round.Build();
        // Experimentation's own 300 + 100 against HQ's 400; Titan's own 300 against 150.
        Assert.Equal((0.5, 0.3), HqShare(round));
        Assert.Contains("[Info:ElriRio] TalnedexChat HQ weighs 400 on Experimentation, the same as the game's interiors there together.", BepInEx.Logging.Logger.Lines);
        Assert.Equal("TalnedexChat HQ", PatchedContent.ExtendedDungeonFlows.Single(f => f.DungeonFlow == Hq).DungeonName);
    }

    [Fact]
    public void PositiveWeightsAreUsedAsTheyAreAndZeroLeavesMoonsOut()
    {
        // 100 against Experimentation's 400 gives 100 / 500 = 0.2, and 0 keeps HQ off Titan; with
        // 0 and 300, HQ is absent from Experimentation and takes 300 / 600 = 0.5 on Titan.
        Assert.Equal((0.2, 0.0), HqShareRegisteredWith(100, 0));
        Assert.Equal((0.0, 0.5), HqShareRegisteredWith(0, 300));
    }

    [Fact]
    public void WithoutTheLoaderTheInteriorIsSkippedAndTheRestLoads()
    {
        var output = Example(null, "--without", "LethalLevelLoader.dll");
        var warned = output.IndexOf("[Warning:ElriRio] LethalLevelLoader is not installed: the TalnedexChat HQ interior is not registered.");
        // InRange fails if the warning is missing, or comes before the scrap line or after the
        // loaded line.
        Assert.InRange(warned, output.IndexOf("[Info:ElriRio] Registered 7 TalnedexChat HQ scrap items."), output.IndexOf("[Info:ElriRio] ElriRio 0.2.1 loaded."));
    }

    // The share of 2000 landings on each moon that pick HQ, to one place.
    static (double experimentation, double titan) HqShare(Round round)
    {
        // A fixed seed, so the counts, and with them the rounded shares, repeat from run to run.
        Random.InitState(5);
        double Share(SelectableLevel level)
        {
            round.Manager.currentLevel = level;
            return System.Math.Round(Enumerable.Range(0, 2000).Count(_ =>
            {
                round.Manager.GenerateNewFloor();
                return round.Manager.dungeonGenerator.Generator.DungeonFlow == Hq;
            }) / 2000.0, 1);
        }
        return (Share(round.Experimentation), Share(round.Titan));
    }

    // Registers the interior with these settings in place of the plugin's own registration for one round.
    static (double, double) HqShareRegisteredWith(int experimentation, int otherMoons)
    {
        var registered = PatchedContent.ExtendedDungeonFlows.ToArray();
        // Cleared so that only the registration made here is in the list the new round reads.
        PatchedContent.ExtendedDungeonFlows.Clear();
        (Plugin.InteriorExperimentationWeight.Value, Plugin.InteriorOtherMoonsWeight.Value) = (experimentation, otherMoons);
        try
        {
            TalnedexInteriorLoader.Register((DunGen.Graph.DungeonFlow)Hq);
            return HqShare(Round.Build());
        }
        finally
        {
            (Plugin.InteriorExperimentationWeight.Value, Plugin.InteriorOtherMoonsWeight.Value) = (-1, 150);
            PatchedContent.ExtendedDungeonFlows.Clear();
            PatchedContent.ExtendedDungeonFlows.AddRange(registered);
        }
    }
}
