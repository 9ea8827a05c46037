/*
 * Declares the nested types that the career screen's partial class uses to hold its state. These
 * are tile and section UI references, settings categories with row callbacks, Perf entries,
 * per-node upgrade status, moving tokens, and enums for animation, card, tab and view choices.
 * None of them holds logic, so other code fills and reads their fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DradeBex;

namespace BrariDex
{
    internal static partial class CareerScreen
    {
        /// <summary>
        /// The transport buttons' text size in the photo viewer.
        /// </summary>
        private const float TextSize = 13f;

        // The viewer's hand-off to the fullscreen player: the overlay now showing, the one to come
        // back to with the photo it showed, and where the clip stood when it was handed over.
        private static Overlay _viewer;
        private static Overlay _fullBackTo;
        private static object _fullPhoto;
        private static float _viewerResumeTime;
        private static bool _viewerResumePaused;

        /// <summary>
        /// The fullscreen view a photo was handed to, with what it shows and where its clip
        /// resumes (a fraction of the clip, and whether it was paused).
        /// </summary>
        private sealed class Overlay
        {
            internal object Photo;
            internal float Resume;
            internal bool Paused;
        }

        // A node that is the department's own card rather than a terminal upgrade: in its branch or
        // offered to it, or shared by every department, and not one of LGU's upgrades.
        private static bool DepartmentNode(Node node, Department department)
        {
            return node != null && department != null && !node.IsLgu
                && (Tree.Offers(node, department.Name) || node.Branch == Tree.Shared);
        }

        // Hands the open photo or clip to the fullscreen player, which closes this screen and opens
        // it again on the same card when it ends. The hand-off becomes the viewer's overlay.
        private static void FullscreenClip()
        {
            PhotoFile own = _photoShown as PhotoFile;
            CrewPhoto crew = _photoShown as CrewPhoto;
            if (own == null && crew == null) return;
            ClipReel.OpenSingle(own, crew);
            if (ClipReel.IsOpen)
                _viewer = new Overlay { Photo = _photoShown, Resume = _viewerResumeTime, Paused = _viewerResumePaused };
        }

        // Sends your photo to the crew; the note under the buttons says how it went.
        private static void ShowPhotoToCrew(PhotoFile photo)
        {
            string error = PhotoShare.Share(photo);
            _confirmDeletePhoto = null;
            _shareNote = error ?? "SENT TO YOUR CREW";
            Sfx.Play(error == null ? Cue.Success : Cue.Deny);
            Refresh();
        }

        // Deletes your photo, its clip files with it, takes it off the career's roll and saves; the
        // viewer closes.
        private static void DeleteOwnPhoto(PhotoFile photo)
        {
            if (photo == null) return;
            ClipAudio.Stop(0);
            _viewerPlayer = null;
            _photoShown = null;
            _confirmDeletePhoto = null;
            _shareNote = null;
            // Remove deletes the still, goes through Clips.Delete for the clip's sheet, GIF and
            // audio, drops the photo from Career.Data.Photos, saves and refreshes the screen.
            Photo.Remove(photo);
            Sfx.Play(Cue.Press);
        }

        // Today's clips beside today's report: a WATCH button for the reel, then the lineup as
        // framed stills, each opening in the viewer once its picture is here.
        private static void DayClipsPanel(float x, float width)
        {
            float height = _body.rect.height;
            string dot = UiKit.Glyph('·');
            RectTransform panel = Ui.Place(Ui.Panel(_body, "Day Clips", Ui.Surface), x, 4f, width, height - 8f).rectTransform;
            Ui.Frame(panel, Ui.Line, 1f);

            const float pad = 16f;
            const float buttonWidth = 170f;
            Ui.Place(Ui.Label(panel, $"TODAY'S CLIPS  {dot}  {DayClips.Clips.Count}", 14f, Ui.Main, TextAlignmentOptions.TopLeft),
                pad, 14f, width - pad * 3f - buttonWidth, 20f).characterSpacing = 3f;
            Ui.Place(Ui.MenuButton(panel, "WATCH THE REEL", 13f, () =>
            {
                Sfx.Play(Cue.Press);
                ClipReel.OpenLocal(0);
            }, true, true).Fill, width - pad - buttonWidth, 8f, buttonWidth, 30f);

            // As many 16:9 frames a row as fit at 200 or more wide; each frame keeps 40 below it for
            // its caption and reason.
            float gap = 12f;
            float inner = width - pad * 2f;
            int columns = Mathf.Max(1, Mathf.FloorToInt((inner + gap) / (200f + gap)));
            float frameWidth = (inner - gap * (columns - 1)) / columns;
            float frameHeight = frameWidth * 9f / 16f;
            float top = 50f;
            for (int i = 0; i < DayClips.Clips.Count; i++)
            {
                float fx = pad + i % columns * (frameWidth + gap);
                float fy = top + i / columns * (frameHeight + 40f + gap);
                // The frames stop where the panel does.
                if (fy + frameHeight + 40f > height - 8f) break;

                DayClips.Entry entry = DayClips.Clips[i];
                PhotoFile own = DayClips.OwnFile(entry);
                CrewPhoto crew = DayClips.Crew(entry);
                Texture2D picture = own != null ? Photo.Load(own) : crew != null ? crew.Picture : null;
                string caption = (entry.Mine ? "YOU" : (entry.Name ?? "").ToUpperInvariant())
                    + (entry.Moon != "" ? $"  {dot}  {entry.Moon.ToUpperInvariant()}" : "")
                    + (entry.Clock != "" ? $"  {dot}  {entry.Clock}" : "");
                RectTransform frame = PhotoFrame(panel, picture, fx, fy, frameWidth, frameHeight, caption, entry.Why);
                ClipTag(frame);
                // A crewmate's clip that hasn't come in yet can't be opened.
                object photo = (object)own ?? crew;
                if (photo != null) Clickable(frame, photo);
            }
        }

        private sealed class TilePart
        {
            internal TextMeshProUGUI Name;
            internal RectTransform Icon;
            internal Image Chip;
            internal List<Image> Pips;
            internal int Owned;
            internal int Max;
            internal bool Gold;
            internal string Refusal;
            internal float NameX;
            internal float IconX;
        }

        private sealed class AccordionItem
        {
            internal string Id;
            internal int Count;
            internal DradeBex.HoverTile Header;
            internal RectTransform HeaderRect;
            internal RectTransform DrawerRect;
            internal TextMeshProUGUI Glyph;
            internal TextMeshProUGUI Title;
            internal TextMeshProUGUI Badge;
            internal float FullHeight;
            internal float CurHeight;
            internal bool Open;
        }

        private sealed class Category
        {
            internal string Id;
            internal string Title;
            internal string Subtitle;
            internal List<Action<float, float>> Rows;
            /// <summary>
            /// Each category uses 64 unless it assigns its own value.
            /// </summary>
            internal float RowHeight = SettingRow;
        }

        private sealed class Perf
        {
            internal string File;
            internal string Section;
            internal string Key;
            internal string Label;
            internal string Desc;
            internal string Unit;
            internal float[] Steps;
            internal int IntStep;
            internal int IntMin;
            internal int IntMax;
            internal bool Later;
        }

        private sealed class NodeState
        {
            internal int Owned;
            internal int Cost;
            /// <summary>
            /// Starts at 1 rather than 0, so a NodeState whose Max is never assigned still reports
            /// a one-level cap.
            /// </summary>
            internal int Max = 1;
            internal bool Maxed;
            internal bool CanBuy;
            internal string Blocked;
            internal MoreShipUpgrades.UI.TerminalNodes.CustomTerminalNode Upgrade;
        }

        private enum Anim
        {
            /// <summary>
            /// Listed first, so None is 0 and any Anim field that is never assigned holds None.
            /// </summary>
            None,
            FadeIn,
            FadeOut
        }

        private enum CardKind
        {
            Upgrade,
            Specialty,
            Passive,
            Perk,
            Cursed
        }

        private enum Tab
        {
            /// <summary>
            /// Tree is 0, which is what an unassigned Tab field holds.
            /// </summary>
            Tree,
            Crew,
            Today,
            Achievements,
            Clips,
            Settings,
            Host
        }

        /// <summary>
        /// Token is a struct, so a change made to a copy taken from a collection does not reach the
        /// stored element, but copies still share the same Images array.
        /// </summary>
        private struct Token
        {
            internal Image[] Images;
            internal Vector2 From;
            internal Vector2 Control;
            internal Vector2 To;
            internal float Start;
            internal bool Active;
            internal bool Last;
        }

        private enum View
        {
            /// <summary>
            /// Today is 0, which is what an unassigned View field holds.
            /// </summary>
            Today,
            Log,
            File,
            Badges,
            Photos,
            Achievements,
            Review
        }
    }
}
