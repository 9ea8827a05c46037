using System;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrariDex
{
    // The terminal's own palette comes from reading the live screen text, so
    // the UI always matches the terminal's current colour.
    internal static class Ui
    {
        // The terminal's own look: the same pixel font and colours, because
        // this UI stands in for the real terminal while you're at it.
        internal static Color Main = new Color(0.05f, 0.95f, 0.15f);
        internal static readonly Color Back = new Color(0.012f, 0.016f, 0.012f, 1f);
        internal static readonly Color Warn = new Color(1.0f, 0.5f, 0.2f);
        internal static readonly Color Alarm = new Color(1.0f, 0.22f, 0.18f);
        internal static Color Dim, Faint, Off;
        internal static TMP_FontAsset Font;

        // What you draw when the game didn't ask: monochrome, flat, clean.
        internal static readonly Color Ink = new Color(0.93f, 0.94f, 0.96f, 1f);
        internal static readonly Color InkSoft = new Color(0.60f, 0.63f, 0.68f, 1f);
        internal static readonly Color InkFaint = new Color(0.36f, 0.38f, 0.42f, 1f);
        internal static TMP_FontAsset Sans;
        internal static Color Window, Surface, SurfaceHover, SurfaceHigh, Line, Track;

        static Texture2D _scanlines;
        static Sprite _frame;

        internal static void Prepare()
        {
            // Use the terminal's pixel font when it is loaded, else TMP's default.
            if (Font == null)
            {
                foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    if (f.name == "3270-Regular SDF") { Font = f; break; }
            }
            if (Font == null) Font = TMP_Settings.defaultFontAsset;

            Color palette = Main;
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            TMP_Text screen = terminal != null && terminal.screenText != null ? terminal.screenText.textComponent : null;
            // Alpha is forced to 1 so a translucent screen text can't fade the whole palette.
            if (screen != null) palette = new Color(screen.color.r, screen.color.g, screen.color.b, 1f);

            // Main is reassigned on every call, so it follows the terminal's current colour. Dim,
            // Faint and Off are that colour at fixed alphas.
            Main = palette;
            Dim = new Color(Main.r, Main.g, Main.b, 0.62f);
            Faint = new Color(Main.r, Main.g, Main.b, 0.06f);
            Off = new Color(Main.r, Main.g, Main.b, 0.28f);

            // The shared kit gets the same font and logs through this plugin.
            UiKit.Font = Font;
            // An existing logger is kept; this one is only a default.
            if (UiKit.Log == null) UiKit.Log = (line) => Plugin.Log.LogInfo(line);
            UiKit.Probe(Font);
        }

        // The terminal's screen colour as it is now, at full alpha, or null with no terminal in
        // the scene.
        internal static Color? TerminalColor()
        {
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            TMP_Text screen = terminal != null && terminal.screenText != null ? terminal.screenText.textComponent : null;
            if (screen == null) return null;
            return new Color(screen.color.r, screen.color.g, screen.color.b, 1f);
        }

        // Whether the terminal's colour is no longer the one given, a UI's build colour. With no
        // terminal to read nothing has changed. Alpha is left out, and a difference under 1% per
        // channel is the same colour.
        internal static bool ThemeChanged(Color colour)
        {
            Color? now = TerminalColor();
            if (!now.HasValue) return false;
            return Mathf.Abs(now.Value.r - colour.r) > 0.01f || Mathf.Abs(now.Value.g - colour.g) > 0.01f
                || Mathf.Abs(now.Value.b - colour.b) > 0.01f;
        }

        // A screen-space canvas that scales with the window.
        internal static Canvas Canvas(string name, int order)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;

            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            UiKit.Fit(scaler);
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        internal static RectTransform Empty(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        // A block of solid colour. Meters are just two of these overlapping.
        internal static RectTransform Box(Transform parent, string name, Color fill, bool outline = false)
        {
            RectTransform rect = Empty(parent, name);
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = fill;
            image.raycastTarget = false;
            if (outline)
            {
                Outline edge = rect.gameObject.AddComponent<Outline>();
                edge.effectColor = Main;
                edge.effectDistance = new Vector2(2f, -2f);
            }
            return rect;
        }

        internal static TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
            TextAlignmentOptions align = TextAlignmentOptions.TopLeft, bool wrap = false)
        {
            RectTransform rect = Empty(parent, "Text");
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = Font;
            label.fontSize = size;
            label.color = color;
            label.alignment = align;
            label.enableWordWrapping = wrap;
            label.richText = true;
            label.raycastTarget = false;
            label.text = text;
            return label;
        }

        // A flat termcolour button. Brightens when hovered or pressed.
        internal static Button Button(Transform parent, string text, float size, Action onClick, bool enabled = true)
        {
            RectTransform rect = Empty(parent, "Button");
            Image fill = rect.gameObject.AddComponent<Image>();
            // The button's own colour is the tint its states multiply.
            fill.color = Main;
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = fill;

            ColorBlock palette = button.colors;
            palette.normalColor = new Color(1f, 1f, 1f, 0.10f);
            palette.highlightedColor = new Color(1f, 1f, 1f, 0.28f);
            palette.selectedColor = new Color(1f, 1f, 1f, 0.10f);
            palette.pressedColor = new Color(1f, 1f, 1f, 0.5f);
            palette.disabledColor = new Color(1f, 1f, 1f, 0.02f);
            palette.colorMultiplier = 1f;
            button.colors = palette;
            button.interactable = enabled;

            button.onClick.AddListener(() => onClick());
            TextMeshProUGUI label = Text(rect, text, size, enabled ? Main : Off, TextAlignmentOptions.Center);
            Stretch(label.rectTransform);
            return button;
        }

        // Position a rect from its top-left corner in screen pixels.
        internal static T Place<T>(T component, float x, float y, float width, float height) where T : Component
        {
            RectTransform rect = (RectTransform)component.transform;
            rect.pivot = new Vector2(0f, 1f);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            // y is negated because anchored y grows upward. Place(c, 10, 20, ...) puts the top
            // edge 20 px below the parent's top.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return component;
        }

        internal static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        internal static void OnHover(Component target, Action action)
        {
            EventTrigger trigger = target.gameObject.GetComponent<EventTrigger>();
            // An existing trigger is reused, and each call appends another entry, so hovering runs
            // every action added.
            if (trigger == null) trigger = target.gameObject.AddComponent<EventTrigger>();

            EventTrigger.Entry entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            entry.callback.AddListener((data) => action());
            trigger.triggers.Add(entry);
        }

        // Tear a rebuilt screen down properly. Destroying a GameObject only
        // marks it for next frame's sweep, so its RectTransform lingers for a
        // moment — and a layout group running meanwhile counts that corpse as
        // a child and divides by it. Each screen here relays everything out by
        // hand; the automatic groups are for places that don't rebuild under.
        internal static void Clear(Transform parent)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                // Deactivating first takes the child out of layout and rendering this frame,
                // before the deferred Destroy runs.
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }

        internal static string Hex(Color color)
        {
            return ColorUtility.ToHtmlStringRGB(color);
        }

        internal static Color Accent(float alpha)
        {
            return new Color(Main.r, Main.g, Main.b, alpha);
        }

        internal static Color Shade(float amount)
        {
            // 0 gives Back and 1 gives Main; Surface at 0.05 is background with a trace of the
            // theme colour.
            return Color.Lerp(Back, Main, amount);
        }

        // The same terminal look, drawn cleanly: flat planes on a window
        // ground, hairline outlines, no text shadow. The colour theme itself
        // is still the game's own, switch it and everything follows.
        internal static void PrepareModern()
        {
            Prepare();
            DradeBex.Sfx.Preload();
            Sans = Font;
            Window = Back;
            Surface = Shade(0.05f);
            SurfaceHover = Shade(0.09f);
            SurfaceHigh = Shade(0.13f);
            Line = Shade(0.32f);
            Track = Shade(0.14f);
        }

        // Every third row a faint dark line, tiled over the window by UV scale.
        internal static Texture2D ScanlineTexture()
        {
            // The texture is built once and shared by every caller.
            if (_scanlines != null) return _scanlines;
            Texture2D tex = new Texture2D(1, 3, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Point;
            tex.hideFlags = HideFlags.HideAndDontSave;
            _scanlines = tex;
            // Two clear rows, then one black row at alpha 46 of 255. Repeat wrap lets a UV scale
            // tile it.
            _scanlines.SetPixels32(new[]
            {
                new Color32(0, 0, 0, 0), new Color32(0, 0, 0, 0), new Color32(0, 0, 0, 46)
            });
            // Apply(false, true) skips mipmaps and drops the CPU copy, so the cached texture can't
            // be written again.
            _scanlines.Apply(false, true);
            return _scanlines;
        }

        internal static Image Panel(Transform parent, string name, Color color)
        {
            Image image = Empty(parent, name).gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        // A 3x3 white sprite with one-pixel borders; sliced without its centre
        // it makes an inner frame at any size, scaled for a thin line.
        internal static Image Frame(Transform parent, Color color, float thickness = 1f)
        {
            if (_frame == null)
            {
                Texture2D tex = new Texture2D(3, 3, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Point;
                tex.hideFlags = HideFlags.HideAndDontSave;
                Color32[] pixels = new Color32[9];
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color32(255, 255, 255, 255);
                tex.SetPixels32(pixels);
                tex.Apply(false, true);
                // A one-pixel border on each side leaves only the centre pixel, which fillCenter
                // hides.
                _frame = Sprite.Create(tex, new Rect(0f, 0f, 3f, 3f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(1, 1, 1, 1));
                _frame.hideFlags = HideFlags.HideAndDontSave;
            }

            Image image = Empty(parent, "Outline").gameObject.AddComponent<Image>();
            image.sprite = _frame;
            image.type = Image.Type.Sliced;
            image.fillCenter = false;
            // A lower multiplier draws slices larger: thickness 2 gives 0.5, which makes the line
            // twice as wide.
            image.pixelsPerUnitMultiplier = 1f / thickness;
            image.color = color;
            image.raycastTarget = false;
            Stretch(image.rectTransform);
            return image;
        }

        // A frame in the hairline colour, for callers that set its colours afterwards.
        internal static Image Frame(Transform parent)
        {
            return Frame(parent, Line, 1f);
        }

        // A text in the sans family — the caption tier. Falls back to the
        // pixel font if no sans font is set.
        internal static TextMeshProUGUI Label(Transform parent, string text, float size, Color color,
            TextAlignmentOptions align = TextAlignmentOptions.TopLeft, bool wrap = false, bool sans = false)
        {
            TextMeshProUGUI label = Text(parent, text, size, color, align, wrap);
            if (sans && Sans != null) label.font = Sans;
            return label;
        }

        // The coloured button: text toned to sit on the fill, bold when a sans
        // family is loaded. `filled = false` is the outlined ghost variant.
        // `active` draws it lit, as a filled one, for something under way (a key box waiting for
        // its key); `framed` sets a ghost on a raised plate, a value box rather than a link.
        internal static HoverTile MenuButton(Transform parent, string text, float size,
            Action onClick, bool filled = false, bool enabled = true, bool framed = false, bool active = false)
        {
            if (active) filled = true;
            Image plate = Panel(parent, "Button", Window);
            plate.raycastTarget = true;
            HoverTile tile = plate.gameObject.AddComponent<HoverTile>();
            tile.Fill = plate;
            tile.Frame = Frame(plate.transform, Line, 1f);

            if (!enabled)
            {
                tile.Normal = tile.Hover = Surface;
                tile.FrameNormal = tile.FrameHover = Track;
                // Disabled buttons take the ghost label path with InkFaint and no bold, and
                // OnClick stays unset.
                filled = false;
            }
            else if (filled)
            {
                // Just barely off the exact fill, brightening to it on hover.
                tile.Normal = Shade(0.85f);
                tile.Hover = Main;
                tile.FrameNormal = tile.FrameHover = Main;
                tile.OnClick = onClick;
            }
            else
            {
                // The ghost plainly states its edge at rest. Not the whole
                // body colour: against a lit row that reads as a light pill
                // instead of a secondary button.
                tile.Normal = framed ? Surface : Window;
                tile.Hover = SurfaceHover;
                tile.FrameNormal = Line;
                tile.FrameHover = Main;
                tile.OnClick = onClick;
            }
            // The tile starts in its resting colours, before any hover.
            plate.color = tile.Normal;
            tile.Frame.color = tile.FrameNormal;

            // A filled button's label uses the window colour to stand out on the bright fill.
            TextMeshProUGUI label = Label(plate.transform, text, size,
                filled ? Window : (enabled ? Ink : InkFaint),
                TextAlignmentOptions.Center, false, false);
            if (filled && Sans != null)
            {
                label.font = Sans;
                label.fontStyle = FontStyles.Bold;
            }
            Stretch(label.rectTransform);
            return tile;
        }
    }

    // Compares successive snapshots to decide what needs redrawing and to
    // queue events for the log.
    internal static class UiEvents
    {
        internal static readonly System.Collections.Generic.List<UiEvent> Pending = new System.Collections.Generic.List<UiEvent>();
        internal static PlayerRecord Before;

        // What is owed a refresh, decided field by field rather than by
        // re-serializing both snapshots and comparing strings. `Before` keeps
        // your record from the first snapshot seen.
        internal static bool Body, Footer, Crew;
        private static readonly System.Collections.Generic.List<PlayerRecord> NoPlayers = new System.Collections.Generic.List<PlayerRecord>();

        internal static void Clear()
        {
            Pending.Clear();
            Before = null;
            Body = Footer = Crew = false;
        }

        // Decide `Body`/`Footer`/`Crew` and queue the log's events, comparing
        // the two snapshots.
        internal static void Diff(Snapshot old, Snapshot now, string me)
        {
            // A null snapshot returns early and leaves the flags as they were.
            if (now == null) return;
            PlayerRecord old_me = Find(old, me);
            PlayerRecord new_me = Find(now, me);

            // Remember your first known record.
            if (old_me != null) Before = Before ?? old_me;

            // Nothing earlier to compare against — refresh everything.
            if (old == null || old_me == null || new_me == null)
            {
                Crew = Footer = Body = true;
                return;
            }

            // The board without its players list; the players are compared
            // one by one below.
            if (BoardJson(old) != BoardJson(now)) Body = true;
            if (old.ReadyCheck != now.ReadyCheck) Footer = true;

            Mine(old_me, new_me, now.Draft);
            Others(old, now, me);
        }

        private static PlayerRecord Find(Snapshot snapshot, string id)
        {
            if (snapshot?.Players == null || id == null) return null;
            foreach (PlayerRecord r in snapshot.Players) if (r.Id == id) return r;
            return null;
        }

        private static string BoardJson(Snapshot snapshot)
        {
            System.Collections.Generic.List<PlayerRecord> saved = snapshot.Players;
            snapshot.Players = NoPlayers;
            // Players is swapped for an empty list only while serializing, so player changes never
            // mark the body dirty. The finally restores the real list even if ToJson throws,
            // because this snapshot is the caller's own object.
            try { return JsonUtility.ToJson(snapshot); }
            finally { snapshot.Players = saved; }
        }

        // The record as JSON without its ping, ready, online and client fields.
        internal static string Masked(PlayerRecord record)
        {
            int ping = record.Ping;
            bool ready = record.Ready, online = record.Online;
            ulong client = record.ClientId;
            // Ping -1, Ready and Online false and ClientId 0 make two records that differ only in
            // these fields serialize identically. The finally puts the caller's values back.
            record.Ping = -1;
            record.Ready = record.Online = false;
            record.ClientId = 0;
            try { return JsonUtility.ToJson(record); }
            finally { record.Ping = ping; record.Ready = ready; record.Online = online; record.ClientId = client; }
        }
        private static void Mine(PlayerRecord a, PlayerRecord b, bool draft)
        {
            // Ready is checked before the masked comparison because the mask hides it. Your own
            // ready change is logged only here; Others skips you so it isn't logged twice.
            if (a.Ready != b.Ready) { Footer = Crew = true; Add(UiEventKind.ReadyChanged, b.Id, a.Ready ? 1 : 0, b.Ready ? 1 : 0); }

            // Nothing else to report unless the masked record changed.
            if (Masked(a) == Masked(b)) return;

            Body = Crew = true;
            if (a.Level != b.Level) Add(UiEventKind.LevelUp, b.Id, a.Level, b.Level);
            // A department change logs Joined with the department as its id, then returns, so no
            // Took, Bought, Rerolled or Dealt is logged from the same diff.
            if (a.Department != b.Department) { Add(UiEventKind.Joined, b.Department, 0, 0); return; }

            // A waiting point coming off, a new perk, or a node that grew
            // while an offer changed means a card from the offer was taken.
            if (a.Offer.Count > 0 && !SameOffer(a, b) && (b.Waiting < a.Waiting || b.Perks.Count > a.Perks.Count || Grew(a, b)))
            {
                string taken = null;
                foreach (DraftCard card in a.Offer)
                    if (card.Kind == "perk" ? b.Perks.Contains(card.Id) && !a.Perks.Contains(card.Id) : b.LevelOf(card.Id) > a.LevelOf(card.Id)) { taken = card.Id; break; }
                Add(UiEventKind.Took, taken);
            }
            else if (!draft)
            {
                // Outside a draft, every node whose level rose logs its own Bought event with both
                // levels, e.g. from 2 to 3.
                foreach (NodeLevel node in b.Nodes)
                {
                    int was = a.LevelOf(node.Node);
                    if (node.Levels > was) Add(UiEventKind.Bought, node.Node, was, node.Levels);
                }
            }
            if (b.Rerolls < a.Rerolls) Add(UiEventKind.Rerolled, null, a.Rerolls, b.Rerolls);
            // A new non-empty offer logs Dealt even right after a Took, so one diff can log a pick
            // and then the next deal.
            if (b.Offer.Count > 0 && !SameOffer(a, b)) Add(UiEventKind.Dealt, null, a.Offer.Count, b.Offer.Count);
        }

        private static bool Grew(PlayerRecord a, PlayerRecord b)
        {
            foreach (NodeLevel node in b.Nodes) if (node.Levels > a.LevelOf(node.Node)) return true;
            return false;
        }

        // Same cards in the same order, not merely the same count.
        private static bool SameOffer(PlayerRecord a, PlayerRecord b)
        {
            if (a.Offer.Count != b.Offer.Count) return false;
            for (int i = 0; i < a.Offer.Count; i++)
                if (a.Offer[i].Id != b.Offer[i].Id || a.Offer[i].Kind != b.Offer[i].Kind) return false;
            return true;
        }

        private static void Others(Snapshot old, Snapshot now, string me)
        {
            // A player joining or leaving changes the count, so every part redraws.
            if (old.Players.Count != now.Players.Count) Crew = Footer = Body = true;
            foreach (PlayerRecord record in now.Players)
            {
                PlayerRecord was = Find(old, record.Id);
                if (was == null) { Crew = Footer = Body = true; continue; }
                if (was.Online != record.Online || was.Department != record.Department || was.Name != record.Name) Crew = Footer = Body = true;
                if (was.Ready != record.Ready) { Footer = Crew = true; if (record.Id != me) Add(UiEventKind.ReadyChanged, record.Id, was.Ready ? 1 : 0, record.Ready ? 1 : 0); }
                if (was.Level != record.Level || was.Ping != record.Ping) Crew = true;
                // Missing commend lists count as zero, so null and empty compare equal.
                if ((was.Commends?.Count ?? 0) != (record.Commends?.Count ?? 0)) Crew = true;
            }
        }

        private static void Add(UiEventKind kind, string id, int from = 0, int to = 0)
        {
            Pending.Add(new UiEvent { Kind = kind, Id = id, From = from, To = to });
        }
    }
}
