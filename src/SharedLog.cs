/*
 * Plain data holders: SharedPhoto, serializable with public fields, carries a photo to the crew
 * with its picture in the Data string, and CrewPhoto holds a teammate's received picture with its
 * caption and state.
 */
using System;
using System.Linq;
using DradeBex;
using UnityEngine;

namespace BrariDex
{
    /// <summary>One photo shared with the crew.</summary>
    [Serializable]
    internal class SharedPhoto
    {
        public string Data;
        public string Moon;
        public string Clock;
        public string Why;
        public string Name;
        public int Day;
    }

    /// <summary>One picture from a teammate.</summary>
    internal sealed class CrewPhoto
    {
        internal string Name;
        internal string Caption;
        internal string Why;
        internal Texture2D Picture;
        internal float At;
        internal bool Seen;
    }
}
