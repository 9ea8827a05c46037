/*
 * Runs the Career screen's two playbacks, the day's debrief and the grade card, and opens, closes
 * and fades the panel they play on. Each frame, RunDebrief is given the unscaled time and works
 * through the ordered Fills segments one at a time, moving the xp bar and its label. When a
 * segment that gains a level finishes, it calls LevelStep, which pays that level's share of the
 * day's points and flies a token from FlyPoint's pool. TickReview looks for a new graded report,
 * starts it with StartReview, then has ApplyReview lay out the whole card from the elapsed time
 * alone. Static flags such as _open, _closing, _anim, _debriefing and _reviewStart are shared
 * state that keeps these paths from overlapping.
 */
using System;
using System.Linq;
using DradeBex;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BrariDex
{
    // The Career screen: one panel opened over the ship. The tabs change what is inside the panel, never the
    // panel itself, and Today is where the day's results play onto it.
    internal static partial class CareerScreen
    {
        // Plays the day's ending back: the level bar runs through its segments, each level gained jingles and
        // sends points to the points card, and the title cracks to the new rank at the end. A click, Space or
        // Enter skips to the end.
        private static void RunDebrief(float now)
        {
            // A screen that closed mid-playback finishes here without the hand-off to the tree,
            // because EndDebrief(false) returns before Refresh.
            if (!_open) { EndDebrief(false); return; }

            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // Input in the first 0.1 s is ignored, so a press on the opening frames can't skip at
            // once; a skip ends the playback with the hand-off to the tree.
            if (now - _debriefStart > 0.1f && ((mouse != null && mouse.leftButton.wasPressedThisFrame)
                || (keyboard != null && (keyboard.spaceKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame))))
            { EndDebrief(true); return; }

            // Records whether any segment moved this frame; it decides below whether the hum is
            // stopped.
            bool rolling = false;
            foreach (var segment in Fills)
            {
                if (now < segment.Start) break; // ordered by start: nothing further is due yet
                // Progress is 0..1, and a zero-length segment counts as complete, with no
                // division. Example: Start 2, Length 0.5, now 2.2 gives f 0.4; with From 0.2 and
                // To 1, shown is 0.52.
                float f = segment.Length > 0f ? Mathf.Clamp01((now - segment.Start) / segment.Length) : 1f;
                float shown = Mathf.Lerp(segment.From, segment.To, f);

                // the bar and its label follow the segment until it is done
                if (f < 1f || !segment.Done)
                {
                    // The label turns the bar fraction back into xp: with need 300 and shown 0.52
                    // it reads "156 / 300 XP to level" followed by Level + 1.
                    int need = Levels.Need(segment.Level);
                    // Target and shown are set together so they agree; EndDebrief later copies
                    // target into shown.
                    _xpShown = _xpTarget = shown;
                    _xpBar.rectTransform.sizeDelta = new Vector2(XpBarWidth * shown, _xpBar.rectTransform.sizeDelta.y);
                    _xp.SetText("{0} / {1} XP to level {2}", Mathf.Round(shown * need), need, segment.Level + 1);
                }

                // Only the first unfinished segment moves per frame, and the break leaves later
                // ones waiting even if their start has passed, so segments play strictly one after
                // another.
                if (f < 1f)
                {
                    rolling = true;
                    // a segment running down plays its cue once; one filling hums, climbing as it fills
                    if (segment.To < segment.From) { if (!segment.Started) Sfx.Play(Cue.XpDown, 0.7f); } else Sfx.Hum(true, Mathf.Lerp(0.85f, 1.3f, shown), 0.35f);
                    segment.Started = true;
                    break;
                }
                // Done is set only once per segment, so an upward segment calls LevelStep only
                // once, even though the loop passes it again every frame.
                if (!segment.Done)
                {
                    segment.Done = true;
                    if (segment.Up) LevelStep(segment.Level + 1);
                }
            }
            if (!rolling) Sfx.Hum(false, 1f, 0.6f); // silent once nothing is moving

            // once the bar is done and a level was gained, the title cracks to the new rank and is stamped PROMOTED
            if (!_debriefDecrypted && now >= _debriefFillEnd && _debriefLevelsDone > 0)
            {
                _debriefDecrypted = true;
                // Uses the live record's level when there is one, else the level the playback last
                // reached.
                string rank = Levels.Title(Client.Me != null ? Client.Me.Level : _debriefShownLevel);
                Fx.Decrypt(_title, rank, 0.45f);
                var titleParent = _title.rectTransform;
                // spot is the title's left edge, its local point minus half its width. The stamp
                // sits 90 units past the rank text's width, capped at the title width minus 80.
                Vector2 spot = Local(titleParent) - new Vector2(titleParent.rect.width / 2f, 0f);
                Fx.Stamp(_fx, "PROMOTED", Ui.Main, 22f, 0.6f, spot + new Vector2(Mathf.Min(titleParent.rect.width - 80f, _title.GetPreferredValues(rank).x + 90), 0f));
            }

            // Reaching the end time finishes exactly like a skip, including the hand-off to the
            // tree.
            if (now >= _debriefEnd) EndDebrief(true);
        }

        // The day has paid out one more level: roll it in on the card, punch and shake the xp bar, jingle,
        // and send this level's share of the points to the points card
        private static void LevelStep(int level)
        {
            // The count of levels paid so far; it gates the promotion and sets how much of the pay
            // has arrived.
            _debriefLevelsDone++;
            _debriefShownLevel = level;
            Sfx.Play(Cue.LevelUp);

            var xpBox = (RectTransform)_xpBar.rectTransform.parent;
            Fx.Punch(xpBox, 0.08f, 0.25f, 8f);
            Fx.Shake(xpBox, 3f, 0.2f, 30f);
            Fx.Roll(_level, level - 1, level, 0.12f, "{0}");
            // Falls back to the profile the playback started from when there is no live record.
            Rank(Client.Me ?? _debriefFrom);

            // the pay is spread over the level-ups the day contains
            int ups = Mathf.Max(1, Fills.Count(fill => fill.Up));
            float paid = Mathf.Lerp(_debriefPointsFrom, _debriefPointsTo, (float)_debriefLevelsDone / ups);
            Fx.Roll(_points, _debriefPoints, Mathf.Round(paid), 0.2f, "{0}");
            // Keeps the rounded value just shown, so the next roll starts where this one stopped.
            _debriefPoints = Mathf.Round(paid);

            FlyPoint(Local(xpBox), Local(_pointsBox));
        }

        /// <summary>
        /// Takes the first inactive slot in the fixed Tokens pool; when every slot is busy, the
        /// point is simply not flown. The control point sits midway between the ends, 120 units up.
        /// </summary>
        private static void FlyPoint(Vector2 from, Vector2 to)
        {
            float now = Time.unscaledTime;
            for (int index = 0; index < Tokens.Length; index++)
            {
                if (Tokens[index].Active) continue;
                Tokens[index].Active = true; Tokens[index].From = from; Tokens[index].To = to;
                Tokens[index].Control = (from + to) * 0.5f + new Vector2(0f, 120f);
                Tokens[index].Start = now; Tokens[index].Last = true;

                // Unity UI draws later siblings on top, so this keeps the token above its
                // neighbours.
                foreach (var image in Tokens[index].Images) image.transform.SetAsLastSibling();
                return;
            }
        }

        // Finish the ending: what is mid-roll is skipped to its end and the header shows your profile.
        // The bar's sound goes first, so it can't be left humming.
        private static void EndDebrief(bool toTree)
        {
            // Guarded by _debriefing, so a second call, such as a skip followed by the end time,
            // does nothing.
            if (!_debriefing) return;
            _debriefing = false;
            Sfx.Hum(false, 1f, 0.6f);
            // Clearing the segments means RunDebrief and LevelStep's level-up count no longer see
            // this day.
            Fills.Clear();

            var me = Client.Me;
            // With no record or no canvas, the labels are left exactly as they stand.
            if (me != null && _canvas != null)
            {
                Fx.Skip(_level);
                Fx.Skip(_points);
                Fx.Skip(_title);
                _debriefShownLevel = me.Level;
                Header(me);
                _xpShown = _xpTarget;
            }
            // The quota flag is read and reset before the early returns, so it can never carry
            // into the next debrief.
            bool quota = _debriefQuota; _debriefQuota = false;

            if (!toTree || !_open) return;
            // DebriefEnded may set handled to say it has taken the screen over; then the tab is
            // left alone.
            bool handled = false; DebriefEnded(quota, ref handled);
            if (handled) return;
            // the results are done; the tree follows them
            _tab = Tab.Tree;
            _tabChanged = true;
            Refresh();
            Fx.Punch(_pointsBox, 0.08f, 0.3f, 8f);
        }

        // Plays the ending for testing. A pending debrief plays from the profile it started from; otherwise the
        // profile is thrown back up to three levels and the ending plays from there up to where it is now.
        private static void TestDebrief(PlayerRecord me)
        {
            if (_debriefing) EndDebrief(false);

            // The JSON round trip builds a new object, so lowering from below never changes me.
            var from = _debriefPending && _debriefFrom != null ? _debriefFrom : JsonUtility.FromJson<PlayerRecord>(JsonUtility.ToJson(me));
            if (!_debriefPending)
            {
                // up to three levels back
                int drop = Mathf.Min(3, me.Level - 1);
                from.Level = me.Level - drop;
                from.Xp = drop > 0 ? Levels.Need(from.Level) / 3 : Mathf.Max(0, me.Xp - 60);
                from.TotalXp = Mathf.Max(0, me.TotalXp - 1);
                from.Points = Mathf.Max(0, me.Points - drop);
                from.Waiting = Mathf.Max(0, me.Waiting - drop);
            }
            _debriefSeen = null;
            _seenReport = null;
            Plugin.Log.LogInfo($"CareerScreen.Test debrief: from level {from.Level} to {me.Level}");
            StartDebrief(me, from, Time.unscaledTime);
        }

        // The first report that carries grades, or null when none does.
        private static DayReport LatestReview()
        {
            foreach (var report in Client.Reports)
                if (report.Reviews != null && report.Reviews.Count > 0) return report;
            return null;
        }

        // === the grade card's entrance ===
        // It plays the grading: the sheet's squares light, the row scores count up, the write-ups and the grade
        // come in, then the rest of the crew one box at a time.

        // Watch for a fresh set of grades. While the game shows its new quota, or the API says it is busy, the card
        // waits - but no longer than 30 seconds.
        internal static void TickReview()
        {
            float now = Time.unscaledTime;
            DayReport newest = LatestReview();
            // ReferenceEquals makes any new report object count as fresh.
            if (newest != null && !ReferenceEquals(newest, _reviewKnown))
            {
                _reviewKnown = _reviewReport = newest;
                _reviewPending = true;
                _reviewCame = now;
            }
            // Waits while the screen is closed, fading out, or has a debrief playing or pending;
            // _reviewPending survives, so a later tick starts the card.
            if (_reviewPending && _open && _anim != Anim.FadeOut && !_debriefing && !_debriefPending)
            {
                bool busy = (HUDManager.Instance != null && HUDManager.Instance.displayingNewQuota) || RpgApi.Busy();
                // Example: still busy after 12 s, it keeps waiting; just past 30 s it starts
                // anyway.
                if (!busy || now - _reviewCame > 30f) StartReview(now);
            }
            // A negative start means no reveal is running; StartReview leaves it at -1 when
            // effects are off.
            if (_reviewStart < 0f) return;
            // Closing the screen drops a running reveal; it is not resumed on reopening.
            if (!_open) { _reviewStart = -1f; return; }

            float t = now - _reviewStart;
            var k = UnityEngine.InputSystem.Keyboard.current;
            var m = UnityEngine.InputSystem.Mouse.current;
            // A skip or the end time resets the start first, then lays out the finished card once
            // with no sounds.
            if ((t > 0.15f && ((m != null && m.leftButton.wasPressedThisFrame)
                || (k != null && (k.spaceKey.wasPressedThisFrame || k.enterKey.wasPressedThisFrame))))
                || t >= _reviewEnd)
            { _reviewStart = -1f; ApplyReview(float.MaxValue, false); return; }
            ApplyReview(t, true);
        }

        // A caller may ask for the same grading reveal. With force, a closed screen is opened for it first,
        // when opening is allowed at all.
        internal static void PlayReview(DayReport report, bool force)
        {
            if (report == null) return;
            // Clearing pending stops TickReview from starting the same card a second time.
            _reviewReport = report; _reviewPending = false;
            if (!_open && force) Open();
            if (_open) StartReview(Time.unscaledTime);
            else Plugin.Log.LogInfo("Career screen: the review can't open here");
        }

        // Opens Today on the review card and logs it - "not rated" when the sheet had no grade for you.
        private static void StartReview(float now)
        {
            _reviewPending = false;
            // With effects off, TickReview returns early and never calls ApplyReview.
            _reviewStart = Fx.Mode == FxMode.Off ? -1f : now;
            // The counters reset so the tick, key and crew sounds play again from the first one.
            _reviewTicks = _reviewKeys = _reviewCrew = 0;
            _reviewGraded = false;
            _tab = Tab.Today; _reportsView = View.Review;
            _tabChanged = true; Rebuild();
            PlayerRecord me = Client.Me;
            // Null when there is no record, no report, or no entry with your Id.
            Review mine = me != null ? _reviewReport?.Reviews.Find(review => review.Id == me.Id) : null;
            Plugin.Log.LogInfo($"Career screen: review card {(mine != null ? $"{mine.Grade} {mine.Score}" : "not rated")}, {_reviewReport?.Reviews.Count ?? 0} letter(s){(_reviewStart < 0f ? ", no animation" : "")}");
        }

        // The crew along the bottom of the card, up to twelve, each in its own box: the grade in a framed square
        // in its color and the name under it. The boxes are kept so the animation can bring them in one at a time.
        private static void ReviewCrewStrip(DayReport report, float height)
        {
            // The strip sits 100 units above the given height, with boxes 24 below its label;
            // boxes are 92 wide on a 100-unit step, so twelve span 1192.
            float y = height - 100f;
            Ui.Place(Ui.Label(_body, "CREW", 14f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), 0f, y, 100f, 18f).characterSpacing = 3f;
            float x = 0f;
            foreach (Review review in report.Reviews.Take(12))
            {
                RectTransform box = Ui.Place(Ui.Empty(_body, "Crew grade"), x, y + 24f, 92f, 76f);
                // The CanvasGroup gives each box an alpha that ApplyReview turns on.
                CanvasGroup group = box.gameObject.AddComponent<CanvasGroup>();
                Image face = Ui.Place(Ui.Panel(box, "Box", Ui.Window), 18f, 0f, 56f, 56f);
                string grade = review.Grade;
                Ui.Frame(face.transform, GradeColor(grade), 2f);
                Ui.Stretch(Ui.Label(face.transform, grade, 32f, GradeColor(grade), TextAlignmentOptions.Center, false, false).rectTransform);
                // Uses the record's name if there is one. An Id starting "test_" becomes "CREW"
                // plus its last character ("test_3" gives "CREW 3"), and anything else shows "?".
                string name = Client.Record(review.Id)?.Name
                    ?? (review.Id.StartsWith("test_") ? "CREW " + review.Id.Substring(review.Id.Length - 1) : "?");
                Ui.Place(Ui.Label(box, name.ToUpperInvariant(), 12f, Ui.InkSoft, TextAlignmentOptions.Center, false, false), 0f, 60f, 92f, 16f).overflowMode = TextOverflowModes.Ellipsis;
                // The list order is the order in which the boxes appear.
                ReviewCrewBoxes.Add(group);
                x += 100f;
            }
        }

        // === grades ===
        // One color per grade - the result IS the color; the number and the write-up are the detail under it.
        private static Color GradeColor(string grade)
        {
            // Matching is exact and case-sensitive; any other string, including null, falls to the
            // default.
            switch (grade)
            {
                case "S": return Hud.Gold;
                case "A": case "B": return Ui.Main;   // the good half
                case "C": return Ui.InkSoft;          // the ordinary day
                case "D": case "F": return Ui.Warn;   // the bad half
                default: return Ui.InkFaint;          // "-" - you weren't on the sheet that day
            }
        }

        // === the sheet's animation ===
        // Lays the card out as it stands t seconds into the reveal; float.MaxValue shows it finished. With
        // sounds off the counters are only caught up, so a skip stays silent.
        private static void ApplyReview(float t, bool sounds)
        {
            int total = ReviewFill.Count;
            // Any t of 1e6 or more counts as finished and is clamped, so float.MaxValue does no
            // arithmetic below.
            bool finished = t >= 1e6f;
            if (finished) t = 1e6f;
            // The first square lights at 0.15 s, then one more each SegmentStep. Example: with a
            // step of 0.05, t 0.4 gives floor(5) + 1 = 6 lit.
            int lit = finished ? total : Mathf.Clamp(Mathf.FloorToInt((t - BarsFrom) / SegmentStep) + 1, 0, total);
            int[] rowLit = ReviewRowLit;
            // A shared buffer, cleared each call, that counts the lit squares per row through
            // ReviewRowOf.
            Array.Clear(rowLit, 0, rowLit.Length);
            for (int index = 0; index < total; index++)
            {
                Image square = ReviewFill[index];
                if (square == null) continue;
                bool on = index < lit;
                square.color = on ? Ui.Main : Ui.Shade(0.12f);
                if (on) rowLit[ReviewRowOf[index]]++;
            }
            // Plays one tick for each newly lit square, even several in one frame, with pitch
            // rising from 0.9 to 1.3 across the whole sheet.
            while (sounds && _reviewTicks < lit)
            {
                _reviewTicks++;
                Sfx.Play(Cue.Tick, 0.45f, Mathf.Lerp(0.9f, 1.3f, (float)_reviewTicks / Mathf.Max(1, total)));
            }
            // A silent call still advances the counter, so a later sounding call doesn't replay
            // those ticks.
            if (!sounds) _reviewTicks = Mathf.Max(_reviewTicks, lit);

            // each row's score rises with its lit squares
            for (int row = 0; row < 4; row++)
            {
                TextMeshProUGUI number = ReviewNumbers[row];
                if (number == null) continue;
                // Zero before 0.15 s, full once every square in the row is lit, proportional in
                // between: a score of 40 over 8 squares with 3 lit shows 15.
                int score = t < BarsFrom ? 0
                    : rowLit[row] >= ReviewRowSegments[row] ? ReviewRowScore[row]
                    : Mathf.RoundToInt((float)ReviewRowScore[row] * rowLit[row] / ReviewRowSegments[row]);
                number.SetText("{0} / {1}", score, ReviewMax[row]);
            }

            // The write-ups appear 0.1 s before the grade lands.
            if (_reviewWriteUps != null) _reviewWriteUps.alpha = t >= _reviewGradeAt - 0.1f ? 1f : 0f;

            // the grade lands: shrinking in, a short shake, a flash, and its sound once
            if (_reviewGrade != null)
            {
                float since = t - _reviewGradeAt;
                _reviewGradeGroup.alpha = since >= 0f ? 1f : 0f;
                // Held at 1.25 until it lands, then eased down to 1 over 0.14 s.
                float scale = since < 0f ? 1.25f : since < 0.14f ? Mathf.Lerp(1.25f, 1f, Fx.OutCubic(since / 0.14f)) : 1f;
                _reviewGrade.localScale = new Vector3(scale, scale, 1f);
                // Shakes only with full effects: up to 6 units, fading to nothing over 0.2 s.
                float shake = since >= 0f && since < 0.2f && Fx.Full ? 6f * (1f - since / 0.2f) * Mathf.Sin(since * 90f) : 0f;
                _reviewGrade.anchoredPosition = _reviewGradeHome + new Vector2(shake, 0f);
                _reviewFlash.enabled = since >= 0f && since < 0.05f;
                // Latched so the landing sound plays once; a skip latches it silently.
                if (since >= 0f && !_reviewGraded)
                {
                    _reviewGraded = true;
                    if (sounds)
                    {
                        string letter = _reviewLetter;
                        // S or A gets success, B or C confirm, and any other letter deny.
                        Sfx.Play(letter == "S" || letter == "A" ? Cue.Success : letter == "B" || letter == "C" ? Cue.Confirm : Cue.Deny, 1f, 1f);
                    }
                }
            }

            // the feedback types itself out, a key sound every few characters
            if (_reviewFeedback != null)
            {
                int length = _reviewFeedback.text.Length;
                // Characters typed so far: 2 s past _reviewTypeAt at 30 per second gives 60.
                int typed = finished ? length : Mathf.Clamp(Mathf.FloorToInt((t - _reviewTypeAt) * _reviewCps), 0, length);
                // 99999 once complete, so nothing stays hidden.
                _reviewFeedback.maxVisibleCharacters = typed >= length ? 99999 : typed;
                // The step is 3 from an even count and 4 from an odd one: sounds fall at 3, 7, 11,
                // 15 characters.
                while (sounds && _reviewKeys + 3 + (_reviewKeys & 1) <= typed)
                {
                    _reviewKeys += 3 + (_reviewKeys & 1);
                    Sfx.Play(Cue.Key, 0.3f, 1f);
                }
                if (!sounds) _reviewKeys = Mathf.Max(_reviewKeys, typed);
            }

            // the crew turn in one at a time
            for (int index = 0; index < ReviewCrewBoxes.Count; index++)
            {
                CanvasGroup box = ReviewCrewBoxes[index];
                if (box == null) continue;
                // Box i appears 0.15 s after box i-1, starting at _reviewCrewAt.
                bool shown = t >= _reviewCrewAt + index * CrewStep;
                box.alpha = shown ? 1f : 0f;
                if (shown && sounds && _reviewCrew <= index)
                {
                    _reviewCrew = index + 1;
                    Sfx.Play(Cue.Select, 0.4f, 1f);
                }
            }
            // A silent pass counts the boxes already shown, so their sounds aren't played later.
            if (!sounds) _reviewCrew = Mathf.Max(_reviewCrew, ReviewCrewBoxes.Count(group => group != null && group.alpha > 0f));
        }

        /// <summary>
        /// True only in orbit, before commending today, with you among those who worked, and with
        /// at least one other online player who worked too.
        /// </summary>
        private static bool CanCommend(PlayerRecord me)
        {
            var o = Client.Latest;
            var worked = o.Worked;
            if (me == null || !o.InOrbit || me.CommendedToday || worked == null || !worked.Contains(me.Id)) return false;
            return o.Players.Exists(other => other.Online && other.Id != me.Id && worked.Contains(other.Id));
        }

        // === open and close ===
        internal static bool IsOpen => _open;
        internal static void Open()  { Open(false, false); }

        // settingsOnly opens straight onto the Settings tab, clipsOnly is the clips opener; either may open
        // outside orbit and while dead.
        internal static void Open(bool settingsOnly, bool clipsOnly = false)
        {
            PlayerControllerB local = Client.Local;
            StartOfRound round = StartOfRound.Instance;
            // Refused if already open, over a clip, with no player or round, outside ship phase or
            // dead (unless settings or clips), at the terminal, typing, or with the game's menu
            // open; the log records which.
            if (_open || ClipReel.IsOpen
                || local == null || round == null || !settingsOnly && !clipsOnly && (!round.inShipPhase || local.isPlayerDead)
                || local.inTerminalMenu || local.isTypingChat || local.quickMenuManager == null || local.quickMenuManager.isMenuOpen)
            { Plugin.Log.LogInfo($"CareerScreen: not opened (open {_open}, orbit {round?.inShipPhase}, dead {local?.isPlayerDead}, terminal {local?.inTerminalMenu}, menu {local?.quickMenuManager?.isMenuOpen})"); return; }

            _settingsOnly = settingsOnly;
            _clipsOnly = clipsOnly;
            if (settingsOnly) _tab = Tab.Settings;

            // the terminal's theme may have changed since this screen was built; remake it in the color it's
            // framed in now, or the screen and the terminal quietly disagree
            if (_canvas != null && Ui.ThemeChanged(_builtColor))
            {
                Plugin.Log.LogInfo("CareerScreen: the terminal's theme changed, so the screen is built again in its color");
                // Nulling the canvas makes the next line build it again.
                Object.Destroy(_canvas.gameObject); _canvas = null;
            }
            if (_canvas == null) { Build(); _builtColor = Ui.Main; }
            float now = Time.unscaledTime;

            // a screen still fading out is caught and stays up, with no second fade-in
            bool reopened = _closing;
            // A fade-out in progress is taken from _closing before that flag is cleared.
            _closing = false;
            _canvas.gameObject.SetActive(true); _open = true;
            _picking = _borrowing = false;
            // Hover, selection, info and flash state from the last visit are cleared.
            _xpShown = 0f; _dealtHand = null; _flashId = null; _holdId = null; _hoverId = null; _shownSelection = null; _infoKey = null; _infoShownId = null; _firstPrint = true;
            _exits = 0; _changed = _dirty = _tabChanged = false;
            _settingsScrollY = _hostScrollY = 0f;
            _pendingReply = null; // a confirmation the player closed away from is refused, not answered on their behalf
            UiEvents.Clear(); // a press can't carry into the next visit

            Opened();
            if (settingsOnly) _tab = Tab.Settings; // before the first screen is built, not after

            local.quickMenuManager.isMenuOpen = true;  // stop movement; the mouse is the screen's
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            Sfx.Play(Cue.Enter);
            OpenPose();
            _animStart = now;
            // OpenPose has just set full alpha, so a caught fade-out snaps back to fully shown.
            if (reopened || Fx.Mode == FxMode.Off) _anim = Anim.None;
            else { _anim = Anim.FadeIn; _group.alpha = 0f; }

            Rebuild();
        }

        // Straight to the clips inside the career screen.
        private static void OpenClips()
        {
            Open(false, true);
            // Returns when the opener refused, so no tab or photo is shown on a closed screen.
            if (!_open) return; // the opener's gates were refused
            // a photo taken today opens on itself; otherwise the clips tab
            StartOfRound round = StartOfRound.Instance;
            PhotoFile photo = Career.Data.Photos.Count > 0 ? Career.Data.Photos[Career.Data.Photos.Count - 1] : null;
            // Today's day is daysSpent + 1; -1 when there are no stats.
            int today = round != null && round.gameStats != null ? round.gameStats.daysSpent + 1 : -1;
            // Only the newest photo is shown, and only if it is from this run and today.
            if (photo != null && photo.Run == Career.Data.RunsPlayed && photo.Day == today) ShowPhoto(photo);
            else { _photoShown = null; _tab = Tab.Clips; _tabChanged = true; Rebuild(); }
        }

        // Opens the screen on the career tree. An already-open screen is left as it is.
        internal static void OpenUpgrades()
        {
            // Returns early so an open screen's tab is not changed under it.
            if (_open) return;
            _tab = Tab.Tree;
            Open();
        }

        // Opens the screen on the day's report, leaving the terminal first if the player is at it; never over a clip.
        internal static void OpenDebrief()
        {
            if (ClipReel.IsOpen) return;
            PlayerControllerB local = Client.Local;
            // Leaving the terminal first stops Open's terminal check from refusing.
            if (local != null && local.inTerminalMenu)
                Object.FindObjectOfType<Terminal>()?.QuitTerminal(true);
            _tab = Tab.Today;
            _reportsView = View.Today;
            Open();
        }

        internal static void Close()
        {
            if (!_open) return;
            // Controls are given back before anything else is torn down.
            ClipAudio.Stop(0); Release();
            _open = false; StopHold();
            Sfx.Play(Cue.Leave);
            // With no canvas there is nothing to fade.
            if (_canvas == null) return;
            if (Fx.Mode == FxMode.Off) { Hide(); return; }
            // _closing marks the fade, so Open can catch it and keep the screen up.
            _closing = true; _anim = Anim.FadeOut; _animStart = Time.unscaledTime;
        }

        // Give the player their controls back. If the game's own quick menu is showing, leave it open.
        private static void Release()
        {
            QuickMenuManager quickMenu = Client.Local != null ? Client.Local.quickMenuManager : null;
            // Clears the flag only while the menu's container is hidden, so a showing game menu
            // stays open.
            if (quickMenu != null && quickMenu.isMenuOpen && !quickMenu.menuContainer.activeSelf)
                quickMenu.isMenuOpen = false;
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        }

        // the ship went away from under the screen: just close
        internal static void SceneGone()
        {
            if (!_open && !_closing) return;
            // Deactivates without OpenPose or Settle; those only run through Hide.
            _open = _closing = false; _anim = Anim.None;
            if (_canvas != null) _canvas.gameObject.SetActive(false);
        }

        // Close right now, no animation.
        internal static void CloseImmediate() { Hide(); }

        private static void Hide()
        {
            _open = _closing = false; _anim = Anim.None; StopHold();
            if (_canvas == null) return;
            // Put back at rest before hiding, so the next open starts from a settled face.
            OpenPose(); Settle();
            _canvas.gameObject.SetActive(false);
        }

        // === animation ===
        // The settled pose: full size, fully shown.
        private static void OpenPose()
        {
            _frame.localScale = Vector3.one;
            _group.alpha = 1f;
        }

        // Set the face back to rest, every label committed, nothing in flight - so no flying number
        // survives a close.
        private static void Settle()
        {
            for (int index = 0; index < Tokens.Length; index++)
            {
                Tokens[index].Active = false;
                if (Tokens[index].Images != null) foreach (var image in Tokens[index].Images) image.enabled = false;
            }
            _flightId = null;
            _plus.gameObject.SetActive(false);
            Fx.CancelAll(_ring); _ring.gameObject.SetActive(false);
            _reason.gameObject.SetActive(false); _reasonUntil = -1f;
            EndChipFlash();
            _wipeStart = -1f; _wipeMask.enabled = false;
            _xpRolling = false;
            Fx.Skip(_points); Fx.Skip(_level);
            SettleShowpieces();
        }

        private static void Animate(float now)
        {
            if (_anim == Anim.None) return;
            float age = now - _animStart;
            switch (_anim)
            {
                case Anim.FadeIn:
                    // full effects: a slight growth from the middle, opacity riding the same curve; otherwise a quick fade
                    float span = Fx.Full ? OpenTime : WipeTime;
                    float t = Fx.OutCubic(Mathf.Clamp01(age / span));
                    _group.alpha = t;
                    // The scale grows from 0.965 to 1, so halfway along the curve it is 0.9825.
                    float growth = Fx.Full ? 0.965f + 0.035f * t : 1f;
                    _frame.localScale = new Vector3(growth, growth, 1f);
                    if (age >= span) EndAnim();
                    break;

                case Anim.FadeOut:
                    _group.alpha = 1f - Mathf.Clamp01(age / WipeTime);
                    // A finished fade-out hides the screen, which also clears _closing.
                    if (age >= WipeTime) Hide();
                    break;
            }
        }

        private static void EndAnim()
        {
            _anim = Anim.None;
            OpenPose(); // never leave the screen a hair small, whatever the last frame was
        }
    }
}
