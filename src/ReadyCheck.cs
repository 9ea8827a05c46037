/*
 * Runs a ready check while the crew is in orbit. Other players get world-space READY or NOT READY
 * badges, the local player gets a key prompt to toggle readiness, and the host also sees a roster.
 * Tick drives three steps each frame: UpdateLever turns the ship lever into a hold interaction
 * while the host is waiting on someone, UpdateMarks places the badges, and UpdateKey handles the
 * key, automatic readying, the prompt and the roster. Readiness is read only from the
 * Client.Latest snapshot and is requested only through Client.Ask. The lever prefix stops a pull
 * while anyone online is unready, unless the pull comes from the host's hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BrariDex
{
    static class ReadyCheck
    {
        // How long the host has to hold the ship lever to start the day over a missing ready check.
        const float HostHoldSeconds = 3f;
        // Host tests can run on a host by itself; the solo bar comes off for them alone.
        internal static bool ForceForTests;
        /// <summary>
        /// TextMeshPro rich text: the mark tag draws a padded backdrop box behind the word, so the
        /// badge reads against any background.
        /// </summary>
        const string ReadyText = "<mark=#000000B0 padding=\"40,40,15,15\">READY</mark>";
        const string NotReadyText = "<mark=#000000B0 padding=\"40,40,15,15\">NOT READY</mark>";
        /// <summary>
        /// Badge scale per metre of distance from the camera, which keeps a badge roughly the same
        /// size on screen; UpdateMarks clamps the result.
        /// </summary>
        const float SizePerMeter = 0.2f;

        sealed class Mark
        {
            internal TextMeshPro Text;
            internal int State = -1;   // -1 not judged yet so the opening frame does not count as a change
            /// <summary>
            /// Time of the last flip. It starts far in the past, so the snap animation is already
            /// over for a badge that has never flipped.
            /// </summary>
            internal float Changed = -99f;
        }
        /// <summary>
        /// One badge per player script, reused from frame to frame and hidden rather than destroyed
        /// when not wanted.
        /// </summary>
        static readonly Dictionary<PlayerControllerB, Mark> Marks = new Dictionary<PlayerControllerB, Mark>();

        static PlayerControllerB _testPlayer;
        /// <summary>
        /// Unscaled time until which the test badge shows in front of _testPlayer.
        /// </summary>
        static float _testUntil;

        // The ship lever while the host holds it for the missing player, and what it was.
        static InteractTrigger _lever;
        /// <summary>
        /// _hold and _timeToHold keep the lever's own settings, read once when the lever is first
        /// found; _leverChanged says whether the hold settings are on it now.
        /// </summary>
        static bool _leverChanged;
        static bool _hold;
        static float _timeToHold;

        // The key prompt at the bottom centre of the screen.
        static Canvas _hintCanvas;
        static TextMeshProUGUI _hint;
        /// <summary>
        /// Cache of the last prompt: the key names and states it was built from, and the text last
        /// given to the label, so the line is rebuilt and reassigned only when one of these
        /// changes.
        /// </summary>
        static string _hintText, _hintLine, _hintReady, _hintMenu;
        static bool _hintCheck, _hintMine;
        // Set when this player unreadies by hand, so the automatic ready does not undo it.
        static bool _autoHeld;
        // Throttles the automatic ready request.
        static float _nextAuto;
        static RectTransform _roster;
        static TextMeshProUGUI _rosterText;
        /// <summary>
        /// Name-and-state string from the roster's last build; the panel text is rebuilt only when
        /// it differs.
        /// </summary>
        static string _rosterKey;
        static readonly StringBuilder RosterLine = new StringBuilder();

        // Only in the ship, with at least two players online (or forced for tests).
        internal static bool ShouldRun(List<PlayerRecord> players)
        {
            var round = StartOfRound.Instance;
            if (round == null || !round.inShipPhase) return false;
            // Offline records do not count, so one online player plus one who has left does not
            // start the check.
            return ForceForTests || players.Count(record => record.Online) >= 2;
        }

        // Who in the ship has not readied, when someone has not and the option is on.
        internal static bool Blocked(out string waiting)
        {
            waiting = "";
            var snapshot = Client.Latest;
            var round = StartOfRound.Instance;
            // Nothing blocks unless the latest snapshot exists, has the check on, and the round is
            // in its ship phase.
            if (snapshot == null || !snapshot.ReadyCheck || round == null || !round.inShipPhase) return false;
            var names = snapshot.Players.Where(record => record.Online && !record.Ready)
                .Select(record => record.Name).ToList();
            // Ann and Bo both unready gives "Ann, Bo" and true; everyone ready gives an empty
            // string and false.
            waiting = string.Join(", ", names);
            return names.Count > 0;
        }

        // The lever in the ship is what starts a day. With the check on and someone not readied the
        // pull is stopped and a tip names who is missing; the host can hold the lever for
        // HostHoldSeconds to start the day anyway.
        [HarmonyPatch(typeof(StartMatchLever), "LeverAnimation")]
        [HarmonyPrefix]
        static bool LeverPulled(StartMatchLever __instance)
        {
            string waiting;
            // Returning true lets the game run the lever animation; returning false skips it.
            if (!Blocked(out waiting)) return true;
            // A held lever is the host starting the day over it.
            if (Host.IsHost && __instance.triggerScript != null && __instance.triggerScript.holdInteraction)
            {
                // UpdateLever makes the lever a hold interaction only on the host and only while
                // someone is waiting, so a pull that reaches here with holdInteraction set is
                // taken as the finished hold.
                Plugin.Log.LogInfo("ReadyCheck: the host started without " + waiting);
                return true;
            }
            // The tip names everyone waiting and the bound ready key; the host also gets the hold
            // hint, whose 3 seconds matches HostHoldSeconds.
            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip(
                    "NOT EVERYONE IS READY",
                    "Waiting for " + waiting + ". Press " + Keybinds.Name(Plugin.Keys.Ready)
                        + " or click I'M READY on the career screen."
                        + (Host.IsHost ? " As the host, hold the lever for 3 seconds to start anyway." : ""),
                    true, false, "LC_Tip1");
            return false;
        }

        internal static void Tick()
        {
            UpdateLever();
            UpdateMarks();
            UpdateKey();
        }

        /// <summary>
        /// HoldAuto stops AutoReady from sending until the hold is cleared again by NewLobby or by
        /// leaving orbit.
        /// </summary>
        internal static void HoldAuto() => _autoHeld = true;
        internal static void NewLobby() => _autoHeld = false;

        // Ready on joining, when the option is on: with the check on and this person not readied,
        // send a ready press, at most once every two seconds. Leaving orbit clears the hold.
        static void AutoReady(bool orbit, bool check, PlayerRecord me)
        {
            if (!orbit) { _autoHeld = false; return; }
            // No request is sent when the check is off, this player is already ready, they
            // unreadied by hand, the AlwaysReady setting is off, or the last request went out less
            // than two seconds ago.
            if (!check || me.Ready || _autoHeld || !Settings.AlwaysReady.Value
                || Time.unscaledTime < _nextAuto) return;
            _nextAuto = Time.unscaledTime + 2f;
            // Sends true, where the key sends the opposite of the current state.
            Client.Ask("ready", null, null, true);
        }

        static void UpdateKey()
        {
            var round = StartOfRound.Instance;
            var local = Client.Local;
            var me = Client.Me;
            // orbit means the ship phase with a living local player; free also needs that no
            // terminal, chat, quick menu, career screen or build mode is open, so the key is not
            // read while typing or inside a menu.
            bool orbit = round != null && round.inShipPhase && local != null && !local.isPlayerDead;
            bool free = orbit && !local.inTerminalMenu && !local.isTypingChat
                && local.quickMenuManager != null && !local.quickMenuManager.isMenuOpen
                && !CareerScreen.IsOpen && (ShipBuildModeManager.Instance == null
                    || !ShipBuildModeManager.Instance.InBuildMode);
            // This means the check is on and this player has a record; the key,
            // the prompt and the roster all depend on it.
            bool checkOn = Client.Latest != null && Client.Latest.ReadyCheck && me != null;
            if (free && checkOn && Plugin.Keys.Ready.WasPressedThisFrame())
            {
                // Unreadying by key sets the hold, so AutoReady does not ready this player again
                // on its next pass.
                if (me.Ready) _autoHeld = true;
                Client.Ask("ready", null, null, !me.Ready);
                DradeBex.Sfx.Play(me.Ready ? DradeBex.Cue.ToggleOff : DradeBex.Cue.ToggleOn);
            }
            // Runs whether or not the key is free.
            AutoReady(orbit, checkOn, me);

            // A key prompt at the bottom centre of the screen while in orbit; without a ready
            // check it shows only the menu key.
            if (_hintCanvas == null)
            {
                // The prompt canvas is built the first time it is needed and kept afterwards;
                // until then nothing below runs, including the roster.
                if (!orbit) return;
                _hintCanvas = Hud.NewCanvas("BrariDex Orbit hint", 40);
                _hint = Hud.HudText(_hintCanvas.transform, 17f, Ui.InkSoft, TextAlignmentOptions.Center);
                var rect = _hint.rectTransform;
                rect.pivot = new Vector2(0.5f, 0f);
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
                // Anchored at the bottom centre and raised 150 units, 900 wide and one line tall.
                rect.anchoredPosition = new Vector2(0f, 150f);
                rect.sizeDelta = new Vector2(900f, 26f);
            }
            bool want = free && Hud.HudShown;
            if (_hintCanvas.enabled != want) _hintCanvas.enabled = want;
            // Nothing below runs while the prompt is hidden, so the roster is updated only while
            // the prompt shows.
            if (!want) return;
            string readyKey = Keybinds.Name(Plugin.Keys.Ready);
            string menu = Keybinds.Name(Plugin.Keys.Menu);
            bool readied = checkOn && me.Ready;
            // With the ready key on R and the menu key on M, an unready player sees "[R] READY UP
            // ·   [M] MENU"; with the check off, only "[M] MENU" shows.
            if (_hintLine == null || readyKey != _hintReady || menu != _hintMenu || checkOn != _hintCheck
                || readied != _hintMine)
            {
                _hintReady = readyKey; _hintMenu = menu; _hintCheck = checkOn; _hintMine = readied;
                _hintLine = checkOn
                    ? "[" + readyKey + "] " + (readied ? "NOT READY" : "READY UP") + "   ·   [" + menu + "] MENU"
                    : "[" + menu + "] MENU";
            }
            string line = _hintLine;
            if (line != _hintText)
            {
                _hintText = line;
                _hint.text = line;
                // The line of a person who has not readied reads in the warning colour.
                _hint.color = checkOn && !me.Ready ? Ui.Warn : Ui.InkSoft;
            }
            // The roster takes the prompt canvas as its parent, so it can only be built from here,
            // after that canvas exists.
            Roster(checkOn && Host.IsHost);
        }

        // Who has readied, at the top right, shown to the host only, who decides on holding the lever.
        static void Roster(bool show)
        {
            if (_roster == null)
            {
                // Built the first time it is to be shown; later calls only switch it on or off.
                if (!show) return;
                _roster = Ui.Panel(_hintCanvas.transform, "Ready roster",
                    new Color(0f, 0f, 0f, 0.8f)).rectTransform;
                _roster.anchorMin = _roster.anchorMax = _roster.pivot = new Vector2(1f, 1f);
                _roster.anchoredPosition = new Vector2(-24f, -300f);
                Ui.Frame(_roster, Ui.Line);
                _rosterText = Hud.HudText(_roster, 19f, Ui.Ink, TextAlignmentOptions.TopLeft);
                _rosterText.richText = true;
                Ui.Stretch(_rosterText.rectTransform);
                _rosterText.rectTransform.offsetMin = new Vector2(12f, 8f);
                _rosterText.rectTransform.offsetMax = new Vector2(-12f, -8f);
            }
            if (_roster.gameObject.activeSelf != show) _roster.gameObject.SetActive(show);
            if (!show) return;
            // Reached only when show is true, which needs Client.Latest with the check on, so the
            // snapshot is not null here. Sorting by name keeps both the row order and the change
            // key stable.
            var rows = Client.Latest.Players.Where(record => record.Online).OrderBy(record => record.Name).ToList();
            RosterLine.Length = 0;
            foreach (var row in rows) RosterLine.Append(row.Name).Append(row.Ready ? '1' : '0').Append('|');
            // Ann ready and Bo not gives the key "Ann1|Bo0|"; the text and size are redone only
            // when the key differs from the last one.
            string key = RosterLine.ToString();
            if (key == _rosterKey) return;
            _rosterKey = key;
            int ready = rows.Count(row => row.Ready);
            RosterLine.Length = 0;
            RosterLine.Append("<color=#" + Ui.Hex(Ui.InkSoft) + ">READY CHECK" + "  ·  "
                + ready + " / " + rows.Count + "</color>");
            foreach (var row in rows)
            {
                // Names longer than 18 characters are cut to 18 so each row fits the fixed
                // 380-wide panel.
                string name = row.Name.Length > 18 ? row.Name.Substring(0, 18) : row.Name;
                RosterLine.Append('\n').Append("<color=#" + Ui.Hex(row.Ready ? Ui.Main : Ui.Warn) + ">"
                    + (row.Ready ? "READY    " : "NOT READY") + "</color>  " + name.ToUpperInvariant());
            }
            _rosterText.text = RosterLine.ToString();
            // 18 units of padding plus 27 per line, header included: three players give 18 + 27 ×
            // 4 = 126.
            _roster.sizeDelta = new Vector2(380f, 18f + 27f * (rows.Count + 1));
        }

        /// <summary>
        /// Same test as Blocked, minus the name list, because it runs every frame.
        /// </summary>
        static bool StillWaiting()
        {
            var snapshot = Client.Latest;
            var round = StartOfRound.Instance;
            if (snapshot == null || !snapshot.ReadyCheck || round == null || !round.inShipPhase) return false;
            foreach (var record in snapshot.Players) if (record.Online && !record.Ready) return true;
            return false;
        }

        // Holding the ship lever for HostHoldSeconds is the host's way to start a day with the ready
        // check on and someone missing. Otherwise the lever gets its own settings back: not the
        // host, out of orbit, the check off, or everyone readied.
        static void UpdateLever()
        {
            if (_lever == null)
            {
                // Searched for every frame until found; after that the cached trigger is reused.
                var lever = StartMatchLever.FindObjectOfType<StartMatchLever>();
                if (lever == null || lever.triggerScript == null) return;
                _lever = lever.triggerScript;
                // The lever's own settings, saved once so they can be put back.
                _hold = _lever.holdInteraction;
                _timeToHold = _lever.timeToHold;
                _leverChanged = false;
            }
            // Only the host gets the hold lever; other players keep the lever's own behaviour and
            // are stopped by LeverPulled instead.
            bool wanted = Host.IsHost && StillWaiting();
            // Settings are written only when wanted changes, so the saved originals are never
            // overwritten with the hold values.
            if (wanted && !_leverChanged)
            {
                _lever.holdInteraction = true;
                _lever.timeToHold = HostHoldSeconds;
                _leverChanged = true;
            }
            else if (!wanted && _leverChanged)
            {
                _lever.holdInteraction = _hold;
                _lever.timeToHold = _timeToHold;
                _leverChanged = false;
            }
        }

        // A READY or NOT READY badge shown over other players, as world-space text.
        static TextMeshPro NewMark()
        {
            // Badges are created with no parent; UpdateMarks gives them world positions every
            // frame.
            Ui.Prepare();
            var go = new GameObject("BrariDex Ready Mark");
            var tmp = go.AddComponent<TextMeshPro>();
            tmp.font = Ui.Font;
            tmp.fontSize = 2.4f;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.enableWordWrapping = false;
            tmp.rectTransform.sizeDelta = new Vector2(3f, 0.6f);
            return tmp;
        }

        static void UpdateMarks()
        {
            var round = StartOfRound.Instance;
            if (round == null) return;
            var local = Client.Local;
            var camera = round.activeCamera != null ? round.activeCamera : (local != null ? local.gameplayCamera : null);
            bool testing = Time.unscaledTime < _testUntil;
            // Badges need the ship phase, an active check and a camera to face; without these,
            // each badge is hidden below.
            bool wanted = round.inShipPhase && Client.Latest != null && Client.Latest.ReadyCheck && camera != null;
            float now = Time.unscaledTime;
            foreach (var script in round.allPlayerScripts)
            {
                if (script == null) continue;
                // The local player and players not under control get no record, so there is no
                // badge over oneself or over empty slots.
                var record = wanted && script != local && script.isPlayerControlled ? Client.RecordOf(script) : null;
                bool testingHere = testing && camera != null && script == _testPlayer;
                Mark mark;
                Marks.TryGetValue(script, out mark);
                if (record == null && !testingHere)
                {
                    if (mark != null && mark.Text != null && mark.Text.gameObject.activeSelf) mark.Text.gameObject.SetActive(false);
                    continue;
                }
                // A badge whose text object is gone is replaced with a new one.
                if (mark == null || mark.Text == null) Marks[script] = mark = new Mark { Text = NewMark() };
                var text = mark.Text;
                if (!text.gameObject.activeSelf) text.gameObject.SetActive(true);
                // The test badge is ready during the first second of every two, when
                // Mathf.Repeat(now, 2) is below 1.
                bool ready = testingHere ? Mathf.Repeat(now, 2f) < 1f : record.Ready;
                int state = ready ? 1 : 0;
                if (state != mark.State)
                {
                    // The first judgement moves the state from -1 without starting the snap, so a
                    // new badge does not pop in as if it had just changed.
                    if (mark.State >= 0) mark.Changed = now;
                    mark.State = state;
                    text.text = ready ? ReadyText : NotReadyText;
                    text.color = ready ? Ui.Main : Ui.Warn;
                }
                // The badge sits above the head bone, or 2.2 m above the feet when there is no
                // head bone; the test badge floats 3 m ahead and 1.2 m up. Both then rise another
                // 0.55 m.
                Vector3 head = testingHere
                    ? script.transform.position + script.transform.forward * 3f + Vector3.up * 1.2f
                    : (script.playerGlobalHead != null ? script.playerGlobalHead.position : script.transform.position + Vector3.up * 2.2f);
                head += Vector3.up * 0.55f;
                float distance = Vector3.Distance(head, camera.transform.position);
                text.transform.position = head;
                // Faces along the line from the camera, so the text reads the right way round to
                // the viewer.
                text.transform.rotation = Quaternion.LookRotation(head - camera.transform.position);
                // After a flip the badge starts at 1.35 times its size and settles to 1 over 0.18
                // s through OutBack; with effects off it stays at 1.
                float snap = DradeBex.Fx.Mode == DradeBex.FxMode.Off
                    ? 1f
                    : Mathf.LerpUnclamped(1.35f, 1f, DradeBex.Fx.OutBack(Mathf.Clamp01((now - mark.Changed) / 0.18f)));
                // At 5 m the scale is 5 × 0.2 = 1; nearer than 3 m it holds at 0.6, and beyond 10
                // m at 2, before the snap factor applies.
                float scale = Mathf.Clamp(distance * SizePerMeter, 0.6f, 2f) * snap;
                text.transform.localScale = new Vector3(scale, scale, scale);
                // Hidden up close and fully shown from 2.2 m away. A NOT READY badge pulses; the
                // READY badge holds steady.
                float alpha = Mathf.InverseLerp(1.2f, 2.2f, distance);
                // At 1.7 m alpha is 0.5. The pulse steps time to 1/30 s and runs at 1.2 cycles a
                // second, swinging the factor between 0.6 and 1.0.
                float tick = Mathf.Floor(now * 30f) / 30f;
                if (!ready && DradeBex.Fx.Mode != DradeBex.FxMode.Off)
                    alpha *= 0.8f + 0.2f * Mathf.Sin(tick * 1.2f * 2f * Mathf.PI);
                if (text.alpha != alpha) text.alpha = alpha;
            }
        }

        /// <summary>
        /// Shows a flipping badge for four seconds, placed ahead of the local player, since the
        /// local player is otherwise never given a badge; this lets the badge be checked on a host
        /// alone.
        /// </summary>
        internal static string Test()
        {
            var local = Client.Local;
            if (local == null) return "no player";
            _testPlayer = local;
            _testUntil = Time.unscaledTime + 4f;
            return "a ready badge 3 m ahead, flipping every second";
        }
    }
}
