/*
 * Builds and runs a modal career window with a header, a row of tabs, a body, a footer, and layers
 * for moving effects and scanlines. Build creates every piece once and leaves it hidden. Tick runs
 * the open screen each frame: it handles keys, keeps the cursor free, shuts the screen when the
 * mode flags (_settingsOnly, _clipsOnly) no longer match the game state, and drives the
 * animations. Changed only sets a flag; Changes acts on it in the next tick, either with a full
 * Refresh or with a redraw of the footer alone. Refresh calls Rebuild unless exit animations hold
 * the gate (ExitBegan/ExitEnded, capped by GateLimit), in which case _dirty keeps the rebuild for
 * later. Rebuild first makes sure the current tab is allowed, then clears the body and draws the
 * active tab again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BrariDex;

// The career screen: one window with tabs for upgrades, the crew, reports,
// career, clips, settings and host settings.
// The CareerScreen key opens and closes it; the menu key opens it on its
// settings tab.
internal static partial class CareerScreen {
    /// <summary>
    /// Creates the whole window once and hides it at the end. Tick's open branch and Rebuild use
    /// these fields without null checks, so they would throw if reached before Build has run.
    /// </summary>
    private static void Build() {
        Ui.PrepareModern();
        _canvas = Ui.Canvas("BrariDex Career Screen", 90);
        // DontDestroyOnLoad keeps the canvas alive across scene loads, so Build does not need to
        // run again after a scene change.
        UnityEngine.Object.DontDestroyOnLoad(_canvas.gameObject);
        _group = _canvas.gameObject.AddComponent<CanvasGroup>();

        // A dark shade over the whole screen, then the frame
        RectTransform shade = Ui.Box(_canvas.transform, "Shade", new Color(0f, 0f, 0f, 0.96f), false);
        // Turning on raycastTarget makes the full-screen shade catch pointer events, so clicks
        // meant for the window never reach whatever lies behind it.
        shade.GetComponent<Image>().raycastTarget = true;
        Ui.Stretch(shade);
        _frame = Ui.Empty(UiKit.Root(_canvas.transform, "Root"), "Frame");
        // The frame is centred at Width x Height. The 1704x984 border panel below is centred on
        // the same point, so only its rim shows around the window.
        Centered(_frame, Width, Height, Vector2.zero);

        // A bordered window: one dim band around a hard rectangle
        Centered(Ui.Panel(_frame, "Border", Ui.Shade(0.55f)).rectTransform, 1704f,
            984f, Vector2.zero);
        // The window is added after the border, so Unity draws it on top, and it is stretched to
        // fill the frame.
        _window = Ui.Panel(_frame, "Window", Ui.Window).rectTransform;
        Ui.Stretch(_window);

        // One content plane (the CRT adopts it)
        _content = Ui.Empty(_window, "Content");
        Ui.Stretch(_content);
        // A short local alias, used for the rest of the header layout.
        RectTransform content = _content;

        // The level badge (XP fills it along the bottom edge), name, title, department
        Image level = Ui.Place(Ui.Panel(content, "Level", Ui.Surface), Pad, 30f, 128f, 128f);
        Ui.Frame(level.transform, Ui.Main, 2f);
        Ui.Place(Ui.Panel(level.transform, "XP track", Ui.Track), XpBarX, 106f, XpBarWidth, 8f);
        // The XP fill starts at zero width. Each open tick sets its width to XpBarWidth *
        // _xpShown.
        _xpBar = Ui.Place(Ui.Panel(level.transform, "XP", Ui.Main), XpBarX, 106f, 0f, 8f);
        _level = Ui.Place(Ui.Label(content, "", 48f, Ui.Ink), Pad, 44f, 128f, 56f);
        Ui.Place(Ui.Label(content, "LEVEL", 14f, Ui.InkSoft), Pad, 102f, 128f, 20f).characterSpacing = 6f;
        float nameX = 200f;
        _name = Ui.Place(Ui.Label(content, "", 38f, Ui.Ink, TextAlignmentOptions.TopLeft), nameX, 34f, 1000f, 46f);
        _title = Ui.Place(Ui.Label(content, "", 22f, Ui.Main, TextAlignmentOptions.TopLeft, false, true), nameX, 84f, 1000f, 30f);

        // Department: one framed chip. Built before the XP line.
        _departmentChip = Ui.Place(Ui.Panel(content, "Department", Ui.Surface), nameX, 124f, 180f, 30f);
        Ui.Frame(_departmentChip.transform, Ui.Main, 1f);
        _department = Ui.Label(_departmentChip.transform, "", 16f, Ui.Main);
        Ui.Stretch(_department.rectTransform);

        _xp = Ui.Place(Ui.Label(content, "", 17f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true), nameX + 196f, 128f, 640f, 26f);

        // One box for the headline number
        RectTransform points = Ui.Place(Ui.Panel(content, "Points", Ui.Surface), 1410f, 34f, 250f, 120f).rectTransform;
        _pointsBox = points;
        Ui.Frame(points.transform, Ui.Line, 1f);
        _points = Ui.Place(Ui.Label(points.transform, "", 58f, Ui.Main), 0f, 10f, 250f, 66f);
        _pointsLabel = Ui.Place(Ui.Label(points.transform, "POINTS TO SPEND", 14f, Ui.InkSoft), 0f, 84f, 250f, 20f);
        _pointsLabel.characterSpacing = 3f;

        // Note the views whose methods are missing
        foreach ((View view, string method) in new[] {
                (View.Log, "ViewLog"),
                (View.Review, "ViewReview"),
                (View.File, "ViewFile"),
                (View.Badges, "ViewBadges"),
                (View.Photos, "ViewPhotos")
            })
            if (typeof(CareerScreen).GetMethod(method,
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static) == null)
                Missing.Add(view);
        // The tabs
        TabButtons.Clear();
        // Button i's left edge ends up at 40 + i * TabStep. Rebuild places the underline at 40 +
        // (int)_tab * TabStep, so the two line up only where each tab's enum value equals its
        // position in this list.
        float tabX = Pad;
        foreach ((Tab tab, string label) in new[] {
                (Tab.Tree, "UPGRADES"),
                (Tab.Crew, "CREW"),
                (Tab.Today, "REPORTS"),
                (Tab.Achievements, "CAREER"),
                (Tab.Clips, "CLIPS"),
                (Tab.Settings, "SETTINGS"),
                (Tab.Host, "HOST SETTINGS")
            }) {
            Tab keep = tab; // capture for the closure
            HoverTile button = Ui.MenuButton(content, label, 18f, () => {
                // Clicking the tab already shown does nothing, unless a picking or borrowing state
                // is active or a photo is shown on the clips tab. In those cases the click runs
                // through and resets that state.
                if (_tab == keep && !_picking && !_borrowing && (keep != Tab.Clips || _photoShown == null))
                    return;
                // Clearing _photoShown means the clips tab is drawn again without the photo that
                // was shown.
                if (keep == Tab.Clips)
                    _photoShown = null;
                _tab = keep;
                _picking = _borrowing = false;
                // _tabChanged tells Rebuild to reset both scroll positions and to run Wipe.
                _tabChanged = true;
                Sfx.Play(Cue.Press, 1f, 1f);
                // Refresh may postpone this rebuild while an exit animation holds the gate.
                Refresh();
            }, false, true);
            Ui.Place(button.Fill, tabX, TabY, TabWidth, 46f);
            // Rebuild walks TabButtons to highlight each button and to show or hide it.
            TabButtons[tab] = button;
            tabX += TabStep;
        }
        // A 3-pixel underline at y 225. Rebuild moves it sideways under the active tab.
        _tabBar = Ui.Place(Ui.Panel(content, "Tab bar", Ui.Main), Pad, 225f, TabWidth, 3f);
        // A divider under the tabs
        Ui.Place(Ui.Box(content, "Line", Ui.Accent(0.10f), false), Pad, 236f, 1620f, 1f);

        // The views strip Refresh opens above the body on the report tabs
        _views = Ui.Place(Ui.Empty(content, "Views"), Pad, 246f, 1620f, 28f);

        // What the active tab draws
        _body = Ui.Place(Ui.Empty(content, "Body"), Pad, BodyTop, 1620f, 628f);
        // The mask is added disabled, so the body is not clipped until something turns it on.
        _wipeMask = _body.gameObject.AddComponent<RectMask2D>();
        _wipeMask.enabled = false;

        // The info panel begins at x 1120. On the upgrades tab Rebuild narrows the body to 1056,
        // so the body ends at 40 + 1056 = 1096, leaving a 24-pixel gap before the panel.
        _info = Ui.Place(Ui.Empty(content, "Info"), 1120f, BodyTop, InfoWidth, 628f);

        // The legend line
        _footer = Ui.Place(Ui.Empty(content, "Footer"), Pad, 888f, 1620f, FooterHeight);

        // The moving graphics: the cursor, the highlight, the charge bar, the badge
        // ring, the toasts.
        // Their own plane, above the content
        _fx = Ui.Empty(_window, "Moving");
        Ui.Stretch(_fx);
        // A nested Canvas gives the moving plane its own layer. Because it is a later sibling of
        // the content, it draws above the content.
        _fx.gameObject.AddComponent<Canvas>();
        BuildRigs();

        // The scanlines above everything
        RectTransform scan = Ui.Empty(_window, "Scanlines");
        Ui.Stretch(scan);
        // The scanlines are created after the moving plane, so they draw above it.
        scan.gameObject.AddComponent<Canvas>();
        _scanlines = scan.gameObject.AddComponent<RawImage>();
        _scanlines.texture = Ui.ScanlineTexture();
        // With raycastTarget off, the full-window scanlines never swallow clicks meant for the
        // controls beneath them.
        _scanlines.raycastTarget = false;

        _scanlines.uvRect = new Rect(0f, 0f, 1f, 326.66666f);

        // Brackets at the frame's corners
        _windowBrackets = Fx.NewBrackets(Ui.Shade(0.55f), 36f, 2f, 14f, 14f);
        _windowBrackets.Attach(_frame, false);

        // The CRT over the window, colouring the content
        _crt = Fx.NewCrt(_window, Ui.Main);
        _crt.Adopt(_content);

        // The flag makes sure OnReplied is subscribed only once. If Build ran again without it,
        // another handler would be added and each reply would be handled more than once.
        if (!_repliesHooked) {
            _repliesHooked = true;
            Client.Replied += OnReplied;
        }
        // The window is built hidden and stays inactive until something opens it.
        _canvas.gameObject.SetActive(false);
    }

    // The moving graphics, on their own plane
    private static void BuildRigs() {
        // One pip above each of the first five tabs
        TabPips.Clear();
        // Only the first five tabs get a pip; settings and host settings have none. Index t
        // matches the button order in Build, because these five come first there.
        Tab[] pipped = { Tab.Tree, Tab.Crew, Tab.Today, Tab.Achievements, Tab.Clips };
        for (int t = 0; t < pipped.Length; t++) {
            Image pip = Ui.Panel(_fx, "Tab pip", Ui.Main);
            // Sets the pip at the right end of tab t's button. For t = 0 the x is 40 + TabWidth -
            // 4, and each later pip moves right by TabStep.
            Ui.Place(pip.rectTransform, Pad + t * TabStep + TabWidth - 4f, 172f, 8f, 8f);
            pip.enabled = false;
            TabPips[pipped[t]] = pip;
        }
        // The glow uses the same rectangle as the points box in Build, but lives on the moving
        // plane so it can animate over the content.
        _pointsGlow = Ui.Frame(Ui.Place(Ui.Empty(_fx, "Points glow"), 1410f, 34f,
            250f, 120f), Ui.Main, 1f);
        _pointsGlow.enabled = false;
        _pointsCursor = Ui.Place(Ui.Panel(_fx, "Points cursor", Ui.InkSoft), 0f,
            0f, 8f, 14f);
        // With _cursorFor cleared, the cursor points at no element until it is placed again.
        _cursorFor = null;
        _pointsCursor.enabled = false;
        _selectRig = Fx.NewBrackets(Ui.Main, 12f, 2f, 8f, 3f);
        _selectRig.Breathe = true;
        _hoverRig = Fx.NewBrackets(Ui.Shade(0.5f), 12f, 2f, 8f, 3f);
        // Creates the cursor, charge bar, flash and block on this same plane.
        Movable();

        _ring = Ui.Empty(_fx, "Ring");
        _ring.anchorMin = _ring.anchorMax = new(0.5f, 0.5f);
        UiKit.SoftFrame(_ring, Ui.Main, 2f);
        // blocksRaycasts is off, so the ring never intercepts clicks on the tiles it surrounds.
        _ring.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
        _ring.gameObject.SetActive(false);

        _reason = Ui.Label(_fx, "", 15f, Ui.Warn, TextAlignmentOptions.Center, false, true);
        _reason.rectTransform.anchorMin = _reason.rectTransform.anchorMax = new(0.5f, 0.5f);
        _reason.rectTransform.sizeDelta = new(420f, 22f);
        _reason.gameObject.SetActive(false);

        _plus = Ui.Label(_fx, "", 16f, Ui.Main);
        _plus.rectTransform.anchorMin = _plus.rectTransform.anchorMax = new(0.5f, 0.5f);
        _plus.rectTransform.sizeDelta = new(80f, 22f);
        _plus.gameObject.SetActive(false);

        // Every token gets four images, each created hidden and anchored at the plane's centre.
        for (int b = 0; b < Tokens.Length; b++) {
            Tokens[b].Images = new Image[4];
            for (int i = 0; i < 4; i++) {
                Image bit = Ui.Panel(_fx, "Token", Ui.Main);
                bit.rectTransform.anchorMin = bit.rectTransform.anchorMax = new(0.5f, 0.5f);
                bit.rectTransform.sizeDelta = new(10f, 10f);
                bit.enabled = false;
                Tokens[b].Images[i] = bit;
            }
        }

    }

    // The cursor, the charge bar, the flash and the block, each built when missing
    private static void Movable() {
        // Each null check lets this run every tick and from Park at little cost. Unity's == null
        // is also true for a destroyed object, so an effect that was destroyed is rebuilt.
        if (_cursor == null) {
            _cursor = Ui.Label(_fx, ">", 19f, Ui.Main, TextAlignmentOptions.TopLeft);
            _cursor.gameObject.SetActive(false);
        }
        if (_charge == null) {
            _charge = Ui.Empty(_fx, "Charge");

            // The scanlines inside the bar
            _chargeLines = Ui.Empty(_charge, "Lines").gameObject.AddComponent<RawImage>();
            _chargeLines.texture = UiKit.Scanline();
            _chargeLines.color = Ui.Shade(0.3f);
            _chargeLines.raycastTarget = false;
            Ui.Stretch(_chargeLines.rectTransform);
            _chargeEdge = Ui.Panel(_charge, "Edge", Ui.Main);
            RectTransform edge = _chargeEdge.rectTransform;
            // The anchors span the bar's right side from bottom to top, and the pivot sits at the
            // top-right. With a width of 2 and no height offset, this makes a 2-pixel line along
            // the whole right edge.
            edge.anchorMin = new(1f, 0f);
            edge.anchorMax = edge.pivot = Vector2.one;
            edge.sizeDelta = new(2f, 0f);
            _charge.gameObject.SetActive(false);
        }
        if (_flash == null) {
            _flash = Ui.Panel(_fx, "Flash", Color.clear);
            _flash.gameObject.SetActive(false);
        }
        if (_block == null) {
            _block = Ui.Panel(_fx, "Block", Ui.Main);
            RectTransform block = _block.rectTransform;
            // Anchored at the parent's top-left corner with a bottom-left pivot, so
            // anchoredPosition sets the block's bottom-left corner relative to that corner.
            block.anchorMin = block.anchorMax = new(0f, 1f);
            block.pivot = Vector2.zero;
            block.sizeDelta = new(10f, 18f);
            _block.gameObject.SetActive(false);
        }
    }

    // Anchored and pivoted about its middle, so a rig scaled from rest at (1,1)
    // eases about its own centre, not its corner or its parent's
    private static void Centered(RectTransform rect, float width, float height, Vector2 offset) {
        // For example, Build's call for the frame puts the frame's middle on its parent's middle,
        // sized Width x Height.
        rect.anchorMin = rect.anchorMax = rect.pivot = new(0.5f, 0.5f);
        rect.sizeDelta = new(width, height);
        rect.anchoredPosition = offset;
    }

    // A rect's centre in the moving plane's own space
    private static Vector2 Local(RectTransform rect) => _fx.InverseTransformPoint(
        rect.TransformPoint(rect.rect.center));

    /// <summary>
    /// Timing uses unscaled time, so the screen animates even when Time.timeScale is zero.
    /// </summary>
    internal static void Tick() {
        PlayerControllerB local = Client.Local;
        StartOfRound round = StartOfRound.Instance;
        float now = Time.unscaledTime;

        if (_open) {
            // While a key is being rebound (or just was), keep the quick menu
            // flagged open with its container hidden and the cursor free
            if (local != null && local.quickMenuManager != null
                    && !local.quickMenuManager.isMenuOpen
                    && (KeyRebind.Waiting != null
                        || Time.unscaledTime - KeyRebind.EndedAt < 0.3f)) {
                // Forcing isMenuOpen during a rebind, and for 0.3 s after one ends, stops the shut
                // check below from closing the screen in the middle of a key change.
                local.quickMenuManager.isMenuOpen = true;
                if (local.quickMenuManager.menuContainer != null)
                    local.quickMenuManager.menuContainer.SetActive(false);
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            // The screen shuts when its mode no longer fits the game state, or
            // the quick menu is no longer open
            if (local == null || round == null || (!_settingsOnly && !_clipsOnly && (!round.inShipPhase || local.isPlayerDead))
                          || (_clipsOnly && (round.inShipPhase || !local.isPlayerDead))
                          || local.quickMenuManager == null || !local.quickMenuManager.isMenuOpen) {
                Plugin.Log.LogInfo($"CareerScreen: shut (orbit {round?.inShipPhase}, dead {local?.isPlayerDead}, menu {local?.quickMenuManager?.isMenuOpen}, settings only {_settingsOnly})");
                Release(); Hide();
            }
            else {
                // The CareerScreen key always closes the screen. The menu key closes it only from
                // settings or host settings; on any other tab the next branch switches to
                // settings.
                if (Plugin.Keys.CareerScreen.WasPressedThisFrame()
                    || (Plugin.Keys.Menu.WasPressedThisFrame()
                        && (_tab == Tab.Settings || _tab == Tab.Host))) {
                    Close();
                    // Returning here skips the animations and hover updates for a screen that has
                    // just closed.
                    return;
                }
                else if (Plugin.Keys.Menu.WasPressedThisFrame()) {
                    // Already open: swap to the settings tab
                    ShowTab(Tab.Settings);
                }

                // Keep the cursor free while the screen is open
                if (Cursor.lockState != CursorLockMode.None)
                    Cursor.lockState = CursorLockMode.None;

                // Movable runs first so the animation steps after it can count on the moving
                // pieces existing.
                Movable();
                Animate(now);
                Changes(now);
                // At 1.4 per second, the bar needs about 0.71 s to go from empty to full, however
                // large the jump in the target.
                _xpShown = Mathf.MoveTowards(_xpShown, _xpTarget, Time.unscaledDeltaTime * 1.4f);
                _xpBar.rectTransform.sizeDelta = new(XpBarWidth * _xpShown, _xpBar.rectTransform.sizeDelta.y);
                // Hold, Hover and Live run after Changes, so they work on the tiles of any rebuild
                // that landed this tick.
                Hold(now);
                Hover(now);
                Live(now);
                TickAccordions();
                TickPhotoViewer();
            }
        }
        else {
            // A closing window still animates through the tick
            if (_closing)
                Animate(now);
            // The clip reel holds every key while it is open
            if (ClipReel.IsOpen)
                return;
            // While closed, only the two keys are read, and nothing at all while the clip reel is
            // open. Which way the screen opens depends on the state: a dead player off the ship
            // gets clips, and anyone else gets the full screen.
            if (Plugin.Keys.CareerScreen.WasPressedThisFrame()) {
                // The dead away from the ship get the clips view
                if (local != null && local.isPlayerDead && round != null && !round.inShipPhase)
                    OpenClips();
                else
                    Open();
                // A photo waiting in the shared queue greets the opening
                // screen
                if (_open && PhotoShare.Fresh() is { } greeting)
                    ShowPhoto(greeting);
            }
            else if (Plugin.Keys.Menu.WasPressedThisFrame()) {
                // The menu key opens the settings tab: settings only unless
                // alive on the ship in orbit
                Open(!(round != null && round.inShipPhase && local != null && !local.isPlayerDead), false);
                // _open is checked because the open call may leave the screen shut; the settings
                // tab is shown only on a screen that opened.
                if (_open)
                    ShowTab(Tab.Settings);
            }
        }
    }

    // Data changed: marked for the next tick while open, else the pending UI
    // events are dropped
    internal static void Changed() {
        // While the screen is closed nothing is kept, so a later opening does not act on stale
        // event flags.
        if (!_open) {
            UiEvents.Clear();
            return;
        }
        _changed = true;
    }

    // Exit animations hold rebuilds back, for at most GateLimit
    internal static void ExitBegan() { if (_exits++ == 0) _gateSince = Time.unscaledTime; }

    /// <summary>
    /// The count never goes below zero, so an extra end call leaves it at zero rather than
    /// negative.
    /// </summary>
    internal static void ExitEnded() {
        if (_exits > 0)
            _exits--;
    }

    /// <summary>
    /// _gateSince is set only when the first of several overlapping exits starts, so later exits do
    /// not extend the GateLimit window.
    /// </summary>
    private static bool Gated => _exits > 0 && Time.unscaledTime - _gateSince < GateLimit;

    /// <summary>
    /// Does nothing while the screen is closed or not yet built.
    /// </summary>
    internal static void Refresh() {
        if (!_open || _canvas == null)
            return;
        // Held by an exit animation: the rebuild lands once the gate opens
        if (Gated) {
            // Changes picks up _dirty and rebuilds once the gate opens or lapses.
            _dirty = true;
            return;
        }
        Rebuild();
    }

    // Applies the changes marked since the last tick, lands a held rebuild,
    // and plays this beat's animation
    private static void Changes(float now) {
        // A body event, or a crew event while the crew tab is shown, triggers a full Refresh.
        // Otherwise a footer event redraws only the footer. All three flags are cleared either
        // way, so a crew event on another tab is dropped.
        if (_changed) {
            _changed = false;
            if (UiEvents.Body || UiEvents.Crew && _tab == Tab.Crew)
                Refresh();
            else if (UiEvents.Footer) {
                RedrawFooter();
            }
            (UiEvents.Crew, UiEvents.Footer, UiEvents.Body) = (false, false, false);
        }
        // A gate held past its limit lapses
        if (_exits > 0 && now - _gateSince >= GateLimit)
            _exits = 0;
        // The lapse check above runs first, so a rebuild held past GateLimit lands on this same
        // tick.
        if (_dirty && !Gated) Rebuild();
        // This beat's animation is skipped while a held rebuild is still waiting, and plays once
        // the rebuild is done.
        if (!_dirty) Play(); // this beat's own animation, whatever produced it
        Replies();
    }

    /// <summary>
    /// _dirty is cleared at the start, so anything that sets it again during this rebuild asks for
    /// a new one.
    /// </summary>
    private static void Rebuild() {
        _dirty = false;
        bool host = Host.IsHost;
        // The seat can be lost between openings (host hands off): don't leave the
        // screen on a tab only the host gets
        if (!host && _tab == Tab.Host)
            _tab = Tab.Settings;
        // The two openings only offer the utility tabs they were opened with
        if (_settingsOnly && _tab != Tab.Settings && !(host && _tab == Tab.Host))
            _tab = Tab.Settings;
        // A clips-only opening allows settings, clips, and host settings for the host; any other
        // tab falls back to clips.
        if (_clipsOnly && _tab != Tab.Settings && _tab != Tab.Clips && !(host && _tab == Tab.Host))
            _tab = Tab.Clips;
        // Park first moves the cursor, charge bar and flash back onto the moving plane, so they
        // are off the body before the body is cleared.
        Park();
        // When the tab has not changed, the current scroll offset of the settings container is
        // kept for the tab being redrawn. A tab change resets both offsets to zero. Both tabs
        // share _settingsInto.
        if (_tab == Tab.Settings && !_tabChanged && _settingsInto is RectTransform settings
            && settings != null) _settingsScrollY = settings.anchoredPosition.y;
        else if (_tab == Tab.Host && !_tabChanged && _settingsInto is RectTransform hostSettings
            && hostSettings != null) _hostScrollY = hostSettings.anchoredPosition.y;
        else if (_tabChanged) { _settingsScrollY = 0f; _hostScrollY = 0f; }
        // Host settings show only for the host, and settings always show. The other tabs show in a
        // full opening; in a clips-only opening only clips shows among them.
        foreach ((Tab tab, HoverTile button) in TabButtons) {
            Highlight(button, tab == _tab);
            bool shown = tab switch {
                Tab.Host => host,
                Tab.Settings => true,
                _ => !(_settingsOnly || _clipsOnly) || (_clipsOnly && tab == Tab.Clips),
            };
            if (button.gameObject.activeSelf != shown)
                button.gameObject.SetActive(shown);
        }
        // The y of -225 matches the underline's placement at 225 in Build. For example, a tab with
        // enum value 2 puts the underline at x 40 + 2 * TabStep.
        _tabBar.rectTransform.anchoredPosition = new(Pad + (int)_tab * TabStep, -225f);

        Ui.Clear(_body);
        Ui.Clear(_footer);
        Ui.Clear(_views);
        Tiles.Clear();
        Parts.Clear();

        // Without a record from the host, the header shows placeholders and the info panel is
        // cleared. The method then returns before any tab content, footer or wipe is drawn.
        PlayerRecord me = Client.Me;
        if (me == null) {
            // Nothing from the host yet
            _name.text = "EMPLOYEE FILE";
            _title.text = "Waiting for the host's files...";
            _level.text = "-";
            _xp.text = "";
            _points.text = "-";
            _department.text = "";
            _xpTarget = 0f;
            _spendable = false;
            ClearInfo();
            _infoKey = null;
            _infoShownId = null;
            return;
        }

        Header(me);
        // During a draft, points count as spendable when Waiting is above zero; otherwise when
        // Points is above zero.
        _spendable = Client.Latest.Draft ? me.Waiting > 0 : me.Points > 0;

        // Only the upgrades tab shows the info panel beside a narrower body,
        // and only the two report tabs draw the views strip above the body
        bool wide = _tab == Tab.Tree;
        bool views = _tab == Tab.Today || _tab == Tab.Achievements;
        // The body starts at BodyTop, lower by ViewsHeight on the two report tabs. Its height is
        // what remains above the footer and a gap, so it shrinks by the same amount.
        float v = BodyTop + (views ? ViewsHeight : 0f);
        _body.anchoredPosition = new(Pad, -v);
        _body.sizeDelta = new(wide ? 1056f : 1620f, Height - v - FooterHeight - 10f);
        _info.gameObject.SetActive(wide);
        _hint = "";

        switch (_tab) {
            case Tab.Tree: BuildTree(me); break;
            case Tab.Crew: BuildCrew(); break;
            case Tab.Today: BuildReportsTab(me); break;
            case Tab.Achievements: BuildCareerTab(me); break;
            case Tab.Clips: BuildClipsTab(me); break;
            case Tab.Settings: BuildSettings(); break;
            case Tab.Host: BuildHostSettings(); break;
        }
        // The views strip is drawn after the tab's own builder has filled the body.
        if (views) Views();

        Footer(me);
        // The tube colours everything the active tab drew
        _crt?.Adopt(_content);

        // Carry the hover over to whichever tile is now under the pointer
        string hovered = null;
        // The first tile that reports the pointer over it becomes the hover. ShowHover is passed
        // true only when that tile differs from the one hovered before the rebuild.
        foreach (KeyValuePair<string, HoverTile> item in Tiles)
            if (item.Value != null && item.Value.Over) { hovered = item.Key; break; }
        bool stay = hovered == _hoverId;
        _hoverId = hovered;
        _hoverBlip = false;
        ShowHover(!stay);

        // A new tab wipes in
        if (_tabChanged) {
            // The flag is cleared here, after the scroll reset above has used it, so the wipe
            // plays once per tab change.
            _tabChanged = false;
            Wipe();
        }

        MarkTabs(me);
    }

    // Puts the moving graphics back on their plane, hidden, and stops the hum
    private static void Park() {
        // Movable runs first so _cursor and _flash are not null before their transforms are read.
        Movable();
        Unslide();
        Stow(_cursor.transform);
        Stow(_charge);
        Stow(_flash.transform);
        Sfx.Hum(false, 1f, 0.6f);
        UndoTremble();
    }

    /// <summary>
    /// Skips a null part. Any other part is put back under the moving plane and hidden.
    /// </summary>
    private static void Stow(Transform part) {
        if (part == null)
            return;
        if (part.parent != _fx)
            part.SetParent(_fx, false);
        part.gameObject.SetActive(false);
    }

    // Redraws only the legend line, keeping the body's tiles
    private static void RedrawFooter() {
        // Like Refresh, does nothing while the screen is closed or not built. It also returns
        // without a player record.
        if (!_open || _canvas == null)
            return;
        PlayerRecord me = Client.Me;
        if (me == null)
            return;
        Ui.Clear(_footer);
        Footer(me);
        // Only the footer is re-adopted, since it is the only part redrawn.
        _crt?.Adopt(_footer);
        Plugin.Log.LogInfo("Career screen: footer redrawn, the tiles kept");
    }

    /// <summary>
    /// The active tab gets the main colour for its frame and label. Other tabs get the line frame
    /// and the soft ink label, and every tab frames in the main colour on hover.
    /// </summary>
    private static void Highlight(HoverTile tab, bool on) {
        tab.Normal = Ui.Window;
        tab.Hover = Ui.SurfaceHover;
        tab.FrameNormal = on ? Ui.Main : Ui.Line;
        tab.FrameHover = Ui.Main;
        // Only the first label found under the button is recoloured, a hidden tab's too.
        TextMeshProUGUI label = tab.GetComponentInChildren<TextMeshProUGUI>(true);
        label.color = on ? Ui.Main : Ui.InkSoft;
        label.fontStyle = FontStyles.Normal;
    }

    // The log view: asks for a fresh report at most every two seconds
    private static void ViewLog(PlayerRecord me, ref bool built) {
        // Always marks the view as built, including when the notice is shown instead of the log.
        built = true;
        // The report handler is subscribed once, on the first time the log view is built.
        if (!_logHooked) {
            _logHooked = true;
            // A new report rebuilds the open log view
            ShipLog.Came += () => {
                _logCame = Time.unscaledTime;
                // _logCame is stamped for every report, but a rebuild is marked only when the log
                // view is actually on screen.
                if (_open && _tab == Tab.Today && _reportsView == View.Log && !_showNotice)
                    _dirty = true;
            };
        }
        // A pinned notice shows instead of the log
        if (_showNotice && Records.Notice != null) { BuildNotice(me); return; }
        // Requests are spaced by two seconds after the last report. For example, with a report at
        // 10.0 s, a build at 11.5 s sends nothing and a build at 12.1 s sends a request.
        if (Time.unscaledTime - _logCame > 2f) {
            // If the host's request delivers a report during this build, the handler above would
            // set _dirty and schedule another rebuild. Restoring the saved flag avoids that.
            bool was = _dirty;
            ShipLog.Request();
            // The host's own request leaves the dirty flag as it was
            if (Host.IsHost)
                _dirty = was;
        }
        // The log is drawn from the data on hand, whether or not a request was just sent.
        BuildLog(me);
    }
}
