/*
 * Turns a perk owner's pull of the ship cord into a beacon over the ship, on every client.
 * Postfixes on the cord's client RPCs track whether the owner is holding the cord and push
 * _beaconUntil forward. BeaconTick runs every tick and keeps the beacon alive while the cord is
 * held, capped at BeaconLongest seconds after the last pull. Once the beacon runs out it hides
 * both the beacon and the ship line. While it is up, DrawBeacon makes the LineRenderer on first
 * use and grows it. Other living players then get either a one-time message inside the factory or,
 * outside, a direction line while something blocks their view of the ship. All timing uses
 * unscaled time.
 */
using BepInEx.Bootstrap;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrariDex;

/// <summary>
/// FOGHORN: pulling the ship's cord raises a beacon over the ship. Players outside who cannot see the ship get a line with its
/// distance and direction, and those inside the building are told once that the ship is calling. The beacon stays up while the
/// cord is held, and for a while after it is let go.
/// </summary>
[HarmonyPatch]
internal static partial class WorldPerks
{
    /// <summary>
    /// BeaconAfter is how many seconds the beacon lasts after the last hold or release.
    /// BeaconHeight, BeaconWidth and BeaconRise give its length in units, its width, and how many
    /// seconds it takes to grow.
    /// </summary>
    const float BeaconAfter = 20;
    const float BeaconHeight = 60;
    const float BeaconWidth = 0.15f;
    const float BeaconRise = 1.2f;
    /// <summary>
    /// A hold longer than this many seconds since the last pull is treated as let go.
    /// </summary>
    const float BeaconLongest = 120;

    static readonly Color BeaconColor = new(0.1f, 1f, 0.25f, 1f);
    /// <summary>
    /// Ordered to match the indices that Way returns: ahead, right, left, behind.
    /// </summary>
    static readonly string[] ShipFormats =
    {
        "SHIP  ·  {0} m  ·  AHEAD", "SHIP  ·  {0} m  ·  RIGHT", "SHIP  ·  {0} m  ·  LEFT", "SHIP  ·  {0} m  ·  BEHIND"
    };

    static LineRenderer _beacon;
    static Material _beaconMaterial;
    static bool _beaconHeld;
    /// <summary>
    /// Stops the renderer being rebuilt every tick after a failed attempt. It is reset once the
    /// beacon shows, so a destroyed renderer can be made again.
    /// </summary>
    static bool _beaconTried;
    /// <summary>
    /// Whether this showing's "ship is calling" message has already gone to a player inside.
    /// </summary>
    static bool _calling;
    static bool _shipShown;
    static float _beaconStart;
    static float _nextShip;
    /// <summary>
    /// -1 means no beacon is up, and NewDay sets it back to that.
    /// </summary>
    static float _beaconUntil = -1;
    static float _lastPull = -99;
    static int _beaconBy = -1;

    [HarmonyPostfix, HarmonyPatch(typeof(ShipAlarmCord), nameof(ShipAlarmCord.PullCordClientRpc))]
    static void Pulled(int playerPullingCord)
    {
        // Repeat pull RPCs from the current holder within half a second are ignored.
        if (Time.unscaledTime - _lastPull < 0.5f && playerPullingCord == _beaconBy && _beaconHeld) return;
        var by = PlayerAt(playerPullingCord);
        if (by == null || !Client.Owns(by, "foghorn")) return;

        _lastPull = Time.unscaledTime;
        // A pull is fresh only when the previous beacon has already run out. Pulls during a live
        // beacon just extend it, without restarting the rise or the inside message.
        bool fresh = _beaconUntil < Time.unscaledTime;
        _beaconBy = playerPullingCord;
        _beaconHeld = true;
        _beaconUntil = Time.unscaledTime + BeaconAfter;
        if (fresh)
        {
            _beaconStart = Time.unscaledTime;
            _calling = false;
            Plugin.Log.LogInfo($"WorldPerks: {by.playerUsername} sounded the Foghorn");
        }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(ShipAlarmCord), nameof(ShipAlarmCord.StopPullingCordClientRpc))]
    static void LetGo(int playerPullingCord)
    {
        if (playerPullingCord != _beaconBy || !_beaconHeld) return;
        _beaconHeld = false;
        _beaconUntil = Time.unscaledTime + BeaconAfter;
    }

    static void BeaconTick(StartOfRound round, PlayerControllerB local)
    {
        float now = Time.unscaledTime;
        if (_beaconHeld)
        {
            // For example, a hold that lasts 150 s stops being counted as held 120 s after the
            // last pull. The last extension then leaves 20 s of beacon.
            if (now - _lastPull > BeaconLongest) _beaconHeld = false;
            else _beaconUntil = now + BeaconAfter;
        }

        if (_beaconUntil <= now || round.inShipPhase || round.elevatorTransform == null)
        {
            if (_beacon != null && _beacon.enabled) _beacon.enabled = false;
            if (_shipShown) Hud.SetLine(HudLine.Ship, "");
            _shipShown = false;
            return;
        }

        var ship = round.elevatorTransform.position;
        DrawBeacon(ship, now);

        var by = PlayerAt(_beaconBy);
        // The puller and dead players get no HUD line. The quarter-second throttle applies only to
        // this HUD part, while the beacon above is redrawn every tick.
        if (local == null || local.isPlayerDead || local == by || now < _nextShip) return;
        _nextShip = now + 0.25f;

        if (local.isInsideFactory)
        {
            if (_shipShown) Hud.SetLine(HudLine.Ship, "");
            _shipShown = false;
            if (!_calling)
            {
                _calling = true;
                HudLane.Lane("THE SHIP IS CALLING", by != null ? by.playerUsername + " is sounding the horn." : null, Ui.Main, false, false, 3f);
            }
            return;
        }

        // The line shows only while something stands between the player and the ship.
        var view = local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform;
        // Players in the ship room are never blocked. Otherwise a linecast from the camera to 10
        // units above the ship tests room, default and foliage colliders.
        bool blocked = !local.isInHangarShipRoom
            && Physics.Linecast(view.position, ship + Vector3.up * 10, round.collidersRoomDefaultAndFoliage, QueryTriggerInteraction.Ignore);
        if (!blocked)
        {
            if (_shipShown) Hud.SetLine(HudLine.Ship, "");
            _shipShown = false;
            return;
        }

        // The format's {0} is filled with the distance to the ship, and the direction chooses the
        // format.
        Hud.SetLine(HudLine.Ship, ShipFormats[Way(view, ship)], Vector3.Distance(local.transform.position, ship), Ui.Main);
        _shipShown = true;
    }

    static void DrawBeacon(Vector3 ship, float now)
    {
        if (_beacon == null)
        {
            // Without a renderer, creation is tried once, and a missing material leaves it untried
            // until the next reset.
            if (_beaconTried) return;
            _beaconTried = true;
            var material = BeaconMaterial();
            if (material == null)
            {
                Plugin.Log.LogWarning("WorldPerks: no unlit material for the Foghorn's beacon; its HUD lines still show");
                return;
            }

            var holder = new GameObject("BrariDex Foghorn");
            if (Runner.Root != null) holder.transform.SetParent(Runner.Root, false);
            _beacon = holder.AddComponent<LineRenderer>();
            _beacon.sharedMaterial = material;
            _beacon.useWorldSpace = true;
            _beacon.positionCount = 2;
            _beacon.startWidth = _beacon.endWidth = BeaconWidth;
            _beacon.startColor = _beacon.endColor = BeaconColor;
            _beacon.shadowCastingMode = ShadowCastingMode.Off;
            _beacon.receiveShadows = false;
            // Created disabled; the block below enables it and clears _beaconTried.
            _beacon.enabled = false;
        }

        if (!_beacon.enabled)
        {
            _beacon.enabled = true;
            _beaconTried = false;
        }

        // The rise goes from 0 to 1 over BeaconRise seconds since the pull, eased by Fx.OutCubic.
        // With effects off it is 1 at once, so the full 60 units show straight away.
        float rise = Fx.Mode == FxMode.Off ? 1 : Fx.OutCubic(Mathf.Clamp01((now - _beaconStart) / BeaconRise));
        // The beacon starts 3 units above the ship's elevatorTransform.
        var foot = ship + Vector3.up * 3;
        _beacon.SetPosition(0, foot);
        _beacon.SetPosition(1, foot + Vector3.up * (BeaconHeight * rise));
    }

    static Material BeaconMaterial()
    {
        // Built once and cached, then shared by every beacon renderer.
        return _beaconMaterial != null ? _beaconMaterial : _beaconMaterial = Unlit("BrariDex Foghorn", BeaconColor);
    }

    /// <summary>A flat, untextured material of one colour: HDRP's unlit shader, or a copy of any unlit material in the scene.</summary>
    internal static Material Unlit(string name, Color color)
    {
        Material material = null;
        // Tries the HDRP unlit shader first. Otherwise it copies the first scene material whose
        // shader name contains "Unlit", matched without regard to case.
        var shader = Shader.Find("HDRP/Unlit");
        if (shader != null)
            material = new Material(shader);
        else
            foreach (var renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                var shared = renderer != null ? renderer.sharedMaterial : null;
                if (shared == null || shared.shader == null
                    || shared.shader.name.IndexOf("Unlit", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                material = new Material(shared);
                break;
            }
        if (material == null) return null;

        material.name = name;
        // Clears whichever texture slots exist and sets the colour on each tint property present,
        // so one flat colour shows whichever shader was found.
        foreach (string map in new[] { "_UnlitColorMap", "_MainTex", "_BaseColorMap" })
            if (material.HasProperty(map)) material.SetTexture(map, null);
        foreach (string tint in new[] { "_UnlitColor", "_BaseColor", "_Color" })
            if (material.HasProperty(tint)) material.SetColor(tint, color);
        return material;
    }
}
