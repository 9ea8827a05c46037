/*
 * Shows a scanner panel that rises over the lower screen while the skill key is held, and lets the
 * player pick and fire one skill on what the panel frames. Frame runs every frame. It builds the
 * canvas the first time the panel must show, moves the raise value _t, turns the game's input
 * actions off and back on, and tells the host when the held state changes. Once the panel is
 * mostly up, Work reads the mouse: the wheel steps through tabs, a timed Search chooses the lock
 * through FindLock and Pick, the middle button rotates Fitting, the right button pings, and a held
 * left button fills the bar until Press activates. Effects runs Signal on a timer, and the
 * resulting Interference drives the noise, ghosts, slices, flicker and signal bars. Draw then
 * places the outline and label, and Reset clears the shared static state between sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DradeBex;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BrariDex;

/// <summary>
/// The crew's handheld scanner. Hold the skill key and it rises into view over
/// the lower part of the screen like a lifted tablet: an amber CRT that glitches
/// with interference from power cuts, weather, distance and nearby monsters.
/// The view picks one usable skill for whatever the player is looking at;
/// holding the left button fills the bar and fires it off. Raising it silences
/// the game's item switch, item use and scan actions so they cannot clobber
/// the mouse buttons.
///
/// Built in code, no assets.
/// </summary>
internal static class Tablet
{
    /// <summary>
    /// _t moves by unscaledDeltaTime divided by these times, so a full raise takes 0.17 s and a
    /// full lowering 0.12 s. At 60 fps a raise step is about 0.098 per frame.
    /// </summary>
    const float RaiseSeconds = 0.17f;
    const float LowerSeconds = 0.12f;
    /// <summary>
    /// Work searches again once this many unscaled seconds have passed. Zeroing _nextSearch forces
    /// a search on the next Work frame.
    /// </summary>
    const float SearchEvery = 0.1f;
    const float ListEvery = 1f; // how often the doors, terminals, entrances and bodies are sought afresh
    const float TabsEvery = 0.25f; // tab strip rebuilds and signal checks

    /// <summary>
    /// Draw blanks the status line after this long. While a warning status is still live, the light
    /// shows the warning colour.
    /// </summary>
    const float StatusSeconds = 3f;
    static readonly string[] Blocked = { "SwitchItem", "ActivateItem", "PingScan" }; // the game's actions the raised tablet silences
    /// <summary>
    /// Gather drops any candidate whose aim point is farther than this from the camera.
    /// </summary>
    const float Reach = 42f;
    /// <summary>
    /// Sync runs every frame but sends at most once per gap. A change made inside the gap goes out
    /// on the first frame after it.
    /// </summary>
    const float SyncGap = 0.15f;

    // ---- handling / layout ----
    const float SnapSeconds = 0.12f; // a fresh lock settles the outline here
    const float Width = 1800f, Height = 880f; // the panel in its own pixels
    const float Side = 30f, Top = 30f, Chin = 40f; // around the glass
    const float Bar = 46f, Foot = 38f; // the strips at either edge of the glass
    const float CenterY = -30f; // where the panel rests, a little below the middle

    /// <summary>
    /// Body colours the bezel strips. Strip colours the top bar and the foot strip over the glass.
    /// </summary>
    static readonly Color Body = new(0.035f, 0.04f, 0.035f, 0.94f);
    static readonly Color Strip = new(0.02f, 0.025f, 0.02f, 0.72f);

    // ---- state ----
    internal static float Lift { get; private set; }
    /// <summary>
    /// _t runs from 0 (down) to 1 (fully raised). Showing is true for the whole rise and fall, so
    /// effects and drawing run during both; Up is true only at full height.
    /// </summary>
    internal static bool Showing => _t > 0f;
    internal static bool Up => _t >= 1f;
    /// <summary>
    /// ViewNow is the glass between the top bar and the foot, in canvas units measured from the
    /// canvas centre. Place recomputes it each frame, and Gather, Outline and Draw clip against it.
    /// </summary>
    internal static Rect ViewNow { get; private set; }
    /// <summary>
    /// GripPoint is the panel's lower-left grip, given as a 0..1 fraction of the canvas size.
    /// </summary>
    internal static Vector2 GripPoint { get; private set; }

    /// <summary>
    /// Build creates the canvas on first show. It is kept until Reset drops the reference.
    /// </summary>
    static Canvas _canvas;
    /// <summary>
    /// _back and _front are children of one root and are posed identically by Place. _view sits
    /// beside the root on the canvas and only moves and resizes, without the tilt.
    /// </summary>
    static RectTransform _back, _front, _view, _lockBox, _barFill, _barBack, _glass;
    static CanvasGroup _backGroup, _frontGroup, _viewGroup;

    // The panel's view rect. Everything a skill draws on the panel is parented
    // under it, so it turns off, fades and moves with the panel for free.
    internal static RectTransform Overlay => _view;

    // A free corner of the glass, above the foot strip.
    internal static RectTransform Corner { get; private set; }

    /// <summary>Something to draw on the panel, parented in <see cref="Overlay"/>. Fires
    /// every frame the tablet is showing, wrapped in a try, so it explains a failure
    /// rather than causing one. Never while down.</summary>
    internal static event Action Drawing;

    static TextMeshProUGUI _title, _label, _legend, _status, _empty, _clock;
    static Image _led;
    /// <summary>
    /// _ghosts are two coloured frames that split apart during a burst. _slices are six bars drawn
    /// at random across the glass during a burst.
    /// </summary>
    static Image[] _ghosts, _slices;
    static RawImage _noise;
    static Fx.Crt _crt;
    static RectTransform _tabsRow;
    // A strip under the top bar where departments print their readouts.
    internal static RectTransform Readouts;

    // ---- state ----
    static float _t, _nextSearch, _nextList, _nextTabs, _holdStart, _progress;
    /// <summary>
    /// _glitchUntil and _glitchPower describe the current burst. _nextNoise is when the next
    /// unprompted burst may fire.
    /// </summary>
    static float _glitchUntil, _glitchPower, _statusUntil, _nextNoise;
    /// <summary>
    /// _danger is 0..1, from how close the nearest live monster is. While the time is before
    /// _flickerUntil the panel alpha is halved, and while it is before _dropUntil the weak-signal
    /// term is raised.
    /// </summary>
    static float _danger, _nextSignal, _nextSync, _lastYaw, _lastPitch, _flickerUntil, _dropUntil;
    static TextMeshProUGUI _mark;
    /// <summary>
    /// Starts at -1, which differs from any refit level, so the model mark is rewritten on the
    /// first Effects pass.
    /// </summary>
    static int _markShown = -1;
    /// <summary>
    /// Refit level from 0 to 3, read in Signal. Each level cuts glitch power and interference by 20
    /// percent.
    /// </summary>
    static int _refit;
    static readonly string[] Models = { "II", "III", "IV", "V" };
    /// <summary>
    /// -1 means there is no earlier reading, so the first sample after raising never counts as a
    /// hit.
    /// </summary>
    static int _lastHealth = -1;
    static string _cause = ""; // why the noise is that way, shown while the tablet is up
    /// <summary>
    /// _powerOff follows the power switch. _powerFrom is the RoundManager whose switch event is
    /// already subscribed, so each round is hooked once.
    /// </summary>
    static bool _powerOff;
    static RoundManager _powerFrom;
    static Vector2 _sway;
    /// <summary>
    /// _held is the last show state seen by Frame. _fired holds off repeat activations until the
    /// button is released. _blocking mirrors Block. _synced is the state last sent to the host.
    /// </summary>
    static bool _held, _fired, _blocking, _synced;
    /// <summary>
    /// 0 selects AUTO; 1 to Tabs.Count selects Tabs[_tab - 1].
    /// </summary>
    static int _tab;
    /// <summary>
    /// A signature of the current tab layout. The tiles are rebuilt only when it changes.
    /// </summary>
    static string _tabsKey;
    /// <summary>
    /// The current target and skill, or null when nothing is locked.
    /// </summary>
    static Lock _lock;
    static readonly List<Image> LockParts = new();
    static readonly List<Image> Bars = new();
    static readonly List<Tile> Tiles = new();
    static Texture2D _vignette;

    static EntranceTeleport _entrance;
    static readonly List<TabEntry> Tabs = new(); // the groups, then the singles; AUTO is tile 0 and not in here
    static readonly string[] GroupOrder = { "DOORS", "TRAPS", "MONSTERS", "CREW" };
    /// <summary>
    /// Keyed by tab Key, with the empty string for AUTO. It holds the ability the middle button
    /// switched to; Pick tries it first, and Press removes it once that ability fires.
    /// </summary>
    static readonly Dictionary<string, Ability> Preferred = new();
    /// <summary>
    /// The abilities that can act on the locked target, in the order Search met them. The middle
    /// button rotates through these.
    /// </summary>
    static readonly List<Ability> Fitting = new();
    static readonly List<Component> Things = new();
    /// <summary>
    /// Only actions that were enabled when blocked are kept here, so unblocking never turns on an
    /// action the game had off.
    /// </summary>
    static readonly List<InputAction> Disabled = new();
    /// <summary>
    /// Each pair holds the squared canvas distance from the view centre and the component. After
    /// sorting, the nearest to the middle comes first.
    /// </summary>
    static readonly List<KeyValuePair<float, Component>> Candidates = new();

    /// <summary>Set by the test commands in place of the real keys.</summary>
    internal static bool TestHeld, TestLeft;

    /// <summary>
    /// One locked target. Draw reads Since to time the outline snap.
    /// </summary>
    sealed class Lock
    {
        internal Ability Ability;
        internal Use Use;
        internal Component Target; // the specific thing (or player) themselves
        internal Renderer[] Renderers; // the target's shapes, for the outline bounds
        internal float Since;
    }

    /// <summary>
    /// Either a group, with Group set, Members filled and Ability null, or a single, with Ability
    /// set and Group null.
    /// </summary>
    sealed class TabEntry
    {
        internal string Group;
        internal string Name; // what the tile says
        internal Ability Ability; // null for a group
        internal readonly List<Ability> Members = new();

        /// <summary>
        /// The group name, else the ability Id, else empty. It keeps a selection across rebuilds
        /// and indexes Preferred.
        /// </summary>
        internal string Key => Group ?? Ability?.Id ?? "";
        /// <summary>
        /// A group checks its member list. A single compares by reference, so a different Ability
        /// object with the same Id does not match.
        /// </summary>
        internal bool Has(Ability ability) => Ability == null ? Members.Contains(ability) : ReferenceEquals(ability, Ability);
    }
    /// <summary>
    /// For example, _tab 2 with three tabs gives Tabs[1]. An index out of range gives null, which
    /// behaves as AUTO.
    /// </summary>
    static TabEntry Selected => _tab > 0 && _tab <= Tabs.Count ? Tabs[_tab - 1] : null; // 0 is AUTO

    sealed class Tile
    {
        internal Image Fill;
        internal TextMeshProUGUI Text;
    }

    // ---- the model ----

    static void RegisterAbilities()
    {
        // The host handles "tablet" asks from any player. Every client then shows that player's
        // pose, raised when the skill's X is above 0.5.
        Abilities.OnAsk("tablet", HostTablet, Who.Any, null);
        Abilities.OnSkill("tablet", s => TabletPose.Show(s.By, s.X > 0.5f));
    }

    /// <summary>
    /// Interference is in 0..1 and recomputed by Signal. Noise alpha, burst timing, flicker, the
    /// signal bars and label glitches all scale with it.
    /// </summary>
    internal static float Interference { get; private set; }

    // ---- per frame ----

    /// <param name="held">the skill key is down</param>
    /// <param name="allowed">the player carries a tablet</param>
    internal static void Frame(PlayerControllerB player, bool held, bool allowed)
    {
        // The panel lowers as soon as any condition fails, so dying or losing control mid-hold
        // drops it.
        bool show = held && allowed && player != null && !player.isPlayerDead && player.isPlayerControlled;
        // Nothing is built until the panel first needs to show.
        if (_canvas == null)
        {
            if (!show) return;
            Build();
        }

        // Held runs only on the frame the show state flips.
        if (show != _held) Held(show);

        float step = Time.unscaledDeltaTime / (show ? RaiseSeconds : LowerSeconds);
        _t = Mathf.Clamp01(_t + (show ? step : -step));
        // With Fx.Mode Off, Lift jumps straight between 0 and 1, with no easing.
        Lift = Fx.Mode == FxMode.Off ? (_t > 0f ? 1f : 0f) : Fx.OutCubic(_t);
        // Input stays blocked while any part of the panel is on screen, including the lowering.
        Block(_t > 0f);
        Sync(player); // tells the host, only when it changed

        bool active = _t > 0f;
        // SetActive is called only when the state actually changes.
        if (_canvas.gameObject.activeSelf != active) _canvas.gameObject.SetActive(active);
        // Fully down: the lock is dropped and the health baseline forgotten, so damage taken while
        // down does not glitch the next raise.
        if (!active) { _lock = null; _lastHealth = -1; return; }

        // Everything is laid out for the panel at rest; the whole thing tips
        // into place as it rises, and sways with the look.
        Place(player);
        // Effects runs before Work and Draw, so they see this frame's Interference.
        Effects(player);
        Lockpick.Frame(player); // the lock may still be turning as the tablet falls back

        // Input is read only once the panel is 60 percent raised and still held. During the early
        // rise and the whole fall the panel only draws, and clicks do nothing.
        if (_t >= 0.6f && show) Work(player);
        else Draw(player);

        // Drawing handlers run after Draw, so their marks land on this frame's layout.
        try { Drawing?.Invoke(); }
        catch (Exception e) { Plugin.Log.LogWarning($"Tablet: a department's marks failed: {e}"); }
    }

    static void Held(bool up)
    {
        // Each raise or lowering clears the hold bar and zeroes the search, tab and sync timers.
        // The first Work frame then searches and rebuilds at once, and Sync may send straight
        // away.
        _held = up;
        _fired = false;
        _progress = 0f;
        _holdStart = Time.time;
        _nextSearch = _nextTabs = 0f;
        _nextSync = 0f;
        if (up)
        {
            // Power 0.7 is above the 0.5 threshold in Glitch, so the CRT glitch also fires unless
            // a refit scales it below 0.5.
            Glitch(0.7f, 0.28f);
            Sfx.Play(Cue.Tune, 0.35f, 1.25f);
        }
        else
        {
            Sfx.Play(Cue.Leave, 0.25f, 1.2f);
            // Lowering disarms the reticle chip and drops any lockpick in progress.
            Reticle.Arm(null);
            Lockpick.Drop();
        }
    }

    // The game's own actions, disabled while the tablet shows and put back as
    // they were when it goes down.
    static void Block(bool on)
    {
        // Repeat calls with the same value do nothing, so Frame can call this every frame.
        if (on == _blocking) return;
        _blocking = on;
        if (on)
        {
            var actions = InputSystem.actions;
            if (actions == null) return;
            foreach (string name in Blocked)
            {
                InputAction action = actions.FindAction(name, false);
                // Actions that are missing or already disabled are skipped and not recorded.
                if (action != null && action.enabled) { action.Disable(); Disabled.Add(action); }
            }
        }
        else
        {
            // Only the recorded actions are turned back on, and the list is emptied for the next
            // raise.
            foreach (InputAction action in Disabled) action?.Enable();
            Disabled.Clear();
        }
    }

    static void Sync(PlayerControllerB player)
    {
        // Sends only when the held state differs from what was last sent and the gap has passed.
        if (player == null || _synced == _held || Time.unscaledTime < _nextSync) return;
        _synced = _held;
        _nextSync = Time.unscaledTime + SyncGap;
        Net.ToHost(new Ask { Kind = "tablet", Flag = _held });
    }

    /// <summary>The host passes the raised or lowered tablet on to everyone.</summary>
    static string HostTablet(PlayerRecord record, PlayerControllerB by, Ask ask)
    {
        // A dead sender is always reported as lowered. Otherwise Flag becomes X of 1 or 0 for
        // everyone's skill handler.
        Abilities.Approve(record, new Skill { Kind = "tablet", By = (int)by.playerClientId, X = ask.Flag && !by.isPlayerDead ? 1f : 0f });
        return null;
    }

    // ---- building ----

    static void Build()
    {
        Ui.PrepareModern();
        _canvas = Hud.NewCanvas("BrariDex Tablet", 58);
        RectTransform root = DradeBex.UiKit.Root(_canvas.transform, "Root");

        // w = 1800 - 60 = 1740 and h = 880 - 30 - 40 = 810. screenY = (40 - 30) / 2 = 5, so the
        // glass sits 5 units above the panel centre because the chin is taller than the top strip.
        const float w = Width - 2f * Side, h = Height - Top - Chin, screenY = (Chin - Top) / 2f;

        _back = Layer(root, "Back", out _backGroup);
        Bezel(_back, w, h, screenY);

        // A faint wash of the main colour over the glass.
        Image tint = Ui.Panel(_back, "Tint", new Color(Ui.Main.r, Ui.Main.g, Ui.Main.b, 0.004f));
        Center(tint.rectTransform, 0f, screenY, w, h);

        // A white texture whose alpha rises toward the edges, tinted black at 0.4.
        RawImage vignette = Ui.Empty(_back, "Vignette").gameObject.AddComponent<RawImage>();
        vignette.texture = Vignette();
        vignette.color = new Color(0f, 0f, 0f, 0.4f);
        vignette.raycastTarget = false;
        Center(vignette.rectTransform, 0f, screenY, w, h);

        // Parented to the canvas rather than the tilting layers, so skill marks never rotate.
        // Place sets its position and size every frame.
        _view = Ui.Empty(_canvas.transform, "View");
        _view.pivot = _view.anchorMin = _view.anchorMax = new(0.5f, 0.5f);
        _view.gameObject.AddComponent<RectMask2D>(); // the reticle never spills off it
        _viewGroup = _view.gameObject.AddComponent<CanvasGroup>();
        // The overlay never takes clicks or raycasts.
        _viewGroup.blocksRaycasts = _viewGroup.interactable = false;

        _lockBox = Ui.Empty(_view, "Lock");
        _lockBox.pivot = _lockBox.anchorMin = _lockBox.anchorMax = new(0.5f, 0.5f);
        // LockParts, which Draw recolours each frame, is handed to Hud.Corners here.
        Hud.Corners(_lockBox, 18f, 3f, Ui.Main, LockParts);

        _label = Hud.HudText(_view, 20f, Ui.Main, TextAlignmentOptions.Bottom);
        _label.rectTransform.sizeDelta = new(900f, 28f);
        // With a bottom pivot, Draw's position sets the label's lower edge just above the box.
        _label.rectTransform.pivot = new(0.5f, 0f);

        _barBack = Ui.Panel(_view, "Hold", new Color(0f, 0f, 0f, 0.55f)).rectTransform;
        _barBack.anchorMin = _barBack.anchorMax = new(0.5f, 0.5f);
        _barBack.pivot = new(0.5f, 1f); // anchored just under the reticle
        _barFill = Ui.Panel(_barBack, "Fill", Ui.Main).rectTransform;
        // The fill is pinned to the left edge and stretches vertically. Draw sets its width to the
        // bar width times _progress.
        _barFill.anchorMin = new(0f, 0f);
        _barFill.anchorMax = new(0f, 1f);
        _barFill.pivot = new(0f, 0.5f);

        _empty = Hud.HudText(_view, 18f, Ui.InkSoft, TextAlignmentOptions.Center);
        _empty.rectTransform.sizeDelta = new(1000f, 26f);

        _front = Layer(root, "Front", out _frontGroup);

        _glass = Ui.Empty(_front, "Glass");
        Center(_glass, 0f, screenY, w, h);
        // The mask keeps noise, slices and readouts inside the glass.
        _glass.gameObject.AddComponent<RectMask2D>();

        // The readouts strip, just under the top bar.
        Readouts = Ui.Empty(_glass, "Readouts");
        Readouts.anchorMin = new(0f, 1f);
        Readouts.anchorMax = new(1f, 1f);
        Readouts.pivot = new(0.5f, 1f);
        // The strip's top sits 54 units below the top of the glass, 8 below the 46-unit bar.
        Readouts.anchoredPosition = new(0f, -Bar - 8f);
        Readouts.sizeDelta = new(0f, 110f);

        RawImage scan = Ui.Empty(_glass, "Scanlines").gameObject.AddComponent<RawImage>();
        scan.texture = Ui.ScanlineTexture();
        // For example, h = 810 gives 270 repeats of the three-row texture.
        scan.uvRect = new(0f, 0f, 1f, h / 3f); // the rect is 3 px a line, the texture 3 rows
        scan.color = new(1f, 1f, 1f, 0.35f);
        scan.raycastTarget = false;
        Ui.Stretch(scan.rectTransform);

        _noise = Ui.Empty(_glass, "Noise").gameObject.AddComponent<RawImage>();
        _noise.texture = DradeBex.UiKit.Noise();
        _noise.raycastTarget = false;
        // Starts fully transparent. Effects sets the alpha every frame.
        _noise.color = new(Ui.Main.r, Ui.Main.g, Ui.Main.b, 0f);
        Ui.Stretch(_noise.rectTransform);

        _slices = new Image[6];
        for (int i = 0; i < _slices.Length; i++)
        {
            _slices[i] = Ui.Panel(_glass, "Slice", Color.clear);
            _slices[i].rectTransform.anchorMin = _slices[i].rectTransform.anchorMax = new(0.5f, 0.5f);
        }

        RectTransform bar = Ui.Panel(_glass, "Bar", Strip).rectTransform;
        bar.anchorMin = new(0f, 1f);
        bar.anchorMax = new(1f, 1f);
        bar.pivot = new(0.5f, 1f);
        bar.sizeDelta = new(0f, Bar);

        _title = Ui.Label(bar, "", 18f, Ui.Main, TextAlignmentOptions.Left);
        _title.rectTransform.anchorMin = new(0f, 0f);
        _title.rectTransform.anchorMax = new(0f, 1f);
        _title.rectTransform.pivot = new(0f, 0.5f);
        _title.rectTransform.anchoredPosition = new(16f, 0f);
        _title.rectTransform.sizeDelta = new(260f, 0f);

        _tabsRow = Ui.Empty(bar, "Tabs");
        _tabsRow.pivot = _tabsRow.anchorMin = _tabsRow.anchorMax = new(0.5f, 0.5f);
        // 1740 - 560 = 1180 units wide, leaving room for the title on the left and the clock and
        // signal bars on the right.
        _tabsRow.sizeDelta = new(w - 560f, 34f);

        _clock = Ui.Label(bar, "", 16f, Ui.InkSoft, TextAlignmentOptions.Right);
        _clock.rectTransform.anchorMin = new(1f, 0f);
        _clock.rectTransform.anchorMax = new(1f, 1f);
        _clock.rectTransform.pivot = new(1f, 0.5f);
        _clock.rectTransform.anchoredPosition = new(-70f, 0f);
        _clock.rectTransform.sizeDelta = new(180f, 0f);

        // Four bars from the right edge at x = -48, -40, -32, -24, with heights 6, 11, 16 and 21.
        // Effects lights them left to right.
        for (int i = 0; i < 4; i++)
        {
            RectTransform b = Ui.Panel(bar, "Signal", Ui.Main).rectTransform;
            b.pivot = b.anchorMin = b.anchorMax = new(1f, 0f);
            b.anchoredPosition = new(-48f + i * 8f, 12f);
            b.sizeDelta = new(5f, 6f + i * 5f);
            Bars.Add(b.GetComponent<Image>());
        }

        RectTransform foot = Ui.Panel(_glass, "Foot", Strip).rectTransform;
        foot.anchorMin = new(0f, 0f);
        foot.anchorMax = new(1f, 0f);
        foot.pivot = new(0.5f, 0f);
        foot.sizeDelta = new(0f, Foot);

        _legend = Ui.Label(foot, "", 16f, Ui.InkSoft, TextAlignmentOptions.Left);
        _legend.richText = true;
        Ui.Stretch(_legend.rectTransform);
        // Left inset so the legend clears the glass edge. The status text uses the matching right
        // inset.
        _legend.rectTransform.offsetMin = new(16f, 0f);

        _status = Ui.Label(foot, "", 16f, Ui.Main, TextAlignmentOptions.Right);
        Ui.Stretch(_status.rectTransform);
        _status.rectTransform.offsetMax = new(-16f, 0f);

        Corner = Ui.Empty(_glass, "Corner");
        Corner.pivot = Corner.anchorMin = Corner.anchorMax = new(1f, 0f);
        // The free corner is 300 by 300 at the lower right, lifted 52 units so it clears the
        // 38-unit foot.
        Corner.anchoredPosition = new(-14f, 52f);
        Corner.sizeDelta = new(300f, 300f);

        _crt = DradeBex.Fx.NewCrt(_glass, Ui.Main);
        _crt.Adopt(_glass);
        Edges(_front, w, h, screenY);
        // The canvas starts hidden. Frame activates it once _t leaves zero.
        _canvas.gameObject.SetActive(false);
    }

    /// <summary>A layer whose pivot is its own middle: rotating it keeps the bezel around the screen.</summary>
    static RectTransform Layer(RectTransform root, string name, out CanvasGroup group)
    {
        RectTransform layer = Ui.Empty(root, name);
        layer.pivot = layer.anchorMin = layer.anchorMax = new(0.5f, 0.5f);
        // Every layer is the full panel size, so the bezel parts positioned around its middle stay
        // in place when it tips.
        layer.sizeDelta = new(Width, Height);
        group = layer.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = group.interactable = false;
        return layer;
    }

    static void Center(RectTransform rect, float x, float y, float width, float height)
    {
        // The shared centre anchor makes x and y offsets from the parent's middle.
        rect.pivot = rect.anchorMin = rect.anchorMax = new(0.5f, 0.5f);
        rect.anchoredPosition = new(x, y);
        rect.sizeDelta = new(width, height);
    }

    /// <summary>
    /// The plastic around the glass: a strip on each of the four sides, and
    /// grip ribs down the left side.
    /// </summary>
    static void Bezel(RectTransform layer, float screenW, float screenH, float screenY)
    {
        // The top strip is centred at 440 - 15 = 425 and the chin at -440 + 20 = -420. The side
        // strips are centred at ±885 and span the glass height at screenY.
        Center(Ui.Panel(layer, "Top", Body).rectTransform, 0f, Height / 2f - Top / 2f, Width, Top);
        Center(Ui.Panel(layer, "Chin", Body).rectTransform, 0f, -Height / 2f + Chin / 2f, Width, Chin);
        Center(Ui.Panel(layer, "Left", Body).rectTransform, -Width / 2f + Side / 2f, screenY, Side, screenH);
        Center(Ui.Panel(layer, "Right", Body).rectTransform, Width / 2f - Side / 2f, screenY, Side, screenH);

        // Nine ribs, 30 apart, from 120 below the glass centre upward, all on the left strip.
        for (int i = 0; i < 9; i++)
            Center(Ui.Panel(layer, "Grip", Ui.Shade(0.16f)).rectTransform, -Width / 2f + Side / 2f, screenY - 120f + i * Side, 10f, 3f);
    }

    /// <summary>The frames, corner dots, camera, light and model mark on top of the glass.</summary>
    static void Edges(RectTransform layer, float screenW, float screenH, float screenY)
    {
        _ghosts = new Image[2];
        // Red and cyan frames at zero alpha. Effects shifts them and raises their alpha during
        // bursts.
        Color[] hue = { new(1f, 0.15f, 0.2f, 0f), new(0.1f, 0.9f, 1f, 0f) };
        for (int i = 0; i < 2; i++)
        {
            RectTransform holder = Ui.Empty(layer, "Ghost");
            Center(holder, 0f, 0f, Width, Height);
            _ghosts[i] = Ui.Frame(holder, hue[i], 3f);
        }

        RectTransform outline = Ui.Empty(layer, "Outline");
        Center(outline, 0f, 0f, Width, Height);
        Ui.Frame(outline, Ui.Line, 2f);

        RectTransform glassEdge = Ui.Empty(layer, "Glass frame");
        Center(glassEdge, 0f, screenY, screenW, screenH);
        Ui.Frame(glassEdge, Ui.Main, 2f);

        Vector2[] corner = { new(-1, 1), new(1, 1), new(-1, -1), new(1, -1) };
        foreach (Vector2 c in corner)
            Center(Ui.Panel(layer, "Corner", Ui.Main).rectTransform, c.x * (Width / 2f - 6f), c.y * (Height / 2f - 6f), 8f, 8f);

        Center(Ui.Panel(layer, "Camera", Ui.Shade(0.25f)).rectTransform, 0f, Height / 2f - Top / 2f, 8f, 8f);
        _led = Ui.Panel(layer, "Light", Ui.Main); // pulses red while another player calls for help
        // The light sits at x = 860 on the top strip. Effects sets its colour every frame.
        Center(_led.rectTransform, 860f, Height / 2f - Top / 2f, 14f, 6f);

        // The mark text comes from Model. Effects rewrites it when the refit level changes.
        _mark = Ui.Label(layer, Model(), 14f, Ui.InkFaint, TextAlignmentOptions.Center);
        Center(_mark.rectTransform, 0f, -Height / 2f + Chin / 2f, 600f, 20f);
    }

    /// <summary>The corner shade, a white texture whose alpha rises toward the edges, tinted dark over the glass.</summary>
    static Texture2D Vignette()
    {
        // Built once and cached, so later Builds reuse it.
        if (_vignette != null) return _vignette;
        const int n = 64;
        var texture = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
        _vignette = texture;

        var pixels = new Color32[n * n];
        for (int y = 0; y < n; y++)
        for (int x = 0; x < n; x++)
        {
            // Each pixel centre is mapped to -1..1. The larger of |dx| and |dy| gives square
            // rings; the value is zero inside 0.55 and reaches 1 at the edge. For x = 63, dx ≈
            // 0.984, dist ≈ 0.965, alpha ≈ 237.
            float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
            float dist = Mathf.Clamp01((Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) - 0.55f) / 0.45f);
            pixels[y * n + x] = new((byte)255, (byte)255, (byte)255, (byte)(255f * dist * dist));
        }
        _vignette.SetPixels32(pixels);
        // The second argument, makeNoLongerReadable, drops the CPU copy once the pixels are
        // uploaded.
        _vignette.Apply(false, true);
        return _vignette;
    }

    // ---- motion ----

    static void Place(PlayerControllerB player)
    {
        float dt = Time.unscaledDeltaTime;

        // Where the camera is looking, and how fast: the panel lags behind a look.
        Transform eye = player != null && player.gameplayCamera != null ? player.gameplayCamera.transform : null;
        if (eye != null && Fx.Mode == FxMode.Full)
        {
            Vector3 angles = eye.eulerAngles;
            // DeltaAngle keeps a wrap across 360 small: going from 359 to 1 gives 2, not -358.
            Vector2 now = new(Mathf.DeltaAngle(_lastYaw, angles.y), Mathf.DeltaAngle(_lastPitch, angles.x));
            _lastYaw = angles.y;
            _lastPitch = angles.x;

            // The panel is pushed against the turn at 4 units per degree, clamped to ±40 sideways
            // and ±30 vertically. A 5-degree yaw in one frame gives -20.
            Vector2 goal = new(Mathf.Clamp(-now.x * 4f, -Chin, Chin), Mathf.Clamp(now.y * 4f, -Top, Top));
            // Horizontal speed over 4, capped at 1. It scales the walking bob below.
            float running = player.thisController != null
                ? Mathf.Clamp01(new Vector3(player.thisController.velocity.x, 0f, player.thisController.velocity.z).magnitude / 4f)
                : 0f;
            float age = Time.time;
            // The bob swings up to 5 units sideways and dips up to 7 units down. It uses |sin|, so
            // it only ever goes down.
            goal += new Vector2(Mathf.Cos(age * 4.6f) * 5f, Mathf.Abs(Mathf.Sin(age * 4.6f)) * -7f) * running;
            // Exponential smoothing independent of frame rate: about 15 percent of the gap closes
            // per frame at 60 fps.
            _sway = Vector2.Lerp(_sway, goal, 1f - Mathf.Exp(-dt * 10f));
        }
        else _sway = Vector2.zero;

        float up = Lift;
        Vector2 glitch = Time.unscaledTime < _glitchUntil && Fx.Mode == FxMode.Full
            ? UnityEngine.Random.insideUnitCircle * (6f * _glitchPower) : Vector2.zero;
        // At Lift 0 the panel is 900 units below its rest point. At Lift 1 it rests at CenterY
        // plus the sway.
        Vector2 at = new(_sway.x, CenterY + _sway.y - (1f - up) * 900f);
        at += glitch;

        // Tilted 7 degrees while down, easing to 0, plus a small lean against the sideways sway.
        float tip = (1f - up) * 7f + _sway.x * -0.02f;
        // Scale grows from 0.92 to 1 over the rise.
        float scale = 0.92f + 0.08f * up;
        Pose(_back, at, tip, scale);
        Pose(_front, at, tip, scale);

        // Reaches full alpha at Lift 2/3 and is halved during a flicker.
        float alpha = Mathf.Clamp01(up * 1.5f) * (Time.unscaledTime < _flickerUntil ? 0.5f : 1f);
        _backGroup.alpha = _frontGroup.alpha = _viewGroup.alpha = alpha;
        const float glassHeight = Height - Top - Chin;
        // The glass centre is 5 above the panel, and the bar (46) and foot (38) shift the free
        // area down by 4, so the view centre sits 1 unit up. Its height is 810 - 46 - 38 = 726,
        // all times the scale.
        Vector2 center = at + new Vector2(0f, 1f) * scale;
        Vector2 size = new((Width - 2f * Side) * scale, (glassHeight - Bar - Foot) * scale);
        ViewNow = new Rect(center - size / 2f, size);
        Vector2 canvas = ((RectTransform)_canvas.transform).rect.size;
        // The grip sits at (-790, -450) scaled from the panel centre and is turned into a canvas
        // fraction. Max(1) avoids dividing by zero on an empty canvas.
        Vector2 grip = at + new Vector2(-790f, -450f) * scale;
        GripPoint = new(0.5f + grip.x / Mathf.Max(1f, canvas.x), 0.5f + grip.y / Mathf.Max(1f, canvas.y));
        _view.anchoredPosition = center;
        _view.sizeDelta = size;
    }

    static void Pose(RectTransform layer, Vector2 at, float tip, float scale)
    {
        layer.anchoredPosition = at;
        layer.localRotation = Quaternion.Euler(0f, 0f, tip);
        layer.localScale = new(scale, scale, 1f);
    }

    /// <summary>
    /// With Fx.Mode Off, no glitch at all is recorded.
    /// </summary>
    internal static void Glitch(float power, float seconds)
    {
        if (Fx.Mode == FxMode.Off) return;
        // For example, refit 2 scales the power by 0.6, so a 0.7 request becomes 0.42 and skips
        // the CRT glitch.
        power *= 1f - 0.2f * _refit; // a refit screen is steadier

        // An overlapping burst keeps the stronger power and the later end.
        _glitchPower = Time.unscaledTime < _glitchUntil ? Mathf.Max(_glitchPower, power) : power;
        _glitchUntil = Mathf.Max(_glitchUntil, Time.unscaledTime + seconds);
        if (power >= 0.5f) _crt?.GlitchNow();
    }

    /// <summary>The scanner's model number, from the refit upgrade.</summary>
    internal static int RefitLevel() => Mathf.Clamp(Client.LevelOf(Client.Local, "tablet_refit"), 0, Models.Length - 1);

    /// <summary>
    /// The refit level indexes Models after clamping, so an out-of-range level shows the nearest
    /// model.
    /// </summary>
    static string Model() => $"COMPANY FIELD TABLET  ·  MK {Models[Mathf.Clamp(_refit, 0, Models.Length - 1)]}";

    /// <summary>The facility's power switch: off glitches a raised tablet.</summary>
    static void PowerSwitched(bool on)
    {
        // Turning the power off while the panel shows glitches at full power for 0.9 s and sounds
        // a warning.
        _powerOff = !on;
        if (!on && Showing)
        {
            Glitch(1f, 0.9f);
            Sfx.Play(Cue.Warning, 0.35f, 0.8f);
        }
    }

    /// <summary>
    /// The EntranceTeleport found here is cached until it is destroyed or disabled.
    /// </summary>
    static Vector3 MainEntrance(PlayerControllerB player)
    {
        if (_entrance == null || !_entrance.isActiveAndEnabled)
            foreach (EntranceTeleport entrance in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
                if (entrance != null && entrance.entranceId == 0 && !entrance.isEntranceToBuilding) { _entrance = entrance; break; }
        // With no entrance found, the player's own position is returned, so the indoor distance
        // term is 0.
        return _entrance != null ? _entrance.transform.position : player.transform.position;
    }

    /// <summary>What is roughing the tablet up right now, and the loudest cause of it.</summary>
    static void Signal(PlayerControllerB player)
    {
        // The power state is read afresh for each round, then follows the switch.
        RoundManager round = RoundManager.Instance;
        // A new RoundManager re-reads the power state from HackerSkills.PowerOut and subscribes to
        // its switch once.
        if (round != _powerFrom)
        {
            _powerFrom = round;
            _powerOff = round != null && HackerSkills.PowerOut();
            if (round != null) round.onPowerSwitch.AddListener(PowerSwitched);
        }
        var now = StartOfRound.Instance;
        // Power is treated as on in orbit or when there is no round.
        if (now == null || now.inShipPhase) _powerOff = false;

        // How close the nearest live monster is.
        _danger = 0f;
        if (player != null && round != null)
            foreach (EnemyAI enemy in round.SpawnedEnemies)
            {
                if (enemy == null || enemy.isEnemyDead) continue;
                // InverseLerp(12, 3, d) gives 0 at 12 or more and 1 at 3 or less. A monster 7.5
                // away gives 0.5, and the nearest monster wins.
                _danger = Mathf.Max(_danger, Mathf.InverseLerp(12f, 3f, Vector3.Distance(enemy.transform.position, player.transform.position)));
            }
        // Without a player or round, interference and cause are cleared before any other term is
        // added.
        if (player == null || now == null) { Interference = 0f; _cause = ""; return; }

        bool indoors = player.isInsideFactory;
        float worst = 0f, sum = 0f;
        // Every term adds to the sum, and the largest one names the cause. On a tie the earlier
        // term keeps the name.
        void Add(float amount, string cause) { sum += amount; if (amount > worst) { worst = amount; _cause = cause; } }
        _cause = "";

        // Power loss only counts indoors, whether from the switch or a permanent outage.
        if (indoors && (_powerOff || round != null && round.powerOffPermanently)) Add(0.55f, "POWER OUT");

        LevelWeatherType weather = TimeOfDay.Instance != null ? TimeOfDay.Instance.currentLevelWeather : LevelWeatherType.None;
        if (!now.inShipPhase)
        {
            if (!indoors && weather == LevelWeatherType.Eclipsed) Add(0.15f, "ECLIPSE");
            if (!indoors && weather == LevelWeatherType.Stormy) Add(0.3f, "STORM");
            if (!indoors && (weather == LevelWeatherType.Foggy || weather == LevelWeatherType.DustClouds)) Add(0.12f, "FOG");
            if (!indoors && (weather == LevelWeatherType.Rainy || weather == LevelWeatherType.Flooded)) Add(0.06f, "RAIN");

            // The signal degrades with how far you have gone, and drops out now and then.
            float distance = indoors ? 0.25f * Mathf.InverseLerp(40f, 160f, Vector3.Distance(player.transform.position, MainEntrance(player))) : 0.2f * Mathf.InverseLerp(60f, 260f, Vector3.Distance(player.transform.position, now.elevatorTransform.position));
            float clock = Time.unscaledTime;
            // Each Signal pass has a 0.004 chance of a 1.5 to 4 s dropout that adds 0.35. Passes
            // run every 0.25 s, so this is about 1.6 percent per second.
            if (clock >= _dropUntil && UnityEngine.Random.value < 0.004f) _dropUntil = clock + UnityEngine.Random.Range(1.5f, 4f);
            if (clock < _dropUntil) distance += 0.35f;
            Add(distance, "WEAK SIGNAL");
        }

        // A monster at point blank adds 0.5.
        Add(0.5f * _danger, "INTERFERENCE");
        if (player.health < 30) Add(0.15f, "DAMAGED");
        _refit = RefitLevel();
        // For example, indoors with power out (0.55), a monster at 7.5 (0.25) and 100 units in
        // (0.125) sums to 0.925. Refit 1 turns that into 0.74, with cause POWER OUT.
        Interference = Mathf.Clamp01(sum) * (1f - 0.2f * _refit);

        // Getting hurt glitches the screen.
        if (_lastHealth >= 0 && player.health < _lastHealth && Showing) Glitch(0.85f, 0.3f);
        _lastHealth = player.health;
    }

    /// <summary>Stray signal and crackle, in proportion to interference; the light pulses when another player calls for help.</summary>
    static void Effects(PlayerControllerB player)
    {
        float now = Time.unscaledTime;
        // The signal is re-read on the same 0.25 s cadence as the tab refresh.
        if (now >= _nextSignal) { _nextSignal = now + TabsEvery; Signal(player); }

        float noise = Interference;
        if (_mark != null && _markShown != _refit) { _markShown = _refit; _mark.text = Model(); }
        if (now >= _nextNoise)
        {
            // Waits 4 to 10 s, shortened to as little as 15 percent at full interference and
            // lengthened 35 percent per refit level. Noise 0.5 at refit 0 gives 2.3 to 5.75 s.
            _nextNoise = now + UnityEngine.Random.Range(4f, 10f) * (1f - 0.85f * noise) * (1f + 0.35f * _refit);
            // Unprompted bursts fire only when fully raised with Fx.Mode Full.
            if (Fx.Mode == FxMode.Full && _t >= 1f) Glitch(0.15f + 0.7f * noise, 0.06f + 0.2f * noise);
        }
        // Above 0.35 interference, the per-frame chance is noise × 1.5 × dt. Noise 0.6 gives about
        // 0.9 flickers a second.
        if (Fx.Mode == FxMode.Full && noise > 0.35f && now >= _flickerUntil &&
            UnityEngine.Random.value < noise * 1.5f * Time.unscaledDeltaTime)
            _flickerUntil = now + UnityEngine.Random.Range(0.03f, 0.09f);

        bool bursting = now < _glitchUntil && Fx.Mode != FxMode.Off;
        float force = bursting ? _glitchPower : 0f;
        // The alpha is a faint base, a term rising with the square of interference, and the
        // current burst's power.
        _noise.color = new(Ui.Main.r, Ui.Main.g, Ui.Main.b, 0.0015f + 0.05f * noise * noise + 0.06f * force);
        // A random UV offset each frame, tiled 3 by 2, makes the noise crawl.
        _noise.uvRect = new(UnityEngine.Random.value, UnityEngine.Random.value, 3f, 2f);

        for (int i = 0; i < _ghosts.Length; i++)
        {
            RectTransform rect = (RectTransform)_ghosts[i].transform.parent;
            // The two ghosts shift in opposite directions, by 2 to 7 units times the burst power.
            float shift = bursting ? ((i == 0 ? -1f : 1f) * UnityEngine.Random.Range(2f, 7f) * force) : 0f;
            rect.anchoredPosition = new(shift, bursting ? UnityEngine.Random.Range(-2f, 2f) * force : 0f);
            Color c = _ghosts[i].color; c.a = bursting ? 0.55f * force : 0f; _ghosts[i].color = c;
        }

        Vector2 panel = _glass.rect.size;
        foreach (Image slice in _slices)
        {
            // During a burst, each slice shows with a 60 percent chance per frame. Otherwise it is
            // cleared once and left alone.
            if (!bursting || UnityEngine.Random.value >= 0.6f)
            { if (slice.color.a != 0f) slice.color = Color.clear; continue; }
            RectTransform rect = slice.rectTransform;
            rect.sizeDelta = new(panel.x * UnityEngine.Random.Range(0.2f, 1f), UnityEngine.Random.Range(2f, 12f));
            rect.anchoredPosition = new(UnityEngine.Random.Range(-0.3f, 0.3f) * panel.x, UnityEngine.Random.Range(-0.5f, 0.5f) * panel.y);
            slice.color = new(Ui.Main.r, Ui.Main.g, Ui.Main.b, UnityEngine.Random.Range(0.08f, 0.3f) * force);
        }

        // Blinks at 4 Hz while the hold bar is filling.
        bool blink = _progress > 0f && Mathf.Repeat(now * 8f, 1f) < 0.5f;
        Color led = Comms.MaydayFromOthers(player) ? Color.Lerp(Ui.Shade(0.3f), Ui.Alarm, 0.5f + 0.5f * Mathf.Sin(now * 6f)) : Ui.Main;
        // A live warning status comes first, then the hold blink, then the mayday pulse or the
        // plain colour.
        _led.color = now < _statusUntil && _status.color == Ui.Warn ? Ui.Warn : (blink ? Ui.Shade(0.3f) : led);
        // Lit bars = round(4 - 4 × noise). Noise 0.3 lights 3 bars; noise 0.9 lights 0. One lit
        // bar or fewer uses the warning colour.
        int lit = Mathf.RoundToInt(4f - 4f * noise);
        for (int i = 0; i < Bars.Count; i++)
            Bars[i].color = i < lit ? (lit <= 1 ? Ui.Warn : Ui.Main) : Ui.Shade(0.2f);
    }

    // ---- the views ----

    static void Work(PlayerControllerB player)
    {
        Mouse mouse = Mouse.current;
        float now = Time.unscaledTime;
        // The tab refresh also rewrites the title, clock and legend.
        if (now >= _nextTabs) { _nextTabs = now + TabsEvery; RefreshTabs(player); }
        // While the lockpick is open it takes the left and right buttons. Tabs, search, switch,
        // ping and the hold bar are all paused.
        if (Lockpick.Open)
        {
            if (mouse != null && mouse.leftButton.wasPressedThisFrame) Lockpick.Click();
            if (mouse != null && mouse.rightButton.wasPressedThisFrame) Lockpick.Cancel();
            Draw(player);
            return;
        }
        float step = mouse != null ? mouse.scroll.ReadValue().y : 0f;
        if (step != 0f && Tabs.Count > 0)
        {
            int count = Tabs.Count + 1;
            // Wheel up steps back and wheel down steps forward, wrapping over the tabs plus AUTO.
            // With 3 tabs, stepping back from 0 gives (-1 % 4 + 4) % 4 = 3.
            _tab = (((_tab + (step > 0f ? -1 : 1)) % count) + count) % count;
            // Dropping the lock and zeroing the timer makes the search below run this same frame.
            _nextSearch = 0f; _lock = null;
            Sfx.Play(Cue.Tick, 0.5f, 1f);
            Glitch(0.2f, 0.06f);
            PaintTabs();
        }
        if (now >= _nextSearch) { _nextSearch = now + SearchEvery; Search(player); }
        else if (_lock != null && _lock.Target == null && _lock.Use.Thing is Component) _lock = null; // the locked thing was destroyed

        if (mouse != null && mouse.middleButton.wasPressedThisFrame) Switch();
        if (mouse != null && mouse.rightButton.wasPressedThisFrame) Ping(player);

        // TestLeft stands in for the left button in the test commands.
        Press(player, (mouse != null && mouse.leftButton.isPressed) || TestLeft);
        Draw(player);
    }

    /// <summary>The tab strip: AUTO, each group with two or more abilities, then every other ability on its own.</summary>
    static void RefreshTabs(PlayerControllerB player)
    {
        // The selected key is kept, so the same tab stays selected if it survives the rebuild.
        string selected = Selected?.Key;
        Tabs.Clear();
        List<Ability> skills = Abilities.Strip(player);
        foreach (string group in GroupOrder)
        {
            List<Ability> members = skills.FindAll(ability => ability.Group == group);
            // A group with one ability in it is that ability.
            if (members.Count < 2) continue;
            var tab = new TabEntry { Group = group, Name = group };
            tab.Members.AddRange(members);
            Tabs.Add(tab);
        }
        // Every ability not already in a group gets its own tab, after the groups.
        foreach (Ability ability in skills)
            if (!Tabs.Exists(tab => tab.Has(ability)))
                Tabs.Add(new TabEntry { Ability = ability, Name = Abilities.ShortName(ability) });

        // Group keys list their member ids in parentheses, so a change in membership also rebuilds
        // the tiles.
        string key = string.Join(",", Tabs.ConvertAll(tab => tab.Key + (tab.Group != null ? "(" + string.Join("+", tab.Members.ConvertAll(ability => ability.Id)) + ")" : "")));
        if (key != _tabsKey)
        {
            _tabsKey = key;
            // If the old tab is gone, the selection falls back to AUTO.
            int at = selected != null ? Tabs.FindIndex(tab => tab.Key == selected) : -1;
            _tab = at >= 0 ? at + 1 : 0;
            BuildTabs();
        }
        // The tiles are repainted on every refresh, so cooldown counts tick down.
        PaintTabs();

        PlayerRecord self = Client.Me;
        _title.text = (self != null && !string.IsNullOrEmpty(self.Department) ? self.Department : "TABLET").ToUpperInvariant();
        // The cause is prefixed only above 0.25 interference.
        _clock.text = Interference > 0.25f && _cause != "" ? _cause + "  " + Clock() : Clock();
        _clock.color = Interference > 0.5f ? Ui.Warn : Ui.InkSoft;
        string key2 = Keybinds.Name(Plugin.Keys.Skill).ToUpperInvariant();
        _legend.text = Lockpick.Open
            ? "<b>LMB</b> SET THE TUMBLER   <b>RMB</b> STOP   <b>" + key2 + "</b> LOWER"
            : "<b>LMB</b> USE   <b>MMB</b> SWITCH   <b>RMB</b> PING   <b>WHEEL</b> TAB   <b>" + key2 + "</b> LOWER";
    }

    static string Clock()
    {
        TimeOfDay time = TimeOfDay.Instance;
        var now = StartOfRound.Instance;
        if (time == null || now == null || now.inShipPhase) return "ORBIT";
        // normalizedTimeOfDay × numberOfHours × 60 gives minutes into the day, plus 360 minutes.
        // For example, 0.5 of an 18-hour day is 540 + 360 = 900, shown as 15:00.
        int minutes = (int)(time.normalizedTimeOfDay * time.numberOfHours * 60f) + 360;
        return $"{minutes / 60 % 24:00}:{minutes % 60:00}";
    }

    /// <summary>Tiles evenly across the bar: AUTO, then one per tab.</summary>
    static void BuildTabs()
    {
        // The old tile objects are destroyed before the new set is made.
        foreach (Tile old in Tiles) if (old.Fill != null) UnityEngine.Object.Destroy(old.Fill.gameObject);
        Tiles.Clear();

        int n = Tabs.Count + 1;
        // Each tile takes an equal share of the row after 6-unit gaps, capped at 170. With 1180
        // units and 5 tiles, (1180 - 24) / 5 = 231.2, capped to 170, for a span of 874.
        float width = Mathf.Min(170f, (_tabsRow.rect.width - (n - 1) * 6f) / n);
        float span = n * width + (n - 1) * 6f;

        for (int i = 0; i < n; i++)
        {
            Image fill = Ui.Panel(_tabsRow, "Tab", Color.clear);
            RectTransform rect = fill.rectTransform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new(0.5f, 0.5f);
            // The tiles are centred as a group on the row.
            rect.anchoredPosition = new(-span / 2f + width / 2f + i * (width + 6f), 0f);
            rect.sizeDelta = new(width, _tabsRow.rect.height);
            Ui.Frame(fill.transform, Ui.Line, 1f);

            TextMeshProUGUI text = Ui.Label(fill.transform, "", 15f, Ui.Ink, TextAlignmentOptions.Center);
            Ui.Stretch(text.rectTransform);
            text.enableAutoSizing = true; text.fontSizeMin = 10f; text.fontSizeMax = 15f;
            Tiles.Add(new Tile { Fill = fill, Text = text });
        }
        _crt?.Adopt(_glass);
    }

    /// <summary>The highlighted tile, and each tab's wait.</summary>
    static void PaintTabs()
    {
        for (int i = 0; i < Tiles.Count; i++)
        {
            Tile tile = Tiles[i];
            // Tile 0 is always AUTO. A tile with no matching tab also shows AUTO.
            TabEntry tab = i == 0 ? null : i - 1 < Tabs.Count ? Tabs[i - 1] : null;
            bool on = i == _tab;
            string label = tab == null ? "AUTO" : tab.Name;
            // A group shows its smallest member wait, so it counts down to its first ready member.
            float wait = tab == null ? 0f : tab.Ability != null ? Wait(tab.Ability) : tab.Members.Count > 0 ? tab.Members.Min(Wait) : 0f;
            // The count rounds up, so a 2.1 s wait shows 3.
            tile.Text.text = wait > 0.5f ? $"{label} {Mathf.CeilToInt(wait)}" : label;
            tile.Fill.color = on ? Ui.Main : new(0f, 0f, 0f, 0.35f);
            tile.Text.color = on ? Color.black : wait > 0.5f ? Ui.InkFaint : Ui.Ink;
            tile.Text.fontStyle = on ? FontStyles.Bold : FontStyles.Normal;
        }
    }

    /// <summary>Finds the lock, then the abilities that fit its thing for the MMB rotation.</summary>
    static void Search(PlayerControllerB player)
    {
        FindLock(player);
        Fitting.Clear();
        TabEntry tab = Selected;
        Component target = _lock?.Target;
        // With a single-ability tab, or no target, Fitting stays empty and the middle button does
        // nothing.
        if (target == null || tab != null && tab.Ability != null) return;

        Aim aim = Abilities.AimAt(player, target);
        foreach (Ability ability in tab == null ? Abilities.Strip(player) : tab.Members)
        {
            if (ability.TabOnly) continue;
            Use use = Find(ability, aim, out _);
            // A fitting ability must be usable and act on the locked target itself or something
            // within 3 units of it.
            if (Usable(use) && Related(use.Thing, target)) Fitting.Add(ability);
        }
    }

    /// <summary>
    /// What to outline, and the button to press, in priority order: what the
    /// look lands on, then the nearest things on the panel, then anything the
    /// tab has ready, and last a blocked use so the panel can say why.
    /// </summary>
    static void FindLock(PlayerControllerB player)
    {
        TabEntry tab = Selected;
        Aim look = Abilities.Look(player);
        if (look == null) { _lock = null; return; } // nothing under the look-at
        Ability byTheChoice = null;
        Use use, fallback = null;
        Ability fallbackBy = null;

        // The look and panel passes run for AUTO, for groups, and for singles whose slot is at or
        // before Slot.Monster or that have Hints.
        bool monsters = tab == null || tab.Ability == null || tab.Ability.Slot <= Slot.Monster || tab.Ability.Hints;
        // AUTO passes Slot.Monster as the last slot. Any tab passes Slot.Dead.
        use = monsters ? Pick(tab, look, tab == null ? Slot.Monster : Slot.Dead, null, out byTheChoice) : null;

        if (Usable(use)) { SetLock(byTheChoice, use, ThingOf(use)); return; }
        // A blocked answer from the look is kept as the fallback.
        if (use != null) { fallback = use; fallbackBy = byTheChoice; }

        // The things on the panel, nearest the middle first.
        if (monsters)
        {
            Gather(player);
            foreach (KeyValuePair<float, Component> pair in Candidates)
            {
                Component thing = pair.Value;
                if (thing == null) continue;
                Aim on = Abilities.AimAt(player, thing);
                // Under AUTO, non-monster things pass Slot.Monster. The keep filter makes Pick
                // accept only uses on this thing or next to it.
                Use found = Pick(tab, on, tab == null && thing is not EnemyAI ? Slot.Monster : Slot.Dead, u => Related(u.Thing, thing), out Ability foundBy);
                if (Usable(found) && Related(found.Thing, thing))
                {
                    SetLock(foundBy, found, thing);
                    return;
                }
            }
        }

        // Third pass: AUTO asks Choose among ready abilities, and a ready single tab asks its own
        // ability. A group tab gets null here.
        use = tab == null ? Abilities.Choose(look, out byTheChoice, Slot.Dead, null, Ready) : tab.Ability != null && Ready(tab.Ability) ? Find(tab.Ability, look, out byTheChoice) : null;
        if (Usable(use)) { SetLock(byTheChoice, use, ThingOf(use)); return; }
        if (use != null && fallback == null) { fallback = use; fallbackBy = byTheChoice; }

        // A blocked use still locks, so the panel can name the reason.
        if (fallback != null) { SetLock(fallbackBy, fallback, ThingOf(fallback)); return; }

        _lock = null;
    }

    /// <summary>What this tab wants under the look right now: its own ability, or the best of the tab's members.</summary>
    static Use Pick(TabEntry tab, Aim aim, Slot last, Func<Use, bool> keep, out Ability by)
    {
        // A single tab always asks its own ability, ignoring any preference.
        if (tab != null && tab.Ability != null) return Find(tab.Ability, aim, out by);

        Func<Ability, bool> member = tab == null ? _ => true : tab.Has;
        // The middle-button preference is tried first when it belongs to this tab and is not
        // TabOnly. It is taken only if usable and accepted by keep.
        if (Preferred.TryGetValue(tab?.Key ?? "", out Ability preferred) && preferred != null && member(preferred) && !preferred.TabOnly)
        {
            Use took = Find(preferred, aim, out by);
            if (Usable(took) && (keep == null || keep(took))) return took;
        }

        // Ready abilities first; a blocked one answers only when nothing else did.
        Use chosen = Abilities.Choose(aim, out by, last, keep, a => member(a) && Ready(a));
        // The first Choose call only considers ready members.
        if (Usable(chosen)) return chosen;
        Use blocked = Abilities.Choose(aim, out Ability answered, last, keep, member);
        // Here chosen is null or blocked. If the unfiltered pass found nothing, or found only a
        // blocked use while the ready pass had an answer, chosen stands. Otherwise the unfiltered
        // use and its ability are returned, which may be usable while still cooling down.
        if (blocked == null || !Usable(blocked) && chosen != null) return chosen;
        by = answered;
        return blocked;
    }

    /// <summary>MMB: the fitting ability after the current one, if there is more than one.</summary>
    static void Switch()
    {
        // Switching needs a locked target and at least two fitting abilities.
        if (_lock?.Target == null || Fitting.Count < 2) return;
        Ability next = NextFit(_lock.Ability);
        // The new choice is stored under the current tab's key and takes effect on the forced
        // search next frame.
        Preferred[Selected?.Key ?? ""] = next;
        _nextSearch = 0f;
        Sfx.Play(Cue.Tick, 0.5f, 1.3f);
        Glitch(0.15f, 0.05f);
    }

    static Ability NextFit(Ability current)
    {
        int at = Fitting.IndexOf(current);
        // If the current ability is not in Fitting, IndexOf gives -1 and the first fitting ability
        // is chosen.
        return Fitting[(at + 1) % Fitting.Count];
    }

    /// <summary>What the ability would do, against its own node ownership; null if it cannot.</summary>
    static Use Find(Ability ability, Aim aim, out Ability by)
    {
        by = ability;
        // An ability tied to a node only answers when the aimed player owns that node.
        if (ability == null || (ability.Node != null && !Client.Owns(aim.Player, ability.Node))) return null;
        try { return ability.Find(aim); }
        // The warning names the skill, so a failing check can be traced.
        catch (Exception e) { Plugin.Log.LogWarning($"Tablet: {ability.Id}'s aim check failed: {e.Message}"); return null; }
    }

    /// <summary>
    /// Usable means a use exists and is not blocked.
    /// </summary>
    static bool Usable(Use use) => use != null && !use.Blocked;
    /// <summary>
    /// Wait is seconds of game time until both ReadyAt and PendingUntil have passed. Ready allows
    /// up to half a second left.
    /// </summary>
    static float Wait(Ability ability) => Mathf.Max(ability.ReadyAt, ability.PendingUntil) - Time.time;
    static bool Ready(Ability ability) => Wait(ability) <= 0.5f;
    static Component ThingOf(Use use) => use?.Thing as Component;
    static bool Related(object thing, Component candidate)
    {
        Component at = thing as Component;
        // A use relates to a candidate when it acts on that component or on something within 3
        // units of it.
        return at != null && (at == candidate || Vector3.Distance(at.transform.position, candidate.transform.position) < 3f);
    }

    static void SetLock(Ability ability, Use use, Component target)
    {
        // A new lock is made only when the ability or target changes. The same pair keeps Since
        // and the hold progress, and only its Use is refreshed, so the bar keeps filling across
        // searches.
        if (_lock == null || _lock.Ability != ability || _lock.Target != target)
        {
            _lock = new() { Ability = ability, Use = use, Target = target, Since = Time.unscaledTime, Renderers = target != null ? target.GetComponentsInChildren<Renderer>() : null };
            _holdStart = Time.time;
            _progress = 0f;
            // Only an unblocked lock on a real target bleeps.
            if (target != null && !use.Blocked) { Glitch(0.12f, 0.05f); Sfx.Play(Cue.Bleep, 0.25f, 1.4f); }
        }
        else _lock.Use = use;

        // The reticle's chip names the ability, unless it has none.
        Reticle.Arm(ability is { NoChip: false } ? ability.Id : null);
    }

    /// <summary>The things on the panel within reach, nearest the middle first; a wall between hides them.</summary>
    static void Gather(PlayerControllerB player)
    {
        // Doors, terminals, entrances and bodies change rarely, so they are
        // listed on a timer; distance and line of sight are checked every pass.
        float now = Time.unscaledTime;
        // The object lists are rebuilt once a second. The reach, view and wall checks below run on
        // every search.
        if (now >= _nextList)
        {
            _nextList = now + ListEvery;
            Things.Clear();

            // A double door is one thing, not two.
            var doors = new HashSet<DoorLock>();
            foreach (DoorLock door in UnityEngine.Object.FindObjectsOfType<DoorLock>())
            {
                // Add returns false for a door already added as another door's twin, so it is
                // skipped.
                if (door == null || !doors.Add(door)) continue;
                if (door.twinDoor != null) doors.Add(door.twinDoor);
                Things.Add(door);
            }
            foreach (TerminalAccessibleObject terminal in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>())
                if (terminal != null) Things.Add(terminal);
            foreach (EntranceTeleport entrance in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
                if (entrance != null && !entrance.isEntranceToBuilding) Things.Add(entrance);
            foreach (DeadBodyInfo body in UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>())
                if (body != null) Things.Add(body);
        }

        Candidates.Clear();
        // Gather reads the player's gameplay camera position for the eye point.
        Vector3 eye = player.gameplayCamera.transform.position;

        void Consider(Component thing, Vector3 point, bool throughWalls)
        {
            // A thing must be within reach, in front of the camera, and inside the glass area.
            if (thing == null || Vector3.Distance(eye, point) > Reach || !Spot(point, out Vector2 spot) || !ViewNow.Contains(spot)) return;
            // Any hit on the colliders-and-room mask between eye and point hides the thing,
            // ignoring triggers.
            if (!throughWalls && Physics.Linecast(eye, point, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                return;
            // The key is the squared canvas distance from the middle of the glass.
            Candidates.Add(new((spot - ViewNow.center).sqrMagnitude, thing));
        }

        // Hacker tablet carriers see terminals and locks through walls.
        bool seesThroughWalls = HackerTablet.Carries(Client.Me);

        // Other living, controlled crew are aimed at 1.2 units up.
        foreach (PlayerControllerB crew in StartOfRound.Instance.allPlayerScripts)
            if (crew != null && crew != player && crew.isPlayerControlled && !crew.isPlayerDead)
                Consider(crew, crew.transform.position + Vector3.up * 1.2f, false);

        // Live monsters are aimed at 0.8 units up.
        if (RoundManager.Instance != null)
            foreach (EnemyAI monster in RoundManager.Instance.SpawnedEnemies)
                if (monster != null && !monster.isEnemyDead)
                    Consider(monster, monster.transform.position + Vector3.up * 0.8f, false);

        foreach (Component thing in Things)
        {
            if (thing == null) continue;
            bool lockOnly = thing is TerminalAccessibleObject or DoorLock;
            // Doors are aimed 1 unit up and other things 0.3. Only doors and terminals can skip
            // the wall check.
            Consider(thing, thing.transform.position + Vector3.up * (thing is DoorLock ? 1.0f : 0.3f), lockOnly && seesThroughWalls);
        }

        // Ascending order, so FindLock tries the thing nearest the middle first.
        Candidates.Sort((a, b) => a.Key.CompareTo(b.Key));
    }

    /// <summary>Canvas position of a world point, or false if it is behind the viewer.</summary>
    internal static bool Spot(Vector3 world, out Vector2 spot)
    {
        spot = default;
        Camera view = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
        if (view == null || _canvas == null) return false;

        Vector3 port = view.WorldToViewportPoint(world);
        // Points at or behind 0.05 depth count as behind the viewer.
        if (port.z <= 0.05f) return false; // behind the viewer

        Vector2 canvas = ((RectTransform)_canvas.transform).rect.size;
        // The result is measured from the canvas centre. On a canvas 1920 wide, viewport x 0.75
        // becomes 480.
        spot = new((port.x - 0.5f) * canvas.x, (port.y - 0.5f) * canvas.y);
        return true;
    }

    // ---- the use button ----

    static void Press(PlayerControllerB player, bool down)
    {
        float now = Time.time;
        // Releasing the button clears the fired flag and the bar.
        if (!down)
        {
            _fired = false;
            _progress = 0f;
            _holdStart = now;
            return;
        }

        // After a fire, or with no lock, the hold start follows the clock, so nothing builds until
        // a fresh press.
        if (_fired || _lock == null || _lock.Ability == null)
        {
            _holdStart = now;
            return;
        }

        Ability ability = _lock.Ability;
        Use use = _lock.Use;
        if (use.Blocked)
        {
            // One refusal line per press, no bar build-up.
            if (_progress == 0f && now - _holdStart < 0.05f) Status(use.Label, false);
            // Moving the hold start every frame keeps the bar at zero for a blocked use.
            _holdStart = now;
            return;
        }

        // FatePerks.TooHurt can refuse the use. The status then shows a burnout line instead of
        // filling the bar.
        if (FatePerks.TooHurt(ability, player))
        {
            Status("BURNOUT: NEEDS 15 HEALTH", false);
            _holdStart = now;
            return;
        }
        // While cooling down, the hold start is pinned, so the bar begins only once the ability is
        // ready.
        if (now < Mathf.Max(ability.ReadyAt, ability.PendingUntil)) { _holdStart = now; return; }

        // For example, Hold 1.5 held for 0.75 s gives 0.5. A Hold of 0 is treated as 0.05, so it
        // fires almost at once.
        _progress = Mathf.Clamp01((now - _holdStart) / Mathf.Max(0.05f, ability.Hold));
        if (_progress < 1f) return;
        string key = Selected?.Key ?? "";
        // Firing the preferred ability clears its preference, so the next search returns to the
        // default order.
        if (Preferred.TryGetValue(key, out Ability wanted) && ReferenceEquals(wanted, ability)) Preferred.Remove(key);

        Abilities.Activate(ability, use);
        // _fired stops a second activation until the button is released.
        _fired = true;
        _progress = 0f;
        Glitch(0.5f, 0.16f);
        Status(use.Label, true);
    }

    // ---- the ping button ----

    static void Ping(PlayerControllerB player)
    {
        // RMB calls out the locked thing, or whatever the player is looking at.
        if (_lock != null && _lock.Target != null) Comms.CalloutAt(_lock.Target);
        else Comms.Callout(player);
        // Every ping also gives a small glitch.
        Glitch(0.25f, 0.08f);
    }

    // ---- status and legend ----

    internal static void Status(string text, bool good)
    {
        // Does nothing before Build has made the status text.
        if (_status == null) return;
        _status.text = text;
        _status.color = good ? Ui.Main : Ui.Warn;
        // Draw clears the text after StatusSeconds.
        _statusUntil = Time.unscaledTime + StatusSeconds;
    }

    // ---- drawing ----

    static void Draw(PlayerControllerB player)
    {
        // Expired status text is cleared here. Draw runs every shown frame, so this is the only
        // place it happens.
        if (_status.text != "" && Time.unscaledTime >= _statusUntil) _status.text = "";

        // While the lockpick is open, every lock element is hidden.
        if (Lockpick.Open)
        {
            _lockBox.gameObject.SetActive(false);
            _barBack.gameObject.SetActive(false);
            _label.gameObject.SetActive(false);
            _empty.gameObject.SetActive(false);
            return;
        }

        Lock on = _lock;
        Rect box = default;
        // Outline can fail, for example when the target is fully behind the camera. The label
        // still shows without a box.
        bool boxed = on != null && Outline(on, out box);

        _lockBox.gameObject.SetActive(boxed);
        // The hold bar shows only once some progress has built.
        _barBack.gameObject.SetActive(on != null && _progress > 0f);
        _label.gameObject.SetActive(on != null);
        _empty.gameObject.SetActive(on == null);

        if (on == null)
        {
            TabEntry tab = Selected;
            // The text names the tab and, for a single on cooldown, its seconds left, rounded up.
            _empty.text = tab == null ? "NOTHING HERE YOUR SKILLS WORK ON"
                : tab.Ability == null ? tab.Name + "  ·  NOTHING HERE YOUR SKILLS WORK ON"
                : Wait(tab.Ability) > 0.5f ? $"{tab.Name}  ·  READY IN {Mathf.CeilToInt(Wait(tab.Ability))} S"
                : "NOTHING TO " + tab.Name + " HERE";
            // Low on the panel, clear of the readouts.
            _empty.rectTransform.anchoredPosition = new(0f, -ViewNow.height / 2f + 110f);
            return;
        }

        Ability ability = on.Ability;
        Use use = on.Use;
        // Seconds until the locked ability is ready, in game time. A lock without an ability never
        // waits.
        float waits = ability != null ? Mathf.Max(ability.ReadyAt, ability.PendingUntil) - Time.time : 0f;
        bool cooling = waits > 0.5f;
        Color bright = use.Blocked ? Ui.Warn : cooling ? Ui.InkSoft : Ui.Main;
        // A blocked use shows only its reason, a cooling one its countdown, and a ready one the
        // left-button hint.
        string shown = use.Blocked ? use.Label : cooling ? $"{use.Label}  ·  READY IN {Mathf.CeilToInt(waits)} S" : use.Label + "  ·  LMB";
        // The middle-button hint names the ability it would switch to.
        if (Fitting.Count >= 2 && Fitting.Contains(ability)) shown += "  ·  MMB " + Abilities.ShortName(NextFit(ability));

        // TextMeshProUGUI rebuilds only on change.
        if (_label.text != shown) _label.text = shown;
        // Above 0.45 interference, the label glitches with a per-frame chance of interference ×
        // dt.
        if (Fx.Mode == FxMode.Full && Interference > 0.45f && UnityEngine.Random.value < Interference * Time.unscaledDeltaTime)
            Fx.Glitch(_label, 0.12f);
        _label.color = bright;
        foreach (Image side in LockParts) side.color = bright;

        Vector2 label = boxed ? box.center - ViewNow.center : new Vector2(0f, Chin); // just over the panel's middle if nothing is outlined
        if (boxed)
        {
            // Snaps onto the thing with an ease, instead of swimming into place.
            float settle = Fx.Mode == FxMode.Off ? 1f : Mathf.Clamp01((Time.unscaledTime - on.Since) / SnapSeconds);
            // The box starts 1.7 times the target's size and shrinks to it over SnapSeconds. With
            // Fx.Mode Off it is already settled.
            Vector2 size = box.size * Mathf.Lerp(1.7f, 1f, Fx.OutCubic(settle));
            // In full mode the outline jitters by up to 8 units times the interference.
            if (Fx.Mode == FxMode.Full) label += UnityEngine.Random.insideUnitCircle * (8f * Interference);
            _lockBox.anchoredPosition = label;
            _lockBox.sizeDelta = size;
            // The label sits 6 units above the box and the bar 8 below, at least 80 wide.
            _label.rectTransform.anchoredPosition = label + new Vector2(0f, size.y / 2f + 6f);
            _barBack.anchoredPosition = label - new Vector2(0f, size.y / 2f + 8f);
            _barBack.sizeDelta = new(Mathf.Max(80f, size.x), 6f);
        }
        else
        {
            _label.rectTransform.anchoredPosition = label;
            _barBack.anchoredPosition = label - new Vector2(0f, 8f);
            _barBack.sizeDelta = new(240f, 6f);
        }
        // The fill is the bar width times progress: a 240-wide bar at 0.5 fills 120.
        _barFill.sizeDelta = new(_barBack.sizeDelta.x * _progress, 0f);
    }

    /// <summary>The lock's outline on the canvas: the corners of the target's bounds, confined to the glass.</summary>
    static bool Outline(Lock lockOn, out Rect box)
    {
        // The box is only valid when this returns true.
        box = default;
        Camera view = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
        if (view == null) return false;

        Bounds bounds;
        // The target's renderers, leaving out any huge one; a small box at its
        // position when none is left.
        if (lockOn.Target != null)
        {
            // The first usable renderer replaces the default 0.4-unit box at the target. Renderers
            // that are disabled or have a size vector of 20 or more are skipped.
            bool first = false;
            bounds = new Bounds(lockOn.Target.transform.position, Vector3.one * 0.4f);
            if (lockOn.Renderers != null)
                foreach (Renderer r in lockOn.Renderers)
                    if (r != null && r.enabled && r.bounds.size.sqrMagnitude < 400f)
                    {
                        if (!first) bounds = r.bounds; else bounds.Encapsulate(r.bounds);
                        first = true;
                    }
        }
        else if (lockOn.Use.Point != Vector3.zero) bounds = new Bounds(lockOn.Use.Point, Vector3.one * 0.6f);
        else return false;

        // The screen extremes start inverted, so the first corner seen sets both.
        Vector2 min = new(float.MaxValue, float.MaxValue), max = new(float.MinValue, float.MinValue);
        int seen = 0;
        for (int i = 0; i < 8; i++)
        {
            // The bits of i pick the axis: bit 0 chooses x, bit 1 chooses y and bit 2 chooses z,
            // covering all eight corners.
            Vector3 corner = new((i % 2 == 0 ? bounds.min.x : bounds.max.x), (i / 2 % 2 == 0 ? bounds.min.y : bounds.max.y), (i / 4 == 0 ? bounds.min.z : bounds.max.z));
            // Corners behind the viewer are skipped, so a box partly behind the camera is built
            // from the corners that remain.
            if (!Spot(corner, out Vector2 spot)) continue;
            min = Vector2.Min(min, spot); max = Vector2.Max(max, spot);
            seen++;
        }
        // With every corner behind the camera, nothing is outlined.
        if (seen == 0) return false;

        // Confined to the panel's own glass.
        Rect view2 = ViewNow;
        // The box is kept 8 units inside the glass on every side.
        min = Vector2.Max(min, view2.min + Vector2.one * 8f);
        max = Vector2.Min(max, view2.max - Vector2.one * 8f);
        // Each side is widened to at least 30, around its middle. A box 10 wide centred at 100
        // becomes 85 to 115.
        if (max.x - min.x < 30f) { float mid = (min.x + max.x) / 2f; min.x = mid - 15f; max.x = mid + 15f; }
        if (max.y - min.y < 30f) { float mid = (min.y + max.y) / 2f; min.y = mid - 15f; max.y = mid + 15f; }
        box = new(min, max - min);
        return true;
    }

    // ---- housekeeping ----

    /// <summary>Forgets the tablet and puts the game's actions back, as when a session ends.</summary>
    internal static void Reset()
    {
        // The game's actions are given back first, before the canvas reference is dropped.
        Block(false);
        _t = 0f;
        Lift = 0f;
        _held = _synced = false;
        _lock = null;
        // Dropping the canvas makes the next Frame build it anew. The tile, bar and corner lists
        // held images from the old canvas and are emptied.
        _canvas = null;
        Readouts = null;
        Preferred.Clear();
        Fitting.Clear();
        Lockpick.Reset();
        // Clearing the key forces the tiles to be rebuilt on the first refresh after the next
        // build.
        _tabsKey = null;
        Tiles.Clear();
        Bars.Clear();
        LockParts.Clear();
    }

    // ---- test commands ----

    internal static string TestHold(bool held)
    {
        // Only sets the flag for the caller and reports it; Frame is not called here.
        TestHeld = held;
        return "skill key " + (held ? "held" : "let go");
    }

    internal static string TestLeftButton(bool down)
    {
        TestLeft = down;
        return "left button " + (down ? "down" : "up");
    }

    internal static string TestState()
    {
        // One line for the test commands: the raise state, the model mark from "MK" on, the tab
        // and tab count, any fitting list, the lock, input blocking, the view rect and the signal
        // with its cause.
        return string.Format("{0}, {1}, tab {2} of {3}{4}, lock {5}, blocking {6} ({7} actions), view {8}, signal {9:0.00}{10}",
            Showing ? $"up {Lift:0.00}" : "down",
            Model().Substring(Model().IndexOf("MK", StringComparison.Ordinal)),
            Selected != null ? Selected.Key : "AUTO",
            Tabs.Count + 1,
            Fitting.Count > 1 ? " (fits " + string.Join(", ", Fitting.ConvertAll(ability => ability.Id)) + ")" : "",
            _lock != null ? _lock.Ability?.Id + ": " + _lock.Use.Label + (_lock.Use.Blocked ? " (blocked)" : "") + " on " + (_lock.Target != null ? _lock.Target.name : "the look") : "none",
            _blocking,
            Disabled.Count,
            ViewNow,
            Interference,
            _cause != "" ? " " + _cause : "");
    }

    internal static string TestMonsters()
    {
        PlayerControllerB player = Client.Local;
        if (player == null || RoundManager.Instance == null) return "no player";

        Aim look = Abilities.Look(player);
        // Lists each spawned monster with its distance, whether it is inside the view, what blocks
        // the line to it and whether its own aim finds it, after what the look itself finds.
        var text = new StringBuilder("look: " + (look?.Monster != null ? $"{look.Monster.name} at {look.MonsterAt:0.0} m" : "no monster"));
        Vector3 eye = player.gameplayCamera.transform.position;
        foreach (EnemyAI monster in RoundManager.Instance.SpawnedEnemies)
        {
            if (monster == null) continue;
            Vector3 point = monster.transform.position + Vector3.up * 0.8f;
            bool onScreen = Spot(point, out Vector2 spot) && ViewNow.Contains(spot);
            // Reports the layer of the blocking collider and whether it belongs to the monster
            // itself.
            bool blocked = Physics.Linecast(eye, point, out RaycastHit hit, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            Aim aim = Abilities.AimAt(player, monster);
            text.Append(string.Format("; {0} {1:0.0} m, on screen {2}, line blocked by {3}, its aim finds {4}",
                monster.name,
                Vector3.Distance(eye, point),
                onScreen,
                blocked ? $"{hit.collider.name} ({LayerMask.LayerToName(hit.collider.gameObject.layer)}, its own {hit.collider.transform.IsChildOf(monster.transform)})" : "nothing",
                aim?.Monster != null ? aim.Monster.name : "no monster"));
        }
        return text.ToString();
    }

    internal static string TestWheel(int steps)
    {
        int count = Tabs.Count + 1;
        // Positive steps move forward, the reverse of the wheel's up direction, with the same wrap
        // over tabs plus AUTO.
        _tab = ((_tab + steps) % count + count) % count;
        _nextSearch = 0f;
        _lock = null;
        PaintTabs();
        return "tab " + (Selected != null ? Selected.Key : "AUTO");
    }

    internal static string TestPrefer(string id)
    {
        Ability ability = Abilities.Get(id);
        if (ability == null) return "no skill " + id;
        // Stores the preference under the current tab without checking membership. Pick ignores a
        // preference that is not a member.
        Preferred[Selected?.Key ?? ""] = ability;
        _nextSearch = 0f;
        return "tab " + (Selected != null ? Selected.Key : "AUTO") + " prefers " + ability.Id;
    }
}
