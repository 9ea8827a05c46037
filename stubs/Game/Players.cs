// Stand-in for the game's player classes (namespace GameNetcodeStuff): PlayerControllerB with the
// fields the mod reads and writes, and the methods it patches or calls. Damage lowers health and
// kills at 0, a kill marks the player dead and leaves the body (a grabbable one) where they fell
// (in the ship if they died in it), a dead local player spectates the next living crewmate, grabs
// and drops move the item (a body dropped in the ship is in the ship), a fear jump raises the
// round's fear; nothing more.
using Dissonance;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public ulong playerSteamId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public int health = 100;
        public bool criticallyInjured;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isHoldingObject;
        public bool twoHanded;
        public bool isGrabbingObjectAnimation;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public float carryWeight = 1f;
        public float insanityLevel;
        public float maxInsanityLevel = 50f;
        public bool isCrouching;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool inSpecialInteractAnimation;
        public float limpMultiplier;
        public DeadBodyInfo deadBody;
        public CauseOfDeath causeOfDeath;
        public Camera gameplayCamera;
        public Transform playerGlobalHead;
        public Transform localItemHolder;
        public Transform serverItemHolder;
        public AudioSource movementAudio;
        public Animator playerBodyAnimator;
        public PlayerControllerB spectatedPlayerScript;
        public EnemyAI inAnimationWithEnemy;
        public Vector3 velocityLastFrame;
        public GrabbableObject ItemOnlySlot;
        public GrabbableObject pocketedFlashlight;
        public bool activatingItem;
        public Light[] allHelmetLights;
        public Light helmetLight;
        public float averageVelocity;
        public ParticleSystem beamUpParticle;
        public bool bleedingHeavily;
        public TextMeshProUGUI cursorTip;
        public bool disableMoveInput;
        public float healthRegenerateTimer;
        public float hinderedMultiplier = 1f;
        public int isMovementHindered;
        public bool inVehicleAnimation;
        public bool isClimbingLadder;
        public bool isFallingFromJump;
        public bool isFallingNoJump;
        public Animator mapRadarDotAnimator;
        public Vector3 placeOfDeath;
        public Transform playerEye;
        public QuickMenuManager quickMenuManager;
        public EnemyAI redirectToEnemy;
        public int shipTeleporterId = -1;
        public float sprintTime = 11f;
        public CharacterController thisController;
        public Transform thisPlayerBody;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public bool twoHandedAnimation;
        public Transform usernameBillboard;
        public TextMeshProUGUI usernameBillboardText;
        public Canvas usernameCanvas;
        public Camera visorCamera;
        public VoicePlayerState voicePlayerState;

        /// <summary>
        /// In this stub this is a plain local method that only writes health through
        /// DamageOnOtherClients, while the game sends it as a server RPC over the network.
        /// </summary>
        public void DamagePlayerServerRpc(int damageNumber, int newHealthAmount)
        {
            DamageOnOtherClients(damageNumber, newHealthAmount);
        }

        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
            bleedingHeavily = enable;
        }

        /// <summary>
        /// Only the position changes in this stub, and the rotation and other arguments are
        /// ignored, while the game also turns the player to rot when withRotation is set.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
        }

        // Drops the held item at placePosition (or where the player stands).
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            if (currentlyHeldObjectServer == null)
                return;
            Vector3 at = placeObject ? placePosition : transform.position;
            DropHeldItem(currentlyHeldObjectServer, true, false, transform.position, at, default, transform.position, default, isInHangarShipRoom, isInElevator);
        }

        // Within range; walls and the view cone are not modelled.
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f)
        {
            return Vector3.Distance(transform.position, pos) < range;
        }

        // The body parts the player prefab carries: the controller on the Player layer, where
        // held items sit, the eye at head height with the gameplay camera (rendering into its
        // texture, blank here), the body, the name tag and the dot on the ship's radar.
        private void Awake()
        {
            gameObject.layer = 3;
            thisController = gameObject.AddComponent<CharacterController>();
            localItemHolder = new GameObject("LocalItemHolder").transform;
            localItemHolder.SetParent(transform, false);
            playerEye = new GameObject("PlayerEye").transform;
            playerEye.SetParent(transform, false);
            playerEye.localPosition = new Vector3(0f, 1.6f, 0f);
            gameplayCamera = new GameObject("MainCamera").AddComponent<Camera>();
            gameplayCamera.transform.SetParent(playerEye, false);
            gameplayCamera.targetTexture = new RenderTexture(860, 520, 24);
            thisPlayerBody = transform;
            usernameBillboardText = new GameObject("PlayerNameTag").AddComponent<TextMeshProUGUI>();
            usernameBillboard = usernameBillboardText.transform;
            usernameBillboard.SetParent(transform, false);
            mapRadarDotAnimator = new GameObject("PlayerMapDot").AddComponent<Animator>();
            mapRadarDotAnimator.transform.SetParent(transform, false);
            mapRadarDotAnimator.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Unlit")) { color = Color.green };
        }

        public float sprintMeter = 1f;
        public bool isSprinting;
        public bool isPlayerAlone;

        // Sprinting drains the meter, a full one in sprintTime seconds.
        public virtual void Update()
        {
            if (isSprinting)
                sprintMeter = Mathf.Clamp(sprintMeter - Time.deltaTime / sprintTime, 0f, 1f);
        }

        public virtual void LateUpdate()
        {
        }

        // Lowers health by damageNumber; at 0 the player is killed with the given cause.
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !AllowPlayerDeath())
                return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation, default);
                return;
            }
            if (health < 20 && !criticallyInjured)
                MakeCriticallyInjuredClientRpc();
            if (callRPC)
                DamageOnOtherClients(damageNumber, health);
        }

        public void DamageOnOtherClients(int damageNumber, int newHealthAmount)
        {
            health = newHealthAmount;
        }

        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit)
        {
            DamagePlayer(damageAmount, true, true, CauseOfDeath.Bludgeoning, 0, false, hitDirection);
        }

        public void MakeCriticallyInjuredClientRpc()
        {
            criticallyInjured = true;
        }

        /// <summary>
        /// This stub always returns true, so damage and death are never refused, while the game
        /// refuses a player's death while the ship is still in orbit.
        /// </summary>
        public bool AllowPlayerDeath()
        {
            return true;
        }

        // Marks the player dead with the cause, drops what is held and tells the other clients.
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead || !AllowPlayerDeath())
                return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            Vector3 here = transform.position;
            DropAllHeldItemsAndSync(here, here, default, here, default);
            KillPlayerClientRpc((int)playerClientId, spawnBody, bodyVelocity, (int)causeOfDeath, deathAnimation, positionOffset);
        }

        /// <summary>
        /// In this stub this is a plain method, so it changes only the objects in this process,
        /// while the game runs a client RPC on every connected client.
        /// </summary>
        public void KillPlayerClientRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            PlayerControllerB player = StartOfRound.Instance != null && playerId >= 0 && playerId < StartOfRound.Instance.allPlayerScripts.Length
                ? StartOfRound.Instance.allPlayerScripts[playerId] : this;
            player.isPlayerDead = true;
            player.isPlayerControlled = false;
            player.health = 0;
            player.causeOfDeath = (CauseOfDeath)causeOfDeath;
            if (spawnBody)
                player.SpawnDeadBody(playerId, bodyVelocity, causeOfDeath, player, deathAnimation, null, positionOffset);
            PlayerControllerB local = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            if (local != null && local.isPlayerDead && (local == player || local.spectatedPlayerScript == player))
                local.SpectateNextPlayer();
        }

        // The dead local player watches the next living crewmate through the spectate camera.
        private void SpectateNextPlayer()
        {
            StartOfRound round = StartOfRound.Instance;
            int at = System.Array.IndexOf(round.allPlayerScripts, spectatedPlayerScript != null ? spectatedPlayerScript : this);
            spectatedPlayerScript = null;
            for (int i = 1; i <= round.allPlayerScripts.Length && spectatedPlayerScript == null; i++)
            {
                PlayerControllerB next = round.allPlayerScripts[(at + i) % round.allPlayerScripts.Length];
                if (next != null && next.isPlayerControlled && !next.isPlayerDead)
                    spectatedPlayerScript = next;
            }
            if (round.spectateCamera != null)
                round.activeCamera = round.spectateCamera;
        }

        public void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController, int deathAnimation = 0, Transform overridePosition = null, Vector3 positionOffset = default)
        {
            GameObject body = new GameObject(deadPlayerController.playerUsername + " body");
            DeadBodyInfo info = body.AddComponent<DeadBodyInfo>();
            info.playerScript = deadPlayerController;
            info.playerObjectId = playerId;
            info.causeOfDeath = (CauseOfDeath)causeOfDeath;
            body.transform.position = deadPlayerController.transform.position + positionOffset;
            info.isInShip = deadPlayerController.isInHangarShipRoom;   // a body falls where its player died
            deadPlayerController.deadBody = info;
            body.AddComponent<NetworkObject>().Spawn();
            RagdollGrabbableObject bag = body.AddComponent<RagdollGrabbableObject>();
            bag.itemProperties = ScriptableObject.CreateInstance<Item>();
            bag.itemProperties.itemName = "Body";
            bag.ragdoll = info;
            info.grabBodyObject = bag;
        }

        // The local player's fear is the round's.
        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.localPlayerController != this || (onlyGoUp && targetFearLevel < round.fearLevel))
                return;
            round.fearLevel = targetFearLevel;
        }

        // Being alone raises insanity by one a second.
        public void SetPlayerSanityLevel()
        {
            if (isPlayerAlone)
                insanityLevel += Time.deltaTime;
            insanityLevel = Mathf.Clamp(insanityLevel, 0f, maxInsanityLevel);
        }

        // The first empty slot, or -1 when every slot holds something.
        public int FirstEmptyItemSlot(GrabbableObject attemptingGrab = null)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] == null)
                    return i;
            }
            return -1;
        }

        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            currentItemSlot = slot;
            if (fillSlotWithItem != null)
                ItemSlots[slot] = fillSlotWithItem;
            currentlyHeldObjectServer = ItemSlots[slot];
            isHoldingObject = currentlyHeldObjectServer != null;
        }

        private void SwitchToSlotServerRpc(int slot)
        {
            SwitchToItemSlot(slot, null);
        }

        // Puts the grabbed object into the first empty slot and holds it.
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!grabValidated || !grabbedObject.TryGet(out NetworkObject networkObject))
                return;
            GrabbableObject item = networkObject.GetComponent<GrabbableObject>();
            int slot = FirstEmptyItemSlot(item);
            if (item == null || slot < 0)
                return;
            ItemSlots[slot] = item;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.hasHitGround = false;
            SwitchToItemSlot(slot, item);
            item.EquipItem();
        }

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            if (gObject == null)
                return;
            gObject.isInElevator = droppedInElevator;
            gObject.isInShipRoom = droppedInShipRoom;
            if (gObject is RagdollGrabbableObject bag && bag.ragdoll != null)
                bag.ragdoll.isInShip = droppedInShipRoom;
        }

        // Takes the item out of the player's slots and leaves it at the given place.
        private void DropHeldItem(GrabbableObject dropObject, bool itemsFall, bool disconnecting, Vector3 playerPosition, Vector3 itemsPosition, Vector3 itemsRotation, Vector3 cameraPosition, Vector3 cameraRotation, bool droppedInShip, bool droppedInElevator)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] == dropObject)
                    ItemSlots[i] = null;
            }
            if (dropObject == null)
                return;
            dropObject.playerHeldBy = null;
            dropObject.isHeld = false;
            dropObject.isPocketed = false;
            dropObject.transform.position = itemsPosition;
            SetItemInElevator(droppedInShip, droppedInElevator, dropObject);
            if (currentlyHeldObjectServer == dropObject)
            {
                currentlyHeldObjectServer = null;
                isHoldingObject = false;
            }
        }

        private void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem = null)
        {
            isGrabbingObjectAnimation = setTrue;
        }

        // Drops every held item at the given place.
        public void DropAllHeldItemsAndSync(Vector3 playerPosition, Vector3 itemsPosition, Vector3 itemsRotation, Vector3 playerCameraPosition, Vector3 playerCameraRotation)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] != null)
                    DropHeldItem(ItemSlots[i], true, false, playerPosition, itemsPosition, itemsRotation, playerCameraPosition, playerCameraRotation, isInHangarShipRoom, isInElevator);
            }
        }

        public void SendNewPlayerValuesClientRpc(ulong[] playerSteamIds)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
                return;
            for (int i = 0; i < playerSteamIds.Length && i < round.allPlayerScripts.Length; i++)
                round.allPlayerScripts[i].playerSteamId = playerSteamIds[i];
        }

        public void StartPerformingEmoteClientRpc()
        {
            performingEmote = true;
        }

        public bool performingEmote;
    }
}
