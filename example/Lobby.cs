// The host's part of a session: what the mod loader and the game do around the mod, on the
// stand-ins. The example and the tests start the mod through it.
using System;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BrariDex.Example
{
    public static class Lobby
    {
        public static StartOfRound Round { get; private set; }
        public static PlayerControllerB[] Players { get; private set; }
        static GameObject moon;

        // Loads the mod as the mod loader does: its hard dependencies listed, then Plugin added
        // to a GameObject, so the engine calls its Awake.
        public static void LoadMod()
        {
            Chainloader.List("com.malco.lethalcompany.moreshipupgrades", "MoreShipUpgrades", "3.0.0");
            Chainloader.List("com.rune580.LethalCompanyInputUtils", "LethalCompanyInputUtils", "0.7.0");
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            loader.AddComponent<Plugin>();
        }

        // A lobby hosted by this process: the local player and two more, the ship loaded.
        public static void Host(params string[] names)
        {
            var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            network.StartHost();
            var game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            game.disableSteam = true;
            new GameObject("HUDManager").AddComponent<HUDManager>();
            new GameObject("RoundManager").AddComponent<RoundManager>();
            // A fresh quota: three days to the deadline.
            new GameObject("TimeOfDay").AddComponent<TimeOfDay>().timeUntilDeadline = 3000f;
            var quickMenu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
            quickMenu.menuContainer = new GameObject("MenuContainer");
            quickMenu.menuContainer.SetActive(false);
            var ship = new GameObject("StartOfRound");
            ship.AddComponent<NetworkObject>().Spawn();
            Round = ship.AddComponent<StartOfRound>();
            Round.elevatorTransform = ship.transform;
            ship.AddComponent<ElevatorAnimationEvents>();
            Ship(ship.transform);
            moon = Moon();
            Players = new PlayerControllerB[names.Length];
            Round.gameStats.allPlayerStats = new PlayerStats[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                if (i > 0) network.AddClient((ulong)i);
                var body = new GameObject(names[i]);
                body.AddComponent<NetworkObject>().SpawnWithOwnership((ulong)i);
                var player = body.AddComponent<PlayerControllerB>();
                player.playerUsername = names[i];
                player.playerClientId = player.actualClientId = (ulong)i;
                player.isPlayerControlled = true;
                player.isInHangarShipRoom = true;
                player.quickMenuManager = quickMenu;
                Players[i] = player;
                Round.gameStats.allPlayerStats[i] = new PlayerStats();
            }
            Round.allPlayerScripts = Players;
            Round.localPlayerController = game.localPlayerController = Players[0];
            Round.activeCamera = Players[0].gameplayCamera;
            Players[0].gameplayCamera.gameObject.AddComponent<AudioListener>();   // the local player hears
            // The ship's Start runs on the next frame, as the engine does.
            Frames.Run(5);
        }

        // The ship's scene around the round: the ship and its inner room (triggers on the
        // Ignore Raycast layer, the floor at 0), the lever, the teleporter and the inverse one each
        // with its button, the terminal with its screen, the spectate camera, and the moon it is
        // routed to.
        static void Ship(Transform ship)
        {
            Round.shipBounds = Room("ShipBounds", ship, new Vector3(14f, 8f, 26f));
            Round.shipInnerRoomBounds = Room("ShipInnerRoom", ship, new Vector3(10f, 5f, 16f));
            var lever = Part("StartGameLever", ship).AddComponent<StartMatchLever>();
            lever.triggerScript = lever.gameObject.AddComponent<InteractTrigger>();
            var teleporter = Part("Teleporter", ship).AddComponent<ShipTeleporter>();
            teleporter.teleporterPosition = teleporter.transform;
            teleporter.buttonTrigger = Part("TeleportButton", teleporter.transform).AddComponent<InteractTrigger>();
            var inverse = Part("InverseTeleporter", ship).AddComponent<ShipTeleporter>();
            inverse.isInverseTeleporter = true;
            inverse.transform.localPosition = new Vector3(3f, 0f, -4f);
            inverse.teleporterPosition = inverse.transform;
            inverse.buttonTrigger = Part("InverseTeleportButton", inverse.transform).AddComponent<InteractTrigger>();
            var terminal = Part("Terminal", ship).AddComponent<Terminal>();
            terminal.terminalAudio = terminal.gameObject.AddComponent<AudioSource>();
            terminal.screenText = Part("Screen", terminal.transform).AddComponent<TMPro.TMP_InputField>();
            terminal.screenText.textComponent = Part("Text", terminal.screenText.transform).AddComponent<TMPro.TextMeshProUGUI>();
            terminal.screenText.textComponent.color = new Color(0.05f, 0.95f, 0.15f);   // the screen's green
            Round.spectateCamera = Part("SpectateCamera", ship).AddComponent<Camera>();
            Round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            Round.currentLevel.PlanetName = "41 Experimentation";
        }

        // The moon's scene, loaded on landing and unloaded when the day ends: the ground under the
        // ship (Room layer, its top at 0) that carries the navigation mesh, and the facility 40 m
        // out with its main entrance, a fire exit and a vent (the facility's inside is no place of
        // its own here, so each door's inside stands by its outside). The day's clock runs at the
        // routed moon's level.
        static GameObject Moon()
        {
            TimeOfDay.Instance.currentLevel = Round.currentLevel;
            var level = new GameObject("Level");
            var ground = Part("Ground", level.transform);
            ground.layer = 8;
            var floor = ground.AddComponent<BoxCollider>();
            floor.size = new Vector3(400f, 2f, 400f);
            floor.center = new Vector3(0f, -1f, 0f);
            UnityEngine.AI.NavMesh.StandInFloor = floor;
            Door(level.transform, 0, new Vector3(0f, 0f, 40f));
            Door(level.transform, 1, new Vector3(30f, 0f, 60f));
            var vent = Part("Vent", level.transform).AddComponent<EnemyVent>();
            vent.transform.position = new Vector3(-10f, 0f, 50f);
            RoundManager.Instance.allEnemyVents = new[] { vent };
            level.SetActive(false);
            return level;
        }

        // A facility door: its outside and its inside, each with the point a player comes out at.
        static void Door(Transform level, int id, Vector3 at)
        {
            foreach (bool outside in new[] { true, false })
            {
                var side = Part(outside ? "EntranceTeleport" : "EntranceTeleport (inside)", level).AddComponent<EntranceTeleport>();
                side.transform.position = at;
                side.entranceId = id;
                side.isEntranceToBuilding = outside;
                side.entrancePoint = Part("EntrancePoint", side.transform).transform;
                side.entrancePoint.localPosition = new Vector3(0f, 0f, outside ? -1f : 1f);
            }
        }

        static GameObject Part(string name, Transform parent)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            return part;
        }

        static BoxCollider Room(string name, Transform ship, Vector3 size)
        {
            var room = Part(name, ship);
            room.layer = 2;
            var box = room.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = size;
            box.center = new Vector3(0f, size.y / 2f, 0f);
            return box;
        }

        // The ship lands: the game's StartGame, then the crew steps out.
        public static void Land()
        {
            Round.StartGame();
            moon.SetActive(true);
            Round.inShipPhase = false;
            Round.shipHasLanded = true;
            foreach (var player in Players) player.isInHangarShipRoom = player.isInElevator = false;
            Frames.Run(30);
        }

        // The crew back aboard, the ship leaves and lifts off, the day ends (notes written) and the
        // ship is in orbit again for the given frames.
        public static void EndDay(int frames = 120)
        {
            foreach (var player in Players) player.isInHangarShipRoom = player.isInElevator = true;
            foreach (var stats in Round.gameStats.allPlayerStats) stats.isActivePlayer = true;
            Round.ShipLeave();
            Round.GetComponent<ElevatorAnimationEvents>().ElevatorFullyRunning();
            Round.WritePlayerNotes();
            Round.inShipPhase = true;
            Round.shipHasLanded = false;
            Round.PassTimeToNextDay();
            moon.SetActive(false);
            Frames.Run(frames);
        }
    }
}
