/*
 * Builds and updates parts of the career screen. The header is placed once and then updated per
 * profile with a picture, a barcode badge, tenure stripes and a rank mark. The ship log lists
 * entries under filter chips and hands new lines to a typing effect one after another, and the
 * termination notice is laid out in two columns. Static fields carry state between calls:
 * _pictureFor and _barcodeFor hold the profile last drawn, _rankLevel caches the level shown,
 * _logTyped holds the highest log ID already animated, and _noticePrinted holds the notice whose
 * print-in has played. HeaderParts must run before Picture, Badge and Rank, because those write to
 * the widgets it creates. Chips and buttons change the shared tab, view and notice flags, set
 * _tabChanged and call Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace BrariDex;

internal static partial class CareerScreen
{
    /// Places the header once: the name, the title, the picture, the barcode, the rank
    /// and the perk pips. Left alone after that.
    private static void HeaderParts()
    {
        // _picture is the marker that the header exists, so a second call returns here and every
        // placed widget stays where it is.
        if (_picture != null) return;
        // Clearing both remembered IDs makes the next Picture and Badge calls redo their work
        // against these new widgets, even for a profile that was drawn before.
        _barcodeFor = null;
        _pictureFor = null;
        var parent = _content;
        var left = HeaderX;
        // The name and the title clip with an ellipsis rather than spill past the row.
        Ui.Place(_name, left, 34f, 1222f - left, 46f);
        Ui.Place(_title, left, 84f, 1222f - left, 30f);
        Ui.Place(_departmentChip, left, 124f, 180f, 30f);
        _name.overflowMode = TextOverflowModes.Ellipsis;
        _title.overflowMode = TextOverflowModes.Ellipsis;
        _departmentIcon = Icons.Place(_departmentChip.transform, "Unemployed", 9f, 6f, 18f, Ui.Main);

        var frame = Ui.Panel(parent, "Picture", Ui.Shade(0.16f));
        Ui.Place(frame, 200f, 46f, PictureSize, PictureSize);
        // The letter fills the frame beneath the picture and stands in until a texture arrives;
        // Picture and PictureCame switch between the two.
        _pictureLetter = Ui.Label(frame.transform, "", 44f, Ui.Main,
            TextAlignmentOptions.Center, false, false);
        Ui.Stretch(_pictureLetter.rectTransform);

        var picture = Ui.Empty(frame.transform, "Steam");
        _picture = picture.gameObject.AddComponent<RawImage>();
        _picture.raycastTarget = false;
        // It starts disabled so that an empty RawImage draws nothing over the letter.
        _picture.enabled = false;
        Ui.Stretch(_picture.rectTransform);

        // Scanlines over the picture.
        var lines = Ui.Empty(frame.transform, "Lines");
        _pictureLines = lines.gameObject.AddComponent<RawImage>();
        // Picture sets this overlay's uvRect height so that the scanline count follows the
        // picture's on-screen size.
        _pictureLines.texture = UiKit.Scanline();
        _pictureLines.color = new Color(0f, 0f, 0f, 0.5f);
        _pictureLines.raycastTarget = false;
        Ui.Stretch(_pictureLines.rectTransform);

        Ui.Frame(frame.transform, Ui.Main, 1f);

        // The barcode and the employee number share this x so they line up; the number's box
        // starts 20 to the left and is right-aligned.
        const float barcodeX = 1246f;
        var barcode = Ui.Empty(parent, "Barcode").gameObject.AddComponent<RawImage>();
        Ui.Place(barcode, barcodeX, 44f, BarcodeWidth, 28f);
        barcode.raycastTarget = false;
        // A RawImage colour multiplies its texture, so this tints whatever barcode texture Badge
        // assigns.
        barcode.color = Ui.Ink;
        _barcode = barcode;

        _employee = Ui.Label(parent, "", 14f, Ui.InkSoft, TextAlignmentOptions.TopRight, false, false);
        Ui.Place(_employee, barcodeX - 20f, 78f, 160f, 20f);
        _employee.characterSpacing = 2f;

        _rank = Ui.Empty(parent, "Rank");
        Ui.Place(_rank, 52f, 36f, 40f, 16f);
        _tenure = Ui.Label(parent, "", 15f, Ui.Main, TextAlignmentOptions.TopRight, false, false);
        Ui.Place(_tenure, 96f, 34f, 62f, 18f);
        _rate = Ui.Label(parent, "", 17f, Ui.Main, TextAlignmentOptions.TopLeft, false, true);
        Ui.Place(_rate, 0f, 128f, 520f, 26f);

        _nextPerk = Ui.Label(parent, "", 15f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true);
        Ui.Place(_nextPerk, 0f, 129f, 260f, 24f);
        _nextPerk.characterSpacing = 2f;
        // Every pip starts at the same spot with the same shade; nothing here spreads them out.
        for (var i = 0; i < PerkPips.Length; i++)
        {
            PerkPips[i] = Ui.Panel(parent, "Perk pip", Ui.Shade(0.22f));
            Ui.Place(PerkPips[i], 0f, 136f, 10f, 10f);
        }

        // Resetting the cached level makes the next Rank call draw a mark for whatever level it
        // gets, unless that level happens to be -1.
        _rankLevel = -1;

        // These two boxes get a centred pivot, so any scale applied to them grows from the middle
        // rather than from a corner.
        foreach (var box in new RectTransform[]
                     { (RectTransform)_xpBar.rectTransform.parent, _pointsBox })
            Centre(box);
    }

    /// Moves a box's pivot to its middle without moving the box.
    private static void Centre(RectTransform box)
    {
        // Worked example: pivot (0,1) and size (200,40) give an offset of (0.5,-0.5)×(200,40) =
        // (100,-20). Moving the anchored position by that much puts the new pivot where the box's
        // middle already was, so nothing shifts on screen.
        box.anchoredPosition += Vector2.Scale(new Vector2(0.5f, 0.5f) - box.pivot, box.sizeDelta);
        box.pivot = new Vector2(0.5f, 0.5f);
    }

    /// Shows the picture and hides the letter once a texture has arrived.
    private static void PictureCame()
    {
        // Returns when the header isn't built, the picture already shows, or no texture has come
        // yet, so repeated calls cost almost nothing.
        if (_picture == null || _picture.enabled || _picture.texture == null) return;
        _picture.enabled = true;
        _pictureLetter.enabled = false;
    }

    /// The player's Steam picture, with the first letter of the name until it arrives.
    private static void Picture(PlayerRecord me)
    {
        // The overlay repeats once per 3 screen pixels of picture height; for example, a picture
        // 90 points tall at scale factor 2 gives 60 repeats.
        var repeat = PictureSize * (_canvas != null ? _canvas.scaleFactor : 1f)
                   / 3f;
        // Approximately absorbs float noise, so the uvRect is only assigned when the scale really
        // changed.
        if (!Mathf.Approximately(_pictureLines.uvRect.height, repeat))
            _pictureLines.uvRect = new Rect(0f, 0f, 1f, repeat);

        // A new profile drops the old texture, sets the letter and starts a fresh fetch; the same
        // profile skips all of this.
        if (_pictureFor != me.Id)
        {
            _pictureFor = me.Id;
            // Without this the last player's face would stay up, and ready below would be true for
            // the wrong person.
            _picture.texture = null;
            // A null or empty name shows "?"; otherwise the first character is taken in upper
            // case, so "bacon" gives "B".
            _pictureLetter.text = string.IsNullOrEmpty(me.Name) ? "?"
                                : me.Name.Substring(0, 1).ToUpperInvariant();
            var steamId = SteamIdOf(me);
            // An ID of 0 means no fetch is made, so the letter stays up for good.
            if (steamId != 0)
                try
                {
                    // A failure is logged as a warning and the screen goes on with the letter.
                    HUDManager.FillImageWithSteamProfile(_picture, steamId, true);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Career screen: no Steam picture: " + e.Message); }
        }

        // This is re-checked on every call, so a texture that lands after the fetch starts shows
        // on the next pass.
        var ready = _picture.texture != null;
        if (_picture.enabled != ready) _picture.enabled = ready;
        _pictureLetter.enabled = !ready;
    }

    /// The Steam ID in the record's ID, for the avatar fetch. 0 without Steam or when
    /// the ID isn't a Steam one.
    private static ulong SteamIdOf(PlayerRecord record)
    {
        // Only IDs of the form "s" plus digits yield a number: "s123" gives 123, while "x123", "s"
        // alone or "s-5" all give 0 because of the prefix check or the failed ulong parse.
        if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.disableSteam
            || record.Id == null || !record.Id.StartsWith("s")) return 0;
        return ulong.TryParse(record.Id.Substring(1), out var id) ? id : 0;
    }

    /// <summary>
    /// Redraws the barcode only when the profile changes, but rewrites the employee number on every
    /// call, so a department change shows at once.
    /// </summary>
    private static void Badge(PlayerRecord me)
    {
        // Drawn once per profile.
        if (_barcodeFor != me.Id)
        {
            _barcodeFor = me.Id;
            _barcode.texture = Icons.Barcode(me.Id);
        }
        _employee.text = Icons.EmployeeNumber(me.Id, me.Department);
    }

    /// Tenure as stripes, one per four, at most five; then the rank mark, redrawn only
    /// when the level it shows changes.
    private static void Rank(PlayerRecord me)
    {
        // Integer division makes one stripe per four tenure: 3 gives none, 9 gives 2, and 30 would
        // give 7 but is clamped to 5.
        var stripes = Mathf.Clamp(me.Tenure / 4, 0, 5);
        _tenure.text = stripes > 0 ? string.Concat(Enumerable.Repeat(UiKit.Glyph('›'), stripes)) : "";

        // During the debrief the mark follows the level the debrief has shown so far.
        var level = _debriefing ? _debriefShownLevel : me.Level;
        // The cache is skipped when the mark is missing, so a destroyed mark is drawn again even
        // at the same level.
        if (_rankLevel == level && _rankMark != null) return;
        _rankLevel = level;
        // The old mark is removed first so that marks don't stack under _rank.
        if (_rankMark != null) UnityEngine.Object.Destroy(_rankMark.gameObject);
        _rankMark = Ceremony.DrawInsignia(_rank, level, Ui.Main, 3f);
        // The new mark is pinned to the left middle of _rank.
        _rankMark.anchorMin = _rankMark.anchorMax = new Vector2(0f, 0.5f);
        _rankMark.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Rate multiplies Speed divided by 100 by the XP factor and the perk multiplier for the
    /// current players. Percent undoes the division by 100.
    /// </summary>
    private static float Rate(PlayerRecord record) =>
        Client.Latest.Speed / 100f * RpgApi.XpFactor() * Perks.Xp(record, Client.Latest.Players);

    private static string Percent(float rate)
    {
        // The sign is written explicitly: a rounded point of -3 shows "-3%", 0 shows "+0%", and 12
        // shows "+12%".
        var point = Mathf.RoundToInt((rate - 1f) * 100f);
        return point < 0 ? $"{point}%" : $"+{point}%";
    }

    /// XP rate before and after earning a candidate perk, or null when it wouldn't change.
    private static string RatePreview(PlayerRecord me, string perk)
    {
        // There is no preview for a missing record, an empty perk name, or a perk the player
        // already has.
        if (me == null || string.IsNullOrEmpty(perk) || me.Perks.Contains(perk)) return null;
        // The JSON round trip gives a separate record, so adding the perk never touches me.Perks.
        // JsonUtility only carries serializable fields, so others take their defaults on the copy.
        var copy = UnityEngine.JsonUtility.FromJson<PlayerRecord>(UnityEngine.JsonUtility.ToJson(me));
        copy.Perks.Add(perk);
        var now = Rate(me);
        var then = Rate(copy);
        // Rates within 0.005 of each other count as unchanged. Otherwise the line reads, for
        // example, "XP RATE +10% → +20%".
        return Mathf.Abs(then - now) < 0.005f
            ? null : "XP RATE " + Percent(now) + " " + UiKit.Glyph('→') + " " + Percent(then);
    }

    // -------- opening --------

    /// With a debrief pending, the screen opens straight onto Today.
    private static void Opened()
    {
        // These per-visit flags are reset every time the screen opens.
        _nameTyped = false;
        _perkAside = false;
        ClearTests();
        if (_debriefPending)
        {
            _tab = Tab.Today;
            _reportsView = View.Today;
        }
    }

    // -------- SHIP LOG --------

    private static void BuildLog(PlayerRecord me)
    {
        var width = _body.rect.width;
        var height = _body.rect.height;
        // A LastId below the marker means the log restarted, so the marker drops to 0 and every
        // line counts as new again.
        if (ShipLog.LastId < _logTyped) _logTyped = 0;

        var chipX = 0f;
        // Chips run left to right, and each call returns the x where the next chip starts.
        chipX = FilterChip("ALL", !_logMine, chipX, () => _logMine = false);
        chipX = FilterChip("MINE", _logMine, chipX, () => _logMine = true);
        // The notice chip sits 16 further along, and its return value is not used.
        if (Records.Notice != null)
            FilterChip("TERMINATION NOTICE", false, chipX + 16f,
                () => _showNotice = true);
        // MINE keeps only entries whose Who equals me.Id, so me must not be null here.
        var lines = ShipLog.Lines.Where(entry => !_logMine || entry.Who == me.Id).ToList();
        // The count agrees in number: "1 LINE", "0 LINES", "3 LINES".
        Ui.Place(Ui.Label(_body, $"{lines.Count} LINE{(lines.Count == 1 ? "" : "S")}",
                     13f, Ui.InkFaint, TextAlignmentOptions.TopRight, false, false),
            width - 300f, 8f, 300f, 18f).characterSpacing = 3f;
        var paper = Ui.Place(Ui.Panel(_body, "Printout", Ui.Surface),
            0f, 40f, width, height - 40f);
        Ui.Frame(paper.transform, Ui.Line, 1f);

        // The empty message tells an empty log apart from a log whose lines the MINE filter hid.
        if (lines.Count == 0)
        {
            var nothing = ShipLog.Lines.Count == 0
                ? "The ship's computer writes the run down as it happens: landings, deaths, rescues, awards."
                : "Nothing about you in the log yet.";
            Ui.Place(Ui.Label(paper.transform, nothing, 18f, Ui.InkSoft, TextAlignmentOptions.Center, true, true),
                40f, 120f, width - 80f, 60f);
            return;
        }

        // The content height is one LogLine per line plus 6; Scroller makes it at least as tall as
        // the viewport.
        var content = Scroller(paper.transform, 18f, 12f, width - 36f, height - 64f,
            lines.Count * LogLine + 6f, out var scroll);
        var bullet = UiKit.Glyph('·');
        var fresh = new List<TextMeshProUGUI>();
        // One typing rate for all new lines together.
        var total = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var entry = lines[i];
            var moon = string.IsNullOrEmpty(entry.Moon) ? "" : $" {bullet} {entry.Moon}";
            var clock = string.IsNullOrEmpty(entry.Clock) ? "" : $" {bullet} {entry.Clock}";
            // For example, day 3 with clock "14:20" and a moon gives "D3 · 14:20 · moon · text".
            // Missing clock or moon parts drop out along with their bullet.
            var text = $"D{entry.Day}{clock}{moon} {bullet} {entry.Text}";
            var label = Ui.Label(content, text, 17f, LogColor(entry), TextAlignmentOptions.TopLeft, false, false);
            // Row i sits at i×LogLine+4, which matches the content height given to Scroller.
            Ui.Place(label, 0f, i * LogLine + 4f, width - 60f, LogLine);
            label.overflowMode = TextOverflowModes.Ellipsis;
            // Only entries newer than the marker are animated, and only when Fx.Mode isn't Off;
            // their characters add up to the total that sets the shared speed.
            if (entry.Id > _logTyped && Fx.Mode != FxMode.Off) { fresh.Add(label); total += text.Length; }
        }
        // The marker moves to LastId even for lines the MINE filter hid, so switching back to ALL
        // doesn't animate them late. Math.Max keeps the marker from moving backwards.
        _logTyped = Math.Max(_logTyped, ShipLog.LastId);
        // Canvases are updated before scrolling so that the content size is settled; a vertical
        // position of 0 is the bottom, which puts the newest line in view.
        Canvas.ForceUpdateCanvases();
        scroll.verticalNormalizedPosition = 0f;
        // For example, 300 new characters give a speed of 150 and about 2 seconds in all, while 50
        // characters use the floor of 40 and take 1.25 seconds.
        var speed = Mathf.Max(LogRate, total / LogTypeLimit);
        var delay = 0f;
        foreach (var label in fresh)
        {
            // Each label's delay is the summed length of the labels before it divided by the
            // speed, so the lines follow one another.
            Fx.Type(label, speed, delay, 4, null, 0.2f);
            delay += label.text.Length / speed;
        }
    }

    /// Colour by what the line is worth knowing at a glance.
    private static Color LogColor(LogEntry entry) => entry.Kind switch
    {
        "death" => Ui.Warn,
        "award" => Hud.Gold,
        "quota" => Ui.Main,
        "day"   => Ui.Ink,
        _       => Ui.InkSoft,
    };

    /// A filter chip sized to its label. Returns the x where the next one goes.
    private static float FilterChip(string label, bool on, float x, Action choose)
    {
        // choose runs before Refresh, so the flag it sets is in place when the screen rebuilds.
        var chip = Ui.MenuButton(_body, label, 14f, () =>
        {
            choose();
            Sfx.Play(Cue.Press, 1f, 1f);
            _tabChanged = true;
            Refresh();
        }, false, true);
        Highlight(chip, on);
        var text = chip.GetComponentInChildren<TextMeshProUGUI>();
        text.characterSpacing = 3f;
        // The chip's width is the label's preferred width plus 30, and the return value adds
        // an 8 gap. A label 40 wide at x puts the next chip at x+40+30+8.
        var width = text.GetPreferredValues(label).x + 30f;
        Ui.Place(chip.Fill, x, 0f, width, 28f);
        chip.Init();
        return x + width + 8f;
    }

    /// Clipping viewport with a content box sized to what's in it, scrolled by the
    /// mouse. Returns the content rect and sets its height through `contentHeight`.
    private static RectTransform Scroller(Transform parent, float x, float y, float width,
                                          float height, float contentHeight,
                                          out ScrollRect scroll)
    {
        var viewport = Ui.Place(Ui.Empty(parent, "Viewport"), x, y, width, height);
        // RectMask2D clips the rows to the viewport. The clear Image gives the viewport something
        // that takes pointer events across its whole area.
        viewport.gameObject.AddComponent<RectMask2D>();
        viewport.gameObject.AddComponent<Image>().color = Color.clear;

        var content = Ui.Empty(viewport, "Content");
        // The content is anchored across the top with a top-left pivot and a sizeDelta x of 0, so
        // it is exactly as wide as the viewport and grows downward.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0f, 1f);
        content.anchoredPosition = Vector2.zero;
        // Short content still fills the viewport, so the clamped scroll has nowhere to move.
        content.sizeDelta = new Vector2(0f, Mathf.Max(height, contentHeight));

        scroll = viewport.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        // With the ScrollRect's own wheel sensitivity at 0, wheel input is left to the WheelScroll
        // given the content.
        scroll.scrollSensitivity = 0f;
        viewport.gameObject.AddComponent<WheelScroll>().Content = content;
        return content;
    }

    // -------- TERMINATION NOTICE --------

    /// A new notice: printed afresh the next time it is shown.
    internal static void NoticeCame()
    {
        // Clearing the printed notice makes the next BuildNotice play its print-in again.
        _noticePrinted = null;
        _showNotice = true;
    }

    internal static void NoticeOld()
    {
        // _noticePrinted is kept, so bringing the same notice back shows it without a replay.
        _showNotice = false;
    }

    /// Whether the screen is open on the termination notice.
    internal static bool OnNotice =>
        _open && Records.Notice != null && _tab == Tab.Today && _reportsView == View.Log;

    /// Opens the screen onto the termination notice, if there is one.
    internal static void OpenNotice()
    {
        if (Records.Notice == null) return;
        _showNotice = true;
        // A fired player gets no debrief (Client.Tick skips it), so a report or a review still
        // pending gives way.
        _debriefPending = _reviewPending = false;
        _tab = Tab.Today;
        _reportsView = View.Log;
        if (!_open)
        {
            // If Open fails, nothing more happens. If it left the tab and view as set above, no
            // second rebuild is made; otherwise they are forced back and the screen is rebuilt.
            Open();
            if (!_open) return;
            if (_tab == Tab.Today && _reportsView == View.Log) return;
        }
        _tab = Tab.Today;
        _reportsView = View.Log;
        // Both pick and borrow modes are cleared so that the notice view is plain.
        _picking = _borrowing = false;
        _tabChanged = true;
        Rebuild();
    }

    /// <summary>
    /// Lays out the sheet on the left row by row, then highlights, stamps and photos on the right.
    /// An order counter staggers every print-in, and the stamps wait for it.
    /// </summary>
    private static void BuildNotice(PlayerRecord me)
    {
        var notice = Records.Notice;
        var width = _body.rect.width;
        var height = _body.rect.height;

        // first holds only the first time a given notice is built with effects on; recording it at
        // once makes later rebuilds static.
        var first = _noticePrinted != notice && Fx.Mode != FxMode.Off;
        _noticePrinted = notice;
        var bullet = UiKit.Glyph('·');

        // Two columns: the record down the left, the highlights, stamps and photos on
        // the right.
        var sheetWidth = Mathf.Min(760f, width * 0.5f);
        // For example, a width of 1400 gives sheetWidth = 700, rightX = 740 and rightWidth = 660.
        var rightWidth = width - sheetWidth - 40f;
        var rightX = sheetWidth + 40f;

        var sheet = Ui.Place(Ui.Panel(_body, "Notice", Ui.Surface), 0f, 0f, sheetWidth, height).transform;
        Perforation(0f, height - 4f, sheetWidth);

        // Rows are inner wide, starting at a left margin of Gap.
        var inner = sheetWidth - 48f;
        var y = 18f;
        var order = 0;

        var title = Ui.Label(sheet, "TERMINATION NOTICE", 24f, Ui.Warn, TextAlignmentOptions.TopLeft, false, false);
        Ui.Place(title, Gap, y, inner, 30f);
        title.characterSpacing = 4f;
        var company = Ui.Label(sheet, "THE COMPANY " + bullet + " PERSONNEL DEPARTMENT"
            + (notice.Test ? " " + bullet + " TEST" : ""), 12f, Ui.InkFaint, TextAlignmentOptions.TopLeft, false, false);
        Ui.Place(company, Gap, y + 32f, inner, 16f);
        company.characterSpacing = 3f;
        Leader(sheet, Gap, y + 54f, inner, Ui.Line);
        y += 66f;

        // Null name and title become empty. Veteran 1 reads "+1 START POINT", 3 reads "+3 START
        // POINTS", and 0 reads "FROM LEVEL 5". N0 groups the scrap digits by the current culture.
        var rows = new (string Label, string Value)[]
        {
            ("EMPLOYEE",        (notice.Name ?? "").ToUpperInvariant()),
            ("FINAL TITLE",     (notice.Title ?? "").ToUpperInvariant()),
            ("DAYS ON THE JOB", $"{notice.Days}"),
            ("QUOTAS MET",      $"{notice.Quotas}"),
            ("LEVEL REACHED",   $"{notice.Level}"),
            ("VETERAN BONUS",   notice.Veteran > 0
                ? $"+{notice.Veteran} START POINT{(notice.Veteran == 1 ? "" : "S")}"
                : "FROM LEVEL 5"),
            ("SCRAP VALUE",     $"${notice.Scrap:N0}"),
            ("DEATHS",          $"{notice.Deaths}"),
            ("BEST GRADE",      string.IsNullOrEmpty(notice.BestGrade) ? "-" : notice.BestGrade),
            ("EMPLOYEE OF THE DAY", $"{notice.Eotd}"),
            ("COMMENDATIONS",   $"{notice.Commends}"),
            ("EXIT INTERVIEW",  string.IsNullOrEmpty(notice.ExitGrade) || notice.ExitGrade == "-"
                ? "NOT RATED" : notice.ExitGrade),
        };
        // The space left minus 70 is split over the twelve rows and clamped from 20 to
        // 28; for example, (700-84-70)/12 = 45.5 before the clamp.
        var rowHeight = Mathf.Clamp((height - y - 70f) / rows.Length, 20f, 28f);
        foreach (var (label, value) in rows)
        {
            // order rises once per row, so each row's print-in comes after the one above it.
            NoticeRow(sheet, label, value, y, inner, rowHeight, first, order++);
            y += rowHeight;
        }

        var line = Ui.Place(Ui.Empty(sheet, "Row"), 0f, y + 8f, sheetWidth, 24f);
        var closing = Ui.Label(line, "Your replacement starts tomorrow. It's you.",
            17f, Ui.Ink, TextAlignmentOptions.TopLeft, false, true);
        Ui.Place(closing, Gap, 0f, inner, 24f);
        // The closing line takes the next slot after the last row.
        PrintIn(line, first, order++);

        // The right column starts again from the top.
        var rightY = 0f;
        var header = Ui.Label(_body, "HIGHLIGHTS", 14f, Ui.Main, TextAlignmentOptions.TopLeft, false, false);
        Ui.Place(header, rightX, rightY, width - rightX, 20f);
        header.characterSpacing = 4f;
        rightY += 26f;

        // Up to three highlights.
        var highlights = notice.Highlights != null && notice.Highlights.Count > 0
            ? notice.Highlights : new List<string> { "Nothing on file. The Company noticed." };
        // Only the first three highlights show, in 40-high boxes spaced 42 apart.
        foreach (var story in highlights.Take(3))
        {
            var row = Ui.Place(Ui.Empty(_body, "Highlight"), rightX, rightY, width - rightX, 40f);
            var detail = Ui.Label(row, story, 16f, Ui.InkSoft, TextAlignmentOptions.TopLeft, true, true);
            Ui.Place(detail, 0f, 0f, width - rightX, 40f);
            detail.overflowMode = TextOverflowModes.Ellipsis;
            PrintIn(row, first, order++);
            rightY += 42f;
        }

        // The stamps come in once the rows have printed.
        rightY += 8f;
        // The stamp delay grows with every item counted so far, rows and highlights alike; photos
        // are counted later and don't push the stamps back.
        var appear = 0.06f * order + 0.2f;
        // The same four-per-step rule as the header's stripes; ranked 0 leaves just "REHIRED".
        var ranked = Mathf.Clamp(notice.Tenure / 4, 0, 5);
        var rehired = "REHIRED" + (ranked > 0 ? " " + bullet + " TENURE " + Records.Roman(ranked) : "");
        // The stamps sit either side of the right column's centre, and the second lands 0.6 s
        // after the first.
        NoticeStamp("TERMINATED", Ui.Warn, rightX + rightWidth * 0.5f - 40f, rightY + 34f,
            30f, first, appear, Cue.LevelDown);
        NoticeStamp(rehired, Ui.Main, rightX + rightWidth * 0.5f + 20f, rightY + 70f,
            24f, first, appear + 0.6f, Cue.LevelUp);
        // The note shows only for an uncounted run with fewer than two quotas.
        if (!notice.Counted && notice.Quotas < 2)
            Ui.Place(Ui.Label(_body, "Runs with fewer than two quotas met don't count toward tenure.",
                13f, Ui.InkFaint, TextAlignmentOptions.TopLeft, false, true), rightX, rightY + 104f, rightWidth, 18f);
        // This reserves the band the stamps sit in, so the photos start below it.
        rightY += 128f;

        // The run's photos, newest last, as many as fit.
        var frames = Records.NoticePhotos ?? new List<PhotoFile>();
        // The contact sheet is skipped when there are no photos or less than 120 height remains.
        if (frames.Count > 0 && rightY < height - 120f)
        {
            var sheetHeader = Ui.Label(_body, "CONTACT SHEET", 14f, Ui.Main, TextAlignmentOptions.TopLeft, false, false);
            Ui.Place(sheetHeader, rightX, rightY, width - rightX, 20f);
            sheetHeader.characterSpacing = 4f;
            rightY += 26f;

            const float tile = 150f;
            const float tileHeight = 90f;
            // For example, a rightWidth of 660 gives (668)/(158) = 4 columns. Both counts are at
            // least 1 even when space runs short.
            var cols = Mathf.Max(1, Mathf.FloorToInt((rightWidth + 8f) / (tile + 8f)));
            var sheetRows = Mathf.Max(1, Mathf.FloorToInt((height - 56f - rightY) / (tileHeight + 8f)));
            var shown = 0;
            // Skipping the oldest photos keeps the newest that fit: 10 photos in a 4×2 grid skip
            // 2.
            foreach (var clip in frames.Skip(Math.Max(0, frames.Count - cols * sheetRows)))
            {
                // Tiles fill left to right: shown % cols picks the column and shown / cols picks
                // the row. Photos here have no caption.
                PrintIn(PhotoFrame(_body, clip, rightX + shown % cols * (tile + 8f),
                    rightY + shown / cols * (tileHeight + 8f), tile, tileHeight, false), first, order++);
                shown++;
            }
        }

        var done = Ui.MenuButton(_body, "CONTINUE >", 18f, () =>
        {
            // CONTINUE leaves the notice for the Tree tab, with the reports view reset to Today.
            _showNotice = false;
            _tab = Tab.Tree;
            _reportsView = View.Today;
            _tabChanged = true;
            Sfx.Play(Cue.Press, 1f, 1f);
            Refresh();
        }, true, true);
        Ui.Place(done.Fill, width - 220f, height - 48f, 220f, 44f);
        done.Init();

        var log = Ui.MenuButton(_body, "SHIP LOG", 16f, () =>
        {
            // Only the notice flag changes, so the same tab and view fall back to the log.
            _showNotice = false;
            _tabChanged = true;
            Sfx.Play(Cue.Press, 1f, 1f);
            Refresh();
        }, false, true);
        Ui.Place(log.Fill, width - 380f, height - 48f, 150f, 44f);
        log.Init();
    }

    /// A label and a leader line to the value: the line starts where the label's writing
    /// ends rather than at a fixed column, and stops 8 points short of where the value's
    /// writing begins.
    private static void NoticeRow(Transform sheet, string label, string value, float y,
                                  float inner, float height, bool print, int order)
    {
        var holder = Ui.Place(Ui.Empty(sheet, "Row"), 0f, y, inner + 48f, height);
        var name = Ui.Label(holder, label, 16f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false);
        // Label and value boxes are each 55% of inner and overlap in the middle; the value is
        // right-aligned to Gap+inner.
        Ui.Place(name, Gap, 0f, inner * 0.55f, height);
        var amount = Ui.Label(holder, value, 17f, Ui.Main, TextAlignmentOptions.TopRight, false, false);
        Ui.Place(amount, Gap + inner * 0.45f, 0f, inner * 0.55f, height);
        amount.overflowMode = TextOverflowModes.Ellipsis;
        // For example, with inner 500, a label 120 wide and a value 60 wide, the line runs from
        // Gap+128 to Gap+432, 304 long. A value wider than its box counts as only the box width.
        var start = Gap + name.GetPreferredValues(label).x + 8f;
        var end = Gap + inner
                  - Mathf.Min(inner * 0.55f, amount.GetPreferredValues(value).x) - 8f;
        // No line is drawn when 8 points or less would show.
        if (end - start > 8f)
            Leader(holder, start, height * 0.55f, end - start, Ui.InkFaint);
        PrintIn(holder, print, order);
    }

    /// A framed stamp that pivots on its own middle, so anchoredPosition is the centre
    /// of the stamp. When printed, it lands after `delay` with a sound.
    private static void NoticeStamp(string word, Color color, float x, float y, float size,
                                    bool print, float delay, Cue sound)
    {
        var holder = Ui.Empty(_body, "Stamp");
        holder.anchorMin = holder.anchorMax = new Vector2(0f, 1f);
        holder.pivot = new Vector2(0.5f, 0.5f);
        // The holder is anchored top-left, and y is negated because callers measure downward.
        holder.anchoredPosition = new Vector2(x, -y);
        var label = Ui.Label(holder, word, size, color, TextAlignmentOptions.Center, false, false);
        label.fontStyle = FontStyles.Bold;
        label.characterSpacing = 4f;
        var drawn = label.GetPreferredValues(word);
        holder.sizeDelta = new Vector2(drawn.x + size * 0.9f, drawn.y + size * 0.35f);
        Ui.Stretch(label.rectTransform);
        Ui.Frame(holder, color, 2f);

        // An unprinted stamp shows at once, with no motion and no sound.
        if (!print) return;
        var group = holder.gameObject.AddComponent<CanvasGroup>();
        // The callback makes the stamp opaque once t passes 0 and shrinks it from 1.25× to 1×. The
        // null check covers a holder destroyed before the callback runs, and the final callback
        // leaves it fully opaque.
        group.alpha = 0f;
        Fx.Run(holder, 0.1f, t =>
        {
            if (holder == null) return;
            group.alpha = t > 0f ? 1f : 0f;
            const float overshoot = 1.25f;
            var scale = Mathf.Lerp(overshoot, 1f, t);
            holder.localScale = new Vector3(scale, scale, 1f);
        }, Ease.OutCubic, delay, () => { if (group != null) group.alpha = 1f; });
        // This run has no per-step callback and uses the same delay; it is there so its end plays
        // the cue as the stamp lands.
        Fx.Run(holder, 0.01f, null, Ease.Linear, delay, () =>
            Sfx.Play(sound, 0.8f, 1f));
    }

    /// A photo, with its day, clock and moon and the reason it was taken under it when
    /// captioned.
    private static RectTransform PhotoFrame(Transform parent, PhotoFile photo,
        float x, float y, float width, float height, bool caption, bool animate = false)
    {
        var bullet = UiKit.Glyph('·');
        // The caption stamp reads, for example, "D4 · 09:00 · moon"; an empty clock or moon is
        // left out.
        var stamp = caption
            ? $"D{photo.Day}{(photo.Clock != "" ? " " + bullet + " " + photo.Clock : "")}"
              + $"{(photo.Moon != "" ? " " + bullet + " " + photo.Moon : "")}"
            : null;
        var frame = PhotoFrame(parent, Photo.Load(photo), x, y, width, height, stamp,
            caption ? photo.Why : null);
        // A photo with a clip plays it when animated; otherwise it gets the clip tag.
        if (Clips.Has(photo))
        {
            // A photo with a clip gets the clip tag unless it is animated and Clips.Play succeeds.
            if (!animate || !Clips.Play(PictureOf(frame), photo, true, true))
                ClipTag(frame);
        }
        return frame;
    }

    /// The RawImage PhotoFrame drew in a frame, whichever parent drew it.
    private static RawImage PictureOf(RectTransform frame) =>
        frame != null && frame.Find("Picture") is { } picture
            ? picture.GetComponent<RawImage>() : null;
}
