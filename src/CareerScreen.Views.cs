/*
 * Builds the body of a career screen for the chosen tab and view, drawing into the shared _body
 * container. The view builders take a ref flag that they set to true once they have drawn. When a
 * view does not set it, the BuildReportsTab, BuildClipsTab and BuildCareerTab dispatchers add that
 * view to Missing and fall back to another view or an empty message. Views then draws the switch
 * buttons and skips anything listed in Missing. ViewReview also records segments, labels and
 * timings in static fields so ApplyReview can replay the review against elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex;

internal static partial class CareerScreen
{
    /// <summary>
    /// Draws one player's review for a single day report and records everything the timed playback
    /// needs. It sets built before any early return, so even the empty and unrated pages count as
    /// built.
    /// </summary>
    private static void ViewReview(PlayerRecord me, ref bool built)
    {
        built = true;
        // Per-build state from an earlier review is cleared first, so nothing collected below
        // points at objects from a previous page.
        ReviewFill.Clear();
        for (int i = 0; i < ReviewNumbers.Length; i++) ReviewNumbers[i] = null;
        _reviewWriteUps = null;
        ReviewRowOf.Clear();
        ReviewCrewBoxes.Clear();
        _reviewGrade = null;
        _reviewFeedback = null;
        // A report already chosen in _reviewReport wins; otherwise the latest one is used.
        DayReport day = _reviewReport ?? LatestReview();
        if (day == null) { EmptyView("No review yet. Every quota met ends with a performance review of the days you worked."); return; }
        float width = _body.rect.width;
        float h = _body.rect.height;
        // Find yields null when this player has no entry in the report, which the unrated branch
        // below handles.
        Review mine = day.Reviews.Find(r => r.Id == me.Id);

        Ui.Place(Ui.Label(_body, "QUARTERLY PERFORMANCE REVIEW", 24f, Ui.Main, TextAlignmentOptions.TopLeft), 0f, 0f, width, 30f).characterSpacing = 3f;
        Ui.Place(Ui.Label(_body, (me.Name ?? "").ToUpperInvariant() + "  " + UiKit.Glyph('·') + "  THE COMPANY  " + UiKit.Glyph('·') + "  PERSONNEL DEPARTMENT", 13f, Ui.InkFaint, TextAlignmentOptions.TopLeft), 0f, 34f, width, 18f).characterSpacing = 3f;

        // A missing review and the grade "-" both mean unrated: no bars or grade are drawn, the
        // end time is zero, and ApplyReview(float.MaxValue) shows the finished state at once.
        if (mine == null || mine.Grade == "-")
        {
            Ui.Place(Ui.Label(_body, "NOT RATED", 40f, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0f, 90f, width, 50f).characterSpacing = 4f;
            Ui.Place(Ui.Label(_body, "No days worked this quota, so there's nothing to grade.", 18f, Ui.InkSoft, TextAlignmentOptions.TopLeft, wrap: true), 0f, 146f, width, 26f);
            _reviewEnd = 0f;
            ReviewCrewStrip(day, h);
            ApplyReview(float.MaxValue, false);
            return;
        }

        // The labels, the scores and ReviewMax are parallel arrays indexed by row, so all three
        // must stay in the same order.
        string[] stat = { "SCRAP", "SURVIVAL", "TEAMWORK", "HAZARD" };
        int[] score = { mine.Scrap, mine.Survival, mine.Teamwork, mine.Hazard };
        for (int r = 0; r < 4; r++)
        {
            // Rows sit 70 apart from 74, at 74, 144, 214 and 284, which is why the write-ups block
            // starts at 354.
            float y = 74f + r * 70f;
            Ui.Place(Ui.Label(_body, stat[r], 18f, Ui.Ink, TextAlignmentOptions.TopLeft), 0f, y + 4f, 140f, 24f).characterSpacing = 2f;
            // The score's share of ReviewMax for its row is scaled by 10, rounded, and
            // clamped into the 0 to 10 segments drawn per row.
            int lit = Mathf.Clamp(Mathf.RoundToInt(10f * score[r] / ReviewMax[r]), 0, 10);
            // A positive score that rounds to zero, such as 1 out of a large maximum, still lights
            // one segment.
            if (score[r] > 0) lit = Mathf.Max(1, lit);                  // earning *something* reads as something
            // The lit count and raw score are kept per row for code outside this method.
            ReviewRowSegments[r] = lit; ReviewRowScore[r] = score[r];
            for (int s = 0; s < 10; s++)
            {
                // every segment is a frame and the ones you earn fill with colour as the sweep passes them
                var seg = Ui.Place(Ui.Panel(_body, "Segment", Ui.Shade(0.12f)), 150f + s * 36f, y, 30f, 28f);
                // Only earned segments are queued, in row order, and ReviewRowOf stays parallel,
                // so ReviewFill[i] belongs to row ReviewRowOf[i].
                if (s < lit) { ReviewFill.Add(seg); ReviewRowOf.Add(r); }
            }
            // The number label starts blank and is kept in ReviewNumbers so its text can be set
            // later.
            ReviewNumbers[r] = Ui.Place(Ui.Label(_body, "", 20f, Ui.Main, TextAlignmentOptions.TopRight), 510f, y + 2f, 110f, 26f);
        }

        // a disciplinary hearing is not a rounding error on your score
        float writeUpsY = 354f;
        // The write-ups live in one container with a CanvasGroup, so the whole block can be shown
        // or hidden as a unit even when it is empty.
        RectTransform writeUps = Ui.Place(Ui.Empty(_body, "Write-ups"), 0f, writeUpsY, 620f, 50f);
        _reviewWriteUps = writeUps.gameObject.AddComponent<CanvasGroup>();
        if (mine.WriteUps > 0)
        {
            Ui.Place(Ui.Label(writeUps, $"WRITE-UPS {UiKit.Glyph('·')} {mine.WriteUps}", 18f, Ui.Warn, TextAlignmentOptions.TopLeft), 0f, 4f, 300f, 24f).characterSpacing = 2f;
            // Each write-up is shown as five points off; two write-ups read "-10".
            Ui.Place(Ui.Label(writeUps, $"-{5 * mine.WriteUps}", 20f, Ui.Warn, TextAlignmentOptions.TopRight), 510f, 2f, 110f, 26f);
            // Three or more write-ups add the cap notice; the grade shown still comes only from
            // mine.Grade.
            if (mine.WriteUps >= 3)
                Ui.Place(Ui.Label(writeUps, "DISCIPLINARY HEARING  " + UiKit.Glyph('·') + "  GRADE CAPPED AT C", 13f, Ui.Warn, TextAlignmentOptions.TopLeft), 0f, 30f, 620f, 18f).characterSpacing = 2f;
        }

        float gx = 690f;
        _reviewLetter = mine.Grade;
        Color gradeColour = GradeColor(mine.Grade);
        // The grade box gets a centred pivot and is then shifted, and _reviewGradeHome records the
        // resting position after that shift.
        _reviewGrade = Ui.Place(Ui.Empty(_body, "Grade"), gx, 74f, GradeBox, GradeBox);
        _reviewGrade.pivot = new Vector2(0.5f, 0.5f);
        _reviewGrade.anchoredPosition += new Vector2(90f, -90f);
        _reviewGradeHome = _reviewGrade.anchoredPosition;
        _reviewGradeGroup = _reviewGrade.gameObject.AddComponent<CanvasGroup>();
        Ui.Stretch(Ui.Panel(_reviewGrade, "Back", Ui.Window).rectTransform);
        Ui.Frame(_reviewGrade, gradeColour, 3f);
        Ui.Stretch(Ui.Label(_reviewGrade, mine.Grade, 132f, gradeColour, TextAlignmentOptions.Center).rectTransform);
        // The flash overlay covers the whole grade box and starts disabled.
        _reviewFlash = Ui.Panel(_reviewGrade, "Flash", Ui.Main);
        Ui.Stretch(_reviewFlash.rectTransform);
        _reviewFlash.enabled = false;
        Ui.Place(Ui.Label(_body, $"SCORE {mine.Score} / 100", 15f, Ui.InkSoft, TextAlignmentOptions.Center), gx - 20f, 266f, 220f, 20f).characterSpacing = 2f;

        // A completed PIP line takes precedence, so a player who finished a PIP sees that rather
        // than a new one even on an F.
        bool pipDone = day.Lines.Exists(l => l.Id == me.Id && l.Label == "PIP completed");
        string pip = pipDone ? "PIP COMPLETED" : mine.Grade == "F" ? "PLACED ON A PIP" : "";
        if (pip != "") Ui.Place(Ui.Label(_body, pip, 15f, pipDone ? Ui.Main : Ui.Warn, TextAlignmentOptions.Center), gx - 40f, 290f, 260f, 20f).characterSpacing = 2f;
        // Only this player's bonus lines count, whether labelled from "Review grade" or "PIP
        // completed"; lines worth 50 and 25 show "+75 XP", and a sum of zero shows nothing.
        int bonus = day.Lines.Where(l => l.Id == me.Id && l.Bonus && (l.Label.StartsWith("Review grade") || l.Label == "PIP completed")).Sum(l => l.Xp);
        if (bonus > 0) Ui.Place(Ui.Label(_body, $"+{bonus} XP", 17f, Ui.Main, TextAlignmentOptions.Center), gx - 20f, 314f, 220f, 22f);

        // The feedback column starts 70 to the right of the grade box and runs to the right edge
        // of the body.
        float fx = gx + GradeBox + 70f;
        Ui.Place(Ui.Label(_body, "COMPANY FEEDBACK", 14f, Ui.InkSoft, TextAlignmentOptions.TopLeft), fx, 74f, width - fx, 18f).characterSpacing = 3f;
        Ui.Place(Ui.Panel(_body, "Line", Ui.Accent(0.25f)), fx, 98f, width - fx, 1f);
        // Each feedback id becomes a "> " line, separated by a blank line; null feedback yields an
        // empty string.
        string feedback = string.Join("\n\n", (mine.Feedback ?? new List<int>()).Select(id => "> " + Reviews.Line(id)));
        // the comment appears after the stamp lands, so the page is read in order
        _reviewFeedback = Ui.Place(Ui.Label(_body, feedback, 19f, Ui.Ink, TextAlignmentOptions.TopLeft, true, sans: true), fx, 110f, width - fx, 260f);

        // how many discs earned = how many segments carry colour now = where the cascade starts
        ReviewCrewStrip(day, h);
        // The lit segment count sets the timeline: the grade lands after all segments plus
        // 0.2 s, typing starts 0.25 s later, and the crew strip 0.35 s after the
        // grade.
        int litSegments = ReviewFill.Count;
        _reviewGradeAt = BarsFrom + litSegments * SegmentStep + 0.2f;
        _reviewTypeAt = _reviewGradeAt + 0.25f;
        _reviewCrewAt = _reviewGradeAt + 0.35f;
        // typed in, but never so slowly the comment is still running while the rest of the team has
        // moved on.
        float typeDur = feedback.Length / CharsPerSecond;
        // When typing at CharsPerSecond would end after ReviewLongest, the speed is raised so the
        // text ends right at ReviewLongest. The 0.5 floor keeps the divisor positive when typing
        // would start at or past that limit.
        _reviewCps = _reviewTypeAt + typeDur > ReviewLongest
            ? feedback.Length / Mathf.Max(0.5f, ReviewLongest - _reviewTypeAt)
            : CharsPerSecond;
        // a finished screen waits a beat for everyone
        _reviewEnd = Mathf.Min(5.9f,
            Mathf.Max(_reviewTypeAt + feedback.Length / _reviewCps,
                      _reviewCrewAt + ReviewCrewBoxes.Count * CrewStep) + 0.2f);

        // A recorded start time replays from the elapsed unscaled time; without one the review is
        // shown complete.
        ApplyReview(_reviewStart >= 0 ? Time.unscaledTime - _reviewStart : float.MaxValue, false);
    }

    /// <summary>
    /// Draws the personnel file: a card on the left, records and totals in two middle columns, and
    /// moon stats on the right.
    /// </summary>
    private static void ViewFile(PlayerRecord me, ref bool built)
    {
        built = true;
        float width = _body.rect.width;
        float h = _body.rect.height;
        string dot = UiKit.Glyph('·');

        // ---- personnel card ---------------------------------------------------------------
        Transform card = Ui.Place(Ui.Panel(_body, "Personnel card", Ui.Surface), 0f, 0f, 360f, h).transform;
        Ui.Frame(card, Ui.Line);
        Ui.Place(Ui.Label(card, "PERSONNEL FILE", 14f, Ui.Main, TextAlignmentOptions.TopLeft), 20f, 16f, 320f, 20f).characterSpacing = 4f;

        // The portrait copies the texture of _picture only while that image is enabled; otherwise
        // the box shows the name's first letter, or "?" for an empty name.
        RectTransform picBox = Ui.Place(Ui.Panel(card, "Picture", Ui.Shade(0.16f)), 20f, 46f, 168f, 168f).rectTransform;
        var steam = Ui.Empty(picBox, "Steam").gameObject.AddComponent<RawImage>();
        Ui.Stretch(steam.rectTransform);
        steam.rectTransform.offsetMin = new Vector2(3f, 3f);
        steam.rectTransform.offsetMax = new Vector2(-3f, -3f);
        steam.raycastTarget = false;
        steam.texture = _picture != null && _picture.enabled ? _picture.texture : null;
        steam.enabled = steam.texture != null;
        if (!steam.enabled) Ui.Stretch(Ui.Label(picBox, string.IsNullOrEmpty(me.Name) ? "?" : me.Name.Substring(0, 1).ToUpperInvariant(), 72f, Ui.Main, TextAlignmentOptions.Center).rectTransform);
        // scanlines over it, the same trick the terminal card uses, so the ID photo is the game's not theirs
        var lines = Ui.Empty(picBox, "Scanlines").gameObject.AddComponent<RawImage>();
        // The scanline overlay sits above the photo or letter because it is added after them, and
        // it ignores raycasts.
        Ui.Stretch(lines.rectTransform);
        lines.texture = Ui.ScanlineTexture();
        lines.raycastTarget = false;
        lines.uvRect = new Rect(0f, 0f, 1f, 56f);
        Ui.Frame(picBox, Ui.Line);

        float y = 228f;
        // The name uses Ellipsis so a long display name is cut off instead of spilling into its
        // neighbours.
        var name = Ui.Place(Ui.Label(card, (me.Name ?? "").ToUpperInvariant(), 24f, Ui.Ink, TextAlignmentOptions.TopLeft), 20f, y, 320f, 30f);
        name.overflowMode = TextOverflowModes.Ellipsis;                // a long display name doesn't spill across its neighbours
        y += 32f;
        var title = Ui.Place(Ui.Label(card, Levels.Title(me.Level), 16f, Ui.InkSoft, TextAlignmentOptions.TopLeft, wrap: true), 20f, y, 320f, 22f);
        title.overflowMode = TextOverflowModes.Ellipsis;               // nor the lowest rank name into the employee number
        y += 30f;
        // Every 4 quotas of tenure give one numeral, capped at 5. Tenure 9 gives 2, shown as a
        // numeral with chevrons and "(9)"; tenure 3 gives 0 and reads "3 QUOTAS"; tenure 1 reads
        // "1 QUOTA".
        int tenureCrosses = Mathf.Clamp(me.Tenure / 4, 0, 5);
        // The best level shown is never lower than the current level.
        int bestLevel = Mathf.Max(me.BestLevel, me.Level);
        int vets = Host.VeteranPoints(me);
        (string k, string v)[] rows =
        {
            ("EMPLOYEE NO.", Icons.EmployeeNumber(me.Id, me.Department)),
            ("DEPARTMENT", me.Department != "" ? me.Department.ToUpperInvariant() : "NONE"),
            ("BADGE", Records.BadgeName(me.Badge) is string wornBadge && wornBadge != "" ? wornBadge : "NONE"),
            ("TENURE", tenureCrosses > 0
                ? $"{Records.Roman(tenureCrosses)}{Records.Chevrons(me)} ({me.Tenure})"
                : $"{me.Tenure} QUOTA{(me.Tenure == 1 ? "" : "S")}"),
            ("BEST LEVEL", vets > 0 ? $"{bestLevel} {dot} VETERAN +{vets}" : bestLevel.ToString())
        };
        // Each key/value row moves the cursor down by 26.
        foreach (var (k, v) in rows)
        {
            FileRow(card, k, v, 20f, y, 320f, 24f, 14f);
            y += 26f;
        }
        // The footer note is placed from the card's bottom edge, so it stays clear of the rows at
        // any height.
        Ui.Place(Ui.Label(card, "Kept on this PC. Editing it changes nothing in play.", 13f, Ui.InkFaint, TextAlignmentOptions.TopLeft, true, sans: true), 20f, h - 44f, 320f, 36f);

        // ---- records ----------------------------------------------------------------------
        float rx = 390f, ry = 0f, col = (width - 360f - 380f - 90f) / 2f;
        // This draws a heading at the cursor and advances it. A Gap is added before every heading
        // except one at the top, so headings stay apart whatever height the rows above them had.
        void Head(string text, float x, ref float at, float w)
        {
            if (at > 0f) at += Gap;                                            // a real gap, however tall the rows were
            Ui.Place(Ui.Label(_body, text, 15f, Ui.InkSoft, TextAlignmentOptions.TopLeft), x, at, w, 24f).characterSpacing = 3f;
            at += 28f;
        }

        Head("RECORDS", rx, ref ry, col);
        foreach (var (k, v) in Records.RecordLines()) { FileRow(_body, k, v, rx, ry, col, 26f, 15f); ry += 28f; }
        ry += 10f;                                                         // keeps RECORDS and HOW YOU DIE apart

        Head("HOW YOU USUALLY DIE", rx, ref ry, col);
        var deaths = Records.TopDeaths();
        // With no deaths a placeholder takes one row in place of the tallies.
        if (deaths.Count == 0) { Ui.Place(Ui.Label(_body, "No deaths on file. Yet.", 15f, Ui.InkSoft, TextAlignmentOptions.TopLeft, wrap: true), rx, ry, col, 24f); ry += 28f; }
        foreach (var tally in deaths) { FileRow(_body, tally.Key.ToUpperInvariant(), $"{tally.Count}x", rx, ry, col, 26f, 15f); ry += 28f; }

        // The totals column starts at the top again, one column plus 30 to the right of
        // records.
        float tx = rx + col + 30f, ty = 0f, tcol = col;
        Head("TOTALS", tx, ref ty, tcol);
        foreach (var (k, v) in Records.TotalLines()) { FileRow(_body, k, v, tx, ty, tcol, 26f, 15f); ty += 28f; }

        // ---- moons ------------------------------------------------------------------------
        float mx = width - 380f, my = 0f;
        Head("MOONS", mx, ref my, 380f);
        // Moons are sorted by most days worked, so the first holds the maximum that the bars are
        // scaled against.
        var moons = Career.Data.Moons.OrderByDescending(m => m.Days).ToList();
        if (moons.Count == 0) Ui.Place(Ui.Label(_body, "Moon dossiers fill in as you work them.", 15f, Ui.InkSoft, TextAlignmentOptions.TopLeft, wrap: true), mx, my, 380f, 24f);
        // The maximum is at least 1, which keeps the bar division below from dividing by zero.
        int most = Math.Max(1, moons.Count > 0 ? moons[0].Days : 1);
        // Only as many 40-tall moon entries as fit below the heading are drawn, with a minimum of
        // one; 370 of free height gives 9.
        int showing = Mathf.Max(1, Mathf.FloorToInt((h - my - 26f) / 40f));
        foreach (MoonFile moon in moons.Take(showing))
        {
            Ui.Place(Ui.Label(_body, moon.Name, 15f, Ui.Ink, TextAlignmentOptions.TopLeft), mx, my, 230f, 20f).overflowMode = TextOverflowModes.Ellipsis;
            Ui.Place(Ui.Label(_body, $"{moon.Days} DAY{(moon.Days == 1 ? "" : "S")}", 14f, Ui.Main, TextAlignmentOptions.TopRight), mx + 380f - 150f, my, 150f, 20f);
            // Bars round up and are clamped to 1 through 10, so every listed moon shows at least
            // one lit pip.
            int lit = Mathf.Clamp(Mathf.CeilToInt(10f * moon.Days / most), 1, 10);
            for (int i = 0; i < 10; i++) Ui.Place(Ui.Panel(_body, "Bar", i < lit ? Ui.Main : Ui.Track), mx + i * 11f, my + 24f, 8f, 8f);
            Ui.Place(Ui.Label(_body, $"BEST ${moon.BestHaul} {dot} {(moon.Deaths > 0 ? $"DIED {moon.Deaths}x" : "NO DEATHS")}", 12f, Ui.InkSoft, TextAlignmentOptions.TopLeft), mx + 120f, my + 20f, 260f, 16f);
            my += 40f;
        }
        // Moons that did not fit are counted in a "+N MORE" line under the last entry.
        if (moons.Count > showing) Ui.Place(Ui.Label(_body, $"+{moons.Count - showing} MORE", 12f, Ui.InkFaint, TextAlignmentOptions.TopLeft), mx, my, 380f, 16f);
    }

    /// <summary>
    /// Draws the badge shelf in a four-column grid, then marks every earned badge as seen.
    /// </summary>
    private static void ViewBadges(PlayerRecord me, ref bool built)
    {
        built = true;
        float width = _body.rect.width;
        string wornBadge = Records.BadgeName(me.Badge);
        int earned = Records.Badges.Count(Records.Earned);

        // four across is a shelf of them, and the art + caption is what makes it legible.
        const int cols = 4;
        // Three 12-wide gaps sit between four tiles, so 36 is removed before dividing; a width of
        // 1000 gives tiles of 241.
        float tile = (width - 36f) / cols;
        float art = 96f;                                               // the art square; the caption sits under it

        Ui.Place(Ui.Label(_body, wornBadge != "" ? "WEARING " + UiKit.Glyph('·') + " " + wornBadge : "NO BADGE WORN",
            18f, wornBadge != "" ? Ui.Main : Ui.InkSoft, TextAlignmentOptions.TopLeft), 0f, 4f, 500f, 24f).characterSpacing = 2f;
        Ui.Place(Ui.Label(_body, $"{earned} OF {Records.Badges.Count} EARNED. A badge worn shows on your name tag, in the crew list and on the plaque.",
            14f, Ui.InkFaint, TextAlignmentOptions.TopRight, wrap: true), 500f, 8f, width - 500f, 20f);

        for (int i = 0; i < Records.Badges.Count; i++)
        {
            var b = Records.Badges[i];
            // Index i goes to column i % 4 and row i / 4; badge 5 lands in column 1 of row 1, at y
            // = 40 + art + 10.
            float x = i % cols * (tile + 12f), by = 40f + i / cols * (art + 10f);
            BadgeTile(me, b, x, by, tile, art);
        }

        // Marking happens after drawing, so badges that are new on this visit can still be drawn
        // as unseen first.
        foreach (var b in Records.Badges) if (Records.Earned(b)) Career.MarkSeen("badge:" + b.Id);
    }

    /// <summary>
    /// Draws the clip gallery, with crew-shared clips above your own on the first page and paging
    /// over your own clips.
    /// </summary>
    private static void ViewPhotos(PlayerRecord me, ref bool built)
    {
        built = true;
        // a viewer left open from the last build is the screen to open, not the grid behind it
        if (_photoShown != null) { PhotoViewer(); return; }
        // Rebuilding the grid drops any pending delete confirmation.
        _confirmDeletePhoto = null;
        float width = _body.rect.width, h = _body.rect.height;
        // the day's pictures live at the END of the log; show newest first
        var photos = Career.Data.Photos.AsEnumerable().Reverse().ToList();
        var crew = PhotoShare.VisibleCrew();

        // Ceiling division with at least one page: 13 clips at 6 per page gives (13 + 5) / 6 = 3
        // pages.
        int pages = Mathf.Max(1, (photos.Count + PhotosPerPage - 1) / PhotosPerPage);
        // The stored page is clamped, since deletions can leave it past the last page.
        _photoPage = Mathf.Clamp(_photoPage, 0, pages - 1);
        List<PhotoFile> shown = photos.Skip(_photoPage * PhotosPerPage).Take(PhotosPerPage).ToList();
        string dot = UiKit.Glyph('·');

        // the header leaves the pager its 300pt, and the buttons go inert at the ends
        string limit = Settings.PhotosKept.Value <= 0 ? $"{photos.Count} SAVED (UNLIMITED)" : $"{photos.Count} OF {Settings.PhotosKept.Value} KEPT";
        Ui.Place(Ui.Label(_body, $"LAST CLIPS {dot} {limit} {dot} CLICK ONE TO PLAY OR SHARE IT",
            14f, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0f, 4f, width - (pages > 1 ? 300f : 0f), 20f).characterSpacing = 3f;
        if (pages > 1)
        {
            // Each button is disabled at its end of the range, and the callback clamps too before
            // refreshing.
            Ui.Place(Ui.MenuButton(_body, "< PREV", 13f, () => { _photoPage = Mathf.Max(0, _photoPage - 1); Sfx.Play(Cue.Press); Refresh(); }, false, _photoPage > 0).Fill,
                width - 290f, 0f, 84f, 28f);
            Ui.Place(Ui.Label(_body, $"PAGE {_photoPage + 1} / {pages}", 13f, Ui.Main, TextAlignmentOptions.Center), width - 202f, 4f, 114f, 20f);
            Ui.Place(Ui.MenuButton(_body, "NEXT >", 13f, () => { _photoPage = Mathf.Min(pages - 1, _photoPage + 1); Sfx.Play(Cue.Press); Refresh(); }, false, _photoPage < pages - 1).Fill,
                width - 84f, 0f, 84f, 28f);
        }

        // The empty message appears only when there are neither own nor crew clips, and its
        // wording depends on whether LastPhotos is on.
        if (photos.Count == 0 && crew.Count == 0)
        { EmptyView(Settings.LastPhotos.Value ? "No clips yet. Deaths, kills, witnessed deaths and close calls are saved here." : "Last clips are off in BrariDex's settings."); return; }

        // A cell is a 240 frame plus a 12 gap, and the extra 12 allows for the last column having
        // no gap; a width of 1000 gives 4 columns.
        int columns = Mathf.Max(1, Mathf.FloorToInt((width + 12f) / 252f));
        int Rows(int count) => (count + columns - 1) / columns;
        int crewRows = Rows(crew.Count);
        int ownRows = Rows(shown.Count);
        // Crew clips appear only on page 0, so later pages hold only your own.
        bool sharedOn = crew.Count > 0 && _photoPage == 0;
        // The scroll height counts two heading rows and the crew grid when shared clips show, plus
        // your own grid at 194 per row.
        float contentH = (sharedOn ? 28f + crewRows * 194f + 28f : 0f) + ownRows * 194f;
        RectTransform view = Scroller(_body, 0f, 34f, width, h - 34f, contentH, out _);

        float y = 0f;
        if (sharedOn)
        {
            Ui.Place(Ui.Label(view, "SHARED BY YOUR CREW", 13f, Ui.Main, TextAlignmentOptions.TopLeft), 0f, y + 4f, width, 18f).characterSpacing = 4f;
            y += 28f;
            for (int i = 0; i < crew.Count; i++)
            {
                var c = crew[i];
                float x = i % columns * 252f, py = y + i / columns * 194f;
                // Clickable is what touches Seen, so the shared drops are marked as read the first time
                // someone looks at them rather than the day they arrive
                var frame = PhotoFrame(view, c.Picture, x, py, 240f, 144f, $"{c.Name} {dot} {c.Caption}", c.Why);
                if (c.HasSheet) ClipTag(frame);                                                          // these play too
                Clickable(frame, c);
                // An unread shared clip gets a gold dot in its top-right corner.
                if (!c.Seen) Ui.Place(Ui.Panel(view, "New", Hud.Gold), x + 240f - 14f, py + 6f, 8f, 8f);
            }
            y += crewRows * 194f;
            Ui.Place(Ui.Label(view, "YOURS", 13f, Ui.Main, TextAlignmentOptions.TopLeft), 0f, y + 4f, width, 18f).characterSpacing = 4f;
            y += 28f;
        }
        for (int i = 0; i < shown.Count; i++)
            Clickable(PhotoFrame(view, shown[i], i % columns * 252f, y + i / columns * 194f, 240f, 144f, caption: true), shown[i]);
    }

    /// <summary>
    /// Builds the reports tab, trying the log or review view first. If either does not draw, it is
    /// added to Missing, which hides its button, and the tab falls back to Today.
    /// </summary>
    private static void BuildReportsTab(PlayerRecord me)
    {
        if (_reportsView == View.Log)
        {
            bool built = false;
            ViewLog(me, ref built);
            if (built) return;
            Missing.Add(View.Log); _reportsView = View.Today;
        }
        if (_reportsView == View.Review)
        {
            bool built = false;
            ViewReview(me, ref built);
            if (built) return;
            Missing.Add(View.Review); _reportsView = View.Today;
        }

        BuildReports(me);

        // now the player has looked at it, so clear the new marker off the REPORTS tab.
        if (Client.Reports.Count > 0) _seenReport = Client.Reports[0];
    }

    /// <summary>
    /// A clips view that does not draw leaves only the unavailable message.
    /// </summary>
    private static void BuildClipsTab(PlayerRecord me)
    {
        bool built = false;
        ViewPhotos(me, ref built);
        if (!built) EmptyView("Clips aren't available in this build.");
    }

    /// <summary>
    /// Builds the file or badge view. Anything that does not draw falls back to achievements, which
    /// is never added to Missing, so the tab always ends up with a page.
    /// </summary>
    private static void BuildCareerTab(PlayerRecord me)
    {
        bool built = false; // set by ViewFile or ViewBadges
        switch (_careerView)
        {
            case View.File: ViewFile(me, ref built); break;
            case View.Badges: ViewBadges(me, ref built); break;
        }
        if (!built)
        {
            // Achievements itself is never added to Missing.
            if (_careerView != View.Achievements) Missing.Add(_careerView);
            _careerView = View.Achievements;
            BuildAchievements();
            // opening the screen is looking at the chore list, and that is what clears the new marker.
            foreach (var achievement in Career.All) if (Career.IsDone(achievement)) Career.MarkSeen("ach:" + achievement.Id);
        }
    }

    /// <summary>
    /// Rebuilds the view switcher for the current tab, with buttons sized to their labels and laid
    /// out left to right.
    /// </summary>
    private static void Views()
    {
        bool reports = _tab == Tab.Today;
        View showing = reports ? _reportsView : _careerView;
        float x = 0f;
        int shown = 0;
        foreach (var (view, label) in reports ? ReportViews : CareerViews)
        {
            // Views that failed to build get no button.
            if (Missing.Contains(view)) continue;
            View captured = view;
            var tile = Ui.MenuButton(_views, label, 14f, () =>
            {
                // Clicking the current view does nothing, unless a photo viewer is open. Clearing
                // _photoShown closes that viewer, because ViewPhotos reopens it whenever the field
                // is set.
                if ((reports ? _reportsView : _careerView) == captured && _photoShown == null) return;
                _photoShown = null;
                if (reports) _reportsView = captured; else _careerView = captured;
                _tabChanged = true;
                Sfx.Play(Cue.Press);
                Refresh();
            }, false, true);
            Highlight(tile, view == showing);
            var text = tile.GetComponentInChildren<TextMeshProUGUI>();
            text.characterSpacing = 3f;
            // Each button is as wide as its label's preferred width plus 30, and buttons are
            // spaced 8 apart.
            float w = text.GetPreferredValues(label).x + 30f;
            Ui.Place(tile.Fill, x, 0f, w, 28f);
            tile.Init();
            x += w + 8f;
            shown++;
        }
        // With fewer than two buttons the whole strip is cleared.
        if (shown < 2) Ui.Clear(_views);                       // one option is no choice
    }

    /// <summary>
    /// This prints a centred, wrapped message across the body's full width, 120 from the top.
    /// </summary>
    private static void EmptyView(string text)
    {
        Ui.Place(Ui.Label(_body, text, 20f, Ui.InkSoft, TextAlignmentOptions.Center, true, sans: true), 0f, 120f, _body.rect.width, 60f);
    }

    // the crew tab earns a pip while you can commend someone on it
    private static void CrewPip(ref bool warn) { if (CanCommend(Client.Me)) warn = true; }
}
