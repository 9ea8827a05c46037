/*
 * Builds three pieces of the career screen from shared static state: the full-window viewer for a
 * photo or clip, the gold new-record chip with its stamp-and-roll animation, and the header with
 * level, XP, department, rate and perk progress. The viewer reads `_photoShown`,
 * `_confirmDeletePhoto`, `_shareNote`, `_viewerLoop` and `_viewerSpeed`, which outlive each build.
 * Its buttons change those fields and call `Refresh()`, so every state change rebuilds the overlay
 * from scratch. While building, the viewer stores its live widgets in the `_viewer*` fields so
 * handlers such as volume and loop can update them in place. Header writes its numbers straight
 * into its text fields, except where an `Fx` roll or decrypt is still animating them.
 */
using System;
using System.Collections.Generic;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrariDex
{
    internal static partial class CareerScreen
    {
        // -------- Photo viewer --------
        // A full-window overlay for photos and clips the player captured, or
        // that a crewmate shared.

        /// Overlay a full-window photo viewer.
        static void PhotoViewer()
        {
            // Every handle is cleared first because the viewer is rebuilt on each refresh. Any
            // widget a branch below doesn't create stays null: there is no player for a still, and
            // no volume widgets when the audio cluster doesn't fit. The handlers null-check them.
            _viewerPlayer = null;
            _viewerVolFill = null;
            _viewerScrubFill = null;
            _viewerScrubTrack = null;
            _viewerVolLbl = null;
            _viewerSpeedLbl = null;
            _viewerLoopLbl = null;
            _viewerPauseLbl = null;
            _viewerTime = null;

            // All layout is derived from the body's current size, so the viewer fits whatever
            // space `_body` has.
            float W = _body.rect.width;
            float H = _body.rect.height;
            string dot = UiKit.Glyph('·');

            // What is open: your own photo, or a crew shot you saved.
            PhotoFile own = _photoShown as PhotoFile;
            // At most one of `own` and `shared` is non-null. `confirm` is true only when the
            // pending delete target is this very object, so an armed delete never carries over to
            // another photo.
            CrewPhoto shared = _photoShown as CrewPhoto;
            bool confirm = own != null && _confirmDeletePhoto == own;

            // Whether this photo (own or crew) is a clip rather than a still.
            bool clipped = own != null ? Clips.Has(own) : shared != null && shared.HasSheet;

            // The shown card's position in your full list, so the viewer can
            // step through them.
            List<object> playlist = ViewerPlaylist();
            // The index is found by reference. An item missing from the list gives -1, and that or
            // a one-item list turns stepping off.
            int idx = playlist.FindIndex(x => ReferenceEquals(x, _photoShown));
            bool stepping = playlist.Count > 1 && idx >= 0;

            // The frame sits left, the side column reads on the right.
            float railW = 368f;
            float gap = 20f;
            // The frame keeps a 5:3 shape and is centred in the space left of the rail and above
            // the deck. For W=1280 and H=720: frameX=892, maxH=634, frameW=min(892, 1056.7)=892,
            // frameH=535.2, frameLeft=0 and frameTop=(634-535.2)/2=49.4.
            float frameX = W - railW - gap;
            float deck = 74f;
            float maxH = Mathf.Max(220f, H - deck - 12f);
            float frameW = Mathf.Min(frameX, maxH * 5f / 3f);
            float frameH = frameW * 3f / 5f;
            float frameLeft = (frameX - frameW) * 0.5f;
            float frameTop = Mathf.Max(0f, (maxH - frameH) * 0.5f);

            // Your own photo comes from `Photo.Load`; a crew shot uses its in-memory `Picture`.
            Texture2D pic = own != null ? Photo.Load(own) : shared?.Picture;
            RectTransform frame = PhotoFrame(_body, pic, frameLeft, frameTop, frameW, frameH, null, null);
            Ui.Frame(frame, Ui.Main, 1.5f);
            RawImage still = PictureOf(frame);
            // `_viewerPlayer` is taken only when `Clips.Play` reports success. If playback fails
            // to start, the still stays up and every player-gated control is built disabled.
            if (own != null && Clips.Has(own))
            {
                if (Clips.Play(still, own, _viewerLoop))
                    _viewerPlayer = still.GetComponent<ClipPlayer>();
            }
            else if (shared != null && shared.Sheet != null
                && Clips.Play(still, shared.Sheet, shared.Frames, shared.Columns, shared.Fps, _viewerLoop, shared.AudioBytes))
            {
                _viewerPlayer = still.GetComponent<ClipPlayer>();
            }
            // `_viewerSpeed` outlives the rebuild, so stepping to the next clip keeps the chosen
            // speed.
            if (_viewerPlayer != null) _viewerPlayer.SetSpeed(_viewerSpeed);

            // Click the frame itself to pause or play.
            Image frameHit = frame.GetComponent<Image>();
            // The frame's image must receive raycasts for the added Button to get clicks.
            // Transition None keeps the picture from being tinted on hover or press.
            if (frameHit != null) frameHit.raycastTarget = true;
            Button frameBtn = frame.gameObject.AddComponent<Button>();
            frameBtn.transition = Selectable.Transition.None;
            frameBtn.onClick.AddListener(() =>
            {
                if (_viewerPlayer != null)
                {
                    _viewerPlayer.SetPaused(!_viewerPlayer.Paused);
                    Sfx.Play(Cue.Press, 0.35f);
                }
            });

            // The deck under the frame: the scrub track across the top, the
            // action row across the bottom and a quiet audio cluster at its
            // right end. It keeps the same width as the frame.
            float dockTop = frameTop + frameH + 10f;
            // The deck shares the frame's left edge and width and sits 10 below it.
            RectTransform deckFrame = Ui.Place(Ui.Panel(_body, "ViewerDeck", Ui.Surface), frameLeft, dockTop, frameW, deck).rectTransform;
            Ui.Frame(deckFrame, Ui.Line);

            float clipW = frameW - Gap - HeaderShift - 8f; // leaves the time label room at the right edge
            Image scrubFrame = Ui.Place(Ui.Panel(deckFrame, "ScrubTrack", Ui.Track), 12f, 10f, clipW, 14f);
            Ui.Frame(scrubFrame.transform, Ui.Line);
            scrubFrame.raycastTarget = true;
            _viewerScrubTrack = scrubFrame.rectTransform;
            Image scrubFill = Ui.Panel(scrubFrame.transform, "ScrubFill", Ui.Main);
            scrubFill.raycastTarget = false;
            _viewerScrubFill = scrubFill.rectTransform;
            _viewerScrubFill.anchorMin = Vector2.zero;
            // The fill's right anchor is the playback fraction from 0 to 1, so the bar starts at
            // the player's current progress. A still shows a full bar.
            _viewerScrubFill.anchorMax = new Vector2(_viewerPlayer != null ? _viewerPlayer.Progress : 1f, 1f);
            _viewerScrubFill.offsetMin = _viewerScrubFill.offsetMax = Vector2.zero;
            ScrubClick scrub = scrubFrame.gameObject.AddComponent<ScrubClick>();
            scrub.Track = _viewerScrubTrack;
            // `ScrubClick` reports the clicked position as a fraction of the track. The
            // null-conditional call makes scrubbing a still do nothing.
            scrub.OnScrub = fraction => _viewerPlayer?.Seek(fraction);

            // The label starts at zero and shows the clip's total length. For example, PlaySeconds
            // 12.34 gives "0.0s / 12.3s".
            _viewerTime = Ui.Place(Ui.Label(deckFrame,
                _viewerPlayer != null ? string.Format("0.0s / {0:0.0}s", _viewerPlayer.PlaySeconds) : "STILL",
                12.5f, Ui.InkSoft, TextAlignmentOptions.TopRight), frameW - 12f - HeaderShift, 9f, HeaderShift, 18f);

            // Transport row, flush on the bottom edge like a dock's running
            // gear.
            float buttonX = 12f;
            float rowY = 34f;

            // Makes one transport button at the cursor, hands its label back through `lbl` so a
            // handler can retitle it later, then moves the cursor by the width plus 10. The last
            // argument, `on`, is false for controls that have nothing to act on here.
            void TransportButton(string label, float width, Action onClick, out TextMeshProUGUI lbl, bool on)
            {
                HoverTile tile = Ui.MenuButton(deckFrame, label, TextSize, onClick, false, on);
                lbl = tile.Fill.GetComponentInChildren<TextMeshProUGUI>();
                Ui.Place(tile.Fill, buttonX, rowY, width, 30f);
                buttonX += width + 10f;
            }

            // PREV and NEXT are enabled only when stepping, meaning the playlist has more than one
            // entry and this card is in it.
            TransportButton("< PREV", 74f, () => StepViewerClip(-1), out _, stepping);
            // The initial label matches the paused state at build time. Its text object is kept in
            // `_viewerPauseLbl`.
            TransportButton(_viewerPlayer != null && _viewerPlayer.Paused ? "PLAY" : "PAUSE",
                76f, () =>
                {
                    if (_viewerPlayer == null) return;
                    _viewerPlayer.SetPaused(!_viewerPlayer.Paused);
                    Sfx.Play(Cue.Press, 0.35f);
                }, out _viewerPauseLbl, _viewerPlayer != null);
            TransportButton("REPLAY", 76f, () =>
            {
                _viewerPlayer?.Restart();
                Sfx.Play(Cue.Press, 0.35f);
            }, out _, _viewerPlayer != null);
            TransportButton("NEXT >", 74f, () => StepViewerClip(1), out _, stepping);
            // The loop toggle changes the shared flag, applies it to the live player and relabels
            // in place without calling `Refresh()`, so playback is not rebuilt or restarted.
            TransportButton(_viewerLoop ? "LOOP: ON" : "LOOP: OFF", 92f, () =>
            {
                _viewerLoop = !_viewerLoop;
                if (_viewerPlayer != null) _viewerPlayer.Loop = _viewerLoop;
                if (_viewerLoopLbl != null) _viewerLoopLbl.text = _viewerLoop ? "LOOP: ON" : "LOOP: OFF";
                Sfx.Play(Cue.Press, 0.35f);
            }, out _viewerLoopLbl, _viewerPlayer != null);
            TransportButton($"SPEED {_viewerSpeed:0.#}x", 98f, () =>
            {
                // Speed cycles 1 → 1.5 → 0.5 → 1: below 0.75 goes to 1, below 1.25 goes to 1.5,
                // and anything else goes to 0.5. The "0.#" format prints these as 1x, 1.5x and
                // 0.5x.
                _viewerSpeed = _viewerSpeed < 0.75f ? 1f :
                               _viewerSpeed < 1.25f ? 1.5f : 0.5f;
                _viewerPlayer?.SetSpeed(_viewerSpeed);
                if (_viewerSpeedLbl != null) _viewerSpeedLbl.text = $"SPEED {_viewerSpeed:0.#}x";
                Sfx.Play(Cue.Press, 0.35f);
            }, out _viewerSpeedLbl, _viewerPlayer != null);

            // Audio cluster, bottom-right: mute, -, draggable volume track
            // with a percentage label, +, flush on the deck's right edge.
            float btnY = rowY + 2f;
            float trackW = 132f;
            // The audio cluster spans 228 units and ends 12 in from the deck's right edge. It is
            // built only if it starts at least 8 past the transport row's end, so on a narrow
            // frame it is left out and the volume handles stay null.
            float volStart = frameW - 12f - 228f;
            if (volStart >= buttonX + 8f)
            {
                Ui.Place(Ui.MenuButton(deckFrame, "M", 12f,
                    () =>
                    {
                        // Mute is toggled first, and then `RefreshViewerVolume` redraws the fill
                        // and label from the new state.
                        ClipAudio.ToggleMute();
                        RefreshViewerVolume();
                        Sfx.Play(Cue.Press, 0.35f);
                    }, false, true).Fill, volStart, btnY, 28f, 26f);

                Ui.Place(Ui.MenuButton(deckFrame, "-", 14f, () => AdjustViewerVolume(-10), false, true).Fill,
                    volStart + 33f, btnY, 26f, 26f);

                Image volFrame = Ui.Place(Ui.Panel(deckFrame, "VolTrack", Ui.Track), volStart + 64f, btnY + 2f, trackW, 22f);
                Ui.Frame(volFrame.transform, Ui.Line);
                volFrame.raycastTarget = true;

                Image volFill = Ui.Panel(volFrame.transform, "VolFill", Ui.Main);
                volFill.raycastTarget = false;
                _viewerVolFill = volFill.rectTransform;
                _viewerVolFill.anchorMin = Vector2.zero;
                _viewerVolFill.anchorMax = new Vector2(0.85f, 1f);
                _viewerVolFill.offsetMin = _viewerVolFill.offsetMax = Vector2.zero;

                // A small square on the fill's leading edge: the track's
                // thumb, a child of its fill.
                Image volThumb = Ui.Panel(volFill.transform, "VolThumb", Ui.Ink);
                volThumb.raycastTarget = false;
                // Both anchors sit on the fill's right edge, so the 4-unit-wide thumb rides the
                // fill as its `anchorMax` changes. With vertical stretch, the 4 in y makes it
                // stand 2 above and 2 below the fill.
                volThumb.rectTransform.anchorMin = new Vector2(1f, 0f);
                volThumb.rectTransform.anchorMax = new Vector2(1f, 1f);
                volThumb.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                volThumb.rectTransform.sizeDelta = new Vector2(4f, 4f);
                volThumb.rectTransform.anchoredPosition = Vector2.zero;

                _viewerVolLbl = Ui.Label(volFrame.transform, "VOL 85%", 11f, Ui.Ink, TextAlignmentOptions.Center);
                // The fill, thumb and label ignore raycasts so presses fall through to the track's
                // `ScrubClick`.
                _viewerVolLbl.raycastTarget = false;
                _viewerVolLbl.characterSpacing = 1f;
                Ui.Stretch(_viewerVolLbl.rectTransform);

                ScrubClick vScrub = volFrame.gameObject.AddComponent<ScrubClick>();
                vScrub.Track = (RectTransform)volFrame.transform;
                // Dragging scales the fraction by 100 and rounds it before
                // `SetViewerVolume`. The wheel moves 5 per notch, while the - and + buttons move
                // 10.
                vScrub.OnScrub = fraction => SetViewerVolume(Mathf.RoundToInt(fraction * 100f), false);
                vScrub.OnPress = _ => Sfx.Play(Cue.Press, 0.3f);
                vScrub.OnWheel = dir => AdjustViewerVolume(dir * 5);

                Ui.Place(Ui.MenuButton(deckFrame, "+", 14f, () => AdjustViewerVolume(10), false, true).Fill,
                    volStart + 228f - 26f, btnY, 26f, 26f);

                // Called once the whole cluster exists, this brings the fill and label up to the
                // actual volume.
                RefreshViewerVolume();
            }

            // The side column.
            float sx = frameX + gap;
            // The side column runs the full body height, 20 to the right of the frame area.
            RectTransform side = Ui.Place(Ui.Panel(_body, "ViewerSide", Ui.Surface), sx, 0f, railW, H).rectTransform;
            Ui.Frame(side, Ui.Line);
            float pad = 18f;
            float sw = railW - pad * 2f;
            float y = 16f;

            // One attribute row: a quiet key on the left, its value beside it.
            void AttrOn(string key, string value)
            {
                Ui.Place(Ui.Label(side, key, 11f, Ui.InkFaint, TextAlignmentOptions.TopLeft), pad, y, 96f, 18f).characterSpacing = 1.5f;
                Ui.Place(Ui.Label(side, value, 12f, Ui.Ink, TextAlignmentOptions.TopLeft), pad + 96f, y, sw - 96f, 18f);
                y += 22f;
            }

            // BACK stops clip audio and clears the player, the selection, any armed delete and the
            // note, so the rebuild that follows has no photo to show.
            Ui.Place(Ui.MenuButton(side, "< BACK TO CLIPS", 13.5f, () =>
            {
                ClipAudio.Stop(0);
                _viewerPlayer = null;
                _photoShown = null;
                _confirmDeletePhoto = null;
                _shareNote = null;
                Sfx.Play(Cue.Press);
                Refresh();
            }, false, true).Fill, pad, y, 174f, 32f);
            if (stepping)
            {
                // The position is shown 1-based: index 0 of 12 reads "#1 / 12".
                Ui.Place(Ui.Label(side, $"#{idx + 1} / {playlist.Count}", 13f, Ui.InkSoft,
                    TextAlignmentOptions.TopRight), railW - pad - 110f, y + 7f, 110f, 20f).characterSpacing = 1.5f;
            }
            y += 46f;

            // Who took it: you, or the crewmate who shared it.
            string owner = shared != null ? "SHARED BY " + shared.Name.ToUpperInvariant()
                : clipped ? "YOUR SUIT-CAM CLIP" : "YOUR SUIT-CAM PHOTO";
            Ui.Place(Ui.Label(side, owner, 12.5f, Ui.Main, TextAlignmentOptions.TopLeft), pad, y, sw, 18f).characterSpacing = 2.5f;
            y += 22f;
            // An empty or null reason falls back to a generic label. Only the exact text "SOLE
            // SURVIVOR" is drawn gold; every other reason uses the warning colour.
            string why = own != null ? (own.Why ?? "") : (shared?.Why ?? "");
            if (string.IsNullOrEmpty(why)) why = clipped ? "RECORDED CLIP" : "CAPTURED FRAME";
            Ui.Place(Ui.Label(side, why.ToUpperInvariant(), 22f, why == "SOLE SURVIVOR" ? Hud.Gold : Ui.Warn,
                TextAlignmentOptions.TopLeft, true), pad, y, sw, 54f).characterSpacing = 1.5f;
            y += 58f;

            Ui.Place(Ui.Panel(side, "Sep1", Ui.Accent(0.25f)), pad, y, sw, 1f);
            y += 12f;
            // For your own photo the DAY row is always shown, while MOON and TIME rows are skipped
            // when empty.
            if (own != null)
            {
                AttrOn("DAY", $"DAY {own.Day}");
                if (!string.IsNullOrEmpty(own.Moon)) AttrOn("MOON", own.Moon.ToUpperInvariant());
                if (!string.IsNullOrEmpty(own.Clock)) AttrOn("TIME", own.Clock.ToUpperInvariant());
            }
            else if (shared != null && !string.IsNullOrEmpty(shared.Caption))
            {
                AttrOn("RECORDED", shared.Caption.ToUpperInvariant());
            }
            if (_viewerPlayer != null)
            {
                // For example, 4.0 s of 48 frames at 12 FPS reads "4.0s · 48 FRAMES @ 12 FPS". A
                // rate of 44100 shows "44.1 kHz" and 48000 shows "48 kHz". A rate of zero or less
                // reads NO AUDIO.
                AttrOn("LENGTH", $"{_viewerPlayer.PlaySeconds:0.0}s  {dot}  {_viewerPlayer.FrameCount} FRAMES @ {_viewerPlayer.Fps} FPS");
                int sr = _viewerPlayer.AudioSampleRate;
                AttrOn("AUDIO", sr > 0 ? $"SYNCED  {dot}  {sr / 1000f:0.#} kHz" : "NO AUDIO");
            }
            else
            {
                AttrOn("FORMAT", "STILL IMAGE");
            }
            // A captured sequence leaves a ready GIF as its export; without
            // one the export is the JPG still.
            string gif = Clips.GifPath(own);
            if (own != null) AttrOn("EXPORT", gif != null ? "GIF READY (DISCORD)" : "JPG STILL");
            y += 10f;

            Ui.Place(Ui.Panel(side, "Sep2", Ui.Accent(0.25f)), pad, y, sw, 1f);
            y += 14f;
            Ui.Place(Ui.MenuButton(side, "WATCH FULLSCREEN  [F]", 14f, () =>
                {
                    // The clip's progress and pause state are saved so fullscreen can resume from
                    // them; a still resumes from 0, unpaused. If `FullscreenClip` swaps in a new
                    // overlay, the viewer and photo are recorded so the fullscreen view can return
                    // here.
                    Overlay previous = _viewer;
                    if (_viewerPlayer != null)
                    {
                        _viewerResumeTime = _viewerPlayer.Progress;
                        _viewerResumePaused = _viewerPlayer.Paused;
                    }
                    else
                    {
                        _viewerResumeTime = 0f;
                        _viewerResumePaused = false;
                    }
                    ClipAudio.Stop();
                    FullscreenClip();
                    if (_viewer != null && _viewer != previous)
                    {
                        _fullBackTo = _viewer;
                        _fullPhoto = _photoShown;
                    }
                }, true, true).Fill, pad, y, sw, 36f);
            y += 44f;

            if (own != null)
            {
                // Sharing is enabled only when the photo hasn't been shared, no cooldown remains
                // and crew are present. The label checks those conditions in that order. A wait of
                // 2.3 s rounds up to "SHARE IN 3 s".
                bool alreadyShared = PhotoShare.WasShared(own);
                float wait = PhotoShare.WaitLeft;
                bool can = !alreadyShared && wait <= 0f && PhotoShare.CrewHere;
                string label = alreadyShared ? "SHARED WITH CREW" :
                    wait > 0f ? $"SHARE IN {Mathf.CeilToInt(wait)} s" : PhotoShare.CrewHere ? "SHARE WITH CREW" : "SOLO LOBBY (NO CREW)";
                Ui.Place(Ui.MenuButton(side, label, 13.5f, () => ShowPhotoToCrew(own), false, can).Fill, pad, y, sw, 34f);
                y += 42f;

                // Sharing outside the game is by hand: copying puts the real
                // path on the clipboard, so Discord's attach-file dialog is
                // one ctrl+v away.
                string copyPath = gif ?? (string.IsNullOrEmpty(own.File) ? null : System.IO.Path.Combine(Photo.Folder, own.File));
                if (copyPath != null)
                {
                    string copyLabel = gif != null ? "COPY GIF PATH" : "COPY PHOTO PATH";
                    Ui.Place(Ui.MenuButton(side, copyLabel, 13.5f, () =>
                    {
                        // Copying disarms any pending delete, so the confirm pair doesn't stay up
                        // beside the copy note.
                        _confirmDeletePhoto = null;
                        GUIUtility.systemCopyBuffer = copyPath;
                        _shareNote = "COPIED! PASTE IN DISCORD OR EXPLORER";
                        Sfx.Play(Cue.Press);
                        Refresh();
                    }, false, true).Fill, pad, y, sw, 34f);
                    y += 42f;
                }

                // Delete is armed behind one confirm step.
                if (confirm)
                {
                    HoverTile confirmTile = Ui.MenuButton(side, "CONFIRM DELETE", 13f, () => DeleteOwnPhoto(own), true, true);
                    // The confirm tile's Normal, Hover and frame colours are replaced with the
                    // warning scheme, and its Fill and Frame colours are set to match.
                    confirmTile.Normal = Color.Lerp(Ui.Back, Ui.Warn, 0.85f);
                    confirmTile.Hover = Ui.Warn;
                    confirmTile.FrameNormal = confirmTile.FrameHover = Ui.Warn;
                    confirmTile.Fill.color = confirmTile.Normal;
                    confirmTile.Frame.color = Ui.Warn;
                    // CONFIRM takes the width minus 98, leaving an 8 gap before the 90-wide CANCEL
                    // at the right edge.
                    Ui.Place(confirmTile.Fill, pad, y, sw - 98f, 34f);
                    Ui.Place(Ui.MenuButton(side, "CANCEL", 13f, () =>
                    {
                        _confirmDeletePhoto = null;
                        _shareNote = null;
                        Sfx.Play(Cue.Press);
                        Refresh();
                    }, false, true).Fill, pad + sw - 90f, y, 90f, 34f);
                    y += 42f;
                }
                else
                {
                    HoverTile deleteTile = Ui.MenuButton(side, "DELETE CLIP", 13.5f, () =>
                    {
                        _confirmDeletePhoto = own;
                        _shareNote = "PRESS AGAIN TO CONFIRM. THIS DELETES THE FILE FOR EVERY DEVICE SIGNED IN ON THIS ACCOUNT.";
                        Sfx.Play(Cue.Error);
                        Refresh();
                    }, false, true);
                    deleteTile.Normal = new Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.12f);
                    deleteTile.Hover = new Color(Ui.Warn.r, Ui.Warn.g, Ui.Warn.b, 0.26f);
                    deleteTile.FrameNormal = deleteTile.FrameHover = Ui.Warn;
                    deleteTile.Fill.color = deleteTile.Normal;
                    deleteTile.Frame.color = Ui.Warn;
                    TMP_Text deleteText = deleteTile.Fill.GetComponentInChildren<TMP_Text>();
                    if (deleteText != null) deleteText.color = Ui.Warn;
                    Ui.Place(deleteTile.Fill, pad, y, sw, 34f);
                    y += 42f;
                }
            }
            else if (shared != null)
            {
                // A crew shot is opt-in: SAVE keeps a copy in your own clips.
                bool savable = !shared.Saved;
                Ui.Place(Ui.MenuButton(side, shared.Saved ? "SAVED TO YOUR CLIPS" : "SAVE TO MY CLIPS", 14f,
                    () =>
                    {
                        if (!shared.Saved && Photo.SaveFromCrew(shared)) Sfx.Play(Cue.Press);
                        else Sfx.Play(Cue.Error);
                        Refresh();
                    }, savable, savable).Fill, pad, y, sw, 36f);
                y += 44f;
            }

            // The note sits at the running `y`, below whichever buttons were built above it.
            if (!string.IsNullOrEmpty(_shareNote))
            {
                Ui.Place(Ui.Label(side, _shareNote, 12.5f, Ui.Main, TextAlignmentOptions.TopLeft, true), pad, y, sw, 36f).characterSpacing = 1f;
            }

            // The key hints are pinned to the column's bottom edge, whatever `y` reached.
            Ui.Place(Ui.Label(side, "[SPACE] PLAY/PAUSE  ·  [R] REPLAY\n[A / D] PREV/NEXT  ·  [+ / -] VOL  ·  [M] MUTE",
                11f, Ui.InkFaint, TextAlignmentOptions.TopLeft, true), pad, H - 44f, sw, 34f).characterSpacing = 1f;
        }

        /// One new-record row: "stat  <old> > <new>" as a stamp. Under a
        /// roll, the NEW RECORD flash lands, the old value is struck and the
        /// new value spins up to the target.
        static void RecordChip(Transform card, Records.Beaten beaten, float inner, float y, bool print, int order)
        {
            Color gold = Hud.Gold;
            // The chip spans the card's inner width at the given `y`, with a translucent gold fill
            // and a solid gold frame.
            RectTransform chip = Ui.Place(Ui.Panel(card, "New record", new Color(gold.r, gold.g, gold.b, 0.12f)), Gap, y, inner, 32f).rectTransform;
            Ui.Frame(chip, gold);

            string flash = "NEW RECORD " + UiKit.Glyph('·') + " " + beaten.Label;
            Ui.Place(Ui.Label(chip, flash, 13f, gold, TextAlignmentOptions.TopLeft), 10f, 8f, inner - 150f, 18f).overflowMode = TextOverflowModes.Ellipsis;

            // An `Old` below zero marks a first-ever record. Such a chip shows the preformatted
            // `OldText` and `NewText` and gets no number roll. Other chips print `Prefix` plus the
            // raw numbers.
            bool founding = beaten.Old < 0;
            string oldText = founding ? beaten.OldText : beaten.Prefix + beaten.Old;
            string newText = founding ? beaten.NewText : beaten.Prefix + beaten.New;
            TextMeshProUGUI newValue = Ui.Place(Ui.Label(chip, newText, 16f, gold, TextAlignmentOptions.TopRight), inner - 80f, 6f, 70f, 22f);
            TextMeshProUGUI old = Ui.Place(Ui.Label(chip, oldText, 13f, Ui.InkFaint, TextAlignmentOptions.TopRight), inner - 150f, 8f, 62f, 18f);
            // The old value is right-aligned in a box ending at inner-88, so the strike starts at
            // inner-88-oldWidth. For example, text 40 wide gives a strike from inner-128 to
            // inner-88, and the width is capped at the box's 62.
            float oldWidth = Mathf.Min(62f, old.GetPreferredValues(oldText).x);
            Image strike = Ui.Place(Ui.Panel(chip, "Strike", Ui.InkSoft), inner - 88f - oldWidth, 17f, oldWidth, 1f);

            // `PrintIn` handles the chip's entrance. A chip built without `print` keeps its final
            // state: full strike and final new value.
            PrintIn(chip, print, order);
            if (!print) return;
            // The NEW RECORD stamp lands, the old value is struck through,
            // and then the new one spins up (roll ticks).
            float stamp = 0.15f + 0.06f * order;
            // The strike starts at zero width and grows to `oldWidth` over 0.25 s with
            // OutCubic, after the stamp delay.
            strike.rectTransform.sizeDelta = new Vector2(0f, 1f);
            Fx.Run(strike, 0.25f, t => strike.rectTransform.sizeDelta = new Vector2(oldWidth * t, 1f), Ease.OutCubic, stamp);
            if (founding) return;
            // The new value first shows the old number. A 0.01 s `Fx.Run` with no step acts as a
            // timer that fires once the strike has finished, and then the roll runs for
            // `Steps(Old, New)`.
            newValue.SetText(beaten.Prefix + "{0}", (float)beaten.Old);
            float roll = Steps(beaten.Old, beaten.New);
            Fx.Run(newValue, 0.01f, null, Ease.Linear, stamp + 0.25f, () =>
            {
                // The chip may be destroyed before the delay ends, and a destroyed Unity object
                // compares equal to null.
                if (newValue == null) return;
                Fx.Roll(newValue, beaten.Old, beaten.New, roll, beaten.Prefix + "{0}", true);
                // A second timer plays the tick-done cue when the roll's duration has passed.
                Fx.Run(newValue, 0.01f, null, Ease.Linear, roll, () => Sfx.Play(Cue.TickDone, 0.7f));
            });
        }

        static float HeaderX => 312f;

        static void Header(PlayerRecord me)
        {
            HeaderParts();
            int need = Levels.Need(me.Level);
            // A ceiling of 0 means no level cap. Otherwise reaching the ceiling caps the header.
            bool capped = Client.Latest.Ceiling > 0 && me.Level >= Client.Latest.Ceiling;

            // The name, the rank and the badge are set in caps.
            string name = me.Name.ToUpperInvariant();
            if (_name.text != name) _name.text = name;
            // The name types in once, on the first open.
            if (!_nameTyped) { _nameTyped = true; Fx.Type(_name, 60f); }

            _department.text = me.Department != "" ? me.Department.ToUpperInvariant() : "NO DEPARTMENT";
            // The department's icon shows only for a real department; the
            // plain "NO DEPARTMENT" chip stays text-only.
            bool hasDept = me.Department != "";
            _departmentIcon.sprite = Icons.Department(me.Department);
            _departmentIcon.enabled = hasDept;
            _departmentIcon.color = Icons.Tint(me.Department);
            _department.rectTransform.offsetMin = new Vector2(hasDept ? Gap : 0f, 0f);
            // The chip fits its text plus 40, plus the icon's Gap when there is one, and is never
            // narrower than 130. The XP line then starts 18 past the chip: for a 130-wide chip,
            // 312+130+18 = 460.
            float chipWidth = Mathf.Max(130f, _department.GetPreferredValues(_department.text).x + 40f + (hasDept ? Gap : 0f));
            _departmentChip.rectTransform.sizeDelta = new Vector2(chipWidth, 30f);
            float rateX = HeaderX + chipWidth + 18f;
            _xp.rectTransform.anchoredPosition = new Vector2(rateX, -128f);
            Picture(me);
            Badge(me);
            Rank(me);

            // Outside a debrief the numbers are set directly, unless a roll
            // is still running on them.
            if (!_debriefing)
            {
                // During a debrief these numbers are left alone. Otherwise each is set only if no
                // roll or decrypt is animating it, so a running animation isn't cut off.
                if (!Fx.Rolling(_level)) _level.text = me.Level.ToString();
                if (!Fx.IsDecrypting(_title)) _title.text = Levels.Title(me.Level);

                // At the cap, the fixed top-level text is written even while an XP roll runs.
                if (!XpRolling || capped)
                    _xp.text = capped ? "Top level of this save" : $"{me.Xp} / {need} XP to level {me.Level + 1}";

                // While a draft is open the count shows the waiting picks.
                bool pending = Client.Latest.Draft;
                // While a draft is open the count shows `Waiting` instead of `Points`.
                if (!Fx.Rolling(_points)) _points.text = (pending ? me.Waiting : me.Points).ToString();
                // The XP bar target is a 0–1 fraction: 150 of 400 gives 0.375, and a capped level
                // gives a full bar.
                _xpTarget = capped ? 1f : Mathf.Clamp01((float)me.Xp / need);
            }
            _pointsLabel.text = Client.Latest.Draft ? "CARDS TO PICK" : "POINTS TO SPEND";

            // The displayed rate leads with its multiplier: "XP RATE +75%",
            // or "XP RATE -50%" when a multiplier was all that moved it.
            string rate = Percent(Rate(me));
            bool hot = me.Has("hot_streak");
            // The rate line is hidden when the rate reads "+0%" and there is no hot streak. A hot
            // streak adds a faint rich-text note.
            string rateLine = rate == "+0%" && !hot ? "" : "XP RATE " + rate;
            if (hot) rateLine += "  <color=#" + Ui.Hex(Ui.InkFaint) + ">(+3% each day in a row)</color>";
            _rate.text = rateLine;
            // The final XP string is measured rather than the label's current text, so the rate
            // line's position doesn't move while a roll changes the digits. The rate line sits at
            // least 220 past the XP start, plus 22.
            float xpW = _xp.GetPreferredValues(capped ? _xp.text : $"{me.Xp} / {need} XP to level {me.Level + 1}").x;
            float prefsX = rateX + Mathf.Max(220f, xpW) + 22f;
            _rate.rectTransform.anchoredPosition = new Vector2(prefsX, -128f);

            // Perk progress: a perk every 3 levels, shown as a line of text
            // followed by a row of pips.
            bool earn = me.PerkPicks > 0;
            // A perk comes every 3 levels. At level 7, cycle is 1 and the next perk shows "LV 9";
            // at level 9, cycle is 0 and it shows "LV 12". Two pending picks read "PERK READY ×2".
            int cycle = me.Level % 3;
            string picksNote = me.PerkPicks > 1 ? $" {UiKit.Glyph('×')}{me.PerkPicks}" : "";
            _nextPerk.text = capped ? "" : earn ? "PERK READY" + picksNote
                : $"NEXT PERK  LV {me.Level - cycle + 3}";
            // A ready perk reads gold.
            _nextPerk.color = earn ? Hud.Gold : Ui.InkSoft;
            // The perk line hangs off the end of the rate line.
            float rateW = _rate.GetPreferredValues(_rate.text).x;
            // The perk line follows the rate line with a 30 gap, or takes the rate line's
            // place when that is empty.
            float perkX = _rate.text.Length == 0 ? prefsX : prefsX + rateW + 30f;
            _nextPerk.rectTransform.anchoredPosition = new Vector2(perkX, -129f);
            // Pips start after the perk text and are spaced 14 apart, and all of them hide at the
            // cap.
            float pipStart = perkX + _nextPerk.GetPreferredValues(_nextPerk.text).x + 10f;
            for (int p = 0; p < PerkPips.Length; p++)
            {
                PerkPips[p].enabled = !capped;
                // Lit = banked this cycle; all pips light when a pick is ready.
                PerkPips[p].rectTransform.anchoredPosition = new Vector2(pipStart + p * 14f, -136f);
                // A pip is gold when a pick is ready or its index is below the cycle: at level 8
                // (cycle 2), the first two light.
                PerkPips[p].color = earn || p < cycle ? Hud.Gold : Ui.Shade(0.22f);
            }
        }
    }
}
