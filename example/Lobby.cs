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
            loader.AddComponent<MoreShipUpgrades.Plugin>();   // Lategame Upgrades, loaded before the mod that needs it
            loader.AddComponent<Plugin>();
        }

        // The game's main menu as its scene loads: under its canvas the menu's container with the
        // header image and the loading screen's image, the notification box (text and button,
        // hidden), the host-tag field and the lobby list (closed) with its tag field, and beside
        // them the MenuManager, which wakes once the scene is laid out and starts the next frame.
        public static MenuManager Menu()
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform));
            var container = UiPart("MenuContainer", canvas.transform);
            UiPart("HeaderImage", UiPart("MainButtons", container.transform).transform).AddComponent<UnityEngine.UI.Image>();
            UiPart("Image", UiPart("LoadingScreen", container.transform).transform).AddComponent<UnityEngine.UI.Image>();
            var holder = UiPart("MenuManager", canvas.transform);
            holder.SetActive(false);
            var menu = holder.AddComponent<MenuManager>();
            menu.menuNotification = UiPart("MenuNotification", container.transform);
            menu.menuNotificationText = UiPart("Text", menu.menuNotification.transform).AddComponent<TMPro.TextMeshProUGUI>();
            var button = UiPart("Button", menu.menuNotification.transform).AddComponent<UnityEngine.UI.Button>();
            menu.menuNotificationButtonText = UiPart("Text", button.transform).AddComponent<TMPro.TextMeshProUGUI>();
            menu.menuNotification.SetActive(false);
            menu.lobbyTagInputField = UiPart("LobbyTag", container.transform).AddComponent<TMPro.TMP_InputField>();
            var list = UiPart("LobbyList", container.transform);
            list.SetActive(false);
            list.AddComponent<SteamLobbyManager>().serverTagInputField = UiPart("ServerTag", list.transform).AddComponent<TMPro.TMP_InputField>();
            holder.SetActive(true);
            Frames.Run(2);
            return menu;
        }

        static GameObject UiPart(string name, Transform parent)
        {
            var part = new GameObject(name, typeof(RectTransform));
            part.transform.SetParent(parent, false);
            return part;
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
            new GameObject("Interns").AddComponent<MoreShipUpgrades.UpgradeComponents.Commands.Interns>();   // Lategame Upgrades' command, in the lobby
            var ship = new GameObject("StartOfRound");
            ship.AddComponent<NetworkObject>().Spawn();
            Round = ship.AddComponent<StartOfRound>();
            Round.elevatorTransform = ship.transform;
            ship.AddComponent<ElevatorAnimationEvents>();
            Ship(ship.transform);
            moon = Moon();
            Players = new PlayerControllerB[names.Length];
            Round.gameStats.allPlayerStats = new PlayerStats[names.Length];
            for (int i = 0; i < names.Length; i++) Seat(i, names[i], quickMenu);
            Round.allPlayerScripts = Players;
            Round.localPlayerController = game.localPlayerController = Players[0];
            Round.activeCamera = Players[0].gameplayCamera;
            Players[0].gameplayCamera.gameObject.AddComponent<AudioListener>();   // the local player hears
            // The ship's Start runs on the next frame, as the engine does.
            Frames.Run(5);
        }

        // A player's seat in the lobby: their client connected, their body spawned as theirs,
        // their stats, and their dot on the ship's radar.
        static PlayerControllerB Seat(int i, string name, QuickMenuManager quickMenu)
        {
            if (i > 0) NetworkManager.Singleton.AddClient((ulong)i);
            var body = new GameObject(name);
            body.AddComponent<NetworkObject>().SpawnWithOwnership((ulong)i);
            var player = body.AddComponent<PlayerControllerB>();
            player.playerUsername = name;
            player.playerClientId = player.actualClientId = (ulong)i;
            player.isPlayerControlled = true;
            player.isInHangarShipRoom = true;
            player.quickMenuManager = quickMenu;
            Players[i] = player;
            Round.gameStats.allPlayerStats[i] = new PlayerStats();
            Round.mapScreen.radarTargets.Add(new TransformAndName { transform = body.transform, name = name });
            return player;
        }

        // A player joining the lobby under way, as the game adds one: a seat after the others,
        // then the new player values (everyone's platform ids) the game sends to all.
        public static PlayerControllerB Join(string name)
        {
            int slot = Players.Length;
            var players = Players;
            var stats = Round.gameStats.allPlayerStats;
            Array.Resize(ref players, slot + 1);
            Array.Resize(ref stats, slot + 1);
            Players = players;
            Round.gameStats.allPlayerStats = stats;
            var player = Seat(slot, name, Players[0].quickMenuManager);
            Round.allPlayerScripts = Players;
            player.SendNewPlayerValuesClientRpc(Array.ConvertAll(Players, other => other.playerSteamId));
            return player;
        }

        // A player leaving the lobby: their client goes, the game lets go of them
        // (OnClientDisconnect), and their seat goes with their body.
        public static void Leave(PlayerControllerB player)
        {
            NetworkManager.Singleton.RemoveClient(player.actualClientId);
            Round.OnClientDisconnect(player.actualClientId);
            int slot = Array.IndexOf(Players, player);
            Players = Array.FindAll(Players, other => other != player);
            Round.allPlayerScripts = Players;
            var stats = new System.Collections.Generic.List<PlayerStats>(Round.gameStats.allPlayerStats);
            stats.RemoveAt(slot);
            Round.gameStats.allPlayerStats = stats.ToArray();
            Round.mapScreen.radarTargets.RemoveAll(target => target.transform == player.transform);
            UnityEngine.Object.Destroy(player.gameObject);
        }

        // The ship's scene around the round: the ship and its inner room (triggers on the
        // Ignore Raycast layer, the floor at 0), the lever, the teleporter and the inverse one each
        // with its button, the terminal with its screen and sounds, the spectate camera, and the
        // moon it is routed to. Also the door node, the item charger with the wall behind it (Room
        // layer 8), and the radar monitor with its map camera (rendering into a blank texture).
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
            inverse.teleportOutPosition = Part("TeleportOutPosition", inverse.transform).transform;   // on its pad
            inverse.buttonTrigger = Part("InverseTeleportButton", inverse.transform).AddComponent<InteractTrigger>();
            var terminal = Part("Terminal", ship).AddComponent<Terminal>();
            terminal.terminalAudio = terminal.gameObject.AddComponent<AudioSource>();
            terminal.screenText = Part("Screen", terminal.transform).AddComponent<TMPro.TMP_InputField>();
            terminal.screenText.textComponent = Part("Text", terminal.screenText.transform).AddComponent<TMPro.TextMeshProUGUI>();
            terminal.screenText.textComponent.color = new Color(0.05f, 0.95f, 0.15f);   // the screen's green
            terminal.enterTerminalSFX = AudioClip.Create("EnterTerminal", 4800, 1, 48000, false);   // blank clips
            terminal.codeBroadcastSFX = AudioClip.Create("CodeBroadcast", 4800, 1, 48000, false);
            Round.shipDoorNode = Part("ShipDoorNode", ship).transform;
            Round.shipDoorNode.localPosition = new Vector3(-7f, 0f, 0f);
            var charger = Part("ChargeStation", ship).AddComponent<ItemCharger>();
            charger.transform.localPosition = new Vector3(4.5f, 0.8f, -4f);
            var wall = Part("Wall", ship);
            wall.layer = 8;
            wall.transform.localPosition = new Vector3(5f, 1.5f, -4f);
            wall.AddComponent<BoxCollider>().size = new Vector3(0.2f, 2f, 1.2f);
            Round.mapScreen = Part("MapScreen", ship).AddComponent<ManualCameraRenderer>();
            Round.mapScreen.transform.localPosition = new Vector3(-3f, 1.6f, 0f);
            Round.mapScreen.mesh = Round.mapScreen.gameObject.AddComponent<MeshRenderer>();
            Round.mapScreen.cam = Round.mapScreen.mapCamera = Part("MapCamera", ship).AddComponent<Camera>();
            Round.mapScreen.mapCamera.orthographic = true;
            Round.mapScreen.mapCamera.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);   // looking down
            Round.mapScreen.mapCamera.targetTexture = new RenderTexture(512, 512, 24);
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

        // The crew back aboard, the ship leaves and lifts off, the day ends (notes written, then the
        // dead revived) and the ship is in orbit again for the given frames.
        public static void EndDay(int frames = 120)
        {
            foreach (var player in Players) player.isInHangarShipRoom = player.isInElevator = true;
            foreach (var stats in Round.gameStats.allPlayerStats) stats.isActivePlayer = true;
            Round.ShipLeave();
            Round.GetComponent<ElevatorAnimationEvents>().ElevatorFullyRunning();
            Round.WritePlayerNotes();
            Round.ReviveDeadPlayers();
            Round.inShipPhase = true;
            Round.shipHasLanded = false;
            Round.PassTimeToNextDay();
            moon.SetActive(false);
            Frames.Run(frames);
        }
    }
}
