/*
 * Runs the career screen's tiles: it builds clickable tiles, tracks which one is hovered and which
 * is selected, lights notification pips on tabs, plays a staggered wipe-in, and rebuilds the info
 * block for the selection. A press goes through Press to Select, which recolours tiles, attaches
 * the selection rig, moves the hand cursor beside the part name and then calls Info. Info rebuilds
 * only when the selection or a key of the displayed state changes, and Print then types and fades
 * the new block in. Tiles and Parts are keyed by the same id, and _slid holds the one part whose
 * name is currently slid over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex
{
    internal static partial class CareerScreen
    {
        private static void MarkTabs(PlayerRecord me)
        {
            // CrewPip may set this by reference; it stays false otherwise.
            bool crew = false;
            CrewPip(ref crew);
            bool fresh = false;
            // An achievement counts as new when it is done but its "ach:"-prefixed id has not been
            // marked seen; the first such one ends the search.
            foreach (Achievement achievement in Career.All)
            {
                if (!Career.IsDone(achievement)) continue;
                if (Career.IsSeen("ach:" + achievement.Id)) continue;
                fresh = true;
                break;
            }

            // During a draft the tree warns while the player still has waiting points; outside it,
            // it warns while the department is an empty string.
            Pip(Tab.Tree,  Client.Latest.Draft ? me.Waiting > 0 : me.Department == "",                 Ui.Warn);
            Pip(Tab.Crew,  crew,                                                                         Ui.Warn);
            // The newest report sits at index 0, and it is compared by reference, so any new
            // report object relights the pip even if its content matches the seen one.
            Pip(Tab.Today, Client.Reports.Count > 0 && !ReferenceEquals(Client.Reports[0], _seenReport), Ui.Main);
            Pip(Tab.Achievements, fresh,                                                                 Ui.Main);
        }

        private static void Pip(Tab tab, bool on, Color color)
        {
            if (!TabPips.TryGetValue(tab, out Image pip)) return;
            // A tab with no pip image is skipped, and the pip of the open tab stays hidden even
            // when its condition holds.
            pip.enabled = on && tab != _tab;
            pip.color   = color;
        }

        private static void Wipe()
        {
            if (Fx.Mode == FxMode.Off) return;

            _wipeStart       = Time.unscaledTime;
            _wipeMask.enabled = true;
            // The mask's top padding starts at the body's full height.
            _wipeMask.padding = new Vector4(0, _body.rect.height, 0, 0);

            int index = 0;
            foreach (HoverTile tile in Tiles.Values)
            {
                // Tiles already carrying a DealIn are skipped, so a repeated wipe adds no second
                // slide, and index counts only tiles that got one.
                if (tile == null || tile.GetComponent<DealIn>() != null) continue;

                DealIn slide    = tile.gameObject.AddComponent<DealIn>();
                slide.Distance  = 6;
                slide.Duration  = WipeTime;
                // The stagger is capped at six steps: tile 0 starts at WipeTime, tile 3 at
                // WipeTime + 0.036, and tile 6 and later all at WipeTime + 0.072.
                slide.Delay     = WipeTime + 0.012f * Mathf.Min(index, 6);
                index++;
            }
        }

        private static TilePart Part(string id)
        {
            // Parts are created on first use, so a refusal or name can be recorded for an id
            // whatever the order of calls.
            if (!Parts.TryGetValue(id, out TilePart part)) Parts[id] = part = new TilePart();
            return part;
        }

        private static void Refusal(string id, string reason)
        {
            // A null or empty reason leaves any earlier refusal in place and creates no part.
            if (!string.IsNullOrEmpty(reason)) Part(id).Refusal = reason;
        }

        private static HoverTile NewTile(string id, float x, float y, float width, float height, Transform parent = null)
        {
            // Tiles go under _body unless another parent is given.
            RectTransform rect = Ui.Place(Ui.Empty(parent != null ? parent : _body, "Tile"), x, y, width, height);
            Image fill = Ui.Panel(rect, "Fill", Ui.Surface);
            Ui.Stretch(fill.rectTransform);
            // The fill is the raycast target, so it is what receives the pointer for the tile.
            fill.raycastTarget = true;

            HoverTile tile = rect.gameObject.AddComponent<HoverTile>();
            tile.Fill = fill;
            tile.Normal = Ui.Surface;
            tile.Hover = Ui.SurfaceHover;
            tile.Frame = Ui.Frame(fill.transform);
            tile.FrameNormal = Ui.Line;
            tile.FrameHover = Ui.Main;
            tile.OnPress = () => Press(id);
            tile.Init();

            // A tile built with an id already in use replaces the earlier entry.
            Tiles[id] = tile;
            return tile;
        }

        private static void Press(string id)
        {
            // Setting _pressed makes Select treat this as a pick even when the same tile is
            // pressed again.
            _pressed = true;
            _refusedThisPress = false;
            Sfx.Play(Cue.Press);
            Select(id);

            _holdId    = id;
            // The hold timer starts from the same press, keyed by the pressed id.
            _holdStart = Time.unscaledTime;
            _holdSpent = false;
        }

        private static void Asked(string id)
        {
            _askedId = id;
            _askedAt = Time.unscaledTime;
        }

        private static void Select(string id)
        {
            Movable();

            // _pressed is consumed here, so only the Select that directly follows a press counts
            // as one.
            bool picked = _pressed || id != _shownSelection;
            _pressed = false;

            _selected = id;
            foreach (KeyValuePair<string, HoverTile> pair in Tiles)
            {
                // Only the selected tile gets the raised normal colour, and all others are reset.
                pair.Value.Normal = pair.Key == id ? Ui.SurfaceHigh : Ui.Surface;
            }

            if (id != null && Tiles.TryGetValue(id, out HoverTile tile) && tile != null)
            {
                // The rig and hand animate only when the selection moves to a different tile.
                _selectRig.Attach((RectTransform)tile.transform, picked && id != _shownSelection);
                PointAt(id, picked && id != _shownSelection);
            }
            else
            {
                // A null, unknown or destroyed tile id hides the rig and stows the hand.
                _selectRig.Hide();
                PointAt(null, false);
            }
            _shownSelection = id;

            // Rechecked because the hovered tile may have just become the selected one, whose
            // hover rig is hidden.
            ShowHover(false);
            Info(id);
        }

        private static void ShowHover(bool animate)
        {
            if (_hoverId == null || _hoverId == _selected || !Tiles.TryGetValue(_hoverId, out HoverTile tile) || tile == null)
            {
                _hoverRig.Hide();
                return;
            }
            _hoverRig.Attach((RectTransform)tile.transform, animate);
        }

        private static void Hover(float now)
        {
            string over = null;
            foreach (KeyValuePair<string, HoverTile> pair in Tiles)
            {
                // If several tiles report Over, the first in dictionary order wins.
                if (pair.Value != null && pair.Value.Over) { over = pair.Key; break; }
            }

            if (over != _hoverId)
            {
                _hoverId    = over;
                _hoverSince = now;
                // The blip is armed only when the pointer moves onto a tile.
                _hoverBlip  = over != null;
                ShowHover(true);
            }

            // The hover sound waits 0.04 s on one tile, so sweeping across tiles doesn't blip
            // each one. Leaving to empty space plays nothing.
            if (_hoverBlip && now - _hoverSince >= 0.04f)
            {
                _hoverBlip = false;
                Sfx.Hover(0.3f);
            }
        }

        // A hand on the selected tile. It's reparented into the tile while it's showing and
        // stowed when the selection leaves, with the part name sliding in beside it.
        private static void PointAt(string id, bool animate)
        {
            // Any previously slid name is moved back before a new one slides.
            Unslide();

            if (id == null || !Parts.TryGetValue(id, out TilePart part) || part.Name == null || !Tiles.TryGetValue(id, out HoverTile tile))
            {
                Stow(_cursor.transform);
                return;
            }

            _cursor.transform.SetParent(tile.Fill.transform, false);
            _cursor.gameObject.SetActive(true);

            RectTransform name = part.Name.rectTransform;
            // The hand sits at x 6, 16 units wide, matching the name's vertical position and
            // height.
            Ui.Place(_cursor, 6, -name.anchoredPosition.y, 16, name.sizeDelta.y);

            _slid    = part;
            // The base positions are read after Unslide has reset positions to t = 0.
            part.NameX = name.anchoredPosition.x;
            if (part.Icon != null) part.IconX = part.Icon.anchoredPosition.x;
            Slide(part, 0);

            if (animate && Fx.Mode != FxMode.Off)
            {
                // The animation is keyed to part.Name, which is what Unslide cancels.
                Fx.Run(part.Name, WipeTime, t => Slide(part, t), Ease.OutCubic);
            }
            else
            {
                Slide(part, 1);
            }
        }

        private static void Slide(TilePart part, float t)
        {
            if (part.Name == null) return;

            RectTransform name = part.Name.rectTransform;
            // At t = 1 the name shifts 6 units and the icon 8; at t = 0.5 they shift 3 and 4,
            // rounded to whole units.
            name.anchoredPosition = new Vector2(part.NameX + Mathf.Round(6 * t), name.anchoredPosition.y);

            if (part.Icon != null)
            {
                part.Icon.anchoredPosition = new Vector2(part.IconX + Mathf.Round(8 * t), part.Icon.anchoredPosition.y);
            }

            // The hand fades in while the name slides.
            if (ReferenceEquals(_slid, part)) _cursor.alpha = t;
        }

        private static void Unslide()
        {
            if (_slid == null) return;

            TilePart part = _slid;
            _slid = null;
            // A part whose name is gone has nothing to cancel or restore.
            if (part.Name == null) return;

            Fx.CancelAll(part.Name);
            Slide(part, 0);
        }

        // The info block rebuilds whenever what it would say changes or another tile is chosen.
        private static void Info(string id)
        {
            PlayerRecord me = Client.Me;
            // Nothing is built without a player record or while the info block is inactive.
            if (me == null || !_info.gameObject.activeSelf) return;

            string key = InfoKey(id, me);
            bool chosen = id != _infoShownId;
            // The same tile with an unchanged key and existing content keeps the current block.
            if (!chosen && key == _infoKey && _info.childCount > 0) return;

            _infoShownId = id;
            _infoKey     = key;

            ClearInfo();
            ShowInfo(id);
            _crt?.Adopt(_info);
            Print(chosen);
        }

        private static void ClearInfo()
        {
            Stow(_block.transform);
            _blockText = null;
            _chartNext = null;
            Ui.Clear(_info);
        }

        // Everything the info block puts on screen, taken from what it'll say here and now.
        private static string InfoKey(string id, PlayerRecord me)
        {
            var key = new System.Text.StringBuilder(id ?? "");
            // A null id starts the key empty, and each value the block shows is separated by '|'.
            key.Append('|').Append(UiEvents.Masked(me)).Append('|').Append(Client.Latest.InOrbit).Append(Client.Latest.Draft).Append(Client.Latest.SlotLimit);
            foreach (PlayerRecord player in Client.Latest.Players) key.Append('|').Append(player.Department).Append(player.Online);
            key.Append('|').Append(Career.Data.Done.Count);
            return key.ToString();
        }

        // The title types out first, then the description; the other parts fade in after.
        private static void Print(bool fresh)
        {
            if (_info.childCount == 0) return;

            // The last child of _info is taken as the dialog to animate.
            Transform dialog = _info.GetChild(_info.childCount - 1);
            TextMeshProUGUI title = null, description = null;
            // The first text found is the title and the second is the description, after which the
            // search stops.
            for (int i = 0; i < dialog.childCount && description == null; i++)
            {
                TextMeshProUGUI text = dialog.GetChild(i).GetComponent<TextMeshProUGUI>();
                if (text == null) continue;
                if (title == null) title = text; else description = text;
            }

            _blockText  = description;
            _blockIndex = -2;
            if (description != null)
            {
                // The block is moved into the description, whose mesh is refreshed so its
                // character geometry is current.
                _block.transform.SetParent(description.transform, false);
                _block.gameObject.SetActive(true);
                description.ForceMeshUpdate();
            }

            // The block is still set up above, but typing only runs when a different tile was
            // chosen and effects are on.
            if (!fresh || Fx.Mode == FxMode.Off || !dialog.gameObject.activeInHierarchy) return;

            // Only the very first print in a session clicks, once every 3 characters.
            int clickEvery = _firstPrint ? 3 : 0;
            _firstPrint   = false;
            // Text types at 400 characters per second, so a 200-character title ends at 0.5 s and
            // the description begins then.
            float titleAt = title != null ? title.text.Length / 400f : 0;
            float descAt  = description != null ? description.text.Length / 400f : 0;

            if (title != null) Fx.Type(title, 400f, 0, clickEvery, null, 0.2f);
            if (description != null) Fx.Type(description, 400f, titleAt, clickEvery, null, 0.2f);

            int step = 0;
            for (int i = 0; i < dialog.childCount; i++)
            {
                Transform child = dialog.GetChild(i);
                Graphic graphic = child.GetComponent<Graphic>();
                if (graphic == title || graphic == description || child.name == "Outline") continue;

                // Mark and Level children fade in pairs after both texts, pairs 0.035 s apart; any
                // other child fades when the title ends.
                float at = child.name == "Mark" || child.name == "Level"
                    ? titleAt + descAt + 0.035f * (step++ / 2)
                    : titleAt;

                CanvasGroup group = child.gameObject.AddComponent<CanvasGroup>();
                group.alpha = 0;
                // The group may be destroyed by a rebuild before its fade ends, hence the check.
                Fx.Run(null, 0.18f, t => { if (group != null) group.alpha = t; }, Ease.OutCubic, at);
            }
        }
    }
}
