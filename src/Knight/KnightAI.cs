using System.Collections;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ElriRio.Knight;

/// <summary>
/// A statue until a moving player is noticed: anywhere in its home room, or within wake
/// distance and in line of sight. Then it hunts that player: each time the target has walked
/// a step's distance it winds up for 0.6 s and leaps a knight's move (two squares one way, one
/// the other) toward where the target is heading. Landing beside the target crushes them;
/// running out of moves turns it back into a resting statue. A hit stuns it.
/// </summary>
public class KnightAI : EnemyAI
{
    public const int StateStatue = 0;
    public const int StateHunt = 1;

    private const float Square = 2f;
    private const float WindUpSeconds = 0.6f;
    private const float JumpSeconds = 0.36f;
    private const float JumpHeight = 1.5f;
    private const float CaptureRadius = 1.3f;
    private const float RestSeconds = 15f;

    public Renderer[] eyes = new Renderer[0];
    public Transform model;
    public Transform mark;

    /// <summary>
    /// True under its own hit timer or the base stun timer, so either kind halts waking, banking
    /// and jumping.
    /// </summary>
    private bool Stunned => Time.time < stunnedUntil || stunNormalizedTimer > 0f;

    /// <summary>
    /// Written together with the transform's yaw on every warp and landing, so the stored yaw and
    /// the shown one agree.
    /// </summary>
    private static readonly FieldInfo YawField = AccessTools.Field(typeof(EnemyAI), "targetYRotation");

    private float sampleAt;
    /// <summary>
    /// Indexed by player slot, so players past slot 63 are never sampled. It starts at the origin,
    /// so a player's first sample is usually over 3 m and ignored.
    /// </summary>
    private readonly Vector3[] lastSeenAt = new Vector3[64];
    private float travelled;
    private float stunnedUntil;
    private float deafUntil;
    private Vector3 targetLast;
    private Vector3 targetVelocity;
    private bool jumping;
    private bool eyesOn = true;
    private int movesLeft;
    private float returnAt;
    private PlayerControllerB hitter;
    private NavMeshPath route;
    private static bool tipShown;
    // The room it spawned in: any moving player inside it is noticed, and a statue
    // that has left it warps back once nobody is near.
    private Bounds home;
    private bool hasHome;
    private Vector3 homeSpot;
    private float homeYaw;

    public override void Start()
    {
        foreach (var t in GetComponentsInChildren<Transform>(true))
            t.gameObject.hideFlags = HideFlags.None;
        base.Start();
        route = new NavMeshPath();
        deafUntil = Time.time + 3f; // settle first
        SetEyes(false);
        if (mark != null) mark.gameObject.SetActive(false);
    }

    public override void DoAIInterval()
    {
        if (StartOfRound.Instance == null)
        {
            Destroy(gameObject);
            return;
        }
        // only the owner syncs
        if (IsOwner) SyncPositionToClients();
    }

    public override void Update()
    {
        base.Update();
        SetEyes(currentBehaviourStateIndex == StateHunt && !Stunned);
        if (!IsServer || StartOfRound.Instance == null || isEnemyDead) return; // clients are moved by ClientRpcs

        if (currentBehaviourStateIndex == StateStatue)
        {
            if (Time.time < sampleAt) return;
            sampleAt = Time.time + 0.25f; // 250 ms
            var players = StartOfRound.Instance.allPlayerScripts;
            for (var i = 0; i < players.Length && i < lastSeenAt.Length; i++)
            {
                var p = players[i];
                if (p == null) continue;
                // movement since the last look; standing still and teleports are ignored
                var moved = Vector3.Distance(p.transform.position, lastSeenAt[i]);
                // Recorded before the deaf and stun checks, so motion during those windows does
                // not count once they end.
                lastSeenAt[i] = p.transform.position;
                // At one sample per 0.25 s, this wakes on roughly 0.8 to 12 m/s.
                if (moved < 0.2f || moved > 3f) continue;
                if (Time.time < deafUntil || Stunned) continue;
                if (!PlayerIsTargetable(p, false, false, true) || !Notices(p)) continue;
                Hunt(p);
                return;
            }
            GoHomeUnseen();
            return;
        }

        // Hunt. A player who hit it becomes the target once the stun wears off.
        if (hitter != null && !Stunned)
        {
            // Cleared before the check, so a hitter who is untargetable or already the target is
            // dropped, not retried.
            var hit = hitter;
            hitter = null;
            if (PlayerIsTargetable(hit, false, false, true) && hit != targetPlayer)
            {
                Hunt(hit);
                return;
            }
        }
        if (targetPlayer == null || !PlayerIsTargetable(targetPlayer, false, false, true)
            || Vector3.Distance(targetPlayer.transform.position, transform.position) > Plugin.KnightLoseDistance.Value)
        {
            // A jump in flight finishes first. The coroutine clears jumping, and the next frame
            // turns it to stone if the target is still lost.
            if (!jumping) BecomeStatue(false);
            return;
        }

        // Movement is counted by the target's own motion.
        var pos = targetPlayer.transform.position;
        var step = Vector3.Distance(pos, targetLast);
        if (step < 3f && Time.deltaTime > 0f) // ignore teleports
        {
            // At most two steps' worth of distance is banked.
            if (!Stunned) travelled = Mathf.Min(travelled + step, Plugin.KnightStepDistance.Value * 2f);
            // Each frame moves the smoothed velocity a quarter of the way to the measured one. The
            // deltaTime check above keeps this from dividing by zero.
            targetVelocity = Vector3.Lerp(targetVelocity, (pos - targetLast) / Time.deltaTime, 0.25f);
        }
        targetLast = pos;

        if (jumping || Stunned || travelled < Plugin.KnightStepDistance.Value) return;
        // Subtracting rather than zeroing carries leftover distance into the next step.
        travelled -= Plugin.KnightStepDistance.Value;
        Jump();
    }

    // Inside the home room everyone is noticed; elsewhere only within wake distance
    // and with a clear line from its head to the player's eyes.
    private bool Notices(PlayerControllerB p)
    {
        if (hasHome && InHome(transform.position) && InHome(p.transform.position)) return true;
        Vector3 mine = transform.position + Vector3.up * 2.2f, theirs = p.gameplayCamera.transform.position;
        if (Vector3.Distance(mine, theirs) > Plugin.KnightWakeDistance.Value) return false;
        return !Physics.Linecast(mine, theirs, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
            QueryTriggerInteraction.Ignore);
    }

    // The room it spawns in becomes home; its spawn spot and facing are kept for the way back.
    public void SetHome(Bounds room)
    {
        // A negative Expand shrinks the room: each side moves in 0.75 m on x and z, and the height
        // is unchanged.
        room.Expand(new Vector3(-1.5f, 0f, -1.5f)); // keep clear of the walls
        home = room;
        hasHome = true;
        homeSpot = transform.position;
        homeYaw = transform.eulerAngles.y;
    }

    /// <summary>
    /// Height is compared with the knight's own position, not the room's bounds, within 4 m either
    /// way.
    /// </summary>
    private bool InHome(Vector3 at)
    {
        // generous about height
        return Mathf.Abs(at.x - home.center.x) <= home.extents.x
            && Mathf.Abs(at.z - home.center.z) <= home.extents.z
            && Mathf.Abs(at.y - transform.position.y) < 4f;
    }

    private void Hunt(PlayerControllerB p)
    {
        targetPlayer = p;
        targetLast = p.transform.position;
        targetVelocity = Vector3.zero;
        travelled = 0f;
        // At least one move, even if the setting is zero or negative.
        movesLeft = Mathf.Max(1, Plugin.KnightMovesPerHunt.Value);
        if (currentBehaviourStateIndex != StateHunt)
            SwitchToBehaviourState(StateHunt);
        // Sent on every pick, including a switch to a new target mid-hunt.
        CheckClientRpc((int)p.playerClientId);
    }

    private void BecomeStatue(bool rest)
    {
        targetPlayer = null;
        hitter = null;
        // A rest after giving up keeps it deaf for 15 s, losing the target only 1.5 s. Either way
        // it may warp home only after 15 s.
        deafUntil = Time.time + (rest ? RestSeconds : 1.5f);
        returnAt = Time.time + RestSeconds;
        SwitchToBehaviourState(StateStatue);
    }

    // A statue away from home warps back after the rest time, but only while no living
    // player is within 22 m.
    private void GoHomeUnseen()
    {
        if (!hasHome || Time.time < returnAt || InHome(transform.position)) return;
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
            if (p != null && p.isPlayerControlled && !p.isPlayerDead
                && Vector3.Distance(p.transform.position, transform.position) < 22f)
                return;
        WarpClientRpc(homeSpot, homeYaw);
    }

    [ClientRpc]
    private void WarpClientRpc(Vector3 to, float yaw)
    {
        transform.position = to;
        serverPosition = to;
        YawField.SetValue(this, yaw);
        transform.eulerAngles = new Vector3(0f, yaw, 0f);
    }

    private void Jump()
    {
        // Candidates are knight moves around where it stands, tried at three sizes; the first
        // size with any reachable landing wins. A landing next to where the target will be
        // after the jump beats everything; otherwise the shortest walk from the landing to it.
        if (!NavMesh.SamplePosition(transform.position, out var foot, 2f, -1)) return;
        var from = foot.position;
        // Aims where the target will be on landing, 0.96 s ahead: 3.84 m at 4 m/s.
        var to = targetPlayer.transform.position + Vector3.ProjectOnPlane(targetVelocity, Vector3.up) * (WindUpSeconds + JumpSeconds);
        var found = false;
        var best = from;
        var bestKey = float.MaxValue;
        // Sizes scale the two-by-one move. At 2 the offsets are 4 and 2 m, at 1.5 they are 3 and
        // 1.5 m, at 1 they are 2 and 1 m.
        foreach (var radius in new[] { Square, 1.5f, 1f })
        {
            for (var i = 0; i < 8; i++) // both signs of each axis, long side on x or on z
            {
                // Bit 0 picks the long axis, bit 1 the sign of x, bit 2 the sign of z. At size 2,
                // i = 3 gives (-2, 0, 4).
                var dx = ((i & 1) == 0 ? 2f : 1f) * ((i & 2) == 0 ? 1f : -1f) * radius;
                var dz = ((i & 1) == 0 ? 1f : 2f) * ((i & 4) == 0 ? 1f : -1f) * radius;
                var offset = new Vector3(dx, 0f, dz);
                if (!NavMesh.SamplePosition(from + offset, out var nav, 0.8f, -1)) continue;
                var landing = nav.position;
                // a landing more than a level up or down is off the board
                if (Mathf.Abs(landing.y - from.y) > 2.5f) continue;
                float fromLength;
                if (!Route(from, landing, out fromLength)) continue;
                // a landing behind a wall, only reachable by a long detour, is off the board too
                if (fromLength > offset.magnitude * 2.5f + 1f) continue;
                var flat = Vector3.ProjectOnPlane(landing - to, Vector3.up).magnitude;
                float key;
                // 1.17 m lies inside the 1.3 m capture radius. Subtracting 1000 puts every
                // adjacent landing ahead of any route while still ranking them by closeness.
                if (flat <= 1.17f) key = flat - 1000f; // already adjacent: prefer over any route
                else if (Route(landing, to, out var tail)) key = tail; // real route: full length
                else key = 500f + flat; // no route: straight-line distance, after all routes
                if (key < bestKey) { bestKey = key; best = landing; found = true; }
            }
            if (found) break;
        }
        if (!found) return;
        jumping = true;
        // A move is spent only when a landing was found.
        movesLeft--;
        var heading = Vector3.ProjectOnPlane(targetPlayer.transform.position - best, Vector3.up);
        // Faces the target's present position, not the predicted one. With the target almost
        // straight above or below, it keeps its current yaw.
        var yaw = heading.sqrMagnitude > 0.01f ? Quaternion.LookRotation(heading).eulerAngles.y : transform.eulerAngles.y;
        JumpClientRpc(transform.position, best, yaw);
    }

    // Walking length of the NavMesh path between two points; false without a complete path.
    private bool Route(Vector3 from, Vector3 to, out float length)
    {
        length = 0f;
        // Only the end point is snapped, within 2 m. The shared path object is overwritten by each
        // call.
        if (!NavMesh.SamplePosition(to, out var hit, 2f, -1)) return false;
        if (!NavMesh.CalculatePath(from, hit.position, -1, route) || route.status != NavMeshPathStatus.PathComplete)
            return false;
        var corners = route.corners;
        for (var j = 1; j < corners.Length; j++) length += Vector3.Distance(corners[j - 1], corners[j]);
        return true;
    }

    [ClientRpc]
    private void JumpClientRpc(Vector3 from, Vector3 to, float yaw)
    {
        StartCoroutine(JumpArc(from, to, yaw));
    }

    private IEnumerator JumpArc(Vector3 from, Vector3 to, float yaw)
    {
        creatureVoice.PlayOneShot(KnightSounds.Tick);
        if (mark != null) mark.gameObject.SetActive(true);
        var t = 0f;
        while (t < WindUpSeconds) // wind up: crouch, with the landing square marked
        {
            if (mark != null) mark.SetPositionAndRotation(to + Vector3.up * 0.05f, Quaternion.Euler(90f, 0f, 0f));
            if (model != null) model.localScale = new Vector3(1f, Mathf.Lerp(1f, 0.82f, t / WindUpSeconds), 1f);
            yield return null;
            t += Time.deltaTime;
        }
        if (model != null) model.localScale = Vector3.one;
        transform.position = to; // the body is at the landing at once; only the model flies
        serverPosition = to;
        YawField.SetValue(this, yaw);
        transform.eulerAngles = new Vector3(0f, yaw, 0f);
        t = 0f; // cosmetics only
        while (t < JumpSeconds)
        {
            var n = t / JumpSeconds;
            if (model != null) // a parabola down to the landing, no AnimationCurve asset needed
                model.position = Vector3.Lerp(from, to, n) + Vector3.up * (4f * n * (1f - n) * JumpHeight);
            if (mark != null) mark.SetPositionAndRotation(to + Vector3.up * 0.05f, Quaternion.Euler(90f, 0f, 0f));
            yield return null;
            t += Time.deltaTime;
        }
        // Puts the model back on the body, which has been at the landing since the wind-up ended.
        if (model != null) model.localPosition = Vector3.zero;
        if (mark != null) mark.gameObject.SetActive(false);
        creatureSFX.pitch = Random.Range(0.92f, 1.06f);
        creatureSFX.PlayOneShot(KnightSounds.Clack);
        var local = GameNetworkManager.Instance.localPlayerController;
        if (local != null && !local.isPlayerDead && Vector3.Distance(local.transform.position, to) < 9f)
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
        // Only the server clears jumping and judges the capture and the give-up.
        if (!IsServer) yield break;
        jumping = false;
        var target = targetPlayer;
        // With no target left, jumping is still cleared and Update turns it back to a statue.
        if (target == null || target.isPlayerDead) yield break;
        // a target a level above or below is not captured
        var d = target.transform.position - to;
        if (Mathf.Abs(d.y) < 2.5f)
        {
            var flat = Vector3.ProjectOnPlane(d, Vector3.up).magnitude;
            if (flat <= CaptureRadius)
            {
                CaptureClientRpc((int)target.playerClientId); // same tick as the landing
                yield break;
            }
        }
        // Out of moves with no capture, it rests: 15 s deaf before it can wake again.
        if (movesLeft <= 0 && currentBehaviourStateIndex == StateHunt) // out of moves without a capture: gives up
        {
            GiveUpClientRpc();
            BecomeStatue(true);
        }
    }

    [ClientRpc]
    private void CaptureClientRpc(int playerId)
    {
        creatureVoice.PlayOneShot(KnightSounds.Capture);
        var player = StartOfRound.Instance.allPlayerScripts[playerId];
        // Only the owner of the body kills it.
        if (player != GameNetworkManager.Instance.localPlayerController || player.isPlayerDead) return;
        player.KillPlayer(Vector3.down * 4f, true, CauseOfDeath.Crushing);
    }

    [ClientRpc]
    private void GiveUpClientRpc()
    {
        creatureVoice.PlayOneShot(KnightSounds.GiveUp);
    }

    [ClientRpc]
    private void CheckClientRpc(int playerId)
    {
        creatureVoice.PlayOneShot(KnightSounds.Check);
        if (StartOfRound.Instance.allPlayerScripts[playerId]
            != GameNetworkManager.Instance.localPlayerController) return;
        // tipShown is static. The first check shows the how-to line, and all later ones, from any
        // knight, show the other.
        HUDManager.Instance.DisplayTip("Check.", tipShown ? "The Knight has chosen you." : "The Knight moves when you move.", true);
        tipShown = true;
    }

    // A hit stuns it; a statue turns on the hitter at once.
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        creatureSFX.PlayOneShot(KnightSounds.Clonk);
        // Set on every machine that runs the hit, so the eyes go dark everywhere; only the server
        // then picks a target.
        stunnedUntil = Time.time + Plugin.KnightStunSeconds.Value;
        if (!IsServer || playerWhoHit == null) return;
        if (currentBehaviourStateIndex == StateStatue)
        {
            if (PlayerIsTargetable(playerWhoHit, false, false, true)) Hunt(playerWhoHit);
            return;
        }
        hitter = playerWhoHit; // taken up after the stun wears off
    }

    public override void OnCollideWithPlayer(Collider other) { } // touching never kills directly

    private void SetEyes(bool on)
    {
        // Renderers are touched only on a change. eyesOn starts true, so the call in Start really
        // switches them off.
        if (on == eyesOn) return;
        eyesOn = on;
        foreach (var eye in eyes)
            if (eye != null) eye.enabled = on;
    }
}
