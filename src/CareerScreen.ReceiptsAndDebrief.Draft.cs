/*
 * Draws the local player's end-of-day receipt card and runs the debrief that animates the XP bar
 * from an earlier snapshot of the player record to the current one. Receipt stacks its sections
 * top-down, passing a running y offset and a print counter through Row, ReceiptNotes and
 * ReceiptRecords; each section stops when y nears the card's bottom, and PrintIn staggers each
 * row's appearance by its order. ReportCame snapshots the record when a report concerning this
 * player arrives, and TickDebrief, called every frame, starts the debrief once the record differs
 * from that snapshot or 1.5 seconds pass. StartDebrief lays out timed fills with Plan, RunDebrief
 * walks them and calls LevelStep at each level crossed, and EndDebrief restores the header before
 * moving to the tree tab or handing over to a pending review. Static fields such as
 * _debriefPending, _debriefing, _debriefFrom, Fills and Tokens carry the state between these
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrariDex.Markup;
using DradeBex;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BrariDex
{
    internal static partial class CareerScreen
    {
        // ---- receipt -------------------------------------------------------

        // What the crew did today, drawn as a printed receipt: the lines first, then the bonuses,
        // then the total and the promotions, with the notes and the records at the foot of it.
        private static void Receipt(DayReport report, PlayerRecord me, float x, float cardWidth, float height, bool print)
        {
            // The card sits 4 units down and is 8 units shorter than the area, which leaves room
            // for the two 4-unit torn edges drawn on _body at the very top and bottom.
            var card = Ui.Place(Ui.Panel(_body, "Report", Ui.Surface), x, 4, cardWidth, height - 8).transform;
            Perforation(x, 0, cardWidth);
            Perforation(x, height - 4, cardWidth);
            var inner = cardWidth - 48;
            // Lowest usable y inside the card; every section checks its running y against this
            // value minus a margin before drawing.
            var bottom = height - 8 - 16;
            Ui.Place(Ui.Label(card, report.Title, 22, Ui.Main, TextAlignmentOptions.TopLeft), Gap, 20, inner, InfoPad).characterSpacing = 3;
            Ui.Place(Ui.Label(card, "THE COMPANY  ·  CREW RECEIPT", TileGap, Ui.InkFaint, TextAlignmentOptions.TopLeft), Gap, CharsPerSecond, inner, 16).characterSpacing = 3;
            Leader(card, Gap, 74, inner, Ui.Line);
            float y = 86;
            var printed = 0;
            // Only this player's lines feed the rows and the total; the promotion slips below are
            // filtered against the lines of every player.
            var mine = report.Lines.Where(line => line.Id == me.Id).ToList();
            // A line that does not fit is skipped rather than ending the loop, and printed only
            // advances for rows that are actually drawn, so the stagger has no gaps.
            foreach (var line in mine.Where(line => !line.Bonus))
                if (y < bottom - 120) Row(card, line, ref y, inner, print, printed++);
            var bonuses = mine.Where(line => line.Bonus).ToList();
            // If there is not room for the header, the whole bonus block is left out, including
            // bonus lines that might have fitted.
            if (bonuses.Count > 0 && y < bottom - BarcodeWidth)
            {
                var head = Ui.Place<RectTransform>(Ui.Empty(card, "Row"), 0, y + 4, cardWidth, 20);
                Ui.Place(Ui.Label(head, "BONUS", 13, Ui.Main, TextAlignmentOptions.TopLeft), Gap, 0, inner, 18).characterSpacing = 4;
                Ui.Place(Ui.Panel(head, "Line", Ui.Accent(CancelAfter)), 90, 9, inner - 66, 1);
                PrintIn(head, print, printed++);
                y += ReadyPipSize;
                foreach (var line in bonuses)
                    if (y < bottom - 120) Row(card, line, ref y, inner, print, printed++);
            }
            // With no lines for this player, neither the separator nor the total is drawn, and y
            // does not move.
            if (mine.Count > 0)
            {
                Ui.Place<RectTransform>(Ui.Box(card, "Line", Ui.Accent(WipeTime), false), Gap, y + 4, inner, 1);
                var totalRow = Ui.Place<RectTransform>(Ui.Empty(card, "Row"), 0, y + TileGap, cardWidth, 32);
                Ui.Place(Ui.Label(totalRow, "TOTAL", 18, Ui.Ink, TextAlignmentOptions.TopLeft), Gap, 4, SettingValueWidth, ReadyPipSize).characterSpacing = 3;
                // The total includes bonus lines. The format signs the number: 120 gives "+120
                // XP", -15 gives "-15 XP", and 0 gives "0 XP".
                var total = mine.Sum(line => line.Xp);
                var totalText = Ui.Place(Ui.Label(totalRow, string.Format("{0:+0;-0;0} XP", total), 22, Ui.Main, TextAlignmentOptions.TopRight),
                    cardWidth - 224, 2, SettingValueWidth, InfoPad);
                // printed is used here without being incremented and only advances afterwards, so
                // the count-up below starts with the same delay as this row's fade.
                PrintIn(totalRow, print, printed);
                // Only a positive total counts up; a zero or negative total appears as it is.
                if (print && total > 0)
                {
                    // The total counts up from zero once its row has printed.
                    totalText.SetText("+{0} XP", 0);
                    // The delay repeats PrintIn's formula; if printed is 4, both wait 0.25 s.
                    Fx.Run(totalText, 0.06f * printed + 0.01f, null, Ease.Linear, 0, () => Fx.Roll(totalText, 0, total, WipeTime, "+{0} XP", false));
                }
                printed++;
                y += 60;
            }
            // One slip per promoted player, from the first level reached to the last.
            foreach (var group in report.Promotions.Where(promotion => report.Lines.Exists(line => line.Id == promotion.Id))
                         .GroupBy(promotion => promotion.Id).ToList())
            {
                // Each slip needs 56 units of room; once there is not enough, the remaining
                // players' slips are dropped.
                if (y > bottom - 56) break;
                // The label runs from one below the lowest level in the group to the highest.
                // Entries at levels 4 and 5 read "LV 3 → 5".
                var first = group.OrderBy(promotion => promotion.Level).First();
                var last = group.OrderBy(promotion => promotion.Level).Last();
                var slip = Ui.Place(Ui.Panel(card, "Promotion", Ui.Accent(0.08f)), Gap, y, inner, 52).transform;
                // This player's own slip is framed in Ui.Main, and other players' slips in
                // Ui.Line.
                Ui.Frame(slip, group.Key == me.Id ? Ui.Main : Ui.Line, 1);
                var arrow = UiKit.Glyph('→');
                Ui.Place(Ui.Label(slip, string.Format("{0}  LV {1} {2} {3}", (last.Name ?? "").ToUpperInvariant(), first.Level - 1, arrow, last.Level),
                    15, Ui.Main, TextAlignmentOptions.TopLeft), 14, 6, inner - 120, 20).overflowMode = TextOverflowModes.Ellipsis;
                Ui.Place(Ui.Label(slip, last.Title, 17, Ui.Ink, TextAlignmentOptions.TopLeft, false, true), 14, LogLine, inner - 120, 22).overflowMode = TextOverflowModes.Ellipsis;
                var stamp = Ui.Place<RectTransform>(Ui.Empty(slip, "Stamp"), inner - TokenX, 13, FooterHeight, LogLine);
                Ui.Frame(stamp, Ui.Main, 2);
                var word = Ui.Label(stamp, "PROMOTED", TileGap, Ui.Main, TextAlignmentOptions.Center);
                word.fontStyle = FontStyles.Bold;
                Ui.Stretch(word.rectTransform);
                PrintIn((RectTransform)slip, print, printed++);
                y += 60;
            }
            // Notes and then records continue from the same y and printed by reference, so their
            // rows keep stacking and staggering after the promotions.
            ReceiptNotes(report, me, card, cardWidth, inner, bottom, print, ref y, ref printed);
            ReceiptRecords(report, me, card, cardWidth, inner, bottom, print, ref y, ref printed);
        }

        // ---- receipt notes -------------------------------------------------

        // Employee of the day is the crew's star today, a clutch a narrow miss, a write-up an
        // incident; the betting pool and commendations close it out.
        private static void ReceiptNotes(DayReport report, PlayerRecord me, Transform card, float cardWidth, float inner, float bottom, bool print, ref float y, ref int printed)
        {
            // A report with no events adds no notes section.
            if (report.Events == null || report.Events.Count == 0) return;
            var notes = new List<(string Text, Color Color)>();
            var dot = UiKit.Glyph('·');
            foreach (var note in report.Events)
            {
                // The name comes from the client's record for the event's id; "SOMEONE" stands in
                // when there is no record or no name.
                var who = (Client.Record(note.Id)?.Name ?? "SOMEONE").ToUpperInvariant();
                // An unrecognised kind adds nothing. If no event matches, the notes list stays
                // empty and the section is skipped.
                switch (note.Kind)
                {
                    case "eotd":
                        notes.Add((UiKit.Glyph('★') + " EMPLOYEE OF THE DAY " + dot + " " + who + " " + dot + " " + note.Text, Hud.Gold));
                        break;
                    case "clutch":
                        // The "Sole Survivor" check compares the raw text, case included, before
                        // it is uppercased for display.
                        notes.Add(((note.Text ?? "").ToUpperInvariant() + " " + dot + " " + who, note.Text == "Sole Survivor" ? Hud.Gold : Ui.Main));
                        break;
                    case "writeup":
                        notes.Add(("INCIDENT " + dot + " " + who + " " + dot + " " + note.Text, Ui.Warn));
                        break;
                    case "betpool":
                        notes.Add((note.Text ?? "", Ui.InkSoft));
                        break;
                    case "commend":
                        notes.Add(("COMMENDED " + dot + " " + who, Ui.Main));
                        break;
                }
            }
            // The section starts only when the header has 60 units of room. This is checked after
            // the notes are built, so an empty list also draws nothing.
            if (notes.Count == 0 || y > bottom - 60) return;
            var head = Ui.Place<RectTransform>(Ui.Empty(card, "Row"), 0, y + 4, cardWidth, 20);
            Ui.Place(Ui.Label(head, "CREW NOTES", 13, Ui.Main, TextAlignmentOptions.TopLeft), Gap, 0, inner, 18).characterSpacing = 4;
            Ui.Place(Ui.Panel(head, "Line", Ui.Accent(CancelAfter)), BarcodeWidth, 9, inner - 116, 1);
            PrintIn(head, print, printed++);
            y += LogLine;
            foreach (var note in notes)
            {
                // Once a note does not fit, this note and all later ones are dropped, and y stays
                // below the last row that was drawn.
                if (y > bottom - LogLine) return;
                var row = Ui.Place<RectTransform>(Ui.Empty(card, "Row"), 0, y, cardWidth, 22);
                Ui.Place(Ui.Label(row, note.Text, 14, note.Color, TextAlignmentOptions.TopLeft, false, true), Gap, 0, inner, 22).overflowMode = TextOverflowModes.Ellipsis;
                PrintIn(row, print, printed++);
                // Rows step by Gap even though each row is 22 units tall.
                y += Gap;
            }
        }

        // ---- records -------------------------------------------------------

        // The records below the notes: a record beaten today and the last thing seen.
        private static void ReceiptRecords(DayReport report, PlayerRecord me, Transform card, float cardWidth, float inner, float bottom, bool print, ref float y, ref int printed)
        {
            if (report == null) return;
            // Beats are shown only when Records.BeatsIn is this exact report object. Another
            // report with the same contents does not qualify, so older receipts never show them.
            if (ReferenceEquals(Records.BeatsIn, report))
                foreach (var beat in Records.Beats)
                {
                    if (y > bottom - 40) break;
                    RecordChip(card, beat, inner, y, print, printed++);
                    y += ViewsHeight;
                }
            // The shot is tied to one report object in the same way, by reference.
            var shot = ReferenceEquals(Records.ShotIn, report) ? Records.Shot : null;
            // The block needs room for the photo height plus InfoPad; otherwise the photo, its
            // header and its captions are all omitted.
            if (shot == null || y > bottom - PictureSize - InfoPad) return;
            var head = Ui.Place<RectTransform>(Ui.Empty(card, "Row"), 0, y + 4, cardWidth, 20);
            Ui.Place(Ui.Label(head, "LAST THING YOU SAW", 13, Ui.Main, TextAlignmentOptions.TopLeft), Gap, 0, inner, 18).characterSpacing = 4;
            PrintIn(head, print, printed++);
            y += LogLine;
            // The photo is 160 wide at x Gap, so the captions start at 14 + 160 + 22 and are
            // narrowed by the same 160.
            PrintIn(PhotoFrame(card, shot, Gap, y, 160, PictureSize, false), print, printed++);
            var dot = UiKit.Glyph('·');
            Ui.Place(Ui.Label(card, shot.Clock + (shot.Moon != "" ? " " + dot + " " + shot.Moon : ""),
                14, Ui.InkSoft, TextAlignmentOptions.TopLeft), 14 + 160 + 22, y + 4, inner - 160 - TileGap, 20).overflowMode = TextOverflowModes.Ellipsis;
            // An empty Why adds no reason line. "SOLE SURVIVOR" is shown in gold and any other
            // reason in Ui.Warn.
            if (shot.Why != "")
                Ui.Place(Ui.Label(card, shot.Why, 13,
                    shot.Why == "SOLE SURVIVOR" ? Hud.Gold : Ui.Warn, TextAlignmentOptions.TopLeft), 14 + 160 + 22, y + LogLine, inner - 160 - TileGap, 18).overflowMode = TextOverflowModes.Ellipsis;
            // y advances by TokenX past the photo block.
            y += TokenX;
        }

        /// <summary>
        /// Draws one XP line as a row that spans the card and advances y by a fixed 32 units.
        /// </summary>
        private static void Row(Transform card, XpLine line, ref float y, float inner, bool print, int order)
        {
            // Label on the left, amount on the right, a dotted rule between them.
            var row = Ui.Place<RectTransform>(Ui.Empty(card, "Row"), 0, y, inner + 48, ReadyPipSize);
            var amount = string.Format("{0:+0;-0;0} XP", line.Xp);
            var label = Ui.Place<TextMeshProUGUI>(Ui.Label(row, line.Label, 18, Ui.Ink, TextAlignmentOptions.TopLeft, false, true), Gap, 0, inner - 120, LogLine);
            label.overflowMode = TextOverflowModes.Ellipsis;
            var right = Ui.Place<TextMeshProUGUI>(Ui.Label(row, amount, 18, line.Xp >= 0 ? Ui.Main : Ui.Warn,
                TextAlignmentOptions.TopRight), Gap + inner - 116, 0, 116, LogLine);
            // The rule runs from the end of the label to the start of the amount, measured by
            // the preferred width of each text.
            var from = Mathf.Min(inner - 120, label.GetPreferredValues(line.Label).x);
            var fit = right.GetPreferredValues(amount).x;
            // There is an 8-unit gap on each side. With inner 400, a label 150 wide and an amount
            // 60 wide, a = Gap + 158 and b = Gap + 332, giving a 174-wide rule.
            var a = Gap + from + 8;
            var b = Gap + inner - fit - 8;
            // Unless more than 8 units remain between the texts, no rule is drawn.
            if (b - a > 8) Leader(row, a, 17, b - a, Ui.InkFaint);
            PrintIn(row, print, order);
            y += 32;
        }

        // A dotted rule between two columns of print.
        private static void Leader(Transform parent, float x, float y, float width, Color color)
        {
            var dots = Ui.Place<RawImage>(Ui.Empty(parent, "Leader").gameObject.AddComponent<RawImage>(), x, y, width, 2);
            dots.texture = UiKit.DotLeader();
            dots.color = color;
            dots.raycastTarget = false;
            // The U range grows with width at one repeat per 8 units, so the dot spacing stays the
            // same whatever the length instead of stretching; a 174-wide rule spans 21.75 repeats.
            dots.uvRect = new Rect(0, 0, width / 8, 1);
        }

        // The torn edge a printed page comes off, along the top and the bottom of the card.
        private static void Perforation(float x, float y, float width)
        {
            var zag = Ui.Place<RawImage>(Ui.Empty(_body, "Torn edge").gameObject.AddComponent<RawImage>(), x, y, width, 4);
            zag.texture = UiKit.Perforation();
            zag.color = Ui.Surface;
            zag.raycastTarget = false;
            // The same approach as Leader, with one texture repeat per TileGap units of width.
            zag.uvRect = new Rect(0, 0, width / TileGap, 1);
        }

        // A printed row coming out of the slot: fades in after a beat's delay and plays the key
        // tick.
        private static void PrintIn(RectTransform row, bool print, int order)
        {
            // Without print, rows show at once at full alpha, with no sound.
            if (!print) return;
            // The added CanvasGroup hides the row and all its children until the delayed callback
            // sets alpha to 1.
            var group = row.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0;
            // The delay rises by 0.06 s per order: order 0 waits 0.01 s, and order 10 waits 0.61
            // s.
            Fx.Run(group, 0.06f * order + 0.01f, null, Ease.Linear, 0, () =>
            {
                // If the row was destroyed before the delay ran out, Unity's null comparison on
                // the destroyed component makes the callback do nothing.
                if (group == null) return;
                group.alpha = 1;
                Sfx.Play(Cue.Key, CancelAfter, 1);
            });
        }

        // ---- debrief -------------------------------------------------------

        // A new report carries a line or a promotion for this player: it becomes the pending
        // debrief beat, released once the record has changed or after a short wait.
        internal static void ReportCame(DayReport report)
        {
            var me = Client.Me;
            // Nothing is queued while _open is set, or when there is no local record or no report.
            if (me == null || report == null || _open) return;
            // A report with neither a line nor a promotion for this player leaves the pending
            // state untouched.
            if (!report.Lines.Exists(line => line.Id == me.Id) && !report.Promotions.Exists(promotion => promotion.Id == me.Id)) return;
            // The snapshot is taken only at the start of a run, so several reports landing before
            // the debrief starts all animate from the record as it was before the first one.
            if (!_debriefPending || Client.Reports.Count == 0)
            {
                // A snapshot, not the live cached record: that object is mutated in place every
                // time a report lands, so comparing against it later could never tell that
                // anything had changed.
                _debriefFrom = UnityEngine.JsonUtility.FromJson<PlayerRecord>(UnityEngine.JsonUtility.ToJson(me));
                // The report already read when this one came in; the debrief counts the lines
                // of the ones after it.
                _debriefSeen = _seenReport;
                // The quota flag resets only when a run begins, so a "QUOTA MET" report anywhere
                // in the run keeps it set.
                _debriefQuota = false;
            }
            _debriefPending = true;
            if (report.Title == "QUOTA MET") _debriefQuota = true;
            // The timer restarts with every report, so the 1.5 s fallback counts from the latest
            // one.
            _debriefCame = Time.unscaledTime;
        }

        // Called when a debrief finishes on its way to the tree: a pending review takes over
        // instead.
        private static void DebriefEnded(bool quota, ref bool handled)
        {
            // Without a pending review and its report, handled stays false and EndDebrief
            // continues to the tree tab.
            if (!_reviewPending || _reviewReport == null) return;
            handled = true;
            StartReview(Time.unscaledTime);
        }

        // Every frame: starts the pending debrief once the record has changed or a second and a
        // half has passed, and runs the one in progress.
        private static void TickDebrief(float now)
        {
            // An emptied report list cancels any pending debrief.
            if (_debriefPending && Client.Reports.Count == 0) _debriefPending = false;
            // A new debrief does not start while one is running or while _anim is FadeOut.
            if (_debriefPending && !_debriefing && _anim != Anim.FadeOut)
            {
                var me = Client.Me;
                // Any difference in TotalXp, Level or Xp counts as a change. A missing snapshot
                // never does, but after 1.5 s StartDebrief still runs and then returns at its own
                // null check.
                var changed = me != null && _debriefFrom != null
                    && (me.TotalXp != _debriefFrom.TotalXp || me.Level != _debriefFrom.Level || me.Xp != _debriefFrom.Xp);
                if (me != null && (changed || now - _debriefCame > 1.5f))
                    StartDebrief(me, _debriefFrom, now);
            }
            if (_debriefing) RunDebrief(now);
        }

        private static void StartDebrief(PlayerRecord me, PlayerRecord from, float now)
        {
            _debriefPending = false;
            // Pending is cleared first, so a missing snapshot or one for a different player id
            // ends the run without any animation.
            if (from == null || from.Id != me.Id) return;
            _debriefing = true;
            _debriefDecrypted = false;
            _debriefStart = now;
            _debriefLevelsDone = 0;
            var draft = Client.Latest.Draft;
            // When the latest report is a draft, the Waiting counts are animated instead of
            // Points.
            _debriefPointsFrom = draft ? from.Waiting : from.Points;
            _debriefPointsTo = draft ? me.Waiting : me.Points;
            // The view is forced to the Today tab and report view so the receipt is what shows
            // during the fill.
            if (_tab != Tab.Today || _reportsView != View.Today)
            {
                _tab = Tab.Today;
                _reportsView = View.Today;
                _tabChanged = true;
            }
            // Marks as seen the report that had been read when the run began. The unread-row count
            // below depends on this.
            _seenReport = _debriefSeen;
            // The fill waits for the receipt rows of the unread reports to print.
            var rows = Client.Reports.TakeWhile(report => !ReferenceEquals(report, _seenReport))
                .Sum(report => report.Lines.Count(line => line.Id == me.Id));
            _debriefShownLevel = from.Level;
            _debriefPoints = _debriefPointsFrom;
            Rebuild();
            // _debriefStart must already be set, because Plan caps the end time from it.
            Plan(me, from, now + (Fx.Full ? Mathf.Min(0.9f, 0.06f * rows) : 0));
            Fx.Skip(_level);
            Fx.Skip(_points);
            Fx.Skip(_title);
            // After Rebuild and the Skips, the header is set back to the earlier record so the bar
            // and labels start from the old values.
            _level.text = from.Level.ToString();
            _title.text = Levels.Title(from.Level);
            _points.text = _debriefPointsFrom.ToString();
            var need = Levels.Need(from.Level);
            _xp.SetText("{0} / {1} XP to level {2}", from.Xp, need, from.Level + 1);
            _xpShown = _xpTarget = Mathf.Clamp01((float)from.Xp / need);
            Plugin.Log.LogInfo(string.Format("Career screen: debrief from level {0} ({1} XP) to {2} ({3} XP), {4} fill(s), {5}",
                from.Level, from.Xp, me.Level, me.Xp, Fills.Count, _debriefQuota ? "a quota" : "a day"));
            // When Fx.Full is false, the debrief ends at once without moving to the tree, leaving
            // the header as EndDebrief restores it.
            if (!Fx.Full) EndDebrief(false);
        }

        // Lays out the bar's fills: one per level crossed, each level-up followed by a pause.
        // The whole run is held to three seconds; the pauses shrink to fit what is left.
        private static void Plan(PlayerRecord me, PlayerRecord from, float start)
        {
            Fills.Clear();
            // A drop in level counts as zero levels; the single fill may then run downward, which
            // RunDebrief plays with a different sound.
            var levels = Mathf.Max(0, me.Level - from.Level);
            if (levels == 0)
                Fills.Add(new XpFill { Level = me.Level, From = Ratio(from.Xp, from.Level), To = Ratio(me.Xp, me.Level) });
            else
            {
                Fills.Add(new XpFill { Level = from.Level, From = Ratio(from.Xp, from.Level), To = 1, Up = true });
                for (var level = from.Level + 1; level < me.Level; level++)
                    Fills.Add(new XpFill { Level = level, From = 0, To = 1, Up = true });
                Fills.Add(new XpFill { Level = me.Level, From = 0, To = Ratio(me.Xp, me.Level) });
            }
            // Example: from level 3 at 0.4 to level 5 at 0.25 gives fills of 0.6, 1 and 0.25, so
            // travel is 1.85 and fillTime is clamp(0.925, 0.3, 1.4) = 0.925 s.
            var travel = Fills.Sum(fill => Mathf.Abs(fill.To - fill.From));
            var fillTime = travel <= 0 ? 0 : Mathf.Clamp(travel * 0.5f, 0.3f, 1.4f);
            var pauses = 0f;
            for (var step = 1; step <= levels; step++)
                pauses += step <= 2 ? 0.4f : WipeTime;
            var tail = levels > 0 ? 0.45f : 0;
            // The start delay is subtracted too, so the three seconds count from now. In the
            // example with no delay, room is 3 - 0.925 - 0.45 = 1.625, which exceeds the 0.8 s of
            // pauses, so scale stays 1.
            var room = 3 - (start - Time.unscaledTime) - fillTime - tail;
            // Scaling only shrinks the pauses and never stretches them; a negative room reduces
            // them to zero.
            var scale = pauses > 0 && pauses > room ? Mathf.Max(0, room) / pauses : 1;
            var at = start;
            var ups = 0;
            foreach (var fill in Fills)
            {
                fill.Start = at;
                // Each fill's share of fillTime is proportional to its distance; level 4's full
                // fill in the example takes 0.925 × 1 / 1.85 = 0.5 s.
                fill.Length = travel > 0 ? fillTime * Mathf.Abs(fill.To - fill.From) / travel : 0;
                at += fill.Length;
                if (fill.Up)
                {
                    ups++;
                    fill.Pause = (ups <= 2 ? 0.4f : WipeTime) * scale;
                    at += fill.Pause;
                }
            }
            _debriefFillEnd = at;
            // The end time allows the tail plus 0.1 s but never passes three seconds after the
            // debrief started.
            _debriefEnd = Mathf.Min(at + tail + 0.1f, _debriefStart + 3);
        }

        private static float Ratio(int xp, int level)
        {
            // The ratio is clamped, so XP above a level's need shows as a full bar.
            return Mathf.Clamp01((float)xp / Levels.Need(level));
        }

        // Drives the bar along the planned fills; a click, Space or Enter skips to the end.
        private static void RunDebrief(float now)
        {
            // Closing the screen ends the debrief without going to the tree.
            if (!_open)
            {
                EndDebrief(false);
                return;
            }
            var keyboard = Keyboard.current;
            var mouse = Mouse.current;
            // Clicks and keys in the first 0.1 s are ignored; after that, any of them ends the
            // debrief and goes to the tree.
            if (now - _debriefStart > 0.1f
                && (mouse != null && mouse.leftButton.wasPressedThisFrame
                    || keyboard != null && (keyboard.spaceKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)))
            {
                EndDebrief(true);
                return;
            }
            var filling = false;
            foreach (var fill in Fills)
            {
                // Fills are walked in order; the loop stops at the first fill whose start time has
                // not yet come.
                if (now < fill.Start) break;
                var t = fill.Length > 0 ? Mathf.Clamp01((now - fill.Start) / fill.Length) : 1;
                var ratio = Mathf.Lerp(fill.From, fill.To, t);
                // The bar updates while a fill moves and once more on the frame it completes, so
                // the shown value lands exactly on To.
                if (t < 1 || !fill.Done)
                {
                    var need = Levels.Need(fill.Level);
                    _xpShown = _xpTarget = ratio;
                    _xpBar.rectTransform.sizeDelta = new Vector2(XpBarWidth * ratio, _xpBar.rectTransform.sizeDelta.y);
                    _xp.SetText("{0} / {1} XP to level {2}", Mathf.Round(ratio * need), need, fill.Level + 1);
                }
                if (t < 1)
                {
                    filling = true;
                    // A falling fill plays XpDown once, guarded by Started. A rising fill calls
                    // Hum every frame, with pitch rising from 0.85 to 1.3 as the ratio grows.
                    if (fill.To < fill.From)
                    {
                        if (!fill.Started) Sfx.Play(Cue.XpDown, 0.7f, 1);
                    }
                    else Sfx.Hum(true, Mathf.Lerp(0.85f, 1.3f, ratio), FlashTime);
                    fill.Started = true;
                    // Later fills wait until this one reaches its end.
                    break;
                }
                // Done makes the level step fire once per rising fill, at its completion, for the
                // level after the fill's own.
                if (!fill.Done)
                {
                    fill.Done = true;
                    if (fill.Up) LevelStep(fill.Level + 1);
                }
            }
            // The hum stops on any frame where no fill is moving, including the pauses after
            // level-ups.
            if (!filling) Sfx.Hum(false, 1, HoldTime);
            // The title changes only after every fill and pause has finished, and only if at least
            // one level was reached.
            if (!_debriefDecrypted && now >= _debriefFillEnd && _debriefLevelsDone > 0)
            {
                // The new title decrypts in and gets a PROMOTED stamp beside it.
                _debriefDecrypted = true;
                var me = Client.Me;
                var title = Levels.Title(me != null ? me.Level : _debriefShownLevel);
                Fx.Decrypt(_title, title, 0.45f);
                var rect = _title.rectTransform;
                // This is the title's left edge in local space. The stamp sits 90 units past the
                // title text, capped at the rect width minus TileHeight.
                var left = Local(rect) - new Vector2(rect.rect.width / 2, 0);
                Fx.Stamp(_fx, "PROMOTED", Ui.Main, 22, HoldTime,
                    left + new Vector2(Mathf.Min(rect.rect.width - TileHeight, _title.GetPreferredValues(title).x + 90), 0));
            }
            // Reaching the planned end goes to the tree, just like skipping does.
            if (now >= _debriefEnd) EndDebrief(true);
        }

        // A level reached mid-fill: the bar jumps, the level and points roll, and a point token
        // flies to the points box.
        private static void LevelStep(int level)
        {
            _debriefLevelsDone++;
            _debriefShownLevel = level;
            Sfx.Play(Cue.LevelUp, 1, 1);
            var bar = (RectTransform)_xpBar.rectTransform.parent;
            Fx.Punch(bar, 0.08f, CancelAfter, 8);
            Fx.Shake(bar, 3, RefuseAfter, InfoPad);
            Fx.Roll(_level, level - 1, level, WipeTime, "{0}", false);
            Rank(Client.Me ?? _debriefFrom);
            // Points are spread evenly over the level-ups: going from 2 to 5 over three ups shows
            // 3, 4 and then 5. The minimum of 1 prevents dividing by zero.
            var ups = Mathf.Max(1, Fills.Count(fill => fill.Up));
            var points = Mathf.Lerp(_debriefPointsFrom, _debriefPointsTo, (float)_debriefLevelsDone / ups);
            Fx.Roll(_points, _debriefPoints, Mathf.Round(points), RefuseAfter, "{0}", false);
            // The rounded value is kept so the next roll starts where this one ends.
            _debriefPoints = Mathf.Round(points);
            FlyPoint(Local(bar), Local(_pointsBox));
        }

        // Sends the first idle token along an arc from one point to the other.
        private static void FlyPoint(Vector2 from, Vector2 to)
        {
            var now = Time.unscaledTime;
            // If every token is already active, nothing flies.
            for (var i = 0; i < Tokens.Length; i++)
            {
                if (Tokens[i].Active) continue;
                Tokens[i].Active = true;
                Tokens[i].From = from;
                Tokens[i].To = to;
                // The curve's control point is the midpoint offset by 120 on y, which bends the
                // path into an arc.
                Tokens[i].Control = (from + to) / 2 + new Vector2(0, 120);
                Tokens[i].Start = now;
                Tokens[i].Last = true;
                // Moving the token's images to the end of their parents' child lists draws them
                // above the other elements.
                foreach (var image in Tokens[i].Images)
                    image.transform.SetAsLastSibling();
                return;
            }
        }

        private static void EndDebrief(bool toTree)
        {
            // This guard makes repeated calls harmless, since the input and timer paths can both
            // reach it.
            if (!_debriefing) return;
            _debriefing = false;
            Sfx.Hum(false, 1, HoldTime);
            Fills.Clear();
            var me = Client.Me;
            // The header returns to the live record, which also discards any roll or decrypt still
            // in progress.
            if (me != null && _canvas != null)
            {
                Fx.Skip(_level);
                Fx.Skip(_points);
                Fx.Skip(_title);
                _debriefShownLevel = me.Level;
                Header(me);
                _xpShown = _xpTarget;
            }
            var quota = _debriefQuota;
            _debriefQuota = false;
            // Without toTree, or once the screen has closed, the debrief stops here.
            if (!toTree || !_open) return;
            var handled = false;
            DebriefEnded(quota, ref handled);
            // A pending review takes over; otherwise the view switches to the tree tab and the
            // points box gets a punch.
            if (handled) return;
            _tab = Tab.Tree;
            _tabChanged = true;
            Refresh();
            Fx.Punch(_pointsBox, 0.08f, 0.3f, 8);
        }

        // Plays a debrief from a made-up earlier record, up to three levels below the current one.
        private static void TestDebrief(PlayerRecord me)
        {
            if (_debriefing) EndDebrief(false);
            // A pending snapshot is reused as the start; otherwise a JSON round trip copies the
            // current record so it can be altered freely.
            var from = _debriefPending && _debriefFrom != null
                ? _debriefFrom
                : UnityEngine.JsonUtility.FromJson<PlayerRecord>(UnityEngine.JsonUtility.ToJson(me));
            if (!_debriefPending)
            {
                // The drop is up to three levels but never below level 1. At level 1 there are no
                // levels to drop, so Xp falls by 60, with a minimum of 0.
                var levels = Mathf.Min(3, me.Level - 1);
                from.Level = me.Level - levels;
                from.Xp = levels > 0 ? Levels.Need(from.Level) / 3 : Mathf.Max(0, me.Xp - 60);
                from.TotalXp = Mathf.Max(0, me.TotalXp - 1);
                from.Points = Mathf.Max(0, me.Points - levels);
                from.Waiting = Mathf.Max(0, me.Waiting - levels);
            }
            // Clearing both seen markers makes StartDebrief count this player's lines in every
            // report for the fill delay.
            _debriefSeen = null;
            _seenReport = null;
            Plugin.Log.LogInfo(string.Format("CareerScreen.Test debrief: from level {0} to {1}", from.Level, me.Level));
            StartDebrief(me, from, Time.unscaledTime);
        }
    }
}
