// Stand-in for the game-rules mod (BaconGameRules): RulesApi keeps every rule and choice a mod
// registers (readable in RulesApi.Registered) and answers the crew factor of a rule per save file.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace BaconGameRules
{
    public enum Rule
    {
        ScrapValue,
    }

    public static class RulesApi
    {
        // Stand-in: one registered rule or choice, with what it was registered with.
        public sealed class Registered
        {
            public string Heading;
            public string Name;
            public string Description;
            public Func<int, ConfigEntry<int>> Entry;
            public string[] Choices;
            public int Step;
            public int Min;
            public int Max;
            public Func<int, string> Format;
            public bool LockedOnceStarted;
        }

        public static readonly List<Registered> Rules = new List<Registered>();

        // Stand-in: the factor each rule applies for a save file, as the host set it; 1 when unset.
        public static readonly Dictionary<(Rule, int), float> Factors = new Dictionary<(Rule, int), float>();

        public static void AddChoice(string heading, string name, string description, Func<int, ConfigEntry<int>> entry, params string[] choices)
        {
            Rules.Add(new Registered { Heading = heading, Name = name, Description = description, Entry = entry, Choices = choices, Min = 0, Max = choices.Length - 1, Step = 1 });
        }

        public static void AddRule(string heading, string name, string description, Func<int, ConfigEntry<int>> entry, int step, int min, int max, Func<int, string> format = null)
        {
            Rules.Add(new Registered { Heading = heading, Name = name, Description = description, Entry = entry, Step = step, Min = min, Max = max, Format = format });
        }

        public static void LockOnceStarted(string heading, string name)
        {
            Registered rule = Rules.Find(r => r.Heading == heading && r.Name == name)
                ?? throw new ArgumentException("No rule " + name + " under " + heading);
            rule.LockedOnceStarted = true;
        }

        public static float CrewFactor(Rule rule, int saveFile)
        {
            return Factors.TryGetValue((rule, saveFile), out float factor) ? factor : 1f;
        }
    }
}
