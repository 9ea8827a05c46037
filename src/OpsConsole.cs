/*
 * Runs a full-screen radar console on the client, together with the host checks for the asks it
 * sends. Opening goes through a registered console ability aimed at the ship's monitor. While the
 * console is open, Tick runs each frame: it refreshes the marked things every 0.4 s, places
 * markers through the radar camera, picks the thing nearest the cursor and turns clicks into asks
 * sent to the host. The client keeps its own cooldowns in ReadyAt and drops one when the host
 * refuses that kind. The host keeps separate cooldowns in HostUsed, rechecks each ask in its
 * handlers, and approves skills that ShowOverride and ShowTaser then act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BrariDex
{
    /// <summary>
    /// A full-screen view of the ship's radar monitor. Anyone carrying one
    /// of its upgrades opens it by clicking the monitor from inside the
    /// ship. Teammates, monsters, traps and loose scrap are marked on the
    /// picture. A left click on a teammate puts the radar on them, for
    /// everyone. Other clicks ping things for the crew. The upgrades add
    /// more: switch off a trap, stun a monster near a teammate, or turn a
    /// turret on the monsters for fifteen seconds. A middle click beams a
    /// teammate up with the ship's teleporter. W puts overwatch on the
    /// radar's teammate. The host checks every ask again, within forty
    /// meters of the shown player.
    /// </summary>
    internal static class OpsConsole
    {
        /// <summary>
        /// The order matters: Nearest adds four pixels per step of this value, so at equal distance
        /// a teammate beats a monster, a monster beats a trap, and a trap beats scrap.
        /// </summary>
        private enum Kind { Teammate, Monster, Trap, Scrap }

        /// <summary>
        /// One marker candidate, rebuilt by Gather every 0.4 s; Place fills At and Shown from the
        /// radar camera each frame while the console is open.
        /// </summary>
        private sealed class Thing
        {
            internal Kind Kind;
            internal Component Of;
            /// <summary>
            /// Canvas position relative to the picture's centre, in the same space as the cursor
            /// read in Tick, so Nearest can compare the two directly.
            /// </summary>
            internal Vector2 At;
            /// <summary>
            /// False when the thing is outside the camera's viewport or clip range; such things
            /// can't be hovered or clicked.
            /// </summary>
            internal bool Shown;
        }

        /// <summary>
        /// One box of the key panel: the key, what it does, the upgrade
        /// behind it and the wait it tracks.
        /// </summary>
        private sealed class Action
        {
            internal string Key;
            internal string What;
            internal string Node;       // null when there is no upgrade
            internal string Kind;       // null when it has no wait
            /// <summary>
            /// Filled by Build; PaintActions rewrites the text and the background five times a
            /// second.
            /// </summary>
            internal TextMeshProUGUI Text;
            internal Image Back;
        }

        // How close, in canvas pixels, the cursor has to be to pick a thing.
        private const float PickPixels = 26f;
        /// <summary>
        /// Seconds of unscaled time between Gather runs, which rebuild Things from the cached
        /// lists.
        /// </summary>
        private const float ThingsEvery = 0.4f;
        /// <summary>
        /// Seconds between the heavier scene searches for trap codes and items.
        /// </summary>
        private const float ListsEvery = 2f;
        /// <summary>
        /// How long a status line stays before Tick blanks it.
        /// </summary>
        private const float StatusSeconds = 4f;
        /// <summary>
        /// Meters: the host refuses an override, stun or hijack whose target is farther than this
        /// from the player the radar shows.
        /// </summary>
        private const float Near = 40f;
        /// <summary>
        /// Meters: a stun needs a living teammate outside the ship, other than the asker, at most
        /// this far from the monster.
        /// </summary>
        private const float TaserNear = 10f;
        /// <summary>
        /// Sent as the reprogram skill's X once the delayed hijack is approved.
        /// </summary>
        private const float HijackSeconds = 15f;
        /// <summary>
        /// Client and host cooldown for hijacks, the same at every upgrade level.
        /// </summary>
        private const float HijackWait = 60f;
        // The wait between switching the turret off and approving the hijack.
        private const float HijackDelay = 0.75f;

        /// <summary>
        /// Indexed by Level: upgrade level 1 gives 20 s, level 2 gives 12 s, and level 3 or higher
        /// gives 6 s.
        /// </summary>
        private static readonly float[] OverrideWait = { 20f, 12f, 6f };
        /// <summary>
        /// Stun lengths by the same index; ShowTaser falls back to the first entry when the skill
        /// carries no length.
        /// </summary>
        private static readonly float[] TaserSeconds = { 2f, 3f, 4f };
        /// <summary>
        /// Stun cooldowns by level index; the host allows one second less, so at level 2 stuns 44 s
        /// apart pass its check.
        /// </summary>
        private static readonly float[] TaserWait = { 60f, 45f, 30f };

        /// <summary>
        /// The ask kinds whose refusals OnReply handles; a refused reply of any other kind is left
        /// alone.
        /// </summary>
        private static readonly string[] Kinds =
        {
            "opsping", "override", "taser", "hijack", "overwatch",
        };

        /// <summary>
        /// Any one of these upgrades, or the Operator department, lets a player use the console;
        /// the overwatch upgrade alone does not.
        /// </summary>
        private static readonly string[] Upgrades =
        {
            "remote_override", "taser_uplink", "turret_hijack",
        };

        /// <summary>
        /// The bottom panel's boxes, drawn left to right in this order; beam is matched by its Kind
        /// in PaintActions and gets its own teleporter line.
        /// </summary>
        private static readonly Action[] Actions =
        {
            new Action { Key = "LMB", What = "A TEAMMATE: THE RADAR ON THEM" },
            new Action { Key = "LMB", What = "SCRAP: PING IT WITH ITS VALUE" },
            new Action { Key = "LMB", What = "A TRAP: SWITCH IT OFF", Node = "remote_override", Kind = "override" },
            new Action { Key = "LMB", What = "A MONSTER BY A TEAMMATE: STUN IT", Node = "taser_uplink", Kind = "taser" },
            new Action { Key = "RMB", What = "A TURRET: SHOOTS MONSTERS 15 S", Node = "turret_hijack", Kind = "hijack" },
            new Action { Key = "RMB", What = "ANYTHING ELSE: PING IT" },
            new Action { Key = "MMB", What = "A TEAMMATE: BEAM THEM UP", Kind = "beam" },
            new Action { Key = "W", What = "OVERWATCH ON THE RADAR'S TEAMMATE", Node = "overwatch", Kind = "overwatch" },
        };

        /// <summary>
        /// Cleared and refilled by Gather; Place, Nearest and TestState read it.
        /// </summary>
        private static readonly List<Thing> Things = new List<Thing>();
        /// <summary>
        /// Pools of name labels and trap state dots. Place grows them on demand and never shrinks
        /// them; unused entries are only hidden.
        /// </summary>
        private static readonly List<TextMeshProUGUI> Labels = new List<TextMeshProUGUI>();
        private static readonly List<Image> Dots = new List<Image>();

        /// <summary>
        /// Ticked every frame, even while the console is shut, and used as the picture's camera
        /// while it mirrors the radar.
        /// </summary>
        private static readonly RadarView Big = new RadarView("Ops Console", 1600, 900);

        /// <summary>
        /// Cached scene search results, refreshed every ListsEvery seconds. Entries can be
        /// destroyed between refreshes, so every reader skips nulls.
        /// </summary>
        private static TerminalAccessibleObject[] _codes = new TerminalAccessibleObject[0];
        private static GrabbableObject[] _items = new GrabbableObject[0];
        /// <summary>
        /// Client cooldowns by ask kind, each stored as the Time.time when that kind may be sent
        /// again; OnReply removes an entry when the host refuses.
        /// </summary>
        private static readonly Dictionary<string, float> ReadyAt = new Dictionary<string, float>();

        private static Canvas _canvas;
        private static RawImage _radar;
        private static RectTransform _over;
        private static RectTransform _ring;
        private static RectTransform _tip;
        private static TextMeshProUGUI _target;
        private static TextMeshProUGUI _hover;
        private static TextMeshProUGUI _status;
        private static TextMeshProUGUI _close;
        /// <summary>
        /// Set only by Open and cleared by Close and SceneGone; while it is false, Tick stops after
        /// the shared host, view and beam work.
        /// </summary>
        private static bool _open;
        /// <summary>
        /// Both timers are zeroed on open, so the first Tick gathers things and searches the scene
        /// at once.
        /// </summary>
        private static float _nextThings;
        private static float _nextLists;
        private static float _statusUntil;
        private static float _nextActions;
        /// <summary>
        /// The thing under the cursor this frame, or null; it drives the ring, the tooltip and the
        /// click.
        /// </summary>
        private static Thing _hovered;

        internal static bool IsOpen => _open;

        /// <summary>
        /// A null record never carries; Has is tried on each upgrade id until one matches.
        /// </summary>
        internal static bool Carries(PlayerRecord record) =>
            record != null && (record.Department == "Operator" || Upgrades.Any(record.Has));

        /// <summary>
        /// Wires the console into the ability system: the local ability that opens it, host
        /// handlers for four ask kinds, client reactions to approved overrides and stuns, and the
        /// reply hook that lifts refused cooldowns.
        /// </summary>
        private static void RegisterAbilities()
        {
            // The opening ability: Find decides when it is offered, and Fire only opens the
            // console, with nothing sent to the host.
            Abilities.Register(new Ability
            {
                Id = "console", Letter = "C", Slot = Slot.Radar, Order = -10,
                Hold = 0.4f, Local = true, NoChip = true,
                Find = FindConsole,
                Fire = (ability, use) => Open(),
            });

            // The last argument names the upgrade each ask is tied to; pings have none.
            Abilities.OnAsk("opsping", HostPing, Who.Alive, null);
            Abilities.OnAsk("override", HostOverride, Who.Alive, "remote_override");
            Abilities.OnAsk("taser", HostTaser, Who.Alive, "taser_uplink");
            Abilities.OnAsk("hijack", HostHijack, Who.Alive, "turret_hijack");

            Abilities.OnSkill("override", ShowOverride);
            Abilities.OnSkill("taser", ShowTaser);

            // Every reply reaches OnReply, which filters down to this console's kinds.
            Client.Replied += OnReply;
        }

        /// <summary>
        /// Offers the console only when the local player carries it, stands in the ship, and aims
        /// at the map monitor but not at the inverse teleporter button.
        /// </summary>
        private static Use FindConsole(Aim aim)
        {
            var screen = StartOfRound.Instance != null
                ? StartOfRound.Instance.mapScreen : null;

            if (!Carries(Client.Me) || screen == null
                || !aim.Player.isInHangarShipRoom) return null;

            if (CrewSkills.AtInverseButton(aim)
                || !CrewSkills.OnMonitor(aim, screen)) return null;

            return new Use { Thing = screen, Label = "OPS CONSOLE" };
        }

        /// <summary>
        /// Refused while already open, while the quick menu or the career screen is open, or before
        /// the local player and the map screen exist.
        /// </summary>
        internal static void Open()
        {
            var local = Client.Local;
            var screen = StartOfRound.Instance != null
                ? StartOfRound.Instance.mapScreen : null;

            if (_open || local == null || screen == null
                || local.quickMenuManager == null
                || local.quickMenuManager.isMenuOpen
                || CareerScreen.IsOpen) return;

            // The UI is built once, on the first open, and kept for the rest of the session.
            if (_canvas == null) Build();

            _canvas.gameObject.SetActive(true);
            _open = true;
            _nextThings = _nextLists = 0;
            _hovered = null;

            // Marks the quick menu as open so the console counts as a menu; Tick closes the
            // console if anything else clears this flag.
            local.quickMenuManager.isMenuOpen = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            Plugin.Log.LogInfo("OpsConsole: open, the radar on "
                + (screen.targetedPlayer != null
                    ? screen.targetedPlayer.playerUsername : "no one"));
        }

        internal static void Close()
        {
            if (!_open) return;

            _open = false;
            if (_canvas != null) _canvas.gameObject.SetActive(false);

            var menu = Client.Local != null
                ? Client.Local.quickMenuManager : null;

            // Clears the flag only when the real quick menu isn't showing, so a menu opened over
            // the console stays usable.
            if (menu != null && menu.isMenuOpen && !menu.menuContainer.activeSelf)
                menu.isMenuOpen = false;

            // Hands the cursor back to the game's locked look mode.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;

            Plugin.Log.LogInfo("OpsConsole: closed");
        }

        // The scene is going away. The canvas outlives it, so it is only hidden; the quick menu and
        // the cursor go with the scene and are left alone. Nothing found in the old scene is kept.
        internal static void SceneGone()
        {
            _open = false;
            _hovered = null;
            if (_canvas != null) _canvas.gameObject.SetActive(false);
            Things.Clear();
            _codes = new TerminalAccessibleObject[0];
            _items = new GrabbableObject[0];
        }

        /// <summary>
        /// Builds the canvas once, in this order: a click-catching shade, the picture and its
        /// overlay, the title bar, the eight-box key panel, the status line and the tooltip. Later
        /// siblings draw over earlier ones.
        /// </summary>
        private static void Build()
        {
            Ui.PrepareModern();
            _canvas = Ui.Canvas("BrariDex Ops Console", 88);
            // Kept across scene loads; SceneGone only hides it.
            UnityEngine.Object.DontDestroyOnLoad(_canvas.gameObject);

            // The shade catches the clicks, so none reach the game behind it.
            var shade = Ui.Box(_canvas.transform, "Shade", Ui.Back, false);
            shade.GetComponent<Image>().raycastTarget = true;
            Ui.Stretch(shade);

            // The radar picture, and the markers over it.
            _radar = Ui.Empty(_canvas.transform, "Picture").gameObject.AddComponent<RawImage>();
            // The picture takes no UI raycasts; hover and clicks are worked out from the mouse
            // position in Tick.
            _radar.raycastTarget = false;

            // Markers go here; Picture sizes it exactly like the picture, so marker positions line
            // up with it.
            _over = Ui.Empty(_canvas.transform, "Over");

            // The hover ring, which Tick moves onto the hovered thing.
            _ring = Ui.Empty(_over, "Ring");
            _ring.sizeDelta = new Vector2(34, 34);
            Ui.Frame(_ring, Ui.Warn, 2);

            // The title bar: the title, the radar's player and the close key.
            var top = Ui.Panel(_canvas.transform, "Top", new Color(0, 0, 0, 0.75f)).rectTransform;
            top.anchorMin = new Vector2(0, 1);
            top.anchorMax = new Vector2(1, 1);
            top.pivot = new Vector2(0.5f, 1);
            // 64 px tall, the same margin Tick keeps the cursor clear of.
            top.sizeDelta = new Vector2(0, 64);

            var topLine = Ui.Panel(top, "Line", Ui.Main).rectTransform;
            topLine.anchorMin = new Vector2(0, 0);
            topLine.anchorMax = new Vector2(1, 0);
            topLine.pivot = new Vector2(0.5f, 0);
            topLine.sizeDelta = new Vector2(0, 2);

            // Edge with side 0 pins to the left edge: the title starts 40 px in, and the radar
            // player's name starts at 330 px.
            Edge(Ui.Label(top, "OPS CONSOLE", 30, Ui.Main, TextAlignmentOptions.Left).rectTransform, 0, 40, 360);

            _target = Ui.Label(top, "", 22, Ui.Ink, TextAlignmentOptions.Left);
            Edge(_target.rectTransform, 0, 330, 800);

            _close = Ui.Label(top, "", 17, Ui.InkSoft, TextAlignmentOptions.Right);
            // Side 1 pins to the right edge; the negative x moves the close hint 40 px inward.
            Edge(_close.rectTransform, 1, -40, 700);

            // The what-does-what panel along the bottom.
            var bar = Ui.Panel(_canvas.transform, "Actions", new Color(0, 0, 0, 0.8f)).rectTransform;
            bar.anchorMin = new Vector2(0, 0);
            bar.anchorMax = new Vector2(1, 0);
            bar.pivot = new Vector2(0.5f, 0);
            // 112 px tall; the status line and the tooltip's lower limit sit just above it.
            bar.sizeDelta = new Vector2(0, 112);

            var barLine = Ui.Panel(bar, "Line", Ui.Main).rectTransform;
            barLine.anchorMin = new Vector2(0, 1);
            barLine.anchorMax = new Vector2(1, 1);
            barLine.pivot = new Vector2(0.5f, 1);
            barLine.sizeDelta = new Vector2(0, 2);

            // Each box takes an equal share of the width: with eight actions, box 2 spans 25% to
            // 37.5%. The gaps between boxes are 6 px on each side, and the outer edges are 16 px.
            float width = 1f / Actions.Length;
            for (int i = 0; i < Actions.Length; i++)
            {
                var box = Ui.Panel(bar, "Action", Ui.Window);
                var rect = box.rectTransform;
                rect.anchorMin = new Vector2(width * i, 0);
                rect.anchorMax = new Vector2(width * (i + 1), 1);
                rect.offsetMin = new Vector2(i == 0 ? 16 : 6, 14);
                rect.offsetMax = new Vector2(i == Actions.Length - 1 ? -16 : -6, -14);
                Ui.Frame(box.transform, Ui.Line, 1);

                var text = Ui.Label(box.transform, "", 15, Ui.Ink, TextAlignmentOptions.Center, true);
                text.richText = true;
                Ui.Stretch(text.rectTransform);
                text.rectTransform.offsetMin = new Vector2(6, 4);
                text.rectTransform.offsetMax = new Vector2(-6, -4);

                // PaintActions fills these in later; the panel starts out empty.
                Actions[i].Text = text;
                Actions[i].Back = box;
            }

            // What the last click did, just above the panel.
            _status = Ui.Label(_canvas.transform, "", 26, Ui.Main, TextAlignmentOptions.Bottom);
            _status.rectTransform.pivot = _status.rectTransform.anchorMin
                = _status.rectTransform.anchorMax = new Vector2(0.5f, 0);
            // 128 px up, just above the 112 px panel.
            _status.rectTransform.anchoredPosition = new Vector2(0, 128);
            _status.rectTransform.sizeDelta = new Vector2(1400, 40);

            // The who-is-that tooltip.
            _tip = Ui.Panel(_canvas.transform, "Tip", new Color(0, 0, 0, 0.86f)).rectTransform;
            _tip.anchorMin = _tip.anchorMax = new Vector2(0.5f, 0.5f);
            // Top-left pivot, so Tip places the box's corner at the point it computes.
            _tip.pivot = new Vector2(0, 1);
            _tip.sizeDelta = new Vector2(440, 70);
            Ui.Frame(_tip, Ui.Main, 1);

            _hover = Ui.Label(_tip, "", 18, Ui.Ink, TextAlignmentOptions.TopLeft, true);
            Ui.Stretch(_hover.rectTransform);
            _hover.rectTransform.offsetMin = new Vector2(10, 8);
            _hover.rectTransform.offsetMax = new Vector2(-10, -8);
        }

        /// <summary>
        /// Pins a rect to the left (side 0) or right (side 1) edge of its parent at full height, x
        /// pixels from that edge, at the given width.
        /// </summary>
        private static void Edge(RectTransform rect, float side, float x, float width)
        {
            rect.anchorMin = new Vector2(side, 0);
            rect.anchorMax = new Vector2(side, 1);
            rect.pivot = new Vector2(side, 0.5f);
            rect.anchoredPosition = new Vector2(x, 0);
            rect.sizeDelta = new Vector2(width, 0);
        }

        // The panel's lines: a running wait in the warning colour, ready
        // in the main colour, a missing upgrade greyed out.
        private static void PaintActions(PlayerRecord me)
        {
            // Colours go into rich text as hex, so each line can mix a bold key, the description
            // and a coloured state.
            string warn = Ui.Hex(Ui.Warn);
            string quiet = Ui.Hex(Ui.InkSoft);
            string main = Ui.Hex(Ui.Main);

            foreach (var action in Actions)
            {
                if (action.Kind == "beam")
                {
                    // The ship's teleporter and its cooldown. No upgrade
                    // behind it.
                    var teleporter = Teleporter();
                    // The cooldown is read only while the button isn't interactable; otherwise the
                    // wait counts as zero.
                    float wait = teleporter != null && !teleporter.buttonTrigger.interactable
                        ? TeleporterCooldown(teleporter) : 0;

                    // Waits of half a second or less count as ready; longer ones round up, so 4.2
                    // s shows as 5 S.
                    string look = teleporter == null ? "<color=#" + quiet + ">NO TELEPORTER ON THE SHIP</color>"
                        : wait > 0.5f ? string.Format("<color=#{0}>{1} S</color>", warn, Mathf.CeilToInt(wait))
                        : "<color=#" + main + ">READY</color>";

                    action.Text.text = "<b><color=#" + main + ">" + action.Key + "</color></b>  "
                        + action.What + "\n" + look;
                    action.Back.color = teleporter != null ? Ui.Window
                        : new Color(0, 0, 0, 0.5f);
                    action.Text.alpha = teleporter != null ? 1 : 0.55f;
                    continue;
                }

                // Actions without a node count as owned.
                bool owned = action.Node == null || me.Has(action.Node);
                // Overwatch's wait comes from the ability itself; other kinds come from ReadyAt,
                // where a missing entry means no wait.
                float waitLeft = action.Kind == "overwatch" ? OverwatchWait()
                    : action.Kind != null && ReadyAt.TryGetValue(action.Kind, out float at) ? at - Time.time : 0;

                // The first match wins: a missing upgrade, then a taser while monsters are hidden
                // from the radar, then a running wait, then READY for actions with a kind, else
                // ANY TIME.
                string state = !owned ? "<color=#" + quiet + ">NEEDS " + (Tree.Get(action.Node)?.Label ?? action.Node).ToUpperInvariant() + "</color>"
                    : action.Kind == "taser" && !Passives.RadarShowsMonsters
                        ? "<color=#" + warn + ">MONSTERS SHOW WITH RADAR PING</color>"
                    : waitLeft > 0.5f ? string.Format("<color=#{0}>{1} S</color>", warn, Mathf.CeilToInt(waitLeft))
                    : action.Kind != null ? "<color=#" + main + ">READY</color>"
                    : "<color=#" + quiet + ">ANY TIME</color>";

                action.Text.text = "<b><color=#" + main + ">" + action.Key + "</color></b>  "
                    + action.What + "\n" + state;
                action.Back.color = owned ? Ui.Window : new Color(0, 0, 0, 0.5f);
                action.Text.alpha = owned ? 1 : 0.55f;
            }
        }

        /// <summary>
        /// Seconds until overwatch can fire again, taken from the later of its cooldown and any
        /// pending use; zero or negative when ready, and zero when no such ability exists.
        /// </summary>
        private static float OverwatchWait()
        {
            var ability = Abilities.Get("overwatch");
            if (ability == null) return 0;
            return Mathf.Max(ability.ReadyAt, ability.PendingUntil) - Time.time;
        }

        /// <summary>
        /// Runs every frame. Host work, the big view and any pending beam come first; then, only
        /// while open, the close checks, picture, title, markers, hover and input follow in that
        /// order.
        /// </summary>
        internal static void Tick()
        {
            // Pending hijacks are released on the host whether or not its own console is open.
            if (Host.IsHost) HostTick();

            // The big radar view is kept up to date even while closed.
            Big.Tick();

            // And a beam up left over from a middle click.
            BeamTick();

            if (!_open) return;

            var local = Client.Local;
            var round = StartOfRound.Instance;
            var screen = round != null ? round.mapScreen : null;

            // Any of these ends the session: no player or screen, death, leaving the ship, the
            // menu flag cleared elsewhere, or no longer carrying the console.
            if (local == null || screen == null || local.isPlayerDead
                || !local.isInHangarShipRoom || local.quickMenuManager == null
                || !local.quickMenuManager.isMenuOpen || !Carries(Client.Me))
            {
                Close();
                return;
            }

            // The skill key shuts it.
            if (Plugin.Keys.Skill.WasPressedThisFrame())
            {
                Close();
                return;
            }

            // Keep the cursor free while it is open.
            if (Cursor.lockState != CursorLockMode.None)
                Cursor.lockState = CursorLockMode.None;

            var camera = RadarCamera(screen);

            Picture(camera);

            var shown = screen.targetedPlayer;

            // A positive MaydayLeft turns the title into a mayday countdown.
            float left = Comms.MaydayLeft(shown);
            _target.text = shown == null ? "THE RADAR SHOWS NO ONE"
                : left > 0
                    ? string.Format("MAYDAY  ·  {0}  ·  {1} S", shown.playerUsername.ToUpperInvariant(), Mathf.CeilToInt(left))
                    : "RADAR ON  " + shown.playerUsername.ToUpperInvariant();

            // The name flashes while their mayday is live.
            _target.color = left > 0
                ? Color.Lerp(Ui.Alarm, Ui.Ink, 0.25f + 0.25f * Mathf.Sin(Time.unscaledTime * 9))
                : Ui.Ink;

            // The thing list and the close hint refresh every 0.4 s; the hint follows any
            // rebinding of the skill key.
            if (Time.unscaledTime >= _nextThings)
            {
                _nextThings = Time.unscaledTime + ThingsEvery;
                Gather(round);
                _close.text = Keybinds.Name(Plugin.Keys.Skill).ToUpperInvariant() + " OR ESC CLOSES";
            }

            // The panel is repainted five times a second.
            if (Time.unscaledTime >= _nextActions)
            {
                _nextActions = Time.unscaledTime + 0.2f;
                PaintActions(Client.Me);
            }

            // Markers are placed every frame even though the list changes less often, so they
            // follow moving teammates and monsters.
            Place(camera);

            // The cursor is read in the picture's local space, which is centred like the markers'
            // At.
            var mouse = Mouse.current;
            Vector2 cursor = default;

            // Only over the picture, clear of the title bar's height.
            bool on = mouse != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _radar.rectTransform, mouse.position.ReadValue(), null, out cursor)
                && _radar.rectTransform.rect.Contains(cursor)
                && Mathf.Abs(cursor.y) < ((RectTransform)_canvas.transform).rect.height / 2 - 64;

            // The 64 px margin applies at the top and the bottom: on a 1080 px canvas the cursor
            // counts only for |y| below 476, and outside that nothing is hovered and clicks do
            // nothing.
            _hovered = on ? Nearest(cursor) : null;

            _ring.gameObject.SetActive(_hovered != null);
            if (_hovered != null) _ring.anchoredPosition = _hovered.At;

            // Over an empty spot the tooltip invites a ping; off the picture the empty text hides
            // it.
            Tip(_hovered != null ? Describe(_hovered, Client.Me, shown)
                : on ? "A spot. Right click to ping it." : "", cursor);

            // The status line clears once its four seconds run out.
            if (_status.text != "" && Time.unscaledTime >= _statusUntil)
                _status.text = "";

            // Only one input is handled per frame, in this priority; W works even with the cursor
            // off the picture.
            if (on && mouse.leftButton.wasPressedThisFrame)
                Click(_hovered, false, cursor, camera, shown);
            else if (on && mouse.rightButton.wasPressedThisFrame)
                Click(_hovered, true, cursor, camera, shown);
            else if (on && mouse.middleButton.wasPressedThisFrame)
                Beam(_hovered);

            // W puts overwatch on whoever the radar is on.
            else if (Keyboard.current != null && Keyboard.current.wKey.wasPressedThisFrame)
                Watch(shown);
        }

        // The big view's camera while it mirrors the radar, otherwise the
        // map camera when it renders to a texture, else the screen's own.
        private static Camera RadarCamera(ManualCameraRenderer screen)
        {
            if (Big.Mirror() && Big.Camera != null) return Big.Camera;

            return screen.mapCamera != null && screen.mapCamera.targetTexture != null
                ? screen.mapCamera : screen.cam;
        }

        /// <summary>
        /// Points the picture at the camera's render texture, and sizes the picture and the overlay
        /// alike so they cover the canvas.
        /// </summary>
        private static void Picture(Camera camera)
        {
            var texture = camera != null ? camera.targetTexture : null;
            if (_radar.texture != texture) _radar.texture = texture;

            var bounds = ((RectTransform)_canvas.transform).rect.size;
            // Without a texture, or with a zero height, 16:9 is assumed.
            float aspect = texture != null && texture.height > 0
                ? (float)texture.width / texture.height : 16f / 9f;

            // Cover the whole screen, keeping the picture's aspect.
            var size = bounds.x / Mathf.Max(1, bounds.y) >= aspect
                ? new Vector2(bounds.x, bounds.x / aspect)
                : new Vector2(bounds.y * aspect, bounds.y);

            // Worked case: a 1920x1080 canvas with a square texture gives 1920x1920, centred, so
            // 420 px fall off the top and the bottom; a 16:9 texture fits exactly.
            Fill(_radar.rectTransform, size);
            Fill(_over, size);
        }

        private static void Fill(RectTransform rect, Vector2 size)
        {
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Hides the tooltip for empty text, and writes the text and the active state only when
        /// they change.
        /// </summary>
        private static void Tip(string text, Vector2 cursor)
        {
            bool shown = !string.IsNullOrEmpty(text);
            if (_tip.gameObject.activeSelf != shown) _tip.gameObject.SetActive(shown);
            if (!shown) return;
            if (_hover.text != text) _hover.text = text;

            var bounds = ((RectTransform)_canvas.transform).rect.size;
            // By default the box's top-left corner sits 22 px right of and below the cursor.
            var at = cursor + new Vector2(22, -22);

            // Flips to the cursor's left when the box would come within 10 px of the right edge.
            // On a 1920 px canvas a cursor at x=500 puts the right edge at 962, past 950, so the
            // box moves to x=38.
            if (at.x + _tip.sizeDelta.x > bounds.x / 2 - 10f) at.x = cursor.x - 22 - _tip.sizeDelta.x;
            // Flips above the cursor when its bottom would come within 120 px of the canvas
            // bottom, which keeps it off the key panel.
            if (at.y - _tip.sizeDelta.y < -bounds.y / 2 + 120) at.y = cursor.y + 22 + _tip.sizeDelta.y;

            _tip.anchoredPosition = at;
        }

        /// <summary>
        /// Rebuilds Things from the live players and monsters and from the cached trap and item
        /// lists.
        /// </summary>
        private static void Gather(StartOfRound round)
        {
            if (Time.unscaledTime >= _nextLists)
            {
                _nextLists = Time.unscaledTime + ListsEvery;

                // The scene searches are heavy, so they run less often.
                _codes = UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>()
                    .Where(code => Passives.TrapOf(code) != null).ToArray();
                _items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
            }

            Things.Clear();

            var local = Client.Local;
            foreach (var player in round.allPlayerScripts)
            {
                // The local player, uncontrolled slots and dead players are left out.
                if (player == null || player == local || !player.isPlayerControlled
                    || player.isPlayerDead) continue;
                Things.Add(new Thing { Kind = Kind.Teammate, Of = player });
            }

            // Monsters are listed only while the radar shows them, the same condition the stun
            // depends on.
            if (Passives.RadarShowsMonsters && RoundManager.Instance != null)
            {
                foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
                    if (enemy != null && !enemy.isEnemyDead)
                        Things.Add(new Thing { Kind = Kind.Monster, Of = enemy });
            }

            foreach (var code in _codes)
                if (code != null) Things.Add(new Thing { Kind = Kind.Trap, Of = code });

            // Only loose scrap counts: not held by anyone, not in the ship or the elevator, and
            // not deactivated.
            foreach (var item in _items)
                if (item != null && item.itemProperties != null && item.itemProperties.isScrap
                    && !item.isHeld && !item.isHeldByEnemy
                    && !item.isInShipRoom && !item.isInElevator && !item.deactivated)
                    Things.Add(new Thing { Kind = Kind.Scrap, Of = item });
        }

        /// <summary>
        /// Projects each thing through the radar camera onto the picture and places the pooled
        /// labels and dots; the two counters walk the pools, so each shown thing takes the next
        /// free entry.
        /// </summary>
        private static void Place(Camera camera)
        {
            var size = _radar.rectTransform.rect.size;
            int labels = 0, pings = 0;

            foreach (var thing in Things)
            {
                thing.Shown = false;
                if (thing.Of == null || camera == null) continue;

                var point = camera.WorldToViewportPoint(thing.Of.transform.position);
                // Things off the viewport or outside the clip planes stay unshown.
                if (point.x < 0 || point.x > 1 || point.y < 0 || point.y > 1
                    || point.z < camera.nearClipPlane || point.z > camera.farClipPlane)
                    continue;

                thing.Shown = true;
                // Viewport 0..1 maps to picture pixels around the centre: on a 1920x1080 picture,
                // viewport (0.75, 0.5) gives (480, 0).
                thing.At = new Vector2((point.x - 0.5f) * size.x, (point.y - 0.5f) * size.y);

                if (thing.Kind == Kind.Trap)
                {
                    // The pool grows only when every existing dot is already in use.
                    if (pings == Dots.Count)
                    {
                        var dot = Ui.Panel(_over, "State", Ui.Warn);
                        dot.rectTransform.anchorMin = dot.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                        dot.rectTransform.sizeDelta = new Vector2(10, 10);
                        Dots.Add(dot);
                    }
                    var state = Dots[pings++];
                    state.gameObject.SetActive(true);
                    // Warning colour while the trap is on, faint once it is off.
                    state.color = Passives.TrapIsOn(Passives.TrapOf((TerminalAccessibleObject)thing.Of)) ? Ui.Warn : Ui.InkFaint;
                    state.rectTransform.anchoredPosition = thing.At + new Vector2(12, -12);
                }
                else if (thing.Kind == Kind.Teammate || thing.Kind == Kind.Monster)
                {
                    if (labels == Labels.Count)
                    {
                        var name = Ui.Label(_over, "", 15, Ui.Ink, TextAlignmentOptions.Left);
                        name.rectTransform.anchorMin = name.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                        name.rectTransform.pivot = new Vector2(0, 0.5f);
                        name.rectTransform.sizeDelta = new Vector2(220, 22);
                        Labels.Add(name);
                    }
                    var line = Labels[labels++];
                    line.gameObject.SetActive(true);
                    line.text = thing.Kind == Kind.Teammate
                        ? ((PlayerControllerB)thing.Of).playerUsername.ToUpperInvariant()
                        : FieldSkills.MonsterName((EnemyAI)thing.Of).ToUpperInvariant();
                    // Monsters are shown in the warning colour; teammates switch to the alarm
                    // colour while their mayday is live.
                    line.color = thing.Kind == Kind.Monster ? Ui.Warn
                        : Comms.MaydayLive((PlayerControllerB)thing.Of) ? Ui.Alarm : Ui.Main;
                    line.rectTransform.anchoredPosition = thing.At + new Vector2(14, 10);
                }
            }

            // Entries past the count used this frame are hidden rather than destroyed.
            for (int i = labels; i < Labels.Count; i++) Labels[i].gameObject.SetActive(false);
            for (int i = pings; i < Dots.Count; i++) Dots[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// Picks the shown thing within 26 px of the cursor with the lowest score, which is
        /// distance plus 4 px per Kind step. A trap 3 px away scores 11 and beats scrap 1 px away
        /// at 13. Returns null when nothing is in reach.
        /// </summary>
        private static Thing Nearest(Vector2 cursor)
        {
            Thing best = null;
            float closest = float.MaxValue;

            foreach (var thing in Things)
            {
                if (!thing.Shown) continue;
                float gap = Vector2.Distance(thing.At, cursor);
                if (gap > PickPixels) continue;

                float score = gap + 4 * (int)thing.Kind;
                if (score < closest) { closest = score; best = thing; }
            }

            return best;
        }

        /// <summary>
        /// Builds the tooltip text; its upgrade clauses match what Click does for the same thing.
        /// </summary>
        private static string Describe(Thing thing, PlayerRecord me, PlayerControllerB shown)
        {
            switch (thing.Kind)
            {
                case Kind.Teammate:
                {
                    var player = (PlayerControllerB)thing.Of;
                    string beam = Teleporter() != null ? " Middle click: beam them up." : "";
                    return player == shown
                        ? player.playerUsername.ToUpperInvariant() + ", on the radar now. W: Overwatch." + beam
                        : player.playerUsername.ToUpperInvariant() + ". Click: the radar on them." + beam;
                }
                case Kind.Monster:
                    return FieldSkills.MonsterName((EnemyAI)thing.Of).ToUpperInvariant()
                        + ". Click: " + (me.Has("taser_uplink") ? "stun it" + Wait("taser") : "ping it") + ".";
                case Kind.Trap:
                {
                    var code = (TerminalAccessibleObject)thing.Of;
                    var trap = Passives.TrapOf(code);
                    string what = Passives.TrapName(code) ?? "TRAP";
                    // A trap that's already off is reported as such, and a left click on it pings.
                    string act = !Passives.TrapIsOn(trap) ? "it's off"
                        : me.Has("remote_override") ? "switch it off" + Wait("override") : "ping it";
                    string hijack = trap is Turret && me.Has("turret_hijack")
                        ? " Right click: turn it on the monsters" + Wait("hijack") + "." : "";
                    return what + " (" + code.objectCode + "). Click: " + act + "." + hijack;
                }
                default:
                {
                    var item = (GrabbableObject)thing.Of;
                    // The value shows only within 60 m of the radar's player.
                    string value = shown != null && Vector3.Distance(shown.transform.position,
                        item.transform.position) <= 60f
                        ? string.Format("SCRAP ${0}", item.scrapValue)
                        : "SCRAP";
                    return value + ". Click: ping it for the crew.";
                }
            }
        }

        /// <summary>
        /// Turns a client cooldown into a suffix such as " (in 13 s)", or nothing once 0.5 s or
        /// less remains.
        /// </summary>
        private static string Wait(string kind)
        {
            float wait = ReadyAt.TryGetValue(kind, out float at) ? at - Time.time : 0;
            return wait > 0.5f ? string.Format(" (in {0} s)", Mathf.CeilToInt(wait)) : "";
        }

        // A click asks the host for an upgrade's action where one fits;
        // anything else becomes a ping.
        private static void Click(Thing thing, bool right, Vector2 cursor, Camera camera,
            PlayerControllerB shown)
        {
            var me = Client.Me;
            if (me == null) return;

            // Right clicks on teammates, right clicks on non-turret traps, clicks on traps that
            // are off, and clicks on monsters without the taser all fall through to the ping
            // below.
            if (thing != null && thing.Of != null)
            {
                switch (thing.Kind)
                {
                    case Kind.Teammate:
                        // A left click on a teammate only moves the radar; no ask is sent to the
                        // host.
                        if (!right) { View((PlayerControllerB)thing.Of); return; }
                        break;
                    case Kind.Trap:
                        if (right && Passives.TrapOf((TerminalAccessibleObject)thing.Of) is Turret
                            && me.Has("turret_hijack"))
                        {
                            Ask("hijack", new Ask { Kind = "hijack", Id = NetId(thing.Of) },
                                HijackWait, "TURNING THE TURRET ON THE MONSTERS");
                            return;
                        }
                        if (!right && me.Has("remote_override")
                            && Passives.TrapIsOn(Passives.TrapOf((TerminalAccessibleObject)thing.Of)))
                        {
                            // The cooldown length comes from the asker's upgrade level, just as
                            // the host computes it.
                            Ask("override", new Ask { Kind = "override", Id = NetId(thing.Of) },
                                OverrideWait[Level(me, "remote_override")], "SWITCHING IT OFF");
                            return;
                        }
                        break;
                    case Kind.Monster:
                        if (!right && me.Has("taser_uplink"))
                        {
                            Ask("taser", new Ask { Kind = "taser", Id = NetId(thing.Of) },
                                TaserWait[Level(me, "taser_uplink")], "STUNNING IT");
                            return;
                        }
                        break;
                }
            }

            Ping(thing, cursor, camera, shown);
        }

        // The ship's teleporter, never the inverse one.
        private static ShipTeleporter _teleporter;
        /// <summary>
        /// Starts far in the past, so the first call searches at once.
        /// </summary>
        private static float _teleporterLooked = -99;
        /// <summary>
        /// Reads the teleporter's private cooldownTime field through Harmony, for the panel and the
        /// status line.
        /// </summary>
        private static readonly AccessTools.FieldRef<ShipTeleporter, float> TeleporterCooldown
            = AccessTools.FieldRefAccess<ShipTeleporter, float>("cooldownTime");

        private static ShipTeleporter Teleporter()
        {
            // Looked up again every two seconds at most.
            if (Time.unscaledTime - _teleporterLooked > 2)
            {
                _teleporterLooked = Time.unscaledTime;
                _teleporter = null;
                // Takes the first non-inverse teleporter found, and leaves null when there is
                // none.
                foreach (var found in UnityEngine.Object.FindObjectsOfType<ShipTeleporter>())
                    if (found != null && !found.isInverseTeleporter) { _teleporter = found; break; }
            }
            return _teleporter;
        }

        /// <summary>
        /// Deadline and teammate of a pending beam; a null _beamFor means no beam is pending.
        /// </summary>
        private static float _beamUntil;
        private static PlayerControllerB _beamFor;

        // A middle click on a teammate: the radar onto them first, the
        // teleporter once the radar shows them.
        private static void Beam(Thing thing)
        {
            // The teleporter must exist and be ready before the radar moves, so a refused beam
            // leaves the radar where it was.
            var teleporter = Teleporter();

            if (teleporter == null)
            {
                Status("NO TELEPORTER ON THE SHIP", false);
                return;
            }

            if (!teleporter.buttonTrigger.interactable)
            {
                Status(string.Format("THE TELEPORTER: {0} S",
                    Mathf.CeilToInt(TeleporterCooldown(teleporter))), false);
                return;
            }

            if (thing == null || thing.Kind != Kind.Teammate
                || !(thing.Of is PlayerControllerB target))
            {
                Status("MIDDLE CLICK A TEAMMATE TO BEAM THEM UP", false);
                return;
            }

            // From here BeamTick takes over, with three seconds to see the radar arrive on this
            // teammate.
            View(target);

            _beamFor = target;
            _beamUntil = Time.unscaledTime + 3;
            Status("BEAMING UP " + target.playerUsername.ToUpperInvariant(), true);
        }

        // Presses the teleporter once the radar shows the chosen teammate,
        // and tells the host; gives up after a few seconds.
        private static void BeamTick()
        {
            if (_beamFor == null) return;

            var round = StartOfRound.Instance;
            var screen = round != null ? round.mapScreen : null;

            // Gives up after the deadline, without a map screen, or once the teammate is dead with
            // no body left.
            if (screen == null || Time.unscaledTime > _beamUntil
                || _beamFor.isPlayerDead && _beamFor.deadBody == null)
            {
                _beamFor = null;
                return;
            }

            // Wait until the radar has switched to them.
            if (screen.targetedPlayer != _beamFor) return;

            var teleporter = Teleporter();
            // If the teleporter went on cooldown in the meantime, nothing is pressed, but the
            // pending beam is still cleared.
            if (teleporter != null && teleporter.buttonTrigger.interactable)
            {
                teleporter.PressTeleportButtonOnLocalClient();
                // The host is told which player was beamed, by client id.
                Net.ToHost(new Ask { Kind = "beamsave", Target = (int)_beamFor.playerClientId });
            }

            Plugin.Log.LogInfo("OpsConsole: beamed up " + _beamFor.playerUsername + " from the console");
            _beamFor = null;
        }

        // Switches the radar onto the player, for everyone.
        private static void View(PlayerControllerB player)
        {
            // Finds the player's slot in the radar list by comparing transforms; a player missing
            // from the list leaves the radar alone.
            var screen = StartOfRound.Instance.mapScreen;
            int slot = screen.radarTargets.FindIndex(target =>
                target != null && target.transform == player.transform);

            if (slot < 0)
            {
                Status("NOT ON THE RADAR'S LIST", false);
                return;
            }

            screen.SwitchRadarTargetAndSync(slot);
            Status("RADAR ON " + player.playerUsername.ToUpperInvariant(), true);
        }

        // Pings the clicked thing, or the spot under the cursor at the
        // shown player's height.
        private static void Ping(Thing thing, Vector2 cursor, Camera camera, PlayerControllerB shown)
        {
            // Pings are placed from the shown player's view, so none goes out without one.
            if (shown == null || camera == null)
            {
                Status("THE RADAR SHOWS NO ONE", false);
                return;
            }

            var ping = new Ask { Kind = "opsping", Flag = true };

            if (thing != null) switch (thing.Kind)
            {
                case Kind.Teammate:
                    ping.Node = "Player";
                    ping.Target = (int)((PlayerControllerB)thing.Of).playerClientId;
                    ping.Point = thing.Of.transform.position;
                    break;
                case Kind.Monster:
                    ping.Node = "Monster";
                    ping.Id = NetId(thing.Of);
                    ping.Point = thing.Of.transform.position;
                    break;
                case Kind.Trap:
                {
                    var component = Passives.TrapOf((TerminalAccessibleObject)thing.Of);
                    ping.Node = "Trap";
                    ping.Id = NetId(component);
                    // Trap pings point at the trap itself rather than its code, raised 0.3 m.
                    ping.Point = component.transform.position + Vector3.up * 0.3f;
                    break;
                }
                case Kind.Scrap:
                    ping.Node = "Item";
                    ping.Id = NetId(thing.Of);
                    ping.Point = thing.Of.transform.position;
                    break;
            }
            else
            {
                // Maps the cursor back to viewport space: a cursor at (480, 0) on a 1920x1080
                // picture gives (0.75, 0.5). The world point at the near clip plane then takes the
                // shown player's height.
                var size = _radar.rectTransform.rect.size;
                var point = camera.ViewportToWorldPoint(new Vector3(
                    cursor.x / size.x + 0.5f, cursor.y / size.y + 0.5f, camera.nearClipPlane));

                ping.Node = "Spot";
                ping.Point = new Vector3(point.x, shown.transform.position.y, point.z);
            }

            // Pings carry no client cooldown, so ReadyAt never holds an entry for them.
            Ask("opsping", ping, 0, "PINGED");
        }

        // Sends the overwatch ability for the teammate the radar is on.
        private static void Watch(PlayerControllerB shown)
        {
            var me = Client.Me;
            var ability = Abilities.Get("overwatch");
            if (me == null || ability == null || !me.Has("overwatch"))
            {
                Status("NEEDS OVERWATCH", false);
                return;
            }

            if (shown == null || shown == Client.Local)
            {
                Status("THE RADAR SHOWS NO TEAMMATE", false);
                return;
            }

            // Overwatch goes through the ability system, targeting the radar's player by client
            // id, so its cooldown lives on the ability rather than in ReadyAt.
            Abilities.Send(ability, new Use
            {
                Thing = StartOfRound.Instance.mapScreen,
                Target = (int)shown.playerClientId,
            });

            Status("WATCHING OVER " + shown.playerUsername.ToUpperInvariant(), true);
        }

        /// <summary>
        /// Sends an ask unless its kind is still cooling down. The cooldown starts before the host
        /// answers, and a refusal removes it in OnReply; a wait of zero records nothing.
        /// </summary>
        private static void Ask(string kind, Ask ask, float wait, string doing)
        {
            if (ReadyAt.TryGetValue(kind, out float at) && Time.time < at)
            {
                Status("NOT READY" + Wait(kind), false);
                return;
            }

            if (wait > 0) ReadyAt[kind] = Time.time + wait;

            Net.ToHost(ask);
            Status(doing, true);
            Plugin.Log.LogInfo("OpsConsole: sent " + kind + " (" + (ask.Node ?? ask.Id.ToString()) + ")");
        }

        private static void OnReply(Reply reply)
        {
            // Only refusals of this console's kinds are handled; approvals keep the cooldown
            // already set.
            if (reply == null || reply.Ok || Array.IndexOf(Kinds, reply.Kind) < 0) return;

            ReadyAt.Remove(reply.Kind);
            // The cooldown is lifted even while the console is shut; the message shows only while
            // it is open.
            if (_open) Status("REFUSED: " + reply.Reason, false);
        }

        private static void Status(string text, bool good)
        {
            // Does nothing before Build has made the status label.
            if (_status == null) return;
            _status.text = text;
            _status.color = good ? Ui.Main : Ui.Warn;
            _statusUntil = Time.unscaledTime + StatusSeconds;
        }

        // The host's checks shared by every ask off this screen.
        private static string FromConsole(PlayerRecord record, PlayerControllerB by,
            out PlayerControllerB shown)
        {
            // Returns a refusal reason or null, and hands back the player the host's own radar
            // shows, which every handler measures from.
            var screen = StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;
            shown = screen != null ? screen.targetedPlayer : null;

            if (!Carries(record)) return "NO OPS CONSOLE";
            if (!by.isInHangarShipRoom) return "FROM THE SHIP";
            if (shown == null) return "THE RADAR SHOWS NO ONE";

            return null;
        }

        // Farther from the shown player than the radar reaches.
        private static bool Far(Vector3 point, PlayerControllerB shown) =>
            Vector3.Distance(point, shown.transform.position) > Near;

        /// <summary>
        /// After the console checks, the ping goes through the general callout rules with the
        /// radar's player as the origin.
        /// </summary>
        private static string HostPing(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            string from = FromConsole(record, by, out var shown);
            if (from != null) return from;

            // The usual callout rules, from the shown player's spot.
            return Comms.HostCalloutFrom(record, by, ask, shown.transform.position);
        }

        // The trap is looked up by the network id in the ask.
        private static string HostOverride(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            string from = FromConsole(record, by, out var shown);
            if (from != null) return from;

            // A zero or unspawned id gives no object, which ends as NOTHING THERE.
            var code = Spawned(ask.Id)
                ?.GetComponentInChildren<TerminalAccessibleObject>();
            var component = Passives.TrapOf(code);
            if (component == null) return "NOTHING THERE";
            if (!Passives.TrapIsOn(component)) return "IT'S OFF ALREADY";
            if (Far(component.transform.position, shown)) return "NOT ON THE RADAR";

            // The host recomputes the wait from its own record of the level and allows one second
            // less than the client, so a level 1 override is accepted 19 s after the last.
            float wait = OverrideWait[Level(record, "remote_override")];
            if (!HostReady(record, "override", wait - 1)) return "NOT READY";

            HostMark(record, "override");
            Plugin.Log.LogInfo("OpsConsole: " + by.playerUsername + " switches off a "
                + (Passives.TrapName(code)?.ToLowerInvariant() ?? "trap") + " from the ship");
            // The approval carries the cooldown as X; ShowOverride on the asker's client then
            // switches the trap off.
            Abilities.Approve(record, new Skill
            {
                Kind = "override", By = (int)by.playerClientId, Id = ask.Id, X = wait,
            });
            return null;
        }

        private static string HostTaser(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            string from = FromConsole(record, by, out var shown);
            if (from != null) return from;

            var monster = Spawned(ask.Id)?.GetComponentInChildren<EnemyAI>();
            if (monster == null || monster.isEnemyDead) return "NOTHING THERE";
            if (!Passives.RadarShowsMonsters) return "NO MONSTERS ON THE RADAR";
            if (Far(monster.transform.position, shown)) return "NOT ON THE RADAR";

            // Counts any living, controlled player other than the asker who is outside the ship
            // and within 10 m of the monster.
            bool near = StartOfRound.Instance.allPlayerScripts.Any(player =>
                player != null && player != by && player.isPlayerControlled
                && !player.isPlayerDead && !player.isInHangarShipRoom
                && Vector3.Distance(player.transform.position,
                    monster.transform.position) <= TaserNear);
            if (!near) return "NO TEAMMATE NEAR IT";

            // A non-null reason from FieldSkills is passed back as the refusal.
            string blocked = FieldSkills.StunBlocked(monster);
            if (blocked != null) return blocked;

            int level = Level(record, "taser_uplink");
            if (!HostReady(record, "taser", TaserWait[level] - 1)) return "NOT READY";

            HostMark(record, "taser");
            // The host locks the monster out after marking the cooldown and before approving the
            // stun.
            FieldSkills.LockOut(monster);

            Plugin.Log.LogInfo(string.Format("OpsConsole: {0} stuns {1} from the ship for {2} s",
                by.playerUsername, FieldSkills.MonsterName(monster), TaserSeconds[level]));
            // X carries the stun length, 2, 3 or 4 s by level, for ShowTaser.
            Abilities.Approve(record, new Skill
            {
                Kind = "taser", By = (int)by.playerClientId, Id = ask.Id,
                X = TaserSeconds[level],
            });
            return null;
        }

        /// <summary>
        /// A reprogram approval held back until At, kept with the record of the player who asked.
        /// </summary>
        private sealed class Hijack
        {
            internal float At;
            internal PlayerRecord Record;
            internal Skill Skill;
        }

        /// <summary>
        /// Pending hijacks, released by HostTick; HostHijack also checks them so the same turret
        /// can't be queued twice.
        /// </summary>
        private static readonly List<Hijack> Hijacks = new List<Hijack>();
        /// <summary>
        /// Host cooldowns keyed as kind:record id, each holding the Time.time of the last approved
        /// use.
        /// </summary>
        private static readonly Dictionary<string, float> HostUsed = new Dictionary<string, float>();

        private static string HostHijack(PlayerRecord record, PlayerControllerB by, Ask ask)
        {
            string from = FromConsole(record, by, out var shown);
            if (from != null) return from;

            var code = Spawned(ask.Id)?.GetComponentInChildren<TerminalAccessibleObject>();
            var turret = Passives.TrapOf(code) as Turret;
            if (turret == null) return "NOT A TURRET";

            long id = NetId(turret);
            // A turret counts as used when FieldSkills reports it taken or a hijack on it is still
            // waiting.
            if (FieldSkills.SentryTaken(turret, id)
                || Hijacks.Any(waiting => waiting.Skill.Id == id))
                return "USED TODAY ON THIS TURRET";

            if (Far(turret.transform.position, shown)) return "NOT ON THE RADAR";

            // One second of slack against the client's own clock.
            if (!HostReady(record, "hijack", HijackWait - 1)) return "NOT READY";

            HostMark(record, "hijack");
            // An active turret is switched off at once; the reprogram approval follows 0.75 s
            // later through HostTick.
            if (turret.turretActive) Passives.HackTrap(code, by);
            Hijacks.Add(new Hijack
            {
                At = Time.time + HijackDelay, Record = record,
                Skill = new Skill { Kind = "reprogram", By = (int)by.playerClientId, Id = id,
                    Text = "turret", X = HijackSeconds },
            });

            Plugin.Log.LogInfo("OpsConsole: " + by.playerUsername + " turns a turret on the monsters from the ship");
            return null;
        }

        private static void HostTick()
        {
            if (Hijacks.Count == 0) return;

            // The round ended under a waiting hijack.
            if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            { Hijacks.Clear(); return; }

            // Copies the due entries first, since the list can't change while it is being
            // enumerated.
            foreach (var due in Hijacks.Where(waiting => Time.time >= waiting.At).ToList())
            {
                Hijacks.Remove(due);
                Abilities.Approve(due.Record, due.Skill);
            }
        }

        // The approved override, shown to the player who asked for it.
        private static void ShowOverride(Skill skill)
        {
            // Only the asker's client runs the switch-off.
            var by = PlayerAt(skill.By);
            if (by == null || by != Client.Local) return;

            var code = Spawned(skill.Id)?.GetComponentInChildren<TerminalAccessibleObject>();
            if (code == null) return;

            Passives.HackTrap(code, by);
            Status((Passives.TrapName(code) ?? "TRAP") + " SWITCHED OFF", true);
        }

        // The stun, on every client: the monster is stunned for the
        // approved seconds, and the one who asked gets told so.
        private static void ShowTaser(Skill skill)
        {
            var by = PlayerAt(skill.By);
            var monster = Spawned(skill.Id)?.GetComponentInChildren<EnemyAI>();
            if (monster == null || monster.isEnemyDead) return;

            // A missing or zero length falls back to the level 1 length of 2 s.
            float seconds = skill.X > 0 ? skill.X : TaserSeconds[0];
            monster.SetEnemyStunned(true, seconds, by);

            // The marker is shared only when the asker's slot maps to a player.
            if (by != null)
                Comms.Share(by, "TASED", monster.transform.position, monster.transform,
                    Ui.Main, seconds, false, Vector3.up * 1.6f, "taser:" + skill.Id, 0, 0);

            if (by == Client.Local)
                Status(string.Format("{0} STUNNED FOR {1:0} S",
                    FieldSkills.MonsterName(monster).ToUpperInvariant(), seconds), true);
        }

        /// <summary>
        /// Maps an upgrade level to a table index: 1 gives 0, 2 gives 1, and other values are
        /// clamped first, so 0 gives 0 and 5 gives 2.
        /// </summary>
        private static int Level(PlayerRecord record, string node) =>
            Mathf.Clamp(record.LevelOf(node), 1, 3) - 1;

        /// <summary>
        /// Null for a negative or out-of-range slot, or when no round exists.
        /// </summary>
        private static PlayerControllerB PlayerAt(int slot)
        {
            var round = StartOfRound.Instance;
            return round != null && slot >= 0 && slot < round.allPlayerScripts.Length
                ? round.allPlayerScripts[slot] : null;
        }

        /// <summary>
        /// Looks up a spawned network object by id; zero, a missing manager or an unknown id give
        /// null.
        /// </summary>
        private static NetworkObject Spawned(long id)
        {
            return id != 0 && NetworkManager.Singleton != null
                && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(
                    (ulong)id, out var found)
                ? found : null;
        }

        /// <summary>
        /// Zero for anything that isn't a spawned network behaviour; the long carries the unsigned
        /// network id inside asks.
        /// </summary>
        private static long NetId(Component thing) =>
            thing is NetworkBehaviour behaviour && behaviour.NetworkObject != null
                && behaviour.NetworkObject.IsSpawned
                ? (long)behaviour.NetworkObjectId : 0;

        /// <summary>
        /// True when this player has never used the kind, or when at least the given seconds have
        /// passed. With a 59 s allowance, a hijack at 100 s lets the next one in at 159 s.
        /// </summary>
        private static bool HostReady(PlayerRecord record, string kind, float seconds)
        {
            return !HostUsed.TryGetValue(kind + ":" + record.Id, out float at)
                || Time.time - at >= seconds;
        }

        private static void HostMark(PlayerRecord record, string kind)
        {
            HostUsed[kind + ":" + record.Id] = Time.time;
        }

        /// <summary>
        /// Test hook: opens the console without the mouse and reports whether it opened.
        /// </summary>
        internal static string TestOpen()
        {
            Open();
            return _open ? "open" : "not opened";
        }

        /// <summary>
        /// Wraps the target in a Thing of the kind its type suggests, with the cursor at the
        /// picture's centre, and runs the same Click as a mouse press; a null target pings the spot
        /// in the middle of the picture.
        /// </summary>
        internal static string TestClick(Component target, bool right)
        {
            if (!_open) return "not open";

            var screen = StartOfRound.Instance.mapScreen;
            var camera = RadarCamera(screen);
            Click(target == null ? null : new Thing
            {
                Kind = target is PlayerControllerB ? Kind.Teammate
                    : target is EnemyAI ? Kind.Monster
                    : target is TerminalAccessibleObject ? Kind.Trap : Kind.Scrap,
                Of = target,
            }, right, Vector2.zero, camera, screen.targetedPlayer);

            // The report ends with whatever status the click left behind.
            return "clicked " + (target != null ? target.name : "a spot")
                + (right ? " (right)" : "") + ": " + _status.text;
        }

        internal static string TestWatch()
        {
            if (!_open) return "not open";
            // Runs the same W handler on the radar's current player and reports the status it
            // left.
            Watch(StartOfRound.Instance.mapScreen.targetedPlayer);
            return "W: " + _status.text;
        }

        /// <summary>
        /// Summarises whether the console is open, the shown and total things with the shown ones
        /// grouped by kind, and the picture texture's size.
        /// </summary>
        internal static string TestState()
        {
            return string.Format("{0}, {1} of {2} things on the radar ({3}), picture {4}",
                _open ? "open" : "shut",
                Things.Count(thing => thing.Shown), Things.Count,
                string.Join(", ", Things.Where(thing => thing.Shown)
                    .GroupBy(thing => thing.Kind)
                    .Select(group => group.Count() + " " + group.Key)),
                _radar != null && _radar.texture != null
                    ? _radar.texture.width + "x" + _radar.texture.height : "none");
        }
    }
}
