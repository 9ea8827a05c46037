/*
 * Keeps a fixed pool of screen-space marks, each tied by a string key to a world point or a
 * followed transform, and redraws them every frame on a canvas of their own. Show claims or
 * refreshes a mark and builds the canvas lazily. It reuses the live mark under the same key, else
 * a free one, else evicts the oldest. Hide, HideAll and expiry return marks to the pool. Tick must
 * be called each frame: it decides whether anything is drawn, frees expired marks, moves followers
 * and hands each live mark to Place, which projects, fades, jitters and sizes it, or clamps it to
 * the edge as a chevron. Labels are prebuilt by SetLabel as a format string and rewritten only
 * when the rounded distance changes, or repainted as noise by Garble.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex
{
    internal static class Markers
    {
        /// <summary>
        /// Hard cap on marks at once; a thirteenth distinct key evicts the live mark with the
        /// smallest Start.
        /// </summary>
        internal const int Pool = 12;
        /// <summary>
        /// Share of Reach within which distance adds no distortion: with Reach 50, noise ramps up
        /// from 20 m to 50 m.
        /// </summary>
        private const float ClearShare = 0.4f;
        /// <summary>
        /// Used as a pixel size for the box and chevron, as the jitter radius at full distortion,
        /// and as the distance in metres beyond which a mark fades to 0.6.
        /// </summary>
        private const float Far = 30f;
        private const float SpawnScale = 2.2f;
        private const float SnapSeconds = 0.15f;
        private const float BlinkFor = 1.5f;       // A mark ending says so, rather than vanishing without notice.
        /// <summary>
        /// Pixels kept between an edge chevron and the edge of the bounds off the pad; on the pad
        /// 40 is used instead.
        /// </summary>
        private const float EdgeInset = 60f;
        /// <summary>
        /// Lowest height, measured up from the bottom of the canvas, at which an off-pad chevron
        /// may sit.
        /// </summary>
        private const float BottomBand = 170f;
        private static Canvas _canvas;
        private static RectTransform _area;
        private static CanvasGroup _group;

        private static readonly Marker[] All = new Marker[Pool];
        /// <summary>
        /// Characters Garble swaps in for label letters.
        /// </summary>
        private const string Noise = "#%&@$?!/\\|<>=+*~^";
        /// <summary>
        /// Destroys the canvas so the next Show rebuilds every mark's UI, while the Marker objects
        /// and their state survive in All. Until that rebuild Tick returns at once, so marks
        /// neither move nor expire.
        /// </summary>
        internal static void Retheme()
        {
            if (_canvas != null) { UnityEngine.Object.Destroy(_canvas.gameObject); }
            _canvas = null;
        }

        /// <summary>
        /// Start time of the live mark under key, or -1 if there is none.
        /// </summary>
        internal static float TestStart(string key)
        {
            Marker marker = Find(key);
            return marker == null || !marker.Live ? -1f : marker.Start;
        }

        /// <summary>
        /// Creates or refreshes the mark under key. A repeat call with the same key keeps its
        /// Start, so neither the spawn animation nor the eviction age resets, while point,
        /// lifetime, label and colour are overwritten. A null follow pins the mark to point;
        /// otherwise it tracks follow plus offset.
        /// </summary>
        internal static void Show(string key, Vector3 point, Transform follow, string label, Color color,
                                  float seconds, bool distance = true, Vector3 offset = default,
                                  float distort = 0f, float world = 0f, float reach = 0f, float scale = 0f)
        {
            if (string.IsNullOrEmpty(key)) { return; }
            if (_canvas == null) { Build(); }
            Marker marker = Find(key) ?? Free();
            // Fresh when the slot was free or is being taken from another key by eviction; only
            // then does the spawn animation restart and the root reactivate.
            bool fresh = !marker.Live || marker.Key != key;
            marker.Key = key;
            marker.Live = true;
            marker.Follow = follow;
            marker.Following = follow != null;
            marker.Offset = offset;
            marker.Point = follow != null ? follow.position + offset : point;
            // Lifetime floors at half a second: seconds 0 still shows the mark until now + 0.5.
            marker.Until = Time.unscaledTime + Mathf.Max(0.5f, seconds);
            // Garble keeps the caller's baseline; Distort is recomputed from it on every Place.
            marker.Distort = marker.Garble = Mathf.Clamp01(distort);
            marker.Reach = Mathf.Max(0f, reach);
            marker.Scale = scale;
            // World size, metres across the scene rather than a fixed fraction of the screen. 0 keeps the fixed size.
            marker.World = Mathf.Max(0f, world);
            // Clearing Format makes SetLabel rebuild even when the text is unchanged, since the
            // distance suffix may need adding or dropping; Distance is assigned before SetLabel so
            // it sees the new setting.
            if (marker.Distance != distance || fresh) { marker.Format = null; }
            marker.Distance = distance;
            SetLabel(marker, label);
            if (marker.Color != color || fresh)
            {
                marker.Color = color;
                foreach (Image part in marker.Parts) { part.color = color; }
                marker.Label.color = color;
                // The scan line takes the colour but stays transparent; Place fades it in and out
                // during spawn.
                marker.Scan.color = new Color(color.r, color.g, color.b, 0f);
            }
            if (fresh)
            {
                marker.Start = Time.unscaledTime;
                marker.Root.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Does nothing when no live mark has the key.
        /// </summary>
        internal static void Relabel(string key, string label)
        {
            Marker marker = Find(key);
            if (marker != null) { SetLabel(marker, label); }
        }

        internal static void Hide(string key)
        {
            Marker marker = Find(key);
            if (marker != null) { Free(marker); }
        }

        internal static void HideAll()
        {
            foreach (Marker m in All) { if (m != null && m.Live) { Free(m); } }
        }

        internal static bool Has(string key) { return Find(key) != null; }

        // What is live, and under what key.
        internal static string TestLive()
        {
            // Lists only marks still short of Until, since an expired mark stays Live until the
            // next Tick frees it.
            List<string> names = new List<string>();
            foreach (Marker m in All)
            {
                if (m != null && m.Live && Time.unscaledTime < m.Until) { names.Add(m.Key + " '" + m.Text + "'"); }
            }
            return names.Count == 0 ? "no marks" : string.Join("; ", names);
        }

        internal static int Live
        {
            get { int count = 0; foreach (Marker m in All) { if (m != null && m.Live) { count += 1; } } return count; }
        }

        /// <summary>
        /// Matches only live marks, so a freed mark with its cleared key never matches.
        /// </summary>
        private static Marker Find(string key)
        {
            foreach (Marker m in All) { if (m != null && m.Live && m.Key == key) { return m; } }
            return null;
        }

        /// <summary>
        /// Returns the first free mark, or else the live mark with the earliest Start, for
        /// eviction. It expects Build to have filled every slot, which Show ensures by building
        /// first.
        /// </summary>
        private static Marker Free()
        {
            Marker oldest = null;
            foreach (Marker m in All)
            {
                if (!m.Live) { return m; }
                if (oldest == null || m.Start < oldest.Start) { oldest = m; }
            }
            return oldest;
        }

        private static void Free(Marker marker)
        {
            marker.Live = false;
            marker.Follow = null;
            marker.Key = null;
            if (marker.Root != null) { marker.Root.gameObject.SetActive(false); }
        }

        /// <summary>
        /// Stores the raw text and precomputes the format that Place passes to SetText with the
        /// rounded metres. Braces become parentheses so a label cannot add placeholders of its own.
        /// With distance on, "Crate" becomes "Crate  ·  {0} m" and an empty label just "{0} m".
        /// Without distance the text is written at once; Place rewrites it only after noise.
        /// </summary>
        private static void SetLabel(Marker marker, string label)
        {
            label = label ?? "";
            // Skips the work when nothing changed, unless Format was cleared to force a rebuild.
            if (marker.Text == label && marker.Format != null) { return; }
            marker.Text = label;
            string safe = label.Replace("{", "(").Replace("}", ")");
            marker.Format = marker.Distance ? (safe.Length > 0 ? safe + "  ·  {0} m" : "{0} m") : safe;
            // A sentinel that no rounded distance equals, so the next Place rewrites the label.
            marker.Meters = int.MinValue;
            if (!marker.Distance) { marker.Label.text = safe; }
        }

        /// <summary>
        /// Builds the canvas and one UI tree per pool slot. It also runs after Retheme, so it
        /// reuses existing Marker objects, refills their Parts from the new images and restores
        /// colour and label for marks that were live.
        /// </summary>
        private static void Build()
        {
            _canvas = Hud.NewCanvas("BrariDex Markers", 60);
            _area = Ui.Empty(_canvas.transform, "Marks");
            Ui.Stretch(_area);
            _group = _area.gameObject.AddComponent<CanvasGroup>();
            // Marks never take clicks or focus.
            _group.blocksRaycasts = _group.interactable = false;
            for (int i = 0; i < Pool; i++)
            {
                Marker m = All[i] ?? new Marker();
                bool live = m.Live;
                m.Parts.Clear();
                m.Root = Ui.Empty(_area, "Mark");
                m.Root.anchorMin = m.Root.anchorMax = new Vector2(0.5f, 0.5f);
                m.Root.sizeDelta = Vector2.zero;
                m.Group = m.Root.gameObject.AddComponent<CanvasGroup>();
                m.Group.blocksRaycasts = m.Group.interactable = false;

                m.Box = Ui.Empty(m.Root, "Box");
                m.Box.anchorMin = m.Box.anchorMax = m.Box.pivot = new Vector2(0.5f, 0.5f);
                m.Box.sizeDelta = new Vector2(Far, Far);
                Hud.Corners(m.Box, 8f, 2f, Ui.Main, m.Parts);
                m.Scan = Ui.Empty(m.Box, "Scan").gameObject.AddComponent<RawImage>();
                m.Scan.texture = DradeBex.UiKit.Scanline();
                m.Scan.uvRect = new Rect(0f, 0f, 1f, 10f);
                m.Scan.raycastTarget = false;
                Ui.Stretch(m.Scan.rectTransform);
                m.Label = Hud.HudText(m.Root, 18f, Ui.Main, TextAlignmentOptions.Top);
                RectTransform labelRt = m.Label.rectTransform;
                labelRt.anchorMin = labelRt.anchorMax = new Vector2(0.5f, 0.5f);
                // Pivot at the top centre so the label hangs below the y that Place gives it.
                labelRt.pivot = new Vector2(0.5f, 1f);
                labelRt.sizeDelta = new Vector2(600f, 24f);

                // DIRECTION CHEVRON when the mark is behind or off screen, because a corner box would say
                // somewhere when it meant nowhere. Rotated to point at it rather than drawn pointing one way.
                m.Chevron = Ui.Empty(m.Root, "Chevron");
                m.Chevron.anchorMin = m.Chevron.anchorMax = new Vector2(0.5f, 0.5f);
                m.Chevron.sizeDelta = new Vector2(Far, Far);
                Hud.Chevron(m.Chevron, 3f, 16f, Ui.Main);
                // Chevron images join Parts so a colour change tints them along with the corner
                // pieces.
                foreach (Image part in m.Chevron.GetComponentsInChildren<Image>()) { m.Parts.Add(part); }
                m.Chevron.gameObject.SetActive(false);

                All[i] = m;
                m.Root.gameObject.SetActive(live);
                if (live)
                {
                    foreach (Image part in m.Parts) { part.color = m.Color; }
                    m.Label.color = m.Color;
                    string text = m.Text;
                    // Text is nulled first so SetLabel does not take its unchanged-label shortcut.
                    m.Text = null;
                    SetLabel(m, text);
                }
                m.Scan.color = new Color(1f, 1f, 1f, 0f);
            }
        }

        /// <summary>
        /// Per-frame driver. Expired marks are freed even while hidden; placement runs only when
        /// the overlay is drawn.
        /// </summary>
        internal static void Tick()
        {
            if (_canvas == null) { return; }
            float now = Time.unscaledTime;
            StartOfRound round = StartOfRound.Instance;
            Camera camera = round != null ? round.activeCamera : null;
            GameNetcodeStuff.PlayerControllerB local = Client.Local;
            HUDManager manager = HUDManager.Instance;
            // Hidden whenever the HUD is. Our own canvas, a Canvas component only, so nothing of theirs is touched.
            bool shown = manager != null && (manager.HUDContainer == null || manager.HUDContainer.activeInHierarchy);
            // Drawn only with a camera and a local player, the HUD visible, the player outside the
            // terminal, and either the HUD flag set or the player dead.
            bool drawn = camera != null && local != null && shown && !local.inTerminalMenu && (Hud.HudShown || local.isPlayerDead);
            // While the player is alive the marks appear only on the pad and fade with
            // Tablet.Lift; once dead they use the whole canvas at full alpha.
            bool atPad = local != null && !local.isPlayerDead;
            if (atPad) { drawn = drawn && Tablet.Showing; }
            if (_canvas.enabled != drawn) { _canvas.enabled = drawn; }

            Vector2 size = _area.rect.size;
            if (_group != null) { _group.alpha = atPad ? Tablet.Lift : 1f; }
            // The pad's bounds, in this canvas's own units; otherwise the whole canvas.
            Rect bounds = atPad ? Tablet.ViewNow : new Rect(-size / 2f, size);
            foreach (Marker marker in All)
            {
                if (!marker.Live) { continue; }
                if (now >= marker.Until) { Free(marker); continue; }
                if (!drawn) { continue; }

                if (marker.Following)
                {
                    // A destroyed target stops the following, and the mark stays at its last point
                    // until it expires.
                    if (marker.Follow != null) { marker.Point = marker.Follow.position + marker.Offset; }
                    else { marker.Following = false; }
                }
                Place(marker, camera, size, bounds, atPad, now);
            }
        }

        /// <summary>
        /// Projects the mark to canvas coordinates centred on the middle: a viewport point of
        /// (0.75, 0.5) on a 1920x1080 area lands at (480, 0). In view means in front of the camera
        /// and inside bounds; otherwise the mark becomes an edge chevron and the method returns
        /// early.
        /// </summary>
        private static void Place(Marker marker, Camera camera, Vector2 size, Rect bounds, bool tablet, float now)
        {
            Vector3 viewport = camera.WorldToViewportPoint(marker.Point);
            float distance = Vector3.Distance(camera.transform.position, marker.Point);
            Vector2 onCanvas = new Vector2((viewport.x - 0.5f) * size.x, (viewport.y - 0.5f) * size.y);
            bool inView = viewport.z > 0f && bounds.Contains(onCanvas);
            if (marker.Reach > 0f)
            {
                // Beyond Reach the mark is invisible for this frame but stays live.
                if (distance > marker.Reach) { marker.Group.alpha = 0f; return; }
                // Distortion rises with distance past ClearShare of Reach, scaled by Scale, and
                // never drops below the caller's baseline: Reach 50, Scale 1 and 35 m give
                // InverseLerp(20, 50, 35) = 0.5.
                marker.Distort = Mathf.Max(marker.Garble, Mathf.InverseLerp(marker.Reach * ClearShare, marker.Reach, distance) * marker.Scale);
            }
            else { marker.Distort = marker.Garble; }

            // Pad interference above 0.2 adds on top: an interference of 0.5 raises Distort to at
            // least 0.3.
            if (tablet) { marker.Distort = Mathf.Max(marker.Distort, Mathf.Max(0f, Tablet.Interference - 0.2f)); }

            // Far marks read fainter.
            float fade = distance > Far ? 0.6f : 1f;
            // In the last BlinkFor seconds, half of every quarter second drops to a quarter of the
            // alpha, a 4 Hz blink, unless effects are off.
            if (marker.Until - now < BlinkFor && DradeBex.Fx.Mode != DradeBex.FxMode.Off && Mathf.Repeat(now * 4f, 1f) >= 0.5f)
            {
                fade *= 0.25f;
            }
            // Random per-frame flicker: at Distort 1 about 35% of frames draw at 0.35 of the
            // alpha.
            if (marker.Distort > 0f && Random.value < marker.Distort * 0.35f) { fade *= 0.35f; }
            marker.Group.alpha = fade;
            // Box, label and chevron are toggled only when the in-view state changes.
            if (marker.Box.gameObject.activeSelf != inView)
            {
                marker.Box.gameObject.SetActive(inView);
                marker.Label.gameObject.SetActive(inView);
                marker.Chevron.gameObject.SetActive(!inView);
            }

            // Off screen (or behind the camera): clamp to the screen edge and point there instead of a box,
            // so there is always one answer to "where is the thing" rather than nothing drawn at all.
            if (!inView)
            {
                Vector2 center = bounds.center;
                // Behind the camera the viewport point is mirrored, so point back the way of its position.
                Vector2 toward = viewport.z > 0f ? onCanvas - center : center - onCanvas;
                // A target at the very centre has no direction, so the chevron points down.
                if (toward.sqrMagnitude < 1f) { toward = new Vector2(0f, -1f); }
                float inset = tablet ? 40f : EdgeInset;
                float rimX = bounds.width / 2f - inset;
                float rimY = bounds.height / 2f - inset;
                // Scales the direction until it meets the nearer side of the inset rectangle. With
                // 1920x1080 bounds and inset 60, rimX is 900 and rimY 480; toward (1000, 200)
                // gives min(0.9, 2.4) = 0.9, so the chevron sits at (900, 180) from the centre.
                float scale = Mathf.Min(rimX / Mathf.Max(Mathf.Abs(toward.x), 0.001f), rimY / Mathf.Max(Mathf.Abs(toward.y), 0.001f));
                Vector2 edge = center + toward * scale;
                // Off the pad the chevron never drops into the BottomBand strip at the foot of the
                // canvas.
                if (!tablet) { edge.y = Mathf.Max(edge.y, -size.y / 2f + BottomBand); }
                marker.Root.anchoredPosition = edge;
                // Zero rotation for a target straight up, -90 degrees for one to the right.
                marker.Chevron.localRotation = Quaternion.Euler(0f, 0f, -Mathf.Atan2(toward.x, toward.y) * Mathf.Rad2Deg);
                return;
            }

            // Jitter of up to Far times Distort pixels, drawn afresh every frame.
            if (marker.Distort > 0f) { onCanvas += Random.insideUnitCircle * (Far * marker.Distort); }
            marker.Root.anchoredPosition = onCanvas;

            // Full size close by, pulled in as they recede.
            float boxSize = Mathf.Lerp(40f, 22f, Mathf.InverseLerp(5f, 40f, distance));
            // A world size holds the mark's own size in the scene: fixed metres across it, scaled by the distance
            // it is at, instead of a fixed fraction of the screen. Floored and capped.
            if (marker.World > 0f)
            {
                // Replaces the default size, which runs from 40 px at 5 m or closer to 22 px at 40
                // m or farther (31 px at 22.5 m). World 2 at 10 m with a 60° field of view gives 2
                // / (2 × 10 × 0.577) ≈ 0.17 of the height, about 187 px on 1080. Distance floors
                // at 0.5 m.
                boxSize = Mathf.Clamp(marker.World / (2f * Mathf.Max(0.5f, distance)
                    * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad)) * size.y, 24f, 360f);
            }

            // Spawn-in draw with a brief scan line - skipped when effects are off.
            float age = now - marker.Start;
            // Settle runs from 0 to 1 over SnapSeconds after Start, or is 1 at once with effects
            // off.
            float settle = DradeBex.Fx.Mode == DradeBex.FxMode.Off ? 1f : Mathf.Clamp01(age / SnapSeconds);
            // The box starts at SpawnScale times its size and eases down to it: at age 0 a 40 px
            // box is drawn at 88 px.
            boxSize *= Mathf.Lerp(SpawnScale, 1f, DradeBex.Fx.OutCubic(settle));
            marker.Box.sizeDelta = new Vector2(boxSize, boxSize);
            // The scan line starts half opaque and fades out as settle reaches 1; its colour is
            // reassigned only when the alpha changes.
            float lineAlpha = settle < 1f ? 0.5f * (1f - settle) : 0f;
            if (marker.Scan.color.a != lineAlpha)
            {
                marker.Scan.color = new Color(marker.Color.r, marker.Color.g, marker.Color.b, lineAlpha);
            }

            // Four pixels below the bottom edge of the box, measured from the mark's centre.
            float labelY = -boxSize / 2f - 4f;
            // On the pad, a label over the lock box moves above it, or below it where there is no room above.
            Rect lockBox = tablet ? Tablet.LockBox : default(Rect);
            if (lockBox.width > 0f && lockBox.Overlaps(new Rect(onCanvas - new Vector2(boxSize, boxSize) / 2f, new Vector2(boxSize, boxSize))))
            {
                // Offsets are relative to the mark's root at onCanvas: the label goes 28 above
                // LockTop if that stays within LockRoof, otherwise 30 below LockBottom.
                labelY = Tablet.LockTop + 28f <= Tablet.LockRoof ? Tablet.LockTop + 28f - onCanvas.y : Tablet.LockBottom - 30f - onCanvas.y;
            }
            marker.Label.rectTransform.anchoredPosition = new Vector2(0f, labelY);
            // Above 0.05 distortion the label shows noise and the clear distance text is skipped.
            if (marker.Distort > 0.05f)
            {
                Garble(marker, distance, now);
                return;
            }
            if (marker.Distance)
            {
                int metres = Mathf.RoundToInt(distance);
                // SetText with the cached format runs only when the rounded metres change.
                if (metres != marker.Meters)
                {
                    marker.Meters = metres;
                    marker.Label.SetText(marker.Format, metres);
                }
            }
            else if (marker.Meters == int.MinValue)
            {
                // Without distance the clear text is restored once after noise was shown.
                marker.Meters = 0;
                marker.Label.text = marker.Format;
            }
        }

        // Per-character noise, repainted at a fixed rate.
        private static void Garble(Marker marker, float distance, float now)
        {
            // Repaints at most eight times a second, and between repaints the last noise stays.
            if (now < marker.NextGarble) { return; }
            marker.NextGarble = now + 0.125f;
            string safe = marker.Text ?? "";
            if (marker.Distance)
            {
                // Distance is coarsened while garbled: 37 m shows as ~40 at Distort 0.6 or below
                // and as ~50 above it, never less than one step.
                int step = marker.Distort > 0.6f ? 50 : 10;
                safe = safe + "  ·  ~" + Mathf.Max(step, Mathf.RoundToInt(distance / step) * step) + " m";
            }
            // Only the first 64 characters fit the buffer; longer text is cut.
            int length = Mathf.Min(safe.Length, marker.Garbled.Length);
            for (int i = 0; i < length; i++)
            {
                char keep = safe[i];
                // Spaces stay so word shapes survive; other characters are swapped with
                // probability Distort × 0.55.
                marker.Garbled[i] = keep != ' ' && Random.value < marker.Distort * 0.55f
                    ? Noise[Random.Range(0, Noise.Length)] : keep;
            }
            marker.Label.SetCharArray(marker.Garbled, 0, length);
            // Forces the clear label to be rewritten once distortion falls back.
            marker.Meters = int.MinValue;
        }


        // MarkerTest (debug): puts one marker dead ahead of the camera, one behind it (so the edge clamp and
        // the chevron are exercised), and the nearest loose scrap (so a following mark is exercised too).
        internal static string Test()
        {
            GameNetcodeStuff.PlayerControllerB local = Client.Local;
            if (local == null) { return "no player"; }
            Transform cam = local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform;
            Show("test:ahead", cam.position + cam.forward * 10f, null, "TEST  ·  HERE", Ui.Main, 4f);
            Show("test:behind", cam.position - cam.forward * 15f, null, "TEST  ·  BEHIND", Ui.Warn, 4f);
            GrabbableObject nearest = null;
            float best = 40f;
            foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (item == null || item.isHeld || !item.itemProperties.isScrap) { continue; }
                float d = Vector3.Distance(item.transform.position, local.transform.position);
                if (d >= best) { continue; }
                best = d;
                nearest = item;
            }
            if (nearest != null)
            {
                Show("test:item", nearest.transform.position, nearest.transform, "TEST  ·  SCRAP $" + nearest.scrapValue,
                    Ui.Main, 4f, true, Vector3.up * 0.3f);
            }
            return Live + " marks up" + (nearest != null ? ", one on a " + nearest.itemProperties.itemName : "");
        }

        /// <summary>
        /// One pool slot: the UI objects Build creates, plus the state that Show writes and Place
        /// reads every frame.
        /// </summary>
        private sealed class Marker    // one of the [Pool]
        {
            internal RectTransform Root;
            internal RectTransform Box;
            internal RectTransform Chevron;
            internal CanvasGroup Group;
            internal TextMeshProUGUI Label;
            internal RawImage Scan;        // spawn-in scan line
            internal string Key;
            /// <summary>
            /// Prebuilt SetText format; null means SetLabel must rebuild it.
            /// </summary>
            internal string Format;
            internal string Text;
            internal Transform Follow;
            /// <summary>
            /// Kept apart from Follow so a destroyed target is noticed once and the mark falls back
            /// to its last Point.
            /// </summary>
            internal bool Following;
            internal bool Distance;
            internal readonly List<Image> Parts = new List<Image>();
            internal bool Live;
            internal Vector3 Point;
            internal Vector3 Offset;
            internal Color Color;
            /// <summary>
            /// Time the mark was claimed; it drives the spawn animation and the eviction order.
            /// </summary>
            internal float Start;
            internal float Until;
            internal float Distort;
            internal float World;
            internal float NextGarble;
            internal float Reach;
            internal float Scale;
            /// <summary>
            /// The caller's baseline distortion; Distort holds this frame's value after range and
            /// interference.
            /// </summary>
            internal float Garble;
            /// <summary>
            /// Last rounded distance written; int.MinValue forces a rewrite.
            /// </summary>
            internal int Meters = int.MinValue;
            internal char[] Garbled = new char[64];
        }
    }
}
