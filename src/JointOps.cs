using System;
using System.Collections.Generic;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex
{
    /// <summary>
    /// Pairings between departments. A Scout's danger is relayed to the
    /// Operators in the ship. Traps a Field Hacker switched off show red on every
    /// radar for a while. Medics are paid for triage, three times a round.
    /// Security is paid for keeping close to a Hauler whose scrap comes back in.
    /// The host checks and pays each one, and sends today's tally to every
    /// console.
    /// </summary>
    internal static class JointOps
    {
        /// <summary>
        /// Names, Pairs and Today share one order. Count's indices 0–3 and Tally's cases rely on
        /// it.
        /// </summary>
        internal static readonly string[] Names = { "DANGER RELAY", "HACK FEED", "TRIAGE", "ESCORT PAY" };
        static readonly string[][] Pairs =
        {
            new[] { "Scout",    "Operator" },
            new[] { "Engineer", null },
            new[] { "Medic",    null },
            new[] { "Security", "Hauler" },
        };
        /// <summary>What has been paid out today, shown on every console.</summary>
        internal static readonly int[] Today = new int[4];

        const float RelayEvery = 8f;      // seconds between relays from one player
        const float RelaySeconds = 3.0f;
        const float HackCheck = 0.5f;     // let the game's own trigger land first
        const float HackCreditAgain = 60f;// a trap is credited at most once a minute
        const int TriageXp = 6;
        const int TriagesPerDay = 3;
        const int EscortCap = 25;
        const int EscortNeed = 20;        // seconds close together out of the last thirty
        const float EscortReach = 15f;
        const float AwayFromShip = 30f;   // a grab this far from the ship door counts as taking it out
        const float EscortShare = 0.15f;  // of a full share

        static readonly Dictionary<string, float> HostRelays = new();
        static readonly AccessTools.FieldRef<TerminalAccessibleObject, float> CodeTimer = AccessTools.FieldRefAccess<TerminalAccessibleObject, float>("currentCooldownTimer");
        static readonly AccessTools.FieldRef<TerminalAccessibleObject, bool> CodeCooling = AccessTools.FieldRefAccess<TerminalAccessibleObject, bool>("inCooldown");
        static readonly AccessTools.FieldRef<TerminalAccessibleObject, TextMeshProUGUI> RadarText = AccessTools.FieldRefAccess<TerminalAccessibleObject, TextMeshProUGUI>("mapRadarText");
        static readonly AccessTools.FieldRef<TerminalAccessibleObject, Image> RadarBox = AccessTools.FieldRefAccess<TerminalAccessibleObject, Image>("mapRadarBox");
        static readonly Dictionary<string, float> HostHacks = new();
        static readonly List<PendingHack> Pending = new();
        static readonly Dictionary<long, float> Credited = new();
        /// <summary>Scratch for which of a hack's traps are off.</summary>
        static readonly List<long> Off = new();
        static readonly List<Feed> Feeds = new();
        static readonly Dictionary<string, int> TriageToday = new();
        /// <summary>Security|Hauler pairs: one bit a second for the last thirty seconds, set while they were close.</summary>
        static readonly Dictionary<string, uint> Escorts = new();
        static readonly Dictionary<string, int> EscortToday = new();
        /// <summary>Scrap its first grabbing Hauler is holding, until it is carried back in.</summary>
        static readonly Dictionary<int, string> FirstHeld = new();
        /// <summary>A grab can be reported more than once; each find counts once.</summary>
        static readonly HashSet<int> Seen = new();
        static float _nextRelay;
        static float _nextEscort;
        /// <summary>
        /// The 30 lowest bits, one for each of the last thirty escort checks. Shifting left and
        /// masking with this drops the oldest second off bit 29.
        /// </summary>
        const uint LastThirty = (1u << 30) - 1;

        static void RegisterAbilities()
        {
            Abilities.OnAsk("danger", HostDanger, Who.Alive, "danger_sense");
            Abilities.OnAsk("hack", HostHack, Who.Alive, "field_hacker");
            Abilities.OnSkill("relay", ShowRelay);
            Abilities.OnSkill("hackfeed", ShowHackFeed);
            Abilities.OnSkill("jointops", ShowTally);
        }

        internal static void NewRound()
        {
            HostRelays.Clear();
            HostHacks.Clear();
            Pending.Clear();
            Credited.Clear();
            TriageToday.Clear();
            EscortToday.Clear();
            Escorts.Clear();
            FirstHeld.Clear();
            Seen.Clear();
            bool any = false;
            // Everything is zeroed, but a tally goes out only if something was nonzero before.
            for (int i = 0; i < Today.Length; i++) { any |= Today[i] != 0; Today[i] = 0; }
            if (any) SendTally();
        }

        internal static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return;
            FeedTick();
            // Feeds run and end on every machine, even in orbit. Hack checks and escort tracking
            // run only on the host, off the ship phase.
            if (!Host.IsHost || round.inShipPhase) return;
            HackTick();
            EscortTick(round);
        }

        // --- Player slots: playerClientId is the player's index in allPlayerScripts.

        static int SlotOf(PlayerControllerB player) { return (int)player.playerClientId; }

        static PlayerControllerB PlayerAt(int slot)
        {
            StartOfRound round = StartOfRound.Instance;
            // A slot outside the player list gives null instead of throwing.
            if (round == null || slot < 0 || slot >= round.allPlayerScripts.Length) return null;
            return round.allPlayerScripts[slot];
        }

        static bool Alive(PlayerControllerB player)
        {
            return player != null && player.isPlayerControlled && !player.isPlayerDead;
        }

        static string Name(PlayerControllerB player)
        {
            return player != null ? player.playerUsername.ToUpperInvariant() : "SOMEONE";
        }

        static NetworkObject Spawned(long id)
        {
            NetworkObject net;
            // Id 0 stands for "not spawned" from NetId and is never looked up.
            return id != 0 && NetworkManager.Singleton != null
                && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue((ulong)id, out net)
                ? net : null;
        }

        static long NetId(Component thing)
        {
            NetworkBehaviour behaviour = thing as NetworkBehaviour;
            // Anything not a spawned network object gives 0.
            return behaviour == null || behaviour.NetworkObject == null || !behaviour.NetworkObject.IsSpawned
                ? 0 : (long)behaviour.NetworkObjectId;
        }

        /// <summary>Adds to today's tally of relays, traps fed, triages and
        /// escort pay, and sends it out.</summary>
        static void Count(int which, int amount = 1)
        {
            Today[which] += amount;
            SendTally();
        }

        /// <summary>Host only: sends today's tally to every console.</summary>
        static void SendTally()
        {
            if (!Host.IsHost) return;
            Skill tally = new Skill { Kind = "jointops" };
            foreach (int value in Today) tally.Ids.Add(value);
            Net.SkillToAll(tally);
        }

        static void ShowTally(Skill skill)
        {
            if (skill?.Ids == null) return;
            // Copies as many values as both sides have. The tally travels as longs in Ids.
            for (int i = 0; i < Today.Length && i < skill.Ids.Count; i++) Today[i] = (int)skill.Ids[i];
        }

        // --- 1. The Scout's briefing

        /// <summary>Asks the host to relay a danger reading, at most once every
        /// eight seconds; the host limits it again.</summary>
        internal static void Danger(PlayerControllerB player, float meters)
        {
            // This limit is kept locally and advances even if the host later refuses the relay.
            if (player == null || Time.time < _nextRelay) return;
            _nextRelay = Time.time + RelayEvery;
            Net.ToHost(new Ask { Kind = "danger", X = meters });
        }

        static string HostDanger(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            StartOfRound round = StartOfRound.Instance;
            // Relays happen only while landed, and only from a Scout outside the ship.
            if (round == null || round.inShipPhase || !round.shipHasLanded || by.isInHangarShipRoom) return null;
            float last;
            // The half-second slack keeps the host's limit from refusing a client that sends every
            // eight seconds.
            if (HostRelays.TryGetValue(record.Id, out last) && Time.time - last < RelayEvery - 0.5f)
                return null;

            List<ulong> operators = new List<ulong>();
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                // Only living Operators inside the ship receive the relay, never the Scout itself.
                if (!Alive(player) || player == by || !player.isInHangarShipRoom) continue;
                PlayerRecord watcher = Host.Find(Host.IdOf(player));
                // Messages are addressed by network client id, while the Scout travels as a slot
                // for PlayerAt on the receiving side.
                if (watcher != null && watcher.Department == "Operator") operators.Add(player.actualClientId);
            }
            if (operators.Count == 0) return null;

            // The relay limit is stamped only when at least one Operator received it.
            HostRelays[record.Id] = Time.time;
            // The distance is kept to 0–99 m before it is shown.
            float meters = Mathf.Clamp(ask.X, 0f, 99f);
            Net.SkillTo(operators, new Skill { Kind = "relay", By = SlotOf(by), X = meters });
            Plugin.Log.LogInfo($"JointOps: {by.playerUsername}'s danger ({meters:0} m) relayed to {operators.Count} Operator(s)");
            Count(0);
            return null;
        }

        /// <summary>The Operator's end of the relay: a lane message and an
        /// alert sound.</summary>
        static void ShowRelay(Skill skill)
        {
            PlayerControllerB scout = PlayerAt(skill.By);
            if (scout == null) return;
            HudLane.Lane($"SCOUT IN DANGER  ·  {Name(scout)}  ·  {Mathf.RoundToInt(skill.X)} m",
                null, Ui.Warn, false, true, RelaySeconds);
            Sfx.Play(Cue.Alert, 0.6f, 1f);
        }

        // --- 2. Field Hackers history

        /// <summary>Tells the host which code was hacked, how long its wait
        /// runs, and the other lines hacked with it.</summary>
        internal static void Hacked(List<TerminalAccessibleObject> codes)
        {
            if (codes == null || codes.Count == 0 || codes[0] == null) return;
            TerminalAccessibleObject code = codes[0];
            // A code already cooling reports its remaining timer. Otherwise the key pad's full
            // wait is sent.
            Ask tell = new Ask { Kind = "hack", Id = NetId(code), X = CodeCooling(code) ? CodeTimer(code) : code.codeAccessCooldownTimer };
            foreach (TerminalAccessibleObject line in codes)
            {
                long id = NetId(line);
                // Unspawned lines (id 0) and duplicates are left out. If none remain, nothing is
                // sent.
                if (id != 0 && !tell.Ids.Contains(id)) tell.Ids.Add(id);
            }
            if (tell.Ids.Count > 0) Net.ToHost(tell);
        }

        static string HostHack(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            float last;
            // The second's slack keeps a client acting right at the end of its wait from being
            // refused over small timing differences.
            if (HostHacks.TryGetValue(record.Id, out last) && Time.time - last < Abilities.Wait(record, "hack") - 1f)
                return Unfed(record, "its wait isn't over");
            int level = record.LevelOf("overclock");
            float reach = FieldSkills.RigReach(record) + 1f;
            TerminalAccessibleObject code = Spawned(ask.Id)?.GetComponentInChildren<TerminalAccessibleObject>();
            if (code == null || Passives.TrapOf(code) == null) return Unfed(record, "no trap there");
            if (Vector3.Distance(by.transform.position, code.transform.position) > reach) return Unfed(record, "too far from the trap");

            PendingHack pending = new PendingHack
            {
                Record = record.Id,
                By = SlotOf(by),
                At = Time.time + HackCheck,
                // Capped at the key pad's own wait plus thirty seconds an
                // overclock level.
                Seconds = Mathf.Clamp(ask.X, 1f, Mathf.Max(1f, code.codeAccessCooldownTimer + 30f * level + 1f)),
            };
            pending.Ids.Add(ask.Id);
            // From overclock level 3, other lines sent with the hack are included. Each must be
            // spawned, have a trap and lie within 9 m of the hacked code, up to 12 ids including
            // the first.
            if (record.LevelOf("overclock") >= 3 && ask.Ids != null)
                for (int i = 0; i < ask.Ids.Count && pending.Ids.Count < 12; i++)
                {
                    long id = ask.Ids[i];
                    if (pending.Ids.Contains(id)) continue;
                    TerminalAccessibleObject other = Spawned(id)?.GetComponentInChildren<TerminalAccessibleObject>();
                    if (other != null && Passives.TrapOf(other) != null && Vector3.Distance(other.transform.position, code.transform.position) <= 9f)
                        pending.Ids.Add(id);
                }
            // The wait starts only once the hack passed every check, so a refused hack costs
            // nothing.
            HostHacks[record.Id] = Time.time;
            Pending.Add(pending);
            return null;
        }

        static string Unfed(PlayerRecord record, string why)
        {
            Plugin.Log.LogInfo($"JointOps: {record.Name}'s hack isn't fed to the radar: {why}");
            return null;
        }

        /// <summary>Once due, the traps named in a hack that are now off are fed
        /// to every radar; each trap is credited at most once a minute, and a
        /// hack that switched nothing off feeds nothing.</summary>
        static void HackTick()
        {
            // The loop walks backwards so RemoveAt does not skip the next hack. A hack leaves the
            // list only once it is due.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                PendingHack pending = Pending[i];
                if (Time.time < pending.At) continue;
                Pending.RemoveAt(i);
                PlayerRecord record = Host.Find(pending.Record);
                if (record == null) continue;

                Off.Clear();
                int found = 0;
                foreach (long id in pending.Ids)
                {
                    TerminalAccessibleObject code = Spawned(id)?.GetComponentInChildren<TerminalAccessibleObject>();
                    Component trap = code != null ? Passives.TrapOf(code) : null;
                    // Only a trap that is actually off is drawn.
                    if (trap == null || Passives.TrapIsOn(trap)) continue;
                    Off.Add(id);
                    float creditedAt;
                    if (Credited.TryGetValue(id, out creditedAt) && Time.time - creditedAt < HackCreditAgain) continue;
                    Credited[id] = Time.time;
                    found++;
                }
                if (Off.Count == 0)
                {
                    Plugin.Log.LogInfo($"JointOps: {record.Name}'s hack left no trap off, so nothing was fed to the radar");
                    continue;
                }
                // The check ran half a second after the hack, so the feed is shortened by that
                // much, but never below 0.5 s.
                Skill feed = new Skill { Kind = "hackfeed", By = pending.By, Id = Off[0], X = Mathf.Max(0.5f, pending.Seconds - HackCheck) };
                feed.Ids.AddRange(Off);
                Abilities.Approve(record, feed);
                Plugin.Log.LogInfo($"JointOps: {Off.Count} trap(s) {record.Name} switched off fed to every radar for {feed.X:0} s");
                Count(1, Off.Count);
            }
        }

        /// <summary>Every machine: paints each fed line's radar text and box red
        /// with a full bar, remembering the old colours to put back when the
        /// seconds run out.</summary>
        static void ShowHackFeed(Skill skill)
        {
            if (skill.Ids == null) return;
            PlayerControllerB local = Client.Local;
            bool hackedHere = local != null && skill.By == SlotOf(local);
            foreach (long id in skill.Ids)
            {
                TerminalAccessibleObject code = Spawned(id)?.GetComponentInChildren<TerminalAccessibleObject>();
                // Codes already in their own cooldown are skipped, because the cooldown draws its
                // own look and FeedTick would end the feed at once.
                if (code == null || CodeCooling(code)) continue;
                TextMeshProUGUI text = RadarText(code);
                Image box = RadarBox(code);
                if (text == null || box == null) continue;
                // A feed already running on this code is replaced. Its saved colours carry over,
                // so the red it painted is never saved as the colour to put back.
                Feed restore = Feeds.Find(feed => feed.Code == code);
                if (restore != null) Feeds.Remove(restore);
                Image bar = null;
                foreach (Image image in text.gameObject.GetComponentsInChildren<Image>())
                    if (image.type == Image.Type.Filled) bar = image;
                Feed made = new Feed
                {
                    Code = code,
                    Text = text,
                    Box = box,
                    Bar = bar,
                    TextColor = restore != null ? restore.TextColor : text.color,
                    BoxColor = restore != null ? restore.BoxColor : box.color,
                    Start = Time.time,
                    Seconds = Mathf.Max(0.5f, skill.X),
                };
                text.color = Color.red;
                box.color = Color.red;
                if (bar != null) { bar.enabled = true; bar.fillAmount = 1f; }
                Feeds.Add(made);
            }
        }

        /// <summary>The feed ends when its time runs out, or the moment the
        /// code goes into its own cooldown (which redraws the look itself).</summary>
        static void FeedTick()
        {
            for (int i = Feeds.Count - 1; i >= 0; i--)
            {
                Feed feed = Feeds[i];
                // Ending on cooldown or a destroyed object does not restore the colours. Only a
                // feed that runs out its time puts them back.
                if (feed.Code == null || feed.Text == null || feed.Box == null || CodeCooling(feed.Code))
                {
                    Feeds.RemoveAt(i);
                    continue;
                }
                float left = feed.Seconds - (Time.time - feed.Start);
                if (left > 0f)
                {
                    // For example, a 10 s feed 4 s in shows a bar at 0.6.
                    if (feed.Bar != null) feed.Bar.fillAmount = left / feed.Seconds;
                    continue;
                }
                feed.Text.color = feed.TextColor;
                feed.Box.color = feed.BoxColor;
                if (feed.Bar != null) { feed.Bar.fillAmount = 0f; feed.Bar.enabled = false; }
                Feeds.RemoveAt(i);
            }
        }

        // --- 3. Medics Triage

        /// <summary>Pays a medic for helping a critically injured crewmate, up
        /// to three times a round.</summary>
        internal static void Triage(PlayerRecord medic, PlayerControllerB by, PlayerControllerB target)
        {
            if (!Host.IsHost || medic == null || by == null || target == null || !target.criticallyInjured) return;
            int given;
            TriageToday.TryGetValue(medic.Id, out given);
            if (given >= TriagesPerDay) return;
            // The slot is used before paying, so a triage that pays nothing still counts toward
            // the three.
            TriageToday[medic.Id] = given + 1;
            int paid = Host.Bonus(medic, "Triage", TriageXp, capped: true);
            if (paid > 0) Net.SendNote(by.actualClientId, new Note { Label = "TRIAGE", Xp = paid });
            Plugin.Log.LogInfo($"JointOps: {by.playerUsername} triaged {target.playerUsername} ({given + 1}/{TriagesPerDay} today, {paid} XP)");
            Count(2);
        }

        // --- 4. Haulers Scrap Escort

        static void EscortTick(StartOfRound round)
        {
            // Checks run at most once a second, and only after the ship has landed.
            if (Time.time < _nextEscort || !round.shipHasLanded) return;
            _nextEscort = Time.time + 1f;
            foreach (PlayerControllerB watcher in round.allPlayerScripts)
            {
                if (!Alive(watcher)) continue;
                PlayerRecord guardRecord = Host.Find(Host.IdOf(watcher));
                if (guardRecord == null || guardRecord.Department != "Security") continue;
                foreach (PlayerControllerB hauler in round.allPlayerScripts)
                {
                    if (!Alive(hauler) || hauler == watcher) continue;
                    PlayerRecord haulerRecord = Host.Find(Host.IdOf(hauler));
                    if (haulerRecord == null || haulerRecord.Department != "Hauler") continue;
                    // The key is Security id, then Hauler id. CarriedIn builds the same key to
                    // read it.
                    string pair = guardRecord.Id + "|" + haulerRecord.Id;
                    uint bits;
                    Escorts.TryGetValue(pair, out bits);
                    // A watcher inside the ship is not escorting anybody.
                    bool together = !watcher.isInHangarShipRoom
                        && Vector3.Distance(watcher.transform.position, hauler.transform.position) <= EscortReach;
                    // The newest second enters at bit 0, and the mask then drops the oldest one.
                    // For example, 0b101 becomes 0b1011 after a close second and 0b1010 after an
                    // apart one.
                    Escorts[pair] = ((bits << 1) | (together ? 1u : 0u)) & LastThirty;
                }
            }
        }

        /// <summary>A Hauler's grab on anything scrap. Only the first grab
        /// counts, and a scrap already seen is not counted twice.</summary>
        internal static void Grabbed(PlayerControllerB player, GrabbableObject item)
        {
            // Seen is filled before the department check. The first scrap grab by anyone, Hauler
            // or not, uses up that item's one chance.
            if (!Host.IsHost || player == null || !IsScrap(item) || !Seen.Add(item.GetInstanceID())) return;
            PlayerRecord haulerRecord = Host.Find(Host.IdOf(player));
            StartOfRound round = StartOfRound.Instance;
            if (haulerRecord == null || haulerRecord.Department != "Hauler" || round == null || round.shipDoorNode == null) return;
            // Scrap picked up next to the ship was never out where an escort
            // could have mattered.
            if (player.isInsideFactory || Vector3.Distance(player.transform.position, round.shipDoorNode.position) >= AwayFromShip)
                FirstHeld[item.GetInstanceID()] = haulerRecord.Id;
        }

        /// <summary>Scrap carried back in by the Hauler who first grabbed it
        /// pays each living Security guard who was close to that Hauler for at
        /// least twenty of the last thirty seconds, up to a daily cap.</summary>
        internal static void CarriedIn(PlayerControllerB player, GrabbableObject item)
        {
            string grabber;
            if (!Host.IsHost || player == null || !IsScrap(item) || !FirstHeld.TryGetValue(item.GetInstanceID(), out grabber)) return;
            // The entry is removed before the grabber is compared. Scrap brought in by anyone else
            // is therefore dropped for good and never pays later.
            FirstHeld.Remove(item.GetInstanceID());
            if (Host.IdOf(player) != grabber) return;
            // For example, a quota of 300 over 3 deadline days with 4 crew gives a FairShare of
            // 25. A 50-value scrap (anchor 1) then gives round(15 × 50 / 25) = 30 per guard, which
            // the daily cap below can cut.
            int each = Mathf.RoundToInt(100f * EscortShare * ValueOf(item) / FairShare());
            if (each <= 0) return;
            foreach (PlayerControllerB watcher in StartOfRound.Instance.allPlayerScripts)
            {
                if (!Alive(watcher)) continue;
                PlayerRecord guardRecord = Host.Find(Host.IdOf(watcher));
                uint bits;
                if (guardRecord == null || guardRecord.Department != "Security"
                    || !Escorts.TryGetValue(guardRecord.Id + "|" + grabber, out bits) || Bits(bits) < EscortNeed) continue;
                int given;
                EscortToday.TryGetValue(guardRecord.Id, out given);
                // Pay is the smaller of this scrap's amount and what is left of the 25 a day. At
                // 20 already given, a 30 becomes 5.
                int left = Mathf.Min(each, EscortCap - given);
                if (left <= 0) continue;
                int paid = Host.Bonus(guardRecord, "Escort pay", left, capped: true);
                if (paid <= 0) continue;
                // The amount Bonus returned is recorded, not the amount asked for, so the daily
                // cap tracks what was actually paid.
                EscortToday[guardRecord.Id] = given + paid;
                Net.SendNote(watcher.actualClientId, new Note { Label = "ESCORT PAY", Xp = paid });
                Plugin.Log.LogInfo($"JointOps: {watcher.playerUsername} escorted {player.playerUsername}'s {item.itemProperties.itemName} in: {paid} XP ({given + paid}/{EscortCap} today)");
                Count(3, paid);
            }
        }

        static int Bits(uint bits)
        {
            int count = 0;
            // Each pass clears the lowest set bit, so the loop runs once per second spent close
            // together. For example, 0b1011 gives 3.
            for (; bits != 0; bits &= bits - 1) count++;
            return count;
        }

        /// <summary>The console's Joint Ops card: a row for each pairing, who is
        /// online for it, and today's tally. Returns the height used.</summary>
        internal static float Panel(RectTransform parent, float y, float width)
        {
            Ui.Place<TextMeshProUGUI>(Ui.Label(parent, "JOINT OPS", 14f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), 0f, y, 300f, 20f).characterSpacing = 3f;
            y += 26f;
            // Departments with someone online right now.
            HashSet<string> online = new HashSet<string>();
            foreach (PlayerRecord record in Client.Latest.Players)
                if (record.Online && !string.IsNullOrEmpty(record.Department)) online.Add(record.Department);
            for (int i = 0; i < Names.Length; i++)
            {
                string first = Pairs[i][0], second = Pairs[i][1];
                // A row is met when both departments are online. Rows with no second department
                // need only the first.
                bool met = online.Contains(first) && (second == null || online.Contains(second));
                float rowY = y + i * 30f;
                Ui.Place<Image>(Ui.Panel(parent, "Joint Row", Ui.Surface), 0f, rowY, width, 26f);
                Ui.Place<TextMeshProUGUI>(Ui.Label(parent, Names[i], 15f, met ? Ui.Main : Ui.InkFaint, TextAlignmentOptions.TopLeft, false, false), 10f, rowY + 4f, width * 0.30f, 22f);
                Icons.Place(parent, first, width * 0.30f, rowY + 4f, 18f, online.Contains(first) ? Ui.Main : Ui.InkFaint);
                Ui.Place<TextMeshProUGUI>(Ui.Label(parent, Dept(first, online), 15f, Ui.Ink, TextAlignmentOptions.TopLeft, false, false), width * 0.30f + 24f, rowY + 4f, width * 0.20f - 24f, 22f);
                if (second != null)
                    Icons.Place(parent, second, width * 0.50f, rowY + 4f, 18f, online.Contains(second) ? Ui.Main : Ui.InkFaint);
                // Only rows 1 and 2 have no second department. Row 1 reads THE CREW, and row 2
                // reads THE PATIENT.
                Ui.Place<TextMeshProUGUI>(Ui.Label(parent, second != null ? Dept(second, online)
                        : $"<color=#{Ui.Hex(Ui.InkFaint)}>{(i == 1 ? "THE CREW" : "THE PATIENT")}</color>", 15f, Ui.Ink, TextAlignmentOptions.TopLeft, false, false),
                    width * 0.50f + (second != null ? 24f : 0f), rowY + 4f, width * 0.20f - (second != null ? 24f : 0f), 22f);
                Ui.Place<TextMeshProUGUI>(Ui.Label(parent, Tally(i), 15f, Today[i] > 0 ? Ui.Main : Ui.InkFaint, TextAlignmentOptions.TopRight, false, false),
                    width * 0.70f, rowY + 4f, width * 0.30f - 10f, 22f);
            }
            // A 26 header plus 30 per row: 146 for the four rows.
            return 26f + Names.Length * 30f;
        }

        static string Dept(string department, HashSet<string> online)
        {
            return $"<color=#{Ui.Hex(online.Contains(department) ? Ui.Main : Ui.InkFaint)}>{department.ToUpperInvariant()}</color>";
        }

        static string Tally(int i)
        {
            int n = Today[i];
            switch (i)
            {
                case 0: return n == 1 ? "1 RELAY TODAY" : $"{n} RELAYS TODAY";
                case 1: return n == 1 ? "1 TRAP FED TODAY" : $"{n} TRAPS FED TODAY";
                case 2: return $"{n} TRIAGE{(n == 1 ? "" : "S")} TODAY";
                default: return $"+{n} XP TODAY";
            }
        }

        // --- Value: scrap against the crew's scrap scale, and a crewmate's
        //     share of the quota.

        internal static bool IsScrap(GrabbableObject item)
        {
            return item != null && item.itemProperties != null && item.itemProperties.isScrap
                && !item.scrapPersistedThroughRounds && item.scrapValue > 0;
        }

        internal static float ValueOf(GrabbableObject item)
        {
            // The anchor is at least 0.1, so the division never uses zero. Without GameRulesLink
            // it is 1, and the value is the raw scrap value.
            float anchor = Mathf.Max(0.1f, GameRulesLink.Installed ? GameRulesLink.CrewScrapValue() : 1f);
            return item.scrapValue / anchor;
        }

        /// <summary>A crewmate's share of the quota: the quota per deadline day
        /// (at least 100), split over the crew in the round, living or dead.</summary>
        internal static float FairShare()
        {
            StartOfRound round = StartOfRound.Instance;
            TimeOfDay time = TimeOfDay.Instance;
            // The quota per deadline day, at least 100. For example, 300 over 3 days gives 100,
            // and 130 over 3 days is raised from 43.3 to 100.
            float anchored = time != null ? Mathf.Max(100f, (float)time.profitQuota / Mathf.Max(1, time.quotaVariables.deadlineDaysAmount)) : 100f;
            int crew = 0;
            // Dead players still count toward the crew, so a death does not raise the others'
            // share.
            if (round != null) foreach (PlayerControllerB p in round.allPlayerScripts) if (p != null && (p.isPlayerControlled || p.isPlayerDead)) crew++;
            return Mathf.Max(1f, anchored / Mathf.Max(1, crew));
        }

        sealed class PendingHack
        {
            internal string Record;
            internal int By;
            internal float At;
            internal float Seconds;
            internal readonly List<long> Ids = new List<long>();
        }

        sealed class Feed
        {
            internal TerminalAccessibleObject Code;
            internal TextMeshProUGUI Text;
            internal Image Box;
            internal Image Bar;
            internal Color TextColor;
            internal Color BoxColor;
            internal float Start;
            internal float Seconds;
        }
    }
}
