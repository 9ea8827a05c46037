/*
 * Keeps the perk catalog and turns the perks a player owns into multipliers that other code reads
 * for voice range, carry weight, damage, stamina, fear and XP. Harmony patches on
 * PlayerControllerB do the rest on the owning client. A DamagePlayer prefix scales each hit and
 * may cap it for Close Call, and postfixes then react to that hit with Second Wind, Rally and
 * Butterfingers. An Update prefix and finalizer scale sprintTime only while Update runs, and a
 * SetPlayerSanityLevel prefix and postfix scale only the rise in insanity. The once-a-day flags
 * and Rally's countdown are static, so Tick must run every frame to clear the flags in orbit and
 * pay Rally out.
 */
using System;
using System.Collections.Generic;
using BaconGameRules;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BrariDex
{
    /// <summary>
    /// The class-level attribute lets Harmony find the patch methods below through their own
    /// HarmonyPatch attributes.
    /// </summary>
    [HarmonyPatch]
    internal static class Perks
    {
        /// <summary>
        /// The catalog that Get searches by Id; P builds ordinary perks and C builds cursed ones.
        /// </summary>
        internal static readonly List<Perk> All = new List<Perk>
        {
            P("rally", "Rally", "After a monster hits you for 5 or more, 40% of it heals back over the " +
                                "next few seconds, 1 health every 0.12 s, until something hits you again. " +
                                "Not for falls, gunshots, blasts, shocks or bees."),
            P("second_wind", "Second Wind", "Once a day, dropping under 20 health heals you 30."),
            P("painkillers", "Painkillers", "Being badly hurt doesn't slow you down."),
            P("neck_brace", "Neck Brace",
                "Snare Fleas and anything else that chokes you hurt you half as much."),
            P("steady_nerves", "Steady Nerves",
                "Being alone gets to you 40% slower, so the creepy sounds start later."),
            P("whisperer", "Whisperer", "Monsters hear your voice from 40% less far."),
            P("insured", "Insured", "Dying costs you no XP."),
            P("quick_learner", "Quick Learner", "You earn 10% more XP."),
            C("daredevil", "Daredevil", "You earn 25% more XP, but take 15% more damage."),
            C("bookworm", "Bookworm",
                "You earn 35% more XP, but your stamina runs out 15% sooner."),
            C("hoarder", "Hoarder",
                "Scrap you carry in gives 30% more XP, but heavy loot slows you 20% more."),
            C("close_call", "Close Call",
                "Once a day, a hit that would take your last health leaves you at 1, but you take " +
                "10% more damage. It's your one death save of the day, shared with Lifeline and Stowaway."),
            P("pest_control", "Pest Control", "Monster kills give you 50% more XP."),
            P("undertaker", "Undertaker", "Bringing a teammate's body back to the ship gives you double XP."),
            P("mentor", "Mentor", "Teammates of a lower level earn 20% more XP while you're in the crew."),
            P("hot_streak", "Hot Streak",
                "Each day in a row you make it back alive, you earn 3% more XP, up to 15%. " +
                "Dying starts it over."),
            P("comeback", "Comeback",
                "The day after you die, you earn up to 25% more XP until what dying cost you is paid back."),
            P("spotter", "Spotter",
                "Your pings on monsters last twice as long. Scanning also calls out up to 3 monsters in sight " +
                "within 35 m in front of you for the crew, once every 25 s. It adds no scan range."),
            P("barricade", "Barricade",
                "Doors you close hold: monsters take twice as long to force them until someone opens them, " +
                "and you're told when one breaks through within 60 m."),
            P("lucky_step", "Lucky Step",
                "Once a day, the first mine you step on clicks, then switches itself off for the rest of the day. " +
                "Mines set off by thrown items or bodies still go off."),
            P("ear_to_the_vents", "Ear to the Vents",
                "Inside, you see the nearest vent on your floor within 30 m that a monster will come out of in " +
                "the next minute: how far, which way and how soon, and what it is within 15 m."),
            P("music_box", "Music Box",
                "A Jester winding up within 20 m of you cranks at 75% speed, so you get up to 13 extra " +
                "seconds to run. Its tune drops in pitch to tell you."),
            P("web_walker", "Web Walker",
                "Spider webs you walk into snap without a sound: the spider isn't alerted, and the web comes " +
                "down for everyone. A spider that already sees you still comes."),
            P("yippee", "Yippee!",
                "Hoarding bugs ignore you: take their loot and stand at their nest. Hit or stun one, and that " +
                "bug holds a grudge for the rest of the day. Lategame Upgrades' Fedora Suit does this for Butlers."),
            P("foghorn", "Foghorn",
                "Pulling the ship's horn raises a green beacon over the ship until 20 s after you let go. " +
                "Teammates outside who can't see the ship get its direction; those inside are told it's calling."),
            P("graveyard_shift", "Graveyard Shift",
                "Scrap first picked up after 5:20 PM gives 30% more scrap XP, 60% after 10:10 PM. Only " +
                "scrap picked up inside or 40 m+ from the ship counts."),
            P("black_box", "Black Box",
                "When you die, your body calls for help until it's back on the ship: every teammate's HUD " +
                "shows how far it is and which way (or INSIDE / OUTSIDE), and it blinks green. Unlike the " +
                "radar's body dots it's on everyone's screen, and unlike Life Insurance it pays no credits. " +
                "A body brought back halves the XP your death costs."),
            P("guardian_ghost", "Guardian Ghost",
                "While dead and watching a teammate, aim at a monster within 30 m of them and hold Q for 1 s: " +
                "they're told what it is, how far and which way. 3 warnings a day, 5 s apart. Aiming at " +
                "nothing spends nothing."),
            P("martyr", "Martyr",
                "When you die and leave a body, every monster within 12 m that can see the spot is stunned " +
                "for 4 s, as by a stun grenade, so the crew can run. Monsters a stun grenade can't stun " +
                "ignore it. Unlike the Discombobulator, it needs no terminal and goes off wherever you fall."),
            P("stowaway", "Stowaway",
                "Once per quota, if the ship takes off while you're alive and off it, you're pulled aboard " +
                "at the last second instead of being left behind. Everything you carry drops where you stood. " +
                "Not while a monster has hold of you, and not on a day your one death save (Close Call or " +
                "Lifeline) is spent."),
            P("shortlist", "Shortlist",
                "Your hands of cards deal 4 instead of 3, still with at most 2 Lategame Upgrades cards, 2 perks " +
                "and 1 cursed perk. A reroll replaces all 4."),
            C("butterfingers", "Butterfingers", "You earn 40% more XP, but a hard hit can knock what you're " +
                                                "holding out of your hands."),
            C("loudmouth", "Loudmouth", "You earn 20% more XP, but monsters hear your voice from 50% further."),
            C("claustrophobic", "Claustrophobic",
                "You earn 20% more XP, but being alone inside the facility gets to you 50% faster."),
            C("bloodthirsty", "Bloodthirsty",
                "Every monster kill credited to you heals you to full and ends bleeding and limping. " +
                "But your health never heals back by itself: badly hurt, you stay that way until a kill or a " +
                "Medic heals you."),
            C("burnout", "Burnout",
                "Your skills with a wait recharge 40% faster, but each use costs you 10 health, " +
                "and they can't be used under 15 health. Skills with uses a day, such as Revive or " +
                "Express Delivery, and Heave aren't changed."),
        };

        /// <summary>
        /// Cap on the summed bonus in Xp, so the XP multiplier never goes above 2.
        /// </summary>
        internal const float MaxXpBonus = 1f;

        /// <summary>The XP-raising perks.</summary>
        internal static readonly string[] XpPerks =
        {
            "quick_learner", "hot_streak", "daredevil", "bookworm", "butterfingers", "loudmouth", "claustrophobic",
        };

        /// <summary>
        /// Set once Second Wind has healed, and cleared by Tick while the ship is in orbit.
        /// </summary>
        private static bool _secondWindUsed;
        /// <summary>
        /// The one death save per day. Saved sets it, Hurt refuses Close Call while it is set, and
        /// Tick clears it in orbit. Because it is internal, other code can read and set it too.
        /// </summary>
        internal static bool SavedToday;
        /// <summary>
        /// Marks that the current hit was already saved, so SecondWind does not also heal on that
        /// same hit. Hurt clears it at the start of each hit to the owner.
        /// </summary>
        private static bool _savedThisHit;

        private static Perk P(string id, string name, string description) => new Perk
            {Id = id, Name = name, Description = description};

        private static Perk C(string id, string name, string description) => new Perk
            {Id = id, Name = name, Description = description, Cursed = true};

        /// <summary>
        /// Linear search by exact, case-sensitive Id; returns null when no perk matches.
        /// </summary>
        internal static Perk Get(string id) => All.Find(perk => perk.Id == id);

        /// <summary>
        /// Yields the factor when the player owns the perk and 1 otherwise, so factors can be
        /// multiplied together without changing anything for perks the player doesn't own.
        /// </summary>
        private static float Of(PlayerControllerB player, string id, float factor) =>
            Client.Owns(player, id) ? factor : 1f;

        /// <summary>
        /// Same rule for a saved record; a null record counts as owning nothing.
        /// </summary>
        private static float Of(PlayerRecord record, string id, float factor) =>
            record != null && record.Has(id) ? factor : 1f;

        /// <summary>
        /// The two factors multiply: Whisperer alone gives 0.6, Loudmouth alone 1.5, and both
        /// together 0.9.
        /// </summary>
        internal static float Voice(PlayerControllerB player) =>
            Of(player, "whisperer", 0.6f) * Of(player, "loudmouth", 1.5f);

        internal static float Weight(PlayerControllerB player) => Of(player, "hoarder", 1.2f);

        /// <summary>
        /// Owned factors multiply. Daredevil with Close Call gives 1.15 × 1.1 = 1.265, so Hurt
        /// turns a 20 damage hit into 25. Neck Brace halves Suffocation damage only.
        /// </summary>
        internal static float Damage(PlayerControllerB player, CauseOfDeath cause) =>
            Of(player, "daredevil", 1.15f) * Of(player, "close_call", 1.1f) *
            (cause == CauseOfDeath.Suffocation ? Of(player, "neck_brace", 0.5f) : 1f);

        /// <summary>
        /// Breathe applies this factor to sprintTime during each Update.
        /// </summary>
        internal static float Stamina(PlayerControllerB player) => Of(player, "bookworm", 0.85f);

        /// <summary>How fast your sanity runs out. Being inside the facility makes it worse for the claustrophobic.</summary>
        internal static float Fear(PlayerControllerB player) =>
            Of(player, "steady_nerves", 0.6f) * (player.isInsideFactory ? Of(player, "claustrophobic", 1.5f) : 1f);

        // The level's bonus for the preview in the card description. The applied XP goes through Xp,
        // which also counts Hot Streak's days and the other players.
        private static float Plus(PlayerRecord record, string id, float bonus) =>
            record != null && record.Has(id) ? bonus : 0f;

        /// <summary>
        /// Counts Hot Streak at its five-day 0.15 and adds neither Mentor nor the cap, so it can
        /// differ from what Xp applies.
        /// </summary>
        internal static float NominalXpBonus(PlayerRecord record) =>
            Plus(record, "quick_learner", 0.1f) + Plus(record, "daredevil", 0.25f) + Plus(record, "bookworm", 0.35f) +
            Plus(record, "odd_jobs", 0.15f) + Plus(record, "butterfingers", 0.4f) + Plus(record, "loudmouth", 0.2f) +
            Plus(record, "claustrophobic", 0.2f) + Plus(record, "hot_streak", 0.15f);   // Hot Streak's 5 days at most

        /// <summary>XP multiplier from the level's good perks, capped at +100%.</summary>
        internal static float Xp(PlayerRecord record, IEnumerable<PlayerRecord> players)
        {
            // The flat bonuses add rather than multiply; Plus gives 0 for a perk not held or for a
            // null record.
            float bonus = Plus(record, "quick_learner", 0.1f) + Plus(record, "daredevil", 0.25f) +
                          Plus(record, "bookworm", 0.35f) + Plus(record, "odd_jobs", 0.15f) +
                          Plus(record, "butterfingers", 0.4f) + Plus(record, "loudmouth", 0.2f) +
                          Plus(record, "claustrophobic", 0.2f);
            // Adds 3% per day of streak, counting at most 5 days. Unlike Plus, this calls Has
            // directly, so record must not be null here.
            if (record.Has("hot_streak")) bonus += 0.03f * Mathf.Min(5, record.Streak);
            // Mentor adds 0.2 once, taken from the first other online player who holds it and has
            // a higher level. Further mentors add nothing more.
            foreach (PlayerRecord other in players)
                if (other != record && other.Online && other.Has("mentor") && other.Level > record.Level)
                {
                    bonus += 0.2f;
                    break;
                }

            // Worked case: Bookworm 0.35 + Butterfingers 0.4 + Loudmouth 0.2 + a 5-day streak 0.15
            // sums to 1.1. That is capped at 1, giving 2.0.
            return 1f + Mathf.Min(MaxXpBonus, bonus);
        }

        /// <summary>How much XP your scrap is worth.</summary>
        internal static float ScrapXp(PlayerRecord record) =>
            1f + Plus(record, "haul_bonus", 0.25f) + Plus(record, "hoarder", 0.3f);

        internal static float KillXp(PlayerRecord record) => Of(record, "pest_control", 1.5f);

        internal static float BodyXp(PlayerRecord record) => Of(record, "undertaker", 2f);

        /// <summary>What dying costs you. Insured means nothing.</summary>
        internal static float DeathCost(PlayerRecord record) => Of(record, "insured", 0f);

        /// <summary>Anything that saved you counts against every save.</summary>
        internal static void Saved()
        {
            SavedToday = true;
            // Also stops Second Wind from healing on the hit that was just saved.
            _savedThisHit = true;
        }

        /// <summary>Perks that change what arrives.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
        [HarmonyPriority(Priority.High)]
        private static void Hurt(PlayerControllerB __instance, ref int damageNumber, CauseOfDeath causeOfDeath)
        {
            // A new hit.
            if (__instance.IsOwner)
                _savedThisHit = false;

            // Only the owner's client changes damage, and only for a living player, a positive
            // hit, and when AllowPlayerDeath permits dying. Otherwise the hit passes unchanged.
            if (!__instance.IsOwner || __instance.isPlayerDead || damageNumber <= 0 ||
                !__instance.AllowPlayerDeath())
                return;

            float factor = Damage(__instance, causeOfDeath);
            // Skipped when no perk changes damage, so the original value stays exact. Max(1, …)
            // keeps a scaled hit from rounding to nothing: with Neck Brace, 1 suffocation damage
            // gives 0.5, which RoundToInt makes 0 and Max raises to 1.
            if (!Mathf.Approximately(factor, 1f))
                damageNumber = Mathf.Max(1, Mathf.RoundToInt(damageNumber * factor));

            // True for a hit under 50 to a player who is not yet critically injured; Close Call
            // never saves such a hit.
            bool critical = !__instance.criticallyInjured && damageNumber < 50;
            // Close Call saves only when no save was spent today, health is above 1, the hit would
            // take all of it, and the hit is not ruled out above. Example: at 30 health, not
            // critically injured, a 60 hit is both ≥ 50 and ≥ 30, so it is cut to 29, leaving 1.
            if (SavedToday || critical || __instance.health <= 1 || damageNumber < __instance.health ||
                !Client.Owns(__instance, "close_call"))
                return;
            Saved();
            damageNumber = __instance.health - 1;
            HudLane.Status("CLOSE CALL", Ui.Main, 2.5f, true, Cue.Warning);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
        private static void SecondWind(PlayerControllerB __instance)
        {
            // Runs after the hit lands, on the owner, once per day, and only when 1 to 19 health
            // is left. A hit that Close Call just saved is skipped.
            if (_secondWindUsed || _savedThisHit || !__instance.IsOwner || __instance.isPlayerDead ||
                __instance.health <= 0 || __instance.health >= 20)
                return;
            if (!Client.Owns(__instance, "second_wind"))
                return;
            _secondWindUsed = true;
            // Heals 30 but never above Health.Max; from 5 health this gives 35.
            __instance.health = Mathf.Min(Health.Max(__instance), __instance.health + 30);
            // Clears the critically injured state only once health is back at 20 or more, the same
            // threshold RallyTick uses.
            if (__instance.health >= 20 && __instance.criticallyInjured)
                __instance.MakeCriticallyInjured(false);
            HUDManager.Instance.UpdateHealthUI(__instance.health, false);
            HudLane.Status("SECOND WIND  ·  +30", Ui.Main, 2.5f, true, Cue.Tip);
        }

        // Rally: after a hit for 5 or more, 40% of it heals back 1 health every 0.12 s for up to 5 s, until
        // anything hits you again or your health is full. Falls, gunshots, blasts and shocks have no Rally.

        private const float RallyShare = 0.4f;
        /// <summary>
        /// Time between single health points; RallyTick pays at most one point per call.
        /// </summary>
        private const float RallyStep = 0.12f;
        /// <summary>
        /// Longest a rally runs. With 0.12 s steps that caps a rally at about 41 points, so a 150
        /// hit, which is owed 60, pays about 41.
        /// </summary>
        private const float RallySeconds = 5f;
        /// <summary>
        /// Health still owed; a value above 0 means a rally is running.
        /// </summary>
        private static int _rallyLeft;
        /// <summary>
        /// Health healed so far in this rally, which EndRally reports.
        /// </summary>
        private static int _rallyPaid;
        private static float _rallyNext;
        /// <summary>
        /// Deadline after which RallyTick ends the rally, whatever is still owed.
        /// </summary>
        private static float _rallyUntil;

        /// <summary>Tells listeners how much Rally healed.</summary>
        internal static event Action<int> Rallied;

        /// <summary>
        /// A postfix, so damageNumber is the value after Hurt scaled or capped it.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
        private static void Rally(PlayerControllerB __instance, int damageNumber, CauseOfDeath causeOfDeath,
            bool fallDamage)
        {
            if (!__instance.IsOwner || __instance.isPlayerDead || damageNumber <= 0 || !__instance.AllowPlayerDeath())
                return;
            // Any hit that passes the guard above ends the running rally, even a hit too small, or
            // of a cause that cannot start a new one.
            EndRally();
            // Needs at least 5 damage, health left and the perk. Fall damage is excluded by its
            // flag as well as by its cause.
            if (__instance.health <= 0 || damageNumber < 5 || fallDamage || !Client.Owns(__instance, "rally"))
                return;
            switch (causeOfDeath)
            {
                // Falls, gunshots, blasts and shocks.
                case CauseOfDeath.Gravity or CauseOfDeath.Gunshots or CauseOfDeath.Blast
                    or CauseOfDeath.Electrocution:
                    return;
            }

            // 40%, rounded: a 25 hit is owed 10 health, paid over about 1.2 s.
            _rallyLeft = Mathf.RoundToInt(damageNumber * RallyShare);
            _rallyNext = Time.time + RallyStep;
            _rallyUntil = Time.time + RallySeconds;
        }

        /// <summary>
        /// Advances the rally by at most one point per call. Tick calls it, so the pace comes from
        /// Time.time, not from the frame count.
        /// </summary>
        private static void RallyTick()
        {
            if (_rallyLeft <= 0)
                return;
            PlayerControllerB player = Client.Local;
            // The rally stops if the local player is absent or dead, or once the 5 s window is
            // over.
            if (player == null || player.isPlayerDead || Time.time > _rallyUntil)
            {
                EndRally();
                return;
            }

            if (Time.time < _rallyNext)
                return;
            _rallyNext = Time.time + RallyStep;
            // A full health bar ends the rally even with points still owed.
            if (player.health >= Health.Max(player))
            {
                EndRally();
                return;
            }

            player.health++;
            _rallyLeft--;
            _rallyPaid++;
            // Same 20-health threshold as Second Wind for leaving the critically injured state.
            if (player.health >= 20 && player.criticallyInjured)
                player.MakeCriticallyInjured(false);
            if (HUDManager.Instance != null)
                HUDManager.Instance.UpdateHealthUI(player.health, false);
            if (_rallyLeft <= 0)
                EndRally();
        }

        /// <summary>Reports what Rally healed, if it healed 10 or more, and stops it.</summary>
        private static void EndRally()
        {
            // Rallies that paid under 10 points end without an event; reaching 10 takes a hit of
            // 25 or more.
            if (_rallyPaid >= 10)
                try
                {
                    // A handler that throws is logged, so the exception does not escape into the
                    // damage or tick path that called this.
                    Rallied?.Invoke(_rallyPaid);
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning("Perks: a Rally handler threw: " + error.Message);
                }

            // Clears both counters, so RallyTick does nothing until Rally starts a new rally.
            _rallyLeft = _rallyPaid = 0;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
        private static void Fumble(PlayerControllerB __instance, int damageNumber)
        {
            // Needs a hit of 10 or more to the living owner while AllowPlayerDeath permits dying,
            // and does nothing while FieldSkills.Sharing is set.
            if (FieldSkills.Sharing || !__instance.IsOwner || __instance.isPlayerDead || damageNumber < 10 ||
                !__instance.AllowPlayerDeath())
                return;
            // Even then it has only a 25% chance per hit, and only with an object in hand.
            if (!__instance.isHoldingObject || __instance.currentlyHeldObjectServer == null ||
                !Client.Owns(__instance, "butterfingers") || Random.value >= 0.25f)
                return;
            __instance.DiscardHeldObject();
            HudLane.Status("DROPPED IT", Ui.Warn, 2f, false, Cue.Warning);
        }

        /// <summary>
        /// Prefix to Update: shrinks sprintTime by the Stamina factor for the length of this
        /// Update, and records the real value for BreatheOut.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
        private static void Breathe(PlayerControllerB __instance)
        {
            if (!__instance.IsOwner)
                return;
            float stamina = Stamina(__instance);
            // Nothing is recorded without Bookworm, so BreatheOut leaves sprintTime alone.
            if (Mathf.Approximately(stamina, 1f))
                return;
            // Records which player was changed, because Update runs for every player controller.
            _breathing = __instance;
            _stamina = stamina;
            _realSprintTime = __instance.sprintTime;
            __instance.sprintTime = _realSprintTime * stamina;
        }

        /// <summary>
        /// -1 means no sprintTime is waiting to be restored.
        /// </summary>
        private static float _realSprintTime = -1f;
        private static float _stamina = 1f;
        private static PlayerControllerB _breathing;
        /// <summary>
        /// Field accessor for PlayerControllerB's limpMultiplier, which NoLimp writes.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerControllerB, float> Limp =
            AccessTools.FieldRefAccess<PlayerControllerB, float>("limpMultiplier");

        /// <summary>
        /// A finalizer, so sprintTime is restored even if Update throws.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
        private static void BreatheOut(PlayerControllerB __instance)
        {
            if (_breathing != __instance || _realSprintTime < 0f)
                return;
            // Restores the real value plus whatever Update itself changed. With Bookworm, a real 5
            // becomes 4.25: if Update left it at 4.25 it returns to 5, and if Update set 4.5 it
            // becomes 5.25.
            __instance.sprintTime = _realSprintTime + (__instance.sprintTime - _realSprintTime * _stamina);
            _breathing = null;
            _realSprintTime = -1f;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
        private static void NoLimp(PlayerControllerB __instance)
        {
            // Sets the limp multiplier to 1 before every Update of a critically injured owner who
            // holds Painkillers.
            if (__instance.IsOwner && __instance.criticallyInjured && Client.Owns(__instance, "painkillers"))
                Limp(__instance) = 1f;
        }

        /// <summary>
        /// Captures insanityLevel before the call, so FearAfter can measure what the call added.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetPlayerSanityLevel))]
        private static void FearBefore(PlayerControllerB __instance, out float __state) =>
            __state = __instance.insanityLevel;

        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetPlayerSanityLevel))]
        private static void FearAfter(PlayerControllerB __instance, float __state)
        {
            // Only a rise is scaled; a drop or no change stays as the game set it.
            float gain = __instance.insanityLevel - __state;
            if (gain <= 0f)
                return;
            float factor = Fear(__instance);
            // Rebuilt from the old level: going from 10 to 12 with Steady Nerves gives 10 + 2 ×
            // 0.6 = 11.2, never above maxInsanityLevel. Inside, Steady Nerves with Claustrophobic
            // gives a factor of 0.9.
            if (!Mathf.Approximately(factor, 1f))
                __instance.insanityLevel = Mathf.Min(__instance.maxInsanityLevel, __state + gain * factor);
        }

        /// <summary>Resets the once-a-day perks while the ship is in orbit, and runs Rally.</summary>
        internal static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            // Cleared on every call while in orbit, so the flags stay clear until the ship phase
            // ends.
            if (round != null && round.inShipPhase)
                _secondWindUsed = SavedToday = false;
            RallyTick();
        }
    }
}
