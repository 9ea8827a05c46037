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

namespace BrariDex
{
    internal static partial class CareerScreen
    {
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
            internal float RowHeight = 64f;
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
