/*
 * Builds the ship-log, termination-notice and day-report views of the career screen, and the
 * XP-rate preview shown for a perk. Each builder fills `_body` from static state (`_tab`,
 * `_reportsView`, `_showNotice`, `_logMine`) and reads data from `ShipLog`, `Records` and
 * `Client`. Button handlers change that state, set `_tabChanged` and call `Refresh`, so the view
 * is rebuilt rather than edited in place. Animation is decided per build: `_logTyped`,
 * `_noticePrinted` and `_seenReport` mark what has already been shown, so only newer lines, a new
 * notice or unseen reports print in, and nothing animates when `Fx.Mode` is Off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using GameNetcodeStuff;
using Object = UnityEngine.Object;
using DradeBex;

namespace BrariDex
{
    internal static partial class CareerScreen
    {
        /// <summary>
        /// Multiplies three factors: the latest speed setting as a fraction of 100, the global XP
        /// factor, and the perk multiplier for this record among the current players. With Speed
        /// 150 and the other two factors at 1, the rate is 1.5.
        /// </summary>
        private static float Rate(PlayerRecord record)
        {
            return Client.Latest.Speed / 100f
                * RpgApi.XpFactor()
                * Perks.Xp(record, Client.Latest.Players);
        }

        /// <summary>
        /// Turns a multiplier into a signed change from 1. A rate of 1.25 gives "+25%", 0.9 gives
        /// "-10%", and exactly 1 gives "+0%".
        /// </summary>
        private static string Percent(float rate)
        {
            int whole = Mathf.RoundToInt((rate - 1f) * 100f);
            return whole < 0 ? whole + "%" : "+" + whole + "%";
        }

        private static string RatePreview(PlayerRecord me, string perk)
        {
            // Returns null when there is no record, no perk, or the perk is already owned, because
            // then there is nothing to preview.
            if (me == null || string.IsNullOrEmpty(perk) || me.Perks.Contains(perk)) return null;

            // The JsonUtility round trip produces a separate record, so adding the perk below does
            // not alter the player's real record.
            PlayerRecord after = JsonUtility.FromJson<PlayerRecord>(JsonUtility.ToJson(me));
            after.Perks.Add(perk);
            float was = Rate(me), now = Rate(after);
            if (Mathf.Abs(now - was) < 0.005f) return null;   // shown XP is rounded: no visible change

            return "XP RATE " + Percent(was) + " " + UiKit.Glyph('→') + " " + Percent(now);
        }

        private static void Opened()
        {
            _nameTyped = false;
            _perkAside = false;
            ClearTests();

            // A pending debrief opens on TODAY.
            if (_debriefPending)
            {
                _tab = Tab.Today;
                // Both the tab and its sub-view are set so the reports area lands on today's page
                // as well.
                _reportsView = View.Today;
            }
        }

        // ---- Ship log ----

        private static void BuildLog(PlayerRecord me)
        {
            float w = _body.rect.width, h = _body.rect.height;

            if (ShipLog.LastId < _logTyped) _logTyped = 0;   // the log was trimmed: retype it all
            // Chips are laid out left to right. Each FilterChip call returns the x where the next
            // chip starts.
            float fx = 0;
            fx = FilterChip("ALL",  !_logMine, fx, delegate { _logMine = false; });
            fx = FilterChip("MINE",  _logMine, fx, delegate { _logMine = true;  });
            // The notice chip appears only while a notice exists and sits 16 px further out. Its
            // returned x is ignored because nothing follows it.
            if (Records.Notice != null)
                FilterChip("TERMINATION NOTICE", false, fx + 16, delegate { _showNotice = true; });

            // ALL keeps every entry, while MINE keeps only the entries whose `Who` matches the
            // player's id.
            List<LogEntry> lines = ShipLog.Lines.Where(entry => !_logMine || entry.Who == me.Id).ToList();
            // A right-aligned count such as "1 LINE" or "12 LINES".
            Ui.Place(Ui.Label(_body, lines.Count + " LINE" + (lines.Count == 1 ? "" : "S"), 13, Ui.InkFaint,
                TextAlignmentOptions.Right, false, false), w - 300, 8, 300, 18).characterSpacing = 3;

            Image printout = Ui.Place(Ui.Panel(_body, "Printout", Ui.Surface), 0, 40, w, h - 40);
            Ui.Frame(printout.transform, Ui.Line, 1);

            // Two empty cases: an empty log explains what the log will hold, while a log emptied
            // only by the MINE filter says so instead.
            if (lines.Count == 0)
            {
                string none = ShipLog.Lines.Count == 0
                    ? "The ship's computer writes the run down as it happens: landings, deaths, rescues, awards."
                    : "Nothing about you in the log yet.";
                Ui.Place(Ui.Label(printout.transform, none, 18, Ui.InkSoft, TextAlignmentOptions.Center, true, true),
                    40, 120, w - 80, 60);
                return;
            }

            ScrollRect scroll;
            // The content height is one LogLine per entry plus 6 px. Scroller raises this to at
            // least the viewport height.
            RectTransform lines_ = Scroller(printout.transform, 18, TileGap, w - 36, h - SettingRow,
                lines.Count * LogLine + 6, out scroll);
            string dot = UiKit.Glyph('·');
            List<TextMeshProUGUI> fresh = new List<TextMeshProUGUI>();
            int chars = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                LogEntry entry = lines[i];
                string at = string.IsNullOrEmpty(entry.Moon) ? "" : " " + dot + " " + entry.Moon;
                string quarter = string.IsNullOrEmpty(entry.Clock) ? "" : " " + dot + " " + entry.Clock;
                // A line reads "D<day> · <clock> · <moon> · <text>". Clock and moon are each
                // dropped, with their separator, when empty.
                string text = "D" + entry.Day + quarter + at + " " + dot + " " + entry.Text;
                TextMeshProUGUI line = Ui.Place(Ui.Label(lines_,
                    text, 17, LogColor(entry), TextAlignmentOptions.Left, false, false), 0, i * LogLine + 4,
                    w - 60, LogLine);
                line.overflowMode = TextOverflowModes.Ellipsis;
                // Only entries with an id above `_logTyped` are typed in, and `chars` totals their
                // text length to set the typing speed.
                if (entry.Id > _logTyped && Fx.Mode != FxMode.Off) { fresh.Add(line); chars += text.Length; }
            }
            // Marks everything up to the newest id as typed, so the next rebuild shows these lines
            // still. After the trimmed-log reset to 0, this moves the marker back up to `LastId`.
            _logTyped = Math.Max(_logTyped, ShipLog.LastId);
            // Layout is forced first so that the scroll position set next applies to the built
            // content.
            Canvas.ForceUpdateCanvases();
            scroll.verticalNormalizedPosition = 0;   // the computer types the newest lines last
            // Each line's delay grows by its length over `typeFor`, so the delays add up to chars
            // / typeFor. That is 2 once chars reaches 80. For example, 300 chars gives a speed of
            // 150 and 50 chars gives the floor of 40, which comes to 1.25.
            float typeFor = Mathf.Max(40, chars / 2f);
            float t = 0;
            foreach (TextMeshProUGUI line in fresh)
            {
                // Each line starts at `t`, the sum of the earlier fresh lines' shares, so lines
                // type one after another in log order.
                Fx.Type(line, typeFor, t, 4, null, RefuseAfter);
                t += line.text.Length / typeFor;
            }
        }

        private static Color LogColor(LogEntry entry)
        {
            // Unknown kinds fall through to the soft ink colour.
            switch (entry.Kind)
            {
                case "death": return Ui.Warn;
                case "award": return Hud.Gold;
                case "quota": return Ui.Main;
                case "day": return Ui.Ink;
                default: return Ui.InkSoft;
            }
        }

        /// <summary>
        /// Sizes the chip to its measured label width plus 30 px of padding and returns x + width +
        /// 8 for the next chip. The click runs `choose` before `Refresh` so the rebuild sees the
        /// new filter.
        /// </summary>
        private static float FilterChip(string label, bool on, float x, Action choose)
        {
            HoverTile chip = Ui.MenuButton(_body, label, 14,
                delegate { choose(); Sfx.Play(Cue.Press); _tabChanged = true; Refresh(); }, false, true);
            Highlight(chip, on);
            TextMeshProUGUI text = chip.GetComponentInChildren<TextMeshProUGUI>();
            text.characterSpacing = 3;
            float w = text.GetPreferredValues(label).x + 30;
            Ui.Place(chip.Fill, x, 0, w, 28);
            chip.Init();
            return x + w + 8;
        }

        /// <summary>
        /// Builds a masked vertical scroller and returns its content rect for children. Content is
        /// anchored to the top with a top pivot, so rows placed at growing y run downward and the
        /// height never drops below the viewport.
        /// </summary>
        private static RectTransform Scroller(Transform parent, float x, float y, float width, float height,
            float contentHeight, out ScrollRect scroll)
        {
            RectTransform viewport = Ui.Place(Ui.Empty(parent, "Viewport"), x, y, width, height);
            viewport.gameObject.AddComponent<RectMask2D>();
            // A fully transparent Image gives the viewport something to receive pointer events
            // over its whole area.
            Image mask = viewport.gameObject.AddComponent<Image>();
            mask.color = Color.clear;

            RectTransform content = Ui.Empty(viewport, "Content");
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0, 1);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0, Mathf.Max(height, contentHeight));

            scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = 0;   // the drain owns the wheel

            // Wheel input goes through WheelScroll on the content, since the ScrollRect's own
            // sensitivity is 0.
            viewport.gameObject.AddComponent<WheelScroll>().Content = content;
            return content;
        }

        // ---- The termination notice: your final record, printed at the top of the log ----

        internal static void NoticeCame()
        {
            _noticePrinted = null;   // it's on its way: play out when it lands
            // Sets the same flag the TERMINATION NOTICE chip sets.
            _showNotice = true;
        }

        internal static void NoticeOld()
        {
            _showNotice = false;
        }

        // The screen is open on the notice, where the way out is.
        internal static bool OnNotice =>
            _open && Records.Notice != null && _tab == Tab.Today && _reportsView == View.Log;

        internal static void OpenNotice()
        {
            // Without a notice there is nothing to open, so the current view is left alone.
            if (Records.Notice == null) return;
            _showNotice = true;
            _tab = Tab.Today;
            _reportsView = View.Log;
            // When the screen is closed it is opened on the notice. If it stays closed nothing
            // more happens, and if opening already landed on the log view no rebuild is needed.
            if (!_open)
            {
                Open();
                if (!_open) return;
                if (_tab == Tab.Today && _reportsView == View.Log) return;
            }
            // Otherwise the tab and view are set again, any picking or borrowing mode is cleared,
            // and the screen is rebuilt.
            _tab = Tab.Today;
            _reportsView = View.Log;
            _picking = _borrowing = false;
            _tabChanged = true;
            Rebuild();
        }

        private static void BuildNotice(PlayerRecord me)
        {
            Notice notice = Records.Notice;
            float w = _body.rect.width, h = _body.rect.height;
            // The notice prints in only the first time this notice object is built with effects
            // on. Storing it right away makes later rebuilds show it still.
            bool fresh = !ReferenceEquals(_noticePrinted, notice) && Fx.Mode != FxMode.Off;
            _noticePrinted = notice;
            string dot = UiKit.Glyph('·');

            // ---- The notice itself: a page on the left ----

            float notice_w = Mathf.Min(760, w * 0.5f);
            // The page takes min(760, half the width), and the right column starts 40 px past it.
            // At w = 1400 the page is 700, log_x is 740 and log_w is 660.
            float log_x = notice_w + 40;
            float log_w = w - notice_w - 40;
            Transform sheet = Ui.Place(Ui.Panel(_body, "Notice", Ui.Surface), 0, 0, notice_w, h).transform;
            Perforation(0, h - 4, notice_w);
            float inner = notice_w - 48;
            float y = 18;
            // Counts the printed items in order. Each PrintIn takes the next index, and the
            // stamps' timing uses the final count.
            int order = 0;
            Ui.Place(Ui.Label(sheet, "TERMINATION NOTICE", 24, Ui.Warn, TextAlignmentOptions.Left, false, false),
                24, y, inner, 30).characterSpacing = 4;
            Ui.Place(Ui.Label(sheet, "THE COMPANY " + dot + " PERSONNEL DEPARTMENT" + (notice.Test ? " " + dot + " TEST" : ""),
                12, Ui.InkFaint, TextAlignmentOptions.Left, false, false), 24, y + 32, inner, 16).characterSpacing = 3;
            Leader(sheet, 24, y + 54, inner, Ui.Line);
            y += 66;

            // Veteran shows "+1 START POINT" or "+3 START POINTS", or "FROM LEVEL 5" when zero. An
            // exit grade that is empty or "-" reads NOT RATED.
            List<(string, string)> rows = new List<(string, string)>
            {
                ("EMPLOYEE", (notice.Name ?? "").ToUpperInvariant()),
                ("FINAL TITLE", (notice.Title ?? "").ToUpperInvariant()),
                ("DAYS ON THE JOB", notice.Days.ToString()),
                ("QUOTAS MET", notice.Quotas.ToString()),
                ("LEVEL REACHED", notice.Level.ToString()),
                ("VETERAN BONUS", notice.Veteran > 0
                    ? "+" + notice.Veteran + " START POINT" + (notice.Veteran == 1 ? "" : "S") : "FROM LEVEL 5"),
                ("SCRAP VALUE", "$" + notice.Scrap.ToString("N0")),
                ("DEATHS", notice.Deaths.ToString()),
                ("BEST GRADE", string.IsNullOrEmpty(notice.BestGrade) ? "-" : notice.BestGrade),
                ("EMPLOYEE OF THE DAY", notice.Eotd.ToString()),
                ("COMMENDATIONS", notice.Commends.ToString()),
                ("EXIT INTERVIEW", string.IsNullOrEmpty(notice.ExitGrade) || notice.ExitGrade == "-"
                    ? "NOT RATED" : notice.ExitGrade),
            };
            // Splits the height left after the header and 70 px for the sign-off evenly over the
            // 13 rows, clamped to 20..28. At h = 700 and y = 84, 546/13 = 42 becomes 28, and at h
            // = 400 it becomes 20.
            float rowH = Mathf.Clamp((h - y - 70) / rows.Count, 20, 28);
            // The sign-off's beat comes after the rows'.
            foreach ((string title, string value) in rows)
            {
                NoticeRow(sheet, title, value, y, inner, rowH, fresh, order++);
                y += rowH;
            }
            // The sign-off sits in its own row container so that PrintIn brings it in as one item.
            RectTransform signoffRow = Ui.Place(Ui.Empty(sheet, "Row"), 0, y + 8, notice_w, 24);
            Ui.Place(Ui.Label(signoffRow, "Your replacement starts tomorrow. It's you.", 17, Ui.Ink,
                TextAlignmentOptions.Left, false, true), 24, 0, inner, 24);
            PrintIn(signoffRow, fresh, order++);

            // ---- Highlights ----

            float sy = 0;
            Ui.Place(Ui.Label(_body, "HIGHLIGHTS", 14, Ui.Main, TextAlignmentOptions.Left, false, false),
                log_x, sy, log_w, 20).characterSpacing = 4;
            sy += LogLine;
            List<string> moments = notice.Highlights != null && notice.Highlights.Count > 0
                ? notice.Highlights
                : new List<string> { "Nothing on file. The Company noticed." };
            foreach (string moment in moments.Take(3))
            {
                RectTransform mark = Ui.Place(Ui.Empty(_body, "Highlight"), log_x, sy, log_w, 40);
                Ui.Place(Ui.Label(mark, moment, 16, Ui.InkSoft,
                    TextAlignmentOptions.Left, true, true), 0, 0, log_w, 40)
                    .overflowMode = TextOverflowModes.Ellipsis;
                PrintIn(mark, fresh, order++);
                sy += 42;
            }

            // ---- The decision ----

            sy += 8;
            // With 20 printed items the first stamp lands at 1.2 s plus RefuseAfter.
            float sealAt = 0.06f * order + RefuseAfter;   // after the last line prints
            // Every 4 tenure adds one level, capped at 5. Tenure 9 gives 2 and the suffix "TENURE
            // " + Records.Roman(2), while tenure 3 gives 0 and plain "REHIRED".
            int given = Mathf.Clamp(notice.Tenure / 4, 0, 5);
            string rehire = "REHIRED" + (given > 0 ? " " + dot + " TENURE " + Records.Roman(given) : "");
            // TERMINATED lands left of centre, and REHIRED lands lower and to the right, HoldTime
            // later, each with its own sound.
            NoticeStamp("TERMINATED", Ui.Warn, log_x + log_w * 0.5f - 40, sy + 34, 30, fresh, sealAt,
                Cue.LevelDown);
            NoticeStamp(rehire, Ui.Main, log_x + log_w * 0.5f + 20, sy + 70, 24, fresh, sealAt + HoldTime, Cue.LevelUp);
            // The note is shown only for runs that were not counted and met fewer than two quotas.
            if (!notice.Counted && notice.Quotas < 2)
                Ui.Place(Ui.Label(_body, "Runs with fewer than two quotas met don't count toward tenure.",
                    13, Ui.InkFaint, TextAlignmentOptions.Left, false, true), log_x, sy + 104, log_w, 18);

            // ---- The evidence: the photographs ----

            sy += 128;
            // A null photo list is treated as empty.
            List<PhotoFile> kept = Records.NoticePhotos ?? new List<PhotoFile>();
            // The contact sheet is drawn only when at least 120 px remain below the stamps.
            if (kept.Count > 0 && sy < h - 120)
            {
                Ui.Place(Ui.Label(_body, "CONTACT SHEET", 14, Ui.Main, TextAlignmentOptions.Left, false, false),
                    log_x, sy, log_w, 20).characterSpacing = 4;
                sy += LogLine;
                // Only the newest ones that fit.
                float cellW = 150, cellH = 90;
                // Columns and rows that fit in the space left. With log_w 660, (668)/158 gives 4
                // columns. When there are more photos than cells, the leading ones are skipped: 10
                // photos in a 4×2 grid drop the first 2.
                int per = Mathf.Max(1, Mathf.FloorToInt((log_w + 8) / (cellW + 8)));
                int deep = Mathf.Max(1, Mathf.FloorToInt((h - 56 - sy) / (cellH + 8)));
                List<PhotoFile> shown = kept.Skip(Math.Max(0, kept.Count - per * deep)).ToList();
                for (int i = 0; i < shown.Count; i++)
                {
                    // Cell i goes to column i % per and row i / per, with 8 px gaps.
                    RectTransform frame = PhotoFrame(_body, shown[i], log_x + (i % per) * (cellW + 8),
                        sy + (i / per) * (cellH + 8), cellW, cellH, false);
                    PrintIn(frame, fresh, order++);
                }
            }

            // CONTINUE leaves the notice for the Tree tab and resets the reports sub-view.
            HoverTile go = Ui.MenuButton(_body, "CONTINUE >", 18, delegate
            {
                _showNotice = false;
                _tab = Tab.Tree;
                _reportsView = View.Today;
                _tabChanged = true;
                Sfx.Play(Cue.Press);
                Refresh();
            }, true, true);
            Ui.Place(go.Fill, w - 220, h - 48, 220, 44);
            go.Init();

            // SHIP LOG clears only the notice flag, so the rebuild shows the log on the same tab.
            HoverTile log = Ui.MenuButton(_body, "SHIP LOG", 16, delegate
            {
                _showNotice = false;
                _tabChanged = true;
                Sfx.Play(Cue.Press);
                Refresh();
            }, false, true);
            Ui.Place(log.Fill, w - 380, h - 48, 150, 44);
            log.Init();
        }

        /// <summary>
        /// Places the label left and the value right-aligned in the right 55% of the row. A leader
        /// then runs from the end of the label text to the start of the value text, and is dropped
        /// when that gap is 8 px or less.
        /// </summary>
        private static void NoticeRow(Transform sheet, string label, string value, float y, float inner,
            float height, bool print, int order)
        {
            RectTransform row = Ui.Place(Ui.Empty(sheet, "Row"), 0, y, inner + 48, height);
            TextMeshProUGUI name = Ui.Place(Ui.Label(row, label, 16, Ui.InkSoft,
                TextAlignmentOptions.Left, false, false), 24, 0, inner * 0.55f, height);
            TextMeshProUGUI amount = Ui.Place(Ui.Label(row, value, 17, Ui.Main,
                TextAlignmentOptions.Right, false, false), 24 + inner * 0.45f, 0, inner * 0.55f, height);
            amount.overflowMode = TextOverflowModes.Ellipsis;
            float from = 24 + name.GetPreferredValues(label).x + 8;
            // The value's measured width is capped at its column width because longer values are
            // cut with an ellipsis.
            float to = 24 + inner - Mathf.Min(inner * 0.55f, amount.GetPreferredValues(value).x) - 8;
            if (to - from > 8) Leader(row, from, height * 0.55f, to - from, Ui.InkFaint);
            PrintIn(row, print, order);
        }

        // One stamp: a framed word. The press sounds when it lands.
        private static void NoticeStamp(string word, Color color, float x, float y, float size,
            bool print, float delay, Cue sound)
        {
            // A top-left anchor with a centre pivot makes (x, y) the stamp's centre. The y is
            // negated because anchored positions grow upward.
            RectTransform holder = Ui.Empty(_body, "Stamp");
            holder.anchorMin = new Vector2(0, 1);
            holder.anchorMax = new Vector2(0, 1);
            holder.pivot = new Vector2(0.5f, 0.5f);
            holder.anchoredPosition = new Vector2(x, -y);
            TextMeshProUGUI text = Ui.Label(holder, word, size, color, TextAlignmentOptions.Center, false, false);
            text.fontStyle = FontStyles.Bold;
            text.characterSpacing = 4;
            Vector2 ink = text.GetPreferredValues(word);
            holder.sizeDelta = new Vector2(ink.x + size * 0.9f, ink.y + size * FlashTime);
            Ui.Stretch(text.rectTransform);
            Ui.Frame(holder, color, 2);
            // Without printing, the stamp is simply left in place, visible.
            if (!print) return;

            CanvasGroup group = holder.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0;
            // After the delay, over 0.1 s the stamp shrinks from 1.25× to 1× and becomes visible
            // as soon as t passes 0. The completion sets full opacity in case the last step was
            // missed.
            Fx.Run(holder, 0.1f, delegate(float t)
            {
                // The holder may already have been destroyed by a rebuild before the tween runs.
                if (holder == null) return;
                group.alpha = t > 0 ? 1 : 0;
                float s = Mathf.Lerp(1.25f, 1, t);
                holder.localScale = new Vector3(s, s, 1);
            }, Ease.OutCubic, delay, delegate { if (group != null) group.alpha = 1; });
            // A near-zero-length run serves as a timer to play the sound exactly at the landing
            // delay.
            Fx.Run(holder, 0.01f, null, Ease.Linear, delay, delegate { Sfx.Play(sound, 0.8f); });
        }

        // One photograph in its mounting, with an optional caption below it.

        private static RectTransform PhotoFrame(Transform parent, PhotoFile photo, float x, float y,
            float width, float height, bool caption)
        {
            string dot = UiKit.Glyph('·');
            // With a caption the stamp reads "D<day> · <clock> · <moon>", leaving out empty parts.
            // Without one, both the stamp and the reason are null.
            string stamp = caption
                ? "D" + photo.Day + (photo.Clock != "" ? " " + dot + " " + photo.Clock : "")
                    + (photo.Moon != "" ? " " + dot + " " + photo.Moon : "")
                : null;
            return PhotoFrame(parent, Photo.Load(photo), x, y, width, height, stamp, caption ? photo.Why : null);
        }

        private static RectTransform PhotoFrame(Transform parent, Texture2D texture, float x, float y,
            float width, float height, string caption, string why)
        {
            RectTransform frame = Ui.Place(Ui.Panel(parent, "Photo", Ui.Shade(0.1f)), x, y, width, height).rectTransform;
            RawImage photo = Ui.Empty(frame, "Picture").gameObject.AddComponent<RawImage>();
            Ui.Stretch(photo.rectTransform);
            photo.rectTransform.offsetMin = new Vector2(3, 3);   // inside the frame
            photo.rectTransform.offsetMax = new Vector2(-3, -3);
            photo.raycastTarget = false;
            photo.texture = texture;
            photo.color = Color.Lerp(Color.white, Ui.Main, 0.7f);   // the phosphor stock
            // With no texture, the picture is hidden and NO SIGNAL is shown instead.
            photo.enabled = photo.texture != null;
            RawImage scan = Ui.Empty(frame, "Scanlines").gameObject.AddComponent<RawImage>();
            Ui.Stretch(scan.rectTransform);
            scan.texture = Ui.ScanlineTexture();
            scan.raycastTarget = false;
            // The scanline texture repeats height/3 times vertically, so a 90 px frame gets 30
            // repeats.
            scan.uvRect = new Rect(0, 0, 1, height / 3f);
            Ui.Frame(frame, Ui.Line, 1);
            if (photo.texture == null)
                Ui.Stretch(Ui.Label(frame, "NO SIGNAL", 13, Ui.InkFaint, TextAlignmentOptions.Center, false, false).rectTransform);
            if (caption != null)
            {
                Ui.Place(Ui.Label(parent, caption, 13, Ui.InkSoft, TextAlignmentOptions.Left, false, false),
                    x, y + height + 4, width, 18).overflowMode = TextOverflowModes.Ellipsis;
                if (!string.IsNullOrEmpty(why))
                    Ui.Place(Ui.Label(parent, why, 12, why == "SOLE SURVIVOR" ? Hud.Gold : Ui.Warn,
                        TextAlignmentOptions.Left, false, false), x, y + height + 22, width, 16)
                        .overflowMode = TextOverflowModes.Ellipsis;
            }
            return frame;
        }

        // ---- Reports ----

        private static void BuildReports(PlayerRecord me)
        {
            float w = _body.rect.width, h = _body.rect.height;
            if (Client.Reports.Count == 0)
            {
                Ui.Place(Ui.Label(_body, "No reports yet. XP comes at the end of each day, and when a quota is met.",
                    20, Ui.InkSoft, TextAlignmentOptions.Center, false, true), 0, 120, w, 40);
                return;
            }

            // The days not yet seen print in.
            int fresh = 0;
            // Counts how many of the first three reports come before `_seenReport`. Those are
            // unseen and print in. If `_seenReport` is not among them, all three print.
            foreach (DayReport seen in Client.Reports.Take(3))
            {
                if (ReferenceEquals(seen, _seenReport)) break;
                fresh++;
            }
            // Three columns with two 16 px gaps. At w = 1000 each column is about 322.7 px wide.
            float cw = (w - 32) / 3;
            int column = 0;
            foreach (DayReport report in Client.Reports.Take(3))
            {
                Receipt(report, me, column * (cw + 16), cw, h, column < fresh && Fx.Mode != FxMode.Off);
                column++;
            }
        }
    }
}
