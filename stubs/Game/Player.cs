// Stand-in for the game's player controller.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public Camera gameplayCamera;
        public GrabbableObject currentlyHeldObjectServer;
        public bool inSpecialInteractAnimation;
        public InteractTrigger currentTriggerInAnimationWith;
        public EnemyAI inAnimationWithEnemy;
        public bool snapToServerPosition;
        public CauseOfDeath causeOfDeath;

        // Only the client that owns a living player kills it; the held item drops where they fall.
        // causeOfDeath is left as it was.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItem = false)
        {
            if (!IsOwner || isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            inSpecialInteractAnimation = false;
            DiscardHeldObject();
        }

        // Lets go of the held item: placed on the given object at the given local spot, or dropped
        // at the player's feet.
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            currentlyHeldObjectServer = null;
            item.isHeld = false;
            item.playerHeldBy = null;
            if (placeObject && parentObjectTo != null)
            {
                item.transform.SetParent(parentObjectTo.transform, true);
                item.transform.localPosition = placePosition;
                if (matchRotationOfParent) item.transform.localRotation = Quaternion.identity;
            }
            else
            {
                item.transform.SetParent(null, true);
                item.transform.position = transform.position;
            }
            item.startFallingPosition = item.targetFloorPosition = item.transform.localPosition;
            item.fallTime = 1f;
        }
    }
}
