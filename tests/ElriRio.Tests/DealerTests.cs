/*
 * Drives the Dealer's blackjack table through whole hands in a built round and checks what the
 * player sees and keeps. Seat rebuilds the scene with the table spawned and the local player
 * standing 2.5 m from it, holding scrap worth 50. Hand seeds the deck, bets, runs a turn action
 * once the cards are shown and steps until an ending is spoken; PlayUntil tries seeds until a hand
 * ends in the wanted words. Assertions read the table back from its children: card faces and
 * angles through Cards, the bold totals through Label, the pad objects through Pads and the speech
 * bubble through Said. The round, table, stake and bet time fields are set again by Seat and Hand,
 * so each helper call starts a fresh hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ElriRio.Dealer;
using ElriRio.Example;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ElriRio.Tests;

/// <summary>Jobs 10 and 11: the Dealer's table appears at its marker and plays blackjack.</summary>
public class DealerTests : GameTest
{
    /// <summary>
    /// The index in this array is the rank read from a card's face; A at 0 matches the ace as card
    /// 0, and since every index is under 13 it is also a card number that Total scores the same way
    /// (card % 13).
    /// </summary>
    private static readonly string[] Ranks = { "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K" };
    /// <summary>
    /// Said matches substrings, so 'Walking away' also finds the longer forfeit line, and one entry
    /// per ending is enough to tell when a hand is over.
    /// </summary>
    private static readonly string[] Outcomes = { "You win", "A push", "House wins", "Walking away", "Bust!" };
    private Round round;
    private DealerTable table;
    private GrabbableObject stake;
    private float betAt;

    [Fact]
    public void TableAppearsOnceAtTheMarker()
    {
        // Only lines logged after this count is taken are searched, so a line from an earlier
        // round cannot satisfy the check.
        int logged = BepInEx.Logging.Logger.Lines.Count;
        Seat();
        // The table sits at z 8 under the map props container; the seated player at z 10.5 is 2.5
        // m in front of it.
        Assert.Equal((new Vector3(0f, 0f, 8f), round.Manager.mapPropsContainer.transform), (table.transform.position, table.transform.parent));
        Assert.Equal(new[] { table.gameObject }, round.Manager.spawnedSyncedObjects);
        Assert.Contains("[Info:ElriRio] Spawned the Dealer's table in the casino room.", BepInEx.Logging.Logger.Lines.Skip(logged));

        // A second spawn pass and a frame later there is still one table, the same object, and
        // only one non-null entry in the synced list.
        round.Manager.SpawnSyncedProps();
        Engine.Step();
        Assert.Equal(table, Assert.Single(Object.FindObjectsOfType<DealerTable>()));
        Assert.True(table.IsSpawned);
        Assert.Single(round.Manager.spawnedSyncedObjects, o => o != null);
    }

    [Fact]
    public void WinningBetComesBackDoubledAndTheTableIsFreeAgain()
    {
        // The turn action and its checks run on every seed tried; only the hand whose bubble says
        // 'You win' is kept for the assertions below.
        PlayUntil("You win", () =>
        {
            // Her turn: the stake lies on the felt, two cards each with the dealer's second face down.
            Assert.Null(round.Local.currentlyHeldObjectServer);
            Assert.Equal((table.transform, false), (stake.transform.parent, stake.grabbable));
            // Cards come in deal order, player then dealer in each column, so the fourth card is
            // the dealer's hidden one.
            Assert.Equal(new[] { true, true, true, false }, Cards().Select(c => c.up));
            Assert.Equal((Total(true).ToString(), "?"), (Label("PlayerTotal"), Label("DealerTotal")));
            // Pads are BET, HIT and STAND: during her turn only HIT and STAND are shown.
            Assert.Equal(new[] { false, true, true }, Pads());
            Assert.Equal("", table.board.text);
            Press(table.standTrigger);
        });
        Assert.All(Cards(), c => Assert.True(c.up));
        Assert.Equal((Total(true).ToString(), Total(false).ToString()), (Label("PlayerTotal"), Label("DealerTotal")));
        // A win pays double the stake of 50, and the scrap is put back at the return spot,
        // grabbable again.
        Assert.Equal((table.transform, true, true, 100),
            (stake.transform.parent, stake.transform.localPosition == DealerView.ReturnSpot, stake.grabbable, stake.scrapValue));
        Assert.Contains(("The Dealer", "You won! Take it back: it's worth 100 now.", false), round.Hud.tips);
        // Distinct keeps each clip name once, in order of first play, so this checks which sounds
        // played, not how often.
        Assert.Equal(new[] { "DealerCard", "DealerWin" }, table.GetComponent<AudioSource>().oneShots.Select(s => s.clip.name).Distinct());

        // 4 s later the table is idle again while the returned stake still exists; Unity's != null
        // is false for a destroyed object.
        Engine.Run(4f, 0.05f);
        AssertIdle();
        Assert.True(stake != null && stake.grabbable);
    }

    [Fact]
    public void BetsWithoutScrapOrOverTheLimitOnlyGetATip()
    {
        Seat();
        // First a press with empty hands, then one with the stake held but valued 401, one over
        // the limit of 400.
        round.Local.currentlyHeldObjectServer = null;
        Press(table.betTrigger);
        Engine.Run(1f, 0.05f);
        round.Local.currentlyHeldObjectServer = stake;
        stake.SetScrapValue(401);
        Press(table.betTrigger);
        Engine.Run(1f, 0.05f);

        Assert.Equal(new[] { "Hold a piece of scrap to bet it.", "Too rich for this table. The limit is 400." }, round.Hud.tips.Select(t => t.body));
        // Neither refusal moves or changes the stake: it stays in the player's hand, worth 401 and
        // grabbable.
        Assert.Equal((round.Local.transform, 401, true), (stake.transform.parent, stake.scrapValue, stake.grabbable));
        Assert.False(table.bubble.text.gameObject.activeSelf);
        Assert.Empty(table.GetComponent<AudioSource>().oneShots);
        AssertIdle();
    }

    [Fact]
    public void TotalsCountAcesAsElevenOrOneAndANaturalEndsTheHand()
    {
        // Cards are 0..51: rank card % 13, 0 the ace; 10, J, Q and K count 10.
        Assert.Equal(21, DealerTable.Total(new List<int> { 0, 12 }));
        // 13 is an ace of another suit, so two aces are 11 + 1 = 12; three aces' worth in 0, 26, 8
        // gives 11 + 1 + 9 = 21.
        Assert.Equal(12, DealerTable.Total(new List<int> { 0, 13 }));
        Assert.Equal(21, DealerTable.Total(new List<int> { 0, 26, 8 }));
        // Four aces score 11 + 1 + 1 + 1 = 14; in 0, 9, 5 the ace drops to 1 because 11 + 10 + 6
        // would pass 21, leaving 1 + 10 + 6 = 17.
        Assert.Equal(14, DealerTable.Total(new List<int> { 0, 13, 26, 39 }));
        Assert.Equal(17, DealerTable.Total(new List<int> { 0, 9, 5 }));

        // A natural gets no turn: a win, or a push when the dealer has one too. Seeds on until both came.
        var seen = new HashSet<string>();
        for (int seed = 0; seen.Count < 2; seed++)
        {
            // Guards the search: it fails if 100 seeds pass without both a natural win and a
            // natural push.
            Assert.True(seed < 100);
            Seat();
            Random.InitState(seed);
            Press(table.betTrigger);
            // The natural is announced at the bet press itself, so a seed whose bubble lacks
            // 'Blackjack' right after it is skipped.
            if (!Said("Blackjack")) continue;
            for (int i = 0; i < 100 && !Outcomes.Any(Said); i++)
            {
                Engine.Step(0.05f);
                // With a natural, the hit trigger must stay off on every frame until the ending is
                // spoken.
                Assert.False(table.hitTrigger.interactable);
            }
            Engine.Run(3f, 0.05f);
            Assert.Equal(("21", 2), (Label("PlayerTotal"), Cards().Count(c => c.player)));
            // A dealer also at 21 means a push, which leaves the 50 unchanged; otherwise the
            // natural pays 100.
            var outcome = Total(false) == 21 ? (50, "A push") : (100, "You win");
            Assert.Equal(outcome, (stake.scrapValue, Outcomes.First(Said)));
            seen.Add(outcome.Item2);
        }
    }

    [Fact]
    public void DealerDrawsTo17AndTheTotalsDecide()
    {
        // Seeds on until she has drawn at 16 and stood at 17.
        bool drewAt16 = false, stoodAt17 = false;
        // Each hand stands at once, so the player keeps two cards and cannot bust; that is why the
        // branches below only cover win, push and loss.
        for (int seed = 1; !(drewAt16 && stoodAt17); seed++)
        {
            Assert.True(seed < 100);
            if (!Hand(seed, () => Press(table.standTrigger))) continue;
            var dealer = Cards().Where(c => !c.player).Select(c => c.rank).ToList();
            // Her total before her last card: the final total must be at least 17, and she may
            // have drawn that last card only while under 17, unless she kept her first two.
            int before = DealerTable.Total(dealer.SkipLast(1).ToList());
            Assert.True(DealerTable.Total(dealer) >= 17 && (before < 17 || dealer.Count == 2));
            drewAt16 |= dealer.Count > 2 && before == 16;
            stoodAt17 |= DealerTable.Total(dealer) == 17;
            int player = Total(true), house = Total(false);
            if (house > 21 || player > house) Assert.Equal((true, 100), (Said("You win"), stake.scrapValue));
            else if (player == house) Assert.Equal((true, 50, true), (Said("A push"), stake.scrapValue, stake.grabbable));
            else Assert.True(Said("House wins") && stake == null);
        }
    }

    [Fact]
    public void BustKillsWalkingAwayForfeitsAndWaitingStands()
    {
        PlayUntil("Bust!", () =>
        {
            // Hit, wait out the dealt card, then stand; seeds repeat until a hit takes the player
            // over 21.
            Press(table.hitTrigger);
            Engine.Run(0.7f, 0.05f);
            Press(table.standTrigger);
        });
        Assert.Contains("BUST", table.GetComponentsInChildren<TextMeshPro>().First(t => t.name == "PlayerTotal").text);
        // 4 s after the bust the player has been dragged and killed; after 5 s more the stake is
        // gone and the table is idle.
        Engine.Run(4f, 0.05f);
        // Dragged from 10.5 to the table's edge, 1.56 in front of its middle, and killed there.
        Assert.Equal(9.56f, round.Local.transform.position.z, 2);
        Assert.Equal((true, CauseOfDeath.Bludgeoning), (round.Local.isPlayerDead, round.Local.causeOfDeath));
        Assert.Contains(ScreenShakeType.Big, round.Hud.shakes);
        Assert.Contains(DealerSounds.Thud, table.GetComponent<AudioSource>().oneShots.Select(s => s.clip));
        Engine.Run(5f, 0.05f);
        Assert.True(stake == null);
        AssertIdle();

        PlayUntil("Walking away? That's mine, then.",
            () => round.Local.transform.position = new Vector3(0f, 0f, 8.5f + Plugin.DealerLeaveDistance.Value));
        Assert.True(stake == null && !round.Local.isPlayerDead);

        // Any hand with a turn will do.
        PlayUntil("", () =>
        {
            // Another player's presses do nothing; the seated one's time runs out.
            table.standTrigger.Interact(round.Players[1].transform);
            table.hitTrigger.Interact(round.Players[1].transform);
            // Runs until 0.3 s before the turn's end counted from the bet, when the hand still
            // waits with four cards and the dealer's total hidden; 0.6 s later, past the end, hit
            // is off.
            Engine.Run(betAt + Plugin.DealerTurnSeconds.Value - 0.3f - Time.time, 0.05f);
            Assert.Equal((true, 4, "?"), (table.hitTrigger.interactable, Cards().Count, Label("DealerTotal")));
            Engine.Run(0.6f, 0.05f);
            Assert.False(table.hitTrigger.interactable);
        });
        // A timeout plays as a stand: the dealer's total is shown, and neither bust nor forfeit is
        // spoken.
        Assert.Equal(Total(false).ToString(), Label("DealerTotal"));
        Assert.False(Said("Walking away") || Said("Bust!"));
    }

    [Fact]
    public void ANewHandShownBeforeTheLastSweepHasStartedIsDealt()
    {
        // The hand, the free table and the next hand arrive while the first deal still plays.
        Seat();
        // The three Show calls arrive in one frame; after 7 s only the second hand (4 and 5
        // against 6 and a hidden 7) is on the felt, so the idle state between them did not block
        // it.
        table.view.Show(DealerTable.PlayerTurn, "Ann", new List<int> { 0, 1 }, new List<int> { 2, 3 }, true, true);
        table.view.Show(DealerTable.Idle, "", new List<int>(), new List<int>(), true, false);
        table.view.Show(DealerTable.PlayerTurn, "Ann", new List<int> { 4, 5 }, new List<int> { 6, 7 }, true, true);
        Engine.Run(7f, 0.05f);
        Assert.Equal(new[] { (true, 4, true), (false, 6, true), (true, 5, true), (false, 7, false) }, Cards());
    }

    /// <summary>A round with the table, and the local player at it holding scrap worth 50.</summary>
    private void Seat()
    {
        // Clears the scene first, so no table, player or scrap carries over from an earlier hand.
        Engine.ClearScene();
        round = Round.Build();
        round.Manager.SpawnSyncedProps();
        table = Object.FindObjectOfType<DealerTable>();
        round.Local.transform.position = new Vector3(0f, 0f, 10.5f);
        stake = round.Hold(round.Local, round.Teapot, 50);
        // A use press comes at the earliest a frame after the spawn.
        Engine.Step(0.05f);
    }

    /// <summary>
    /// Bets with the seeded deck, plays the turn once the cards are shown, then steps until she names
    /// the outcome and 2 s more. False when the hand gave no turn.
    /// </summary>
    private bool Hand(int seed, Action turn)
    {
        Seat();
        Random.InitState(seed);
        // The time of the bet, used by the timeout test to aim at the end of the turn.
        betAt = Time.time;
        Press(table.betTrigger);
        // Up to 100 frames of 0.05 s (5 s) for the deal: the hand is ready once hit is usable and
        // the player's total is drawn.
        for (int i = 0; i < 100 && !(table.hitTrigger.interactable && Label("PlayerTotal") != ""); i++) Engine.Step(0.05f);
        if (!table.hitTrigger.interactable) return false;
        turn();
        // Up to 800 frames (40 s) for an ending to be spoken, then 2 s more.
        for (int i = 0; i < 800 && !Outcomes.Any(Said); i++) Engine.Step(0.05f);
        Engine.Run(2f, 0.05f);
        return true;
    }

    /// <summary>
    /// Said("") is always true, as every string contains the empty string, so an empty outcome
    /// takes the first seed that gives a turn; 50 seeds is the limit.
    /// </summary>
    private void PlayUntil(string outcome, Action turn)
    {
        int seed = 0;
        while (!(Hand(seed, turn) && Said(outcome))) Assert.True(++seed < 50);
    }

    private void Press(InteractTrigger trigger) => trigger.Interact(round.Local.transform);

    private bool Said(string line) => table.bubble.text.text.Contains(line);

    private string Label(string name) =>
        Regex.Match(table.GetComponentsInChildren<TextMeshPro>().First(t => t.name == name).text, @"<b>(\d+|\?)").Groups[1].Value;

    /// <summary>The cards on the felt in the order dealt in each row, read from their faces.</summary>
    private List<(bool player, int rank, bool up)> Cards() => table.GetComponentsInChildren<Transform>()
        .Where(c => c.name == "Card").OrderByDescending(c => c.localPosition.x).ThenByDescending(c => c.localPosition.z)
        .Select(c => (c.localPosition.z > 0f, Array.IndexOf(Ranks, c.GetComponentInChildren<TextMeshPro>().text),
            Mathf.Abs(Mathf.DeltaAngle(c.localEulerAngles.z, 0f)) < 1f)).ToList();

    private int Total(bool player) => DealerTable.Total(Cards().Where(c => c.player == player).Select(c => c.rank).ToList());

    private bool[] Pads() => new[] { "BETPad", "HITPad", "STANDPad" }
        .Select(n => table.GetComponentsInChildren<Transform>(true).First(t => t.name == n).gameObject.activeSelf).ToArray();

    private void AssertIdle()
    {
        // Idle means the board shows BLACKJACK, only betting is possible, the felt is empty and
        // the player's total is blank.
        Assert.Contains("BLACKJACK", table.board.text);
        Assert.Equal((true, false, 0, ""), (table.betTrigger.interactable, table.hitTrigger.interactable, Cards().Count, Label("PlayerTotal")));
        Assert.Equal(new[] { true, false, false }, Pads());
    }
}
