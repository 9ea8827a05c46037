/*
 * Tests that host settings reach the client snapshot under their own names, and that draft asks
 * with no visible host handler still change the player's record. InMode switches the run mode and
 * blanks each record's department, nodes, offer and pick counts, then runs the body. In a finally
 * block it restores the mode and records and broadcasts them. Bodies act through Client.Ask or
 * RpgApi and read the record, Client.Latest or Client.Me.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using BrariDex.Example;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BrariDex.Tests;

/// <summary>Values set under one name and read under another, and the asks with no host handler.</summary>
public class RulesAndDraftTests
{
    /// <summary>
    /// Looked up again on each access, so it always reads the host's current record for player 0.
    /// </summary>
    private static PlayerRecord Ada => Host.Find(Host.IdOf(Game.Players[0]));

    // Runs the body in a run mode with every file blank, then puts the files and the mode back.
    private static void InMode(int mode, Action body)
    {
        Game.InOrbit();
        // Each record is paired with its JSON and later written back into the same object.
        var kept = Host.Players.Select(record => (record, JsonUtility.ToJson(record))).ToList();
        int was = Host.Run.Mode;
        Host.Run.Mode = mode;
        // Upgrades are given back before the nodes are cleared, and again before the records are
        // restored.
        Game.GiveBackUpgrades();
        foreach (var record in Host.Players)
        {
            record.Department = "";
            record.Nodes.Clear();
            record.Offer.Clear();
            record.Waiting = record.PerkPicks = 0;
        }
        try { body(); }
        finally
        {
            Host.Run.Mode = was;
            Game.GiveBackUpgrades();
            foreach (var (record, json) in kept) JsonUtility.FromJsonOverwrite(json, record);
            Host.Broadcast();
            Game.InOrbit();
        }
    }

    [Fact]
    public void TheSnapshotCarriesTheHostsReelAudioAndDepartmentRules()
    {
        InMode(3, () =>
        {
            Settings.ClipAudioQuality.Value = ClipAudioQuality.High;
            Settings.DayClipsPerPlayer.Value = 0;   // UNLIMITED
            try
            {
                // A ready ask prompts a fresh snapshot for the asserts to read.
                Client.Ask("ready", flag: true);
                Assert.True(Client.Latest.RandomDepartments);
                Assert.Equal((int)ClipAudioQuality.High, Client.Latest.ClipAudioQuality);
                // A setting of 0 reaches the snapshot as 999.
                Assert.Equal(999, Client.Latest.ReelPerPlayer);
            }
            finally
            {
                Settings.ClipAudioQuality.Value = ClipAudioQuality.Medium;
                Settings.DayClipsPerPlayer.Value = 4;
            }
        });
    }

    [Fact]
    public void DepartmentsAreDealtByTheRandomRuleAndPickedWithCards()
    {
        // Pick your own with cards: the pick is taken and the waiting cards come with it.
        InMode(2, () =>
        {
            Ada.Waiting = 3;
            // Cleared so that a null reply afterwards shows the ask drew no refusal.
            Client.LastReply = null;
            Client.Ask("dept", department: "Hauler");
            Assert.Null(Client.LastReply);
            Assert.Equal("Hauler", Ada.Department);
            Assert.NotEmpty(Ada.Offer);
            // The hand dealt with the department is not a perks-only hand.
            Assert.False(Ada.OfferPerks);
        });
        // Random departments with points: the host deals one when the player's values arrive.
        InMode(3, () =>
        {
            // A values message for four players is enough for the host to deal a department in
            // mode 3.
            Game.Players[0].SendNewPlayerValuesClientRpc(new ulong[4]);
            Assert.NotEqual("", Ada.Department);
        });
    }

    [Fact]
    public void ABorrowInADraftReachesBuyAndIsFree()
    {
        InMode(1, () =>
        {
            Ada.Department = "Unemployed";
            Ada.Nodes.Add(new NodeLevel { Node = "jack_of_all_trades", Levels = 1 });
            int points = Ada.Points;
            Client.Ask("borrow", "haul_bonus");
            Assert.Equal(1, Ada.LevelOf("haul_bonus"));
            // Unchanged points show the borrowed level cost nothing.
            Assert.Equal(points, Ada.Points);
        });
    }

    [Fact]
    public void APromotionToAPerkLevelDealsAHandMarkedPerksOnly()
    {
        InMode(0, () =>
        {
            Ada.Department = "Hauler";
            Ada.Level = 2;
            // One XP short of leaving level 2, so 5 XP lifts the player to level 3.
            Ada.Xp = Levels.Need(2) - 1;
            RpgApi.GiveXp(5, "Side job");
            var me = Client.Me;
            Assert.Equal(3, me.Level);
            Assert.True(me.OfferPerks);
            Assert.All(me.Offer, card => Assert.Equal("perk", card.Kind));
        });
    }
}
