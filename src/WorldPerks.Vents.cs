using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BrariDex;

/// <summary>
/// EAR TO THE VENTS: a vent's occupant already has a spawn clock running (spawnTime is the day-time it arrives), so the wait
/// is read from it. Only the nearest vent on the player's floor, within reach and less than a minute from opening, is shown;
/// close enough, the monster is named.
/// </summary>
[HarmonyPatch]
internal static partial class WorldPerks
{
    /// <summary>
    /// Vents within 30 m, within 4 m of height, and under 60 s from opening are shown. The monster
    /// is named from 15 m.
    /// </summary>
    const float VentRange = 30;
    const float VentFloor = 4;
    const float VentSoon = 60;
    const float VentNamed = 15;

    static float _nextVent;
    static bool _ventShown;
    static EnemyVent _ventTicked;
    static string _ventFormat;
    static string _ventName;
    static int _ventMeters = -1;
    static int _ventWay = -1;
    static readonly Color VentDim = new(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.35f);

    static void VentsTick(StartOfRound round, PlayerControllerB local)
    {
        if (Time.time < _nextVent) return;
        _nextVent = Time.time + 0.25f;

        var rounds = RoundManager.Instance;
        var time = TimeOfDay.Instance;

        // The nearest vent that is coming up now: occupied, reachable, and still counting.
        EnemyVent coming = null;
        var at = Vector3.zero;
        // reach shrinks to the nearest distance found so far, so the loop ends on the nearest
        // qualifying vent.
        float reach = VentRange;
        float wait = 0;
        if (local != null && !local.isPlayerDead && local.isInsideFactory && !round.inShipPhase && rounds != null && time != null
            && time.currentLevel != null && rounds.allEnemyVents != null && Client.Owns(local, "ear_to_the_vents"))
        {
            // spawnTime and currentDayTime share one clock, which runs at the moon's day speed times the global speed, so the
            // gap is divided by that rate to give seconds.
            float rate = Mathf.Max(0.0001f, time.currentLevel.DaySpeedMultiplier * time.globalTimeSpeedMultiplier);
            var from = local.transform.position;
            foreach (var vent in rounds.allEnemyVents)
            {
                if (vent == null || !vent.occupied || vent.enemyType == null) continue;
                var where = vent.floorNode != null ? vent.floorNode.position : vent.transform.position;
                if (Mathf.Abs(where.y - from.y) > VentFloor) continue;

                // For example, spawnTime 120, currentDayTime 100 and rate 0.5 give 40 s.
                float left = (vent.spawnTime - time.currentDayTime) / rate;
                // An overdue vent has a negative gap, passes this test, and shows 0 s.
                if (left > VentSoon) continue;

                float near = Vector3.Distance(from, where);
                if (near > reach) continue;
                coming = vent;
                at = where;
                reach = near;
                wait = Mathf.Max(0, left);
            }
        }

        if (coming == null)
        {
            if (_ventShown) Hud.SetLine(HudLine.Vent, "");
            _ventShown = false;
            return;
        }

        string creep = reach <= VentNamed ? coming.enemyType.enemyName.ToUpperInvariant() : "SOMETHING";
        int meters = Mathf.RoundToInt(reach);
        int way = Way(local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform, at);
        // The format is rebuilt only when distance, direction or name changes. The seconds fill
        // {0} on every update.
        if (_ventFormat == null || meters != _ventMeters || way != _ventWay || creep != _ventName)
        {
            _ventMeters = meters;
            _ventWay = way;
            _ventName = creep;
            // The doubled braces leave a literal {0} for Hud.SetLine to fill.
            _ventFormat = $"VENT  ·  {creep}  ·  {meters} m  ·  {Ways[way]}  ·  {{0}} s";
        }

        int seconds = Mathf.CeilToInt(wait);
        bool closing = wait <= 10;
        // In the last 10 s, the colour swaps between warning and dim every second.
        var color = closing ? (seconds % 2 == 0 ? Ui.Warn : VentDim) : Ui.Main;

        // One tick sounds as the last five seconds begin.
        if (wait > 10) _ventTicked = null;
        else if (wait <= 5 && !ReferenceEquals(_ventTicked, coming)) { _ventTicked = coming; Sfx.Play(Cue.Tick, 0.35f); }
        Hud.SetLine(HudLine.Vent, _ventFormat, seconds, color);
        _ventShown = true;
    }
}
