/*
 * Drives the raised tablet HUD for the local player. Frame is called every frame with whether the
 * skill key is held; it builds the canvas on the first raise, eases the raise and lower, switches
 * off the game's item actions while the tablet shows, and tells the host each time the up state
 * changes. While shown, Place moves the device and sets ViewNow, Effects reads the signal four
 * times a second and drives static, flicker and signal bars, and Work or Draw handles input and
 * marks. Work rebuilds the tab strip four times a second, looks for a lock ten times a second and
 * feeds the held left button into Press. All state is static and shared, so Reset must run before
 * a rebuild, and Drawing subscribers read ViewNow and LockBox only after Draw has set them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DradeBex;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BrariDex
{
    /// <summary>
    /// All state lives in static fields and outlives any one canvas. Reset followed by the next
    /// Frame is the only path that rebuilds the view objects.
    /// </summary>
    internal static class Tablet
    {
        /// <summary>
        /// Frame divides unscaled frame time by these to step _t, so a full raise takes 0.17 s and
        /// a full lower takes 0.12 s whatever the game's time scale.
        /// </summary>
        const float RaiseSeconds = 0.17f, LowerSeconds = 0.12f;
        /// <summary>
        /// Work runs Search every 0.1 s. Gather rebuilds its list of doors, terminals, entrances
        /// and bodies at most once every second.
        /// </summary>
        const float SearchEvery = 0.1f, ListEvery = 1f;
        /// <summary>
        /// RefreshTabs runs every 0.25 s while the tablet is fully in use, so a newly learned skill
        /// appears within a quarter second.
        /// </summary>
        const float TabsEvery = 0.25f;
        /// <summary>
        /// A Status message holds the line for 3 s. Sync waits 0.15 s between messages to the host.
        /// </summary>
        const float StatusSeconds = 3f, SyncGap = 0.15f;
        /// <summary>
        /// New brackets shrink from 1.7 times the outline to its true size over this time.
        /// </summary>
        const float SnapSeconds = 0.12f;

        // The game's item keys, switched off while the tablet is up.
        static readonly string[] Blocked =
        {
            "SwitchItem", "ActivateItem",
            "PingScan",
        };

        // Landscape, about 2:1.
        const float Width = 1800f, Height = 880f, Side = 30f, Top = 30f;
        /// <summary>
        /// Colour of the bezel pieces built in Bezel.
        /// </summary>
        static readonly Color Body = new Color(0.035f, 0.04f, 0.035f, 0.94f);
        /// <summary>
        /// Colour of the top bar and the foot strip on the glass.
        /// </summary>
        static readonly Color Strip = new Color(0.02f, 0.025f, 0.02f, 0.88f);
        /// <summary>
        /// Chin is the bezel below the screen, Bar the top strip on the glass, and Foot the bottom
        /// strip. Place and Draw both subtract Bar and Foot from the screen height to get the view.
        /// </summary>
        const float Chin = 40f, Bar = 46f, Foot = 38f;
        /// <summary>
        /// When fully raised, the device's centre sits 30 px below the screen centre.
        /// </summary>
        const float CenterY = -30f;

        /// <summary>
        /// Test hooks set these. Work ORs TestLeft with the real left button, so a test can hold a
        /// skill without a mouse.
        /// </summary>
        internal static bool TestHeld, TestLeft;
        /// <summary>
        /// Frame sets Lift from _t through OutCubic, or snaps it to 0 or 1 when effects are off.
        /// Place slides, tips and scales the device by it.
        /// </summary>
        internal static float Lift { get; private set; }
        /// <summary>
        /// Showing is true from the first frame of a raise until the lower ends. Up is true only at
        /// full raise.
        /// </summary>
        internal static bool Showing { get { return _t > 0f; } }
        /// <summary>
        /// Up needs _t to reach exactly 1, which Clamp01 in Frame guarantees after enough raise
        /// frames.
        /// </summary>
        internal static bool Up { get { return _t >= 1f; } }
        // Where it is drawn right now, screen pixels from the centre, y up.
        internal static Rect ViewNow { get; private set; }
        // Where the brackets around the locked thing are drawn, and the top edge of what
        // sits above them.
        internal static Rect LockBox { get; private set; }
        /// <summary>
        /// Draw sets this, LockBottom and LockRoof only while brackets are drawn, in the same
        /// screen-centred pixels as LockBox.
        /// </summary>
        internal static float LockTop { get; private set; }
        // The lowest point of the lock's marks, and the highest a label may go.
        internal static float LockBottom { get; private set; }
        /// <summary>
        /// Draw computes the roof from the view's top edge, less the readout rows Hud reports.
        /// </summary>
        internal static float LockRoof { get; private set; }
        // The hand's point on the face, as 0..1 of the screen.
        internal static Vector2 GripPoint { get; private set; }
        /// <summary>
        /// Gives other code the masked view, so marks parented to it move with the screen and are
        /// clipped to it.
        /// </summary>
        internal static RectTransform Overlay { get { return _view; } }
        // A corner of the glass for other readouts.
        internal static RectTransform Corner { get; private set; }
        /// <summary>
        /// Frame raises this every shown frame after Draw, so subscribers read this frame's view
        /// and lock. Frame catches and logs any exception a subscriber throws.
        /// </summary>
        internal static event Action Drawing;
        // The thing the tablet is working on, for the other marks.
        internal static UnityEngine.Component LockedOn { get; private set; }
        /// <summary>
        /// Unlike LockBox, this is relative to the view's centre: 10 px below the lower of the
        /// label and the hold bar.
        /// </summary>
        internal static Vector2 LockFoot { get; private set; }
        /// <summary>
        /// Signal sets this: the causes summed and clamped to 0..1, then reduced by 20% for each
        /// refit level.
        /// </summary>
        internal static float Interference { get; private set; }

        /// <summary>
        /// Null until the first raise and again after Reset; Frame builds the canvas whenever this
        /// is null and the tablet goes up.
        /// </summary>
        static Canvas _canvas;

        // The shell, the face and the view that moves with the screen.
        static RectTransform _back, _front, _view, _lockBox;
        /// <summary>
        /// The hold bar. Draw sets the fill's width to the back's width times _progress.
        /// </summary>
        static RectTransform _barFill, _barBack;
        /// <summary>
        /// The glass masks everything on the face. Place keeps the crosshair at the screen's middle
        /// by offsetting it against the view's own position.
        /// </summary>
        static RectTransform _glass, _cross;
        /// <summary>
        /// The crosshair's length, bar width and ink alpha.
        /// </summary>
        const float CrossSize = 28f, CrossThickness = 3f, CrossAlpha = 0.7f;
        /// <summary>
        /// Place sets all three to one alpha, so shell, face and view fade together.
        /// </summary>
        static CanvasGroup _backGroup, _frontGroup, _viewGroup;
        /// <summary>
        /// _empty is shown in the view when nothing is locked. _status is the foot's right-hand
        /// line, which Status and PingRecharge share.
        /// </summary>
        static TextMeshProUGUI _title, _label, _legend, _status, _empty, _clock;
        // While the ping recharges, a bar stands beside the status line's count.
        static RectTransform _pingBack, _pingFill;
        /// <summary>
        /// Kept so PingRecharge can recolour the fill to match the status line.
        /// </summary>
        static Image _pingFillImage;
        /// <summary>
        /// Ping sets this 0.5 s ahead when asked too early. Until then PingRecharge draws the
        /// countdown in the warning colour.
        /// </summary>
        static float _pingWarnUntil;
        /// <summary>
        /// Full width of the ping bar. PingRecharge also moves the status text left by this plus 28
        /// px while the bar is shown.
        /// </summary>
        const float PingBarWidth = 90f;
        // The power light, colour ghosts, tears, static and the CRT effect.
        static Image _led;
        /// <summary>
        /// Two coloured frames that Effects shifts in opposite directions while a glitch lasts.
        /// </summary>
        static Image[] _ghosts;
        /// <summary>
        /// Six horizontal tears that Effects places at random during a glitch and clears
        /// afterwards.
        /// </summary>
        static Image[] _slices;
        /// <summary>
        /// A tiled noise layer whose alpha grows with interference and glitch power.
        /// </summary>
        static RawImage _noise;
        /// <summary>
        /// The CRT effect made in Build. Glitch triggers it directly for bursts of power 0.5 or
        /// more.
        /// </summary>
        static Fx.Crt _crt;
        /// <summary>
        /// The row in the top bar that holds one tile for AUTO plus one per tab.
        /// </summary>
        static RectTransform _tabsRow;
        // Readings other parts put under the top bar.
        internal static RectTransform Readouts;
        /// <summary>
        /// Built once by Vignette and kept across rebuilds, since Reset does not clear it.
        /// </summary>
        static Texture2D _vignette;

        // Tabs: a group of two or more skills is one tab, any other skill gets its own.
        // Each entry knows what it is.
        class TabEntry
        {
            /// <summary>
            /// A group tab sets Group and Members. A single-skill tab sets Ability and leaves Group
            /// null.
            /// </summary>
            internal string Group, Name;
            internal Ability Ability;
            /// <summary>
            /// Filled only for group tabs, in the order Abilities.Strip returned the skills.
            /// </summary>
            internal readonly List<Ability> Members = new List<Ability>();
            /// <summary>
            /// The group name, otherwise the skill's id. RefreshTabs uses it to keep the selection
            /// across rebuilds, and Preferred uses it to keep a pin per tab.
            /// </summary>
            internal string Key { get { return Group ?? Ability?.Id ?? ""; } }
            /// <summary>
            /// Tells Pick and RefreshTabs whether a skill belongs to this tab.
            /// </summary>
            internal bool Has (Ability ability)
            {
                // A single-skill tab matches only its own skill instance; a group tab checks its
                // member list.
                return Ability == null ? Members.Contains (ability) : ReferenceEquals (ability, Ability);
            }
        }
        /// <summary>
        /// Cleared and refilled on every RefreshTabs; Tiles holds one more entry than this, for
        /// AUTO.
        /// </summary>
        static readonly List<TabEntry> Tabs = new List<TabEntry>();
        /// <summary>
        /// Group tabs appear in this order ahead of single skills. A group with fewer than two of
        /// the player's skills is not made a tab.
        /// </summary>
        static readonly string[] GroupOrder = { "DOORS", "TRAPS", "MONSTERS", "CREW" };
        // Which skill a tab lands on, if more than one fits what is in the reticle.
        static readonly Dictionary<string, Ability> Preferred = new Dictionary<string, Ability>();
        // The skills that fit the current lock, in pick order.
        static readonly List<Ability> Fitting = new List<Ability>();
        /// <summary>
        /// Null both for AUTO and for an index past the end: with four tabs, _tab 5 gives null.
        /// </summary>
        static TabEntry Selected { get { return _tab <= 0 || _tab > Tabs.Count ? null : Tabs[_tab - 1]; } }
        // 0 is AUTO; any other number is Tabs[_tab - 1].
        static int _tab;
        /// <summary>
        /// Signature of the last tab list built into tiles. It is null until the first refresh, and
        /// EmptyText then writes nothing.
        /// </summary>
        static string _tabsKey;

        // One thing at a time.
        sealed class Lock
        {
            /// <summary>
            /// The skill whose answer made this lock. Press uses its hold time and cooldown.
            /// </summary>
            internal Ability Ability;
            /// <summary>
            /// The skill's answer. SetLock replaces it on each search that returns the same skill
            /// and target, so the label and blocked state stay current.
            /// </summary>
            internal Use Use;
            /// <summary>
            /// Null when the answer points at a place rather than a component. Outline then boxes
            /// Use.Point.
            /// </summary>
            internal UnityEngine.Component Target;
            /// <summary>
            /// Taken once when the lock is made, so Outline does not walk the target's children
            /// every frame.
            /// </summary>
            internal Renderer[] Renderers;
            /// <summary>
            /// Unscaled time the lock was made, used for the bracket snap.
            /// </summary>
            internal float Since;
        }

        /// <summary>
        /// One tile in the strip: its background and its label.
        /// </summary>
        sealed class Tile
        {
            internal Image Fill;
            internal TextMeshProUGUI Text;
        }
        /// <summary>
        /// The current lock, or null. It is dropped on lowering, on a tab change, and when a
        /// component target has been destroyed.
        /// </summary>
        static Lock _lock;

        // The main entrance, found once and kept while it is active.
        static EntranceTeleport _entrance;
        // The things a search can point at, gathered once a second rather than every frame.
        static readonly List<UnityEngine.Component> Things = new List<UnityEngine.Component>();
        // How close the nearest monster is, 0..1, and when the signal is next read.
        static float _danger, _nextSignal, _nextSync;
        // The refit level the tablet is built to.
        internal static int RefitLevel ()
        {
            // Clamped to 0..3 so it always indexes Models; a level of 7 reads as 3 and shows "V".
            // Glitch and Interference lose 20% per level, so level 3 keeps 40%.
            return Mathf.Clamp (Client.LevelOf (Client.Local, "tablet_refit"), 0, Models.Length - 1);
        }
        /// <summary>
        /// _t is the raw raise progress, 0..1. The _next fields are unscaled times when each
        /// periodic job runs next; Held zeroes them so a raise searches at once.
        /// </summary>
        static float _t, _nextSearch, _nextList, _nextTabs;
        /// <summary>
        /// -1 makes Draw measure the label's preferred width again on its next use.
        /// </summary>
        static float _labelWide = -1f;          // what the label is currently sized for
        /// <summary>
        /// Starts at -1, so Effects writes the mark on the first shown frame.
        /// </summary>
        static int _markShown = -1;             // the refit level the model mark shows
        /// <summary>
        /// Starts at int.MinValue so the first empty-state comparison always differs and the text
        /// gets written.
        /// </summary>
        static int _emptyState = int.MinValue;  // the tab and countdown the empty text was written for
        /// <summary>
        /// Suffixes for refit levels 0 to 3.
        /// </summary>
        static readonly string[] Models = { "II", "III", "IV", "V" };
        /// <summary>
        /// _holdStart is scaled game time (Time.time), because Press compares it with the skills'
        /// ReadyAt. _progress is the hold fill, 0..1.
        /// </summary>
        static float _holdStart, _progress;
        /// <summary>
        /// Unscaled end of the current glitch burst. Place, Effects and Glitch all compare against
        /// it.
        /// </summary>
        static float _glitchUntil;

        /// <summary>
        /// Unscaled time of the next random static burst.
        /// </summary>
        static float _nextNoise;
        /// <summary>
        /// Strength of the current burst. It scales the shake, ghosts, tears and noise.
        /// </summary>
        static float _glitchPower;
        /// <summary>
        /// Unscaled time the current Status message expires.
        /// </summary>
        static float _statusUntil;
        /// <summary>
        /// Camera angles from the previous frame, so Place can turn them into a per-frame turn.
        /// </summary>
        static float _lastYaw, _lastPitch;
        /// <summary>
        /// Until _flickerUntil the device is drawn at half alpha. Until _dropUntil the signal's
        /// WEAK SIGNAL share rises by 0.35.
        /// </summary>
        static float _flickerUntil, _dropUntil;
        /// <summary>
        /// Smoothed toward a target each frame in Place, and zeroed outside full effects mode.
        /// </summary>
        static Vector2 _sway;                   // the hand's lag behind a turn and its bob

        static TextMeshProUGUI _mark;
        /// <summary>
        /// Refreshed by Signal from RefitLevel. Glitch, Effects and Model read this cached copy.
        /// </summary>
        static int _refit;
        /// <summary>
        /// Tracks the building's power. It is set when a round manager is first seen and changed by
        /// PowerSwitched.
        /// </summary>
        static bool _powerOff;
        /// <summary>
        /// The round manager whose power event has been subscribed. The subscription happens once
        /// per new instance.
        /// </summary>
        static RoundManager _powerFrom;
        /// <summary>
        /// _held is the last up state passed to Held. _fired marks that this press has already used
        /// its skill. _blocking records whether the item actions are switched off.
        /// </summary>
        static bool _held, _fired, _blocking;

        /// <summary>
        /// Registers the tablet's network traffic with the shared skill system, so a raised tablet
        /// is shown to everyone.
        /// </summary>
        static void RegisterAbilities ()
        {
            // On the host, "tablet" asks are handled by HostTablet, from the dead too, so a tablet
            // up at death is lowered for everyone.
            Abilities.OnAsk ("tablet", HostTablet, Who.Any);
            // Every approved tablet skill shows or hides the pose for the player in By; X above
            // 0.5 means raised.
            Abilities.OnSkill ("tablet", skill => TabletPose.Show (skill.By, skill.X > 0.5f));
            // Host replies are routed to OnReply, which shows refusals on the status line.
            Client.Replied += OnReply;
        }

        /// <summary>
        /// Per-frame entry point. The tablet is up only while the key is held, the caller allows
        /// it, and the player is alive and controlled.
        /// </summary>
        internal static void Frame (PlayerControllerB player, bool held, bool allowed)
        {
            var up = held && allowed && player != null && !player.isPlayerDead && player.isPlayerControlled;
            // Nothing is built before the first raise, so a player who never raises it pays
            // nothing.
            if (_canvas == null)
            {
                if (!up) return;
                Build();
            }
            // Held runs only on a change, so its resets and sounds happen once per raise or lower.
            if (up != _held) Held (up);

            // Example at 60 fps: each frame adds about 0.098 while raising, so a full raise takes
            // about 10 frames, and subtracts about 0.139 while lowering, about 7 frames. With
            // effects off the tablet snaps.
            _t = Fx.Mode == FxMode.Off ? (up ? 1f : 0f) : Mathf.Clamp01 (_t + (up ? Time.unscaledDeltaTime / RaiseSeconds : -Time.unscaledDeltaTime / LowerSeconds));
            Lift = Fx.Mode == FxMode.Off ? (_t > 0f ? 1f : 0f) : Fx.OutCubic (_t);
            // Blocking follows _t rather than the key, so the item keys stay off until the lower
            // has fully finished.
            Block (_t > 0f);
            // Sync runs every frame but sends only when the up state differs from what was last
            // sent.
            Sync (player);

            var showing = _t > 0f;
            // The canvas is switched off only when fully lowered, so the lowering animation stays
            // visible.
            if (_canvas.gameObject.activeSelf != showing) _canvas.gameObject.SetActive (showing);
            if (!showing)
            {
                // A lowered tablet keeps no lock. Resetting health to -1 stops damage taken while
                // lowered from shaking the screen on the next raise.
                _lock = null;
                _lastHealth = -1;
                return;
            }

            // Place runs first because Effects, Search, Gather and Draw all read this frame's
            // ViewNow.
            Place (player);
            Effects (player);
            Lockpick.Frame (player);
            // Input is taken only past 60% of the raise and while still held. During the rest of
            // the raise, and while lowering, only the marks are drawn.
            if (_t >= 0.6f && up) Work (player);
            else Draw (player);
            // One department's marks failing never takes the rest of the readouts with it.
            try { Drawing?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogWarning ("Tablet: a department's marks failed: " + e); }
        }

        /// <summary>
        /// Runs once per change of the up state. It restarts the hold so a click carried over from
        /// before doesn't count.
        /// </summary>
        static void Held (bool up)
        {
            _held = up;
            _fired = false;
            _progress = 0f;
            _holdStart = Time.time;
            // Zeroed timers make the next Work refresh tabs and search in its first frame.
            _nextSearch = _nextTabs = 0f;
            // With the gap cleared, Sync sends the change in the same frame.
            _nextSync = 0f;
            if (up)
            {
                // Power 0.7 is at least 0.5, so a raise at refit 0 or 1 also fires the CRT's
                // glitch; from refit 2 the power drops below that.
                Glitch (0.7f, 0.28f);
                Sfx.Play (Cue.Tune, 0.35f, 1.25f);
            }
            else
            {
                Sfx.Play (Cue.Leave, 0.25f, 1.2f);
                // On lowering, the reticle is disarmed and any open lockpick is dropped, since
                // neither can be worked from a lowered tablet.
                Reticle.Arm (null);
                Lockpick.Drop ();
            }
        }

        // While the tablet is up the game's own item keys are switched off, so the wheel
        // and the mouse buttons work the tablet rather than the held item.
        static void Block (bool on)
        {
            // Acts only on a change, so it is cheap to call every frame.
            if (on == _blocking) return;
            _blocking = on;
            if (on)
            {
                var actions = UnityEngine.InputSystem.InputSystem.actions;
                // With no actions asset, _blocking stays true and Disabled stays empty, so the
                // later release enables nothing.
                if (actions == null) return;
                foreach (var name in Blocked)
                {
                    var action = actions.FindAction (name, false);
                    // Only actions that were enabled are switched off and recorded, so the release
                    // turns back on exactly these and leaves any others as they were.
                    if (action != null && action.enabled)
                    {
                        action.Disable();
                        Disabled.Add (action);
                    }
                }
                return;
            }
            // A recorded action destroyed in the meantime is skipped.
            foreach (var action in Disabled)
                if (action != null) action.Enable();
            Disabled.Clear();
        }

        // Telling the host whether this machine's tablet is up.
        static bool _synced;
        /// <summary>
        /// Set when a press first meets the cooldown, so the READY IN notice and buzz happen once
        /// per press. Cleared on release.
        /// </summary>
        static bool _pressed;

        // The host, once per change. Flag is whether the tablet is up; the pose is approved
        // for everyone to see.
        static string HostTablet (PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            // Approves a tablet skill carrying the sender's id, with X 1 when raised and 0 when
            // lowered. A dead sender is always sent as lowered.
            Abilities.Approve (record, new Skill
            {
                Kind = "tablet",
                By = (int) by.playerClientId,
                X = ask.Flag && !by.isPlayerDead ? 1f : 0f
            });

            return null;
        }

        static void Sync (PlayerControllerB player)
        {
            // Nothing is sent before a player exists, when nothing changed, or inside the gap
            // after the last send.
            if (player == null || _synced == _held || Time.unscaledTime < _nextSync) return;

            // _synced is set before sending, so one change is never sent twice.
            _synced = _held;
            _nextSync = Time.unscaledTime + SyncGap;
            Net.ToHost (new Ask { Kind = "tablet", Flag = _held });
        }

        // Build: the housing, the glass and everything drawn on it. Hidden until first raised.
        static void Build()
        {
            // Builds every object once and hides the canvas. Later frames only move, size and
            // recolour what is made here.
            Ui.PrepareModern();
            _canvas = Hud.NewCanvas ("BrariDex Tablet", 58);
            var root = UiKit.Root (_canvas.transform);

            // The screen inside the bezel.
            const float screenW = Width - 2f * Side, screenH = Height - Top - Chin;
            // (40 - 30) / 2 is 5, so the screen sits 5 px above the device's centre because the
            // chin is taller than the top.
            const float screenY = (Chin - Top) / 2f;

            // -- The shell. A tablet with a bezel around the screen and a chin.
            _back = Layer (root, "Back", out _backGroup);
            Bezel (_back, screenW, screenH, screenY);
            // The tint's alpha is only 0.004, giving the glass the barest wash of the theme
            // colour.
            Center (Ui.Panel (_back, "Tint", new Color (Ui.Main.r, Ui.Main.g, Ui.Main.b, 0.004f)).rectTransform,
                    0f, screenY, screenW, screenH);
            // Clear in the middle and dark at the edges, tinted black at 0.4 alpha.
            var vignette = Ui.Empty (_back, "Vignette").gameObject.AddComponent<RawImage>();
            vignette.texture = Vignette();
            vignette.color = new Color (0f, 0f, 0f, 0.4f);
            vignette.raycastTarget = false;
            Center (vignette.rectTransform, 0f, screenY, screenW, screenH);

            // -- The view: the part of the screen between the top bar and the foot, masked,
            // moved with the device every frame.
            _view = Ui.Empty (_canvas.transform, "View");
            _view.pivot = _view.anchorMin = _view.anchorMax = new Vector2 (0.5f, 0.5f);
            // The mask clips the brackets, label and other marks at the view's edges.
            _view.gameObject.AddComponent<RectMask2D>();
            _viewGroup = _view.gameObject.AddComponent<CanvasGroup>();
            _viewGroup.blocksRaycasts = _viewGroup.interactable = false;

            // The brackets around what is locked on.
            _lockBox = Ui.Empty (_view, "Lock");
            _lockBox.pivot = _lockBox.anchorMin = _lockBox.anchorMax = new Vector2 (0.5f, 0.5f);
            // Fills LockParts with the four corner images, which Draw recolours with the label.
            Hud.Corners (_lockBox, 18f, 3f, Ui.Main, LockParts);

            // The lock's label; its text and position are set in Draw.
            _label = Hud.HudText (_view, 20f, Ui.Main, TextAlignmentOptions.Bottom);
            _label.rectTransform.sizeDelta = new Vector2 (900f, 28f);
            // The pivot is at the bottom centre, so the y Draw gives is the label's bottom edge.
            _label.rectTransform.pivot = new Vector2 (0.5f, 0f);

            // The hold: a filling bar under the prompt.
            _barBack = (RectTransform) Ui.Panel (_view, "Hold", new Color (0f, 0f, 0f, 0.55f)).transform;
            // Pivoted at its top, so the y Draw gives is the bar's top edge.
            _barBack.pivot = new Vector2 (0.5f, 1f);
            _barBack.anchorMin = _barBack.anchorMax = new Vector2 (0.5f, 0.5f);
            _barFill = (RectTransform) Ui.Panel (_barBack, "Fill", Ui.Main).transform;
            // The fill is anchored to the left edge and stretched to full height, so only its
            // width changes with progress.
            _barFill.anchorMin = new Vector2 (0f, 0f);
            _barFill.anchorMax = new Vector2 (0f, 1f);
            _barFill.pivot = new Vector2 (0f, 0.5f);

            // Shown in the view only while nothing is locked.
            _empty = Hud.HudText (_view, 18f, Ui.Ink, TextAlignmentOptions.Center);
            _empty.rectTransform.sizeDelta = new Vector2 (1000f, 26f);

            // The crosshair: two bars crossed over a darker pair, held at the middle of the
            // screen wherever the view is.
            _cross = Ui.Empty (_view, "Crosshair");
            // Centred, so -centre in Place cancels the view's offset and keeps the crosshair at
            // the screen's middle.
            _cross.pivot = _cross.anchorMin = _cross.anchorMax = new Vector2 (0.5f, 0.5f);
            _cross.sizeDelta = new Vector2 (CrossSize, CrossSize);
            var shadow = new Color (0f, 0f, 0f, 0.45f);
            var ink = new Color (Ui.Main.r, Ui.Main.g, Ui.Main.b, CrossAlpha);
            // A 30 by 5 shadow pair is drawn first, then the 28 by 3 ink pair over it, so the
            // crosshair reads on any background.
            foreach (var (colour, size, girth) in new[] { (shadow, CrossSize + 2f, 5f), (ink, CrossSize, CrossThickness) })
                for (var across = 0; across < 2; across++)
                {
                    var arm = Ui.Panel (_cross, "Bar", colour).rectTransform;
                    arm.pivot = arm.anchorMin = arm.anchorMax = new Vector2 (0.5f, 0.5f);
                    arm.anchoredPosition = Vector2.zero;
                    // The first bar of each pair lies across and the second stands upright.
                    arm.sizeDelta = across == 0 ? new Vector2 (size, girth) : new Vector2 (girth, size);
                }

            // -- The face: the glass with its bars, static and frames.
            _front = Layer (root, "Front", out _frontGroup);
            // The glass covers the screen area and masks its children, so bars, noise and tears
            // stay inside the bezel.
            _glass = Ui.Empty (_front, "Glass");
            Center (_glass, 0f, screenY, screenW, screenH);
            _glass.gameObject.AddComponent<RectMask2D>();

            // The readings under the top bar. Left empty, it costs nothing.
            Readouts = Ui.Empty (_glass, "Readouts");
            // Anchored to the glass's top edge and stretched across its width.
            Readouts.anchorMin = new Vector2 (0f, 1f);
            Readouts.anchorMax = new Vector2 (1f, 1f);
            Readouts.pivot = new Vector2 (0.5f, 1f);
            // Starts 54 px below the glass's top, 8 px under the top bar.
            Readouts.anchoredPosition = new Vector2 (0f, -(Bar + 8f));
            Readouts.sizeDelta = new Vector2 (0f, 110f);

            // Scanlines across the whole glass, before anything is drawn over them.
            var scan = Ui.Empty (_glass, "Scanlines").gameObject.AddComponent<RawImage>();
            // Tiled screenH / 3 times, which is 270 repeats, one every 3 px.
            scan.texture = Ui.ScanlineTexture();
            scan.uvRect = new Rect (0f, 0f, 1f, screenH / 3f);
            scan.color = new Color (1f, 1f, 1f, 0.35f);
            scan.raycastTarget = false;
            Ui.Stretch (scan.rectTransform);

            // Noise and tears, under the bars and the text so the words stay readable.
            _noise = Ui.Empty (_glass, "Noise").gameObject.AddComponent<RawImage>();
            // The noise starts fully transparent; Effects sets its alpha and moves its UV every
            // shown frame.
            _noise.texture = UiKit.Noise();
            _noise.raycastTarget = false;
            _noise.color = new Color (Ui.Main.r, Ui.Main.g, Ui.Main.b, 0f);
            Ui.Stretch (_noise.rectTransform);

            // Six tears, clear until a glitch, placed from the glass's centre.
            _slices = new Image[6];
            for (var i = 0; i < _slices.Length; i++)
            {
                _slices[i] = Ui.Panel (_glass, "Slice", Color.clear);
                _slices[i].rectTransform.anchorMin = _slices[i].rectTransform.anchorMax = new Vector2 (0.5f, 0.5f);
            }

            // The top bar with title, tabs, clock and signal bars, drawn over the noise and tears.
            var bar = Ui.Panel (_glass, "Bar", Strip).rectTransform;
            bar.anchorMin = new Vector2 (0f, 1f);
            bar.anchorMax = new Vector2 (1f, 1f);
            bar.pivot = new Vector2 (0.5f, 1f);
            bar.sizeDelta = new Vector2 (0f, Bar);
            // The department title on the left, 16 px in and 260 px wide.
            _title = Ui.Label (bar, "", 18f, Ui.Main, TextAlignmentOptions.Left);
            _title.rectTransform.anchorMin = new Vector2 (0f, 0f);
            _title.rectTransform.anchorMax = new Vector2 (0f, 1f);
            _title.rectTransform.pivot = new Vector2 (0f, 0.5f);
            _title.rectTransform.anchoredPosition = new Vector2 (16f, 0f);
            _title.rectTransform.sizeDelta = new Vector2 (260f, 0f);

            _tabsRow = Ui.Empty (bar, "Tabs");
            _tabsRow.pivot = _tabsRow.anchorMin = _tabsRow.anchorMax = new Vector2 (0.5f, 0.5f);
            // 1740 - 560 leaves 1180 px for tiles, clear of the title on the left and the clock
            // and bars on the right.
            _tabsRow.sizeDelta = new Vector2 (screenW - 560f, 34f);

            _clock = Ui.Label (bar, "", 16f, Ui.InkSoft, TextAlignmentOptions.Right);
            _clock.rectTransform.anchorMin = new Vector2 (1f, 0f);
            _clock.rectTransform.anchorMax = new Vector2 (1f, 1f);
            _clock.rectTransform.pivot = new Vector2 (1f, 0.5f);
            // Ends 70 px from the right, which leaves room for the signal bars.
            _clock.rectTransform.anchoredPosition = new Vector2 (-70f, 0f);
            _clock.rectTransform.sizeDelta = new Vector2 (180f, 0f);
            // Four signal bars 5 px wide and 8 px apart, 6, 11, 16 and 21 px tall, rising left to
            // right. The rightmost ends 24 px from the edge.
            for (var i = 0; i < 4; i++)
            {
                var signalBar = Ui.Panel (bar, "Signal", Ui.Main).rectTransform;
                signalBar.pivot = new Vector2 (1f, 0f);
                signalBar.anchorMin = signalBar.anchorMax = new Vector2 (1f, 0f);
                signalBar.anchoredPosition = new Vector2 (-48f + i * 8f, 12f);
                signalBar.sizeDelta = new Vector2 (5f, 6f + i * 5f);
                Bars.Add (signalBar.GetComponent<Image>());
            }

            // The foot strip with the key legend on the left and the status line on the right.
            var foot = Ui.Panel (_glass, "Foot", Strip).rectTransform;
            foot.anchorMin = new Vector2 (0f, 0f);
            foot.anchorMax = new Vector2 (1f, 0f);
            foot.pivot = new Vector2 (0.5f, 0f);
            foot.sizeDelta = new Vector2 (0f, Foot);
            _legend = Ui.Label (foot, "", 16f, Ui.InkSoft, TextAlignmentOptions.Left);
            // Rich text lets the legend bold the key names.
            _legend.richText = true;
            Ui.Stretch (_legend.rectTransform);
            // Legend and status both stretch across the whole foot, inset 16 px at their own ends.
            _legend.rectTransform.offsetMin = new Vector2 (16f, 0f);

            _status = Ui.Label (foot, "", 16f, Ui.Main, TextAlignmentOptions.Right);
            Ui.Stretch (_status.rectTransform);
            _status.rectTransform.offsetMax = new Vector2 (-16f, 0f);

            // While the ping recharges the status line has a bar beside the count.
            _pingBack = (RectTransform) Ui.Panel (foot, "PingBar", Ui.Shade (0.2f)).transform;
            // Right-aligned 16 px in, where the status text would end. PingRecharge moves the text
            // left when the bar shows.
            _pingBack.pivot = new Vector2 (1f, 0.5f);
            _pingBack.anchorMin = _pingBack.anchorMax = new Vector2 (1f, 0.5f);
            _pingBack.anchoredPosition = new Vector2 (-16f, 0f);
            _pingBack.sizeDelta = new Vector2 (PingBarWidth, 6f);
            _pingFillImage = Ui.Panel (_pingBack, "Fill", Ui.InkSoft);
            _pingFill = _pingFillImage.rectTransform;
            _pingFill.anchorMin = new Vector2 (0f, 0f);
            _pingFill.anchorMax = new Vector2 (0f, 1f);
            _pingFill.pivot = new Vector2 (0f, 0.5f);
            // Hidden until PingRecharge finds the ping recharging.
            _pingBack.gameObject.SetActive (false);

            // Sits at the glass's bottom right corner, above the foot.
            Corner = Ui.Empty (_glass, "Corner");
            // Pinned to the glass's bottom right, 14 px in and 14 px above the foot, with a 300 px
            // square for other readouts.
            Corner.pivot = Corner.anchorMin = Corner.anchorMax = new Vector2 (1f, 0f);
            Corner.anchoredPosition = new Vector2 (-14f, Foot + 14f);
            Corner.sizeDelta = new Vector2 (300f, 300f);

            _crt = Fx.NewCrt (_glass, Ui.Main);
            // BuildTabs calls Adopt again after replacing the tiles.
            _crt.Adopt (_glass);

            // Edges is built last on the front layer, over the glass.
            Edges (_front, screenW, screenH, screenY);
            // Hidden at first. Frame turns it on once _t leaves 0.
            _canvas.gameObject.SetActive (false);
        }

        /// <summary>
        /// A layer the size of the device, centred, with its own CanvasGroup so Place can fade it.
        /// It neither blocks nor takes clicks.
        /// </summary>
        static RectTransform Layer (RectTransform root, string name, out CanvasGroup group)
        {
            var layer = Ui.Empty (root, name);
            layer.pivot = layer.anchorMin = layer.anchorMax = new Vector2 (0.5f, 0.5f);
            layer.sizeDelta = new Vector2 (Width, Height);
            group = layer.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = group.interactable = false;
            return layer;
        }

        /// <summary>
        /// Centres a rect on its parent's middle, offset by x and y, at the given size.
        /// </summary>
        static void Center (RectTransform rect, float x, float y, float width, float height)
        {
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2 (0.5f, 0.5f);
            rect.anchoredPosition = new Vector2 (x, y);
            rect.sizeDelta = new Vector2 (width, height);
        }

        // The housing around the screen: top, chin and sides, and a row of grip ridges on
        // the left.
        static void Bezel (RectTransform layer, float screenW, float screenH, float screenY)
        {
            // bodyW works out to Width, 1800. The top strip's centre is 5 + 405 + 15 = 425, so its
            // top edge is 440, half of Height, and the chin's bottom edge is -440.
            var bodyW = screenW + 2f * Side;
            Center (Ui.Panel (layer, "Top", Body).rectTransform, 0f, screenY + screenH / 2f + Top / 2f, Width, Top);
            Center (Ui.Panel (layer, "Chin", Body).rectTransform, 0f, screenY - screenH / 2f - Chin / 2f, Width, Chin);
            Center (Ui.Panel (layer, "Left", Body).rectTransform, -bodyW / 2f + Side / 2f, screenY, Side, screenH);
            Center (Ui.Panel (layer, "Right", Body).rectTransform, bodyW / 2f - Side / 2f, screenY, Side, screenH);

            // Nine ridges 30 px apart in the left bezel, from 120 below the screen's centre to 120
            // above it.
            for (var i = 0; i < 9; i++)
                Center (Ui.Panel (layer, "Grip", Ui.Shade (0.16f)).rectTransform,
                        -bodyW / 2f + Side / 2f, screenY - 4f * 30f + i * 30f, 10f, 3f);
        }

        /// <summary>
        /// Maps a world point to canvas pixels from the centre, y up. For example, viewport (0.75,
        /// 0.5) on a 1920-wide canvas gives x 480.
        /// </summary>
        internal static bool Spot (Vector3 world, out Vector2 spot)
        {
            spot = default(Vector2);
            var camera = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
            // No camera, or no canvas yet, means no spot.
            if (camera == null || _canvas == null) return false;
            var point = camera.WorldToViewportPoint (world);
            // Points behind the camera or within 0.05 of its plane are refused. Points off the
            // sides still return true, so callers test them against ViewNow.
            if (point.z <= 0.05f) return false; // behind the camera
            // 0,0 at the centre, y up: the same rule as the mask, the pointer and the marks.
            var size = ((RectTransform) _canvas.transform).rect.size;
            spot = new Vector2 ( (point.x - 0.5f) * size.x, (point.y - 0.5f) * size.y );
            return true;
        }

        // The colour ghosts, the outlines of the shell and the glass, the corner marks, the
        // camera, the power light and the model mark.
        static void Edges (RectTransform layer, float screenW, float screenH, float screenY)
        {
            // Frames are 2 px thick; the ghosts are 3 px.
            const float inset = 2f;
            _ghosts = new Image[2];
            // The two fringe colours start at zero alpha, and Effects brings them up only during a
            // glitch.
            Color[] fringe = { new Color (1f, 0.15f, 0.2f, 0f), new Color (0.1f, 0.9f, 1f, 0f) };
            for (var i = 0; i < 2; i++)
            {
                var wrap = Ui.Empty (layer, "Ghost");
                Center (wrap, 0f, 0f, Width, Height);
                // Each ghost sits in its own wrapper, so Effects can move the wrapper through the
                // image's parent.
                _ghosts[i] = Ui.Frame (wrap, fringe[i], inset + 1f);
            }

            var outer = Ui.Empty (layer, "Outline");
            Center (outer, 0f, 0f, Width, Height);
            Ui.Frame (outer, Ui.Line, inset);

            var glass = Ui.Empty (layer, "Glass frame");
            Center (glass, 0f, screenY, screenW, screenH);
            Ui.Frame (glass, Ui.Main, inset);

            // Four 8 px squares, 6 px in from each corner of the device.
            foreach (var c in new Vector2[] { new Vector2 (-1f, 1f), new Vector2 (1f, 1f), new Vector2 (-1f, -1f), new Vector2 (1f, -1f) })
                Center (Ui.Panel (layer, "Corner", Ui.Main).rectTransform, c.x * (Width / 2f - 6f),
                        c.y * (Height / 2f - 6f), 8f, 8f);

            // Camera and power light, which sit on the top edge.
            Center (Ui.Panel (layer, "Camera", Ui.Shade (0.25f)).rectTransform, 0f, screenY + screenH / 2f + Top / 2f, 8f, 8f);
            _led = Ui.Panel (layer, "Light", Ui.Main);
            // The light sits 40 px in from the right edge, in the top bezel.
            Center (_led.rectTransform, Width / 2f - 40f, screenY + screenH / 2f + Top / 2f, 14f, 6f);

            // The model mark, centred in the chin 20 px above the bottom edge.
            _mark = Ui.Label (layer, Model(), 14f, Ui.InkFaint, TextAlignmentOptions.Center);
            Center (_mark.rectTransform, 0f, -Height / 2f + 20f, 600f, 20f);
        }

        // Clear in the middle, darkening towards the edges.
        static Texture2D Vignette()
        {
            // The texture is made once and reused for every later build.
            if (_vignette != null) return _vignette;

            // HideAndDontSave keeps it from being unloaded with a scene or saved.
            _vignette = new Texture2D (64, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            var pixels = new Color32[64 * 64];
            for (var y = 0; y < 64; y++)
                for (var x = 0; x < 64; x++)
                {
                    // u and v run from -1 to 1 through the pixel centres.
                    var u = (x + 0.5f) / 64f * 2f - 1f;
                    var v = (y + 0.5f) / 64f * 2f - 1f;
                    // The larger of |u| and |v| darkens in a square that matches the screen. Alpha
                    // is 0 inside 0.55 and climbs to 1 at the border; at 0.775 edge is 0.5, so
                    // alpha is about 63 after squaring.
                    var edge = Mathf.Clamp01 ((Mathf.Max (Mathf.Abs (u), Mathf.Abs (v)) - 0.55f) / 0.45f);
                    pixels[y * 64 + x] = new Color32 (255, 255, 255, (byte) (255f * edge * edge));
                }
            _vignette.SetPixels32 (pixels);
            // The second argument drops the CPU copy of the pixels once uploaded.
            _vignette.Apply (false, true);
            return _vignette;
        }

        // Where the device sits this frame: raised from below, lagging behind a turn, bobbing
        // with the walk and shaking while it glitches. The view follows the screen.
        static void Place (PlayerControllerB player)
        {
            // Only full effects mode gives sway and bob.
            var dt = Time.unscaledDeltaTime;
            var camera = player != null && player.gameplayCamera != null ? player.gameplayCamera.transform : null;
            if (camera != null && Fx.Mode == FxMode.Full)
            {
                var angles = camera.eulerAngles;
                // DeltaAngle keeps a turn across 0 or 360 small: 359 to 1 degree is a turn of 2.
                var turn = new Vector2 (Mathf.DeltaAngle (_lastYaw, angles.y), Mathf.DeltaAngle (_lastPitch, angles.x));
                _lastYaw = angles.y;
                _lastPitch = angles.x;

                // 4 px per degree of turn, capped at 40 px sideways and 30 px up or down. The
                // sideways sign is flipped, so the device lags behind a turn.
                var target = new Vector2 (Mathf.Clamp (-turn.x * 4f, -40f, 40f), Mathf.Clamp (turn.y * 4f, -30f, 30f));
                var controller = player.thisController;
                // Horizontal speed over 4, clamped, so the full bob comes at 4 m/s and none while
                // standing.
                var walk = controller != null ? Mathf.Clamp01 (new Vector3 (controller.velocity.x, 0f, controller.velocity.z).magnitude / 4f) : 0f;
                var time = Time.time;
                // x swings ±5 px; y dips to -7 px twice each cycle, because the sine is taken
                // absolute.
                target += new Vector2 (Mathf.Cos (time * 4.6f) * 5f, Mathf.Abs (Mathf.Sin (time * 4.6f)) * -7f) * walk;
                // Frame-rate independent smoothing: at 60 fps each frame moves about 15% of the
                // way to the target.
                _sway = Vector2.Lerp (_sway, target, 1f - Mathf.Exp (-dt * 10f));
            }
            else _sway = Vector2.zero;

            var lift = Lift;
            var shake = Time.unscaledTime < _glitchUntil && Fx.Mode == FxMode.Full
                      ? UnityEngine.Random.insideUnitCircle * (6f * _glitchPower) : Vector2.zero;
            // Lowered, the device sits 900 px below its place; at Lift 0.5 it is 450 px lower. The
            // glitch shake is added last.
            var at = new Vector2 (_sway.x, CenterY + _sway.y - (1f - lift) * 900f) + shake;
            // Up to 7 degrees of tip while lowered, plus a slight lean from sideways sway.
            var tip = (1f - lift) * 7f + _sway.x * -0.02f;
            // Scales from 0.92 when lowered to 1 when raised.
            var scale = 0.92f + 0.08f * lift;
            Pose (_back, at, tip, scale);
            Pose (_front, at, tip, scale);

            // Alpha reaches 1 at Lift about 0.67, and a flicker halves it.
            var alpha = Mathf.Clamp01 (lift * 1.5f) * (Time.unscaledTime < _flickerUntil ? 0.5f : 1f);
            _backGroup.alpha = _frontGroup.alpha = _viewGroup.alpha = alpha;

            // The view is the glass less the top bar and the foot.
            const float screenH = Height - Top - Chin;
            // The 1 is screenY 5 plus (Foot - Bar) / 2, which is -4: the view's middle sits 1 px
            // above the device's.
            var centre = at + new Vector2 (0f, 1f) * scale;
            // Full size is 1740 by 810 - 46 - 38, which is 726, times scale.
            var size = new Vector2 ((Width - 2f * Side) * scale, (screenH - Bar - Foot) * scale);
            ViewNow = new Rect (centre - size / 2f, size);

            var canvas = ((RectTransform) _canvas.transform).rect.size;
            // The hand's point is 790 px left of and 450 px below the device's centre, scaled,
            // then turned into 0..1 of the canvas. Max guards against a zero-sized canvas.
            var grip = at + new Vector2 (-790f, -450f) * scale;
            GripPoint = new Vector2 (0.5f + grip.x / Mathf.Max (1f, canvas.x), 0.5f + grip.y / Mathf.Max (1f, canvas.y));

            _view.anchoredPosition = centre;
            _view.sizeDelta = size;
            // Offsetting the crosshair by -centre inside the moving view keeps it at the screen's
            // middle.
            if (_cross != null) _cross.anchoredPosition = -centre;
        }

        /// <summary>
        /// Moves, tips and scales one layer; Place poses the shell and the face identically.
        /// </summary>
        static void Pose (RectTransform layer, Vector2 at, float tip, float scale)
        {
            layer.anchoredPosition = at;
            layer.localRotation = Quaternion.Euler (0f, 0f, tip);
            layer.localScale = new Vector3 (scale, scale, 1f);
        }

        // A burst of static. Each refit steadies the screen a little.
        internal static void Glitch (float power, float seconds)
        {
            // With effects off no glitch is recorded, so shake, ghosts and tears never start.
            if (Fx.Mode == FxMode.Off) return;

            // Each refit level removes 20%: power 0.5 at level 1 becomes 0.4.
            power *= 1f - 0.2f * _refit;
            // Overlapping bursts keep the stronger power and the later end.
            _glitchPower = Time.unscaledTime < _glitchUntil ? Mathf.Max (_glitchPower, power) : power;
            _glitchUntil = Mathf.Max (_glitchUntil, Time.unscaledTime + seconds);
            // The CRT glitch uses the reduced power, so a higher refit can keep it from firing.
            if (power >= 0.5f) _crt?.GlitchNow();
        }

        // How badly the signal reads, and what is worst about it: the power, the weather,
        // the distance from the way out, nearby monsters and the player's own health.
        static void Signal (PlayerControllerB player)
        {
            // Runs every 0.25 s from Effects. It sums all the causes and names the largest single
            // one.
            var round = RoundManager.Instance;
            // A new round manager is subscribed once, and its power state is read at that moment.
            if (round != _powerFrom)
            {
                _powerFrom = round;
                _powerOff = round != null && HackerSkills.PowerOut();
                if (round != null) round.onPowerSwitch.AddListener (PowerSwitched);
            }
            var start = StartOfRound.Instance;
            // Between rounds and with no round, the power counts as on.
            if (start == null || start.inShipPhase) _powerOff = false;

            // Danger is 0 beyond 12 m from the nearest live monster and 1 within 3 m; at 7.5 m it
            // is 0.5.
            _danger = 0f;
            if (player != null && round != null)
                foreach (var monster in round.SpawnedEnemies)
                    if (monster != null && !monster.isEnemyDead)
                        _danger = Mathf.Max (_danger, Mathf.InverseLerp (12f, 3f, Vector3.Distance (monster.transform.position, player.transform.position)));

            // Without a player or a round, the reading is clear and has no cause.
            if (player == null || start == null)
            {
                Interference = 0f;
                _cause = "";
                return;
            }

            var inside = player.isInsideFactory;
            float best = 0f, sum = 0f;
            // Adds to the sum and keeps the name of the largest single amount; on a tie the
            // earlier cause stays.
            void Add (float amount, string cause)
            {
                sum += amount;
                if (amount > best)
                {
                    best = amount;
                    _cause = cause;
                }
            }

            _cause = "";
            // A power cut counts only inside the building.
            if (inside && (_powerOff || (round != null && round.powerOffPermanently))) Add (0.55f, "POWER OUT");

            var weather = TimeOfDay.Instance != null ? TimeOfDay.Instance.currentLevelWeather : LevelWeatherType.None;
            // Weather and distance count only while on a moon, not in orbit.
            if (!start.inShipPhase)
            {
                // Weather counts only outdoors.
                if (!inside && weather == LevelWeatherType.Eclipsed) Add (0.15f, "ECLIPSE");
                if (!inside && weather == LevelWeatherType.Stormy) Add (0.3f, "STORM");
                if (!inside && (weather == LevelWeatherType.Foggy || weather == LevelWeatherType.DustClouds)) Add (0.12f, "FOG");
                if (!inside && (weather == LevelWeatherType.Rainy || weather == LevelWeatherType.Flooded)) Add (0.06f, "RAIN");

                // Inside, the distance from the main entrance; outside, from the ship.
                var weak = inside
                    ? 0.25f * Mathf.InverseLerp (40f, 160f, Vector3.Distance (player.transform.position, MainEntrance (player)))
                    : 0.2f * Mathf.InverseLerp (60f, 260f, Vector3.Distance (player.transform.position, start.elevatorTransform.position));
                // Now and then the signal drops for a few seconds.
                var now = Time.unscaledTime;
                // A 0.4% chance per reading at four readings a second starts a drop of 1.5 to 4 s,
                // on average about once a minute.
                if (now >= _dropUntil && UnityEngine.Random.value < 0.004f) _dropUntil = now + UnityEngine.Random.Range (1.5f, 4f);
                if (now < _dropUntil) weak += 0.35f;
                Add (weak, "WEAK SIGNAL");
            }
            // A close monster adds up to 0.5.
            Add (0.5f * _danger, "INTERFERENCE");
            if (player.health < 30) Add (0.15f, "DAMAGED");

            _refit = RefitLevel();
            // Example: storm 0.3, weak signal 0.2 and danger 0.25 sum to 0.75; at refit 2 that
            // gives 0.45, with STORM as the cause.
            Interference = Mathf.Clamp01 (sum) * (1f - 0.2f * _refit);
            // A hit shakes the screen.
            if (_lastHealth >= 0 && player.health < _lastHealth && Showing) Glitch (0.85f, 0.3f);
            _lastHealth = player.health;
        }

        static string Model()
        {
            // Clamped again, so an out-of-range cached level never throws.
            return "COMPANY FIELD TABLET  ·  MK " + Models[Mathf.Clamp (_refit, 0, Models.Length - 1)];
        }

        static void PowerSwitched (bool on)
        {
            // Power off sets _powerOff, and while the tablet shows, a strong glitch and a warning
            // play.
            _powerOff = !on;
            if (!on && Showing)
            {
                Glitch (1f, 0.9f);
                Sfx.Play (Cue.Warning, 0.35f, 0.8f);
            }
        }

        static Vector3 MainEntrance (PlayerControllerB player)
        {
            // Searched only when the cache is empty or inactive. While no match exists, every
            // reading searches again.
            if (_entrance == null || !_entrance.isActiveAndEnabled)
                foreach (var entrance in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
                    if (entrance != null && entrance.entranceId == 0 && !entrance.isEntranceToBuilding)
                    {
                        _entrance = entrance;
                        break;
                    }

            // Without an entrance the player's own position is used, so the distance, and with it
            // the weak-signal share, is 0.
            return _entrance != null ? _entrance.transform.position : player.transform.position;
        }

        // What runs on the tablet's own time: the signal reading, the model mark, the static,
        // the flicker, the ghosts and tears, the power light and the signal bars.
        static void Effects (PlayerControllerB player)
        {
            // Runs on unscaled time every shown frame, even while lowering.
            var now = Time.unscaledTime;
            if (now >= _nextSignal)
            {
                _nextSignal = now + 0.25f;
                Signal (player);
            }

            var noise = Interference;
            // The model mark is rewritten only when the refit level changes.
            if (_mark != null && _markShown != _refit)
            {
                _markShown = _refit;
                _mark.text = Model();
            }

            // Static now and then: more often and harder the worse the signal, less often
            // with each refit.
            if (now >= _nextNoise)
            {
                // Example: at noise 0 and refit 0 the next burst is 4 to 10 s away; at noise 1
                // it is 0.6 to 1.5 s; refit 3 multiplies the wait by 2.05.
                _nextNoise = now + UnityEngine.Random.Range (4f, 10f) * (1f - 0.85f * noise) * (1f + 0.35f * _refit);
                // The timer moves on every time, but a burst happens only in full mode with the
                // tablet fully up.
                if (Fx.Mode == FxMode.Full && _t >= 1f) Glitch (0.15f + 0.7f * noise, 0.06f + 0.2f * noise);
            }
            // Above 0.35 noise, the chance per frame is noise × 1.5 × frame time, about noise ×
            // 1.5 flickers a second, each 30 to 90 ms.
            if (Fx.Mode == FxMode.Full && noise > 0.35f && now >= _flickerUntil && UnityEngine.Random.value < noise * 1.5f * Time.unscaledDeltaTime)
                _flickerUntil = now + UnityEngine.Random.Range (0.03f, 0.09f);

            var glitching = now < _glitchUntil && Fx.Mode != FxMode.Off;
            var power = glitching ? _glitchPower : 0f;
            // Example: noise 0.5 with no glitch gives alpha 0.0015 + 0.0125, about 0.014.
            _noise.color = new Color (Ui.Main.r, Ui.Main.g, Ui.Main.b, 0.0015f + 0.05f * noise * noise + 0.06f * power);
            // A random UV offset each frame animates the noise, tiled 3 by 2.
            _noise.uvRect = new Rect (UnityEngine.Random.value, UnityEngine.Random.value, 3f, 2f);

            for (var i = 0; i < _ghosts.Length; i++)
            {
                var wrap = (RectTransform) _ghosts[i].transform.parent;
                // The first ghost moves left and the second right, by 2 to 7 px times the glitch
                // power.
                var x = glitching ? (i == 0 ? -1f : 1f) * UnityEngine.Random.Range (2f, 7f) * power : 0f;
                wrap.anchoredPosition = new Vector2 (x, glitching ? UnityEngine.Random.Range (-2f, 2f) * power : 0f);
                var colour = _ghosts[i].color;
                colour.a = glitching ? 0.55f * power : 0f;
                _ghosts[i].color = colour;
            }

            var glass = _glass.rect.size;
            foreach (var slice in _slices)
            {
                // During a glitch each tear is moved with a 60% chance per frame, 2 to 12 px tall
                // and 20 to 100% of the glass wide.
                if (glitching && UnityEngine.Random.value < 0.6f)
                {
                    var rect = slice.rectTransform;
                    rect.sizeDelta = new Vector2 (glass.x * UnityEngine.Random.Range (0.2f, 1f), UnityEngine.Random.Range (2f, 12f));
                    rect.anchoredPosition = new Vector2 (UnityEngine.Random.Range (-0.3f, 0.3f) * glass.x, UnityEngine.Random.Range (-0.5f, 0.5f) * glass.y);
                    slice.color = new Color (Ui.Main.r, Ui.Main.g, Ui.Main.b, UnityEngine.Random.Range (0.08f, 0.3f) * power);
                }
                else if (slice.color.a != 0f) slice.color = Color.clear;
            }

            // The power light: warns with the status line, blinks while a hold fills, and
            // pulses while another player calls a mayday.
            var blink = _progress > 0f && Mathf.Repeat (now * 8f, 1f) < 0.5f;
            // Pulses from grey to alarm about once a second while another player calls a mayday.
            var lamp = Comms.MaydayFromOthers (player)
                     ? Color.Lerp (Ui.Shade (0.3f), Ui.Alarm, 0.5f + 0.5f * Mathf.Sin (now * 6f)) : Ui.Main;
            // Priority: a warning status first, then the hold blink, then the mayday pulse or the
            // plain colour.
            _led.color = now < _statusUntil && _status.color == Ui.Warn ? Ui.Warn : blink ? Ui.Shade (0.3f) : lamp;

            // Example: noise 0 lights 4 bars, 0.3 lights 3, 0.9 lights none; a single lit bar
            // shows in the warning colour.
            var lit = Mathf.RoundToInt (4f - 4f * noise);
            for (var i = 0; i < Bars.Count; i++)
                Bars[i].color = i < lit ? (lit <= 1 ? Ui.Warn : Ui.Main) : Ui.Shade (0.2f);
        }

        // The tablet in use: the wheel picks a tab, the search runs a few times a second,
        // MMB switches skills, RMB pings and LMB holds to use. An open lockpick takes the
        // mouse for itself.
        static void Work (PlayerControllerB player)
        {
            // Runs only once the tablet is past 60% of its raise and held.
            var mouse = Mouse.current;
            var now = Time.unscaledTime;
            // The tabs refresh before the wheel is read, so it wraps over the current count.
            if (now >= _nextTabs)
            {
                _nextTabs = now + TabsEvery;
                RefreshTabs (player);
            }

            // An open lockpick takes both buttons. No search, wheel, switch or ping runs, so the
            // lock stays as it is.
            if (Lockpick.Open)
            {
                if (mouse != null && mouse.leftButton.wasPressedThisFrame) Lockpick.Click();
                if (mouse != null && mouse.rightButton.wasPressedThisFrame) Lockpick.Cancel();
                Draw (player);
                return;
            }

            var scroll = mouse != null ? mouse.scroll.ReadValue().y : 0f;
            if (scroll != 0f && Tabs.Count > 0)
            {
                var count = Tabs.Count + 1;
                // Wheel up steps left and wheel down right, over the tabs plus AUTO. With 3 tabs
                // and AUTO selected, up gives (-1 % 4 + 4) % 4 = 3, the last tab. The double
                // modulo is needed because C# % keeps the sign.
                _tab = ((_tab + (scroll > 0f ? -1 : 1)) % count + count) % count;
                // Changing the tab drops the lock and searches on the next frame under the new
                // tab.
                _nextSearch = 0f;
                _lock = null;
                Sfx.Play (Cue.Tick, 0.5f, 1f);
                Glitch (0.2f, 0.06f);
                PaintTabs();
            }

            if (now >= _nextSearch)
            {
                _nextSearch = now + SearchEvery;
                Search (player);
            }
            // A lock on something since destroyed goes at once.
            else if (_lock != null && _lock.Target == null && _lock.Use.Thing is UnityEngine.Component) _lock = null;

            if (mouse != null && mouse.middleButton.wasPressedThisFrame) Switch();
            if (mouse != null && mouse.rightButton.wasPressedThisFrame) Ping (player);
            // Press runs every frame, button up or down, so a release always resets the hold.
            Press (player, (mouse != null && mouse.leftButton.isPressed) || TestLeft);
            Draw (player);
        }

        // The strip, rebuilt from the player's skills: the groups first, then every skill
        // no group holds. The tiles are only remade when the list changes. Also the title,
        // the clock and the key legend.
        static void RefreshTabs (PlayerControllerB player)
        {
            // The selected tab survives a rebuild if it is still there.
            var selected = Selected?.Key;
            // Tabs is rebuilt from scratch every time; only the tiles are spared when nothing
            // changed.
            Tabs.Clear();
            var skills = Abilities.Strip (player);

            foreach (var group in GroupOrder)
            {
                var inGroup = skills.FindAll (ability => ability.Group == group);
                // A group with one skill is skipped here; that skill gets its own tab in the next
                // loop.
                if (inGroup.Count < 2) continue;

                var tab = new TabEntry { Group = group, Name = group };
                tab.Members.AddRange (inGroup);
                Tabs.Add (tab);
            }
            foreach (var ability in skills)
            {
                // Skills already in a group tab get no tab of their own.
                if (Tabs.Exists (tab => tab.Has (ability))) continue;

                Tabs.Add (new TabEntry { Ability = ability, Name = Abilities.ShortName (ability) });
            }

            // The signature lists each tab's key and, for a group, its member ids, such as
            // "DOORS(a+b),c", so a member joining a group also rebuilds the tiles.
            var key = string.Join (",", Tabs.ConvertAll (tab =>
                      tab.Key + (tab.Group != null ? "(" + string.Join ("+", tab.Members.ConvertAll (ability => ability.Id)) + ")" : "")));
            if (key != _tabsKey)
            {
                _tabsKey = key;
                // The old selection is found by key; if it is gone, the strip falls back to AUTO.
                var index = selected != null ? Tabs.FindIndex (tab => tab.Key == selected) : -1;
                _tab = index < 0 ? 0 : index + 1;
                // Forces Draw to rewrite the empty text for the new strip.
                _emptyState = int.MinValue;
                BuildTabs();
            }

            PaintTabs();

            var me = Client.Me;
            // The department name in capitals, or TABLET without one.
            _title.text = (me != null && !string.IsNullOrEmpty (me.Department) ? me.Department : "TABLET").ToUpperInvariant();
            // The worst cause is shown beside the clock only when interference is above 0.25.
            _clock.text = Interference > 0.25f && _cause != "" ? _cause + "  " + Clock() : Clock();
            _clock.color = Interference > 0.5f ? Ui.Warn : Ui.InkSoft;
            var skillKey = Keybinds.Name (Plugin.Keys.Skill).ToUpperInvariant();
            // Three legends: lockpick controls, ping only with no skills, or the full set.
            _legend.text = Lockpick.Open ? "<b>LMB</b> SET THE TUMBLER   <b>RMB</b> STOP   <b>" + skillKey + "</b> LOWER"
                         : Tabs.Count == 0 ? "<b>RMB</b> PING   <b>" + skillKey + "</b> LOWER"
                         : "<b>LMB</b> USE   <b>MMB</b> SWITCH   <b>RMB</b> PING   <b>WHEEL</b> TAB   <b>" + skillKey + "</b> LOWER";
        }

        // The moon's time of day, or ORBIT between rounds. The day starts at six.
        static string Clock()
        {
            // Returns ORBIT when there is no time of day, no round, or the ship is in orbit.
            var time = TimeOfDay.Instance;
            if (time == null || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase) return "ORBIT";

            // Minutes since midnight, starting at six. Example: normalizedTimeOfDay 0.5 with
            // numberOfHours 16 gives 480 + 360 = 840, shown as 14:00.
            var minutes = (int) (time.normalizedTimeOfDay * time.numberOfHours * 60f) + 360;
            // Hours wrap past 24, so a long day reads 01:30 instead of 25:30.
            return string.Format ("{0:00}:{1:00}", minutes / 60 % 24, minutes % 60);
        }

        // One tile for AUTO, then one per tab, spread evenly across the row.
        static void BuildTabs()
        {
            // The old tiles' objects are destroyed before new ones are made, so tiles never pile
            // up.
            foreach (var tile in Tiles) if (tile.Fill != null) UnityEngine.Object.Destroy (tile.Fill.gameObject);
            Tiles.Clear();

            var count = Tabs.Count + 1;
            // Tiles are at most 170 px with 6 px gaps. With 4 tabs and AUTO in a 1180 px row,
            // (1180 - 24) / 5 is 231, so the cap of 170 applies.
            var width = Mathf.Min (170f, (_tabsRow.rect.width - (count - 1) * 6f) / count);
            var total = count * width + (count - 1) * 6f;
            for (var i = 0; i < count; i++)
            {
                var fill = Ui.Panel (_tabsRow, "Tab", Color.clear);
                fill.rectTransform.pivot = fill.rectTransform.anchorMin = fill.rectTransform.anchorMax = new Vector2 (0.5f, 0.5f);
                // The tiles are centred as a group: 5 tiles of 170 make 874 px, so the first
                // tile's centre is at -352.
                fill.rectTransform.anchoredPosition = new Vector2 (-total / 2f + width / 2f + i * (width + 6f), 0f);
                fill.rectTransform.sizeDelta = new Vector2 (width, _tabsRow.rect.height);
                Ui.Frame (fill.transform, Ui.Line, 1f);

                var label = Ui.Label (fill.transform, "", 15f, Ui.Ink, TextAlignmentOptions.Center);
                Ui.Stretch (label.rectTransform);
                label.enableAutoSizing = true;
                label.fontSizeMin = 10f;
                label.fontSizeMax = 15f;

                Tiles.Add (new Tile { Fill = fill, Text = label });
            }
            // Called again because the tiles are new children of the glass.
            _crt?.Adopt (_glass);
        }

        // Each tile: filled when selected, with the seconds left before its first skill is
        // ready.
        static void PaintTabs()
        {
            // Runs on every refresh, every wheel step and every test step. It only recolours and
            // retitles the existing tiles.
            for (var i = 0; i < Tiles.Count; i++)
            {
                var tile = Tiles[i];
                // Tile 0 is AUTO. A tile past the end of Tabs is treated as AUTO and labelled with
                // it.
                var entry = i == 0 ? null : (i - 1 < Tabs.Count ? Tabs[i - 1] : null);
                var on = i == _tab;
                var name = entry == null ? "AUTO" : entry.Name;

                // How long this tile has to wait, whichever of its skills can be used first.
                var wait = entry == null ? 0f
                         : entry.Ability != null ? Wait (entry.Ability)
                         : entry.Members.Count > 0 ? entry.Members.Min (Wait)
                         : 0f;

                // The countdown shows only above half a second and is rounded up: 2.2 s shows as
                // 3.
                tile.Text.text = wait > 0.5f ? name + " " + Mathf.CeilToInt (wait) : name;
                tile.Fill.color = on ? Ui.Main : new Color (0f, 0f, 0f, 0.35f);
                // The selected tile is filled with dark bold text; tiles still waiting are dimmed.
                tile.Text.color = on ? Color.black : (wait > 0.5f ? Ui.InkFaint : Ui.Ink);
                tile.Text.fontStyle = on ? FontStyles.Bold : FontStyles.Normal;
            }
        }

        // The lock, then the list of skills that fit it.
        static void Search (PlayerControllerB player)
        {
            // FindLock sets _lock first, then Fitting is rebuilt for that lock.
            FindLock (player);

            // Which of the player's skills fit what the lock is on, so MMB can switch from
            // one to the next.
            Fitting.Clear();
            var selected = Selected;
            var thing = _lock?.Target;
            // With no target, or a single-skill tab, Fitting stays empty, so MMB does nothing.
            if (thing == null || (selected != null && selected.Ability != null)) return;

            var aim = Abilities.AimAt (player, thing);
            // AUTO tries every skill on the strip, and a group tab tries only its members;
            // tab-only skills are never listed.
            foreach (var ability in selected == null ? Abilities.Strip (player) : selected.Members)
            {
                if (ability.TabOnly) continue;
                var found = Find (ability, aim, out _);
                // A skill fits when its answer is usable and lands on the same target or within 3
                // m of it.
                if (Usable (found) && Related (found.Thing, thing)) Fitting.Add (ability);
            }
        }

        /// <summary>
        /// Finds the lock in three stages: what the player looks at, then anything in view, then
        /// whatever a ready skill reaches. The first usable answer wins; otherwise a blocked answer
        /// is kept to show its reason.
        /// </summary>
        static void FindLock (PlayerControllerB player)
        {
            var tab = Selected;

            // First what the player looks at, then anything else in view, then whatever the
            // tab can reach at all. A blocked answer is kept to show its reason.
            var aim = Abilities.Look (player);
            // With nothing to aim from, there is no lock.
            if (aim == null) { _lock = null; return; }
            Ability ability = null;
            // The look and in-view stages always run for AUTO and group tabs. A single-skill tab
            // runs them only when its slot is no later than Monster in the enum, or it has Hints
            // set.
            var searchView = tab == null || tab.Ability == null || (int) tab.Ability.Slot <= (int) Slot.Monster || tab.Ability.Hints;
            // AUTO passes Slot.Monster as the last slot; a tab passes Slot.Target.
            var chosen = searchView ? Pick (tab, aim, tab == null ? Slot.Monster : Slot.Target, null, out ability) : null;

            if (Usable (chosen))
            {
                // A usable answer from the look locks at once, on the component it names, if any.
                SetLock (ability, chosen, ThingOf (chosen));
                return;
            }
            // A blocked answer from the look is held as the fallback.
            Use fallback = null;
            Ability fallbackBy = null;
            if (chosen != null) { fallback = chosen; fallbackBy = ability; }

            // Then anything in view, nearest the middle first.
            if (searchView)
            {
                Gather (player);
                // Candidates are already sorted nearest the view's middle first, so the closest
                // fitting thing wins.
                foreach (var candidate in Candidates)
                {
                    var thing = candidate.Value;
                    if (thing == null) continue;

                    var aimed = Abilities.AimAt (player, thing);
                    // AUTO passes Slot.Monster for things that are not monsters and Slot.Target
                    // for monsters. The keep test makes Pick accept only answers on or near this
                    // candidate.
                    var found = Pick (tab, aimed, tab == null && !(thing is EnemyAI) ? Slot.Monster : Slot.Target,
                                      use => Related (use.Thing, thing), out ability);
                    if (Usable (found) && Related (found.Thing, thing)) { SetLock (ability, found, thing); return; }
                }
            }

            // Nothing in view: whatever a ready skill can reach from here.
            chosen = tab == null ? Abilities.Choose (aim, out ability, Slot.Dead, null, Ready)
                   : tab.Ability != null && Ready (tab.Ability) ? Find (tab.Ability, aim, out ability) : null;
            if (Usable (chosen)) { SetLock (ability, chosen, ThingOf (chosen)); return; }

            // Nothing usable: show the blocked reason of the closest candidate.
            if (chosen != null && fallback == null) { fallback = chosen; fallbackBy = ability; }

            // The fallback lock shows the blocked reason in the warning colour.
            if (fallback != null) { SetLock (fallbackBy, fallback, ThingOf (fallback)); return; }

            _lock = null;
        }

        // The skill a tab lands on: a single skill's tab answers for itself; a group or AUTO
        // tries the pinned skill first, then a ready one, then any that answers.
        static Use Pick (TabEntry tab, Aim aim, Slot last, Func<Use, bool> keep, out Ability by)
        {
            // A single-skill tab asks only its own skill, ready or not.
            if (tab != null && tab.Ability != null) return Find (tab.Ability, aim, out by);

            // For AUTO every skill counts as a member; for a group only its members do.
            var member = tab == null ? new Func<Ability, bool> (ability => true) : tab.Has;
            Ability preferred;
            // AUTO's pin is stored under the empty key. The pin is honoured only while it still
            // belongs to the tab and is not tab-only.
            if (Preferred.TryGetValue (tab == null ? "" : tab.Key, out preferred) && preferred != null
             && member (preferred) && !preferred.TabOnly)
            {
                var found = Find (preferred, aim, out by);
                // A pinned answer must be usable and pass keep; otherwise the normal order
                // continues.
                if (Usable (found) && (keep == null || keep (found))) return found;
            }

            // Next choice: a ready member with a usable answer.
            var useful = Abilities.Choose (aim, out by, last, keep, ability => member (ability) && Ready (ability));
            if (Usable (useful)) return useful;

            var chosen = Abilities.Choose (aim, out var fallbackBy, last, keep, member);
            // Without any answer, the ready pass's result is returned, possibly null or blocked. A
            // blocked answer from the ready pass beats one from any member, and in both of these
            // cases by keeps the ready pass's skill.
            if (chosen == null || (!Usable (chosen) && useful != null)) return useful;
            by = fallbackBy;
            return chosen;
        }

        // MMB: the next skill that fits what the lock is on, remembered for this tab.
        // Nothing happens where fewer than two fit or nothing is locked.
        static void Switch()
        {
            // Needs a component target and at least two fitting skills.
            if (_lock == null || _lock.Target == null || Fitting.Count < 2) return;

            var next = NextFit (_lock.Ability);
            // Pins the next fit under the current tab. The forced search then reaches it through
            // Pick's pinned step.
            Preferred[Selected == null ? "" : Selected.Key] = next;
            _nextSearch = 0f;
            Sfx.Play (Cue.Tick, 0.5f, 1.3f);
            Glitch (0.15f, 0.05f);
        }

        static Ability NextFit (Ability current)
        {
            // Steps round Fitting: with [a, b, c] and c locked it gives a. A current skill not in
            // the list gives IndexOf -1, hence the first entry.
            return Fitting[(Fitting.IndexOf (current) + 1) % Fitting.Count];
        }

        // A skill's answer for the aim, or nothing where the player does not own its node
        // or its check fails.
        static Use Find (Ability ability, Aim aim, out Ability by)
        {
            by = ability;
            // A skill tied to a node the aiming player does not own gives no answer.
            if (ability == null || (ability.Node != null && !Client.Owns (aim.Player, ability.Node))) return null;
            // An exception from a skill's own check is logged and read as no answer, so one skill
            // cannot stop the search.
            try { return ability.Find (aim); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning ("Tablet: " + ability.Id + "'s aim check failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Null or blocked answers are not usable, though FindLock still keeps blocked ones for
        /// their reason.
        /// </summary>
        static bool Usable (Use use)  { return use != null && !use.Blocked; }
        /// <summary>
        /// Seconds until the later of the cooldown and pending time end, on scaled Time.time;
        /// negative once both are over.
        /// </summary>
        static float Wait (Ability ability) { return Mathf.Max (ability.ReadyAt, ability.PendingUntil) - Time.time; }
        /// <summary>
        /// Within half a second counts as ready, matching the 0.5 s threshold for countdowns on
        /// tiles and labels.
        /// </summary>
        static bool Ready (Ability ability) { return Wait (ability) <= 0.5f; }
        /// <summary>
        /// The component an answer points at, or null for an answer on a place or a non-component.
        /// </summary>
        static UnityEngine.Component ThingOf (Use use) { return use == null ? null : use.Thing as UnityEngine.Component; }

        static bool Related (object thing, UnityEngine.Component candidate)
        {
            // Counts an answer as on a candidate if it names that component or one within 3 m of
            // it.
            var component = thing as UnityEngine.Component;
            return component != null &&
                   (component == candidate ||
                    Vector3.Distance (component.transform.position, candidate.transform.position) < 3f);
        }

        static void SetLock (Ability ability, Use use, UnityEngine.Component target)
        {
            // A new lock is made only when the skill or the target changes. Otherwise the lock
            // keeps its Since time and hold progress and only takes the fresh answer.
            if (_lock == null || !ReferenceEquals (_lock.Ability, ability) || _lock.Target != target)
            {
                _lock = new Lock { Ability = ability, Use = use, Target = target, Since = Time.unscaledTime,
                               Renderers = target != null ? target.GetComponentsInChildren<Renderer>() : null };
                // A new lock restarts the hold, so switching target mid-hold never carries
                // progress over.
                _holdStart = Time.time;
                _progress = 0f;
                // The snap sound and glitch play only for a usable answer on a component.
                if (target != null && !use.Blocked)
                {
                    Glitch (0.12f, 0.05f);
                    Sfx.Play (Cue.Bleep, 0.25f, 1.4f);
                }
            }
            else _lock.Use = use;

            // Called on every search, it arms the reticle with the skill's id, or disarms it for
            // no skill or a NoChip skill.
            Reticle.Arm (ability != null && !ability.NoChip ? ability.Id : null);
        }

        /// <summary>
        /// Each entry pairs a thing with its squared distance from the view's centre; Gather
        /// refills and sorts it.
        /// </summary>
        static readonly List<KeyValuePair<float, UnityEngine.Component>> Candidates = new List<KeyValuePair<float, UnityEngine.Component>>();

        // The things a search can point at: other living players, monsters and the gathered
        // hardware, each only within reach and inside the drawn view, sorted by how far
        // from the middle of the view they are.
        static void Gather (PlayerControllerB player)
        {
            // Runs during a search when the look gave nothing usable.
            var now = Time.unscaledTime;
            if (now >= _nextList)
            {
                _nextList = now + ListEvery;
                // Doors, terminals, entrances and bodies change rarely, so they are gathered once
                // a second; players and monsters are read fresh every time.
                Things.Clear();

                // A double door is two door locks; only one of the pair is listed.
                var seen = new HashSet<DoorLock>();
                foreach (var door in UnityEngine.Object.FindObjectsOfType<DoorLock>())
                {
                    // A door whose twin was listed earlier is skipped, so each double door appears
                    // once.
                    if (door == null || !seen.Add (door)) continue;

                    if (door.twinDoor != null) seen.Add (door.twinDoor);
                    Things.Add (door);
                }
                foreach (var terminal in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>())
                    if (terminal != null) Things.Add (terminal);
                foreach (var entrance in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
                    if (entrance != null && !entrance.isEntranceToBuilding) Things.Add (entrance);
                foreach (var body in UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>())
                    if (body != null) Things.Add (body);
            }

            Candidates.Clear();
            var eye = player.gameplayCamera.transform.position;
            // Only what is in reach.
            var reach = Abilities.LookRange (player);
            void Consider (UnityEngine.Component thing, Vector3 point, bool throughWalls)
            {
                // A thing counts only within reach, in front of the camera, and inside the drawn
                // view, not just on screen.
                if (thing == null || Vector3.Distance (eye, point) > reach || !Spot (point, out var spot) || !ViewNow.Contains (spot)) return;
                // Nothing behind a wall, unless it may be seen through walls.
                if (!throughWalls && Physics.Linecast (eye, point, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return;

                // The squared distance is enough, since it is used only for ordering.
                Candidates.Add (new KeyValuePair<float, UnityEngine.Component> ((spot - ViewNow.center).sqrMagnitude, thing));
            }

            // Read once per gather: whether the local player carries the hacking tablet.
            var seesThroughWalls = HackerTablet.Carries (Client.Me);
            foreach (var other in StartOfRound.Instance.allPlayerScripts)
                if (other != null && other != player && other.isPlayerControlled && !other.isPlayerDead)
                    Consider (other, other.transform.position + Vector3.up * 1.2f, false);
            if (RoundManager.Instance != null)
                foreach (var monster in RoundManager.Instance.SpawnedEnemies)
                    if (monster != null && !monster.isEnemyDead)
                        Consider (monster, monster.transform.position + Vector3.up * 0.8f, false);
            // Doors and terminal hardware are offered through walls to whoever carries the
            // hacking tablet; everything else needs a clear line.
            foreach (var thing in Things)
            {
                if (thing == null) continue;
                var hardware = thing is TerminalAccessibleObject || thing is DoorLock;
                // Terminal hardware and doors are tested through walls for a carrier of the
                // hacking tablet; entrances and bodies always need a clear line.
                Consider (thing, thing.transform.position + Vector3.up * (thing is DoorLock ? 1f : 0.3f), hardware && seesThroughWalls);
            }
            // Ascending: nearest the middle first.
            Candidates.Sort ((a, b) => a.Key.CompareTo (b.Key));
        }

        // LMB: held on the lock until the skill's hold time has passed, then the skill is
        // used once per press.
        static void Press (PlayerControllerB player, bool down)
        {
            // Holds are timed on scaled Time.time so they compare directly with the skills' ready
            // times.
            var now = Time.time;
            if (!down)
            {
                // Letting go partway through a hold longer than 0.15 s prompts with the hold
                // length, so a 1.5 s skill shows "HOLD LEFT CLICK 1.5 s".
                if (!_fired && _progress > 0f && _progress < 1f && _lock != null && _lock.Ability != null && _lock.Ability.Hold > 0.15f)
                    Status ("HOLD LEFT CLICK " + _lock.Ability.Hold.ToString ("0.#") + " s", false);
                _fired = false;
                _pressed = false;
                _progress = 0f;
                _holdStart = now;
                return;
            }
            // After the skill is used, _holdStart follows the clock until release, so the same
            // press cannot fill the bar again.
            if (_fired || _lock == null || _lock.Ability == null) { _holdStart = now; return; }

            var ability = _lock.Ability;
            var use = _lock.Use;
            if (use.Blocked)
            {
                // The reason shows while the hold started under 0.05 s ago and nothing has filled.
                // Because _holdStart is moved to now below, it is shown again on each held frame
                // at more than 20 frames a second.
                if (_progress == 0f && now - _holdStart < 0.05f) Status (use.Label, false);
                _holdStart = now;
                return;
            }

            // A skill the player is too hurt to use is refused and its hold does not start.
            if (FatePerks.TooHurt (ability, player))
            {
                Status ("BURNOUT: NEEDS 15 HEALTH", false);
                _holdStart = now;
                return;
            }

            var ready = Mathf.Max (ability.ReadyAt, ability.PendingUntil);
            if (now < ready)
            {
                // One announcement per press, with a buzz.
                if (!_pressed && now < ability.ReadyAt && now >= ability.PendingUntil)
                {
                    Status (Abilities.ShortName (ability) + "  ·  READY IN " + Mathf.CeilToInt (ability.ReadyAt - now) + " S", false);
                    Sfx.Play (Cue.Deny, 0.4f, 1f);
                }
                _pressed = true;
                _holdStart = now;
                return;
            }

            // Example: Hold 1 s and held 0.4 s gives 0.4. A hold of 0 is treated as 0.05 s, so the
            // skill fires after 0.05 s.
            _progress = Mathf.Clamp01 ((now - _holdStart) / Mathf.Max (0.05f, ability.Hold));
            if (_progress < 1f) return;

            // A pinned skill is unpinned once it has been used.
            string key = Selected == null ? "" : Selected.Key;
            // A pin is cleared once the pinned skill is used, so the next search returns to the
            // normal order.
            if (Preferred.TryGetValue (key, out var pinned) && ReferenceEquals (pinned, ability)) Preferred.Remove (key);

            Status (use.Label, true);
            // The skill is used with the current answer, and _fired blocks a second use until
            // release.
            Abilities.Activate (ability, use);
            _fired = true;
            _progress = 0f;
            // Power 0.5 fires the CRT glitch at refit 0; from refit 1 the reduced power stays
            // under 0.5.
            Glitch (0.5f, 0.16f);
        }

        // RMB: a callout for what is locked on, unless the last ping is still recharging.
        static void Ping (PlayerControllerB player)
        {
            // While recharging, a ping only turns the countdown red for half a second.
            if (Comms.PingLeft > 0f) { _pingWarnUntil = Time.unscaledTime + 0.5f; return; }

            // Calls out the locked component, or passes null when there is none. Any returned text
            // goes on the status line.
            var speech = Comms.Callout (player, _lock?.Target);
            if (!string.IsNullOrEmpty (speech)) Status (speech, false);
            Glitch (0.25f, 0.08f);
        }

        // A refusal from the host, shown on the status line. Lockpick and backdoor refusals
        // are left out.
        static void OnReply (Reply reply)
        {
            // Only refusals with a reason are shown, and only while the tablet shows.
            if (reply == null || reply.Ok || !Showing || string.IsNullOrEmpty (reply.Reason)) return;
            if (reply.Kind == "lockpick" || reply.Kind == "backdoor") return;

            // Callouts are tagged PING and known skills by their short name; a refusal of any
            // other kind is dropped.
            var tag = reply.Kind == "callout" ? "PING" : (Abilities.Get (reply.Kind) is Ability ability ? Abilities.ShortName (ability) : null);
            if (tag != null) Status (tag + "  ·  " + reply.Reason, false);
        }

        // Said on the device, for a moment.
        internal static void Status (string text, bool good)
        {
            // Messages sent before the first build are dropped.
            if (_status == null) return;
            _status.text = text;
            _status.color = good ? Ui.Main : Ui.Warn;
            // PingRecharge and Draw read this end time to decide when the line is free again.
            _statusUntil = Time.unscaledTime + StatusSeconds;
        }

        // The ping's recharge takes the status line while nothing else is said there.
        static void PingRecharge()
        {
            // Runs every shown frame from Draw.
            var left = Comms.PingLeft;
            var now = Time.unscaledTime;
            // The bar shows only while recharging and no Status message holds the line.
            var show = left > 0f && now >= _statusUntil;
            if (_pingBack.gameObject.activeSelf != show) _pingBack.gameObject.SetActive (show);

            // The bar needs 90 + 12 px, so the status text ends 118 px from the right instead of
            // 16.
            var right = new Vector2 (show ? -(16f + PingBarWidth + 12f) : -16f, 0f);
            if (_status.rectTransform.offsetMax != right) _status.rectTransform.offsetMax = right;
            if (!show)
            {
                // When the countdown leaves, its text is cleared once, unless a message has taken
                // the line.
                if (_pingShown >= 0)
                {
                    _pingShown = -1;
                    if (now >= _statusUntil) _status.text = "";
                }
                return;
            }

            var seconds = Mathf.CeilToInt (left);
            // The text is rewritten only when the whole seconds change.
            if (seconds != _pingShown)
            {
                _pingShown = seconds;
                _status.text = "PING  ·  " + seconds + " S";
            }

            // Warned in red briefly when the player asks before it has recharged.
            var warn = now < _pingWarnUntil;
            var colour = warn ? Ui.Warn : Ui.InkSoft;
            if (_status.color != colour) _status.color = colour;
            if (_pingFillImage.color != colour) _pingFillImage.color = colour;
            // The fill grows as time runs out: 1.5 s left gives 90 × 0.5 = 45 px.
            _pingFill.sizeDelta = new Vector2 (PingBarWidth * (1f - left / Comms.CalloutGap), 0f);
        }
        /// <summary>
        /// -1 means no ping countdown is on the line. Draw reads it so it does not clear the
        /// countdown as an expired message.
        /// </summary>
        static int _pingShown = -1;

        // The view's marks: the brackets around the lock, its label and hold bar, or the
        // empty text when nothing is locked. An open lockpick hides them all.
        static void Draw (PlayerControllerB player)
        {
            // Clears an expired message, but not the ping countdown.
            if (_status.text != "" && Time.unscaledTime >= _statusUntil && _pingShown < 0) _status.text = "";
            PingRecharge();

            // Reset every frame, so readers never see brackets from a frame that drew none.
            LockBox = default(Rect);
            // The crosshair is hidden while a lockpick is open.
            if (_cross.gameObject.activeSelf == Lockpick.Open) _cross.gameObject.SetActive (!Lockpick.Open);
            // An open lockpick hides every lock mark and the empty text.
            if (Lockpick.Open)
            {
                _lockBox.gameObject.SetActive (false);
                _barBack.gameObject.SetActive (false);
                _label.gameObject.SetActive (false);
                _empty.gameObject.SetActive (false);
                return;
            }

            var lockOn = _lock;
            var box = default(Rect);
            // Brackets appear only when the lock's outline projects. A lock on a place whose point
            // is at the origin gets only a label.
            var boxed = lockOn != null && Outline (lockOn, out box);
            // Cleared here and set again only when brackets are drawn.
            LockedOn = null;
            _lockBox.gameObject.SetActive (boxed);
            _barBack.gameObject.SetActive (lockOn != null && _progress > 0f);
            _label.gameObject.SetActive (lockOn != null);
            _empty.gameObject.SetActive (lockOn == null);

            if (lockOn == null)
            {
                // Rewritten only when the tab or its countdown changes.
                var tab = Selected;
                // Example: tab 2 with 7 s left gives 2007, and with no tabs it is -1. A change of
                // tab or whole second forces a rewrite.
                var state = Tabs.Count == 0 ? -1
                          : _tab * 1000 + (tab != null && tab.Ability != null && !Ready (tab.Ability) ? Mathf.CeilToInt (Wait (tab.Ability)) : 0);
                if (state != _emptyState || _empty.text.Length == 0)
                {
                    _emptyState = state;
                    _empty.text = EmptyText (tab);
                }
                // The empty text sits 110 px above the view's bottom edge.
                _empty.rectTransform.anchoredPosition = new Vector2 (0f, -ViewNow.height / 2f + 110f);
                return;
            }

            var ability = lockOn.Ability;
            var use = lockOn.Use;
            var wait = ability != null ? Mathf.Max (ability.ReadyAt, ability.PendingUntil) - Time.time : 0f;
            var colour = use.Blocked ? Ui.Warn : wait > 0.5f ? Ui.InkSoft : Ui.Main;
            // Three labels: the blocked reason, the answer with its countdown, or the answer with
            // its click hint.
            var text = use.Blocked ? use.Label
                     : wait > 0.5f ? use.Label + "  ·  READY IN " + Mathf.CeilToInt (wait) + " S"
                     : use.Label + "  ·  " + Abilities.Click (ability);
            // With two or more fits, the label names the skill MMB would switch to.
            if (Fitting.Count >= 2 && Fitting.Contains (ability)) text += "  ·  MMB " + Abilities.ShortName (NextFit (ability));
            if (_label.text != text)
            {
                _label.text = text;
                // A new text forces the width to be measured again.
                _labelWide = -1f;
            }
            // Under heavy interference the label glitches now and then, about Interference times a
            // second.
            if (Fx.Mode == FxMode.Full && Interference > 0.45f && UnityEngine.Random.value < Interference * Time.unscaledDeltaTime)
                Fx.Glitch (_label, 0.12f);
            _label.color = colour;
            foreach (var part in LockParts) part.color = colour;

            // Without brackets the label sits 40 px above the view's centre.
            var at = boxed ? box.center - ViewNow.center : new Vector2 (0f, 40f);
            if (boxed)
            {
                // The brackets close in from wider when the lock is new.
                var settle = Fx.Mode == FxMode.Off ? 1f : Mathf.Clamp01 ((Time.unscaledTime - lockOn.Since) / SnapSeconds);
                // The brackets start at 1.7 times the outline and ease to full size over 0.12 s.
                var size = box.size * Mathf.Lerp (1.7f, 1f, Fx.OutCubic (settle));
                // Jitter of up to 8 × Interference px in full mode.
                if (Fx.Mode == FxMode.Full) at += UnityEngine.Random.insideUnitCircle * (8f * Interference);
                _lockBox.anchoredPosition = at;
                _lockBox.sizeDelta = size;

                // The label above the brackets, kept inside the view and under the readout rows.
                var half = ViewNow.size / 2f;
                if (_labelWide < 0f) _labelWide = _label.preferredWidth;
                // Keeps the label's centre far enough in for the whole label to stay 12 px inside
                // the view.
                var maxX = Mathf.Max (0f, half.x - _labelWide / 2f - 12f);
                // Example: with 2 readout rows the roof is 36 + 8 + 64 = 108 px under the view's
                // top.
                var roof = half.y - 36f - (Hud.TabletRows > 0 ? 8f + 32f * Hud.TabletRows : 0f);
                var x = Mathf.Clamp (at.x, -maxX, maxX);
                // The label goes 6 px above the brackets but never above the roof.
                var y = Mathf.Min (at.y + size.y / 2f + 6f, roof);
                // The hold bar goes 8 px under the brackets but never lower than 72 px above the
                // view's bottom.
                _barBack.anchoredPosition = new Vector2 (at.x, Mathf.Max (at.y - size.y / 2f - 8f, -half.y + 72f));

                // Where it would cover the crosshair or be pushed into the brackets, it goes
                // under the hold bar instead.
                var cross = _cross != null ? _cross.anchoredPosition : Vector2.zero;
                const float margin = 18f, labelHeight = 28f;
                var under = _barBack.anchoredPosition.y - 14f - labelHeight;
                // The label covers the crosshair when it overlaps it by less than an 18 px margin
                // on both axes.
                var onCross = Mathf.Abs (x - cross.x) < _labelWide / 2f + margin && y < cross.y + margin && y + labelHeight > cross.y - margin;
                // The label is squeezed when the roof has pushed it down into the brackets, and
                // only if the spot under the bar still fits.
                var squeezed = y < at.y + size.y / 2f && under > -half.y + 40f;
                // Moved under the hold bar, but never below 40 px above the view's bottom.
                if (onCross || squeezed) y = Mathf.Max (under, -half.y + 40f);
                _label.rectTransform.anchoredPosition = new Vector2 (x, y);
                // The bar follows the brackets' width, kept between 80 and 360 px.
                _barBack.sizeDelta = new Vector2 (Mathf.Clamp (size.x, 80f, 360f), 6f);

                LockedOn = lockOn.Target;
                // LockFoot stays relative to the view. The rest are moved to screen-centred pixels
                // by adding the view's centre.
                LockFoot = new Vector2 (at.x, Mathf.Min (_barBack.anchoredPosition.y, y) - 10f);
                var centre = ViewNow.center;
                LockBox = new Rect (centre + at - size / 2f, size);
                // The top is the higher of the brackets' top and the label's top.
                LockTop = centre.y + Mathf.Max (at.y + size.y / 2f, y + labelHeight);
                LockBottom = centre.y + LockFoot.y;
                LockRoof = centre.y + roof;
            }
            else
            {
                // Without brackets, the label and a 240 px bar sit at a fixed spot, the bar 8 px
                // under the label.
                _label.rectTransform.anchoredPosition = at;
                _barBack.anchoredPosition = at - new Vector2 (0f, 8f);
                _barBack.sizeDelta = new Vector2 (240f, 6f);
            }
            // The fill follows the bar's width times progress, in both branches.
            _barFill.sizeDelta = new Vector2 (_barBack.sizeDelta.x * _progress, 0f);
        }

        // What the view says when nothing is locked.
        static string EmptyText (TabEntry tab)
        {
            // Says nothing before the first tab refresh.
            if (_tabsKey == null) return "";
            if (Tabs.Count == 0) return "NO SKILLS YET  ·  RMB PINGS WHAT YOU LOOK AT";
            if (tab == null) return "NO TARGET IN REACH";
            // A group tab has no single skill to report a wait or need for.
            if (tab.Ability == null) return tab.Name + "  ·  NO TARGET IN REACH";
            if (!Ready (tab.Ability)) return tab.Name + "  ·  READY IN " + Mathf.CeilToInt (Wait (tab.Ability)) + " S";

            // With the skill ready but nothing found, the reticle's aim need for that skill is
            // shown if there is one.
            var needs = Reticle.ChipAim (tab.Ability.Id);
            return !string.IsNullOrEmpty (needs) ? tab.Name + "  ·  NEEDS: " + needs : tab.Name + "  ·  NO TARGET IN REACH";
        }

        // The locked thing's outline on screen: its renderers' bounds, or a small box around
        // the use's point, projected, kept inside the view and at least 30 pixels across.
        static bool Outline (Lock lockOn, out Rect box)
        {
            // Fails with no active camera.
            box = default(Rect);
            var camera = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
            if (camera == null) return false;

            Bounds bounds;
            if (lockOn.Target != null)
            {
                var found = false;
                // The starting box is a 0.4 m cube at the target, used when no renderer qualifies.
                bounds = new Bounds (lockOn.Target.transform.position, Vector3.one * 0.4f);
                if (lockOn.Renderers != null)
                    foreach (var renderer in lockOn.Renderers)
                    {
                        // Anything huge is left out.
                        if (renderer == null || !renderer.enabled || renderer.bounds.size.sqrMagnitude >= 400f) continue;
                        if (!found) bounds = renderer.bounds;
                        else bounds.Encapsulate (renderer.bounds);
                        found = true;
                    }
            }
            else if (lockOn.Use.Point != Vector3.zero) bounds = new Bounds (lockOn.Use.Point, Vector3.one * 0.6f);
            else return false;

            var min = new Vector2 (float.MaxValue, float.MaxValue);
            var max = new Vector2 (float.MinValue, float.MinValue);
            var seen = 0;
            // Corner bits pick the extremes: bit 0 for x, bit 1 for y, bit 2 for z.
            for (var corner = 0; corner < 8; corner++)
            {
                var point = new Vector3 (corner % 2 == 0 ? bounds.min.x : bounds.max.x,
                                         corner / 2 % 2 == 0 ? bounds.min.y : bounds.max.y,
                                         corner / 4 == 0 ? bounds.min.z : bounds.max.z);
                // Corners behind the camera are skipped; if all eight are, there is no box.
                if (!Spot (point, out var spot)) continue;
                min = Vector2.Min (min, spot);
                max = Vector2.Max (max, spot);
                seen++;
            }
            if (seen == 0) return false;

            var view = ViewNow;
            // Clamped to 8 px inside the view.
            min = Vector2.Max (min, view.min + Vector2.one * 8f);
            max = Vector2.Min (max, view.max - Vector2.one * 8f);
            // Widened to at least 30 px about its middle. This also covers a box inverted by the
            // clamp when the thing lies outside the view.
            if (max.x - min.x < 30f)
            {
                var mid = (min.x + max.x) / 2f;
                min.x = mid - 15f;
                max.x = mid + 15f;
            }
            if (max.y - min.y < 30f)
            {
                var mid = (min.y + max.y) / 2f;
                min.y = mid - 15f;
                max.y = mid + 15f;
            }
            box = new Rect (min, max - min);
            return true;
        }

        // A new theme takes effect the next time the tablet is built; never while it is up.
        internal static void Retheme()
        {
            // Refused while the tablet shows, so a theme never changes under the player.
            if (Showing) return;

            var canvas = _canvas;
            // Reset nulls _canvas, so the old canvas is kept here for destruction and the next
            // raise builds afresh.
            Reset();
            if (canvas != null) UnityEngine.Object.Destroy (canvas.gameObject);
        }

        internal static void Reset()
        {
            // The input actions are released first, so nothing stays disabled if the tablet is
            // never raised again.
            Block (false);
            _t = 0f;
            Lift = 0f;
            // Clearing _synced makes the next raise send its state to the host again.
            _held = _synced = false;
            _lock = null;
            _canvas = null;
            Readouts = null;
            Preferred.Clear();
            Fitting.Clear();
            Lockpick.Reset();
            _tabsKey = null;
            // Tiles, bars and lock parts point at the old canvas, so they are emptied for Build
            // and BuildTabs to refill.
            Tiles.Clear();
            Bars.Clear();
            LockParts.Clear();
        }

        /// <summary>
        /// Filled by Hud.Corners in Build; Draw recolours them with the label.
        /// </summary>
        static readonly List<Image> LockParts = new List<Image>();
        /// <summary>
        /// The four signal bars from Build, lowest first.
        /// </summary>
        static readonly List<Image> Bars = new List<Image>();
        /// <summary>
        /// One per tile, with AUTO at index 0.
        /// </summary>
        static readonly List<Tile> Tiles = new List<Tile>();

        // The last health read, so a hit can shake the screen; -1 before the first reading.
        static int _lastHealth = -1;
        // What is worst about the signal right now.
        static string _cause = "";

        // Input actions switched off while the tablet is up.
        static readonly List<UnityEngine.InputSystem.InputAction> Disabled = new List<UnityEngine.InputSystem.InputAction>();

        // Test hooks.
        internal static string TestHold(bool held)
        {
            // Sets the held flag for tests and returns a line describing it.
            TestHeld = held;
            return "skill key " + (held ? "held" : "let go");
        }

        internal static string TestLeftButton(bool down)
        {
            // Work ORs this with the real left button.
            TestLeft = down;
            return "left button " + (down ? "down" : "up");
        }

        internal static string TestState()
        {
            // A one-line summary of raise, model, tab, fits, lock, input blocking, view rectangle
            // and signal.
            return (Showing ? "up " + Lift.ToString ("0.00") : "down") + ", MK " + Models[Mathf.Clamp (_refit, 0, Models.Length - 1)] +
                   ", tab " + (Selected == null ? "AUTO" : Selected.Key) + " of " + (Tabs.Count + 1) +
                   (Fitting.Count > 1 ? " (fits " + string.Join (", ", Fitting.ConvertAll (ability => ability.Id)) + ")" : "") +
                   ", lock " + (_lock == null ? "none" : _lock.Ability?.Id + ": " + _lock.Use.Label + (_lock.Use.Blocked ? " (blocked)" : "") +
                     " on " + (_lock.Target != null ? _lock.Target.name : "the look")) +
                   ", blocking " + _blocking + " (" + Disabled.Count + " actions)" +
                   ", view " + ViewNow +
                   ", signal " + Interference.ToString ("0.00") + (_cause != "" ? " " + _cause : "");
        }

        // For every monster: how far it is, whether it is in view, what blocks the line to
        // it, and what aiming at it finds. Nothing sent, nothing spent.
        internal static string TestMonsters()
        {
            // Reports on every monster without sending or spending anything.
            var local = Client.Local;
            if (local == null || RoundManager.Instance == null) return "no player";

            var look = Abilities.Look (local);
            var report = new StringBuilder ("look: " + (look?.Monster != null ? look.Monster.name + " at " + look.MonsterAt.ToString ("0.0") + " m" : "no monster"));
            var eye = local.gameplayCamera.transform.position;
            foreach (var monster in RoundManager.Instance.SpawnedEnemies)
            {
                if (monster == null) continue;
                var body = monster.transform.position + Vector3.up * 0.8f;
                // In view means it projects inside the drawn view, the same test Gather uses.
                var inView = Spot (body, out var spot) && ViewNow.Contains (spot);
                // The same eye, height and mask as Gather's line test, but it also reports the
                // first collider hit and whether it belongs to the monster.
                var blocked = Physics.Linecast (eye, body, out var hit, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
                var aimed = Abilities.AimAt (local, monster);
                report.Append ("; " + monster.name +
                    " " + Vector3.Distance (eye, body).ToString ("0.0") + " m, on screen " + inView +
                    ", line blocked by " + (blocked ? hit.collider.name + " (" + LayerMask.LayerToName (hit.collider.gameObject.layer) + ", its own " +
                        hit.collider.transform.IsChildOf (monster.transform) + ")" : "nothing") +
                    ", its aim finds " + (aimed?.Monster != null ? aimed.Monster.name : "no monster"));
            }
            return report.ToString();
        }

        internal static string TestWheel(int steps)
        {
            // Positive steps move right, the reverse of wheel up.
            var count = Tabs.Count + 1;
            // Wraps negatives: with 3 tabs, _tab 1 and steps -3, (-2 % 4) is -2, so 4 is added to
            // give 2.
            _tab = (_tab + steps) % count < 0 ? (_tab + steps) % count + count : (_tab + steps) % count;
            // Like a real wheel step, it drops the lock and searches next frame, without sound or
            // glitch.
            _nextSearch = 0f;
            _lock = null;
            PaintTabs();
            return "tab " + (Selected == null ? "AUTO" : Selected.Key);
        }

        internal static string TestPrefer(string id)
        {
            // Pins under the tab that is showing.
            var ability = Abilities.Get (id);
            // An unknown id changes nothing.
            if (ability == null) return "no skill " + id;

            // Stored under the shown tab's key, or the empty key for AUTO. Pick honours it only if
            // the skill belongs to that tab.
            Preferred[Selected == null ? "" : Selected.Key] = ability;
            _nextSearch = 0f;
            return "tab " + (Selected == null ? "AUTO" : Selected.Key) + " prefers " + ability.Id;
        }
    }
}
