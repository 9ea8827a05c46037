using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DradeBex;

namespace BrariDex
{
    internal static partial class CareerScreen
    {
        /// <summary>
        /// The footer's readiness row: a pip per online player, a status line naming who is
        /// still waiting, and the ready button.
        /// </summary>
        private static void ReadyRow(PlayerRecord me, float width)
        {
            ReadyPips.Clear();
            ReadyRowPips.Clear();
            _readyHover = null;
            List<PlayerRecord> online = Client.Latest.Players.Where(record => record.Online).ToList();
            List<PlayerRecord> waiting = online.Where(record => !record.Ready).ToList();
            _allReady = waiting.Count == 0;
            float channelLeft = width - 900f;
            float channelRight = width - 400f;
            // The channel is always 500 wide. Each pip takes a 34 step and the last takes only its
            // own size, so this counts how many fit. There is at least one slot, but never more
            // than are online. Players past that get no pip and no entry in ReadyPips.
            int pips = Mathf.Min(online.Count, Mathf.Max(1, (int)((channelRight - channelLeft + ReadyPipStep - ReadyPipSize) / ReadyPipStep)));
            // Right-aligned against the end of the channel.
            float start = channelRight - pips * ReadyPipStep + 6f;
            for (var i = 0; i < pips; i++)
            {
                PlayerRecord record = online[i];
                var rect = Ui.Place<RectTransform>(Ui.Empty(_footer, "Ready pip"), start + i * ReadyPipStep, 10f, ReadyPipSize, ReadyPipSize);
                // Centred pivot, so a pulse scales the pip in place.
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition += new Vector2(14f, -14f);
                var pip = new ReadyPip { Rect = rect, Name = record.Name ?? "?", Ready = record.Ready, SteamId = CrewList.SteamIdOf(record) };
                // For three seconds after TestReadyFaces, pips with no Steam id borrow the local
                // player's so the pictures can be seen.
                if (pip.SteamId == 0 && Time.unscaledTime < _testFacesUntil && Client.Me != null)
                    pip.SteamId = CrewList.SteamIdOf(Client.Me);
                // Dark face, a frame, and a letter; ready pips add a check, unready ones read amber.
                Ui.Stretch(Ui.Panel(rect, "Back", Ui.Shade(0.16f)).rectTransform);
                // Substring is reached only with a non-empty name.
                string letter = string.IsNullOrEmpty(record.Name) ? "?" : record.Name.Substring(0, 1).ToUpperInvariant();
                pip.Letter = Ui.Label(rect, letter, 15f, record.Ready ? Ui.Main : Ui.Warn, TextAlignmentOptions.Center);
                Ui.Stretch(pip.Letter.rectTransform);
                if (pip.SteamId != 0)
                {
                    var picture = Ui.Empty(rect, "Steam").gameObject.AddComponent<RawImage>();
                    picture.raycastTarget = false;
                    // Greyed until ready, so the state reads at a glance.
                    picture.color = record.Ready ? Color.white : new Color(0.4f, 0.4f, 0.4f);
                    Ui.Stretch(picture.rectTransform);
                    pip.Picture = picture;
                    ShowFace(pip);
                }
                var frame = Ui.Frame(rect, record.Ready ? Ui.Main : Ui.Warn, 2f);
                if (record.Ready)
                {
                    // Only ready pips get a Fill, so the all-ready flash passes over the others.
                    pip.Fill = frame;
                    Icons.Place(Ui.Place<UnityEngine.UI.Image>(Ui.Panel(rect, "Check", Ui.Main), 16f, 16f, 12f, 12f).transform, "check", 1f, 1f, 10f, Ui.Window);
                }
                // Pips are keyed by id for PopReady. A repeated id replaces the earlier entry,
                // while both stay in the row list.
                ReadyPips[record.Id] = pip;
                ReadyRowPips.Add(pip);
            }
            // waiting[0] is only read when someone is waiting. With no one online, waiting is
            // empty too and the line reads all ready. Example: 4 online, 1 ready gives "1 / 4
            // READY · WAITING: NAME +2".
            _readyLine = _allReady
                ? "ALL READY  ·  PULL THE LEVER"
                : $"{online.Count - waiting.Count} / {online.Count} READY  ·  WAITING: {(waiting[0].Name ?? "?").ToUpperInvariant()}"
                  + (waiting.Count > 1 ? $" +{waiting.Count - 1}" : "");
            _readyStatus = Ui.Place<TextMeshProUGUI>(
                Ui.Label(_footer, _readyLine, 15f, _allReady ? Ui.Main : Ui.Warn, TextAlignmentOptions.TopRight),
                channelLeft, 46f, channelRight - channelLeft, 24f);
            _readyStatus.overflowMode = TextOverflowModes.Ellipsis;
            _readyStatus.characterSpacing = 1f;
            var ready = Ui.MenuButton(_footer, me.Ready ? "READY" : "[ I'M READY ]", 18f,
                () =>
                {
                    if (me.Ready) ReadyCheck.HoldAuto();
                    Client.Ask("ready", flag: !me.Ready);
                },
                me.Ready);
            Lit(ready, width - 380f, 20f, 196f, 52f);
            // Ready carries the check to the left of the word.
            if (me.Ready)
            {
                var label = ready.GetComponentInChildren<TextMeshProUGUI>();
                // This is the left edge of the centred word, less 28, where the check
                // goes. The 10 margin pushes the word right to make room.
                float checkX = (196f - label.GetPreferredValues("READY").x) / 2f - 28f;
                Icons.Place(ready.Fill.transform, "check", checkX, 17f, 18f, Ui.Window);
                label.margin = new Vector4(10f, 0f, 0f, 0f);
            }
        }

        /// <summary>
        /// Fires when a player toggles ready: a pulse on that player's pip. When the toggle leaves the
        /// whole crew ready, the ready frames flash one after another along the row.
        /// </summary>
        private static void PopReady(string id, bool ready)
        {
            // Unknown ids, players beyond the drawn pips and pips destroyed by a redraw are
            // ignored.
            if (id == null || !ReadyPips.TryGetValue(id, out ReadyPip pip) || pip.Rect == null) return;
            var rect = pip.Rect;
            Sfx.Play(Cue.Tune, 0.4f);
            if (Fx.Mode != FxMode.Off)
                Fx.Run(rect, 0.18f, time =>
                {
                    // Unclamped, so the OutBack overshoot can take the scale past 1.
                    float scale = Mathf.LerpUnclamped(1.35f, 1f, time);
                    rect.localScale = new Vector3(scale, scale, 1f);
                }, Ease.OutBack);
            // At most once per frame.
            if (!ready || !_allReady || _readyFlashFrame == Time.frameCount) return;
            _readyFlashFrame = Time.frameCount;
            Sfx.Play(Cue.TickDone);
            for (int i = 0; i < ReadyRowPips.Count; i++)
            {
                var fill = ReadyRowPips[i].Fill;
                if (fill == null) continue;
                // Staggered by position: each frame waits its turn, then fades from white back to the main ink.
                Fx.Run(fill, 0.04f * i, null, Ease.Linear, 0, () =>
                {
                    // The footer can be rebuilt while the delay runs, which destroys the frame.
                    if (fill == null) return;
                    Fx.Run(fill, 0.25f, t =>
                    {
                        if (fill != null) fill.color = Color.Lerp(Color.white, Ui.Main, t);
                    }, Ease.OutCubic);
                });
            }
        }

        private static void TickReady(float now)
        {
            if (_readyStatus == null || ReadyRowPips.Count == 0) return;
            foreach (var pip in ReadyRowPips)
                if (pip.Picture != null && !pip.Picture.enabled) ShowFace(pip);
            ReadyPip hovered = null;
            foreach (var pip in ReadyRowPips)
                if (pip.Rect != null && UiKit.PointerOver(pip.Rect)) { hovered = pip; break; }
            // The text is rewritten only when the hovered pip changes. ReadyRow resets the hover
            // on each rebuild to match its fresh status line.
            if (hovered == _readyHover) return;
            _readyHover = hovered;
            _readyStatus.text = hovered == null
                ? _readyLine
                : hovered.Name.ToUpperInvariant() + "  ·  " + (hovered.Ready ? "READY" : "NOT READY");
        }

        /// <summary>A pip with a picture shows the face; one without keeps its letter mark.</summary>
        private static void ShowFace(ReadyPip pip)
        {
            var tex = CrewList.Face(pip.SteamId);
            pip.Picture.enabled = tex != null;
            if (tex == null) return;
            pip.Picture.texture = tex;
            pip.Letter.enabled = false;
        }

        /// <summary>Test readyfaces re-renders the footer so the pips can be seen wearing Steam pictures,
        /// and counts how many pips got one.</summary>
        private static void TestReadyFaces()
        {
            // This is set before the redraw, which reads it in ReadyRow. The count then reads the
            // pips that redraw just built.
            _testFacesUntil = Time.unscaledTime + 3f;
            RedrawFooter();
            int shown = 0;
            foreach (var pip in ReadyRowPips)
                if (pip.Picture != null) shown++;
            Plugin.Log.LogInfo(Client.Latest.ReadyCheck
                ? $"CareerScreen.Test readyfaces: {ReadyRowPips.Count} players, {shown} with a Steam picture"
                : "CareerScreen.Test readyfaces: the ready check is off, so the footer has no players");
        }

        /// <summary>The offer the next redraw lays out: the test hand while one is on, else the host's.</summary>
        private static List<DraftCard> Offer(PlayerRecord me) => _testOffer ?? me.Offer;

        /// <summary>What a hand looks like to the shell: how many picks are waiting, and the cards.</summary>
        private static string HandKey(PlayerRecord me, List<DraftCard> offer = null)
        {
            offer = offer ?? me.Offer;
            // In a draft the count is the picks waiting; otherwise it is the perk picks. Example
            // key: "2:Kind/Id,Kind/Id". Any change in the count or the cards gives a new key.
            int holding = Client.Latest.Draft ? me.Waiting : me.PerkPicks;
            return holding + ":" + string.Join(",", offer.Select(card => card.Kind + "/" + card.Id));
        }

        private static void Take(int index)
        {
            var me = Client.Me;
            if (me == null) return;
            var offer = Offer(me);
            // No take is allowed while a reroll scan runs.
            if (index < 0 || index >= offer.Count || _scanning) return;
            if (_testOffer != null)
            {
                // The test hand has no host behind it: the pick plays out on this screen only.
                Plugin.Log.LogInfo($"Career screen: test hand, card {index} taken on this screen only");
                // With false, the exit ends by clearing the dealt hand, so the next build counts
                // it as fresh.
                TakeExit(index, false);
                return;
            }
            Asked("draft:" + index);
            if (_open && Fx.Mode != FxMode.Off)
            {
                // ExitBegan runs only for the first take of an exit. A second take before the exit
                // plays out moves the index without opening a second exit.
                if (_takeIndex < 0) ExitBegan();
                _takeIndex = index;
                // This keeps the hand the take was asked against.
                _takeHand = HandKey(me);
                _takeAt = Time.unscaledTime;
            }
            Client.Ask("draft", node: offer[index].Id, target: index);
        }

        /// <summary>
        /// The kept card rises and holds for a beat before it fades; the rest sink and fade out.
        /// </summary>
        private static void TakeExit(int index, bool real)
        {
            // Cleared first so the next take can open a new exit.
            _takeIndex = -1;
            var leaving = Cards.Where(look => look.Tile != null).ToList();
            if (Fx.Mode == FxMode.Off || leaving.Count == 0)
            {
                if (real) ExitEnded();
                else { _dealtHand = null; Refresh(); }
                return;
            }
            float half = Fx.Full ? 0.3f : WipeTime;
            foreach (var look in leaving)
            {
                var tile = look.Tile;
                var rect = (RectTransform)tile.transform;
                var group = tile.GetComponent<CanvasGroup>() ?? tile.gameObject.AddComponent<CanvasGroup>();
                group.blocksRaycasts = false;
                // Leaving tiles take no more input.
                tile.OnHold = tile.OnPress = null;
                bool chosen = look.Index == index;
                float moved = 0;
                if (chosen && look.Flash != null)
                    Fx.Flash(look.Flash, look.Color, 0.25f, half, true);
                if (chosen && look.Kind == CardKind.Cursed)
                    Fx.Stamp(_fx, "WAIVER SIGNED", Ui.Warn, 26f, 0.7f, Local(rect));
                Fx.Run(tile, half, time =>
                {
                    if (rect == null) return;
                    float set = chosen ? 24f * time : -30f * time;
                    // moved holds the offset already applied, so each step adds only the change.
                    // Example: the kept card sets 12 at time 0.5, and with 10 already applied it
                    // adds 2. The kept card ends 24 up and the rest end 30 down.
                    rect.anchoredPosition += new Vector2(0, set - moved);
                    moved = set;
                    // The kept card stays opaque until 0.6, then fades linearly, so at 0.8 its
                    // alpha is 0.5. The rest fade across the whole run.
                    group.alpha = chosen ? (time < 0.6f ? 1f : (1f - time) / 0.4f) : 1f - time;
                }, chosen ? Ease.Front : Ease.Back, then: () =>
                {
                    if (tile != null) UnityEngine.Object.Destroy(tile.gameObject);
                });
            }
            // Cards empties now, but the tiles live on in leaving until destroyed.
            Cards.Clear();
            // After a short beat the leaving tiles move onto the overlay, or go if the screen has closed.
            Fx.Run(null, Mathf.Min(0.15f, half), null, Ease.Linear, 0, () =>
            {
                foreach (var look in leaving)
                    if (look.Tile != null)
                    {
                        if (!_open) UnityEngine.Object.Destroy(look.Tile.gameObject);
                        else
                        {
                            // Passing true keeps the world position, so the tile doesn't jump when
                            // moved to the overlay.
                            look.Tile.transform.SetParent(_fx, true);
                            Leaving.Add(look.Tile.gameObject);
                        }
                    }
                if (real) ExitEnded();
                else { _dealtHand = null; Refresh(); }
            });
        }

        private static void RerollButton(PlayerRecord me, float x)
        {
            bool usable = me.Rerolls > 0 && Client.Latest.InOrbit && !_scanning;
            // Unlit while it can't give one; a press then says why.
            var reroll = Ui.MenuButton(_body, "REROLL", 15f, StartReroll, false, usable);
            // No refusal reason is set while a scan runs.
            if (!usable && !_scanning)
                reroll.OnRefuse = () => RefuseButton(reroll, me.Rerolls <= 0 ? "NO REROLLS LEFT" : "REROLL IN ORBIT");
            Ui.Place<UnityEngine.UI.Image>(reroll.Fill, x, -6f, 190f, 34f);
            reroll.Init();
            // The label sits left, clear of the tokens on the right.
            var label = reroll.GetComponentInChildren<TextMeshProUGUI>();
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.margin = new Vector4(20f, 0f, 0f, 0f);
            RerollTokens.Clear();
            // At most five tokens are drawn, and PopToken accepts the same range.
            for (int left = 0; left < Mathf.Min(5, me.Rerolls); left++)
                RerollTokens.Add(Ui.Place<UnityEngine.UI.Image>(
                    Ui.Panel(reroll.Fill.transform, "Token", usable ? Ui.Main : Ui.Track),
                    TokenX + left * TokenStep, 12f, 10f, 10f));
            _rerollButton = reroll;
        }

        /// <summary>
        /// Pressing reroll runs a short scan down the hand, then asks the host. With animation off,
        /// the screen closed, or no cards to scan, the ask goes out at once.
        /// </summary>
        private static void StartReroll()
        {
            // No reroll is allowed while a take is pending or a scan runs.
            if (Client.Me == null || _scanning || _takeIndex >= 0) return;
            if (!_open || Fx.Mode == FxMode.Off || Cards.Count == 0)
            {
                AskReroll();
                return;
            }
            _scanning = true;
            if (_rerollButton != null)
            {
                // Dropping OnClick stops a second press during the scan.
                _rerollButton.OnClick = null;
                _rerollButton.Normal = _rerollButton.Hover = Ui.Surface;
                _rerollButton.FrameNormal = _rerollButton.FrameHover = Ui.Track;
                var label = _rerollButton.GetComponentInChildren<TextMeshProUGUI>();
                if (label != null) label.color = Ui.InkFaint;
                foreach (var token in RerollTokens) token.color = Ui.Track;
            }
            ExitBegan();
            Sfx.Play(Cue.Scan);
            float scan = Fx.Full ? 0.25f : WipeTime;
            // Without full Fx, all cards scan at once.
            float stagger = Fx.Full ? 0.05f : 0;
            float ends = 0;
            int dealt = 0;
            foreach (var look in Cards)
            {
                if (look.Tile == null) continue;
                var rect = (RectTransform)look.Tile.transform;
                var mask = rect.GetComponent<RectMask2D>() ?? rect.gameObject.AddComponent<RectMask2D>();
                // A line runs down the card while the mask clips it away from the top.
                var line = Ui.Panel(rect, "Scan", Ui.Main).rectTransform;
                line.anchorMin = new Vector2(0f, 1f);
                line.anchorMax = Vector2.one;
                line.pivot = new Vector2(0.5f, 1f);
                line.sizeDelta = new Vector2(0f, 3f);
                float height = rect.rect.height;
                Fx.Run(look.Tile, scan, time =>
                {
                    if (mask == null) return;
                    // RectMask2D padding w trims from the top. Example: a height of 300 at time
                    // 0.5 clips the top 150, and the line sits 150 down.
                    mask.padding = new Vector4(0, 0, 0, height * time);
                    line.anchoredPosition = new Vector2(0f, -height * time);
                }, Ease.Linear, stagger * dealt);
                // Delays rise with each card, so the last card's delay plus its scan is when the
                // whole scan ends. Three cards at full Fx end at 0.1 + 0.25 = 0.35.
                ends = stagger * dealt + scan;
                dealt++;
            }
            Fx.Run(null, ends, null, Ease.Linear, 0, () =>
            {
                _scanning = false;
                ExitEnded();
                // If the screen closed during the scan, no reroll is asked and the screen only
                // refreshes.
                if (_open) AskReroll();
                else Refresh();
            });
        }

        private static void AskReroll()
        {
            var me = Client.Me;
            // This records the time and hand of the ask; a fresh deal in BuildDraft resets
            // _scanAsked to -1.
            _scanAsked = Time.unscaledTime;
            _scanHand = me != null ? HandKey(me) : null;
            Asked("button:reroll");
            Client.Ask("reroll");
        }

        /// <summary>
        /// Pops the token the reroll just spent: a square over its spot that shrinks from a touch
        /// bigger to nothing, so a token reads as taken rather than quietly gone.
        /// </summary>
        private static void PopToken(int left)
        {
            if (_rerollButton == null || left < 0 || left >= 5 || Fx.Mode == FxMode.Off) return;
            var fill = _rerollButton.Fill.rectTransform;
            // This is the token's centre in button space: 5 is half a token and 17 half the
            // button's height. It is mapped through world space into _fx, since the popped square
            // lives on the overlay.
            var spot = (Vector2)_fx.InverseTransformPoint(fill.TransformPoint(
                new Vector3(TokenX + left * TokenStep + 5f, -17f, 0)));
            var token = Ui.Panel(_fx, "Popped", Ui.Main);
            var rect = token.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(10f, 10f);
            rect.anchoredPosition = spot;
            Fx.Run(token, 0.15f, time =>
            {
                float scale = Mathf.Lerp(1.4f, 0f, time);
                rect.localScale = new Vector3(scale, scale, 1f);
            }, Ease.OutCubic, then: () =>
            {
                if (token != null) UnityEngine.Object.Destroy(token.gameObject);
            });
        }

        private static void BuildDraft(PlayerRecord me, bool promotion = false)
        {
            Cards.Clear();
            float width = _body.rect.width;
            float height = _body.rect.height;
            var offer = Offer(me);
            // A test count of 0 or more overrides the player's.
            var headCount = _testWaiting >= 0 ? _testWaiting : (promotion ? me.PerkPicks : me.Waiting);
            // The promotion header leaves room for the back button.
            var head = Ui.Place<TextMeshProUGUI>(Ui.Label(_body,
                promotion ? "> PROMOTION BONUS  ·  TAKE ONE PERK" : "> TAKE ONE CARD", 17f,
                Ui.Main, TextAlignmentOptions.TopLeft), 0f, 0f, promotion ? width - 466f : width - 640f, 26f);
            head.characterSpacing = promotion ? 2f : 4f;
            head.overflowMode = TextOverflowModes.Ellipsis;
            float pileRight = width - 190f;
            if (promotion)
            {
                // This leaves room for the back button, and the header narrows to match.
                pileRight -= 266f;
                Ui.Place<UnityEngine.UI.Image>(Ui.MenuButton(_body, "[ BACK TO THE TREE ]", 15f, () =>
                {
                    _perkAside = true;
                    _selected = null;
                    _testPromotion = false;
                    Sfx.Play(Cue.Press);
                    _tabChanged = true;
                    Refresh();
                }).Fill, pileRight + 16f, -6f, 250f, 34f);
            }
            if (headCount > 1 && !promotion) Pile(headCount, "PICKS WAITING", pileRight - 20f);
            RerollButton(me, width - 190f);
            // 22px gaps between the cards.
            int cardCount = Mathf.Max(1, offer.Count);
            float cardWidth = (width - (cardCount - 1) * 22f) / cardCount;
            float cardHeight = height - 44f;
            string hand = HandKey(me, offer);
            // A hand counts as fresh when its key differs from the last one dealt, which clears
            // the scan ask and any draft flash.
            bool fresh = hand != _dealtHand;
            _dealtHand = hand;
            if (fresh) _scanAsked = -1;
            if (fresh && _flashId != null && _flashId.StartsWith("draft:")) _flashId = null;
            bool quick = headCount > 1;
            for (int i = 0; i < offer.Count; i++)
                Card(me, offer[i], i, i * (cardWidth + 22f), cardWidth, cardHeight, cardCount, fresh, quick);
            _skipDeal = false;
            _hint = promotion
                ? "A promotion bonus: hold a perk down to take it, or set the hand aside for now."
                : "Click a card to see it. Hold it down to take it.";
            // The selection is kept if its tile still exists; otherwise it falls to the first
            // tile, or to null when there are none.
            if (_selected == null || !Tiles.ContainsKey(_selected))
                _selected = Tiles.Keys.FirstOrDefault();
            Select(_selected);
        }
    }
}
