/*
 * Builds the career screen's left info panel for whatever id is selected. Ids starting "dept:" go
 * to DepartmentInfo, "draft:" indexes the current offer and sends perk cards to PerkInfo, "perk:"
 * goes straight to PerkInfo, and anything else is looked up as a tree node. Each builder stacks
 * labels top-down with a running y offset, mostly through Para, which measures and then places
 * text, and pins a 60-unit action button to the panel's bottom edge. All limits come from _info's
 * current rect height. TestTexts reruns ShowInfo for every node and perk, reads back what it
 * placed to measure overflow, and then restores the player's selection.
 */
using System.Collections.Generic;
using System.Linq;
using BaconGameRules;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex
{
    // The career tree: where a run is spent. The left side describes what you've picked out.
    internal static partial class CareerScreen
    {
        // The left panel for the selected node, draft card, perk or department, with its buy, take or borrow button.
        static void ShowInfo(string id)
        {
            // Each call rebuilds the panel from nothing, so every branch below starts from an
            // empty info area.
            Ui.Clear(_info);
            var me = Client.Me;
            // Without a player record the info area is left empty.
            if (me == null) { return; }
            // Everything below is parented to this "Panel" object, which TestTexts finds again by
            // that name.
            var panel = Ui.Panel(_info, "Panel", Ui.Surface); Ui.Stretch(panel.rectTransform); Ui.Frame(panel.transform, Ui.Line, 1f);
            var t = panel.transform;

            if (id != null && id.StartsWith("dept:"))
            {
                // Substring(5) drops the "dept:" prefix, so "dept:Unemployed" looks up
                // "Unemployed".
                DepartmentInfo(me, t, Tree.GetDepartment(id.Substring(5)));
                return;
            }

            // A level-up card in hand: a perk shows as a perk, anything else as its node.
            int pick = -1;
            // Substring(6) drops "draft:", so "draft:2" gives pick 2, which is used only when the
            // offer holds at least three cards.
            if (id != null && id.StartsWith("draft:") && int.TryParse(id.Substring(6), out pick) && pick < Offer(me).Count)
            {
                var card = Offer(me)[pick];
                if (card.Kind == "perk") { PerkInfo(t, Perks.Get(card.Id), pick); return; }
                // A non-perk card falls through as its node, but pick stays set so the draft
                // buttons further down act on the card.
                id = card.Id;
            }
            else { pick = -1; }
            if (id != null && id.StartsWith("perk:")) { PerkInfo(t, Perks.Get(id.Substring(5)), -1); return; }

            var node = Tree.Get(id);
            var state = node != null ? State(me, node) : null;
            // Covers both an unknown id and a node that State gives nothing for.
            if (state == null)
            {
                Para(t, "Click an upgrade to see what each level does.", 20, Ui.InkSoft, InfoPad, sans: true);
                return;
            }

            float w = 480f, y = InfoPad;
            // Shared branch wins first, then passive, then specialty, then plain upgrade; a
            // passive in branch "Cargo" reads "CARGO PASSIVE".
            string kind = node.Branch == "Shared" ? "UPGRADE FOR EVERYONE" : node.IsPassive ? node.Branch.ToUpperInvariant() + " PASSIVE"
                        : node.IsSpecialty ? node.Branch.ToUpperInvariant() + " SPECIALTY" : node.Branch.ToUpperInvariant() + " UPGRADE";
            if (Tree.SharedFrom(node, me.Department)) { kind += "  ·  SHARED"; }
            Ui.Place<TextMeshProUGUI>(Ui.Label(t, kind, 14, node.IsSpecialty ? Specialty : Ui.Main, TextAlignmentOptions.TopLeft, false, false), InfoPad, y, w, 20f).characterSpacing = 4f;
            y += 28f;
            // Para returns the height it used, so adding it moves y to just below the paragraph,
            // plus a gap.
            y += Para(t, node.Label, 34, Ui.Ink, y) + 6;
            y += Para(t, node.Description, 19, Ui.Ink, y, sans: true) + 16;

            Ui.Place<TextMeshProUGUI>(Ui.Label(t, "LEVEL " + state.Owned + " OF " + state.Max, 16, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), InfoPad, y, 220f, 22f).characterSpacing = 2f;
            Pips(t, 230f, y + 3, state.Owned, state.Max, 15);
            y += 36;

            // bottom is the lowest usable y, and column sits 104 above it. Level rows and the
            // about text stop at column, leaving the strip below for the hint and the button.
            float bottom = _info.rect.height - InfoPad, column = bottom - 104f;
            // Passives without a level list show no level rows at all.
            var lines = node.IsPassive && !node.HasLevels ? new List<string>() : Effects(node, state);
            if (lines.Count > 0)
            {
                Ui.Place<TextMeshProUGUI>(Ui.Label(t, "EACH LEVEL", 14, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), InfoPad, y, w, 20f).characterSpacing = 3f;
                y += 26f;
                float size = 18;
                // Only one step down is made: if the rows still overflow at 15, they are drawn at
                // 15 anyway.
                if (y + LinesHeight(lines, size, w - 22) > column) { size = 15; }  // a smaller size when the levels would run past the column
                for (int i = 0; i < lines.Count; i++)
                {
                    // With Owned 2 of 4, rows 1 and 2 are owned (main colour), row 3 is next
                    // (accent), and row 4 is faint.
                    bool owned = i < state.Owned, next = i == state.Owned;
                    // The mark is a square 10 wide, lowered by a third of the font size
                    // so it lines up with the row's first line.
                    var mark = Ui.Place<Image>(Ui.Panel(t, "Mark", owned ? Ui.Main : next ? Ui.Accent(0.45f) : Ui.Accent(0.12f)), InfoPad, y + size / 3, 10f, 10f);
                    // Turning off raycasts keeps the mark from catching clicks meant for the
                    // panel.
                    mark.raycastTarget = false;
                    // the indent keeps any wrapped line under the level's words, clear of its number
                    var text = Ui.Place<TextMeshProUGUI>(Ui.Label(t, "<b>" + (i + 1) + "</b><indent=2.2em>" + lines[i] + "</indent>", size, owned ? Ui.Ink : next ? Ui.Main : Ui.InkFaint, TextAlignmentOptions.TopLeft, true, true), 52, y, w - 22, 30f);
                    // The row is measured at its real width, so its rect grows to fit however many
                    // lines the effect wraps to.
                    float lineHeight = text.GetPreferredValues(text.text, w - 22, 0).y;
                    // The "Level" name is how TestTexts counts the rows that were drawn.
                    text.rectTransform.sizeDelta = new Vector2(w - 22, lineHeight) ; text.gameObject.name = "Level";
                    y += lineHeight + 6;
                }
            }

            // LGU nodes take their summary from LguAbout; other nodes use their Detail text.
            string about = node.IsLgu ? LguAbout(state) : node.Detail;
            // The section is skipped unless more than 50 units remain above column.
            if (!string.IsNullOrEmpty(about) && column - y > 50)
            {
                y += 8;
                Ui.Place<TextMeshProUGUI>(Ui.Label(t, node.IsLgu ? "ABOUT" : "HOW IT WORKS", 14, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), InfoPad, y, w, 20f).characterSpacing = 3f;
                y += 24f;
                var detail = Ui.Label(t, about, 17, node.IsLgu ? Ui.InkFaint : Ui.InkSoft, TextAlignmentOptions.TopLeft, true, true);
                float height = 0f;
                // Sizes are tried from 17 down to 14, and the first that fits is kept; if none
                // fits, the text stays at 14 and is clipped below.
                foreach (float s in new[] { 17f, 16f, 15f, 14f })
                {
                    detail.fontSize = s;
                    height = detail.GetPreferredValues(about, w, 0).y;
                    if (y + height <= column) { break; }
                }
                detail.overflowMode = TextOverflowModes.Ellipsis;
                // Clamping the height to column - y keeps the text above the footer, and any
                // overflow ends in an ellipsis.
                height = Mathf.Min(height, column - y);
                Ui.Place<TextMeshProUGUI>(detail, InfoPad, y, w, height);
                y += height;
            }
            // The chart starts 10 below the text and may run 26 past column.
            if (lines.Count > 0) { y += Chart(t, lines, state.Owned, y + 10f, column + 26f); }

            // During a draft only a card on offer gets a hint. Otherwise a node with Cost 1 reads
            // "Next level: 1 point" and one with Cost 3 reads "3 points".
            string hint = Client.Latest.Draft ? (pick >= 0 ? "A level-up card: taking it ends this pick." : null)
                        : state.Maxed ? "You own every level." : "Next level: " + state.Cost + " " + (state.Cost == 1 ? "point" : "points");
            // The hint sits at a fixed distance above bottom, whatever y has reached.
            if (hint != null) { Ui.Place<TextMeshProUGUI>(Ui.Label(t, hint, 17, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true), InfoPad, bottom - 96f, w, 24f); }

            // In a draft every branch returns, so the buy button at the end is only drawn outside
            // drafts.
            if (Client.Latest.Draft)
            {
                // Choosing which passive to borrow: the button borrows the selected one.
                if (_borrowing && pick < 0)
                {
                    bool canBorrow = Tree.CanBorrow(me, node);
                    bool borrowNow = canBorrow && Client.Latest.InOrbit;
                    // Borrowable and in orbit gives the live button; not borrowable says already
                    // borrowed when a level is owned, else no borrows left; borrowable outside
                    // orbit asks to wait for orbit.
                    string borrowLabel = borrowNow ? "[ BORROW THIS PASSIVE ]"
                                       : !canBorrow ? (state.Owned > 0 ? "[ ALREADY BORROWED ]" : "[ NO BORROWS LEFT ]") : "[ BORROW IN ORBIT ]";
                    // Copying the id into a local lets the lambda keep this node's id.
                    string borrowedId = node.Id;
                    HoverTile borrowButton = Ui.MenuButton(t, borrowLabel, 20, () => { Asked(borrowedId); Client.Ask("borrow", borrowedId, null, false, -1); }, borrowNow, borrowNow);
                    // The refusal text is only wired when borrowing is possible and the only thing
                    // missing is orbit.
                    if (canBorrow && !borrowNow) { borrowButton.OnRefuse = () => RefuseButton(borrowButton, "BORROW IN ORBIT"); }
                    Ui.Place<Image>(borrowButton.Fill, InfoPad, bottom - 60, w, 60);
                    return;
                }

                // Remaining borrows are the jack_of_all_trades level minus borrows already used,
                // floored at zero. Level 3 with 1 borrowed gives 2, while level 1 with 2 borrowed
                // gives 0 and no button. This applies only to an Unemployed player viewing that
                // node, not from a card.
                int borrowsLeft = pick < 0 && node.Id == "jack_of_all_trades" && me.Department == "Unemployed"
                    ? System.Math.Max(0, me.LevelOf("jack_of_all_trades") - Tree.BorrowedCount(me)) : 0;
                if (borrowsLeft > 0)
                {
                    Ui.Place<Image>(Ui.MenuButton(t, "[ BORROW A PASSIVE · " + borrowsLeft + " LEFT ]", 19,
                        () => { _borrowing = true; _selected = null; Refresh(); }, true, true).Fill, InfoPad, bottom - 60, w, 60);
                    return;
                }
                // A node not reached through a card gets a disabled button saying it comes from
                // level-up cards.
                bool take = pick >= 0 && Client.Latest.InOrbit;
                string label = pick >= 0 ? (Client.Latest.InOrbit ? "[ TAKE THIS CARD ]" : "[ TAKE IT IN ORBIT ]") : "[ COMES FROM LEVEL-UP CARDS ]";
                // pick is not changed after this point, so the lambda takes the card that was
                // shown.
                HoverTile takeButton = Ui.MenuButton(t, label, 20, () => Take(pick), take, take);
                if (pick >= 0 && !take)
                {
                    takeButton.OnRefuse = () => RefuseButton(takeButton, "TAKE IT IN ORBIT");
                }
                Ui.Place<Image>(takeButton.Fill, InfoPad, bottom - 60, w, 60);
                return;
            }

            // Reason returns the text explaining why buying is blocked, or null. With null, Owned
            // 2 and Cost 3 give "[ BUY LEVEL 3 · 3 PT ]".
            string reason = Reason(me, state);
            string buyLabel = reason != null ? "[ " + reason + " ]" : "[ BUY LEVEL " + (state.Owned + 1) + "  ·  " + state.Cost + " PT ]";
            string bought = node.Id;
            // Whether the button is enabled comes from state.CanBuy, while its label comes from
            // reason.
            HoverTile buyTile = Ui.MenuButton(t, buyLabel, 20, () => { Asked(bought); Client.Ask("buy", bought, null, false, -1); }, state.CanBuy, state.CanBuy);
            if (reason != null)
            {
                buyTile.OnRefuse = () => RefuseButton(buyTile, reason);
            }
            Ui.Place<Image>(buyTile.Fill, InfoPad, bottom - 60, w, 60);
        }

        // Each level's effect: the node's own list, or else the upgrade's per-level effects (its description when it has a
        // single level and no list).
        static List<string> Effects(Node node, NodeState state)
        {
            // The node's own list is copied, so the caller's list is separate from node.Levels.
            if (node.HasLevels) { return new List<string>(node.Levels); }
            if (state?.Upgrade == null) { return new List<string>(); }
            var perLevel = Lgu.LevelEffects(state.Upgrade, out _);
            // A single-level upgrade with no listed effects still shows one row, made from its
            // description.
            if (perLevel.Count == 0 && state.Max == 1) { perLevel.Add(node.Description); }
            return perLevel;
        }

        // The height the level lines take when wrapped at the given width.
        static float LinesHeight(List<string> lines, float size, float width)
        {
            // The temporary label is used only for measuring and is destroyed before returning.
            var probe = Ui.Label(_info, "", size, Ui.Ink, TextAlignmentOptions.TopLeft, true, true);
            float total = 0;
            // The "<b>9</b>" prefix stands in for a level number, and the +6 matches the gap
            // ShowInfo leaves after each row.
            foreach (var line in lines) { total += probe.GetPreferredValues("<b>9</b>   " + line, width, 0).y + 6; }
            Object.Destroy(probe.gameObject);
            return total;
        }

        static string LguAbout(NodeState state)
        {
            // LguAbout keeps only the summary out value and discards the per-level list; it gives
            // null when the node has no upgrade.
            if (state?.Upgrade == null) { return null; }
            Lgu.LevelEffects(state.Upgrade, out string summary);
            return summary;
        }

        // A perk: what it does and, for cursed ones, that its downside stays for the rest of the run.
        static void PerkInfo(Transform p, Perk perk, int pick)
        {
            // When there is no perk, the panel stays as ShowInfo left it: framed and empty.
            if (perk == null) { return; }
            float w = 480f; float y = InfoPad;
            var kind = Ui.Label(p, Rarity.Kind(perk), 14, Rarity.Of(perk), TextAlignmentOptions.TopLeft, false, false);
            Ui.Place<TextMeshProUGUI>(kind, InfoPad, y, w, 20f).characterSpacing = 4f;
            y += 28f;
            y += Para(p, perk.Name, 34, Ui.Ink, y) + 12;
            y += Para(p, perk.Description, 22, Ui.InkSoft, y, sans: true) + 16;
            // The rate preview appears only when the perk is a card on offer.
            string bonus = pick >= 0 ? RatePreview(Client.Me, perk.Id) : null;
            if (bonus != null) { y += Para(p, bonus, 18, Ui.Main, y) + 12; }
            // The cursed note is the last text, so y is not advanced after it.
            if (perk.Cursed) { Para(p, "Cursed: a bigger upside, with a cost you keep for the rest of the run.", 17, Ui.Warn, y, sans: true); }
            float top = _info.rect.height - InfoPad;
            // The button is live only for a card on offer while in orbit; a perk already held gets
            // a disabled "YOURS FOR THE RUN".
            bool canTake = pick >= 0 && Client.Latest.InOrbit;
            string label = pick >= 0 ? (Client.Latest.InOrbit ? "[ TAKE THIS CARD ]" : "[ TAKE IT IN ORBIT ]") : "[ YOURS FOR THE RUN ]";
            HoverTile b = Ui.MenuButton(p, label, 20, () => Take(pick), canTake, canTake);
            if (pick >= 0 && !canTake)
            {
                b.OnRefuse = () => RefuseButton(b, "TAKE IT IN ORBIT");
            }
            Ui.Place<Image>(b.Fill, InfoPad, top - 60, w, 60);
        }

        // A department: its description above, a note on joining, transferring or locking in, and the button for it.
        static void DepartmentInfo(PlayerRecord me, Transform p, Department department)
        {
            if (department == null) { return; }
            float w = 480f; bool current = department.Name == me.Department, full = Full(department, me);
            float top = _info.rect.height - InfoPad;
            // Locking in applies only to a draft without random departments. live starts false and
            // is set only in the joinable branch below.
            bool draft = Client.Latest.Draft && !Client.Latest.RandomDepartments, live = false;
            string note, join;
            // Order matters: own department, then locked-in draft, then full, then joinable. An
            // Unemployed player outside a draft viewing a full department sees FULL.
            if (current)
            {
                note = draft ? "This is your department, locked in for the run." : "This is your department.";
                join = "YOUR DEPARTMENT";
            }
            else if (draft && me.Department != "")
            {
                note = "You're locked in to " + me.Department + " for this run.";
                join = "LOCKED IN";
            }
            else if (full)
            {
                note = "Every slot in " + department.Name + " is taken. Unemployed always has room.";
                join = "FULL";
            }
            else
            {
                note = draft ? "Lock in a department and your first cards come. You keep it for the whole run."
                     : me.Department == "" ? "You can transfer any time the ship is in orbit."
                     : "A transfer gives back the points you spent in " + me.Department + ".";
                join = draft ? "LOCK IN " + department.Name.ToUpperInvariant()
                     : me.Department == "" ? "JOIN " + department.Name.ToUpperInvariant()
                     : "TRANSFER TO " + department.Name.ToUpperInvariant();
                // Even a joinable department only takes the click while in orbit.
                live = Client.Latest.InOrbit;
            }
            var noteLabel = Ui.Label(p, note, 16, Ui.InkSoft, TextAlignmentOptions.TopLeft, true, true);
            float noteHeight = noteLabel.GetPreferredValues(note, w, 0).y;
            // The note is laid out upward from the button: its measured height, plus 10,
            // above the 60-unit button.
            Ui.Place<TextMeshProUGUI>(noteLabel, InfoPad, top - 60 - 10f - noteHeight, w, noteHeight);
            // room is the height left for the description column, 14 units above the note.
            float room = top - 60 - 10f - noteHeight - 14;

            // The description column, rebuilt more compactly while it runs past the room above the note.
            RectTransform newColumn()
            {
                var rt = Ui.Empty(p, "Department");
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(InfoWidth, room);
                return rt;
            }
            var column = newColumn();
            // Compact 0 is drawn first. If it is taller than room, it is replaced by compact 1,
            // and if that is also too tall, by compact 2, which is kept without a check. When
            // compact 1 fits, the loop condition fails and that column stays.
            for (int tries = 1; tries <= 2 && DepartmentText(column, department, tries - 1) > room; tries++)
            {
                Object.Destroy(column.gameObject);
                column = newColumn();
                if (tries == 2) { DepartmentText(column, department, 2); }
            }

            HoverTile joinButton = Ui.MenuButton(p, join, 20, () => Join(department.Name), live, live);
            // When the block comes from state (own, full or locked in), the refusal repeats the
            // label; otherwise it says to join in orbit.
            string why = (current | full) || (draft && me.Department != "") ? join : "JOIN IN ORBIT";
            // The refusal text is attached only when the button is disabled.
            if (!live) { joinButton.OnRefuse = () => RefuseButton(joinButton, why); }
            Ui.Place<Image>(joinButton.Fill, InfoPad, top - 60, w, 60);
        }

        // The department's description column; compact 0 is in full, 1 drops the passives' descriptions, 2 lists the passives
        // on one line. Returns the height it took.
        static float DepartmentText(Transform p, Department department, int compact)
        {
            // Positions are relative to p and start at InfoPad, so the y returned is the column's
            // full height.
            float w = 480f, y = InfoPad;
            Ui.Place<TextMeshProUGUI>(Ui.Label(p, "DEPARTMENT", 14, Ui.Main, TextAlignmentOptions.TopLeft, false, false), InfoPad, y, w, 20f).characterSpacing = 4f;
            y += 28f;
            y += Para(p, department.Name, 34, Ui.Ink, y) + 8;
            y += Para(p, department.Description, 20, Ui.InkSoft, y, sans: true) + 18;
            // Only the first specialty in Tree.Nodes order whose branch matches is shown.
            var specialty = System.Linq.Enumerable.FirstOrDefault(Tree.Nodes, node => node.IsSpecialty && node.Branch == department.Name);
            if (specialty != null)
            {
                Ui.Place<TextMeshProUGUI>(Ui.Label(p, "SPECIALTY", 14, Specialty, TextAlignmentOptions.TopLeft, false, false), InfoPad, y, w, 20f).characterSpacing = 3f;
                y += 26f;
                Diamond(p, InfoPad + 6, y + 12, 9, Specialty);
                // The two leading spaces leave room for the diamond drawn to the left of the
                // label.
                y += Para(p, "  " + specialty.Label, 19, Specialty, y) + 2;
                y += Para(p, specialty.Description, 16, Ui.InkSoft, y, sans: true) + 14;
            }
            Ui.Place<TextMeshProUGUI>(Ui.Label(p, "PASSIVES", 14, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), InfoPad, y, w, 20f).characterSpacing = 3f;
            y += 26f;

            // A passive's name, with how far it reaches.
            string passiveLabel(Node passive) => passive.Label + (passive.IsEscalator ? " · escalates"
                                : passive.Branch != Tree.Shared && !Tree.SharedFrom(passive, department.Name) ? " · +1 to other left branches"
                                : passive.Branch == Tree.Shared ? " · shared: anywhere a path leads" : "");
            var passives = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Tree.Nodes, node => DepartmentNode(node, department) && node.IsPassive));
            if (compact >= 2)
            {
                // Compact 2 joins every passive label with " · " into a single paragraph.
                y += Para(p, string.Join("  ·  ", System.Linq.Enumerable.Select(passives, passiveLabel)), 18, Ui.Main, y, sans: true) + 4;
            }
            else
            {
                foreach (var passive in passives)
                {
                    y += Para(p, "★ " + passiveLabel(passive), 19, Ui.Main, y) + 2;
                    if (compact == 0) { y += Para(p, passive.Description, 16, Ui.InkSoft, y, sans: true); }
                    // Compact layouts leave 2 units between passives, the full layout 8.
                    y += compact > 0 ? 2 : 8;
                }
            }
            // Lists, by name only, this branch's plain upgrades: not department nodes, not
            // specialties, no level list, and no LGU levels.
            var upgrades = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(Tree.Nodes,
                node => node.Branch == department.Name && !DepartmentNode(node, department) && !node.IsSpecialty && !node.HasLevels && Lgu.Levels(node.Upgrade) == 0),
                node => node.Label));
            // When no such upgrades exist, the UPGRADES section is left out.
            if (upgrades.Count == 0) { return y; }
            y += 6;
            Ui.Place<TextMeshProUGUI>(Ui.Label(p, "UPGRADES", 14, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, false), InfoPad, y, w, 20f).characterSpacing = 3f;
            y += 26f;
            y += Para(p, string.Join(", ", upgrades), 17, Ui.Ink, y, sans: true);
            return y;
        }

        // Test-only: how each node's and perk's texts fit in the info column and on the draft cards.
        // Builds every node's description the way ShowInfo does, measures it, and returns a report.
        internal static string TestTexts()
        {
            var me = Client.Me;
            // Every measurement uses _info's and _body's sizes, so both must be laid out first.
            if (me == null || _info == null || _body == null) { return "open the career screen first"; }
            var report = new System.Text.StringBuilder();
            // probe wraps text for measuring heights; nameProbe does not wrap and is used for
            // one-line name widths.
            var probe = Ui.Label(_info, "", 18, Ui.Ink, TextAlignmentOptions.TopLeft, true, false);
            var nameProbe = Ui.Label(_info, "", 17, Ui.Ink, TextAlignmentOptions.TopLeft, false, true);
            // budget is the y where the hint starts; text placed above it must end by this point.
            float budget = _info.rect.height - InfoPad - 96f;
            // Tree tiles are four across once 36 units of margin are taken out.
            float tileWidth = (_body.rect.width - 36f) / 4f;
            int offenders = 0;
            foreach (var node in Tree.Nodes)
            {
                var state = State(me, node);
                var effects = state != null ? Effects(node, state) : new List<string>();
                // ShowInfo builds the real layout, which the code below reads back.
                ShowInfo(node.Id);
                // Measure the texts ShowInfo laid out above the footer, and count its level rows.
                int levelRows = 0; float bottom = 0;
                Transform panel = null;
                // Scanning from the last child finds the panel added most recently, even if older
                // panels are still present.
                for (int i = _info.childCount - 1; i >= 0 && panel == null; i--) { if (_info.GetChild(i).name == "Panel") { panel = _info.GetChild(i); } }
                if (panel == null) { continue; }
                foreach (var text in panel.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    if (text == probe || text == nameProbe) { continue; }
                    var rt = text.rectTransform;
                    float top = -rt.anchoredPosition.y;
                    // Texts starting at or past budget - 1 are the footer's hint and buttons, so
                    // they are not measured.
                    if (top >= budget - 1) { continue; }
                    if (text.gameObject.name == "Level") { levelRows++; }
                    bottom = Mathf.Max(bottom, top + text.GetPreferredValues(text.text, rt.sizeDelta.x, 0).y);
                }
                // && binds before ||, so a passive without levels passes the row check. Otherwise
                // every effect must have its own "Level" row, and in every case the lowest text
                // must end within budget.
                bool fits = (state == null || (node.IsPassive && !node.HasLevels || levelRows == effects.Count)) && bottom <= budget;

                // The same text on a draft card, three and four to a row: the space below the headline.
                var cut = new List<string>();
                foreach (int count in new[] { 3, 4 })
                {
                    // With a body 1000 wide, three cards get (1000-44)/3 ≈ 318.7 each and four get
                    // (1000-66)/4 = 233.5.
                    var rect = _body.rect; float width = (rect.width - (count - 1) * 22f) / count;
                    float belowHeader = _body.rect.height - 44f;
                    bool above = !node.IsPassive;
                    // Fixed heights are reserved: 84 for LGU nodes or 106 otherwise, plus the
                    // footer, plus 48 for non-passives. What remains is floored at 40.
                    float fields = (node.IsLgu ? 84f : 106f) + 92f + (above ? 48f : 0);
                    float availableHeight = Mathf.Max(40, belowHeader - 60 - fields);
                    // Describe's third out value is the card's body text, which is measured at
                    // size 13 across the card width minus 52.
                    Describe(new DraftCard { Kind = node.IsPassive ? "passive" : "upgrade", Id = node.Id }, me, out _, out _, out var text, out _, out _);
                    probe.fontSize = 13;
                    float needed = probe.GetPreferredValues(text, width - 52, 0).y;
                    if (needed > availableHeight) { cut.Add("card x" + count + " " + needed.ToString("0") + "/" + availableHeight.ToString("0")); }
                }
                float rail = tileWidth - 18f - (node.IsLgu ? 18f : 40f);
                nameProbe.fontSize = 14;
                // The unwrapped width of the name is compared with the tile's text rail.
                float nameWidth = nameProbe.GetPreferredValues(node.Label).x;
                if (nameWidth > rail) { cut.Add("name " + nameWidth.ToString("0") + "/" + rail.ToString("0")); }
                if (!fits) { cut.Add("info levels " + levelRows + "/" + effects.Count + ", bottom " + bottom.ToString("0") + "/" + budget.ToString("0")); }
                if (cut.Count > 0) { offenders++; }
                // Every node gets a report line, whether or not it fits, with its text lengths and
                // effects.
                report.Append("\n" + node.Id + " [" + node.Branch + "]: " + (cut.Count == 0 ? "fits" : "CUT " + string.Join(", ", cut))
                    + "; desc " + (node.Description?.Length ?? 0) + ", detail " + (node.Detail?.Length ?? 0) + ", levels " + effects.Count
                    + ": " + string.Join(" | ", effects));
                // LGU nodes also append the summary that ShowInfo would show under ABOUT.
                if (node.IsLgu && state?.Upgrade != null)
                {
                    Lgu.LevelEffects(state.Upgrade, out string about);
                    report.Append(" || LGU about: " + about);
                }
            }

            // Every perk's description, in the info column and on a card four to a row.
            int perkOffenders = 0;
            foreach (var perk in Perks.All)
            {
                ShowInfo("perk:" + perk.Id);
                Transform panel = null;
                for (int i = _info.childCount - 1; i >= 0 && panel == null; i--) { if (_info.GetChild(i).name == "Panel") { panel = _info.GetChild(i); } }
                float bottom = 0;
                // A perk's budget ends at the top of its 60-unit button, since perks have no hint
                // line.
                float perkBudget = _info.rect.height - InfoPad - 60f;
                if (panel != null)
                {
                    foreach (var text in panel.GetComponentsInChildren<TextMeshProUGUI>(true))
                    {
                        var rt = text.rectTransform;
                        float top = -rt.anchoredPosition.y;
                        if (top >= perkBudget - 1) { continue; }
                        bottom = Mathf.Max(bottom, top + text.GetPreferredValues(text.text, rt.sizeDelta.x, 0).y);
                    }
                }
                // Four cards leave three gaps of 22, which adds up to the 66 taken out here.
                var rect = _body.rect; float width = (rect.width - 66f) / 4f;
                float belowHeader = _body.rect.height - 44f;
                // 198 units are reserved for a perk card's other fields; unlike node cards, the
                // result is not floored.
                float availableHeight = belowHeader - 60 - 198f;
                probe.fontSize = 13;
                float needed = probe.GetPreferredValues(perk.Description, width - 52, 0).y;
                var overflow = new List<string>();
                if (bottom > perkBudget) { overflow.Add("info bottom " + bottom.ToString("0") + "/" + perkBudget.ToString("0")); }
                if (needed > availableHeight) { overflow.Add("card x4 " + needed.ToString("0") + "/" + availableHeight.ToString("0")); }
                if (overflow.Count > 0)
                {
                    perkOffenders++;
                    // Only perks that overflow are reported, unlike nodes, which are all listed.
                    report.Append("\nperk " + perk.Id + ": CUT " + string.Join(", ", overflow) + "; desc " + perk.Description.Length);
                }
            }

            Object.Destroy(probe.gameObject); Object.Destroy(nameProbe.gameObject);
            // Puts back the panel for the player's own selection, which the loops above replaced.
            ShowInfo(_selected); // back to what the player had selected
            // The counts come first, and the per-item lines follow, each beginning on a new line.
            return Tree.Nodes.Count + " nodes, " + offenders + " with text that doesn't fit; "
                + Perks.All.Count + " perks, " + perkOffenders + " that don't" + report;
        }

        // Measures a paragraph's height at the info column and places it (so each section follows the last).
        static float Para(Transform parent, string text, float size, Color color, float y, bool sans = false)
        {
            // 480 matches the w that every builder above uses for its text.
            const float width = 480f;
            var label = Ui.Label(parent, text, size, color, TextAlignmentOptions.TopLeft, true, sans);
            // The preferred height at the fixed width becomes both the rect's height and the value
            // returned.
            float height = label.GetPreferredValues(text, width, 0).y;
            Ui.Place<TextMeshProUGUI>(label, InfoPad, y, width, height);
            return height;
        }
    }
}
