/*
 * Queues level promotions and plays them back on a lazily built HUD canvas and as world-space text
 * over players' heads. Show folds a batch into one moment per player id and puts the local
 * player's at the front of the queue. Tick, timed by unscaled time, moves flares first and then
 * builds the canvas once something is queued. It then pulls moments when Held allows and advances
 * the banner and strip. The banner only plays the local player's moments, while others get the
 * strip and a flare. Tags holds the highlight deadlines that LevelTag reads when nametags are
 * rebuilt.
 */
using System;
using System.Collections.Generic;
using DradeBex;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;

namespace BrariDex;

/// The promotion ceremony. Your own promotion gets a banner: it opens, the old title is struck through
/// in red, the new title types in, the level rolls up to the new number while a hum climbs with it,
/// and a rank insignia is drawn beside it. Every other player's promotion gets a short strip under the
/// banner and a flare rising over that player's head.
///
/// Your own promotion goes to the front of the queue. Promotions wait while the HUD is busy or hidden
/// or the crew-list key is held, and for up to 30 seconds while a new quota is being displayed.
///
/// When the career screen is open, it shows your promotion in its debrief, so your banner is dropped
/// rather than showing the same level up twice.
internal static class Ceremony
{
    /// <summary>
    /// The banner stays open for BannerSeconds and then closes over OpenSeconds, so one banner
    /// lasts 2.94 s in all.
    /// </summary>
    private const float BannerSeconds = 2.8f;
    private const float StripSeconds = 1.6f;
    private const float FlareSeconds = 2.4f;
    /// <summary>
    /// Distance in world units from the active camera beyond which no flare is started.
    /// </summary>
    private const float FlareRange = 25f;
    private const float TagSeconds = 6f;
    /// <summary>
    /// Used for both the open and the close animation, and it also delays the first level-roll
    /// step.
    /// </summary>
    private const float OpenSeconds = 0.14f;

    /// Levels that make a promotion a milestone: a larger, gold banner with a larger insignia.
    private static readonly int[] Milestones = { 5, 10, 20, 30, 40, 50 };

    /// Promotions waiting for the stage; your own go first.
    private static readonly List<Moment> Queue = new();

    /// Player ids whose nametag shows the promotion highlight, and until when.
    private static readonly Dictionary<string, float> Tags = new();

    /// <summary>
    /// One flare text per player object, reused for that player's later promotions.
    /// </summary>
    private static readonly Dictionary<PlayerControllerB, FlareMark> Flares = new();

    /// <summary>
    /// A value of -1 means no wait is running; Held sets it on the first waiting frame and resets
    /// it once the HUD is clear.
    /// </summary>
    private static float _waitingSince = -1f;

    private static Canvas _canvas;
    private static RectTransform _banner;
    private static RectTransform _strike;
    private static RectTransform _strip;
    private static CanvasGroup _bannerGroup;
    private static CanvasGroup _stripGroup;
    private static Image _frame;
    private static Image _flash;
    private static TextMeshProUGUI _kind;
    private static TextMeshProUGUI _level;
    private static TextMeshProUGUI _oldTitle;
    private static TextMeshProUGUI _title;
    private static TextMeshProUGUI _stripText;
    private static RectTransform _insignia;
    /// <summary>
    /// A null moment means that slot (banner or strip) is free for Tick to fill.
    /// </summary>
    private static Moment _bannerMoment;
    private static Moment _stripMoment;
    private static float _bannerStart;
    private static float _stripStart;
    /// <summary>
    /// These three fields are the roll state: the time of the next +1 step, the interval between
    /// steps, and the level now shown.
    /// </summary>
    private static float _nextRollStep;
    private static float _rollEvery;
    private static int _rolled;
    /// <summary>
    /// This becomes true once the new title has started typing in, or at once when no typing is
    /// needed.
    /// </summary>
    private static bool _typed;
    /// <summary>
    /// Tracks whether a hum is playing, so StopHum sends its stop only once.
    /// </summary>
    private static bool _humming;
    /// <summary>
    /// Unlike player flares, this one is anchored to a fixed world point and is destroyed when its
    /// run ends.
    /// </summary>
    private static FlareMark _testFlare;

    internal static bool BannerUp => _bannerMoment != null;

    /// <summary>
    /// Text form of the rank mark: levels 1–4 give one bar, 5–9 two bars, 10–19 three bars, 20–29 a
    /// diamond, 30–39 two diamonds, and 40 and up a star; level 12 gives three bars.
    /// </summary>
    internal static string Insignia(int level)
    {
        string bar = UiKit.Glyph('▪');
        string diamond = UiKit.Glyph('◆');
        if (level >= 40)
        {
            return UiKit.Glyph('★');
        }
        if (level >= 30)
        {
            return diamond + diamond;
        }
        if (level >= 20)
        {
            return diamond;
        }
        if (level >= 10)
        {
            return bar + bar + bar;
        }
        if (level >= 5)
        {
            return bar + bar;
        }
        return bar;
    }

    /// <summary>
    /// Draws the same thresholds as Insignia from panels under a root pivoted at its left middle,
    /// so callers place its left edge. Example with unit 4 and level 12: three bars 3×12 wide, 5.6
    /// apart, give a root 16.8 × 12.
    /// </summary>
    internal static RectTransform DrawInsignia(Transform parent, int level, Color color, float unit = 4f)
    {
        RectTransform root = Ui.Empty(parent, "Insignia");
        root.anchorMin = root.anchorMax = root.pivot = new Vector2(0f, 0.5f);
        int count = level >= 40 ? 1 : level >= 30 ? 2 : level >= 20 ? 1 : level >= 10 ? 3 : level >= 5 ? 2 : 1;
        bool diamonds = level >= 20 && level < 40;
        float x = 0f;

        if (level >= 40)
        {
            // Two squares share one centre, and the second is turned 45°, so the pair reads as an
            // eight-pointed star.
            for (int i = 0; i < 2; i++)
            {
                RectTransform star = Ui.Panel(root, "Star", color).rectTransform;
                star.anchorMin = star.anchorMax = new Vector2(0f, 0.5f);
                star.pivot = new Vector2(0.5f, 0.5f);
                star.sizeDelta = new Vector2(unit * 2.4f, unit * 2.4f);
                star.anchoredPosition = new Vector2(unit * 1.7f, 0f);
                star.localRotation = Quaternion.Euler(0f, 0f, i * 45f);
            }
            root.sizeDelta = new Vector2(unit * 3.4f, unit * 3.4f);
            return root;
        }

        // Each piece is centred a little past x, and x then advances by the piece pitch, which is
        // 2.6 units for diamonds and 1.4 units for bars.
        for (int i = 0; i < count; i++)
        {
            RectTransform piece = Ui.Panel(root, diamonds ? "Diamond" : "Bar", color).rectTransform;
            piece.anchorMin = piece.anchorMax = new Vector2(0f, 0.5f);
            piece.pivot = new Vector2(0.5f, 0.5f);
            if (diamonds)
            {
                piece.sizeDelta = new Vector2(unit * 1.6f, unit * 1.6f);
                piece.localRotation = Quaternion.Euler(0f, 0f, 45f);
                piece.anchoredPosition = new Vector2(x + unit * 1.2f, 0f);
                x += unit * 2.6f;
            }
            else
            {
                piece.sizeDelta = new Vector2(unit * 0.75f, unit * 3f);
                piece.anchoredPosition = new Vector2(x + unit * 0.4f, 0f);
                x += unit * 1.4f;
            }
        }
        // The width is never below one unit, and the height stays 3 units even for diamonds.
        root.sizeDelta = new Vector2(Mathf.Max(x, unit), unit * 3f);
        return root;
    }

    /// <summary>
    /// While a player's highlight deadline in Tags has not passed, this returns a smaller up-arrow
    /// tag in the main colour instead of the insignia. A null player has no id and always gets the
    /// plain form.
    /// </summary>
    internal static string LevelTag(PlayerControllerB player, int level)
    {
        string id = player != null ? Host.IdOf(player) : null;
        if (id != null && Tags.TryGetValue(id, out float until) && Time.unscaledTime < until)
        {
            return string.Format("<size=75%><color=#{0}>{1} LV {2}</color></size>", Ui.Hex(Ui.Main),
                                 UiKit.Glyph('▲'), level);
        }
        return string.Format("{0} LV {1}", Insignia(level), level);
    }

    /// <summary>
    /// For each id, the starting level is the first entry's level minus one, and the target is the
    /// last entry. For example, entries at levels 6, 7 and 8 for one id become a single moment from
    /// 5 to 8. Moments are not merged with ones already queued.
    /// </summary>
    internal static void Show(List<Promotion> promotions)
    {
        if (promotions == null || promotions.Count == 0)
        {
            return;
        }

        string mine = Host.IdOf(Client.Local);
        var from = new Dictionary<string, int>();
        var latest = new Dictionary<string, Promotion>();
        foreach (Promotion promotion in promotions)
        {
            if (promotion == null || promotion.Id == null)
            {
                continue;
            }
            if (!from.ContainsKey(promotion.Id))
            {
                from[promotion.Id] = promotion.Level - 1;
            }
            latest[promotion.Id] = promotion;
        }

        foreach (KeyValuePair<string, Promotion> pair in latest)
        {
            Promotion promotion = pair.Value;
            // The starting level is clamped so that a promotion to level 1 still rolls from level
            // 1.
            int fromLevel = Mathf.Max(1, from[pair.Key]);
            var moment = new Moment
            {
                Id = promotion.Id,
                Name = promotion.Name ?? "",
                Level = promotion.Level,
                From = fromLevel,
                Title = promotion.Title ?? Levels.Title(promotion.Level),
                OldTitle = Levels.Title(fromLevel),
                Mine = promotion.Id == mine,
            };
            if (moment.Mine)
            {
                // Each moment of the local player is inserted at index 0, so all of them stay
                // ahead of every teammate moment.
                Queue.Insert(0, moment);
            }
            else
            {
                Queue.Add(moment);
            }
        }

        // The null fallback matters because Dictionary.ContainsKey throws on a null key.
        Plugin.Log.LogInfo(string.Format("Ceremony: {0} promotion(s) queued{1}", latest.Count,
                                         latest.ContainsKey(mine ?? "") ? ", one of them yours" : ""));
    }

    /// <summary>
    /// Returning true means queued promotions keep waiting. With no local player or HUD, a busy
    /// HUD, or the crew-list key held outside chat, the wait has no limit. While a quota is
    /// displayed or the HUD is hidden, the wait is capped at 30 s from the first waiting frame; a
    /// quota shown at t=100 releases at t=130.
    /// </summary>
    private static bool Held(float now)
    {
        PlayerControllerB local = Client.Local;
        HUDManager hud = HUDManager.Instance;
        if (local == null || hud == null || Hud.Busy || (Plugin.Keys.CrewList.IsPressed() && !local.isTypingChat))
        {
            return true;
        }

        if (!hud.displayingNewQuota && Hud.HudShown)
        {
            _waitingSince = -1f;
            return false;
        }

        if (_waitingSince < 0f)
        {
            _waitingSince = now;
        }
        // The timer is not reset on timeout, so later calls also release until a clear frame
        // resets it.
        return now - _waitingSince < 30f;
    }

    /// <summary>
    /// Banner size, texts and insignia are set per moment in StartBanner, and the strip's vertical
    /// position is set each frame in StripTick.
    /// </summary>
    private static void Build()
    {
        _canvas = Hud.NewCanvas("BrariDex Ceremony", 75);

        _banner = Ui.Empty(_canvas.transform, "Banner");
        _banner.anchorMin = _banner.anchorMax = _banner.pivot = new Vector2(0.5f, 1f);
        _banner.anchoredPosition = new Vector2(0f, -16f);
        _bannerGroup = _banner.gameObject.AddComponent<CanvasGroup>();
        _bannerGroup.alpha = 0f;
        Ui.Stretch(Ui.Panel(_banner, "Back", new Color(0f, 0f, 0f, 0.85f)).rectTransform);
        _frame = Ui.Frame(_banner, Ui.Main, 2f);
        // A transparent overlay that BannerTick tints briefly while the banner opens.
        _flash = Ui.Panel(_banner, "Flash", new Color(0f, 0f, 0f, 0f));
        Ui.Stretch(_flash.rectTransform);

        _kind = Ui.Place(Hud.HudText(_banner, 16f, Ui.Main, TextAlignmentOptions.MidlineLeft), 22f, 12f, 400f, 22f);
        _kind.characterSpacing = 4f;

        _level = Hud.HudText(_banner, 52f, Ui.Main, TextAlignmentOptions.MidlineRight);
        RectTransform levelRect = _level.rectTransform;
        levelRect.anchorMin = levelRect.anchorMax = levelRect.pivot = new Vector2(1f, 1f);
        levelRect.sizeDelta = new Vector2(220f, 64f);
        levelRect.anchoredPosition = new Vector2(-22f, -10f);

        _oldTitle = Ui.Place(Hud.HudText(_banner, 20f, Ui.InkSoft, TextAlignmentOptions.MidlineLeft), 22f, 44f, 560f, 30f);
        _oldTitle.overflowMode = TextOverflowModes.Ellipsis;
        // The strike line is parented to the old title and anchored at its left middle. It starts
        // at zero width and grows in BannerTick.
        _strike = Ui.Panel(_oldTitle.transform, "Strike", Ui.Warn).rectTransform;
        _strike.anchorMin = _strike.anchorMax = _strike.pivot = new Vector2(0f, 0.5f);
        _strike.sizeDelta = new Vector2(0f, 2f);

        _title = Ui.Place(Hud.HudText(_banner, 24f, Ui.Main, TextAlignmentOptions.MidlineLeft), 22f, 78f, 580f, 34f);
        _title.overflowMode = TextOverflowModes.Ellipsis;

        _strip = Ui.Empty(_canvas.transform, "Strip");
        _strip.anchorMin = _strip.anchorMax = _strip.pivot = new Vector2(0.5f, 1f);
        _strip.sizeDelta = new Vector2(640f, 30f);
        _stripGroup = _strip.gameObject.AddComponent<CanvasGroup>();
        _stripGroup.alpha = 0f;
        Ui.Stretch(Ui.Panel(_strip, "Back", new Color(0f, 0f, 0f, 0.6f)).rectTransform);
        Ui.Frame(_strip, Ui.Main, 1f);
        _stripText = Hud.HudText(_strip, 16f, Ui.Main, TextAlignmentOptions.Center);
        Ui.Stretch(_stripText.rectTransform);
        _stripText.overflowMode = TextOverflowModes.Ellipsis;
    }

    /// <summary>
    /// Flares move before the canvas check because they need no canvas. Until something is queued,
    /// the early return also keeps BannerTick and StripTick from touching unbuilt objects.
    /// </summary>
    internal static void Tick()
    {
        float now = Time.unscaledTime;
        FlareTick(now);

        if (_canvas == null)
        {
            if (Queue.Count == 0)
            {
                return;
            }
            Build();
        }

        bool shown = Hud.HudShown;
        // The canvas is hidden with the HUD, but timers keep running, so a banner already started
        // plays on unseen.
        if (_canvas.enabled != shown)
        {
            _canvas.enabled = shown;
        }

        // When the career screen is open, the front moment of the local player is dropped but
        // still gets its nametag highlight. This happens for at most one moment per frame.
        if (CareerScreen.IsOpen && Queue.Count > 0 && Queue[0].Mine)
        {
            Tags[Queue[0].Id] = now + TagSeconds;
            Queue.RemoveAt(0);
            Plugin.Log.LogInfo("Ceremony: your banner is left to the career screen's debrief");
        }

        // The banner and the strip can each take a moment in the same frame. The strip skips over
        // the player's own moments to the first teammate one.
        if (Queue.Count > 0 && (_bannerMoment == null || _stripMoment == null) && !Held(now))
        {
            if (_bannerMoment == null && Queue[0].Mine)
            {
                Next(0, now);
            }
            int other = _stripMoment == null ? Queue.FindIndex(each => !each.Mine) : -1;
            if (other >= 0)
            {
                Next(other, now);
            }
        }

        BannerTick(now);
        StripTick(now);
    }

    /// <summary>
    /// Registers the highlight deadline and refreshes nametags so LevelTag's highlighted form
    /// appears. A teammate moment then gets a flare and the strip with a bleep, while the player's
    /// own moment goes to the banner.
    /// </summary>
    private static void Next(int index, float now)
    {
        Moment moment = Queue[index];
        Queue.RemoveAt(index);
        Tags[moment.Id] = now + TagSeconds;
        Client.RefreshNametags();

        if (!moment.Mine)
        {
            Flare(moment);
        }

        if (moment.Mine)
        {
            StartBanner(moment, now);
            return;
        }

        _stripMoment = moment;
        _stripStart = now;
        _stripText.text = string.Format("{0} {1}  ·  LV {2}  ·  {3}", UiKit.Glyph('▲'), moment.Name.ToUpperInvariant(),
                                        moment.Level, moment.Title.ToUpperInvariant());
        Sfx.Play(Cue.Bleep, 0.4f, 1f);
    }

    /// <summary>
    /// A promotion counts as a milestone if any milestone level lies in the range (From, Level].
    /// Going from 9 to 11 passes 10 and counts, but going from 10 to 11 does not.
    /// </summary>
    private static void StartBanner(Moment moment, float now)
    {
        _bannerMoment = moment;
        _bannerStart = now;

        bool milestone = false;
        foreach (int mark in Milestones)
        {
            milestone |= mark > moment.From && mark <= moment.Level;
        }

        _banner.sizeDelta = milestone ? new Vector2(760f, 160f) : new Vector2(640f, 130f);
        _kind.text = milestone ? string.Format("MILESTONE  ·  LEVEL {0}", moment.Level) : "PROMOTED";
        _kind.color = milestone ? Hud.Gold : Ui.Main;
        _frame.color = milestone ? Hud.Gold : Ui.Main;

        // When the title is unchanged, the old-title line stays empty, which skips the strike, and
        // _typed is set so no typing starts.
        bool retitled = moment.OldTitle != moment.Title;
        _oldTitle.text = retitled ? moment.OldTitle.ToUpperInvariant() : "";
        _strike.sizeDelta = new Vector2(0f, 2f);
        _title.text = moment.Title.ToUpperInvariant();
        // A limit of zero characters hides the new title until Fx.Type reveals it. With effects
        // off it shows at once.
        _title.maxVisibleCharacters = retitled && Fx.Mode != FxMode.Off ? 0 : 99999;
        _typed = !retitled;

        _rolled = moment.From;
        _level.SetText("LV {0}", _rolled);
        // The step interval is capped so the whole roll fits in 1.5 s: 3 levels step every 0.08 s,
        // and 30 levels every 0.05 s. The first step comes 0.34 s after start.
        int steps = Mathf.Max(1, moment.Level - moment.From);
        _rollEvery = Mathf.Min(0.08f, 1.5f / steps);
        _nextRollStep = now + OpenSeconds + 0.2f;

        // Only one insignia exists at a time, so the previous banner's insignia is destroyed
        // before drawing the new one.
        if (_insignia != null)
        {
            UnityEngine.Object.Destroy(_insignia.gameObject);
        }
        _insignia = DrawInsignia(_banner, moment.Level, milestone ? Hud.Gold : Ui.Main, milestone ? 6f : 4f);
        _insignia.anchorMin = _insignia.anchorMax = new Vector2(0f, 1f);
        _insignia.anchoredPosition = new Vector2(milestone ? 330f : 200f, -23f);

        Sfx.Play(Cue.LevelUp, 0.9f, 1f);
        Plugin.Log.LogInfo(string.Format("Ceremony: banner for level {0}{1}, {2} -> {3}", moment.Level,
                                         milestone ? " (milestone)" : "", moment.OldTitle, moment.Title));
    }

    /// <summary>
    /// While idle, this keeps the banner invisible and the hum stopped.
    /// </summary>
    private static void BannerTick(float now)
    {
        if (_bannerMoment == null)
        {
            if (_bannerGroup.alpha > 0f)
            {
                _bannerGroup.alpha = 0f;
            }
            StopHum();
            return;
        }

        float elapsed = now - _bannerStart;
        // Opening eases from 0 to 1 over 0.14 s, and closing eases from 1 back to 0 over the 0.14
        // s after 2.8 s. With effects off, both become instant switches.
        float open = Fx.Mode == FxMode.Off ? 1f : Fx.OutCubic(Mathf.Clamp01(elapsed / OpenSeconds));
        float close = Fx.Mode == FxMode.Off
            ? (elapsed >= BannerSeconds ? 0f : 1f)
            : 1f - Fx.InCubic(Mathf.Clamp01((elapsed - BannerSeconds) / OpenSeconds));
        // The height floor of 0.02 keeps the vertical scale from reaching zero. The width starts
        // 4% wider and settles to normal as the banner opens.
        float height = Mathf.Max(0.02f, Mathf.Min(open, close));
        _banner.localScale = new Vector3(1f + 0.04f * (1f - open), height, 1f);
        _bannerGroup.alpha = height > 0.02f || elapsed < BannerSeconds ? 1f : 0f;

        if (elapsed < 0.12f)
        {
            // With full effects, the flash fades from 0.2 alpha to zero over the first 0.12 s.
            _flash.color = new Color(Ui.Main.r, Ui.Main.g, Ui.Main.b, Fx.Full ? 0.2f * (1f - elapsed / 0.12f) : 0f);
        }
        else if (_flash.color.a != 0f)
        {
            _flash.color = new Color(0f, 0f, 0f, 0f);
        }

        if (_oldTitle.text.Length > 0)
        {
            // The strike starts once opening ends and spans the old title by 0.39 s. Its width
            // comes from the rendered text bounds, falling back to 300 before layout.
            float struck = Mathf.Clamp01((elapsed - OpenSeconds) / 0.25f);
            float width = _oldTitle.textBounds.size.x > 0f ? _oldTitle.textBounds.size.x : 300f;
            _strike.sizeDelta = new Vector2(width * struck, 2f);
            // The new title begins typing only when the strike is complete.
            if (!_typed && struck >= 1f)
            {
                _typed = true;
                Fx.Type(_title, 40f, 0f, 2, null, 0.4f);
            }
        }

        if (_rolled < _bannerMoment.Level && now >= _nextRollStep)
        {
            _rolled++;
            _nextRollStep = now + _rollEvery;
            _level.SetText("LV {0}", _rolled);
            if (Fx.Mode != FxMode.Off)
            {
                Fx.Punch(_level.rectTransform, 0.08f, 0.1f, 8f);
            }
            // The hum pitch climbs from 0.9 at From to 1.3 at Level. For a climb from 4 to 6, the
            // first step shows 5 at pitch 1.1 and the second shows 6 at pitch 1.3, after which the
            // hum stops.
            Sfx.Hum(true, 0.9f + 0.4f * Mathf.InverseLerp(_bannerMoment.From, _bannerMoment.Level, _rolled), 0.35f);
            _humming = true;
            if (_rolled >= _bannerMoment.Level)
            {
                StopHum();
            }
        }

        // At 2.94 s the slot frees and the scale resets, so the next banner starts from a clean
        // state.
        if (elapsed >= BannerSeconds + OpenSeconds)
        {
            _bannerMoment = null;
            _banner.localScale = Vector3.one;
            _bannerGroup.alpha = 0f;
            StopHum();
        }
    }

    private static void StopHum()
    {
        if (!_humming)
        {
            return;
        }
        _humming = false;
        Sfx.Hum(false, 1f, 0.6f);
    }

    private static void StripTick(float now)
    {
        // While a banner is up, the strip sits 8 px under it; otherwise it takes the banner's
        // place 16 px from the top.
        float y = _bannerMoment != null ? -16f - _banner.sizeDelta.y - 8f : -16f;
        _strip.anchoredPosition = new Vector2(0f, y);

        if (_stripMoment == null)
        {
            if (_stripGroup.alpha > 0f)
            {
                _stripGroup.alpha = Mathf.MoveTowards(_stripGroup.alpha, 0f, Time.unscaledDeltaTime * 8f);
            }
            return;
        }

        float elapsed = now - _stripStart;
        // Alpha fades in over 0.12 s and out over the last 0.2 s. At 1.5 s, for example, it is
        // (1.6 − 1.5) / 0.2 = 0.5.
        _stripGroup.alpha = Mathf.Clamp01(Mathf.Min(elapsed / 0.12f, (StripSeconds - elapsed) / 0.2f));
        if (elapsed >= StripSeconds)
        {
            _stripMoment = null;
        }
    }

    /// <summary>
    /// Finds the remote, player-controlled player whose id matches the moment. If the camera is
    /// farther than FlareRange from them, no flare starts. Only the first match is used.
    /// </summary>
    private static void Flare(Moment moment)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
        {
            return;
        }

        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (player == null || player == Client.Local || !player.isPlayerControlled || Host.IdOf(player) != moment.Id)
            {
                continue;
            }

            Camera camera = round.activeCamera;
            if (camera != null && Vector3.Distance(camera.transform.position, player.transform.position) > FlareRange)
            {
                return;
            }

            // A flare text that Unity has destroyed compares equal to null, so it is replaced
            // instead of reused.
            if (!Flares.TryGetValue(player, out FlareMark mark) || mark.Text == null)
            {
                mark = new FlareMark { Text = NewFlare(), Player = player };
                Flares[player] = mark;
            }
            StartFlare(mark, moment.Level);
            return;
        }
    }

    private static void StartFlare(FlareMark mark, int level)
    {
        mark.Text.text = string.Format("{0} LV {1}", UiKit.Glyph('▲'), level);
        mark.Start = Time.unscaledTime;
        mark.Text.gameObject.SetActive(true);
    }

    /// <summary>
    /// Creates a world-space text with the HUD font and main colour, left inactive until StartFlare
    /// fills it and switches it on.
    /// </summary>
    private static TextMeshPro NewFlare()
    {
        Ui.Prepare();
        TextMeshPro text = new GameObject("BrariDex Promotion Flare").AddComponent<TextMeshPro>();
        text.font = Ui.Font;
        text.fontSize = 3f;
        text.color = Ui.Main;
        text.alignment = TextAlignmentOptions.Center;
        text.enableWordWrapping = false;
        text.rectTransform.sizeDelta = new Vector2(3f, 0.8f);
        text.gameObject.SetActive(false);
        return text;
    }

    /// <summary>
    /// Player flares are only hidden by MoveFlare when their time runs out. The test flare is
    /// destroyed after FlareSeconds.
    /// </summary>
    private static void FlareTick(float now)
    {
        if (Flares.Count == 0 && _testFlare == null)
        {
            return;
        }

        StartOfRound round = StartOfRound.Instance;
        Camera camera = round != null ? round.activeCamera : null;
        foreach (FlareMark mark in Flares.Values)
        {
            MoveFlare(mark, camera, now);
        }

        if (_testFlare != null)
        {
            MoveFlare(_testFlare, camera, now);
            if (now - _testFlare.Start > FlareSeconds)
            {
                if (_testFlare.Text != null)
                {
                    UnityEngine.Object.Destroy(_testFlare.Text.gameObject);
                }
                _testFlare = null;
            }
        }
    }

    private static void MoveFlare(FlareMark mark, Camera camera, float now)
    {
        if (mark.Text == null)
        {
            return;
        }

        float elapsed = now - mark.Start;
        // A flare shows only during its 2.4 s run, with a camera, and while its player is still
        // controlled; a mark with no player uses its fixed point.
        bool visible = elapsed < FlareSeconds && camera != null && (mark.Player == null || mark.Player.isPlayerControlled);
        if (mark.Text.gameObject.activeSelf != visible)
        {
            mark.Text.gameObject.SetActive(visible);
        }
        if (!visible)
        {
            return;
        }

        float t = elapsed / FlareSeconds;
        Vector3 anchor = mark.Player == null
            ? mark.Fixed
            : mark.Player.playerGlobalHead != null
                ? mark.Player.playerGlobalHead.position
                : mark.Player.transform.position + Vector3.up * 2.2f;
        // The text rises with easing from 1 m to 1.5 m above the anchor, which is the fixed point,
        // the player's head, or 2.2 m above the player.
        mark.Text.transform.position = anchor + Vector3.up * (1f + 0.5f * Fx.OutCubic(t));
        // The forward axis points away from the camera so the text faces the viewer.
        mark.Text.transform.rotation = Quaternion.LookRotation(mark.Text.transform.position - camera.transform.position);
        // The flare fades in over the first 10% of its run (0.24 s), holds until 40%, then fades
        // out linearly; at t = 0.7 alpha is 0.5.
        mark.Text.alpha = t < 0.1f ? t / 0.1f : 1f - Mathf.Clamp01((t - 0.4f) / 0.6f);
    }

    /// <summary>
    /// With "flare", this places a test flare 3 m ahead of the view and 1 m lower, at the player's
    /// level + 1, or 7 with no record. Any other name queues a promotion for the player to level +
    /// 1 (5 with no record) plus a teammate entry.
    /// </summary>
    internal static string Test(string name)
    {
        PlayerControllerB local = Client.Local;
        PlayerRecord me = Client.Me;
        if (local == null)
        {
            return "no player";
        }

        if (name == "flare")
        {
            Transform view = local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform;
            if (_testFlare != null && _testFlare.Text != null)
            {
                UnityEngine.Object.Destroy(_testFlare.Text.gameObject);
            }
            _testFlare = new FlareMark { Text = NewFlare(), Fixed = view.position + view.forward * 3f - Vector3.up * 1f };
            StartFlare(_testFlare, (me != null ? me.Level : 6) + 1);
            return "a flare rising 3 m ahead";
        }

        int level = (me != null ? me.Level : 4) + 1;
        // If the player has no id, the entry uses "test" and does not match the local id, so it
        // shows as a strip rather than a banner.
        string id = Host.IdOf(local) ?? "test";
        Show(new List<Promotion>
        {
            new Promotion { Id = id, Name = local.playerUsername, Level = level, Title = Levels.Title(level) },
            new Promotion { Id = "test-mate", Name = "JESTER_BOX", Level = 7, Title = Levels.Title(7) },
        });
        return string.Format("your promotion to level {0}, then a teammate's strip", level);
    }

    /// <summary>
    /// One pending or playing promotion. From is the level before, clamped to at least 1, and Mine
    /// decides banner versus strip.
    /// </summary>
    private sealed class Moment
    {
        internal string Id;
        internal string Name;
        internal string OldTitle;
        internal string Title;
        internal int From;
        internal int Level;
        internal bool Mine;
    }

    /// <summary>
    /// A flare's text, together with either the player to follow or a fixed world point when Player
    /// is null. Start defaults to -99 so a fresh mark counts as long finished.
    /// </summary>
    private sealed class FlareMark
    {
        internal TextMeshPro Text;
        internal PlayerControllerB Player;
        internal Vector3 Fixed;
        internal float Start = -99f;
    }
}
