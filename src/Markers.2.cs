using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex;

/// <summary>
/// World waypoints: gold corner brackets over a spot or a thing, its meters and label riding just
/// under them. One whole-screen canvas for all of them, built once. Up to <see cref="Pool"/> at once.
/// </summary>
internal static class Markers
{
    /// <summary>
    /// Fixed slot count; Show evicts the oldest mark once all twelve are live.
    /// </summary>
    internal const int Pool = 12;
    static readonly Marker[] All = new Marker[Pool];

    sealed class Marker
    {
        // Meters and labels are TMPro text: every change is a re-layout and a GC alloc.
        // So: the node holds its own CanvasGroup, and we write text/alpha only across a change.
        internal RectTransform Root, Box, Chevron;
        internal CanvasGroup Group;
        internal TextMeshProUGUI Label;
        internal RawImage Scan;
        internal string Key, Format, Text;        // Format is "Label  ·  {0} m" for a distance mark, or the label itself.
        internal Transform Follow;                // The thing a mark rides.
        internal bool Following, Distance;
        internal readonly List<Image> Parts = new List<Image>();
        internal bool Live;
        internal Vector3 Point, Offset;
        internal Color Color;
        internal float Start, Until;
        internal float Distort;                   // 0 sharp, 1 too far or too broken off to read.
        internal float World;                     // World size, 0 shows its own range.
        internal int Meters = int.MinValue;
        internal float NextGarble;
        internal char[] Garbled = new char[64];
        internal float Reach;                     // 0 never fades by distance.
        internal float Scale;                     // Max distortion at Reach.
        internal float Garble;                    // The floor the last caller asked for.
    }

    /// <summary>When a live mark started, or -1 when it isn't up.</summary>
    internal static float TestStart(string key)
    {
        Marker marker = Find(key);
        // -1 also covers a key that was never shown or was already freed.
        return marker == null || !marker.Live ? -1f : marker.Start;
    }

    /// <summary>
    /// Show a waypoint at a world point, under a label, for a few seconds. `follow` is a transform
    /// riding along with some offset. A mark keeps its slot across calls: same key, same mark.
    /// </summary>
    internal static void Show(string key, Vector3 point, Transform follow, string label, Color color, float seconds, bool distance = true, Vector3 offset = default, float distort = 0f, float world = 0f, float reach = 0f, float scale = 0f)
    {
        if (key == null || key.Length == 0) { return; }
        if (_canvas == null) { Build(); }
        // With no idle slot this takes the oldest live mark, so its old key simply stops matching.
        Marker marker = Find(key) ?? Free();
        // True for an idle slot or one just taken from another key; false for a refresh of the
        // same key.
        bool fresh = !marker.Live || marker.Key != key;

        marker.Key = key;
        marker.Live = true;
        marker.Follow = follow;
        marker.Following = follow != null;
        marker.Offset = offset;
        marker.Point = follow != null ? follow.position + offset : point;
        // Never under half a second: a call with 0 or negative seconds still shows for 0.5 s.
        marker.Until = Time.unscaledTime + Mathf.Max(0.5f, seconds);
        // Garble keeps the caller's floor; Place recomputes Distort from it every frame.
        marker.Distort = marker.Garble = Mathf.Clamp01(distort);
        marker.Reach = Mathf.Max(0f, reach);
        marker.Scale = scale;
        marker.World = Mathf.Max(0f, world);
        // A null Format makes SetLabel rebuild even when the words are unchanged.
        if (marker.Distance != distance || fresh) { marker.Format = null; }   // The format carries this.
        // Must be set before SetLabel, which picks the format from Distance.
        marker.Distance = distance;
        SetLabel(marker, label);

        if (marker.Color != color || fresh)
        {
            marker.Color = color;
            foreach (Image part in marker.Parts) { part.color = color; }
            marker.Label.color = color;
            // Alpha 0 keeps the scanline hidden until Place sets the flash.
            marker.Scan.color = new Color(color.r, color.g, color.b, 0f);
        }
        if (fresh)
        {
            // Start also ranks marks for eviction, so a refreshed mark keeps its age and is still
            // first to go.
            marker.Start = Time.unscaledTime;   // So the reveal plays.
            marker.Root.gameObject.SetActive(true);
        }
    }

    /// <summary>Change a live mark's words, without touching anything else.</summary>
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
        foreach (Marker marker in All) { if (marker != null && marker.Live) { Free(marker); } }
    }

    /// <summary>Is this one up, right now?</summary>
    internal static bool Has(string key) => Find(key) != null;

    /// <summary>What is up this frame, for testing.</summary>
    internal static string TestLive()
    {
        var names = new List<string>();
        foreach (Marker marker in All)
        {
            if (marker != null && marker.Live && Time.unscaledTime < marker.Until)
            {
                names.Add(marker.Key + " '" + marker.Text + "'");
            }
        }
        return names.Count == 0 ? "no marks" : string.Join("; ", names);
    }

    /// <summary>
    /// Counts every mark Tick hasn't freed yet, expired or not; TestLive leaves expired ones out.
    /// </summary>
    internal static int Live
    {
        get { int live = 0; foreach (Marker marker in All) { if (marker != null && marker.Live) { live++; } } return live; }
    }

    static Marker Find(string key)
    {
        // Freed marks have a null key and fail the Live test, so they never match.
        foreach (Marker marker in All) { if (marker != null && marker.Live && marker.Key == key) { return marker; } }
        return null;
    }

    /// <summary>An idle mark if there is one, else the oldest one.</summary>
    static Marker Free()
    {
        Marker old = null;
        foreach (Marker marker in All)
        {
            if (!marker.Live) { return marker; }
            if (old == null || marker.Start < old.Start) { old = marker; }
        }
        return old;
    }

    static void Free(Marker marker)
    {
        marker.Live = false;
        marker.Follow = null;       // Let go of what it rode now, not on reuse.
        marker.Key = null;
        // Root is null before Build has run.
        if (marker.Root != null) { marker.Root.gameObject.SetActive(false); }   // The reveal replays next time.
    }

    /// <summary>The words over the bracket. "Node  ·  {0} m" for a distance mark, the words themselves else.</summary>
    static void SetLabel(Marker marker, string label)
    {
        label = label ?? "";
        // Skip only when the words match and a format exists; a nulled Format forces a rebuild.
        if (marker.Text == label && marker.Format != null) { return; }
        marker.Text = label;
        // "A{1}" becomes "A(1)", so a label can't inject a format argument.
        string safe = label.Replace("{", "(").Replace("}", ")");   // SetText parses braces.
        // "Node" gives "Node  ·  {0} m"; an empty label gives just "{0} m".
        marker.Format = marker.Distance ? (safe.Length > 0 ? safe + "  ·  {0} m" : "{0} m") : safe;
        // Forces Place to write the new format on its next frame.
        marker.Meters = int.MinValue;
        if (!marker.Distance) { marker.Label.text = safe; }        // A word changes once; no allocation to save.
    }

    static Canvas _canvas;
    static RectTransform _area;
    static CanvasGroup _group;

    /// <summary>What corruption writes over a word once it's broken off: real characters, so it reads as a broken label.</summary>
    static readonly char[] Noise = "#%&@$?!/\\|<>=+*~^".ToCharArray();

    static void Build()
    {
        _canvas = Hud.NewCanvas("BrariDex Markers", 60);
        _area = Ui.Empty(_canvas.transform, "Marks");
        Ui.Stretch(_area);
        // The tablet lifts them through this group.
        _group = _area.gameObject.AddComponent<CanvasGroup>();
        _group.blocksRaycasts = _group.interactable = false;
        for (int i = 0; i < Pool; i++)
        {
            // Slot objects are made once and kept across rebuilds; only their UI is replaced.
            Marker marker = All[i] ?? (All[i] = new Marker());
            bool was = marker.Live;    // Keep the mark through a rebuild instead of losing it for a second.
            marker.Parts.Clear();    // A fresh canvas, fresh images: the list must not keep the old one's.
            marker.Root = Ui.Empty(_area, "Mark");
            marker.Root.anchorMin = marker.Root.anchorMax = new Vector2(0.5f, 0.5f);
            marker.Root.sizeDelta = Vector2.zero;
            marker.Group = marker.Root.gameObject.AddComponent<CanvasGroup>();
            marker.Group.blocksRaycasts = marker.Group.interactable = false;

            marker.Box = Ui.Empty(marker.Root, "Box");
            marker.Box.anchorMin = marker.Box.anchorMax = marker.Box.pivot = new Vector2(0.5f, 0.5f);
            // Starting size only; Place resizes the box every frame.
            marker.Box.sizeDelta = new Vector2(Far, Far);
            Hud.Corners(marker.Box, 8f, 2f, Ui.Main, marker.Parts);

            // The scanline crosses it once as the lock is made, then is off. A reveal, not a fixture.
            marker.Scan = Ui.Empty(marker.Box, "Scan").gameObject.AddComponent<RawImage>();
            marker.Scan.texture = DradeBex.UiKit.Scanline();
            // A uv height of 10 spans the scanline texture ten times over the box.
            marker.Scan.uvRect = new Rect(0f, 0f, 1f, 10f);
            marker.Scan.raycastTarget = false;
            Ui.Stretch(marker.Scan.rectTransform);

            marker.Label = Hud.HudText(marker.Root, 18f, Ui.Main, TextAlignmentOptions.Top);
            marker.Label.rectTransform.anchorMin = marker.Label.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            // Top-centre pivot, so the label hangs below the box; Place sets its offset from the
            // box size.
            marker.Label.rectTransform.pivot = new Vector2(0.5f, 1f);
            marker.Label.rectTransform.sizeDelta = new Vector2(600f, 24f);

            // Off-screen marks point: the chevron turns toward the mark and sits on the edge.
            marker.Chevron = Ui.Empty(marker.Root, "Chevron");
            marker.Chevron.anchorMin = marker.Chevron.anchorMax = new Vector2(0.5f, 0.5f);
            marker.Chevron.sizeDelta = new Vector2(Far, Far);
            Hud.Chevron(marker.Chevron, 3f, 16f, Ui.Main);
            // The chevron's images join Parts so a colour change reaches them too.
            foreach (Image part in marker.Chevron.GetComponentsInChildren<Image>()) { marker.Parts.Add(part); }
            marker.Chevron.gameObject.SetActive(false);

            All[i] = marker;
            marker.Root.gameObject.SetActive(was);    // Still live after a rebuild: keep it up.
            if (was)
            {
                foreach (Image part in marker.Parts) { part.color = marker.Color; }
                marker.Label.color = marker.Color;
                // Nulling Text defeats SetLabel's early return, so the new label gets its text and
                // format.
                string label = marker.Text; marker.Text = null; SetLabel(marker, label);
            }
            // Place writes the mark's colour with the flash alpha when a reveal plays.
            marker.Scan.color = new Color(1f, 1f, 1f, 0f);    // The crossing flash starts it when there's a lock.
        }
    }

    // Edge inset for marks off-screen.
    const float EdgeInset = 60f;
    const float BottomBand = 170f;   // Keep clear of the low-left HUD text, but still leave enough room to point.
    const float Far = 30f;           // Past this range a mark dims.
    const float SpawnScale = 2.2f;   // It appears this much too big and settles, in SnapSeconds.
    const float SnapSeconds = 0.15f;
    const float BlinkFor = 1.5f;     // The last beat: it blinks, so it looks about to go.
    const float ClearShare = 0.4f;   // Within this share of their reach, a mark stays sharp.

    internal static void Tick()
    {
        if (_canvas == null) { return; }
        float now = Time.unscaledTime;

        StartOfRound round = StartOfRound.Instance;
        Camera camera = round != null ? round.activeCamera : null;
        PlayerControllerB local = Client.Local;
        HUDManager hud = HUDManager.Instance;
        // A null HUDContainer counts as in game.
        bool game = hud != null && (hud.HUDContainer == null || hud.HUDContainer.activeInHierarchy);   // Death and menus have no world to mark.
        // The tablet is the whole HUD while it's up, marks with it.
        bool shown = camera != null && local != null && game && !local.inTerminalMenu && (Hud.HudShown || local.isPlayerDead);
        // Any living local player sees marks only inside the tablet; a dead one sees them
        // full-screen.
        bool tablet = local != null && !local.isPlayerDead;
        if (tablet) { shown = shown && Tablet.Showing; }
        // Written only on a change.
        if (_canvas.enabled != shown) { _canvas.enabled = shown; }

        Vector2 area = _area.rect.size;
        if (_group != null) { _group.alpha = tablet ? Tablet.Lift : 1f; }
        // Both rects are centred on zero, matching the mid-screen anchors of each Root.
        Rect bounds = tablet ? Tablet.ViewNow : new Rect(-area / 2f, area);   // They ride the tablet's screen while it's up.

        foreach (Marker marker in All)
        {
            if (!marker.Live) { continue; }
            // Expiry runs before the shown test, so marks still lapse while hidden.
            if (now >= marker.Until) { Free(marker); continue; }
            if (!shown) { continue; }
            if (marker.Following)
            {
                // A destroyed transform compares equal to null; the mark then stays at the last
                // point and stops following.
                if (marker.Follow != null) { marker.Point = marker.Follow.position + marker.Offset; }
                else { marker.Following = false; }       // Keep it where the thing last was.
            }
            Place(marker, camera, area, bounds, tablet, now);
        }
    }

    static void Place(Marker marker, Camera camera, Vector2 area, Rect bounds, bool tablet, float now)
    {
        Vector3 view = camera.WorldToViewportPoint(marker.Point);
        float range = Vector3.Distance(camera.transform.position, marker.Point);
        // Canvas units from the centre: view.x 0.75 on a 1920-wide area gives x = 480.
        Vector2 at = new Vector2((view.x - 0.5f) * area.x, (view.y - 0.5f) * area.y);
        // z at or below 0 is behind the camera, where the projected x and y are mirrored.
        bool onScreen = view.z > 0f && bounds.Contains(at);
        // Reach decides whether the signal's there at all, and how far it has to pull before it gives.
        if (marker.Reach > 0f)
        {
            // Past reach it goes invisible before the box or chevron is switched.
            if (range > marker.Reach) { marker.Group.alpha = 0f; return; }
            // Reach 100: sharp within 40 m; at 70 m the added distortion is 0.5 × Scale.
            marker.Distort = Mathf.Max(marker.Garble, Mathf.InverseLerp(marker.Reach * ClearShare, marker.Reach, range) * marker.Scale);
        }
        else { marker.Distort = marker.Garble; }
        // The tablet's interference scatters the marks out of focus the same way.
        if (tablet) { marker.Distort = Mathf.Max(marker.Distort, Mathf.Max(0f, Tablet.Interference - 0.2f)); }
        float alpha = range > Far ? 0.6f : 1f;          // Dimmer the farther off, so up close is what there is to read.
        // Blinks only in the last 1.5 s, and never with effects off.
        if (marker.Until - now < BlinkFor && DradeBex.Fx.Mode != DradeBex.FxMode.Off
            && Mathf.Repeat(now * 4f, 1f) >= 0.5f)       // 4 Hz: an eighth of a second on, an eighth off.
        {
            alpha *= 0.25f;
        }
        // At Distort 1, about 35% of frames drop to 35% alpha.
        if (marker.Distort > 0f && UnityEngine.Random.value < marker.Distort * 0.35f) { alpha *= 0.35f; }   // Flicker through the fog.
        marker.Group.alpha = alpha;

        // Toggled only on a change; box and label go together, the chevron the other way.
        if (marker.Box.gameObject.activeSelf != onScreen)
        {
            marker.Box.gameObject.SetActive(onScreen);
            marker.Label.gameObject.SetActive(onScreen);
            marker.Chevron.gameObject.SetActive(!onScreen);
        }

        if (!onScreen)
        {
            // Direction on screen: from the middle to the mark's spot. A mark behind us has to point the other way.
            Vector2 dir = view.z > 0f ? at - bounds.center : bounds.center - at;
            // A direction too short to point with falls back to straight down.
            if (dir.sqrMagnitude < 1f) { dir = new Vector2(0f, -1f); }
            float inset = tablet ? 40f : EdgeInset;     // Tight to the tablet's edge; clear of the game's corner UI.
            float hx = bounds.width / 2f - inset, hy = bounds.height / 2f - inset;
            // Scale to whichever inset edge it meets first: 1920×1080, inset 60, dir (100,100)
            // gives min(9, 4.8), so the edge is (480, 480). The 0.001 floor avoids dividing by
            // zero.
            float scale = Mathf.Min(hx / Mathf.Max(Mathf.Abs(dir.x), 0.001f), hy / Mathf.Max(Mathf.Abs(dir.y), 0.001f));
            Vector2 edge = bounds.center + dir * scale;
            // Outside the tablet, the chevron never drops into the bottom 170 units.
            if (!tablet) { edge.y = Mathf.Max(edge.y, -area.y / 2f + BottomBand); }
            marker.Root.anchoredPosition = edge;
            // Angle from straight up, clockwise; negated because a positive z turn is
            // counter-clockwise.
            marker.Chevron.localRotation = Quaternion.Euler(0f, 0f, -Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg);
            return;
        }

        // Close up is big enough to point at; far off it shrinks. World frames the thing it marks.
        if (marker.Distort > 0f) { at += UnityEngine.Random.insideUnitCircle * (Far * marker.Distort); }   // Jitter between readouts.
        marker.Root.anchoredPosition = at;
        // 40 units at 5 m or closer, 22 at 40 m or farther; 22.5 m gives 31.
        float size = Mathf.Lerp(40f, 22f, Mathf.InverseLerp(5f, 40f, range));
        if (marker.World > 0f)      // Frame the thing itself: its angular size at this distance, so its box is its outline.
        {
            float halfTan = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Vertical field of view against area height: 2 m at 10 m with fov 60 is 2 / 11.55 ×
            // 1080 ≈ 187, clamped to 24–360. The 0.5 m floor avoids dividing by zero up close.
            size = Mathf.Clamp(marker.World / (2f * Mathf.Max(0.5f, range) * halfTan) * area.y, 24f, 360f);
        }
        float elapsed = now - marker.Start;
        // With effects off, there is no overshoot and no flash.
        float snap = DradeBex.Fx.Mode == DradeBex.FxMode.Off ? 1f
            : Mathf.Clamp01(elapsed / SnapSeconds);
        // snap 0 draws it at 2.2×, easing to 1× over 0.15 s.
        size *= Mathf.Lerp(SpawnScale, 1f, DradeBex.Fx.OutCubic(snap));    // Appear too big, settle: a lock, not a label.
        marker.Box.sizeDelta = new Vector2(size, size);
        // The scanline: one flash over the mark as it locks, then gone.
        float flash = snap < 1f ? 0.5f * (1f - snap) : 0f;
        // Written only on a change, not every frame.
        if (marker.Scan.color.a != flash)
        {
            marker.Scan.color = new Color(marker.Color.r, marker.Color.g, marker.Color.b, flash);
        }
        marker.Label.rectTransform.anchoredPosition = new Vector2(0f, -size / 2f - 4f);
        if (marker.Distort > 0.05f) { Garble(marker, range, now); return; }     // Break it off rather than count bogus meters.
        if (marker.Distance)
        {
            int meters = Mathf.RoundToInt(range);
            // Text is rewritten only when the rounded metre changes.
            if (meters != marker.Meters)
            {
                marker.Meters = meters;
                marker.Label.SetText(marker.Format, meters);    // The format already carries any label and its braces.
            }
        }
        else if (marker.Meters == int.MinValue) { marker.Meters = 0; marker.Label.text = marker.Format; }
    }

    /// <summary>
    /// Break the readout off without inventing one: corrupt what it was showing, at a rate that rises with <c>Distort</c>.
    /// The distance comes only rounded, coarser the worse it gets.
    /// </summary>
    static void Garble(Marker marker, float distance, float now)
    {
        if (now < marker.NextGarble) { return; }   // Eight times a second is plenty.
        marker.NextGarble = now + 0.125f;

        string text = marker.Text ?? "";
        if (marker.Distance)
        {
            // 137 m reads ~140 at step 10, ~150 at step 50; Max keeps it at least one step, so 3 m
            // reads ~10.
            int step = marker.Distort > 0.6f ? 50 : 10;      // Instrumentation going: rounds, then coarser.
            text = text + "  ·  ~" + Mathf.Max(step, Mathf.RoundToInt(distance / step) * step) + " m";
        }
        // Text past the 64-character buffer is cut off.
        int count = Mathf.Min(text.Length, marker.Garbled.Length);
        for (int i = 0; i < count; i++)
        {
            char c = text[i];
            // Spaces are kept so the word shapes survive; each other character flips with chance
            // Distort × 0.55.
            marker.Garbled[i] = c != ' ' && UnityEngine.Random.value < marker.Distort * 0.55f ? Noise[UnityEngine.Random.Range(0, Noise.Length)] : c;
        }
        // SetCharArray writes straight in: no string, no allocation.
        marker.Label.SetCharArray(marker.Garbled, 0, count);
        marker.Meters = int.MinValue;               // The real number comes back once it's sharp again.
    }

    /// <summary>Throw a few marks around: two held fixed ahead and behind, and one on the nearest scrap.</summary>
    internal static string Test()
    {
        PlayerControllerB local = Client.Local;
        if (local == null) { return "no player"; }
        Transform cam = local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform;

        Show("test:ahead", cam.position + cam.forward * 10f, null, "TEST  ·  HERE", Ui.Main, 4f);
        Show("test:behind", cam.position - cam.forward * 15f, null, "TEST  ·  BEHIND", Ui.Warn, 4f);

        GrabbableObject nearest = null;
        // Only loose scrap within 40 m of the player counts.
        float best = 40f;
        foreach (GrabbableObject grab in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if (grab == null || grab.isHeld || !grab.itemProperties.isScrap) { continue; }
            float range = Vector3.Distance(grab.transform.position, local.transform.position);
            if (range < best) { best = range; nearest = grab; }
        }
        if (nearest != null)
        {
            Show("test:item", nearest.transform.position, nearest.transform, "TEST  ·  SCRAP $" + nearest.scrapValue,
                Ui.Main, 4f, offset: Vector3.up * 0.3f);
        }
        return Live + " marks up" + (nearest != null ? ", one on a " + nearest.itemProperties.itemName : "");
    }
}
