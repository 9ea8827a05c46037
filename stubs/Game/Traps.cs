// Stand-in for the game's facility hazards and fittings: TerminalAccessibleObject (doors and
// hazards with a terminal code), Turret, Landmine, SpikeRoofTrap, the spider's web, DoorLock,
// AnimatedObjectTrigger, InteractTrigger, EntranceTeleport and BreakerBox. Fields hold state;
// a toggle or a code sets it (a turret stays off while its code cools down), a player on a mine is
// noted, a monster pushes a closed door open; a code carries its radar label and box, a turret its
// aiming parts; no hazard logic beyond that.
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class InteractEventTerminalCode : UnityEngine.Events.UnityEvent<PlayerControllerB>
{
}

public class TerminalAccessibleObject : NetworkBehaviour
{
    public string objectCode;
    public bool isBigDoor;
    private bool isDoorOpen;
    private bool isPoweredOn = true;
    private float currentCooldownTimer;
    private bool inCooldown;
    private TextMeshProUGUI mapRadarText;
    private Image mapRadarBox;
    public float codeAccessCooldownTimer = 7f;
    public InteractEventTerminalCode terminalCodeEvent = new InteractEventTerminalCode();

    public void SetDoorOpen(bool open)
    {
        isDoorOpen = open;
    }

    public void OnPowerSwitch(bool switchedOn)
    {
        isPoweredOn = switchedOn;
    }

    // Typed on the terminal: a door opens or closes, or the code event switches the hazard off
    // (a turret on this object); the code cools down for codeAccessCooldownTimer seconds.
    public void CallFunctionFromTerminal()
    {
        if (inCooldown || !isPoweredOn)
            return;
        if (isBigDoor)
            isDoorOpen = !isDoorOpen;
        else
            terminalCodeEvent.Invoke(GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null);
        inCooldown = true;
        currentCooldownTimer = codeAccessCooldownTimer;
    }

    // The turret on this object is wired to the code event, as the game's prefab has it; the
    // code's label on the ship's radar has a box behind it.
    private void Awake()
    {
        terminalCodeEvent.AddListener(player => SwitchTurret(false));
        mapRadarText = new GameObject("MapRadarText").AddComponent<TextMeshProUGUI>();
        mapRadarText.transform.SetParent(transform, false);
        mapRadarBox = new GameObject("MapRadarBox").AddComponent<Image>();
        mapRadarBox.transform.SetParent(mapRadarText.transform, false);
    }

    private void Start()
    {
        mapRadarText.text = objectCode;
    }

    // The cooldown runs out and the hazard comes back on.
    private void Update()
    {
        if (!inCooldown)
            return;
        currentCooldownTimer -= Time.deltaTime;
        if (currentCooldownTimer > 0f)
            return;
        inCooldown = false;
        if (!isBigDoor)
            SwitchTurret(true);
    }

    private void SwitchTurret(bool on)
    {
        Turret turret = GetComponent<Turret>();
        if (turret != null)
            turret.turretActive = on;
    }
}

public enum TurretMode
{
    Detection,
    Charging,
    Firing,
    Berserk
}

public class Turret : NetworkBehaviour
{
    public bool turretActive = true;
    public TurretMode turretMode;
    public Transform aimPoint;
    public Transform centerPoint;
    public Transform forwardFacingPos;
    public Transform turretRod;
    public Transform turnTowardsObjectCompass;
    public float rotationRange = 45f;
    public Animator turretAnimator;
    public ParticleSystem bulletParticles;
    public AudioSource mainAudio;
    public AudioSource farAudio;
    public AudioClip firingSFX;
    public AudioClip firingFarSFX;

    // The prefab's parts: the rod that turns (with the barrel's aim point), the compass it turns
    // toward, its centre and its forward facing.
    private void Awake()
    {
        centerPoint = Part("CenterPoint", transform, 1f);
        forwardFacingPos = Part("ForwardFacingPos", transform, 1f);
        turretRod = Part("TurretRod", transform, 1f);
        aimPoint = Part("AimPoint", turretRod, 0f);
        turnTowardsObjectCompass = Part("TurnTowardsObjectCompass", transform, 1f);
    }

    private static Transform Part(string name, Transform parent, float height)
    {
        Transform part = new GameObject(name).transform;
        part.SetParent(parent, false);
        part.localPosition = new Vector3(0f, height, 0f);
        return part;
    }

    public void Update()
    {
    }
}

public class Landmine : NetworkBehaviour
{
    public bool hasExploded;
    public AudioSource mineAudio;
    public AudioClip mineDeactivate;

    public void ExplodeMineServerRpc()
    {
        hasExploded = true;
        SpawnExplosion(transform.position, true, 5.7f, 6f, 50, 0f, null, false);
    }
    private bool mineActivated = true;
    private bool localPlayerOnMine;

    // The local player steps on the mine.
    public void OnTriggerEnter(Collider other)
    {
        if (hasExploded || !mineActivated || other == null)
            return;
        PlayerControllerB player = other.gameObject.GetComponent<PlayerControllerB>();
        if (player != null && GameNetworkManager.Instance != null && player == GameNetworkManager.Instance.localPlayerController)
            localPlayerOnMine = true;
    }

    // Stepping off the mine sets it off.
    private void OnTriggerExit(Collider other)
    {
        if (hasExploded || !mineActivated || !localPlayerOnMine)
            return;
        localPlayerOnMine = false;
        hasExploded = true;
        SpawnExplosion(transform.position, true, 5.7f, 6f, 50, 0f, null, false);
    }

    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
    }

    public void ToggleMine(bool enabled)
    {
        ToggleMineEnabledLocalClient(enabled);
    }

    public void ToggleMineEnabledLocalClient(bool enabled)
    {
        mineActivated = enabled;
    }
}

public class SpikeRoofTrap : NetworkBehaviour
{
    public bool trapActive = true;
}

public class SandSpiderWebTrap : MonoBehaviour
{
    public SandSpiderAI mainScript;
    public Transform centerOfWeb;
    public Transform leftBone;
    public Transform rightBone;
    private bool hinderingLocalPlayer;

    // The local player caught in the web is hindered.
    public void OnTriggerStay(Collider other)
    {
        if (other == null)
            return;
        PlayerControllerB player = other.gameObject.GetComponent<PlayerControllerB>();
        if (player != null && GameNetworkManager.Instance != null && player == GameNetworkManager.Instance.localPlayerController)
            hinderingLocalPlayer = true;
    }
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public bool canBeLocked = true;
    public DoorLock twinDoor;
    private bool isDoorOpened;
    private bool hauntedDoor;

    public void LockDoor(float timeToLockAgain = 30f)
    {
        isLocked = true;
    }

    public void UnlockDoor()
    {
        isLocked = false;
    }

    public void CloseDoorNonPlayerServerRpc()
    {
        isDoorOpened = false;
    }

    private float enemyDoorMeter;

    // A monster at the closed door pushes it open in a second, scaled by its door speed.
    public void OnTriggerStay(Collider other)
    {
        EnemyAICollisionDetect detect = other != null && other.CompareTag("Enemy") ? other.GetComponent<EnemyAICollisionDetect>() : null;
        if (isLocked || isDoorOpened || detect == null || detect.mainScript == null)
            return;
        enemyDoorMeter += Time.deltaTime * detect.mainScript.openDoorSpeedMultiplier;
        if (enemyDoorMeter < 1f)
            return;
        enemyDoorMeter = 0f;
        isDoorOpened = true;
    }
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool boolValue;

    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false)
    {
        boolValue = overrideBool ? !setBoolFalse : !boolValue;
    }

    public void UpdateAnimServerRpc(bool setBool, bool playSecondaryAudios = false, int playerWhoTriggered = -1)
    {
        boolValue = setBool;
    }
}

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
    public EntranceTeleport exitScript;

    // Finds the other side: the teleport with the same id on the other side of the wall.
    public bool FindExitPoint()
    {
        foreach (EntranceTeleport other in Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (other != this && other.entranceId == entranceId && other.isEntranceToBuilding != isEntranceToBuilding)
            {
                exitScript = other;
                return true;
            }
        }
        return false;
    }
}

public class BreakerBox : NetworkBehaviour
{
    public bool isPowerOn = true;
}
