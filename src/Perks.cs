/*
 * Defines every perk, gives each its rarity from the tier table, and applies perks to the local
 * owner's own player through Harmony patches. Factor helpers return 1, or 0 for additive bonuses,
 * when the perk is absent, reading ownership through Client.Owns for a live player or
 * PlayerRecord.Has for a stored record. A hit flows through the Hurt prefix, which scales damage
 * and may spend the day's save, then the SecondWind, Rally and Fumble postfixes, which read the
 * shared _savedThisHit flag. Update and SetPlayerSanityLevel are wrapped to scale stamina, limp
 * and fear. Tick must run every frame to advance Rally and reset the daily flags.
 */
using System;
using System.Collections.Generic;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BrariDex;

/// <summary>
/// Perks, chosen freely or dealt as a hand of three to pick one from. Everything here is
/// read off <see cref="PlayerRecord"/> or what the player owns, so a perk only does anything
/// for the player who has it. Cursed perks give XP and cost something to have.
/// </summary>
[HarmonyPatch]
internal static class Perks
{
    /// <summary>
    /// Get searches this list front to back and returns the first matching Id, so Ids must stay
    /// unique; Rarity on each entry is filled in by the static constructor, not here.
    /// </summary>
    internal static readonly List<Perk> All = new()
    {
        new Perk { Id = "rally",        Name = "Rally",
            Description = "After a monster hits you for 5 or more, 40% of it heals back over the next few seconds, 1 health every 0.12 s, until something hits you again. Not for falls, gunshots, blasts, shocks or bees." },
        new Perk { Id = "second_wind",  Name = "Second Wind",     Description = "Once a day, dropping under 20 health heals you 30." },
        new Perk { Id = "painkillers",  Name = "Painkillers",     Description = "Being badly hurt doesn't slow you down." },
        new Perk { Id = "neck_brace",   Name = "Neck Brace",      Description = "Snare Fleas and anything else that chokes you hurt you half as much." },
        new Perk { Id = "steady_nerves",Name = "Steady Nerves",   Description = "Being alone gets to you 40% slower, so the creepy sounds start later." },
        new Perk { Id = "whisperer",    Name = "Whisperer",       Description = "Monsters hear your voice from 40% less far." },
        new Perk { Id = "insured",      Name = "Insured",         Description = "Dying costs you no XP." },
        new Perk { Id = "quick_learner",Name = "Quick Learner",   Description = "You earn 10% more XP." },
        new Perk { Id = "daredevil",    Name = "Daredevil",       Description = "You earn 25% more XP, but take 15% more damage.", Cursed = true },
        new Perk { Id = "bookworm",     Name = "Bookworm",        Description = "You earn 35% more XP, but your stamina runs out 15% sooner.", Cursed = true },
        new Perk { Id = "hoarder",      Name = "Hoarder",         Description = "Scrap you carry in gives 30% more XP, but heavy loot slows you 20% more.", Cursed = true },
        new Perk { Id = "close_call",   Name = "Close Call",      Description = "Once a day, a hit that would take your last health leaves you at 1, but you take 10% more damage. It's your one death save of the day, shared with Lifeline and Stowaway.", Cursed = true },
        new Perk { Id = "pest_control",Name = "Pest Control",     Description = "Monster kills give you 50% more XP." },
        new Perk { Id = "undertaker",   Name = "Undertaker",      Description = "Bringing a teammate's body back to the ship gives you double XP." },
        new Perk { Id = "mentor",       Name = "Mentor",          Description = "Teammates of a lower level earn 20% more XP while you're in the crew." },
        new Perk { Id = "hot_streak",   Name = "Hot Streak",      Description = "Each day in a row you make it back alive, you earn 3% more XP, up to 15%. Dying starts it over." },
        new Perk { Id = "comeback",     Name = "Comeback",        Description = "The day after you die, you earn up to 25% more XP until what dying cost you is paid back." },
        new Perk { Id = "spotter",      Name = "Spotter",         Description = "Your pings on monsters last twice as long. Scanning also calls out up to 3 monsters in sight within 35 m in front of you for the crew, once every 25 s. It adds no scan range." },
        new Perk { Id = "barricade",    Name = "Barricade",       Description = "Doors you close hold: monsters take twice as long to force them until someone opens them, and you're told when one breaks through within 60 m." },
        new Perk { Id = "lucky_step",   Name = "Lucky Step",      Description = "Once a day, the first mine you step on clicks, then switches itself off for the rest of the day. Mines set off by thrown items or bodies still go off." },
        new Perk { Id = "ear_to_the_vents", Name = "Ear to the Vents",
            Description = "Inside, you see the nearest vent on your floor within 30 m that a monster will come out of in the next minute: how far, which way and how soon, and what it is within 15 m." },
        new Perk { Id = "music_box",    Name = "Music Box",       Description = "A Jester winding up within 20 m of you cranks at 75% speed, so you get up to 13 extra seconds to run. Its tune drops in pitch to tell you." },
        new Perk { Id = "web_walker",   Name = "Web Walker",      Description = "Spider webs you walk into snap without a sound: the spider isn't alerted, and the web comes down for everyone. A spider that already sees you still comes." },
        new Perk { Id = "yippee",       Name = "Yippee!",         Description = "Hoarding bugs ignore you: take their loot and stand at their nest. Hit or stun one, and that bug holds a grudge for the rest of the day. Lategame Upgrades' Fedora Suit does this for Butlers." },
        new Perk { Id = "foghorn",      Name = "Foghorn",         Description = "Pulling the ship's horn raises a green beacon over the ship until 20 s after you let go. Teammates outside who can't see the ship get its direction; those inside are told it's calling." },
        new Perk { Id = "graveyard_shift", Name = "Graveyard Shift",
            Description = "Scrap first picked up after 5:20 PM gives 30% more scrap XP, 60% after 10:10 PM. Only scrap picked up inside or 40 m+ from the ship counts." },
        new Perk { Id = "black_box",    Name = "Black Box",
            Description = "When you die, your body calls for help until it's back on the ship: every teammate's HUD shows how far it is and which way (or INSIDE / OUTSIDE), and it blinks green. Unlike the radar's body dots it's on everyone's screen, and unlike Life Insurance it pays no credits. A body brought back halves the XP your death costs." },
        new Perk { Id = "guardian_ghost", Name = "Guardian Ghost",
            Description = "While dead and watching a teammate, hold Q for 1 s to warn them about the monster nearest them within 30 m (or the one you aim at): they're told what it is, how far and which way. Your spectator card says what it would warn of. 3 warnings a day, 5 s apart." },
        new Perk { Id = "martyr",       Name = "Martyr",
            Description = "When you die and leave a body, every monster within 12 m that can see the spot is stunned for 4 s, as by a stun grenade, so the crew can run. Monsters a stun grenade can't stun ignore it. Unlike the Discombobulator, it needs no terminal and goes off wherever you fall." },
        new Perk { Id = "stowaway",     Name = "Stowaway",        Description = "Once per quota, if the ship takes off while you're alive and off it, you're pulled aboard at the last second instead of being left behind. Everything you carry drops where you stood. Not while a monster has hold of you, and not on a day your one death save (Close Call or Lifeline) is spent." },
        new Perk { Id = "shortlist",    Name = "Shortlist",       Description = "Your hands of cards deal 4 instead of 3, perk hands too, still with at most 2 Lategame Upgrades cards and 1 cursed perk. A reroll replaces all 4." },
        new Perk { Id = "butterfingers",Name = "Butterfingers",   Description = "You earn 40% more XP, but a hard hit can knock what you're holding out of your hands.", Cursed = true },
        new Perk { Id = "loudmouth",    Name = "Loudmouth",       Description = "You earn 20% more XP, but monsters hear your voice from 50% further.", Cursed = true },
        new Perk { Id = "claustrophobic",Name = "Claustrophobic", Description = "You earn 20% more XP, but being alone inside the facility gets to you 50% faster.", Cursed = true },
        new Perk { Id = "bloodthirsty", Name = "Bloodthirsty",    Description = "Every monster kill credited to you heals you to full and ends bleeding and limping. But your health never heals back by itself: badly hurt, you stay that way until a kill or a Medic heals you.", Cursed = true },
        new Perk { Id = "burnout",      Name = "Burnout",         Description = "Your skills with a wait recharge 40% faster, but each use costs you 10 health, and they can't be used under 15 health. Skills with uses a day, such as Revive or Express Delivery, and Heave aren't changed.", Cursed = true },
    };

    /// <summary>How far a player must have come to meet a perk, by Id.</summary>
    private static readonly Dictionary<string, int> Tiers = new()
    {
        ["neck_brace"] = 0, ["steady_nerves"] = 0, ["whisperer"] = 0, ["quick_learner"] = 0, ["pest_control"] = 0, ["undertaker"] = 0, ["foghorn"] = 0,
        ["painkillers"] = 1, ["mentor"] = 1, ["hot_streak"] = 1, ["comeback"] = 1, ["spotter"] = 1, ["graveyard_shift"] = 1, ["guardian_ghost"] = 1,
        ["music_box"] = 2, ["web_walker"] = 2, ["yippee"] = 3, ["second_wind"] = 2, ["insured"] = 2, ["barricade"] = 2, ["black_box"] = 2, ["martyr"] = 2,
        ["rally"] = 3, ["lucky_step"] = 3, ["ear_to_the_vents"] = 3,
        ["stowaway"] = 4, ["shortlist"] = 4,
    };

    /// <summary>The most the perks together add to a player's XP.</summary>
    internal const float MaxXpBonus = 1f;

    /// <summary>The perks that raise how much XP their owner earns.</summary>
    internal static readonly string[] XpPerks =
        { "quick_learner", "hot_streak", "daredevil", "bookworm", "butterfingers", "loudmouth", "claustrophobic" };

    /// <summary>
    /// Share of a qualifying hit that Rally heals back: a 23-point hit gives round(9.2) = 9 health.
    /// </summary>
    private const float RallyShare = 0.4f;
    /// <summary>
    /// Seconds between single points of healing, so those 9 points take about 1.1 s.
    /// </summary>
    private const float RallyStep = 0.12f;
    /// <summary>
    /// Hard limit on a rally: at one point per 0.12 s, at most about 41 points can be paid back
    /// before it ends.
    /// </summary>
    private const float RallySeconds = 5f;

    /// <summary>
    /// Smallest damageNumber Fumble acts on.
    /// </summary>
    private const int FumbleHit = 10;
    /// <summary>
    /// Compared against Random.value, which lies between 0 and 1, so a qualifying hit drops the
    /// item one time in four.
    /// </summary>
    private const float FumbleChance = 0.25f;

    /// <summary>
    /// Points still to heal in the current rally; 0 means no rally is running and RallyTick returns
    /// at once.
    /// </summary>
    private static int _rallyLeft;
    /// <summary>
    /// Points already healed in this rally, reported through Rallied when it ends.
    /// </summary>
    private static int _rallyPaid;
    /// <summary>
    /// Time.time of the next healing step.
    /// </summary>
    private static float _rallyNext;
    /// <summary>
    /// Time.time after which the rally is cut off even if points remain.
    /// </summary>
    private static float _rallyUntil;

    /// <summary>
    /// Reference into the player's non-public limpMultiplier field, written by NoLimp.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerControllerB, float> Limp =
        AccessTools.FieldRefAccess<PlayerControllerB, float>("limpMultiplier");

    /// <summary>
    /// Static field initializers run before this body, so All and Tiers are both filled by the time
    /// the loop reads them.
    /// </summary>
    static Perks()
    {
        // A perk's rarity is the tier it is met at; a perk not listed is common.
        foreach (Perk perk in All)
            perk.Rarity = Tiers.TryGetValue(perk.Id, out int tier) ? tier : Rarity.Common;
    }

    private static Perk P(string id, string name, string description)
    {
        return new Perk { Id = id, Name = name, Description = description };
    }

    private static Perk C(string id, string name, string description)
    {
        return new Perk { Id = id, Name = name, Description = description, Cursed = true };
    }

    /// <summary>
    /// Returns null when no perk has this Id, as List.Find gives the default; Rarity.Of and
    /// Rarity.Kind accept that null.
    /// </summary>
    internal static Perk Get(string id)
    {
        return All.Find(perk => perk.Id == id);
    }

    /// <summary>A perk's factor on this one player, 1 when they don't have it. Needs no config, so Client and the host agree.</summary>
    private static float Of(PlayerControllerB player, string id, float factor)
    {
        return Client.Owns(player, id) ? factor : 1f;
    }

    private static float Of(PlayerRecord record, string id, float factor)
    {
        // Lets factors be read off a stored record as well as a live player; a null record counts
        // as owning nothing.
        return record != null && record.Has(id) ? factor : 1f;
    }

    /// <summary>How far away this player is heard by monsters, 1 when nothing applies.</summary>
    internal static float Voice(PlayerControllerB player)
    {
        // Factors multiply: with both Whisperer and Loudmouth the range is 0.6 × 1.5 = 0.9.
        return Of(player, "whisperer", 0.6f) * Of(player, "loudmouth", 1.5f);
    }

    /// <summary>How much this player's carrying counts against their speed, 1 when nothing applies.</summary>
    internal static float Weight(PlayerControllerB player)
    {
        return Of(player, "hoarder", 1.2f);
    }

    /// <summary>How much a hit on this player counts for, by how it came: Daredevil takes more of any, a Neck Brace less of a Snare Flea's, Close Call a little more still.</summary>
    internal static float Damage(PlayerControllerB player, CauseOfDeath cause)
    {
        // Daredevil and Close Call stack by multiplying, 1.15 × 1.1 = 1.265; a choke with Neck
        // Brace as well gives 0.6325.
        float factor = Of(player, "daredevil", 1.15f) * Of(player, "close_call", 1.1f);
        if (cause == CauseOfDeath.Suffocation)
            factor *= Of(player, "neck_brace", 0.5f);
        return factor;
    }

    /// <summary>How long this player keeps their breath for, 1 when nothing applies. Smaller gives a <i>shorter</i> stamina pool.</summary>
    internal static float Stamina(PlayerControllerB player)
    {
        // The 0.85 is applied to sprintTime by Breathe for the length of Update.
        return Of(player, "bookworm", 0.85f);
    }

    /// <summary>How unsettling being alone is to this player, 1 when nothing applies.</summary>
    internal static float Fear(PlayerControllerB player)
    {
        // Claustrophobic only counts inside the facility; with both perks inside, 0.6 × 1.5 = 0.9.
        return Of(player, "steady_nerves", 0.6f) * (player.isInsideFactory ? Of(player, "claustrophobic", 1.5f) : 1f);
    }

    private static float Plus(PlayerRecord record, string id, float bonus)
    {
        // Additive counterpart of Of: returns the bonus itself or 0, and a null record counts as
        // owning nothing.
        return record != null && record.Has(id) ? bonus : 0f;
    }

    /// <summary>How much these perks add to how fast this player levels (0.2 is 20% faster), at its most, for the HUD.</summary>
    internal static float NominalXpBonus(PlayerRecord record)
    {
        // Hot Streak is counted at its 15% ceiling whatever the streak, and the sum is not capped,
        // unlike Xp.
        return Plus(record, "quick_learner", 0.10f) + Plus(record, "daredevil", 0.25f)
            + Plus(record, "bookworm", 0.35f) + Plus(record, "odd_jobs", 0.15f)
            + Plus(record, "butterfingers", 0.40f) + Plus(record, "loudmouth", 0.20f)
            + Plus(record, "claustrophobic", 0.20f) + Plus(record, "hot_streak", 0.15f);
    }

    /// <summary>The factor the perks put on this player's XP, their bonus capped at 1.</summary>
    internal static float Xp(PlayerRecord record, IEnumerable<PlayerRecord> players)
    {
        // Same fixed bonuses as NominalXpBonus except Hot Streak, which is added below from the
        // actual streak.
        float bonus = Plus(record, "quick_learner", 0.10f) + Plus(record, "daredevil", 0.25f)
            + Plus(record, "bookworm", 0.35f) + Plus(record, "odd_jobs", 0.15f)
            + Plus(record, "butterfingers", 0.40f) + Plus(record, "loudmouth", 0.20f)
            + Plus(record, "claustrophobic", 0.20f);

        // record must not be null here, since Has is called on it directly. A streak of 7 counts
        // as 5: 0.03 × 5 = 0.15.
        if (record.Has("hot_streak"))
            bonus += 0.03f * Mathf.Min(5, record.Streak);

        // Example: Quick Learner and Daredevil (0.35) with a higher-level Mentor online gives 0.55
        // and a factor of 1.55.
        foreach (PlayerRecord mate in players)
        {
            // One bonus for the whole crew: taking a student along is the point, however many there are.
            if (mate != record && mate.Online && mate.Has("mentor") && mate.Level > record.Level)
            {
                bonus += 0.20f;
                break;
            }
        }

        // The bonus is capped, not the factor: Bookworm, Butterfingers, Daredevil and Loudmouth
        // sum to 1.2 and give 2, not 2.2.
        return 1f + Mathf.Min(MaxXpBonus, bonus);
    }

    /// <summary>The factor on XP for each scrap this player brings in.</summary>
    internal static float ScrapXp(PlayerRecord record)
    {
        // These bonuses add: with both the factor is 1 + 0.25 + 0.30 = 1.55.
        return 1f + Plus(record, "haul_bonus", 0.25f) + Plus(record, "hoarder", 0.30f);
    }

    /// <summary>The factor on XP for killing a monster.</summary>
    internal static float KillXp(PlayerRecord record)
    {
        return Of(record, "pest_control", 1.5f);
    }

    /// <summary>The factor on XP for bringing a dead teammate's body back.</summary>
    internal static float BodyXp(PlayerRecord record)
    {
        return Of(record, "undertaker", 2f);
    }

    /// <summary>How much of a death's XP cost this player keeps.</summary>
    internal static float DeathCost(PlayerRecord record)
    {
        // 0 with Insured, so none of the cost is kept; 1 without.
        return Of(record, "insured", 0f);
    }

    /// <summary>Whether this player's Second Wind was spent today.</summary>
    private static bool _secondWindUsed;

    /// <summary>Their one save from another hit, Close Call or Lifeline, spent and given back each day.</summary>
    internal static bool SavedToday;

    /// <summary>Whether the hit being taken right now was just saved.</summary>
    private static bool _savedThisHit;

    /// <summary>Spends <see cref="SavedToday"/>, for Close Call, Lifeline and Stowaway alike.</summary>
    internal static void Saved()
    {
        // Sets both flags: SavedToday blocks further saves until Tick clears it in the ship phase,
        // and _savedThisHit stops SecondWind from also firing on the hit just saved.
        SavedToday = _savedThisHit = true;
    }

    /// <summary>
    /// Scales each hit by the player's perks, then the day's one save, Close Call: a hit that
    /// would take this player's last health leaves them at 1.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    [HarmonyPriority(Priority.HigherThanNormal)]
    private static void Hurt(PlayerControllerB __instance, ref int damageNumber, CauseOfDeath causeOfDeath)
    {
        // A new hit, so nothing has saved it yet.
        if (__instance.IsOwner) _savedThisHit = false;

        // Only the owning client changes its own hits, and not when death is disallowed or the
        // player is already dead.
        if (!__instance.IsOwner || __instance.isPlayerDead || damageNumber <= 0
            || !__instance.AllowPlayerDeath())
            return;

        // Rounding can drop a small hit to 0, so it is held at 1: a 1-point choke halved becomes
        // 1, and 20 with Daredevil becomes round(23) = 23.
        float factor = Damage(__instance, causeOfDeath);
        if (!Mathf.Approximately(factor, 1f))
            damageNumber = Mathf.Max(1, Mathf.RoundToInt(damageNumber * factor));

        // Only a hit on a player already badly hurt, or one of 50 or more, is Close Call's to save.
        bool ordinary = !__instance.criticallyInjured && damageNumber < 50;
        // Saves only when the hit is lethal (damage at least the current health) and health is
        // above 1. Example: at 30 health and not critically injured, a 60-point hit is cut to 29
        // and leaves 1, but a 40-point one is ordinary and kills.
        if (SavedToday || ordinary
            || __instance.health <= 1 || damageNumber < __instance.health
            || !Client.Owns(__instance, "close_call"))
            return;

        // The _savedThisHit set here is what SecondWind reads after this same hit.
        Saved();
        damageNumber = __instance.health - 1;
        HudLane.Status("CLOSE CALL", Ui.Main, 2.5f, true, Cue.Warning);
    }

    /// <summary>Once a day, dropping under 20 health heals 30, unless the hit was just saved.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    private static void SecondWind(PlayerControllerB __instance)
    {
        // Runs after the hit has been applied, so health is the new value; only 1 to 19 qualifies,
        // and a hit Close Call just saved to 1 does not also trigger it.
        if (_secondWindUsed || _savedThisHit || !__instance.IsOwner || __instance.isPlayerDead
            || __instance.health <= 0 || __instance.health >= 20)
            return;
        if (!Client.Owns(__instance, "second_wind")) return;

        _secondWindUsed = true;
        // Capped at Health.Max: at 15 health the player goes to 45 unless the maximum is lower.
        __instance.health = Mathf.Min(Health.Max(__instance), __instance.health + 30);
        if (__instance.health >= 20 && __instance.criticallyInjured)
            __instance.MakeCriticallyInjured(false);
        HUDManager.Instance.UpdateHealthUI(__instance.health, false);
        HudLane.Status("SECOND WIND  ·  +30", Ui.Main, 2.5f, true, Cue.Tip);
    }

    /// <summary>Fires when Rally ends with health actually paid back, with how much.</summary>
    internal static event Action<int> Rallied;

    /// <summary>
    /// A heavy hit heals back 40% of itself, <see cref="RallyStep"/> a step, until something else
    /// hits the player or <see cref="RallySeconds"/> have passed.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    private static void Rally(PlayerControllerB __instance, int damageNumber, CauseOfDeath causeOfDeath, bool fallDamage)
    {
        // Same guards as Hurt, so hits that Hurt skips never start or end a rally.
        if (!__instance.IsOwner || __instance.isPlayerDead || damageNumber <= 0
            || !__instance.AllowPlayerDeath()) return;
        // Any new hit ends the running rally, reporting what it paid, before deciding whether this
        // hit starts one; a 3-point hit therefore stops a rally without replacing it.
        EndRally();

        // A hit that kills, is under 5, or is a fall never rallies.
        if (__instance.health <= 0 || damageNumber < 5 || fallDamage || !Client.Owns(__instance, "rally")) return;
        // Falls, guns, blasts and shocks don't rally.
        switch (causeOfDeath)
        {
            case CauseOfDeath.Gravity:
            case CauseOfDeath.Gunshots:
            case CauseOfDeath.Blast:
            case CauseOfDeath.Electrocution:
                return;
        }

        // Overwrites any leftover: EndRally just cleared it, and _rallyPaid starts again from 0.
        _rallyLeft = Mathf.RoundToInt(damageNumber * RallyShare);
        _rallyNext = Time.time + RallyStep;
        _rallyUntil = Time.time + RallySeconds;
    }

    private static void RallyTick()
    {
        // Drives the rally at most one step per frame, called from Tick; it heals Client.Local
        // rather than the player passed to Rally.
        if (_rallyLeft <= 0) return;

        PlayerControllerB player = Client.Local;
        // Death, a missing local player or running past _rallyUntil all end the rally with what
        // was paid so far.
        if (player == null || player.isPlayerDead || Time.time > _rallyUntil)
        {
            EndRally();
            return;
        }
        if (Time.time < _rallyNext) return;

        _rallyNext = Time.time + RallyStep;
        // Full health ends the rally early, even with points left.
        if (player.health >= Health.Max(player))
        {
            EndRally();      // topped up
            return;
        }
        // One point per step; _rallyPaid counts only points actually healed, so a rally cut short
        // reports less than the hit promised.
        player.health++;
        _rallyLeft--;
        _rallyPaid++;
        // Healed back above the edge it could have pulled the player out of.
        if (player.health >= 20 && player.criticallyInjured)
            player.MakeCriticallyInjured(false);
        if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(player.health, false);
        if (_rallyLeft <= 0) EndRally();
    }

    /// <summary>Ends a Rally, telling <see cref="Rallied"/> when enough of one was paid back.</summary>
    private static void EndRally()
    {
        // Only rallies that healed 10 or more report; with the 40% share that takes a hit of at
        // least 24, since round(9.6) = 10, healed in full.
        if (_rallyPaid >= 10 && Rallied != null)
        {
            // A failing handler is only logged, so the reset below still runs and the same rally
            // cannot fire again.
            try { Rallied(_rallyPaid); }
            catch (Exception e) { Plugin.Log.LogWarning("Perks: a Rally handler threw: " + e.Message); }
        }
        _rallyLeft = _rallyPaid = 0;
    }

    /// <summary>
    /// Butterfingers: a hard hit has a one in four chance of knocking what the player is
    /// holding loose. <see cref="FieldSkills.Sharing"/> routes a pass or a heave into this same
    /// hit and they must not also drop you something.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    private static void Fumble(PlayerControllerB __instance, int damageNumber)
    {
        // Same owner and death guards as the other postfixes, plus FumbleHit as the floor.
        if (FieldSkills.Sharing || !__instance.IsOwner || __instance.isPlayerDead
            || damageNumber < FumbleHit || !__instance.AllowPlayerDeath()) return;
        if (!__instance.isHoldingObject || __instance.currentlyHeldObjectServer == null
            || !Client.Owns(__instance, "butterfingers")
            || UnityEngine.Random.value >= FumbleChance) return;

        __instance.DiscardHeldObject();
        HudLane.Status("DROPPED IT", Ui.Warn, 2.0f, false, Cue.Warning);
    }

    /// <summary>
    /// Bookworm shortens the pool of breath: the sprint time is scaled for the game's own
    /// Update, and whatever the game changed of it is carried over onto the real value afterwards.
    /// Untouched when nothing applies.
    /// </summary>
    private static PlayerControllerB _breathing;
    /// <summary>
    /// -1 marks that nothing is swapped out; BreatheOut does nothing while it is negative.
    /// </summary>
    private static float _realSprintTime = -1f;
    /// <summary>
    /// The factor used this frame, kept so BreatheOut can tell the game's change from the scaling.
    /// </summary>
    private static float _stamina = 1f;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
    private static void Breathe(PlayerControllerB __instance)
    {
        if (!__instance.IsOwner) return;

        float factor = Stamina(__instance);
        // Only scales when a perk applies, so players without Bookworm keep the game's value
        // untouched.
        if (Mathf.Approximately(factor, 1f)) return;

        _breathing = __instance;
        _stamina = factor;
        // The real value is saved before scaling; for example 10 becomes 8.5 for the length of
        // Update.
        _realSprintTime = __instance.sprintTime;
        __instance.sprintTime = _realSprintTime * factor;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
    private static void BreatheOut(PlayerControllerB __instance)
    {
        // A finalizer runs even when Update throws, so the swap made in Breathe is undone for that
        // same player either way.
        if (_breathing != __instance || _realSprintTime < 0f) return;
        // Keeps the game's own change: if Update moved 8.5 to 9, the real 10 becomes 10 + (9 −
        // 8.5) = 10.5.
        __instance.sprintTime = _realSprintTime + (__instance.sprintTime - _realSprintTime * _stamina);
        _breathing = null;
        _realSprintTime = -1f;
    }

    /// <summary>Painkillers: a critical injury still marks the player, but does not slow them.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
    private static void NoLimp(PlayerControllerB __instance)
    {
        // Set before each of the owner's Update calls, overriding the slowdown factor for as long
        // as the injury lasts.
        if (__instance.IsOwner && __instance.criticallyInjured && Client.Owns(__instance, "painkillers"))
            Limp(__instance) = 1f;
    }

    /// <summary>Steady Nerves and Claustrophobic scale how fast being alone raises the player's insanity.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetPlayerSanityLevel))]
    private static void FearBefore(PlayerControllerB __instance, out float __state)
    {
        // Records insanity before the game changes it; Harmony hands __state to FearAfter for the
        // same call.
        __state = __instance.insanityLevel;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetPlayerSanityLevel))]
    private static void FearAfter(PlayerControllerB __instance, float __state)
    {
        // Example: a rise of 0.2 with Steady Nerves becomes 0.12; inside with Claustrophobic as
        // well it becomes 0.18. The result never exceeds maxInsanityLevel.
        float rise = __instance.insanityLevel - __state;
        if (rise <= 0f) return;                             // only a rise is scaled

        float factor = Fear(__instance);
        if (!Mathf.Approximately(factor, 1f))
            __instance.insanityLevel = Mathf.Min(__instance.maxInsanityLevel, __state + rise * factor);
    }

    /// <summary>Everything that has to run while a game is being played, on the host and everyone else alike.</summary>
    internal static void Tick()
    {
        StartOfRound shipRound = StartOfRound.Instance;
        // Cleared on every frame spent in the ship phase, so each day starts with Second Wind and
        // the death save available again; Rally state is not reset here.
        if (shipRound != null && shipRound.inShipPhase) _secondWindUsed = SavedToday = false;
        // RallyTick is only reached through this call, so Rally heals nothing unless Tick runs
        // each frame.
        RallyTick();
    }
}
