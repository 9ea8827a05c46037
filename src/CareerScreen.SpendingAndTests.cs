/*
 * Turns server-reported changes into screen motion and gives a developer test command for
 * previewing each screen effect. Play drains UiEvents.Pending and passes each change to Played.
 * Unhandled Spent changes go to Purchase, which launches a staggered flight of tokens along a
 * quadratic Bezier toward the bought pip. Numbers then rolls points, level and XP from the old
 * record to the current one. Live advances all running effects from unscaled time: Fly calls
 * Arrive when the last token lands, and it also ticks XP, the wipe, fades, flashes, pulses and the
 * points caret. Test handles self-opening looks first, then tree looks, and then hands the name to
 * TestRecords and then TestMore.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex;

internal static partial class CareerScreen
{
    // ------------------------------------------------------- spending

    private static bool Purchase(string id, int to, int cost)
    {
        // Both a tile and a part with at least one pip are required. Otherwise it returns false
        // and the caller doesn't treat the points as flying.
        if (!Tiles.TryGetValue(id, out var tile) || tile == null
            || !Parts.TryGetValue(id, out var part) || part.Pips == null || part.Pips.Count == 0)
            return false;

        // to is the new owned count, 1-based, so it maps to pip index to-1, clamped onto the row.
        // With 5 pips, to=3 gives index 2 and to=9 gives index 4.
        int index = Mathf.Clamp(to - 1, 0, part.Pips.Count - 1);
        // Outside full effects only the sound plays and false is returned, so Numbers rolls the
        // points at their normal pace instead of waiting for tokens.
        if (!DradeBex.Fx.Full)
        {
            DradeBex.Sfx.Play(DradeBex.Cue.Purchase);
            return false;
        }

        // At most Tokens.Length tokens fly and the rest show as a +N label. With 5 tokens, a cost
        // of 7 flies 5 and shows "+2".
        int count = Mathf.Clamp(cost, 1, Tokens.Length);
        Vector2 from = Local(_pointsBox), target = Local(part.Pips[index].rectTransform);
        // The control point sits 120 units above the midpoint, so every path arcs upward.
        Vector2 control = (from + target) * 0.5f + new Vector2(0f, 120f);
        float now = Time.unscaledTime;

        // Every token is reset, inactive ones included, so a new purchase cancels any flight still
        // under way.
        for (int k = 0; k < Tokens.Length; k++)
        {
            Tokens[k].Active = k < count;
            Tokens[k].From = from;
            Tokens[k].To = target;
            Tokens[k].Control = control;
            // Launches are staggered by 0.06s, so token 3 leaves 0.18s after token 0.
            Tokens[k].Start = now + TokenGap * k;
            // Only the final active token has Last set, so Arrive runs once per purchase.
            Tokens[k].Last = k == count - 1;
            // Images start hidden until Fly shows them, and they are moved last among their
            // siblings so they draw over everything else.
            foreach (var image in Tokens[k].Images) { image.enabled = false; image.transform.SetAsLastSibling(); }
        }

        if (cost > Tokens.Length)
        {
            _plus.text = $"+{cost - Tokens.Length}";
            // The +N label appears 70 units above the points box at full alpha, and Fly fades it
            // out.
            _plus.rectTransform.anchoredPosition = from + new Vector2(0f, 70f);
            _plus.gameObject.SetActive(true);
            _plus.alpha = 1f;
        }

        // These fields are the only link to Arrive. A later purchase overwrites them, so only the
        // newest flight's pip is lit. _flightMax is set when the new count reaches the part's Max.
        _flightId = id; _flightPip = index; _flightMax = to >= part.Max;
        // The target pip stays a faint accent until the tokens land; Arrive then gives it the main
        // colour.
        part.Pips[index].color = Ui.Accent(0.14f);
        DradeBex.Sfx.Play(DradeBex.Cue.Purchase);
        return true;
    }

    /// <summary>
    /// Quadratic Bezier. At t=0 it returns From and at t=1 it returns To. At t=0.5 it returns
    /// From/4 + Control/2 + To/4.
    /// </summary>
    private static Vector2 Bezier(in Token token, float t)
    {
        float s = 1f - t;
        return s * s * token.From + 2f * s * t * token.Control + t * t * token.To;
    }

    /// <summary>
    /// t runs from 0 at a token's Start to 1 after FlightTime. Tokens still waiting on their
    /// stagger have t &lt; 0 and are skipped.
    /// </summary>
    private static void Fly(float now)
    {
        for (int i = 0; i < Tokens.Length; i++)
        {
            // A ref to the array element, so setting Active here changes the stored token itself.
            ref Token token = ref Tokens[i];
            if (!token.Active) continue;
            float t = (now - token.Start) / FlightTime;
            if (t < 0f) continue;
            if (t >= 1f)
            {
                token.Active = false;
                foreach (var image in token.Images) image.enabled = false;
                // The last token's landing finishes the purchase. Earlier tokens only vanish.
                if (token.Last) Arrive();
                continue;
            }
            float eased = DradeBex.Fx.OutCubic(t);
            // Image k trails the head by 0.07 in eased progress, with alpha 0.5/k. At eased 0.5,
            // image 2 sits at 0.36 with alpha 0.25. Trailing copies stay hidden while their lag is
            // still 0.
            for (int k = 0; k < token.Images.Length; k++)        // trailing copies lag: motion blur
            {
                float lag = Mathf.Clamp01(eased - 0.07f * k);
                var image = token.Images[k];
                image.enabled = k == 0 || lag > 0f;
                image.rectTransform.anchoredPosition = Bezier(in token, lag);
                image.color = Ui.Accent(k == 0 ? 1f : 0.5f / k);
            }
        }
        if (_plus.gameObject.activeSelf)
        {
            // Alpha drops by 2 per second, so the +N label is gone half a second after it appears.
            _plus.alpha = Mathf.MoveTowards(_plus.alpha, 0f, Time.unscaledDeltaTime * 2f);
            if (_plus.alpha <= 0f) _plus.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The landing sound always plays, even when the target part or pip has since gone and the rest
    /// is skipped.
    /// </summary>
    private static void Arrive()
    {
        DradeBex.Sfx.Play(DradeBex.Cue.CollectSmall);
        if (_flightId == null || !Parts.TryGetValue(_flightId, out var part) || part.Pips == null
            || _flightPip >= part.Pips.Count) return;
        var pip = part.Pips[_flightPip];
        if (pip == null) return;
        pip.color = Ui.Main;

        // A white spark the size of the pip is placed over it. Over 0.2 s it shrinks from
        // 1.8x to 1x and shifts toward the main colour, and it is destroyed when the run
        // completes.
        var spark = Ui.Panel(_fx, "Ignite", Color.white);
        var rect = spark.rectTransform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = pip.rectTransform.rect.size;
        rect.anchoredPosition = Local(pip.rectTransform);
        DradeBex.Fx.Run(null, 0.2f, t =>
        {
            if (spark == null) return;                   // screen closed mid-flash
            float size = Mathf.LerpUnclamped(1.8f, 1f, t);
            rect.localScale = new Vector3(size, size, 1f);
            spark.color = Color.Lerp(Color.white, Ui.Main, t);
        }, DradeBex.Ease.OutBack, 0f, () => { if (spark != null) UnityEngine.Object.Destroy(spark.gameObject); });

        // Gold parts burst in Specialty colour, others in the main colour.
        DradeBex.Fx.Burst(pip.rectTransform, part.Gold ? Specialty : Ui.Main, 8, 200f, part.Gold);

        // The MAX stamp and the bigger burst only happen when this purchase reached the part's Max
        // and the part has a chip to mark.
        if (!_flightMax || part.Chip == null) return;
        DradeBex.Fx.Stamp(_fx, "MAX", Ui.Main, 14f, 0.6f, Local(part.Chip.rectTransform));
        DradeBex.Fx.Burst(part.Chip.rectTransform, part.Gold ? Specialty : Ui.Main, 12, 240f, part.Gold);
        DradeBex.Sfx.Play(DradeBex.Cue.Collect);
    }

    // ------------------------------------------------------- interpreting changes

    private static void Played(UiEvent change, ref bool handled)
    {
        // Ready changes pop the player's ready pip, with To==1 meaning ready. Rerolls pop the new
        // token count. The four kinds marked handled get no further treatment from Play. Any other
        // kind, Spent included, stays unhandled.
        switch (change.Kind)
        {
            case UiEventKind.ReadyChanged:
                PopReady(change.Id, change.To == 1);
                break;
            case UiEventKind.Rerolled:
                PopToken(change.To);
                break;
            case UiEventKind.LevelUp:
            case UiEventKind.Took:
            case UiEventKind.Joined:
            case UiEventKind.Dealt:
                handled = true;
                break;
        }
    }

    // everything the server said since the last frame, against what was on
    // screen then, from what is there now - one path, however many times it changes
    private static void Play()
    {
        // Before is the record as shown when changes began arriving. With no pending changes and
        // no snapshot there is nothing to play.
        PlayerRecord before = UiEvents.Before;
        if (UiEvents.Pending.Count == 0 && before == null) return;

        PlayerRecord me = Client.Me;
        bool flew = false;

        foreach (var change in UiEvents.Pending)
        {
            bool handled = false;
            Played(change, ref handled);
            // Each Spent change flies tokens. The cost is the fall in Points from the snapshot to
            // now, at least 1, so Points going from 10 to 7 gives a cost of 3.
            if (!handled && change.Kind == UiEventKind.Spent && before != null && me != null)
                flew |= Purchase(change.Id, change.To, Mathf.Max(1, before.Points - me.Points));
        }

        // Numbers only roll when the snapshot is the same player's record and no debrief is
        // showing. Clearing afterward stops the same changes from playing twice.
        if (before != null && me != null && before.Id == me.Id && !_debriefing)
            Numbers(before, me, flew);
        UiEvents.Clear();
    }

    // ------------------------------------------------------- the numbers

    private static float Steps(float from, float to) =>
        Mathf.Min(0.8f, 0.03f * Mathf.Abs(to - from));          // fixed pace, capped: a big payout doesn't drag

    private static void Numbers(PlayerRecord before, PlayerRecord me, bool flew)
    {
        // During a draft the counter follows Waiting rather than Points.
        bool draft = Client.Latest.Draft;
        int from = draft ? before.Waiting : before.Points;
        int to = draft ? me.Waiting : me.Points;
        if (from != to)
        {
            // points that flew wait for the tokens
            float delay = flew ? TokenGap * (Mathf.Clamp(from - to, 1, Tokens.Length) - 1) + FlightTime
                               : Steps(from, to);
            DradeBex.Fx.Roll(_points, from, to, delay, "{0}", true);
        }
        // The level roll gets true for its final flag only when points didn't change, and XP ticks
        // only when neither points nor level changed.
        if (before.Level != me.Level)
            DradeBex.Fx.Roll(_level, before.Level, me.Level, Steps(before.Level, me.Level), "{0}", from == to);
        // Once the player is at the level ceiling, the XP line is not rolled at all.
        if (Client.Latest.Ceiling > 0 && me.Level >= Client.Latest.Ceiling) return;
        if (before.Xp != me.Xp || before.Level != me.Level)
            RollXp(before, me, from == to && before.Level == me.Level);
    }

    private static bool XpRolling => _xpRolling;

    /// <summary>
    /// Within a level, XP counts from the old value against the old need. After a level-up it
    /// counts from 0 against the new level's need. The label names the next level, me.Level+1.
    /// </summary>
    private static void RollXp(PlayerRecord before, PlayerRecord me, bool sound)
    {
        bool sameLevel = before.Level == me.Level;
        _xpFrom = sameLevel ? before.Xp : 0f;
        _xpTo = me.Xp;
        _needFrom = Levels.Need(sameLevel ? before.Level : me.Level);
        _needTo = Levels.Need(me.Level);
        _xpLevel = me.Level + 1;
        _xpDuration = Steps(_xpFrom, _xpTo);

        // With effects off or nothing to count, no roll starts and the label is left as it stands.
        if (DradeBex.Fx.Mode == DradeBex.FxMode.Off || _xpDuration <= 0f)
        {
            _xpRolling = false;
            return;
        }
        // Reduced effects cap the roll at WipeTime.
        if (DradeBex.Fx.Mode == DradeBex.FxMode.Reduced)
            _xpDuration = Mathf.Min(_xpDuration, WipeTime);

        _xpStart = Time.unscaledTime;
        _xpNextTick = 0f;
        // -1 matches no rounded value, so the first tick always writes the label.
        _xpShownValue = -1f;
        _xpSound = sound;
        _xpRolling = true;
        _xp.SetText("{0} / {1} XP to level {2}", _xpFrom, _needFrom, _xpLevel);
    }

    /// <summary>
    /// The text is only rewritten when the rounded XP changes. When sound is on, ticks play at most
    /// every 0.03s and a finishing cue plays at the end.
    /// </summary>
    private static void TickXp(float now)
    {
        if (!_xpRolling) return;
        float progress = Mathf.Clamp01((now - _xpStart) / _xpDuration);
        float eased = DradeBex.Fx.OutCubic(progress);
        float shown = Mathf.Round(Mathf.Lerp(_xpFrom, _xpTo, eased));
        // The need moves along with XP, so a level-up also eases the need shown from _needFrom to
        // _needTo.
        float need = Mathf.Round(Mathf.Lerp(_needFrom, _needTo, eased));
        if (shown != _xpShownValue)
        {
            _xpShownValue = shown;
            _xp.SetText("{0} / {1} XP to level {2}", shown, need, _xpLevel);
        }
        if (progress >= 1f)
        {
            _xpRolling = false;
            if (_xpSound) DradeBex.Sfx.Play(DradeBex.Cue.TickDone);
        }
        else if (_xpSound && now >= _xpNextTick)
        {
            _xpNextTick = now + 0.03f;
            DradeBex.Sfx.Play(DradeBex.Cue.Tick);
        }
    }

    // ------------------------------------------------------- playback

    private static void Live(float now)
    {
        // Live drives every timed effect from one unscaled clock.
        bool full = DradeBex.Fx.Full;
        Fly(now);
        TickXp(now);
        Block(now);
        if (_wipeStart >= 0f)
        {
            // Over WipeTime the mask's padding shrinks with an in-out sine from the body's height
            // to zero, and then the mask is switched off.
            float wiped = Mathf.Clamp01((now - _wipeStart) / WipeTime);
            _wipeMask.padding = new Vector4(0f, _body.rect.height * (1f - DradeBex.Fx.InOutSine(wiped)), 0f, 0f);
            if (wiped >= 1f) { _wipeStart = -1f; _wipeMask.enabled = false; }
        }
        if (_reasonUntil > 0f)
        {
            float left = _reasonUntil - now;
            // The reason text fades out over its final 0.25 seconds and is hidden when its
            // time runs out.
            _reason.alpha = Mathf.Clamp01(left / 0.25f);
            if (left <= 0f) { _reasonUntil = -1f; _reason.gameObject.SetActive(false); }
        }
        if (_chipFlash != null)
        {
            float since = now - _chipFlashStart;
            // In full effects the chip flashes between warning and its own colour every
            // 0.1s and ends after 0.4s. Otherwise it holds the warning colour for WipeTime.
            if (since >= (full ? 0.4f : WipeTime)) EndChipFlash();
            else _chipFlash.color = full ? (Mathf.Repeat(since / 0.2f, 1f) < 0.5f ? Ui.Warn : _chipColor) : Ui.Warn;
        }
        if (_chartNext != null)
            _chartNext.color = Ui.Accent(!full || Mathf.Repeat(now, 1f) < 0.5f ? 0.6f : 0.25f);

        // Visited tab pips pulse in alpha between 0.55 and 1 at 0.8 cycles per second.
        float visited = full
            ? Mathf.Lerp(0.55f, 1f, 0.5f + 0.5f * Mathf.Sin(now * 0.8f * 2f * Mathf.PI))
            : 1f;                                        // steady, not a pulse
        bool pipsShown = now < _testPipsUntil;
        // When the test preview ends, MarkTabs restores the pips from the real record.
        if (!pipsShown && _testPipsUntil > 0f)
        {
            _testPipsUntil = -1f;
            PlayerRecord marked = Client.Me;
            if (marked != null) MarkTabs(marked);
        }
        foreach (var pip in TabPips)
        {
            // During the preview every pip is forced on, so all of them pulse.
            if (pipsShown) pip.Value.enabled = true;
            if (!pip.Value.enabled) continue;
            var c = pip.Value.color;
            c.a = visited;
            pip.Value.color = c;
        }
        // One scanline per three screen pixels. A 900-unit window at scale 1 tiles the texture 300
        // times. The uvRect is only touched when this changes.
        float rows = _window.rect.height * _canvas.scaleFactor / 3f;
        if (rows != _lastRows) { _lastRows = rows; _scanlines.uvRect = new Rect(0f, 0f, 1f, rows); }
        // The glow and caret only show in full effects, when points can be spent or the preview
        // runs, and while no Anim is playing.
        bool pointsAlive = full && (_spendable || pipsShown) && _anim == Anim.None;
        _pointsGlow.enabled = pointsAlive;
        // The caret blinks at 1.06 cycles per second, on for the first half of each cycle.
        _pointsCursor.enabled = pointsAlive && Mathf.Repeat(now * 1.06f, 1f) < 0.5f;
        if (pointsAlive)
        {
            _pointsGlow.color = Ui.Accent(Mathf.Lerp(0.5f, 1f, 0.5f + 0.5f * Mathf.Sin(now * 0.4f * 2f * Mathf.PI)));
            // the carets follow the label: they measure the text's preferred width - no .bounds (a native call per frame)
            if (_cursorFor != _pointsLabel.text)
            {
                _cursorFor = _pointsLabel.text;
                // The caret sits 6 units past the label's right half-width from x 1535. A 40-unit
                // label puts it at 1561. It is re-measured only when the text changes.
                float width = _pointsLabel.GetPreferredValues(_cursorFor).x;
                Ui.Place(_pointsCursor, 1535f + width / 2f + 6f, 121f, 8f, 14f);
            }
        }
        Showpieces(now);
    }

    // ------------------------------------------------------- footer

    private static void Footer(PlayerRecord me)
    {
        // With a hint showing, the close hint drops from y 36 to 48 to sit under it. The close
        // button spans the last 170 units of the footer.
        float width = _footer.rect.width;
        if (_hint != "")
            Ui.Place(Ui.Label(_footer, _hint, 15f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true), 0f, 22f, 700f, 24f);
        Ui.Place(Ui.Label(_footer, "K or Escape closes this screen.", 15f, Ui.InkFaint,
            TextAlignmentOptions.TopLeft, false, true), 0f, _hint != "" ? 48f : 36f, 400f, 24f);
        Lit(Ui.MenuButton(_footer, "[ CLOSE ]", 18f, Close, false, true), width - 170f, 20f, 170f, 52f);
        // Both pip lists are emptied on every footer build, so they stay empty when the ready
        // check is off.
        ReadyPips.Clear();
        ReadyRowPips.Clear();                        // rebuilt below only while the check is on
        if (!Client.Latest.ReadyCheck) return;
        ReadyRow(me, width);
    }

    /// <summary>
    /// The fill is placed before Init, so Init runs on the final layout.
    /// </summary>
    private static HoverTile Lit(HoverTile button, float x, float y, float width, float height)
    {
        Ui.Place(button.Fill, x, y, width, height);
        button.Init();
        return button;
    }
    // ------------------------------------------------------- testing

    private static void TestMore(string name, ref bool handled)
    {
        // draft / rerolls
        PlayerRecord me = Client.Me;
        // Without a player record handled stays false, and Test logs that no look exists.
        // Otherwise ClearTests drops any earlier test state before the new look is set up.
        if (me == null) return;
        handled = true;
        float now = Time.unscaledTime;
        ClearTests();

        switch (name)
        {
            // how the line of cards turns over: a deterministic hand, flipped either
            // face up straight away ("backs") or after the deal ("flip")
            case "backs":
            case "flip":
                // When Hand fails the look stops, but the name still counts as handled.
                if (!Hand(me)) return;
                _dealtHand = null;
                // "flip" sets both skip flags and "backs" clears them.
                _skipDeal = _skipDealFlip = name == "flip";
                Rebuild();
                return;

            // a cursed card on the line of cards
            case "cursed":
                if (!Hand(me)) return;
                var cursedPerk = Perks.All.FirstOrDefault(perk => perk.Cursed);
                // A cursed perk replaces the first card only when the offer holds no cursed perk
                // already. The look lasts 4 seconds.
                if (cursedPerk != null && !Offer(me).Any(card => card.Kind == "perk" && Perks.Get(card.Id)?.Cursed == true))
                {
                    _testOffer = new List<DraftCard>(Offer(me));
                    _testOffer[0] = new DraftCard { Kind = "perk", Id = cursedPerk.Id };
                    _testLookUntil = now + 4f;
                }
                // Here the hand key is recorded, unlike the cases that set it to null, and cursed
                // slots are then set to glitch at once.
                _dealtHand = HandKey(me, Offer(me));
                Rebuild();
                foreach (var slot in Cards)
                    if (slot.Kind == CardKind.Cursed) slot.NextGlitch = now;
                return;

            // the waiver: the card reads as signed
            case "waiver":
                if (!Hand(me)) return;
                // The stamp lands on the tile keyed "draft:0" when that tile exists.
                if (Tiles.TryGetValue("draft:0", out var waived) && waived != null)
                    DradeBex.Fx.Stamp(_fx, "WAIVER SIGNED", Ui.Warn, 26f, 0.7f, Local((RectTransform)waived.transform));
                return;

            // the cards turning over: take or toss one
            case "take":
            case "discard":
                if (!Hand(me)) return;
                _testOffer = new List<DraftCard>(Offer(me));
                _testLookUntil = now + 3f;
                // Take exits the first card and discard exits the last.
                TakeExit(name == "take" ? 0 : Cards.Count - 1, false);
                return;

            case "pile":
                if (!Hand(me)) return;
                _testWaiting = 9;
                _testLookUntil = now + 3f;
                Rebuild();
                return;

            case "reroll":
                if (!Hand(me)) return;
                // The count is logged before the reroll, and a reroll only starts when one is
                // left.
                Plugin.Log.LogInfo($"CareerScreen.Test reroll: {me.Rerolls} rerolls before");
                if (me.Rerolls > 0) StartReroll();
                return;

            // the shortlist: the hand filled up to four cards
            case "shortlist":
            {
                // Uncursed, unowned perks not already in the hand are added until it holds four.
                // Take(4) also trims a larger offer.
                if (!Hand(me)) return;
                var hand = new List<DraftCard>(Offer(me));
                foreach (var perk in Perks.All)
                {
                    if (hand.Count >= 4) break;
                    if (perk.Cursed || me.Perks.Contains(perk.Id) || hand.Any(card => card.Id == perk.Id)) continue;
                    hand.Add(new DraftCard { Kind = "perk", Id = perk.Id });
                }
                _testOffer = hand.Take(4).ToList();
                _testLookUntil = now + 4f;
                _dealtHand = null;                          // so the deal plays once, with the cards to mark
                Rebuild();
                return;
            }

            // a promotion hand on the tree
            case "promotion_hand":
                // The first three uncursed, unowned perks form the hand. Unlike the draft looks it
                // needs no Hand check, and it switches to the tree with picking and borrowing
                // cleared.
                _testOffer = Perks.All.Where(perk => !perk.Cursed && !me.Perks.Contains(perk.Id))
                    .Take(3).Select(perk => new DraftCard { Kind = "perk", Id = perk.Id }).ToList();
                _testPromotion = true;
                _perkAside = false;
                _picking = _borrowing = false;
                _testLookUntil = now + 4f;
                _tab = Tab.Tree;
                _dealtHand = null;
                Rebuild();
                return;

            case "debrief":
                TestDebrief(me);
                return;

            default:
                handled = false;
                return;
        }
    }

    // record board looks
    private static void TestRecords(string name, ref bool handled)
    {
        // handled starts true and is reset at the end when no case matches, so TestMore gets its
        // turn.
        handled = true;
        switch (name)
        {
            // the record chip, a new high, and the log
            case "record":
                _tab = Tab.Today;
                _reportsView = View.Today;
                if (Client.Reports.Count > 0)
                {
                    // A made-up beaten record is pinned to the first report, and the seen-report
                    // marker is cleared. With no reports, only a log line is written.
                    Records.Beats.Clear();
                    Records.Beats.Add(new Records.Beaten { Label = "BEST HAUL", Prefix = "$", Old = 540, New = 612 });
                    Records.BeatsIn = Client.Reports[0];
                    _seenReport = null;
                }
                else Plugin.Log.LogInfo("CareerScreen.Test record: no report to put the chip on");
                _tabChanged = true;
                Rebuild();
                return;

            // the letter itself
            case "notice":
                // A test notice is built only when none exists yet, and it falls back to
                // "EMPLOYEE" and level 1 when there is no player record.
                if (Records.Notice == null)
                    Records.Notice = new Notice
                    {
                        Id = Client.Me?.Id, Name = Client.Me?.Name ?? "EMPLOYEE",
                        Title = Levels.Title(Client.Me?.Level ?? 1), Level = Client.Me?.Level ?? 1,
                        Days = 9, Quotas = 3, Scrap = 1840, Deaths = 2, Kills = 4, Eotd = 1, Commends = 2,
                        BestGrade = "A", ExitGrade = "C", Tenure = 4, Counted = true, Test = true, Veteran = 2,
                        Highlights = new List<string> { "D3 · Test highlight: Employee of the Day", "D5 · Test highlight: review A", "D8 · Test highlight: died (MAULING)" },
                    };
                NoticeCame();
                OpenNotice();
                return;

            // Records > Achievements: the same frame with the Service Record's own page in it
            case "file":
            case "badges":
            case "achievements":
                _tab = Tab.Achievements;
                // "file" shows the record view, "badges" the badges view and "achievements" the
                // achievements view.
                _careerView = name == "file" ? View.File : name == "badges" ? View.Badges : View.Achievements;
                _photoShown = null;
                _tabChanged = true;
                Rebuild();
                return;

            // Records > Photos
            case "photos":
                _tab = Tab.Clips;
                _photoShown = null;
                _tabChanged = true;
                Rebuild();
                return;
        }
        handled = false;
    }

    internal static void Test(string name)
    {
        Plugin.Log.LogInfo($"CareerScreen.Test {name}");
        float now = Time.unscaledTime;

        // These looks open, hide or switch the screen themselves and return before the general
        // open below.
        switch (name)
        {
            // the settings opened on their own tab
            case "settings":
                if (!_open) Open();
                ShowTab(Tab.Settings);
                return;

            // the host tab - only for the host
            case "host":
                if (!_open) Open();
                // Without host status the screen opens, but the tab stays as it was.
                if (Host.IsHost) ShowTab(Tab.Host);
                return;

            // the screen opened for settings only
            case "settingsonly":
                // Hiding first lets Open run again with the settings-only flag.
                if (_open) Hide();
                Open(settingsOnly: true);
                return;

            // the last photo on its own page
            case "photo":
                if (!_open) Open();
                // A test photo is made when none exist, and the newest photo is shown.
                if (Career.Data.Photos.Count == 0) Photo.TestPhoto();
                if (Career.Data.Photos.Count > 0) ShowPhoto(Career.Data.Photos[Career.Data.Photos.Count - 1]);
                return;

            // the Clips page on its own
            case "clips":
                if (_open) Hide();
                OpenClips();
                return;

            // a crewmate's frame, as Achievements lays it out: through the wire
            case "crewclip":
            case "crewphoto":
                if (!_open) Open();
                if (Career.Data.Photos.Count == 0) Photo.TestPhoto();
                var photo = Career.Data.Photos.Count > 0 ? Career.Data.Photos[Career.Data.Photos.Count - 1] : null;
                // The newest photo and its strip are sent through PhotoShare.Receive as JSON, as
                // if a crewmate had shared them. Clip fields are blank or zero when there is no
                // strip.
                byte[] bytes = Photo.Bytes(photo), strip = Clips.Bytes(photo);
                if (bytes != null)
                {
                    PhotoShare.Receive(JsonUtility.ToJson(new SharedPhoto
                    {
                        Data = Convert.ToBase64String(bytes), Moon = photo.Moon, Clock = photo.Clock,
                        Why = photo.Why, Day = photo.Day, Name = "TEST CREWMATE",
                        Clip = strip != null ? Convert.ToBase64String(strip) : "",
                        Frames = strip != null ? photo.Frames : 0, Columns = strip != null ? photo.Columns : 0, Fps = strip != null ? photo.Fps : 0,
                    }));
                    // "crewclip" opens the first crew photo's own page. "crewphoto" shows the
                    // Achievements photo view instead.
                    if (name == "crewclip" && PhotoShare.Crew.Count > 0)
                    {
                        ShowPhoto(PhotoShare.Crew[0]);  // the negative's own page: the strip's back there
                        return;
                    }
                    ShowTab(Tab.Achievements);
                    _careerView = View.Photos;
                    _photoShown = null;
                    _tabChanged = true;
                    Refresh();
                }
                return;

            // that player's record, opened from the Records pane
            case "profile":
                if (!_open) Open();
                _profileId = Client.Me?.Id;
                ShowTab(Tab.Crew);
                Refresh();
                return;

            // upgrade looks: perks, tiers, spending
            case "open":
                // "open" always hides and reopens, releasing first if the screen was open.
                if (_open) Release();
                Hide(); Open();
                return;
            case "close":
                if (!_open) Open();
                Close();
                return;
            case "log":
                if (!_open) Open();
                _tab = Tab.Today;
                _reportsView = View.Log;
                _tabChanged = true;
                Rebuild();
                return;
        }

        if (!_open) Open();
        // Every look below needs the open screen, and some places refuse to open it.
        if (!_open) { Plugin.Log.LogInfo("CareerScreen.Test: the screen can't open here"); return; }

        // the tree-only looks below need the tree on top
        if ((name == "cursor" || name.StartsWith("hold") || name == "purchase" || name == "denied"
            || name == "print" || name == "chart") && _tab != Tab.Tree)
        {
            // The tree-only looks switch to the tree and rebuild before tiles are looked up.
            _tab = Tab.Tree;
            Rebuild();
        }
        // tile is the first part with pips that also has a tile. second and third follow the
        // dictionary's own key order.
        string tile = FirstPart(p => p.Pips != null);
        string second = Tiles.Keys.Skip(1).FirstOrDefault();
        string third = Tiles.Keys.Skip(2).FirstOrDefault();

        switch (name)
        {
            // the CRT expresses its nature: the unpowered band and the new frequency's glitch
            case "crt":
                _crt?.GlitchNow();
                return;

            case "cursor":
                // Presses the second tile and hovers the third, so both cursor states show
                // together.
                if (second != null) { _pressed = true; Select(second); }
                if (third != null && Tiles.TryGetValue(third, out var hovered))
                    _hoverRig.Attach((RectTransform)hovered.transform, true);
                return;

            case "hold50":
            case "hold90":
                // Falls back to the first tile key when no part has pips. The hold shows for
                // HoldTime.
                _testHoldId = tile ?? Tiles.Keys.FirstOrDefault();
                _testProgress = name == "hold50" ? 0.5f : 0.9f;
                _testUntil = now + HoldTime;
                return;

            case "purchase":
                if (tile == null || !Parts.TryGetValue(tile, out var bought)) return;
                int beforePoints = Client.Me?.Points ?? 0;
                // Flies a 3-point purchase toward the next pip, capped at the pip count. The
                // points counter rolls down from 3 above over 0.44s on its own, without waiting
                // for the tokens.
                Purchase(tile, Mathf.Min(bought.Owned + 1, Mathf.Max(1, bought.Pips.Count)), 3);
                DradeBex.Fx.Roll(_points, beforePoints + 3, beforePoints, 0.44f, "{0}", true);
                return;

            case "denied":
                _lastDenied = null;
                _refusedThisPress = false;
                // Without a part tile the refusal goes through Deny with no tile.
                if (tile != null) Refuse(tile, "NEEDS 3 POINTS", true);
                else Deny(null, null, null, "NEEDS 3 POINTS", "test");
                return;

            // points and xp counting: one steps down, the other lands before it
            case "counter":
                PlayerRecord counted = Client.Me;
                if (counted == null) return;
                int stock = Client.Latest.Draft ? counted.Waiting : counted.Points;
                // Points roll down by 12 over Steps, min(0.8s, 0.36s). XP rolls up from 60
                // below, not under 0, within the same level and silently.
                DradeBex.Fx.Roll(_points, stock + 12, stock, Steps(stock + 12, stock), "{0}", true);
                RollXp(new PlayerRecord { Id = counted.Id, Level = counted.Level, Xp = Mathf.Max(0, counted.Xp - 60) }, counted, sound: false);
                return;

            case "pips":
                _testPipsUntil = now + 1.2f;
                return;

            case "wipe":
                _tabChanged = true;
                Rebuild();
                return;

            // the upgrade printed itself when you opened it; reopening shows it again
            case "print":
                // Clearing the shown id and setting the first-print flag makes reselecting the
                // current tile print again.
                _infoShownId = null;
                _firstPrint = true;
                Select(_selected);
                return;

            case "chart":
            {
                // the tree's tiles, so the values are the mod's own numbers
                PlayerRecord mine = Client.Me;
                // The first tile whose tree node has a state, isn't passive and whose effects give
                // chart values.
                string charted = mine == null ? null : Tiles.Keys.FirstOrDefault(id =>
                {
                    var node = Tree.Get(id); var state = node != null ? State(mine, node) : null;
                    return state != null && !node.IsPassive && ChartValues(Effects(node, state)) != null;
                });
                Plugin.Log.LogInfo($"CareerScreen.Test chart: {charted ?? "no upgrade here has a chart"}");
                if (charted == null) return;
                _infoShownId = null;          // selecting it again is a fresh drawing
                _pressed = true;
                Select(charted);
                return;
            }
            case "idle":
                _testPipsUntil = now + 1.2f;
                return;

            // the check, player by player
            case "readyfaces":
                TestReadyFaces();
                return;
        }
        bool handled = false;
        // Names not matched above go to TestRecords and then TestMore, and are logged when neither
        // takes them.
        TestRecords(name, ref handled);
        if (!handled) TestMore(name, ref handled);
        if (!handled) Plugin.Log.LogInfo($"CareerScreen.Test: no look named {name} in this build");
    }

    private static string FirstPart(Func<TilePart, bool> test)
    {
        // Follows the order of Parts and skips parts with no tile. It returns null when nothing
        // passes.
        foreach (var pair in Parts)
            if (Tiles.ContainsKey(pair.Key) && test(pair.Value)) return pair.Key;
        return null;
    }
}
