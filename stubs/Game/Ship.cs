// Stand-in for the game's ship fittings: ShipTeleporter, ShipAlarmCord, HangarShipDoor,
// ItemCharger, ShipBuildModeManager, ManualCameraRenderer (the radar map), the Terminal and the
// company cruiser (VehicleController). Patched methods exist with the game's parameters; a
// teleport moves the player (the inverse teleporter beams out the local player on its pad a few
// seconds after a press), car damage lowers its health, the radar map starts on its first target
// and its camera stays above the target.
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class ShipTeleporter : NetworkBehaviour
{
    public bool isInverseTeleporter;
    private float cooldownTime;
    public float cooldownAmount = 10f;
    public InteractTrigger buttonTrigger;
    public Transform teleporterPosition;
    public Transform teleportOutPosition;
    public AudioSource buttonAudio;
    public AudioSource shipTeleporterAudio;
    public AudioClip buttonPressSFX;
    public AudioClip teleporterBeamUpSFX;
    public AudioClip beamUpPlayerBodySFX;

    public void PressTeleportButtonOnLocalClient()
    {
        PressButtonEffects();
    }

    public void PressButtonEffects()
    {
        cooldownTime = cooldownAmount;
        if (isInverseTeleporter)
            StartCoroutine(BeamOut());
    }

    private System.Collections.IEnumerator BeamOut()
    {
        yield return new WaitForSeconds(5f);
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB local = round != null ? round.localPlayerController : null;
        if (local != null && Vector3.Distance(local.transform.position, teleporterPosition.position) <= 1.5f)
            TeleportPlayerOutServerRpc(System.Array.IndexOf(round.allPlayerScripts, local), GetInverseTelePosition());
    }

    // Somewhere inside the facility; the stand-in has no map, so the teleporter's own spot.
    private Vector3 GetInverseTelePosition()
    {
        return transform.position;
    }

    public void TeleportPlayerOutServerRpc(int playerObj, Vector3 teleportPos)
    {
        TeleportPlayerOutClientRpc(playerObj, teleportPos);
    }

    public void TeleportPlayerOutClientRpc(int playerObj, Vector3 teleportPos)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || playerObj < 0 || playerObj >= round.allPlayerScripts.Length)
            return;
        PlayerControllerB player = round.allPlayerScripts[playerObj];
        player.transform.position = teleportPos;
        player.isInsideFactory = true;
        player.isInHangarShipRoom = false;
        player.isInElevator = false;
    }
}

public class ShipAlarmCord : NetworkBehaviour
{
    public bool cordPulled;

    public void PullCordClientRpc(int playerPullingCord)
    {
        cordPulled = true;
    }

    public void StopPullingCordClientRpc(int playerPullingCord)
    {
        cordPulled = false;
    }
}

public class HangarShipDoor : NetworkBehaviour
{
}

public class ItemCharger : NetworkBehaviour
{
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;

    public bool InBuildMode;

    private void Awake()
    {
        Instance = this;
    }
}

[System.Serializable]
public class TransformAndName
{
    public Transform transform;
    public string name;
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public Camera cam;
    public Camera mapCamera;
    public MeshRenderer mesh;
    public float cameraNearPlane = -2.5f;
    public float cameraFarPlane = 7.52f;
    public PlayerControllerB targetedPlayer;
    public System.Collections.Generic.List<TransformAndName> radarTargets = new System.Collections.Generic.List<TransformAndName>();
    public int targetTransformIndex;

    // The map starts on its first target.
    private void Start()
    {
        SwitchRadarTargetAndSync(targetTransformIndex);
    }

    // Points the map at the radar target with this index.
    public void SwitchRadarTargetAndSync(int switchToIndex)
    {
        if (switchToIndex < 0 || switchToIndex >= radarTargets.Count)
            return;
        targetTransformIndex = switchToIndex;
        Transform target = radarTargets[switchToIndex].transform;
        targetedPlayer = target != null ? target.GetComponent<PlayerControllerB>() : null;
    }

    // The map camera stays above its target, looking down.
    private void LateUpdate()
    {
        Transform target = targetTransformIndex < radarTargets.Count ? radarTargets[targetTransformIndex].transform : null;
        if (mapCamera != null && target != null)
            mapCamera.transform.position = target.position + Vector3.up * 3.5f;
    }
}

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText;
    public AudioSource terminalAudio;
    public AudioClip enterTerminalSFX;
    public AudioClip codeBroadcastSFX;
    public bool terminalInUse;

    public void QuitTerminal(bool syncTerminalInUse = true)
    {
        terminalInUse = false;
    }
}

public class VehicleController : NetworkBehaviour
{
    public int carHP = 30;
    public bool carDestroyed;
    public PlayerControllerB currentDriver;
    public PlayerControllerB currentPassenger;
    public Vector3 averageVelocity;

    public void DealPermanentDamage(int damageAmount, Vector3 damagePosition = default)
    {
        carHP -= damageAmount;
        if (carHP <= 0)
            carDestroyed = true;
    }
}

public class PlaceableShipObject : MonoBehaviour
{
}

// The ship's reverb settings; a preset applied to a player is only remembered.
public class AudioReverbPresets : MonoBehaviour
{
    public AudioReverbTrigger[] audioPresets = new AudioReverbTrigger[0];
}

public class AudioReverbTrigger : MonoBehaviour
{
    public PlayerControllerB lastAppliedTo;

    public void ChangeAudioReverbForPlayer(PlayerControllerB pScript)
    {
        lastAppliedTo = pScript;
    }
}
