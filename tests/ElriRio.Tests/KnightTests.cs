using System;
using System.Linq;
using ElriRio.Example;
using ElriRio.Knight;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ElriRio.Tests;

/// <summary>Jobs 12 and 13: the Knight is placed in the chess hall at (30, 0, 0) and hunts.</summary>
public class KnightTests : GameTest
{
    private Round round;
    private KnightAI knight;

    private PlayerControllerB P0 => round.Players[0];
    private Vector3 At => knight.transform.position;
    private int logFrom;

    private string Voice => string.Join(",", knight.creatureVoice.oneShots.Select(s => s.clip.name));

    public override void Dispose()
    {
        Plugin.KnightSpawnChance.Value = Plugin.KnightSpawnChance.DefaultValue;
        Plugin.KnightWakeDistance.Value = Plugin.KnightWakeDistance.DefaultValue;
        Plugin.KnightMovesPerHunt.Value = Plugin.KnightMovesPerHunt.DefaultValue;
        Plugin.KnightStunSeconds.Value = Plugin.KnightStunSeconds.DefaultValue;
        Plugin.KnightStepDistance.Value = Plugin.KnightStepDistance.DefaultValue;
        base.Dispose();
    }

    // A round with the Knight placed, and the local player standing at the spot while it settles.
    private void Board(Vector3 start)
    {
        Engine.ClearScene();
        logFrom = BepInEx.Logging.Logger.Lines.Count;
        round = Round.Build();
        round.Manager.SpawnSyncedProps();
        knight = UnityEngine.Object.FindObjectOfType<KnightAI>();
        P0.transform.position = start;
        Engine.Run(4f);
    }

    // Walks the player straight to a spot, a 0.02 s frame at a time, stopping early once `until` holds.
    private static void Walk(PlayerControllerB p, Vector3 to, float speed = 4f, Func<bool> until = null)
    {
        while (p.transform.position != to && !(until?.Invoke() ?? false))
        {
            p.transform.position = Vector3.MoveTowards(p.transform.position, to, speed * 0.02f);
            Engine.Step(0.02f);
        }
    }

    [Fact]
    public void KnightStandsOnItsMarkerAtHomeInTheHall()
    {
        Board(new Vector3(0f, 0f, -6f));
        Assert.Equal(("(30.00, 0.00, 0.00)", 270f), (At.ToString(), Mathf.Round(knight.transform.eulerAngles.y)));
        var home = (Bounds)AccessTools.Field(typeof(KnightAI), "home").GetValue(knight);
        Assert.Equal((new Vector3(30f, 2f, 0f), new Vector3(5.25f, 2f, 5.25f)), (home.center, home.extents));
        Assert.Contains("[Info:ElriRio] The Knight is on the board in the chess hall.", BepInEx.Logging.Logger.Lines.Skip(logFrom));

        Plugin.KnightSpawnChance.Value = 0f;
        Board(new Vector3(0f, 0f, -6f));
        Assert.Null(knight);
        Assert.Contains("[Info:ElriRio] The chess hall's Knight stays away this time.", BepInEx.Logging.Logger.Lines.Skip(logFrom));
    }

    [Fact]
    public void KnightWakesOnAWalkerAndLeapsAKnightsMoveAheadOfThem()
    {
        AccessTools.Field(typeof(KnightAI), "tipShown").SetValue(null, false);
        Board(new Vector3(26f, 0f, -5f));
        Engine.Run(2f);
        Assert.Equal(KnightAI.StateStatue, knight.currentBehaviourStateIndex);

        var mark = knight.mark.gameObject;
        Walk(P0, new Vector3(26f, 0f, 5f), until: () => mark.activeSelf);
        Assert.Equal(("Check.", "The Knight moves when you move.", true), round.Hud.tips.Single());
        Assert.Equal((KnightAI.StateHunt, P0), (knight.currentBehaviourStateIndex, knight.targetPlayer));
        // Winding up, with the landing marked two squares on from the walker's way and one across.
        Assert.Equal("(28.00, 0.05, 4.00)", mark.transform.position.ToString());
        Assert.InRange(P0.transform.position.z, 0f, 1.1f); // 5 m on from where it woke, at most 1 m out

        Engine.Run(0.58f);
        Assert.Equal("(30.00, 0.00, 0.00)", At.ToString());
        Engine.Run(0.04f);
        Assert.Equal("(28.00, 0.00, 4.00)", At.ToString());
    }

    [Fact]
    public void KnightFollowsAWalkerOutThroughTheDoorway()
    {
        // The doorway in the west wall at x = 24 is the way out; landings are ranked by the walk
        // around the walls, not the straight line.
        Plugin.KnightWakeDistance.Value = 8f;
        Plugin.KnightStepDistance.Value = 4f;
        Board(new Vector3(26f, 0f, -4f));
        Walk(P0, new Vector3(26f, 0f, 0f));
        Assert.Equal(KnightAI.StateHunt, knight.currentBehaviourStateIndex);
        var start = At;
        var heading = new Vector3(8f, 0f, 0f);
        Walk(P0, heading, until: () => At != start); // the body lands at once
        Assert.True(Vector3.Distance(At, heading) < Vector3.Distance(start, heading), $"{start} -> {At}");
    }

    [Fact]
    public void KnightWakesOnlyOnWalkingInItsHomeOrInSightWithinWakeDistance()
    {
        Board(new Vector3(26f, 0f, -5f));
        Walk(P0, new Vector3(26f, 0f, -3f), 0.5f); // too slow
        P0.transform.position = new Vector3(26f, 0f, 4f); // a teleport
        Engine.Run(1f);
        P0.transform.position = new Vector3(23.7f, 0f, 1.5f); // behind the hall's west wall, within 7 m
        Engine.Run(0.5f);
        Walk(P0, new Vector3(23.7f, 0f, 2.5f));
        Walk(P0, new Vector3(23.7f, 0f, 1.5f));
        Walk(P0, new Vector3(19f, 0f, 0f)); // past the doorway, in sight beyond 7 m
        Walk(P0, new Vector3(21f, 0f, 0f));
        Assert.Equal(KnightAI.StateStatue, knight.currentBehaviourStateIndex);
        Walk(P0, new Vector3(23.5f, 0f, -0.8f)); // in the doorway, within 7 m
        Walk(P0, new Vector3(23.5f, 0f, 0.8f));
        Assert.Equal(KnightAI.StateHunt, knight.currentBehaviourStateIndex);

        // Anywhere in the hall, but not in its outer 0.75 m, however far off.
        Plugin.KnightWakeDistance.Value = 1f;
        Board(new Vector3(24.5f, 0f, -4f));
        Walk(P0, new Vector3(24.5f, 0f, 4f));
        P0.transform.position = new Vector3(19f, 0f, 0f);
        Engine.Run(0.5f);
        Walk(P0, new Vector3(23.5f, 0f, 0f));
        Assert.Equal(KnightAI.StateStatue, knight.currentBehaviourStateIndex);
        Walk(P0, new Vector3(25f, 0f, 0f));
        Walk(P0, new Vector3(25f, 0f, -4f), until: () => knight.targetPlayer == P0);
        Assert.Equal(("Check.", "The Knight has chosen you."), round.Hud.tips.Select(t => (t.header, t.body)).Single());
    }

    [Fact]
    public void KnightCrushesOnlyAWalkerItLandsBeside()
    {
        Board(new Vector3(35f, 0f, 2f));
        Walk(P0, new Vector3(20f, 0f, 2f), until: () => P0.isPlayerDead);
        Assert.Equal(("(26.00, 0.00, 2.00)", CauseOfDeath.Crushing), (At.ToString(), P0.causeOfDeath));
        Assert.Equal("KnightCheck,KnightTick,KnightCapture", Voice);

        Board(new Vector3(35f, 0f, 3.4f));
        Walk(P0, new Vector3(20f, 0f, 3.4f), until: () => knight.creatureSFX.oneShots.Count > 0); // landed
        Assert.Equal(("(26.00, 0.00, 2.00)", false), (At.ToString(), P0.isPlayerDead)); // 1.6 m off
    }

    [Fact]
    public void KnightGivesUpAfterItsMovesAndRestsDeaf()
    {
        Plugin.KnightMovesPerHunt.Value = 2;
        Board(new Vector3(26f, 0f, -5f));
        Walk(P0, new Vector3(26f, 0f, 5f));
        Walk(P0, new Vector3(14f, 0f, 5f), until: () => Voice.EndsWith("GiveUp"));
        Assert.Equal(("KnightCheck,KnightTick,KnightTick,KnightGiveUp", KnightAI.StateStatue), (Voice, knight.currentBehaviourStateIndex));
        // It followed the walker out over the hall's corner; pacing beside it there, in its
        // sight, wakes it only 15 s after it gave up.
        var gaveUp = Time.time;
        var beside = At + new Vector3(-3f, 0f, 0f);
        P0.transform.position = beside;
        for (var i = 0; i < 30 && knight.targetPlayer == null; i++)
            Walk(P0, beside + new Vector3(0f, 0f, i % 2 * 3f), until: () => knight.targetPlayer != null);
        Assert.InRange(Time.time - gaveUp, 15f, 15.3f);
    }

    [Fact]
    public void KnightStunnedByAHitStaysPutThenTurnsOnTheHitter()
    {
        Plugin.KnightStunSeconds.Value = 3f;
        Board(new Vector3(26f, 0f, -5f));
        round.Players[1].transform.position = new Vector3(34f, 0f, 4f);
        knight.HitEnemy(1, P0);
        Assert.Equal((KnightAI.StateHunt, P0), (knight.currentBehaviourStateIndex, knight.targetPlayer));
        Walk(P0, new Vector3(26f, 0f, 5f)); // 10 m in 2.5 s, neither jumped nor banked
        Engine.Run(0.6f);
        Assert.Equal("(30.00, 0.00, 0.00)", At.ToString());

        knight.HitEnemy(1, round.Players[1]);
        Engine.Run(2.9f);
        Assert.Equal(P0, knight.targetPlayer);
        Engine.Run(0.2f);
        Assert.Equal(round.Players[1], knight.targetPlayer);
        Assert.Equal("KnightCheck,KnightCheck", Voice);
        Assert.Equal("KnightClonk,KnightClonk", string.Join(",", knight.creatureSFX.oneShots.Select(s => s.clip.name)));
    }

    [Fact]
    public void KnightTurnsToStoneBeyondGiveUpDistanceAndWarpsHomeUnseen()
    {
        Board(new Vector3(26f, 0f, -5f));
        Walk(P0, new Vector3(26f, 0f, 5f));
        Walk(P0, new Vector3(14f, 0f, 5f), until: () => At.x < 24.75f);
        var away = At;
        P0.transform.position = new Vector3(0f, 0f, -30f);
        Engine.Run(0.4f); // the jump in flight lands first
        Assert.Equal(KnightAI.StateStatue, knight.currentBehaviourStateIndex);
        Engine.Run(14.5f);
        Assert.Equal(away, At);
        P0.transform.position = away + new Vector3(0f, 0f, -21f); // nearer than 22 m
        Engine.Run(1f);
        Assert.Equal(away, At);
        P0.transform.position = away + new Vector3(0f, 0f, -23f);
        Engine.Run(0.3f);
        Assert.Equal(("(30.00, 0.00, 0.00)", 270f), (At.ToString(), Mathf.Round(knight.transform.eulerAngles.y)));
    }
}
