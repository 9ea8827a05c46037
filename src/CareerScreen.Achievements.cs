/*
 * Builds parts of the career screen: a test deal of perk cards, the achievements grid with
 * animated progress bars and delayed celebration stamps, clickable badge tiles, and the clip
 * viewer. Builders write shared static state (_tab, _body, _fx, _photoShown and the viewer's label
 * and fill references), and later code reads it. ShowPhoto switches to the Clips tab and calls
 * Refresh, and TickPhotoViewer then updates the scrub bar, time and volume display and handles
 * keys. Volume changes go through Settings.ClipAudioVolume, clamped to 0–100, then
 * ClipAudio.ApplyVolume and RefreshViewerVolume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BrariDex;

internal static partial class CareerScreen
{
    /// <summary>
    /// Puts the test-deal state back to "no test"; -1 marks _testWaiting and _testLookUntil as
    /// unset.
    /// </summary>
    private static void ClearTests()
    {
        _testOffer = null;
        _testWaiting = -1;
        _skipDeal = _testPromotion = _skipDealFlip = false;
        _testLookUntil = -1f;
    }

    /// <summary>
    /// Returns whether at least one card got a tile after the rebuild, and false when the player
    /// already owns every perk.
    /// </summary>
    private static bool Hand(PlayerRecord me)
    {
        // Cards only exist in the Tree; if we're somewhere else, come home first so the
        // status line doesn't claim "cards are up" over a screen with none.
        if (_tab != Tab.Tree)
        {
            _tab = Tab.Tree;
            Rebuild();
        }
        // A promotion earned outside the game offers its cards for real (a perk already
        // somehow banked sits out); otherwise deal three ordinary perk cards so the dance
        // can be watched in a screenshot.
        if (Offer(me).Count > 0 && Cards.Exists(look => look.Tile != null)) return true;
        // Takes the first three unowned perks in Perks.All order, or fewer when fewer remain.
        _testOffer = Perks.All.Where(perk => !me.Perks.Contains(perk.Id))
            .Take(3).Select(perk => new DraftCard { Kind = "perk", Id = perk.Id }).ToList();
        if (_testOffer.Count == 0)
        {
            Plugin.Log.LogInfo("CareerScreen.Test: no cards to show");
            return false;
        }
        // Marked as a test promotion only when Client.Latest has no draft open.
        _testPromotion = !Client.Latest.Draft;
        // Holds the cards up for 4 seconds of unscaled time, so a paused or slowed game doesn't
        // stretch the wait.
        _testLookUntil = Time.unscaledTime + 4f;
        _dealtHand = null; // a fresh one-off deal for this test
        Rebuild();
        return Cards.Exists(look => look.Tile != null);
    }

    // ----- Achievements ------------------------------------------------------

    private static void BuildAchievements()
    {
        float width = _body.rect.width;
        // Two columns with a 16 gap, so a body 816 wide gives cards 400 wide.
        float cardWidth = (width - 16) / 2;
        float cardHeight = 128;
        // Lives at build time: after Rebuild, TidyAchievements swallows _tabChanged.
        bool animate = _tabChanged && Fx.Mode != FxMode.Off;
        // rank counts every achievement laid out; stamped counts only the new ones, so their
        // celebrations can be staggered.
        int rank = 0;
        int stamped = 0;
        foreach (var ach in Career.All)
        {
            bool done = Career.IsDone(ach);
            bool isNew = done && !Career.IsSeen("ach:" + ach.Id);
            if (isNew) NewAchievements.Add(ach.Id); // highlight only; TidyAchievements marks them seen
            // Capped at Goal so the label never reads past the goal, e.g. 12 / 10.
            int progress = Mathf.Min(ach.Progress(Career.Data), ach.Goal);
            // Grid position from rank: rank 3 lands in column 1, row 1, at x = cardWidth + 16 and
            // y = 142.
            float cardX = (rank % 2) * (cardWidth + 16);
            float y = (rank / 2) * (cardHeight + 14);
            if (done)
            {
                Ui.Place(Ui.Panel(_body, "Done", Ui.Shade(0.6f)), cardX - 2, y - 2, cardWidth + 4, cardHeight + 4);
            }
            var card = Ui.Place(
                Ui.Panel(_body, "Achievement", Ui.Surface), cardX, y, cardWidth, cardHeight).rectTransform;
            Ui.Frame(card, Ui.Line);
            var title = Ui.Place(
                Ui.Label(card, ach.Name, 22, done ? Ui.Main : Ui.Ink),
                22, 16, cardWidth - 220, 30);
            if (NewAchievements.Contains(ach.Id))
            {
                // The NEW chip sits 12 px past the title's text width, capped at cardWidth - 300
                // so a long name can't push it off the card.
                float titleWidth = Mathf.Min(cardWidth - 300, title.GetPreferredValues(ach.Name).x);
                Chip(card, "NEW", Hud.Gold, 22 + titleWidth + 12, 20);
            }
            Ui.Place(
                Ui.Label(card, ach.Description, 17, Ui.InkSoft, TextAlignmentOptions.TopLeft, true, true), 22, 50, cardWidth - 44, 44);
            // A Goal of 0 gives a zero fraction, so no fill is drawn and there is no division by
            // zero.
            float fraction = ach.Goal > 0 ? (float)progress / ach.Goal : 0;
            float trackWidth = cardWidth - 150;
            var track = Ui.Place(Ui.Panel(card, "Track", Ui.Track), 22, cardHeight - 24, trackWidth, 8);
            // Each card's bar starts 0.04 s after the previous one, so rank 5 waits 0.2 s.
            float delay = 0.04f * rank;
            if (fraction > 0)
            {
                var bar = Ui.Place(
                    Ui.Panel(track.transform, "Fill", Ui.Main), 0, 0, trackWidth * fraction, 8);
                if (animate)
                {
                    int ticked = 0;
                    // The fill starts at zero width and grows with t toward its final width over
                    // 0.5 s.
                    bar.rectTransform.sizeDelta = new Vector2(0, 8);
                    Fx.Run(bar, 0.5f, t =>
                    {
                        bar.rectTransform.sizeDelta = new Vector2(trackWidth * fraction * t, 8);
                        // mark counts the tenths of the track filled so far, and each new tenth
                        // plays a tick pitched 0.03 higher; a fraction of 0.5 gives at most 5
                        // ticks.
                        int mark = Mathf.FloorToInt(fraction * t * 10);
                        if (mark > ticked)
                        {
                            ticked = mark;
                            Sfx.Play(Cue.Tick, 0.12f, 0.9f + 0.03f * mark);
                        }
                    }, Ease.OutCubic, delay);
                }
            }
            Ui.Place(Ui.Label(card, done ? "DONE" : $"{progress} / {ach.Goal}", 16,
                done ? Ui.Main : Ui.InkSoft, TextAlignmentOptions.TopRight), cardWidth - 122, cardHeight - 34, 100, 24);
            if (isNew)
            {
                var spot = card;
                // The celebration waits for the bar to finish (delay + 0.5) or 0.1 s without
                // animation, plus 0.25 s per earlier new achievement; at rank 4 with one earlier
                // stamp and animation on, it fires at 0.16 + 0.5 + 0.25 = 0.91 s.
                float settle = (animate ? delay + 0.5f : 0.1f) + 0.25f * stamped++;
                // The 0.01 s run serves only to fire the completion callback after the settle
                // delay.
                Fx.Run(card, 0.01f, null, Ease.Linear, settle, () =>
                {
                    // A rebuild may destroy the card or the fx layer before this fires, and
                    // Unity's == treats a destroyed object as null.
                    if (spot == null || _fx == null) return;
                    Fx.Stamp(_fx, "COMMENDED", Ui.Main, 22, 0.8f, Local(spot));
                    Fx.Burst(spot, Ui.Main, 16, 220);
                    Sfx.Play(Cue.LevelUp, 0.6f);
                });
                Plugin.Log.LogInfo($"Career screen: achievement {ach.Name} celebrated");
            }
            rank++;
        }
        // Rows are rounded up, so 5 achievements give 3 rows and the footer sits at 3 × 142.
        float footY = ((rank + 1) / 2) * (cardHeight + 14);
        Ui.Place(Ui.Label(_body, "Your career stays on this PC and goes with you to every lobby and save.",
            16, Ui.InkFaint, TextAlignmentOptions.TopLeft, false, true), 0, footY + 6, width, 24);
    }

    /// <summary>
    /// Translucent pill at alpha 0.16, sized to the label's preferred width plus 18 and fixed at 22
    /// high.
    /// </summary>
    private static void Chip(Transform parent, string word, Color color, float x, float y)
    {
        var pill = Ui.Panel(parent, "Chip", new Color(color.r, color.g, color.b, 0.16f));
        var label = Ui.Label(pill.transform, word, 12, color, TextAlignmentOptions.Center);
        label.characterSpacing = 2;
        Ui.Stretch(label.rectTransform);
        Ui.Frame(pill.transform, color);
        Ui.Place(pill, x, y, label.GetPreferredValues(word).x + 18, 22);
    }

    /// <summary>
    /// Draws a spaced heading with a faint rule 24 below it, then moves y down 34 for the next
    /// content.
    /// </summary>
    private static void Head(string title, float x, ref float y, float width)
    {
        Ui.Place(Ui.Label(_body, title, 14, Ui.Main), x, y, width, 20).characterSpacing = 4;
        Ui.Place(Ui.Panel(_body, "Line", Ui.Accent(0.25f)), x, y + 24, width, 1);
        y += 34;
    }

    /// <summary>
    /// The name sits left in 62% of the width and the value right-aligned in the right 70%; the two
    /// areas overlap, and ellipsis trims text that collides.
    /// </summary>
    private static void FileRow(Transform parent, string label, string value, float x, float y, float width, float height, float size)
    {
        var name = Ui.Place(Ui.Label(parent, label, size, Ui.InkSoft), x, y, width * 0.62f, height);
        name.overflowMode = TextOverflowModes.Ellipsis;
        var amount = Ui.Place(Ui.Label(parent, value, size + 1, Ui.Main, TextAlignmentOptions.TopRight),
            x + width * 0.3f, y, width * 0.7f, height);
        amount.overflowMode = TextOverflowModes.Ellipsis;
        // The leader runs from 8 px after the name's text to 8 px before the value's text, and is
        // drawn only when that gap is wider than 8.
        float from = x + Mathf.Min(width * 0.62f, name.GetPreferredValues(label).x) + 8;
        float to = x + width - Mathf.Min(width * 0.7f, amount.GetPreferredValues(value).x) - 8;
        if (to - from > 8)
            Leader(parent, from, y + height * 0.6f, to - from, Ui.InkFaint);
    }

    /// <summary>
    /// Earned badges get hover colours and a click that wears or removes them; locked ones get a
    /// padlock and a progress count instead.
    /// </summary>
    private static void BadgeTile(PlayerRecord me, Records.BadgeInfo badge, float x, float y, float width, float height)
    {
        bool earned = Records.Earned(badge);
        bool worn = me.Badge == badge.Id;
        var holder = Ui.Place(Ui.Empty(_body, "Badge"), x, y, width, height);
        var fill = Ui.Panel(holder, "Fill", Ui.Surface);
        Ui.Stretch(fill.rectTransform);
        if (earned)
        {
            fill.raycastTarget = true;
            var hover = holder.gameObject.AddComponent<HoverTile>();
            hover.Fill = fill;
            hover.Normal = worn ? Ui.SurfaceHigh : Ui.Surface;
            hover.Hover = Ui.SurfaceHover;
            hover.Frame = Ui.Frame(fill.transform, worn ? Ui.Main : Ui.Line, worn ? 2f : 1f);
            hover.FrameNormal = worn ? Ui.Main : Ui.Line;
            hover.FrameHover = Ui.Main;
            // The id is copied into a local so the click closure holds this badge's id.
            string id = badge.Id;
            hover.OnClick = () =>
            {
                // worn was captured when the tile was built: clicking the worn badge wears "" to
                // take it off, and clicking any other earned badge wears that badge.
                Records.Wear(worn ? "" : id);
                if (worn)
                {
                    Sfx.Play(Cue.Press);
                    return;
                }
                Sfx.Play(Cue.Tip, 0.7f);
                Fx.Stamp(_fx, "ISSUED", Ui.Main, 18, 0.5f, Local(holder));
            };
            // Init runs after all colours, the frame and the click handler are set.
            hover.Init();
        }
        else
        {
            Ui.Frame(fill.transform, Ui.Track);
        }
        float textX = 18;
        if (!earned)
        {
            Icons.Place(holder, "padlock", 16, 18, 18, Ui.InkFaint);
            // Moves the name right to clear the padlock icon.
            textX = 42;
        }
        Ui.Place(Ui.Label(holder, badge.Name.ToUpperInvariant(), 18, earned ? Ui.Main : Ui.InkFaint),
            textX, 14, width - textX - 80, 24).overflowMode = TextOverflowModes.Ellipsis;
        // WORN wins over NEW, so an unseen badge that is already worn shows only WORN.
        if (worn)
            Chip(holder, "WORN", Ui.Main, width - 74, 14);
        else if (earned && !Career.IsSeen("badge:" + badge.Id))
            Chip(holder, "NEW", Hud.Gold, width - 64, 14);
        Ui.Place(Ui.Label(holder, badge.How, 14, Ui.InkSoft, TextAlignmentOptions.TopLeft, true, true), 18, 44, width - 36, 40);
        if (!earned)
        {
            int progress = Mathf.Min(badge.Progress(Career.Data), badge.Goal);
            Ui.Place(Ui.Label(holder, $"{progress:N0} / {badge.Goal:N0}", 13, Ui.InkFaint, TextAlignmentOptions.TopRight),
                width - 160, height - 22, 146, 18);
            // Locked tiles stop here, without the click hint.
            return;
        }
        Ui.Place(Ui.Label(holder, worn ? "CLICK TO TAKE OFF" : "CLICK TO WEAR", 13, Ui.InkFaint, TextAlignmentOptions.TopRight),
            width - 200, height - 22, 186, 18).characterSpacing = 1;
    }

    /// <summary>
    /// Lets clicks reach the frame's Image, and a click opens the photo in the viewer with no
    /// button transition visuals.
    /// </summary>
    private static void Clickable(RectTransform frame, object photo)
    {
        var image = frame.GetComponent<Image>();
        if (image != null) image.raycastTarget = true;
        var button = frame.gameObject.AddComponent<Button>();
        button.transition = Selectable.Transition.None;
        button.onClick.AddListener(() => ShowPhoto(photo));
    }

    // ----- Photo viewer ------------------------------------------------------

    // One clip per visit: opened from anywhere, or stepped through in the Clips
    // archive.
    internal static void ShowPhoto(object photo)
    {
        // Clears any pending delete confirmation and share note so they don't carry over to the
        // new clip, then forces the Clips tab out of picking and borrowing modes.
        _photoShown = photo;
        _confirmDeletePhoto = null;
        _shareNote = null;
        if (photo is CrewPhoto crew) crew.Seen = true;
        _tab = Tab.Clips;
        _picking = _borrowing = false;
        _tabChanged = true;
        Sfx.Play(Cue.Press);
        Refresh();
    }

    /// <summary>
    /// Plays visible crew clips in their given order, then the player's own photos from the last in
    /// the list back to the first.
    /// </summary>
    private static List<object> ViewerPlaylist()
    {
        var all = new List<object>();
        var crew = PhotoShare.VisibleCrew();
        for (int i = 0; i < crew.Count; i++) all.Add(crew[i]);
        var own = Career.Data.Photos;
        for (int i = own.Count - 1; i >= 0; i--) all.Add(own[i]);
        return all;
    }

    private static void StepViewerClip(int delta)
    {
        var all = ViewerPlaylist();
        // With zero or one clip, or when the shown clip isn't in the playlist, stepping does
        // nothing.
        if (all.Count <= 1) return;
        int at = all.FindIndex(x => x == _photoShown);
        if (at < 0) return;
        // Wraps around both ends: at index 0 of 5, stepping -1 goes to 4.
        int next = (at + delta + all.Count) % all.Count;
        ShowPhoto(all[next]);
    }

    /// <summary>
    /// Setting a volume above zero also unmutes; setting 0 leaves the mute state as it is.
    /// </summary>
    private static void SetViewerVolume(int pct, bool playSfx = false)
    {
        int volume = Mathf.Clamp(pct, 0, 100);
        if (volume > 0 && ClipAudio.Muted)
            ClipAudio.ToggleMute();
        Settings.ClipAudioVolume.Value = volume;
        ClipAudio.ApplyVolume();
        RefreshViewerVolume();
        if (playSfx)
            Sfx.Play(Cue.Press, 0.35f);
    }

    private static void AdjustViewerVolume(int delta)
    {
        // Steps are clamped, e.g. 95 + 10 gives 100; only a rise to above zero unmutes, so
        // lowering while muted stays muted.
        int volume = Mathf.Clamp(Settings.ClipAudioVolume.Value + delta, 0, 100);
        Settings.ClipAudioVolume.Value = volume;
        if (delta > 0 && ClipAudio.Muted && volume > 0)
            ClipAudio.ToggleMute();
        ClipAudio.ApplyVolume();
        RefreshViewerVolume();
        Sfx.Play(Cue.Press, 0.35f);
    }

    private static void RefreshViewerVolume()
    {
        int volume = Mathf.Clamp(Settings.ClipAudioVolume.Value, 0, 100);
        // Silent empties and greys the bar. The label reads MUTED only when muted, and at volume 0
        // it shows "VOL 0%" in the alarm colour.
        bool silent = ClipAudio.Muted || volume <= 0;
        if (_viewerVolFill != null)
        {
            _viewerVolFill.anchorMax = new Vector2(silent ? 0f : volume / 100f, 1f);
            var fillImage = _viewerVolFill.GetComponent<Image>();
            if (fillImage) fillImage.color = silent ? new Color(0.45f, 0.45f, 0.48f, 0.45f) : Ui.Main;
        }
        if (_viewerVolLbl != null)
        {
            _viewerVolLbl.text = ClipAudio.Muted ? "MUTED" : $"VOL {volume}%";
            _viewerVolLbl.color = silent ? Ui.Alarm : Ui.Ink;
        }
    }

    private static void TickPhotoViewer()
    {
        // Leaving the tab or having no clip drops the player reference, so later frames don't
        // update a stale player.
        if (_tab != Tab.Clips || _photoShown == null)
        {
            _viewerPlayer = null;
            return;
        }
        if (_viewerPlayer != null)
        {
            if (_viewerScrubFill != null)
                _viewerScrubFill.anchorMax = new Vector2(_viewerPlayer.Progress, 1f);
            if (_viewerTime != null)
                _viewerTime.text = $"{_viewerPlayer.CurrentSeconds:0.0}s / {_viewerPlayer.PlaySeconds:0.0}s";
            if (_viewerPauseLbl != null)
                _viewerPauseLbl.text = _viewerPlayer.Paused ? "PLAY" : "PAUSE";
        }
        // Volume is refreshed every frame, even with no player, so changes made elsewhere show up.
        RefreshViewerVolume();

        var kb = Keyboard.current;
        // Keys are ignored while a key rebind is waiting, so the key being bound doesn't also act
        // on the viewer.
        if (kb == null || KeyRebind.Waiting != null) return;
        // At most one key is handled per frame, and keys checked earlier win.
        if (kb.spaceKey.wasPressedThisFrame && _viewerPlayer != null)
        {
            _viewerPlayer.SetPaused(!_viewerPlayer.Paused);
            Sfx.Play(Cue.Press, 0.4f);
            return;
        }
        if (kb.rKey.wasPressedThisFrame && _viewerPlayer != null)
        {
            _viewerPlayer.Restart();
            Sfx.Play(Cue.Press, 0.4f);
            return;
        }
        if (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame)
        {
            StepViewerClip(-1);
            return;
        }
        if (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame)
        {
            StepViewerClip(1);
            return;
        }
        if (kb.mKey.wasPressedThisFrame)
        {
            ClipAudio.ToggleMute();
            RefreshViewerVolume();
            Sfx.Play(Cue.Press, 0.35f);
            return;
        }
        if (kb.upArrowKey.wasPressedThisFrame || kb.equalsKey.wasPressedThisFrame
            || kb.numpadPlusKey.wasPressedThisFrame)
        {
            AdjustViewerVolume(10);
            return;
        }
        if (kb.downArrowKey.wasPressedThisFrame || kb.minusKey.wasPressedThisFrame
            || kb.numpadMinusKey.wasPressedThisFrame)
        {
            AdjustViewerVolume(-10);
            return;
        }
        if (kb.fKey.wasPressedThisFrame)
            ClipReel.OpenSingle(_photoShown as PhotoFile, _photoShown as CrewPhoto);
    }
}
