using System;
using System.Collections.Generic;
using System.Linq;
using BaconGameRules;
using DradeBex;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BrariDex
{
    internal static partial class CareerScreen
    {
        static void Stepper(float x, float top, float width, string label, string desc, string shown,
            string editable, Action down, Action up, Action<string> typed)
        {
            // Settings rows go into _settingsInto when it is set, and otherwise into the body.
            Transform parent = _settingsInto != null ? _settingsInto : _body;
            float valueX = x + width - SettingValueWidth;
            // Leaves a 14 gap between the text and the value column.
            float nameWidth = width - SettingValueWidth - 14;

            // The heading sits alone at the top of the row, with its description small under it.
            Ui.Label(parent, label, 17f, Ui.Ink, TextAlignmentOptions.TopLeft, false, true)
                .Place(x, top + 4, nameWidth, Gap);
            if (!string.IsNullOrEmpty(desc))
            {
                Ui.Label(parent, desc, 13f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true)
                    .Place(x, top + 30, nameWidth, 20).overflowMode = TextOverflowModes.Ellipsis;
            }

            Ui.MenuButton(parent, "<", 18f, () => Check(down), false).Fill.Place(valueX, top + 12, 34, 34);
            Ui.MenuButton(parent, ">", 18f, () => Check(up), false)
                .Fill.Place(valueX + SettingValueWidth - 34, top + 12, 34, 34);

            float fieldX = valueX + 34 + 4;
            // Leaves room for two 34-wide buttons with a 4 gap inside each (2 × 38 = 76). If
            // SettingValueWidth were 200, the field would be 124 wide and end 4 short of the right
            // button.
            float fieldWide = SettingValueWidth - 76;
            // With no typed handler the value is read-only, so it is drawn as a plain label.
            if (typed == null)
            {
                Image value = Ui.Panel(parent, "Value", Ui.Window).Place(fieldX, top + 12, fieldWide, 34);
                Ui.Frame(value.rectTransform, Ui.Line, 1f);
                Ui.Stretch(Ui.Label(value.transform, shown, 17f, Ui.Main, TextAlignmentOptions.Center).rectTransform);
            }
            else
            {
                TMP_InputField field = NumberField(parent, shown, editable);
                ((RectTransform)field.transform).Place(fieldX, top + 12, fieldWide, 34);
                // typed gets the raw text, which can be empty if the box was cleared. Refresh
                // afterwards redraws the row from whatever typed stored.
                field.onEndEdit.AddListener(value =>
                {
                    typed(value);
                    Sfx.Play(Cue.Press);
                    Refresh();
                });
            }
            Divider(x, top + SettingRow - 4, width);
        }

        /// <summary>A boxed number field: a black box with a thin edge, like everything else.</summary>
        static TMP_InputField NumberField(Transform parent, string shown, string editable)
        {
            GameObject root = new GameObject("Number", typeof(RectTransform));
            root.layer = parent.gameObject.layer;
            root.transform.SetParent(parent, false);
            // The object stays inactive while the input field is built, so its enable step runs
            // once, after viewport, text component, caret and text are all set.
            root.SetActive(false);
            Image box = root.AddComponent<Image>();
            box.color = Ui.Window;
            Ui.Frame((RectTransform)root.transform, Ui.Line, 1f);

            GameObject area = new GameObject("Text Area", typeof(RectTransform));
            area.transform.SetParent(root.transform, false);
            // Clips text that scrolls past the box's edges.
            area.AddComponent<RectMask2D>();
            Ui.Stretch((RectTransform)area.transform);

            TextMeshProUGUI text = Ui.Label(area.transform, "", 17f, Ui.Main, TextAlignmentOptions.Center);
            Ui.Stretch(text.rectTransform);

            TMP_InputField field = root.AddComponent<TMP_InputField>();
            field.textViewport = (RectTransform)area.transform;
            field.textComponent = text;
            field.fontAsset = text.font;
            field.pointSize = 17f;
            field.richText = false;
            // Single-line, whole numbers only.
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.contentType = TMP_InputField.ContentType.IntegerNumber;
            // Four characters, such as 9999, or -999 since an integer field allows a leading
            // minus.
            field.characterLimit = 4;
            // InputField paints a thin I without a custom caret color - almost
            // invisible against the black box.
            field.customCaretColor = true;
            field.caretColor = Ui.Main;
            field.targetGraphic = box;
            field.text = editable;

            root.SetActive(true);
            return field;
        }

        static void KeyRowOf(float x, float top, float width, string label, InputAction action)
        {
            Transform parent = _settingsInto != null ? _settingsInto : _body;
            float valueX = x + width - SettingValueWidth;
            Ui.Label(parent, label, 17f, Ui.Ink, TextAlignmentOptions.TopLeft, false, true)
                .Place(x, top + 8, width - SettingValueWidth - 10, LogLine);

            // Two equal boxes across the value column, one for each key you can have.
            float slot = 97;
            for (int which = 0; which < 2; which++)
            {
                // A for-loop variable is shared by every lambda made in the loop, so each button
                // captures its own copy of the slot.
                int i = which;
                bool listening = KeyRebind.Waiting == action && KeyRebind.WaitingSlot == i;
                string keyName = KeyRebind.KeyName(action, i);
                string shown = listening ? "PRESS A KEY" : keyName != "" ? keyName : "+ ADD";

                // The smaller size lets the longer prompt fit the 97-wide box.
                Ui.MenuButton(parent, shown, listening ? 12f : 17f, () =>
                {
                    // Only one rebind at a time. Clicks on any key box are ignored while one is
                    // waiting.
                    if (KeyRebind.Waiting != null) return;
                    Sfx.Play(Cue.Press);
                    KeyRebind.Start(action, i, Refresh);
                    Refresh();
                }, listening).Fill.rectTransform.Place(valueX + i * (slot + 6), top + 4, slot, 34);
            }
            Divider(x, top + KeyRow - 4, width);
        }

        static NodeState State(PlayerRecord me, Node node)
        {
            NodeState state = new NodeState { Owned = me.LevelOf(node.Id), Max = node.MaxLevels };
            // For an LGU, cost is only asked for below max. A maxed LGU keeps Cost at its default.
            if (!node.IsLgu) state.Cost = Tree.CostOf(node, state.Owned);
            if (node.IsLgu)
            {
                state.Upgrade = Lgu.Find(node.Upgrade);
                // Null when the LGU upgrade cannot be found. Every caller skips the node, and the
                // info panel falls back to its placeholder.
                if (state.Upgrade == null) return null;
                state.Max = Lgu.MaxLevels(state.Upgrade);
                if (state.Owned < state.Max) state.Cost = Tree.CostOf(node, state.Owned, state.Upgrade);
            }
            // Uses >= so that owning more levels than the current maximum still counts as maxed.
            state.Maxed = state.Owned >= state.Max;

            // Three reasons you cannot buy one, asked one at a time.
            if (node.Id == "overseer" && me.Department == "Operator")
            {
                // Already an Operator without going for it: there is nothing for the
                // pick to do, and that is what it is called rather than "level 1 of 1".
                state.Blocked = "BUILT IN";
            }
            else if (node.Requires != null && me.LevelOf(node.Requires) <= 0)
            {
                // Falls back to the raw id when the required node is not in the tree.
                string need = Tree.Get(node.Requires)?.Label.ToUpperInvariant() ?? node.Requires;
                state.Blocked = "NEEDS " + need;
            }
            else if (!state.Maxed && Tree.Borrowed(node) && node.Branch != me.Department
                && !Tree.CanBorrow(me, node))
            {
                state.Blocked = "NO BORROWS LEFT";
            }
            // Buying also needs orbit, on top of points and no block.
            state.CanBuy = !state.Maxed && state.Blocked == null && me.Points >= state.Cost
                && Client.Latest.InOrbit;
            return state;
        }

        static void BuildTree(PlayerRecord me)
        {
            Cards.Clear();
            // In draft mode the tree is never shown: there are only card picks, and then the owned
            // list once the offer is empty. _testPromotion steps around this.
            if (Client.Latest.Draft && !_testPromotion)
            {
                // Card offers come first. Once none are left, the player sees what they own.
                if (Offer(me).Count > 0) { BuildDraft(me, perk: false); return; }
                BuildOwned(me);
                return;
            }

            // No department yet: choosing one is the whole purpose of the screen, so it
            // comes before anything else.
            if (me.Department == "" || _picking) { BuildDepartments(me); return; }

            bool inDraft = _testPromotion || me.PerkPicks > 0;
            // _perkAside and _borrowing let the tree show even with perk picks waiting.
            if (inDraft && Offer(me).Count > 0 && !_perkAside && !_borrowing) { BuildDraft(me, perk: true); return; }

            // Borrows are available whenever you want one, up to Jack of All Trades's count.
            int borrows = me.Department == "Unemployed" ? me.LevelOf("jack_of_all_trades") : 0;
            // The borrow screen only shows while slots remain. Otherwise the flag is cleared so it
            // does not come back once a slot frees up.
            if (_borrowing && borrows > Tree.BorrowedCount(me)) { BuildBorrow(me, borrows); return; }
            _borrowing = false;

            float width = _body.rect.width;
            float y = Section(me, "> FOR EVERYONE", "Shared", 0, width, null, null);
            ResetButton(me, width);
            Action action = null;
            // Stepping away from your department is always open.
            Action pick = () => { _picking = true; _selected = "dept:" + me.Department; Refresh(); };
            // The borrow button is offered only while the count allows another.
            if (borrows > Tree.BorrowedCount(me)) action = () => { _borrowing = true; _selected = null; Refresh(); };
            Section(me, "> " + me.Department.ToUpperInvariant(), me.Department, y + 22, width, pick, action);

            _hint = "Click an upgrade to see it. Hold it down to buy the next level.";
            // A stale or missing selection falls back to the first tile, or to the default when
            // there are none.
            if (_selected == null || !Tiles.ContainsKey(_selected)) _selected = Tiles.Keys.FirstOrDefault();
            Select(_selected);
        }

        /// <summary>Clears what has been spent, back to an Unemployed.</summary>
        static void ResetButton(PlayerRecord me, float width)
        {
            // Nothing spent, nothing to reset.
            if (!me.Nodes.Any(level => level.Spent > 0)) return;

            // The first click arms it, the second fires.
            bool armed = Time.unscaledTime < _resetArmedUntil;
            bool inOrbit = Client.Latest.InOrbit;
            HoverTile button = Ui.MenuButton(_body, armed ? "CLICK AGAIN TO RESET" : "RESET POINTS", 15f, () =>
            {
                // This reads the clock again rather than trusting the captured armed flag. A click
                // more than 4 seconds after arming just re-arms for another 4 instead of
                // resetting.
                if (Time.unscaledTime < _resetArmedUntil) { _resetArmedUntil = 0; Client.Ask("reset"); }
                else _resetArmedUntil = Time.unscaledTime + 4f;
                Refresh();
            }, armed && inOrbit, inOrbit);
            // Resetting needs orbit; say why it is dead rather than that nothing is.
            if (!inOrbit) button.OnRefuse = () => RefuseButton(button, "RESET IN ORBIT");
            button.Fill.rectTransform.Place(width - 230, -6, 230, 34);
        }

        /// <summary>
        /// One tree's tiles, down the screen from <paramref name="y"/>, and the y it ends
        /// on.
        /// </summary>
        static float Section(PlayerRecord me, string heading, string branch, float y, float width, Action transfer, Action borrow)
        {
            // Spaced out, in gray: a heading between rows has to read as furniture, not as a row.
            Ui.Label(_body, heading, 17f, Ui.InkSoft, TextAlignmentOptions.TopLeft)
                .Place(0, y, width - 360, LogLine).characterSpacing = 4;

            // Both buttons are right-aligned. With TRANSFER present, the borrow button ends at
            // width - 170, which is 10 short of it. Without it, the borrow button sits flush
            // right.
            if (transfer != null) Ui.MenuButton(_body, "TRANSFER", 15f, transfer, false)
                .Fill.rectTransform.Place(width - 160, y - 6, 160, 34);
            if (borrow != null) Ui.MenuButton(_body, "BORROW A PASSIVE", 15f, borrow, true)
                .Fill.rectTransform.Place(width - (transfer != null ? 360 : 190), y - 6, 190, 34);
            y += 36;

            const int columns = 4;
            // Four columns with three gaps. With a width of 1000 and a TileGap of 20, each tile
            // would be (1000 - 60) / 4 = 235.
            float tile = (width - (columns - 1) * TileGap) / columns;

            // Only what this branch places; on the Unemployed tree, the borrowed slots you own too.
            int shown = 0;
            foreach (Node node in Tree.Nodes)
            {
                // A borrowed node appears under the Unemployed heading only once you own a level
                // of it.
                if (node.Branch != branch && !(branch == "Unemployed" && Tree.Borrowed(node) && me.LevelOf(node.Id) > 0))
                    continue;
                NodeState state = State(me, node);
                if (state == null) continue;
                // Row-major placement. The sixth tile (shown = 5) lands in column 1 of row 1.
                NodeTile(node, state, (shown % columns) * (tile + TileGap), y + (shown / columns) * FooterHeight, tile);
                shown++;
            }
            // Rounds up, so 5 tiles make 2 rows. With no tiles there are 0 rows, and the section
            // ends TileGap above y.
            int rows = (shown + columns - 1) / columns;
            return y + rows * FooterHeight - TileGap;
        }

        static void NodeTile(Node node, NodeState state, float x, float y, float width)
        {
            // Holding a node down buys it, and says so when it cannot.
            HoverTile hover = NewTile(node.Id, x, y, width, TileHeight);
            TilePart box = Part(node.Id);
            // CanBuy is false whenever Reason finds a cause, so the refusal text given here is
            // never null.
            if (state.CanBuy && !Client.Latest.Draft) hover.OnHold = () => Client.Ask("buy", node.Id);
            else if (!Client.Latest.Draft && Client.Me != null) Refusal(node.Id, Reason(Client.Me, state));
            Transform parent = hover.Fill.transform;
            // A node you own wears a white strip; one you do not, a dim one.
            Ui.Panel(parent, "Strip", state.Owned > 0 ? Ui.Main : Ui.Accent(0.10f)).Place(0, 14, 4, 52);

            // A specialty gets a gold diamond, and a passive a tiny star, to the left
            // of the name. The name steps right to make way.
            const float markSize = LogLine;
            // Left at 18 with no mark. Moved to 40 when a star or diamond takes the space.
            float nameLeft = 18, nameTop = 13;
            if (node.IsPassive)
            {
                box.Icon = Ui.Label(parent, "★", 20f, Ui.Main, TextAlignmentOptions.TopLeft)
                    .Place(17, 12, 22, markSize).rectTransform;
                nameLeft = 40;
            }
            else if (node.IsSpecialty)
            {
                box.Icon = Diamond(parent, markSize, markSize, 11, Specialty);
                nameLeft = 40;
            }

            TextMeshProUGUI name = Ui.Label(parent, node.Label, 19f, state.Owned > 0 ? Ui.Ink : Ui.InkSoft,
                TextAlignmentOptions.TopLeft, false, true);
            name.Place(nameLeft, nameTop, width - 18 - nameLeft, markSize);
            // The name shrinks from 19 down to 17 before it is cut with an ellipsis.
            name.enableAutoSizing = true; name.fontSizeMin = 17; name.fontSizeMax = 19;
            name.overflowMode = TextOverflowModes.Ellipsis;
            box.Name = name;

            box.Pips = Pips(parent, 18, CharsPerSecond, state.Owned, state.Max);
            box.Owned = state.Owned;
            box.Max = state.Max;
            box.Gold = node.IsSpecialty;

            // The stamp on the end of a node: what it costs, or why it needs nothing.
            bool builtIn = state.Blocked == "BUILT IN";
            bool done = state.Maxed || builtIn;
            // Maxed is checked before BUILT IN, so a built-in node that reports as maxed shows
            // MAX.
            string stamp = Client.Latest.Draft ? $"LV {state.Owned}"
                : state.Maxed ? "MAX"
                : builtIn ? "BUILT IN"
                : $"{state.Cost} PT";
            // Dim when nothing is needed, brighter when it can be bought, and an orange tint when
            // it is out of reach.
            Image chip = Ui.Panel(parent, "Cost", done ? Ui.Accent(0.10f)
                : state.CanBuy ? Ui.Accent(0.2f)
                : new Color(1f, 0.5f, 0.2f, 0.14f)).Place(width - 76, 44, 62, 24);
            box.Chip = chip;
            // The smaller size lets BUILT IN fit the 62-wide chip.
            Ui.Stretch(Ui.Label(chip.transform, stamp, builtIn ? 11f : 15f,
                done ? Ui.InkSoft : state.CanBuy ? Ui.Main : Ui.Warn, TextAlignmentOptions.Center).rectTransform);
        }

        static void BuildOwned(PlayerRecord me)
        {
            float width = _body.rect.width;
            Ui.Label(_body, "> WHAT YOU HAVE", 17f, Ui.InkSoft, TextAlignmentOptions.TopLeft)
                              .Place(0, 0, width, LogLine).characterSpacing = 4;

            const int columns = 4;
            float tile = (width - (columns - 1) * TileGap) / columns;
            const float top = 36;
            int shown = 0;

            // Everything you own shows up - any level at all ticks it off. Borrows too.
            foreach (Node node in Tree.Nodes)
            {
                if (me.LevelOf(node.Id) <= 0) continue;
                // Owned nodes from another department are left out unless they are borrowable.
                if (node.Branch != "Shared" && node.Branch != me.Department && !Tree.Borrowed(node)) continue;
                NodeState state = State(me, node);
                if (state == null) continue;
                NodeTile(node, state, (shown % columns) * (tile + TileGap), top + (shown / columns) * FooterHeight, tile);
                shown++;
            }
            // Perks follow the nodes in the same grid. Unknown perk ids take no slot.
            foreach (string id in me.Perks)
            {
                Perk perk = Perks.Get(id);
                if (perk == null) continue;
                PerkTile(perk, (shown % columns) * (tile + TileGap), top + (shown / columns) * FooterHeight, tile);
                shown++;
            }
            // Same round-up as in Section. With nothing shown, this is just top.
            float rowsBottom = top + (shown + columns - 1) / columns * FooterHeight;

            // Below the rows rather than above.
            string note = shown == 0 ? "Nothing yet. Each level-up deals three cards to take one from."
                : "Each level-up deals three new cards.";
            Ui.Label(_body, note, 17f, Ui.InkFaint, TextAlignmentOptions.TopLeft, true)
                .Place(0, rowsBottom + 4, width, 50);

            // The hint only changes when there is a tile to click.
            if (shown > 0) _hint = "Click a tile to see what it does.";

            if (_selected == null || !Tiles.ContainsKey(_selected)) _selected = Tiles.Keys.FirstOrDefault();
            Select(_selected);
        }

        static void PerkTile(Perk perk, float x, float y, float width)
        {
            Transform box = NewTile("perk:" + perk.Id, x, y, width, TileHeight).Fill.transform;
            // A cursed perk wears the warning colour.
            Color tone = perk.Cursed ? Ui.Warn : Ui.Main;
            Ui.Panel(box, "Strip", tone).Place(0, 14, 4, 52);
            TextMeshProUGUI name = Ui.Label(box, perk.Name, 19f, Ui.Ink, TextAlignmentOptions.TopLeft);
            name.Place(18, 13, width - 36, LogLine);
            name.enableAutoSizing = true; name.fontSizeMin = 14; name.fontSizeMax = 19;
            Part("perk:" + perk.Id).Name = name;

            Ui.Label(box, perk.Cursed ? "CURSED PERK" : "PERK", 13f, tone,
                TextAlignmentOptions.TopLeft).Place(18, 48, width - 36, 20).characterSpacing = 3;
        }

        /// <summary>
        /// A diamond: a small square turned 45 degrees. Sat at <paramref name="x"/> left
        /// and <paramref name="y"/> down the parent.
        /// </summary>
        static RectTransform Diamond(Transform parent, float x, float y, float size, Color color)
        {
            RectTransform r = Ui.Panel(parent, "Diamond", color).rectTransform;
            // Anchored top-left with a centred pivot, so the square turns about its own centre. y
            // is negated because anchored positions grow upward.
            r.anchorMin = r.anchorMax = new Vector2(0, 1);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(size, size);
            r.localRotation = Quaternion.Euler(0, 0, 45);
            return r;
        }
        static void BuildBorrow(PlayerRecord me, int borrows)
        {
            float width = _body.rect.width;
            Ui.Label(_body, $"> BORROW A PASSIVE  ·  {Tree.BorrowedCount(me)} OF {borrows} USED", 17f, Ui.InkSoft,
                TextAlignmentOptions.TopLeft).Place(0, 0, width - SettingValueWidth, LogLine)
                .characterSpacing = 4;
            Ui.MenuButton(_body, "CANCEL", 15f, () => { _borrowing = false; _selected = null; Refresh(); }, false)
                .Fill.rectTransform.Place(width - 160, -6, 160, 34);

            const int columns = 4;
            float tile = (width - (columns - 1) * TileGap) / columns;
            int shown = 0;
            // Every borrowable node is listed, owned or not. State decides whether each one can be
            // taken.
            foreach (Node node in Tree.Nodes.Where(Tree.Borrowed))
            {
                NodeState state = State(me, node);
                if (state == null) continue;
                NodeTile(node, state, (shown % columns) * (tile + TileGap), 36 + (shown / columns) * FooterHeight, tile);
                shown++;
            }

            _hint = "Click a passive to see it. Hold it down to borrow it.";
            if (_selected == null || !Tiles.ContainsKey(_selected)) _selected = Tiles.Keys.FirstOrDefault();
            Select(_selected);
        }

        /// <summary>
        /// The pips' Images, in order for <see cref="Set"/> to light. One per level.
        /// </summary>
        static List<Image> Pips(Transform parent, float x, float y, int owned, int max, float size = 11)
        {
            // Capacity is max. A max of 0 gives an empty list.
            var pips = new List<Image>(max);
            for (int i = 0; i < max; i++)
                pips.Add(Ui.Panel(parent, "Pip", i < owned ? Ui.Main : Ui.Accent(0.14f))
                    .Place(x + i * (size + 5), y, size, size));
            return pips;
        }
        /// <summary>
        /// Returns the first cause in this order: maxed, blocked, out of orbit, short of points.
        /// Returns null when nothing stands in the way.
        /// </summary>
        static string Reason(PlayerRecord me, NodeState state)
        {
            if (state.Maxed) return "ALL LEVELS OWNED";
            if (state.Blocked != null) return state.Blocked;
            if (!Client.Latest.InOrbit) return "BUY IN ORBIT";
            // Singular wording for a cost of exactly 1.
            if (me.Points < state.Cost) return state.Cost == 1 ? "NEEDS 1 POINT" : $"NEEDS {state.Cost} POINTS";
            return null;
        }

        /// <summary>
        /// Shows the department picker without a level-up, for a dev command. Returns
        /// the verdict for the reply.
        /// </summary>
        internal static string TestDepartments()
        {
            if (!_open) OpenUpgrades();
            PlayerRecord me = Client.Me;
            if (me == null) return "no record";
            // Clears anything that would put the debrief ahead of the picker.
            _debriefPending = false;
            _tab = Tab.Tree;
            _picking = true;
            // The picker opens on your own department's tile.
            _selected = "dept:" + me.Department;
            // Marks the tab as changed before rebuilding.
            _tabChanged = true;
            Rebuild();
            return "the department picker is open";
        }

        static void ShowInfo(string id)
        {
            Ui.Clear(_info);
            PlayerRecord me = Client.Me;
            if (me == null) return;

            Image bg = Ui.Panel(_info, "Panel", Ui.Surface);
            Ui.Stretch(bg.rectTransform);
            Ui.Frame(bg.transform, Ui.Line, 1f);
            Transform t = bg.transform;

            // A department's intro (dept:X) is dispatched before a node id is looked up at all.
            if (id != null && id.StartsWith("dept:")) { DepartmentInfo(me, t, Tree.GetDepartment(id.Substring(5))); return; }

            // A level-up card tile rescopes to the card behind it, so the plate a
            // hovered one brings up describes that card and offers the take.
            int drawn = -1;
            // int.TryParse writes 0 to drawn when it fails, so the else branch has to put it back
            // to -1. It also covers a number past the end of the offer. Without it, a bad id would
            // pass for the first card.
            if (id != null && id.StartsWith("draft:") && int.TryParse(id.Substring(6), out drawn)
                && drawn < Offer(me).Count)
            {
                DraftCard card = Offer(me)[drawn];

                // A perk card gets the perk plate along with its card index, so the plate can
                // offer the take.
                if (card.Kind == "perk") { PerkInfo(t, Perks.Get(card.Id), drawn); return; }
                // Any other card falls through to its node's plate, with drawn still set.
                id = card.Id;
            }
            else drawn = -1;

            // An owned perk tile gets the perk's own plate.
            if (id != null && id.StartsWith("perk:")) { PerkInfo(t, Perks.Get(id.Substring(5)), -1); return; }

            Node node = Tree.Get(id);
            NodeState state = node != null ? State(me, node) : null;
            // This covers both a null or unknown id and an LGU whose upgrade is missing.
            if (state == null)
            {
                Para(t, "Click an upgrade to see what each level does.", 20f, Ui.InkSoft, y: InfoPad);
                return;
            }

            const float w = 480;
            float y = InfoPad;

            string kind = node.Branch == "Shared" ? "UPGRADE FOR EVERYONE"
                : node.IsPassive ? node.Branch.ToUpperInvariant() + " PASSIVE"
                : node.IsSpecialty ? node.Branch.ToUpperInvariant() + " SPECIALTY"
                : node.Branch.ToUpperInvariant() + " UPGRADE";
            Ui.Label(t, kind, 14f, node.IsSpecialty ? Specialty : Ui.Main, TextAlignmentOptions.TopLeft)
                .Place(InfoPad, y, w, 20).characterSpacing = 4;
            y += ReadyPipSize;

            y += Para(t, node.Label, 34f, Ui.Ink, y, false) + 10;
            // The panel's own explanation: what the node is for, in a sentence, rather
            // than whatever the title happens to say.
            y += Para(t, node.Detail ?? node.Description, 20f, Ui.InkSoft, y) + 20;

            Ui.Label(t, $"LEVEL {state.Owned} OF {state.Max}", 16f, Ui.InkSoft, TextAlignmentOptions.TopLeft)
                .Place(InfoPad, y, 220, 22)
                .characterSpacing = 2;
            Pips(t, 230, y + 3, state.Owned, state.Max, 15);
            y += 40;

            // One line per level, bought or not, so it is clear what the next one does.
            // A passive is a single fact, not a list of levels - unless it has them.
            List<string> levels = (node.IsPassive && !node.HasLevels) ? null : Effects(node, state);
            // The LGU sentence is only wanted when the level list is also being drawn.
            string chainEffect = levels != null && node.IsLgu ? LguAbout(state) : null;
            if (levels != null && levels.Count > 0)
            {
                Ui.Label(t, "EACH LEVEL", 14f, Ui.InkSoft, TextAlignmentOptions.TopLeft)
                    .Place(InfoPad, y, w, 20).characterSpacing = 3;
                y += ReadyPipSize;
                // Levels stop being listed once y comes within 220 of the panel's bottom, which
                // keeps the chart and footer clear. Any levels past that point are not shown.
                for (int i = 0; i < levels.Count && y < _info.rect.height - 220; i++)
                {
                    bool owned = i < state.Owned;
                    bool next = i == state.Owned;

                    // One mark per level, so the list reads as progress at a glance and
                    // its colour is the same language as the strip down the tile: white for
                    // owned, the dim accent for the rest, and a stronger one on the next,
                    // since that is the level that is there to be bought.
                    Image mark = Ui.Panel(t, "Mark", owned ? Ui.Main : next ? Ui.Accent(0.45f) : Ui.Accent(0.12f)).Place(InfoPad, y + 6, 10, 10);
                    mark.raycastTarget = false;
                    TextMeshProUGUI level = Ui.Label(t, $"<b>{i + 1}</b>   {levels[i]}", 18f,
                        owned ? Ui.Ink : next ? Ui.Main : Ui.InkFaint,
                        TextAlignmentOptions.TopLeft, true, true);
                    level.Place(52, y, w - 22, InfoPad);
                    // Measured at the label's width, then the rect is resized so the next level
                    // starts beneath the wrapped text.
                    float height = level.GetPreferredValues(level.text, w - 22, 0).y;
                    level.rectTransform.sizeDelta = new Vector2(w - 22, height);
                    level.gameObject.name = "Level";
                    y += height + 8;
                }
                y += Chart(t, levels, state.Owned, y + 6, _info.rect.height - InfoPad - 104);
            }
            else if (!string.IsNullOrEmpty(chainEffect))
            {
                y += Para(t, chainEffect, 17f, Ui.InkSoft, y) + 10;
            }

            float foot = _info.rect.height - InfoPad;
            // In draft mode the footer talks about cards. Otherwise it gives the next level's
            // price, singular for 1.
            string footline = Client.Latest.Draft
                ? drawn >= 0
                    ? "A level-up card: taking it ends this pick."
                    : "Upgrades come from level-up cards in a random draft."
                : state.Maxed
                ? "You own every level."
                : $"Next level: {state.Cost} {(state.Cost == 1 ? "point" : "points")}";
            Ui.Label(t, footline, 17f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true).Place(InfoPad, foot - 96, w, Gap);

            if (Client.Latest.Draft)
            {
                // Only a real card can be taken, and only in orbit.
                bool on = drawn >= 0 && Client.Latest.InOrbit;
                string text = drawn >= 0 ? (Client.Latest.InOrbit ? "[ TAKE THIS CARD ]" : "[ TAKE IT IN ORBIT ]")
                    : "[ COMES FROM LEVEL-UP CARDS ]";
                int pick = drawn;
                HoverTile take = Ui.MenuButton(t, text, 20f, () => Take(pick), on, on);
                // Out of orbit, say why the card cannot be taken.
                if (drawn >= 0 && !on) take.OnRefuse = () => RefuseButton(take, "TAKE IT IN ORBIT");
                take.Fill.rectTransform.Place(InfoPad, foot - 60, w, 60);
                // Draft mode ends here, so no buy button is drawn.
                return;
            }
            string reason = Reason(me, state);
            string action = reason != null ? $"[ {reason} ]"
                : $"[ BUY LEVEL {state.Owned + 1}  ·  {state.Cost} PT ]";
            string bought = node.Id;
            HoverTile buy = Ui.MenuButton(t, action, 20f, () => { Asked(bought); Client.Ask("buy", bought); }, state.CanBuy, state.CanBuy);
            // Say why it cannot be bought: a maxed node and one you cannot pay for
            // would look alike otherwise.
            if (reason != null) buy.OnRefuse = () => RefuseButton(buy, reason);
            buy.Fill.rectTransform.Place(InfoPad, foot - 60, w, 60);
        }

        static List<string> Effects(Node node, NodeState state)
        {
            // Hand-written levels for the slots that have no upgrade file.
            if (node.HasLevels) return node.Levels.ToList();
            // An empty list makes ShowInfo skip the level list.
            if (state?.Upgrade == null) return new List<string>();
            return Lgu.LevelEffects(state.Upgrade, out _);
        }

        /// <summary>The sentence an LGU upgrade's level effects come with, if any.</summary>
        static string LguAbout(NodeState state)
        {
            if (state?.Upgrade == null) return null;
            // Only the sentence is wanted here, so the level list is dropped.
            Lgu.LevelEffects(state.Upgrade, out string about);
            return about;
        }
    }
}
