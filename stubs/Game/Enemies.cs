// Stand-in for the game's enemies: EnemyAI (health, stun, targets, hits), EnemyType, EnemyVent
// and the AIs the mod names. A monster that appears is spawned as the game spawns one (on the
// network, with its scan node, on the round's list); a hit lowers enemyHP and kills at 0; a stun
// sets the stun fields and the post-stun timer counts down; a cranking jester winds; no AI beyond
// that.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isOutside;
    public float stunNormalizedTimer;
    public PlayerControllerB stunnedByPlayer;
    public PlayerControllerB targetPlayer;
    public int currentBehaviourStateIndex;
    public Transform eye;
    public bool movingTowardsTargetPlayer;
    public float openDoorSpeedMultiplier = 1f;
    public float postStunInvincibilityTimer;

    // Within range of the eye; walls and the view cone are not modelled.
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
    {
        Transform from = overrideEye != null ? overrideEye : eye != null ? eye : transform;
        return Vector3.Distance(from.position, objectPosition) < range;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
    }

    public void CancelSpecialAnimationWithPlayer()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
            return;
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (player != null && player.inAnimationWithEnemy == this)
            {
                player.inAnimationWithEnemy = null;
                player.inSpecialInteractAnimation = false;
            }
        }
    }

    public void HitEnemyServerRpc(int force, int playerWhoHit, bool playHitSFX, int hitID = -1)
    {
        HitEnemyClientRpc(force, playerWhoHit, playHitSFX, hitID);
    }

    // The enemy prefab's collision part: a trigger on the enemies' layer (19), tagged Enemy,
    // pointing back at the AI; and its scan node. The monster is spawned on the network and
    // listed in the round's spawned enemies.
    protected virtual void Awake()
    {
        GameObject part = new GameObject(name + " collision") { layer = 19, tag = "Enemy" };
        part.transform.SetParent(transform, false);
        part.AddComponent<CapsuleCollider>().isTrigger = true;
        part.AddComponent<EnemyAICollisionDetect>().mainScript = this;
        Prefab.ScanNodeAndSpawn(this);
        if (RoundManager.Instance != null)
            RoundManager.Instance.SpawnedEnemies.Add(this);
    }

    // The scan node reads the enemy type's name.
    public virtual void Start()
    {
        if (enemyType != null)
            GetComponentInChildren<ScanNodeProperties>().headerText = enemyType.enemyName;
    }

    // A monster gone is off the round's list.
    private void OnDestroy()
    {
        if (RoundManager.Instance != null)
            RoundManager.Instance.SpawnedEnemies.Remove(this);
    }

    public float AIIntervalTime = 0.2f;
    private float aiIntervalLeft;

    // The time since the last stun's invincibility counts on below zero; the AI thinks every
    // AIIntervalTime seconds.
    public virtual void Update()
    {
        postStunInvincibilityTimer -= Time.deltaTime;
        aiIntervalLeft -= Time.deltaTime;
        if (aiIntervalLeft > 0f)
            return;
        aiIntervalLeft = AIIntervalTime;
        DoAIInterval();
    }

    public virtual void DoAIInterval()
    {
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    // Lowers enemyHP by force; at 0 the enemy dies.
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead || enemyType != null && !enemyType.canDie)
            return;
        enemyHP -= force;
        if (enemyHP <= 0)
            KillEnemy(false);
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        int playerId = playerWhoHit != null ? (int)playerWhoHit.playerClientId : -1;
        HitEnemyClientRpc(force, playerId, playHitSFX, hitID);
    }

    public void HitEnemyClientRpc(int force, int playerWhoHit, bool playHitSFX, int hitID)
    {
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB player = round != null && playerWhoHit >= 0 && playerWhoHit < round.allPlayerScripts.Length
            ? round.allPlayerScripts[playerWhoHit] : null;
        HitEnemy(force, player, playHitSFX, hitID);
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        enemyHP = 0;
        if (destroy)
            Object.Destroy(gameObject);
    }

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (setToStunned)
        {
            stunNormalizedTimer = setToStunTime;
            stunnedByPlayer = setStunnedByPlayer;
        }
        else
        {
            stunNormalizedTimer = 0f;
            stunnedByPlayer = null;
        }
    }

    // A living, controlled player is a target (inside unless the check is overridden).
    public virtual bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false)
    {
        if (playerScript == null || playerScript.isPlayerDead || !playerScript.isPlayerControlled)
            return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom)
            return false;
        return overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside;
    }

    // The player behind the collider, when the enemy may touch it.
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation || other == null)
            return null;
        PlayerControllerB player = other.gameObject.GetComponent<PlayerControllerB>();
        if (player == null || !PlayerIsTargetable(player, false, overrideIsInsideFactoryCheck))
            return null;
        return player;
    }

    // Every targetable player; sight itself is not modelled.
    public PlayerControllerB[] GetAllPlayersInLineOfSight(float width = 45f, int range = 60, Transform eyeObject = null, float proximityCheck = -1f, int layerMask = -1)
    {
        System.Collections.Generic.List<PlayerControllerB> seen = new System.Collections.Generic.List<PlayerControllerB>();
        if (StartOfRound.Instance == null)
            return null;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player != null && PlayerIsTargetable(player))
                seen.Add(player);
        }
        return seen.Count > 0 ? seen.ToArray() : null;
    }
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public bool canDie = true;
    public bool canBeStunned = true;
    public bool isDaytimeEnemy;
    public float PowerLevel = 1f;
    public GameObject enemyPrefab;
}

public class EnemyVent : NetworkBehaviour
{
    public bool occupied;
    public EnemyType enemyType;
    public float spawnTime;
    public Transform floorNode;
}

public class JesterAI : EnemyAI
{
    public float popUpTimer;
    public Animator creatureAnimator;
    public AudioSource farAudio;

    // The box's tune, heard far off.
    protected override void Awake()
    {
        base.Awake();
        farAudio = gameObject.AddComponent<AudioSource>();
    }

    // Winding (state 1) runs the pop-up timer down; at 0 it pops out (state 2).
    public override void Update()
    {
        base.Update();
        if (currentBehaviourStateIndex != 1 || stunNormalizedTimer > 0f)
            return;
        popUpTimer -= Time.deltaTime;
        if (popUpTimer <= 0f)
            currentBehaviourStateIndex = 2;
    }
}

public enum HoarderBugItemStatus
{
    Owned,
    Stolen,
    Returned
}

public class HoarderBugItem
{
    public GrabbableObject itemGrabbableObject;
    public HoarderBugItemStatus status;
    public Vector3 itemNestPosition;
}

public class HoarderBugAI : EnemyAI
{
    public static System.Collections.Generic.List<HoarderBugItem> HoarderBugItems = new System.Collections.Generic.List<HoarderBugItem>();
    public Vector3 nestPosition;

    // Loot from this bug's nest that a player carries is stolen.
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        foreach (HoarderBugItem item in HoarderBugItems)
            if (item.itemNestPosition == nestPosition && item.itemGrabbableObject != null && item.itemGrabbableObject.isHeld)
                item.status = HoarderBugItemStatus.Stolen;
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }
}

public class PumaAI : EnemyAI
{
    public override bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false)
    {
        return base.PlayerIsTargetable(playerScript, cannotBeInShip, overrideInsideFactoryCheck);
    }
}

public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
}

public class SandSpiderAI : EnemyAI
{
    public System.Collections.Generic.List<SandSpiderWebTrap> webTraps = new System.Collections.Generic.List<SandSpiderWebTrap>();

    // Takes the web with this index down.
    public void BreakWebClientRpc(Vector3 webPosition, int trapID)
    {
        if (trapID < 0 || trapID >= webTraps.Count)
            return;
        SandSpiderWebTrap web = webTraps[trapID];
        webTraps.RemoveAt(trapID);
        if (web != null)
            Object.Destroy(web.gameObject);
    }
}

public class FlowermanAI : EnemyAI
{
}

public class CadaverGrowthAI : EnemyAI
{
    public PlayerInfection[] playerInfections = new PlayerInfection[0];

    // Lowers the player's infection meter by the amount.
    public void HealInfection(int playerId, float heal)
    {
        if (playerId < 0 || playerId >= playerInfections.Length || playerInfections[playerId] == null)
            return;
        PlayerInfection infection = playerInfections[playerId];
        infection.infectionMeter = Mathf.Max(0f, infection.infectionMeter - heal);
        if (infection.infectionMeter <= 0f)
            infection.infected = false;
    }
}

[System.Serializable]
public class PlayerInfection
{
    public bool infected;
    public float infectionMeter;
    public float burstMeter;
}

public class FlowerSnakeEnemy : EnemyAI
{
    public PlayerControllerB clingingToPlayer;

    public void StopClingingOnLocalClient(bool setOwner)
    {
        clingingToPlayer = null;
    }

    public void StopClingingServerRpc(int playerId)
    {
        clingingToPlayer = null;
    }
}

public class CentipedeAI : EnemyAI
{
    public PlayerControllerB clingingToPlayer;
}

public class SpringManAI : EnemyAI
{
}

public class DressGirlAI : EnemyAI
{
}

// The collider part of an enemy; mainScript is the enemy it belongs to.
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
}
