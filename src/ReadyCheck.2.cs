/*
 * Keeps the ship's lever from starting the round while online players in the latest snapshot
 * haven't marked themselves ready, with a hold-to-override for the host. The Harmony prefix on
 * LeverAnimation asks Blocked, which reads Client.Latest, and shows a tip when it refuses. Tick
 * runs three updates each frame. UpdateLever switches the host's lever to a hold while blocked and
 * restores its own settings afterwards. UpdateMarks places READY or NOT READY badges over the
 * other players. UpdateLocalInput toggles the local player's ready with a key, sends the optional
 * automatic ready and draws a one-line hint at the bottom of the screen.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using DradeBex;
using SoundKit = DradeBex.Sfx;

namespace BrariDex
{
    // Everyone marks themselves ready before the host can pull the lever.
    internal static class ReadyCheck
    {
        /// <summary>
        /// UpdateLever swaps this hold time in while the start is blocked.
        /// </summary>
        private const float HostHoldSeconds = 3f;
        /// <summary>
        /// Lets ShouldRun start the check with only one player online.
        /// </summary>
        internal static bool ForceForTests;

        // ---- host: the lever ------------------------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(StartMatchLever), nameof(StartMatchLever.LeverAnimation))]
        private static bool LeverPulled(StartMatchLever __instance)
        {
            // When nothing is blocking, the game's own lever code runs.
            if (!Blocked(out var waiting)) return true;

            // the host can still launch by holding the lever
            if (Host.IsHost && __instance.triggerScript != null && __instance.triggerScript.holdInteraction)
            {
                Plugin.Log.LogInfo("ReadyCheck: the host started without " + waiting);
                return true;
            }
            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip(
                    "NOT EVERYONE IS READY",
                    "Waiting for " + waiting + ". Press " + Keybinds.Name(Plugin.Keys.Ready) +
                    " or click I'M READY on the career screen." + (Host.IsHost
                        ? " As the host, hold the lever for 3 seconds to start anyway." : ""),
                    true, false, "LC_Tip1");
            // Returning false skips the game's lever animation for this pull.
            return false;
        }

        // ---- everyone else --------------------------------------------------

        internal static bool Blocked(out string waiting)
        {
            waiting = "";
            var snap = Client.Latest;
            var round = StartOfRound.Instance;
            // With no snapshot, the check off, no round or not in orbit, nothing blocks and
            // waiting stays empty.
            if (snap == null || !snap.ReadyCheck || round == null || !round.inShipPhase) return false;
            // Offline players never block. With A ready, B online but not ready, and C offline,
            // this returns true with waiting "B".
            var waiting_list = snap.Players.Where(record => record.Online && !record.Ready).Select(record => record.Name).ToList();
            waiting = string.Join(", ", waiting_list);
            return waiting_list.Count > 0;
        }

        // the check runs in orbit with at least two players online
        internal static bool ShouldRun(List<PlayerRecord> players)
        {
            var round = StartOfRound.Instance;
            if (round == null || !round.inShipPhase) return false;
            // Counts only online records. With two online, the check runs even if more are
            // offline.
            return ForceForTests || players.Count(record => record.Online) >= 2;
        }

        internal static void Tick()
        {
            // Runs first, so the lever is in its current mode before the other updates.
            UpdateLever();
            UpdateMarks();
            UpdateLocalInput();
        }

        // ---- badges over the players ----------------------------------------

        private const string ReadyText = "<mark=#000000B0 padding=\"40,40,15,15\">READY</mark>";
        private const string NotReadyText = "<mark=#000000B0 padding=\"40,40,15,15\">NOT READY</mark>";
        /// <summary>
        /// Badge scale per metre from the eye, clamped to 0.6–2. At 5 m it is 1.0, at 2 m it rises
        /// to the 0.6 floor, and at 15 m it is capped at 2.
        /// </summary>
        private const float SizePerMeter = 0.2f;
        private static PlayerControllerB _testPlayer;
        private static float _testUntil;
        /// <summary>
        /// Shows a badge on the local player for 4 seconds, 3 m ahead, switching state each second.
        /// </summary>
        internal static string Test()
        {
            var local = Client.Local;
            if (local == null) return "no player";
            _testPlayer = local;
            _testUntil = Time.unscaledTime + 4f;
            return "a ready badge 3 m ahead, flipping every second";
        }

        /// <summary>
        /// Entries are never removed. A badge that isn't needed is hidden and reused later.
        /// </summary>
        private static readonly Dictionary<PlayerControllerB, Mark> Marks = new Dictionary<PlayerControllerB, Mark>();

        private static TextMeshPro NewMark()
        {
            Ui.Prepare();
            var mark = new GameObject("BrariDex Ready Mark").AddComponent<TextMeshPro>();
            mark.font = Ui.Font;
            mark.fontSize = 2.4f;
            mark.alignment = TextAlignmentOptions.Center;
            mark.enableWordWrapping = false;
            mark.rectTransform.sizeDelta = new Vector2(3f, 0.6f);
            return mark;
        }

        private sealed class Mark
        {
            internal TextMeshPro Text;
            /// <summary>
            /// -1 makes the first pass always write the text. Changed is moved only on later
            /// changes, so the first display starts from a time long past and the pop step starts
            /// out clamped at its end.
            /// </summary>
            internal int State = -1;
            internal float Changed = -99f;
        }

        // keeps the automatic ready off until the player leaves orbit
        internal static void HoldAuto()
        {
            _autoHeld = true;
        }

        private static bool _autoHeld;
        private static float _nextAuto;

        // With the setting on, asks to be ready every two seconds while the check waits,
        // unless the player took their ready back in this orbit.
        private static void AutoReady(bool orbit, bool check, PlayerRecord me)
        {
            // Leaving orbit or dying lifts the hold, so the next orbit starts with the automatic
            // ready allowed.
            if (!orbit) { _autoHeld = false; return; }
            if (!check || me.Ready || _autoHeld || !Settings.AlwaysReady.Value || Time.unscaledTime < _nextAuto) return;
            // Asks at most once every two seconds until the snapshot shows the player ready.
            _nextAuto = Time.unscaledTime + 2f;
            Client.Ask("ready", null, null, true);
        }

        private static void UpdateLocalInput()
        {
            var round = StartOfRound.Instance;
            var player = Client.Local;
            var me = Client.Me;
            // orbit needs a live local player in the ship phase. free also needs no terminal,
            // chat, quick menu, career screen or build mode.
            var orbit = round != null && round.inShipPhase && player != null && !player.isPlayerDead;
            var free = orbit && !player.inTerminalMenu && !player.isTypingChat &&
                player.quickMenuManager != null && !player.quickMenuManager.isMenuOpen &&
                !CareerScreen.IsOpen &&
                (ShipBuildModeManager.Instance == null || !ShipBuildModeManager.Instance.InBuildMode);
            var check = Client.Latest != null && Client.Latest.ReadyCheck && me != null;
            if (free && check && Plugin.Keys.Ready.WasPressedThisFrame())
            {
                if (me.Ready) _autoHeld = true;     // a retraction holds the automatic ready off
                // Asks for the opposite of the current ready state.
                Client.Ask("ready", null, null, !me.Ready);
                SoundKit.Play(me.Ready ? Cue.ReadyOff : Cue.ReadyOn, 1f, 1f);
            }
            AutoReady(orbit, check, me);

            // ---- the hint line --------------------------------------------
            // one line at the bottom of the screen while in orbit
            if (_hintCanvas == null)
            {
                // The hint canvas is built only once the player is in orbit, and is then kept and
                // shown or hidden.
                if (!orbit) return;
                _hintCanvas = Hud.NewCanvas("BrariDex Orbit hint", 40);
                _hint = Hud.HudText(_hintCanvas.transform, 17f, Ui.InkSoft, TextAlignmentOptions.Center);
                var hintRect = _hint.rectTransform;
                hintRect.pivot = new Vector2(0.5f, 0f);
                hintRect.anchorMin = hintRect.anchorMax = new Vector2(0.5f, 0f);
                hintRect.anchoredPosition = new Vector2(0f, 150f);
                hintRect.sizeDelta = new Vector2(900f, 26f);
            }
            var showHint = free && Hud.HudShown;
            if (_hintCanvas.enabled != showHint) _hintCanvas.enabled = showHint;
            if (!showHint) return;
            var ready = Keybinds.Name(Plugin.Keys.Ready);
            var menu = Keybinds.Name(Plugin.Keys.Menu);
            var text = check
                ? "[" + ready + "] " + (me.Ready ? "NOT READY" : "READY UP") + "   ·   [" + menu + "] MENU"
                : "[" + menu + "] MENU";
            // Text and colour are written only when the line changes, not every frame.
            if (text != _hintText)
            {
                _hintText = text;
                _hint.text = text;
                _hint.color = check && !me.Ready ? Ui.Warn : Ui.InkSoft;
            }
        }

        private static void UpdateMarks()
        {
            var round = StartOfRound.Instance;
            if (round == null) return;
            var local = Client.Local;
            // Uses the round's active camera, and the local gameplay camera when there isn't one.
            var eye = round.activeCamera != null ? round.activeCamera : local != null ? local.gameplayCamera : null;
            var testing = Time.unscaledTime < _testUntil;
            var check = round.inShipPhase && Client.Latest != null && Client.Latest.ReadyCheck && eye != null;
            var now = Time.unscaledTime;
            foreach (var player in round.allPlayerScripts)
            {
                if (player == null) continue;
                // The local player gets no badge, and only player-controlled players with a record
                // do.
                var record = check && player != local && player.isPlayerControlled ? Client.RecordOf(player) : null;
                var test = testing && eye != null && player == _testPlayer;
                Marks.TryGetValue(player, out var window);
                if (record == null && !test)
                {
                    if (window != null && window.Text != null && window.Text.gameObject.activeSelf)
                        window.Text.gameObject.SetActive(false);
                    continue;
                }
                if (window == null || window.Text == null)
                    Marks[player] = window = new Mark { Text = NewMark() };
                var badge = window.Text;
                if (!badge.gameObject.activeSelf) badge.gameObject.SetActive(true);
                // During the test the state is ready for the first second of every two.
                var ready = test ? Mathf.Repeat(now, 2f) < 1f : record.Ready;
                var want = ready ? 1 : 0;
                if (want != window.State)
                {
                    if (window.State >= 0) window.Changed = now;
                    window.State = want;
                    badge.text = ready ? ReadyText : NotReadyText;
                    badge.color = ready ? Ui.Main : Ui.Warn;
                }
                // The test badge stands 3 m in front of the player. Others use the head, or 2.2 m
                // above the body when there is no head transform, and all are raised a further
                // 0.55 m.
                var anchor = test
                    ? player.transform.position + player.transform.forward * 3f + Vector3.up * 1.2f
                    : player.playerGlobalHead != null ? player.playerGlobalHead.position
                    : player.transform.position + Vector3.up * 2.2f;
                var at = anchor + Vector3.up * 0.55f;
                var from = Vector3.Distance(at, eye.transform.position);
                badge.transform.position = at;
                // faces away from the eye, so the text reads the right way round
                badge.transform.rotation = Quaternion.LookRotation(at - eye.transform.position);
                // After a change the badge starts at 1.35 times its size and settles to 1 over
                // 0.18 s. With effects off it stays at 1.
                var pop = Fx.Mode == FxMode.Off ? 1f
                    : Mathf.LerpUnclamped(1.35f, 1f, Fx.OutBack(Mathf.Clamp01((now - window.Changed) / 0.18f)));
                var size = Mathf.Clamp(from * SizePerMeter, 0.6f, 2f) * pop;
                badge.transform.localScale = new Vector3(size, size, size);
                // Invisible closer than 1.2 m and fully shown from 2.2 m; at 1.7 m the alpha is
                // 0.5.
                var strength = Mathf.InverseLerp(1.2f, 2.2f, from);
                if (!ready && Fx.Mode != FxMode.Off)
                    strength *= 0.8f + 0.2f * Mathf.Sin(now * 1.2f * 2f * Mathf.PI);
                badge.alpha = strength;
            }
        }

        // While the check blocks the start, the host's lever has to be held to launch
        private static void UpdateLever()
        {
            // The trigger is found once, and its own hold settings are saved so they can be
            // restored.
            if (_lever == null)
            {
                var lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
                if (lever == null || lever.triggerScript == null) return;
                _lever = lever.triggerScript;
                _hold = _lever.holdInteraction;
                _timeToHold = _lever.timeToHold;
                _leverChanged = false;
            }
            bool blocked;
            // Non-hosts are never blocked here, so their lever keeps or gets back its own
            // settings.
            blocked = Host.IsHost && Blocked(out _);
            // Changes happen only on a switch, so the saved values are never overwritten with the
            // hold settings.
            if (blocked && !_leverChanged)
            {
                _lever.holdInteraction = true;
                _lever.timeToHold = HostHoldSeconds;
                _leverChanged = true;
            }
            else if (!blocked && _leverChanged)
            {
                _lever.holdInteraction = _hold;
                _lever.timeToHold = _timeToHold;
                _leverChanged = false;
            }
        }

        /// <summary>
        /// If the lever is destroyed, this compares equal to null and the next Tick finds the lever
        /// again and saves its settings afresh.
        /// </summary>
        private static InteractTrigger _lever;
        private static bool _leverChanged;
        private static bool _hold;
        private static float _timeToHold;

        // ---- the orbit hint -------------------------------------------------

        private static Canvas _hintCanvas;
        private static TextMeshProUGUI _hint;
        private static string _hintText;
    }
}
