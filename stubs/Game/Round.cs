// Stand-in for the game's round classes: StartOfRound (the ship and the crew), RoundManager (the
// moon being played), TimeOfDay (the day and the quota), SelectableLevel and the weather enum.
// Singletons are set in Awake; the patched methods set the phase flags they stand for (a passed
// day is counted), the dead are revived after the day's results, fear fades and a monster that
// appears is listed as spawned.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public int randomMapSeed;
    public bool allPlayersDead;
    public bool shipLeftAutomatically;
    public bool isChallengeFile;
    public bool firingPlayersCutsceneRunning;
    public float fearLevel;
    public int scrapCollectedLastRound;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public ManualCameraRenderer mapScreen;
    public Camera activeCamera;
    public Camera spectateCamera;
    public Transform elevatorTransform;
    public Transform shipDoorNode;
    public Transform[] playerSpawnPositions = new Transform[0];
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    // The game's layers: Default 0, Room 8, Foliage 10, Colliders 11.
    public int collidersAndRoomMask = 1 << 8 | 1 << 11;
    public int collidersAndRoomMaskAndDefault = 1 | 1 << 8 | 1 << 11;
    public int collidersRoomDefaultAndFoliage = 1 | 1 << 8 | 1 << 10 | 1 << 11;
    public FootstepSurface[] footstepSurfaces = new FootstepSurface[0];
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public AudioClip HUDSystemAlertSFX;
    public AudioClip changeSuitSFX;
    public AudioClip[] playerShoveSFX;
    public AudioSource speakerAudioSource;

    public void SendChangedWeightEvent()
    {
    }

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
    }

    // Fear fades, a tenth a second.
    private void Update()
    {
        fearLevel = Mathf.Max(0f, fearLevel - Time.deltaTime * 0.1f);
    }

    // Lands the ship: the round begins.
    public void StartGame()
    {
        inShipPhase = false;
        shipHasLanded = true;
        shipIsLeaving = false;
    }

    public void EndGameServerRpc(int playerClientId)
    {
        ShipLeave();
    }

    // The ship takes off: the round is over.
    public void ShipLeave()
    {
        shipIsLeaving = true;
        shipHasLanded = false;
    }

    /// <summary>
    /// The body is empty in this stub, so no player notes are ever written, while the game fills
    /// the end-of-round notes here.
    /// </summary>
    public void WritePlayerNotes()
    {
    }

    // Back in orbit after the day, one more day spent.
    public void PassTimeToNextDay(int connectedPlayersOnServer = 0)
    {
        inShipPhase = true;
        shipIsLeaving = false;
        gameStats.daysSpent++;
        if (TimeOfDay.Instance != null)
            TimeOfDay.Instance.daysUntilDeadline--;
    }

    // After the day's results the dead are back: alive, whole, their bodies gone, the local
    // player's camera their own again.
    public void ReviveDeadPlayers()
    {
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (player == null || !player.isPlayerDead)
                continue;
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.health = 100;
            player.criticallyInjured = player.bleedingHeavily = false;
            player.spectatedPlayerScript = null;
            if (player.deadBody != null)
                player.deadBody.DeactivateBody(false);
            player.deadBody = null;
            if (player == localPlayerController)
                activeCamera = player.gameplayCamera;
        }
    }

    // Fired: the crew starts over.
    public void ResetShip()
    {
        inShipPhase = true;
        shipHasLanded = false;
        shipIsLeaving = false;
    }

    public void OnClientDisconnect(ulong clientId)
    {
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (player != null && player.actualClientId == clientId)
                player.isPlayerControlled = false;
        }
    }

    public void SyncAlreadyHeldObjectsClientRpc(NetworkObjectReference[] gObjects, int[] playersHeldBy, int[] itemSlotNumbers, int[] isObjectPocketed, int syncWithClient)
    {
        for (int i = 0; i < gObjects.Length; i++)
        {
            if (!gObjects[i].TryGet(out NetworkObject networkObject) || playersHeldBy[i] < 0 || playersHeldBy[i] >= allPlayerScripts.Length)
                continue;
            GrabbableObject item = networkObject.GetComponent<GrabbableObject>();
            PlayerControllerB player = allPlayerScripts[playersHeldBy[i]];
            if (item == null || player == null || itemSlotNumbers[i] < 0 || itemSlotNumbers[i] >= player.ItemSlots.Length)
                continue;
            player.ItemSlots[itemSlotNumbers[i]] = item;
            item.playerHeldBy = player;
            item.isHeld = true;
            item.isPocketed = isObjectPocketed[i] != 0;
        }
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public SelectableLevel currentLevel;
    public System.Collections.Generic.List<EnemyAI> SpawnedEnemies = new System.Collections.Generic.List<EnemyAI>();
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public System.Collections.Generic.List<Animator> allPoweredLightsAnimators = new System.Collections.Generic.List<Animator>();
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public PowerSwitchEvent onPowerSwitch = new PowerSwitchEvent();
    public bool powerOffPermanently;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// The body is empty in this stub, so no enemy ever hears the noise, while the game passes it
    /// to enemies within noiseRange.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;

    public int profitQuota = 130;
    public int quotaFulfilled;
    public int timesFulfilledQuota;
    public int daysUntilDeadline = 3;
    public float timeUntilDeadline;
    public float normalizedTimeOfDay;
    public float currentDayTime;
    public int hour;
    public bool votedShipToLeaveEarlyThisRound;
    public int votesForShipToLeaveEarly;
    public SelectableLevel currentLevel;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public float globalTime;
    public float globalTimeSpeedMultiplier = 1f;
    public float totalTime;
    public int numberOfHours = 7;
    public QuotaSettings quotaVariables = new QuotaSettings();

    public void SetInsideLightingDimness(bool doNotLerp = false, bool setDimnessToZero = false)
    {
    }

    private void Awake()
    {
        Instance = this;
    }

    // A met quota: the next one is set and the deadline starts again.
    public void SetNewProfitQuota()
    {
        // profitQuota is never raised and quotaVariables is never read in this stub, so the
        // deadline always goes back to 3 days, while the game sets a higher quota after each one
        // that is met.
        timesFulfilledQuota++;
        quotaFulfilled -= profitQuota;
        if (quotaFulfilled < 0)
            quotaFulfilled = 0;
        daysUntilDeadline = 3;
    }

    public void SetShipLeaveEarlyClientRpc(float timeToLeaveEarly, int votes)
    {
        votesForShipToLeaveEarly = votes;
        votedShipToLeaveEarlyThisRound = true;
    }
}

[System.Serializable]
public class QuotaSettings
{
    public int startingQuota = 130;
    public int deadlineDaysAmount = 3;
}

public class PowerSwitchEvent : UnityEngine.Events.UnityEvent<bool>
{
}

public class EndOfGameStats
{
    public int daysSpent;
    public PlayerStats[] allPlayerStats = new PlayerStats[0];
}

public class PlayerStats
{
    public bool isActivePlayer;
    public int profitable;
    public System.Collections.Generic.List<string> playerNotes = new System.Collections.Generic.List<string>();
}

[System.Serializable]
public class FootstepSurface
{
    public string surfaceTag;
    public AudioClip[] clips;
    public AudioClip[] jumpLandSFX;
}

public class AllItemsList : ScriptableObject
{
    public System.Collections.Generic.List<Item> itemsList = new System.Collections.Generic.List<Item>();
}

public class UnlockablesList : ScriptableObject
{
    public System.Collections.Generic.List<UnlockableItem> unlockables = new System.Collections.Generic.List<UnlockableItem>();
}

[System.Serializable]
public class UnlockableItem
{
    public GameObject prefabObject;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public LevelWeatherType currentWeather;
    public bool planetHasTime = true;
    public float OffsetFromGlobalTime;
    public float DaySpeedMultiplier = 1f;
}

public enum LevelWeatherType
{
    None = -1,
    DustClouds,
    Rainy,
    Stormy,
    Foggy,
    Flooded,
    Eclipsed
}

public class ElevatorAnimationEvents : MonoBehaviour
{
    public void ElevatorFullyRunning()
    {
    }
}

public class StartMatchLever : NetworkBehaviour
{
    public bool leverHasBeenPulled;
    public InteractTrigger triggerScript;

    // Pulled in orbit it lands the ship; pulled on a moon it takes off.
    public void LeverAnimation()
    {
        leverHasBeenPulled = !leverHasBeenPulled;
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
            return;
        if (round.inShipPhase)
            round.StartGame();
        else
            round.EndGameServerRpc((int)round.localPlayerController.playerClientId);
    }
}
