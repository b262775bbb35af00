/*
 * Runs a networked blackjack game whose stake is the scrap a player holds. Local interactions call
 * server RPCs. Only the server deals, checks the stake, times the player's turn and plays the
 * dealer's hand in coroutines. It broadcasts every change through StateClientRpc, StakeClientRpc
 * and ResultClientRpc, so each client mirrors phase, seat and hands. Hands travel as
 * comma-separated card numbers that Redraw parses back for the view. Every round ends in Finish,
 * which pays out or keeps the stake, waits out the effects and only then returns the table to Idle
 * with seat -1.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using ElriRio.TalnedexGPT;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace ElriRio.Dealer;

/// The house: a blackjack table with a croupier. Only one table is kept per
/// level. It takes the scrap its player is holding as the stake, doubles its
/// value when the player wins, hands it back on a push, and keeps it when the
/// player loses or walks away. Busting kills the player.
///
/// Phases, and what the local player may do in them:
///   Idle       -> bet the held scrap
///   PlayerTurn -> Hit / Stand, from the seated player only
///   DealerTurn -> spectate while it draws
///   Result     -> the outcome plays out, then the hand is cleared for the next
/// A new hand is never possible before the previous one has fully resolved.
public class DealerTable : NetworkBehaviour
{
    /// <summary>
    /// Phase values are sent as plain ints through StateClientRpc and passed on to view.Show.
    /// </summary>
    public const int Idle = 0, PlayerTurn = 1, DealerTurn = 2, Result = 3;

    /// <summary>
    /// Outcomes of a hand, sent to ResultClientRpc; Lose, Bust and Forfeit all leave the stake with
    /// the house, and Bust also kills the seated player.
    /// </summary>
    private const int Win = 0, Lose = 1, Push = 2, Bust = 3, Forfeit = 4;

    public Animator croupier;
    /// The model holding the croupier, scaled to fit the table at runtime.
    public Transform croupierModel;

    /// The croupier stands about this high, whatever the asset's units decide
    /// to mean.
    public float croupierHeight = 2.7f;
    public TalnedexBubble bubble;
    public TextMeshPro board;

    /// Bet is usable while the table is idle; Hit and Stand only while it is
    /// really the local player's hand.
    public InteractTrigger betTrigger, hitTrigger, standTrigger;

    /// Hands, chips, sounds, and death when a hand busts.
    public DealerView view;

    /// <summary>
    /// Set on every client only by StateClientRpc and ResultClientRpc, so the server and the
    /// clients read the same value.
    /// </summary>
    private int phase;
    /// <summary>
    /// Player client id of the seated player, used as an index into allPlayerScripts; -1 when
    /// nobody sits.
    /// </summary>
    private int seat = -1;
    /// <summary>
    /// Filled only on the server; clients receive the hands as strings.
    /// </summary>
    private readonly List<int> playerCards = new(), dealerCards = new();
    /// <summary>
    /// Server-side reference to the staked scrap, kept from the bet until Finish returns it or
    /// despawns it.
    /// </summary>
    private NetworkObjectReference stake;
    /// <summary>
    /// Server time after which WatchPlayer stands for the player; it is renewed on the bet and on
    /// every hit that leaves the hand open.
    /// </summary>
    private float turnEndsAt;
    private Coroutine dealerRoutine;
    /// <summary>
    /// Time at which Update calls FitCroupier once; 0 means the fit has already run.
    /// </summary>
    private float fitAt;

    /// <summary>
    /// Where StakeClientRpc puts the stake: on the table during the hand, back to the player, or
    /// with the house.
    /// </summary>
    private const int StakeHold = 0, StakeReturn = 1, StakeKeep = 2;

    private void Awake()
    {
        // Clear whatever hide flags the children were built with.
        foreach (var t in GetComponentsInChildren<Transform>(true))
            t.gameObject.hideFlags = HideFlags.None;

        // Hit and Stand act only for the local player, and only on their turn.
        Hook(betTrigger, OnBet);
        // These lambdas check the phase locally; the server RPCs check it again, together with the
        // seat.
        Hook(hitTrigger, p => { if (IsLocal(p) && phase == PlayerTurn) HitServerRpc((int)p.playerClientId); });
        Hook(standTrigger, p => { if (IsLocal(p) && phase == PlayerTurn) StandServerRpc((int)p.playerClientId); });

        // FitCroupier runs half a second after Awake, once Update sees this time has passed.
        fitAt = Time.time + 0.5f;
    }

    private static void Hook(InteractTrigger trigger, System.Action<PlayerControllerB> action)
    {
        // A trigger may come without its events; create them before listening.
        if (trigger.onInteract == null) trigger.onInteract = new InteractEvent();
        if (trigger.onInteractEarly == null) trigger.onInteractEarly = new InteractEvent();
        if (trigger.onInteractEarlyOtherClients == null) trigger.onInteractEarlyOtherClients = new InteractEvent();
        if (trigger.onStopInteract == null) trigger.onStopInteract = new InteractEvent();
        if (trigger.onCancelAnimation == null) trigger.onCancelAnimation = new InteractEvent();
        if (trigger.holdingInteractEvent == null) trigger.holdingInteractEvent = new InteractEventFloat();
        // Only onInteract gets the action; the other events are created but get no listeners.
        trigger.onInteract.AddListener(action.Invoke);
    }

    /// <summary>
    /// True only for the player controlled on this machine; a null player is never local.
    /// </summary>
    private static bool IsLocal(PlayerControllerB p) =>
        p != null && p == GameNetworkManager.Instance.localPlayerController;

    private static void Tip(string text)
    {
        HUDManager.Instance.DisplayTip("The Dealer", text);
    }

    private void Start()
    {
        // At start the phase is 0 and the seat -1, so Redraw shows the rules and an empty view.
        Redraw("", "", true);
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Only the server looks for duplicate tables, and Despawn carries the removal to the
        // clients.
        if (!IsServer) return;

        // Only one table at a time: a second one removes itself.
        foreach (var other in Object.FindObjectsOfType<DealerTable>())
        {
            // The table skips itself and unspawned tables; the first other spawned table it finds
            // makes this one despawn.
            if (other == this || !other.IsSpawned) continue;
            NetworkObject.Despawn();
            return;
        }
    }

    // -------------------------------------------------------------- client in

    private void OnBet(PlayerControllerB player)
    {
        // The trigger fires on every client, but only the interacting player's own client sends
        // the bet.
        if (!IsLocal(player) || phase != Idle) return;

        var held = player.currentlyHeldObjectServer;
        // A stake must be scrap with a positive value; anything else is refused with a tip.
        if (held == null || held.itemProperties == null || !held.itemProperties.isScrap || held.scrapValue <= 0)
        {
            Tip("Hold a piece of scrap to bet it.");
            return;
        }
        // The client checks the configured limit first, and BetServerRpc checks it again.
        if (held.scrapValue > Plugin.DealerMaxBet.Value)
        {
            Tip($"Too rich for this table. The limit is {Plugin.DealerMaxBet.Value}.");
            return;
        }

        // Hand it over locally so the player sees it leave their hand at once,
        // dropped onto the table's betting spot.
        var item = held.NetworkObject;
        // Drops the item with this table's NetworkObject as its parent, at the bet spot;
        // StakeClientRpc later animates only items parented to this transform.
        player.DiscardHeldObject(true, NetworkObject, DealerView.BetSpot, false);
        // The reference is taken before the discard and sent to the server with the seat id.
        BetServerRpc((int)player.playerClientId, item);
    }

    private void Update()
    {
        // Handles the case where the network manager does not exist yet.
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // Hit and Stand are enabled only on the seated player's client, and only during
        // PlayerTurn.
        var myTurn = phase == PlayerTurn && local != null && (int)local.playerClientId == seat;
        SetTrigger(betTrigger, phase == Idle);
        SetTrigger(hitTrigger, myTurn);
        SetTrigger(standTrigger, myTurn);

        // The fitAt > 0 test limits this to one call, because FitCroupier sets fitAt to 0.
        if (croupier != null && Time.time >= fitAt && fitAt > 0f) FitCroupier();

        // Only the server watches the seated player for walking away, dying or running out of
        // time.
        if (IsServer && phase == PlayerTurn) WatchPlayer();
    }

    private static void SetTrigger(InteractTrigger trigger, bool on)
    {
        // Changes the trigger, and its collider with it, only when the state actually changes.
        if (trigger.interactable == on) return;
        trigger.interactable = on;
        trigger.GetComponent<Collider>().enabled = on;
    }

    /// Scales the croupier model so its top sits croupierHeight above the table.
    private void FitCroupier()
    {
        // Cleared first, so Update does not call this again even when the height is too small to
        // scale.
        fitAt = 0f;
        var top = float.MinValue;
        foreach (var r in croupierModel.GetComponentsInChildren<SkinnedMeshRenderer>())
            top = Mathf.Max(top, r.bounds.max.y);
        var height = top - transform.position.y;
        // Example: a model whose top is 1.35 above the table, with croupierHeight 2.7, is scaled
        // by 2. Heights of 0.2 or less leave the scale alone, including when no renderer was found
        // and top stayed float.MinValue.
        if (height > 0.2f) croupierModel.localScale *= croupierHeight / height;
    }

    // -------------------------------------------------------------- cards

    /// Cards are 0..51; rank is card % 13 with 0 the ace, counted 11 or 1.
    public static int Total(List<int> cards)
    {
        // Each ace first counts 11, and the loop below takes 10 off per ace while the total is
        // over 21. For ace, ace, 9 the total starts at 31 and drops to 21.
        var total = 0;
        var aces = 0;
        foreach (var card in cards)
        {
            // Rank 0 is the ace, ranks 1 to 9 are two to ten, and ranks 10 to 12 are face cards.
            var rank = card % 13;
            if (rank == 0)
            {
                aces++;
                total += 11;
            }
            else
            {
                // rank + 1, capped at 10: rank 4 counts 5, and ranks 9 to 12 all count 10.
                total += Mathf.Min(rank + 1, 10);
            }
        }
        while (total > 21 && aces-- > 0) total -= 10;
        return total;
    }

    /// <summary>
    /// The upper bound is exclusive, so cards run from 0 to 51; no deck is kept, so each draw is
    /// independent of the others.
    /// </summary>
    private static int Draw() => Random.Range(0, 52);

    /// <summary>
    /// Hands reach the clients as comma-separated numbers, which Parse reads back.
    /// </summary>
    private static string Show(IEnumerable<int> cards) => string.Join(",", cards);

    // -------------------------------------------------------------- server

    [ServerRpc(RequireOwnership = false)]
    private void BetServerRpc(int playerId, NetworkObjectReference item)
    {
        // Bets are ignored while a hand is running, so a second bettor cannot take the seat.
        if (phase != Idle) return;

        // Validate the stake server-side rather than trusting the client.
        if (!item.TryGet(out var scrap)) return;
        var players = StartOfRound.Instance.allPlayerScripts;
        // The seat id indexes allPlayerScripts, so it is range-checked before use.
        if (playerId < 0 || playerId >= players.Length) return;
        var player = players[playerId];
        var grab = scrap.GetComponent<GrabbableObject>();
        if (player == null || player.isPlayerDead || grab == null || grab.scrapValue <= 0 ||
            grab.itemProperties == null || !grab.itemProperties.isScrap) return;
        if (grab.scrapValue > Plugin.DealerMaxBet.Value) return;
        // The stake may be unheld or held by the bettor, but not held by anyone else.
        if (grab.playerHeldBy != null && grab.playerHeldBy != player) return;

        seat = playerId;
        stake = item;
        // StakeHold moves the item to the stake spot and makes it ungrabbable for the rest of the
        // hand.
        StakeClientRpc(item, StakeHold, 0);

        // The deal alternates player and dealer, two cards each.
        playerCards.Clear(); dealerCards.Clear();
        playerCards.Add(Draw()); dealerCards.Add(Draw());
        playerCards.Add(Draw()); dealerCards.Add(Draw());

        if (Total(playerCards) == 21)
        {
            // A natural ends it there: a push if the dealer has one too,
            // otherwise a win.
            StateClientRpc(DealerTurn, seat, Show(playerCards), Show(dealerCards), false,
                "Blackjack. Well, well.");
            // A natural skips PlayerTurn: clients see DealerTurn with the hole card shown while
            // Finish runs.
            dealerRoutine = StartCoroutine(Finish(Total(dealerCards) == 21 ? Push : Win));
            return;
        }

        // The turn timer starts only after the natural check has passed.
        turnEndsAt = Time.time + Plugin.DealerTurnSeconds.Value;
        // holeHidden is true, so the dealer's second card stays covered during the player's turn.
        StateClientRpc(PlayerTurn, seat, Show(playerCards), Show(dealerCards), true,
            $"Betting the {grab.itemProperties.itemName}? Hit or stand.");
    }

    [ServerRpc(RequireOwnership = false)]
    private void HitServerRpc(int playerId)
    {
        // Ignores hits outside the turn and hits from anyone but the seated player.
        if (phase != PlayerTurn || playerId != seat) return;

        playerCards.Add(Draw());
        var total = Total(playerCards);
        // Going over 21 goes straight to Finish with Bust, and the dealer never draws.
        if (total > 21)
        {
            StateClientRpc(Result, seat, Show(playerCards), Show(dealerCards), false, "");
            dealerRoutine = StartCoroutine(Finish(Bust));
        }
        else if (total == 21)
        {
            // Reaching 21 stands automatically.
            BeginDealerTurn();
        }
        else
        {
            // Each hit that leaves the hand open restarts the turn timer.
            turnEndsAt = Time.time + Plugin.DealerTurnSeconds.Value;
            StateClientRpc(PlayerTurn, seat, Show(playerCards), Show(dealerCards), true, "");
        }
    }

    [ServerRpc(RequireOwnership = false)]
    private void StandServerRpc(int playerId)
    {
        if (phase != PlayerTurn || playerId != seat) return;
        BeginDealerTurn();
    }

    /// Watches the seated player while it is their turn: walking away or dying
    /// forfeits the stake to the house, and running out of time stands.
    private void WatchPlayer()
    {
        // seat is valid here, because PlayerTurn only starts after a bet has set it.
        var player = StartOfRound.Instance.allPlayerScripts[seat];
        var gone = player == null || player.isPlayerDead || !player.isPlayerControlled ||
                   Vector3.Distance(player.transform.position, transform.position) > Plugin.DealerLeaveDistance.Value;

        if (gone)
        {
            StateClientRpc(Result, seat, Show(playerCards), Show(dealerCards), false, "");
            // A forfeit ends like a loss, after the shorter first delay in Finish.
            dealerRoutine = StartCoroutine(Finish(Forfeit));
        }
        else if (Time.time >= turnEndsAt)
        {
            // When time runs out, the player stands on the current hand.
            BeginDealerTurn();
        }
    }

    private void BeginDealerTurn()
    {
        // Moving to DealerTurn first stops WatchPlayer and makes the Hit and Stand RPCs ignore
        // calls, since all of them require PlayerTurn.
        StateClientRpc(DealerTurn, seat, Show(playerCards), Show(dealerCards), false, "");
        dealerRoutine = StartCoroutine(DealerPlays());
    }

    private IEnumerator DealerPlays()
    {
        yield return new WaitForSeconds(1.2f);
        // The dealer draws until it reaches 17 or more, so it stands on any 17.
        while (Total(dealerCards) < 17)
        {
            dealerCards.Add(Draw());
            StateClientRpc(DealerTurn, seat, Show(playerCards), Show(dealerCards), false, "");
            yield return new WaitForSeconds(1.1f);
        }

        var dealer = Total(dealerCards);
        var player = Total(playerCards);
        // A dealer bust or a higher player total wins, and equal totals push. Player 19 against
        // dealer 18 is Win, 18 against 18 is Push, and 17 against 20 is Lose.
        yield return Finish(dealer > 21 || player > dealer ? Win : player == dealer ? Push : Lose);
    }

    // -------------------------------------------------------------- conclusion

    private IEnumerator Finish(int outcome)
    {
        // Uses a shorter pause when the player walked away.
        yield return new WaitForSeconds(outcome == Forfeit ? 0.2f : 1.3f);

        // The winner walks out with the stake worth double.
        var newValue = 0;
        // Only a win sets newValue, so a 40 stake becomes 80. Otherwise newValue stays 0, and
        // StakeClientRpc then leaves the value as it is.
        if (outcome == Win && stake.TryGet(out var doubled))
        {
            var held = doubled.GetComponent<GrabbableObject>();
            if (held != null) newValue = held.scrapValue * 2;
        }

        // The outcome effects start before the stake moves.
        ResultClientRpc(outcome, seat, newValue);

        // A bust waits longer, leaving time for the death effects.
        yield return new WaitForSeconds(outcome == Bust ? 4.6f : 0.7f);

        var returned = outcome == Win || outcome == Push;
        // Win and Push send the stake back; Lose, Bust and Forfeit leave it with the house.
        StakeClientRpc(stake, returned ? StakeReturn : StakeKeep, newValue);

        yield return new WaitForSeconds(1.0f);
        // Despawns one second after the keep move, and only if the item is still spawned and
        // nobody has picked it up.
        if (!returned && stake.TryGet(out var lost) && lost.IsSpawned)
        {
            // The house keeps it, unless somebody is holding it by now.
            var grab = lost.GetComponent<GrabbableObject>();
            if (grab != null && grab.playerHeldBy == null) lost.Despawn();
        }

        yield return new WaitForSeconds(2.6f);
        // The table only returns to Idle here, so a new bet cannot start before the hand has fully
        // resolved.
        playerCards.Clear(); dealerCards.Clear();
        dealerRoutine = null;
        StateClientRpc(Idle, -1, "", "", true, "");
    }

    // ----------------------------------------------------------- clientside FX

    [ClientRpc]
    private void StateClientRpc(int newPhase, int player, string playerHand, string dealerHand,
        bool holeHidden, string line)
    {
        // Every client, the host included, takes phase and seat from the server here.
        phase = newPhase;
        seat = player;
        Redraw(playerHand, dealerHand, holeHidden);
        // An empty line leaves the bubble as it was.
        if (line.Length > 0) bubble.Say(line);
    }

    /// What happens to someone's actual scrap: it is moved to its spot on the
    /// table, and a won stake gets its doubled value.
    [ClientRpc]
    private void StakeClientRpc(NetworkObjectReference item, int what, int newValue)
    {
        // Returns quietly if the item no longer exists on this client.
        if (!item.TryGet(out var scrap)) return;
        var obj = scrap.GetComponent<GrabbableObject>();
        if (obj == null) return;

        var spot = what == StakeReturn ? DealerView.ReturnSpot : what == StakeHold ? DealerView.StakeSpot : DealerView.KeepSpot;

        // Only a returned stake can be picked up again.
        obj.grabbable = what == StakeReturn;
        // Only a won stake gets a new value; on a push newValue is 0, so the value stays
        // unchanged.
        if (what == StakeReturn && newValue > 0) obj.SetScrapValue(newValue);
        if (view != null) view.MoveStake(spot);
        // Items no longer parented to the table, or already held, stay where they are.
        if (obj.transform.parent != transform || obj.isHeld) return;

        // Let it fall onto its spot on the table.
        obj.startFallingPosition = obj.transform.localPosition;
        // The target is raised by the item's vertical offset, and setting fallTime to 0 restarts
        // the fall from the item's current local position.
        obj.targetFloorPosition = spot + Vector3.up * obj.itemProperties.verticalOffset;
        obj.fallTime = 0f;
    }

    [ClientRpc]
    private void ResultClientRpc(int outcome, int player, int doubledValue)
    {
        // Clients switch to Result here even after a natural, whose last broadcast state was
        // DealerTurn.
        phase = Result;
        var p = player >= 0 ? StartOfRound.Instance.allPlayerScripts[player] : null;
        // Only the seated player's own client runs the direct kill and the win tip.
        var atTheTable = IsLocal(p);

        if (outcome == Bust)
        {
            bubble.Say("Bust! Too bad for you.", danger: true);
            if (view != null)
            {
                view.Play(DealerSounds.Bust, 1f);
                view.Kill(p, atTheTable, croupier);
            }
            else if (atTheTable && !p.isPlayerDead)
            {
                // Without a view the player is killed directly.
                p.KillPlayer(Vector3.up * 3f, true, CauseOfDeath.Bludgeoning);
            }
            return;
        }

        // Win and Push trigger Lucky; Lose and Forfeit trigger Unlucky.
        if (croupier != null) { croupier.SetTrigger(outcome == Win || outcome == Push ? "Lucky" : "Unlucky"); if (view != null) view.React(1.6f); }

        switch (outcome)
        {
            case Win:
                bubble.Say("You win. Don't get used to it.");
                if (view != null) view.Play(DealerSounds.Win, 1f);
                if (atTheTable)
                    Tip($"You won! Take it back: it's worth {doubledValue} now.");
                break;
            case Push:
                bubble.Say("A push. Take it back.");
                if (view != null) view.Play(DealerSounds.Push, 1f);
                break;
            // Covers Lose and Forfeit.
            default:
                bubble.Say(outcome == Forfeit ? "Walking away? That's mine, then." : "House wins. That's mine now.",
                    danger: true);
                if (view != null) view.Play(DealerSounds.Lose, 1f);
                break;
        }
    }

    // --------------------------------------------------------------- the chips

    private void Redraw(string playerHand, string dealerHand, bool holeHidden)
    {
        // The table counts as idle whenever no one is seated, so the seat index used below is
        // never -1.
        var idle = phase == Idle || seat < 0;

        // The board shows the rules while the table is free.
        if (board != null)
            board.text = idle
                ? "<b><color=#E8C860>BLACKJACK</color></b>\n<size=60%>Bet the scrap you're holding.\nWin: it doubles.  Lose: it's mine.  Bust: you die.</size>"
                : "";

        if (view == null) return;
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        var name = idle ? "" : StartOfRound.Instance.allPlayerScripts[seat].playerUsername;
        // The last argument tells the view whether this client is the seated player.
        view.Show(idle ? Idle : phase, name, Parse(playerHand), Parse(dealerHand), holeHidden,
            local != null && (int)local.playerClientId == seat);
    }

    /// <summary>
    /// An empty string gives an empty hand; otherwise each comma-separated number is parsed.
    /// </summary>
    private static List<int> Parse(string hand) =>
        hand.Length == 0 ? new List<int>() : hand.Split(',').Select(int.Parse).ToList();
}
