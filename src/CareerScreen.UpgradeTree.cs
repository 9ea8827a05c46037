/*
 * Draws the upgrades tab of the career screen and decides which view it shows: the department
 * picker, a perk draft, the borrow list, the list of what the player owns, or the two-section
 * tree. That choice comes from the server state in Client.Latest and from local flags such as
 * _picking, _borrowing, _perkAside and _testPromotion. State turns each node into a NodeState
 * (owned level, max, cost, block reason, CanBuy), and every tile builder reads it; a null state
 * drops the node from every grid. Tiles go into grids of fixed columns with rows TileHeight + TileGap
 * tall, placed either on _body or inside a Scroller. Holding a tile passes "buy" or "borrow" to
 * Client.Ask, and otherwise a refusal reason is registered; every builder ends by restoring
 * _selected or falling back to the first tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using TMPro;

namespace BrariDex;

internal static partial class CareerScreen
{
    /// Where a level stands: what it says, how much of it you own, and what it costs.
    private static NodeState State(PlayerRecord me, Node node)
    {
        // Max starts at the node's own MaxLevels, and an LGU node replaces it below.
        var levels = me.LevelOf(node.Id);
        var state = new NodeState { Owned = levels, Max = node.MaxLevels };

        // A non-LGU cost is worked out even when the node is maxed, with no upgrade passed in.
        if (!node.IsLgu)
            state.Cost = Tree.CostOf(node, levels, null);

        if (node.IsLgu)
        {
            // Because callers skip a null state, an unresolved LGU effect makes the node vanish
            // from every grid.
            state.Upgrade = Lgu.Find(node.Upgrade);
            if (state.Upgrade is null) return null;         // the tree names an effect the mod doesn't have
            // For LGU nodes the upgrade sets the cap, and the cost is only priced below it, so a
            // maxed LGU node keeps Cost at its default.
            state.Max = Lgu.MaxLevels(state.Upgrade);
            if (levels < state.Max)
                state.Cost = Tree.CostOf(node, levels, state.Upgrade);
        }

        // This compares against the cap that may have been replaced above.
        state.Maxed = levels >= state.Max;

        // Block reasons are checked in order and the first match wins. For example, an Operator's
        // overseer shows BUILT IN even when its requirement is also unmet.
        if (node.Id == "overseer" && me.Department == "Operator")
            state.Blocked = "BUILT IN";                   // the same upgrade, bought once for everyone
        else if (node.Requires != null && me.LevelOf(node.Requires) <= 0)
            state.Blocked = "NEEDS " + (Tree.Get(node.Requires)?.Label.ToUpperInvariant() ?? node.Requires);
        else if (!state.Maxed && Tree.Borrowed(node) && !Tree.Offers(node, me.Department) && !Tree.CanBorrow(me, node))
            state.Blocked = "NO BORROWS LEFT";

        // All four conditions must hold. Orbit is read from Client.Latest at build time, so the
        // answer can change only when the screen is rebuilt.
        state.CanBuy = !state.Maxed && state.Blocked == null && me.Points >= state.Cost && Client.Latest.InOrbit;
        return state;
    }

    // ---- rendering ----

    /// The upgrades tab: the draft, the department picker or the tree, whichever is due.
    private static void BuildTree(PlayerRecord me)
    {
        // Cards is cleared on every build, before any of the branches below return.
        Cards.Clear();

        // A draft game has no buying in the tree. It shows the picker if there is no department
        // and departments aren't random, then any pending offer, then the borrow list or the owned
        // list.
        if (Client.Latest.Draft && !_testPromotion)
        {
            if (me.Department == "" && !Client.Latest.RandomDepartments)
            {
                BuildDepartments(me);
                return;
            }

            if (Offer(me).Count > 0)
            {
                BuildDraft(me, me.OfferPerks);
                return;
            }

            // The borrow allowance is the jack_of_all_trades level for Unemployed and 0 for
            // everyone else. For example, level 2 with one borrowed shows the borrow list, while
            // level 2 with two borrowed falls through to the owned list.
            var borrowAllowance = me.Department == "Unemployed" ? me.LevelOf("jack_of_all_trades") : 0;
            if (_borrowing && borrowAllowance > Tree.BorrowedCount(me)) { BuildBorrow(me, borrowAllowance); return; }

            // Clearing the flag here means a spent allowance sends later builds back to the owned
            // list.
            _borrowing = false;
            BuildOwned(me);
            return;
        }

        // Outside a draft, the picker appears for a player with no department or after TRANSFER
        // sets _picking.
        if (me.Department == "" || _picking)
        {
            BuildDepartments(me);
            return;
        }

        // Pending picks, or the test flag, bring up the perk draft when the offer isn't empty,
        // unless it was set aside or borrowing is under way.
        if ((_testPromotion || me.PerkPicks > 0) && Offer(me).Count > 0 && !_perkAside && !_borrowing)
        {
            BuildDraft(me, true);
            return;
        }

        var borrows = me.Department == "Unemployed" ? me.LevelOf("jack_of_all_trades") : 0;
        if (_borrowing && borrows > Tree.BorrowedCount(me)) { BuildBorrow(me, borrows); return; }
        _borrowing = false;

        var width = _body.rect.width;
        // Only nodes of the player's department that survive State are counted. More than 12
        // switches the shared grid to 5 columns, so 13 gives 5 and 12 keeps 4.
        var own = Tree.Nodes.Count(node => InSection(me, node, me.Department) && State(me, node) != null);
        var y = Section(me, "> FOR EVERYONE", "Shared", 0f, width, null, null, own > 12 ? 5 : 4);

        ResetButton(me, width);

        // transfer is always assigned here, but Section drops it when departments are random.
        Action transfer = null, borrow = null;

        transfer = () => { _picking = true; _selected = "dept:" + me.Department; Refresh(); };

        // The borrow button is offered only while some allowance is still unused.
        if (borrows > Tree.BorrowedCount(me))
            borrow = () => { _borrowing = true; _selected = null; Refresh(); };

        // The department section starts 22 below where the shared one ended.
        y = Section(me, "> " + me.Department.ToUpperInvariant(), me.Department, y + 22f, width, transfer, borrow);

        _hint = "Click an upgrade to see it. Hold it down to buy the next level.";

        // The previous selection is kept if its tile still exists; otherwise the first key is
        // used, which is null when there are no tiles.
        if (_selected == null || !Tiles.ContainsKey(_selected))
            _selected = Tiles.Keys.FirstOrDefault();

        Select(_selected);
    }

    /// The way out of a bad build: every point spent comes back.
    private static void ResetButton(PlayerRecord me, float width)
    {
        // With no level showing Spent above 0, no button is drawn.
        if (!me.Nodes.Any(level => level.Spent > 0)) return;     // nothing to take back

        // This is a two-click reset. The first click arms a 4-second window, and a second click
        // inside it disarms and passes "reset" to Client.Ask. The label is read at build time, so
        // Refresh is what shows the change.
        var armed = Time.unscaledTime < _resetArmedUntil;        // the second click
        var inOrbit = Client.Latest.InOrbit;
        var button = Ui.MenuButton(_body, armed ? "CLICK AGAIN TO RESET" : "RESET POINTS", 15f,
            () =>
            {
                // The time is checked again at click time rather than reusing armed, because the
                // window may have lapsed since the build.
                if (Time.unscaledTime < _resetArmedUntil)
                {
                    _resetArmedUntil = 0;
                    Client.Ask("reset");
                }
                else
                    _resetArmedUntil = Time.unscaledTime + 4f;
                Refresh();
            }, armed && inOrbit, inOrbit);

        // Out of orbit, a refused press shows RESET IN ORBIT on the button.
        if (!inOrbit)
            button.OnRefuse = () => RefuseButton(button, "RESET IN ORBIT");
        Ui.Place(button.Fill, width - 230f, -6f, 230f, 34f);
    }

    private static bool InSection(PlayerRecord me, Node node, string branch)
    {
        // A node belongs to a branch the tree offers it to. The Unemployed section also shows
        // borrowable nodes the player already owns, which is how borrowed passives appear there.
        return Tree.Offers(node, branch) || (branch == "Unemployed" && Tree.Borrowed(node) && me.LevelOf(node.Id) > 0);
    }

    /// One chapter of the tree: its heading, its buttons, and a grid of tiles. Returns where
    /// the next one can start.
    private static float Section(PlayerRecord me, string heading, string branch, float y, float width, Action transfer, Action borrow, int columns = 4)
    {
        // The heading leaves 360 units at the right for the section's buttons.
        Ui.Place(Ui.Label(_body, heading, 17f, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0f, y, width - 360f, 26f)
            .characterSpacing = 4f;
        if (Client.Latest.RandomDepartments) transfer = null;
        if (transfer != null)
            Ui.Place(Ui.MenuButton(_body, "TRANSFER", 15f, transfer, false, true).Fill, width - 160f, y - 6f, 160f, 34f);

        // BORROW sits left of TRANSFER at width-360 when TRANSFER is shown, and at width-190 when
        // it isn't.
        if (borrow != null)
            Ui.Place(Ui.MenuButton(_body, "BORROW A PASSIVE", 15f, borrow, true, true).Fill,
                     width - (transfer != null ? 360f : 190f), y - 6f, 190f, 34f);

        y += 36f;

        // Each slot is the width minus the 12-unit gaps, split over the columns. For example,
        // width 1000 with 4 columns gives (1000-36)/4 = 241.
        var slot = (width - (columns - 1) * TileGap) / columns;
        var held = 0;

        // held counts only placed tiles, so skipped nodes leave no holes; a tile's column is
        // held%columns and its row is held/columns.
        foreach (var node in Tree.Nodes.Where(node => InSection(me, node, branch)))
        {
            var state = State(me, node);
            if (state == null) continue;                      // the mod doesn't have this upgrade

            NodeTile(node, state, held % columns * (slot + TileGap), y + held / columns * (TileHeight + TileGap),
                slot, shared: Tree.SharedFrom(node, branch));
            held++;
        }

        // This is ceiling division, so 5 tiles in 4 columns make 2 rows. With no tiles the return
        // is 12 above the grid's top.
        var rows = (held + columns - 1) / columns;
        return y + rows * (TileHeight + TileGap) - TileGap;    // the line the next section starts under
    }

    /// One upgrade: what it is, what it costs, how far you've gone. Held down, it buys.
    private static void NodeTile(Node node, NodeState state, float x, float y, float width, bool shared = false, Transform parent = null)
    {
        var tile = NewTile(node.Id, x, y, width, TileHeight, parent);
        var part = Part(node.Id);

        // A tile is borrowable only in a draft, while borrowing is on, with a player record, and
        // when CanBorrow agrees.
        var borrowing = Client.Latest.Draft && _borrowing && Client.Me != null && Tree.CanBorrow(Client.Me, node);
        // At most one branch applies. In a draft a tile that can't be borrowed gets neither a hold
        // action nor a refusal, and buying is only wired outside a draft when CanBuy holds.
        if (borrowing && Client.Latest.InOrbit) tile.OnHold = () => Client.Ask("borrow", node.Id);
        else if (borrowing) Refusal(node.Id, "BORROW IN ORBIT");
        else if (state.CanBuy && !Client.Latest.Draft) tile.OnHold = () => Client.Ask("buy", node.Id);
        else if (!Client.Latest.Draft && Client.Me != null) Refusal(node.Id, Reason(Client.Me, state));

        var face = tile.Fill.transform;

        // left rule: bright once a level is owned, muted before
        Ui.Place(Ui.Panel(face, "Strip", state.Owned > 0 ? Ui.Main : Ui.Accent(0.1f)), 0f, 14f, 4f, 52f);

        // shift is where the name starts: 18 with no icon and 40 when a star or diamond sits
        // before it.
        var shift = 18f;
        if (node.IsPassive)
        {
            part.Icon = Ui.Place(Ui.Label(face, "★", 20f, Ui.Main, TextAlignmentOptions.TopLeft), 17f, 12f,
                22f, 26f).rectTransform;
            shift = 40f;
        }
        else if (node.IsSpecialty)
        {
            part.Icon = Diamond(face, 26f, 26f, 11f, Specialty);
            shift = 40f;
        }

        // the name on top, a pip per level below it
        var label = Ui.Place(Ui.Label(face, node.Label, 19f, state.Owned > 0 ? Ui.Ink : Ui.InkSoft,
                                      TextAlignmentOptions.TopLeft, false, true), shift, 13f,
                             width - 18f - shift, 26f);
        // The name shrinks between 19 and 14 to fit, and whatever still overflows ends in an
        // ellipsis.
        label.enableAutoSizing = true;
        label.fontSizeMin = 14f;
        label.fontSizeMax = 19f;
        label.overflowMode = TextOverflowModes.Ellipsis;
        part.Name = label;

        part.Pips = Pips(face, 18f, 50f, state.Owned, state.Max, 11f);
        // The part keeps the counts and the Gold flag alongside the pips it holds.
        part.Owned = state.Owned;
        part.Max = state.Max;
        part.Gold = node.IsSpecialty;

        // the chip at the bottom right: the level in a draft, MAX, BUILT IN, or the price
        const float PlateHeight = 24f;
        const float PlateWidth = 62f;

        if (shared)                                 // a tile from another branch wears that branch's name after its pips
        {
            // The branch name starts after the pips, which step 16 apart (11 wide plus a 5 gap)
            // from x 18. For example, 3 levels start it at 18+48+6 = 72, and the width never drops
            // below 20.
            var after = 18f + state.Max * 16f + 6f;
            var branchLabel = Ui.Place(Ui.Label(face, node.Branch.ToUpperInvariant(), 11f, Ui.InkFaint,
                                          TextAlignmentOptions.TopLeft),
                                 after, 47f, Mathf.Max(20f, width - 82f - after), 18f);
            branchLabel.characterSpacing = 2f;
            // shrink the text to fit, and trim what still doesn't
            branchLabel.enableAutoSizing = true;
            branchLabel.fontSizeMin = 8f;
            branchLabel.fontSizeMax = 11f;
            branchLabel.overflowMode = TextOverflowModes.Ellipsis;
            branchLabel.raycastTarget = false;      // part of the tile, so it hovers with it
        }

        // middle bucket: what the level is, unless that says nothing (Operator's own overseer)
        var built_in = state.Blocked == "BUILT IN";
        var quiet    = state.Maxed || built_in;

        // This is the same test as the hold wiring above.
        var borrow = Client.Latest.Draft && _borrowing && Client.Me != null && Tree.CanBorrow(Client.Me, node); // a borrow costs no points
        // The chip text goes by priority: FREE for a borrow, LV n in any draft (so a maxed node
        // there still shows LV), then MAX, BUILT IN, and finally the price.
        var title = borrow ? "FREE" : Client.Latest.Draft ? $"LV {state.Owned}"
                  : state.Maxed    ? "MAX"
                  : built_in       ? "BUILT IN"
                  : $"{state.Cost} PT";

        // bright when you can take it, fainter when you have gone as far as it goes
        var plate = Ui.Place(Ui.Panel(face, "Cost", borrow ? Ui.Accent(0.24f) : quiet ? Ui.Accent(0.1f) : state.CanBuy ? Ui.Accent(0.2f) : new Color(1f, 0.5f, 0.2f, 0.14f)),
            width - 76f, 44f, PlateWidth, PlateHeight);
        part.Chip = plate;
        // BUILT IN drops to size 11 to fit the 62-wide chip.
        Ui.Stretch(Ui.Label(plate.transform, title, built_in ? 11f : 15f,
            borrow ? Ui.Main : quiet ? Ui.InkSoft : state.CanBuy ? Ui.Main : Ui.Warn, TextAlignmentOptions.Center).rectTransform);
    }

    // ---- what you own ----

    /// What you own, filling the body: the upgrades bought (LGU ones included) and the
    /// perks taken. Buying happens in the tree; this only reports back.
    private static void BuildOwned(PlayerRecord me)
    {
        var width = _body.rect.width;
        var borrows = me.Department == "Unemployed" ? me.LevelOf("jack_of_all_trades") : 0;
        // free is clamped at 0, so borrowing beyond the allowance never shows a negative count.
        var free = Math.Max(0, borrows - Tree.BorrowedCount(me));
        // The heading narrows by 290 when the borrow button shares its row.
        Ui.Place(Ui.Label(_body, "> WHAT YOU HAVE", 17f, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0f, 0f,
                 free > 0 ? width - 290f : width, 26f).characterSpacing = 4f;
        if (free > 0)
            Ui.Place(Ui.MenuButton(_body, $"BORROW A PASSIVE ({free} LEFT)", 15f,
                     () => { _borrowing = true; _selected = null; Refresh(); }, true, true).Fill,
                     width - 280f, -6f, 280f, 34f);

        // collect first: the height depends on how many there are
        var owned = Tree.Nodes.Where(node => me.LevelOf(node.Id) > 0
                   && (node.Branch == "Shared" || Tree.Offers(node, me.Department) || Tree.Borrowed(node)))
            .Select(node => (node, state: State(me, node))).Where(pair => pair.state != null).ToList();
        // Perk ids that Perks.Get doesn't resolve are left out.
        var perks = me.Perks.Select(Perks.Get).Where(perk => perk != null).ToList();

        // Upgrades and perks share one 4-column grid; for example, 5 upgrades and 2 perks make 7
        // tiles, which need 2 rows.
        var rows = (owned.Count + perks.Count + 3) / 4;

        // Each tile width takes three 12-unit gaps plus 4 spare out of the body and splits the
        // rest by 4.
        var tileWidth = (width - 36f - 4f) / 4f;
        var height = Mathf.Max(120f, _body.rect.height - 36f);
        // The extra 56 leaves room for the message under the last row.
        var content = rows * (TileHeight + TileGap) + 56f;
        var list = Scroller(_body, 0f, 36f, width, height, content, out _);

        // at carries on from the upgrades into the perks, so perks continue the same grid.
        var at = 0;
        foreach (var (node, state) in owned)
        {
            NodeTile(node, state, at % 4 * (tileWidth + TileGap), at / 4 * (TileHeight + TileGap), tileWidth,
                     shared: Tree.SharedFrom(node, me.Department), parent: list);
            at++;
        }

        foreach (var perk in perks) { PerkTile(perk, at % 4 * (tileWidth + TileGap), at / 4 * (TileHeight + TileGap), tileWidth, parent: list); at++; }

        var bottom = rows * (TileHeight + TileGap);
        // at is 0 only when neither upgrades nor perks were placed.
        var message = at == 0 ? "Nothing yet. Each level-up deals three cards to take one from." : "Each level-up deals three new cards.";
        Ui.Place(Ui.Label(list, message, 17f, Ui.InkFaint, TextAlignmentOptions.TopLeft, true),
                 0, bottom + 4f, width - 8f, 50f);

        if (at > 0)
            _hint = "Click a tile to see what it does.";

        if (_selected == null || !Tiles.ContainsKey(_selected))
            _selected = Tiles.Keys.FirstOrDefault();

        Select(_selected);
    }

    /// A perk in the grid, colored and labeled by how rare it is.
    private static void PerkTile(Perk perk, float x, float y, float width, Transform parent = null)
    {
        // The "perk:" prefix keeps perk ids apart from node ids in Tiles and in the parts.
        var tile = NewTile("perk:" + perk.Id, x, y, width, TileHeight, parent);
        var face = tile.Fill.transform;
        // The rarity color is used for both the strip and the rarity label.
        var shade = Rarity.Of(perk);

        Ui.Place(Ui.Panel(face, "Strip", shade), 0f, 14f, 4f, 52f);
        const float shift = 18f;   // a perk carries no icon
        var label = Ui.Place(Ui.Label(face, perk.Name, 19f, Ui.Ink, TextAlignmentOptions.TopLeft),
                             shift, 13f, width - 2 * shift, 26f);
        label.enableAutoSizing = true;
        label.fontSizeMin = 14f;
        label.fontSizeMax = 19f;
        Part("perk:" + perk.Id).Name = label;
        // the rarity, under the name
        Ui.Place(Ui.Label(face, Rarity.Kind(perk), 13f, shade, TextAlignmentOptions.TopLeft), shift,
            48f, width - 2 * shift, 20f).characterSpacing = 3f;
    }

    // ---- shared drawing ----

    /// A small 45° diamond, the gold-specialty mark on an upgrade tile.
    private static RectTransform Diamond(Transform parent, float x, float y, float size, Color color)
    {
        var diamond = Ui.Panel(parent, "Diamond", color).rectTransform;
        // With a top-left anchor and a centered pivot, x and -y place the center measured down
        // from the top-left corner; the 45° turn makes the square a diamond.
        var top = new Vector2(0f, 1f);
        diamond.anchorMax = top; diamond.anchorMin = top; diamond.pivot = new Vector2(0.5f, 0.5f);
        diamond.anchoredPosition = new Vector2(x, -y);
        diamond.sizeDelta = new Vector2(size, size);
        diamond.localRotation = Quaternion.Euler(0f, 0f, 45f);
        return diamond;
    }

    // ---- passive selection (another department's, once you've bought Jack of All Trades) ----

    /// The same tiles as the tree, filtered to the passives that can be borrowed.
    private static void BuildBorrow(PlayerRecord me, int borrows)
    {
        var width = _body.rect.width;
        var height = _body.rect.height;
        Ui.Place(Ui.Label(_body, $"> BORROW A PASSIVE  ·  {Tree.BorrowedCount(me)} OF {borrows} USED  ·  SCROLL FOR MORE",
                          17f, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0f, 0f,
                 width - 180f, 26f).characterSpacing = 3.5f;
        Ui.Place(Ui.MenuButton(_body, "CANCEL", 15f, () => { _borrowing = false; _selected = null; Refresh(); }, false, true).Fill,
                 width - 160f, -6f, 160f, 34f);

        // All borrowable nodes are listed, owned or not, and State decides which show NO BORROWS
        // LEFT.
        var all    = Tree.Nodes.Where(Tree.Borrowed).Select(node => (node, state: State(me, node))).Where(pair => pair.state != null).ToList();
        // This is ceiling division by 4, so 9 passives make 3 rows.
        var wrapped = (all.Count + 4 - 1) / 4;                 // how many rows, counting the one a count left part-way
        // The list is at least 120 tall, or the body minus the 36-unit heading strip.
        var listHeight = Mathf.Max(120f, height - 36f);
        var tileWidth = (width - 36f - 4f) / 4f;
        var content = wrapped * (TileHeight + TileGap) + 8f;
        var list = Scroller(_body, 0f, 36f, width, listHeight, content, out _);

        for (var at = 0; at < all.Count; at++)
        {
            var (node, state) = all[at];
            NodeTile(node, state, at % 4 * (tileWidth + TileGap), at / 4 * (TileHeight + TileGap), tileWidth, parent: list);
        }

        _hint = "Click a passive to see it. Scroll for more. Hold it down (or click BORROW) to take it.";

        if (_selected == null || !Tiles.ContainsKey(_selected))
            _selected = Tiles.Keys.FirstOrDefault();

        Select(_selected);
    }

    // ---- upgrade levels ----

    /// One dot per level: filled in for what you own.
    private static List<Image> Pips(Transform parent, float x, float y, int owned, int max, float size)
    {
        // One pip is drawn per level, filled while its index is below owned. For example, owned 2
        // of 3 fills the first two, at x, x+16 and x+32 for size 11.
        var dots = new List<Image>(max);

        for (var at = 0; at < max; at++)
            dots.Add(Ui.Place(Ui.Panel(parent, "Pip", at < owned ? Ui.Main : Ui.Accent(0.14f)),
                              x + at * (size + 5f), y, size, size));

        return dots;
    }

    // ---- chrome ----

    private static string Reason(PlayerRecord me, NodeState state)
    {
        // Reasons are checked in a fixed order, and null comes back when nothing blocks.
        if (state.Maxed) return "ALL LEVELS OWNED";
        if (state.Blocked != null) return state.Blocked;
        if (!Client.Latest.InOrbit) return "BUY IN ORBIT";
        // A cost of exactly 1 uses the singular word.
        if (me.Points < state.Cost) return state.Cost == 1 ? "NEEDS 1 POINT" : $"NEEDS {state.Cost} POINTS";
        return null;
    }

    /// CMD hook: open the department picker exactly as a new player sees it.
    internal static string TestDepartments()
    {
        // The return strings are the command's reply.
        if (!_open) OpenUpgrades();
        var me = Client.Me;
        if (me == null) return "no record";

        // This clears the pending debrief, forces the tree tab and the picker flag, and selects
        // the current department's tile before a full rebuild.
        _debriefPending = false;
        _tab         = Tab.Tree;
        _picking     = true;
        _selected    = "dept:" + me.Department;
        _tabChanged  = true;
        Rebuild();
        return "the department picker is open";
    }
}
