/*
 * Keeps a tablet badge beside the game's first item slot, built from three UI objects: a copied
 * slot frame with a drawn face, a glow under it, and a key line. Tick builds them on first use, or
 * when the HUD instance changes or one of them is gone, then re-places them once a second and
 * fades and tints them on every call. Build clones the slot and adds the glow and text; Place
 * lines all three up from the game slot's anchors, size and scale. Glyph and Soft draw their
 * sprites in code once and cache them, so later rebuilds reuse the same textures. Pinged only
 * records a time, which Tick reads to fade a short flash.
 */
using UnityEngine;
using UnityEngine.UI;
using GameNetcodeStuff;
using TMPro;

namespace BrariDex
{
    /// The tablet's place on the HUD: a copy of the game's first item-slot frame,
    /// set beside the slots and carrying a drawn tablet face, a soft glow for calls
    /// that want attention, and the hold-key line. It borrows the slot's frame and
    /// the control tips' font and is placed off the sizes the HUD already set.
    internal static class TabletBadge
    {
        /// <summary>
        /// The HUD instance the objects were made for; when HUDManager.Instance becomes a different
        /// object, Tick rebuilds.
        /// </summary>
        private static HUDManager _builtFor;
        private static RectTransform _slot, _glowRect, _keyRect;
        private static CanvasGroup _group, _glowGroup, _keyGroup;
        private static Image _icon, _glow;
        private static TextMeshProUGUI _key;
        /// <summary>
        /// _alpha is the current fade, eased toward its target each Tick; _nextPlace is when Place
        /// next runs; _retryAt holds off rebuilding for ten seconds after a failed Build.
        /// </summary>
        private static float _alpha, _nextPlace, _retryAt;
        private static Sprite _tablet;
        private static Sprite _soft;

        /// <summary>
        /// A self-ping lights the badge for this long, with the glow fading linearly from full to
        /// nothing.
        /// </summary>
        private const float PingSeconds = 2.5f;
        private const float KeySize = 7f;
        private const int IconSize = 160; private const float IconWidth = 118f;
        private const float IconHeight = 80f;
        /// <summary>
        /// In radians; Sample turns each texture point by the negative of this to reach the
        /// tablet's unrotated space.
        /// </summary>
        private const float IconSlant = -24f * Mathf.Deg2Rad;   // the game's artistic skew
        private const float ShadowX = 5f, ShadowY = 6f;         // the shadow's offset

        /// The icon's resting tint, by refit level
        private static readonly Color[] Metals =
        {
            new Color(0.66f, 0.67f, 0.7f),
            new Color(0.86f, 0.56f, 0.3f),
            new Color(0.84f, 0.88f, 0.95f),
            new Color(1f, 0.8f, 0.3f)
        };
        /// <summary>
        /// White until the first Place picks a colour from Metals.
        /// </summary>
        private static Color _metal = Color.white;

        /// Started on pinging yourself: the tablet frame flashes for a moment
        private static float _pingedAt = -99f;
        /// <summary>
        /// Unscaled time, so a paused or slowed game doesn't stretch the flash; the starting value
        /// of -99 keeps the flash off until the first ping.
        /// </summary>
        internal static void Pinged() => _pingedAt = Time.unscaledTime;

        internal static void Tick()
        {
            var hud = HUDManager.Instance;
            if (hud == null || hud.itemSlotIconFrames == null || hud.itemSlotIconFrames.Length == 0
                || hud.itemSlotIconFrames[0] == null)
                return;                                                 // no game slot to sit beside

            float t = Time.unscaledTime;
            // Also rebuilds when any of the three objects was destroyed, since a destroyed Unity
            // object compares equal to null.
            if (_builtFor != hud || _slot == null || _glowRect == null || _keyRect == null)
            {
                // After a failed Build, wait until _retryAt instead of retrying on every call.
                if (t < _retryAt) return;
                try { Build(hud); }
                catch (System.Exception e)
                {
                    // Clearing _slot forces the rebuild branch again once the delay has passed.
                    _retryAt = t + 10f; _slot = null;
                    Plugin.Log.LogWarning("TabletBadge: couldn't build the tablet's slot: " + e.Message);
                    return;
                }
            }
            // Placement runs at most once a second so it follows HUD size changes without
            // re-laying out every call; the refit level is clamped, so a level above 3 takes the
            // last metal and a negative one the first.
            if (t >= _nextPlace) { _nextPlace = t + 1f; Place(hud); _metal = Metals[Mathf.Clamp(Tablet.RefitLevel(), 0, Metals.Length - 1)]; }

            var local = Client.Local;
            float pulse = 1f; Color? call = null;
            // the attention tint says why this call wants answering
            if (local != null && !local.isPlayerDead)
            {
                // Only one reason tints the badge, in priority order: another player's mayday,
                // then danger, then a recent self-ping. The mayday pulse swings between 0.1 and
                // 1.0; a ping 1.25 s old gives pulse 0.5.
                if (Comms.MaydayFromOthers(local)) { call = Ui.Alarm; pulse = 0.55f + 0.45f * Mathf.Sin(t * 9f); }
                else if (Hud.DangerOn) { call = Ui.Warn; pulse = 0.7f + 0.3f * Mathf.Sin(t * 5f); }
                else if (t - _pingedAt < PingSeconds) { call = Ui.Main; pulse = 1f - (t - _pingedAt) / PingSeconds; }
            }

            // Visible only while the local player is alive, the HUD is shown and nothing marks it
            // busy.
            bool shown = local != null && !local.isPlayerDead && Hud.HudShown && !Hud.Busy;
            // Moves at 6 units a second, so a full fade takes about a sixth of a second; the
            // target is reduced by Tablet.Lift, so a Lift of 0.3 settles at 0.7.
            _alpha = Mathf.MoveTowards(_alpha, shown ? 1f - Tablet.Lift : 0f, Time.unscaledDeltaTime * 6f);
            bool tinted = call.HasValue;
            _group.alpha = _keyGroup.alpha = _alpha;
            _group.ignoreParentGroups = tinted;     // the colour over any surface's own dim overlay
            // The glow appears only while a call is tinting the badge.
            _glowGroup.alpha = tinted ? _alpha : 0f;
            if (tinted)
            {
                var c = call.Value;
                // Mixes up to 25% white into the call colour: at pulse 1 the icon is 75% call
                // colour, at pulse 0 it is the plain call colour.
                _icon.color = Color.Lerp(c, Color.white, 0.25f * pulse);
                _glow.color = new Color(c.r, c.g, c.b, 0.45f * pulse);
            }
            else _icon.color = _metal;

            string line = "Hold: [" + Keybinds.Name(Plugin.Keys.Skill) + "]";
            // Assigns only when the key's name has changed.
            if (_key.text != line) _key.text = line;
        }

        private static void Build(HUDManager hud)
        {
            // Removes objects left from an earlier HUD, so a rebuild never stacks a second badge.
            foreach (var c in new Component[] { _slot, _glowRect, _keyRect })
                if (c != null) Object.Destroy(c.gameObject);
            var sibling = hud.itemSlotIconFrames[0];
            var parent = sibling.transform.parent;

            // the soft glow under it
            var glow = new GameObject("BrariDex tablet slot glow",
                typeof(RectTransform), typeof(CanvasGroup), typeof(Image));
            glow.transform.SetParent(parent, false);
            _glowRect = (RectTransform)glow.transform;
            _glow = glow.GetComponent<Image>();
            _glow.sprite = Soft();
            _glow.raycastTarget = false;
            _glowGroup = glow.GetComponent<CanvasGroup>();
            // Ignoring parent groups keeps the glow's alpha under this code's control alone.
            _glowGroup.ignoreParentGroups = true; _glowGroup.blocksRaycasts = _glowGroup.interactable = false;

            // copy the game's own frame, then empty the copy down to its first child for the face
            var frame = Object.Instantiate(sibling.gameObject, parent);
            frame.name = "BrariDex tablet slot";
            // Walks down from the last child and keeps only index 0, the image used as the face.
            for (int i = frame.transform.childCount - 1; i >= 1; i--)
                Object.Destroy(frame.transform.GetChild(i).gameObject);
            _slot = (RectTransform)frame.transform;
            _icon = _slot.childCount > 0 ? _slot.GetChild(0).GetComponent<Image>() : null;
            if (_icon == null)
            {   // in case the game ever stops shipping a face beneath the frame
                var go = new GameObject("Icon", typeof(RectTransform));
                _icon = go.AddComponent<Image>();
                _icon.transform.SetParent(_slot, false);
                // A fallback face at 70% of the frame's size.
                _icon.rectTransform.sizeDelta = _slot.sizeDelta * 0.7f;
            }
            _icon.sprite = Glyph();
            // An overrideSprite is drawn in place of sprite, so one copied from the game's slot
            // would hide the glyph.
            _icon.overrideSprite = null;
            _icon.preserveAspect = true;
            _icon.raycastTarget = false;
            // Enabled in case the copied image was switched off.
            _icon.enabled = true;
            _group = frame.GetComponent<CanvasGroup>();
            // Reuses the CanvasGroup the clone brought along, if any, rather than adding a second.
            if (_group == null) _group = frame.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = _group.interactable = false;
            // Putting the glow at the frame's sibling index moves the frame up one, so the glow
            // draws beneath it.
            glow.transform.SetSiblingIndex(frame.transform.GetSiblingIndex());

            // the key line beside the icon, in the control tips' font
            var keyGo = new GameObject("BrariDex tablet slot key",
                typeof(RectTransform), typeof(CanvasGroup), typeof(TextMeshProUGUI));
            keyGo.transform.SetParent(parent, false);
            _keyRect = (RectTransform)keyGo.transform;
            _keyGroup = keyGo.GetComponent<CanvasGroup>();
            _keyGroup.blocksRaycasts = _keyGroup.interactable = false;
            _key = keyGo.GetComponent<TextMeshProUGUI>();
            var line = hud.controlTipLines != null && hud.controlTipLines.Length > 0 ? hud.controlTipLines[0] : null;
            // With no control tip line, the text keeps TextMeshPro's default font and colour.
            if (line != null) { _key.font = line.font; _key.color = line.color; }
            _key.fontSize = KeySize;
            _key.alignment = TextAlignmentOptions.MidlineLeft;
            _key.enableWordWrapping = false;
            _key.raycastTarget = false;

            _builtFor = hud;
            // Starting at zero makes the badge fade in after every build.
            _alpha = 0f;
            // Placed at once, so the first frame never shows the objects at their default
            // position.
            Place(hud);
            Plugin.Log.LogInfo("TabletBadge: the tablet's slot at " + _slot.anchoredPosition
                + " next to the game's slot at " + sibling.rectTransform.anchoredPosition);
        }

        private static void Place(HUDManager hud)
        {
            var gameSlot = hud.itemSlotIconFrames[0].rectTransform;
            float w = gameSlot.sizeDelta.x;
            var scaler = gameSlot.GetComponentInParent<CanvasScaler>();
            var fit = gameSlot.GetComponentInParent<AspectRatioFitter>();
            float x;
            if (scaler != null && fit != null && fit.aspectRatio > 0f)
                x = -(scaler.referenceResolution.x / 2f / fit.aspectRatio - w / 4f);   // the game's own margin, backed out of its layout
            else
            {   // nothing to take it from: sit a slot's width and a half past the outermost slot
                float outermost = 0f;
                foreach (var other in hud.itemSlotIconFrames)
                    if (other != null) outermost = Mathf.Max(outermost, Mathf.Abs(other.rectTransform.anchoredPosition.x));
                // Example: an outermost slot at |x| = 120 with width 40 gives x = -(120 + 60) =
                // -180.
                x = -(outermost + 1.5f * w);
            }
            var at = new Vector2(x, gameSlot.anchoredPosition.y);
            // Frame and glow share anchors, pivot and position; with a centred pivot the 2.2×
            // larger glow spreads evenly around the frame.
            foreach (var r in new[] { _slot, _glowRect })
            {
                r.anchorMin = gameSlot.anchorMin;
                r.anchorMax = gameSlot.anchorMax;
                r.pivot = gameSlot.pivot;
                r.localScale = gameSlot.localScale;
                r.anchoredPosition = at;
            }
            _slot.sizeDelta = gameSlot.sizeDelta;
            _glowRect.sizeDelta = gameSlot.sizeDelta * 2.2f;

            // "Hold: [G]" to the slot's right
            var scale = gameSlot.localScale;
            // Moves from the pivot point to the slot's centre: with pivot (0, 0), width 40 and
            // scale 1 the centre is 20 units right of at and half the height up.
            var centre = at + new Vector2((0.5f - gameSlot.pivot.x) * w * scale.x,
                                          (0.5f - gameSlot.pivot.y) * gameSlot.sizeDelta.y * scale.y);
            _keyRect.anchorMin = gameSlot.anchorMin;
            _keyRect.anchorMax = gameSlot.anchorMax;
            _keyRect.pivot = new Vector2(0f, 0.5f);
            _keyRect.localScale = scale;
            _keyRect.sizeDelta = new Vector2(w * 3f, 12f);
            // With a left-middle pivot the text starts 5 units past the slot's right edge; its
            // width of three slots leaves room for the line without wrapping.
            _keyRect.anchoredPosition = centre + new Vector2(w / 2f * scale.x + 5f, 0f);
        }

        /// The mark: a tablet with a bezel, screen, lens and lights, rotated by
        /// IconSlant, with a drop shadow; each pixel supersampled four times.
        private static Sprite Glyph()
        {
            // Drawn once and cached; every later Build reuses this sprite.
            if (_tablet != null) return _tablet;
            var px = new Color32[IconSize * IconSize];
            for (int row = 0; row < IconSize; row++)
                for (int col = 0; col < IconSize; col++)
                {
                    float a = 0f, weighted = 0f;
                    for (int i = 0; i < 4; i++)
                    {
                        // Four samples at offsets 0.25 and 0.75 in each axis: bit 0 of i picks the
                        // column offset, bit 1 the row offset.
                        float lum = Sample(col + 0.25f + 0.5f * (i & 1), row + 0.25f + 0.5f * (i >> 1), out float grey);
                        weighted += grey * lum; a += lum;
                    }
                    // Grey is averaged over covered samples only, so edge pixels keep their colour
                    // and fade by alpha: two samples at 200 and 100 give grey 150 and alpha 128.
                    byte g = a > 0f ? (byte)Mathf.RoundToInt(weighted / a) : (byte)0;
                    // Rows are written bottom-up because texture pixel arrays start at the bottom
                    // row.
                    px[(IconSize - 1 - row) * IconSize + col] = new Color32(g, g, g, (byte)Mathf.RoundToInt(a / 4f * 255f));
                }
            var tex = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px); tex.Apply();
            return _tablet = Sprite.Create(tex, new Rect(0, 0, IconSize, IconSize), new Vector2(0.5f, 0.5f), 100f);
        }

        /// Coverage of one point of the square: the rotated tablet, or its shadow
        /// a little behind-below it.
        private static float Sample(float x, float y, out float grey)
        {
            // Centres the point, rotates it, then shifts it so the tablet's corner is the origin
            // and its face spans 0..118 by 0..80.
            float a = x - IconSize / 2f, b = y - IconSize / 2f;
            float cos = Mathf.Cos(-IconSlant), sin = Mathf.Sin(-IconSlant);
            float u = a * cos - b * sin + IconWidth / 2f, v = a * sin + b * cos + IconHeight / 2f;
            // The tablet is tested first so it covers its own shadow; the shadow is the same shape
            // moved by (5, 6) and drawn flat at grey 105.
            if (Face(u, v, out grey)) return 1f;
            if (Face(u - ShadowX, v - ShadowY, out grey)) { grey = 105f; return 1f; }
            grey = 0f; return 0f;
        }

        /// One point of the tablet's flat shape, in its own unrotated space.
        private static bool Face(float u, float v, out float grey)
        {
            bool Box(float x0, float y0, float x1, float y1) => u >= x0 && u < x1 && v >= y0 && v < y1;
            bool Dot(float cx, float cy, float r) => (u - cx) * (u - cx) + (v - cy) * (v - cy) <= r * r;

            grey = 0f;
            if (!Box(0, 0, IconWidth, IconHeight)) return false;
            // Clamping to the rectangle inset by 9 and dropping points more than 9 away rounds
            // every corner to radius 9.
            float cx = Mathf.Clamp(u, 9f, IconWidth - 9f), cy = Mathf.Clamp(v, 9f, IconHeight - 9f);
            if ((u - cx) * (u - cx) + (v - cy) * (v - cy) > 9f * 9f) return false;

            // the bezel's corners, with a dark line along their inner edges
            if ((u < 15f || u >= IconWidth - 15f) && (v < 14f || v >= 66f))
            {
                float edgeX = u < 15f ? 15f : IconWidth - 15f, edgeY = v < 14f ? 14f : 66f;
                grey = (Mathf.Abs(u - edgeX) < 1.3f || Mathf.Abs(v - edgeY) < 1.3f) ? 70f : 175f;
                return true;
            }
            // Six keys down the left edge, each 2.5 units tall and 7 apart, spanning v from 20 to
            // 57.5.
            if (u >= 4f && u < 14f) for (int i = 0; i < 6; i++)        // the edge keys
                    if (v >= 20f + i * 7f && v < 22.5f + i * 7f) { grey = 80f; return true; }

            // Earlier checks win: marks on the bezel come before the screen, and anything left
            // over is body.
            if (Dot(60f, 6.5f, 2f)) grey = 35f;                        // the microphone
            else if (Box(80f, 5f, 88f, 8f)) grey = 255f;
            else if (Dot(50f, 74f, 2.3f) || Dot(70f, 74f, 2.3f)) grey = 90f;
            // the screen: two lights, a lens with its ring, a dim border and scan lines
            else if (Box(20f, 13f, IconWidth - 8f, 67f))
            {
                float dx = u - 65f, dy = v - 40f, r = Mathf.Sqrt(dx * dx + dy * dy);
                if (Dot(76f, 31f, 2.5f) || Dot(54f, 49f, 2.5f)) grey = 255f;    // the lights
                else if (r <= 19f && dx > 0f && dy < 0f               // the lens: inside the disc, upper right quadrant
                         && Mathf.Abs(dx + dy) * 0.7071f <= 1.1f) grey = 230f;
                else if (Mathf.Abs(r - 19f) <= 0.9f) grey = 150f;     // its ring
                else if (u < 22f || u >= IconWidth - 10f || v < 15f || v >= 65f) grey = 120f;
                else grey = ((int)v % 4 == 0) ? 78f : 55f;            // scan lines
            }
            else grey = 215f + 30f * (1f - (u / IconWidth + v / IconHeight) / 2f);  // the body, lit from the top
            return true;
        }

        private static Sprite Soft()
        {
            // Cached like the tablet sprite, so every glow shares one texture.
            if (_soft != null) return _soft;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Maps pixel centres to -1..1 on both axes; alpha is (1 - distance) squared,
                    // so the centre is nearly opaque, distance 0.5 gives 63, and the corners
                    // beyond distance 1 are clear.
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * a * 255f));
                }
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels32(px); tex.Apply();
            return _soft = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        }

        /// Diagnostics: "never shown" before the slot has been built; otherwise the
        /// current alpha and tint, the key line, and where the slot sits against
        /// the game's, both in canvas units. Read by tests, so keep the wording stable.
        internal static string TestState() => _slot == null ? "never shown"
            : string.Format("alpha {0:0.00}, color {1}, key '{2}', slot at {3}, game's slot at {4}", _alpha,
                ColorUtility.ToHtmlStringRGB(_icon.color), _key.text, _slot.anchoredPosition,
                HUDManager.Instance.itemSlotIconFrames[0].rectTransform.anchoredPosition);
    }
}
