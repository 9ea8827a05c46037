/*
 * Runs the Black Box, Ghost, Martyr, Bloodthirsty, Stowaway and Burnout perks on top of the game's
 * player, round and HUD objects. Tick detects each new landing to reset per-landing state. It then
 * drives the Black Box beacon search and HUD line, the Ghost warning display, and the Stowaway
 * chip, plus the Martyr bookkeeping on the host. Harmony patches on player death, body spawning,
 * LateUpdate, ship departure and the elevator animation feed that shared static state. Perks that
 * need the host follow a round trip: a client asks, HostGhost or HostStowaway validates the ask on
 * the host, and a Skill is sent back so the matching Show handler applies it on each receiving
 * client.
 */
using System.Collections.Generic;
using System.Reflection;
using DradeBex;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;
using GameNetcodeStuff;

namespace BrariDex
{
    // Fate perks: Black Box, Ghost, Martyr, Bloodthirsty, Stowaway and Burnout.
    [HarmonyPatch]
    internal static class FatePerks
    {
        // ---- Black Box ------------------------------------------------------

        const float BoxEvery = 0.25f;              // search and relight cadence
        /// <summary>
        /// With a 1.5 s period the light is lit while Time.time % 1.5 is below 0.15, so about a
        /// tenth of each cycle, e.g. from 3.0 s to 3.15 s.
        /// </summary>
        const float BlinkOn = 0.15f;               // light is lit for this much of BlinkPeriod
        const float BlinkPeriod = 1.5f;            // whole blink cycle
        const float BoxRange = 3f;
        const float BoxIntensity = 120f;
        /// <summary>
        /// 0.25 × 6 gives 1.5 s, which leaves the game time to spawn a body before one is declared
        /// missing.
        /// </summary>
        const float NoBodyAfter = BoxEvery * 6f;   // how long after a death "NO BODY" is told
        const float BoxRise = 4f;                  // beyond this the line says UP or DOWN

        /// <summary>
        /// Time of the next search; BoxTick skips the search and the HUD update until Time.time
        /// reaches it.
        /// </summary>
        static float _nextBox;
        /// <summary>
        /// Remembers whether the Body HUD line holds text, so it is only blanked once rather than
        /// every search.
        /// </summary>
        static bool _boxShown;
        /// <summary>
        /// Starts true so the first Tick seen after landing also counts as a fresh landing and runs
        /// NewDay.
        /// </summary>
        static bool _wasOrbit = true;

        static readonly Color BoxGreen = new Color(0.15f, 1f, 0.3f);
        /// <summary>
        /// Indexed by the result of Way, so the order must stay ahead, right, left, behind.
        /// </summary>
        static readonly string[] BoxWays = { "AHEAD", "RIGHT", "LEFT", "BEHIND" };

        /// <summary>
        /// One blinking light per body that currently calls; entries are created by Beacon and
        /// destroyed when the body drops out of Calling.
        /// </summary>
        static readonly Dictionary<DeadBodyInfo, Light> Beacons = new Dictionary<DeadBodyInfo, Light>();
        /// <summary>
        /// Rebuilt on every search with the bodies that qualify; BoxLine picks the nearest of
        /// these.
        /// </summary>
        static readonly List<DeadBodyInfo> Calling = new List<DeadBodyInfo>();
        /// <summary>
        /// Scratch list so Beacons is not modified while it is being enumerated.
        /// </summary>
        static readonly List<DeadBodyInfo> Gone = new List<DeadBodyInfo>();
        /// <summary>
        /// Keyed by playerClientId; filled by the KillPlayer patches before the death state flips,
        /// and read by Inside when the body has not been carried.
        /// </summary>
        static readonly Dictionary<int, bool> DiedInside = new Dictionary<int, bool>();
        // Bodies that have been picked up.
        static readonly HashSet<DeadBodyInfo> Moved = new HashSet<DeadBodyInfo>();
        /// <summary>
        /// When each player was first seen dead by NoBody; removed as soon as they are alive again.
        /// </summary>
        static readonly Dictionary<int, float> DiedAt = new Dictionary<int, float>();
        /// <summary>
        /// Deaths already judged by NoBody, so the NO BODY lane appears at most once per death.
        /// </summary>
        static readonly HashSet<int> NoBodyTold = new HashSet<int>();
        /// <summary>
        /// Keyed by the packed combination built in BoxFormat; the stored name is checked on lookup
        /// so a slot taken by a different player rebuilds the text.
        /// </summary>
        static readonly Dictionary<int, KeyValuePair<string, string>> BoxFormats =
            new Dictionary<int, KeyValuePair<string, string>>();

        // ---- Ghost ----------------------------------------------------------

        const int GhostUses = 3;
        /// <summary>
        /// Passed to the ability as its wait between uses.
        /// </summary>
        const float GhostGap = 5f;
        const float GhostReach = 30f;              // how far the monster may be from the warned player
        /// <summary>
        /// Reach of the fallback scan in GhostAim when neither a spectated nor an aimed monster is
        /// found.
        /// </summary>
        const float GhostRay = 40f;
        const float GhostSeconds = 4f;             // how long the message stays on screen

        /// <summary>
        /// Indexed by Way like BoxWays; each entry becomes one cached format in ShowGhost.
        /// </summary>
        static readonly string[] GhostWays = { "AHEAD", "RIGHT", "LEFT", "BEHIND YOU" };

        /// <summary>
        /// This client's warnings spent today, counted in ShowGhost when an approved skill names
        /// this client as its sender; the host keeps its own count in HostGhostUses.
        /// </summary>
        static int _ghostUsed;

        // The warning on the glass of the player being warned.
        static PlayerControllerB _ghostTarget;
        /// <summary>
        /// Together with _ghostTarget and _ghostUntil this is the one active warning; GhostTick
        /// clears all of it once the time runs out or either side dies.
        /// </summary>
        static EnemyAI _ghostMonster;
        /// <summary>
        /// Four formats, one per direction, with {0} left for the distance; chosen in GhostTick by
        /// Way.
        /// </summary>
        static string[] _ghostFormat;
        static float _ghostUntil;
        /// <summary>
        /// Whether the Ghost HUD line and arrow are currently showing; a warning can be active but
        /// hidden when this client is not watching the target.
        /// </summary>
        static bool _ghostShown;

        // SpectateEnemies' API, reached by name so this keeps working whether or not it is fitted.
        static MethodInfo _spectated;
        /// <summary>
        /// Set on the first call so the type lookup by name is done only once, even when it finds
        /// nothing.
        /// </summary>
        static bool _spectateLooked;

        // The edge arrow.
        static Canvas _canvas;
        static RectTransform _arrow;
        static RectTransform _chevron;
        static CanvasGroup _arrowGroup;

        /// <summary>
        /// Keyed by upper-cased monster name, so each kind of monster builds its four strings once.
        /// </summary>
        static readonly Dictionary<string, string[]> GhostFormats = new Dictionary<string, string[]>();
        /// <summary>
        /// Host side, keyed by record id: approved warnings today, cleared on each new landing.
        /// </summary>
        static readonly Dictionary<string, int> HostGhostUses = new Dictionary<string, int>();
        /// <summary>
        /// Host side, keyed by record id: Time.time of the last approved warning.
        /// </summary>
        static readonly Dictionary<string, float> HostGhostAt = new Dictionary<string, float>();

        // ---- Martyr ---------------------------------------------------------

        const float MartyrRadius = 12f;            // how far the bomb reaches, from where they fall
        /// <summary>
        /// Stun length passed to StunGrenadeItem.StunExplosion in ShowMartyr, next to MartyrFlash.
        /// </summary>
        const float MartyrStun = 4f;
        const float MartyrFlash = 0.4f;

        /// <summary>
        /// MartyrTick runs its cleanup at most every 0.5 s.
        /// </summary>
        static float _nextMartyr;
        /// <summary>
        /// Host side: slots whose body already fired Martyr for the current death, so a second
        /// spawned body does not fire it again.
        /// </summary>
        static readonly HashSet<int> MartyrDone = new HashSet<int>();
        static readonly List<int> MartyrGone = new List<int>();

        // ---- Stowaway -------------------------------------------------------

        const string StowawayChip = "stowaway";
        /// <summary>
        /// An id is added by ShipLeft and removed by HostStowaway, so one offer allows exactly one
        /// accepted use.
        /// </summary>
        static readonly HashSet<string> StowawayOffered = new HashSet<string>(); // host: offered the ride at lift-off
        /// <summary>
        /// Set on this client when the host's offer arrives; LiftOff consumes it whether or not the
        /// ride is taken.
        /// </summary>
        static bool _stowawayPending;
        /// <summary>
        /// Whether the reticle chip is currently set, so RemoveChip is called only once after it
        /// stops showing.
        /// </summary>
        static bool _stowawayChip;
        static float _nextStowaway;

        // ---- Burnout --------------------------------------------------------

        const float BurnoutWait = 0.6f;            // multiplies the cooldown
        /// <summary>
        /// Example: a 20 s cooldown becomes 12 s when Burns holds.
        /// </summary>
        const int BurnoutCost = 10;                // hp
        const int BurnoutFloor = 15;               // below this it will not spend

        /// <summary>
        /// Writes the game's private limpMultiplier field directly, used by ShowFeast to clear the
        /// limp.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerControllerB, float> Limp =
            AccessTools.FieldRefAccess<PlayerControllerB, float>("limpMultiplier");

        // ---- Tick -----------------------------------------------------------

        internal static void Tick()
        {
            // Does nothing until the round object exists, e.g. in the menus.
            var round = StartOfRound.Instance;
            if (round == null) return;

            // A fresh landing
            if (_wasOrbit && !round.inShipPhase) NewDay();
            // Updated after the check so NewDay runs once per transition from orbit to the moon,
            // not every frame on the moon.
            _wasOrbit = round.inShipPhase;

            // Client.Local can be null; each tick below handles that on its own.
            var local = Client.Local;
            BoxTick(round, local);
            GhostTick(local);
            StowawayTick(round, local);
            // Only the host tracks Martyr deaths, so only the host needs to forget them.
            if (Host.IsHost) MartyrTick();
        }

        // Resets everything kept per landing
        static void NewDay()
        {
            // Both the client count and the host counts reset, so each landing starts with three
            // warnings.
            _ghostUsed = 0;
            HostGhostUses.Clear();
            HostGhostAt.Clear();
            ClearGhost();

            // The lights are destroyed before the dictionary is cleared; clearing alone would
            // leave them in the scene.
            foreach (var kv in Beacons)
                if (kv.Value != null) Object.Destroy(kv.Value.gameObject);
            Beacons.Clear();
            Calling.Clear();
            Moved.Clear();
            DiedInside.Clear();
            DiedAt.Clear();
            NoBodyTold.Clear();
            MartyrDone.Clear();
            StowawayOffered.Clear();
            // An offer left over from the last lift-off must not carry into the next day.
            _stowawayPending = false;
        }

        /// <summary>
        /// Registers the Ghost ability with its hold, charges and wait, GhostAim to pick a target
        /// and HostGhost to judge asks. It also wires each Skill kind to its Show handler and the
        /// Stowaway report to HostStowaway.
        /// </summary>
        static void RegisterAbilities()
        {
            // ChargesLeft reads the client counter, e.g. 3 − 1 used leaves 2; Mathf.Max keeps it
            // from going negative.
            Abilities.Register(new Ability
            {
                Id = "ghost", Node = "guardian_ghost", Letter = "G", Slot = Slot.Dead, Who = Who.Dead,
                Hold = 1f,
                Wait = GhostGap, Charges = GhostUses,
                ChargesLeft = _ => Mathf.Max(0, GhostUses - _ghostUsed),
                Find = GhostAim,
                Host = HostGhost,
            });

            // The ask kind is the chip name plus "_used", matching what Stow sends to the host.
            Abilities.OnAsk(StowawayChip + "_used", HostStowaway, Who.Alive, StowawayChip);
            Abilities.OnSkill("ghost", ShowGhost);
            Abilities.OnSkill("martyr", ShowMartyr);
            Abilities.OnSkill("feast", ShowFeast);
            Abilities.OnSkill(StowawayChip, ShowStowaway);
            Abilities.OnSkill("stowed", ShowStowed);
        }

        // ---- Shared ---------------------------------------------------------

        static PlayerControllerB PlayerAt(int slot)
        {
            // Guards the slot range, so a bad id from a message yields null instead of an
            // exception.
            var round = StartOfRound.Instance;
            if (round == null || slot < 0 || slot >= round.allPlayerScripts.Length) return null;
            return round.allPlayerScripts[slot];
        }

        /// <summary>
        /// Resolves a network object id carried in a Skill or Ask; zero, no network manager, or an
        /// object not spawned all give null.
        /// </summary>
        static NetworkObject Spawned(long id)
        {
            NetworkObject net;
            // The id travels as a long and is cast back to the ulong key used by the spawn
            // manager.
            return id != 0 && NetworkManager.Singleton != null &&
                   NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue((ulong)id, out net)
                ? net : null;
        }

        /// <summary>
        /// Falls back to "SOMETHING" when the monster or its type is missing, so message text is
        /// never built from null.
        /// </summary>
        static string Name(EnemyAI monster)
        {
            return monster != null && monster.enemyType != null
                ? monster.enemyType.enemyName.ToUpperInvariant() : "SOMETHING";
        }

        /// <summary>
        /// "SOMEONE" stands in when there is no player.
        /// </summary>
        static string Upper(PlayerControllerB player)
        {
            return player != null ? player.playerUsername.ToUpperInvariant() : "SOMEONE";
        }

        /// <summary>
        /// Turns the flat angle from the view to a point into an index into BoxWays or GhostWays.
        /// Example: 30° gives 0, AHEAD; 100° gives 1, RIGHT; −100° gives 2, LEFT; 150° or −150°
        /// gives 3, BEHIND.
        /// </summary>
        static int Way(Transform view, Vector3 point)
        {
            float a = Hud.FlatAngle(view, point);
            if (Mathf.Abs(a) <= 45f) return 0;
            if (Mathf.Abs(a) >= 135f) return 3;
            return a > 0 ? 1 : 2;
        }

        // Where they are looking from: the camera, or the body without one.
        static Transform ViewOf(PlayerControllerB player)
        {
            // Prefers the gameplay camera so direction follows where they look rather than where
            // the body faces.
            return player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform;
        }

        // Who the glass is showing, if anyone: a running player or one being spectated.
        static PlayerControllerB Viewer(PlayerControllerB local)
        {
            // A dead local player shows whoever they spectate; a spectated player who is dead or
            // not controlled counts as nobody.
            if (local == null) return null;
            var shown = local.isPlayerDead ? local.spectatedPlayerScript : local;
            return shown != null && shown.isPlayerControlled && !shown.isPlayerDead ? shown : null;
        }

        // ---- Where they died ------------------------------------------------
        //
        // Whether each player died inside is remembered by player id as they die.

        [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
        static void Dying(PlayerControllerB __instance)
        {
            // Only the owner records here, in a prefix, so isInsideFactory is read before the kill
            // changes anything; the RPC patch below covers everyone else.
            if (__instance.IsOwner && !__instance.isPlayerDead)
                DiedInside[(int)__instance.playerClientId] = __instance.isInsideFactory;
        }

        // Anyone else, as the kill reaches them
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), "KillPlayerClientRpc")]
        static void Died(int playerId)
        {
            // PlayerAt checks the id range, and the owner is skipped because Dying already
            // recorded them.
            var p = PlayerAt(playerId);
            if (p != null && !p.IsOwner && !p.isPlayerDead) DiedInside[playerId] = p.isInsideFactory;
        }

        // ---- Black Box ------------------------------------------------------

        static void BoxTick(StartOfRound round, PlayerControllerB local)
        {
            // The blink runs every frame, the search at its own cadence
            bool lit = (Time.time % BlinkPeriod) < BlinkOn;
            // Only lights whose state differs are toggled, so every beacon blinks in step with the
            // shared clock.
            foreach (var kv in Beacons)
                if (kv.Value != null && kv.Value.enabled != lit) kv.Value.enabled = lit;

            // The blink above keeps running between searches; only the work below is throttled.
            if (Time.time < _nextBox) return;
            _nextBox = Time.time + BoxEvery;

            // Cleared even in orbit, so all beacons go out while the ship is in orbit.
            Calling.Clear();

            // No search while in orbit
            if (!round.inShipPhase)
                foreach (var player in round.allPlayerScripts)
                {
                    // NoBody runs for every player, alive or dead, because it also forgets players
                    // who are alive again.
                    if (player == null) continue;
                    NoBody(player, local);

                    // A body calls only while it is active, not deactivated, not in the ship, and
                    // its owner holds the black_box perk.
                    var body = player.deadBody;
                    if (player.isPlayerDead && body != null && !body.deactivated && !body.isInShip &&
                        body.gameObject.activeInHierarchy && Client.Owns(player, "black_box"))
                        Calling.Add(body);
                }

            // Beacons whose body no longer calls go out
            Gone.Clear();
            // A destroyed body shows up as a null key and is removed here too.
            foreach (var kv in Beacons)
                if (kv.Key == null || !Calling.Contains(kv.Key)) Gone.Add(kv.Key);
            foreach (var body in Gone)
            {
                Light light;
                if (Beacons.TryGetValue(body, out light) && light != null) Object.Destroy(light.gameObject);
                Beacons.Remove(body);
            }

            // Beacon is only called for new bodies, so a calling body keeps its existing light.
            foreach (var body in Calling)
                if (!Beacons.ContainsKey(body)) Beacons[body] = Beacon(body);

            // The HUD line updates on the same cadence as the search.
            BoxLine(local);
        }

        /// <summary>
        /// Builds a green point light attached to the body's head part, or to the body itself when
        /// the parts array is too short, and returns it unlit for BoxTick to blink.
        /// </summary>
        static Light Beacon(DeadBodyInfo body)
        {
            // Falls back to the slot id when the body has lost its player reference.
            var player = body.playerScript != null ? body.playerScript : PlayerAt(body.playerObjectId);
            var parts = body.bodyParts;
            Transform head = parts != null && parts.Length > 5 && parts[5] != null ? parts[5].transform : body.transform;

            // Copied from their own helmet light where there is one
            Light template = null;
            // Uses the player's helmet light, else the first of their helmet lights, else none, in
            // which case a bare Light is created.
            if (player != null)
                template = player.helmetLight != null ? player.helmetLight
                         : player.allHelmetLights != null && player.allHelmetLights.Length > 0 ? player.allHelmetLights[0]
                         : null;

            Light light;
            // Instantiating a copy brings over the template's settings; the values set below then
            // override the ones that matter.
            if (template != null) light = Object.Instantiate(template, head);
            else
            {
                light = new GameObject("Black Box").AddComponent<Light>();
                light.transform.SetParent(head, false);
            }

            // Any lights under the copy are removed, so only this one blinks
            foreach (var extra in light.GetComponentsInChildren<Light>(true))
                if (extra != light) Object.Destroy(extra.gameObject);

            light.gameObject.name = "Black Box";
            // Activated because the copied helmet light may have been inactive.
            light.gameObject.SetActive(true);
            light.transform.localPosition = Vector3.zero;
            light.transform.localRotation = Quaternion.identity;
            light.type = LightType.Point;

            light.color = BoxGreen;
            light.range = BoxRange;
            light.intensity = BoxIntensity;
            light.shadows = LightShadows.None;
            // Starts unlit; the blink in BoxTick turns it on at the next lit phase.
            light.enabled = false;

            Plugin.Log.LogInfo("FatePerks: Black Box lit on " + (player?.playerUsername ?? "a body") + "'s body" +
                (template == null ? " (no helmet light to copy)" : ""));
            return light;
        }

        // A fixed point on each body, so the distance and the direction agree.
        static Vector3 Spot(DeadBodyInfo body)
        {
            // Uses the same part as Beacon, so the distance shown matches where the light blinks.
            var parts = body.bodyParts;
            return parts != null && parts.Length > 5 && parts[5] != null ? parts[5].transform.position
                : body.transform.position;
        }

        static bool Inside(DeadBodyInfo body, PlayerControllerB viewer)
        {
            // Decides whether the body counts as inside the factory for the viewer's HUD line.
            var held = body.grabBodyObject;

            // Picked up, the carrier says where it is; once moved, the body's own flag does.
            if (held != null && held.isHeld && held.playerHeldBy != null) { Moved.Add(body); return held.playerHeldBy.isInsideFactory; }
            // Once a body has been carried its death-time record is stale, so after being dropped
            // its item flag is used from then on.
            if (held != null && Moved.Contains(body)) return held.isInFactory;

            bool inside;
            // With no record the viewer's own state is returned, which makes the body count as on
            // the viewer's side.
            return DiedInside.TryGetValue(body.playerObjectId, out inside) ? inside : viewer.isInsideFactory;
        }

        static void BoxLine(PlayerControllerB local)
        {
            // Picks the calling body nearest to whoever is on screen, skipping that player's own
            // body, and writes the Body HUD line or blanks it.
            var viewer = Viewer(local);
            DeadBodyInfo pick = null;
            float best = float.MaxValue;
            int others = 0;
            if (viewer != null)
                foreach (var body in Calling)
                {
                    if (body.playerScript == viewer) continue;
                    // Counts every other calling body, so the line can say how many more there are
                    // beyond the nearest one.
                    others++;
                    float d = Vector3.Distance(viewer.transform.position, Spot(body));
                    if (d < best) { best = d; pick = body; }
                }

            if (pick == null)
            {
                // With no viewer or no other body the line is blanked, only if it was showing.
                if (_boxShown) Hud.SetLine(HudLine.Body, "");
                _boxShown = false;
                return;
            }

            var at = Spot(pick);
            bool inside = Inside(pick, viewer);

            // 0 when viewer and body are on the same side, 1 when the body is inside and the
            // viewer outside, 2 the reverse. Direction and height only make sense on the same
            // side.
            int side = viewer.isInsideFactory == inside ? 0 : inside ? 1 : 2;
            int way = side == 0 ? Way(ViewOf(viewer), at) : 0;

            float rise = at.y - viewer.transform.position.y;
            // Example: a body 5 m above gives UP and 5 m below gives DOWN; within 4 m either way
            // nothing is added.
            int vertical = side != 0 ? 0 : rise > BoxRise ? 1 : rise < -BoxRise ? 2 : 0;

            var who = PlayerAt(pick.playerObjectId);
            // The nearest distance is passed alongside the cached text, which leaves {0} unfilled
            // for the metres.
            Hud.SetLine(HudLine.Body, BoxFormat(pick.playerObjectId, who, pick.causeOfDeath, side, way, vertical,
                Mathf.Min(others - 1, 9)), best, Ui.Main);
            _boxShown = true;
        }

        // The string is built once per combination and cached.
        static string BoxFormat(int slot, PlayerControllerB owner, CauseOfDeath cause, int side, int way, int vertical, int more)
        {
            string name = owner != null ? owner.playerUsername : "";
            // Packs all parts into one int. Example: slot 2, cause 5, side 0, way 1, vertical 0
            // and more 0 gives ((((133·3)·4+1)·3)·10) = 47910. Causes are masked to six bits.
            int key = ((((slot * 64 + ((int)cause & 63)) * 3 + side) * 4 + way) * 3 + vertical) * 10 + more;
            KeyValuePair<string, string> hit;
            if (BoxFormats.TryGetValue(key, out hit) && hit.Key == name) return hit.Value;

            // Braces in the name become brackets so a name cannot add a {n} placeholder to a
            // format string.
            string head = "BODY  ·  " + name.ToUpperInvariant().Replace("{", "(").Replace("}", ")") + " (" + cause.ToString().ToUpperInvariant() + ")";
            // The other side of the factory wall shows only INSIDE or OUTSIDE, with no distance or
            // direction.
            string where = side == 2 ? "OUTSIDE"
                : side == 1 ? "INSIDE"
                : "{0} m  ·  " + BoxWays[way] + (vertical == 1 ? "  ·  UP" : vertical == 2 ? "  ·  DOWN" : "");
            string text = head + "  ·  " + where + (more > 0 ? string.Format("  ·  +{0}", more) : "");
            BoxFormats[key] = new KeyValuePair<string, string>(name, text);
            return text;
        }

        // ---- No body --------------------------------------------------------

        static void NoBody(PlayerControllerB player, PlayerControllerB local)
        {
            // Keyed by playerClientId, the same id used for the death time and told flag.
            int id = (int)player.playerClientId;

            if (!player.isPlayerDead) { DiedAt.Remove(id); NoBodyTold.Remove(id); return; }

            float t;
            // The first search that sees them dead stamps the time; later searches read it back.
            if (!DiedAt.TryGetValue(id, out t)) DiedAt[id] = t = Time.time;
            // Add runs before the body check, so each death is judged just once, at the first
            // search at least 1.5 s after it, and is not rechecked later.
            if (Time.time - t < NoBodyAfter || !NoBodyTold.Add(id)) return;

            // They have a body, or no Black Box
            if (player.deadBody != null || !Client.Owns(player, "black_box")) return;

            // Only told to living players other than them
            if (local == null || local == player || local.isPlayerDead) return;

            HudLane.Lane("BLACK BOX  ·  " + Upper(player), "NO BODY", Ui.Warn);
        }

        // ---- Ghost: the warning ---------------------------------------------

        // The monster being spectated through SpectateEnemies, where it is fitted. Looked up once.
        static EnemyAI SpectatedMonster()
        {
            // Looks up the SpectateEnemies API type and its CurrentEnemySpectating method by name
            // through AccessTools.
            if (!_spectateLooked)
            {
                _spectateLooked = true;
                var type = AccessTools.TypeByName("SpectateEnemy.SpectateEnemiesAPI");
                _spectated = type != null ? AccessTools.Method(type, "CurrentEnemySpectating") : null;
            }
            if (_spectated == null) return null;
            try
            {
                // The call returns the spectated object; the monster script is looked for above it
                // and then below it.
                var go = _spectated.Invoke(null, null) as GameObject;
                return go != null ? go.GetComponentInParent<EnemyAI>() ?? go.GetComponentInChildren<EnemyAI>() : null;
            }
            catch { return null; }
        }

        static Use GhostAim(Aim aim)
        {
            // Builds the Ghost Use for the player being watched, or null when there is no warnable
            // player or monster.
            var watched = aim.Watched;
            if (watched == null || watched.isPlayerDead || !watched.isPlayerControlled) return null;

            // The spectated monster first, then the aimed one, then a scan
            var monster = SpectatedMonster();
            // The aimed monster comes from the Aim; the scan uses GhostRay from the player's view.
            if (monster == null) monster = aim.Monster;
            if (monster == null && aim.View != null) monster = Abilities.Scan(aim.Player, aim.View, GhostRay, -1).Monster;
            // The monster must still be alive and networked, because only its network id travels
            // to the host.
            if (monster == null || monster.isEnemyDead || monster.NetworkObject == null) return null;

            string name = Upper(watched);
            // A blocked Use still names the monster, so the label can say why it can't be used.
            if (_ghostUsed >= GhostUses)
                return new Use { Thing = monster, Blocked = true, Label = "GHOST: NO WARNINGS LEFT TODAY" };
            if (Vector3.Distance(monster.transform.position, watched.transform.position) > GhostReach)
                return new Use { Thing = monster, Blocked = true, Label = "GHOST: THE " + Name(monster) + " IS TOO FAR FROM " + name };

            // Target is the warned player's slot and Id the monster's network id; HostGhost
            // resolves both again on the host.
            return new Use
            {
                Thing = monster, Target = (int)watched.playerClientId,
                Id = (long)monster.NetworkObjectId, Label = "WARNING " + name + " ABOUT THE " + Name(monster),
            };
        }

        // ---- The host's judgement -------------------------------------------

        static string HostGhost(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            // Warnings are refused in orbit.
            if (StartOfRound.Instance.inShipPhase) return "ONLY ON THE MOON";

            var target = PlayerAt(ask.Target);
            // Refuses a target that is missing, the asker, uncontrolled or dead.
            if (target == null || target == by || !target.isPlayerControlled || target.isPlayerDead)
                return "NOBODY TO WARN";
            int used;
            // A missing entry leaves used at zero, so the first warning of the day passes.
            HostGhostUses.TryGetValue(record.Id, out used);
            if (used >= GhostUses) return "NO WARNINGS LEFT TODAY";

            float at;
            // A second warning from the same player within 4 s of the last is
            // refused.
            if (HostGhostAt.TryGetValue(record.Id, out at) && Time.time - at < 4f) return "NOT READY";

            // The monster is found again from the client's id, so a monster that despawned or died
            // since aiming is refused.
            var net = Spawned(ask.Id);
            var monster = net != null ? net.GetComponentInChildren<EnemyAI>() : null;
            if (monster == null || monster.isEnemyDead) return "NOTHING THERE";

            // Some allowance over the client's own check
            if (Vector3.Distance(monster.transform.position, target.transform.position) > GhostReach + 3f)
                return "TOO FAR FROM THEM";

            // Counted only after every check passes, so a refused ask costs nothing.
            HostGhostUses[record.Id] = used + 1;
            HostGhostAt[record.Id] = Time.time;
            Plugin.Log.LogInfo("FatePerks: " + by.playerUsername + "'s ghost warned " + target.playerUsername +
                " about the " + monster.enemyType?.enemyName + ", " + (GhostUses - used - 1) + " left today");

            // The approval carries the warned slot, the sender's slot and the monster id, which
            // ShowGhost reads.
            Abilities.Approve(record, new Skill { Kind = "ghost", Target = ask.Target, By = (int)by.playerClientId, Id = ask.Id });
            return null;
        }

        // ---- Ghost: showing it ----------------------------------------------

        static void ShowGhost(Skill skill)
        {
            var local = Client.Local;
            if (local == null) return;
            // The sender's own client counts the use here, whether or not it ends up showing the
            // warning.
            if (skill.By == (int)local.playerClientId) _ghostUsed++;

            var target = PlayerAt(skill.Target);
            var net = Spawned(skill.Id);
            var monster = net != null ? net.GetComponentInChildren<EnemyAI>() : null;
            // If either end can't be found here, nothing is shown.
            if (target == null || monster == null) return;

            // A warning on screen is only replaced by one for the player being watched
            if (_ghostShown && target != _ghostTarget && !Watching(local, target)) return;

            // These three fields replace any earlier warning as a whole, restarting the
            // four-second timer.
            _ghostTarget = target;
            _ghostMonster = monster;
            _ghostUntil = Time.time + GhostSeconds;

            string name = Name(monster);
            // TryGetValue sets _ghostFormat when cached; otherwise the four formats are built and
            // stored under the name.
            if (!GhostFormats.TryGetValue(name, out _ghostFormat))
            {
                string safe = name.Replace("{", "(").Replace("}", ")");
                _ghostFormat = new string[GhostWays.Length];
                for (int w = 0; w < GhostWays.Length; w++)
                    _ghostFormat[w] = "GHOST  ·  " + safe + "  ·  {0} m  ·  " + GhostWays[w];
                GhostFormats[name] = _ghostFormat;
            }

            // The notify sound plays only on the screen that shows the warned player.
            if (Watching(local, target)) Sfx.Play(Cue.Notify, 0.8f, 0.7f);
        }

        // Your own eyes while alive, or the camera of somebody you are spectating
        static bool Watching(PlayerControllerB local, PlayerControllerB target)
        {
            // Alive, you watch only yourself; dead, only the player you spectate.
            return local == target ? !local.isPlayerDead
                : local.isPlayerDead && local.spectatedPlayerScript == target;
        }

        // The spectator card's Ghost line for the player being watched: the warning running for them,
        // else how many warnings this client has left today. Empty without the perk.
        internal static string GhostLine(PlayerControllerB local, PlayerControllerB watched, out Color colour)
        {
            colour = Ui.InkSoft;
            // Empty when this client lacks the guardian_ghost perk.
            if (local == null || watched == null || !Client.Owns(local, "guardian_ghost")) return "";
            // A running warning for the watched player takes priority over the count of warnings
            // left.
            if (_ghostTarget == watched && _ghostMonster != null && Time.time < _ghostUntil)
            {
                colour = Ui.Warn;
                return "GHOST  ·  " + Upper(watched) + " WARNED ABOUT THE " + Name(_ghostMonster);
            }
            // Example: 2 warnings used gives "1 WARNING LEFT"; at zero the line changes to the
            // soft-coloured none-left text.
            int left = Mathf.Max(0, GhostUses - _ghostUsed);
            if (left == 0) return "GHOST  ·  NO WARNINGS LEFT TODAY";
            colour = Ui.Main;
            return "GHOST  ·  " + left + (left == 1 ? " WARNING" : " WARNINGS") + " LEFT  ·  AIM AT A MONSTER NEAR " + Upper(watched);
        }

        static void ClearGhost()
        {
            // Drops the warning entirely; GhostTick will then do nothing until a new one arrives.
            _ghostTarget = null;
            _ghostMonster = null;
            if (_ghostShown) Hud.SetLine(HudLine.Ghost, "");
            _ghostShown = false;
            // The arrow is only faded; the canvas is kept for the next warning.
            if (_arrowGroup != null) _arrowGroup.alpha = 0f;
        }

        static void GhostTick(PlayerControllerB local)
        {
            // Nothing active: clears a leftover display once, then returns early.
            if (_ghostMonster == null && _ghostTarget == null)
            {
                if (_ghostShown) ClearGhost();
                return;
            }
            // Expired, or either side is dead or gone, ends the warning rather than just hiding
            // it.
            if (Time.time >= _ghostUntil || _ghostMonster == null || _ghostMonster.isEnemyDead ||
                _ghostTarget == null || _ghostTarget.isPlayerDead)
            {
                ClearGhost();
                return;
            }

            // Hidden while not watching the warned player
            if (local == null || !Watching(local, _ghostTarget))
            {
                // Only hides the display and keeps the warning, so switching back to the warned
                // player shows it again before it expires.
                if (_ghostShown) Hud.SetLine(HudLine.Ghost, "");
                _ghostShown = false;
                if (_arrowGroup != null) _arrowGroup.alpha = 0f;
                return;
            }

            // Direction is measured from the warned player's view, not the local camera, so
            // spectators see it as the target would.
            var view = ViewOf(_ghostTarget);
            var point = _ghostMonster.transform.position;
            // The format for the current direction gets the live distance from the warned player
            // to the monster.
            Hud.SetLine(HudLine.Ghost, _ghostFormat[Way(view, point)],
                Vector3.Distance(_ghostTarget.transform.position, point), Ui.Warn);
            _ghostShown = true;

            Arrow(local, Hud.FlatAngle(view, point));
        }

        // A chevron on the edge of the screen pointing where the monster is.
        static void Arrow(PlayerControllerB local, float angle)
        {
            // The canvas is built lazily on the first arrow.
            if (_canvas == null) BuildArrow();

            // Hidden in the terminal; otherwise shown with the HUD, or for a dead spectator while
            // the game's HUD container is active.
            bool show = !local.inTerminalMenu && (Hud.HudShown || (local.isPlayerDead &&
                HUDManager.Instance != null && (HUDManager.Instance.HUDContainer == null || HUDManager.Instance.HUDContainer.activeInHierarchy)));
            if (_canvas.enabled != show) _canvas.enabled = show;

            const float frame = 0.44f;     // fraction of a screen to each side
            var size = ((RectTransform)_canvas.transform).rect.size;
            // Places the chevron round an ellipse. Example: 90° puts it 0.44 of the width right of
            // centre; 180° aims at 0.4 of the height below centre, which on a 1080-high canvas is
            // −432, clamped to −350.
            float radians = angle * Mathf.Deg2Rad;
            float w = Mathf.Sin(radians) * frame * size.x;
            float h = Mathf.Cos(radians) * 0.4f * size.y;
            // Kept clear of the bottom of the screen
            _arrow.anchoredPosition = new Vector2(w, Mathf.Max(h, -size.y * 0.5f + 190f));
            // Rotated by the negative angle so the chevron points the way the monster lies.
            _chevron.localRotation = Quaternion.Euler(0f, 0f, -angle);

            _arrowGroup.alpha = 1f;
        }

        static void BuildArrow()
        {
            // Creates the arrow once: a dark 36-pixel box with corners and a 20-pixel chevron,
            // parented to a canvas made by Hud.NewCanvas.
            _canvas = Hud.NewCanvas("BrariDex Fate", 71);
            _arrow = Ui.Empty(_canvas.transform, "Ghost Arrow");
            _arrow.anchorMin = _arrow.anchorMax = new Vector2(0.5f, 0.5f);
            _arrow.sizeDelta = new Vector2(36f, 36f);
            _arrowGroup = _arrow.gameObject.AddComponent<CanvasGroup>();
            // The arrow never takes clicks or focus.
            _arrowGroup.blocksRaycasts = _arrowGroup.interactable = false;

            Ui.Stretch(Ui.Panel(_arrow, "Back", new Color(0f, 0f, 0f, 0.55f)).rectTransform);
            Hud.Corners(_arrow, 10f, 2f, Ui.Warn, null);

            _chevron = Ui.Empty(_arrow, "Chevron");
            _chevron.anchorMin = _chevron.anchorMax = new Vector2(0.5f, 0.5f);
            _chevron.sizeDelta = new Vector2(20f, 20f);
            Hud.Chevron(_chevron, 3f, 13f, Ui.Warn);

            // Starts hidden; Arrow makes it visible.
            _arrowGroup.alpha = 0f;
        }

        // ---- Martyr ---------------------------------------------------------

        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), "SpawnDeadBody")]
        static void BodySpawned(PlayerControllerB deadPlayerController, Transform overridePosition)
        {
            // Host-only; a body spawned at an override position, or any body in orbit, does not
            // fire Martyr.
            var round = StartOfRound.Instance;
            // Only bodies spawned where the player fell
            if (!Host.IsHost || deadPlayerController == null || overridePosition != null ||
                round == null || round.inShipPhase) return;

            int slot = (int)deadPlayerController.playerClientId;
            // Add fails when this slot's current death already fired, so only the first qualifying
            // body spawn counts.
            if (!MartyrDone.Add(slot)) return;

            var record = Host.Find(Host.IdOf(deadPlayerController));
            // The perk is read from the host's record for the player, not from the client.
            if (record == null || !record.Has("martyr")) return;

            // The blast centre is half a metre above where the body spawned.
            Vector3 spot = deadPlayerController.thisPlayerBody.position + Vector3.up * 0.5f;
            // The host counts the monsters for the message; the stun itself runs on each client in
            // ShowMartyr.
            int count = Stunnable(spot);

            Plugin.Log.LogInfo("FatePerks: " + deadPlayerController.playerUsername + "'s Martyr stuns " + count + " monster(s)");
            Net.SkillToAll(new Skill { Kind = "martyr", Target = slot, By = slot, A = spot, X = count });
        }

        // Monster colliders are on layer 19
        static int Stunnable(Vector3 spot)
        {
            // Each monster is added once, even if several of its colliders fall in the sphere.
            var found = new HashSet<EnemyAI>();
            Vector3 feet = spot + Vector3.up * 0.5f;
            foreach (var hit in Physics.OverlapSphere(spot, MartyrRadius, 1 << 19))
            {
                var detect = hit.GetComponent<EnemyAICollisionDetect>();
                var monster = detect != null ? detect.mainScript : null;
                if (monster == null || monster.isEnemyDead || monster.enemyType == null ||
                    !monster.enemyType.canBeStunned || !found.Add(monster)) continue;

                // Counted when it can see the spot, or is close with nothing solid in between
                Vector3 them = monster.transform.position + Vector3.up * 0.5f;
                // A monster that can see the spot, or is under 11 m with no layer-8 hit between,
                // stays counted; any other is taken out again.
                if (monster.CheckLineOfSightForPosition(feet, 120f, 23, 7f) ||
                    (!Physics.Linecast(feet, them, 1 << 8) && Vector3.Distance(spot, them) < 11f))
                    continue;

                found.Remove(monster);
            }
            return found.Count;
        }

        static void ShowMartyr(Skill skill)
        {
            // Every client that receives the skill plays the stun explosion at the spot sent by
            // the host.
            StunGrenadeItem.StunExplosion(skill.A, false, MartyrFlash, MartyrStun, 2f, false, null, null, 0f);

            var local = Client.Local;
            var martyr = PlayerAt(skill.Target);
            // The count travels in a float field, so it is rounded back.
            int hit = Mathf.RoundToInt(skill.X);
            // Only other living players are told, and only when something was stunned.
            if (local == null || martyr == null || local == martyr || local.isPlayerDead || hit <= 0) return;

            HudLane.Lane(Upper(martyr) + "'S LAST STAND",
                hit + " MONSTER" + (hit == 1 ? "" : "S") + " STUNNED", Ui.Warn);
        }

        /// <summary>
        /// Host-side cleanup of MartyrDone every 0.5 s; skipped when nothing is stored.
        /// </summary>
        static void MartyrTick()
        {
            if (MartyrDone.Count == 0 || Time.time < _nextMartyr) return;
            _nextMartyr = Time.time + 0.5f;

            // Forget players who are no longer dead, so a later death counts again
            MartyrGone.Clear();
            foreach (var slot in MartyrDone)
            {
                var martyr = PlayerAt(slot);
                // A missing player or one alive again is forgotten, so their next death fires
                // Martyr again.
                if (martyr == null || !martyr.isPlayerDead) MartyrGone.Add(slot);
            }
            // Removal happens after the loop so the set is not changed while enumerated.
            foreach (var slot in MartyrGone) MartyrDone.Remove(slot);
        }

        // ---- Bloodthirsty ---------------------------------------------------

        internal static void Killed(PlayerControllerB killer)
        {
            // Host only; a killer who is dead or not controlled gets nothing.
            if (!Host.IsHost || killer == null || killer.isPlayerDead || !killer.isPlayerControlled) return;
            var record = Host.Find(Host.IdOf(killer));
            if (record == null || !record.Has("bloodthirsty")) return;

            int slot = (int)killer.playerClientId;
            // The feast is sent only to the killer's client, which heals itself in ShowFeast.
            Net.SkillTo(new[] { killer.actualClientId }, new Skill { Kind = "feast", Target = slot, By = slot });
        }

        static void ShowFeast(Skill skill)
        {
            var local = Client.Local;
            // Applies only on the client the skill names, and only while alive.
            if (local == null || local.isPlayerDead || skill.Target != (int)local.playerClientId) return;

            // To full health, clearing the limp and the bleeding
            int full = Health.Max(local);
            // Health is only raised, never lowered, to the maximum from Health.Max.
            if (local.health < full) local.health = full;

            // MakeCriticallyInjured(false) is called only when either state is set.
            if (local.criticallyInjured || local.bleedingHeavily)
                local.MakeCriticallyInjured(false);

            Limp(local) = 0f;
            // The HUD is refreshed because health was changed directly.
            if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(local.health, false);

            HudLane.Status("FEAST", Ui.Warn, 2f, false, Cue.Tip);

            HudLane.Glow(Ui.Warn, 0.15f, 0.2f);
        }

        // Bloodthirsty players do not regenerate: the timer is held before LateUpdate counts it down.
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        static void NoRegen(PlayerControllerB __instance)
        {
            // Prefix, so the timer is reset just before LateUpdate would count it down; for the
            // owner only.
            if (__instance.IsOwner && __instance.isPlayerControlled && !__instance.isPlayerDead &&
                Client.Owns(__instance, "bloodthirsty"))
                __instance.healthRegenerateTimer = 1f;
        }

        // ---- Burnout --------------------------------------------------------

        static bool Burns(PlayerRecord record, Ability ability)
        {
            // Burnout applies only to abilities whose node is listed in Host.CooldownSkills, and
            // only when the record holds the burnout perk.
            return record != null && ability != null && ability.Node != null &&
                System.Array.IndexOf(Host.CooldownSkills, ability.Node) >= 0 && record.Has("burnout");
        }

        internal static float WaitFactor(PlayerRecord record, Ability ability)
        {
            // Either 0.6 or 1; the caller multiplies the cooldown by it.
            return Burns(record, ability) ? BurnoutWait : 1f;
        }

        internal static bool TooHurt(Ability ability, PlayerControllerB player)
        {
            // Example: at 14 hp a Burnout player can't use a cooldown skill; at 15 hp they can and
            // drop to 5.
            return player != null && !player.isPlayerDead && player.health < BurnoutFloor && Burns(Client.Me, ability);
        }

        internal static void Burn(Ability ability)
        {
            var local = Client.Local;
            if (local == null || local.isPlayerDead || !Burns(Client.Me, ability)) return;

            // Mathf.Max keeps the cost from killing: at 8 hp the player goes to 1.
            local.health = Mathf.Max(1, local.health - BurnoutCost);
            // The same cost and the new health are sent to the server so other clients see the
            // damage.
            local.DamagePlayerServerRpc(BurnoutCost, local.health);
            if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(local.health, false);

            HudLane.Status("BURNOUT  -" + BurnoutCost, Ui.Warn, 2f);
        }

        // ---- Stowaway: the host ---------------------------------------------

        static string HostStowaway(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            // Allowed once per quota; the flag lives on the host record and is saved.
            if (record.StowawayUsed) return "USED THIS QUOTA";
            // Remove both checks the offer and consumes it, so a repeat ask is refused as not
            // leaving.
            if (!StowawayOffered.Remove(record.Id)) return "THE SHIP ISN'T LEAVING";

            record.StowawayUsed = true;
            Plugin.Log.LogInfo("FatePerks: " + by.playerUsername + " stowed away, Stowaway used for this quota");
            // All clients mark the stowaway as aboard in ShowStowed.
            Net.SkillToAll(new Skill { Kind = "stowed", Target = (int)by.playerClientId, By = (int)by.playerClientId });
            // Saved and broadcast so the used flag persists and clients stop showing the chip.
            Host.Save(false);
            Host.Broadcast();
            return null;
        }

        // ---- Stowaway: at lift-off ------------------------------------------

        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
        static void ShipLeft(StartOfRound __instance)
        {
            // Offers are made only on the server as the ship leaves.
            if (!__instance.IsServer) return;

            foreach (var player in __instance.allPlayerScripts)
            {
                // Only living, controlled players are considered; being outside the ship is
                // checked later by each client in LiftOff.
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                var record = Host.Find(Host.IdOf(player));
                if (record == null || !record.Has(StowawayChip) || record.StowawayUsed) continue;

                // Remembered so HostStowaway can tell a real ride from an unasked one.
                StowawayOffered.Add(record.Id);
                // The offer goes only to that player's client.
                Net.SkillTo(new[] { player.actualClientId }, new Skill
                {
                    Kind = StowawayChip, Target = (int)player.playerClientId, By = (int)player.playerClientId,
                });
            }
        }

        static void ShowStowaway(Skill skill)
        {
            var local = Client.Local;
            // Only the named client arms the ride; LiftOff takes it when the elevator runs.
            if (local != null && skill.Target == (int)local.playerClientId) _stowawayPending = true;
        }

        // Takes the offered ride as the lift is fully running, for living players left outside the ship.
        [HarmonyPrefix, HarmonyPatch(typeof(ElevatorAnimationEvents), "ElevatorFullyRunning")]
        static void LiftOff()
        {
            // The pending flag is cleared up front, so a refused ride is not retried.
            if (!_stowawayPending) return;
            _stowawayPending = false;

            var local = Client.Local;
            // Players already in the elevator, dead or not controlled take no ride.
            if (local == null || local.isPlayerDead || !local.isPlayerControlled || local.isInElevator) return;

            // Not while held by a monster or in a special animation
            if (local.inAnimationWithEnemy != null || local.inSpecialInteractAnimation)
            {
                Plugin.Log.LogInfo("FatePerks: Stowaway: held at lift-off, so left behind");
                return;
            }

            // Only one save a day
            if (Perks.SavedToday)
            {
                Plugin.Log.LogInfo("FatePerks: Stowaway: today's death save is already spent, so left behind");
                return;
            }
            // The day's death save is spent before the ride is attempted, so a failed Stow still
            // uses it.
            Perks.Saved();

            // A failure is logged and swallowed rather than thrown out of the animation event.
            try { Stow(local); }
            catch (System.Exception e) { Plugin.Log.LogWarning("FatePerks: Stowaway failed: " + e); }
        }

        // ---- Stowaway: putting them back ------------------------------------

        static void Stow(PlayerControllerB local)
        {
            // Puts the local player aboard: items dropped, ship reverb and lighting, ship flags
            // set, then a teleport to the ship.
            var round = StartOfRound.Instance;
            int slot = (int)local.playerClientId;

            // Held items are dropped where they stand
            local.DropAllHeldItemsAndSync(local.transform.position, local.localItemHolder.position,
                local.localItemHolder.eulerAngles, local.playerEye.transform.position, local.playerEye.transform.eulerAngles);

            // The reverb preset at index 3 is applied when the array is long enough.
            var reverb = Object.FindObjectOfType<AudioReverbPresets>();
            if (reverb != null && reverb.audioPresets != null && reverb.audioPresets.Length > 3)
                reverb.audioPresets[3].ChangeAudioReverbForPlayer(local);

            // Counted as in the ship
            local.isInElevator = true;
            local.isInHangarShipRoom = true;
            local.isInsideFactory = false;
            local.averageVelocity = 0f;
            local.velocityLastFrame = Vector3.zero;
            if (TimeOfDay.Instance != null) TimeOfDay.Instance.SetInsideLightingDimness(false, true);

            // The last non-inverse teleporter with a position found is used.
            ShipTeleporter beamUp = null;
            foreach (var tele in Object.FindObjectsOfType<ShipTeleporter>())
                if (!tele.isInverseTeleporter && tele.teleporterPosition != null) beamUp = tele;

            var spawns = round.playerSpawnPositions;
            // Teleporter pad first, then a spawn point, then the elevator. Example: slot 5 with 4
            // spawn points uses index 1.
            var at = beamUp != null ? beamUp.teleporterPosition.position
                : spawns != null && spawns.Length > 0 ? spawns[slot % spawns.Length].position
                : round.elevatorTransform.position;

            // The second and third arguments are passed to the game's TeleportPlayer as they are.
            local.TeleportPlayer(at, true, 160f);

            // The teleporter's beam-up sound plays on the teleporter and the player; with none, a
            // notify cue plays instead.
            if (beamUp != null && beamUp.teleporterBeamUpSFX != null)
            {
                if (beamUp.shipTeleporterAudio != null) beamUp.shipTeleporterAudio.PlayOneShot(beamUp.teleporterBeamUpSFX);
                if (local.movementAudio != null) local.movementAudio.PlayOneShot(beamUp.teleporterBeamUpSFX);
            }
            else Sfx.Play(Cue.Notify, 0.7f, 1.2f);

            HudLane.Glow(BoxGreen, 0.15f, 0.35f);
            HudLane.Status("STOWAWAY  ·  YOU'RE ABOARD", Ui.Main, 3f);
            Plugin.Log.LogInfo("FatePerks: Stowaway: grabbed the landing gear at lift-off, items dropped");

            // Tells the host it was used
            Net.ToHost(new Ask { Kind = StowawayChip + "_used", Target = slot });
        }

        // ---- Stowaway: showing it -------------------------------------------

        // Everyone marks the stowaway as aboard; other living players are told.
        static void ShowStowed(Skill skill)
        {
            // Sets the ship flags on every receiving client, including the stowaway's own.
            var player = PlayerAt(skill.Target);
            var local = Client.Local;
            if (player == null) return;

            player.isInElevator = true;
            player.isInHangarShipRoom = true;
            player.isInsideFactory = false;

            // Only living players other than the stowaway see the lane.
            if (local != null && local != player && !local.isPlayerDead)
                HudLane.Lane("STOWAWAY", Upper(player) + " GRABBED THE LANDING GEAR", Ui.Main, true);
        }

        // ---- Stowaway: the chip ---------------------------------------------

        static void StowawayTick(StartOfRound round, PlayerControllerB local)
        {
            // Rechecks whether the reticle chip should show every 0.5 s.
            if (Time.time < _nextStowaway) return;
            _nextStowaway = Time.time + 0.5f;

            var me = Client.Me;
            // Shown only while alive on the moon, with today's save unspent, the perk held and the
            // quota's use not spent.
            bool show = local != null && !local.isPlayerDead && !round.inShipPhase && !Perks.SavedToday &&
                me != null && me.Has(StowawayChip) && !me.StowawayUsed;

            if (show) Reticle.SetChip(StowawayChip, "A");
            else if (_stowawayChip) Reticle.RemoveChip(StowawayChip);
            _stowawayChip = show;
        }
    }
}
