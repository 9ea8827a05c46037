/*
 * The career screen's opening, closing and the day-review replay: TickReview runs every frame and
 * watches Client.Reports for a new report with reviews, then starts the replay once the screen is
 * open and no debrief, quota banner or busy RPG state is in the way. StartReview switches to the
 * reports tab's review view and rebuilds it, and ApplyReview then drives every review widget as a
 * pure function of elapsed time. ApplyReview keeps counters (ticks, keys, crew, graded) so each
 * sound plays only once across frames. Open and Close share the _open, _closing and _anim flags
 * with Animate, which fades the window in or out and calls Hide when a fade-out ends. Build makes
 * the canvas lazily on the first Open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using DradeBex;
using Object = UnityEngine.Object;
using Color = UnityEngine.Color;
using Color32 = UnityEngine.Color32;
using Rect = UnityEngine.Rect;
using Single = System.Single;
using Time = UnityEngine.Time;

namespace BrariDex
{
    // The career screen: a full-screen window with a level badge, the name
    // plate, the points box and the tabs (upgrades, crew, reports, career,
    // settings) above a body, an info column and a footer. The reports tab also
    // carries the day's review card, which plays as an animation when it arrives.
    internal static partial class CareerScreen
    {
        // The newest round that still carries reviews.
        private static DayReport LatestReview()
        {
            // Returns the first report in Client.Reports order whose review list is non-empty, or
            // null when there is none.
            foreach (DayReport report in Client.Reports)
                if (report.Reviews != null && report.Reviews.Count > 0) return report;
            return null;
        }

        // Every frame: new reviews become pending, pending ones play once the
        // screen is open and nothing else is showing, and a running one
        // advances, plays its sounds, and ends on a click or when its time is up.
        internal static void TickReview()
        {
            Single now = Time.unscaledTime;
            DayReport report = LatestReview();
            // A report counts as new by object identity, so a fresh DayReport instance marks a
            // review pending even if its contents match the last one.
            if (report != null && !ReferenceEquals(report, _reviewKnown))
            {
                _reviewKnown = _reviewReport = report;
                _reviewPending = true;
                _reviewCame = now;
            }
            // Because of precedence this reads "not (quota banner showing, or RpgApi busy)":
            // either condition holds the review back, but only for 30 seconds after it arrived,
            // after which it starts anyway.
            if (_reviewPending && _open && _anim != Anim.FadeOut
                && !_debriefing && !_debriefPending
                && (!(HUDManager.Instance != null && HUDManager.Instance.displayingNewQuota || RpgApi.Busy()) || now - _reviewCame > 30f))
                StartReview(now);
            // A negative _reviewStart means no replay is running; StartReview leaves it negative
            // when effects are off.
            if (_reviewStart < 0f) return;
            if (!_open) // walked away mid-replay
            {
                _reviewStart = -1f;
                return;
            }
            Single t = now - _reviewStart;
            Keyboard keys = Keyboard.current;
            Mouse mouse = Mouse.current;
            // A press in the first 0.15 s is ignored, so the replay cannot be skipped in the same
            // instant it begins.
            if (t > 0.15f && ((mouse != null && mouse.leftButton.wasPressedThisFrame)
                || (keys != null && (keys.spaceKey.wasPressedThisFrame || keys.enterKey.wasPressedThisFrame))) || t >= _reviewEnd)
            {
                // Finish: everything on, every sound once.
                _reviewStart = -1f;
                // float.MaxValue is past the 1e6 cap in ApplyReview, so every element is drawn in
                // its final state; sounds are off, but the counters are caught up so nothing plays
                // later.
                ApplyReview(float.MaxValue, false);
            }
            else ApplyReview(t, true);
        }

        // Show a player a given review: opened first when asked to, replayed
        // from the top if the screen is up.
        internal static void PlayReview(DayReport report, Boolean force)
        {
            // Clears any pending automatic start so TickReview does not replay the same card again
            // straight after.
            if (report == null) return;
            _reviewReport = report;
            _reviewPending = false;
            // Open can still refuse (terminal, chat, dead, not in orbit), which is why _open is
            // checked again before starting.
            if (!_open && force) Open();
            if (_open) StartReview(Time.unscaledTime);
            else Plugin.Log.LogInfo("Career screen: the review can't open here");
        }

        // Set the replay going and put the card up, or just up when effects are
        // off (the rebuild leaves it settled).
        private static void StartReview(Single now)
        {
            _reviewPending = false;
            // With effects off the replay never runs; TickReview returns early and the rebuilt
            // card stays as built.
            _reviewStart = Fx.Mode == FxMode.Off ? -1f : now;
            // Sound counters and the graded flag restart so a replay plays its ticks, keys, crew
            // steps and grade sound again.
            _reviewTicks = _reviewKeys = _reviewCrew = 0;
            _reviewGraded = false;
            // The review lives on the reports tab.
            _tab = Tab.Today;
            _reportsView = View.Review;
            _tabChanged = true;
            // The rebuild must come after the tab and view are set so it builds the review card
            // and fills ReviewFill, ReviewNumbers and the other review fields ApplyReview reads.
            Rebuild();
            PlayerRecord me = Client.Me;
            // Looks up the local player's own review by id, only to write the log line below.
            Review mine = me != null ? _reviewReport?.Reviews.Find(review => review.Id == me.Id) : null;
            Plugin.Log.LogInfo("Career screen: review card " + (mine != null ? mine.Grade + " " + mine.Score : "not rated") + ", " + (_reviewReport?.Reviews.Count ?? 0) + " letter(s)" + (_reviewStart < 0f ? ", no animation" : ""));
        }

        // The strip below the card: the first twelve reviews, each a grade box
        // with the player's name under it.
        private static void ReviewCrewStrip(DayReport report, Single height)
        {
            // The strip sits in the last 100 units of the given height: an 18-high "CREW" caption,
            // then 76-high columns 24 below it.
            Single stripY = height - 100f;
            Ui.Place(Ui.Label(_body, "CREW", 14f, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0f, stripY, 100f, 18f).characterSpacing = 3f;
            Single along = 0f;
            foreach (Review letter in report.Reviews.Take(12))
            {
                // Columns are 92 wide and 100 apart, so twelve take 1200 units; the 56-wide box at
                // x 18 is centred in its column.
                RectTransform column = Ui.Place(Ui.Empty(_body, "Crew grade"), along, stripY + 24f, 92f, 76f);
                // Each column gets its own CanvasGroup, collected in ReviewCrewBoxes, so
                // ApplyReview can fade the columns in one by one.
                CanvasGroup fade = column.gameObject.AddComponent<CanvasGroup>();
                Transform box = Ui.Place(Ui.Panel(column, "Box", Ui.Window), 18f, 0f, 56f, 56f).transform;
                String shown = letter.Grade == "-" ? "-" : letter.Grade;
                Ui.Frame(box, GradeColor(shown), 2f);
                Ui.Stretch(Ui.Label(box, shown, 32f, GradeColor(shown), TextAlignmentOptions.Center).rectTransform);
                // A test player without a record is shown as "CREW" and the
                // last character of its id.
                PlayerRecord roster = Client.Record(letter.Id);
                // A record's name wins; otherwise an id like "test_3" becomes "CREW 3", and any
                // other unknown id shows "?".
                string label = roster?.Name ?? (letter.Id.StartsWith("test_") ? "CREW " + letter.Id[^1] : "?");
                TextMeshProUGUI tag = Ui.Place(Ui.Label(column, label.ToUpperInvariant(), 12f, Ui.InkSoft, TextAlignmentOptions.Center), 0f, 60f, 92f, 16f);
                tag.overflowMode = TextOverflowModes.Ellipsis;
                ReviewCrewBoxes.Add(fade);
                along += 100f;
            }
        }

        // The grade, dressed: gold for the top grade, warning colour for the
        // low ones.
        private static Color GradeColor(string grade)
        {
            // Any value outside these six letters, including "-", falls to the faint ink.
            switch (grade)
            {
                case "S": return Hud.Gold;
                case "A": case "B": return Ui.Main;
                case "C": return Ui.InkSoft;
                case "D": case "F": return Ui.Warn;
                default: return Ui.InkFaint;
            }
        }

        // The whole review as a function of time: the segments light one by
        // one, each bumping its row's number; the grade drops in with the
        // flash, the feedback types, the crew boxes step in a beat apart.
        private static void ApplyReview(Single t, Boolean sounds)
        {
            Int32 segments = ReviewFill.Count;
            // Any t at or past 1e6 is treated as the finished state and capped, so float.MaxValue
            // does no harm in the sums below.
            Boolean finished = t >= 1e6f;
            if (finished) t = 1e6f;
            // Segments light one per SegmentStep starting at 0.15 s: at t = 0.15 one is lit, at
            // 0.15 plus two steps three are lit, and before 0.15 the clamp keeps it at zero.
            Int32 all = finished ? segments : Mathf.Clamp(Mathf.FloorToInt((t - 0.15f) / SegmentStep) + 1, 0, segments);
            // Every row's lit segments are counted before any number is drawn.
            Array.Clear(ReviewRowLit, 0, ReviewRowLit.Length);
            for (Int32 i = 0; i < segments; i++)
            {
                Image segment = ReviewFill[i];
                if (segment == null) continue;
                Boolean lit = i < all;
                segment.color = lit ? Ui.Main : Ui.Shade(0.12f);
                // ReviewRowOf maps each segment index to its score row, so each row's lit count is
                // tallied here.
                if (lit) ReviewRowLit[ReviewRowOf[i]]++;
            }
            // Plays one tick per newly lit segment, catching up if several lit in one frame; pitch
            // rises with progress, e.g. the 10th of 20 segments plays at Lerp(0.9, 1.3, 0.5) =
            // 1.1.
            while (sounds && _reviewTicks < all)
            {
                _reviewTicks++;
                Sfx.Play(Cue.Tick, 0.45f, Mathf.Lerp(0.9f, 1.3f, (Single)_reviewTicks / Mathf.Max(1, segments)));
            }
            // On a silent pass the counter is only advanced, so a later sounding pass does not
            // replay ticks already shown.
            if (!sounds) _reviewTicks = Mathf.Max(_reviewTicks, all);
            // Exactly four score rows are drawn; ReviewNumbers, ReviewRowScore, ReviewRowSegments
            // and ReviewMax are indexed 0 to 3.
            for (Int32 row = 0; row < 4; row++)
            {
                TextMeshProUGUI cell = ReviewNumbers[row];
                if (cell == null) continue;
                // A row's number grows in proportion to its lit segments, e.g. score 30 over 10
                // segments with 4 lit shows 12; a fully lit row shows the exact score, and a row
                // with zero segments shows it at once, which also avoids dividing by zero.
                Int32 shown = t < 0.15f ? 0
                    : ReviewRowLit[row] >= ReviewRowSegments[row] ? ReviewRowScore[row]
                    : Mathf.RoundToInt((Single)ReviewRowScore[row] * ReviewRowLit[row] / ReviewRowSegments[row]);
                cell.SetText("{0} / {1}", shown, ReviewMax[row]);
            }
            // The write-ups appear 0.1 s before the grade drops.
            if (_reviewWriteUps != null) _reviewWriteUps.alpha = t >= _reviewGradeAt - 0.1f ? 1f : 0f;
            if (_reviewGrade != null)
            {
                Single age = t - _reviewGradeAt;
                _reviewGradeGroup.alpha = age >= 0f ? 1f : 0f;
                // The grade starts at 1.25 scale and eases to 1 over 0.14 s after _reviewGradeAt.
                Single size = age < 0f ? 1.25f : age < 0.14f ? Mathf.Lerp(1.25f, 1f, Fx.OutCubic(age / 0.14f)) : 1f;
                _reviewGrade.localScale = new Vector3(size, size, 1f);
                // Only with full effects, a 0.2 s horizontal shake whose 6-unit amplitude shrinks
                // linearly to zero, applied as an offset from the stored home position.
                Single kick = age >= 0f && age < 0.2f && Fx.Full ? 6f * (1f - age / 0.2f) * Mathf.Sin(age * 90f) : 0f;
                _reviewGrade.anchoredPosition = _reviewGradeHome + new Vector2(kick, 0f);
                // The flash shows only during the first 0.05 s after the grade lands.
                _reviewFlash.enabled = age >= 0f && age < 0.05f;
                // The graded flag makes the grade sound play once per replay; a silent pass sets
                // it too, so no sound follows a skip.
                if (age >= 0f && !_reviewGraded)
                {
                    _reviewGraded = true;
                    // A good grade wins, a middling one pays, a poor one fails.
                    if (sounds)
                    {
                        String letter = _reviewLetter;
                        Sfx.Play(letter == "S" || letter == "A" ? Cue.Win : letter == "B" || letter == "C" ? Cue.Coin : Cue.Fail, 1f, 1f);
                    }
                }
            }
            if (_reviewFeedback != null)
            {
                Int32 total = _reviewFeedback.text.Length;
                // Characters appear at _reviewCps per second from _reviewTypeAt, clamped to the
                // text's length.
                Int32 shown = finished ? total : Mathf.Clamp(Mathf.FloorToInt((t - _reviewTypeAt) * _reviewCps), 0, total);
                // Once all is shown, a large limit is set instead of the exact count.
                _reviewFeedback.maxVisibleCharacters = shown >= total ? 99999 : shown;
                // From zero the key sound plays at 3 characters and then every 4 (7, 11, 15…),
                // since the counter stays odd after the first step.
                while (sounds && _reviewKeys + 3 + (_reviewKeys & 1) <= shown)
                {
                    _reviewKeys += 3 + (_reviewKeys & 1);
                    Sfx.Play(Cue.Key, 0.3f, 1f);
                }
                // On a silent pass the counter jumps to the shown count so no key sounds are owed
                // later.
                if (!sounds) _reviewKeys = Mathf.Max(_reviewKeys, shown);
            }
            for (Int32 index = 0; index < ReviewCrewBoxes.Count; index++)
            {
                CanvasGroup box = ReviewCrewBoxes[index];
                if (box == null) continue;
                // Boxes step in 0.15 s apart: the third box (index 2) appears at _reviewCrewAt +
                // 0.3.
                Boolean up = t >= _reviewCrewAt + index * 0.15f;
                box.alpha = up ? 1f : 0f;
                if (up && sounds && _reviewCrew <= index)
                {
                    _reviewCrew = index + 1;
                    Sfx.Play(Cue.Select, 0.4f, 1f);
                }
            }
            // On a silent pass the crew counter is raised to the number of boxes already visible.
            if (!sounds) _reviewCrew = Mathf.Max(_reviewCrew, ReviewCrewBoxes.Count(box => box != null && box.alpha > 0f));
        }

        // A commendation: in orbit, this player worked today and hasn't
        // commended yet, and another online player worked too.
        private static Boolean CanCommend(PlayerRecord me)
        {
            List<String> worked = Client.Latest.Worked;
            // Requires the local player's record, orbit, no commendation yet today, and the
            // player's id in the Latest round's worked list.
            if (me == null || !Client.Latest.InOrbit || me.CommendedToday || worked == null || !worked.Contains(me.Id)) return false;
            // At least one other online player must also be in the worked list.
            return Client.Latest.Players.Exists(other => other.Online && other.Id != me.Id && worked.Contains(other.Id));
        }

        internal static Boolean IsOpen => _open;

        internal static void Open()
        {
            // A normal open, with the orbit-and-alive rule applied.
            Open(false);
        }

        // Opens only in orbit and alive (settings open anywhere), never over
        // the terminal, the chat or the quick menu.
        private static void Open(Boolean settingsOnly)
        {
            PlayerControllerB local = Client.Local;
            StartOfRound round = StartOfRound.Instance;
            // Any one of these conditions refuses the open and logs the state that blocked it.
            if (_open || local == null || round == null
                || (!settingsOnly && (!round.inShipPhase || local.isPlayerDead))
                || local.inTerminalMenu || local.isTypingChat || local.quickMenuManager == null || local.quickMenuManager.isMenuOpen)
            {
                Plugin.Log.LogInfo(string.Format("CareerScreen: not opened (open {0}, orbit {1}, dead {2}, terminal {3}, menu {4})",
                    _open, round?.inShipPhase, local?.isPlayerDead, local?.inTerminalMenu, local?.quickMenuManager?.isMenuOpen));
                return;
            }
            // The settings tab is set before Build and again after Opened(), so a settings-only
            // open ends on Settings.
            _settingsOnly = settingsOnly;
            if (settingsOnly) _tab = Tab.Settings;
            // The canvas is built lazily on the first open and kept afterwards.
            if (_canvas == null) Build();
            Single now = Time.unscaledTime;
            Boolean wasClosing = _closing;
            _closing = false;
            _canvas.gameObject.SetActive(true);
            _open = true;
            // Transient selection, hover, flash and pending-reply state is cleared so each open
            // starts fresh.
            _picking = _borrowing = false;
            _xpShown = 0f;
            _dealtHand = null;
            _flashId = null;
            _holdId = null;
            _hoverId = null;
            _shownSelection = null;
            _infoKey = null;
            _infoShownId = null;
            _firstPrint = true;
            _exits = 0;
            _dirty = _changed = _tabChanged = false;
            _pendingReply = null;
            UiEvents.Clear();
            Opened();
            if (settingsOnly) _tab = Tab.Settings;
            // Marks the game's quick menu as open while the screen is up; Release hands it back.
            local.quickMenuManager.isMenuOpen = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Sfx.Play(Cue.Enter, 1f, 1f);
            OpenPose();
            // The fade-in is timed from here; Animate reads _animStart.
            _animStart = now;
            // Reopened while still fading out: no second fade in.
            if (wasClosing || Fx.Mode == FxMode.Off) _anim = Anim.None;
            else
            {
                _anim = Anim.FadeIn;
                _group.alpha = 0f;
            }
            Rebuild();
        }

        internal static void OpenUpgrades()
        {
            // Does nothing if already open, so an open screen keeps its current tab.
            if (_open) return;
            _tab = Tab.Tree;
            Open();
        }

        internal static void OpenDebrief()
        {
            PlayerControllerB local = Client.Local;
            // Open refuses while the terminal is in use, so the terminal is quit first.
            if (local != null && local.inTerminalMenu) Object.FindObjectOfType<Terminal>()?.QuitTerminal(true);
            Open();
        }

        internal static void Close()
        {
            if (!_open) return;
            // The menu flag and cursor are handed back at once, before any fade-out runs.
            Release();
            _open = false;
            StopHold();
            Sfx.Play(Cue.Leave, 1f, 1f);
            // With no canvas there is nothing to fade or hide.
            if (_canvas == null) return;
            if (Fx.Mode == FxMode.Off)
            {
                Hide();
                return;
            }
            // _open is already false, so the review stops and Open may reopen mid-fade; Animate
            // calls Hide when the fade ends.
            _closing = true;
            _anim = Anim.FadeOut;
            _animStart = Time.unscaledTime;
        }

        // Hand the menu and the cursor back to the game.
        private static void Release()
        {
            QuickMenuManager menu = Client.Local != null ? Client.Local.quickMenuManager : null;
            // The flag is cleared only when the game's own menu container is not showing, so a
            // pause menu open at the same time keeps its flag.
            if (menu != null && menu.isMenuOpen && !menu.menuContainer.activeSelf) menu.isMenuOpen = false;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        private static void Hide()
        {
            _open = _closing = false;
            _anim = Anim.None;
            StopHold();
            if (_canvas == null) return;
            // Resets scale and alpha so the next open starts from the full pose.
            OpenPose();
            Settle();
            _canvas.gameObject.SetActive(false);
        }

        private static void OpenPose()
        {
            _frame.localScale = Vector3.one;
            _group.alpha = 1f;
        }

        // Every effect in flight is stopped and hidden.
        private static void Settle()
        {
            // Token flights, the ring, the reason text, the chip flash, the wipe and number
            // roll-ups are all stopped so a hidden screen keeps no half-done effect.
            for (Int32 i = 0; i < Tokens.Length; i++)
            {
                Tokens[i].Active = false;
                if (Tokens[i].Images != null)
                    foreach (Image image in Tokens[i].Images) image.enabled = false;
            }
            _flightId = null;
            _plus.gameObject.SetActive(false);
            Fx.CancelAll(_ring);
            _ring.gameObject.SetActive(false);
            _reason.gameObject.SetActive(false);
            _reasonUntil = -1f;
            EndChipFlash();
            _wipeStart = -1f;
            _wipeMask.enabled = false;
            _xpRolling = false;
            Fx.Skip(_points);
            Fx.Skip(_level);
            SettleShowpieces();
        }

        private static void Animate(Single now)
        {
            if (_anim == Anim.None) return;
            Single age = now - _animStart;
            switch (_anim)
            {
                case Anim.FadeIn:
                    // Full effects use OpenTime; reduced effects fade in over WipeTime without the
                    // zoom.
                    Single length = Fx.Full ? OpenTime : WipeTime;
                    Single eased = Fx.OutCubic(Mathf.Clamp01(age / length));
                    _group.alpha = eased;
                    // The frame grows from 0.965 to 1 with the eased alpha, e.g. 0.9825 at halfway
                    // eased.
                    Single scale = Fx.Full ? 0.965f + 0.035f * eased : 1f;
                    _frame.localScale = new Vector3(scale, scale, 1f);
                    if (age >= length) EndAnim();
                    break;
                case Anim.FadeOut:
                    // The fade-out is linear over WipeTime, after which Hide deactivates the
                    // canvas.
                    _group.alpha = 1f - Mathf.Clamp01(age / WipeTime);
                    if (age >= WipeTime) Hide();
                    break;
            }
        }

        private static void EndAnim()
        {
            _anim = Anim.None;
            OpenPose();
        }

        private static void Build()
        {
            Ui.PrepareModern();
            _canvas = Ui.Canvas("BrariDex Career Screen", 90);
            // The canvas survives scene loads, so it is built once per session unless destroyed.
            Object.DontDestroyOnLoad(_canvas.gameObject);
            _group = _canvas.gameObject.AddComponent<CanvasGroup>();
            RectTransform shade = Ui.Box(_canvas.transform, "Shade", new Color(0f, 0f, 0f, 0.96f), false);
            // The dark shade takes raycasts, so clicks do not reach anything behind the screen.
            shade.GetComponent<Image>().raycastTarget = true;
            Ui.Stretch(shade);
            _frame = Ui.Empty(UiKit.Root(_canvas.transform, "Root"), "Frame");
            Centered(_frame, Width, Height, Vector2.zero);
            // The border is 4 units larger than the window, showing a 2-unit edge on each side.
            Centered(Ui.Panel(_frame, "Border", Ui.Shade(0.55f)).rectTransform, Width + 4f, Height + 4f, Vector2.zero);
            Image window = Ui.Panel(_frame, "Window", Ui.Window);
            Ui.Stretch(window.rectTransform);
            _window = window.rectTransform;
            _content = Ui.Empty(_window, "Content");
            Ui.Stretch(_content);
            Transform content = _content;

            // The level badge with its XP bar.
            Image levelBox = Ui.Place(Ui.Panel(content, "Level", Ui.Surface), 40f, 30f, 128f, 128f);
            Ui.Frame(levelBox.transform, Ui.Main, 2f);
            Ui.Place(Ui.Panel(levelBox.transform, "XP track", Ui.Track), 14f, 106f, XpBarWidth, 8f);
            _xpBar = Ui.Place(Ui.Panel(levelBox.transform, "XP", Ui.Main), 14f, 106f, 0f, 8f);
            _level = Ui.Place(Ui.Label(content, "", 48f, Ui.Ink, TextAlignmentOptions.Center), 40f, 44f, 128f, 56f);
            Ui.Place(Ui.Label(content, "LEVEL", 14f, Ui.InkSoft, TextAlignmentOptions.Center), 40f, 102f, 128f, 20f).characterSpacing = 6f;

            // The name plate: name, title, department chip and XP line.
            Single left = 200f;
            _name = Ui.Place(Ui.Label(content, "", 38f, Ui.Ink, TextAlignmentOptions.TopLeft), left, 34f, 1000f, 46f);
            _title = Ui.Place(Ui.Label(content, "", 22f, Ui.Main, TextAlignmentOptions.TopLeft, false, true), left, 84f, 1000f, 30f);
            _departmentChip = Ui.Place(Ui.Panel(content, "Department", Ui.Surface), left, 124f, 180f, 30f);
            Ui.Frame(_departmentChip.transform, Ui.Main, 1f);
            _department = Ui.Label(_departmentChip.transform, "", 16f, Ui.Main, TextAlignmentOptions.Center);
            Ui.Stretch(_department.rectTransform);
            _xp = Ui.Place(Ui.Label(content, "", 17f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true), left + 196f, 128f, 640f, 26f);

            // The points box.
            Image pointsBox = Ui.Place(Ui.Panel(content, "Points", Ui.Surface), 1410f, 34f, 250f, 120f);
            _pointsBox = pointsBox.rectTransform;
            Ui.Frame(pointsBox.transform, Ui.Line, 1f);
            _points = Ui.Place(Ui.Label(pointsBox.transform, "", 58f, Ui.Main, TextAlignmentOptions.Center), 0f, 10f, 250f, 66f);
            _pointsLabel = Ui.Place(Ui.Label(pointsBox.transform, "POINTS TO SPEND", 14f, Ui.InkSoft, TextAlignmentOptions.Center), 0f, 84f, 250f, 20f);
            _pointsLabel.characterSpacing = 3f;

            // A report view whose builder is absent from this build is missing.
            foreach ((View view, string method) in new[] { (View.Log, "ViewLog"), (View.Review, "ViewReview"), (View.File, "ViewFile"), (View.Badges, "ViewBadges"), (View.Photos, "ViewPhotos") })
                if (typeof(CareerScreen).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static) == null)
                    Missing.Add(view);

            // The tabs.
            TabButtons.Clear();
            // Tabs are laid out left to right from x 40, TabStep apart.
            Single x = 40f;
            foreach ((Tab tab, string label) in new[] { (Tab.Tree, "UPGRADES"), (Tab.Crew, "CREW"), (Tab.Today, "REPORTS"), (Tab.Achievements, "CAREER"), (Tab.Settings, "SETTINGS") })
            {
                Tab choice = tab;
                HoverTile button = Ui.MenuButton(content, label, 18f, () =>
                {
                    // Clicking the current tab does nothing, unless picking or borrowing is
                    // active, which the click then cancels.
                    if (_tab == choice && !_picking && !_borrowing) return;
                    _tab = choice;
                    _picking = _borrowing = false;
                    _tabChanged = true;
                    Sfx.Play(Cue.Press, 1f, 1f);
                    Refresh();
                }, false, true);
                Ui.Place(button.Fill, x, TabY, TabWidth, 46f);
                TabButtons[tab] = button;
                x += TabStep;
            }
            // The underline starts under the first tab and is one tab wide.
            _tabBar = Ui.Place(Ui.Panel(content, "Tab bar", Ui.Main), 40f, 225f, TabWidth, 3f);
            Ui.Place(Ui.Box(content, "Line", Ui.Accent(0.1f), false), 40f, 236f, 1620f, 1f);

            // The views row, body, info column and footer.
            _views = Ui.Place(Ui.Empty(content, "Views"), 40f, 246f, 1620f, 28f);
            _body = Ui.Place(Ui.Empty(content, "Body"), 40f, BodyTop, 1620f, 628f);
            // The body's mask stays off until a wipe needs it; Settle turns it off again.
            _wipeMask = _body.gameObject.AddComponent<RectMask2D>();
            _wipeMask.enabled = false;
            // The info column starts at x 1120, inside the body's 1620-wide span, so they share
            // that area.
            _info = Ui.Place(Ui.Empty(content, "Info"), 1120f, BodyTop, InfoWidth, 628f);
            _footer = Ui.Place(Ui.Empty(content, "Footer"), 40f, 888f, 1620f, FooterHeight);

            // Moving effects and scanlines, each on its own canvas.
            _fx = Ui.Empty(_window, "Moving");
            Ui.Stretch(_fx);
            // The moving-effects layer gets its own Canvas, so its redraws stay separate from the
            // content.
            _fx.gameObject.AddComponent<Canvas>();
            BuildRigs();
            RectTransform scan = Ui.Empty(_window, "Scanlines");
            Ui.Stretch(scan);
            scan.gameObject.AddComponent<Canvas>();
            _scanlines = scan.gameObject.AddComponent<RawImage>();
            _scanlines.texture = Ui.ScanlineTexture();
            _scanlines.raycastTarget = false;
            // The scanline texture is tiled once per three units of window height.
            _scanlines.uvRect = new Rect(0f, 0f, 1f, Height / 3f);
            _windowBrackets = Fx.NewBrackets(Ui.Shade(0.55f), 36f, 2f, 14f, 14f);
            _windowBrackets.Attach(_frame, false);
            _crt = Fx.NewCrt(_window, Ui.Main);
            _crt.Adopt(_content);
            // The static flag keeps a second Build from subscribing OnReplied twice.
            if (!_repliesHooked)
            {
                _repliesHooked = true;
                Client.Replied += OnReplied;
            }
            // The canvas starts hidden; Open activates it.
            _canvas.gameObject.SetActive(false);
        }
    }
}
