/*
 * Exercises the host's rules for the skill tree and the draft by asking as Ada through Client.Ask
 * and reading the reason in the host's reply, where null means the ask was taken. Mode wipes every
 * player record to a known start for the chosen mode, and Restore puts the save's settings, mode
 * and upgrades back at the end of each test. Several tests turn off Lobby.Round.inShipPhase to
 * reach the orbit-only refusals.
 */
using System.Linq;
using BrariDex.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BrariDex.Tests;

// The tree, departments, reset and borrowing, the draft and perk picks, and firing, asked as the
// career screen asks: Client.Ask from Ada, the host's own player.
public class TreeTests
{
    /// <summary>
    /// A player's host record, found through the id the host gives that player.
    /// </summary>
    internal static PlayerRecord File(int i) => Host.Find(Host.IdOf(Game.Players[i]));
    /// <summary>
    /// Department settings are kept per save file and indexed by this number.
    /// </summary>
    private static int Save => GameNetworkManager.Instance.saveFileNum;

    // The host's answer to the last ask: null when it was taken.
    private static string Ask(string kind, string node = null, string department = null, int target = -1)
    {
        // Cleared first, so a reply to an earlier ask cannot be read as this one's.
        Client.LastReply = null;
        Client.Ask(kind, node, department, target: target);
        return Client.LastReply?.Reason;
    }

    // Pick your own with points (mode 0) or cards (2), everyone without a department and hand.
    private static void Mode(int mode)
    {
        Game.InOrbit();
        Host.Run.Mode = mode;
        // Upgrades bought in earlier tests are given back before the records are wiped.
        Game.GiveBackUpgrades();
        foreach (var record in Host.Players)
        {
            record.Department = "";
            record.Nodes.Clear();
            record.Offer.Clear();
            record.Waiting = record.PerkPicks = 0;
            // Ten points, the figure the reset test expects to get back.
            record.Points = 10;
        }
    }

    private static void Restore()
    {
        // Department setting back to 0 and one slot per department for this save; the FULL refusal
        // depends on that single slot.
        Settings.Departments[Save].Value = 0;
        Host.Run.Mode = Settings.ChosenMode;
        Settings.DepartmentSlots[Save].Value = 1;
        Game.GiveBackUpgrades();
        foreach (var record in Host.Players) record.Nodes.Clear();
        Game.InOrbit();
    }

    [Fact]
    public void DepartmentBuyAndResetGiveBackThePoints()
    {
        Mode(0);
        var ada = File(0);
        Assert.Null(Ask("dept", department: "Hauler"));
        Assert.Null(Ask("buy", "haul_bonus"));
        Assert.Null(Ask("buy", "Deeper Pockets"));
        Assert.Equal("Hauler", ada.Department);
        Assert.Equal(1, ada.LevelOf("haul_bonus"));
        Assert.Equal(1, Lgu.OwnLevel(Lgu.Find("Deeper Pockets")));
        // Any spent point shows as fewer than the 10 that Mode gave.
        Assert.True(ada.Points < 10);
        Assert.Equal("Hauler", Client.Me.Department);   // the snapshot reached the client

        // Reset hands back every point and takes back the bought upgrade level.
        Assert.Null(Ask("reset"));
        Assert.Equal(10, ada.Points);
        Assert.Empty(ada.Nodes);
        Assert.Equal(0, Lgu.OwnLevel(Lgu.Find("Deeper Pockets")));
        Restore();
    }

    [Fact]
    public void TreeAsksAreRefusedWithTheirReason()
    {
        Mode(0);
        var ada = File(0);
        // The order below matters: each ask leaves state that the next one depends on.
        Assert.Equal("UNKNOWN UPGRADE", Ask("buy", "no_such_node"));
        Assert.Equal("PICK A DEPARTMENT", Ask("buy", "haul_bonus"));
        Assert.Equal("NOTHING TO RESET", Ask("reset"));
        Assert.Equal("UNKNOWN DEPARTMENT", Ask("dept", department: "Janitor"));
        // With one slot per department, Bo holding Hauler leaves none for Ada.
        File(1).Department = "Hauler";
        Assert.Equal("FULL", Ask("dept", department: "Hauler"));
        Assert.Null(Ask("dept", department: "Operator"));
        Assert.Equal("ALREADY YOURS", Ask("dept", department: "Operator"));
        // overseer comes with Operator, so buying it is refused.
        Assert.Equal("BUILT IN", Ask("buy", "overseer"));
        Assert.Equal("NOT YOUR DEPARTMENT", Ask("buy", "haul_bonus"));
        ada.Points = 0;
        // With no points the refusal names the cost, so only its start is fixed.
        Assert.StartsWith("NEEDS ", Ask("buy", "radar_ping"));

        Lobby.Round.inShipPhase = false;
        // Out of the ship phase, buys, resets and transfers are each refused for orbit.
        Assert.Equal("BUY IN ORBIT", Ask("buy", "radar_ping"));
        Assert.Equal("RESET IN ORBIT", Ask("reset"));
        Assert.Equal("TRANSFER IN ORBIT", Ask("dept", department: "Medic"));

        // inShipPhase is still false here, so the draft refusal is checked before the orbit one.
        Host.Run.Mode = 2;
        Assert.Equal("RANDOM DRAFT", Ask("buy", "radar_ping"));
        Restore();
    }

    [Fact]
    public void UnemployedBorrowOnlyWithJackOfAllTrades()
    {
        Mode(0);
        var ada = File(0);
        ada.Department = "Unemployed";
        Assert.Equal("NEEDS JACK OF ALL TRADES", Ask("borrow", "haul_bonus"));
        ada.Nodes.Add(new NodeLevel { Node = "jack_of_all_trades", Levels = 1 });
        Assert.Null(Ask("borrow", "haul_bonus"));
        // A second borrow of the same passive reports MAX LEVEL and a different one NO BORROWS
        // LEFT, so this jack level allows a single borrow.
        Assert.Equal("MAX LEVEL", Ask("borrow", "haul_bonus"));
        Assert.Equal("NO BORROWS LEFT", Ask("borrow", "radar_ping"));
        // Leaving Unemployed gives the borrowed passive's points back.
        int points = ada.Points;
        // Transferring out of Unemployed drops the borrowed level and returns its points.
        Assert.Null(Ask("dept", department: "Medic"));
        Assert.Equal(0, ada.LevelOf("haul_bonus"));
        Assert.True(ada.Points > points);
        Restore();
    }

    // A passive shared through Also is its other departments' own: bought, dealt and given back.
    [Fact]
    public void SharedPassivesBelongToEveryDepartmentOfferedThem()
    {
        Mode(0);
        var ada = File(0);
        ada.Department = "Hauler";
        Assert.Null(Ask("buy", "stun_hits"));
        int points = ada.Points;
        // Moving from Hauler to Medic takes stun_hits away and refunds it.
        Assert.Null(Ask("dept", department: "Medic"));
        Assert.Equal(0, ada.LevelOf("stun_hits"));
        Assert.True(ada.Points > points);

        // A Scout with everything else owned is dealt the two passives shared with Scout.
        Mode(2);
        ada.Department = "Scout";
        // Every other node at level 99 leaves only loot_sense and lockpick dealable, and owning
        // every perk keeps perk cards out of the hand.
        ada.Nodes.AddRange(Tree.Nodes.Where(node => node.Id != "loot_sense" && node.Id != "lockpick")
            .Select(node => new NodeLevel { Node = node.Id, Levels = 99 }));
        ada.Perks.AddRange(Perks.All.Select(perk => perk.Id));
        ada.Waiting = 1;
        // SyncPlayers deals the hand for the one waiting pick.
        Host.SyncPlayers();
        Assert.Equal(new[] { "lockpick", "loot_sense" }, ada.Offer.Select(card => card.Id).OrderBy(id => id));
        ada.Perks.Clear();
        Restore();
    }

    [Fact]
    public void DraftHandsArePickedAndRerolled()
    {
        Mode(2);
        var ada = File(0);
        ada.Department = "Hauler";
        ada.Waiting = 2;
        ada.Rerolls = 1;
        Host.SyncPlayers();
        // SyncPlayers dealt a full hand for the two waiting picks.
        Assert.Equal(Host.HandSize(ada), ada.Offer.Count);

        // A pick naming a card that is not in the hand is refused as HAND CHANGED.
        Assert.Equal("HAND CHANGED", Ask("draft", "not_this_card", target: 0));
        var shown = ada.Offer.Select(card => card.Id).ToList();
        Assert.Null(Ask("reroll"));
        Assert.Equal(0, ada.Rerolls);
        // The rerolled hand shares no card with the one shown before it.
        Assert.DoesNotContain(ada.Offer, card => shown.Contains(card.Id));
        Assert.Equal("NO REROLLS LEFT", Ask("reroll"));

        var card = ada.Offer[0];
        Assert.Null(Ask("draft", card.Id, target: 0));
        Assert.Equal(1, ada.Waiting);
        // The card is either a perk, now owned, or a node, now at level 1.
        Assert.True(card.Kind == "perk" ? ada.Perks.Contains(card.Id) : ada.LevelOf(card.Id) == 1);
        Assert.Equal(Host.HandSize(ada), ada.Offer.Count);   // the next hand is dealt at once
        Lobby.Round.inShipPhase = false;
        Assert.Equal("PICK IN ORBIT", Ask("draft", ada.Offer[0].Id, target: 0));
        Restore();
    }

    [Fact]
    public void DraftHandsKeepTheirCaps()
    {
        Mode(2);
        var ada = File(0);
        ada.Department = "Security";
        // Forty waiting picks keep a new hand coming after each of the five picks.
        ada.Waiting = 40;
        Host.SyncPlayers();
        for (int hand = 0; hand < 5; hand++)
        {
            // A card whose id the tree doesn't know counts as not LGU through the ?? false.
            Assert.True(ada.Offer.Count(card => card.Kind != "perk" && (Tree.Get(card.Id)?.IsLgu ?? false)) <= 2);
            Assert.True(ada.Offer.Count(card => card.Kind == "perk") <= 2);
            Assert.True(ada.Offer.Count(card => card.Kind == "perk" && Perks.Get(card.Id).Cursed) <= 1);
            Assert.Null(Ask("draft", ada.Offer[0].Id, target: 0));
        }
        ada.Perks.Clear();
        Restore();
    }

    [Fact]
    public void PickYourOwnDealsPerksAtEveryThirdLevel()
    {
        Mode(0);
        var ada = File(0);
        ada.Perks.Clear();
        ada.Level = 2;
        // One XP short of Levels.Need(2); the day's end carries Ada to level 3, as asserted below.
        ada.Xp = Levels.Need(2) - 1;
        // Rerolls belong to draft runs, and mode 0 is not one.
        Assert.Equal("NOT A DRAFT", Ask("reroll"));
        Lobby.Land();
        Lobby.EndDay();
        Assert.Equal(3, ada.Level);
        // Reaching level 3 brings one perk pick, and the hand holds only perks.
        Assert.Equal(1, ada.PerkPicks);
        Assert.All(ada.Offer, card => Assert.Equal("perk", card.Kind));
        Assert.Null(Ask("draft", ada.Offer[0].Id, target: 0));
        Assert.Equal(0, ada.PerkPicks);
        Assert.Single(ada.Perks);
        ada.Perks.Clear();
        Restore();
    }

    [Fact]
    public void FiringStartsEveryFileOverAndSendsTheNotices()
    {
        Mode(1);
        Settings.Departments[Save].Value = 1;      // random departments with cards, chosen for the next run
        var ada = File(0);
        // A level-12 file with a node and a perk, all of which firing must wipe.
        ada.Level = 12;
        ada.Nodes.Add(new NodeLevel { Node = "haul_bonus", Levels = 1 });
        ada.Perks.Add("hoarder");
        int sent = CustomMessagingManager.Sent.Count;
        // ResetShip does the firing; two frames let its notices go out.
        Lobby.Round.ResetShip();
        Frames.Run(2);
        Assert.All(Host.Players, record => Assert.Equal(1, record.Level));
        Assert.Equal(3 + 2, ada.Points);               // level 12: two veteran points
        Assert.Empty(ada.Perks);
        Assert.NotEqual("", ada.Department);           // random departments dealt again
        Assert.Equal(ada.Points, ada.Waiting);         // each start point a card to pick
        Assert.NotEmpty(ada.Offer);
        Assert.NotNull(Records.Notice);
        Assert.Equal(12, Records.Notice.Level);
        // The report message must reach both other clients, 1 and 2.
        Assert.Contains(CustomMessagingManager.Sent.Skip(sent), message => message.Name == Net.ReportMessage
            && message.Targets.Contains(1ul) && message.Targets.Contains(2ul));
        Restore();
    }
}
