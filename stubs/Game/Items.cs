// Stand-in for the game's items: item definitions, grabbable objects, interact triggers and scan nodes.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class Item : ScriptableObject
{
    public string itemName = "";
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public float weight = 1f;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool isConductiveMetal;
    public bool requiresBattery;
    public bool itemSpawnsOnGround;
    public Vector3 restingRotation;
    public float verticalOffset;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public string grabAnim = "";
    public string useAnim = "";
    public string pocketAnim = "";
    public string throwAnim = "";
    public string[] toolTips = new string[0];
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
    public AudioClip[] clinkAudios = new AudioClip[0];
    public List<ItemGroup> spawnPositionTypes = new();
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
}

public class ItemGroup : ScriptableObject
{
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool isHeld;
    public PlayerControllerB playerHeldBy;
    public Renderer mainObjectRenderer;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    // 1 means it lies where it fell; resetting it to 0 drops it again.
    public float fallTime = 1f;

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var node = GetComponentInChildren<ScanNodeProperties>(true);
        if (node != null) node.subText = "Value: $" + setValueTo;
    }

    // Falls from where it was let go to its floor position, in its parent's space, in half a second.
    public virtual void Update()
    {
        if (isHeld || fallTime >= 1f) return;
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime * fallTime);
    }
}

public class PhysicsProp : GrabbableObject
{
}

public class WalkieTalkie : GrabbableObject
{
    // A sound made near a walkie-talkie also plays from every other one.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        // The game relays only through walkie-talkies that are switched on and in use, but this
        // stub plays on every one found except the source's own speaker.
        foreach (var walkie in FindObjectsOfType<WalkieTalkie>())
        {
            var speaker = walkie.GetComponent<AudioSource>();
            if (speaker != null && speaker != audioSource) speaker.PlayOneShot(clip, vol);
        }
    }
}

public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

public class InteractEventFloat : UnityEvent<float>
{
}

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip = "";
    public string disabledHoverTip = "";
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
    public bool disableTriggerMesh = true;
    public InteractEvent onInteract;
    public InteractEvent onInteractEarly;
    public InteractEvent onInteractEarlyOtherClients;
    public InteractEvent onStopInteract;
    public InteractEvent onCancelAnimation;
    public InteractEventFloat holdingInteractEvent;
    private float readyAt;

    // What a player's use press on this trigger does.
    public void Interact(Transform playerTransform)
    {
        // The item rules oneHandedItemAllowed and twoHandedItemAllowed, holdInteraction and
        // onInteractEarlyOtherClients play no part here, though the game's trigger uses them.
        if (!interactable || Time.time < readyAt) return;
        var player = playerTransform.GetComponent<PlayerControllerB>();
        if (player == null) return;
        if (interactCooldown) readyAt = Time.time + cooldownTime;
        onInteractEarly?.Invoke(player);
        onInteract?.Invoke(player);
    }

    // Frees every player caught in this trigger's animation.
    public void CancelAnimationExternally()
    {
        if (StartOfRound.Instance == null) return;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || player.currentTriggerInAnimationWith != this) continue;
            player.inSpecialInteractAnimation = false;
            player.currentTriggerInAnimationWith = null;
            onCancelAnimation?.Invoke(player);
        }
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "";
    public string subText = "";
    public int nodeType;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight;
}
