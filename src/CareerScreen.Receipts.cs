/*
 * Builds the career screen's day reports and drives the debrief, which replays a day's XP gain
 * after it arrives. ReportCame snapshots the player's record when a report that concerns them
 * lands, and TickDebrief waits for the record to change, or for a timeout, before StartDebrief
 * runs. StartDebrief forces the Today view, rebuilds the receipts so the unseen ones type
 * themselves in, and resets the header to the starting level while Plan schedules one fill move
 * per level crossed. Every receipt element gets a rising order number, and PrintIn turns that
 * number into a staggered fade-in, so the receipt reads top to bottom at 0.06s per element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static DradeBex.UiKit;

namespace BrariDex;

/// <summary>Your career page, and how the XP changes show. It opens on your day's
/// report, typed out as a receipt of what the day earned you, beside the
/// reports for the days before.</summary>
internal static partial class CareerScreen
{
    /// <summary>Starts reading a report from the top. The decryption doesn't wait
    /// for a screen that's open.</summary>
    private static void DebriefEnded(bool quota, ref bool handled)
    {
        // Only a pending review with a report to show claims the event; otherwise handled is left
        // untouched for the caller to decide.
        if (!_reviewPending || _reviewReport == null)
            return;
        handled = true;
        StartReview(Time.unscaledTime);
    }

    /// <summary>
    /// A new report only marks a debrief as pending, with a baseline to compare against later;
    /// TickDebrief decides when it actually starts.
    /// </summary>
    internal static void ReportCame(DayReport report)
    {
        var me = Client.Me;
        if (me == null || report == null || _open)
            return;
        // A report with neither an XP line nor a promotion for this player gives them nothing to
        // replay.
        if (report.Lines.FindIndex(line => line.Id == me.Id) < 0 &&
            report.Promotions.FindIndex(promotion => promotion.Id == me.Id) < 0)
            return;
        // The baseline is taken only for the first report of a run, so several reports arriving
        // before the debrief starts are replayed together from the record as it stood before any
        // of them.
        if (!_debriefPending || Client.Reports.Count == 0)
        {
            // JSON makes a copy that we keep ourselves.
            _debriefFrom = JsonUtility.FromJson<PlayerRecord>(JsonUtility.ToJson(me));
            _debriefSeen = _seenReport;
            _debriefQuota = false;
        }
        _debriefPending = true;
        // One quota report anywhere in the run marks the whole debrief as a quota.
        if (report.Title == "QUOTA MET")
            _debriefQuota = true;
        // Each new report restarts the 1.5s fallback that TickDebrief measures from here.
        _debriefCame = Time.unscaledTime;
    }

    /// <summary>Picks up the pending debrief once its report is complete, and
    /// runs it.</summary>
    private static void TickDebrief(float now)
    {
        // An emptied report list leaves nothing to debrief, so the pending flag is dropped.
        if (_debriefPending && Client.Reports.Count == 0)
            _debriefPending = false;
        // Waits while the screen is fading out.
        if (_debriefPending && !_debriefing && _anim != Anim.FadeOut)
        {
            var me = Client.Me;
            // The record differing from the baseline in total XP, level or XP means the server's
            // update has landed and the gain can be shown.
            var debriefReady = me != null && _debriefFrom != null && (me.TotalXp != _debriefFrom.TotalXp ||
                me.Level != _debriefFrom.Level || me.Xp != _debriefFrom.Xp);
            // Without a visible change, the debrief still starts 1.5s after the last report, so a
            // report that earned nothing still prints.
            if (me != null && (debriefReady || now - _debriefCame > 1.5f))
                StartDebrief(me, _debriefFrom, now);
        }
        if (_debriefing)
            RunDebrief(now);
    }

    private static void StartDebrief(PlayerRecord me, PlayerRecord from, float now)
    {
        // Cleared before the checks below, so a baseline that does not match is dropped once
        // rather than retried every tick.
        _debriefPending = false;
        // A null baseline, or one taken for a different player, cannot be replayed against this
        // record.
        if (from == null || from.Id != me.Id)
            return;
        _debriefing = true;
        _debriefDecrypted = false;
        _debriefStart = now;
        _debriefLevelsDone = 0;
        var drafted = Client.Latest.Draft;
        // Drafted players are shown their waiting points, everyone else their points, for both
        // ends of the count.
        _debriefPointsFrom = drafted ? from.Waiting : from.Points;
        _debriefPointsTo = drafted ? me.Waiting : me.Points;
        // Nothing types itself out behind a tab nobody sees.
        if (_tab != Tab.Today || _reportsView != View.Today)
        {
            _tab = Tab.Today;
            _reportsView = View.Today;
            _tabChanged = true;
        }
        // Restoring the report that was last seen before the run began makes every report of the
        // run count as unseen, so each one types itself in on rebuild.
        _seenReport = _debriefSeen;
        // Reports run newest first, so everything before the last seen report is new.
        var unseen = Client.Reports.TakeWhile(report => report != _seenReport);
        // The fills wait for the typing: 0.06s per line for this player, matching PrintIn's step,
        // capped at 0.9s. Five lines give a 0.3s delay.
        var reportsMine = unseen.Sum(report => report.Lines.Count(line => line.Id == me.Id));
        _debriefShownLevel = from.Level;
        _debriefPoints = _debriefPointsFrom;
        Rebuild();
        // The fills start after the receipt has typed out.
        Plan(me, from, now + (Fx.Full ? Mathf.Min(0.9f, 0.06f * reportsMine) : 0f));
        // The header sits on what the day STARTED with, and starts every fill
        // bar from that point, through Ratio. Overwriting it now would show a
        // finished bar draining while the text types in after it.
        Fx.Skip(_level);
        Fx.Skip(_points);
        Fx.Skip(_title);
        // The header is written by hand with the starting level, title, points and progress, so
        // the fills set up by Plan begin from the old values.
        _level.text = from.Level.ToString();
        _title.text = Levels.Title(from.Level);
        _points.text = _debriefPointsFrom.ToString();
        var at = Levels.Need(from.Level);
        _xp.SetText("{0} / {1} XP to level {2}", from.Xp, at, from.Level + 1);
        // Shown and target ratios are set to the same value so the bar sits still at the start
        // until the fills take over.
        _xpShown = _xpTarget = Mathf.Clamp01((float)from.Xp / at);
        Plugin.Log.LogInfo($"Career screen: debrief from level {from.Level} ({from.Xp} XP) to {me.Level} ({me.Xp} XP), " +
                           $"{Fills.Count} fill(s), {(_debriefQuota ? "a quota" : "a day")}");
        // When Fx.Full is off nothing is animated, and the debrief ends straight after the header
        // is set.
        if (!Fx.Full)
            EndDebrief(false);
    }

    /// <summary>Plans the header's fill bar, one move per level. The lengths share
    /// out the time in proportion to the distance, and the level-up pauses shrink
    /// to fit what is left of three seconds.</summary>
    private static void Plan(PlayerRecord me, PlayerRecord from, float start)
    {
        Fills.Clear();
        // A record that went down a level is treated as no level gained, giving a single move
        // within the current level.
        var gained = Mathf.Max(0, me.Level - from.Level);
        if (gained == 0)
            Fills.Add(new XpFill
            {
                Level = me.Level, From = Ratio(from.Xp, from.Level), To = Ratio(me.Xp, me.Level)
            });
        else
        {
            // The first move fills the old level from its current ratio to full, each level in
            // between fills from empty to full, and the last fills the new level from empty to its
            // ratio.
            Fills.Add(new XpFill
            {
                Level = from.Level, From = Ratio(from.Xp, from.Level), To = 1f, Up = true
            });
            for (var level = from.Level + 1; level < me.Level; level++)
                Fills.Add(new XpFill
                {
                    Level = level, From = 0f, To = 1f, Up = true
                });
            Fills.Add(new XpFill
            {
                Level = me.Level, From = 0f, To = Ratio(me.Xp, me.Level)
            });
        }
        // Distance is measured in bar-lengths. From level 3 at 0.5 to level 5 at 0.25 the moves
        // are 0.5, 1 and 0.25, a distance of 1.75.
        var distance = Fills.Sum(fill => Mathf.Abs(fill.To - fill.From));
        // Half a second per bar-length, kept between 0.3s and 1.4s: the 1.75 example takes 0.875s,
        // and a distance of zero takes no time at all.
        var duration = distance <= 0f ? 0f : Mathf.Clamp(distance * 0.5f, 0.3f, 1.4f);
        // The first two level-ups pause 0.4s each, the rest 0.12s.
        var pauses = 0f;
        for (var i = 1; i <= gained; i++)
            pauses += i <= 2 ? 0.4f : 0.12f;
        // A level-up adds a 0.45s finish after the last move.
        var finish = gained > 0 ? 0.45f : 0f;
        // Whatever the typing delay, the moves and the finish leave of three seconds is what the
        // pauses may use. With a 0.3s delay, the example leaves 3 - 0.3 - 0.875 - 0.45 = 1.375s.
        var budget = 3f - (start - Time.unscaledTime) - duration - finish;
        // Pauses that fit keep their full length; the two 0.4s pauses of the example fit in
        // 1.375s. Pauses that do not fit are scaled down together, to zero if nothing is left.
        var scale = pauses > 0f && pauses > budget ? Mathf.Max(0f, budget) / pauses : 1f;
        var at = start;
        var crossed = 0;
        foreach (var fill in Fills)
        {
            fill.Start = at;
            // Each move gets its share of the duration by distance: 0.25s, 0.5s and 0.125s in the
            // example, with the two 0.4s pauses placed after the level-ups.
            fill.Length = distance > 0f ? duration * Mathf.Abs(fill.To - fill.From) / distance : 0f;
            at += fill.Length;
            if (fill.Up)
            {
                crossed++;
                fill.Pause = (crossed <= 2 ? 0.4f : 0.12f) * scale;
                at += fill.Pause;
            }
        }
        _debriefFillEnd = at;
        // The debrief ends 0.1s after the finish, but never later than three seconds after it
        // started.
        _debriefEnd = Mathf.Min(at + finish + 0.1f, _debriefStart + 3f);
    }

    /// <summary>
    /// The fraction of the level's requirement already earned, clamped to 0..1, so XP beyond the
    /// requirement shows as a full bar.
    /// </summary>
    private static float Ratio(int xp, int level) => Mathf.Clamp01((float)xp / Levels.Need(level));

    // -- panes ----------------------------------------------------------------

    /// <summary>A small CLIP tag in the lower right corner of a frame.</summary>
    private static void ClipTag(RectTransform frame)
    {
        var tag = Ui.Panel(frame, "Clip", new Color(0, 0, 0, 0.7f)).rectTransform;
        // Pivot and anchors both at the lower right pin the tag to that corner, and the offset
        // sets it 6px in from each edge.
        tag.pivot = new Vector2(1, 0);
        tag.anchorMin = tag.anchorMax = new Vector2(1, 0);
        tag.anchoredPosition = new Vector2(-6, 6);
        tag.sizeDelta = new Vector2(48, 18);
        Ui.Stretch(Ui.Label(tag, $"{Glyph('▶')} CLIP", 11, Hud.Gold,
            TextAlignmentOptions.Center).rectTransform);
    }

    private static RectTransform PhotoFrame(Transform parent, Texture2D texture, float x, float y, float width,
        float height, string caption, string why)
    {
        var wrap = Ui.Place(Ui.Panel(parent, "Photo", Ui.Shade(0.1f)), x, y, width, height).rectTransform;
        var picture = Ui.Empty(wrap, "Picture").gameObject.AddComponent<RawImage>();
        Ui.Stretch(picture.rectTransform);
        // The 3px inset keeps the picture clear of the frame drawn around it.
        picture.rectTransform.offsetMin = new Vector2(3, 3);
        picture.rectTransform.offsetMax = new Vector2(-3, -3);
        picture.raycastTarget = false;
        picture.texture = texture;
        picture.color = Color.white;
        // A missing texture hides the image instead of drawing a blank white rectangle, and the NO
        // SIGNAL label below takes its place.
        picture.enabled = picture.texture != null;
        // The scanlines belong on top of picture OR nothing, so a lost clip
        // feed and a photo that never arrived are the same screen.
        var scan = Ui.Empty(wrap, "Scanlines").gameObject.AddComponent<RawImage>();
        Ui.Stretch(scan.rectTransform);
        scan.texture = Ui.ScanlineTexture();
        scan.color = new Color(1, 1, 1, 0.22f);
        scan.raycastTarget = false;
        // The UV height grows with the frame, so the scanlines keep a fixed spacing of about one
        // tile per 3px instead of stretching.
        scan.uvRect = new Rect(0, 0, 1, height / 3f);
        Ui.Frame(wrap, Ui.Line, 1);
        if (picture.texture == null)
            Ui.Stretch(Ui.Label(wrap, "NO SIGNAL", 13, Ui.InkFaint,
                TextAlignmentOptions.Center).rectTransform);
        if (caption != null)
        {
            // The caption sits 4px below the frame and the reason 18px below that; both cut off
            // with an ellipsis at the frame's width.
            Ui.Place(Ui.Label(parent, caption, 13, Ui.InkSoft), x, y + height + 4, width, 18).overflowMode = TextOverflowModes.Ellipsis;
            // The reason gets its own line, so a long reason next to a long
            // caption doesn't overrun the frame.
            if (!string.IsNullOrEmpty(why))
                Ui.Place(Ui.Label(parent, why, 12, why == "SOLE SURVIVOR" ? Hud.Gold : Ui.Warn), x, y + height + 22, width, 16).overflowMode = TextOverflowModes.Ellipsis;
        }
        return wrap;
    }

    /// <summary>Today's card and the last two.</summary>
    private static void BuildReports(PlayerRecord me)
    {
        var bodyWidth = _body.rect.width; var bodyHeight = _body.rect.height;
        if (Client.Reports.Count == 0)
        {
            Ui.Place(Ui.Label(_body,
                "No reports yet. XP comes at the end of each day, and when a quota is met.",
                20, Ui.InkSoft, TextAlignmentOptions.Center, false, true),
                0, 120, bodyWidth, 40);
            return;
        }
        // Only the three visible cards are checked; those that come before the last seen report
        // are the ones that type themselves in.
        var unseen = Client.Reports.Take(3).TakeWhile(report => report != _seenReport);
        var unseenCount = unseen.ToArray().Length;
        // Three cards share the width after two 16px gaps. A 1000px body gives cards of about
        // 322.7px, at offsets 0, 338.7 and 677.3.
        var width = (bodyWidth - 32) / 3;
        // While day clips are showing, only today's card is drawn and the clips panel takes the
        // rest of the width to its right.
        var alone = DayClips.Showing;
        var at = 0;
        foreach (var report in Client.Reports.Take(alone ? 1 : 3))
        {
            Receipt(report, me, at * (width + 16), width, bodyHeight,
                at < unseenCount && Fx.Mode != FxMode.Off);
            at++;
        }
        if (alone)
            DayClipsPanel(width + 32, bodyWidth - width - 32);
    }

    /// <summary>A receipt the company issued, laid out the way a receipt is -
    /// a typed title, a line of small print, a long line of dots, and its
    /// lines of xp - and torn across its top and its bottom. The card's width is
    /// its own.</summary>
    private static void Receipt(DayReport report, PlayerRecord me, float x, float cardWidth, float height,
        bool print)
    {
        // The card sits 4px down and is 8px shorter, leaving a 4px strip above and below for the
        // torn edges.
        var card = Ui.Place(Ui.Panel(_body, "Report", Ui.Surface), x, 4, cardWidth, height - 8).transform;
        Perforation(x, 0, cardWidth);
        Perforation(x, height - 4, cardWidth);
        var inner = cardWidth - Gap * 2;
        // Vertical room ends 16px above the card's bottom; each section below checks y against it
        // with its own margin before drawing.
        var bottom = height - 8 - 16;
        Ui.Place(Ui.Label(card, report.Title, 22, Ui.Main, TextAlignmentOptions.TopLeft),
            Gap, 20, inner, 30).characterSpacing = 3f;
        Ui.Place(Ui.Label(card, "THE COMPANY  ·  CREW RECEIPT", 12, Ui.InkFaint,
            TextAlignmentOptions.TopLeft), Gap, 50, inner, 16).characterSpacing = 3f;
        Leader(card, Gap, 74, inner, Ui.Line);
        // Each line is one row: the label on the left, the value pinned to the
        // right edge, and a dot leader between them.
        var y = 86f;
        var printed = 0;
        var lines = report.Lines.Where(line => line.Id == me.Id).ToList();
        // The day's own lines come first. Each one needs 120px of room left, which keeps
        // space for the total and the sections after it.
        foreach (var line in lines.Where(line => !line.Bonus))
        {
            if (y < bottom - 120)
                Row(card, line, ref y, inner, print, printed++);
        }
        // Bonus lines are listed after them, under their own header, and only with
        // 140px to spare.
        var bonus = lines.Where(line => line.Bonus).ToList();
        if (bonus.Count > 0 && y < bottom - 140)
        {
            var header = Ui.Place(Ui.Empty(card, "Row"), 0, y + 4, cardWidth, 20);
            Ui.Place(Ui.Label(header, "BONUS", 13, Ui.Main,
                TextAlignmentOptions.TopLeft), Gap, 0, inner, 18).characterSpacing = 4f;
            Ui.Place(Ui.Panel(header, "Line", Ui.Accent(0.25f)), 90, 9, inner - 66, 1);
            PrintIn(header, print, printed++);
            y += 28;
            foreach (var line in bonus)
            {
                if (y < bottom - 120)
                    Row(card, line, ref y, inner, print, printed++);
            }
        }
        // The row that collects the stubs: a footing rule, the word, and XP.
        if (lines.Count > 0)
        {
            Ui.Place(Ui.Box(card, "Line", Ui.Accent(0.12f), false), Gap, y + 4, inner, 1);
            var total = Ui.Place(Ui.Empty(card, "Row"), 0, y + 12, cardWidth, 32);
            Ui.Place(Ui.Label(total, "TOTAL", 18, Ui.Ink,
                TextAlignmentOptions.TopLeft), Gap, 4, 200, 28).characterSpacing = 3f;
            // The total adds up every one of this player's lines and is signed by its format: +12
            // XP, -3 XP, or 0 XP.
            var sum = lines.Sum(line => line.Xp);
            var totalText = Ui.Place(Ui.Label(total, $"{sum:+0;-0;0} XP", 22, Ui.Main,
                TextAlignmentOptions.TopRight), cardWidth - 224, 2, 200, 30);
            PrintIn(total, print, printed);
            // While printing, a positive total reads +0 XP until its row fades in, and switches to
            // the sum at the same delay PrintIn gives that row.
            if (print && sum > 0)
            {
                totalText.SetText("+{0} XP", 0);
                Fx.Run(totalText, 0.06f * printed + 0.01f, null, Ease.Linear, 0f, new Action(() => totalText.SetText("+{0} XP", sum)));
            }
            // The total takes its order number before the increment, so the count-up and the
            // fade-in share a slot.
            printed++;
            y += 60;
        }
        foreach (var stamp in report.Promotions.Where(promotion => promotion.Id == me.Id)
                     .GroupBy(promotion => promotion.Id).ToList())
        {
            // A promotion note is 52px tall, so it is drawn only while 56px of room remain, and
            // each one advances 60px.
            if (y > bottom - 56)
                break;
            // Several promotions of one player make up one note, running from the lowest level
            // reached to the highest.
            var from = stamp.OrderBy(promotion => promotion.Level).First();
            var to = stamp.OrderBy(promotion => promotion.Level).Last();
            var note = Ui.Place(Ui.Panel(card, "Promotion", Ui.Accent(0.08f)), Gap, y, inner, 52).rectTransform;
            Ui.Frame(note, stamp.Key == me.Id ? Ui.Main : Ui.Line, 1);
            var arrow = Glyph('→');
            Ui.Place(Ui.Label(note, $"{(to.Name ?? "").ToUpperInvariant()}  LV {from.Level - 1} {arrow} {to.Level}", 15, Ui.Main), 14, 6, inner - 120, 20).overflowMode = TextOverflowModes.Ellipsis;
            Ui.Place(Ui.Label(note, to.Title, 17, Ui.Ink, TextAlignmentOptions.TopLeft, false, true), 14, 26,
                inner - 120, 22).overflowMode = TextOverflowModes.Ellipsis;
            // Off the right edge, where the payroll keeps its sum: the two were
            // sharing a vertical band and colliding.
            var mark = Ui.Place(Ui.Empty(note, "Stamp"), inner - 104, 13, 92, 26);
            Ui.Frame(mark, Ui.Main, 2);
            var said = Ui.Label(mark, "PROMOTED", 12, Ui.Main, TextAlignmentOptions.Center);
            said.fontStyle = FontStyles.Bold;
            Ui.Stretch(said.rectTransform);
            PrintIn(note, print, printed++);
            y += 60;
        }
        ReceiptNotes(report, me, card, cardWidth, inner, bottom, print, ref y, ref printed);
        ReceiptRecords(report, me, card, cardWidth, inner, bottom, print, ref y, ref printed);
    }

    /// <summary>Who got commended and who did something clutch, as the day's
    /// notes.</summary>
    private static void ReceiptNotes(DayReport report, PlayerRecord me, Transform card, float cardWidth,
        float inner, float bottom, bool print, ref float y, ref int printed)
    {
        if (report.Events == null || report.Events.Count == 0)
            return;
        var notes = new List<(string text, Color color)>();
        var dot = Glyph('·');
        foreach (var item in report.Events)
        {
            // Names come from the client's record of each id, and an unknown id reads as SOMEONE.
            var who = (Client.Record(item.Id)?.Name ?? "SOMEONE").ToUpperInvariant();
            switch (item.Kind)
            {
                case "eotd":
                    notes.Add(($"{Glyph('★')} EMPLOYEE OF THE DAY {dot} {who} {dot} {item.Text}", Hud.Gold));
                    break;
                case "clutch":
                    notes.Add(($"{(item.Text ?? "").ToUpperInvariant()} {dot} {who}",
                        item.Text == "Sole Survivor" ? Hud.Gold : Ui.Main));
                    break;
                case "writeup":
                    notes.Add(($"INCIDENT {dot} {who} {dot} {item.Text}", Ui.Warn));
                    break;
                case "betpool":
                    notes.Add((item.Text ?? "", Ui.InkSoft));
                    break;
                case "commend":
                    notes.Add(($"COMMENDED {dot} {who}", Ui.Main));
                    break;
            }
        }
        // Event kinds that are not matched above add no note; with no notes, or less than 60px
        // left, the section and its header are skipped.
        if (notes.Count == 0 || y > bottom - 60)
            return;
        var header = Ui.Place(Ui.Empty(card, "Row"), 0, y + 4, cardWidth, 20);
        Ui.Place(Ui.Label(header, "CREW NOTES", 13, Ui.Main,
            TextAlignmentOptions.TopLeft), Gap, 0, inner, 18).characterSpacing = 4f;
        Ui.Place(Ui.Panel(header, "Line", Ui.Accent(0.25f)), 140, 9, inner - 116, 1);
        PrintIn(header, print, printed++);
        // Each note row is then drawn only while 26px of room remain.
        y += 26;
        foreach (var note in notes)
        {
            if (y > bottom - 26)
                break;
            var row = Ui.Place(Ui.Empty(card, "Row"), 0, y, cardWidth, 22);
            Ui.Place(Ui.Label(row, note.text, 14, note.color, TextAlignmentOptions.TopLeft, false, true),
                Gap, 0, inner, 22).overflowMode = TextOverflowModes.Ellipsis;
            PrintIn(row, print, printed++);
            y += Gap;
        }
    }

    /// <summary>The records that fell in the day of this report, and the last
    /// thing the day saw.</summary>
    private static void ReceiptRecords(DayReport report, PlayerRecord me, Transform card, float cardWidth,
        float inner, float bottom, bool print, ref float y, ref int printed)
    {
        if (report == null)
            return;
        // Records are matched to their report by reference, so only the exact report object they
        // fell in shows them; an equal copy does not.
        if (ReferenceEquals(Records.BeatsIn, report))
        {
            foreach (var beaten in Records.Beats)
            {
                if (y > bottom - 40)
                    break;
                RecordChip(card, beaten, inner, y, print, printed++);
                y += 38;
            }
        }
        var shot = ReferenceEquals(Records.ShotIn, report) ? Records.Shot : null;
        // The shot needs 126px: the 26px header plus the 96px thumbnail, with a little to spare.
        if (shot == null || y > bottom - 96 - 30)
            return;
        var header = Ui.Place(Ui.Empty(card, "Row"), 0, y + 4, cardWidth, 20);
        Ui.Place(Ui.Label(header, "LAST THING YOU SAW", 13, Ui.Main,
            TextAlignmentOptions.TopLeft), Gap, 0, inner, 18).characterSpacing = 4f;
        PrintIn(header, print, printed++);
        y += 26;
        // The thumbnail has no caption, because the clock, moon and reason are laid out to its
        // right instead.
        var thumb = PhotoFrame(card, shot, Gap, y, 160, 96, false);
        if (Clips.Has(shot))
            Clips.ShowStatic(PictureOf(thumb), shot);
        Clickable(thumb, shot);
        PrintIn(thumb, print, printed++);
        var dot = Glyph('·');
        Ui.Place(Ui.Label(card, shot.Clock + (shot.Moon != "" ? $" {dot} {shot.Moon}" : ""),
            14, Ui.InkSoft), 196, y + 4, inner - 160 - 12, 20).overflowMode =
            TextOverflowModes.Ellipsis;
        if (shot.Why != "")
            Ui.Place(Ui.Label(card, shot.Why, 13, shot.Why == "SOLE SURVIVOR" ? Hud.Gold : Ui.Warn),
                196, y + 26, inner - 160 - 12, 18).overflowMode = TextOverflowModes.Ellipsis;
        y += 104;
    }

    /// <summary>A line of the receipt, laid out as a payroll entry: the source on
    /// the left, the value on the right, and the spare room between them left
    /// empty, so the value always sits at the same offset down the card and the
    /// column reads as a column.</summary>
    private static void Row(Transform card, XpLine line, ref float y, float inner, bool print, int order)
    {
        // The value's box is always 116px wide and pinned to the right edge, so the values line up
        // in a column whatever the label's length.
        var row = Ui.Place(Ui.Empty(card, "Row"), 0, y, inner + Gap * 2, 28);
        var said = $"{line.Xp:+0;-0;0} XP";
        TMP_Text label = Ui.Place(Ui.Label(row, line.Label, 18, Ui.Ink, TextAlignmentOptions.TopLeft, false, true), Gap, 0, inner - 120, 26);
        label.overflowMode = TextOverflowModes.Ellipsis;
        TMP_Text value = Ui.Place(Ui.Label(row, said, 18, line.Xp >= 0 ? Ui.Main : Ui.Warn,
            TextAlignmentOptions.TopRight), Gap + inner - 116, 0, 116, 26);
        // The leader runs from 8px after the label's measured end to 8px before the value's. With
        // a 290px width, a 100px label and a 60px value, it starts at Gap+108 and stops at
        // Gap+222, 114px long. A gap of 8px or less draws no leader.
        var labelEnd = Gap + Mathf.Min(inner - 120, label.GetPreferredValues(line.Label).x) + 8;
        var valueStart = Gap + inner - value.GetPreferredValues(said).x - 8;
        // The dot leader fills whatever is left between the two.
        if (valueStart - labelEnd > 8)
            Leader(row, labelEnd, 17, valueStart - labelEnd, Ui.InkFaint);
        PrintIn(row, print, order);
        y += 32;
    }

    /// <summary>A run of uniform dots, tiled rather than stretched.</summary>
    private static void Leader(Transform parent, float x, float y, float width, Color color)
    {
        var dots = Ui.Place(Ui.Empty(parent, "Leader").gameObject.AddComponent<RawImage>(),
            x, y, width, 2);
        dots.texture = DradeBex.UiKit.DotLeader();
        dots.color = color;
        dots.raycastTarget = false;
        // The UV width is one tile per 8px of run, so a 120px leader repeats the texture 15 times.
        dots.uvRect = new Rect(0, 0, width / 8f, 1);
    }

    /// <summary>The torn edge at an end of the receipt, tiled across the width in
    /// the colour the paper is drawn in.</summary>
    private static void Perforation(float x, float y, float width)
    {
        var edge = Ui.Place(Ui.Empty(_body, "Torn edge").gameObject.AddComponent<RawImage>(),
            x, y, width, 4);
        edge.texture = DradeBex.UiKit.Perforation();
        edge.color = Ui.Surface;
        edge.raycastTarget = false;
        // One tile per 12px of width, as with the leader.
        edge.uvRect = new Rect(0, 0, width / 12f, 1);
    }

    private static void PrintIn(RectTransform row, bool print, int order)
    {
        if (!print)
            return;
        // A CanvasGroup hides the whole row, children included, until its turn comes.
        var fade = row.gameObject.AddComponent<CanvasGroup>();
        fade.alpha = 0;
        Fx.Run(fade, 0.06f * order + 0.01f, null, Ease.Linear, 0f, new Action(() =>
        {
            // The row can be destroyed before its delay runs out, for example by a rebuild; the
            // check stops the callback from touching it. Order 0 appears after 0.01s and order 10
            // after 0.61s, each with a key click.
            if (fade == null)
                return;
            fade.alpha = 1;
            Sfx.Play(Cue.Key, .25f, 1f);
        }));
    }
}
