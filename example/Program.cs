// The start: loads the mod as the mod loader does, hosts a lobby on the stand-ins and plays one
// day (landing, scrap carried in, a monster killed, the ship leaving, the day's end), then prints
// what the mod logged and the day report the host sent.
using System;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BrariDex.Example
{
    public static class Program
    {
        public static int Main()
        {
            Lobby.LoadMod();
            Lobby.Host("Ada", "Bo", "Cy");
            var round = Lobby.Round;
            var players = Lobby.Players;
            Frames.Run(30);

            Lobby.Land();

            // Bo finds scrap outside; Cy carries it into the ship.
            var scrap = Item("Brass bell", 80);
            players[1].GrabObjectClientRpc(true, scrap.GetComponent<NetworkObject>());
            players[1].DiscardHeldObject();
            players[2].GrabObjectClientRpc(true, scrap.GetComponent<NetworkObject>());
            players[2].SetItemInElevator(true, true, scrap);
            round.gameStats.allPlayerStats[2].profitable = 80;
            round.scrapCollectedLastRound = 80;

            // Ada hits a monster until it dies.
            var monster = new GameObject("Hoarding bug").AddComponent<HoarderBugAI>();
            monster.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            monster.enemyType.enemyName = "Hoarding bug";
            monster.enemyHP = 2;
            monster.HitEnemyServerRpc(1, 0, true);
            monster.HitEnemyServerRpc(1, 0, true);
            Frames.Run(60);

            Lobby.EndDay();

            Console.WriteLine();
            Console.WriteLine("--- the mod's log ---");
            foreach (string line in ManualLogSource.Lines.Where(line => line.Contains("BrariDex"))) Console.WriteLine(line);
            Console.WriteLine();
            Console.WriteLine("--- the day report ---");
            var report = Client.Reports.LastOrDefault();
            if (report == null) { Console.WriteLine("(none)"); return 1; }
            Console.WriteLine(report.Title);
            foreach (var line in report.Lines)
                Console.WriteLine($"  {round.allPlayerScripts.FirstOrDefault(p => Host.IdOf(p) == line.Id)?.playerUsername,-4} {line.Label,-24} {line.Xp,4} XP{(line.Bonus ? " (bonus)" : "")}");
            return 0;
        }

        static GrabbableObject Item(string name, int value)
        {
            var item = new GameObject(name).AddComponent<GrabbableObject>();   // spawned, with its scan node
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.itemName = name;
            item.itemProperties.isScrap = true;
            item.scrapValue = value;
            return item;
        }
    }
}
