/*
 * Runs an enemy that roams, investigates noises and chases players it can see, and on touching one
 * holds them for a dice roll that either kills them or lets them go, after which it walks away.
 * DoAIInterval picks movement from the current behaviour state. A touch on any client becomes
 * GrabRequestServerRpc, where the server counts grabs per player per map seed and marks the
 * unlucky faces. GrabClientRpc then starts RollTheDie on every client. The roll coroutine,
 * CancelRoll and ReleasePlayer share rollRoutine and inSpecialAnimationWithPlayer, and hits, death
 * and destruction all cancel through CancelRoll, while LateUpdate pins the held player and
 * animates the body.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;
namespace ElriRio.TalnedexGPT;

public class TalnedexGPTAI : EnemyAI
{
	/// <summary>
	/// Behaviour state indices, passed to SwitchToBehaviourState and compared with
	/// currentBehaviourStateIndex.
	/// </summary>
	public const int StateRoam = 0;

	public const int StateChase = 1;

	public const int StateHolding = 2;

	public const int StateFlee = 3;

	public const int StateWalkAway = 4;

	/// <summary>
	/// Length of the rolling display on the HUD or bubble; RollTheDie waits 3.6 s, 0.4 s longer,
	/// before revealing the result.
	/// </summary>
	private const float RollSeconds = 3.2f;

	/// <summary>
	/// Die faces made unlucky in this order as a player's grabs add up: the first grab marks face
	/// 4, the third marks 4, 2 and 6 (mask 16|4|64 = 84), and from the fifth on every face but 5 is
	/// unlucky.
	/// </summary>
	private static readonly int[] UnluckyOrder = { 4, 2, 6, 1, 3 };

	public Transform holdPoint;

	public Transform model;

	public TalnedexBubble bubble;

	public Renderer screenRenderer;

	public Animator bodyAnimator;

	/// <summary>
	/// Height in metres that FitHeight scales the model to; zero or less leaves the model unscaled.
	/// </summary>
	public float targetHeight;

	private readonly AISearchRoutine roamSearch = new AISearchRoutine();

	/// <summary>
	/// Time after which FitHeight may run, set 0.5 s after Start.
	/// </summary>
	private float fitAt;

	private bool fitted;

	private Vector3 lastPosition;

	private float smoothedSpeed;

	/// <summary>
	/// Seconds the chased player's camera has been out of sight, reset whenever it is seen.
	/// </summary>
	private float lostSightTimer;

	/// <summary>
	/// Seconds left in Flee or WalkAway before returning to roaming.
	/// </summary>
	private float stateTimer;

	/// <summary>
	/// Position Flee runs away from, taken from the hitter in HitEnemy.
	/// </summary>
	private Vector3 runFrom;

	private float retargetTimer;

	/// <summary>
	/// Seconds spent roaming; on reaching the DriftAfter setting the search moves near the closest
	/// indoor player.
	/// </summary>
	private float aloneTimer;

	private bool investigating;

	private Vector3 investigateAt;

	private float investigateTimer;

	/// <summary>
	/// Non-null while a roll coroutine runs; blocks new grab requests both locally and on the
	/// server.
	/// </summary>
	private Coroutine rollRoutine;

	/// <summary>
	/// Keeps this client to at most one grab request per second.
	/// </summary>
	private float localGrabRequestCooldown;

	private float bobTime;

	/// <summary>
	/// Grab counts per client id, shared by every instance and cleared by ResetDayIfNeeded when the
	/// map seed changes.
	/// </summary>
	private static readonly Dictionary<ulong, int> GrabsToday = new Dictionary<ulong, int>();

	private static int dayKey = int.MinValue;

	/// <summary>
	/// Treats randomMapSeed as the identity of the current day; without a StartOfRound the seed is
	/// taken as 0.
	/// </summary>
	private static void ResetDayIfNeeded()
	{
		int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
		if (seed != dayKey)
		{
			dayKey = seed;
			GrabsToday.Clear();
		}
	}

	/// <summary>
	/// Clears hide flags on every child, inactive ones too, before base setup, then takes health
	/// from config; the owner starts roaming from where it spawned.
	/// </summary>
	public override void Start()
	{
		foreach (Transform t in GetComponentsInChildren<Transform>(true))
		{
			t.gameObject.hideFlags = HideFlags.None;
		}
		base.Start();
		enemyHP = Plugin.TalnedexGPTHealth.Value;
		fitAt = Time.time + 0.5f;
		if (IsOwner)
		{
			StartSearch(transform.position, roamSearch);
		}
	}

	public override void DoAIInterval()
	{
		// Without a round in progress the enemy removes itself rather than running AI.
		if (StartOfRound.Instance == null)
		{
			Destroy(gameObject);
			return;
		}
		base.DoAIInterval();
		if (isEnemyDead || StartOfRound.Instance.allPlayersDead)
		{
			return;
		}
		switch (currentBehaviourStateIndex)
		{
		case StateRoam:
		{
			agent.speed = 2.5f;
			agent.acceleration = 12f;
			PlayerControllerB seen = CheckLineOfSightForPlayer(60f, 20, 6);
			// A visible, targetable player interrupts roaming or investigating: the search stops,
			// timers clear and the chase begins.
			if (seen != null && CanTarget(seen))
			{
				StopSearch(roamSearch, true);
				investigating = false;
				aloneTimer = 0f;
				lostSightTimer = 0f;
				SetMovingTowardsTargetPlayer(seen);
				SwitchToBehaviourState(StateChase);
				return;
			}
			if (investigating)
			{
				// An investigation ends after its 12 s (set in DetectNoise) or within 2 m of the
				// spot, and roaming resumes from here.
				investigateTimer -= AIIntervalTime;
				if (investigateTimer <= 0f || Vector3.Distance(transform.position, investigateAt) < 2f)
				{
					investigating = false;
					StartSearch(transform.position, roamSearch);
				}
			}
			else if (!roamSearch.inProgress)
			{
				StartSearch(transform.position, roamSearch);
			}
			// The drift timer keeps counting during investigations, and it resets even when no
			// indoor player is found, so the next attempt waits a full DriftAfter period.
			aloneTimer += AIIntervalTime;
			if (!(aloneTimer >= Plugin.TalnedexGPTDriftAfter.Value))
			{
				break;
			}
			aloneTimer = 0f;
			Transform node = NodeNearClosestPlayer();
			if (node == null)
			{
				break;
			}
			investigating = false;
			StopSearch(roamSearch, true);
			StartSearch(node.position, roamSearch);
			break;
		}
		case StateChase:
		{
			agent.speed = Plugin.TalnedexGPTChaseSpeed.Value;
			agent.acceleration = 40f;
			if (targetPlayer == null || !CanTarget(targetPlayer))
			{
				BackToRoaming();
				break;
			}
			// Sight of the target's camera resets the timer; the chase is dropped only once unseen
			// time exceeds GiveUpSeconds.
			if (CheckLineOfSightForPosition(targetPlayer.gameplayCamera.transform.position, 70f, 25, -1f, null))
			{
				lostSightTimer = 0f;
			}
			else
			{
				lostSightTimer += AIIntervalTime;
			}
			if (!(lostSightTimer > Plugin.TalnedexGPTGiveUpSeconds.Value))
			{
				SetMovingTowardsTargetPlayer(targetPlayer);
			}
			else
			{
				BackToRoaming();
			}
			break;
		}
		case StateHolding:
			// Stands in place while a roll runs by pointing the agent at its own position.
			movingTowardsTargetPlayer = false;
			agent.speed = 0f;
			SetDestinationToPosition(transform.position, false);
			break;
		case StateFlee:
		case StateWalkAway:
		{
			movingTowardsTargetPlayer = false;
			agent.speed = Plugin.TalnedexGPTRetreatSpeed.Value;
			agent.acceleration = 40f;
			retargetTimer -= AIIntervalTime;
			// The escape destination is recomputed every 1.5 s; entry code sets retargetTimer to 0
			// so the first interval picks one at once.
			if (retargetTimer <= 0f)
			{
				retargetTimer = 1.5f;
				// Flee runs from the point it was hit from; WalkAway moves away from all players.
				Transform away = currentBehaviourStateIndex == StateFlee ? ChooseFarthestNodeFromPosition(runFrom, false, 0, false, 50, -1) : FarthestNodeFromPlayers();
				if (away != null)
				{
					SetDestinationToPosition(away.position, false);
				}
			}
			// Both retreat states end by time only, then fall back to roaming.
			stateTimer -= AIIntervalTime;
			if (stateTimer <= 0f)
			{
				BackToRoaming();
			}
			break;
		}
		}
	}

	/// <summary>
	/// Finds the controlled, living player inside the factory nearest this enemy by squared
	/// distance and returns the AI node closest to them, or null when nobody is indoors.
	/// </summary>
	private Transform NodeNearClosestPlayer()
	{
		PlayerControllerB closest = null;
		float closestDistance = float.MaxValue;
		foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
		{
			if (player != null && player.isPlayerControlled && !player.isPlayerDead && player.isInsideFactory)
			{
				float distance = (player.transform.position - transform.position).sqrMagnitude;
				if (distance < closestDistance)
				{
					closestDistance = distance;
					closest = player;
				}
			}
		}
		if (closest == null)
		{
			return null;
		}
		return ChooseClosestNodeToPosition(closest.transform.position, false, 0);
	}

	/// <summary>
	/// Only the owner reacts, and only while roaming.
	/// </summary>
	public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
	{
		base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
		if (!IsOwner || isEnemyDead || currentBehaviourStateIndex != StateRoam)
		{
			return;
		}
		float distance = Vector3.Distance(transform.position, noisePosition);
		// Noises closer than 1.5 m are ignored, as are those beyond the hearing range scaled by
		// loudness clamped to 0.3–1.5; with range 20 and loudness 0.5 the limit is 10 m. The spot
		// must also snap to the NavMesh within 4 m and accept a destination.
		if (!(distance < 1.5f) && !(distance > Plugin.TalnedexGPTHearingRange.Value * Mathf.Clamp(noiseLoudness, 0.3f, 1.5f)) && NavMesh.SamplePosition(noisePosition, out NavMeshHit hit, 4f, -1) && SetDestinationToPosition(hit.position, true))
		{
			StopSearch(roamSearch, true);
			investigating = true;
			investigateAt = hit.position;
			investigateTimer = 12f;
		}
	}

	/// <summary>
	/// Picks the AI node whose nearest living, controlled player is farthest away, among nodes with
	/// a complete path. With no such players every node scores float.MaxValue, and the first
	/// reachable node wins because ties never replace the best.
	/// </summary>
	private Transform FarthestNodeFromPlayers()
	{
		Transform result = null;
		float bestDistance = -1f;
		foreach (GameObject node in allAINodes)
		{
			if (node == null)
			{
				continue;
			}
			float nearest = float.MaxValue;
			foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
			{
				if (player != null && player.isPlayerControlled && !player.isPlayerDead)
				{
					nearest = Mathf.Min(nearest, (player.transform.position - node.transform.position).sqrMagnitude);
				}
			}
			if (!(nearest <= bestDistance) && agent.CalculatePath(node.transform.position, path1) && path1.status == NavMeshPathStatus.PathComplete)
			{
				bestDistance = nearest;
				result = node.transform;
			}
		}
		return result;
	}

	/// <summary>
	/// Ends a roll: drops the target and walks away for a random time between RetreatMin and
	/// RetreatMax seconds.
	/// </summary>
	private void Retreat()
	{
		StopSearch(roamSearch, true);
		movingTowardsTargetPlayer = false;
		targetPlayer = null;
		stateTimer = Random.Range(Plugin.TalnedexGPTRetreatMin.Value, Plugin.TalnedexGPTRetreatMax.Value);
		retargetTimer = 0f;
		SwitchToBehaviourState(StateWalkAway);
	}

	/// <summary>
	/// Clears chase and investigation state before switching, then restarts the search from the
	/// current position.
	/// </summary>
	private void BackToRoaming()
	{
		movingTowardsTargetPlayer = false;
		targetPlayer = null;
		investigating = false;
		aloneTimer = 0f;
		SwitchToBehaviourState(StateRoam);
		StartSearch(transform.position, roamSearch);
	}

	/// <summary>
	/// Rejects null and dead players before the game's own targetability check.
	/// </summary>
	private bool CanTarget(PlayerControllerB p)
	{
		if (p == null || p.isPlayerDead)
		{
			return false;
		}
		if (!PlayerIsTargetable(p, false, false, true))
		{
			return false;
		}
		return true;
	}

	public override void OnCollideWithPlayer(Collider other)
	{
		base.OnCollideWithPlayer(other);
		// A touch only requests a grab while roaming or chasing, with no roll running, nobody held
		// and the one-second cooldown passed.
		if ((currentBehaviourStateIndex == StateRoam || currentBehaviourStateIndex == StateChase) && rollRoutine == null && inSpecialAnimationWithPlayer == null && !(Time.time < localGrabRequestCooldown))
		{
			PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, false, false);
			if (player != null && player.inAnimationWithEnemy == null)
			{
				localGrabRequestCooldown = Time.time + 1f;
				GrabRequestServerRpc((int)player.playerClientId);
			}
		}
	}

	/// <summary>
	/// On a client, the first pass writes playerId and sends it to the server. The body runs only
	/// when the handler has set the Execute stage on the server or host.
	/// </summary>
	[ServerRpc(RequireOwnership = false)]
	private void GrabRequestServerRpc(int playerId)
	{
		NetworkManager networkManager = NetworkManager;
		if (networkManager == null || !networkManager.IsListening)
		{
			return;
		}
		if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsClient || networkManager.IsHost))
		{
			FastBufferWriter writer = __beginSendServerRpc(908896461u, default(ServerRpcParams), RpcDelivery.Reliable);
			BytePacker.WriteValueBitPacked(writer, playerId);
			__endSendServerRpc(ref writer, 908896461u, default(ServerRpcParams), RpcDelivery.Reliable);
		}
		if (__rpc_exec_stage != __RpcExecStage.Execute || (!networkManager.IsServer && !networkManager.IsHost))
		{
			return;
		}
		__rpc_exec_stage = __RpcExecStage.Send;
		// The server rechecks everything, since requests from several clients can arrive for the
		// same touch.
		if (isEnemyDead || rollRoutine != null || inSpecialAnimationWithPlayer != null || currentBehaviourStateIndex == StateFlee || currentBehaviourStateIndex == StateWalkAway)
		{
			return;
		}
		PlayerControllerB[] allPlayerScripts = StartOfRound.Instance.allPlayerScripts;
		if (allPlayerScripts == null || playerId < 0 || playerId >= allPlayerScripts.Length)
		{
			return;
		}
		PlayerControllerB player = allPlayerScripts[playerId];
		if (!CanTarget(player))
		{
			return;
		}
		// Example: a player's second grab today gives mask 1<<4 | 1<<2 = 20, so a roll of 2 or 4
		// is unlucky.
		ResetDayIfNeeded();
		GrabsToday.TryGetValue(player.playerClientId, out var grabs);
		grabs++;
		GrabsToday[player.playerClientId] = grabs;
		int unluckyMask = 0;
		for (int i = 0; i < Mathf.Min(grabs, UnluckyOrder.Length); i++)
		{
			unluckyMask |= 1 << UnluckyOrder[i];
		}
		// Integer Random.Range excludes its upper bound, so the roll is 1 to 6.
		int roll = Random.Range(1, 7);
		// One seed is sent to every client so each picks the same voice line.
		int voiceSeed = Random.Range(0, int.MaxValue);
		GrabClientRpc(playerId, roll, unluckyMask, voiceSeed);
	}

	[ClientRpc]
	private void GrabClientRpc(int playerId, int roll, int unluckyMask, int voiceSeed)
	{
		NetworkManager networkManager = NetworkManager;
		if (networkManager == null || !networkManager.IsListening)
		{
			return;
		}
		// On the server the four values are written in the order the handler reads them back and
		// are sent to all clients.
		if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
		{
			FastBufferWriter writer = __beginSendClientRpc(4061762832u, default(ClientRpcParams), RpcDelivery.Reliable);
			BytePacker.WriteValueBitPacked(writer, playerId);
			BytePacker.WriteValueBitPacked(writer, roll);
			BytePacker.WriteValueBitPacked(writer, unluckyMask);
			BytePacker.WriteValueBitPacked(writer, voiceSeed);
			__endSendClientRpc(ref writer, 4061762832u, default(ClientRpcParams), RpcDelivery.Reliable);
		}
		if (__rpc_exec_stage != __RpcExecStage.Execute || (!networkManager.IsClient && !networkManager.IsHost))
		{
			return;
		}
		__rpc_exec_stage = __RpcExecStage.Send;
		PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
		if (isEnemyDead || player == null || player.isPlayerDead)
		{
			return;
		}
		// Any other interaction the player is in is cancelled so the enemy can take over their
		// animation state.
		if (player.inSpecialInteractAnimation && player.currentTriggerInAnimationWith != null)
		{
			player.currentTriggerInAnimationWith.CancelAnimationExternally();
		}
		// Every client enters Holding locally and links the player to this enemy, which LateUpdate
		// uses to pin them.
		SwitchToBehaviourStateOnLocalClient(StateHolding);
		inSpecialAnimationWithPlayer = player;
		player.inSpecialInteractAnimation = true;
		player.inAnimationWithEnemy = this;
		if (rollRoutine != null)
		{
			StopCoroutine(rollRoutine);
		}
		rollRoutine = StartCoroutine(RollTheDie(player, roll, unluckyMask, voiceSeed));
	}

	/// <summary>
	/// Plays the roll, reveals the outcome and then kills or releases the player. Each wait is
	/// followed by StillHolding, which ends the sequence if the enemy or player died or the hold
	/// was broken.
	/// </summary>
	private IEnumerator RollTheDie(PlayerControllerB player, int roll, int unluckyMask, int voiceSeed)
	{
		// Only the held player's own client shows the dice HUD and applies the kill; others see
		// the rolling bubble.
		bool isLocal = player == GameNetworkManager.Instance.localPlayerController;
		bool unlucky = (unluckyMask & (1 << roll)) != 0;
		System.Random rng = new System.Random(voiceSeed);
		bubble.Say("Feeling lucky? Let's roll.", false);
		if (bodyAnimator != null)
		{
			bodyAnimator.SetBool("Rolling", true);
		}
		if (isLocal)
		{
			DiceHud.Instance.ShowRoll(roll, unluckyMask, RollSeconds);
		}
		else
		{
			bubble.ShowRolling(roll, RollSeconds);
		}
		yield return new WaitForSeconds(3.6f);
		if (!StillHolding(player))
		{
			yield break;
		}
		if (bodyAnimator != null)
		{
			bodyAnimator.SetBool("Rolling", false);
			bodyAnimator.SetTrigger(unlucky ? "Unlucky" : "Lucky");
		}
		if (unlucky)
		{
			bubble.Say("Too bad for you!", true);
			float clipLen = VoiceLines.Play(creatureVoice, VoiceLines.Unlucky, rng);
			// The pause follows the voice clip plus 0.1 s within limits: a 0.5 s clip waits 0.8 s
			// here, while a 5 s clip waits 4 s.
			yield return new WaitForSeconds(Mathf.Clamp(clipLen + 0.1f, 0.8f, 4f));
			if (!StillHolding(player))
			{
				yield break;
			}
			if (isLocal)
			{
				player.KillPlayer(Vector3.up * 2f, true, CauseOfDeath.Mauling, 0, default(Vector3), false);
			}
			yield return new WaitForSeconds(0.3f);
			ReleasePlayer();
			// Only the owner switches to WalkAway; other clients follow the owner's state.
			if (IsOwner)
			{
				Retreat();
			}
		}
		else
		{
			bubble.Say("You're lucky...", false);
			float clipLen = VoiceLines.Play(creatureVoice, VoiceLines.Lucky, rng);
			yield return new WaitForSeconds(Mathf.Clamp(clipLen + 0.1f, 1.4f, 4f));
			if (!StillHolding(player))
			{
				yield break;
			}
			ReleasePlayer();
			if (IsOwner)
			{
				Retreat();
			}
		}
		if (isLocal)
		{
			DiceHud.Instance.Hide();
		}
		rollRoutine = null;
	}

	/// <summary>
	/// True while this enemy and the player are alive and the player is still linked to this enemy.
	/// </summary>
	private bool StillHolding(PlayerControllerB player)
	{
		if (!isEnemyDead && player != null && !player.isPlayerDead && player.inAnimationWithEnemy == this)
		{
			return true;
		}
		// A false result also cancels the roll, frees the player and lets the owner roam again, so
		// callers only need to stop.
		CancelRoll();
		if (IsOwner)
		{
			BackToRoaming();
		}
		return false;
	}

	/// <summary>
	/// Stops the roll and restores HUD, bubble, animator and player from any point. The HUD is
	/// hidden for the held player before ReleasePlayer clears inSpecialAnimationWithPlayer.
	/// </summary>
	private void CancelRoll()
	{
		if (rollRoutine != null)
		{
			StopCoroutine(rollRoutine);
			rollRoutine = null;
		}
		if (DiceHud.HasInstance)
		{
			DiceHud.Instance.HideIfFor(inSpecialAnimationWithPlayer);
		}
		bubble.StopRolling();
		if (bodyAnimator != null)
		{
			bodyAnimator.SetBool("Rolling", false);
		}
		ReleasePlayer();
	}

	/// <summary>
	/// Unlocks the held player, clearing their enemy link only if it still points here, then clears
	/// this enemy's animation state.
	/// </summary>
	private void ReleasePlayer()
	{
		PlayerControllerB player = inSpecialAnimationWithPlayer;
		if (player != null)
		{
			player.inSpecialInteractAnimation = false;
			player.snapToServerPosition = false;
			if (player.inAnimationWithEnemy == this)
			{
				player.inAnimationWithEnemy = null;
			}
		}
		inSpecialAnimationWithPlayer = null;
		inSpecialAnimation = false;
	}

	public override void CancelSpecialAnimationWithPlayer()
	{
		// Releases the player before the base cancel runs.
		CancelRoll();
		base.CancelSpecialAnimationWithPlayer();
	}

	/// <summary>
	/// Every client subtracts health and breaks off any roll; only the owner decides death or sends
	/// the enemy fleeing for 5 s from the hitter, or from its own position when no hitter is known.
	/// </summary>
	public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
	{
		base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
		if (isEnemyDead)
		{
			return;
		}
		enemyHP -= force;
		bool wasHolding = rollRoutine != null || inSpecialAnimationWithPlayer != null;
		CancelRoll();
		bubble.Say(wasHolding ? "Hey! No fair!" : "Ow!", true);
		if (!IsOwner)
		{
			return;
		}
		if (enemyHP <= 0)
		{
			KillEnemyOnOwnerClient(false);
			return;
		}
		StopSearch(roamSearch, true);
		runFrom = playerWhoHit == null ? transform.position : playerWhoHit.transform.position;
		stateTimer = 5f;
		retargetTimer = 0f;
		movingTowardsTargetPlayer = false;
		SwitchToBehaviourState(StateFlee);
	}

	public override void KillEnemy(bool destroy = false)
	{
		// The roll is cancelled first so a held player is freed before death handling.
		CancelRoll();
		base.KillEnemy(destroy);
		bubble.Say("TalnedexGPT has disconnected.", true);
		if (screenRenderer != null)
		{
			screenRenderer.material.color = Color.black;
		}
		if (creatureVoice != null)
		{
			creatureVoice.Stop();
		}
	}

	private void LateUpdate()
	{
		PlayerControllerB player = inSpecialAnimationWithPlayer;
		// Each frame the held player is placed on holdPoint and turned horizontally toward the
		// model.
		if (player != null && !player.isPlayerDead && holdPoint != null)
		{
			player.transform.position = holdPoint.position;
			Vector3 toModel = model.position - holdPoint.position;
			toModel.y = 0f;
			// Rotation is skipped when the model is almost directly above holdPoint, where the
			// flattened direction is too short to face.
			if (toModel.sqrMagnitude > 0.001f)
			{
				player.transform.rotation = Quaternion.LookRotation(toModel);
			}
		}
		if (!fitted && bodyAnimator != null && Time.time >= fitAt && !isEnemyDead)
		{
			FitHeight();
		}
		if (bodyAnimator != null)
		{
			// Speed is the distance moved this frame over its duration, smoothed at a rate of 8
			// per second.
			float speed = Time.deltaTime > 0f ? (transform.position - lastPosition).magnitude / Time.deltaTime : 0f;
			lastPosition = transform.position;
			smoothedSpeed = Mathf.Lerp(smoothedSpeed, speed, Time.deltaTime * 8f);
			bodyAnimator.SetFloat("Speed", isEnemyDead ? 0f : smoothedSpeed);
			// Animation playback follows movement: a smoothed speed of 5 plays at 2x, clamped to
			// 1–3.2x, and at 1x while dead or holding.
			bodyAnimator.speed = (isEnemyDead || inSpecialAnimationWithPlayer != null) ? 1f : Mathf.Clamp(smoothedSpeed / 2.5f, 1f, 3.2f);
		}
		else
		{
			// Without an Animator the model is animated procedurally: tipped over when dead,
			// otherwise bobbing 0.08 m around 1.35 m, twice as fast while chasing.
			if (model == null)
			{
				return;
			}
			if (isEnemyDead)
			{
				model.localPosition = Vector3.Lerp(model.localPosition, new Vector3(0f, 0.35f, 0f), Time.deltaTime * 4f);
				model.localRotation = Quaternion.Slerp(model.localRotation, Quaternion.Euler(-80f, 0f, 0f), Time.deltaTime * 4f);
				return;
			}
			bobTime += Time.deltaTime * (currentBehaviourStateIndex == StateChase ? 4f : 2f);
			model.localPosition = new Vector3(0f, 1.35f + Mathf.Sin(bobTime) * 0.08f, 0f);
		}
	}

	/// <summary>
	/// Runs once, measuring the top of the skinned meshes relative to the root. A height of 1.6 m
	/// with a target of 2.4 m scales by 1.5. Heights under 0.2 m, including when no skinned mesh is
	/// found, leave the scale unchanged.
	/// </summary>
	private void FitHeight()
	{
		fitted = true;
		float top = float.MinValue;
		foreach (SkinnedMeshRenderer skin in model.GetComponentsInChildren<SkinnedMeshRenderer>())
		{
			top = Mathf.Max(top, skin.bounds.max.y);
		}
		float height = top - transform.position.y;
		if (!(height < 0.2f) && !(targetHeight <= 0f))
		{
			float scale = targetHeight / height;
			model.localScale *= scale;
			Plugin.Log.LogInfo($"TalnedexGPT stood {height:0.00} m tall; scaled by {scale:0.00} to {targetHeight:0.00} m.");
		}
	}

	/// <summary>
	/// Stops the search and cancels any roll so a held player is not left locked when the enemy is
	/// destroyed.
	/// </summary>
	public override void OnDestroy()
	{
		if (roamSearch.inProgress)
		{
			StopSearch(roamSearch, true);
		}
		CancelRoll();
		base.OnDestroy();
	}

	protected override void __initializeVariables()
	{
		base.__initializeVariables();
	}

	/// <summary>
	/// Links each RPC id to its handler; the ids must match those used when sending.
	/// </summary>
	protected override void __initializeRpcs()
	{
		__registerRpc(908896461u, new RpcReceiveHandler(__rpc_handler_908896461), "GrabRequestServerRpc");
		__registerRpc(4061762832u, new RpcReceiveHandler(__rpc_handler_4061762832), "GrabClientRpc");
		base.__initializeRpcs();
	}

	/// <summary>
	/// Reads playerId, sets the Execute stage so the method body runs, then restores Send.
	/// </summary>
	private static void __rpc_handler_908896461(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
	{
		NetworkManager networkManager = target.NetworkManager;
		if ((object)networkManager != null && networkManager.IsListening)
		{
			ByteUnpacker.ReadValueBitPacked(reader, out int playerId);
			target.__rpc_exec_stage = __RpcExecStage.Execute;
			((TalnedexGPTAI)target).GrabRequestServerRpc(playerId);
			target.__rpc_exec_stage = __RpcExecStage.Send;
		}
	}

	/// <summary>
	/// Reads the four values in the order GrabClientRpc writes them before running its body in the
	/// Execute stage.
	/// </summary>
	private static void __rpc_handler_4061762832(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
	{
		NetworkManager networkManager = target.NetworkManager;
		if ((object)networkManager != null && networkManager.IsListening)
		{
			ByteUnpacker.ReadValueBitPacked(reader, out int playerId);
			ByteUnpacker.ReadValueBitPacked(reader, out int roll);
			ByteUnpacker.ReadValueBitPacked(reader, out int unluckyMask);
			ByteUnpacker.ReadValueBitPacked(reader, out int voiceSeed);
			target.__rpc_exec_stage = __RpcExecStage.Execute;
			((TalnedexGPTAI)target).GrabClientRpc(playerId, roll, unluckyMask, voiceSeed);
			target.__rpc_exec_stage = __RpcExecStage.Send;
		}
	}

	protected internal override string __getTypeName()
	{
		return "TalnedexGPTAI";
	}
}
