/*
 * Builds the host-only settings page and the row widgets shared by the career screen's settings
 * lists. BuildHostSettings wraps each option in a delegate that takes an x and a top position,
 * groups the delegates into categories, and hands them to RenderAccordion for placement. Every row
 * helper ends in Row or Stepper, which draw into _settingsInto when it is set and into _body
 * otherwise. A click changes the config entry, runs an optional after callback, plays a press cue
 * and calls Refresh to rebuild the page, so each handler acts on the value read when the row was
 * drawn. PerfEntry and PerfRow do the same for entries in other plugins' config files, found by
 * file name.
 */
using System;
using System.Collections.Generic;

using System.Globalization;
using System.Linq;
using DradeBex;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BrariDex {
    internal static partial class CareerScreen {
        /// <summary>
        /// Shows a plain notice instead of the settings when the local player is not host;
        /// otherwise collects reel, progression and mod rows into categories for the accordion.
        /// </summary>
        private static void BuildHostSettings() {
            float width = _body.rect.width;
            float height = _body.rect.height;
            // Width of one of two columns: the body width minus two Gap margins, halved.
            float column = (width - Gap - Gap) / 2f;
            if (!Host.IsHost) {
                // Cleared so the notice label is parented directly to _body.
                _settingsInto = null;
                Ui.Place(Ui.Label(_body, "HOST SETTINGS ARE ONLY AVAILABLE TO THE LOBBY HOST.", 20f, Ui.InkSoft, TextAlignmentOptions.Center, false, false),
                    0f, height * 0.42f, width, 40f);
                return;
            }

            // Falls back to save file 0 when no GameNetworkManager instance exists yet.
            int saveFile = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.saveFileNum : 0;
            // Clamped so it always indexes the per-file arrays such as Settings.XpSpeed safely;
            // saveFileNum 5 gives slot 2 and the label "FILE 3", and -1 gives slot 0 and "FILE 1".
            int slot = Mathf.Clamp(saveFile, 0, 2);
            string fileLabel = "FILE " + (slot + 1);
            // Same file number in mixed case, the form passed to GameRulesFor.
            string rulesFile = "File " + (slot + 1);

            // Rows are stored as delegates so the accordion can decide each row's x and top when
            // it lays them out.
            var reelRows = new List<Action<float, float>> {
                delegate(float x, float top) {
                    Toggle(x, top, column, "Auto-start crew clip reel", "[HOST · LOBBY] Auto-plays end-of-day reel for everyone in orbit.", Settings.ClipReel);
                },
                delegate(float x, float top) {
                    Choice<ClipAudioQuality>(x, top, column, "Lobby clip audio quality", "[HOST · LIVE · NET] Syncs crew audio: 11k retro / 16k / 22k / 32k crystal.",
                        Settings.ClipAudioQuality, FormatAudioQuality, Host.Broadcast);
                },
                delegate(float x, float top) {
                    // Step 1 within 0 to 50, with 0 drawn as UNLIMITED; Host.Broadcast is the
                    // after callback, run after every change.
                    ZeroUnlimitedNumberRow(x, top, column, "Reel clips shown / player", "[HOST · LIVE] Best clips per player sent to the crew reel (0 = UNLIMITED, 1-50; all save locally!).",
                        Settings.DayClipsPerPlayer, 1, 0, 50, "UNLIMITED", Host.Broadcast);
                },
                delegate(float x, float top) {
                    // Unlike the per-player cap, this row passes no after callback, so a change is
                    // only written to config.
                    ZeroUnlimitedNumberRow(x, top, column, "Max total clips in reel", "[HOST] Cap on total clips shown in one crew reel (0 = UNLIMITED, 1-100; all save locally!).",
                        Settings.ReelMaxTotal, 2, 0, 100, "UNLIMITED");
                },
                delegate(float x, float top) {
                    NumberRow(x, top, column, "Reel start delay", "[HOST · LOBBY] Seconds in orbit before launching the crew reel.", Settings.ReelDelay, 1, 1, 8, " s");
                },
                delegate(float x, float top) {
                    NumberRow(x, top, column, "End-of-clip pause", "[HOST · LOBBY] Seconds held on each clip's final frame before advancing.", Settings.ReelPause, 1, 0, 4, " s");
                }
            };
            // Rows built from another settings list are appended after the fixed reel rows, in the
            // same category.
            reelRows.AddRange(CollectModRows(HostBaconClipsSettings, column));

            var rpgRows = new List<Action<float, float>> {
                delegate(float x, float top) {
                    // Every rpg row reads the entry for the current slot, so switching save files
                    // shows different values; XP speed moves in steps of 10 within 10 to 10000.
                    NumberRow(x, top, column, "XP speed", "[HOST · LIVE] Crew XP rate for " + fileLabel + " (100% = normal).",
                        Settings.XpSpeed[slot], 10, 10, 10000, "%", Host.Broadcast);
                },
                delegate(float x, float top) {
                    // Step 5 within 0 to 9999, with an empty unit string.
                    NumberRow(x, top, column, "Level ceiling", "[HOST · LIVE] Max level in " + fileLabel + " (0 = no ceiling).",
                        Settings.Ceiling[slot], 5, 0, 9999, "", Host.Broadcast);
                },
                delegate(float x, float top) {
                    // The labels' order fixes the stored numbers: 0 is LEVEL 1, 1 is CREW LOWEST,
                    // 2 is CREW AVERAGE.
                    IntChoice(x, top, column, "Late joiner level", "[HOST · LIVE] Level given to players joining an active save.",
                        Settings.JoinerLevel[slot], new[] { "LEVEL 1", "CREW LOWEST", "CREW AVERAGE" }, Host.Broadcast);
                },
                delegate(float x, float top) {
                    IntChoice(x, top, column, "Department slots", "[HOST · LIVE] Max players who can share each department.",
                        Settings.DepartmentSlots[slot], new[] { "UNLIMITED", "ONE EACH", "TWO EACH" }, Host.Broadcast);
                },
                delegate(float x, float top) {
                    IntToggle(x, top, column, "Bonus XP awards", "[HOST · LIVE] Teamwork, awards & review grades award bonus XP.",
                        Settings.BonusXpRule[slot], Host.Broadcast);
                },
                delegate(float x, float top) {
                    IntChoice(x, top, column, "Departments (next run)", "[HOST · NEXT RUN] Pick own department or random draw for the run.",
                        Settings.Departments[slot], new[] { "PICK OWN", "RANDOM" }, Host.Broadcast);
                },
                delegate(float x, float top) {
                    IntChoice(x, top, column, "Upgrades (next run)", "[HOST · NEXT RUN] Random level-up cards or spendable point tree.",
                        Settings.Upgrades[slot], new[] { "RANDOM CARDS", "POINT TREE" }, Host.Broadcast);
                }
            };

            // Each of these lists may come back empty; a category is added below only when its
            // list has rows.
            List<Action<float, float>> cardRows = CollectModRows(HostBaconCardsSettings, column);
            List<Action<float, float>> mimicRows = CollectModRows(HostLethalMimicsSettings, column);
            List<Action<float, float>> doorRows = CollectModRows(HostEnemyMimicsSettings, column);
            List<Action<float, float>> ruleRows = CollectModRows(GameRulesFor(rulesFile), column);
            List<Action<float, float>> lobbyRows = CollectModRows(HostLobbySettings, column);

            // The reel and rpg categories are always present, whichever mod rows exist.
            var categories = new List<Category> {
                new Category { Id = "h_reel", Title = "CREW CLIP REEL & LOBBY AUDIO",
                    Subtitle = "Host reel show caps, timing & synced audio quality (11k-32k)", Rows = reelRows },
                new Category { Id = "h_rpg", Title = "BRARIDEX RULES (" + fileLabel + ")",
                    Subtitle = "XP rate, level cap, late joiners & department rules (live synced)", Rows = rpgRows }
            };
            if (cardRows.Count > 0)
                categories.Add(new Category { Id = "h_cards", Title = "QUOTA CARDS (BACONCARDS)",
                    Subtitle = "Moon progression mode, hand sizes, rerolls, timers & content gates", Rows = cardRows });
            if (mimicRows.Count > 0)
                categories.Add(new Category { Id = "h_mimics", Title = "LETHAL MIMICS (VOICE MIMICS)",
                    Subtitle = "Host-only enemy voice mimic chance, intervals, range & pitch", Rows = mimicRows });
            if (doorRows.Count > 0)
                categories.Add(new Category { Id = "h_doors", Title = "FAKE DOOR MIMICS & MASKEDS",
                    Subtitle = "x753.Mimics spawn weights, difficulty & NoMaskMaskeds options", Rows = doorRows });
            if (ruleRows.Count > 0)
                categories.Add(new Category { Id = "h_rules", Title = "BACON GAME RULES (" + fileLabel + ")",
                    Subtitle = "Difficulty, day length, scrap, enemies, mines, turrets & traps", Rows = ruleRows });
            if (lobbyRows.Count > 0)
                categories.Add(new Category { Id = "h_lobby", Title = "LOBBY & NETWORKING (LOBBY CONTROL)",
                    Subtitle = "Auto-reopen Steam lobby, item save limit, join queue & fixes", Rows = lobbyRows });

            // _hostScrollY is passed along with the categories and the header text.
            RenderAccordion("HOST-ONLY LOBBY SETTINGS (" + fileLabel + ")  ·  CLICK ANY CATEGORY TO SHOW OR HIDE", categories, _hostScrollY);
        }

        // Lays rows out in two columns; the left one takes the extra row.
        private static void Columns(int count, float y, float startX, float column, float rowHeight, Func<int, Action<float, float>> row) {
            // Worked example for count 5: half is 3, so indices 0 to 2 fill left rows 0 to 2 and
            // indices 3 and 4 fill right rows 0 and 1.
            int half = (count + 1) / 2;
            for (int i = 0; i < count; i++) {
                bool right = i >= half;
                // Right-hand rows shift by one column plus Gap and restart their row count at 0 by
                // subtracting half.
                row(i)(startX + (right ? column + Gap : 0f), y + (right ? i - half : i) * rowHeight);
            }
        }

        private static void Divider(float x, float y, float width) {
            // A 1-pixel-high accent line, parented like the rows it separates.
            Ui.Place(Ui.Panel(_settingsInto != null ? _settingsInto : _body, "Divider", Ui.Accent(0.08f)), x, y, width, 1f);
        }

        /// <summary>
        /// Returns the entry named by the setting's file, section and key, or null when that file
        /// or key isn't loaded.
        /// </summary>
        private static ConfigEntryBase PerfEntry(Perf setting) {
            int pluginCount = Chainloader.PluginInfos.Count;
            // The file-name map is rebuilt only when the number of loaded plugins changes;
            // otherwise the cached map is reused.
            if (_cachedPluginCount != pluginCount) {
                _cachedPluginCount = pluginCount;
                ConfigByFile.Clear();
                foreach (var info in Chainloader.PluginInfos.Values) {
                    ConfigFile cfg = info?.Instance != null ? info.Instance.Config : null;
                    // Plugins without an instance, config or config path are skipped.
                    if (cfg == null || string.IsNullOrEmpty(cfg.ConfigFilePath)) continue;
                    string fileName = System.IO.Path.GetFileName(cfg.ConfigFilePath);
                    // Keyed by bare file name, so if two plugins share a file name the one
                    // enumerated later wins.
                    if (!string.IsNullOrEmpty(fileName)) ConfigByFile[fileName] = cfg;
                }
            }
            ConfigFile file;
            if (!ConfigByFile.TryGetValue(setting.File, out file)) return null;
            var definition = new ConfigDefinition(setting.Section, setting.Key);
            return file.ContainsKey(definition) ? file[definition] : null;
        }

        /// <summary>
        /// Picks a widget by the entry's type: a switch for bool, a wrapping cycle for enums, a
        /// clamped integer stepper when IntStep is set, and otherwise a stepper that snaps between
        /// the listed Steps.
        /// </summary>
        private static void PerfRow(float x, float top, float width, Perf setting, ConfigEntryBase entry) {
            // Settings marked Later get a note that they apply from the next landing.
            string info = setting.Later ? setting.Desc + " From next landing." : setting.Desc;
            string unit = setting.Unit ?? "";

            if (entry.SettingType == typeof(bool)) {
                bool on = (bool)entry.BoxedValue;
                Row(x, top, width, setting.Label, info, on ? "ON" : "OFF", delegate { SetPerf(entry, !on); }, on);
                return;
            }
            if (entry.SettingType.IsEnum) {
                var values = Enum.GetValues(entry.SettingType);
                if (values.Length == 0) return;  // an enum without members has nothing to cycle
                // If the current value matches no member, index stays 0 and the arrows move from
                // the first member.
                int index = 0;
                for (int i = 0; i < values.Length; i++)
                    if (object.Equals(values.GetValue(i), entry.BoxedValue)) { index = i; break; }
                string shown = entry.BoxedValue != null ? entry.BoxedValue.ToString().ToUpperInvariant() : "?";
                // Adding values.Length before the modulo keeps the down index non-negative; at
                // index 0 of 3 members it wraps to 2.
                Stepper(x, top, width, setting.Label, info, shown, null,
                    delegate { SetPerf(entry, values.GetValue((index + values.Length - 1) % values.Length)); },
                    delegate { SetPerf(entry, values.GetValue((index + 1) % values.Length)); },
                    null);
                return;
            }

            // Integer stepper for int settings with a fixed step.
            if (setting.IntStep > 0 && entry.SettingType == typeof(int)) {
                int currentInt;
                // A value that won't convert to int drops the row instead of throwing.
                try { currentInt = Convert.ToInt32(entry.BoxedValue); } catch (Exception) { return; }
                int min = setting.IntMin;
                int max = setting.IntMax;
                int step = setting.IntStep;

                Stepper(x, top, width, setting.Label, info,
                    currentInt.ToString() + unit, currentInt.ToString(CultureInfo.InvariantCulture),
                    delegate { SetPerf(entry, Mathf.Clamp(currentInt - step, min, max)); },
                    delegate { SetPerf(entry, Mathf.Clamp(currentInt + step, min, max)); },
                    delegate(string typed) {
                        int v;
                        // A trailing percent sign is trimmed before parsing; text that doesn't
                        // parse changes nothing.
                        if (int.TryParse(typed.Trim().TrimEnd('%'), out v)) SetPerf(entry, Mathf.Clamp(v, min, max));
                    });
                return;
            }

            // Without IntStep or any Steps there is nothing to step through, so no row is drawn.
            if (setting.Steps == null || setting.Steps.Length == 0) return;
            float current;
            try { current = Convert.ToSingle(entry.BoxedValue); } catch (Exception) { return; }
            float[] steps = setting.Steps;
            // With ascending Steps {0.5, 1, 2} and current 1, upTo is 2 and downTo is 0.5; at the ends
            // the outermost step is reused, and the 0.001 margin treats near-equal floats as the
            // same step.
            float upTo = steps.Where(delegate(float step) { return step > current + 0.001f; }).DefaultIfEmpty(steps[steps.Length - 1]).First();
            float downTo = steps.Where(delegate(float step) { return step < current - 0.001f; }).DefaultIfEmpty(steps[0]).Last();
            // Rounded ends of the step list, used only to clamp typed values.
            int lowest = Mathf.RoundToInt(steps[0]);
            int highest = Mathf.RoundToInt(steps[steps.Length - 1]);

            // Only int settings get a typed field; float settings can only be stepped.
            bool whole = entry.SettingType == typeof(int);
            string shownValue = current.ToString("0.##", CultureInfo.InvariantCulture) + unit;
            string editable = whole ? current.ToString("0", CultureInfo.InvariantCulture) : null;
            Stepper(x, top, width, setting.Label, info, shownValue, editable,
                delegate { SetPerf(entry, Convert.ChangeType(downTo, entry.SettingType)); },
                delegate { SetPerf(entry, Convert.ChangeType(upTo, entry.SettingType)); },
                whole
                    ? (Action<string>)delegate(string typedValue) {
                        int v;
                        if (int.TryParse(typedValue.Trim().TrimEnd('%'), out v)) SetPerf(entry, Mathf.Clamp(v, lowest, highest));
                    }
                    : null);
        }

        /// <summary>
        /// Writes a value to a foreign entry and logs the change; any exception is logged as a
        /// warning, so a bad value never breaks the screen.
        /// </summary>
        private static void SetPerf(ConfigEntryBase entry, object value) {
            try {
                entry.BoxedValue = value;
                Plugin.Log.LogInfo("CareerScreen: set " + entry.Definition.Section + "/" + entry.Definition.Key
                    + " in " + System.IO.Path.GetFileName(entry.ConfigFile.ConfigFilePath) + " to " + value);
            } catch (Exception e) {
                Plugin.Log.LogWarning("CareerScreen: couldn't set " + entry.Definition.Key + ": " + e.Message);
            }
        }

        private static void ShowTab(Tab tab) {
            // Choosing the open tab again does nothing: no sound and no rebuild.
            if (_tab == tab) return;
            _tab = tab;
            // Any picking or borrowing in progress is cancelled when tabs change.
            _picking = _borrowing = false;
            _tabChanged = true;
            Sfx.Play(Cue.Press);
            Refresh();
        }

        /// <summary>
        /// A labelled row whose value is a single button; a click runs change and rebuilds the
        /// page.
        /// </summary>
        private static void Row(float x, float top, float width, string label, string desc, string value,
            Action change, bool on = false) {
            Transform into = _settingsInto != null ? _settingsInto : _body;
            // Label space is the row width minus the value column and a 14-pixel gap.
            float labelWidth = width - SettingValueWidth - 14f;

            Ui.Place(Ui.Label(into, label, 17f, Ui.Ink, TextAlignmentOptions.TopLeft, false, true), x, top + 4f, labelWidth, 24f);
            if (!string.IsNullOrEmpty(desc)) {
                var info = Ui.Label(into, desc, 13f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true);
                info.overflowMode = TextOverflowModes.Ellipsis;
                Ui.Place(info, x, top + 30f, labelWidth, 20f);
            }

            // After change runs, a press cue plays and Refresh redraws the page, so the button
            // text catches up with the new value.
            var hover = Ui.MenuButton(into, value, 17f, delegate { change(); Sfx.Play(Cue.Press); Refresh(); }, framed: true);
            var text = hover.Fill.GetComponentInChildren<TMP_Text>();
            // An on row gets an accent fill and frame; a row whose value text is exactly "OFF"
            // gets the softer ink colour.
            if (on) {
                hover.Normal = Ui.Accent(0.16f); hover.Hover = Ui.Accent(0.30f);
                hover.FrameNormal = hover.FrameHover = Ui.Main;
                hover.Fill.color = hover.Normal; hover.Frame.color = hover.FrameNormal;
                if (text != null) text.color = Ui.Main;
            } else if (text != null && value == "OFF") {
                text.color = Ui.InkSoft;
            }
            Ui.Place(hover.Fill, x + width - SettingValueWidth, top + 12f, SettingValueWidth, 34f);
            // The divider sits 4 pixels above the end of a SettingRow-high row.
            Divider(x, top + SettingRow - 4f, width);
        }

        // Plain true/false switches
        private static void Toggle(float x, float top, float width, string label, string desc, ConfigEntry<bool> entry,
            Action after = null) {
            // Flips the bool and then runs after, so after always sees the new value.
            Row(x, top, width, label, desc, entry.Value ? "ON" : "OFF", delegate { entry.Value = !entry.Value; if (after != null) after(); }, on: entry.Value);
        }
        private static void IntToggle(float x, float top, float width, string label, string desc, ConfigEntry<int> entry,
            Action after = null) {
            // Any non-zero value counts as on, and a click writes back only 0 or 1; a stored 3
            // shows ON and becomes 0.
            bool on = entry.Value != 0;
            Row(x, top, width, label, desc, on ? "ON" : "OFF", delegate { entry.Value = on ? 0 : 1; if (after != null) after(); }, on: on);
        }
        // Discrete option labels on the same row layout as stat steppers.
        private static void IntChoice(float x, float top, float width, string label, string desc, ConfigEntry<int> entry,
            string[] labels, Action after = null) {
            int count = labels.Length;
            // Out-of-range values show the nearest label; with three labels a stored 7 shows
            // labels[2], and the right arrow then writes (2 + 1) % 3 = 0.
            int idx = Mathf.Clamp(entry.Value, 0, count - 1);
            Stepper(x, top, width, label, desc, labels[idx], null,
                delegate { entry.Value = (idx + count - 1) % count; if (after != null) after(); },
                delegate { entry.Value = (idx + 1) % count; if (after != null) after(); },
                null);
        }
        private static void NumberRow(float x, float top, float width, string label, string desc, ConfigEntry<int> entry,
            int step, int min, int max, string unit, Action after = null) {
            // Arrows move by step and stop at min or max; typed input is clamped to min..max, and
            // text that won't parse leaves the entry and skips after.
            Stepper(x, top, width, label, desc, "" + entry.Value + unit, "" + entry.Value,
                delegate { entry.Value = Mathf.Max(min, entry.Value - step); if (after != null) after(); },
                delegate { entry.Value = Mathf.Min(max, entry.Value + step); if (after != null) after(); },
                delegate(string typed) { int v; if (int.TryParse(typed.Trim().TrimEnd('%'), out v)) { entry.Value = Mathf.Clamp(v, min, max); if (after != null) after(); } });
        }

        // Zero shows as unlimited.
        private static void ZeroUnlimitedNumberRow(float x, float top, float width, string label, string desc, ConfigEntry<int> entry,
            int step, int min, int max, string zeroLabel, Action after = null) {
            // v is read once at draw time, and every handler below works from that value.
            int v = entry.Value;
            string shown = v <= 0 ? zeroLabel : v.ToString();
            Stepper(x, top, width, label, desc, shown, v <= 0 ? null : v.ToString(),
                delegate { entry.Value = v <= 0 ? 0 : (v <= step ? 0 : Mathf.Max(min, v - step)); if (after != null) after(); },
                delegate { entry.Value = v <= 0 ? step : Mathf.Min(max, v + step); if (after != null) after(); },
                v <= 0 ? null : new Action<string>(delegate(string typed) { int p; if (int.TryParse(typed.Trim(), out p)) { entry.Value = Mathf.Clamp(p, min, max); if (after != null) after(); } }));
        }

        /// <summary>
        /// Medium and any unlisted value both show as "MED 16K".
        /// </summary>
        private static string FormatAudioQuality(ClipAudioQuality q) {
            switch (q) {
                case ClipAudioQuality.Low: return "LOW 11K";
                case ClipAudioQuality.High: return "HIGH 22K";
                case ClipAudioQuality.Crystal: return "MAX 32K";
                default: return "MED 16K";
            }
        }

        /// <summary>
        /// Maps the eight clip switches to a preset index, or -1 when they match none; presets are
        /// tested in order 0 to 3, so the first match wins.
        /// </summary>
        private static int CurrentClipPresetIndex() {
            bool deaths = Settings.ClipDeaths.Value;
            bool witness = Settings.ClipWitness.Value;
            bool fear = Settings.ClipFear.Value;
            bool kills = Settings.ClipKills.Value;
            bool smallKills = Settings.ClipIgnoreSmallKills.Value;
            bool close = Settings.ClipCloseCalls.Value;
            bool mines = Settings.ClipMines.Value;
            bool special = Settings.ClipSpecial.Value;
            if (deaths && witness && fear && kills && smallKills && close && mines && special) return 0;
            // Presets 1 and 3 don't check ClipIgnoreSmallKills, so either value of it still
            // matches them.
            if (deaths && witness && fear && !kills && !close && mines && !special) return 1;
            if (deaths && witness && fear && kills && !smallKills && close && mines && special) return 2;
            if (deaths && witness && !fear && !kills && !close && !mines && !special) return 3;
            return -1;
        }

        private static void ApplyClipPreset(int idx) {
            // Wraps the index into range, negatives included; with four names, -1 becomes 3 and 4
            // becomes 0, and any index beyond case 3 changes nothing.
            idx = ((idx % ClipPresetNames.Length) + ClipPresetNames.Length) % ClipPresetNames.Length;
            switch (idx) {
                case 0:
                    Settings.ClipDeaths.Value = true;    Settings.ClipWitness.Value = true;
                    Settings.ClipFear.Value = true;      Settings.ClipKills.Value = true;
                    Settings.ClipIgnoreSmallKills.Value = true; Settings.ClipCloseCalls.Value = true;
                    Settings.ClipMines.Value = true;     Settings.ClipSpecial.Value = true;
                    break;
                case 1:
                    Settings.ClipDeaths.Value = true;    Settings.ClipWitness.Value = true;
                    Settings.ClipFear.Value = true;      Settings.ClipKills.Value = false;
                    Settings.ClipIgnoreSmallKills.Value = true; Settings.ClipCloseCalls.Value = false;
                    Settings.ClipMines.Value = true;     Settings.ClipSpecial.Value = false;
                    break;
                case 2:
                    Settings.ClipDeaths.Value = true;    Settings.ClipWitness.Value = true;
                    Settings.ClipFear.Value = true;      Settings.ClipKills.Value = true;
                    Settings.ClipIgnoreSmallKills.Value = false; Settings.ClipCloseCalls.Value = true;
                    Settings.ClipMines.Value = true;     Settings.ClipSpecial.Value = true;
                    break;
                case 3:
                    Settings.ClipDeaths.Value = true;    Settings.ClipWitness.Value = true;
                    Settings.ClipFear.Value = false;     Settings.ClipKills.Value = false;
                    Settings.ClipIgnoreSmallKills.Value = true; Settings.ClipCloseCalls.Value = false;
                    Settings.ClipMines.Value = false;    Settings.ClipSpecial.Value = false;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// From a custom mix both arrows apply preset 0; from a known preset the arrows step to the
        /// previous or next preset, wrapping through ApplyClipPreset.
        /// </summary>
        private static void ClipPresetRow(float x, float top, float width) {
            int cur = CurrentClipPresetIndex();
            string shown = cur >= 0 ? ClipPresetNames[cur] : "CUSTOM";
            Stepper(x, top, width, "Clip triggers preset", "One-click preset for what gets clipped (or customize any switch below).", shown, null,
                delegate { ApplyClipPreset(cur < 0 ? 0 : (cur - 1)); },
                delegate { ApplyClipPreset(cur < 0 ? 0 : (cur + 1)); },
                null);
        }

        private static void Choice<T>(float x, float top, float width, string label, string desc, ConfigEntry<T> entry,
            Func<T, string> format = null, Action after = null) where T : struct, Enum {
            // Cycles through every defined member of T in declaration order.
            var values = (T[])Enum.GetValues(typeof(T));
            // IndexOf gives -1 for a value that is no defined member; with four members the left
            // arrow then picks index 2 and the right arrow index 0.
            int index = Array.IndexOf(values, entry.Value);
            // The format callback, when given, replaces the upper-cased member name.
            string shown = format != null ? format(entry.Value) : entry.Value.ToString().ToUpperInvariant();
            Stepper(x, top, width, label, desc, shown, null,
                delegate { entry.Value = values[(index + values.Length - 1) % values.Length]; if (after != null) after(); },
                delegate { entry.Value = values[(index + 1) % values.Length]; if (after != null) after(); },
                null);
        }

        // One settings row: what it is, what it's set to, and buttons to change it.
        private static void Stepper(float x, float top, float width, string label, string desc,
            string shown, string editable, Action down, Action up, Action<string> typed) {
            Transform into = _settingsInto != null ? _settingsInto : _body;
            float labelWidth = width - SettingValueWidth - 14f;
            Ui.Place(Ui.Label(into, label, 17f, Ui.Ink, TextAlignmentOptions.TopLeft, false, true), x, top + 4f, labelWidth, 24f);
            if (!string.IsNullOrEmpty(desc)) {
                var info = Ui.Label(into, desc, 13f, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true);
                info.overflowMode = TextOverflowModes.Ellipsis;
                Ui.Place(info, x, top + 30f, labelWidth, 20f);
            }

            float valueX = x + width - SettingValueWidth;
            // The arrow delegates are handed to Apply rather than called directly.
            Ui.Place(Ui.MenuButton(into, "<", 18f, delegate { Apply(down); }, framed: true).Fill, valueX, top + 12f, ArrowWidth, 34f);
            Ui.Place(Ui.MenuButton(into, ">", 18f, delegate { Apply(up); }, framed: true).Fill, valueX + SettingValueWidth - ArrowWidth, top + 12f, ArrowWidth, 34f);

            float fieldWidth = SettingValueWidth - (2 * ArrowWidth + 8f); // two 34px arrows and a 4px gap beside each
            // A null typed handler means a read-only value; otherwise an input field shows
            // editable and reports edits back through typed.
            if (typed == null) {
                var box = Ui.Place(Ui.Panel(into, "Value", Ui.Window), valueX + ArrowWidth + 4f, top + 12f, fieldWidth, 34f);
                Ui.Frame(box.rectTransform, Ui.Line, 1f);
                var t = Ui.Label(box.transform, shown, 15f, Ui.Main, TextAlignmentOptions.Center, false, false);
                t.overflowMode = TextOverflowModes.Ellipsis;
                Ui.Stretch(t.rectTransform);
            } else {
                var input = NumberField(into, shown, editable);
                Ui.Place(input.transform as RectTransform, valueX + ArrowWidth + 4f, top + 12f, fieldWidth, 34f);
                // Fires when editing ends, even if the text is unchanged or won't parse, so the
                // page is always rebuilt afterwards.
                input.onEndEdit.AddListener(delegate(string value) { typed(value); Sfx.Play(Cue.Press); Refresh(); });
            }
            Divider(x, top + SettingRow - 4f, width);
        }

        /// <summary>
        /// Builds a single-line integer input field with its own background, frame and masked text
        /// area.
        /// </summary>
        private static TMP_InputField NumberField(Transform parent, string shown, string editable) {
            var root = new GameObject("Number", typeof(RectTransform));
            root.layer = parent.gameObject.layer;
            root.transform.SetParent(parent, false);
            // The object stays inactive while parts are added and is activated only at the end,
            // when the field's viewport, text component and settings are all assigned.
            root.SetActive(false);

            var fill = root.AddComponent<Image>();
            fill.color = Ui.Window;
            Ui.Frame(root.transform as RectTransform, Ui.Line, 1f);

            var area = new GameObject("Text Area", typeof(RectTransform));
            area.transform.SetParent(root.transform, false);
            // The mask clips typed text to the text area's bounds.
            area.AddComponent<RectMask2D>();
            Ui.Stretch(area.transform as RectTransform);

            var text = Ui.Label(area.transform, "", 16f, Ui.Main, TextAlignmentOptions.Center, false, false);
            Ui.Stretch(text.rectTransform);

            var input = root.AddComponent<TMP_InputField>();
            input.textViewport = area.transform as RectTransform;
            input.textComponent = text;
            input.fontAsset = text.font;
            input.pointSize = 16f;
            input.richText = false;
            input.lineType = TMP_InputField.LineType.SingleLine;
            // Integer content and a six-character limit keep input to at most six characters of
            // digits and a minus sign, so 10000 fits.
            input.contentType = TMP_InputField.ContentType.IntegerNumber;
            input.characterLimit = 6;
            input.customCaretColor = true;
            input.caretColor = Ui.Main;
            input.targetGraphic = fill;
            input.text = editable;

            root.SetActive(true);
            return input;
        }

        /// <summary>
        /// One key-binding row with two slots for the same input action, each showing its key, "+
        /// ADD" when empty, or a prompt while waiting for a key.
        /// </summary>
        private static void KeyRowOf(float x, float top, float width, string label, InputAction action) {
            Transform into = _settingsInto != null ? _settingsInto : _body;
            Ui.Place(Ui.Label(into, label, 17f, Ui.Ink, TextAlignmentOptions.TopLeft, false, true), x, top + 8f, width - SettingValueWidth - 10f, 26f);
            float slotWidth = 97f;
            for (int slotIndex = 0; slotIndex < 2; slotIndex++) {
                // which is copied per loop pass so each button's handler captures its own slot
                // number.
                int which = slotIndex;
                bool waiting = KeyRebind.Waiting == action && KeyRebind.WaitingSlot == which;
                string shown = KeyRebind.KeyName(action, which);
                string buttonText = waiting ? "PRESS A KEY" : (shown != "" ? shown : "+ ADD");
                // Slot 0 starts at the value column and slot 1 sits 103 pixels further right, one
                // 97-pixel slot plus a 6-pixel gap.
                float slotOffset = x + width - SettingValueWidth + which * (slotWidth + 6);
                Ui.Place(Ui.MenuButton(into, buttonText, waiting ? 12f : 17f, delegate {
                    // Clicks are ignored while any rebind is pending, so only one slot waits for a
                    // key at a time; Refresh is passed to KeyRebind.Start as its callback.
                    if (KeyRebind.Waiting != null) return;
                    Sfx.Play(Cue.Press);
                    KeyRebind.Start(action, which, Refresh);
                    Refresh();
                }, active: waiting, framed: true).Fill, slotOffset, top + 4f, slotWidth, 34f);
            }
            // The divider uses the KeyRow height rather than SettingRow.
            Divider(x, top + KeyRow - 4f, width);
        }
    }
}
