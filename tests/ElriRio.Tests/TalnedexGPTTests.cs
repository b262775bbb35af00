/*
 * Drives TalnedexGPT through a simulated game: registration, seeing and chasing a player, grabbing
 * and rolling the die, the server's checks on grab requests, hits, fleeing, death and roaming.
 * Spawn builds a round from a map seed and places him; RunUntil and Touch step Engine in 0.05 s
 * frames until a state is reached. The die is controlled by seeding UnityEngine.Random just before
 * the grab. The HUD and bubble text is read back through small helpers that rebuild the exact
 * markup. The constructor saves the timing settings, which some tests change, and Dispose restores
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ElriRio.Example;
using ElriRio.TalnedexGPT;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ElriRio.Tests;

/// <summary>Jobs 3, 4 and 5: TalnedexGPT registered, hunting and rolling the die, hit and killed.</summary>
public class TalnedexGPTTests : GameTest
{
    // Random.InitState seeds whose first draw, the die, is a 4 (unlucky from the first grab) or a 5
    // (never unlucky).
    private const int RollFour = 13, RollFive = 2;
    /// <summary>
    /// The bubble's prefix: his name in green before each line.
    /// </summary>
    private const string Says = "<color=#7CF0B4>TalnedexGPT</color>: ";

    /// <summary>
    /// Saved as loaded so Dispose can undo the changes the give-up, drift and retreat tests make.
    /// </summary>
    private readonly float giveUp, drift, retreatMin, retreatMax;
    private Round round;

    // The settings are read once the base class has loaded the plugin.
    public TalnedexGPTTests()
    {
        (giveUp, drift) = (Plugin.TalnedexGPTGiveUpSeconds.Value, Plugin.TalnedexGPTDriftAfter.Value);
        (retreatMin, retreatMax) = (Plugin.TalnedexGPTRetreatMin.Value, Plugin.TalnedexGPTRetreatMax.Value);
    }

    public override void Dispose()
    {
        Plugin.TalnedexGPTGiveUpSeconds.Value = giveUp;
        Plugin.TalnedexGPTDriftAfter.Value = drift;
        Plugin.TalnedexGPTRetreatMin.Value = retreatMin;
        Plugin.TalnedexGPTRetreatMax.Value = retreatMax;
        base.Dispose();
    }

    [Fact]
    public void RegisteredOnEveryLevelWithTheMonitorModel()
    {
        // The map seed fixes the round's layout and randomness.
        round = Round.Build(601);
        // He must be listed on both levels, with rarity 40 on each.
        Assert.All(new[] { round.Experimentation, round.Titan }, level =>
            Assert.Contains(level.Enemies, e => e.enemyType == TalnedexGPTBuilder.EnemyType && e.rarity == 40));
        int index = round.Experimentation.Enemies.FindIndex(e => e.enemyType == TalnedexGPTBuilder.EnemyType);
        // Spawning by index in the level's enemy list, the way the game picks enemies, rather than
        // by type.
        round.Manager.SpawnEnemyGameObject(Vector3.zero, 0f, index);
        var ai = Object.FindObjectOfType<TalnedexGPTAI>();

        Assert.Equal(1, ai.enemyType.MaxCount);
        Assert.Equal("> :)", ai.model.GetComponentInChildren<TextMeshPro>().text);
        Assert.NotNull(ai.screenRenderer);
        Assert.Contains("TalnedexGPT", ai.GetComponentsInChildren<TextMeshPro>().Select(t => t.text));
        // The bubble hangs straight off his root, so it moves with him.
        Assert.Same(ai.transform, ai.bubble.transform.parent);
        // Single fails unless exactly one box carries the collision detector, which must be a
        // trigger pointing back at him.
        var box = ai.GetComponentsInChildren<BoxCollider>().Single(b => b.GetComponent<EnemyAICollisionDetect>() != null);
        Assert.True(box.isTrigger);
        Assert.Same(ai, box.GetComponent<EnemyAICollisionDetect>().mainScript);
        var scan = ai.GetComponentInChildren<ScanNodeProperties>();
        Assert.Equal(("TalnedexGPT", "Feeling lucky?", 1), (scan.headerText, scan.subText, scan.nodeType));
        // The order fixes the state indices the other tests compare against, such as StateRoam and
        // StateChase.
        Assert.Equal(new[] { "Roam", "Chase", "Holding", "Flee", "WalkAway" }, ai.enemyBehaviourStates.Select(s => s.name));
    }

    [Fact]
    public void SeesChasesGrabsRollsKillsAndWalksAway()
    {
        // Six metres away with yaw 180, he starts this test already chasing the local player.
        var ai = Spawn(602, new Vector3(0f, 0f, 6f), 180f);
        var local = round.Local;
        Assert.Equal((TalnedexGPTAI.StateChase, local), (ai.currentBehaviourStateIndex, ai.targetPlayer));
        Assert.True(RunUntil(() => Vector3.Distance(ai.transform.position, local.transform.position) < 2f, 3f));
        // Seeded as he closes in, so the die is the first draw at the grab and comes up 4.
        Random.InitState(RollFour);
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == TalnedexGPTAI.StateHolding, 1f));
        Assert.Same(ai, local.inAnimationWithEnemy);
        Assert.True(HudShown);
        Assert.Equal(Unlucky("4"), HudText("UnluckyText"));

        var faces = new HashSet<int>();
        // Each frame adds the shown pip count until a result appears, to prove the die tumbles
        // before it settles.
        RunUntil(() => { faces.Add(Pips); return HudText("Result") != ""; }, 4f);
        Assert.True(faces.Count > 3, "the die tumbles through faces");
        Assert.Equal((4, Red("Too bad for you!")), (Pips, HudText("Result")));
        Assert.True(RunUntil(() => local.isPlayerDead, 5f));
        Assert.Equal(CauseOfDeath.Mauling, local.causeOfDeath);

        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == TalnedexGPTAI.StateWalkAway, 1f));
        float start = Time.time;
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == TalnedexGPTAI.StateRoam, 16f));
        // The walk-away ends on its own inside this window, and he goes back to roaming.
        Assert.InRange(Time.time - start, 9.9f, 15.25f);
    }

    [Fact]
    public void HitsSayOwThenFleeAndHealthHitsKillHim()
    {
        var ai = Spawn(603, new Vector3(0f, 0f, 6f), 0f);
        // A playing clip, so the last assertion can show that death silences his voice.
        ai.creatureVoice.clip = AudioClip.Create("Line", 44100, 1, 44100, false);
        ai.creatureVoice.Play();
        ai.HitEnemy(1, round.Local);
        Assert.Equal((Says + Red("Ow!"), TalnedexGPTAI.StateFlee), (Bubble(ai), ai.currentBehaviourStateIndex));
        // The first hit already landed, so the loop adds health - 1 more while checking he is
        // still alive before each; with health 3 that is hits two and three, and only the third
        // kills.
        for (int i = 1; i < Plugin.TalnedexGPTHealth.Value; i++)
        {
            Assert.False(ai.isEnemyDead);
            ai.HitEnemy(1, round.Local);
        }
        Assert.True(ai.isEnemyDead);
        Assert.Equal(Says + Red("TalnedexGPT has disconnected."), Bubble(ai));
        Assert.Equal(Color.black, ai.screenRenderer.material.color);
        Assert.False(ai.creatureVoice.isPlaying);
    }

    [Fact]
    public void EachGrabOfThePlayerThatDayAddsAnUnluckyFaceAndANewDayStartsOver()
    {
        // A one-second retreat lets the loop grab him six times within its 9 s waits.
        Plugin.TalnedexGPTRetreatMin.Value = Plugin.TalnedexGPTRetreatMax.Value = 1f;
        var ai = Spawn(604, new Vector3(0f, 0f, 6f), 0f);
        // Each grab by the same player that day adds one unlucky face. The sixth grab leaves the
        // list unchanged, and 5 never joins it, so every roll of 5 stays lucky.
        foreach (var faces in new[] { "4", "2  4", "2  4  6", "1  2  4  6", "1  2  3  4  6", "1  2  3  4  6" })
        {
            Touch(ai, round.Local, RollFive);
            Assert.Equal(Unlucky(faces), HudText("UnluckyText"));
            Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == TalnedexGPTAI.StateWalkAway, 9f));
            Assert.Equal("<color=#7CF0B4>You're lucky...</color>", HudText("Result"));
            Assert.False(round.Local.inSpecialInteractAnimation || round.Local.isPlayerDead || HudShown);
        }
        // A new map seed counts as a new day, so the list starts over at one face.
        round.Start.randomMapSeed = 605;
        Touch(ai, round.Local, RollFive);
        Assert.Equal(Unlucky("4"), HudText("UnluckyText"));

        // A remote player's roll is told in the bubble, not on the local player's screen.
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == TalnedexGPTAI.StateWalkAway, 9f));
        Touch(ai, round.Players[1], RollFive);
        Assert.Same(ai, round.Players[1].inAnimationWithEnemy);
        // The bubble shows the tumbling die in brackets and then the result.
        Assert.StartsWith(Says + "rolling... <b>[", Bubble(ai));
        Assert.True(RunUntil(() => Bubble(ai).EndsWith("rolled a <b>5</b>"), 4f));
        Assert.False(HudShown);
    }

    [Fact]
    public void ServerDropsGrabRequestsForNoPlayerADeadOneOrWhileBusyOrFleeing()
    {
        var ai = Spawn(606, new Vector3(0f, 0f, 6f), 0f);
        var (local, remote) = (round.Players[0], round.Players[1]);
        remote.isPlayerDead = true;
        // Ids -1 and 2 name no player, and player 1 is dead, so all three are dropped and he keeps
        // roaming.
        foreach (int id in new[] { -1, 2, 1 }) Request(ai, id);
        Assert.Equal(TalnedexGPTAI.StateRoam, ai.currentBehaviourStateIndex);

        remote.isPlayerDead = false;
        Request(ai, 0);
        // He is already holding the local player, so the remote's request is dropped.
        Request(ai, 1);
        Assert.Equal(TalnedexGPTAI.StateHolding, ai.currentBehaviourStateIndex);
        Assert.Same(ai, local.inAnimationWithEnemy);
        Assert.Null(remote.inAnimationWithEnemy);
        ai.HitEnemy(1, local);
        Request(ai, 1);
        // While fleeing after a hit he ignores grab requests.
        Assert.Equal(TalnedexGPTAI.StateFlee, ai.currentBehaviourStateIndex);
        Assert.Null(remote.inAnimationWithEnemy);
    }

    [Fact]
    public void LosesTheChaseAfterGiveUpSecondsHearsNoisesInRangeAndDriftsToThePlayers()
    {
        // Two seconds without sight before he gives up the chase.
        Plugin.TalnedexGPTGiveUpSeconds.Value = 2f;
        var ai = Spawn(607, new Vector3(0f, 0f, 6f), 180f);
        Assert.Equal(TalnedexGPTAI.StateChase, ai.currentBehaviourStateIndex);
        // Moving everyone 200 m away leaves him alone; he gives up after 1.9 s but before 2.4 s.
        foreach (var player in round.Players) player.transform.position += new Vector3(0f, 0f, -200f);
        Engine.Run(1.9f, 0.05f);
        Assert.Equal(TalnedexGPTAI.StateChase, ai.currentBehaviourStateIndex);
        Engine.Run(0.5f, 0.05f);
        Assert.Equal(TalnedexGPTAI.StateRoam, ai.currentBehaviourStateIndex);

        // HearingRange 18 times the loudness clamped to 0.3-1.5: 5.4 m for 0.1, 27 m for 2.
        foreach (var (offset, loudness, heard) in new[] { (6f, 0.1f, false), (26f, 2f, true), (5f, 0.1f, true) })
        {
            var noise = ai.transform.position + new Vector3(offset, 0f, 0f);
            round.Manager.PlayAudibleNoise(noise, 50f, loudness);
            Assert.Equal(heard, Vector3.Distance(ai.destination, noise) < 1f);
        }

        // Alone past DriftAfterSeconds, he searches from the node nearest the closest player inside.
        Plugin.TalnedexGPTDriftAfter.Value = 1f;
        // Only player 1 is brought back near; (-20, 0, 0) is the node nearest to (-22, 0, 2).
        round.Players[1].transform.position = new Vector3(-22f, 0f, 2f);
        Engine.Run(1.1f, 0.05f);
        Assert.Equal(new Vector3(-20f, 0f, 0f), ai.destination);
    }

    [Fact]
    public void AHitMidRollFreesThePlayerAndHeFleesTheHitterFiveSeconds()
    {
        var ai = Spawn(608, new Vector3(0f, 0f, 6f), 0f);
        // Seeded to roll 4, so without the hit this roll would kill the player.
        Touch(ai, round.Local, RollFour);
        Engine.Run(1f, 0.05f);
        var hitter = round.Players[1];
        ai.HitEnemy(1, hitter);
        Assert.Equal(Says + Red("Hey! No fair!"), Bubble(ai));
        Assert.False(round.Local.inSpecialInteractAnimation || round.Local.inAnimationWithEnemy != null || HudShown);

        // He must end more than 5 m farther from the hitter than he was when hit.
        float start = Time.time, from = Vector3.Distance(ai.transform.position, hitter.transform.position);
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex != TalnedexGPTAI.StateFlee, 6f));
        // The flee lasts five seconds, give or take a quarter.
        Assert.InRange(Time.time - start, 4.75f, 5.25f);
        Assert.True(Vector3.Distance(ai.transform.position, hitter.transform.position) > from + 5f);
        Assert.False(round.Local.isPlayerDead);
    }

    [Fact]
    public void APlayerWhoDiesOfSomethingElseMidRollLeavesHimFreeToRoam()
    {
        var ai = Spawn(609, new Vector3(0f, 0f, 6f), 0f);
        Touch(ai, round.Local, RollFour);
        Engine.Run(1f, 0.05f);
        // Killed by something other than him while still held, with a roll of 4 pending.
        round.Local.KillPlayer(Vector3.zero, true, CauseOfDeath.Crushing);
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == TalnedexGPTAI.StateRoam, 4f));
    }

    /// <summary>
    /// One frame after spawning lets his first update run, such as spotting a player in front.
    /// </summary>
    private TalnedexGPTAI Spawn(int mapSeed, Vector3 at, float yaw)
    {
        round = Round.Build(mapSeed);
        round.Manager.SpawnEnemyGameObject(at, yaw, -1, TalnedexGPTBuilder.EnemyType);
        Engine.Step(0.05f);
        return Object.FindObjectOfType<TalnedexGPTAI>();
    }

    // The player walks into him once he roams or chases again; the die is the first draw after the seed.
    private static void Touch(TalnedexGPTAI ai, PlayerControllerB player, int rollSeed)
    {
        // Indices up to StateChase are Roam and Chase, the states in which contact grabs the
        // player.
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex <= TalnedexGPTAI.StateChase, 20f));
        Random.InitState(rollSeed);
        // Putting the player on his position makes the grab happen in a single frame.
        player.transform.position = ai.transform.position;
        Engine.Step(0.05f);
        Assert.Equal(TalnedexGPTAI.StateHolding, ai.currentBehaviourStateIndex);
    }

    // A grab request as it arrives from a client.
    private static void Request(TalnedexGPTAI ai, int playerId) =>
        typeof(TalnedexGPTAI).GetMethod("GrabRequestServerRpc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(ai, new object[] { playerId });

    /// <summary>
    /// Checks before each 0.05 s frame and once more at the end, so a limit of 1 s allows 20
    /// frames. Returns whether the condition was met.
    /// </summary>
    private static bool RunUntil(Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.05f)
        {
            if (done()) return true;
            Engine.Step(0.05f);
        }
        return done();
    }

    private static string Red(string line) => "<color=#FF5A5A>" + line + "</color>";

    private static string Unlucky(string faces) => "<size=60%>UNLUCKY</size>\n<b>" + faces + "</b>";

    /// <summary>
    /// An empty string when the bubble's text object is hidden, whatever text it still holds.
    /// </summary>
    private static string Bubble(TalnedexGPTAI ai) => ai.bubble.text.gameObject.activeSelf ? ai.bubble.text.text : "";

    /// <summary>
    /// The HUD root stays active; its first child shows or hides the die panel.
    /// </summary>
    private static bool HudShown => DiceHud.Instance.transform.GetChild(0).gameObject.activeSelf;

    /// <summary>
    /// Counts the pips in use, including ones under inactive parents.
    /// </summary>
    private static int Pips => DiceHud.Instance.GetComponentsInChildren<Image>(true).Count(i => i.name.StartsWith("Pip") && i.enabled);

    /// <summary>
    /// Single fails the test if no text, or more than one text, has that name.
    /// </summary>
    private static string HudText(string name) =>
        DiceHud.Instance.GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == name).text;
}
