/*
 * Drives the career screen's per-frame feedback: a block cursor that follows the typed text, a bar
 * chart for lines that each hold one number, and the press-and-hold on tiles. Hold reads the mouse
 * each frame and advances, cancels or fires a tile's OnHold. It then passes the progress to
 * Charge, which moves one shared overlay onto the held tile, blinks the next pip and jitters the
 * tile. Refusals from a tile without an action, or from a failed Reply, end in Deny, which shakes
 * the tile, flashes its chip, stamps DENIED and shows the reason. State such as _holdId,
 * _holdSpent, _blinkPip and _trembled carries across frames, and the Undo helpers put back the
 * colours and positions that were changed.
 */
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BrariDex
{
    internal static partial class CareerScreen
    {
        /// <summary>
        /// Keeps the cursor just past the last visible character; _blockIndex caches that index so
        /// the position is recomputed only when the visible count changes.
        /// </summary>
        private static void Block(float now)
        {
            if (_blockText == null || !_block.gameObject.activeSelf)
                return;
            var info = _blockText.textInfo;
            var count = info?.characterCount ?? 0;
            // With maxVisibleCharacters 5 and 12 characters, last is 4; with no text info or
            // nothing visible it is -1, and the cursor hides.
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
            // Solid while typing or when Fx is not Full; otherwise it blinks with a period of
            // about 0.94 s (1 / 1.06), shown for the first half.
            _block.enabled = last >= 0 && (typing || !Fx.Full || Mathf.Repeat(now * 1.06f, 1f) < 0.5f);
        }

        /// <summary>
        /// Gives one value per line only when there are at least two lines and each line, with tags
        /// stripped, holds exactly one number. Neighbours may be equal, but the series must move in
        /// one direction: 1,2,2,3 passes, while 1,3,2 and 5,5 return null.
        /// </summary>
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
            // && binds tighter than ||, so this reads (some rises and no falls) or (some falls and
            // no rises).
            return up > 0 && down == 0 || down > 0 && up == 0 ? values : null;
        }

        /// <summary>
        /// Returns the height used, space + 12, or 0 when no chart is drawn. Bars before owned use
        /// Main, the bar at owned uses the accent and is kept in _chartNext, and later bars use
        /// Track.
        /// </summary>
        private static float Chart(Transform panel, List<string> lines, int owned, float y, float bottom)
        {
            var values = ChartValues(lines);
            // Space is capped at 70 and must be at least 36, so a chart needs bottom - y of at
            // least 62.
            var space = Mathf.Min(70f, bottom - y - 26f);
            if (values == null || space < 36f)
                return 0f;
            var least = values.Min();
            var most = values.Max();
            // For a falling series the fraction is flipped, so the lowest value gets the tallest
            // bar.
            var inverse = values[values.Count - 1] < values[0];
            for (int i = 0; i < values.Count; i++)
            {
                var f = most > least ? (values[i] - least) / (most - least) : 1f;
                if (inverse)
                    f = 1f - f;
                // With space 70 and values 10, 20, 30, f is 0, 0.5 and 1, giving heights 10, 40
                // and 70; bars are 18 wide at a 24-pixel pitch.
                var h = Mathf.Round(10f + (space - 10f) * f);
                var done = i < owned;
                var next = i == owned;
                var bar = Ui.Place(Ui.Panel(panel, "Chart", done ? Ui.Main : next ? Ui.Accent(0.6f) : Ui.Track),
                    InfoPad + i * 24f, y + space - h, 18f, h);
                if (next)
                    _chartNext = bar;
            }
            if (inverse)
                Ui.Place(Ui.Label(panel, "LOWER IS BETTER", 12f, Ui.InkFaint, TextAlignmentOptions.TopLeft),
                    InfoPad + values.Count * 24f + 8f, y + space - 16f, 200f, 16).characterSpacing = 2f;
            return space + 12f;
        }

        /// A press that completes fires its action and stays held.
        private static void Hold(float now)
        {
            var mouse = Mouse.current;
            HoverTile held = null;
            float amount = 0f;
            if (_holdId != null)
            {
                Tiles.TryGetValue(_holdId, out held);
                // Worked out before the branches: a release or a drift off the tile plays the
                // cancel cue only if the hold hasn't fired, the tile has an action and the hold
                // has lasted longer than CancelAfter.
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
                    // _holdId stays set, so the spent flag keeps the charge from resuming for the
                    // rest of this press.
                    _holdSpent = true;
                }
                else if (held.OnHold == null)
                {
                    // A bit with no action: after a moment, say why.
                    if (!_holdSpent && now - _holdStart >= RefuseAfter)
                    {
                        // Set first so the refusal shows once per press.
                        _holdSpent = true;
                        if (Parts.TryGetValue(_holdId, out var part) && part.Refusal != null)
                            Refuse(_holdId, part.Refusal, true);
                    }
                }
                else if (held.GetComponent<DealIn>() != null || Flipping(_holdId))
                {
                    // Dealing or flipping bits restart the hold.
                    _holdStart = now;
                }
                else if (!_holdSpent)
                {
                    // Progress as a fraction of HoldTime; reaching 1 fires the action.
                    amount = (now - _holdStart) / HoldTime;
                    if (amount >= 1f)
                    {
                        // Zeroing amount makes the Charge call at the end hide the overlay;
                        // Charge(null) here clears it before OnHold runs.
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
            // While a test hold is live, its tile and _testProgress replace the real hold's values
            // until _testUntil.
            if (_testHoldId != null)
            {
                if (now < _testUntil && Tiles.TryGetValue(_testHoldId, out var tile))
                {
                    held = tile;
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
            // With nothing charging, the overlay is stowed and the pip and tremble restored; the
            // hum stops unless the screen is open during a debrief.
            if (held == null || progress <= 0f)
            {
                if (_charge.gameObject.activeSelf)
                    Stow(_charge);
                if (!_debriefing || !_open)
                    Sfx.Hum(false, 1f, 0.6f);
                UndoBlink();
                UndoTremble();
                return;
            }
            var fill = held.Fill.transform;
            // Reparented only when the tile changes. As the first sibling it draws under the
            // fill's children; anchored from the left with zero offsets, anchorMax.x alone sets
            // its width.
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
            // Hum pitch rises from 0.85 to 1.3 as the charge fills.
            Sfx.Hum(true, Mathf.Lerp(0.85f, 1.3f, progress), 0.35f);

            // The real hold's id is tried before the test id. The next pip is index Owned, and its
            // own colour is saved for UndoBlink.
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
                // At 8 Hz the pip alternates between Main and its saved colour.
                pip.color = !Fx.Full || Mathf.Repeat(now * 8f, 1f) < 0.5f ? Ui.Main : _blinkColor;
            }
            // Nearly armed, the bit jitters a pixel or two
            if (progress > 0.75f && Fx.Full && now >= _nextTremble)
            {
                // Limits the jitter to 30 steps per second.
                _nextTremble = now + 1f / 30f;
                var rect = held.Fill.rectTransform;
                if (_trembled != rect)
                    UndoTremble();
                _trembled = rect;
                var nudge = new Vector2(Random.Range(-1, 2), Random.Range(-1, 2));
                // Taking off the previous nudge keeps the fill within one pixel of its rest
                // position; UndoTremble removes the current one.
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
            // Charge is skipped when the overlay hasn't been built yet.
            _testHoldId = null;
            _holdId = null;
            if (_charge != null)
                Charge(null, 0f, 0f);
        }

        /// <summary>
        /// After a hold fires, the overlay fades from Ui.Shade(0.6) to the tile's fill colour over
        /// FlashTime and is then stowed.
        /// </summary>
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
            _flash.color = Color.Lerp(Ui.Shade(0.6f), tile.Fill.color, (now - _flashStart) / FlashTime);
        }

        /// <summary>
        /// The ring matches the tile's rect, then grows 8% while fading out over 0.22 s; CancelAll
        /// stops any earlier ring animation first.
        /// </summary>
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
            Fx.Run(_ring, 0.22f, t =>
            {
                var scale = 1f + 0.08f * t;
                _ring.localScale = new Vector3(scale, scale, 1f);
                group.alpha = 1f - t;
            }, Ease.OutCubic, 0f, () => _ring.gameObject.SetActive(false));
        }

        /// <summary>
        /// Only failed replies received while the screen is open are kept, and a newer one replaces
        /// an unhandled older one; Replies shows it.
        /// </summary>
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
            // A refusal within 3 seconds of this player's ask is shown on that tile; otherwise it
            // becomes a general denial keyed by the reply's Kind.
            var askedId = Time.unscaledTime - _askedAt < 3f ? _askedId : null;
            if (askedId != null && Tiles.ContainsKey(askedId))
            {
                // This player's own ask bounced: say so on the tile.
                Refuse(askedId, reason, local: false);
                return;
            }
            Deny(null, null, null, reason, "reply:" + refused.Kind);
        }

        /// <summary>
        /// Local refusals show at most once per press through _refusedThisPress. A missing tile
        /// falls back to a denial placed at the body.
        /// </summary>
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
            // The same key within 0.5 s is ignored, so repeated refusals don't pile up stamps and
            // sounds.
            if (key == _lastDenied && now - _lastDeniedAt < 0.5f)
                return;
            _lastDenied = key;
            _lastDeniedAt = now;
            Plugin.Log.LogInfo("Career screen: DENIED " + key + ": " + reason);
            Fx.Shake(shake, 7f, 0.28f, 30f);
            if (chip != null && Fx.Mode != FxMode.Off)
            {
                EndChipFlash();
                _chipFlash = chip;
                _chipColor = chip.color;
                _chipFlashStart = now;
            }
            var pos = at != null ? Local(at) : Local(_body);
            Fx.Stamp(_fx, "DENIED", Ui.Warn, 24f, 0.6f, pos);
            _reason.text = "<mark=#040804E8 padding=\"8,8,3,3\">" + reason + "</mark>";
            _reason.gameObject.SetActive(true);
            _reason.transform.SetAsLastSibling();
            // The reason sits under the tile, half its height plus 14 below its centre, or 40
            // below the body's centre.
            _reason.rectTransform.anchoredPosition = new Vector2(pos.x, pos.y - (at != null ? at.rect.height / 2f + 14f : 40f));
            _reasonUntil = now + 1.6f;
            Sfx.Play(Cue.Deny);
        }

        /// <summary>
        /// Restores the chip's saved colour; a start of -1 means no flash is running.
        /// </summary>
        private static void EndChipFlash()
        {
            if (_chipFlash != null)
                _chipFlash.color = _chipColor;
            _chipFlash = null;
            _chipFlashStart = -1f;
        }
    }
}
