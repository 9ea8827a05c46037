/*
 * Builds and runs a career screen: a set of pooled effect parts made once, a per-frame Tick, and a
 * Rebuild that redraws the body for the current tab. While the screen is open, Tick keeps the
 * quick menu flagged open, shuts or closes the screen on phase changes or key presses, then
 * animates, applies queued host changes and eases the XP bar. While it is closed, Tick only
 * watches the open keys. Host updates set a flag through Changed, and Changes turns that flag into
 * a Refresh or a footer-only redraw. Refresh postpones Rebuild through _dirty while an input field
 * has focus, but for no longer than GateLimit. The review view lays out the score rows, the grade
 * stamp and the feedback, then works out a timeline in seconds that ApplyReview plays.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using DradeBex;

namespace BrariDex;

internal static partial class CareerScreen {
    // Build the fixed rigs once: bars, flashes, cursor, the pip row, bracket rigs.
    private static void BuildRigs() {
        // Cleared first so a second call does not keep old entries. Each pip sits near the right
        // edge of its tab slot at x = 40 + i * TabStep + TabWidth - 4, where i is the position in
        // the array below, not the enum value. Settings gets no pip.
        TabPips.Clear();
        var i = 0;
        foreach (var tab in new[] { Tab.Tree, Tab.Crew, Tab.Today, Tab.Achievements }) {
            var pip = Ui.Place(Ui.Panel(_fx, "Tab pip", Ui.Main), 40f + i * TabStep + TabWidth - 4f, 172f, 8f, 8f);
            pip.enabled = false;
            TabPips[tab] = pip;
            i++;
        }

        _pointsGlow = Ui.Frame(Ui.Place(Ui.Empty(_fx, "Points glow"), 1410f, 34f, BodyTop, 120f), Ui.Main);
        _pointsGlow.enabled = false;
        _pointsCursor = Ui.Place(Ui.Panel(_fx, "Points cursor", Ui.InkSoft), 0f, 0f, 8f, 14f);
        _pointsCursor.enabled = false;

        // Both bracket rigs share the same geometry. Only the select rig breathes, and the hover
        // rig is drawn in a half shade.
        _selectRig = Fx.NewBrackets(Ui.Main, TileGap, 2f, 8f, 3f);
        _selectRig.Breathe = true;
        _hoverRig = Fx.NewBrackets(Ui.Shade(0.5f), TileGap, 2f, 8f, 3f);
        // Movable creates only the parts that are null, so calling it here and again from Tick and
        // Park is cheap. For a Unity object, null includes one that has been destroyed, so these
        // calls also recreate any destroyed part.
        Movable();

        _ring = Ui.Empty(_fx, "Ring");
        _ring.anchorMin = _ring.anchorMax = new Vector2(0.5f, 0.5f);
        _ring.SoftFrame(Ui.Main, 2f);
        // The ring ignores raycasts, so the pointer still reaches the tiles under it.
        _ring.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
        _ring.gameObject.SetActive(false);
        _reason = Ui.Label(_fx, "", 15f, Ui.Warn, TextAlignmentOptions.Center, false, true);
        _reason.rectTransform.anchorMax = _reason.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        _reason.rectTransform.sizeDelta = new Vector2(420f, 22f);
        _reason.gameObject.SetActive(false);
        _plus = Ui.Label(_fx, "", 16f, Ui.Main, TextAlignmentOptions.Center, shrink: false);
        _plus.rectTransform.anchorMax = _plus.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        _plus.rectTransform.sizeDelta = new Vector2(TileHeight, 22f);
        _plus.gameObject.SetActive(false);
        // Every token gets four pooled images, created disabled and centred, so no images are made
        // while the effect plays.
        for (var u = 0; u < Tokens.Length; u++) {
            Tokens[u].Images = new Image[4];
            for (var v = 0; v < 4; v++) {
                var p = Ui.Panel(_fx, "Token", Ui.Main);
                p.rectTransform.anchorMax = p.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                p.rectTransform.sizeDelta = new Vector2(10f, 10f);
                p.enabled = false;
                Tokens[u].Images[v] = p;
            }
        }
    }

    private static void Movable() {
        if (_cursor == null) {
            _cursor = Ui.Label(_fx, ">", 19f, Ui.Main, TextAlignmentOptions.TopLeft, shrink: false);
            _cursor.gameObject.SetActive(false);
        }

        if (_charge == null) {
            _charge = Ui.Empty(_fx, "Charge");
            // The charge is a scanline texture stretched over its rect, plus a 2px edge anchored
            // to its right side at full height. The edge therefore follows the right end as the
            // charge's width changes.
            _chargeLines = Ui.Empty(_charge, "Lines").gameObject.AddComponent<RawImage>();
            _chargeLines.texture = UiKit.Scanline();
            _chargeLines.color = Ui.Shade(0.3f);
            _chargeLines.raycastTarget = false;
            _chargeLines.rectTransform.Stretch();
            _chargeEdge = Ui.Panel(_charge, "Edge", Ui.Main);
            _chargeEdge.rectTransform.anchorMin = new Vector2(1f, 0f);
            _chargeEdge.rectTransform.pivot = _chargeEdge.rectTransform.anchorMax = Vector2.one;
            _chargeEdge.rectTransform.sizeDelta = new Vector2(2f, 0f);
            _charge.gameObject.SetActive(false);
        }

        if (_flash == null) {
            _flash = Ui.Panel(_fx, "Flash", Color.clear);
            _flash.gameObject.SetActive(false);
        }

        if (_block == null) {
            _block = Ui.Panel(_fx, "Block", Ui.Main);
            // Anchored to the parent's top-left with a bottom-left pivot, so the 10x18 block's
            // position is its lower-left corner measured from the top-left.
            _block.rectTransform.anchorMin = _block.rectTransform.anchorMax = new Vector2(0f, 1f);
            _block.rectTransform.pivot = Vector2.zero;
            _block.rectTransform.sizeDelta = new Vector2(10f, 18f);
            _block.gameObject.SetActive(false);
        }
    }

    // An effect centred on a point: centred anchors, pivot and size.
    private static void Centered(RectTransform rect, float width, float height, Vector2 offset) {
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = offset;
    }

    // A tile's centre in the effect canvas's own coords.
    private static Vector2 Local(RectTransform rect)
        => _fx.InverseTransformPoint(rect.TransformPoint(rect.rect.center));

    internal static void Tick() {
        var me = Client.Local;
        var round = StartOfRound.Instance;
        var now = Time.unscaledTime;

        if (_open) {
            // If the quick menu closed during a key rebind, or within 0.3s after one ended, it is
            // flagged open again and its container is hidden. Without this, the shut check below,
            // which needs isMenuOpen, would hide the screen because of the rebind's key press.
            if (me != null && me.quickMenuManager != null && !me.quickMenuManager.isMenuOpen) {
                if (KeyRebind.Waiting != null || Time.unscaledTime - KeyRebind.EndedAt < 0.3f) {
                    me.quickMenuManager.isMenuOpen = true;
                    if (me.quickMenuManager.menuContainer != null) me.quickMenuManager.menuContainer.SetActive(false);
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
            }

            // Because && binds tighter than ||, the ship-phase and dead checks apply only when the
            // screen is not settings-only. A settings-only screen stays open while dead or away
            // from the ship, as long as the player, the round and the open quick menu exist.
            if (me == null || round == null || !_settingsOnly && (!round.inShipPhase || me.isPlayerDead) ||
                me.quickMenuManager == null || !me.quickMenuManager.isMenuOpen) {
                Plugin.Log.LogInfo($"CareerScreen: shut (orbit {round?.inShipPhase}, dead {me?.isPlayerDead}, menu {me?.quickMenuManager?.isMenuOpen}, settings only {_settingsOnly})");
                Hide();
                return;
            }

            // The career key always closes the screen. The menu key closes it only from the
            // Settings tab; on any other tab, the line below switches to Settings.
            if (Plugin.Keys.CareerScreen.WasPressedThisFrame() ||
                Plugin.Keys.Menu.WasPressedThisFrame() && _tab == Tab.Settings) {
                Close();
                return;
            }
            if (Plugin.Keys.Menu.WasPressedThisFrame()) ShowTab(Tab.Settings);

            // Unlocked again every frame in case the game relocks the cursor while the screen is
            // up.
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;

            Movable();
            Animate(now);
            Changes(now);
            // _xpShown is a fraction moving at 1.4 per second, so filling from 0 to 1 takes about
            // 0.71s. The bar's width is XpBarWidth times that fraction.
            _xpShown = Mathf.MoveTowards(_xpShown, _xpTarget, Time.unscaledDeltaTime * 1.4f);
            _xpBar.rectTransform.sizeDelta = new Vector2(XpBarWidth * _xpShown, _xpBar.rectTransform.sizeDelta.y);
            Hold(now);
            Hover(now);
            Live(now);
            return;
        }

        // A closed screen that is still closing keeps its close animation running.
        if (_closing) Animate(now);
        if (Plugin.Keys.CareerScreen.WasPressedThisFrame()) {
            Open();
            // The fresh photo is shown only if Open really opened the screen.
            if (_open && PhotoShare.Fresh() is { } photo) ShowPhoto(photo);
        } else if (Plugin.Keys.Menu.WasPressedThisFrame()) {
            // The menu key opens the screen settings-only unless the player is alive and the round
            // is in ship phase.
            Open(!(round != null && round.inShipPhase && me != null && !me.isPlayerDead));
            if (_open) ShowTab(Tab.Settings);
        }
    }

    // The host's message changed the rows above, so bring the open screen up to those rows.
    internal static void Changed() {
        // While the screen is closed, pending event flags are dropped instead of kept for later.
        if (!_open) {
            UiEvents.Clear();
            return;
        }

        _changed = true;
    }

    // The focus is in an input field inside the screen. Rebuilding now would pull the field out
    // from under the keyboard, so rebuilds wait while it has focus.
    internal static void ExitBegan() {
        // The counter nests. Only the first field to take focus stamps _gateSince, so later fields
        // don't extend the gate.
        if (_exits++ == 0) _gateSince = Time.unscaledTime;
    }

    internal static void ExitEnded() {
        // Floored at zero, so an unmatched ExitEnded can't drive the count negative.
        if (_exits > 0) _exits--;
    }

    // Rebuilds hold off while a field has focus, but no longer than GateLimit from when the
    // first field took it.
    private static bool Gated => _exits > 0 && Time.unscaledTime - _gateSince < GateLimit;

    // The host's data changed while the screen is open: rebuild now, or later if a field has focus.
    internal static void Refresh() {
        if (!_open || _canvas == null) return;
        // While gated, the rebuild is only owed; Changes runs it once the gate lifts.
        if (Gated) _dirty = true;
        else Rebuild();
    }

    // Act on the events that came in, let a stale gate go, rebuild if one is owed, then play the
    // effects and the replies.
    private static void Changes(float now) {
        if (_changed) {
            _changed = false;
            // A body change always rebuilds, and a crew change rebuilds only while the Crew tab is
            // showing. A footer-only change redraws just the footer. All three flags are then
            // cleared, so a crew change seen on another tab is dropped.
            if (UiEvents.Body || UiEvents.Crew && _tab == Tab.Crew) Refresh();
            else if (UiEvents.Footer) RedrawFooter();
            UiEvents.Crew = UiEvents.Footer = UiEvents.Body = false;
        }

        // Once GateLimit has passed, the focus count is reset. A field that never reports
        // ExitEnded therefore can't hold rebuilds off, and the next ExitBegan stamps a fresh gate
        // time.
        if (_exits > 0 && now - _gateSince >= GateLimit) _exits = 0;
        if (_dirty && !Gated) Rebuild();

        // Effects play only when no rebuild is owed, so they never run against tiles that are
        // about to be replaced.
        if (!_dirty) Play();
        Replies();
    }

    private static void Rebuild() {
        // Cleared first, so a rebuild that some step marks dirty again runs once more on a later
        // frame.
        _dirty = false;
        if (_settingsOnly) _tab = Tab.Settings;
        // Park runs before the clears so that fx parts adopted by tile views are moved back onto
        // _fx and are not lost with the tiles.
        Park();

        foreach (var (key, button) in TabButtons) {
            Highlight(button, key == _tab);
            var shown = !_settingsOnly || key == Tab.Settings;
            if (button.gameObject.activeSelf != shown)
                button.gameObject.SetActive(shown);
        }
        // The tab bar is placed from the enum's numeric value: x = 40 + (int)_tab * TabStep.
        _tabBar.rectTransform.anchoredPosition = new Vector2(40f + (int)_tab * TabStep, -225f);

        Ui.Clear(_body);
        Ui.Clear(_footer);
        Ui.Clear(_views);
        Tiles.Clear();
        Parts.Clear();
        var me = Client.Me;
        // With no record yet, the header shows placeholders and the body stays empty.
        if (me == null) {
            _name.text = "EMPLOYEE FILE";
            _title.text = "Waiting for the host's files...";
            _level.text = "-";
            _xp.text = "";
            _points.text = "-";
            _department.text = "";
            _xpTarget = 0f;
            _spendable = false;
            ClearInfo();
            _infoKey = _infoShownId = null;
            return;
        }

        Header(me);
        // In a draft, spending depends on Waiting. Otherwise it depends on Points.
        _spendable = Client.Latest.Draft ? me.Waiting > 0 : me.Points > 0;

        var tree = _tab == Tab.Tree;
        var listed = _tab == Tab.Today || _tab == Tab.Achievements;
        // The Today and Achievements tabs push the body down by ViewsHeight to fit the view
        // switcher. The tree body is 1056 wide, which leaves room for the info panel, and other
        // tabs are 1620. The height runs down to the footer with 10 to spare.
        var top = BodyTop + (listed ? ViewsHeight : 0f);
        _body.anchoredPosition = new Vector2(40f, -top);
        _body.sizeDelta = new Vector2(tree ? 1056f : 1620f, Height - top - FooterHeight - 10f);
        _info.gameObject.SetActive(tree);
        _hint = "";

        switch (_tab) {
            case Tab.Tree: BuildTree(me); break;
            case Tab.Crew: BuildCrew(); break;
            case Tab.Today: BuildReportsTab(me); break;
            case Tab.Achievements: BuildCareerTab(me); break;
            case Tab.Settings: BuildSettings(); break;
        }

        if (listed) Views();
        Footer(me);
        _crt?.Adopt(_content);

        // Finds the first new tile already under the pointer, so hover carries across a rebuild.
        // ShowHover learns whether the hovered id changed.
        string? hovered = null;
        foreach (var e in Tiles) if (e.Value != null && e.Value.Over) { hovered = e.Key; break; }
        var changed = hovered != _hoverId;
        _hoverId = hovered;
        _hoverBlip = false;
        ShowHover(changed);

        // The wipe plays only on a tab switch, not on data refreshes.
        if (_tabChanged) {
            _tabChanged = false;
            Wipe();
        }
        MarkTabs(me);
    }

    // Set the fx parts back: pooled out, their animation gone, so the next frame draws nothing.
    private static void Park() {
        // Movable runs first so that the non-null assertions below hold.
        Movable();
        Unslide();
        Stow(_cursor!.transform);
        Stow(_charge!);
        Stow(_flash!.transform);
        Sfx.Hum(false, 1f, HoldTime);
        UndoTremble();
    }

    // Hide a fx part, but put it back on fx if a tile's view has adopted it.
    private static void Stow(Transform part) {
        if (part == null) return;
        // Reparented with worldPositionStays false, so the part keeps its local layout under _fx.
        if (part.parent != _fx) part.SetParent(_fx, false);
        part.gameObject.SetActive(false);
    }

    // The footer redrawn where the host has changed only the footer, the tiles left as they are.
    private static void RedrawFooter() {
        // Takes the same guards as Refresh, plus a missing record, and leaves the tiles alone.
        if (!_open || _canvas == null) return;
        var me = Client.Me;
        if (me == null) return;
        Ui.Clear(_footer);
        Footer(me);
        _crt?.Adopt(_footer);
        Plugin.Log.LogInfo("Career screen: footer redrawn, the tiles kept");
    }

    // A folder tab. The active one gets the main colour for its frame and its label.
    private static void Highlight(HoverTile tab, bool on) {
        tab.Normal = Ui.Window;
        tab.Hover = Ui.SurfaceHover;
        tab.FrameNormal = on ? Ui.Main : Ui.Line;
        tab.FrameHover = Ui.Main;
        var label = tab.GetComponentInChildren<TextMeshProUGUI>();
        label.color = on ? Ui.Main : Ui.InkSoft;
        label.fontStyle = FontStyles.Normal;
    }

    private static void ViewLog(PlayerRecord me, ref bool built) {
        built = true;
        // Hook the log's arrival once: it notes the time, and rebuilds if the log is showing.
        if (!_logHooked) {
            _logHooked = true;
            // Subscribed once, because the handler is static and every build of this view would
            // otherwise add another one. It marks a rebuild owed only while the log view is
            // visible and no notice is shown.
            ShipLog.Came += () => {
                _logCame = Time.unscaledTime;
                if (_open && _tab == Tab.Today && _reportsView == View.Log && !_showNotice) _dirty = true;
            };
        }

        // A pending notice takes precedence over the log.
        if (_showNotice && Records.Notice != null) {
            BuildNotice(me);
            return;
        }

        // Ask for the log again unless one came in the last two seconds; on the host the
        // request leaves the dirty flag as it was.
        if (Time.unscaledTime - _logCame > 2f) {
            // If Came fires during Request on the host, its dirty mark is undone, since BuildLog
            // below draws the log anyway.
            var wanted = _dirty;
            ShipLog.Request();
            if (Host.IsHost) _dirty = wanted;
        }
        BuildLog(me);
    }

    private static void ViewReview(PlayerRecord me, ref bool built) {
        built = true;
        // Clears every reference from the previous review build before anything new is placed, so
        // the animation never touches destroyed objects.
        ReviewFill.Clear();
        for (var n = 0; n < ReviewNumbers.Length; n++) ReviewNumbers[n] = null;
        _reviewWriteUps = null;
        ReviewRowOf.Clear();
        ReviewCrewBoxes.Clear();
        _reviewGrade = null;
        _reviewFeedback = null;
        // An explicitly chosen report wins; otherwise the latest one is used.
        var report = _reviewReport ?? LatestReview();
        if (report == null) {
            EmptyView("No review yet. Every quota met ends with a performance review of the days you worked.");
            return;
        }

        var width = _body.rect.width;
        var height = _body.rect.height;
        var data = report.Reviews.Find(review => review.Id == me.Id);

        Ui.Place(Ui.Label(_body, "QUARTERLY PERFORMANCE REVIEW", Gap, Ui.Main), 0f, 0f, width, InfoPad).characterSpacing = 3f;
        Ui.Place(Ui.Label(_body, $"{(me.Name ?? "").ToUpperInvariant()}  {UiKit.Glyph('·')}  THE COMPANY  {UiKit.Glyph('·')}  PERSONNEL DEPARTMENT",
            13f, Ui.InkFaint), 0f, 34f, width, 18f).characterSpacing = 3f;

        // Without a grade, the review shows the unrated text and the crew strip. Passing
        // float.MaxValue shows the final state at once, and _reviewEnd is 0.
        if (data == null || data.Grade == "-") {
            Ui.Place(Ui.Label(_body, "NOT RATED", 40f, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0f, 90f, width, CharsPerSecond).characterSpacing = 4f;
            Ui.Place(Ui.Label(_body, "No days worked this quota, so there's nothing to grade.", 18f,
                Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true), 0f, 146f, width, LogLine);
            _reviewEnd = 0f;
            ReviewCrewStrip(report, height);
            ApplyReview(float.MaxValue, false);
            return;
        }

        // The four sections, each a row of ten segments with the score beside it.
        var labels = new[] { "SCRAP", "SURVIVAL", "TEAMWORK", "HAZARD" };
        var scores = new[] { data.Scrap, data.Survival, data.Teamwork, data.Hazard };
        for (var i = 0; i < 4; i++) {
            var y = 74f + i * 70f;
            Ui.Place(Ui.Label(_body, labels[i], 18f, Ui.Ink, TextAlignmentOptions.TopLeft), 0f, y + 4f, BarcodeWidth, Gap).characterSpacing = 2f;
            // Segments = round(10 * score / max), clamped to 0..10. Any score above zero gets at
            // least one. With a max of 100, a score of 4 gives round(0.4) = 0, raised to 1, and a
            // score of 57 gives 6.
            var segments = Mathf.Clamp(Mathf.RoundToInt(10f * scores[i] / ReviewMax[i]), 0, 10);
            if (scores[i] > 0) segments = Mathf.Max(1, segments);
            ReviewRowSegments[i] = segments;
            ReviewRowScore[i] = scores[i];
            for (var s = 0; s < 10; s++) {
                var frame = Ui.Place(Ui.Panel(_body, "Segment", Ui.Shade(WipeTime)), 150f + s * 36f, y, InfoPad, ReadyPipSize);
                // Only filled segments go into ReviewFill, each paired with its row index in
                // ReviewRowOf, and these are what the timeline fills in order.
                if (s < segments) {
                    ReviewFill.Add(frame);
                    ReviewRowOf.Add(i);
                }
            }
            ReviewNumbers[i] = Ui.Place(Ui.Label(_body, "", 20f, Ui.Main, TextAlignmentOptions.TopRight), 510f, y + 2f, 110f, LogLine);
        }
        const float writeY = 354f;
        var writeRoom = Ui.Place(Ui.Empty(_body, "Write-ups"), 0f, writeY, 620f, CharsPerSecond);
        _reviewWriteUps = writeRoom.gameObject.AddComponent<CanvasGroup>();
        // Each write-up is shown as a 5-point deduction. Three or more add the hearing and
        // grade-cap line.
        if (data.WriteUps > 0) {
            Ui.Place(Ui.Label(writeRoom, $"WRITE-UPS {UiKit.Glyph('·')} {data.WriteUps}", 18f, Ui.Warn, TextAlignmentOptions.TopLeft),
                0f, 4f, 300f, Gap).characterSpacing = 2f;
            Ui.Place(Ui.Label(writeRoom, $"-{5 * data.WriteUps}", 20f, Ui.Warn, TextAlignmentOptions.TopRight), 510f, 2f, 110f, LogLine);
            if (data.WriteUps >= 3)
                Ui.Place(Ui.Label(writeRoom, $"DISCIPLINARY HEARING  {UiKit.Glyph('·')}  GRADE CAPPED AT C", 13f,
                    Ui.Warn, TextAlignmentOptions.TopLeft), 0f, InfoPad, 620f, 18f).characterSpacing = 2f;
        }

        // The grade stamp, with the score and any PIP note under it.
        const float left = 690f;
        _reviewLetter = data.Grade;
        var stamp = GradeColor(data.Grade);
        _reviewGrade = Ui.Place(Ui.Empty(_body, "Grade"), left, 74f, GradeBox, GradeBox);
        // The pivot moves to the centre and the position is shifted to match. That centred
        // position is stored as home for the stamp's animation.
        _reviewGrade.pivot = new Vector2(0.5f, 0.5f);
        _reviewGrade.anchoredPosition += new Vector2(90f, -90f);
        _reviewGradeHome = _reviewGrade.anchoredPosition;
        _reviewGradeGroup = _reviewGrade.gameObject.AddComponent<CanvasGroup>();
        Ui.Panel(_reviewGrade, "Back", Ui.Window).rectTransform.Stretch();
        Ui.Frame(_reviewGrade, stamp, 3f);
        Ui.Label(_reviewGrade, data.Grade, 132f, stamp, TextAlignmentOptions.Center).rectTransform.Stretch();
        _reviewFlash = Ui.Panel(_reviewGrade, "Flash", Ui.Main);
        _reviewFlash.rectTransform.Stretch();
        _reviewFlash.enabled = false;
        Ui.Place(Ui.Label(_body, $"SCORE {data.Score} / 100", 15f, Ui.InkSoft, TextAlignmentOptions.Center),
            left - 20f, 266f, 220f, 20f).characterSpacing = 2f;

        // A "PIP completed" line for this player outranks the F grade's PIP tag. Other grades
        // without that line get no tag.
        var bonus = report.Lines.Exists(line => line.Id == me.Id && line.Label == "PIP completed");
        var tag = bonus ? "PIP COMPLETED" : data.Grade == "F" ? "PLACED ON A PIP" : "";
        if (tag != "")
            Ui.Place(Ui.Label(_body, tag, 15f, bonus ? Ui.Main : Ui.Warn, TextAlignmentOptions.Center),
                left - 40f, 290f, 260f, 20f).characterSpacing = 2f;

        // Sums this player's bonus lines from the review grade or a completed PIP. The label is
        // shown only when the sum is positive.
        var bonusXp = report.Lines.Where(line => line.Id == me.Id && line.Bonus &&
            (line.Label.StartsWith("Review grade") || line.Label == "PIP completed")).Sum(line => line.Xp);
        if (bonusXp > 0) Ui.Place(Ui.Label(_body, $"+{bonusXp} XP", 17f, Ui.Main, TextAlignmentOptions.Center),
            left - 20f, 314f, 220f, 22f);

        // The feedback beside the stamp: a heading, a rule under it, and the lines the review picked.
        var noteX = left + GradeBox + 70f;
        Ui.Place(Ui.Label(_body, "COMPANY FEEDBACK", 14f, Ui.InkSoft, TextAlignmentOptions.TopLeft),
            noteX, 74f, width - noteX, 18f).characterSpacing = 3f;
        Ui.Place(Ui.Panel(_body, "Line", Ui.Accent(CancelAfter)), noteX, 98f, width - noteX, 1f);
        // Each feedback id becomes a "> " line with a blank line between them. A null list gives
        // an empty note.
        var note = string.Join("\n\n", (data.Feedback ?? new List<int>()).Select(id => "> " + Reviews.Line(id)));
        _reviewFeedback = Ui.Place(Ui.Label(_body, note, 19f, Ui.Ink, TextAlignmentOptions.TopLeft, true, true), noteX, 110f, width - noteX, 260f);

        ReviewCrewStrip(report, height);

        // The timeline, in seconds from the open: the segments fill, the grade lands, then the
        // crew boxes and the typed feedback follow.
        var total = ReviewFill.Count;
        // The grade lands after a 0.15s lead-in, one SegmentStep per filled segment, and
        // RefuseAfter. Typing starts CancelAfter later, and the crew boxes appear FlashTime after
        // the grade.
        _reviewGradeAt = 0.15f + total * SegmentStep + RefuseAfter;
        _reviewTypeAt = _reviewGradeAt + CancelAfter;
        _reviewCrewAt = _reviewGradeAt + FlashTime;
        // Long feedback types faster so it ends by ReviewLongest; the whole read is capped.
        var telling = note.Length / CharsPerSecond;
        // If typing at CharsPerSecond would run past ReviewLongest, the speed becomes length
        // divided by the time left. The 0.5s floor keeps the divisor positive when typing starts
        // at or after ReviewLongest.
        _reviewCps = _reviewTypeAt + telling > ReviewLongest
            ? note.Length / Mathf.Max(0.5f, ReviewLongest - _reviewTypeAt)
            : CharsPerSecond;
        // The end is whichever finishes later, typing or the crew boxes at 0.15s each, plus
        // RefuseAfter. It is capped at 5.9s.
        _reviewEnd = Mathf.Min(5.9f, Mathf.Max(_reviewTypeAt + note.Length / _reviewCps,
            _reviewCrewAt + ReviewCrewBoxes.Count * 0.15f) + RefuseAfter);
        // If the review has already started playing, a rebuild resumes at the elapsed time.
        // Otherwise the final state is shown.
        ApplyReview(_reviewStart >= 0f ? Time.unscaledTime - _reviewStart : float.MaxValue, false);
    }
}
