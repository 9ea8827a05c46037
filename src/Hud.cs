using System;
using System.Collections.Generic;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex
{
    // The HUD's text lines, the danger telegraph and the exit chevron, all on one
    // canvas that rides the skill tablet's readouts while the player is alive.
    [HarmonyPatch]
    internal static class Hud
    {
        /// <summary>
        /// Must not exceed the three entries in Rows, which the canvas layout indexes by shown
        /// count.
        /// </summary>
        private const int MaxShown = 3;
        private const float DimAfter = 3f;
        private const float DimAlpha = 0.45f;
        private const float PulseSeconds = 0.15f;
        private const string Noise = "#%&@$?!/\\|<>=+*~^";

        private static Canvas _canvas;
        private static RectTransform _root;

        // Every line is one of these. Each owns its own canvas group, so only the
        // top three that are on get shown.
        private static readonly Line[] Lines = new Line[8];
        private static TextMeshProUGUI _danger;
        private static TextMeshProUGUI _exit;
        private static HUDManager _groupsOf;

        // How far the canvas rows lift while a FIRST RUN banner is up.
        private const float BannerPush = 150f;

        internal static readonly Color Gold = new Color(1f, 0.78f, 0.25f);

        /// <summary>
        /// How many lines sit on the skill tablet's readouts after the last Tick; 0 while they ride
        /// the HUD canvas. The tablet keeps its lock label under them.
        /// </summary>
        internal static int TabletRows { get; private set; }

        // The theme colour the canvas was built in, so Retheme can tell a line drawn in it.
        private static Color _builtMain;

        // Rows measured down from the top of the screen.
        private static readonly float[] Rows = new float[] { -70f, -100f, -130f };

        private static readonly AccessTools.FieldRef<HUDManager, bool> HudHidden =
            AccessTools.FieldRefAccess<HUDManager, bool>("hudHidden");

        private static EnemyAI _monster;
        private static float _range = 14f;
        private static float _beat;
        private static float _beatAlpha = 1f;
        private static int _dangerLevel;

        // The off-screen half of the danger telegraph: a chevron that points at the
        // monster's bearing, or a corner frame at lower danger levels.
        private static RectTransform _arrow;
        private static RectTransform _brackets;
        private static CanvasGroup _arrowGroup;
        private static CanvasGroup _bracketGroup;

        /// <summary>
        /// -99 means no ping counts as recent at start.
        /// </summary>
        private static float _pingedAt = -99f;

        // Elements on the HUD that get a canvas group of their own, so they fade
        // with the skill tablet.
        private static readonly List<CanvasGroup> TabletGroups = new List<CanvasGroup>();

        private static float _testUntil;
        private static bool _testing;
        private static EnemyAI _testMonster;

        internal static bool HudShown
        {
            get
            {
                var hud = HUDManager.Instance;
                if (hud == null || Client.Local == null) return false;
                if (hud.HUDContainer != null && !hud.HUDContainer.activeInHierarchy) return false;
                return !HudHidden(hud);
            }
        }

        internal static bool Busy
        {
            get
            {
                var local = Client.Local;
                return local == null || local.inTerminalMenu || local.isTypingChat
                    || (local.quickMenuManager != null && local.quickMenuManager.isMenuOpen)
                    || CareerScreen.IsOpen;
            }
        }

        // A canvas in the shared HUD UI space.
        internal static Canvas NewCanvas(string name, int order)
        {
            Ui.Prepare();
            var canvas = Ui.Canvas(name, order);
            if (Runner.Root != null) canvas.transform.SetParent(Runner.Root, false);
            var ray = canvas.GetComponent<GraphicRaycaster>();
            // Without a raycaster, the HUD canvas takes no pointer input.
            if (ray != null) UnityEngine.Object.Destroy(ray);
            return canvas;
        }

        internal static TextMeshProUGUI HudText(Transform parent, float size, Color color,
            TextAlignmentOptions align = TextAlignmentOptions.Center)
        {
            // Hard outline.
            var text = Ui.Text(parent, "", size, color, align);
            text.outlineWidth = 0.18f;
            text.outlineColor = UnityEngine.Color.black;
            return text;
        }

        // Callers send raw values and this decides whether anything redraws. A value
        // already on screen, and an empty line that is already empty, cost nothing.
        internal static void SetLine(HudLine kind, string text, Color? color = null)
        {
            // The guard holds while a test look runs. Only Test's own calls, made with _testing
            // true, get through.
            if (_testUntil > Time.unscaledTime && !_testing) return;  // a look owns the lines
            Put(kind, text, color);
        }

        internal static void SetLine(HudLine kind, string format, float value, Color? color = null)
        {
            if (_testUntil > Time.unscaledTime && !_testing) return;
            if (string.IsNullOrEmpty(format)) { Put(kind, "", color); return; }

            var line = Get(kind);
            int whole = Mathf.RoundToInt(value);
            // Formats come from cached arrays, so an unchanged format is the same string object. A
            // reference check is enough to skip the redraw when the rounded number matches too.
            if (line.On && ReferenceEquals(line.Format, format) && line.Shown == whole)
                return;

            // Only a new format counts as a change. A new number alone neither pulses the line nor
            // restarts its dim timer.
            bool fresh = !line.On || line.Format != format;  // rule, not a number
            line.Format = format;
            // Value holds the format as well, so Put's plain-text shortcut, which needs Format to
            // be null, never matches this line.
            line.Value = format;
            line.Shown = whole;
            // TextMeshPro fills {0} itself, so no string is built per call.
            line.Text.SetText(format, whole);
            Turn(line, kind, true, color, fresh);
        }

        // A tracked objective's distance, or INSIDE / OUTSIDE while the player is on
        // the other side of the door from it.
        internal static void Track(HudLine kind, string label, Vector3 target,
            bool targetInside, Color? color = null)
        {
            var local = Client.Local;
            if (local == null || string.IsNullOrEmpty(label))
            {
                SetLine(kind, "", null);
                return;
            }

            if (local.isInsideFactory != targetInside)
            {
                // The INSIDE and OUTSIDE formats have no {0}. Passing 0 keeps Shown steady, so
                // repeated calls redraw nothing.
                SetLine(kind, Formats.Get(label, targetInside ? 1 : 2), 0f, color);
                return;
            }
            SetLine(kind, Formats.Get(label, 0),
                Vector3.Distance(local.transform.position, target), color);
        }

        internal static void SetExit(string text)
        {
            // Clearing _exitOn stops ExitTick from redrawing the line.
            if (string.IsNullOrEmpty(text)) _exitOn = false;
            SetLine(HudLine.Exit, text);
        }

        internal static void SetDanger(string text)
        {
            // Clearing _monster stops DangerTick from redrawing the line.
            if (string.IsNullOrEmpty(text)) _monster = null;
            SetLine(HudLine.Danger, text, Ui.Warn);
        }

        internal static void SetSkill(string text) { Reticle.Legacy(text); }

        private static void Put(HudLine kind, string text, Color? color)
        {
            if (string.IsNullOrEmpty(text))
            {
                var blank = Lines[(int)kind];
                // The slot is null before Build, so blanking a line never builds the canvas.
                if (blank != null && blank.On) Turn(blank, kind, false, null, false);
                return;
            }

            var line = Get(kind);
            // Plain text redraws only when the text changed.
            if (line.On && line.Format == null && line.Value == text) return;

            bool changed = !line.On || line.Value != text;
            line.Format = null;
            // MinValue is never a rounded distance, so the next formatted write cannot take the
            // cache hit.
            line.Shown = int.MinValue;
            line.Value = text;
            line.Text.text = text;
            Turn(line, kind, true, color, changed);
        }

        // One switch-on for every line, so colour, timing and the reset cannot drift
        // apart between the writers.
        private static void Turn(Line line, HudLine kind, bool on, Color? color, bool changed)
        {
            if (on && color.HasValue && line.Color != color.Value)
            {
                line.Color = color.Value;
                line.Text.color = line.Color;
            }
            // NaN makes Tick place a newly shown line straight on its row instead of sliding it
            // from where it was when hidden.
            if (on && !line.On) line.Y = float.NaN;

            line.On = on;
            if (!on)
            {
                line.Value = "";
                line.Format = null;
                // With the cache cleared, the next switch-on always counts as fresh and pulses.
                line.Shown = int.MinValue;
                return;
            }
            if (changed)
            {
                line.Changed = Time.unscaledTime;
                Pulse(line);
            }
        }

        private static Line Get(HudLine kind)
        {
            if (_canvas == null) Build();
            return Lines[(int)kind];
        }

        // Built once, when the mod first wants a line.
        private static void Build()
        {
            _canvas = NewCanvas("BrariDex HUD", 70);
            _builtMain = Ui.Main;

            _root = Ui.Empty(_canvas.transform, "Lines");
            Ui.Stretch(_root);

            // Every line spans the same band and centres itself.
            for (int i = 0; i < Lines.Length; i++)
            {
                var kind = (HudLine)i;
                var row = Ui.Empty(_root, kind.ToString());
                // Anchored at top centre, so the negative row values count down from the top.
                row.anchorMin = row.anchorMax = row.pivot = new Vector2(0.5f, 1f);
                row.sizeDelta = new Vector2(900f, 30f);

                var group = row.gameObject.AddComponent<CanvasGroup>();
                group.alpha = 0f;
                group.blocksRaycasts = group.interactable = false;

                bool warn = kind == HudLine.Danger || kind == HudLine.OpsDanger;
                var text = HudText(row, warn ? 26f : 22f, warn ? Ui.Warn : Ui.Main,
                    TextAlignmentOptions.Center);
                Ui.Stretch(text.rectTransform);
                // Overflow lets a line run past the 900-wide band instead of wrapping.
                text.overflowMode = TextOverflowModes.Overflow;

                Lines[i] = new Line
                {
                    Rect = row,
                    Group = group,
                    Text = text,
                    Color = text.color,
                };
            }

            _danger = Lines[(int)HudLine.Danger].Text;
            _exit = Lines[(int)HudLine.Exit].Text;
            BuildDangerParts();
            BuildExitArrow();
        }

        // A short flare towards white and back, with a small drop under full effects.
        private static void Pulse(Line line)
        {
            // With effects off there is no pulse at all.
            if (DradeBex.Fx.Mode == DradeBex.FxMode.Off) return;
            // Cancels a running pulse so that two don't fight over the colour.
            DradeBex.Fx.CancelAll(line.Text);

            Color steady = line.Color;
            var text = line.Text;
            float drop = DradeBex.Fx.Full ? 2f : 0f;
            DradeBex.Fx.Run(text, PulseSeconds, t =>
            {
                if (text == null) return;
                // The colour starts 55% of the way to white and settles back on the colour the
                // line had when the pulse began.
                text.color = Color.Lerp(Color.Lerp(steady, Color.white, 0.55f), steady, t);
                // The text starts 2 units off its place under full effects and settles at 0.
                text.rectTransform.anchoredPosition = new Vector2(0f, drop * (1f - t));
            }, DradeBex.Ease.OutCubic);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.PingHUDElement))]
        private static void Pinged(HUDManager __instance, HUDElement element)
        {
            // Only compass pings count. They lift the exit line's dim for DimAfter seconds.
            if (element != null && element == __instance.Compass) _pingedAt = Time.unscaledTime;
        }

        // Fades the HUD's own elements down while the skill tablet is raised.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.Update))]
        private static void UnderTablet(HUDManager __instance)
        {
            float raise = Tablet.Lift;

            // A different HUDManager brings different HUD objects, so the groups are gathered
            // again. Groups added to the old objects are only dropped from the list.
            if (_groupsOf != __instance) AddGroups(__instance);

            float want = 1f - raise;
            for (int i = 0; i < TabletGroups.Count; i++)
            {
                var group = TabletGroups[i];
                // Writes only when the value differs.
                if (group != null && group.alpha != want) group.alpha = want;
            }

            // With the tablet down, the game's own elements keep whatever alpha it gives them.
            if (raise <= 0f) return;

            float cap = 1f - raise;
            Cap(__instance.PlayerInfo, cap);
            Cap(__instance.Tooltips, cap);
            Cap(__instance.Clock, cap);
            Cap(__instance.Compass, cap);
            Cap(__instance.Inventory, cap);
            Cap(__instance.InstabilityCounter, cap);
        }

        private static void Cap(HUDElement element, float cap)
        {
            if (element == null || element.canvasGroup == null) return;
            // Only ever lowers the alpha, so the game's own fades still work beneath the cap.
            if (element.canvasGroup.alpha > cap) element.canvasGroup.alpha = cap;
        }

        private static void AddGroups(HUDManager hud)
        {
            _groupsOf = hud;
            TabletGroups.Clear();

            var candidates = new List<Component> { hud.PTTIcon };
            if (hud.controlTipLines != null) candidates.AddRange(hud.controlTipLines);

            foreach (var candidate in candidates)
            {
                if (candidate == null) continue;
                // An element that already has a canvas group is left out and does not fade with
                // the tablet.
                if (candidate.GetComponent<CanvasGroup>() != null)
                {
                    Plugin.Log.LogInfo($"Hud: {candidate.name} has a group of its own, "
                        + "so the skill tablet leaves it be");
                    continue;
                }

                TabletGroups.Add(candidate.gameObject.AddComponent<CanvasGroup>());
            }
        }

        internal static void Tick()
        {
            // Runs before the canvas check, so a look's timers end even if the lines were never
            // built.
            TestTick();
            if (_canvas == null) return;

            var local = Client.Local;
            bool drive = HudShown && (local == null || !local.inTerminalMenu);

            // A dead player keeps the lines while the HUD container is still up.
            var hud = HUDManager.Instance;
            // A null HUDContainer counts as up.
            bool death = !drive && local != null && local.isPlayerDead && hud != null
                && (hud.HUDContainer == null || hud.HUDContainer.activeInHierarchy);
            if (_canvas.enabled != (drive || death)) _canvas.enabled = drive || death;

            DangerTick();
            ExitTick();

            // Alive, the lines ride the tablet's readouts; dead, they stay on the HUD canvas.
            var parent = !death && Tablet.Readouts != null
                ? Tablet.Readouts : _canvas.transform;
            if (_root.parent != parent)
            {
                _root.SetParent(parent, false);
                Ui.Stretch(_root);
                // Open the animation at the target row on the new parent.
                foreach (var line in Lines) line.Y = float.NaN;
            }

            bool onTablet = parent != _canvas.transform;
            const float StackGap = 32f;
            float now = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;
            int tabletRows = 0;
            for (int i = 0; i < Lines.Length; i++)
            {
                var line = Lines[i];
                var kind = (HudLine)i;
                float alpha = 0f;
                // While alive, lines show only when the tablet is showing. When dead, that check
                // is skipped.
                bool showblocked = !death && !Tablet.Showing;
                // Lines are taken in HudLine order, so lower kinds win the rows. Once tabletRows
                // reaches MaxShown, the rest fade out.
                if (line.On && !showblocked && tabletRows < MaxShown)
                {
                    // When dead, only Ghost and Body lines take a row.
                    if (!death || kind == HudLine.Ghost || kind == HudLine.Body)
                    {
                        // A FIRST RUN banner is up (Ceremony.BannerUp): lift the
                        // canvas rows out from under it.
                        float target = onTablet
                            ? -6f - StackGap * tabletRows
                            : Rows[tabletRows] - (Ceremony.BannerUp ? BannerPush : 0f);
                        tabletRows++;
                        // At 60 fps, 14 × dt is about 0.23, so each frame closes roughly a quarter
                        // of the gap.
                        line.Y = float.IsNaN(line.Y) ? target
                            : Mathf.Lerp(line.Y, target, Mathf.Min(1f, 14f * dt));
                        line.Rect.anchoredPosition = new Vector2(0f, line.Y);

                        alpha = 1f;
                        // A door line dims once it stops changing, until the compass is pinged.
                        if ((kind == HudLine.Exit || kind == HudLine.OpsExit)
                            && now - line.Changed > DimAfter && now - _pingedAt > DimAfter)
                            alpha = DimAlpha;
                    }
                }

                line.Alpha = Mathf.Lerp(line.Alpha, alpha, Mathf.Min(1f, 10f * dt));
                // Snaps the tail of the fade to zero, which Lerp alone never reaches.
                if (alpha == 0f && line.Alpha < 0.01f) line.Alpha = 0f;

                float beat = kind == HudLine.Danger ? _beatAlpha : 1f;
                // On the HUD canvas while alive, the line also follows Tablet.Lift. On the tablet,
                // or when dead, it does not.
                line.Group.alpha = line.Alpha * beat * (onTablet || death ? 1f : Tablet.Lift);

                // When dead or fading out, the real text is put back.
                if (alpha > 0f && !death) Garble(line, now);
                else if (line.Garbled) Clean(line);
            }
            TabletRows = onTablet ? tabletRows : 0;
        }

        // The terminal's theme changed: the canvas is built again in the new colour and every line
        // that was on is put back as it was. A line drawn in the old theme colour takes the new one;
        // one in a colour of its own (a warning, gold) keeps it.
        internal static void Retheme()
        {
            if (_canvas == null) return;
            var kept = (Line[])Lines.Clone();
            // The lines' root may ride the tablet's readouts, outside the canvas, so it goes too.
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            UnityEngine.Object.Destroy(_canvas.gameObject);
            _canvas = null;
            Color old = _builtMain;
            Build();
            for (int i = 0; i < kept.Length; i++)
            {
                var was = kept[i];
                if (was == null || !was.On) continue;
                var line = Lines[i];
                line.Format = was.Format;
                line.Value = was.Value;
                line.Shown = was.Shown;
                line.Changed = was.Changed;
                if (was.Format != null) line.Text.SetText(was.Format, was.Shown);
                else line.Text.text = was.Value;
                Turn(line, (HudLine)i, true, was.Color == old ? (Color?)null : was.Color, false);
            }
        }

        // Scrambles a shown line with the tablet's interference, repainted at 8 Hz.
        private static void Garble(Line line, float now)
        {
            // Interference up to 0.2 leaves text readable. At 0.6 the strength is 0.4, so each
            // non-space character has a 22% chance of being swapped per repaint.
            float strength = Mathf.Max(0f, Tablet.Interference - 0.2f);
            if (strength <= 0f) { if (line.Garbled) Clean(line); return; }
            if (now < line.NextGarble) return;
            // 0.125 s between repaints gives the 8 Hz.
            line.NextGarble = now + 0.125f;

            string source = line.Format != null
                ? line.Format.Replace("{0}", line.Shown.ToString())
                : line.Value;
            // Text longer than the 96-character buffer is cut short while garbled.
            int n = Mathf.Min(source.Length, GarbleBuffer.Length);
            for (int i = 0; i < n; i++)
            {
                char c = source[i];
                GarbleBuffer[i] = c != ' ' && UnityEngine.Random.value < strength * 0.55f
                    ? Noise[UnityEngine.Random.Range(0, Noise.Length)] : c;
            }
            // Draws straight from the buffer, so no string is built per repaint.
            line.Text.SetCharArray(GarbleBuffer, 0, n);
            line.Garbled = true;
        }

        private static void Clean(Line line)
        {
            line.Garbled = false;
            // Redraws the same way the writer did, so the cached Format and Shown stay valid.
            if (line.Format != null) line.Text.SetText(line.Format, line.Shown);
            else line.Text.text = line.Value;
        }

        private static readonly char[] GarbleBuffer = new char[96];

        /// <summary>
        /// A line's state. A non-null Format means the text was drawn as Format with Shown; a null
        /// Format means Value is the plain text. int.MinValue in Shown means no number yet, and NaN
        /// in Y means no position yet.
        /// </summary>
        private sealed class Line
        {
            internal RectTransform Rect;
            internal CanvasGroup Group;
            internal TextMeshProUGUI Text;
            internal Color Color;
            internal string Format;
            internal bool On;
            internal bool Garbled;
            internal float Changed;
            internal float Alpha;
            internal float NextGarble;
            internal string Value = "";
            internal int Shown = int.MinValue;
            internal float Y = float.NaN;
        }

        // Label formats, indexed by kind (0 distance, 1 inside, 2 outside), remembered
        // instead of built again on every call.
        private static class Formats
        {
            private static readonly Dictionary<string, string[]> Made = new Dictionary<string, string[]>();

            internal static string Get(string label, int kind)
            {
                // One cached set per distinct label; the dictionary is never emptied.
                if (!Made.TryGetValue(label, out var formats))
                {
                    // A label's own braces would be read as format holes.
                    string safe = label.Replace("{", "(").Replace("}", ")");
                    Made[label] = formats = new[]
                    {
                        safe + "  ·  {0} m",
                        safe + "  ·  INSIDE",
                        safe + "  ·  OUTSIDE",
                    };
                }
                // kind must be 0, 1 or 2.
                return formats[kind];
            }
        }

        // --------------------------------------------------------------
        // Danger telegraph
        // --------------------------------------------------------------

        internal static bool DangerOn => _monster != null && !_monster.isEnemyDead;

        // Called every frame the monster is alive and close.
        internal static void Danger(EnemyAI monster, float range, int level)
        {
            if (_testUntil > Time.unscaledTime && !_testing) return;  // a look owns the surface
            if (monster == null || monster.isEnemyDead)
            {
                if (_monster != null || _dangerShown >= 0) SetDanger("");
                _monster = null;
                _dangerShown = -1;
                return;
            }

            // The alert plays only when danger starts from none, not when it moves to another
            // monster.
            if (_monster == null) DradeBex.Sfx.Play(DradeBex.Cue.Alert, 0.5f);
            _monster = monster;
            // At least 1, so the heartbeat's distance / _range never divides by zero.
            _range = Mathf.Max(1f, range);
            _dangerLevel = level;
            // Builds the canvas so that DangerTick has a line to write.
            Get(HudLine.Danger);  // build once
        }

        private static float _lastDistance = -1f;
        /// <summary>
        /// -1 matches no reading, so the first tick always redraws.
        /// </summary>
        private static int _dangerWay = -1, _dangerShown = -1;

        // The line's text for each direction reading, built once.
        private static readonly string[] DangerFormats =
        {
            "DANGER  ·  {0} m",
            "DANGER  ·  {0} m  ·  AHEAD",
            "DANGER  ·  {0} m  ·  RIGHT",
            "DANGER  ·  {0} m  ·  LEFT",
            "DANGER  ·  {0} m  ·  BEHIND YOU",
        };

        private static void BuildDangerParts()
        {
            _arrow = Ui.Empty(_canvas.transform, "Danger Arrow");
            _arrow.anchorMin = _arrow.anchorMax = new Vector2(0.5f, 0.5f);
            _arrow.sizeDelta = new Vector2(30f, 30f);
            _arrowGroup = _arrow.gameObject.AddComponent<CanvasGroup>();
            Chevron(_arrow, 3f, 18f, Ui.Warn);
            _arrowGroup.alpha = 0f;

            _brackets = Ui.Empty(_canvas.transform, "Danger Brackets");
            _brackets.anchorMin = _brackets.anchorMax = new Vector2(0.5f, 0.5f);
            _brackets.sizeDelta = new Vector2(120f, 120f);
            _bracketGroup = _brackets.gameObject.AddComponent<CanvasGroup>();
            Corners(_brackets, 18f, 3f, Ui.Warn, null);
            _bracketGroup.alpha = 0f;
        }

        // Two bars meeting in a point.
        internal static void Chevron(RectTransform parent, float thickness, float length, Color color)
        {
            // i takes the values -1 and 1. Each bar hangs from its top end, sits 0.35 of its
            // length above centre and is turned ±45°, so the two meet in an upward point. With a
            // length of 18 that is 6.3 units up.
            for (int i = -1; i <= 1; i += 2)
            {
                var bar = Ui.Panel(parent, "Bar", color).rectTransform;
                bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 0.5f);
                bar.pivot = new Vector2(0.5f, 1f);
                bar.sizeDelta = new Vector2(thickness, length);
                bar.anchoredPosition = new Vector2(0f, length * 0.35f);
                bar.localRotation = Quaternion.Euler(0f, 0f, i * 45f);
            }
        }

        // Four-corner frame, two bars per corner. `into`, when given, collects the panels.
        internal static void Corners(RectTransform parent, float arm, float thickness,
            Color color, List<Image> into)
        {
            for (int i = 0; i < 4; i++)
            {
                // i % 2 and i / 2 give the anchors (0,0), (1,0), (0,1) and (1,1). Each corner gets
                // one horizontal and one vertical bar pivoting on its anchor.
                var anchor = new Vector2(i % 2, i / 2);
                for (int bar = 0; bar < 2; bar++)
                {
                    var corner = Ui.Panel(parent, "Corner", color);
                    var cr = corner.rectTransform;
                    cr.anchorMin = cr.anchorMax = cr.pivot = anchor;
                    cr.anchoredPosition = Vector2.zero;
                    cr.sizeDelta = bar == 0
                        ? new Vector2(arm, thickness)
                        : new Vector2(thickness, arm);
                    into?.Add(corner);
                }
            }
        }

        private static void DangerTick()
        {
            var local = Client.Local;
            if (_monster == null || _monster.isEnemyDead || local == null || local.isPlayerDead)
            {
                if (_monster != null)
                {
                    _monster = null;
                    // Skipped while Test is setting up a look, so the look's text stays.
                    if (!_testing) SetDanger("");
                }
                _beatAlpha = 1f;
                if (_danger != null) _danger.transform.localScale = Vector3.one;
                Fade(_arrowGroup, 0f);
                Fade(_bracketGroup, 0f);
                return;
            }

            // Falls back to the body when there is no gameplay camera.
            var camera = local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform;
            float distance = Vector3.Distance(_monster.transform.position, local.transform.position);
            float bearing = FlatAngle(camera, _monster.transform.position);  // + is to the right

            // The direction word only shows at the full danger level.
            int way = _dangerLevel >= 3
                ? (Mathf.Abs(bearing) < 35f ? 1 : Mathf.Abs(bearing) > 145f ? 4
                    : bearing > 0f ? 2 : 3)
                : 0;
            int shown = Mathf.RoundToInt(distance);
            var line = Get(HudLine.Danger);
            // Redraws only when the rounded metres or the direction change.
            if (!line.On || shown != _dangerShown || way != _dangerWay)
            {
                // Only a direction change pulses; the metres counting down do not.
                bool fresh = !line.On || way != _dangerWay;  // rule, not a number
                _dangerShown = shown;
                _dangerWay = way;
                line.Format = DangerFormats[way];
                line.Value = line.Format;
                line.Shown = shown;
                line.Text.SetText(line.Format, shown);
                Turn(line, HudLine.Danger, true, Ui.Warn, fresh);
            }

            // Heartbeat: the nearer the monster, the faster the beat.
            float period = Mathf.Lerp(0.9f, 0.3f, 1f - Mathf.Clamp01(distance / _range));
            _beat += Time.unscaledDeltaTime / period;
            // Keeps the phase within one beat however long a frame was.
            if (_beat > 1f) _beat -= Mathf.Floor(_beat);

            // Rise over the first 0.15 of the beat, then ease away over the rest.
            float rise = _beat < 0.15f ? _beat / 0.15f : 1f - Fx.OutCubic((_beat - 0.15f) / 0.85f);
            // The danger line's alpha beats between 0.75 and 1, and holds at 1 with effects off.
            _beatAlpha = Fx.Mode == FxMode.Off ? 1f : 0.75f + 0.25f * rise;
            // Under full effects, the line and the telegraph also swell by up to 6%.
            float breath = Fx.Full ? 1f + 0.06f * rise : 1f;
            line.Text.transform.localScale = new Vector3(breath, breath, 1f);

            _lastDistance = distance;

            // A chevron at the monster's bearing at the full level, a corner frame below it.
            if (_dangerLevel >= 3)
            {
                var size = ((RectTransform)_canvas.transform).rect.size;
                float radians = bearing * Mathf.Deg2Rad;

                // Project onto an ellipse around the screen centre, kept clear of the bottom.
                float rx = Mathf.Sin(radians) * 0.32f * size.x;
                float ry = Mathf.Cos(radians) * 0.28f * size.y;
                // Behind the player the chevron sinks down the screen, so it is floored 190 above
                // the bottom edge. At a height of 1080 the ellipse point (-302) is above the floor
                // (-350). At 600 the floor (-110) wins over -168.
                ry = Mathf.Max(ry, -size.y * 0.5f + 190f);

                _arrow.anchoredPosition = new Vector2(rx, ry);
                // The chevron points up at bearing 0. UI rotation is counter-clockwise, so the
                // bearing is negated to turn it clockwise for a bearing to the right.
                _arrow.localRotation = Quaternion.Euler(0f, 0f, -bearing);
                _arrow.localScale = new Vector3(breath, breath, 1f);
                // Shown only as far as the tablet is lifted.
                Fade(_arrowGroup, _beatAlpha * Tablet.Lift);
                Fade(_bracketGroup, 0f);
            }
            else
            {
                _brackets.localScale = new Vector3(breath, breath, 1f);
                Fade(_bracketGroup, _beatAlpha * 0.9f * Tablet.Lift);
                Fade(_arrowGroup, 0f);
            }
        }

        // Yaw of `point` off the view, in [-180, 180], + to the right.
        internal static float FlatAngle(Transform view, Vector3 point)
        {
            Vector3 to = point - view.position;
            // Heights are dropped so that only yaw counts.
            to.y = 0f;
            Vector3 forward = view.forward;
            forward.y = 0f;
            // Returns 0 when the point is on top of the view, or the view looks straight up or
            // down, because the angle has no meaning there.
            if (to.sqrMagnitude < 0.0001f || forward.sqrMagnitude < 0.0001f) return 0f;
            return Vector3.SignedAngle(forward, to, Vector3.up);
        }

        private static void Fade(CanvasGroup group, float alpha)
        {
            if (group == null) return;
            // Ease towards zero on the way out, snap to any other value.
            group.alpha = alpha <= 0f
                ? Mathf.MoveTowards(group.alpha, 0f, Time.unscaledDeltaTime * 8f)
                : alpha;
        }

        // --------------------------------------------------------------
        // Door telegraph
        // --------------------------------------------------------------

        // Distance to the exit, whether that distance is a walked route, the corner the
        // chevron points at, the height difference and a tag for the line's wording.
        private static float _exitTarget, _exitRise;
        private static Vector3 _exitCorner;
        private static bool _exitWalked;
        private static bool _exitOn;
        private static int _exitTag;
        private static RectTransform _exitArrow;

        internal static void Exit(bool on, float meters = 0f, bool walked = true,
            Vector3 corner = default, float rise = 0f, int tag = 0)
        {
            if (_testUntil > Time.unscaledTime && !_testing) return;  // a look owns the surface
            if (!on)
            {
                if (_exitOn) Put(HudLine.Exit, "", null);
                _exitOn = false;
                // -1 marks no door, so the next Exit starts its count from its own distance.
                _exitShownMeters = -1f;
                return;
            }

            if (!_exitOn) _exitShownMeters = meters;  // a new door starts its count there
            _exitOn = true;
            _exitTarget = meters;
            _exitWalked = walked;
            _exitCorner = corner;
            _exitRise = rise;
            // Clamped so that ExitTick's index stays below 72.
            _exitTag = Mathf.Clamp(tag, 0, 2);
            Get(HudLine.Exit);  // build once
        }

        private static float _exitShownMeters = -1f;

        /// <summary>
        /// There are 72 slots: 3 tags × 2 distance kinds × 4 directions × 3 climbs. That is every
        /// index ExitTick can build.
        /// </summary>
        private static readonly string[] ExitFormats = new string[72];
        private static int _exitFormat = -1;
        private static int _exitWhole = -1;

        // The exit line's chevron, on the exit row.
        private static void BuildExitArrow()
        {
            _exitArrow = Ui.Empty(Lines[(int)HudLine.Exit].Rect, "Arrow");
            _exitArrow.anchorMin = _exitArrow.anchorMax = new Vector2(0.5f, 0.5f);
            _exitArrow.sizeDelta = new Vector2(20f, 20f);
            Chevron(_exitArrow, 3f, 14f, Ui.Main);
            _exitArrow.gameObject.SetActive(false);
        }

        // tag x walked x way x rise. Built once per index.
        private static string ExitFormat(int index)
        {
            // Decodes the index ExitTick packs: 24 per tag, 12 for an estimated distance, 3 per
            // direction, then the climb. For example, 43 is tag 1, estimated, LEFT and up, which
            // gives "EXIT ~{0} m · LEFT", the up glyph, then "CLEAR".
            if (ExitFormats[index] != null) return ExitFormats[index];
            int tier = index / 24;
            bool walked = index % 24 / 12 == 0;
            int way = index / 3 % 4;
            int rise = index % 3;
            var ways = new[] { "AHEAD", "RIGHT", "LEFT", "BEHIND" };
            string vertical = rise == 2 ? "  ·  " + UiKit.Glyph('▼') + " DOWN" : rise == 1 ? "  ·  " + UiKit.Glyph('▲') + " UP" : "";
            string state = tier == 2 ? "  ·  CONTACT" : tier == 1 ? "  ·  CLEAR" : "";
            return ExitFormats[index] = "EXIT " + (walked ? "" : "~")
                + "{0} m  ·  " + ways[way] + vertical + state;
        }

        private static void ExitTick()
        {
            var local = Client.Local;
            bool show = _exitOn && local != null && _exitArrow != null;
            if (!show)
            {
                if (_exitArrow != null && _exitArrow.gameObject.activeSelf)
                    _exitArrow.gameObject.SetActive(false);
                return;
            }

            // Ease the count, so a warping waypoint does not jump.
            _exitShownMeters = Mathf.Lerp(_exitShownMeters, _exitTarget,
                Mathf.Min(1f, 6f * Time.unscaledDeltaTime));

            var camera = local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform;
            float bearing = FlatAngle(camera, _exitCorner);

            // Ahead, to a side, or behind: the same cuts the danger chevron uses.
            int way = Mathf.Abs(bearing) < 35f ? 0 : Mathf.Abs(bearing) > 145f ? 3 : bearing > 0f ? 1 : 2;

            // A height difference beyond 3 m either way adds UP (1) or DOWN (2).
            int climb = _exitRise > 3f ? 1 : _exitRise < -3f ? 2 : 0;

            int index = 24 * _exitTag + (_exitWalked ? 0 : 12) + way * 3 + climb;
            int whole = Mathf.RoundToInt(_exitShownMeters);
            var line = Lines[(int)HudLine.Exit];
            if (!line.On || index != _exitFormat || whole != _exitWhole)
            {
                // Only a change of wording pulses; the count easing down does not.
                bool fresh = !line.On || index != _exitFormat;  // rule, not a number
                _exitFormat = index;
                _exitWhole = whole;
                line.Format = ExitFormat(index);
                line.Value = line.Format;
                line.Shown = whole;
                line.Text.SetText(line.Format, whole);
                Turn(line, HudLine.Exit, true, Ui.Main, fresh);
            }

            // The chevron sits at the row's left end, tracking the text's width.
            if (!_exitArrow.gameObject.activeSelf) _exitArrow.gameObject.SetActive(true);
            // With no text laid out the bounds are empty, so -150 is used instead. The chevron
            // sits 18 units left of the text's left edge.
            float left = _exit.textBounds.size.x > 0f ? _exit.textBounds.min.x : -150f;
            _exitArrow.anchoredPosition = new Vector2(left - 18f, 0f);
            // Negated for the same reason as the danger chevron.
            _exitArrow.localRotation = Quaternion.Euler(0f, 0f, -bearing);
        }

        // Test look: runs one moment on demand.
        internal static string Test(string name)
        {
            float now = Time.unscaledTime;
            switch (name)
            {
                // These looks belong to other HUD parts and return without holding the lines.
                case "lane":
                case "status":
                case "feed":
                    return HudLane.Test(name);
                case "reticle":
                case "strip":
                    return Reticle.Test(name);
                case "markers":
                    return Markers.Test();
                case "badges":
                    return ReadyCheck.Test();
                case "promotion":
                case "flare":
                    return Ceremony.Test(name);
            }

            // Every other look holds the lines for a few seconds.
            _testUntil = now + 3f;
            _testing = true;
            // The finally clears _testing, so only calls made inside this switch pass the guards
            // that hold the lines.
            try
            {
                switch (name)
                {
                    case "lines":
                        Put(HudLine.Danger, "DANGER  ·  9 m", Ui.Warn);
                        Put(HudLine.Ghost, "GHOST  ·  SOMETHING IS NEAR MORGAN", Ui.Main);
                        Put(HudLine.Vent, "VENT  ·  12 m  ·  SOON", Ui.Main);
                        Put(HudLine.Exit, "EXIT 81 m  ·  LEFT", Ui.Main);
                        return "four lines set: the top three show, danger first";

                    case "hidden":
                        Put(HudLine.Exit, "EXIT 64 m  ·  AHEAD", Ui.Main);
                        if (HUDManager.Instance != null) HUDManager.Instance.HideHUD(true);
                        _unhideAt = now + 1.5f;
                        return "the HUD is hidden for 1.5 s: the lines hide with it";

                    case "ping":
                    {
                        // The exit line is dimmed first, then the compass ping lifts the dim.
                        Put(HudLine.Exit, "EXIT 64 m  ·  AHEAD", Ui.Main);
                        // Backdates the last change by 10 s, past DimAfter, so the line starts
                        // dimmed.
                        Lines[(int)HudLine.Exit].Changed = now - 10f;
                        // -99 counts as never pinged.
                        _pingedAt = -99f;

                        var hud = HUDManager.Instance;
                        if (hud != null) hud.PingHUDElement(hud.Compass, 1f, 0.8f, 0.12f);

                        // This is true only if the Pinged postfix stamped _pingedAt during the
                        // call above.
                        return $"the exit line was dimmed, then the compass pinged: "
                            + $"pinged {now - _pingedAt < 0.5f}";
                    }

                    case "arrow":
                    case "heartbeat":
                    case "brackets":
                    {
                        var monster = NearestMonster();
                        if (monster == null) return "no monster to point at";

                        // The look sets the danger state directly and DangerTick animates it.
                        // Gameplay calls to Danger are held off until TestTick clears it.
                        _testMonster = monster;
                        _monster = monster;
                        _range = 26f;
                        // The brackets show below the full level, the chevron at it.
                        _dangerLevel = name == "brackets" ? 1 : 3;

                        Get(HudLine.Danger);
                        return $"danger on the {monster.enemyType?.enemyName}, level {_dangerLevel}";
                    }

                    case "chevron":
                    {
                        var local = Client.Local;
                        if (local == null) return "no player";

                        var corner = local.transform.position
                            + local.transform.right * 6f + local.transform.forward * 3f;
                        // Makes Exit treat this as a new door, so the count starts at 42.
                        _exitOn = false;
                        // A rise of 4 is over the 3 m cut, so the line reads UP. The corner 6 m
                        // right and 3 m ahead lies about 63° right, so it reads RIGHT.
                        Exit(true, 42f, true, corner, 4f, 0);
                        return "Pathfinder: 42 m, the next corner to the right and up";
                    }

                    default:
                        return "no HUD look '" + name + "'";
                }
            }
            finally { _testing = false; }
        }

        // The nearest live monster, or null with none spawned.
        private static EnemyAI NearestMonster()
        {
            var local = Client.Local;
            if (local == null || RoundManager.Instance == null) return null;

            EnemyAI best = null;
            float bestDistance = float.MaxValue;
            foreach (var monster in RoundManager.Instance.SpawnedEnemies)
            {
                if (monster == null || monster.isEnemyDead) continue;
                float distance = Vector3.Distance(monster.transform.position, local.transform.position);
                if (distance < bestDistance) { bestDistance = distance; best = monster; }
            }
            return best;
        }

        // Ends a look: brings the HUD back and clears what the look put up.
        private static void TestTick()
        {
            float now = Time.unscaledTime;
            if (_unhideAt > 0f && now >= _unhideAt)
            {
                _unhideAt = -1f;
                if (HUDManager.Instance != null) HUDManager.Instance.HideHUD(false);
            }

            if (_testUntil > 0f && now >= _testUntil)
            {
                _testUntil = 0f;
                // Clears the monster only if the look's monster still holds the telegraph.
                if (_testMonster != null && _monster == _testMonster) _monster = null;
                _testMonster = null;
                // Put skips the test guard, so these clear even though _testing is false.
                foreach (var kind in new[] { HudLine.Danger, HudLine.Ghost, HudLine.Vent, HudLine.Exit })
                    Put(kind, "", null);
                _exitOn = false;
            }
        }

        internal static readonly string[] TestMoments = new[]
        {
            "lines", "hidden", "ping", "lane", "status", "feed", "reticle",
            "strip", "markers", "heartbeat", "arrow", "brackets", "chevron",
            "badges", "promotion", "flare",
        };

        private static float _unhideAt = -1f;

    }
}
