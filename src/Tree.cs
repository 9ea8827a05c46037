/*
 * Holds the mod's skill tree as static tables and answers questions about it. Departments and
 * Nodes are built by field initializers, most cards through the small factories U, P, S and Also.
 * The static constructor then indexes every card by Id and collects the names of the terminal
 * upgrades the cards give. These two indexes are the only state shared after start-up, and Get,
 * CostOf, TestCosts, BorrowedCount and IsTreeUpgrade all read from them. CostOf prices one level
 * of a card. Offers, SharedFrom, Borrowed, BorrowedCount and CanBorrow decide which cards a
 * player's department sees and which passives an Unemployed player may take from other
 * departments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MoreShipUpgrades.UI.TerminalNodes;

namespace BrariDex
{
    // The skill tree: the departments, and every card a player can fill. A SPECIALTY is a
    // department's base ability. A PASSIVE from another department can be borrowed by an
    // Unemployed player with Jack of All Trades.
    internal static class Tree
    {
        /// <summary>
        /// Branch name for cards every department gets. Borrowed rejects cards in this branch, so a
        /// Shared card is never counted as borrowed.
        /// </summary>
        internal const string Shared = "Shared";
        /// <summary>
        /// Used both as the fallback department's name and as a branch. CanBorrow only lets a
        /// player whose Department equals this string borrow, and Borrowed rejects this branch's
        /// own passives.
        /// </summary>
        internal const string Unemployed = "Unemployed";

        /// <summary>
        /// P assigns this as Cost. Because P never sets Upgrade, CostOf charges it flat for every
        /// level: a three-level passive costs 2 + 2 + 2 = 6 points.
        /// </summary>
        internal const int PassiveCost = 2;
        /// <summary>
        /// S assigns this as Cost. CostOf charges 1 point instead for the first level, so a
        /// three-level specialty such as danger_sense costs 1 + 2 + 2 = 5 points in all.
        /// </summary>
        internal const int SpecialtyCost = 2;

        /// <summary>
        /// GetDepartment searches this list in order and returns the first exact name match. Only
        /// the Unemployed entry sets Fallback.
        /// </summary>
        internal static readonly List<Department> Departments = new List<Department>
        {
            new Department
            {
                // Department names are compared with plain string equality in Offers, SharedFrom
                // and GetDepartment. Each Branch and Also entry in Nodes must therefore match one
                // of these names exactly, case included, or the card is offered to no one.
                Name = "Scout",
                Description = "Finds the way, and hears what waits behind the next door.",
            },
            new Department
            {
                Name = "Hauler",
                Description = "Carries the loot.",
            },
            new Department
            {
                Name = "Security",
                Description = "Fights the monsters, and stands between them and the crew.",
            },
            new Department
            {
                Name = "Operator",
                Description = "Runs the terminal and the radar from the ship.",
            },
            new Department
            {
                Name = "Medic",
                Description = "Keeps the crew alive, and pulls off what's eating them.",
            },
            new Department
            {
                Name = "Engineer",
                Description = "Handles traps and gadgets in person, and turns them on the monsters.",
            },
            new Department
            {
                Name = "Hacker",
                Description = "Works the facility's own systems: doors, locks and what the monsters sense. " +
                              "Their skill tablet shows the codes of the doors and traps around them, through walls.",
            },
            new Department
            {
                Name = Unemployed,
                Description = "No desk, no title. Takes whatever job is left.",
                Fallback = true,
            },
        };

        /// <summary>
        /// Card Ids are the keys of ById, which uses the default case-sensitive comparer. U uses
        /// the upgrade's display name as the Id, so upgrade cards are found as "Clay Glasses" while
        /// other cards are found by snake_case ids such as "danger_sense". A prerequisite is named
        /// by Id in Requires, for example "revive" or "field_hacker".
        /// </summary>
        internal static readonly List<Node> Nodes = new List<Node>
        {
            // ----- Shared -----
            new Node
            {
                // Written out in full rather than through P so that its Cost can be 1 instead of
                // PassiveCost. The same applies to taser_uplink and turret_hijack at 3.
                // Remote_rig, reprogram, turret_command, detonator and door_web are also written
                // out because P has no way to set Requires.
                Id = "tablet_refit",
                Label = "Tablet Refit",
                Branch = Shared,
                Cost = 1,
                Description = "Pings that reach farther and say more, and a clearer tablet picture.",
                Detail = "A ping reaches 30 m and shows only what kind of thing it marks. Each level adds 20 m and more to read, and takes a fifth off the tablet's interference and glitches. " +
                         "The tablet in your slot turns bronze, then silver, then gold.",
                Levels = new[]
                {
                    "50 m, and pings name things. 20% less interference. Bronze, MK III.",
                    "70 m, and pings show the distance. 40% less. Silver, MK IV.",
                    "90 m, scrap shows its value, half the garbling. 60% less. Gold, MK V.",
                },
            },
            U(Shared, "Running Shoes", "Run faster."),
            U(Shared, "Bigger Lungs", "Sprint for longer.", 0, 2),
            U(Shared, "Stimpack", "More health."),
            U(Shared, "Back Muscles", "What you carry weighs less."),
            U(Shared, "Strong Legs", "Jump higher."),
            U(Shared, "Reinforced Boots", "Less fall damage."),
            U(Shared, "Climbing Gloves", "Climb ladders faster."),
            U(Shared, "Hiking Boots", "Slopes slow you less."),
            U(Shared, "Lithium Batteries", "Your items' batteries last longer."),

            // ----- Scout -----
            S("Scout", "danger_sense", "Danger Sense",
                "A warning when a monster comes for you, and a ping on it.",
                "A monster chasing you, or closing in fast, sets off a warning and is pinged for the crew through walls. The same monster pings at most every 8 s.",
                null,
                "From 14 m. The box lasts 3 s, garbled.",
                "From 20 m. 5 s, faintly garbled.",
                "From 26 m, with an arrow. 8 s, clean."),
            U("Scout", "Traction Boots", "Turn and change direction faster."),
            U("Scout", "Carbon Kneejoints", "Crouching slows you less."),
            U("Scout", "Oxygen Canisters", "Your breath lasts longer under water."),
            U("Scout", "Rubber Boots", "Water slows you less."),
            U("Scout", "Clay Glasses", "Spot the Clay Surgeon from farther away.", 1),
            U("Scout", "Better Scanner", "Scan farther, and through walls at higher levels."),
            P("Scout", "pathfinder", "Pathfinder",
                "The way to the nearest exit, on your tablet.",
                "Inside, when an exit is close enough, your tablet shows how far it is to walk and which way to turn.",
                "Exits within 50 m.", "Within 100 m.", "Within 150 m."),
            P("Scout", "point_man", "Point Man",
                "Hear what waits behind a door.",
                "Tablet up, hold left click 0.8 s on a door or an exit: you hear how many monsters wait within 12 m behind it, and how close. The crew sees CLEAR or CONTACT on it. Wait 6 s."),
            P("Scout", "lure", "Lure",
                "Send running footsteps to a far spot.",
                "Tablet up, hold left click 0.6 s on a far spot: running footsteps start there. Monsters that hunt by sound, such as Eyeless Dogs, go after them.",
                "Up to 25 m away. Runs 8 m for 4 s. Wait 60 s.",
                "Up to 32 m. Runs 12 m for 7 s. Wait 55 s.",
                "Up to 40 m. Runs 16 m for 10 s. Wait 45 s."),
            P("Scout", "sonar_sweep", "Sonar Sweep",
                "See monsters and crewmates around you through walls.",
                "On the SONAR tab, click: for 6 s the tablet shows up to 6 monsters and 3 crewmates around you, through walls.",
                "Reaches 25 m. Wait 90 s.", "Reaches 35 m. Wait 75 s.", "Reaches 45 m. Wait 60 s."),

            // ----- Hauler -----
            S("Hauler", "tight_grip", "Tight Grip",
                "Keep what you carry when the teleporter beams you up.",
                "The ship's teleporter makes you drop everything. Tight Grip keeps some of it, the item in your hands first.",
                null,
                "Keep the item in your hands.", "Keep 2 items.", "Keep everything you carry."),
            U("Hauler", "Deeper Pockets", "Carry more two-handed items."),
            U("Hauler", "Mechanical Arms", "Reach items and doors from farther away."),
            U("Hauler", "Quick Hands", "Interact faster."),
            U("Hauler", "TZP Buffer", "TZP lasts longer, with fewer side effects."),
            P("Hauler", "heave", "Heave",
                "Throw the item in your hands where you look.",
                "Tablet up, hold left click 0.4 s with an item in your hands: it flies where you aim, or to a teammate's feet. Two-handed items go 60% as far. Wait 3 s.",
                "Up to 10 m.", "Up to 15 m.", "Up to 20 m.", "Up to 30 m."),
            P("Hauler", "haul_bonus", "Haul Bonus",
                "+25% XP for the scrap you carry onto the ship.",
                "Scrap you carry onto the ship gives 25% more XP at the end of the day."),
            P("Hauler", "express_delivery", "Express Delivery",
                "Beam the item in your hands to the ship.",
                "Look straight up with an item in your hands, tablet up, and hold left click 2 s: the ship's teleporter beams it aboard. It needs the crew's teleporter, ready.",
                "Once a day.", "Twice a day.", "Three times a day."),
            P("Hauler", "cargo_shorts", "Cargo Shorts",
                "More hotbar slots, for you alone.",
                "Extra slots at the end of your hotbar hold anything, up to 6 hotbar slots in all. Press 5/6 or scroll to reach them. Lose a slot and what's in it drops.",
                "One more slot.", "Two more slots."),
            Also(P("Hauler", "loot_sense", "Loot Sense",
                    "Scan for the most valuable scrap around you as you walk.",
                    "On the LOOT SENSE tab, click: for a few seconds, the five most valuable pieces of scrap close around you are marked on the tablet as you walk, with their value and how far they are.",
                    "Within 12 m, for 6 s. Wait 60 s.", "Within 16 m, for 9 s. Wait 50 s.", "Within 20 m, for 12 s. Wait 40 s."),
                "Scout"),

            // ----- Security -----
            S("Security", "taunt", "Taunt",
                "Make the monsters near you come after you.",
                "On its tab, or in AUTO with nothing else to lock on to, hold left click 1 s: the monsters near you come after you for 5 s, so your crew can get away.",
                null,
                "Monsters within 8 m. Wait 90 s.", "Within 12 m. Wait 70 s.", "Within 16 m. Wait 50 s."),
            U("Security", "Protein Powder", "Shovels and signs hit harder."),
            U("Security", "Hollow Point", "The shotgun hits harder.", 2),
            U("Security", "Long Barrel", "The shotgun reaches farther.", 2),
            U("Security", "Silver Bullets", "The shotgun can kill Ghost Girls."),
            U("Security", "Sleight of Hand", "Reload the shotgun faster."),
            U("Security", "Beekeeper", "Bees and Butler hornets hurt you less."),
            U("Security", "Fedora Suit", "Butlers don't attack right away when you're alone with them.", 2),
            Also(P("Security", "stun_hits", "Stun Hits",
                    "Your melee hits stun monsters for a moment.",
                    "Every shovel or knife hit also stuns the monster for 0.6 s, often long enough to land the next one."),
                "Hauler"),
            P("Security", "cover", "Cover",
                "Take half of the hits a teammate takes.",
                "Tablet up, hold left click 0.75 s on a teammate within 6 m: half of every hit of 2 or more they take lands on you. It ends if you're 15 m apart. Wait 40 s.",
                "Covers for 12 s.", "For 18 s.", "For 24 s."),
            P("Security", "deer_in_headlights", "Deer in Headlights",
                "Freeze a monster with your flashlight.",
                "Keep a monster within 6 m in your lit flashlight's beam for 1 s: it freezes for 2.5 s, for 10% of the battery. Not the same one again for 10 s. Wait 30 s."),
            P("Security", "mark_target", "Mark Target",
                "A monster takes more damage from everyone.",
                "Tablet up, hold left click 0.4 s on a monster within 25 m: every hit on it does more damage, and the crew's tablets show it through walls.",
                "Marks for 10 s, +25% damage. Wait 60 s.", "12 s, +35% damage. Wait 50 s.", "15 s, +50% damage. Wait 40 s."),
            P("Security", "holster", "Holster",
                "A dedicated hotbar slot for a weapon only.",
                "One weapon-only slot at the end of your hotbar (shovels, signs, knives, shotgun, zap gun). Weapons prefer it automatically when picked up; other loot never enters it. Press 5 (its slot key) or scroll to reach it."),

            // ----- Operator -----
            S("Operator", "lifeline", "Lifeline",
                "From the ship, save a teammate who would die.",
                "While you're on the ship, a teammate who would die is kept at 10 health and beamed aboard. No teleporter needed. It's their one death save of the day.",
                null,
                "Once a day.", "Twice a day.", "Three times a day."),
            U("Operator", "Walkie GPS", "Your walkie shows your position and the time."),
            U("Operator", "Malware Broadcaster", "Your terminal codes destroy turrets and mines."),
            Also(P("Operator", "radar_ping", "Radar Ping",
                    "Monsters show on the ship's radar.",
                    "While you're in the crew, monsters show as red dots on the ship's radar map for everyone."),
                "Scout"),
            P("Operator", "overseer", "Overseer",
                "XP from the crew's haul on days you stay out.",
                "On days you never go inside and make it back alive, your scrap XP is at least 3/4 of the looters' average. Every Operator has it."),
            P("Operator", "overwatch", "Overwatch",
                "Watch over the teammate the radar shows.",
                "In the Ops Console, press W: the teammate on the radar gets danger warnings and the way out, and you see the monsters near them. Three times a day.",
                "Watches for 45 s.", "For 60 s.", "For 90 s."),
            P("Operator", "insertion", "Insertion",
                "Beam the crew down next to a teammate inside.",
                "Tablet up, hold left click 1 s on the inverse teleporter's button while the radar shows a teammate inside: the next beam-down lands everyone 2 to 6 m from them. Once a day."),
            P("Operator", "remote_override", "Remote Override",
                "Switch off a trap from the Ops Console.",
                "In the Ops Console, left click a turret, mine or spike trap within 40 m of the teammate the radar shows: it switches off like its code.",
                "Every 20 s.", "Every 12 s.", "Every 6 s."),
            new Node
            {
                Id = "taser_uplink",
                Label = "Taser Uplink",
                Branch = "Operator",
                Cost = 3,
                Description = "Stun a monster near a teammate from the Ops Console.",
                Detail = "In the Ops Console, left click a monster within 10 m of a teammate: it's stunned like a stun grenade, then can't be stunned this way for 10 s.",
                Levels = new[]
                {
                    "Stuns for 2 s, every 60 s.",
                    "3 s, every 45 s.",
                    "4 s, every 30 s.",
                },
            },
            new Node
            {
                Id = "turret_hijack",
                Label = "Turret Hijack",
                Branch = "Operator",
                Cost = 3,
                Description = "Turn a turret on the monsters from the Ops Console.",
                Detail = "In the Ops Console, right click a turret within 40 m of the teammate the radar shows: it shoots monsters for 15 s. Once per turret a day, every 60 s.",
            },

            // ----- Medic -----
            S("Medic", "field_surgeon", "Field Surgeon",
                "Revive more often, and in the end anywhere.",
                "Your Revive works more times per quota, and at the last level wherever the body lies. It needs Revive.",
                "revive",
                "Revive twice per quota.", "Three times per quota.", "Three times, also on the moon and in the facility."),
            U("Medic", "Medical Nanobots", "Your health heals back higher by itself."),
            U("Medic", "Effective Bandaids", "Your health heals back faster by itself."),
            U("Medic", "Sick Beats", "Boomboxes boost players nearby."),
            U("Medic", "Weed Genetic Manipulation", "The weed killer works better."),
            P("Medic", "field_medic", "Field Medic",
                "Heal a teammate.",
                "Tablet up, hold left click 1 s on a teammate: it heals them and stops bleeding and limping. With no one in front of you, the nearest hurt one within 4 m. Wait 20 s.",
                "Heals 30.", "Heals 45.", "Heals 60."),
            P("Medic", "revive", "Revive",
                "Once per quota, bring a teammate back on the ship.",
                "Once per quota, tablet up, hold left click 1.5 s on a dead teammate's body inside the ship: they come back next to you."),
            Also(P("Medic", "pry_off", "Pry Off",
                    "Tear a Snare Flea, Tulip Snakes or the Cadaver growth off a teammate.",
                    "Tablet up, hold left click 0.5 s on a teammate within 4 m: a flea drops off, snakes let go, the growth shrinks by a third. An orange ! shows who needs it. Wait 25 s."),
                "Security"),
            P("Medic", "vital_signs", "Vital Signs",
                "See hurt teammates' health through walls.",
                "With the tablet up, hurt teammates within 40 m show through walls with their health: red when critical, orange under half."),

            // ----- Engineer -----
            S("Engineer", "overclock", "Overclock",
                "Field Hacker keeps traps off longer and reaches farther.",
                "Traps you switch off with Field Hacker stay off longer, and you reach them from farther away. It needs Field Hacker.",
                "field_hacker",
                "Off 30 s longer. Reach +2 m.", "Off 60 s longer. Reach +4 m.", "Off 90 s longer. Reach +6 m, and every trap within 8 m goes off too."),
            U("Engineer", "Aluminium Coils", "A better zap gun.", 2),
            U("Engineer", "Jet Fuel", "The jetpack speeds up faster.", 1),
            U("Engineer", "Jetpack Thrusters", "The jetpack flies faster.", 1),
            P("Engineer", "field_hacker", "Field Hacker",
                "Switch off a turret, mine or spike trap.",
                "Tablet up, hold left click 1.5 s on a turret, mine or spike trap within 4 m: it switches off like its terminal code. Wait 15 s."),
            new Node
            {
                Id = "remote_rig",
                Label = "Remote Rig",
                Branch = "Engineer",
                Cost = 2,
                Requires = "field_hacker",
                Description = "Field Hacker and Reprogram work from farther away.",
                Detail = "Field Hacker and Reprogram reach a trap you can see from farther than 4 m. Overclock adds its reach on top. It needs Field Hacker.",
                Levels = new[]
                {
                    "Up to 10 m.", "Up to 18 m.", "Up to 25 m.",
                },
            },
            P("Engineer", "mechanic", "Mechanic",
                "The Cruiser takes 60% less damage while you drive.",
                "While you drive the Cruiser, each point of damage it takes has a 60% chance to do nothing."),
            new Node
            {
                Id = "reprogram",
                Label = "Reprogram",
                Branch = "Engineer",
                Cost = 2,
                Requires = "field_hacker",
                Description = "Turn a switched-off mine or turret on the monsters.",
                Detail = "Hold left click on a switched-off mine or turret within 4 m. A rigged mine only goes off for monsters, two at a time. A turret shoots monsters, once per turret a day. Wait 20 s. It needs Field Hacker.",
                Levels = new[]
                {
                    "A turret fires for 12 s.", "For 18 s.", "For 24 s.",
                },
            },
            new Node
            {
                Id = "turret_command",
                Label = "Turret Command",
                Branch = "Engineer",
                Cost = 2,
                Requires = "reprogram",
                Description = "Your sentry turrets fire at the monster you click.",
                Detail = "With a turret of yours running, hold left click 0.3 s on a monster: for 8 s your turrets fire at it wherever it is in their sight. Wait 5 s. It needs Reprogram.",
                Levels = new[]
                {
                    "Turrets fire at your target.", "Turrets run 8 s longer.", "Turrets turn twice as fast.",
                },
            },
            new Node
            {
                Id = "detonator",
                Label = "Detonator",
                Branch = "Engineer",
                Cost = 2,
                Requires = "field_hacker",
                Description = "Blow a switched-off or rigged mine from afar.",
                Detail = "Tablet up, hold left click 0.5 s on a switched-off or rigged mine within 25 m: it blows at once and kills players within 6 m too. Its kills are yours. Wait 10 s. It needs Field Hacker.",
            },
            Also(P("Engineer", "lockpick", "Lockpick",
                    "Pick a locked door in a minigame on the tablet.",
                    "Click a locked door within 2 m. Tumblers spin: click as each notch passes the pick. A miss knocks one back, and the lock clicks for monsters to hear.",
                    "Three tumblers.", "Wider notches, slower spin.", "Two tumblers."),
                "Hacker", "Scout"),

            // ----- Hacker -----
            S("Hacker", "backdoor", "Backdoor",
                "Open big secure doors from afar; later crack locked doors.",
                "Tablet up, hold left click 0.8 s on a big secure door: it opens or closes, no terminal needed. From level 2, a locked door's lock comes up to crack by signal.",
                null,
                "Reach 12 m. Wait 20 s.", "Reach 20 m, and cracks locked doors. Wait 15 s.", "Reach 30 m. Wait 10 s."),
            P("Hacker", "lockdown", "Lockdown",
                "Lock a door for a while.",
                "Tablet up, hold left click 0.6 s on a door within 6 m (25 m on a Hacker's tablet): monsters that can't break doors go around, and teammates can still pick it. Wait 40 s.",
                "Locks for 20 s.", "For 30 s.", "For 40 s."),
            new Node
            {
                Id = "door_web",
                Label = "Door Web",
                Branch = "Hacker",
                Cost = 2,
                Requires = "lockdown",
                Description = "Shut and lock every door around a monster.",
                Detail = "Hold left click 0.5 s on a monster within Lockdown's reach: every door within 10 m of it shuts and locks. Wait 60 s. It needs Lockdown.",
                Levels = new[]
                {
                    "Locks for 10 s.", "For 15 s.", "For 20 s.",
                },
            },
            P("Hacker", "ghost_signal", "Ghost Signal",
                "A monster can't see or hurt you for a few seconds.",
                "Tablet up, hold left click 0.4 s on a monster within 12 m: it loses track of you and can't hurt you. A crossed-out eye shows over it. Wait 45 s.",
                "For 4 s.", "For 6 s.", "For 8 s, and it can't hurt anyone."),
            P("Hacker", "trap_codes", "Trap Codes",
                "Switch off a trap from 25 m, even through a wall.",
                "Tablet up, hold left click 0.5 s on a working turret, mine or spike trap within 25 m, even through walls: it switches off like its terminal code.",
                "Every 30 s.", "Every 20 s.", "Every 10 s."),
            P("Hacker", "map_download", "Map Download",
                "See the ship's radar around you for 10 s.",
                "On the MAP tab, click: for 10 s the radar view around you shows in the tablet's corner. Wait 60 s."),
            P("Hacker", "spoof", "Spoof",
                "Hide a teammate from the monsters near them.",
                "Hold left click 0.5 s on a teammate within 15 m: for 4 s the monsters within 15 m of them can't see or hurt them. Wait 45 s."),
            P("Hacker", "long_range_antenna", "Long Range Antenna",
                "Your Hacker skills reach farther.",
                "Backdoor, Lockdown, Door Web, Ghost Signal, Spoof and Trap Codes reach farther, up to the 42 m the tablet locks on to. At level 3 the tablet locks on to 60 m.",
                "+50% reach.", "+100% reach.", "+150% reach, and the tablet locks on to 60 m."),
            P("Hacker", "blackout", "Blackout",
                "Cut the power around you for 8 s.",
                "Inside, on the BLACKOUT tab, hold left click 0.5 s: within 20 m the lights go out, traps switch off and big doors open for 8 s. Wait 90 s."),

            // ----- Unemployed -----
            S(Unemployed, "jack_of_all_trades", "Jack of All Trades",
                "Borrow passives from the other departments.",
                "Borrow passives from other departments, up to your level. In Random Cards, pick each borrowed passive for free and draw its upgrades in later hands. " +
                    "A transfer gives back points.",
                null,
                "Borrow one passive.", "Borrow two."),
            P(Unemployed, "odd_jobs", "Odd Jobs",
                "You earn 15% more XP.",
                "Every bit of XP you earn is 15% more. It adds up with XP perks, to at most double XP."),
            P(Unemployed, "fill_in", "Fill In",
                "Take a dead teammate's job for the day.",
                "Tablet up, hold left click 2 s on a dead teammate's body within 4 m: until the next landing or their revive, you have their department passives.",
                "Once a day.", "Twice a day.", "Three times a day."),
        };

        // Every card by id, and the names of the upgrades the tree gives.
        private static readonly Dictionary<string, Node> ById = new Dictionary<string, Node>();
        /// <summary>
        /// Compared ignoring case, unlike ById. IsTreeUpgrade("running shoes") therefore finds
        /// "Running Shoes", while Get("running shoes") returns null.
        /// </summary>
        private static readonly HashSet<string> Upgrades = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// C# runs all static field initializers, in textual order, before this body. Departments
        /// and Nodes are therefore fully built when the loop reads them.
        /// </summary>
        static Tree()
        {
            // One pass over every card fills both indexes. Nothing here checks that Requires or
            // Also point at real ids or departments.
            foreach (Node node in Nodes)
            {
                // Assigning through the indexer instead of Add means a repeated Id does not throw.
                // The later card in Nodes silently replaces the earlier one in ById, although both
                // stay in Nodes.
                ById[node.Id] = node;
                // Among the entries shown, only cards built by U set Upgrade, so the set holds
                // exactly the upgrade names of the U cards.
                if (node.Upgrade != null) Upgrades.Add(node.Upgrade);
            }
        }

        // A card that gives a Lethal Company Upgrade, named and priced after it.
        private static Node U(string branch, string upgrade, string description,
            int maxCost = 0, int laterCost = 0)
        {
            // Id, Label and Upgrade are all the same upgrade name, and Cost keeps its default
            // because CostOf prices these cards from the terminal. A maxCost of 0 leaves CostOf's
            // cap at 3 and a laterCost of 0 sets no floor. For example, Bigger Lungs (0, 2) is
            // capped at 3 and costs at least 2 after its first level, while Clay Glasses (1) never
            // costs more than 1.
            return new Node
            {
                Id = upgrade,
                Label = upgrade,
                Branch = branch,
                Upgrade = upgrade,
                Description = description,
                MaxCost = maxCost,
                LaterCost = laterCost,
            };
        }

        // A passive that is a bar in a department branch.
        private static Node P(string branch, string id, string label, string description,
            string detail, params string[] levels)
        {
            // A call with no level lines stores null, not an empty array. For example, point_man
            // and haul_bonus get null Levels, while cargo_shorts gets two entries and heave gets
            // four.
            return new Node
            {
                Id = id,
                Label = label,
                Branch = branch,
                Description = description,
                Detail = detail,
                Cost = PassiveCost,
                Levels = levels.Length != 0 ? levels : null,
            };
        }

        // A base ability: bars in a department card, 2 points apiece.
        private static Node S(string branch, string id, string label, string description,
            string detail, string requires, params string[] levels)
        {
            // Unlike P, this stores the levels array as given, even when it is empty, and passes
            // the prerequisite through. Field_surgeon requires "revive" and overclock requires
            // "field_hacker", while the other specialties pass null.
            return new Node
            {
                Id = id,
                Label = label,
                Branch = branch,
                Description = description,
                Detail = detail,
                Cost = SpecialtyCost,
                Requires = requires,
                Levels = levels,
                Specialty = true,
            };
        }

        // A passive that is a bar in more than one department: branched by its first department,
        // offered by all of them (see Node.Also).
        private static Node Also(Node node, params string[] departments)
        {
            // Also changes the node it is given and hands back the same instance, so it can wrap a
            // P call inside the list initializer. A second call would replace the earlier
            // department list rather than add to it. For example, lockpick stays branched under
            // Engineer and is also offered to Hacker and Scout.
            node.Also = departments;
            return node;
        }

        // Whether a card is offered to a department: in its branch, or also offered there.
        internal static bool Offers(Node node, string department)
        {
            // A null node or null department always gives false. Array.IndexOf matches whole
            // strings exactly, so Offers(lockpick, "Scout") is true through Also, Offers(lockpick,
            // "Engineer") is true through Branch, and Offers(lockpick, "scout") is false.
            return node != null && department != null && (
                node.Branch == department ||
                (node.Also != null && Array.IndexOf(node.Also, department) >= 0));
        }

        // Whether a card is offered to a department other than its branch (a shared passive).
        internal static bool SharedFrom(Node node, string department)
        {
            // Stun_hits is branched under Security and also listed for Hauler.
            // SharedFrom(stun_hits, "Hauler") is therefore true, while SharedFrom(stun_hits,
            // "Security") is false because that is its own branch.
            return node != null && node.Branch != department && Offers(node, department);
        }

        // The bar with this id, or null.
        internal static Node Get(string id)
        {
            // The null check comes first because Dictionary.TryGetValue throws on a null key. With
            // the check, a null id simply gives null.
            return id != null && ById.TryGetValue(id, out Node node) ? node : null;
        }

        // What level 'owned' costs to buy.
        //
        // A specialty's first level costs 1 point, so you can start one for a single point,
        // then pay its cost a level. Other cards that give no upgrade cost their own cost.
        //
        // A card that gives an upgrade costs what the upgrade costs in the terminal, capped at
        // its max cost (3 if none is set), and after the first level at least its later cost.
        internal static int CostOf(Node node, int owned, CustomTerminalNode upgrade = null)
        {
            // A missing card costs nothing, so TestCosts and any caller can pass Get's result
            // straight through.
            if (node == null) return 0;
            // Owned counts levels already bought, so 0 means the first level is being priced. A
            // negative count is treated the same way and also costs 1.
            if (node.IsSpecialty && owned <= 0) return 1;
            // Every card that is not an upgrade card is charged its fixed Cost at every level. For
            // example, tablet_refit costs 1 each time, and taser_uplink costs 3 each time.
            if (!node.IsLgu) return node.Cost;

            // A MaxCost of 0, the default left by U, means the cap is 3.
            int max = node.MaxCost > 0 ? node.MaxCost : 3;
            // The terminal entry is looked up by the upgrade's name only when the caller did not
            // supply one. TestCosts supplies it to avoid repeating the lookup for every level.
            upgrade ??= Lgu.Find(node.Upgrade);
            // The terminal price for this level is clamped to the cap. If the upgrade cannot be
            // found, the cap itself is charged. For example, Hollow Point (max 2) with a terminal
            // price of 5 costs 2, and Clay Glasses always costs at most 1.
            int cost = upgrade != null ? Math.Min(max, Lgu.Cost(upgrade, owned)) : max;
            // The first level ignores LaterCost, so the cheapest way into an upgrade card is
            // whatever the capped terminal price gives.
            if (owned < 1) return cost;
            // The floor is applied after the cap, so a LaterCost above the cap would win. For
            // example, Bigger Lungs (cap 3, later cost 2) with a terminal price of 1 at owned = 1
            // costs max(1, 2) = 2, and with a terminal price of 4 it costs min(3, 4) = 3.
            return Math.Max(cost, node.LaterCost);
        }

        // A check in the log of what a level costs to buy: the first level, and every level in order.
        internal static void TestCosts()
        {
            // These are the names Get is called with, so they must be exact Ids. The specialties
            // use snake_case ids, and the upgrade cards use their display names with spaces.
            string[] ids = { "danger_sense", "tight_grip", "Clay Glasses", "Jet Fuel",
                "Jetpack Thrusters", "Aluminium Coils", "Hollow Point", "Long Barrel", "Fedora Suit",
                "Bigger Lungs" };
            foreach (string id in ids)
            {
                // The lookup is case-sensitive. A name that is misspelt or differs in case gives
                // null.
                Node node = Get(id);
                // A name with no card is skipped without writing anything to the log.
                if (node == null) continue;
                // Only upgrade cards need the terminal entry. It is looked up once here and then
                // reused for every level.
                CustomTerminalNode upgrade = node.IsLgu ? Lgu.Find(node.Upgrade) : null;
                // Upgrade cards take their level count from the terminal upgrade through
                // Lgu.MaxLevels. When the upgrade is not found, the count is 0, so the card logs
                // no costs and a total of 0. Other cards use their own MaxLevels.
                int levelCount = node.IsLgu ? (upgrade != null ? Lgu.MaxLevels(upgrade) : 0) : node.MaxLevels;
                List<int> costs = new List<int>();
                int total = 0;
                // N is the number of levels already owned, so CostOf(node, n) prices buying level
                // n + 1. For a specialty, n = 0 gives the 1-point opening level.
                for (int n = 0; n < levelCount; n++)
                {
                    int cost = CostOf(node, n, upgrade);
                    costs.Add(cost);
                    total += cost;
                }
                // Each card writes one line with its first level's cost, the sum, the level count
                // and each cost in order. A card with no levels reports 0 for its first level. If
                // danger_sense has three levels, the line reads "first level 1, 5 for all 3 levels
                // [1 2 2]".
                Plugin.Log.LogInfo($"Tree: test cost of {node.Label}: first level {(costs.Count > 0 ? costs[0] : 0)}, {total} for all {levelCount} levels [{string.Join(" ", costs)}]");
            }
        }

        // Whether a passive can be borrowed: it belongs to a department, not to Shared or Unemployed.
        internal static bool Borrowed(Node node)
        {
            // Passives in Shared and Unemployed's own passives can never be borrowed, for example
            // odd_jobs and fill_in. Node is read without a null check, so callers must pass a real
            // card. BorrowedCount checks for null before calling this, but CanBorrow does not.
            return node.IsPassive && node.Branch != Shared && node.Branch != Unemployed;
        }

        // How many passives a player has currently borrowed from other departments.
        internal static int BorrowedCount(PlayerRecord record)
        {
            // Each entry in record.Nodes counts when its id names a borrowable passive that the
            // player's own department is not offered. Passives of the player's own branch, or
            // passives listed for it through Also, are not counted. Entries whose id Get cannot
            // find are ignored.
            return record.Nodes.Count(level =>
            {
                // Each owned entry stores the card's Id, which is why the card is looked up
                // through Get.
                Node node = Get(level.Node);
                // Offers is checked against the player's current department. A passive that the
                // department is offered through Also therefore never uses up a borrowing slot.
                return node != null && Borrowed(node) && !Offers(node, record.Department);
            });
        }

        // Whether an Unemployed player may borrow this passive: not owned yet, and a free
        // Jack of All Trades slot left.
        internal static bool CanBorrow(PlayerRecord record, Node node)
        {
            // Borrowing needs all four checks to pass, in order: the player is Unemployed, the
            // card is a department passive, the card is not already owned, and the player has a
            // free slot. Slots equal the player's Jack of All Trades level. At level 2 with one
            // passive borrowed, 1 < 2 allows one more. At level 1 with one borrowed, or with no
            // Jack of All Trades at all, borrowing is refused.
            return record.Department == Unemployed &&
                   Borrowed(node) &&
                   record.LevelOf(node.Id) <= 0 &&
                   BorrowedCount(record) < record.LevelOf("jack_of_all_trades");
        }

        /// <summary>
        /// Reports whether an upgrade name belongs to one of the tree's U cards, using the
        /// case-insensitive Upgrades set.
        /// </summary>
        internal static bool IsTreeUpgrade(string upgrade)
        {
            // Null is answered with false directly instead of being looked up in the set.
            return upgrade != null && Upgrades.Contains(upgrade);
        }

        /// <summary>
        /// Looks up a department by exact, case-sensitive name with a linear search, which is cheap
        /// for the eight entries in Departments.
        /// </summary>
        internal static Department GetDepartment(string name)
        {
            foreach (Department department in Departments)
            {
                // The first entry whose name matches is returned, so a repeated name would hide
                // the later entry.
                if (department.Name == name) return department;
            }
            // An unknown name or null gives null, so callers must handle a missing department.
            return null;
        }
    }
}
