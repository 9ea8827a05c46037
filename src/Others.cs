/*
 * Holds three pieces. RpgApi is where other add-ons register callbacks and ask the host for
 * crew-wide grants. Runner is one scene object: its Update calls every subsystem's Tick in a fixed
 * order, and its OnDestroy resets state tied to the scene. SavePay pays a saver XP once per round
 * for each saved player and kind of save. Callbacks from other add-ons are combined when asked for
 * and dropped the first time they throw, and each Tick is wrapped so that one failure is logged
 * without stopping the frame. SavePay watches monster stuns through a Harmony prefix and handles a
 * beam-save request.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BepInEx.Bootstrap;
using UnityEngine.Rendering.HighDefinition;
using GameNetcodeStuff;
using Unity.Netcode;
using Object = UnityEngine.Object;

namespace BrariDex
{
    // Hooks for other mods: XP, scan and cooldown factors, busy gates,
    // and crew-wide grants.
    public static class RpgApi
    {
        /// <summary>
        /// Registered callbacks stay for the life of the process; a callback is removed only when
        /// it throws.
        /// </summary>
        private static readonly List<Func<float>> XpFactors = new List<Func<float>>();
        private static readonly List<Func<bool>> BusyGates = new List<Func<bool>>();
        private static readonly List<Func<float>> ScanFactors = new List<Func<float>>();
        private static readonly List<Func<float>> CooldownFactors = new List<Func<float>>();

        public static void AddXpFactor(Func<float> factor) { if (factor != null) XpFactors.Add(factor); }
        /// <summary>
        /// Multiplies all factors, flooring negatives at 0, so a single zero factor zeroes the XP
        /// and an empty list gives 1. Factors of 1.5 and 0.5 give 0.75.
        /// </summary>
        internal static float XpFactor()
        {
            float all = 1f;
            // Walking backward lets RemoveAt drop a throwing entry without skipping the one after
            // it.
            for (int i = XpFactors.Count - 1; i >= 0; i--)
            {
                try { all *= Mathf.Max(0f, XpFactors[i]()); }
                catch (Exception e) { Plugin.Log.LogWarning("An XP factor from another mod threw, so it was removed: " + e.Message); XpFactors.RemoveAt(i); }
            }
            return all;
        }

        public static void AddBusyGate(Func<bool> gate) { if (gate != null) BusyGates.Add(gate); }
        public static void AddScanFactor(Func<float> factor) { if (factor != null) ScanFactors.Add(factor); }
        public static void AddCooldownFactor(Func<float> factor) { if (factor != null) CooldownFactors.Add(factor); }

        // A note in the ship log (host only).
        public static void Log(string text)
        {
            // Nothing is logged for empty text or when not the host.
            if (string.IsNullOrEmpty(text) || !Host.IsHost) return;
            Host.AddLog("note", null, text);
        }

        // XP to the whole crew (host only).
        public static int GiveXp(int xp, string label)
        {
            // Returns 0 and grants nothing for a non-positive amount, an empty label or a non-host
            // caller; otherwise returns whatever the host call reports.
            if (xp <= 0 || string.IsNullOrEmpty(label) || !Host.IsHost) return 0;
            return Host.GiveAll(xp, 0, label);
        }

        // Points to the whole crew (host only).
        public static int GivePoints(int points, string label)
        {
            if (points <= 0 || string.IsNullOrEmpty(label) || !Host.IsHost) return 0;
            return Host.GiveAll(0, points, label);
        }

        // Perks to the whole crew (host only).
        public static int GivePerks(int count, string label)
        {
            if (count <= 0 || string.IsNullOrEmpty(label) || !Host.IsHost) return 0;
            return Host.GivePerksAll(count, label);
        }

        // Rerolls to the whole crew (host only).
        public static int GiveRerolls(int count, string label)
        {
            if (count <= 0 || string.IsNullOrEmpty(label) || !Host.IsHost) return 0;
            return Host.GiveRerollsAll(count, label);
        }

        // Clears every PIP (host only). Returns the cleared count.
        public static int ClearPips(string label)
        {
            if (string.IsNullOrEmpty(label) || !Host.IsHost) return 0;
            return Host.ClearPipsAll(label);
        }

        // Does anyone still hold a PIP? A probe only; nothing changes.
        public static bool HasAnyPip()
        {
            // Always false on a client, because the host is never asked.
            return Host.IsHost && Host.HasAnyPip();
        }

        /// <summary>
        /// True as soon as any gate says busy, and the remaining gates are not called. A gate that
        /// throws is removed and counts as not busy.
        /// </summary>
        internal static bool Busy()
        {
            for (int i = BusyGates.Count - 1; i >= 0; i--)
            {
                try { if (BusyGates[i]()) return true; }
                catch (Exception e) { Plugin.Log.LogWarning("A busy gate from another mod threw, so it was removed: " + e.Message); BusyGates.RemoveAt(i); }
            }
            return false;
        }

        /// <summary>
        /// Combined the same way as XpFactor: a product with negatives floored at 0, and 1 when no
        /// factors are registered.
        /// </summary>
        internal static float ScanFactor()
        {
            float all = 1f;
            for (int i = ScanFactors.Count - 1; i >= 0; i--)
            {
                try { all *= Mathf.Max(0f, ScanFactors[i]()); }
                catch (Exception e) { Plugin.Log.LogWarning("A scan factor from another mod threw, so it was removed: " + e.Message); ScanFactors.RemoveAt(i); }
            }
            return all;
        }

        internal static float CooldownFactor()
        {
            float all = 1f;
            for (int i = CooldownFactors.Count - 1; i >= 0; i--)
            {
                // Each factor is clamped to 0.25–4 and so is the product: 0.5 and 0.25 give 0.125,
                // which becomes 0.25.
                try { all *= Mathf.Clamp(CooldownFactors[i](), 0.25f, 4f); }
                catch (Exception e) { Plugin.Log.LogWarning("A cooldown factor from another mod threw, so it was removed: " + e.Message); CooldownFactors.RemoveAt(i); }
            }
            return Mathf.Clamp(all, 0.25f, 4f); // between a quarter and four times
        }
    }

    // The scene object that drives every subsystem's Tick
    internal class Runner : MonoBehaviour
    {
        /// <summary>
        /// The single runner; Root is null until Create has run and again after the object is
        /// destroyed.
        /// </summary>
        private static Runner _instance;
        /// <summary>
        /// Last terminal color the UI was built for, null until the first reading.
        /// </summary>
        private static Color? _theme;
        private static float _nextTheme;
        internal static Transform Root { get { return _instance != null ? _instance.transform : null; } }

        // Creates the runner once; idempotent
        internal static void Create()
        {
            if (_instance != null) return;
            _instance = new GameObject("BrariDex").AddComponent<Runner>();
            // Sfx attaches to the runner's transform, so its objects live and die with the runner.
            DradeBex.Sfx.Attach(_instance.transform);
        }

        // Runs on every client; host-only ticks guard themselves.
        private void Update()
        {
            // Each call goes through Step, so every Tick still runs in this order each frame even
            // when an earlier one throws.
            Step(Host.Tick);
            Step(Tracker.Tick);
            Step(ShipLog.Tick);
            Step(Records.Tick);
            Step(Client.Tick);
            Step(ExtraSlots.Tick);
            Step(CareerScreen.Tick);
            Step(Reviews.Tick);
            Step(CrewList.Tick);
            Step(ReadyCheck.Tick);
            Step(Passives.Tick);
            Step(Abilities.Tick);
            Step(FieldSkills.Tick);
            Step(CrewSkills.Tick);
            Step(OpsConsole.Tick);
            Step(HackerTablet.Tick);
            Step(ScanSkills.Tick);
            Step(JointOps.Tick);
            Step(WorldPerks.Tick);
            Step(FatePerks.Tick);
            Step(Comms.Tick);
            Step(Specialties.Tick);
            Step(Perks.Tick);
            Step(Hud.Tick);
            Step(TabletBadge.Tick);
            Step(Awards.Tick);
            Step(Bets.Tick);
            Step(SpectatorHud.Tick);
            Step(Sightings.Tick);
            Step(ClipAudio.Tick);
            Step(ClipMoments.Tick);
            Step(DayClips.Tick);
            Step(Clips.Tick);
            Step(Net.Tick);
            Step(ClipReel.Tick);
            Step(HudLane.Tick);
            Step(DepartmentGuide.Tick);
            Step(Retheme);
            Step(Reticle.Tick);
            Step(Markers.Tick);
            Step(WorldHighlight.Tick);
            Step(SkillPresence.Tick);
            Step(HackerSkills.Tick);
            Step(Ceremony.Tick);
            Step(DradeBex.Fx.Tick);
            Step(DradeBex.Sfx.Tick);
        }

        // The scene is going away: close and reset what lives in it
        private void OnDestroy()
        {
            // Resets state belonging to the old scene.
            Tablet.Reset();
            WorldHighlight.ClearAll();
            ClipAudio.Stop();
            Net.ResetChunks();
            DeathCam.End();
            ClipReel.SceneGone();
            CareerScreen.SceneGone();
            OpsConsole.SceneGone();
        }

        // Checks the terminal's color once a second and rebuilds the UI
        // in it when it changed.
        private static void Retheme()
        {
            // Unscaled time keeps the once-a-second check running while the game's time scale is
            // slowed or paused.
            if (Time.unscaledTime < _nextTheme) return;
            _nextTheme = Time.unscaledTime + 1f;
            var color = Ui.TerminalColor();
            if (!color.HasValue) return;
            // The first reading only records the color; the UI is built already.
            if (!_theme.HasValue) { _theme = color; return; } // previous colors unknown: keep the build
            if (!Ui.ThemeChanged(_theme.Value)) return;
            // _theme is not updated while the tablet shows, so the change is detected again on a
            // later check.
            if (Tablet.Showing) return; // try again once the tablet is closed
            // Stored before the rebuild, so a rebuild that throws is not retried on every check.
            _theme = color;
            Ui.Prepare();
            Tablet.Retheme();
            Reticle.Retheme();
            Markers.Retheme();
            Hud.Retheme();
            HudLane.Retheme();
            Plugin.Log.LogInfo("Runner: the terminal's theme changed, so the HUD is built again in its color");
        }

        // One failing subsystem must not stop the rest
        private static void Step(Action step)
        {
            try { step(); }
            catch (Exception e) { Plugin.Log.LogWarning(step.Method.DeclaringType?.Name + "." + step.Method.Name + " failed: " + e); }
        }
    }

    // The save's pay: a crewmate saved from danger earns the saver XP.
    // Costly saves pay more.
    [HarmonyPatch]
    internal static class SavePay
    {
        /// <summary>
        /// Revive and lifeline pay 50; every other kind pays 30.
        /// </summary>
        private const int BigSave = 50;     // revive, lifeline: the expensive ones
        private const int Save = 30;        // heal, pry, beam, rescue, stun, taunt
        /// <summary>
        /// Used both for stun saves in Endangered and for the chased-monster case in InDanger.
        /// </summary>
        private const float ChasedReach = 15f; // a stun counts when the monster was on its way
        private const float CloseReach = 6f;   // or was this close
        /// <summary>
        /// Keys are "saverId&gt;savedId&gt;kind"; NewRound clears them.
        /// </summary>
        private static readonly HashSet<string> PaidToday = new HashSet<string>();

        // A beam save: a crewmate in danger watched on the ship's monitor.
        private static void RegisterAbilities()
        {
            // Registers the beam-save request with Abilities.OnAsk; Who.Alive is passed as its
            // third argument.
            Abilities.OnAsk("beamsave", HostBeamSave, Who.Alive, null);
        }

        internal static void NewRound() { PaidToday.Clear(); }

        // Host-only: one save, one grant, per saver/saved pair and kind per round.
        internal static void Pay(PlayerRecord saver, PlayerControllerB by, PlayerControllerB saved, string kind)
        {
            // Only the host pays, and saving yourself never counts.
            if (!Host.IsHost || saver == null || by == null || saved == null || by == saved) return;
            string id = Host.IdOf(saved);
            // HashSet.Add returns false for a key it already holds. A second stun on the same
            // teammate in one round pays nothing, but a heal on that teammate still pays.
            if (string.IsNullOrEmpty(id) || !PaidToday.Add(saver.Id + ">" + id + ">" + kind)) return;
            int xp = kind == "lifeline" || kind == "revive" ? BigSave : Save;
            string label = Label(kind);
            // The saver's client gets a note only when Host.Bonus reports more than 0 XP.
            int granted = Host.Bonus(saver, label + ": " + saved.playerUsername, xp, false);
            if (granted > 0) Net.SendNote(by.actualClientId, new Note { Label = label.ToUpperInvariant(), Xp = granted });
            Plugin.Log.LogInfo("SavePay: " + by.playerUsername + " " + label + " " + saved.playerUsername + ": " + granted + " XP");
        }

        private static string Label(string kind)
        {
            switch (kind)
            {
                case "lifeline": return "Lifeline save";
                case "revive": return "Revive";
                case "heal": return "Critical heal";
                case "pry": return "Pried free";
                case "beam": return "Beamed out of danger";
                case "rescue": return "Rescue kill";
                case "stun": return "Stun save";
                case "taunt": return "Taunt save";
                default: return "Save";
            }
        }

        /// <summary>
        /// Always returns null; its only effect is the possible payment.
        /// </summary>
        private static string HostBeamSave(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            StartOfRound round = StartOfRound.Instance;
            // ask.Target indexes allPlayerScripts; an index out of range leaves saved null, which
            // stops the check below.
            PlayerControllerB saved = round != null && ask.Target >= 0 && ask.Target < round.allPlayerScripts.Length ? round.allPlayerScripts[ask.Target] : null;
            if (!OpsConsole.Carries(record)) return null;
            if (saved == null || saved == by || !saved.isPlayerControlled || saved.isPlayerDead || saved.isInHangarShipRoom) return null;
            // The saver must be in the ship room and the ship's map screen must be on the saved
            // player.
            if (!by.isInHangarShipRoom || round.mapScreen == null || round.mapScreen.targetedPlayer != saved) return null;
            if (InDanger(saved)) Pay(record, by, saved, "beam");
            return null;
        }

        // The player a monster was chasing, if another player and within
        // reach; otherwise null.
        internal static PlayerControllerB Endangered(EnemyAI monster, PlayerControllerB saver)
        {
            // Returns the monster's current target only if that target is another living,
            // player-controlled crewmate within 15 units of it.
            PlayerControllerB target = monster != null ? monster.targetPlayer : null;
            if (target == null || target == saver || !target.isPlayerControlled || target.isPlayerDead) return null;
            if (Vector3.Distance(monster.transform.position, target.transform.position) > ChasedReach) return null;
            return target;
        }

        /// <summary>
        /// As a prefix this runs before the game's stun code, so postStunInvincibilityTimer still
        /// holds its value from before this stun.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetEnemyStunned))]
        private static void Stunned(EnemyAI __instance, bool setToStunned, PlayerControllerB setStunnedByPlayer)
        {
            if (!Host.IsHost || !setToStunned || setStunnedByPlayer == null || __instance == null || __instance.isEnemyDead) return;
            // Only a monster that can be stunned and is not in post-stun invincibility (timer
            // below 0) counts.
            if (__instance.enemyType == null || !__instance.enemyType.canBeStunned || __instance.postStunInvincibilityTimer >= 0f) return;
            PlayerControllerB target = Endangered(__instance, setStunnedByPlayer);
            // If the stunner has no record, Find's result fails the null check in Pay, so nothing
            // is paid.
            if (target != null) Pay(Host.Find(Host.IdOf(setStunnedByPlayer)), setStunnedByPlayer, target, "stun");
        }

        // A saveable teammate: badly hurt, or a monster closing in on
        // them. A monster right beside them is danger on its own.
        internal static bool InDanger(PlayerControllerB player)
        {
            // Half health or less counts: health 50 against a known max of 100 gives 50 × 2 = 100
            // ≤ 100.
            if (player.criticallyInjured || player.health * 2 <= Abilities.KnownMax(player)) return true;
            RoundManager round = RoundManager.Instance;
            if (round == null) return false;
            foreach (EnemyAI monster in round.SpawnedEnemies)
            {
                if (monster == null || monster.isEnemyDead) continue;
                float gap = Vector3.Distance(monster.transform.position, player.transform.position);
                // Any living monster within 6 units counts; between 6 and 15 units, only one
                // targeting this player counts.
                if (gap <= CloseReach || (gap <= ChasedReach && monster.targetPlayer == player)) return true;
            }
            return false;
        }

        // Debug: pay a save of the given kind on the given teammate.
        internal static string TestPay(PlayerControllerB saved, string kind)
        {
            // Pays as the local player, against the local player's record on the host.
            PlayerControllerB me = Client.Local;
            PlayerRecord record = me != null ? Host.Find(Host.IdOf(me)) : null;
            if (record == null || saved == null) return "no saver or teammate";
            int before = PaidToday.Count;
            Pay(record, me, saved, kind);
            // Pay adds a key only when it pays, so the count tells whether this call paid.
            return PaidToday.Count > before ? kind + ": paid" : kind + ": already paid today";
        }
    }
}
