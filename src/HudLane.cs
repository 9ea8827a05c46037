using System.Collections.Generic;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex;

// Everything BrariDex says on the HUD. Three lanes, each with a
// different promise, so one stop never fights another for the same line of
// screen:
//   - the CARD is the slow one: promotions, verdicts, Employee of the Day.
//     It hangs from the top edge.
//   - the STATUS line is the quick one: level-ups, stops, warnings, one
//     line in the middle of the screen.
//   - the FEED is the record: every ledger line, small, hanging under the
//     help-tips, sliding in.
internal static class HudLane
{
    private const float CardSeconds = 3f;
    private const float LaneY = -250f;
    private const float StatusY = 120f;
    private const float FeedSeconds = 3f;
    private const int FeedCount = 3;

    private static Canvas _canvas;
    private static CanvasGroup _group;
    private static bool _subscribed;

    // ---- the card ----
    private static RectTransform _card;
    private static CanvasGroup _cardGroup;
    private static RectMask2D _wipe;
    private static Image _cardFrame;
    private static TextMeshProUGUI _cardTitle;
    private static TextMeshProUGUI _cardBody;
    private sealed class Card { internal string Title; internal string Body; internal Color Color; internal bool Low; internal bool Relay; internal float Seconds; }
    private static readonly List<Card> Waiting = new();
    private static Card _showing;
    private static float _cardStart;
    private static float _cardWidth;
    private static float _nextCard;

    // ---- the status line ----
    private static TextMeshProUGUI _status;
    private static float _statusStart;
    private static float _statusUntil;

    // ---- the glow behind it ----
    private static readonly RawImage[] Strips = new RawImage[4];
    private static Color _glowColor;
    private static float _glowPeak;
    private static float _glowStart;
    private static float _glowSeconds;
    private static Texture2D _edgeVertical;
    private static Texture2D _edgeHorizontal;

    // ---- the feed ----
    private sealed class FeedRow { internal RectTransform Rect; internal TextMeshProUGUI Text; internal float Start = -99f; }
    private static readonly FeedRow[] Feed = new FeedRow[FeedCount];
    private static readonly FeedRow[] Order = new FeedRow[FeedCount];
    private static float _feedTop = -260f;
    private static float _nextFeedTop;

    private static void Ready()
    {
        if (_canvas == null) Build();
        if (_subscribed) return;
        _subscribed = true;
        Client.Noted += OnNote;
    }

    // ---- the card, sent ----
    // Cards wait in the order they came; once three are waiting the first low
    // card is thrown away.
    internal static void Lane(string title, string? body = null, Color? color = null, bool low = false, bool relay = false, float seconds = CardSeconds)
    {
        if (string.IsNullOrEmpty(title) || !Settings.HudEvents.Value) return;
        Ready();
        Waiting.Add(new Card { Title = title, Body = body ?? "", Color = color ?? Ui.Main, Low = low, Relay = relay, Seconds = seconds });
        // The trim starts once three cards wait; each pass drops the oldest
        // low card, and it stops when none is left even if the queue stays long.
        while (Waiting.Count > 2)
        {
            int lowIndex = Waiting.FindIndex(card => card.Low);
            if (lowIndex < 0) break;
            Waiting.RemoveAt(lowIndex);
        }
    }

    private static void LaneTick(float now, bool busy)
    {
        // Showing now?
        if (_showing != null)
        {
            float age = now - _cardStart;
            // A card that is not relayed yields to the ship: if something goes
            // off while it is up, it goes back to waiting and comes back later
            // (unless it was nearly done). Relayed news never yields.
            if (age >= _showing.Seconds || (busy && !_showing.Relay))
            {
                // A card cut off with more than half a second left goes back to the front and
                // later replays its full time; one within 0.5s of its end is simply dropped.
                if (age < _showing.Seconds - 0.5f) Waiting.Insert(0, _showing);
                _showing = null;
                // A quarter-second gap before the next card can come up.
                _nextCard = now + 0.25f;
            }
            else
            {
                // A card-stock wipe.
                float wipe = Fx.Mode == FxMode.Off ? 1f : Fx.OutCubic(Mathf.Clamp01(age / (Fx.Full ? 0.25f : 0.12f)));
                // Right padding on the RectMask2D hides everything past the wipe. Wipe 0 masks the
                // whole width, 1 shows it all; the reveal takes 0.25s with full effects, 0.12s
                // otherwise.
                Vector4 padding = new(0, 0, _cardWidth * (1f - wipe), 0);
                // The padding is written only when it changes.
                if (_wipe.padding != padding) _wipe.padding = padding;
                // Fades out over the last quarter second. Example: a 3s card at age 2.9 has alpha
                // 0.4.
                _cardGroup.alpha = Mathf.Clamp01((_showing.Seconds - age) / 0.25f);
                return;
            }
        }
        if (_cardGroup.alpha > 0f)
        {
            // A card cut off early may still be partly visible; it fades at 6 per second, about
            // 0.17s from full.
            _cardGroup.alpha = Mathf.MoveTowards(_cardGroup.alpha, 0f, Time.unscaledDeltaTime * 6f);
        }

        if (now < _nextCard || Waiting.Count == 0) return;

        // Showing the next good card. While the ship is busy only relayed news goes up.
        int pick = busy ? Waiting.FindIndex(card => card.Relay) : 0;
        if (pick < 0) return;
        _showing = Waiting[pick];
        Waiting.RemoveAt(pick);
        _cardStart = now;
        _cardTitle.text = _showing.Title;
        _cardTitle.color = _showing.Color;
        _cardFrame.color = _showing.Color;
        _cardBody.text = _showing.Body;
        bool hasBody = _showing.Body.Length > 0;
        _cardBody.gameObject.SetActive(hasBody);
        // Widest text plus 40 of margin, held between 280 and 820. Example: a title 300 wide gives
        // a 340 card.
        _cardWidth = Mathf.Clamp(Mathf.Max(_cardTitle.GetPreferredValues(_showing.Title).x,
            hasBody ? _cardBody.GetPreferredValues(_showing.Body).x : 0f) + 40f, 280f, 820f);
        _card.sizeDelta = new Vector2(_cardWidth, hasBody ? 62f : 38f);
        // Starts fully masked so the first frame does not show the whole card before the wipe.
        _wipe.padding = new Vector4(0, 0, _cardWidth, 0);
        _cardGroup.alpha = 1f;
        // One soft bleep when the card comes up - the only sound a card makes.
        Sfx.Play(Cue.Bleep, 0.35f);
    }

    // ---- the status line, sent ----
    // One line, swapped now: the next one replaces this one. The large
    // messages (promoted, hit) belong on the card.
    internal static void Status(string text, Color? color = null, float seconds = 2.5f, bool glow = false, Cue? sound = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        Ready();
        Color c = color ?? Ui.Main;
        _status.text = text;
        _status.color = c;
        _statusStart = Time.unscaledTime;
        // Any message stays at least half a second.
        _statusUntil = _statusStart + Mathf.Max(0.5f, seconds);
        if (glow) Glow(c, 0.15f);
        if (sound.HasValue) Sfx.Play(sound.Value, 0.7f);
        Plugin.Log.LogInfo("HUD status: " + text);
    }

    private static void StatusTick(float now)
    {
        // Fades in over 0.1s and out over the last 0.3s. Example: 2.5s holds full alpha from 0.1s
        // to 2.2s.
        float alpha = now < _statusUntil ? Mathf.Min(1f, Mathf.Min((now - _statusStart) / 0.1f, (_statusUntil - now) / 0.3f)) : 0f;
        if (_status.alpha != alpha) _status.alpha = alpha;
    }

    // ---- the glow behind it ----
    internal static void Glow(Color color, float peak = 0.12f, float seconds = 0.45f)
    {
        if (Fx.Mode == FxMode.Off) return;
        Ready();
        // A strong red is swapped for the warning colour.
        if (color.r > 0.7f && color.g < 0.35f) color = Ui.Warn;
        _glowColor = color;
        // Whatever peak a caller asks for, the glow never passes 0.15 alpha.
        _glowPeak = Mathf.Min(peak, 0.15f);
        _glowStart = Time.unscaledTime;
        // The floor keeps GlowTick's divisor from being zero.
        _glowSeconds = Mathf.Max(0.1f, seconds);
    }

    private static void GlowTick(float now)
    {
        float t = (now - _glowStart) / _glowSeconds;
        // Rises linearly over the first 20% of the time, then falls over the other 80%. With 0.45s
        // and peak 0.15 the top is reached at 0.09s.
        float alpha = t >= 1f || t < 0f ? 0f : _glowPeak * (t < 0.2f ? t / 0.2f : 1f - (t - 0.2f) / 0.8f);
        for (int i = 0; i < Strips.Length; i++)
        {
            RawImage? strip = Strips[i];
            if (strip == null) continue;
            bool on = alpha > 0f;
            if (strip.enabled != on) strip.enabled = on;
            if (!on) continue;
            strip.color = new Color(_glowColor.r, _glowColor.g, _glowColor.b, alpha);
        }
    }

    // ---- the feed, sent ----
    internal static void FeedLine(string label, int xp = 0)
    {
        if ((string.IsNullOrEmpty(label) && xp <= 0) || !Settings.HudEvents.Value) return;
        Ready();
        // The oldest slot is the dimmest row, so it takes the new line.
        FeedRow row = Feed[0];
        // Smallest Start is the oldest; on a tie the earlier slot is kept.
        foreach (FeedRow f in Feed) if (f.Start < row.Start) row = f;
        // A line with XP but an empty label still shows, with the XP part alone before the
        // separator.
        row.Text.text = xp > 0 ? $"+{xp} XP LOGGED  ·  {label}" : label;
        row.Start = Time.unscaledTime;
        Sfx.Play(Cue.Tick, 0.4f);
    }

    // Every Note the shift says, the HUD feed says too.
    private static void OnNote(Note note)
    {
        if (note is not null) FeedLine(note.Label, note.Xp);
    }

    private static void FeedTick(float now)
    {
        // The feed hangs under the help-tips. The bottom of the tips stack is
        // measured from the live canvas, re-measured once a second; it falls
        // back to -260.
        if (now >= _nextFeedTop)
        {
            _nextFeedTop = now + 1f;
            _feedTop = TipsBottom();
        }

        // Newest first: it takes the top row and pushes the others down.
        for (int i = 0; i < FeedCount; i++) Order[i] = Feed[i];
        // Insertion sort of the copy by Start, newest first; Feed itself never moves, so
        // FeedLine's oldest-slot search still sees every row.
        for (int i = 1; i < Order.Length; i++)
            for (int j = i; j > 0 && Order[j].Start > Order[j - 1].Start; j--) (Order[j], Order[j - 1]) = (Order[j - 1], Order[j]);

        for (int i = 0; i < Order.Length; i++)
        {
            FeedRow row = Order[i];
            float age = now - row.Start;
            if (age >= FeedSeconds)
            {
                if (row.Text.alpha != 0f) row.Text.alpha = 0f;
                continue;
            }
            float slide = Fx.Mode == FxMode.Off ? 1f : Fx.OutCubic(Mathf.Clamp01(age / 0.18f));
            // Rows are placed by rank, 20 apart down from the tips; x slides from -24 to -30 while
            // easing in.
            row.Rect.anchoredPosition = new Vector2(-30f + 6f * (1f - slide), _feedTop - 20f * i);
            // The lower of the slide-in and a fade over the last 0.4s.
            row.Text.alpha = Mathf.Min(slide, Mathf.Clamp01((FeedSeconds - age) / 0.4f));
        }
    }

    /// <summary>
    /// Where the live control line ends, in this canvas's coordinates. The
    /// feed rows hang from the top edge, so the result is a distance down
    /// from there.
    /// </summary>
    private static float TipsBottom()
    {
        HUDManager manager = HUDManager.Instance;
        TextMeshProUGUI[]? lines = manager != null ? manager.controlTipLines : null;
        // Without tips lines or a usable scale the feed keeps its default of -260.
        if (lines == null || lines.Length == 0 || _canvas == null || _canvas.scaleFactor <= 0f) return -260f;

        Vector3[] corners = new Vector3[4];
        float low = float.MaxValue;
        foreach (TextMeshProUGUI line in lines)
        {
            if (line == null || line.canvas == null) continue;
            Canvas root = line.canvas.rootCanvas;
            // For an overlay canvas the screen-point conversion takes a null camera.
            Camera camera = root.renderMode == RenderMode.ScreenSpaceOverlay ? null! : root.worldCamera;
            line.rectTransform.GetWorldCorners(corners);
            // corners[0] is the bottom-left corner; the lowest one across all lines ends the tips
            // stack.
            low = Mathf.Min(low, RectTransformUtility.WorldToScreenPoint(camera, corners[0]).y);
        }
        if (low == float.MaxValue) return -260f;

        // Screen pixels divided by scaleFactor give canvas units measured from the bottom;
        // subtracting the height makes that a distance down from the top. Example: low 800px,
        // scale 2, height 540 gives 400 - 540 = -140, returned as -150.
        float canvasLow = low / _canvas.scaleFactor;
        float height = ((RectTransform)_canvas.transform).rect.height;
        float bottom = canvasLow - height;
        // A game canvas mid-rebuild reads as thousands; keep a margin and clamp
        // so one bad read cannot throw the feed off the screen.
        return bottom < -40f && bottom > -700f ? bottom - 10f : -260f;
    }

    // ---- build ----
    private static void Build()
    {
        _canvas = Hud.NewCanvas("BrariDex HUD Events", 69);
        _group = _canvas!.gameObject.AddComponent<CanvasGroup>();
        // The HUD layer never takes clicks or focus from the game.
        _group.blocksRaycasts = _group.interactable = false;
        RectTransform root = (RectTransform)_canvas.transform;

        // The card.
        _card = Ui.Empty(root, "Card");
        // Hung from its top edge at the top centre, so LaneY sets the distance down from the top
        // of the screen.
        _card.anchorMin = _card.anchorMax = _card.pivot = new Vector2(0.5f, 1f);
        _card.anchoredPosition = new Vector2(0f, LaneY);
        _card.sizeDelta = new Vector2(400f, 62f);
        _cardGroup = _card.gameObject.AddComponent<CanvasGroup>();
        _cardGroup.alpha = 0f;
        _wipe = _card.gameObject.AddComponent<RectMask2D>();
        Ui.Stretch(Ui.Panel(_card, "Back", new Color(0f, 0f, 0f, 0.6f)).rectTransform);
        _cardFrame = Ui.Frame(_card, Ui.Main);
        _cardTitle = Hud.HudText(_card, 20f, Ui.Main, TextAlignmentOptions.Center);
        RectTransform cardTitle = _cardTitle.rectTransform;
        cardTitle.anchorMin = new Vector2(0f, 1f);
        cardTitle.anchorMax = new Vector2(1f, 1f);
        cardTitle.pivot = new Vector2(0.5f, 1f);
        cardTitle.sizeDelta = new Vector2(0f, 30f);
        cardTitle.anchoredPosition = new Vector2(0f, -5f);
        _cardTitle.characterSpacing = 2f;
        _cardBody = Hud.HudText(_card, 15f, Ui.Ink, TextAlignmentOptions.Center);
        RectTransform cardBody = _cardBody.rectTransform;
        cardBody.anchorMin = new Vector2(0f, 1f);
        cardBody.anchorMax = new Vector2(1f, 1f);
        cardBody.pivot = new Vector2(0.5f, 1f);
        cardBody.sizeDelta = new Vector2(0f, 24f);
        cardBody.anchoredPosition = new Vector2(0f, -34f);

        // The status line, sized after the game's status-effect text.
        TextMeshProUGUI? gameStatus = HUDManager.Instance != null ? HUDManager.Instance.statusEffectText : null;
        // Matches the game's status text size within 16 to 28, or 20 when that text is absent.
        _status = Hud.HudText(root, gameStatus != null ? Mathf.Clamp(gameStatus.fontSize, 16f, 28f) : 20f, Ui.Main, TextAlignmentOptions.Center);
        RectTransform statusRect = _status.rectTransform;
        statusRect.anchorMin = statusRect.anchorMax = statusRect.pivot = new Vector2(0.5f, 0.5f);
        statusRect.sizeDelta = new Vector2(800f, 30f);
        statusRect.anchoredPosition = new Vector2(0f, StatusY);
        _status.characterSpacing = 3f;
        _status.alpha = 0f;

        // The glow: a soft-edged ink strip along each edge of the screen.
        _edgeVertical ??= EdgeTexture(1, 32);
        _edgeHorizontal ??= EdgeTexture(32, 1);
        // The texture is brightest at its high end, so each uvRect flips it where needed to put
        // the bright end against its own screen edge: bottom flips V, left flips U.
        Strips[0] = Strip(root, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 90f), _edgeVertical, new Rect(0, 0, 1, 1));
        Strips[1] = Strip(root, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 90f), _edgeVertical, new Rect(0, 1, 1, -1));
        Strips[2] = Strip(root, new Vector2(0, 0), new Vector2(0, 1), new Vector2(110f, 0), _edgeHorizontal, new Rect(1, 0, -1, 1));
        Strips[3] = Strip(root, new Vector2(1, 0), new Vector2(1, 1), new Vector2(110f, 0), _edgeHorizontal, new Rect(0, 0, 1, 1));

        // The feed, right edge, under the controls.
        for (int i = 0; i < FeedCount; i++)
        {
            TextMeshProUGUI text = Hud.HudText(root, 16f, Ui.Main, TextAlignmentOptions.MidlineRight);
            RectTransform rect = text.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 1f);
            rect.sizeDelta = new Vector2(520f, 20f);
            text.alpha = 0f;
            Feed[i] = new FeedRow { Rect = rect, Text = text };
        }
    }

    // One edge strip: bright at its own edge, fading toward the middle.
    private static RawImage Strip(RectTransform root, Vector2 min, Vector2 max, Vector2 size, Texture texture, Rect uv)
    {
        RawImage image = Ui.Empty(root, "Glow").gameObject.AddComponent<RawImage>();
        image.texture = texture;
        image.uvRect = uv;
        image.raycastTarget = false;
        RectTransform rt = image.rectTransform;
        rt.anchorMin = min;
        rt.anchorMax = max;
        // A strip along an edge pivots on that edge so its size grows inward.
        rt.pivot = new Vector2(min.x == max.x ? min.x : 0.5f, min.y == max.y ? min.y : 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = Vector2.zero;
        image.enabled = false;
        return image;
    }

    private static Texture2D EdgeTexture(int width, int height)
    {
        int along = Mathf.Max(width, height);
        Color32[] pixels = new Color32[along];
        for (int i = 0; i < along; i++)
        {
            float t = (i + 0.5f) / along;
            // Alpha rises as the square of position. Over 32 pixels the first is about 0 and the
            // last about 247.
            pixels[i] = new Color32(255, 255, 255, (byte)(255f * t * t)); // ease-in-quad
        }
        Texture2D texture = new(width, height, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave
        };
        texture.SetPixels32(pixels);
        // Makes the texture no longer readable, so its pixels stay only on the GPU.
        texture.Apply(false, true);
        return texture;
    }

    // ---- the theme ----
    // The terminal's colour changed: the canvas goes, and the next word for the HUD builds it
    // again in the new colour. A card that was up goes back to the front of the queue.
    internal static void Retheme()
    {
        if (_canvas == null) return;
        if (_showing != null) Waiting.Insert(0, _showing);
        _showing = null;
        UnityEngine.Object.Destroy(_canvas.gameObject);
        _canvas = null;
    }

    // ---- main ----
    internal static void Tick()
    {
        // Subscribes without building the canvas, so notes reach the feed before any card is sent.
        if (!_subscribed)
        {
            // The feed listens for notes even before anything was sent.
            _subscribed = true;
            Client.Noted += OnNote;
        }
        if (_canvas == null)
        {
            // With no canvas and nothing queued, no lane is ticked this frame.
            if (Waiting.Count == 0) return;
            // The canvas was torn down (HUD rebuild, scene change) with cards
            // still queued: start a fresh one - a queued card never dies quietly.
            _showing = null;
            Build();
        }
        float now = Time.unscaledTime;
        GameNetcodeStuff.PlayerControllerB? local = Client.Local;
        bool hudShown = Hud.HudShown;
        if (_canvas!.enabled != hudShown) _canvas.enabled = hudShown;
        // The whole HUD fades as the tablet lifts.
        _group.alpha = 1f - Tablet.Lift;

        // While the HUD is hidden or the tablet is up, the lane backs up and
        // the card's clock pauses, so a card never spends its seconds where
        // nobody can read it.
        if (hudShown && !Tablet.Showing) LaneTick(now, Hud.Busy);
        else _cardStart += Time.unscaledDeltaTime;
        StatusTick(now);
        GlowTick(now);
        FeedTick(now);

        // Feed rows stand down while the player is at the terminal, or when
        // there is no local player.
        bool showing = local != null && !local.inTerminalMenu;
        // This runs after FeedTick so the zero wins for this frame; FeedTick restores alpha on the
        // next frame unless this hides it again.
        foreach (FeedRow row in Feed)
            if (!showing && row.Text.alpha != 0f) row.Text.alpha = 0f;
    }

    /// <summary>
    /// Renders one of each lane with canned text and returns a line the console
    /// can print. Nothing is a real level-up, promotion or body count.
    /// </summary>
    internal static string Test(string name)
    {
        Ready();
        switch (name)
        {
            case "lane":
            {
                Lane("PROMOTED  ·  LV 7", "ASSET RECOVERY SPECIALIST");
                Lane("EMPLOYEE OF THE DAY", "DAVE  ·  $412 BROUGHT IN", Hud.Gold);
                Lane("SMALL NEWS", "dropped when the lane backs up", low: true);
                // On an empty queue the third add trims the low card, so this reports 2 waiting.
                return $"three cards sent: {Waiting.Count} waiting";
            }
            case "status":
                Status("CLOSE CALL", Ui.Main, 2.5f, glow: true);
                return "CLOSE CALL on the status line, with the edge glow";
            case "feed":
                FeedLine("KILL", 30);
                FeedLine("BODY", 40);
                FeedLine("BODY BAG 4 / 5");
                return "three feed lines";
            default: return $"no lane look '{name}'";
        }
    }
}
