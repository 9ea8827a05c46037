// Stand-in for the game's items: GrabbableObject and its Item data, the item kinds the mod names,
// the dead body (DeadBodyInfo) and the causes of death. Fields hold where the item is and who
// holds it; an item lies on the Props layer with a collider and a scan node named after it; a
// body frightens the local player who first sees it, a stun grenade stuns the enemies near; no
// item behaviour beyond that.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
    public bool isPocketed;
    public bool hasHitGround;
    public bool isInElevator;
    public bool isInShipRoom;
    public bool isInFactory = true;
    public bool hasBeenHeld;
    public bool grabbable = true;
    public int scrapValue;
    public Vector3 targetFloorPosition;
    public Vector3 startFallingPosition;
    public float fallTime = 1f;
    public bool deactivated;
    public bool isBeingUsed;
    public bool isHeldByEnemy;
    public bool scrapPersistedThroughRounds;
    public Transform parentObject;

    public void EnableItemMeshes(bool enable)
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
            renderer.enabled = enable;
    }

    public void EnablePhysics(bool enable)
    {
        foreach (Collider collider in GetComponentsInChildren<Collider>())
            collider.enabled = enable;
    }

    // The floor under the given spot; the stand-in has no floor to find, so the spot itself.
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        return startPosition == default ? transform.position : startPosition;
    }

    // The item prefab's parts: the item on the Props layer (6) with its collider, and its scan node.
    // The item is spawned on the network.
    protected virtual void Awake()
    {
        gameObject.layer = 6;
        if (GetComponent<Collider>() == null)
            gameObject.AddComponent<BoxCollider>();
        Prefab.ScanNodeAndSpawn(this);
    }

    // The scan node reads the item's name.
    public virtual void Start()
    {
        if (itemProperties != null)
            GetComponentInChildren<ScanNodeProperties>().headerText = itemProperties.itemName;
    }

    public virtual void Update()
    {
    }

    public virtual void EquipItem()
    {
        hasBeenHeld = true;
    }

    // Falls straight to the target floor position.
    public void FallWithCurve()
    {
        fallTime = 1f;
        transform.position = targetFloorPosition;
        hasHitGround = true;
    }
}

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public bool twoHanded;
    public float weight = 1f;
    public bool isDefensiveWeapon;
    public bool twoHandedAnimation;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
}

[System.Serializable]
public class Battery
{
    public bool empty;
    public float charge = 1f;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

public class FlashlightItem : GrabbableObject
{
    public Battery insertedBattery = new Battery(false, 1f);
    public bool usingPlayerHelmetLight;
    public Light flashlightBulb;
    public AudioSource flashlightAudio;
    public AudioClip[] flashlightClips;

    public void SyncBatteryServerRpc(int charge)
    {
        insertedBattery.charge = charge / 100f;
        insertedBattery.empty = charge <= 0;
    }

    public override void Update()
    {
        base.Update();
    }
}

public class LungProp : GrabbableObject
{
    public bool isLungDocked = true;

    public override void EquipItem()
    {
        isLungDocked = false;
        base.EquipItem();
    }
}

public class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll;
}

public class Shovel : GrabbableObject
{
    public AudioSource shovelAudio;
    public AudioClip reelUp;
    public AudioClip swing;
    public AudioClip[] hitSFX;
}

public class KnifeItem : GrabbableObject
{
}

public class WalkieTalkie : GrabbableObject
{
    public AudioSource thisAudio;
    public AudioClip[] startTransmissionSFX;

    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public int playerObjectId;
    public CauseOfDeath causeOfDeath;
    public bool deactivated;
    public bool isInShip;
    public Rigidbody[] bodyParts = new Rigidbody[0];
    public GrabbableObject grabBodyObject;

    public void DeactivateBody(bool setActive)
    {
        deactivated = !setActive;
        gameObject.SetActive(setActive);
    }

    private bool seenByLocalPlayer;

    // Each frame the local player looks at the body (within 10 m) of a player still dead, the game
    // checks it.
    private void Update()
    {
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (playerScript != null && playerScript.isPlayerDead && local != null && !local.isPlayerDead
            && local.HasLineOfSightToPosition(transform.position, 30f, 10))
            DetectIfSeenByLocalPlayer();
    }

    // The first sight of the body frightens the local player.
    private void DetectIfSeenByLocalPlayer()
    {
        if (seenByLocalPlayer)
            return;
        seenByLocalPlayer = true;
        GameNetworkManager.Instance.localPlayerController.JumpToFearLevel(0.9f);
    }
}

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
    Drowning,
    Abandoned,
    Electrocution,
    Kicking,
    Burning,
    Stabbing,
    Fan,
    Inertia,
    Snipped
}

public class StunGrenadeItem : GrabbableObject
{
    // Stuns every enemy whose collision part is within 12 m.
    public static void StunExplosion(Vector3 explosionPosition, bool affectAudio, float flashSeverityMultiplier, float enemyStunTime, float flashSeverityDistanceRolloff = 1f, bool isHeldItem = false, PlayerControllerB playerHeldBy = null, PlayerControllerB playerThrownBy = null, float addToFlashSeverity = 0f)
    {
        foreach (Collider hit in Physics.OverlapSphere(explosionPosition, 12f, 1 << 19))
        {
            EnemyAICollisionDetect detect = hit.GetComponent<EnemyAICollisionDetect>();
            if (detect != null && detect.mainScript != null && !detect.mainScript.isEnemyDead)
                detect.mainScript.SetEnemyStunned(true, enemyStunTime, playerThrownBy);
        }
    }
}

public class ShotgunItem : GrabbableObject
{
}

public class PatcherTool : GrabbableObject
{
    public AudioSource mainAudio;
    public AudioClip[] activateClips;
    public AudioClip[] beginShockClips;
}

public class SprayPaintItem : GrabbableObject
{
    public AudioSource sprayAudio;
    public AudioClip sprayStart;
}

public class RadarBoosterItem : GrabbableObject
{
    public AudioSource pingAudio;
    public AudioSource radarBoosterAudio;
    public AudioClip pingSFX;
    public AudioClip flashSFX;
}

public class NoisemakerProp : GrabbableObject
{
    public AudioSource noiseAudio;
    public AudioClip[] noiseSFX;
}

public class LockPicker : GrabbableObject
{
    public AudioClip[] placeLockPickerClips;
}

public class SoccerBallProp : GrabbableObject
{
}

public class CaveDwellerPhysicsProp : GrabbableObject
{
}

// The stand-in's own helper for the parts a spawned prefab brings: a scan node child on the
// ScanNode layer (22), and the object spawned on the network.
internal static class Prefab
{
    internal static void ScanNodeAndSpawn(NetworkBehaviour thing)
    {
        GameObject scanNode = new GameObject("ScanNode") { layer = 22 };
        scanNode.transform.SetParent(thing.transform, false);
        scanNode.AddComponent<ScanNodeProperties>();
        if (thing.NetworkObject == null)
            thing.gameObject.AddComponent<NetworkObject>();
        if (!thing.NetworkObject.IsSpawned)
            thing.NetworkObject.Spawn();
    }
}
