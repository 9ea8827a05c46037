/*
 * Builds the career screen's footer, its settings page with the layout helpers behind it, and a
 * set of test looks that put the screen into named states. Footer places the blocking hint, the
 * close hint and the CLOSE button, then adds the ready row when the latest client state has a
 * ready check on. Test is the entry point for the looks: a few names are handled directly, the
 * rest open the screen and pick tiles by key, and any name it doesn't know falls through to
 * TestRecords and then TestMore, each of which resets handled to false when it doesn't match.
 * BuildSettings works out a scroll height from the same half-row counts it then uses to lay out
 * its sections, and Columns splits each list into two columns. This mod's rows write ConfigEntry
 * values directly, while other mods' rows find an entry on a loaded plugin by config file name and
 * set it through its boxed value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using DradeBex;

namespace BrariDex
{
    /// Your career: XP, the skill tree, reports, photos and settings.
    internal static partial class CareerScreen
    {
        // ---------- footer & navigation ----------

        private static void Footer(PlayerRecord me)
        {
            // The width is read first so CLOSE can sit flush right, at x = width - 170 with a
            // width of 170.
            float width = _footer.rect.width;
            // A line saying what's blocking the last action, when there is one.
            bool reason = _hint != "";
            // An empty _hint means nothing is blocking, so only the close line is drawn, at 36.
            // With a hint, the hint sits at 22 and the close line drops to 48.
            if (reason)
            {
                Ui.Place(Ui.Label(_footer, _hint, 15, Ui.InkSoft, TextAlignmentOptions.TopLeft, bold: true),
                    0f, 22f, 700f, Gap);
            }
            Ui.Place(Ui.Label(_footer, "K or Escape closes this screen.",
                15, Ui.InkFaint, TextAlignmentOptions.TopLeft, bold: true), 0f, reason ? 48f : 36f, 400f, Gap);
            // Lit places the button and initializes it in one call. CLOSE is 170 by 52 and runs
            // Close.
            Lit(Ui.MenuButton(_footer, "[ CLOSE ]", 18, Close, pad: true), width - 170f, 20f, 170f, 52f);
            // The ready row, beside CLOSE, when a ready check is on.
            ReadyPips.Clear();
            ReadyRowPips.Clear();
            // Client.Latest is read with no null check, so it must be set before the footer is
            // built.
            if (!Client.Latest.ReadyCheck)
            {
                return;
            }
            ReadyRow(me, width);
        }

        /// Places a menu button and sets it up.
        private static HoverTile Lit(HoverTile button, float x, float y, float width, float height)
        {
            // Init runs only after the fill has been placed. The same button is returned so the
            // caller can keep it.
            Ui.Place(button.Fill, x, y, width, height);
            button.Init();
            return button;
        }

        // ---------- test hooks ----------

        private static void TestMore(string name, ref bool handled)
        {
            // With no local player record the method returns before handled is touched, so the
            // caller's false stands and the look counts as unknown.
            var me = Client.Me;
            if (me == null) return;
            // handled is set up front and cleared only in the default branch, so every named case
            // counts as handled, even one that later returns early.
            handled = true;
            float now = Time.unscaledTime;
            // ClearTests runs before every branch, including branches that then return because
            // Hand fails.
            ClearTests();
            switch (name)
            {
                case "backs":
                case "flip":
                    // The hand dealt again, face down or turned up.
                    if (!Hand(me)) return;
                    _dealtHand = null;
                    // The chained assignment gives _skipDeal and _skipDealFlip the same value:
                    // true for flip and false for backs.
                    _skipDeal = _skipDealFlip = name == "flip";
                    Rebuild();
                    break;

                case "cursed":
                    // A cursed perk in the hand, glitching right away.
                    if (!Hand(me)) return;
                    // Takes the first cursed perk in Perks.All order. When there is none, the
                    // offer is left as it is but is still marked as dealt below.
                    var cursed = Perks.All.FirstOrDefault(perk => perk.Cursed);
                    if (cursed != null)
                    {
                        // The offer is only changed when none of its cards is already a cursed
                        // perk. Then a copy is made, its first slot is swapped for the cursed
                        // perk, and the copy is held up for four seconds.
                        if (!Offer(me).Any(card => card.Kind == "perk" && (Perks.Get(card.Id)?.Cursed ?? false)))
                        {
                            _testOffer = new List<DraftCard>(Offer(me));
                            _testOffer[0] = new DraftCard { Kind = "perk", Id = cursed.Id };
                            _testLookUntil = now + 4f;
                        }
                    }
                    // Unlike backs and flip, _dealtHand is set from the current offer here instead
                    // of being cleared.
                    _dealtHand = HandKey(me, Offer(me));
                    Rebuild();
                    foreach (var look in Cards)
                    {
                        // Only cards of kind Cursed are touched. Setting NextGlitch to now makes
                        // their next glitch due at once.
                        if (look.Kind == CardKind.Cursed) look.NextGlitch = now;
                    }
                    break;

                case "waiver":
                    if (!Hand(me)) return;
                    // The stamp is drawn only when the first draft tile exists, at that tile's
                    // position converted by Local.
                    if (Tiles.TryGetValue("draft:0", out var first) && first != null)
                        Fx.Stamp(_fx, "WAIVER SIGNED", Ui.Warn, LogLine, 0.7f, Local((RectTransform)first.transform));
                    break;

                case "take":
                case "discard":
                    // The first card taken, or the last one thrown away.
                    if (!Hand(me)) return;
                    // The current offer is copied into _testOffer and held for three seconds while
                    // the exit plays.
                    _testOffer = new List<DraftCard>(Offer(me));
                    _testLookUntil = now + 3f;
                    // take exits index 0 and discard exits the last index. With four cards,
                    // discard exits card 3.
                    TakeExit(name == "take" ? 0 : Cards.Count - 1, false);
                    break;

                case "pile":
                    if (!Hand(me)) return;
                    // A waiting count of nine is held up for three seconds.
                    _testWaiting = 9;
                    _testLookUntil = now + 3f;
                    Rebuild();
                    break;

                case "reroll":
                    if (!Hand(me)) return;
                    // The reroll count is logged first. A reroll only starts when at least one is
                    // left; otherwise only the log line appears.
                    Plugin.Log.LogInfo($"CareerScreen.Test reroll: {me.Rerolls} rerolls before");
                    if (me.Rerolls > 0) StartReroll();
                    break;

                case "shortlist":
                    // The hand filled up to four with perks not yet owned.
                    if (!Hand(me)) return;
                    // Starts from the current offer and adds perks that aren't cursed, aren't
                    // owned and aren't already in the list. With two cards offered, at most two
                    // perks are added.
                    var shortlist = new List<DraftCard>(Offer(me));
                    foreach (var perk in Perks.All)
                    {
                        if (shortlist.Count >= 4) break;
                        if (!perk.Cursed && !me.Perks.Contains(perk.Id) && !shortlist.Any(card => card.Id == perk.Id))
                            shortlist.Add(new DraftCard { Kind = "perk", Id = perk.Id });
                    }
                    // Take(4) also trims an offer that already had more than four cards.
                    _testOffer = shortlist.Take(4).ToList();
                    _testLookUntil = now + 4f;
                    _dealtHand = null;
                    Rebuild();
                    break;

                case "promotion_hand":
                    // Three perks not yet owned, offered as a promotion.
                    _testOffer = Perks.All.Where(perk => !perk.Cursed && !me.Perks.Contains(perk.Id)).Take(3)
                        .Select(perk => new DraftCard { Kind = "perk", Id = perk.Id }).ToList();
                    _testPromotion = true;
                    // The aside flag and both picker flags are cleared, and the tab is switched to
                    // Tree, before the rebuild.
                    _perkAside = false;
                    _picking = _borrowing = false;
                    _testLookUntil = now + 4f;
                    _tab = Tab.Tree;
                    _dealtHand = null;
                    Rebuild();
                    break;

                case "debrief":
                    TestDebrief(me);
                    break;

                default:
                    handled = false;
                    break;
            }
        }

        private static void TestRecords(string name, ref bool handled)
        {
            // As in TestMore, handled is set up front and only the default case clears it.
            handled = true;
            switch (name)
            {
                case "notice":
                    // An existing notice is kept and reopened. Only when there is none is a test
                    // notice built, from Client.Me where it is set, otherwise named EMPLOYEE at
                    // level 1.
                    if (Records.Notice == null)
                    {
                        Records.Notice = new Notice
                        {
                            Id = Client.Me?.Id,
                            Name = Client.Me?.Name ?? "EMPLOYEE",
                            Title = Levels.Title(Client.Me?.Level ?? 1),
                            Level = Client.Me?.Level ?? 1,
                            Days = 9, Quotas = 3, Scrap = 1840, Deaths = 2, Kills = 4,
                            Eotd = 1, Commends = 2, BestGrade = "A", ExitGrade = "C",
                            Tenure = 4, Counted = true, Test = true, Veteran = 2,
                            Highlights = new List<string> { "D3 · Test highlight: Employee of the Day", "D5 · Test highlight: review A", "D8 · Test highlight: died (MAULING)" },
                        };
                    }
                    // NoticeCame runs before OpenNotice, for both the kept notice and the new one.
                    NoticeCame();
                    OpenNotice();
                    break;
                case "file":
                    // Each view look sets _tabChanged before Rebuild, the same way the wipe look
                    // replays the page switch.
                    _tab = Tab.Achievements; _careerView = View.File; _tabChanged = true; Rebuild();
                    break;
                case "badges":
                case "photos":
                    // The name picks the view: badges shows Badges and photos shows Photos.
                    _tab = Tab.Achievements; _careerView = name == "badges" ? View.Badges : View.Photos; _tabChanged = true; Rebuild();
                    break;
                case "achievements":
                    _tab = Tab.Achievements; _careerView = View.Achievements; _tabChanged = true; Rebuild();
                    break;
                case "record":
                    _tab = Tab.Today; _reportsView = View.Today;
                    // With no report there is nothing to put the beat on, so only a log line is
                    // written, but the tab still switches and rebuilds.
                    if (Client.Reports.Count > 0)
                    {
                        // A beaten record, put on the latest report.
                        Records.Beats.Clear();
                        // The beat reads 540 to 612 under the $ prefix and is tied to Reports[0].
                        // _seenReport is cleared after that.
                        Records.Beats.Add(new Records.Beaten { Label = "BEST HAUL", Prefix = "$", Old = 540, New = 612 });
                        Records.BeatsIn = Client.Reports[0];
                        _seenReport = null;
                    }
                    else
                    {
                        Plugin.Log.LogInfo("CareerScreen.Test record: no report to put the chip on");
                    }
                    _tabChanged = true; Rebuild();
                    break;
                default: handled = false; break;
            }
        }

        /// Test entry point: puts the screen into the named look.
        internal static void Test(string name)
        {
            // Every call is logged with its name before any branch runs. now is shared by the
            // branches that set hold-until times.
            Plugin.Log.LogInfo($"CareerScreen.Test {name}");
            float now = Time.unscaledTime;
            switch (name)
            {
                case "settings":
                    // Opens the screen when needed. ShowTab does nothing when Settings is already
                    // the tab.
                    if (!_open) Open();
                    ShowTab(Tab.Settings);
                    break;
                case "settingsonly":
                    // An open screen is hidden first so that it reopens in settings-only mode.
                    if (_open) Hide();
                    Open(settingsOnly: true);
                    break;
                case "photo":
                    if (!_open) Open();
                    // A photo is taken only when the list is empty. The newest is shown, if there
                    // is one after that.
                    if (Career.Data.Photos.Count == 0) Photo.TestPhoto();   // take one when there are none
                    if (Career.Data.Photos.Count > 0) ShowPhoto(Career.Data.Photos[Career.Data.Photos.Count - 1]);
                    break;
                case "crewphoto":
                    // The latest photo, received as a crewmate's and shown on the photos page.
                    if (!_open) Open();
                    if (Career.Data.Photos.Count == 0) Photo.TestPhoto();   // take one when there are none
                    {
                        // file stays null when there is still no photo. The share is only built
                        // when Bytes returns data.
                        var file = Career.Data.Photos.Count > 0 ? Career.Data.Photos[Career.Data.Photos.Count - 1] : null;
                        var data = Photo.Bytes(file);
                        if (data != null)
                        {
                            // The photo goes out base64-encoded in a SharedPhoto, with its moon,
                            // clock, reason and day copied, and is fed to Receive as JSON, as if
                            // it came from a crewmate.
                            var shared = new SharedPhoto { Data = Convert.ToBase64String(data), Moon = file.Moon,
                                Clock = file.Clock, Why = file.Why, Day = file.Day, Name = "TEST CREWMATE" };
                            PhotoShare.Receive(JsonUtility.ToJson(shared));
                            ShowTab(Tab.Achievements);
                            // The view, the cleared photo and _tabChanged are set after ShowTab,
                            // because ShowTab returns early when Achievements is already the tab.
                            _careerView = View.Photos;
                            _photoShown = null;
                            _tabChanged = true;
                            Refresh();
                        }
                    }
                    break;
                case "profile":
                    if (!_open) Open();
                    // Shows your own profile. Refresh is called here because ShowTab skips it when
                    // Crew is already the tab.
                    _profileId = Client.Me?.Id;
                    ShowTab(Tab.Crew);
                    Refresh();
                    break;
                case "open":
                    // An open screen is released and hidden before it opens again, so the open
                    // plays from a closed state.
                    if (_open) Release();
                    Hide(); Open();
                    break;
                case "close":
                    // Both statements share the line: the screen opens only when shut, but Close
                    // always runs, so it always acts on an open screen.
                    if (!_open) Open(); Close();
                    break;
                case "log":
                    if (!_open) Open();
                    // Switches to the log view directly, without ShowTab, so no press sound plays
                    // and the pickers are left as they are.
                    _tab = Tab.Today;
                    _reportsView = View.Log;
                    _tabChanged = true;
                    Rebuild();
                    break;
                default:
                    if (!_open) Open();
                    // Open can leave the screen shut. Then the look is logged as unavailable and
                    // nothing else runs.
                    if (!_open)
                    {
                        Plugin.Log.LogInfo("CareerScreen.Test: the screen can't open here");
                        break;
                    }
                    // Looks that work on the skill tree switch to Tree and rebuild first, so the
                    // tile keys read below come from the tree.
                    if ((name == "cursor" || name.StartsWith("hold") || name == "purchase" || name == "denied" || name == "print" || name == "chart") && _tab != Tab.Tree)
                    {
                        _tab = Tab.Tree;
                        Rebuild();
                    }
                    // Tiles and parts by their own keys, so a test needs no names.
                    string part = FirstPart(p => p.Pips != null);
                    // other and another are the second and third tile keys in Tiles order, and
                    // null when there are fewer tiles.
                    string other = Tiles.Keys.Skip(1).FirstOrDefault();
                    string another = Tiles.Keys.Skip(2).FirstOrDefault();
                    switch (name)
                    {
                        // Does nothing when there is no CRT effect object.
                        case "crt": _crt?.GlitchNow(); break;

                        case "cursor":
                            // One tile selected, the hover brackets on another.
                            if (other != null)
                            {
                                // _pressed is set before Select, and the brackets then go onto a
                                // different tile, so selection and hover show at once.
                                _pressed = true;
                                Select(other);
                            }
                            if (another != null && Tiles.TryGetValue(another, out var held)) _hoverRig.Attach((RectTransform)held.transform, instant: true);
                            break;

                        case "hold50":
                        case "hold90":
                            // A hold half or nearly full, kept up for the hold time.
                            _testHoldId = part ?? Tiles.Keys.FirstOrDefault();
                            _testProgress = name == "hold50" ? 0.5f : 0.9f;
                            // The hold stays up until now + HoldTime.
                            _testUntil = now + HoldTime;
                            break;

                        case "purchase":
                            // A purchase on the first tile with pips, and the
                            // balance rolling down by its price.
                            if (part == null || !Parts.TryGetValue(part, out var bought)) break;
                            int had = Client.Me?.Points ?? 0;
                            // The level bought is Owned + 1, capped at the pip count and never
                            // below 1. With 2 of 3 pips owned it is 3, and with 3 of 3 it stays 3.
                            // The price is 3.
                            Purchase(part, Mathf.Min(bought.Owned + 1, Mathf.Max(1, bought.Pips.Count)), 3);
                            // The balance rolls from had + 3 down to had, matching the price of 3.
                            Fx.Roll(_points, had + 3, had);
                            break;

                        case "denied":
                            // A refusal: on a tile when there is one, else on its own.
                            _lastDenied = null;
                            _refusedThisPress = false;
                            if (part != null)
                                Refuse(part, "NEEDS 3 POINTS", true);
                            else
                                Deny(null, null, null, "NEEDS 3 POINTS", "test");
                            break;

                        case "counter":
                            // The balance rolling down to what it is, and the XP
                            // rolled up from 60 less.
                            var mine = Client.Me;
                            if (mine == null) break;
                            // During a draft the balance shown is Waiting, otherwise Points. With
                            // 5 it rolls from 17 down to 5.
                            int balance = Client.Latest.Draft ? mine.Waiting : mine.Points;
                            Fx.Roll(_points, balance + 12, balance, Steps(balance + 12, balance));
                            // A copy with 60 less XP, floored at zero, stands in as the earlier
                            // record. With 40 XP the roll starts from 0.
                            RollXp(new PlayerRecord { Id = mine.Id, Level = mine.Level, Xp = Mathf.Max(0, mine.Xp - 60) }, mine, false);
                            break;

                        case "pips":
                            // The pips held up a moment.
                            _testPipsUntil = now + 1.2f;
                            break;

                        case "wipe":
                            // The page switch played again on the same page.
                            _tabChanged = true;
                            Rebuild();
                            break;

                        case "print":
                            // The chart printed again for the selected tile.
                            _infoShownId = null;
                            _firstPrint = true;
                            Select(_selected);
                            break;

                        case "chart":
                            // The first upgrade with a chart, selected so its chart prints.
                            var saved = Client.Me;
                            // Looks for a tile whose node has a state, isn't passive, and whose
                            // effects give chart values. With no player record it is null.
                            string ready = saved == null ? null : Tiles.Keys.FirstOrDefault(t =>
                            {
                                var node = Tree.Get(t);
                                var state = node == null ? null : State(saved, node);
                                if (state == null || node.IsPassive) return false;
                                return ChartValues(Effects(node, state)) != null;
                            });
                            Plugin.Log.LogInfo("CareerScreen.Test chart: " + (ready ?? "no upgrade here has a chart"));
                            // The log line is written whether or not a tile was found. With none,
                            // nothing is selected.
                            if (ready == null) break;
                            _infoShownId = null;
                            _pressed = true;
                            Select(ready);
                            break;

                        case "idle":
                            // The resting pips, held up a moment.
                            _testPipsUntil = now + 1.2f;
                            break;

                        case "readyfaces":
                            // Stand-in faces for the ready row.
                            TestReadyFaces();
                            break;

                        default:
                            // Unknown names go to TestRecords, then to TestMore. A name neither of
                            // them takes is logged as missing.
                            bool handled = false;
                            TestRecords(name, ref handled);
                            if (!handled) TestMore(name, ref handled);
                            if (!handled) Plugin.Log.LogInfo($"CareerScreen.Test: no look named {name} in this build");
                            break;
                    }
                    break;
            }
        }

        /// The first part on the screen that passes the test.
        private static string FirstPart(Func<TilePart, bool> test)
        {
            // Walks Parts in its own order. Only keys that are also in Tiles count, so parts not
            // built on this page are skipped.
            foreach (var kv in Parts)
            {
                if (Tiles.ContainsKey(kv.Key) && test(kv.Value)) return kv.Key;
            }
            return null;
        }

        // ---------- settings ----------

        /// The settings page: your own settings, the keys, and the costliest
        /// settings of the other mods that are here.
        private static void BuildSettings()
        {
            // Rounds up so the first column takes the odd row: 16 rows give 8, and 5 keys give 3.
            int Half(int count) => (count + 1) / 2;   // two columns, the first taking the odd one

            float width = _body.rect.width;
            float height = _body.rect.height;
            // Two equal columns with Gap between them.
            float column = (width - Gap) / 2f;
            // Each row is a builder that waits for its x and top, which Columns supplies later.
            var rows = new List<Action<float, float>>
            {
                (x, top) => Toggle(x, top, column, "Open the screen after each day", "Opens this screen in orbit after each day, with your XP.", Settings.OpenAfterDay),
                (x, top) => Choice<FxMode>(x, top, column, "Animations", "How much the screens move: full, reduced or off.", Settings.Animations),
                (x, top) => NumberRow(x, top, column, "UI sound volume", "Volume of BrariDex's screen and HUD sounds.", Settings.SoundVolume, 10, 0, 100, "%"),
                (x, top) => Toggle(x, top, column, "Hover sounds", "A soft blip when the pointer moves onto a button.", Settings.HoverSounds),
                (x, top) => Toggle(x, top, column, "CRT effects", "Old-monitor flicker, echo and rolling bar on this screen.", Settings.Crt),
                (x, top) => NumberRow(x, top, column, "CRT effects strength", "How strong the CRT effects are.", Settings.CrtStrength, 10, 0, 100, "%"),
                (x, top) => Toggle(x, top, column, "Department colors", "Each department's icon in its own color.", Settings.DepartmentColors),
                (x, top) => Toggle(x, top, column, "Always ready", "Marks you ready by itself in orbit. The Ready key turns it off until the next landing.", Settings.AlwaysReady),
                (x, top) => Toggle(x, top, column, "HUD events", "Promotions, awards and the live XP feed on the HUD.", Settings.HudEvents),
                (x, top) => Toggle(x, top, column, "Site briefing", "Your record on a moon, shown after landing.", Settings.SiteBriefing),
                (x, top) => Toggle(x, top, column, "Last photos", "Keeps a photo of the last thing you saw when you die.", Settings.LastPhotos),
                (x, top) => NumberRow(x, top, column, "Photos kept", "How many photos stay on your PC. The oldest go first.", Settings.PhotosKept, 10, 10, 100, ""),
                (x, top) => Toggle(x, top, column, "Crew photos", "Shows the photos your crew shares with you.", Settings.CrewPhotos),
                (x, top) => Toggle(x, top, column, "Show crewmate skills", "Labels, pulses and emotes when crewmates use skills.", Settings.CrewSkillsShown),
                (x, top) => Toggle(x, top, column, "Skill hints", "HOLD Q and what it will do, over the crosshair, before you press.", Settings.SkillHints),
                (x, top) => NumberRow(x, top, column, "Skill sounds", "Volume of the sounds skills make in the world.", Settings.SkillSounds, 10, 0, 100, "%"),
            };
            (string, InputAction)[] keys = KeyRebind.Actions().ToArray();
            // Only the performance settings whose entries are found end up here, so an absent mod
            // adds no row.
            var perf = new List<(Perf, ConfigEntryBase)>();
            foreach (var setting in PerfSettings)
            {
                var entry = PerfEntry(setting);
                if (entry != null) perf.Add((setting, entry));
            }
            // The height adds a 40 heading and half the rows for each section, with a Gap after
            // the first two. The performance section adds SettingRow for its heading, and nothing
            // at all when it has no entries.
            float total = 40f + Half(rows.Count) * SettingRow + Gap + 40f + Half(keys.Length) * KeyRow
                + (perf.Count > 0 ? SettingRow + Half(perf.Count) * SettingRow : 0f);

            // _settingsInto becomes the parent that Section, Row and Divider draw into. The
            // ScrollRect itself is discarded.
            _settingsInto = Scroller(_body, 0f, 0f, width, height, total, out ScrollRect _);
            float y = 0f;
            Section("YOUR SETTINGS  ·  CLICK A VALUE TO CHANGE IT", y, width);
            // y moves in the same steps that total used, so the content ends at the scroll height.
            y += 40f;
            Columns(rows.Count, y, column, SettingRow, i => rows[i]);
            y += Half(rows.Count) * SettingRow + Gap;
            Section("KEYS  ·  CLICK A KEY, THEN PRESS THE NEW ONE  ·  ESC CANCELS  ·  DELETE CLEARS A SECOND KEY", y, width);
            y += 40f;
            Columns(keys.Length, y, column, KeyRow, i => (x, top) => KeyRowOf(x, top, column, keys[i].Item1, keys[i].Item2));
            y += Half(keys.Length) * KeyRow + Gap;
            // With no performance entries the heading is skipped as well, matching total.
            if (perf.Count == 0) return;
            Section("PERFORMANCE  ·  OTHER MODS' SETTINGS THAT COST THE MOST FRAMES", y, width);
            y += 40f;
            Columns(perf.Count, y, column, SettingRow, i => (x, top) => PerfRow(x, top, column, perf[i].Item1, perf[i].Item2));
        }

        // ---------- layout helpers ----------

        private static void Columns(int count, float y, float column, float rowHeight, Func<int, Action<float, float>> row)
        {
            // With 5 rows, left is 3: rows 0 to 2 fill the first column, and rows 3 and 4 sit at
            // rows 0 and 1 of the second.
            int left = (count + 1) / 2;
            for (int i = 0; i < count; i++)
            {
                bool second = i >= left;   // the second column starts where the first stops
                row(i)(second ? column + Gap : 0f, y + (second ? i - left : i) * rowHeight);
            }
        }

        /// A heading line over a divider, across the body's width.
        private static void Section(string title, float y, float width)
        {
            // The title gets extra character spacing, and a 2-high line sits below it, offset by
            // ReadyPipSize.
            var label = Ui.Place(Ui.Label(_settingsInto, title, 15, Ui.Main, TextAlignmentOptions.TopLeft), 0f, y, width, 22f);
            ((TMP_Text)label).characterSpacing = 3f;
            Ui.Place(Ui.Panel(_settingsInto, "Line", Ui.Line), 0f, y + ReadyPipSize, width, 2f);
        }

        private static void Divider(float x, float y, float width)
        {
            // Falls back to _body when there is no settings scroller.
            Ui.Place(Ui.Panel(_settingsInto != null ? _settingsInto : _body, "Divider", Ui.Accent(0.08f)), x, y, width, 1f);
        }

        // ---------- other mods' settings (present ones only) ----------

        /// The other mod's config entry, found on whichever loaded plugin owns the file;
        /// null when that mod isn't here or the entry's gone (the row then goes).
        static ConfigEntryBase PerfEntry(Perf setting)
        {
            // The first plugin whose config file name matches, ignoring case, decides the result.
            // If that config lacks the key, null is returned and no other plugin is checked.
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                var config = info?.Instance != null ? info.Instance.Config : null;
                if (config == null) continue;
                if (!string.Equals(Path.GetFileName(config.ConfigFilePath), setting.File, StringComparison.OrdinalIgnoreCase))
                    continue;
                var definition = new ConfigDefinition(setting.Section, setting.Key);
                return config.ContainsKey(definition) ? config[definition] : null;
            }
            return null;
        }

        /// One other-mod setting: a switch for a toggle, a stepper for a number.
        static void PerfRow(float x, float top, float width, Perf setting, ConfigEntryBase entry)
        {
            // Settings marked Later get a note that they apply from the next landing.
            string desc = setting.Later ? setting.Desc + " From the next landing." : setting.Desc;
            if (entry.SettingType == typeof(bool))
            {
                // A bool setting becomes an ON/OFF button that writes the opposite of the value
                // read now.
                bool on = (bool)entry.BoxedValue;
                Row(x, top, width, setting.Label, desc, on ? "ON" : "OFF", () => SetPerf(entry, !on), on: on);
                return;
            }
            // A non-bool setting without steps, or one whose value won't convert to a float, draws
            // nothing.
            if (setting.Steps == null) return;
            float now;
            try { now = Convert.ToSingle(entry.BoxedValue); }
            catch (Exception) { return; }

            var steps = setting.Steps;
            // One step either way along the setting's own steps; at either end
            // it stays on the end step.
            float upTo = steps.Where(step => step > now + 0.001f).DefaultIfEmpty(steps[steps.Length - 1]).First();
            float downTo = steps.Where(step => step < now - 0.001f).DefaultIfEmpty(steps[0]).Last();
            // Typed numbers are clamped between the first and last steps, both rounded to whole
            // numbers.
            int lowest = Mathf.RoundToInt(steps[0]), highest = Mathf.RoundToInt(steps[steps.Length - 1]);
            // Only int settings get a typed edit field and a whole-number edit text. ChangeType
            // turns the float step into the entry's own type.
            bool integer = entry.SettingType == typeof(int);
            Stepper(x, top, width, setting.Label, desc, now.ToString("0.##"), integer ? now.ToString("0") : null,
                () => SetPerf(entry, Convert.ChangeType(downTo, entry.SettingType)),
                () => SetPerf(entry, Convert.ChangeType(upTo, entry.SettingType)),
                integer ? new Action<string>(typedValue =>
                {
                    if (int.TryParse(typedValue.Trim(), out int typed))
                        SetPerf(entry, Mathf.Clamp(typed, lowest, highest));
                }) : null);
        }

        static void SetPerf(ConfigEntryBase entry, object value)
        {
            try
            {
                // A setter that fails is logged as a warning and not thrown, and the entry keeps
                // its old value.
                entry.BoxedValue = value;
                Plugin.Log.LogInfo($"CareerScreen: set {entry.Definition.Section}/{entry.Definition.Key} in {Path.GetFileName(entry.ConfigFile.ConfigFilePath)} to {value}");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"CareerScreen: couldn't set {entry.Definition.Key}: {ex.Message}"); }
        }

        /// Switches page and closes the pickers.
        private static void ShowTab(Tab tab)
        {
            // Returning early on the same tab means no sound, no refresh and no page-switch flag.
            // Callers that need those set them themselves.
            if (_tab == tab) return;
            _tab = tab;
            _picking = _borrowing = false;
            _tabChanged = true;
            Sfx.Play(Cue.Press);
            Refresh();
        }

        /// A settings row: the label and the one-line hint on the left, and a
        /// value button on the right that changes the setting.
        private static void Row(float x, float top, float width, string label, string desc, string value, Action change, bool on = false)
        {
            var parent = _settingsInto != null ? _settingsInto : _body;
            // The label leaves room for the value button plus 14 of space.
            float labelWidth = width - SettingValueWidth - 14f;

            Ui.Place(Ui.Label(parent, label, 17, Ui.Ink, TextAlignmentOptions.TopLeft, bold: true),
                x, top + 4f, labelWidth, Gap);
            if (!string.IsNullOrEmpty(desc))
            {
                // Below the label rather than on the same line: the two can't share
                // a width, and the hint needs the room to finish its own words.
                var hint = Ui.Place(Ui.Label(parent, desc, 13, Ui.InkSoft, TextAlignmentOptions.TopLeft, bold: true), x, top + InfoPad, labelWidth, 20f);
                ((TMP_Text)hint).overflowMode = TextOverflowModes.Ellipsis;
            }
            // After the change, the press sound plays and Refresh redraws, so the button shows the
            // new value.
            var control = Ui.MenuButton(parent, value, 17, () =>
            {
                change();
                Sfx.Play(Cue.Press);
                Refresh();
            }, lit: on, pad: true).Fill;
            Ui.Place(control, x + width - SettingValueWidth, top + TileGap, SettingValueWidth, 34f);
            // A line under each setting.
            Divider(x, top + SettingRow - 4f, width);
        }

        private static void Toggle(float x, float top, float width, string label, string desc, ConfigEntry<bool> entry)
        {
            // The button is lit while the setting is on.
            Row(x, top, width, label, desc, entry.Value ? "ON" : "OFF", () => entry.Value = !entry.Value, on: entry.Value);
        }

        private static void NumberRow(float x, float top, float width, string label, string desc,
            ConfigEntry<int> entry, int step, int min, int max, string unit)
        {
            // The shown value carries the unit and the edit text doesn't. Steps stop at the
            // bounds: at 95 with a step of 10 and a max of 100, up gives 100.
            Stepper(x, top, width, label, desc, string.Format("{0}{1}", entry.Value, unit), entry.Value.ToString(),
                () => entry.Value = Mathf.Max(min, entry.Value - step),
                () => entry.Value = Mathf.Min(max, entry.Value + step),
                typed =>
                {
                    // A trailing % is stripped before parsing. Text that doesn't parse leaves the
                    // value as it is.
                    if (int.TryParse(typed.Trim().TrimEnd('%'), out int typedValue))
                        entry.Value = Mathf.Clamp(typedValue, min, max);
                });
        }

        private static void Choice<T>(float x, float top, float width, string label, string desc, ConfigEntry<T> entry) where T : struct, Enum
        {
            // Values follow enum order and wrap both ways. With three values, going down from the
            // first gives the third.
            var choices = (T[])Enum.GetValues(typeof(T));
            int index = Array.IndexOf(choices, entry.Value);
            Stepper(x, top, width, label, desc, entry.Value.ToString().ToUpperInvariant(), null,
                () => entry.Value = choices[(index + choices.Length - 1) % choices.Length],
                () => entry.Value = choices[(index + 1) % choices.Length]);
        }
    }
}
