using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
using MoreShipUpgrades.UI.TerminalNodes;

namespace BrariDex
{
    // The host runs the whole run: files, drawing, dealing, XP and saving.
    internal static class Host
    {
        private const string SaveKey = "BrariDex";

        private const int BackOnShipXp = 15;
        private const int HaulXp = 30;
        private const int ScrapXpForShare = 100;
        private const int QuotaXp = 40;
        private const int OvertimeXpCap = 20;
        private const float MinDayShare = 100f;
        private const int StartPoints = 3;
        private const int StartRerolls = 2;
        private const int MaxRerolls = 3;
        private const int PerkEvery = 3;

        // Veteran: one free skill point for every 5 levels of the best level reached, at most 4,
        // on top of the 3 everyone starts with after the crew is fired.
        private const int VeteranEvery = 5;
        private const int VeteranMax = 4;
        internal static int VeteranPoints(PlayerRecord record)
            => Math.Min(VeteranMax, Math.Max(record.BestLevel, record.Level) / VeteranEvery);
        private static int _quotaBefore;
        private static int _fulfilledBefore;
        private static float _nextPing;
        private static float _nextState;

        private static RunState _run = new RunState();
        private static readonly System.Random Dice = new System.Random();

        internal static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        internal static IReadOnlyList<PlayerRecord> Players => _run.Players;
        internal static RunState Run => _run;

        internal static string IdOf(PlayerControllerB player)
        {
            if (player == null) return null;
            if (player.playerSteamId != 0) return "s" + player.playerSteamId;
            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.disableSteam)
                return "lan" + player.playerClientId;
            // With Steam on, a player whose Steam id is still 0 gets no id and is skipped by
            // SyncPlayers.
            return null;
        }

        internal static PlayerRecord Find(string id)
        {
            if (id == null) return null;
            foreach (var record in _run.Players)
                if (record.Id == id) return record;
            return null;
        }

        // --- the run starts -----------------------------------------------------------------------

        [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
        private static void ShipLoaded(StartOfRound __instance)
        {
            // These run on every peer. Only the host goes on to load the run.
            Net.Register();
            Client.Reset();
            PhotoShare.Clear();
            Runner.Create();
            if (!__instance.IsServer) return;

            _run = Load();
            // A mode below 0 is not set yet. Once set, the run keeps its mode until the crew is
            // fired.
            if (_run.Mode < 0) _run.Mode = Settings.ChosenMode;
            PendingBonus.Clear();
            BonusToday.Clear();
            foreach (var record in _run.Players)
            {
                // These fields belong to a live session, so they start cleared and SyncPlayers
                // fills them in.
                record.Online = record.Ready = false;
                record.ClientId = 0;
                record.Ping = -1;
            }
            Tracker.NewRound();
            Plugin.Log.LogInfo($"Run: {_run.Players.Count} employee files in {GameNetworkManager.Instance.currentSaveFileName}");
            SyncPlayers();
        }

        [HarmonyPatch(typeof(PlayerControllerB), "SendNewPlayerValuesClientRpc"), HarmonyPostfix]
        private static void PlayerValuesArrived()
        {
            // A player whose id could not be formed yet is matched here once their values arrive.
            if (IsHost) SyncPlayers();
        }

        [HarmonyPatch(typeof(StartOfRound), "OnClientDisconnect"), HarmonyPostfix]
        private static void PlayerLeft(ulong clientId)
        {
            if (!IsHost) return;
            foreach (var record in _run.Players)
                if (record.Online && record.ClientId == clientId)
                {
                    record.Online = false;
                    record.Ready = false;
                }
            Broadcast();
        }

        // Match the players in the ship to their records by their Steam id (or LAN client id),
        // so their file always follows them even if the order changes.
        internal static void SyncPlayers()
        {
            var round = StartOfRound.Instance;
            if (round == null) return;
            // Everyone is marked offline first, so whoever is no longer in the ship stays offline.
            foreach (var record in _run.Players) record.Online = false;

            foreach (var player in round.allPlayerScripts)
            {
                // Only slots holding a living or dead player count.
                if (player == null || !(player.isPlayerControlled || player.isPlayerDead)) continue;
                var id = IdOf(player);
                if (id == null) continue;
                var record = Find(id) ?? Create(id, player);
                record.Name = player.playerUsername;
                record.Online = true;
                record.ClientId = player.actualClientId;
                if (record.ClientId == 0) record.Ping = 0;   // we are the host
            }

            // With random departments the host deals those out first, then everyone's hand.
            if (Settings.RandomDepartments) DrawAndDeal();
            else
            {
                // Picked departments get the same nudge as random ones get in DrawAndDeal, and for the
                // same reason: a save from 1.4.x can still owe someone a pick.
                foreach (var record in _run.Players)
                    if (record.Online) Deal(record);
            }
            Broadcast();
        }

        // With random departments, fill in the departments (dealt out at random, evenly spread)
        // and send each player their hand of cards.
        private static void DrawAndDeal()
        {
            AssignDepartments();
            foreach (var record in _run.Players)
                if (record.Online) Deal(record);
        }

        // --- the four rules, exactly as the board shows them -----------------------------------

        // A new file as the crew draws it; a brand new run is level 1, a returning player keeps
        // their data, and a new file joining an existing run takes one of the starting rules.
        private static PlayerRecord Create(string id, PlayerControllerB player)
        {
            var others = new List<PlayerRecord>(_run.Players);
            var record = new PlayerRecord { Id = id, Name = player.playerUsername };
            // A run counts as under way once any other file has XP or is past level 1. The Average
            // and Min below are reached only then, so they never see an empty list.
            bool runInProgress = others.Exists(other => other.TotalXp > 0 || other.Level > 1);
            if (runInProgress)
            {
                int taken = Settings.JoinerRule switch
                {
                    2 => (int)Math.Floor(others.Average(other => other.Level)),
                    1 => others.Min(other => other.Level),
                    _ => 1
                };
                record.Level = Math.Max(1, taken);
            }
            // The start points plus one for every level the joiner starts above 1.
            record.Points = StartPoints + (record.Level - 1);
            record.Rerolls = StartRerolls;
            // In a draft every start point is also a card waiting to be picked, so that joiner has
            // 7 cards coming.
            if (Settings.Draft) record.Waiting = record.Points;   // the start cards count as drawn cards
            else record.PerkPicks = record.Level / PerkEvery;   // one perk pick for every 3 levels
            _run.Players.Add(record);
            Plugin.Log.LogInfo($"Run: new employee file for {record.Name} at level {record.Level}");
            Save();
            return record;
        }

        // --- host: player requests ----------------------------------------------------------------

        internal static void HandleAsk(ulong sender, Ask ask)
        {
            if (ask == null) return;
            // Requests are matched by the sender's client id. One from a client without an online
            // file is dropped without a reply.
            var record = _run.Players.FirstOrDefault(other => other.Online && other.ClientId == sender);
            if (record == null) return;
            string error = null;
            switch (ask.Kind)
            {
                case "buy": error = Buy(record, ask.Node); break;
                case "borrow": error = Buy(record, ask.Node); break;
                case "reel_skip": ClipReel.HostSkipVote(sender, ask.Target); break;
                case "draft": error = Pick(record, ask.Target, ask.Node); break;
                case "reroll": error = Reroll(record); break;
                case "dept": error = SetDepartment(record, ask.Department); break;
                case "reset": error = ResetPoints(record); break;
                // Ready can only be set in orbit. Outside orbit the request clears it.
                case "ready": record.Ready = ask.Flag && InOrbit; Broadcast(); break;
                case "lifeline": error = Specialties.HostLifeline(record, ask); break;
                default: error = Abilities.HostAsk(record, sender, ask); break;
            }
            // The host can turn a pick down, and that has to reach the player. Without this their
            // card sits there with a spinner until the client gives up and asks again.
            if (error != null) Refuse(sender, record, ask.Kind, error);
        }

        internal static void Refuse(ulong client, PlayerRecord record, string kind, string reason)
        {
            Plugin.Log.LogInfo($"Run: refused {record?.Name ?? "a player"}'s {kind}: {reason}");
            Net.SendReply(client, new Reply { Kind = kind, Reason = reason, Ok = false });
        }

        // Latency for the crew, sent while the host runs the game.
        internal static void SetPing(ulong client, int milliseconds)
        {
            foreach (var record in _run.Players)
                if (record.Online && record.ClientId == client)
                    record.Ping = Mathf.Clamp(milliseconds, 0, 9999);
        }

        // The run's mode as the host has it, or -1 anywhere else.
        internal static int RunMode => IsHost && StartOfRound.Instance != null ? _run.Mode : -1;

        private static bool InOrbit => StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase;

        private static string Buy(PlayerRecord record, string id)
        {
            var node = Tree.Get(id);
            if (node == null) return "UNKNOWN UPGRADE";
            // Hand cards are bought by picking them; in a draft only a borrow comes here.
            if (Settings.Draft && !Tree.CanBorrow(record, node)) return "RANDOM DRAFT";
            if (!InOrbit) return "BUY IN ORBIT";

            // Department nodes need that department, shared nodes anyone may buy.
            if (node.Branch != "Shared" && !Tree.Offers(node, record.Department)
                && !Tree.CanBorrow(record, node))
            {
                if (record.Department == "") return "PICK A DEPARTMENT";
                if (record.Department == "Unemployed" && Tree.Borrowed(node))
                {
                    if (record.LevelOf(node.Id) > 0) return "MAX LEVEL";
                    if (record.LevelOf("jack_of_all_trades") <= 0) return "NEEDS JACK OF ALL TRADES";
                    return "NO BORROWS LEFT";
                }
                return "NOT YOUR DEPARTMENT";
            }
            // The Operator has Overseer built in.
            if (node.Id == "overseer" && record.Department == "Operator") return "BUILT IN";

            int level = record.LevelOf(node.Id);
            int cost;
            if (node.IsLgu)
            {
                var upgrade = Lgu.Find(node.Upgrade);
                if (upgrade == null) return "UPGRADE NOT FOUND";
                if (level >= Lgu.MaxLevels(upgrade)) return "MAX LEVEL";
                // Bloodthirsty rules out the two healing upgrades.
                if (record.Perks.Contains("bloodthirsty")
                    && (string.Equals(node.Upgrade, "Medical Nanobots", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(node.Upgrade, "Effective Bandaids", StringComparison.OrdinalIgnoreCase)))
                    return "NO USE WITH BLOODTHIRSTY";
                cost = Tree.CostOf(node, level, upgrade);
            }
            else
            {
                if (level >= node.MaxLevels) return "MAX LEVEL";
                if (node.Requires != null && record.LevelOf(node.Requires) <= 0)
                    return "NEEDS " + (Tree.Get(node.Requires)?.Label ?? node.Requires).ToUpperInvariant();
                cost = Settings.Draft ? 0 : Tree.CostOf(node, level, null);   // a borrow in a draft is free
            }

            if (record.Points < cost) return $"NEEDS {cost} POINT{(cost == 1 ? "" : "S")}";

            record.Points -= cost;
            var spent = record.Node(node.Id);
            if (spent == null) record.Nodes.Add(spent = new NodeLevel { Node = node.Id });
            spent.Levels += 1;
            // Spent keeps the points paid, so a department move or a reset gives back exactly
            // that.
            spent.Spent += cost;

            // LGU levels live on the terminal, so the change is pushed. Other nodes are read from
            // the file when needed and need nothing sent.
            if (node.IsLgu) SendGrants(record, new Grant { Upgrade = node.Upgrade, Levels = 1 });

            Plugin.Log.LogInfo($"Run: {record.Name} bought {node.Label} level {spent.Levels} for {cost} points, {record.Points} left");
            Save();
            Broadcast();
            return null;
        }

        // Moving someone's department takes the old department's nodes back out and gives the
        // points back, since buyable skills are per department. Shared nodes stay where they are,
        // those belong to the file.
        private static string SetDepartment(PlayerRecord record, string name)
        {
            if (Tree.GetDepartment(name) == null) return "UNKNOWN DEPARTMENT";
            if (record.Department == name) return "ALREADY YOURS";
            // Random departments get dealt out; with cards the first pick is locked in for the run.
            if (Settings.RandomDepartments || (Settings.Draft && record.Department != "")) return "RANDOM DRAFT";
            // Same as buying: departments are picked in the ship.
            if (!InOrbit) return "TRANSFER IN ORBIT";
            if (!HasRoom(name)) return "FULL";

            var grants = new List<Grant>();
            string old = record.Department;
            // Whatever the old department had gives its points back, borrowed nodes included.
            record.Nodes.RemoveAll(level =>
            {
                var node = Tree.Get(level.Node);
                // Takes the old department's nodes, plus borrowed ones when leaving Unemployed.
                // Shared nodes are kept.
                if (node == null || (!Tree.Offers(node, old) && !(old == "Unemployed" && Tree.Borrowed(node)))) return false;
                record.Points += level.Spent;
                if (node.IsLgu && level.Levels > 0)
                    grants.Add(new Grant { Upgrade = node.Upgrade, Levels = -level.Levels });
                return true;
            });
            record.Department = name;
            Deal(record);   // cards waiting for a department come now
            if (grants.Count > 0) SendGrants(record, grants.ToArray());
            Plugin.Log.LogInfo($"Run: {record.Name} is now in {name}{(old != "" ? ", moved from " + old : "")}, {record.Points} points");
            Save();
            Broadcast();
            return null;
        }

        // Puts every bought skill point back, a reversible copy of leaving the department.
        private static string ResetPoints(PlayerRecord record)
        {
            if (Settings.Draft) return "RANDOM DRAFT";           // hand cards are bought by picking them
            if (!InOrbit) return "RESET IN ORBIT";
            var grants = new List<Grant>();
            int back = 0;
            record.Nodes.RemoveAll(level =>
            {
                if (level.Spent <= 0) return false;
                back += level.Spent;
                var node = Tree.Get(level.Node);
                if (node != null && node.IsLgu && level.Levels > 0)
                    grants.Add(new Grant { Upgrade = node.Upgrade, Levels = -level.Levels });
                return true;
            });
            if (back == 0) return "NOTHING TO RESET";
            record.Points += back;
            if (grants.Count > 0) SendGrants(record, grants.ToArray());
            Plugin.Log.LogInfo($"Run: {record.Name} reset their points: {back} back, {record.Points} to spend");
            Save();
            Broadcast();
            return null;
        }

        private static int Members(string department) =>
            _run.Players.Count(other => other.Online && other.Department == department);

        internal static bool HasRoom(string department)
            => department == "Unemployed" || Members(department) < Settings.SlotLimit;

        // Deals the departments out at random between whoever has not got one yet, spread as
        // evenly as the crew allows.
        private static void AssignDepartments()
        {
            foreach (var record in _run.Players.Where(other => other.Online && other.Department == "")
                                               .OrderBy(_ => Dice.Next()).ToList())
            {
                var open = Tree.Departments
                    .Where(department => !department.Fallback && HasRoom(department.Name)).ToList();
                string pick = "Unemployed";
                if (open.Count > 0)
                {
                    // Ties among the departments with the fewest members are broken at random.
                    // With none open, the player stays Unemployed.
                    int fewest = open.Min(department => Members(department.Name));
                    var lightest = open.Where(department => Members(department.Name) == fewest).ToList();
                    pick = lightest[Dice.Next(lightest.Count)].Name;
                }
                record.Department = pick;
                Plugin.Log.LogInfo($"Run: the draft put {record.Name} in {pick}");
            }
        }

        // --- draft mode: hands of cards ------------------------------------------------------------
        //
        // Cards are drawn by weight. A hand holds at most 2 LGU levels, at most 1 cursed perk and,
        // unless the hand is perks only, at most 2 perks.
        private const int SharedLguWeight = 4;       // shared upgrades
        private const int DepartmentLguWeight = 6;   // department upgrades
        private const int ItemBoundWeight = 2;       // upgrades bound to an item
        private const int GadgetWeight = 4;          // gadgets
        private const int OwnPassiveWeight = 12;     // department passives
        private const int SpecialtyWeight = 12;      // department Specialties
        private const int BorrowedWeight = 4;        // someone else's department passives, Unemployed only
        private const int PerkWeight = 2;
        private const int NichePerkWeight = 1;       // rarer ones
        private const int CursedWeight = 1;
        private const int HandLgu = 2;               // hand caps
        private const int HandPerks = 2;
        private const int HandCursed = 1;
        private static readonly HashSet<string> ItemBound = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Hollow Point", "Long Barrel", "Silver Bullets", "Sleight of Hand", "Clay Glasses", "Fedora Suit" };
        private static readonly HashSet<string> Gadgets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Aluminium Coils", "Jet Fuel", "Jetpack Thrusters" };
        private static readonly HashSet<string> NichePerks = new HashSet<string>
            { "music_box", "web_walker", "yippee", "shortlist" };
        // Skills with a cooldown; Burnout is only dealt to a file that has one.
        internal static readonly string[] CooldownSkills =
            { "field_medic", "field_hacker", "taunt", "cover", "pry_off", "point_man", "lure", "reprogram", "deer_in_headlights" };

        // Bonus XP waiting for the next payout.
        private static readonly Dictionary<string, List<XpLine>> PendingBonus = new Dictionary<string, List<XpLine>>();
        private const float ComebackShare = 0.25f;

        // Bonus XP a player has earned today, against the daily cap.
        private static readonly Dictionary<string, int> BonusToday = new Dictionary<string, int>();
        private const int BonusCap = 40;
        private const int LogCap = 400;
        private const int LogLength = 120;

        // Nodes that no longer exist; older saves get their points or cards back.
        private static readonly string[] RemovedNodes = { "light_feet", "steady_load", "bodyguard", "hustle", "Locksmith" };

        // Every card this file may be dealt right now, with its weight.
        private static List<(DraftCard card, int weight)> Pool(PlayerRecord record, bool perksOnly)
        {
            var pool = new List<(DraftCard, int)>();
            bool bloodthirsty = record.Perks.Contains("bloodthirsty");
            if (!perksOnly)
            {
                foreach (var node in Tree.Nodes)
                {
                    bool locked = node.Requires != null && record.LevelOf(node.Requires) <= 0;
                    // Someone else's department passive is offered while the file can borrow it.
                    if (node.Branch != "Shared" && !Tree.Offers(node, record.Department))
                    {
                        // Other departments offer only unlocked, borrowable passives, at weight 4.
                        // Their upgrades never come in.
                        if (!locked && Tree.CanBorrow(record, node))
                            pool.Add((new DraftCard { Kind = "passive", Id = node.Id }, BorrowedWeight));
                        continue;
                    }
                    if (node.IsPassive)
                    {
                        // The Operator already has Overseer.
                        if (!locked && record.LevelOf(node.Id) < node.MaxLevels
                            && !(node.Id == "overseer" && record.Department == "Operator"))
                            pool.Add((new DraftCard { Kind = "passive", Id = node.Id },
                                node.Branch == "Shared" ? SharedLguWeight : OwnPassiveWeight));
                    }
                    else if (node.IsSpecialty)
                    {
                        if (record.LevelOf(node.Id) < node.MaxLevels
                            && (node.Requires == null || record.LevelOf(node.Requires) > 0))
                            pool.Add((new DraftCard { Kind = "upgrade", Id = node.Id }, SpecialtyWeight));
                    }
                    else if (!bloodthirsty || !(string.Equals(node.Upgrade, "Medical Nanobots", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(node.Upgrade, "Effective Bandaids", StringComparison.OrdinalIgnoreCase)))
                    {
                        var upgrade = Lgu.Find(node.Upgrade);
                        if (upgrade != null && record.LevelOf(node.Id) < Lgu.MaxLevels(upgrade))
                            pool.Add((new DraftCard { Kind = "upgrade", Id = node.Id }, LguWeight(node)));
                    }
                }
            }
            foreach (var perk in Perks.All)
            {
                if (PerkDealable(record, perk))
                    pool.Add((new DraftCard { Kind = "perk", Id = perk.Id }, perk.Cursed ? CursedWeight : NichePerks.Contains(perk.Id) ? NichePerkWeight : PerkWeight));
            }
            return pool;
        }

        // Item-bound upgrades weigh least, gadgets a little more, everything else what the branch says.
        private static int LguWeight(Node node)
            => ItemBound.Contains(node.Upgrade) ? ItemBoundWeight
               : Gadgets.Contains(node.Upgrade) ? GadgetWeight
               : node.Branch == "Shared" ? SharedLguWeight : DepartmentLguWeight;

        // 3 cards a hand, 4 with Shortlist.
        internal static int HandSize(PlayerRecord record)
            => record.Perks.Contains("shortlist") ? 4 : 3;

        // Whether a perk can be dealt to this file: not already taken, XP perks only below the XP
        // cap, Burnout only with a cooldown skill, Bloodthirsty only without the healing upgrades,
        // and Shortlist only after the start cards.
        private static bool PerkDealable(PlayerRecord record, Perk perk)
        {
            if (record.Perks.Contains(perk.Id)) return false;
            // XP perks stop being dealt once the nominal XP bonus reaches 1.
            if (Array.IndexOf(Perks.XpPerks, perk.Id) >= 0 && Perks.NominalXpBonus(record) >= 1f) return false;
            switch (perk.Id)
            {
                case "burnout":
                    return CooldownSkills.Any(skill => record.LevelOf(skill) > 0);
                case "bloodthirsty":
                    return record.LevelOf("Medical Nanobots") <= 0 && record.LevelOf("Effective Bandaids") <= 0;
                case "shortlist":
                    // Start cards are dealt at TotalXp 0, so Shortlist never shows among them.
                    return record.TotalXp > 0;
            }
            return true;
        }

        private static bool IsLguCard(DraftCard card)
            => card.Kind != "perk" && (Tree.Get(card.Id)?.IsLgu ?? false);

        private static bool IsCursedCard(DraftCard card)
            => card.Kind == "perk" && (Perks.Get(card.Id)?.Cursed ?? false);

        // Whether adding this card would break the hand caps.
        private static bool OverLimit(DraftCard card, List<DraftCard> hand, bool perksOnly)
        {
            // The LGU and cursed caps apply to every hand. The perk cap applies only outside
            // perks-only hands.
            if (IsLguCard(card)) return hand.Count(IsLguCard) >= HandLgu;
            if (card.Kind != "perk") return false;
            if (IsCursedCard(card) && hand.Count(IsCursedCard) >= HandCursed) return true;
            return !perksOnly && hand.Count(other => other.Kind == "perk") >= HandPerks;
        }

        // Draws a hand per the weights above, the caps, and (for a reroll) without any of the
        // passed card ids, while there are enough others around.
        private static void DealHand(PlayerRecord record, bool perksOnly, ICollection<string> skip)
        {
            record.OfferPerks = perksOnly;
            var pool = Pool(record, perksOnly);
            int size = HandSize(record);
            // The shown cards are left out only when the rest can still fill a whole hand.
            // Otherwise a reroll may show some of them again.
            if (skip != null && pool.Count(item => !skip.Contains(item.card.Id)) >= size)
                pool.RemoveAll(item => skip.Contains(item.card.Id));
            while (record.Offer.Count < size && pool.Count > 0)
            {
                // Every weight is a positive constant, so the sum is above zero whenever the pool
                // holds a card.
                int roll = Dice.Next(pool.Sum(item => item.weight));
                int spot = 0;
                while (roll >= pool[spot].weight) roll -= pool[spot++].weight;
                var card = pool[spot].card;
                pool.RemoveAt(spot);
                // A card that breaks a cap is dropped and not put back, so the pool shrinks every
                // turn and the loop ends. The card is still taken when nothing left in the pool
                // would fit, so the caps give way rather than leave the hand short.
                if (!OverLimit(card, record.Offer, perksOnly) || !pool.Exists(item => !OverLimit(item.card, record.Offer, perksOnly)))
                    record.Offer.Add(card);
            }
        }

        // Deals a file its next hand when it has none and is owed a pick: perk picks in Pick your
        // own, waiting cards in a draft once it has a department. When nothing can be dealt, what
        // it is owed is cleared.
        private static void Deal(PlayerRecord record, ICollection<string> skip = null)
        {
            if (record.Offer.Count > 0) return;
            bool pickYourOwn = !Settings.Draft;
            // The conditional binds last. In Pick your own only perk picks count. In a draft
            // nothing is dealt until the file has waiting cards and a department.
            if (pickYourOwn ? record.PerkPicks <= 0 : record.Waiting <= 0 || record.Department == "") return;
            DealHand(record, pickYourOwn, skip);
            if (record.Offer.Count > 0) return;
            // Nothing can be dealt, so what is owed is dropped. Without this, every later sync
            // would try and fail again.
            if (pickYourOwn) record.PerkPicks = 0;
            else record.Waiting = 0;
        }

        // Takes the card the player picked from their hand.
        private static string Pick(PlayerRecord record, int index, string id)
        {
            bool pickYourOwn = !Settings.Draft;
            if (pickYourOwn && record.PerkPicks <= 0) return "NOT A DRAFT";
            if (!InOrbit) return "PICK IN ORBIT";
            if (index < 0 || index >= record.Offer.Count) return "HAND CHANGED";
            var card = record.Offer[index];
            // Both the index and the id must match. A pick sent against an older hand then cannot
            // take whatever card now sits in that slot.
            if (card.Id != id) return "HAND CHANGED";     // the hand moved on since the client drew it

            string what = card.Id;
            if (card.Kind == "perk")
            {
                if (!record.Perks.Contains(card.Id)) record.Perks.Add(card.Id);
                what = Perks.Get(card.Id)?.Name ?? card.Id;
            }
            else
            {
                // Node cards are only dealt in a draft.
                var node = Tree.Get(card.Id);
                if (node == null) return "UNKNOWN CARD";
                if (pickYourOwn) return "NOT A DRAFT";
                var spent = record.Node(node.Id);
                if (spent == null) record.Nodes.Add(spent = new NodeLevel { Node = node.Id });
                // Draft cards are free. Levels rises but Spent does not, so these levels give no
                // points back later.
                spent.Levels += 1;
                if (node.IsLgu) SendGrants(record, new Grant { Upgrade = node.Upgrade, Levels = 1 });
                what = $"{node.Label} level {spent.Levels}";
            }

            // The hand has to be empty before Deal below, which skips any file that still holds
            // cards.
            record.Offer.Clear();
            // Never goes below 0.
            if (pickYourOwn) record.PerkPicks = Math.Max(0, record.PerkPicks - 1);
            else record.Waiting = Math.Max(0, record.Waiting - 1);
            Plugin.Log.LogInfo($"Run: {record.Name} took the card {what}, {(pickYourOwn ? record.PerkPicks : record.Waiting)} left to pick");
            Deal(record);
            Save();
            Broadcast();
            return null;
        }

        // A fresh hand without the cards just shown, for one reroll.
        private static string Reroll(PlayerRecord record)
        {
            bool pickYourOwn = !Settings.Draft;
            if (pickYourOwn && record.PerkPicks <= 0) return "NOT A DRAFT";
            if (!InOrbit) return "REROLL IN ORBIT";
            if (record.Rerolls <= 0) return "NO REROLLS LEFT";
            if (record.Offer.Count == 0) return "NO CARDS TO REROLL";
            var shown = record.Offer.Select(card => card.Id).ToList();
            // Emptied here for the same reason: Deal only deals to a file with no hand.
            record.Offer.Clear();
            record.Rerolls -= 1;
            Deal(record, shown);
            Plugin.Log.LogInfo($"Run: {record.Name} rerolled their cards, {record.Rerolls} rerolls left");
            Save();
            Broadcast();
            return null;
        }

        // --- XP -----------------------------------------------------------------------------------

        private static void SendGrants(PlayerRecord record, params Grant[] grants)
        {
            var list = new GrantList();
            list.Grants.AddRange(grants);
            Net.Grants(record.ClientId, list);
        }

        // --- the day -------------------------------------------------------------------------------

        [HarmonyPatch(typeof(StartOfRound), "StartGame"), HarmonyPrefix]
        private static void Landing(StartOfRound __instance)
        {
            if (!__instance.IsServer) return;
            foreach (var record in _run.Players)
            {
                record.Ready = false;
                record.ClearLive();
            }
            Awards.Landing();
            _run.Started = true;
            Tracker.NewRound();
            Broadcast();
        }

        [HarmonyPatch(typeof(StartOfRound), "WritePlayerNotes"), HarmonyPostfix]
        private static void DayEnded(StartOfRound __instance)
        {
            // Challenge files earn nothing. The try keeps an error here out of the game's own end
            // of day.
            if (!__instance.IsServer || __instance.isChallengeFile) return;
            try { GiveDayXp(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning($"Run: the day's XP failed: {e}"); }
        }

        private static void GiveDayXp(StartOfRound round)
        {
            var stats = round.gameStats.allPlayerStats;
            var today = TimeOfDay.Instance;
            // A quota of 130 over 3 days is 43.3 a day, which is raised to the floor of 100. A
            // quota of 600 over 3 days gives 200.
            float dayShare = DayShare(today.profitQuota, today.quotaVariables.deadlineDaysAmount);
            // What the crew's scrap is worth under the game rules, when those are installed.
            float scrapValue = Math.Max(0.1f, GameRulesLink.Installed ? GameRulesLink.CrewScrapValue() : 1f);

            // Match the active players of this day to their records.
            var members = new List<(PlayerControllerB player, PlayerRecord record, int playerStat)>();
            // allPlayerStats and allPlayerScripts share indexes, so the loop stops at the shorter
            // of the two. Inactive slots and players without a file are left out.
            for (int i = 0; i < stats.Length && i < round.allPlayerScripts.Length; i++)
            {
                if (!stats[i].isActivePlayer) continue;
                var record = Find(IdOf(round.allPlayerScripts[i]));
                if (record != null) members.Add((round.allPlayerScripts[i], record, i));
            }
            // The fair share below divides by the member count.
            if (members.Count == 0) return;

            float fairShare = dayShare / members.Count;
            // The crew's haul is worth up to 30 XP to everyone, in full once it reaches a day's share of the quota.
            int crewHaulXp = Mathf.RoundToInt(HaulXp * Mathf.Clamp01(round.scrapCollectedLastRound / scrapValue / dayShare));

            // What each person carried in, what their night bonus and last stand added, as scrap XP.
            var scrapXp = new Dictionary<PlayerRecord, int>();
            var scrapXpWithoutPerks = new Dictionary<PlayerRecord, int>();   // the same, without the perks
            var carriedBy = new Dictionary<PlayerRecord, float>();
            foreach (var (_, record, playerStat) in members)
            {
                string id = record.Id;
                // Scrap handed to someone else is taken off and assists are added, with a floor of
                // 0. When the whole crew died, nobody is credited with scrap.
                float carried = round.allPlayersDead ? 0f : Math.Max(0f,
                    stats[playerStat].profitable - Tracker.HandedValue(id) + Tracker.AssistValue(id)) / scrapValue;
                float night = round.allPlayersDead ? 0f : WorldPerks.NightBonusOf(record.Id) / scrapValue;
                float lastStand = round.allPlayersDead ? 0f : Awards.LastStandValue(record.Id) / scrapValue;
                scrapXp[record] = ScrapXpFor(record, carried + lastStand, fairShare, night);
                scrapXpWithoutPerks[record] = ScrapXpFor(record, carried + lastStand, fairShare, night, false);
                carriedBy[record] = carried;
            }

            // The field crew's averages, for overseers who stayed out of the facility.
            var field = members.Where(member => !Oversees(member.record)).ToList();
            // The average uses perk-scaled scrap XP. It is 0 when every member oversees.
            float pool = field.Count > 0 ? (float)field.Sum(member => scrapXp[member.record]) / field.Count : 0f;
            float fieldCarried = field.Count > 0 ? field.Sum(member => carriedBy[member.record]) / field.Count : 0f;

            var report = new DayReport { Title = "TODAY" };
            var dayMembers = new List<DayMember>();

            foreach (var (player, record, playerStat) in members)
            {
                var lines = new List<XpLine>();
                bool died = player.isPlayerDead;

                // A death ends the streak, and a day survived adds one.
                record.Streak = died ? 0 : record.Streak + 1;
                if (died)
                    DeathCost(record, player.deadBody != null && player.deadBody.isInShip, report);
                else
                    Line(lines, record, "Back on the ship", BackOnShipXp);

                Line(lines, record, "The crew's haul", crewHaulXp);

                // An overseer who stayed out of the facility gets 75% of the field crew's average
                // scrap XP when that beats their own.
                int carriedXp = scrapXp[record];
                bool overWatched = false;
                if (Oversees(record) && !Tracker.EnteredFacility(record.Id) && !died)
                {
                    // Only the difference is added as its own line. With a field average of 120
                    // and 30 of their own, the overseer gets 60 more, for 90 in all.
                    int poolShare = Mathf.RoundToInt(pool * 0.75f);
                    if (poolShare > carriedXp)
                    {
                        Line(lines, record, "Overseer", poolShare - carriedXp);
                        // An overseer paid this way is not docked for Laziest below.
                        overWatched = true;
                    }
                }
                Line(lines, record, "Scrap you carried in", carriedXp);
                Line(lines, record, "Monsters killed", Mathf.RoundToInt(Tracker.KillXp(record.Id) * Perks.KillXp(record)));
                Line(lines, record, "Kill assists", Mathf.RoundToInt(Tracker.AssistXp(record.Id) * Perks.KillXp(record)));
                Line(lines, record, "Bodies brought back", Mathf.RoundToInt(Tracker.BodyXp(record.Id) * Perks.BodyXp(record)));
                Line(lines, record, "The apparatus", Tracker.ApparatusXp(record.Id));

                // The day's awards among this player's notes.
                foreach (string note in stats[playerStat].playerNotes)
                {
                    if (note == "Most profitable")
                        Line(lines, record, "Most profitable", 20);
                    else if (note == "The most paranoid employee.")
                        Line(lines, record, "Most paranoid", 5);
                    else if (note == "Sustained the most injuries.")
                        Line(lines, record, "Most injuries", 5);
                    else if (note == "The laziest employee." && !overWatched)
                        Line(lines, record, "Laziest", -10);
                }

                // Comeback only pays back on a day the player survived.
                Award(record, lines, report, comeback: !died);
                record.DiedLastDay = died;
                // For the review, an overseer paid from the pool counts as having carried 75% of
                // the field's average, if that is more than their own.
                float reviewCarried = overWatched ? Math.Max(carriedBy[record], fieldCarried * 0.75f) : carriedBy[record];
                Reviews.Day(record, died, reviewCarried, members.Count, today.profitQuota,
                    Tracker.KillXp(record.Id), Tracker.ApparatusXp(record.Id) / 30);
                dayMembers.Add(new DayMember
                {
                    Player = player, Record = record,
                    ScrapXp = scrapXpWithoutPerks[record], Dollars = stats[playerStat].profitable, Died = died
                });
            }

            Awards.DayEnded(round, report, dayMembers);
            Records.HostFacts(round, report, dayMembers);
            PayBonuses(report, true);
            Plugin.Log.LogInfo($"Run: day XP for {members.Count} players (share ${fairShare:0} each, haul ${round.scrapCollectedLastRound}): " +
                string.Join(", ", members.Select(member => $"{member.record.Name} level {member.record.Level} {member.record.Xp}/{Levels.Need(member.record.Level)}")));
            Net.Report(report);
            Broadcast();
            Save(force: true);
        }

        private static void Line(List<XpLine> lines, PlayerRecord record, string label, int xp)
        {
            if (xp == 0) return;
            lines.Add(new XpLine { Id = record.Id, Label = label, Xp = xp });
        }

        // A death costs a quarter of the XP toward the next level, an eighth when the body made it
        // back to the ship, scaled by perks. Comeback keeps track of it to pay some back.
        private static void DeathCost(PlayerRecord record, bool body, DayReport report)
        {
            // With 200 XP toward the next level, a death costs 50, or 25 with the body on the
            // ship, before perks. The line goes straight into the report and is not scaled by XP
            // speed.
            int cost = Mathf.RoundToInt(record.Xp * (body ? 0.125f : 0.25f) * Perks.DeathCost(record));
            record.Xp -= cost;
            // Only files with Comeback build up a debt.
            if (cost > 0 && record.Has("comeback")) record.ComebackOwed += cost;
            report.Lines.Add(new XpLine
            {
                Id = record.Id,
                Label = body ? "Died, body brought back" : "Died",
                Xp = -cost
            });
        }

        // A day's share of the quota, never below 100.
        private static float DayShare(int profitQuota, int deadlineDays)
            => Math.Max(MinDayShare, (float)profitQuota / Math.Max(1, deadlineDays));

        // A fair share of scrap is worth 100 XP; past two shares it counts half. Perks scale it
        // unless asked not to.
        private static int ScrapXpFor(PlayerRecord record, float carried, float fairShare, float night = 0f, bool perks = true)
        {
            // A fair share below 1 counts as 1. Example: with a fair share of 50, carrying 175 is
            // 3.5 shares, 2 in full plus 1.5 at half, so 100 × 2.75 = 275 XP.
            float share = (carried + night) / Math.Max(1f, fairShare);
            float normal = Mathf.Min(share, 2f);
            float extra = Mathf.Max(0f, share - 2f);              // past two shares it counts half
            int xp = Mathf.RoundToInt(ScrapXpForShare * (normal + extra * 0.5f));
            if (!perks) return xp;
            return Mathf.RoundToInt(xp * Perks.ScrapXp(record));
        }

        private static bool Oversees(PlayerRecord record) => record.Has("overseer") || record.Department == "Operator";

        // Scales the lines by the XP speed and the file's perks, adds them to the report, pays back
        // part of a Comeback debt, and credits the total.
        private static void Award(PlayerRecord record, List<XpLine> lines, DayReport report, bool comeback = false)
        {
            // A speed of 100 leaves the lines as they are, and 200 doubles them.
            float scale = Settings.Speed / 100f * RpgApi.XpFactor() * Perks.Xp(record, _run.Players);

            int total = 0, gained = 0;
            foreach (var line in lines)
            {
                // Only gains are scaled, each to at least 1. Losses such as Laziest keep their
                // face value.
                if (line.Xp > 0) line.Xp = Mathf.Max(1, Mathf.RoundToInt(line.Xp * scale));
                total += line.Xp;
                if (line.Xp > 0) gained += line.Xp;
                report.Lines.Add(line);
            }

            // Comeback pays back a quarter of what was gained, up to what the death cost.
            if (comeback && record.ComebackOwed > 0 && record.Has("comeback"))
            {
                // Gaining 160 pays back 40, but never more than is still owed. The payback itself
                // is not scaled.
                int back = Math.Min(record.ComebackOwed, Mathf.RoundToInt(ComebackShare * gained));
                if (back > 0)
                {
                    record.ComebackOwed -= back;
                    report.Lines.Add(new XpLine { Id = record.Id, Label = "Comeback", Xp = back });
                    total += back;
                }
            }

            AddXp(record, total, report);
        }

        // A skill's bonus XP, paid with the next payout. Capped at 40 a player a day unless asked
        // otherwise, and only while the Bonus XP rule is on.
        internal static int Bonus(PlayerRecord record, string label, int xp, bool capped = true)
        {
            if (!IsHost || record == null || xp <= 0 || string.IsNullOrEmpty(label) || !Settings.BonusXp) return 0;
            if (capped)
            {
                BonusToday.TryGetValue(record.Id, out int done);
                // Pays only what is left of today's 40. With 30 already earned, a bonus of 25
                // becomes 10. The return value is what was actually queued.
                xp = Math.Min(xp, BonusCap - done);
                if (xp <= 0) return 0;
                BonusToday[record.Id] = done + xp;
            }
            if (!PendingBonus.TryGetValue(record.Id, out var lines))
                PendingBonus[record.Id] = lines = new List<XpLine>();
            lines.Add(new XpLine { Id = record.Id, Label = label, Xp = xp, Bonus = true });
            return xp;
        }

        // Pays all waiting bonus XP into the report, scaled by the XP speed.
        private static void PayBonuses(DayReport report, bool newDay)
        {
            // Bonus lines are scaled by speed only, not by the file's perks.
            float per = Settings.Speed / 100f * RpgApi.XpFactor();
            foreach (var bonus in PendingBonus)
            {
                var record = Find(bonus.Key);
                if (record == null) continue;
                int total = 0;
                foreach (var line in bonus.Value)
                {
                    line.Xp = Mathf.Max(1, Mathf.RoundToInt(line.Xp * per));
                    total += line.Xp;
                    report.Lines.Add(line);
                }
                if (total > 0) AddXp(record, total, report);
            }
            PendingBonus.Clear();
            // The daily cap resets only on the end-of-day payout. Payouts in between keep counting
            // against it.
            if (newDay) BonusToday.Clear();
        }

        // Pays any waiting bonus XP right now, in a report of its own.
        internal static void PayNow(string title, params DayEvent[] events)
        {
            if (!IsHost || StartOfRound.Instance == null) return;
            var report = new DayReport { Title = title };
            if (events != null) report.Events.AddRange(events);
            PayBonuses(report, newDay: false);
            Net.Report(report);
            Broadcast();
            Save();
        }

        // Credits XP and promotes the file as often as it allows, up to the level ceiling (0 means none).
        private static void AddXp(PlayerRecord record, int xp, DayReport report)
        {
            // XP never goes below 0, and only gains count toward TotalXp.
            record.Xp = Math.Max(0, record.Xp + xp);
            if (xp > 0) record.TotalXp += xp;
            int ceiling = Settings.LevelCeiling;
            // Loops so that one large award can promote several levels.
            while (record.Xp >= Levels.Need(record.Level) && (ceiling == 0 || record.Level < ceiling))
            {
                record.Xp -= Levels.Need(record.Level);
                record.Level += 1;
                record.Points += 1;
                // Each level gives a point. In a draft it also gives a card, otherwise a perk pick
                // on every 3rd level.
                if (Settings.Draft) record.Waiting += 1;
                else if (record.Level % PerkEvery == 0) record.PerkPicks += 1;
                report.Promotions.Add(new Promotion { Id = record.Id, Name = record.Name, Level = record.Level, Title = Levels.Title(record.Level) });
                ShipLog.Promoted(record);
            }
            if (ceiling > 0 && record.Level >= ceiling)
                record.Xp = Math.Min(record.Xp, Levels.Need(record.Level) - 1);
            // Offers a hand straight away if a promotion left a pick owed.
            Deal(record);
        }

        // --- quota and firing ----------------------------------------------------------------------

        // Records the quota and what was sold toward it before the game sets the next one.
        [HarmonyPatch(typeof(TimeOfDay), "SetNewProfitQuota"), HarmonyPrefix]
        private static void BeforeNewQuota(TimeOfDay __instance)
        {
            // The postfix reads these, since the method itself sets the next quota.
            _quotaBefore = __instance.profitQuota;
            _fulfilledBefore = __instance.quotaFulfilled;
        }

        [HarmonyPatch(typeof(TimeOfDay), "SetNewProfitQuota"), HarmonyPostfix]
        private static void QuotaMet(TimeOfDay __instance)
        {
            var round = StartOfRound.Instance;
            if (!__instance.IsServer || round == null || round.isChallengeFile) return;

            // Profit beyond the quota, capped at 20 XP a player per quota.
            int profit = Math.Max(0, _fulfilledBefore - _quotaBefore);
            // A quota of 500 met with 750 is 250 over, so 20 × 250 / 500 = 10 XP. Meeting it twice
            // over or more gives the full 20.
            int overtime = Mathf.Min(OvertimeXpCap, Mathf.RoundToInt((float)OvertimeXpCap * profit / Math.Max(1, _quotaBefore)));

            var report = new DayReport { Title = "QUOTA MET" };
            foreach (var record in _run.Players)
            {
                // Revives and Stowaway are counted per quota.
                record.RevivesUsed = 0;
                record.StowawayUsed = false;
                // Every file gets a reroll back, up to 3, online or not. Only those online get the
                // XP.
                record.Rerolls = Math.Min(MaxRerolls, record.Rerolls + 1);
                if (record.Online)
                {
                    var lines = new List<XpLine>();
                    Line(lines, record, "Quota met", QuotaXp);
                    Line(lines, record, "Overtime", overtime);
                    Award(record, lines, report);
                }
            }
            Reviews.QuotaMet(report, _quotaBefore);
            PayBonuses(report, false);
            Plugin.Log.LogInfo($"Run: quota of ${_quotaBefore} met with ${_fulfilledBefore}");
            Net.Report(report);
            Broadcast();
            Save(force: true);
        }

        [HarmonyPatch(typeof(StartOfRound), "ResetShip"), HarmonyPostfix]
        private static void Fired(StartOfRound __instance)
        {
            if (!__instance.IsServer) return;
            _run.Mode = Settings.ChosenMode;
            // Record everyone's level before the file resets to 1, for the veteran bonus.
            foreach (var record in _run.Players)
            {
                // Must come before Level is set to 1 below, or the veteran bonus would only ever
                // see level 1.
                record.BestLevel = Math.Max(record.BestLevel, record.Level);
                int fresh = StartPoints + VeteranPoints(record);
                record.Level = 1;
                record.Xp = record.TotalXp = 0;
                record.Points = fresh;
                record.Department = "";
                record.Nodes.Clear();
                record.Ready = false;
                // Department was just cleared, so Deal holds these cards back until DrawAndDeal
                // below hands out departments, or the player picks one.
                record.Waiting = Settings.Draft ? fresh : 0;   // start cards dealt by the host below in draft mode
                record.Rerolls = StartRerolls;
                record.Offer.Clear();
                record.Perks.Clear();
                record.Streak = 0;
                record.DiedLastDay = false;
                record.RevivesUsed = 0;
                record.PerkPicks = record.ComebackOwed = 0;
                record.StowawayUsed = false;
                record.Run = new RunTally();
            }
            PendingBonus.Clear(); BonusToday.Clear();
            Reviews.Fired(); Awards.Fired();
            _run.Started = false;
            Plugin.Log.LogInfo("Run: the crew was fired, so every employee file starts over");
            // Everyone is back at level 1, so deal random departments and their hands out again.
            if (Settings.RandomDepartments) DrawAndDeal();
            Save(force: true);
            Broadcast();
        }

        // Writes the employee files into the save whenever the game saves.
        [HarmonyPatch(typeof(GameNetworkManager), "SaveGame"), HarmonyPostfix]
        private static void GameSaved()
        {
            if (IsHost && StartOfRound.Instance != null) Save(force: true);
        }

        // --- host tools (F2) ----------------------------------------------------------------------

        // Gives everyone online the same XP or skill points, in one report. Returns how many
        // players it reached.
        internal static int GiveAll(int xp, int points, string label)
        {
            if (!IsHost || _run == null) return 0;
            var report = new DayReport { Title = label.ToUpperInvariant() };
            int reached = 0;
            foreach (var record in _run.Players)
            {
                if (!record.Online) continue;
                if (points > 0)
                {
                    record.Points += points;
                    // In a draft each point is also a card to pick.
                    if (Settings.Draft) record.Waiting += points;
                }
                if (xp > 0)
                    Award(record, new List<XpLine> { new XpLine { Id = record.Id, Label = label, Xp = xp } }, report);
                else
                    Deal(record);
                reached++;
            }
            // With nobody online, nothing is sent or saved.
            if (reached == 0) return 0;
            if (report.Lines.Count > 0) Net.Report(report);
            Broadcast();
            Save();
            Plugin.Log.LogInfo($"Run: {label}: {(xp > 0 ? $"{xp} XP" : $"{points} skill points")} for {reached} players");
            return reached;
        }

        // Gives everyone online the same number of perk picks: in Pick your own each is a hand of
        // perks, in a draft a card to pick. Returns how many players it reached.
        internal static int GivePerksAll(int count, string label)
        {
            if (!IsHost || _run == null || count <= 0) return 0;
            int reached = 0;
            foreach (var record in _run.Players)
            {
                if (!record.Online) continue;
                if (Settings.Draft) record.Waiting += count;
                else record.PerkPicks += count;
                Deal(record);
                reached++;
            }
            if (reached == 0) return 0;
            Broadcast();
            Save();
            Plugin.Log.LogInfo($"Run: {label}: {count} perk pick{(count == 1 ? "" : "s")} for {reached} players");
            return reached;
        }

        // Gives everyone online the same number of rerolls. Returns how many players it reached.
        internal static int GiveRerollsAll(int count, string label)
        {
            if (!IsHost || _run == null || count <= 0) return 0;
            int reached = 0;
            foreach (var record in _run.Players)
            {
                if (!record.Online) continue;
                record.Rerolls += count;
                reached++;
            }
            if (reached == 0) return 0;
            Broadcast();
            Save();
            Plugin.Log.LogInfo($"Run: {label}: {count} reroll{(count == 1 ? "" : "s")} for {reached} players");
            return reached;
        }

        // Takes every file off its PIP, online or not. Returns how many were cleared.
        internal static int ClearPipsAll(string label)
        {
            if (!IsHost || _run == null) return 0;
            int cleared = 0;
            foreach (var record in _run.Players)
            {
                if (!record.Pip) continue;
                record.Pip = false;
                cleared++;
            }
            // With nobody on a PIP, nothing is sent or saved.
            if (cleared == 0) return 0;
            Broadcast();
            Save();
            Plugin.Log.LogInfo($"Run: {label}: {cleared} PIP{(cleared == 1 ? "" : "s")} cleared");
            return cleared;
        }

        // Whether any file, online or not, is on a PIP.
        internal static bool HasAnyPip()
        {
            return IsHost && _run != null && _run.Players.Exists(record => record.Pip);
        }

        // Pushes XP through the whole ordinary path, promotions included, in one report.
        internal static void TestAward(int xp)
        {
            if (!IsHost) return;
            var report = new DayReport { Title = "TEST" };
            foreach (var record in _run.Players)
                if (record.Online)
                    Award(record, new List<XpLine> { new XpLine { Id = record.Id, Label = "Test XP", Xp = xp } }, report);
            Net.Report(report);
            Broadcast();
            Save();
        }

        // Puts any node at a level straight away, for testing: same effect as buying it at
        // home, but free. Returns what it did, since commands and tests read this back.
        internal static string TestGrant(string node, int levels)
        {
            var record = IsHost && Client.Me != null ? Find(Client.Me.Id) : null;
            if (record == null || Tree.Get(node) == null) return "no file, or no node " + node;
            var level = record.Nodes.Find(found => found.Node == node);
            if (level == null) record.Nodes.Add(level = new NodeLevel { Node = node });
            // Sets the level outright and leaves Spent alone, so a reset or department move gives
            // nothing back for it.
            level.Levels = levels;
            Broadcast();
            return $"{node} at level {levels}";
        }

        // Console check for the XP factors, the scrap XP of a full share, death costs and Comeback.
        internal static void TestXp()
        {
            try
            {
                var record = new PlayerRecord { Id = "test_all", Name = "XP test", Level = 3, Streak = 5 };
                record.Perks.AddRange(Perks.XpPerks);
                record.Nodes.Add(new NodeLevel { Node = "odd_jobs", Levels = 1 });
                var mentor = new PlayerRecord { Id = "test_mentor", Name = "Mentor test", Level = 9, Online = true };
                mentor.Perks.Add("mentor");
                Plugin.Log.LogInfo($"Run: test XP factor {Perks.Xp(record, new[] { record, mentor }):0.000} " +
                                   $"with all {Perks.XpPerks.Length} XP perks, Odd Jobs, Hot Streak {record.Streak} and Mentor (nominal {Perks.NominalXpBonus(record):0.00})");

                var carrier = new PlayerRecord { Id = "test_scrap", Name = "Scrap test" };
                carrier.Nodes.Add(new NodeLevel { Node = "haul_bonus", Levels = 1 });
                carrier.Perks.Add("hoarder");
                Plugin.Log.LogInfo($"Run: test scrap factor {Perks.ScrapXp(carrier):0.000} with Haul Bonus and Hoarder");

                var today = TimeOfDay.Instance;
                int quota = today != null ? today.quotaVariables.startingQuota : 130;
                int days = today != null ? today.quotaVariables.deadlineDaysAmount : 3;
                float fullShare = DayShare(quota, days);
                // A quarter of a day's share is one crew member's fair share. Carrying the whole
                // day's share is then 4 shares: 100 × (2 + 2 × 0.5) = 300.
                int fullShareScrap = ScrapXpFor(new PlayerRecord { Id = "test_cap" }, fullShare, fullShare / 4);
                Plugin.Log.LogInfo($"Run: test quota 1 (${quota} over {days} days): dayShare {fullShare:0}, " +
                                   $"a crew-of-4 player carrying a whole day's share gets {fullShareScrap} scrap XP " +
                                   "(no cap, half rate past 2 shares)");

                var report = new DayReport { Title = "TEST" };
                var insured = new PlayerRecord { Id = "test_insured", Name = "Insured test", Xp = 200 };
                insured.Perks.Add("insured");
                DeathCost(insured, false, report);
                var last = report.Lines[report.Lines.Count - 1];
                Plugin.Log.LogInfo($"Run: test Insured death: '{last.Label}' {last.Xp}, XP {insured.Xp}");

                var back = new PlayerRecord { Id = "test_comeback", Name = "Comeback test", Xp = 200 };
                back.Perks.Add("comeback");
                DeathCost(back, false, report);
                int owed = back.ComebackOwed;
                var lines = new List<XpLine>
                {
                    new XpLine { Id = back.Id, Label = "Back on the ship", Xp = BackOnShipXp },
                    new XpLine { Id = back.Id, Label = "Scrap you carried in", Xp = 150 }
                };
                Award(back, lines, report, true);
                var comebackLine = report.Lines.Find(line => line.Id == back.Id && line.Label == "Comeback");
                Plugin.Log.LogInfo($"Run: test Comeback: the death cost {owed}, the next day's Comeback line {comebackLine?.Xp ?? 0}, still owed {back.ComebackOwed}");
                Plugin.Log.LogInfo($"Run: test Bonus XP rule {(Settings.BonusXp ? "on" : "off")}, cap {BonusCap} a day");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Run: test XP failed: {e}"); }
        }

        // Deals many hands to throwaway files of the given department, picking at random, and logs
        // how often the hand rules were broken and how often own-department cards turned up.
        internal static void TestDealStats(PlayerRecord file, int hands)
        {
            float Share(int part, int whole) => whole <= 0 ? 0f : 100f * part / whole;

            try
            {
                // Without a file or a department, the test runs as Scout.
                string department = file != null && file.Department != "" ? file.Department : "Scout";
                int dealt = 0, runs = 0;
                int handsEarly = 0, cardsEarly = 0, ownCardsEarly = 0, handsWithOwn = 0;
                int overLgu = 0, overPerks = 0, overCursed = 0;
                int overseerToOperator = 0, burnoutWithout = 0, bloodthirstyWith = 0, shortlistAtStart = 0, xpPastCap = 0;
                int itemBoundNodes = 0, otherLguNodes = 0, itemBoundOffers = 0, otherLguOffers = 0;

                foreach (var node in Tree.Nodes)
                {
                    if (!node.IsLgu || (node.Branch != "Shared" && node.Branch != department)) continue;
                    if (ItemBound.Contains(node.Upgrade)) itemBoundNodes++;
                    else otherLguNodes++;
                }

                // At most 100 runs, each a fresh file that picks a random card from every hand.
                while (dealt < hands && runs < 100)
                {
                    runs++;
                    var trial = new PlayerRecord { Id = "test_deal", Name = "Deal test", Department = department };
                    int hand = 1;
                    while (dealt < hands)
                    {
                        // The first three hands run at TotalXp 0 as start cards. After that each
                        // hand is one level higher.
                        trial.TotalXp = hand <= StartPoints ? 0 : 100 * hand;
                        trial.Level = 1 + Math.Max(0, hand - StartPoints);
                        trial.Offer.Clear();
                        bool capped = Perks.NominalXpBonus(trial) >= 1f;
                        DealHand(trial, false, null);
                        if (trial.Offer.Count == 0) break;
                        dealt++;

                        var offer = trial.Offer;
                        if (offer.Count(IsLguCard) > HandLgu) overLgu++;
                        if (offer.Count(card => card.Kind == "perk") > HandPerks) overPerks++;
                        if (offer.Count(IsCursedCard) > HandCursed) overCursed++;

                        foreach (var card in offer)
                        {
                            var node = card.Kind == "perk" ? null : Tree.Get(card.Id);
                            if (hand <= 10)
                            {
                                cardsEarly++;
                                if (node != null && node.Branch == department) ownCardsEarly++;
                            }
                            if (card.Id == "overseer" && department == "Operator") overseerToOperator++;
                            if (card.Id == "burnout" && !CooldownSkills.Any(skill => trial.LevelOf(skill) > 0)) burnoutWithout++;
                            if (card.Id == "bloodthirsty"
                                && (trial.LevelOf("Medical Nanobots") > 0 || trial.LevelOf("Effective Bandaids") > 0))
                                bloodthirstyWith++;
                            if (card.Id == "shortlist" && hand <= StartPoints) shortlistAtStart++;
                            if (capped && Array.IndexOf(Perks.XpPerks, card.Id) >= 0) xpPastCap++;
                            if (node != null && node.IsLgu)
                            {
                                if (ItemBound.Contains(node.Upgrade)) itemBoundOffers++;
                                else otherLguOffers++;
                            }
                        }

                        if (hand <= 10)
                        {
                            handsEarly++;
                            if (offer.Exists(card => card.Kind != "perk" && Tree.Get(card.Id)?.Branch == department))
                                handsWithOwn++;
                        }

                        var pick = offer[Dice.Next(offer.Count)];
                        if (pick.Kind == "perk") trial.Perks.Add(pick.Id);
                        else
                        {
                            var level = trial.Node(pick.Id);
                            if (level == null) trial.Nodes.Add(level = new NodeLevel { Node = pick.Id });
                            level.Levels += 1;
                        }
                        hand++;
                    }
                }

                Plugin.Log.LogInfo($"Run: test deals as {department}: {dealt} hands over {runs} runs. " +
                    $"Over the limit: {overLgu} with 3+ LGU, {overPerks} with 3+ perks, {overCursed} with 2+ cursed.");
                Plugin.Log.LogInfo($"Run: test deals, hands 1-10: own-department cards {Share(ownCardsEarly, cardsEarly):0}% of cards, in {Share(handsWithOwn, handsEarly):0}% of hands. " +
                    $"Item-bound LGU offers {(itemBoundNodes > 0 ? (float)itemBoundOffers / itemBoundNodes : 0f):0.0} a node, " +
                    $"other LGU {(otherLguNodes > 0 ? (float)otherLguOffers / otherLguNodes : 0f):0.0} a node.");
                Plugin.Log.LogInfo($"Run: test deals, never expected: Overseer to an Operator {overseerToOperator}, Burnout without a cooldown skill {burnoutWithout}, " +
                    $"Bloodthirsty with Nanobots or Bandaids {bloodthirstyWith}, Shortlist in the start cards {shortlistAtStart}, XP perks past the cap {xpPastCap}.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Run: test deals failed: {e}"); }
        }

        internal static void TestDealStats(int hands)
        {
            TestDealStats(Client.Me, hands);
        }

        // --- state, saving and the log -------------------------------------------------------------

        // Sends every file and the run's settings to the crew, the host included.
        internal static void Broadcast()
        {
            var round = StartOfRound.Instance;
            if (!IsHost || round == null) return;
            string state = JsonUtility.ToJson(new Snapshot
            {
                Players = _run.Players,
                InOrbit = round.inShipPhase,
                ReadyCheck = ReadyCheck.ShouldRun(_run.Players),
                Ceiling = Settings.LevelCeiling,
                Draft = Settings.Draft,
                RandomDepartments = Settings.RandomDepartments,
                Started = _run.Started,
                SlotLimit = Settings.SlotLimit == int.MaxValue ? 0 : Settings.SlotLimit,
                Speed = Settings.Speed,
                Eotd = _run.Eotd,
                Hall = _run.Hall,
                Worked = _run.Worked,
                BonusXp = Settings.BonusXp,
                // 0 is UNLIMITED on the host's row, and DayClips reads 999 as unlimited and 0 as nothing sent.
                ReelPerPlayer = Settings.DayClipsPerPlayer.Value > 0 ? Settings.DayClipsPerPlayer.Value : 999,
                ClipAudioQuality = (int)Settings.ClipAudioQuality.Value
            });
            // The host is also a player, so it applies the state locally as well as sending it.
            Client.OnState(state);
            Net.State(state);
        }

        // Pings the crew every 3 seconds, and resends the state every 5 while in orbit.
        internal static void Tick()
        {
            if (!IsHost || StartOfRound.Instance == null) return;
            float now = Time.realtimeSinceStartup;
            // The timers start at 0, so the first tick pings at once.
            if (now >= _nextPing)
            {
                _nextPing = now + 3f;
                Net.PingPlayers();
            }
            if (now >= _nextState && StartOfRound.Instance.inShipPhase)
            {
                _nextState = now + 5f;
                Broadcast();
            }
        }

        private static RunState Load()
        {
            try
            {
                string file = GameNetworkManager.Instance.currentSaveFileName;
                // No save file or no key means a fresh run.
                if (ES3.FileExists(file) && ES3.KeyExists(SaveKey, file))
                {
                    var run = JsonUtility.FromJson<RunState>(ES3.Load<string>(SaveKey, file));
                    if (run != null && run.Players != null)
                    {
                        // A failed migration is logged, and the run is still used as read.
                        try { Migrate(run); }
                        catch (Exception e) { Plugin.Log.LogWarning($"Run: couldn't move the employee files to 1.5.0: {e}"); }
                        return run;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Run: couldn't read the employee files from the save: " + e.Message);
            }
            return new RunState();
        }

        // Brings an older save up to date: fills in missing lists, gives back what removed or
        // over-levelled nodes cost (points, or cards in a draft), turns Tough Skin into Rally and
        // drops hands that hold cards that can no longer be dealt.
        private static void Migrate(RunState run)
        {
            if (run.Eotd == null) run.Eotd = new Eotd();
            if (run.Log == null) run.Log = new List<LogEntry>();
            if (run.Hall == null) run.Hall = new List<Eotd>();
            if (run.Worked == null) run.Worked = new List<string>();
            run.Players.RemoveAll(record => record == null);

            // The run's own mode decides. When it has none, the chosen setting does.
            bool draft = Settings.IsCards(run.Mode >= 0 ? run.Mode : Settings.ChosenMode);
            foreach (var record in run.Players)
            {
                record.ClearLive();
                if (record.Nodes == null) record.Nodes = new List<NodeLevel>();
                if (record.Perks == null) record.Perks = new List<string>();
                if (record.Offer == null) record.Offer = new List<DraftCard>();
                if (record.Quota == null) record.Quota = new QuotaStats();
                if (record.Badge == null) record.Badge = "";
                if (record.LastGrade == null) record.LastGrade = "";
                if (record.Commends == null) record.Commends = new List<Commend>();
                if (record.Run == null) record.Run = new RunTally();

                int points = 0, cards = 0;
                record.Nodes.RemoveAll(level =>
                {
                    if (level == null) return true;
                    if (Array.IndexOf(RemovedNodes, level.Node) < 0
                        && !(level.Node == "overseer" && record.Department == "Operator"))
                        return false;
                    // Removed nodes, and Overseer on an Operator, come back as one card a level in
                    // a draft and as their spent points otherwise.
                    if (draft) cards += level.Levels;
                    else points += level.Spent;
                    return true;
                });

                foreach (var level in record.Nodes)
                {
                    var node = Tree.Get(level.Node);
                    // LGU nodes are skipped, since their limit comes from the upgrade and not
                    // MaxLevels.
                    if (node == null || node.IsLgu || level.Levels <= node.MaxLevels) continue;
                    int over = level.Levels - node.MaxLevels;
                    if (draft) cards += over;
                    else
                    {
                        // Pays back the part over the limit pro rata, rounded down. 4 levels with
                        // 8 spent and a maximum of 3 give back 2 and keep 6.
                        int refund = level.Spent * over / level.Levels;
                        points += refund;
                        level.Spent -= refund;
                    }
                    level.Levels = node.MaxLevels;
                }
                record.Points += points;
                record.Waiting += cards;

                // Saves below version 2 get the perk picks their level implies, but only if they
                // hold none.
                if (!draft && run.Version < 2 && record.PerkPicks <= 0)
                    record.PerkPicks = record.Level / PerkEvery;

                int toughSkin = record.Perks.IndexOf("tough_skin");
                if (toughSkin >= 0)
                {
                    // If the file already has Rally, the Tough Skin entry is dropped instead.
                    if (record.Perks.Contains("rally")) record.Perks.RemoveAt(toughSkin);
                    else record.Perks[toughSkin] = "rally";
                }

                if (record.Offer.Exists(card =>
                {
                    if (card == null || card.Id == "tough_skin" || Array.IndexOf(RemovedNodes, card.Id) >= 0) return true;
                    if (card.Kind == "perk") return Perks.Get(card.Id) == null;
                    var node = Tree.Get(card.Id);
                    return node == null || (!node.IsLgu && record.LevelOf(node.Id) >= node.MaxLevels);
                }))
                    record.Offer.Clear();

                if (points > 0 || cards > 0 || toughSkin >= 0)
                    Plugin.Log.LogInfo($"Run: {record.Name}'s file moved to 1.5.0: {points} points and {cards} cards back{(toughSkin >= 0 ? ", Tough Skin is now Rally" : "")}");
            }
            run.Version = Math.Max(run.Version, 2);
        }

        // Adds an entry to the ship log: one line, cut to length, with rich text tags disarmed.
        internal static void AddLog(string kind, string who, string text)
        {
            var round = StartOfRound.Instance;
            if (!IsHost || round == null || string.IsNullOrEmpty(text)) return;
            // Flattened and cut to 120 characters before escaping, so the cut can never split a
            // noparse wrapper.
            text = text.Replace('\n', ' ').Replace('\r', ' ');
            if (text.Length > LogLength) text = text.Substring(0, LogLength);
            // Every '<' is wrapped in noparse, so the text cannot open a rich text tag.
            text = text.Replace("<", "<noparse><</noparse>");
            var log = _run.Log;
            // Ids count up from the last entry, starting at 1.
            int id = log.Count > 0 ? log[log.Count - 1].Id + 1 : 1;
            int day = round.gameStats != null ? round.gameStats.daysSpent : 0;
            var entry = new LogEntry { Id = id, Day = day, Kind = kind ?? "", Who = who ?? "", Text = text };
            ShipLog.Stamp(entry);
            log.Add(entry);
            ShipLog.Fold(log, LogCap);
        }

        // Runs an old-style file through the migration in both modes and logs the result.
        internal static void TestMigration()
        {
            foreach (int mode in new[] { 0, 1 })
            {
                var record = new PlayerRecord { Id = "test", Name = "Migration test " + mode, Department = "Hauler", Points = 1 };
                foreach (string node in RemovedNodes)
                    record.Nodes.Add(new NodeLevel { Node = node, Levels = 1, Spent = mode == 0 ? 2 : 0 });
                record.Nodes.Add(new NodeLevel { Node = "tight_grip", Levels = 4, Spent = mode == 0 ? 8 : 0 });
                record.Perks.Add("tough_skin");
                record.Offer.Add(new DraftCard { Kind = "passive", Id = "steady_load" });
                record.Temp.Add("revive");
                // Through JSON, the way a save reads it back.
                var run = JsonUtility.FromJson<RunState>(JsonUtility.ToJson(new RunState
                {
                    Version = 1, Mode = mode, Players = new List<PlayerRecord> { record }
                }));
                try
                {
                    Migrate(run);
                    var moved = run.Players[0];
                    var grip = moved.Node("tight_grip");
                    Plugin.Log.LogInfo($"Run: test migration, {(mode == 1 ? "draft" : "pick your own")}: points {moved.Points}, waiting {moved.Waiting}, " +
                        $"nodes [{string.Join(", ", moved.Nodes.Select(level => $"{level.Node} {level.Levels}"))}], " +
                        $"tight grip {(grip != null ? grip.Levels : 0)} of {Tree.Get("tight_grip")?.MaxLevels ?? 0}, " +
                        $"perks [{string.Join(", ", moved.Perks)}], offer {moved.Offer.Count}, temp {moved.Temp.Count}, version {run.Version}");
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Run: test migration failed: {e}"); }
            }
        }

        internal static void TestFired()
        {
            Records.TestFired();
        }

        // Sends two requests the host must refuse, to check the refusal reaches the player.
        internal static void TestRefusal()
        {
            if (!IsHost) return;
            // Client id 0 is the host, so these go against the host's own file.
            HandleAsk(0, new Ask { Kind = "buy", Node = "no_such_upgrade" });
            HandleAsk(0, new Ask { Kind = "reroll" });
        }

        // Writes the run into the game's save file; without force only when that file already exists.
        internal static void Save(bool force = false)
        {
            var round = StartOfRound.Instance;
            // Challenge files are never written to.
            if (!IsHost || round == null || round.isChallengeFile || GameNetworkManager.Instance == null) return;
            try
            {
                string file = GameNetworkManager.Instance.currentSaveFileName;
                // Without force, a save file that does not exist yet is not created here.
                if (!force && !ES3.FileExists(file)) return;
                ES3.Save(SaveKey, JsonUtility.ToJson(_run), file);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Run: couldn't save the employee files: " + e.Message);
            }
        }
    }
}
