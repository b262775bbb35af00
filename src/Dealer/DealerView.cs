using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using ElriRio.TalnedexGPT;
using TMPro;
using UnityEngine;

namespace ElriRio.Dealer;

// Lays out the felt. Called again with the whole picture every time anything changes, so a
// latecomer or a dropped gesture cannot leave the table showing something that did not happen.
public class DealerView : MonoBehaviour
{
    // The croupier's model. Its scale is tracked so the reach keeps working at any size.
    public Transform croupierModel;
    private float modelScale = 1f;

    // Spots on the felt, in the table's own space, kept in one place so the croupier's hand and the table agree.
    private static readonly float Felt = 1.268f;
    public static readonly Vector3 BetSpot = new(-1.38f, Felt, 0.50f);
    public static readonly Vector3 StakeSpot = new(-1.38f, Felt, -0.62f);
    private const float PadZ = 0.82f;
    private const float CardW = 0.42f, CardH = 0.61f, Spacing = 0.31f;
    private const float StackStep = 0.006f;
    public static readonly Vector3 ReturnSpot = new(-1.38f, Felt, 0.55f), KeepSpot = new(-0.75f, Felt, -0.9965f);
    private const string SuitNames = "SHDC";
    private static readonly string[] RankNames = { "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K" };
    private const float DealerRowZ = -0.50f, PlayerRowZ = 0.27f;
    private const float FirstCardX = 0.35f, LabelX = 0.95f, ShoeX = 1.42f;

    private readonly List<Transform> dealerCards = new(), playerCards = new();
    private readonly List<int> dealerShown = new(), playerShown = new();
    private readonly Queue<IEnumerator> steps = new();

    private float feltY;
    private Vector3 shoeTop;
    private bool holeDown;

    private AudioSource audioSource;
    public void Play(AudioClip clip, float volume = 1f)
    {
        if (audioSource != null && clip != null) audioSource.PlayOneShot(clip, volume);
    }
    private TextMeshPro dealerLabel, playerLabel;
    private GameObject betPad, hitPad, standPad;

    // The croupier's arm, found once the model is up. Null until then; the hands stay still.
    private Transform upperArm, foreArm, hand, rightMiddle;
    private Transform leftUpperArm, leftForeArm, leftHand, leftMiddle;
    private Vector3 rightGoal, leftGoal;
    private float effort;                       // +1 dealt, -1 pushed the stakes away
    private float reactUntil;                   // until then the hands are off the table
    private float restY, restZ;                 // where the hands rest
    private float leanPitch;                    // how far the body follows the hands; eased so the lean settles rather than snaps

    // Points in the deal's progress where the card comes off the shoe and where the hand lets go of it.
    private const float Release = 0.28f, LetGo = 0.66f;
    private void Awake()
    {
        feltY = Felt;
        shoeTop = new Vector3(ShoeX, Felt + 0.13f, DealerRowZ - 0.1865f);

        var shoe = Box("Shoe", new Vector3(shoeTop.x, Felt + 0.06f, shoeTop.z), new Vector3(0.50f, 0.12f, 0.70f), new Color(0.12f, 0.02f, 0.03f));
        var back = Quad("ShoeTop", shoe.transform, Card("back"), new Color(0.5f, 0.1f, 0.12f));
        back.transform.localPosition = new Vector3(0f, 0.51f, 0f);
        back.transform.localRotation = Quaternion.Euler(90f, 180f, 0f);
        back.transform.localScale = new Vector3(0.80f, 0.85f, 1f);

        betPad = Pad("BET", "hold scrap, then use", 0f, new Color(0.62f, 0.48f, 0.12f), 1.5f);
        hitPad = Pad("HIT", "another card", DealerBuilder.PadOffset, new Color(0.10f, 0.45f, 0.20f));
        standPad = Pad("STAND", "keep this hand", -DealerBuilder.PadOffset, new Color(0.55f, 0.10f, 0.10f));
        dealerLabel = FlatText("DealerTotal", new Vector3(LabelX, Felt, DealerRowZ));
        playerLabel = FlatText("PlayerTotal", new Vector3(LabelX, Felt, PlayerRowZ));
        ShowPads(DealerTable.Idle, false);

        // 3D and attached to the table, so walking around it hears the dealer rather than the
        // whole room.
        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        audioSource.spatialBlend = 1f;
        audioSource.rolloffMode = AudioRolloffMode.Linear;
        audioSource.minDistance = 3f;
        audioSource.maxDistance = 28f;

        // Where the hands rest, in front of the croupier.
        restY = 1.435f;
        restZ = DealerRowZ - 0.72925f;
        rightGoal = RightRest;
        leftGoal = LeftRest;
    }

    // Follows the model's scale, which the reach and the lean are measured against.
    private void Update()
    {
        // The height scale stands for the whole model.
        if (croupierModel != null) modelScale = croupierModel.lossyScale.y;
    }

    private void Start()
    {
        // With no model every bone stays null and LateUpdate stops before the IK.
        if (croupierModel == null) return;
        // The rig's bone names.
        upperArm = Find(croupierModel, "mixamorig:RightArm");
        foreArm = Find(croupierModel, "mixamorig:RightForeArm");
        hand = Find(croupierModel, "mixamorig:RightHand");
        rightMiddle = Find(croupierModel, "mixamorig:RightHandMiddle1");
        leftUpperArm = Find(croupierModel, "mixamorig:LeftArm");
        leftForeArm = Find(croupierModel, "mixamorig:LeftForeArm");
        leftHand = Find(croupierModel, "mixamorig:LeftHand");
        leftMiddle = Find(croupierModel, "mixamorig:LeftHandMiddle1");
        spine[0] = Find(croupierModel, "mixamorig:Spine");
        spine[1] = Find(croupierModel, "mixamorig:Spine1");
    }

    private float handsWeight = 1f;

    public void Show(int phase, string playerName, List<int> player, List<int> dealer, bool holeHidden, bool myTurn)
    {
        ShowPads(phase, myTurn);
        // Idle or an empty player hand means a new round. The felt is swept only if something
        // is on it, so repeated updates do not queue empty sweeps.
        if (phase == DealerTable.Idle || player.Count == 0)
        {
            // The shown counts are cleared now, not when the sweep plays, so a hand that arrives
            // while the sweep still waits in the queue is dealt from index 0 after it.
            if (playerShown.Count > 0 || dealerShown.Count > 0)
            {
                dealerShown.Clear();
                playerShown.Clear();
                holeDown = false;
                Enqueue(Sweep());
            }
            return;
        }

        // Deal what is not on the felt yet, alternating and player first. While the hole is
        // hidden the dealer's second card goes down face down.
        int i = playerShown.Count, d = dealerShown.Count;
        while (i < player.Count || d < dealer.Count)
        {
            // The player's card goes first while the player has no more cards than the dealer, or
            // once the dealer has none left. From nothing, two cards each play P0, D0, P1, D1; a
            // later hit deals only the player's card.
            if (i < player.Count && (i <= d || d >= dealer.Count))
            {
                playerShown.Add(player[i]);
                Enqueue(Deal(player[i], i, true, true));
                i++;
            }
            else
            {
                // Only the dealer's second card, index 1, goes face down, and only while the hole
                // is hidden.
                bool faceUp = !holeHidden || d != 1;
                dealerShown.Add(dealer[d]);
                Enqueue(Deal(dealer[d], d, false, faceUp));
                d++;
            }
        }
        // Queued after any new deals, so the hole turns over only once the cards dealt with it are
        // down.
        if (!holeHidden && holeDown) Enqueue(FlipHole());
        // Remembers a face-down second card on the felt, so the next update that reveals it flips
        // it exactly once.
        holeDown = holeHidden && dealer.Count > 1;

        // Copies, because the totals are written only after the queued deals have played.
        var shownPlayer = new List<int>(player);
        var shownDealer = new List<int>(dealer);
        Enqueue(Labels(playerName, shownPlayer, shownDealer, holeHidden));
    }

    private void ShowPads(int phase, bool myTurn)
    {
        // Idle shows only BET and PlayerTurn only HIT and STAND. Any other phase shows no pads.
        betPad.SetActive(phase == DealerTable.Idle);
        hitPad.SetActive(phase == DealerTable.PlayerTurn);
        standPad.SetActive(phase == DealerTable.PlayerTurn);
    }

    // One animation at a time. The server advances the hand while a clip is still playing, so
    // everything goes through this and plays in the order it arrived.
    private void Enqueue(IEnumerator step)
    {
        steps.Enqueue(step);
        // Only one runner drains the queue, so steps never overlap even when several arrive in one
        // frame.
        if (!running) StartCoroutine(Run());
    }

    private bool running;
    private IEnumerator Run()
    {
        running = true;
        while (steps.Count > 0) yield return steps.Dequeue();
        running = false;
    }

    private Vector3 Spot(int index, bool playerRow)
    {
        // Cards run toward -x, and each one sits a little higher so overlapping cards do not fight
        // for depth. Index 2 lands at x = 0.35 - 0.62 = -0.27, y = felt + 0.012.
        return new Vector3(FirstCardX - index * Spacing, feltY + index * StackStep, playerRow ? PlayerRowZ : DealerRowZ);
    }

    // A smoothstep held between two points of the progress, so a hand reaches out slowly and is
    // still once its card is there rather than carrying on into it.
    private static float Ease(float progress, float start, float end)
    {
        // Gives 0 before start and 1 after end. Start and end must differ.
        return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((progress - start) / (end - start)));
    }

    // The hand on the shoe: it reaches in with the card, holds it up, sets it down at the card's
    // place on the felt and pulls away.
    private IEnumerator Deal(int card, int index, bool playerRow, bool faceUp)
    {
        var t = NewCard(card);
        (playerRow ? playerCards : dealerCards).Add(t);
        t.gameObject.SetActive(false);
        var spot = Spot(index, playerRow);
        // The carry ends 47% of the way from the shoe to a point 0.19 above the card's spot, where
        // the put takes over.
        var follow = Vector3.Lerp(shoeTop, new Vector3(spot.x, feltY + 0.19f, spot.z), 0.47f);
        const float duration = 0.62f;

        var released = follow;
        // The loop may stop with p just short of or past 1, so the final pose is set after it.
        for (float p = 0f; p < 1f; p += Time.deltaTime / duration)
        {
            float reach = Ease(p, 0f, Release);
            float carry = Ease(p, Release, LetGo);
            float put = Ease(p, LetGo, 1f);
            // The card rides an arc from the shoe just under the palm, then is laid down at its spot.
            var pad = Vector3.Lerp(shoeTop, follow, carry)
                    + Vector3.up * 0.20f * Mathf.Sin(Mathf.PI * carry);
            rightGoal = Vector3.Lerp(RightRest, pad, reach * (1f - put));
            effort = reach * (1f - put);
            // The card appears only once the hand has reached the shoe.
            if (p >= Release && !t.gameObject.activeSelf) t.gameObject.SetActive(true);

            // Before LetGo the card is held face down under the palm. Its last held position is
            // kept so the lay-down starts from there.
            if (p < LetGo)
            {
                t.localPosition = pad - Vector3.up * 0.030f;
                t.localRotation = Quaternion.Euler(0f, 0f, 180f);
                released = t.localPosition;
            }
            else
            {
                // An ease-out: put 0.5 gives lay 0.75, so the card drops fast and settles slowly.
                float lay = 1f - (1f - put) * (1f - put);
                // Face-up cards rise higher to make room for the turn; face-down cards barely
                // lift.
                t.localPosition = Vector3.Lerp(released, spot, lay) + Vector3.up * Mathf.Sin(lay * Mathf.PI) * (faceUp ? 0.070f : 0.010f);
                t.localRotation = Quaternion.Euler(0f, 0f, faceUp ? Mathf.Lerp(180f, 0f, lay) : 180f);
            }
            yield return null;
        }
        t.gameObject.SetActive(true);
        t.localPosition = spot;
        t.localRotation = Quaternion.Euler(0f, 0f, faceUp ? 0f : 180f);
        Play(DealerSounds.Card, 0.5f);
        rightGoal = RightRest;
        effort = 0f;
    }

    // The left hand comes in and turns the second card over.
    private IEnumerator FlipHole()
    {
        // With fewer than two dealer cards there is no hole to turn.
        if (dealerCards.Count < 2) yield break;
        var t = dealerCards[1];
        var spot = Spot(1, false);
        const float dip = 0.14f, flip = 0.74f;
        for (float p = 0f; p < 1f; p += Time.deltaTime / 0.75f)
        {
            // The hand rises over the first 20% and comes away from 0.73 on, after the card has
            // turned.
            float lifted = Ease(p, 0f, 0.2f) * (1f - Ease(p, flip - 0.01f, 1f));
            float turned = Ease(p, dip, flip);
            float flight = Mathf.Sin(Mathf.PI * turned);   // out, held up, and back down again
            leftGoal = Vector3.Lerp(LeftRest, spot + new Vector3(-0.11f, 0.05f + flight * 0.30f, -0.04f), lifted);
            rightGoal = RightRest + new Vector3(-0.12f, 0.09f, 0.20f) * lifted;
            // Negative effort marks a left-hand move and turns the body the other way.
            effort = -lifted;
            t.localPosition = spot + Vector3.up * flight * 0.22f;
            t.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(180f, 0f, turned));
            yield return null;
        }
        t.localPosition = spot;
        t.localRotation = Quaternion.identity;
        leftGoal = LeftRest;
        rightGoal = RightRest;
        effort = 0f;
    }

    private IEnumerator Labels(string playerName, List<int> player, List<int> dealer, bool holeHidden)
    {
        int total = DealerTable.Total(player);
        playerLabel.text = $"<color=#7CF0B4><noparse>{playerName}</noparse></color>\n<b>{total}{(total > 21 ? " <color=#FF5A5A>BUST</color>" : "")}</b>";
        // A hidden hole shows "?" rather than a partial total that would give the card away.
        dealerLabel.text = $"<color=#FF6A6A>DEALER</color>\n<b>{(holeHidden ? "?" : DealerTable.Total(dealer).ToString())}</b>";
        yield break;
    }

    public void MoveStake(Vector3 spot) => Enqueue(StakeHand(spot));
    private IEnumerator StakeHand(Vector3 spot)
    {
        var over = spot + Vector3.up * 0.18f;
        const float lift = 0.3f, hold = 0.75f;
        for (float p = 0f; p < 1f; p += Time.deltaTime / 0.8f)
        {
            float follow = Ease(p, 0f, lift) * (1f - Ease(p, hold, 1f));
            leftGoal = Vector3.Lerp(LeftRest, over, follow);
            effort = -follow;
            yield return null;
        }
        leftGoal = LeftRest;
        effort = 0f;
    }

    // The player's own controller moves them every frame, so the drag is re-applied from
    // LateUpdate rather than set once from a coroutine.
    private PlayerControllerB dragged;
    private Vector3 draggedTo;
    private float killLean;

    // How long the dealer waits before reaching for the loser, and how long the drag takes.
    public const float KillDelay = 1.8f, KillSeconds = 2.3f;
    public void Kill(PlayerControllerB victim, bool victimIsLocal, Animator croupier)
    {
        Enqueue(KillRoutine(victim, victimIsLocal, croupier));
    }

    private IEnumerator KillRoutine(PlayerControllerB victim, bool victimIsLocal, Animator croupier)
    {
        // The wait runs inside the queue, so steps queued after the kill wait for it as well.
        yield return new WaitForSeconds(KillDelay);
        if (victim == null || victim.isPlayerDead) yield break;
        var from = victim.transform.position;
        var edge = transform.TransformPoint(new Vector3(0f, 0f, DealerRowZ + 2.05925f));
        var lifted = edge + Vector3.up * 0.9f;

        // Only the victim's own client moves the player's body. Every other client animates just
        // the arm.
        if (victimIsLocal)
        {
            victim.inSpecialInteractAnimation = true;
            dragged = victim;
            draggedTo = from;
        }
        float p = 0f;
        while (p < 1f)
        {
            if (victim == null || victim.isPlayerDead) break;
            float take = Ease(p, 0f, 0.28f);
            float raise = Ease(p, 0.3f, 0.60f);
            float deal = Ease(p, 0.60f, 0.86f);
            float undress = Mathf.Clamp01((p - 0.93f) / 0.07f);
            if (victimIsLocal)
            {
                // The body goes from where it stood to the table edge, up, and in the last 7% back
                // down to the edge. The squared term starts that drop gently.
                draggedTo = Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(from, edge, raise), lifted, deal), edge, undress * undress);
            }
            // Tracks a point 1.7 above the victim's feet. It is converted into table space because
            // the hand goals are in the table's own space.
            var grip = transform.InverseTransformPoint(victim.transform.position + Vector3.up * 1.7f);
            rightGoal = Vector3.Lerp(RightRest, grip, take);
            effort = take;
            // The body leans in with the hand as it takes hold.
            killLean = take * 0.35f;
            yield return null;
            p += Time.deltaTime / KillSeconds;
        }
        // Let go before the kill so LateUpdate no longer pins the body.
        dragged = null;
        Play(DealerSounds.Thud, 1f);
        var near = GameNetworkManager.Instance.localPlayerController;
        // Only the local player, within 12 units of the table, feels the shake.
        if (near != null && Vector3.Distance(near.transform.position, transform.position) < 12f)
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
        // The victim's own client carries out the kill, throwing the body toward the table.
        if (victimIsLocal && victim != null && !victim.isPlayerDead)
        {
            // Cleared before KillPlayer so the player is not left stuck in the interaction.
            victim.inSpecialInteractAnimation = false;
            var onto = (transform.position + Vector3.up * DealerBuilder.FeltHeight - victim.transform.position).normalized;
            // Thrown toward the felt at 9, plus 4 downward, so the body lands on the table and not
            // past it.
            victim.KillPlayer(onto * 9f + Vector3.down * 4f, true, CauseOfDeath.Bludgeoning, 0);
        }
        p = 0f;
        while (p < 1f)
        {
            // Lerps from the current goal each frame, so the return slows as it nears rest.
            rightGoal = Vector3.Lerp(rightGoal, RightRest, Ease(p, 0f, 1f));
            effort = 1f - p;
            killLean = (1f - p) * 0.35f;
            yield return null;
            p += Time.deltaTime / 0.4f;
        }
        rightGoal = RightRest;
        effort = 0f;
        killLean = 0f;
        if (croupier != null) croupier.SetTrigger("Unlucky");
        // Keeps the hands off the table for the animator's reaction after the kill.
        React(1.8f);
    }

    // Takes the hands off the table for a while. They ease back once the time is up, instead
    // of snapping.
    public void React(float seconds) => reactUntil = Time.time + seconds;

    private Vector3 RightRest => new(0.40f, restY, restZ);
    private Vector3 LeftRest => new(-0.40f, restY, restZ);
    private readonly Transform[] spine = new Transform[2];

    private void LateUpdate()
    {
        // A dead player is no longer carried.
        if (dragged != null && !dragged.isPlayerDead) dragged.transform.position = draggedTo;

        // Without the arm bones there is no reaching, but the drag above still applies.
        if (hand == null || upperArm == null || foreArm == null) return;
        // The weight moves 3 per second, so the hands fade fully in or out in about a third of a
        // second.
        handsWeight = Mathf.MoveTowards(handsWeight, Time.time < reactUntil ? 0f : 1f, Time.deltaTime * 3f);
        // At zero weight the animated pose is left untouched.
        if (handsWeight <= 0.001f) return;
        // The two hands bob 0.006 in opposite directions.
        float bob = Mathf.Sin(Time.time * 1.6f) * 0.006f;
        var reach = transform.TransformPoint(rightGoal + Vector3.up * bob);
        var offhand = transform.TransformPoint(leftGoal - Vector3.up * bob);

        // How far the chest follows each goal: a little with the effort, and more for a goal
        // past the arm's own reach.
        float shortfall = Mathf.Max(Overreach(upperArm, foreArm, hand, reach), Overreach(leftUpperArm, leftForeArm, leftHand, offhand));
        // Effort 1 with no shortfall gives 0.16. A shortfall of 0.45 at scale 1 gives 0.5, which
        // is capped at 0.30, so the total is 0.46 radians.
        float want = 0.16f * Mathf.Abs(effort) + Mathf.Min(0.30f, shortfall / (0.9f * modelScale));
        leanPitch = Mathf.Lerp(leanPitch, want, Time.deltaTime * 10f);
        float lean = leanPitch + killLean;
        float turn = -0.22f * effort;
        foreach (var part in spine)
        {
            if (part == null) continue;
            // Each of the two spine bones takes half of the lean and turn, so together they give
            // the full amount. Radians are converted to degrees for AngleAxis.
            var swung = Quaternion.AngleAxis(turn * 0.5f * Mathf.Rad2Deg * handsWeight, croupierModel.up) * Quaternion.AngleAxis(lean * 0.5f * Mathf.Rad2Deg * handsWeight, croupierModel.right);
            part.rotation = swung * part.rotation;
        }

        // The arms are solved after the spine has turned, so the shoulder positions already
        // include the lean.
        ReachHand(upperArm, foreArm, hand, reach, false);
        ReachHand(leftUpperArm, leftForeArm, leftHand, offhand, true);
    }

    // How far past the length of its own reach a goal sits, measured from the shoulder.
    private static float Overreach(Transform upper, Transform fore, Transform wrist, Vector3 target)
    {
        if (upper == null || fore == null || wrist == null) return 0f;
        float reach = (fore.position - upper.position).magnitude + (wrist.position - fore.position).magnitude;
        // Measured against 95% of the full length, so a nearly straight arm already counts as
        // overreaching.
        return Mathf.Max(0f, (target - upper.position).magnitude - reach * 0.95f);
    }

    // Points one arm at its goal and blends the result with the animated pose by handsWeight.
    private void ReachHand(Transform upper, Transform fore, Transform wrist, Vector3 goal, bool left)
    {
        if (upper == null || fore == null || wrist == null) return;
        // These are the animated pose, kept for blending by handsWeight.
        var savedUpper = upper.rotation;
        var savedFore = fore.localRotation;
        var savedWrist = wrist.localRotation;

        var a = upper.position;
        var b = fore.position;
        var c = wrist.position;
        float l1 = (b - a).magnitude;
        float l2 = (c - b).magnitude;
        // The floor keeps d off zero, which would divide by zero below. The 98.5% cap keeps the
        // arm from locking straight, so the elbow rise stays real.
        float d = Mathf.Clamp((goal - a).magnitude, 0.05f * modelScale, (l1 + l2) * 0.985f);
        var axis = (goal - a).normalized;
        goal = a + axis * d;

        // Two-bone IK: the elbow goes out to the side, down and back, so the forearm reaches
        // forward without the arm crossing the body on the way.
        float projection = (l1 * l1 - l2 * l2 + d * d) / (2f * d);
        float rise = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - projection * projection));
        var behind = croupierModel.TransformDirection(new Vector3(left ? -0.7f : 0.7f, -0.3f, -0.65f));
        // Only the part of the bend direction square to the reach is kept, so the elbow moves
        // sideways and not along the line.
        behind = (behind - axis * Vector3.Dot(behind, axis)).normalized;
        var bend = a + axis * projection + behind * rise;

        upper.rotation = Quaternion.FromToRotation(b - a, bend - a) * upper.rotation;
        // The forearm and wrist moved with the upper arm, so they are read again before aiming the
        // forearm.
        b = fore.position;
        c = wrist.position;
        fore.rotation = Quaternion.FromToRotation(c - b, goal - b) * fore.rotation;

        // Turns the wrist so the middle finger points along the reach, flattened toward level.
        var middle = left ? leftMiddle : rightMiddle;
        if (middle != null)
        {
            var pointing = (goal - fore.position).normalized;
            var flat = Vector3.ProjectOnPlane(pointing, croupierModel.up);
            // A little of the true direction, 0.35, is mixed in so the hand tips slightly down.
            // When the reach is near vertical, the flat direction falls back to the model's
            // forward.
            var flatWanted = (flat.sqrMagnitude > 1e-4f ? flat.normalized : croupierModel.forward) + pointing * 0.35f;
            wrist.rotation = Quaternion.FromToRotation(middle.position - wrist.position, flatWanted.normalized) * wrist.rotation;
        }

        // Blending only when the weight is partial leaves the IK result as it is at full weight.
        if (handsWeight < 0.999f)
        {
            upper.rotation = Quaternion.Slerp(savedUpper, upper.rotation, handsWeight);
            fore.localRotation = Quaternion.Slerp(savedFore, fore.localRotation, handsWeight);
            wrist.localRotation = Quaternion.Slerp(savedWrist, wrist.localRotation, handsWeight);
        }
    }

    // --- Felt --------------------------------------------------------------------------

    // Card faces from the asset bundle when it is loaded, plain unlit coloured quads otherwise,
    // so the cards are always readable.
    private static Material Card(string name)
    {
        var textured = TalnedexAssets.CardMaterial(name);
        if (textured != null) return textured;
        return Flat(name == "back" ? new Color(0.5f, 0.1f, 0.12f) : new Color(0.9f, 0.9f, 0.86f));
    }

    private static Material Flat(Color color)
    {
        // The HDRP unlit shader reads _UnlitColor. The colour is also set plainly for the fallback
        // shader.
        var mat = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color"));
        if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", color);
        mat.color = color;
        return mat;
    }

    private Transform NewCard(int card)
    {
        var root = new GameObject("Card").transform;
        root.SetParent(transform, false);
        // Card runs 0 to 51: rank is card % 13, suit is card / 13. Card 14 gives "2" + 'H' = "2H".
        var name = RankNames[card % 13] + SuitNames[card / 13];

        var faceUp = Quad("Front", root, Card(name), Color.white);
        // The front faces up and the back faces down, so turning the root 180° about z shows the
        // back.
        faceUp.transform.localRotation = Quaternion.Euler(90f, 180f, 0f);
        faceUp.transform.localScale = new Vector3(CardW, CardH, 1f);
        var faceDown = Quad("Back", root, Card("back"), Color.white);
        faceDown.transform.localRotation = Quaternion.Euler(-90f, 180f, 0f);
        faceDown.transform.localScale = new Vector3(CardW, CardH, 1f);

        // A rank label is drawn only on untextured faces.
        if (TalnedexAssets.CardMaterial(name) == null)
        {
            var rank = FlatText("Rank", Vector3.zero, 1f, 2.2f);
            rank.transform.SetParent(root, false);
            rank.transform.localPosition = new Vector3(0f, 0.002f, 0f);
            // Suits 1 and 2 are drawn red.
            rank.color = card / 13 == 1 || card / 13 == 2 ? new Color(0.75f, 0.05f, 0.05f) : Color.black;
            rank.text = RankNames[card % 13];
        }
        return root;
    }

    private static GameObject Quad(string name, Transform parent, Material material, Color _)
    {
        var g = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // Removed at once so the card or pad never blocks players or interaction rays.
        Object.DestroyImmediate(g.GetComponent<Collider>());
        g.name = name;
        g.transform.SetParent(parent, false);
        g.GetComponent<Renderer>().sharedMaterial = material;
        g.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return g;
    }

    private GameObject Box(string name, Vector3 at, Vector3 size, Color color)
    {
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Object.DestroyImmediate(g.GetComponent<Collider>());
        g.name = name;
        g.transform.SetParent(transform, false);
        g.transform.localPosition = at;
        g.transform.localScale = size;
        g.GetComponent<Renderer>().sharedMaterial = Flat(color);
        return g;
    }

    private TextMeshPro FlatText(string name, Vector3 at, float width = 1.9f, float size = 1.5f)
    {
        var t = new GameObject(name).AddComponent<TextMeshPro>();
        t.transform.SetParent(transform, false);
        // Raised 0.004 so text sits above the felt and the pads. The rim sits 0.002 under its
        // plate.
        t.transform.localPosition = at + Vector3.up * 0.004f;
        t.transform.localRotation = Quaternion.Euler(90f, 180f, 0f);
        t.rectTransform.sizeDelta = new Vector2(width, 0.5f);
        t.fontSize = size;
        t.alignment = TextAlignmentOptions.Center;
        t.enableWordWrapping = false;
        t.richText = true;
        t.color = Color.white;
        t.gameObject.AddComponent<FontFromHud>();
        return t;
    }

    private GameObject Pad(string title, string hint, float x, Color color, float width = 1.1f)
    {
        var pad = new GameObject(title + "Pad");
        pad.transform.SetParent(transform, false);
        pad.transform.localPosition = new Vector3(x, feltY, PadZ);
        var plate = Quad("Plate", pad.transform, Flat(color), color);
        plate.transform.localRotation = Quaternion.Euler(90f, 180f, 0f);
        plate.transform.localScale = new Vector3(width, CardW, 1f);
        var rim = Quad("Rim", pad.transform, Flat(Color.Lerp(color, Color.white, 0.55f)), color);
        rim.transform.localPosition = new Vector3(0f, -0.002f, 0f);
        rim.transform.localRotation = Quaternion.Euler(90f, 180f, 0f);
        rim.transform.localScale = new Vector3(width + 0.05f, CardW + 0.05f, 1f);
        var label = FlatText("Label", Vector3.zero, width, 2.1f);
        label.transform.SetParent(pad.transform, false);
        label.transform.localPosition = new Vector3(0f, 0.004f, 0f);
        label.text = $"<b>{title}</b>\n<size=45%>{hint}</size>";
        return pad;
    }

    // Names are unique inside the rig, so the first match found depth-first is the right one.
    private static Transform Find(Transform t, string name)
    {
        // Returns null when the rig has no such bone. Callers treat null as an arm that stays
        // still.
        if (t.name == name) return t;
        foreach (Transform child in t)
        {
            var found = Find(child, name);
            if (found != null) return found;
        }
        return null;
    }

    private IEnumerator Sweep()
    {
        // The card lists are cleared before the animation starts, so the next hand's deals, queued
        // after this sweep, fill them afresh. The old cards are kept here only to be swept.
        var all = new List<Transform>(dealerCards);
        all.AddRange(playerCards);
        dealerCards.Clear();
        playerCards.Clear();
        playerLabel.text = dealerLabel.text = "";

        // Start positions are captured once, so every frame lerps from where the card was and not
        // from where it is now.
        var starts = all.ConvertAll(c => c.localPosition);
        var middle = new Vector3(0.10f, Felt + 0.12f, DealerRowZ + 0.3f);
        const float duration = 0.7f;
        for (float p = 0f; p < 1f; p += Time.deltaTime / duration)
        {
            // The hand goes out over the middle of the table first, then the cards follow it
            // back into the shoe.
            float raise = Ease(p, 0f, 0.35f);
            float settle = Ease(p, 0.35f, 0.8f);
            float home = Ease(p, 0.8f, 1f);
            rightGoal = Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(RightRest, middle, raise), shoeTop, settle), RightRest, home);
            effort = raise * (1f - home);
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null) all[i].localPosition = Vector3.Lerp(starts[i], shoeTop, settle);
            yield return null;
        }
        // Cards are destroyed only after they reach the shoe.
        foreach (var card in all) if (card != null) Destroy(card.gameObject);
        rightGoal = RightRest;
        effort = 0f;
    }
}
