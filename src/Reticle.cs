/*
 * Draws what sits around the crosshair on a HUD canvas of its own: the label over it, the hold bar
 * under it with the read-out of seconds beside the bar, and the strip of skill chips lower down.
 * Callers push what they want each frame (Hold, Wait, Legacy) or once (Countdown, SetChip, Fired);
 * a pushed label that is not pushed again lingers a moment and goes. Tick lays all of it out and
 * fades it once a frame. Chips are kept as plain data, so Retheme can drop the canvas and the next
 * Tick builds it again in the terminal's new colour with every chip still on it.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex
{
    // The crosshair's words: the label over it, the hold bar and its seconds under it, and the
    // strip of skill chips, one for each skill the player can use, each showing its wait.
    internal static class Reticle
    {
        private const float LabelY = 44f;          // the label's middle, above the screen's middle
        private const float BarY = -26f;
        private const float BarWidth = 160f;
        private const float BarHeight = 5f;
        private const float StripY = -64f;
        private const float ChipSize = 26f;
        private const float ChipGap = 6f;
        /// <summary>
        /// A label pushed each frame goes this long after its last push, so one missed frame
        /// doesn't blink it.
        /// </summary>
        private const float Linger = 0.15f;
        private const float FlashSeconds = 0.35f;
        private const float TestSeconds = 4f;

        // Chips that stand for no skill are named here; a skill's chip is named by its node.
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "mayday", "MAYDAY" },
            { "stowaway", "STOWAWAY" },
            { "lucky_step", "LUCKY STEP" },
        };

        // What each kind of skill needs to be looked at, by the slot it sits in.
        private static readonly Dictionary<Slot, string> Aims = new Dictionary<Slot, string>
        {
            { Slot.Teammate, "A TEAMMATE" },
            { Slot.Body, "A BODY" },
            { Slot.Trap, "A TRAP" },
            { Slot.Door, "A DOOR" },
            { Slot.Radar, "THE SHIP'S MONITOR" },
            { Slot.Button, "THE SHIP'S BUTTON" },
            { Slot.ItemUp, "AN ITEM IN HAND" },
            { Slot.Item, "AN ITEM" },
            { Slot.Dead, "A MONSTER NEAR WHO YOU WATCH" },
        };

        /// <summary>
        /// One chip: its data, and the parts drawn for it, which are null until the canvas is
        /// built. ReadyAt is on Time.time, as the skills keep it. Left -1 means no charges.
        /// </summary>
        private sealed class Chip
        {
            internal string Id;
            internal string Letter;
            internal float ReadyAt;
            internal float Wait;
            internal int Left = -1;
            internal int Max;
            internal bool Test;
            internal RectTransform Rect;
            internal Image Fill;
            internal Image Frame;
            internal TextMeshProUGUI Text;
            internal TextMeshProUGUI Count;
        }

        private static readonly List<Chip> Chips = new List<Chip>();

        private static Canvas _canvas;
        private static CanvasGroup _group;
        private static TextMeshProUGUI _label;
        private static RectTransform _barBack;
        private static RectTransform _barFill;
        private static TextMeshProUGUI _seconds;
        private static RectTransform _strip;

        private static string _armed;

        // A hold or a wait, pushed each frame while the skill key is held.
        private static object _thing;
        private static string _holdLabel;
        private static float _progress;
        private static float _waitLeft = -1f;
        private static float _holdUntil = -1f;

        // A plain label, pushed each frame by hints and older callers.
        private static string _legacy;
        private static float _legacyUntil = -1f;

        // A timed label: what is running and when it ends, on unscaled time.
        private static string _countLabel;
        private static float _countStart, _countEnd = -1f;

        private static float _firedAt = -99f;
        private static float _testUntil = -1f;

        /// <summary>
        /// True while a hold, a wait or a countdown is on the label, which hints then leave alone.
        /// A plain Legacy label doesn't count, so a hint never hides itself.
        /// </summary>
        internal static bool Showing
        {
            get
            {
                float now = Time.unscaledTime;
                return now < _holdUntil || now < _countEnd;
            }
        }

        // ---- what callers push ----

        internal static void Legacy(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            _legacy = text;
            _legacyUntil = Time.unscaledTime + Linger;
        }

        // The skill whose chip is lit while it is held or locked on; null lights none.
        internal static void Arm(string id)
        {
            _armed = id;
        }

        // The skill key held on a thing: the label and the bar filled to progress (0 to 1).
        internal static void Hold(object thing, string label, float progress)
        {
            // A new thing starts the bar from where this push puts it, not from the old one's.
            _thing = thing;
            _holdLabel = label;
            _progress = Mathf.Clamp01(progress);
            _waitLeft = -1f;
            _holdUntil = Time.unscaledTime + Linger;
        }

        // The skill key held on a thing whose skill is still waiting: the label and the seconds
        // left, with an empty bar.
        internal static void Wait(object thing, string label, float secondsLeft)
        {
            _thing = thing;
            _holdLabel = label;
            _progress = 0f;
            _waitLeft = Mathf.Max(0f, secondsLeft);
            _holdUntil = Time.unscaledTime + Linger;
        }

        // The hold went through: the bar flashes full and the label goes.
        internal static void Fired()
        {
            _firedAt = Time.unscaledTime;
            _progress = 1f;
            _holdUntil = -1f;
            _thing = null;
        }

        // Something that runs for a while: the label with the seconds left and a bar that empties.
        internal static void Countdown(string label, float seconds)
        {
            if (string.IsNullOrEmpty(label) || seconds <= 0f) return;
            _countLabel = label;
            _countStart = Time.unscaledTime;
            _countEnd = _countStart + seconds;
        }

        // Puts a chip on the strip, or updates the one with this id in place.
        internal static void SetChip(string id, string letter, float readyAt = 0, float wait = 0, int left = -1, int max = 0)
        {
            if (string.IsNullOrEmpty(id)) return;
            Chip chip = Find(id);
            if (chip == null)
            {
                chip = new Chip { Id = id };
                Chips.Add(chip);
                if (_canvas != null) BuildChip(chip);
            }
            chip.Letter = string.IsNullOrEmpty(letter) ? "?" : letter;
            chip.ReadyAt = readyAt;
            chip.Wait = wait;
            chip.Left = left;
            chip.Max = max;
        }

        internal static void RemoveChip(string id)
        {
            Chip chip = Find(id);
            if (chip == null) return;
            Chips.Remove(chip);
            if (chip.Rect != null) UnityEngine.Object.Destroy(chip.Rect.gameObject);
        }

        // The name of a chip that stands for no skill, or null for a skill's chip.
        internal static string ChipName(string id)
        {
            return id != null && Names.TryGetValue(id, out string name) ? name : null;
        }

        // What the skill with this id needs to be looked at, or null when it needs nothing.
        internal static string ChipAim(string id)
        {
            Ability ability = Abilities.Get(id);
            return ability != null && Aims.TryGetValue(ability.Slot, out string aim) ? aim : null;
        }

        private static Chip Find(string id)
        {
            foreach (Chip chip in Chips)
                if (chip.Id == id) return chip;
            return null;
        }

        // ---- the theme ----

        // The canvas goes; the chips stay as data and the next Tick builds everything again in the
        // terminal's new colour.
        internal static void Retheme()
        {
            if (_canvas != null) UnityEngine.Object.Destroy(_canvas.gameObject);
            _canvas = null;
            foreach (Chip chip in Chips)
            {
                chip.Rect = null;
                chip.Fill = chip.Frame = null;
                chip.Text = chip.Count = null;
            }
        }

        // ---- build ----

        private static void Build()
        {
            _canvas = Hud.NewCanvas("BrariDex Reticle", 72);
            _group = _canvas.gameObject.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = _group.interactable = false;
            RectTransform root = (RectTransform)_canvas.transform;

            _label = Hud.HudText(root, 20f, Ui.Main, TextAlignmentOptions.Center);
            Middle(_label.rectTransform, new Vector2(0f, LabelY), new Vector2(900f, 28f));
            _label.overflowMode = TextOverflowModes.Overflow;
            _label.characterSpacing = 2f;

            _barBack = Ui.Panel(root, "Hold Bar", new Color(0f, 0f, 0f, 0.55f)).rectTransform;
            Middle(_barBack, new Vector2(0f, BarY), new Vector2(BarWidth, BarHeight));
            _barFill = Ui.Panel(_barBack, "Fill", Ui.Main).rectTransform;
            // Grows from the bar's left edge.
            _barFill.anchorMin = new Vector2(0f, 0f);
            _barFill.anchorMax = new Vector2(0f, 1f);
            _barFill.pivot = new Vector2(0f, 0.5f);
            _barFill.anchoredPosition = Vector2.zero;
            _barFill.sizeDelta = new Vector2(0f, 0f);

            _seconds = Hud.HudText(root, 14f, Ui.Main, TextAlignmentOptions.MidlineLeft);
            Middle(_seconds.rectTransform, new Vector2(BarWidth / 2f + 40f, BarY), new Vector2(64f, 18f));

            _strip = Ui.Empty(root, "Chips");
            Middle(_strip, new Vector2(0f, StripY), new Vector2(0f, ChipSize));

            foreach (Chip chip in Chips) BuildChip(chip);
        }

        private static void BuildChip(Chip chip)
        {
            chip.Rect = Ui.Empty(_strip, "Chip " + chip.Id);
            Middle(chip.Rect, Vector2.zero, new Vector2(ChipSize, ChipSize));
            Ui.Stretch(Ui.Panel(chip.Rect, "Back", new Color(0f, 0f, 0f, 0.55f)).rectTransform);

            // The wait fills the chip from the bottom as it runs down.
            chip.Fill = Ui.Panel(chip.Rect, "Fill", Ui.Faint);
            RectTransform fill = chip.Fill.rectTransform;
            fill.anchorMin = new Vector2(0f, 0f);
            fill.anchorMax = new Vector2(1f, 0f);
            fill.pivot = new Vector2(0.5f, 0f);
            fill.anchoredPosition = Vector2.zero;
            fill.sizeDelta = new Vector2(0f, ChipSize);

            chip.Frame = Ui.Frame(chip.Rect, Ui.Main);
            chip.Text = Hud.HudText(chip.Rect, 15f, Ui.Main, TextAlignmentOptions.Center);
            Ui.Stretch(chip.Text.rectTransform);
            chip.Count = Hud.HudText(chip.Rect, 10f, Ui.Main, TextAlignmentOptions.BottomRight);
            Ui.Stretch(chip.Count.rectTransform);
        }

        // Centres a rect on the screen's middle, offset by at.
        private static void Middle(RectTransform rect, Vector2 at, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = at;
            rect.sizeDelta = size;
        }

        // ---- tick ----

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (_testUntil > 0f && now >= _testUntil)
            {
                _testUntil = -1f;
                Chips.FindAll(chip => chip.Test).ForEach(chip => RemoveChip(chip.Id));
            }
            bool hold = now < _holdUntil;
            bool legacy = now < _legacyUntil;
            bool count = now < _countEnd;
            bool flash = now - _firedAt < FlashSeconds;
            if (_canvas == null)
            {
                // Nothing is built until there is something to show.
                if (!hold && !legacy && !count && !flash && Chips.Count == 0) return;
                Build();
            }

            var local = Client.Local;
            bool show = local != null && Hud.HudShown && !Hud.Busy;
            if (_canvas.enabled != show) _canvas.enabled = show;
            if (!show) return;

            // The label: a hold or a wait first, then a plain label, then a countdown.
            string text = "";
            Color color = Ui.Main;
            float bar = -1f;
            string seconds = "";
            if (hold)
            {
                text = _holdLabel ?? "";
                if (_waitLeft >= 0f)
                {
                    // A waiting skill shows its seconds, rounded up, and no bar.
                    color = Ui.Dim;
                    seconds = Mathf.CeilToInt(_waitLeft) + " s";
                }
                else bar = _progress;
            }
            else if (flash)
            {
                // The bar stays full for the flash and fades with it.
                bar = 1f;
            }
            else if (legacy) text = _legacy;
            if (count && !hold && !legacy)
            {
                float left = _countEnd - now;
                text = _countLabel;
                bar = Mathf.Clamp01(left / Mathf.Max(0.01f, _countEnd - _countStart));
                seconds = left.ToString("0.0") + " s";
            }

            if (_label.text != text) _label.text = text;
            _label.color = color;
            _seconds.text = seconds;
            _seconds.color = color;

            bool barOn = bar >= 0f;
            if (_barBack.gameObject.activeSelf != barOn) _barBack.gameObject.SetActive(barOn);
            if (barOn)
            {
                _barFill.sizeDelta = new Vector2(BarWidth * bar, 0f);
                // A fired hold flashes towards white and back to the theme colour.
                float t = flash ? (now - _firedAt) / FlashSeconds : 1f;
                _barFill.GetComponent<Image>().color = Color.Lerp(Color.white, Ui.Main, t);
            }

            Strip();
        }

        // Lays the chips out in a centred row and shows each one's wait, charges and light.
        private static void Strip()
        {
            float time = Time.time;
            float width = Chips.Count * ChipSize + Mathf.Max(0, Chips.Count - 1) * ChipGap;
            for (int i = 0; i < Chips.Count; i++)
            {
                Chip chip = Chips[i];
                if (chip.Rect == null) BuildChip(chip);
                chip.Rect.anchoredPosition = new Vector2(-width / 2f + ChipSize / 2f + i * (ChipSize + ChipGap), 0f);

                float left = chip.ReadyAt - time;
                // The fill is the part of the wait already done: a 20 s wait with 5 s left is 75%.
                float done = left <= 0f || chip.Wait <= 0f ? 1f : 1f - Mathf.Clamp01(left / chip.Wait);
                bool ready = left <= 0f && chip.Left != 0;
                chip.Fill.rectTransform.sizeDelta = new Vector2(0f, ChipSize * done);
                chip.Fill.color = ready ? Ui.Accent(0.35f) : Ui.Faint;

                bool armed = chip.Id == _armed;
                chip.Frame.color = armed ? Color.white : ready ? Ui.Main : Ui.Off;
                chip.Text.text = chip.Letter;
                chip.Text.color = ready ? Ui.Main : Ui.Off;
                // Charges read as left of max; a waiting skill's last seconds show instead.
                chip.Count.text = !ready && left > 0f && left < 10f ? Mathf.CeilToInt(left).ToString()
                    : chip.Left >= 0 && chip.Max > 0 ? chip.Left + "/" + chip.Max : "";
                chip.Count.color = ready ? Ui.Main : Ui.Off;
            }
        }

        // ---- test looks ----

        internal static string Test(string name)
        {
            float now = Time.unscaledTime;
            switch (name)
            {
                case "reticle":
                    // A hold two thirds done, held for the look's time, with a countdown under it.
                    _holdLabel = "HEAL MORGAN";
                    _progress = 0.66f;
                    _waitLeft = -1f;
                    _holdUntil = now + TestSeconds;
                    Countdown("OVERWATCH  ·  MORGAN", TestSeconds * 2f);
                    return "a hold two thirds full on HEAL MORGAN, then an OVERWATCH countdown";
                case "strip":
                    SetChip("test_ready", "M");
                    SetChip("test_wait", "R", Time.time + 15f, 20f);
                    SetChip("test_charges", "G", 0f, 5f, 2, 3);
                    SetChip("test_empty", "D", 0f, 0f, 0, 1);
                    foreach (Chip chip in Chips)
                        if (chip.Id.StartsWith("test_")) chip.Test = true;
                    Arm("test_ready");
                    _testUntil = now + TestSeconds;
                    return "four chips: ready and lit, waiting 15 s, 2 of 3 charges, no charges left";
                default:
                    return "no reticle look '" + name + "'";
            }
        }
    }
}
