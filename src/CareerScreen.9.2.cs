using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Input = UnityEngine.InputSystem.Mouse;
using Object = UnityEngine.Object;

namespace BrariDex
{
    internal static partial class CareerScreen
    {
        private static void Block(float now)
        {
            if (_blockText == null || !_block.gameObject.activeSelf)
                return;
            var info = _blockText.textInfo;
            var count = info?.characterCount ?? 0;
            var last = Mathf.Min(_blockText.maxVisibleCharacters, count) - 1;
            if (last != _blockIndex)
            {
                _blockIndex = last;
                if (last >= 0)
                {
                    var ch = info.characterInfo[last];
                    _block.rectTransform.anchoredPosition = new Vector2(
                        Mathf.Round(ch.xAdvance + 4f), Mathf.Round(ch.baseLine));
                }
            }
            var typing = Fx.IsTyping(_blockText);
            _block.enabled = last >= 0 && (typing || !Fx.Full || Mathf.Repeat(now * 1.06f, 1f) < 0.5f);
        }

        private static List<float> ChartValues(List<string> lines)
        {
            if (lines == null || lines.Count < 2)
                return null;
            var values = new List<float>(lines.Count);
            foreach (var line in lines)
            {
                var matches = Number.Matches(Tags.Replace(line ?? "", ""));
                if (matches.Count != 1 || !float.TryParse(matches[0].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    return null;
                values.Add(v);
            }
            var up = 0;
            var down = 0;
            for (int i = 1; i < values.Count; i++)
            {
                if (values[i] > values[i - 1])
                    up++;
                else if (values[i] < values[i - 1])
                    down++;
            }
            return up > 0 && down == 0 || down > 0 && up == 0 ? values : null;
        }

        private static float Chart(Transform panel, List<string> lines, int owned, float y, float bottom)
        {
            var values = ChartValues(lines);
            var space = Mathf.Min(70f, bottom - y - LogLine);
            if (values == null || space < 36f)
                return 0f;
            var least = values.Min();
            var most = values.Max();
            var inverse = values[values.Count - 1] < values[0];
            for (int i = 0; i < values.Count; i++)
            {
                var f = most > least ? (values[i] - least) / (most - least) : 1f;
                if (inverse)
                    f = 1f - f;
                var h = Mathf.Round(10f + (space - 10f) * f);
                var done = i < owned;
                var next = i == owned;
                var bar = Ui.Place(Ui.Panel(panel, "Chart", done ? Ui.Main : next ? Ui.Accent(HoldTime) : Ui.Track),
                    InfoPad + i * Gap, y + space - h, 18f, h);
                if (next)
                    _chartNext = bar;
            }
            if (inverse)
                Ui.Place(Ui.Label(panel, "LOWER IS BETTER", TileGap, Ui.InkFaint, TextAlignmentOptions.TopLeft),
                    InfoPad + values.Count * Gap + 8f, y + space - 16f, SettingValueWidth, 16).characterSpacing = 2f;
            return space + TileGap;
        }

        /// A press that completes fires its action and stays held.
        private static void Hold(float now)
        {
            var mouse = Input.current;
            HoverTile held = null;
            float amount = 0f;
            if (_holdId != null)
            {
                Tiles.TryGetValue(_holdId, out held);
                var cancel = !_holdSpent && held != null && held.OnHold != null && now - _holdStart > CancelAfter;
                if (held == null)
                    _holdId = null;
                else if (mouse == null || !mouse.leftButton.isPressed)
                {
                    // Let go mid-charge.
                    if (cancel)
                        Sfx.Play(Cue.Cancel, 0.4f);
                    _holdId = null;
                    held = null;
                }
                else if (!UiKit.PointerOver(held.transform as RectTransform))
                {
                    // Moved off the bit mid-charge: stop, and a release back over it must not reach its action.
                    if (cancel)
                        Sfx.Play(Cue.Cancel, 0.4f);
                    _holdSpent = true;
                }
                else if (held.OnHold == null)
                {
                    // A bit with no action: after a moment, say why.
                    if (!_holdSpent && now - _holdStart >= RefuseAfter)
                    {
                        _holdSpent = true;
                        if (Parts.TryGetValue(_holdId, out var busy) && busy.Refusal != null)
                            Refuse(_holdId, busy.Refusal, true);
                    }
                }
                else if (held.GetComponent<DealIn>() != null || Flipping(_holdId))
                {
                    // Dealing or flipping bits restart the hold.
                    _holdStart = now;
                }
                else if (!_holdSpent)
                {
                    amount = (now - _holdStart) / HoldTime;
                    if (amount >= 1f)
                    {
                        amount = 0f;
                        _holdSpent = true;
                        _flashId = _holdId;
                        _flashStart = now;
                        Asked(_holdId);
                        Sfx.Play(Cue.Press);
                        Ring(held.transform as RectTransform);
                        Charge(null, 0f, now);
                        held.OnHold();
                    }
                }
            }
            if (_testHoldId != null)
            {
                if (now < _testUntil && Tiles.TryGetValue(_testHoldId, out var everyone))
                {
                    held = everyone;
                    amount = _testProgress;
                }
                else
                    _testHoldId = null;
            }
            Charge(amount > 0f ? held : null, amount, now);
            Flash(now);
        }

        /// The charge: the bit's fill grows with the hold, and the next pip blinks.
        private static void Charge(HoverTile held, float progress, float now)
        {
            if (held == null || progress <= 0f)
            {
                if (_charge.gameObject.activeSelf)
                    Stow(_charge);
                if (!_debriefing || !_open)
                    Sfx.Hum(false, 1f, HoldTime);
                UndoBlink();
                UndoTremble();
                return;
            }
            var fill = held.Fill.transform;
            if (_charge.parent != fill)
            {
                _charge.SetParent(fill, false);
                _charge.SetAsFirstSibling();
                _charge.anchorMin = Vector2.zero;
                _charge.offsetMin = _charge.offsetMax = Vector2.zero;
            }
            if (!_charge.gameObject.activeSelf)
                _charge.gameObject.SetActive(true);
            _charge.anchorMax = new Vector2(Mathf.Clamp01(progress), 1f);
            // The charge's lines are tiled over its own rect: one line per three canvas pixels whatever size the bit is.
            var step = held.Fill.rectTransform.rect.height * _canvas.scaleFactor / 3f;
            if (!Mathf.Approximately(_chargeLines.uvRect.height, step))
                _chargeLines.uvRect = new Rect(0, 0, 1, step);
            // The edge strobes while charging.
            _chargeEdge.color = Ui.Accent(Fx.Full && Mathf.Repeat(now * 20f, 1f) < 0.5f ? 0.7f : 1f);
            Sfx.Hum(true, Mathf.Lerp(0.85f, 1.3f, progress), FlashTime);

            if (Parts.TryGetValue(_holdId ?? _testHoldId ?? "", out var part) && part.Pips != null
                && part.Owned < part.Pips.Count)
            {
                var pip = part.Pips[part.Owned];
                if (pip != _blinkPip)
                {
                    UndoBlink();
                    _blinkPip = pip;
                    _blinkColor = pip.color;
                }
                pip.color = !Fx.Full || Mathf.Repeat(now * 8f, 1f) < 0.5f ? Ui.Main : _blinkColor;
            }
            // Nearly armed, the bit jitters a pixel or two
            if (progress > 0.75f && Fx.Full && now >= _nextTremble)
            {
                _nextTremble = now + 1f / 30f;
                var rect = held.Fill.rectTransform;
                if (_trembled != rect)
                    UndoTremble();
                _trembled = rect;
                var nudge = new Vector2(Random.Range(-1, 2), Random.Range(-1, 2));
                rect.anchoredPosition += nudge - _tremble;
                _tremble = nudge;
            }
        }

        private static void UndoBlink()
        {
            if (_blinkPip != null)
                _blinkPip.color = _blinkColor;
            _blinkPip = null;
        }

        private static void UndoTremble()
        {
            if (_trembled != null)
                _trembled.anchoredPosition -= _tremble;
            _trembled = null;
            _tremble = Vector2.zero;
        }

        /// Abandons a press without firing it.
        private static void StopHold()
        {
            _testHoldId = null;
            _holdId = null;
            if (_charge != null)
                Charge(null, 0f, 0f);
        }

        private static void Flash(float now)
        {
            if (_flashId == null || now - _flashStart >= FlashTime || !Tiles.TryGetValue(_flashId, out var tile)
                || tile == null)
            {
                if (_flash.gameObject.activeSelf)
                    Stow(_flash.transform);
                return;
            }
            var fill = tile.Fill.transform;
            if (_flash.transform.parent != fill)
            {
                _flash.transform.SetParent(fill, false);
                _flash.transform.SetAsFirstSibling();
                Ui.Stretch(_flash.rectTransform);
            }
            if (!_flash.gameObject.activeSelf)
                _flash.gameObject.SetActive(true);
            _flash.color = Color.Lerp(Ui.Shade(HoldTime), tile.Fill.color, (now - _flashStart) / FlashTime);
        }

        private static void Ring(RectTransform tile)
        {
            if (Fx.Mode == FxMode.Off || tile == null)
                return;
            _ring.gameObject.SetActive(true);
            _ring.SetAsLastSibling();
            _ring.anchoredPosition = Local(tile);
            _ring.sizeDelta = tile.rect.size;
            var group = _ring.GetComponent<CanvasGroup>();
            Fx.CancelAll(_ring);
            Fx.Run(_ring, OpenTime, t =>
            {
                var scale = 1f + 0.08f * t;
                _ring.localScale = new Vector3(scale, scale, 1f);
                group.alpha = 1f - t;
            }, Ease.OutCubic, 0f, () => _ring.gameObject.SetActive(false));
        }

        private static void OnReplied(Reply reply)
        {
            if (reply != null && !reply.Ok && _open)
                _pendingReply = reply;
        }

        private static void Replies()
        {
            if (_pendingReply == null)
                return;
            var refused = _pendingReply;
            _pendingReply = null;
            var reason = string.IsNullOrEmpty(refused.Reason) ? "NOT NOW" : refused.Reason.ToUpperInvariant();
            var was = Time.unscaledTime - _askedAt < 3f ? _askedId : null;
            if (was != null && Tiles.ContainsKey(was))
            {
                // This player's own ask bounced: say so on the tile.
                Refuse(was, reason, local: false);
                return;
            }
            Deny(null, null, null, reason, "reply:" + refused.Kind);
        }

        private static void Refuse(string id, string reason, bool local)
        {
            if (local && _refusedThisPress)
                return;
            if (local)
                _refusedThisPress = true;
            if (!Tiles.TryGetValue(id, out var tile) || tile == null)
            {
                Deny(null, null, null, reason, id);
                return;
            }
            Parts.TryGetValue(id, out var part);
            Deny(tile.Fill.rectTransform, part?.Chip, tile.transform as RectTransform, reason, id);
        }

        private static void RefuseButton(HoverTile button, string reason) =>
            Deny(button.Fill.rectTransform, null, button.transform as RectTransform, reason, "button:" + reason);

        /// The miss mark: the bit shakes, then stamps DENIED with the reason under it.
        private static void Deny(RectTransform shake, Image chip, RectTransform at, string reason, string key)
        {
            var now = Time.unscaledTime;
            if (key == _lastDenied && now - _lastDeniedAt < 0.5f)
                return;
            _lastDenied = key;
            _lastDeniedAt = now;
            Plugin.Log.LogInfo("Career screen: DENIED " + key + ": " + reason);
            Fx.Shake(shake, 7f, 0.28f, InfoPad);
            if (chip != null && Fx.Mode != FxMode.Off)
            {
                EndChipFlash();
                _chipFlash = chip;
                _chipColor = chip.color;
                _chipFlashStart = now;
            }
            var pos = at != null ? Local(at) : Local(_body);
            Fx.Stamp(_fx, "DENIED", Ui.Warn, Gap, HoldTime, pos);
            _reason.text = "<mark=#040804E8 padding=\"8,8,3,3\">" + reason + "</mark>";
            _reason.gameObject.SetActive(true);
            _reason.transform.SetAsLastSibling();
            _reason.rectTransform.anchoredPosition = new Vector2(pos.x, pos.y - (at != null ? at.rect.height / 2f + 14f : 40f));
            _reasonUntil = now + 1.6f;
            Sfx.Play(Cue.Deny);
        }

        private static void EndChipFlash()
        {
            if (_chipFlash != null)
                _chipFlash.color = _chipColor;
            _chipFlash = null;
            _chipFlashStart = -1f;
        }

        // ---- Points flight: tokens pop out of the spender's points number and fly to the bit's next pip. ----

        /// Launches one token per point spent (capped at Tokens.Length; the surplus shows as "+N").
        private static bool Purchase(string id, int to, int cost)
        {
            if (!Tiles.TryGetValue(id, out var tile) || tile == null || !Parts.TryGetValue(id, out var part)
                || part.Pips == null || part.Pips.Count == 0)
                return false;
            var pip = Mathf.Clamp(to - 1, 0, part.Pips.Count - 1);
            if (!Fx.Full)
            {
                Sfx.Play(Cue.Purchase);
                return false;
            }
            var flown = Mathf.Clamp(cost, 1, Tokens.Length);
            var from = Local(_pointsBox);
            var target = Local(part.Pips[pip].rectTransform);
            var control = (from + target) / 2f + new Vector2(0f, 120f);
            var now = Time.unscaledTime;
            for (int i = 0; i < Tokens.Length; i++)
            {
                Tokens[i].Active = i < flown;
                Tokens[i].From = from;
                Tokens[i].To = target;
                Tokens[i].Control = control;
                Tokens[i].Start = now + 0.06f * i;
                Tokens[i].Last = i == flown - 1;
                foreach (var image in Tokens[i].Images)
                {
                    image.enabled = false;
                    image.transform.SetAsLastSibling();
                }
            }
            if (cost > Tokens.Length)
            {
                _plus.text = string.Format("+{0}", cost - Tokens.Length);
                _plus.rectTransform.anchoredPosition = from + new Vector2(0f, 70f);
                _plus.gameObject.SetActive(true);
                _plus.alpha = 1f;
            }
            _flightId = id;
            _flightPip = pip;
            _flightMax = to >= part.Max;
            part.Pips[pip].color = Ui.Accent(0.14f); // owned but not yet shown lit: the token's arrival is what fills it
            Sfx.Play(Cue.Purchase);
            return true;
        }

        private static Vector2 Bezier(in Token token, float t)
        {
            float u = 1f - t;
            return u * u * token.From + 2f * u * t * token.Control + t * t * token.To;
        }

        private static void Fly(float now)
        {
            for (int t = 0; t < Tokens.Length; t++)
            {
                ref var token = ref Tokens[t];
                if (!token.Active)
                    continue;
                var u = (now - token.Start) / FlightTime;
                if (u < 0f)
                    continue;
                if (u >= 1f)
                {
                    token.Active = false;
                    foreach (var image in token.Images)
                        image.enabled = false;
                    if (token.Last)
                        Arrive();
                    continue;
                }
                var ease = Fx.OutCubic(u);
                for (int c = 0; c < token.Images.Length; c++)
                {
                    var lag = Mathf.Clamp01(ease - 0.07f * c);
                    var image = token.Images[c];
                    image.enabled = c == 0 || lag > 0f;
                    image.rectTransform.anchoredPosition = Bezier(token, lag);
                    image.color = Ui.Accent(c == 0 ? 1f : 0.5f / c);
                }
            }
            // The surplus "+N" fades out while the tokens fly.
            if (_plus.gameObject.activeSelf)
            {
                _plus.alpha = Mathf.MoveTowards(_plus.alpha, 0f, Time.unscaledDeltaTime * 2f);
                if (_plus.alpha <= 0f)
                    _plus.gameObject.SetActive(false);
            }
        }

        /// A token lands: the pip ignites, bursts, and (at max) the chip stamps MAX.
        private static void Arrive()
        {
            Sfx.Play(Cue.CollectSmall);
            if (_flightId == null || !Parts.TryGetValue(_flightId, out var part) || part.Pips == null
                || _flightPip >= part.Pips.Count)
                return;
            var pip = part.Pips[_flightPip];
            if (pip == null)
                return;
            pip.color = Ui.Main;
            var spark = Ui.Panel(_fx, "Ignite", Color.white);
            var r = spark.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = pip.rectTransform.rect.size;
            r.anchoredPosition = Local(pip.rectTransform);
            Fx.Run(null, RefuseAfter, t =>
            {
                if (spark == null)
                    return;
                var scale = Mathf.LerpUnclamped(1.8f, 1f, t);
                r.localScale = new Vector3(scale, scale, 1f);
                spark.color = Color.Lerp(Color.white, Ui.Main, t);
            }, Ease.OutBack, 0f, () =>
            {
                if (spark != null)
                    Object.Destroy(spark.gameObject);
            });
            Fx.Burst(pip.rectTransform, part.Gold ? Specialty : Ui.Main, 8, SettingValueWidth, part.Gold);
            if (!_flightMax || part.Chip == null)
                return;
            Fx.Stamp(_fx, "MAX", Ui.Main, 14f, HoldTime, Local(part.Chip.rectTransform));
            Fx.Burst(part.Chip.rectTransform, part.Gold ? Specialty : Ui.Main, 12, 240f, part.Gold);
            Sfx.Play(Cue.Collect);
        }

        private static void Played(UiEvent change, ref bool handled)
        {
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

        private static void Play()
        {
            var before = UiEvents.Before;
            if (UiEvents.Pending.Count == 0 && before == null)
                return;
            var after = Client.Me;
            bool flew = false;
            foreach (var change in UiEvents.Pending)
            {
                var handled = false;
                Played(change, ref handled);
                if (!handled && change.Kind == UiEventKind.PartBought && before != null && after != null)
                    flew |= Purchase(change.Id, change.To, Mathf.Max(1, before.Points - after.Points));
            }
            if (before != null && after != null && before.Id == after.Id && !_debriefing)
                Numbers(before, after, flew);
            UiEvents.Clear();
        }

        /// A roll's time grows with the distance, up to a cap.
        private static float Steps(float from, float to)
        {
            return Mathf.Min(GateLimit, 0.03f * Mathf.Abs(to - from));
        }

        private static void Numbers(PlayerRecord before, PlayerRecord me, bool flew)
        {
            var draft = Client.Latest.Draft;
            var from = draft ? before.Waiting : before.Points;
            var to = draft ? me.Waiting : me.Points;
            if (from != to)
            {
                // After a purchase the roll lasts as long as the tokens' flight.
                var took = flew ? 0.06f * (Mathf.Clamp(from - to, 1, Tokens.Length) - 1) + FlightTime : Steps(from, to);
                Fx.Roll(_points, from, to, took, "{0}", true);
            }
            if (before.Level != me.Level)
                Fx.Roll(_level, before.Level, me.Level, Steps(before.Level, me.Level), "{0}", from == to);
            if (Client.Latest.Ceiling > 0 && me.Level >= Client.Latest.Ceiling)
                return;
            if (before.Xp != me.Xp || before.Level != me.Level)
                RollXp(before, me, from == to && before.Level == me.Level);
        }

        private static bool XpRolling => _xpRolling;

        /// The level's xp rolls up against the bar.
        private static void RollXp(PlayerRecord before, PlayerRecord me, bool sound)
        {
            var same = before.Level == me.Level;
            _xpFrom = same ? before.Xp : 0f;
            _xpTo = me.Xp;
            _needFrom = same ? Levels.Need(before.Level) : Levels.Need(me.Level);
            _needTo = Levels.Need(me.Level);
            _xpLevel = me.Level + 1;
            _xpDuration = Steps(_xpFrom, _xpTo);
            if (Fx.Mode == FxMode.Off || _xpDuration <= 0f)
            {
                _xpRolling = false;
                return;
            }
            if (Fx.Mode == FxMode.Reduced)
                _xpDuration = Mathf.Min(_xpDuration, WipeTime);
            _xpStart = Time.unscaledTime;
            _xpNextTick = 0f;
            _xpShownValue = -1f;
            _xpSound = sound;
            _xpRolling = true;
            _xp.SetText("{0} / {1} XP to level {2}", _xpFrom, _needFrom, _xpLevel);
        }

        private static void TickXp(float now)
        {
            if (!_xpRolling)
                return;
            var f = Mathf.Clamp01((now - _xpStart) / _xpDuration);
            var e = Fx.OutCubic(f);
            var cur = Mathf.Round(Mathf.Lerp(_xpFrom, _xpTo, e));
            var need = Mathf.Round(Mathf.Lerp(_needFrom, _needTo, e));
            if (cur != _xpShownValue)
            {
                _xpShownValue = cur;
                _xp.SetText("{0} / {1} XP to level {2}", cur, need, _xpLevel);
            }
            if (f >= 1f)
            {
                _xpRolling = false;
                if (_xpSound)
                    Sfx.Play(Cue.TickDone);
                return;
            }
            if (_xpSound && now >= _xpNextTick)
            {
                _xpNextTick = now + 0.03f;
                Sfx.Play(Cue.Tick);
            }
        }

        private static void Live(float now)
        {
            bool full = Fx.Full;
            Fly(now);
            TickXp(now);
            Block(now);

            if (_wipeStart >= 0f)
            {
                // The wipe: the mask's bottom padding shrinks, revealing the body from the top down.
                var p = Mathf.Clamp01((now - _wipeStart) / WipeTime);
                _wipeMask.padding = new Vector4(0f, _body.rect.height * (1f - Fx.InOutSine(p)), 0f, 0f);
                if (p >= 1f)
                {
                    _wipeStart = -1f;
                    _wipeMask.enabled = false;
                }
            }
            if (_reasonUntil > 0f)
            {
                var left = _reasonUntil - now;
                _reason.alpha = Mathf.Clamp01(left / CancelAfter);
                if (left <= 0f)
                {
                    _reasonUntil = -1f;
                    _reason.gameObject.SetActive(false);
                }
            }
            if (_chipFlash != null)
            {
                var dt = now - _chipFlashStart;
                var span = full ? 0.4f : WipeTime;
                if (dt >= span)
                    EndChipFlash();
                else
                    _chipFlash.color = full ? Mathf.Repeat(dt / RefuseAfter, 1f) < 0.5f ? Ui.Warn : _chipColor : Ui.Warn;
            }
            if (_chartNext != null)
                _chartNext.color = Ui.Accent(!full || Mathf.Repeat(now, 1f) < 0.5f ? HoldTime : CancelAfter);

            // The pulse for the tab pips (steady when effects are reduced).
            var phase = full ? Mathf.Lerp(0.55f, 1f, 0.5f + 0.5f * Mathf.Sin(now * GateLimit * 2f * Mathf.PI)) : 1f;

            // A test shows every tab pip; when it ends, the pips are marked again.
            var testing = now < _testPipsUntil;
            if (!testing && _testPipsUntil > 0f)
            {
                _testPipsUntil = -1f;
                var me0 = Client.Me;
                if (me0 != null)
                    MarkTabs(me0);
            }
            foreach (var pip in TabPips)
            {
                var image = pip.Value;
                if (testing)
                    image.enabled = true;
                if (!image.enabled)
                    continue;
                var color = image.color;
                color.a = phase;
                image.color = color;
            }

            // Scanlines over the whole window, one line per three canvas pixels: updated once per resize.
            var rows = _window.rect.height * _canvas.scaleFactor / 3f;
            if (rows != _lastRows)
            {
                _lastRows = rows;
                _scanlines.uvRect = new Rect(0f, 0f, 1f, rows);
            }

            // Points to spend: the box glows and a cursor blinks after the label.
            var act = full && (_spendable || testing) && _anim == Anim.None;
            _pointsGlow.enabled = act;
            _pointsCursor.enabled = act && Mathf.Repeat(now * 1.06f, 1f) < 0.5f;
            if (act)
            {
                _pointsGlow.color = Ui.Accent(Mathf.Lerp(0.5f, 1f, 0.5f + 0.5f * Mathf.Sin(now * 0.4f * 2f * Mathf.PI)));
                if (_cursorFor != _pointsLabel.text)
                {
                    _cursorFor = _pointsLabel.text;
                    // measure the label's width
                    float w = _pointsLabel.GetPreferredValues(_cursorFor).x;
                    Ui.Place(_pointsCursor, 1535f + w / 2f + 6f, 121f, 8f, 14f);
                }
            }

            Showpieces(now);
        }
    }
}
