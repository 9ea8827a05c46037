/*
 * Holds the fixed catalog of departments and skill nodes, and answers questions about it: lookups
 * by id, the price of a node's next level, and what an Unemployed player may borrow. The node list
 * is built once, mostly through the helpers U, P and S, each of which fills a Node in one set
 * shape, plus a few nodes written out in full. The static constructor then indexes every node by
 * Id and gathers the names of upgrade nodes. Get turns the id strings held by PlayerRecord entries
 * into nodes, and CostOf and the borrowing checks build on it. Upgrade prices come from an Lgu
 * lookup of the named terminal upgrade, then get capped and floored per node.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariDex
{
    // Departments and their skill nodes. Node levels are passives or bought upgrades.
    internal static class Tree
    {
        /// <summary>
        /// Branch name for nodes every player can take, whatever their department. No Department in
        /// the list below has this name, so GetDepartment(Shared) returns null. Borrowed also
        /// leaves these nodes out, so they never count toward an Unemployed player's borrowing
        /// limit.
        /// </summary>
        internal const string Shared = "Shared";
        /// <summary>
        /// Used both as a department name and as a branch name. CanBorrow lets a player borrow only
        /// when their record's Department equals this string exactly. Borrowed leaves nodes on this
        /// branch out, so Unemployed nodes are never counted as borrowed.
        /// </summary>
        internal const string Unemployed = "Unemployed";
        /// <summary>
        /// Flat per-level price that P and S give their nodes. For nodes priced from their Cost,
        /// CostOf charges this for every level, except the first level of a specialty.
        /// </summary>
        internal const int PassiveCost = 2;
        internal const int SpecialtyCost = 2;

        /// <summary>
        /// Scanned in list order by GetDepartment, so if two entries shared a Name, only the first
        /// could ever be found. Node Branch strings and PlayerRecord.Department values are compared
        /// against these names with plain string equality, so they must match in case and spelling.
        /// </summary>
        internal static readonly List<Department> Departments = new List<Department>
        {
            new Department
            {
                // Compared ordinally and case-sensitively, both against node Branch values in
                // BorrowedCount and Borrowed and against the name passed to GetDepartment.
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
                Description = "Works the facility's own systems: doors, locks and what the monsters sense."
                    + " Their skill tablet shows the codes of the doors and traps around them, through walls.",
            },
            new Department
            {
                Name = Unemployed,
                Description = "No desk, no title. Takes whatever job is left.",
                Fallback = true,
            },
        };

        /// <summary>
        /// Read once by the static constructor, which indexes it by Id. A later node with the same
        /// Id as an earlier one replaces it in the index, so Get only ever returns the last one.
        /// Upgrade nodes made by U use the upgrade's display name as their Id, so the ids mix
        /// snake_case passives with names like "Clay Glasses". Nodes written out in full, rather
        /// than through a helper, are the ones whose Cost differs from PassiveCost, or that carry
        /// Requires or Levels without being a specialty.
        /// </summary>
        internal static readonly List<Node> Nodes = new List<Node>
        {
            new Node
            {
                // Built directly rather than through P, so it can cost 1 instead of PassiveCost.
                // It sets no Upgrade, so the static constructor doesn't add it to Upgrades, and
                // IsTreeUpgrade("Signal Booster") is false.
                Id = "signal_booster",
                Label = "Signal Booster",
                Branch = Shared,
                Cost = 1,
                Description = "Your pings reach farther and stay clearer.",
                Detail = "You can ping as far as your pings reach, 30 m. A ping is clear within 40% of that"
                    + " from its spot and garbles more the farther you are from it, until it's out of sight past"
                    + " the reach (walk closer and it comes back). Each level adds 20 m and makes the garbling"
                    + " weaker. A ping between two walkie-talkies that are on is clear at any distance up to half again"
                    + " the reach. Danger Sense pings go just as far.",
                Levels = new[]
                {
                    "Reach 50 m.",
                    "Reach 70 m.",
                    "Reach 90 m, and garbling is half as strong.",
                },
            },
            new Node
            {
                Id = "tablet_refit",
                Label = "Tablet Refit",
                Branch = Shared,
                Cost = 1,
                Description = "A better field tablet: a clearer picture, and a new mark and metal each level.",
                Detail = "Each level takes a fifth off the tablet's interference and off every glitch, and spaces"
                    + " the glitches out. The tablet's model goes up a mark, and the tablet in your slot changes metal:"
                    + " iron, then bronze, silver and gold.",
                Levels = new[] { "MK III, bronze.", "MK IV, silver.", "MK V, gold." },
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

            S("Scout", "danger_sense", "Danger Sense",
                "A warning and an automatic ping when a monster comes for you.",
                "A monster chasing you, or closing in on you fast, sets off a warning (the tablet's icon glows orange;"
                    + " raised, the tablet shows how far and which way) and pings it for the crew like a ping of your"
                    + " own: a box around it, seen through walls, that follows it. Teammates see it by the ping's rules."
                    + " The same monster is pinged at most every 8 seconds.",
                null,
                new[]
                {
                    "Monsters coming for you from up to 14 m away. The box is garbled and lasts 3 seconds.",
                    "From up to 20 m away. The box is faintly garbled and lasts 5 seconds.",
                    "From up to 26 m away, with an arrow showing which way. The box is clean and lasts 8 seconds.",
                }),
            U("Scout", "Traction Boots", "Turn and change direction faster."),
            U("Scout", "Carbon Kneejoints", "Crouching slows you less."),
            U("Scout", "Oxygen Canisters", "Your breath lasts longer under water."),
            U("Scout", "Rubber Boots", "Water slows you less."),
            U("Scout", "Clay Glasses", "Spot the Clay Surgeon from farther away.", 1),
            U("Scout", "Better Scanner", "Scan farther, and through walls at higher levels."),
            P("Scout", "pathfinder", "Pathfinder",
                "Shows the way and the distance to the nearest exit, when it's close enough.",
                "Inside a facility, when the nearest way out is within reach to walk, a line under your"
                    + " crosshair shows it: how far it is to walk, following the real path with its stairs, and which"
                    + " way to turn.",
                "An exit within 50 m.",
                "Within 100 m.",
                "Within 150 m."),
            P("Scout", "point_man", "Point Man",
                "On the tablet (hold Q), click a door to hear what waits behind it.",
                "With the tablet up, hold left click on a door, or on an exit from inside the facility, for 0.8 seconds"
                    + " to listen through it: you hear how many monsters wait within 12 m on the other side, how close the"
                    + " nearest is and how big it is. The crew sees a CLEAR or CONTACT tag on the door for 20 seconds, and"
                    + " Pathfinder's exit line shows it for a minute. Then it needs 6 seconds."),
            P("Scout", "lure", "Lure",
                "On the tablet (hold Q), click a far spot to send running footsteps there.",
                "Standing, look at a far spot with the tablet up and hold left click for 0.6 seconds: running footsteps"
                    + " start there and run on, away from you. Monsters that hunt by sound, such as Eyeless Dogs, Hoarding"
                    + " bugs and Baboon hawks, go after them; Brackens, Coilheads and Jesters don't care. Teammates nearby"
                    + " see a faint LURE tag on the steps. Not from inside the ship.",
                "A spot 6 to 25 m away. The steps run 8 m for 4 seconds. Wait 60 s.",
                "A spot up to 32 m away. The steps run 12 m for 7 seconds. Wait 55 s.",
                "A spot up to 40 m away. The steps run 16 m for 10 seconds. Wait 45 s."),
            P("Scout", "sonar_sweep", "Sonar Sweep",
                "On the tablet's SONAR tab, click to see the monsters and crewmates around you through walls.",
                "Pick the SONAR tab with the tablet up and hold left click for 0.4 seconds: a pulse goes out, and for"
                    + " 6 seconds the tablet shows the nearest monsters (up to 6) and crewmates (up to 3) within reach"
                    + " through walls, each as the pulse reaches it. Scrap isn't shown: that's Better Scanner's job.",
                "Reaches 25 m. Wait 90 s.",
                "Reaches 35 m. Wait 75 s.",
                "Reaches 45 m. Wait 60 s."),

            S("Hauler", "tight_grip", "Tight Grip",
                "Keep what you carry when the ship's teleporter beams you up.",
                "The ship's teleporter makes you drop everything you carry. With Tight Grip you keep some of it, the item"
                    + " in your hands first. Lategame Upgrades' Fusion Matter still keeps its tools as well.",
                null,
                new[] { "You keep the item in your hands.", "You keep 2 items: the one in your hands and the next.", "You keep everything you carry." }),
            U("Hauler", "Deeper Pockets", "Carry more two-handed items."),
            U("Hauler", "Mechanical Arms", "Reach items and doors from farther away."),
            U("Hauler", "Quick Hands", "Interact faster."),
            U("Hauler", "TZP Buffer", "TZP lasts longer, with fewer side effects."),
            P("Hauler", "heave", "Heave",
                "On the tablet (hold Q), with an item in your hands, click to throw it where you look.",
                "Holding an item, look where you want it with the tablet up and hold left click for 0.4 seconds:"
                    + " it flies along your look, as far as you aim up to its reach, or to a teammate's feet. A wall stops"
                    + " it, and it falls into holes and down cliffs, so from high ground it can land far below."
                    + " Two-handed items go 60% as far and make a noise where they land. You must be standing on the"
                    + " ground. Not into the ship, through the facility's entrance or onto the Cruiser, and not bodies."
                    + " Whoever carries thrown scrap into the ship gets it. The same item can't be thrown again for 6"
                    + " seconds. Then it needs 3 seconds.",
                "Throws up to 10 m along the ground.",
                "Up to 15 m.",
                "Up to 20 m.",
                "Up to 30 m."),
            P("Hauler", "haul_bonus", "Haul Bonus", "+25% XP for the scrap you carry onto the ship.",
                "Scrap you carry onto the ship gives 25% more XP at the end of the day."),
            P("Hauler", "express_delivery", "Express Delivery",
                "Look up and hold the skill key (Q) to beam the item in your hands to the ship.",
                "Away from the ship, look straight up with an item in your hands and the tablet up, and hold left click"
                    + " for 2 seconds: the ship's teleporter beams it onto its pad, and it counts as scrap you brought in."
                    + " It needs the crew's teleporter, ready, and starts its cooldown. Not the apparatus or bodies.",
                "Once a day.",
                "Twice a day.",
                "Three times a day."),
            P("Hauler", "loot_sense", "Loot Sense",
                "On the tablet's LOOT SENSE tab, click to mark the most valuable scrap around you.",
                "Pick the LOOT SENSE tab with the tablet up and hold left click for 0.4 seconds: for 8 seconds the tablet"
                    + " marks the three most valuable pieces of scrap you can walk to within reach, with their value and how"
                    + " far they are to walk. Scrap on the ship, in someone's hands, or inside while you're outside (or the"
                    + " other way round) doesn't count.",
                "Within 30 m. Wait 120 s.",
                "Within 45 m. Wait 100 s.",
                "Within 60 m. Wait 80 s."),

            S("Security", "taunt", "Taunt",
                "On the tablet (hold Q), click to make the monsters near you come after you.",
                "With the tablet up, hold left click on its tab, or in AUTO with nothing else on the"
                    + " screen, and the monsters near you come after you for 5 seconds, so your teammates can get away.",
                null,
                "Monsters within 8 m come after you. Then it needs 90 seconds.",
                "Within 12 m. Then it needs 70 seconds.",
                "Within 16 m. Then it needs 50 seconds."),
            U("Security", "Protein Powder", "Shovels and signs hit harder."),
            U("Security", "Hollow Point", "The shotgun hits harder.", 2),
            U("Security", "Long Barrel", "The shotgun reaches farther.", 2),
            U("Security", "Silver Bullets", "The shotgun can kill Ghost Girls."),
            U("Security", "Sleight of Hand", "Reload the shotgun faster."),
            U("Security", "Beekeeper", "Bees and Butler hornets hurt you less."),
            U("Security", "Fedora Suit", "Butlers don't attack right away when you're alone with them.", 2),
            P("Security", "stun_hits", "Stun Hits", "Your melee hits stun monsters for a moment.",
                "Every shovel or knife hit also stuns the monster for 0.6"
                    + " seconds, which is often enough to land the next one. Monsters that can't be stunned aren't."),
            P("Security", "cover", "Cover",
                "On the tablet (hold Q), click a teammate to take half of every hit they take.",
                "With the tablet up, hold left click on a teammate within 6 m for 0.75 seconds to cover them for 12"
                    + " seconds: half of every hit of 2 or more they take lands on you instead. Falls and instant kills"
                    + " aren't split. It ends if you're more than 15 m apart or either of you dies, and everyone sees"
                    + " [COVER] on your name tags. Then it needs 40 seconds.",
                "Covers for 12 seconds.",
                "For 18 seconds.",
                "For 24 seconds."),
            P("Security", "deer_in_headlights", "Deer in Headlights",
                "Hold a lit flashlight on a monster's face for a second to freeze it.",
                "Keep a monster within 6 m in the beam of your lit flashlight, in your hands or shining from your"
                    + " helmet, for 1 second, and it freezes for 2.5 seconds. It takes 10% of the battery and needs at"
                    + " least that much left. Monsters that can't be stunned don't freeze, and the same monster can't be"
                    + " frozen again for 10 seconds. Then it needs 30 seconds."),
            P("Security", "mark_target", "Mark Target",
                "On the tablet (hold Q), click a monster: it takes more damage from everyone, and the crew sees it.",
                "With the tablet up, hold left click on a monster within 25 m for 0.4 seconds to mark it: every hit on"
                    + " it, from anyone, does more damage, and every crewmate's tablet shows it through walls while the"
                    + " mark lasts. With a shovel, +25% makes every fourth hit do double damage. A monster that can't be"
                    + " killed can't be marked.",
                "Marks for 10 seconds, +25% damage. Wait 60 s.",
                "Marks for 12 seconds, +35% damage. Wait 50 s.",
                "Marks for 15 seconds, +50% damage. Wait 40 s."),

            S("Operator", "lifeline", "Lifeline",
                "While you're on the ship, a teammate who would die is beamed up instead.",
                "While you're on the ship, a teammate on the moon who would die is kept alive at 10 health"
                    + " instead: they freeze in a column of golden light for a moment, can't be hurt, and are beamed"
                    + " onto the ship. No teleporter needed. They drop what they carry, as with any beam-up. Each"
                    + " player gets one death save a day, so Lifeline doesn't add up with Close Call or"
                    + " Stowaway.",
                null,
                "Once a day.",
                "Twice a day.",
                "Three times a day."),
            U("Operator", "Walkie GPS", "Your walkie shows your position and the time."),
            U("Operator", "Malware Broadcaster", "Your terminal codes destroy turrets and mines."),
            P("Operator", "radar_ping", "Radar Ping", "Monsters show on the ship's radar.",
                "While you're in the crew, monsters show as red dots on the ship's radar map for the whole crew,"
                    + " so whoever watches the monitor can call them out."),
            P("Operator", "overseer", "Overseer",
                "Built into every Operator: scrap XP from the crew's haul on days you stay out of the facility.",
                "On days you never go into the facility and make it back alive, your scrap XP is at least three"
                    + " quarters of the average of the crew members who went looting, so running the ship from the terminal"
                    + " still levels you up. A solo Operator still has to loot. Every Operator has it; an Unemployed player"
                    + " can borrow it."),
            P("Operator", "overwatch", "Overwatch",
                "From the Ops Console, press W to watch over the teammate the radar shows.",
                "Alive in the ship, open the Ops Console (the tablet up, click the radar monitor) and press W, or,"
                    + " without the console (as a borrowed passive), hold left click on the monitor for 1 second. For 45"
                    + " seconds the teammate it shows gets danger warnings from up to 14 m, with the direction, and the way"
                    + " out of the facility on their screen, and you see how many monsters are near them and how close the"
                    + " nearest is. Three times a day; using it on the same teammate again starts the 45 seconds over.",
                "Watches for 45 seconds.",
                "For 60 seconds.",
                "For 90 seconds."),
            P("Operator", "insertion", "Insertion",
                "Once a day, hold the skill key (Q) on the inverse teleporter's button to beam the crew down next"
                    + " to the teammate the radar shows.",
                "Alive in the ship, with the tablet up, hold left click for 1 second on the inverse teleporter's"
                    + " button while the radar shows a teammate inside the facility. For 20 seconds, the next press of the"
                    + " button lands everyone it beams down 2 to 6 m from that teammate, away from monsters, instead of in a"
                    + " random room. Bodies still land anywhere, and the inverse teleporter's own cooldown still applies."
                    + " Once a day; it needs the crew's inverse teleporter, off its cooldown within those 20 seconds."),
            P("Operator", "remote_override", "Remote Override",
                "From the Ops Console, click a turret, mine or spike trap to switch it off, like its code.",
                "In the Ops Console (the tablet up, click the radar monitor), left click a working turret, mine or"
                    + " spike trap the radar shows, within 40 m of the teammate it shows, and it switches off as if its code"
                    + " were typed at the terminal.",
                "Every 20 seconds.",
                "Every 12 seconds.",
                "Every 6 seconds."),
            new Node
            {
                Id = "taser_uplink",
                Label = "Taser Uplink",
                Branch = "Operator",
                Cost = 3,
                Description = "From the Ops Console, click a monster near a teammate to stun it.",
                Detail = "In the Ops Console, left click a monster the radar shows (they show with"
                    + " Radar Ping) within 10 m of a teammate on the moon: it's stunned as a stun grenade would"
                    + " stun it. After that no stun from this or Deer in Headlights works on it for 10 seconds."
                    + " 3 points a level.",
                Levels = new[] { "Stuns for 2 seconds, every 60 seconds.", "For 3 seconds, every 45 seconds.", "For 4 seconds, every 30 seconds." },
            },
            new Node
            {
                Id = "turret_hijack",
                Label = "Turret Hijack",
                Branch = "Operator",
                Cost = 3,
                Description = "From the Ops Console, right click a turret to turn it on the monsters for 15 seconds.",
                Detail = "In the Ops Console, right click a turret the radar shows, within 40 m of the"
                    + " teammate it shows: for 15 seconds it shoots monsters instead of the crew, as"
                    + " an Engineer's Reprogram makes it do. Once per turret a day, Reprogram included, and once"
                    + " every 60 seconds. 3 points.",
            },

            S("Medic", "field_surgeon", "Field Surgeon",
                "Revive more often, and in the end anywhere.",
                "Your Revive passive works more times per quota, and at the last level on the moon or in the facility"
                    + " where the body lies. It needs Revive.",
                "revive",
                "Revive works twice per quota.",
                "Revive works three times per quota.",
                "Three times per quota, and on the moon or in the facility where the body lies, not only on the ship."),
            U("Medic", "Medical Nanobots", "Your health heals back higher by itself."),
            U("Medic", "Effective Bandaids", "Your health heals back faster by itself."),
            U("Medic", "Sick Beats", "Boomboxes boost players nearby."),
            U("Medic", "Weed Genetic Manipulation", "The weed killer works better."),
            P("Medic", "field_medic", "Field Medic",
                "On the tablet (hold Q), click a teammate to heal them.",
                "With the tablet up, hold left click on a teammate for 1 second to heal 30 health and stop their"
                    + " bleeding and limping. With no one in front of you, it heals the nearest hurt teammate within 4 m."
                    + " Then it needs 20 seconds.",
                "Heals 30 health.",
                "Heals 45.",
                "Heals 60."),
            P("Medic", "revive", "Revive",
                "Once per quota, hold the skill key (Q) on a teammate's body on the ship to bring them back.",
                "Once per quota, with the tablet up, hold left click on a dead teammate's body inside the ship for 1.5"
                    + " seconds, and they come back next to you. Bring the body home first."),
            P("Medic", "pry_off", "Pry Off",
                "On the tablet (hold Q), click a teammate to tear off a Snare Flea, Tulip Snakes or the"
                    + " Cadaver growth.",
                "With the tablet up, hold left click for 0.5 seconds on a teammate within 4 m who has a Snare Flea"
                    + " on their head, Tulip Snakes carrying them off, or the Cadaver growth in them: the flea drops off,"
                    + " the snakes let go, the growth shrinks by a third and goes at zero, and heavy bleeding stops if they"
                    + " have 20 health or more. It doesn't hurt them, and it's too late once the growth starts to burst. You"
                    + " see an orange ! over teammates within 20 m who need it, and with no one in front of you it takes"
                    + " the nearest one within 4 m. With nothing on them, X heals as Field Medic does. Then it needs 25"
                    + " seconds."),
            P("Medic", "vital_signs", "Vital Signs",
                "With the tablet up, hurt teammates show through walls with their health.",
                "While your tablet is up, every hurt teammate within 40 m shows through walls with their health:"
                    + " red when critically injured or at 20 HP or less, orange under half, green otherwise."),

            S("Engineer", "overclock", "Overclock",
                "Field Hacker keeps traps off longer and reaches further.",
                "Your Field Hacker passive keeps traps off longer and works from further away, and at the last level"
                    + " it switches off every trap around the one you hack. It needs Field Hacker.",
                "field_hacker",
                "Traps stay off 30 seconds longer, and you reach 2 m further.",
                "60 seconds longer, and 4 m further.",
                "90 seconds longer, 6 m further, and every trap within 8 m switches off with it."),
            U("Engineer", "Aluminium Coils", "A better zap gun.", 2),
            U("Engineer", "Jet Fuel", "The jetpack speeds up faster.", 1),
            U("Engineer", "Jetpack Thrusters", "The jetpack flies faster.", 1),
            P("Engineer", "field_hacker", "Field Hacker",
                "On the tablet (hold Q), click a turret, mine or spike trap to switch it off for a while.",
                "With the tablet up, hold left click on a turret, mine or spike trap within 4 m for 1.5"
                    + " seconds to switch it off, like typing its code at the terminal. Then it needs 15 seconds."),
            P("Engineer", "remote_rig", "Remote Rig",
                "Field Hacker and Reprogram work on traps farther away.",
                "Field Hacker and Reprogram reach a trap you can see from farther away than 4 m. Overclock still adds"
                    + " its reach on top.",
                "From up to 10 m.",
                "From up to 18 m.",
                "From up to 25 m."),
            P("Engineer", "mechanic", "Mechanic",
                "The Cruiser takes 60% less damage while you drive it.",
                "While you drive the Cruiser, each point of damage it takes has a 60% chance to do nothing."),
            P("Engineer", "reprogram", "Reprogram",
                "On the tablet (hold Q), click a switched-off mine or turret to turn it on the monsters.",
                "Works on a mine or turret that Field Hacker or a terminal code has switched off, within 4 m (further"
                    + " with Remote Rig and Overclock). A mine (hold 1.2 seconds) is rigged: it glows green, players never"
                    + " set it off, and the first monster that steps on it does. The blast still kills players within 6 m."
                    + " Two rigged mines at a time, then it needs 20 seconds. A turret (hold 1.5 seconds) becomes a sentry"
                    + " for 12 seconds that shoots monsters instead of the crew, once per turret a day. Kills by either"
                    + " count as yours.",
                "A sentry turret fires for 12 seconds.",
                "For 18 seconds.",
                "For 24 seconds."),
            new Node
            {
                Id = "turret_command",
                Label = "Turret Command",
                Branch = "Engineer",
                Cost = 2,
                Requires = "reprogram",
                Description = "On the tablet (hold Q), click a monster: your sentry turrets fire at it.",
                Detail = "With a sentry of yours running, hold left click on a monster for 0.3 seconds: for 8"
                    + " seconds your sentries turn and fire on it wherever it is, as long as they can see it within 25"
                    + " m, instead of on the nearest monster in front of them. Then it needs 5 seconds. It needs"
                    + " Reprogram.",
                Levels = new[]
                {
                    "Your sentries fire at the monster you click.",
                    "Your sentries run 8 seconds longer, so two can be up at once.",
                    "Your sentries turn twice as fast.",
                },
            },
            P("Engineer", "detonator", "Detonator", "On the tablet (hold Q), click a switched-off or rigged"
                    + " mine up to 25 m away to blow it.",
                "With the tablet up, hold left click for 0.5 seconds on a mine within 25 m that's switched off (Field"
                    + " Hacker, a terminal code) or rigged (Reprogram): it blows at once. The blast still kills players"
                    + " within 6 m. Kills it makes count as yours. Then it needs 10 seconds."),
            P("Engineer", "lockpick", "Lockpick",
                "On the tablet (hold Q), click a locked door within 2 m and time its tumblers to pick it.",
                "With the tablet up, hold left click on a locked door within 2 m: its lock comes up on the tablet, with"
                    + " tumblers that spin one at a time. Click as each one's notch passes under the pick at the top to set"
                    + " it. A click off the notch knocks the last set tumbler back and makes the lock click, which monsters"
                    + " nearby hear. The tablet's interference makes the tumblers jitter. With every tumbler set, the door"
                    + " unlocks. Right click, or lowering the tablet, drops the pick.",
                "Three tumblers.",
                "Wider notches that spin slower.",
                "Only two tumblers."),

            S("Hacker", "backdoor", "Backdoor",
                "On the tablet (hold Q), click a big secure door to open or close it from a distance; later, crack locked doors.",
                "With the tablet up, hold left click for 0.8 seconds on a big secure door, the kind terminal codes"
                    + " open, and it opens or closes with no terminal needed. It needs the facility's power on. From level"
                    + " 2, click a locked door within reach to crack its lock by signal: the same tumblers as a lockpick, in"
                    + " code, and they jitter more the farther the door is. A slip makes the lock click, and monsters near"
                    + " the door hear it.",
                null,
                "From up to 12 m away. Then it needs 20 seconds.",
                "From up to 20 m, and it cracks locked doors. Then it needs 15 seconds.",
                "From up to 30 m. Then it needs 10 seconds."),
            P("Hacker", "lockdown", "Lockdown",
                "On the tablet (hold Q), click a door to lock it for a while.",
                "With the tablet up, hold left click for 0.6 seconds on a door within 6 m (a Hacker's tablet reaches"
                    + " any door within 25 m, and farther with Long Range Antenna), and it locks for 20 seconds: monsters"
                    + " that can't break doors have to go around, and teammates can still pick it. Then it needs 40"
                    + " seconds.",
                "Locks for 20 seconds.",
                "For 30 seconds.",
                "For 40 seconds."),
            new Node
            {
                Id = "door_web",
                Label = "Door Web",
                Branch = "Hacker",
                Cost = 2,
                Requires = "lockdown",
                Description = "On the tablet (hold Q), click a monster to shut and lock every door around it.",
                Detail = "With the tablet up, hold left click for 0.5 seconds on a monster within Lockdown's reach:"
                    + " every door within 10 m of it shuts and locks, so it's stuck where it is unless it breaks doors."
                    + " Teammates can still pick them. Then it needs 60 seconds. It needs Lockdown.",
                Levels = new[]
                {
                    "The doors lock for 10 seconds.",
                    "For 15 seconds.",
                    "For 20 seconds.",
                },
            },
            P("Hacker", "ghost_signal", "Ghost Signal",
                "On the tablet (hold Q), click a monster: for a few seconds it can't see you or hurt you.",
                "With the tablet up, hold left click for 0.4 seconds on a monster within 12 m (farther with Long"
                    + " Range Antenna): it loses track of you, can't take you as a target and can't hurt you, and the"
                    + " tablet shows a crossed-out eye over it while it lasts. Then it needs 45 seconds. 2 points a"
                    + " level.",
                "For 4 seconds.",
                "For 6 seconds.",
                "For 8 seconds, and it can't see or hurt anyone at all."),
            P("Hacker", "trap_codes", "Trap Codes",
                "On the tablet, click a turret, mine or spike trap up to 25 m away, through walls, to switch it"
                    + " off like its code.",
                "With the tablet up, hold left click on a working turret, mine or spike trap within 25 m (farther"
                    + " with Long Range Antenna), even through a wall (the tablet shows its code): it switches off as if"
                    + " its code were typed at the ship's terminal. 2 points a level.",
                "Every 30 seconds.",
                "Every 20 seconds.",
                "Every 10 seconds."),
            P("Hacker", "map_download", "Map Download",
                "On the tablet's MAP tab, click to see the radar around you for 10 seconds.",
                "Pick the MAP tab on the tablet (the wheel) and click: for 10 seconds the ship's radar view, centered"
                    + " on you, shows in the tablet's corner. Then it needs 60 seconds."),
            P("Hacker", "spoof", "Spoof",
                "On the tablet, click a teammate within 15 m and the monsters near them lose track of them.",
                "With Spoof, the tablet marks your teammates within 15 m (farther with Long Range Antenna) and how many"
                    + " monsters are near each. Hold left click on one for half a second, and for 4 seconds every monster"
                    + " within 15 m of them can't see or hurt them, as Ghost Signal does for you. Then it needs 45 seconds."),
            P("Hacker", "long_range_antenna", "Long Range Antenna",
                "Your Hacker skills reach farther.",
                "Backdoor, Lockdown, Door Web, Ghost Signal, Spoof and Trap Codes reach farther, and the tablet shows"
                    + " big doors and traps as far as Trap Codes reaches. Nothing reaches past the 42 m the tablet locks"
                    + " onto.",
                "Half again as far.",
                "Twice as far.",
                "Two and a half times as far."),
            P("Hacker", "blackout", "Blackout",
                "On the tablet's BLACKOUT tab, click to cut the power around you for 8 seconds.",
                "Inside the facility, pick the BLACKOUT tab with the tablet up and hold left click for 0.5 seconds: for"
                    + " 8 seconds the power is out within 20 m of you. The lights go out, turrets, mines and spike traps"
                    + " switch off, and big secure doors open. Then it all comes back, unless the facility's own power is"
                    + " out. Then it needs 90 seconds."),
            U("Hacker", "NV Headset Batteries", "Your night vision lasts longer."),

            S(Unemployed, "jack_of_all_trades", "Jack of All Trades",
                "Borrow passives from the other departments.",
                "Buy passives from the other departments, as many as your level. A transfer gives"
                    + " back the points they cost.",
                null,
                "Buy one passive from any other department.",
                "Buy a second one."),
            P(Unemployed, "odd_jobs", "Odd Jobs", "You earn 15% more XP.",
                "All the jobs nobody else wanted add up: every bit of XP you earn is 15% more. It adds up"
                    + " with XP perks, to at most double XP in all."),
            P(Unemployed, "fill_in", "Fill In",
                "On the tablet (hold Q), click a dead teammate's body to take over their department's"
                    + " passives.",
                "The temp takes the dead guy's job. Once a day, with the tablet up, hold left click for 2 seconds on"
                    + " a dead teammate's body within 4 m: until the next landing, or until they're revived, you have"
                    + " every department passive they had (not their specialty, upgrades or perks). Skills with daily"
                    + " uses use what they had left today, and a Revive you take over counts against theirs. On a body"
                    + " you can revive, Revive goes first.",
                "Once a day.",
                "Twice a day.",
                "Three times a day."),
        };

        // An upgrade's node in a department's tree. Max Cost caps what a level costs; every level after the
        // first costs at least Later Cost.
        private static Node U(string branch, string upgrade, string description, int maxCost = 0,
            int laterCost = 0)
        {
            // Leaves Cost at its default, because CostOf prices upgrade levels from the Lgu lookup
            // instead. A maxCost of 0 makes CostOf fall back to a cap of 3. A laterCost of 0 sets
            // no real floor on non-negative prices. For example, Bigger Lungs (0, 2) is capped at
            // 3: if its looked-up price is 1 for every level, it costs 1 for the first level, then
            // 2 for each later level. Clay Glasses (maxCost 1) never costs more than 1 a level.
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

        /// <summary>
        /// Makes a department passive priced at PassiveCost for each level. With no level lines
        /// given, Levels is stored as null rather than as an empty array, as for haul_bonus,
        /// stun_hits or revive. Any code reading Levels must therefore handle null for single-level
        /// passives.
        /// </summary>
        private static Node P(string branch, string id, string label, string description, string detail,
            params string[] levels)
        {
            // Unlike S, this sets neither Specialty nor Requires, so CostOf never gives these
            // nodes the cheaper first level.
            return new Node
            {
                Id = id,
                Label = label,
                Branch = branch,
                Description = description,
                Detail = detail,
                Cost = PassiveCost,
                Levels = levels.Length > 0 ? levels : null,
            };
        }

        // A department's specialty. Requires names the tree node that must be bought first.
        private static Node S(string branch, string id, string label, string description, string detail,
            string requires, params string[] levels)
        {
            // Unlike P, keeps the level array even when it is empty. It sets Cost to PassiveCost,
            // but CostOf charges 1 while none is owned. Danger Sense therefore costs 1, then 2 for
            // each later level. Requires holds another node's Id, such as "revive" for Field
            // Surgeon or "field_hacker" for Overclock, and is null for most specialties.
            return new Node
            {
                Id = id,
                Label = label,
                Branch = branch,
                Description = description,
                Detail = detail,
                Cost = PassiveCost,
                Requires = requires,
                Levels = levels,
                Specialty = true,
            };
        }

        /// <summary>
        /// Filled once by the static constructor and never changed afterward. It uses the default
        /// string comparer, so lookups through Get are ordinal and case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Node> ById;
        /// <summary>
        /// Uses OrdinalIgnoreCase, unlike ById, so IsTreeUpgrade("clay glasses") is true even
        /// though Get("clay glasses") returns null.
        /// </summary>
        private static readonly HashSet<string> Upgrades;

        /// <summary>
        /// Runs once, before the first use of any Tree member. The static field initializers for
        /// Departments and Nodes have already run by then, so the loop sees every node. The helpers
        /// U, P and S are static methods, so calling them from the Nodes initializer doesn't depend
        /// on this constructor.
        /// </summary>
        static Tree()
        {
            // Assigned here instead of at the field, so that the index is built only after Nodes
            // has been filled.
            ById = new Dictionary<string, Node>();
            // Case-insensitive, so upgrade names handed in from elsewhere still match whatever
            // casing the node list uses.
            Upgrades = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Walks Nodes in list order, which decides which node wins when two share an Id.
            foreach (Node node in Nodes)
            {
                // The indexer overwrites an earlier node with the same Id instead of throwing, as
                // Add would. A duplicate Id therefore silently hides the earlier node from Get.
                ById[node.Id] = node;
                // Among the nodes built here, only U sets Upgrade, so this set holds exactly the
                // upgrade names that the department trees offer.
                if (node.Upgrade != null)
                {
                    // HashSet.Add ignores a name that is already present, so the same upgrade
                    // listed twice is stored once.
                    Upgrades.Add(node.Upgrade);
                }
            }
        }

        /// <summary>
        /// Resolves an id stored in a player's record, a Requires field or a hard-coded name. The
        /// match is case-sensitive, and the result is null when nothing matches.
        /// </summary>
        internal static Node Get(string id)
        {
            Node node;
            // The null check comes first because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key. This way a missing id and a null id both give
            // null.
            return id != null && ById.TryGetValue(id, out node) ? node : null;
        }

        // What the next level of a node costs: 1 for a specialty before it's bought, else the node's cost.
        // A level of an upgrade costs the upgrade's own price, capped at Max Cost (3 if unset, and the price
        // when the upgrade can't be found), and every level after the first at least Later Cost.
        internal static int CostOf(Node node, int owned, MoreShipUpgrades.UI.TerminalNodes.CustomTerminalNode upgrade = null)
        {
            // A null node, as Get returns for an unknown id, costs nothing rather than throwing.
            if (node == null)
            {
                return 0;
            }
            // The "owned <= 0" test also catches a negative level count, so a bad record still
            // gets the cheap first level. Only the first purchase is discounted: with one level
            // owned, the code falls through to the normal price.
            if (node.IsSpecialty && owned <= 0)
            {
                return 1;
            }
            // A node that doesn't report IsLgu pays its flat Cost for every level. P nodes pay 2
            // each, Signal Booster pays 1, and Taser Uplink pays 3.
            if (!node.IsLgu)
            {
                return node.Cost;
            }
            // A MaxCost of 0 or less means none was set, so the cap defaults to 3.
            int max = node.MaxCost > 0 ? node.MaxCost : 3;
            // A caller that prices several levels can pass the terminal node it has already found,
            // as TestCosts does, to skip repeated lookups. Otherwise the upgrade is found by the
            // node's Upgrade name.
            upgrade = upgrade ?? Lgu.Find(node.Upgrade);
            // Takes the smaller of the cap and the upgrade's own price for this level. For Hollow
            // Point (cap 2), a price of 5 becomes 2. If the upgrade isn't found, every level costs
            // the cap instead: 1 for Clay Glasses, 3 for an upgrade with no MaxCost.
            int cost = upgrade != null ? Math.Min(max, Lgu.Cost(upgrade, owned)) : max;
            // A branch's later levels can't be cheaper than the ones before them: a player who skimps on
            // the first levels isn't rewarded with the last one at a bargain.
            return owned >= 1 ? Math.Max(cost, node.LaterCost) : cost;
        }

        /// <summary>
        /// Writes to the log the price of every level of a fixed set of nodes, using the same
        /// CostOf path that real purchases use. The names mix a specialty Id with upgrade display
        /// names, because U nodes use their upgrade name as their Id.
        /// </summary>
        internal static void TestCosts()
        {
            // What buying each level of some specialty and upgrade branches costs.
            foreach (string name in new[] { "danger_sense", "tight_grip", "Clay Glasses",
                "Jet Fuel", "Jetpack Thrusters", "Aluminium Coils", "Hollow Point", "Long Barrel",
                "Fedora Suit", "Bigger Lungs" })
            {
                // Case-sensitive lookup, so each name here must match its node's Id exactly.
                Node node = Get(name);
                // A name missing from the catalog is skipped without logging anything.
                if (node == null)
                {
                    // Moves on to the next name, so one missing node doesn't stop the others from
                    // being logged.
                    continue;
                }
                // Looks the upgrade up once per node, then hands it to every CostOf call in the
                // loop below. Nodes that don't report IsLgu get null, and CostOf never reads it
                // for them.
                MoreShipUpgrades.UI.TerminalNodes.CustomTerminalNode upgrade = node.IsLgu ? Lgu.Find(node.Upgrade) : null;
                // For IsLgu nodes the level count comes from the terminal upgrade, and is 0 when
                // the upgrade can't be found, so nothing is priced. Other nodes use their own
                // MaxLevels.
                int maxLevels = node.IsLgu ? (upgrade != null ? Lgu.MaxLevels(upgrade) : 0) : node.MaxLevels;
                // Running sum of every level's price, logged as the cost of buying the whole
                // branch.
                int total = 0;
                // Keeps each price in order, so the log shows where a cap or a floor kicks in.
                List<int> costs = new List<int>();
                // At each step, owned is the number of levels already held. Step 0 is the price of
                // the first level, and the last step is the price of the top level.
                for (int owned = 0; owned < maxLevels; owned++)
                {
                    // Passing the looked-up upgrade applies the same cap and floor as a real
                    // purchase. For Bigger Lungs, a price list like [1 2 2] would show the Later
                    // Cost floor raising the later levels.
                    int cost = CostOf(node, owned, upgrade);
                    // Recorded in order, so index i in the list is the price paid for level i + 1.
                    costs.Add(cost);
                    // Added to the total so the log can report what the whole branch costs.
                    total += cost;
                }
                // The Count check keeps a node with zero levels from throwing on costs[0]; it logs
                // a first level of 0 and a total of 0 instead. If Danger Sense reports three
                // levels, the line reads "first level 1, 5 for all 3 levels [1 2 2]".
                Plugin.Log.LogInfo("Tree: test cost of " + node.Label + ": first level " + (costs.Count > 0 ? costs[0] : 0)
                    + ", " + total + " for all " + maxLevels + " levels [" + string.Join(" ", costs) + "]");
            }
        }

        /// <summary>
        /// True for passive nodes that belong to a real department. Shared and Unemployed nodes
        /// never count. Upgrades and any node that doesn't report IsPassive are also excluded. The
        /// branch test is case-sensitive.
        /// </summary>
        internal static bool Borrowed(Node node)
        {
            // Both branch checks are needed. Without the Shared check, common nodes would use up
            // borrowing slots. Without the Unemployed check, an Unemployed player's own passives
            // would count against their limit.
            return node.IsPassive && node.Branch != Shared && node.Branch != Unemployed;
        }

        /// <summary>
        /// Counts how many entries in a player's record are passives from a department other than
        /// their own. CanBorrow compares this number with the player's Jack of All Trades level.
        /// </summary>
        internal static int BorrowedCount(PlayerRecord record)
        {
            // Counts every entry in record.Nodes, so the result depends on each owned node
            // appearing as its own entry.
            return record.Nodes.Count(level =>
            {
                // An entry whose id no longer matches any node resolves to null and is not
                // counted.
                Node node = Get(level.Node);
                // For an Unemployed record, Borrowed already excludes their own branch, so the
                // Department check changes nothing for them. For any other department, it keeps
                // their own passives out of the count.
                return node != null && Borrowed(node) && node.Branch != record.Department;
            });
        }

        /// <summary>
        /// All four conditions must hold. The player must be Unemployed, the node must be a
        /// department passive, the player must not own it yet, and the number already borrowed must
        /// be below their Jack of All Trades level. For example, with Jack of All Trades at level
        /// 2, borrowing is allowed while one passive is held, and refused once two are. If LevelOf
        /// reports 0 for an unowned node, no count is below 0, so nothing can be borrowed before
        /// Jack of All Trades is bought.
        /// </summary>
        internal static bool CanBorrow(PlayerRecord record, Node node)
        {
            // Uses exact string equality on the department name, so the record must hold exactly
            // "Unemployed".
            return record.Department == Unemployed
                && Borrowed(node)
                && record.LevelOf(node.Id) <= 0
                && BorrowedCount(record) < record.LevelOf("jack_of_all_trades");
        }

        /// <summary>
        /// Tells whether an upgrade name is one that a department tree offers. The match ignores
        /// case, unlike Get.
        /// </summary>
        internal static bool IsTreeUpgrade(string upgrade)
        {
            // The null check gives false for a null name before the set is consulted.
            return upgrade != null && Upgrades.Contains(upgrade);
        }

        /// <summary>
        /// Finds a department by its exact name. Branch names that aren't departments, such as
        /// Shared, give null.
        /// </summary>
        internal static Department GetDepartment(string name)
        {
            // A linear scan in list order, which is fine for a list of eight departments. It
            // returns the first match.
            foreach (Department department in Departments)
            {
                // Ordinal, case-sensitive comparison, so "scout" doesn't find Scout.
                if (department.Name == name)
                {
                    // Returns the shared instance from the list, not a copy.
                    return department;
                }
            }
            // Reached for a null name, an unknown name or a name in different case, so callers
            // must handle null.
            return null;
        }
    }
}
