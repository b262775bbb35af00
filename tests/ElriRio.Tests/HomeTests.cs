using System;
using System.Linq;
using DunGen.Graph;
using ElriRio.Example;
using ElriRio.TalnedexGPT;
using UnityEngine;
using Xunit;

namespace ElriRio.Tests;

/// <summary>Job 9: TalnedexGPT arrives at HQ a while after the ship lands, far from the crew.</summary>
public class HomeTests : GameTest
{
    // Builds a round in the given interior, spawns its props and lands, calls during once 1.1 s
    // later (before the earliest arrival), and lets 4 s pass. The fixture's ArrivesAfterSeconds is
    // 2, so an arrival comes 1.2 to 2.8 s after its SpawnSyncedProps.
    private static (Round round, TalnedexGPTAI[] arrived, float after, Vector3 at) Arrive(string flow = "ElriRioFlow", Action<Round> during = null)
    {
        UnityEngine.Random.InitState(9);
        var round = Round.Build(seed: 9);
        round.Manager.dungeonGenerator.Generator.DungeonFlow = flow == "ElriRioFlow"
            ? (DungeonFlow)TalnedexAssets.InteriorFlow
            : round.Manager.dungeonFlowTypes[0].dungeonFlow;
        round.Manager.SpawnSyncedProps();
        round.Land();
        float landed = Time.time, after = -1f;
        var at = Vector3.zero;
        while (Time.time < landed + 4f)
        {
            Engine.Step(0.05f);
            if (during != null && Time.time > landed + 1.1f)
            {
                during(round);
                during = null;
            }
            var first = UnityEngine.Object.FindObjectOfType<TalnedexGPTAI>();
            if (after < 0f && first != null) (after, at) = (Time.time - landed, first.transform.position);
        }
        var arrived = UnityEngine.Object.FindObjectsOfType<TalnedexGPTAI>();
        Engine.ClearScene();
        Engine.Run(0.2f);
        return (round, arrived, after, at);
    }

    [Fact]
    public void HeArrivesAtTheNodeFarthestFromTheCrew()
    {
        int spawnedBefore = TalnedexGPTBuilder.EnemyType.numberSpawned;
        var (round, arrived, after, at) = Arrive();
        var gpt = Assert.Single(arrived);
        Assert.InRange(after, 1.2f, 2.85f);
        Assert.Equal(new Vector3(0f, 0f, 20f), at);
        Assert.Equal(1f, round.Manager.currentEnemyPower);
        Assert.Equal(spawnedBefore + 1, TalnedexGPTBuilder.EnemyType.numberSpawned);
        Assert.Contains("[Info:ElriRio] TalnedexGPT has come in to work at TalnedexChat HQ.", BepInEx.Logging.Logger.Lines);
    }

    [Fact]
    public void HeStaysAwayElsewhereOnANewDayWhenLeavingWhenThereOrWhenSwitchedOff()
    {
        Assert.Empty(Arrive("Level1Flow").arrived);
        Assert.Empty(Arrive(during: r => r.Start.randomMapSeed = 10).arrived);
        Assert.Empty(Arrive(during: r => r.Start.shipIsLeaving = true).arrived);
        Assert.Single(Arrive(during: r => r.Manager.SpawnEnemyGameObject(new Vector3(-12f, 0f, -12f), 0f, -1, TalnedexGPTBuilder.EnemyType)).arrived);
        // A second SpawnSyncedProps replaces the pending arrival: he comes after its own delay.
        var (_, again, after, _) = Arrive(during: r => r.Manager.SpawnSyncedProps());
        Assert.Single(again);
        Assert.InRange(after, 2.3f, 3.95f);
        Plugin.TalnedexGPTAlwaysInHQ.Value = false;
        try
        {
            Assert.Empty(Arrive().arrived);
        }
        finally
        {
            Plugin.TalnedexGPTAlwaysInHQ.Value = true;
        }
    }
}
