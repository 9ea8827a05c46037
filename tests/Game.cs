using System;
using System.IO;
using BrariDex.Example;
using UnityEngine;
using Xunit;

// The mod's state is static, so tests run one at a time on one shared start.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrariDex.Tests;

/// <summary>Starts the mod once per test run, as the example does: loaded, then a hosted lobby.</summary>
internal static class Game
{
    private static bool _started;

    internal static void Start()
    {
        if (_started) return;
        _started = true;
        StandIn.DataRoot = Path.Combine(Path.GetTempPath(), "braridex-tests-" + Guid.NewGuid().ToString("N"));
        Lobby.LoadMod();
        Lobby.Host("Ada", "Bo", "Cy");
    }
}
