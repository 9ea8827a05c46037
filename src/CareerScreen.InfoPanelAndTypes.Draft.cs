/*
 * Builds the right-hand info pane of the career screen for a chosen perk or department, and
 * declares the small holders and enums the screen shares. PerkInfo and DepartmentInfo stack labels
 * downward from InfoPad with Para, which returns each wrapped paragraph's height so a running y
 * can advance. Both pin a 60-unit action button to the pane's bottom, measured from the height of
 * _info. DepartmentInfo first places its note and button at the bottom, then works out the room
 * left above them. If the full department text overflows that room, it rebuilds the text in a
 * compact form. Apply runs a change, plays a click and redraws through Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using MoreShipUpgrades.UI.TerminalNodes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex
{
    internal static partial class CareerScreen
    {
        // The right-hand pane for a perk card: its name and text, what it does to your rates, and the take button.
        // A negative take index means the perk is already yours.
        private static void PerkInfo(Transform p, Perk perk, int take)
        {
            // With no perk the method returns before drawing anything, so the pane stays blank.
            if (perk == null)
            {
                return;
            }

            float width = 480f;
            float y = InfoPad;
            Color tint = perk.Cursed ? Ui.Warn : Ui.Main;
            Ui.Place(Ui.Label(p, perk.Cursed ? "CURSED PERK" : "PERK", 14f, tint, TextAlignmentOptions.TopLeft, false, false), InfoPad, y, width, 20f).characterSpacing = 4f;
            y += 28f;
            // Each step adds the paragraph's measured height plus a fixed gap, so long names or
            // descriptions push later lines down instead of overlapping them.
            y += Para(p, perk.Name, 34f, Ui.Ink, y, false) + 12f;
            y += Para(p, perk.Description, 22f, Ui.InkSoft, y, true) + 16f;

            // A rate preview is asked for only when the card can still be taken. A null from
            // RatePreview, or an owned card, skips the line and leaves y unchanged.
            string rate = take >= 0 ? RatePreview(Client.Me, perk.Id) : null;
            if (rate != null)
            {
                y += Para(p, rate, 18f, Ui.Main, y, false) + 12f;
            }

            if (perk.Cursed)
            {
                Para(p, "Cursed: a bigger upside, with a cost you keep for the rest of the run.", 17f, Ui.Warn, y, true);
            }

            // The button spans bottom - 60 to bottom, so its lower edge keeps the same InfoPad
            // margin that the text keeps at the top.
            float bottom = _info.rect.height - InfoPad;
            // Taking needs both an untaken card and the ship in orbit. For example, take = 2 out
            // of orbit gives the caption "TAKE IT IN ORBIT", a disabled button and a refusal
            // handler.
            bool canTake = take >= 0 && Client.Latest.InOrbit;
            string caption = take >= 0
                ? (Client.Latest.InOrbit ? "[ TAKE THIS CARD ]" : "[ TAKE IT IN ORBIT ]")
                : "[ YOURS FOR THE RUN ]";
            HoverTile takeButton = Ui.MenuButton(p, caption, 20f, () => Take(take), canTake, canTake);
            // Only untaken cards blocked by being out of orbit get a refusal message; an owned
            // card's button has no OnRefuse set here.
            if (take >= 0 && !canTake)
            {
                takeButton.OnRefuse = () => RefuseButton(takeButton, "TAKE IT IN ORBIT");
            }

            Ui.Place(takeButton.Fill, InfoPad, bottom - 60f, width, 60f);
        }

        // The right-hand pane for a department: what it offers, a note on joining, and the join or transfer button.
        private static void DepartmentInfo(PlayerRecord me, Transform p, Department department)
        {
            if (department == null)
            {
                return;
            }

            float width = 480f;
            // Membership is a plain name comparison; an empty me.Department is treated as
            // belonging to no department.
            bool isMine = department.Name == me.Department;
            bool full = Full(department, me);
            float bottom = _info.rect.height - InfoPad;
            bool canJoin = false;
            string note;
            string caption;
            // Own department is tested before fullness, so a full department the player is already
            // in shows "YOUR DEPARTMENT" rather than "FULL".
            if (isMine)
            {
                note = "This is your department.";
                caption = "YOUR DEPARTMENT";
            }
            else if (full)
            {
                note = "Every slot in " + department.Name + " is taken. Unemployed always has room.";
                caption = "FULL";
            }
            else
            {
                // The wording depends on whether the player already has a department: with none
                // the caption reads JOIN and the note mentions orbit; otherwise it reads TRANSFER
                // and the note names the refund from the current department.
                note = me.Department == ""
                    ? "You can transfer any time the ship is in orbit."
                    : "A transfer gives back the points you spent in " + me.Department + ".";
                caption = me.Department == ""
                    ? "JOIN " + department.Name.ToUpperInvariant()
                    : "TRANSFER TO " + department.Name.ToUpperInvariant();
                // Only this branch can enable the button, and only while the ship is in orbit.
                canJoin = Client.Latest.InOrbit;
            }

            TextMeshProUGUI noteLabel = Ui.Label(p, note, 16f, Ui.InkSoft, TextAlignmentOptions.TopLeft, true, true);
            // The note is measured at the pane's 480 width so its real wrapped height is known
            // before anything is placed above it.
            float noteHeight = noteLabel.GetPreferredValues(note, width, 0f).y;
            Ui.Place(noteLabel, InfoPad, bottom - 60f - 10f - noteHeight, width, noteHeight);
            // Room is what stays above the note after a 14-unit gap. For example, with pane height
            // 700, InfoPad 24 and a 40-high note: bottom = 676, and room = 676 - 60 - 10 - 40 - 14
            // = 552.
            float room = bottom - 60f - 10f - noteHeight - 14f;

            RectTransform text = Ui.Empty(p, "Department");
            // A top-left anchor and pivot make the container's origin match the top-down y that
            // DepartmentText lays out from.
            text.anchorMin = text.anchorMax = text.pivot = new Vector2(0f, 1f);
            text.anchoredPosition = Vector2.zero;
            text.sizeDelta = new Vector2(InfoWidth, room);
            // The returned height includes the top pad, so it compares directly with room. Unity's
            // Destroy takes effect at the end of the frame, and the replacement container is built
            // fresh rather than cleared.
            if (DepartmentText(text, department, false) > room)
            {
                // Too tall with every passive described - build it again with the passive names only.
                UnityEngine.Object.Destroy(text.gameObject);
                text = Ui.Empty(p, "Department");
                text.anchorMin = text.anchorMax = text.pivot = new Vector2(0f, 1f);
                text.anchoredPosition = Vector2.zero;
                text.sizeDelta = new Vector2(InfoWidth, room);
                DepartmentText(text, department, true);
            }

            // The lambda captures this local string rather than the department object.
            string name = department.Name;
            HoverTile joinButton = Ui.MenuButton(p, caption, 20f, () => Join(name), canJoin, canJoin);
            // For your own or a full department the refusal repeats the caption; otherwise the
            // only reason the button is off is being out of orbit.
            string why = isMine || full ? caption : "JOIN IN ORBIT";
            if (!canJoin)
            {
                joinButton.OnRefuse = () => RefuseButton(joinButton, why);
            }

            Ui.Place(joinButton.Fill, InfoPad, bottom - 60f, width, 60f);
        }

        // Writes a department's heading, specialty, passives and upgrades, and returns the height used.
        private static float DepartmentText(Transform p, Department department, bool compact)
        {
            float width = 480f;
            float y = InfoPad;
            Ui.Place(Ui.Label(p, "DEPARTMENT", 14f, Ui.Main, TextAlignmentOptions.TopLeft, false, false), InfoPad, y, width, 20f).characterSpacing = 4f;
            y += 28f;
            y += Para(p, department.Name, 34f, Ui.Ink, y, false) + 8f;
            y += Para(p, department.Description, 20f, Ui.InkSoft, y, true) + 18f;

            // The specialty is the first node in this branch flagged as a specialty; if there is
            // none, the whole section is left out and y does not move.
            Node specialty = Tree.Nodes.FirstOrDefault(node => node.Branch == department.Name && node.IsSpecialty);
            if (specialty != null)
            {
                Ui.Place(Ui.Label(p, "SPECIALTY", 14f, Specialty, TextAlignmentOptions.TopLeft, false, false), InfoPad, y, width, 20f).characterSpacing = 3f;
                y += 26f;
                // The diamond sits at x 36, 12 units below the current line, and the label is
                // indented by two spaces beside it.
                Diamond(p, 36f, y + 12f, 9f, Specialty);
                y += Para(p, "  " + specialty.Label, 19f, Specialty, y, false) + 2f;
                y += Para(p, specialty.Description, 16f, Ui.InkSoft, y, true) + 14f;
            }

            Ui.Place(Ui.Label(p, "PASSIVES", 14f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), InfoPad, y, width, 20f).characterSpacing = 3f;
            y += 26f;
            // Passives follow Tree.Nodes order. Compact mode drops their descriptions and narrows
            // the gap after each one from 8 to 2.
            foreach (Node passive in Tree.Nodes.Where(node => node.Branch == department.Name && node.IsPassive))
            {
                y += Para(p, "★ " + passive.Label, 19f, Ui.Main, y, false) + 2f;
                if (!compact)
                {
                    y += Para(p, passive.Description, 16f, Ui.InkSoft, y, true);
                }

                y += compact ? 2f : 8f;
            }

            y += 6f;
            Ui.Place(Ui.Label(p, "UPGRADES", 14f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), InfoPad, y, width, 20f).characterSpacing = 3f;
            y += 26f;
            // An upgrade node is listed only if Lgu.Find returns something for its Upgrade, and
            // labels are joined with commas into one paragraph.
            IEnumerable<string> upgrades = Tree.Nodes
                .Where(node => node.Branch == department.Name && node.IsLgu && Lgu.Find(node.Upgrade) is object)
                .Select(node => node.Label);
            y += Para(p, string.Join(", ", upgrades), 17f, Ui.Ink, y, true);
            // The result is the final y, that is the top pad plus every section and gap, which is
            // the height DepartmentInfo checks against room.
            return y;
        }

        // One wrapped paragraph across the info pane; returns its height.
        private static float Para(Transform parent, string text, float size, Color color, float y, bool sans)
        {
            float width = 480f;
            TextMeshProUGUI label = Ui.Label(parent, text, size, color, TextAlignmentOptions.TopLeft, true, sans);
            // The label is sized to exactly its preferred wrapped height at width 480, and the
            // caller uses that same height to advance y.
            float height = label.GetPreferredValues(text, width, 0f).y;
            Ui.Place(label, InfoPad, y, width, height);
            return height;
        }

        // Makes a change, clicks, and redraws the screen.
        internal static void Apply(Action change)
        {
            // The change runs before the sound and Refresh, so the redraw shows the new state.
            change();
            Sfx.Play(Cue.Press, 1f, 1f);
            Refresh();
        }

        /// <summary>
        /// Groups the UI parts of one player's marker with that player's Steam id, name and ready
        /// flag.
        /// </summary>
        private sealed class ReadyPip
        {
            internal RectTransform Rect;
            internal Image Fill;
            internal RawImage Picture;
            internal TextMeshProUGUI Letter;
            internal ulong SteamId;
            internal string Name;
            internal bool Ready;
        }

        private sealed class CardLook
        {
            internal string Id;
            internal int Index;
            internal HoverTile Tile;
            internal RectTransform Face;
            internal RectTransform Back;
            internal RectTransform Shine;
            internal Image Flash;
            internal Image NextPip;
            internal TextMeshProUGUI Title;
            internal string TitleText;
            internal CardKind Kind;
            internal Color Color;
            internal bool Landing;
            internal float FlipLength;
            internal float NextGlitch;
            internal float ShineFrom;
            internal int GlitchFrames;
            /// <summary>
            /// FlipAt starts at -1 while every other numeric field starts at zero.
            /// </summary>
            internal float FlipAt = -1f;
        }

        private sealed class XpFill
        {
            internal int Level;
            internal float From;
            internal float To;
            internal float Start;
            internal float Length;
            internal float Pause;
            internal bool Up;
            internal bool Started;
            internal bool Done;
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

        // One graphics setting of another mod, read from and written to that mod's config file.
        private sealed class Perf
        {
            /// <summary>
            /// File, Section and Key locate the setting in the other mod's config; Label and Desc
            /// are what the screen shows for it.
            /// </summary>
            internal string File;
            internal string Section;
            internal string Key;
            internal string Label;
            internal string Desc;
            internal float[] Steps;
            internal bool Later;
        }

        private sealed class NodeState
        {
            internal int Owned;
            internal int Cost;
            internal bool Maxed;
            internal bool CanBuy;
            internal string Blocked;
            internal CustomTerminalNode Upgrade;
            /// <summary>
            /// Max starts at 1 rather than 0, unlike the other counts here.
            /// </summary>
            internal int Max = 1;
        }

        private enum Anim
        {
            None = 0,
            FadeIn = 1,
            FadeOut = 2,
        }

        private enum CardKind
        {
            Upgrade = 0,
            Specialty = 1,
            Passive = 2,
            Perk = 3,
            Cursed = 4,
        }

        private enum Tab
        {
            Tree = 0,
            Crew = 1,
            Today = 2,
            Achievements = 3,
            Settings = 4,
        }

        /// <summary>
        /// Holds a start, control and end point, a start time and flags for one set of moving
        /// images.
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
            Today = 0,
            Log = 1,
            File = 2,
            Badges = 3,
            Photos = 4,
            Achievements = 5,
            Review = 6,
        }
    }
}
