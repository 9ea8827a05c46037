/*
 * Shows a department's how-to-play cards the first time the local player holds that department. It
 * also records guided departments in a text file, so each guide appears only once across sessions.
 * Tick checks at most once a second. It waits while the player is missing, dead or without a
 * department, and while the career screen is open or the HUD is hidden. On a new department it
 * loads the seen set, adds the department, saves, then calls Show. TestShow calls Show directly
 * and leaves the seen set untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using BaconGameRules;

namespace BrariDex
{
    /// <summary>
    /// The first time a player gets a department, walk them through that department's move, once ever. A job's
    /// description line says what it is; this says how to play it. Short cards in the HUD lane, and for Operator,
    /// the radar monitor marked in the ship.
    /// </summary>
    internal static class DepartmentGuide
    {
        /// <summary>
        /// How long each card stays up; every HudLane.Lane call here gets it.
        /// </summary>
        const float CardSeconds = 6f;
        /// <summary>
        /// Null until the first Load. It ignores case, so "scout" and "Scout" are one entry.
        /// </summary>
        static HashSet<string> _seen;
        /// <summary>
        /// The department Tick last handled, seen or not, so an unchanged department skips the set
        /// lookup on later checks.
        /// </summary>
        static string _shownFor;
        /// <summary>
        /// Uses unscaled time, so changes to the time scale don't stall the checks.
        /// </summary>
        static float _nextLook;

        /// <summary>Guides already shown, one line per department, under persistentDataPath.</summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "BrariDex", "guides.txt");

        /// <summary>Shows the first-time guide for the local player's department. Call each HUD frame; cheap.</summary>
        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < _nextLook) return;
            // Example: a check at 10.2 s makes calls return early until 11.2 s.
            _nextLook = now + 1f;
            var me = Client.Me;
            var local = Client.Local;
            if (me == null || local == null || local.isPlayerDead || string.IsNullOrEmpty(me.Department)) return;
            if (CareerScreen.IsOpen || !Hud.HudShown) return;
            if (_shownFor == me.Department) return;
            _shownFor = me.Department;
            Load();
            // Add returns false for a department already in the set, so nothing shows. The set is
            // saved before Show, so the department counts as seen even if showing fails.
            if (!_seen.Add(me.Department)) return;
            Save();
            Show(me.Department);
        }

        static void Show(string department)
        {
            var skill = Keybinds.Name(Plugin.Keys.Skill).ToUpperInvariant();
            var dept = department.ToUpperInvariant();
            // The generic first-shift card always comes first, even for departments with no entry
            // in Guides.
            HudLane.Lane($"{dept}  ·  YOUR FIRST SHIFT", $"Hold {skill} for your skill tablet; buy skills in the career screen (K).", Ui.Main, false, false, CardSeconds);
            // Strings are read as header/body pairs. Scout's four strings give i = 0 and i = 2, so
            // two cards. An unpaired last string would be skipped, because i + 1 must stay under
            // Length.
            if (Guides.TryGetValue(department, out var lines))
                for (int i = 0; i + 1 < lines.Length; i += 2)
                    HudLane.Lane($"{dept}  ·  {lines[i]}", lines[i + 1], Ui.Main, false, false, CardSeconds);
            Plugin.Log.LogInfo($"DepartmentGuide: the first shift's guide for {department}");
            // Only Operator gets a world marker.
            if (department != "Operator") return;
            // The operator's station is the radar monitor in the ship: mark it.
            var board = StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;
            // Without a round instance, map screen or mesh, no marker is placed.
            if (board != null && board.mesh != null)
                Markers.Show("guide:station", board.mesh.bounds.center, board.mesh.transform, "YOUR STATION  ·  THE OPS CONSOLE", Ui.Main, 60f,
                    true, board.mesh.bounds.center - board.mesh.transform.position, 0f, 0f, 0f, 0f);
        }

        static void Load()
        {
            // Reads the file once. Later calls reuse the in-memory set.
            if (_seen != null) return;
            _seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // No file means nothing has been seen yet. Blank lines are dropped and entries are
                // trimmed. A read error leaves the set with whatever was read, so guides may
                // repeat.
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                        if (!string.IsNullOrWhiteSpace(line)) _seen.Add(line.Trim());
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"DepartmentGuide: couldn't read {FilePath}: {ex.Message}"); }
        }

        static void Save()
        {
            try
            {
                // Creates the BrariDex folder on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Rewrites the whole file from the set, one department per line.
                File.WriteAllLines(FilePath, _seen);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"DepartmentGuide: couldn't write {FilePath}: {ex.Message}"); }
        }

        /// <summary>Shows a department's guide on demand, whether or not it was seen before.</summary>
        internal static string TestShow(string department)
        {
            // Skips Load and the seen set, so later first-time showing is unaffected.
            Show(department);
            return $"the {department} guide is up";
        }

        /// <summary>Per department: header and line pairs, shown as cards after the first-shift card.</summary>
        static readonly Dictionary<string, string[]> Guides = new Dictionary<string, string[]>
        {
            ["Scout"] = new[]
            {
                "DANGER SENSE", "The tablet icon glows orange when a monster comes for you.",
                "POINT MAN AND LURE", "Click a door to hear behind it, or a far spot to send footsteps there.",
            },
            ["Hauler"] = new[]
            {
                "HAUL BONUS", "Scrap you bring to the ship pays you more XP.",
                "HEAVE", "With an item in your hands, click where to throw it.",
            },
            ["Security"] = new[]
            {
                "STUN HITS AND COVER", "Your hits stun. Click a teammate to take half of their hits.",
                "TAUNT", "On its tab, it pulls the monsters near you onto you.",
            },
            ["Operator"] = new[]
            {
                "YOUR STATION", "The radar monitor in the ship: raise the tablet there and click it.",
                "THE OPS CONSOLE", "Watch the crew, ping scrap, and middle click a teammate to beam them up.",
            },
            ["Medic"] = new[]
            {
                "FIELD MEDIC", "Click a hurt teammate to heal them.",
                "REVIVE", "Carry a teammate's body to the ship and click it.",
            },
            ["Engineer"] = new[]
            {
                "FIELD HACKER", "Click a turret, mine or spike trap to switch it off.",
                "REPROGRAM", "Click a switched-off mine or turret to turn it on the monsters.",
            },
            ["Hacker"] = new[]
            {
                "TRAP CODES", "Click a turret, mine or spike trap, even through a wall, to switch it off.",
                "LOCK, OPEN, GHOST", "Click a door to lock it, a big door to open it, a monster to Ghost it.",
            },
            ["Unemployed"] = new[]
            {
                "ODD JOBS", "Everything you do pays more XP.",
                "FILL IN", "Click a dead teammate's body to take their job for the day.",
            },
        };
    }
}
