/*
 * Builds the player settings tab as a list of collapsible categories, and supplies the host
 * game-rule definitions. BuildSettings puts together row builders for each category, and
 * CollectModRows keeps a row only for a definition whose config entry resolves. RenderAccordion
 * lays the categories out in one scroll area and records each one as an AccordionItem in the
 * shared _accordions list. Clicking a header changes OpenSections and calls SetAccordionOpen. That
 * method either jumps the drawer to its end height, when effects are off, or sets
 * _accordionAnimating so that TickAccordions eases the height each frame. LayoutAccordions then
 * re-packs every header and drawer from top to bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using DradeBex;

namespace BrariDex
{
    internal static partial class CareerScreen
    {
        // Host game-rule entries from the game rules config, for the given section.
        private static Perf[] GameRulesFor(string fileSection)
        {
            // Every definition in the array shares this file name, and the caller's fileSection
            // applies to all of them, so only the keys differ between rows.
            const string GameRulesFile = "bacongamerules.cfg";
            // A new array is built on each call. Each numeric row carries its own step and range;
            // for example, "Days per quota" moves by 1 between 1 and 10. The "Difficulty" row sets
            // no IntStep, IntMin or IntMax.
            return new[]
            {
                new Perf { File = GameRulesFile, Section = fileSection, Key = "Difficulty",            Label = "Difficulty preset",  Desc = "[HOST] Easy, Normal, Hard, Brutal, or Custom multipliers.",                          Later = true },
                new Perf { File = GameRulesFile, Section = fileSection, Key = "Scaled for players",    Label = "Scaled for players", Desc = "[HOST] Target crew size (1-10; 4 = vanilla balance).", IntStep = 1, IntMin = 1, IntMax = 10, Later = true },
                new Perf { File = GameRulesFile, Section = fileSection, Key = "Day length percent",    Label = "Day length",         Desc = "[HOST] 0% = normal; +20% longer day; -20% shorter day.", IntStep = 10, IntMin = -40, IntMax = 100, Unit = "%", Later = true },
                new Perf { File = GameRulesFile, Section = fileSection, Key = "Days per quota",        Label = "Days per quota",     Desc = "[HOST] Days given to fulfill each profit quota.",                                IntStep = 1,  IntMin = 1,    IntMax = 10 },
                new Perf { File = GameRulesFile, Section = fileSection, Key = "Starting credits",      Label = "Starting credits",   Desc = "[HOST] Credits granted when starting a new run.",                                IntStep = 20, IntMin = 0,    IntMax = 5000 },
                new Perf { File = GameRulesFile, Section = fileSection, Key = "Starting quota",        Label = "Starting quota",     Desc = "[HOST] First profit quota on a new run.",                                        IntStep = 25, IntMin = 50,   IntMax = 5000 },
                new Perf { File = GameRulesFile, Section = fileSection, Key = "Quota growth percent",  Label = "Quota growth",       Desc = "[HOST] Speed of quota scaling (100% = vanilla).",                                IntStep = 10, IntMin = 25,   IntMax = 500,   Unit = "%" },
                new Perf { File = GameRulesFile, Section = fileSection, Key = "Scrap amount percent",  Label = "Scrap amount",       Desc = "[HOST] Scrap spawn count multiplier (100% = vanilla).",                          IntStep = 25, IntMin = 25,   IntMax = 2000,  Unit = "%", Later = true },
                new Perf { File = GameRulesFile, Section = fileSection, Key = "Scrap value percent",   Label = "Scrap value",        Desc = "[HOST] Scrap sell value multiplier (100% = vanilla).",                           IntStep = 25, IntMin = 25,   IntMax = 10000, Unit = "%", Later = true },
                new Perf { File = GameRulesFile, Section = fileSection, Key = "Enemies percent",       Label = "Enemies cap",        Desc = "[HOST · CPU] Max monsters a moon can hold (100% = vanilla).",                    IntStep = 25, IntMin = 0,    IntMax = 10000, Unit = "%", Later = true },
                new Perf { File = GameRulesFile, Section = fileSection, Key = "Enemy spawn rate percent", Label = "Enemy spawn rate",  Desc = "[HOST] How quickly monsters spawn each hour (100% = vanilla).",                  IntStep = 25, IntMin = 0,    IntMax = 10000, Unit = "%", Later = true },
                new Perf { File = GameRulesFile, Section = fileSection, Key = "Mines percent",         Label = "Landmines",          Desc = "[HOST] Interior landmine multiplier (0% = none, 100% = vanilla).",               IntStep = 25, IntMin = 0,    IntMax = 10000, Unit = "%", Later = true },
                new Perf { File = GameRulesFile, Section = fileSection, Key = "Turrets percent",       Label = "Turrets",            Desc = "[HOST] Interior turret multiplier (0% = none, 100% = vanilla).",                IntStep = 25, IntMin = 0,    IntMax = 10000, Unit = "%", Later = true },
                new Perf { File = GameRulesFile, Section = fileSection, Key = "Other traps percent",   Label = "Other traps",        Desc = "[HOST] Spike traps & modded hazards (0% = none, 100% = vanilla).",               IntStep = 25, IntMin = 0,    IntMax = 10000, Unit = "%", Later = true },
            };
        }

        /// <summary>Cards for perf definitions whose config entry is currently bound.</summary>
        private static List<Action<float, float>> CollectModRows(Perf[] defs, float column)
        {
            // Holds one deferred builder per resolved definition, in the same order as defs, so
            // unresolved entries leave no gaps.
            var rows = new List<Action<float, float>>();
            foreach (var def in defs)
            {
                // PerfEntry returning null is the only reason a definition is skipped, so the
                // result can be empty, and callers check Count before adding a category.
                var entry = PerfEntry(def);
                if (entry == null)
                    continue;
                // Copying to locals ties each lambda to this iteration's definition and entry, not
                // to the loop variable.
                Perf capturedDef = def;
                BepInEx.Configuration.ConfigEntryBase capturedEntry = entry;
                // The caller picks x and top at layout time, while the column width is fixed when
                // the list is built.
                rows.Add((float x, float top) => PerfRow(x, top, column, capturedDef, capturedEntry));
            }
            return rows;
        }

        /// <summary>One level of category accordions: a header plus a masked drawer that animates open/closed, all laid out in a fixed-height scroll area.</summary>
        private static void RenderAccordion(string bannerText, List<Category> categories, float scrollY)
        {
            // Rounds up so that an odd row count still gets its last card. For example, 5 rows
            // give 3 lines and 14 rows give 7.
            static int Half(int count) => (count + 1) / 2; // each category lays out as two even columns
            // Items from any earlier render are dropped here, so the expand/collapse callbacks and
            // TickAccordions only ever see the header and drawer objects built below.
            _accordions.Clear();
            // Stops a tween left running from an earlier render from moving the new items before
            // anything changes them.
            _accordionAnimating = false;
            float width = _body.rect.width;
            // Two columns with room for two gaps. For example, a 1000-wide body gives (1000 -
            // 2*Gap)/2 per column.
            float column = (width - Gap - Gap) / 2f;
            float bh = _body.rect.height;

            // --- sticky banner (the controls hint) + a "expand all / collapse all" toggle ---
            var bannerLabel = Ui.Place(Ui.Label(_body, bannerText, 13.5f, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0f, 9f, width - 290f, 20f);
            bannerLabel.characterSpacing = 1.8f; // wide tracking reads as a deliberate nav line, not a wrapped caption
            // Each click adds every current id to OpenSections before opening it, so the state
            // also holds after the next re-render, which reads OpenSections.
            Ui.Place(Ui.MenuButton(_body, "EXPAND ALL", 12.5f, () =>
            {
                foreach (var item in _accordions) { OpenSections.Add(item.Id); SetAccordionOpen(item, true); }
                Sfx.Play(Cue.Press);
            }).Fill, width - 274f, 2f, 130f, 30f);
            Ui.Place(Ui.MenuButton(_body, "COLLAPSE ALL", 12.5f, () =>
            {
                foreach (var item in _accordions) { OpenSections.Remove(item.Id); SetAccordionOpen(item, false); }
                Sfx.Play(Cue.Press);
            }).Fill, width - 136f, 2f, 136f, 30f);
            // The scroll area starts below the banner row, at 38.
            float top = 38f;

            // --- total content height: headers + (open drawers' two-column height) ---
            float contentH = 0f;
            foreach (var cat in categories)
            {
                // Categories with no rows get no header here or in the building loop, so they take
                // up no space.
                if (cat.Rows.Count == 0) continue;
                contentH += AccordionHeaderHeight;
                if (OpenSections.Contains(cat.Id)) contentH += Half(cat.Rows.Count) * cat.RowHeight + Gap;
                contentH += AccordionGap;
            }
            // one fixed-height scroll area
            float scrollH = Mathf.Max(60f, bh - top);
            // Stored so that LayoutAccordions can clamp the content height and scroll position
            // when drawer heights change later.
            _accordionScrollH = scrollH;
            var content = Scroller(_body, 0f, top, width, scrollH, contentH, out _);
            // LayoutAccordions only runs when this holds the content RectTransform, so it must be
            // set before any drawer can toggle.
            _settingsInto = content;

            float y = 0f;
            foreach (var cat in categories)
            {
                if (cat.Rows.Count == 0) continue;
                // The open state comes from OpenSections and not from earlier items, so categories
                // stay open or closed across rebuilds.
                bool open = OpenSections.Contains(cat.Id);
                float drawerFullH = Half(cat.Rows.Count) * cat.RowHeight + Gap;
                // CurHeight starts at the end height, so the first paint shows no tween.
                var item = new AccordionItem { Id = cat.Id, Count = cat.Rows.Count, FullHeight = drawerFullH, CurHeight = open ? drawerFullH : 0f, Open = open };

                // header: bordered strip with an expand/collapse glyph, the title and "<N> options" badge
                var header = Ui.MenuButton(content, "", 15f, () =>
                {
                    // Reads item.Open when clicked, not the open value captured at build time, so
                    // repeated clicks keep switching the state.
                    bool nowOpen = !item.Open;
                    if (nowOpen) OpenSections.Add(item.Id); else OpenSections.Remove(item.Id);
                    SetAccordionOpen(item, nowOpen);
                    Sfx.Play(Cue.Press);
                });
                // The header fills the full width at the current y. LayoutAccordions moves it
                // later through HeaderRect.
                Ui.Place(header.Fill, 0f, y, width, AccordionHeaderHeight);
                var p = header.Fill.transform;
                item.Header = header;
                item.HeaderRect = header.Fill.rectTransform;
                item.Glyph = Ui.Place(Ui.Label(p, "", 16f, Ui.InkSoft, TextAlignmentOptions.Left), 14f, 0f, 38f, AccordionHeaderHeight);
                item.Title = Ui.Place(Ui.Label(p, cat.Title, 15.5f, Ui.Ink, TextAlignmentOptions.Left), 54f, 0f, 440f, AccordionHeaderHeight);
                item.Title.characterSpacing = 2.4f;
                if (!string.IsNullOrEmpty(cat.Subtitle))
                {
                    // The subtitle starts 22 after the measured title width, which begins at 54,
                    // and never further right than 500. For example, a title 300 wide puts the
                    // subtitle at 376.
                    float subLeft = Mathf.Min(500f, 54f + item.Title.GetPreferredValues(cat.Title).x + 22f);
                    // The width leaves 190 at the right for the badge, which starts at width-196.
                    // Long subtitles are cut with an ellipsis.
                    var subtitle = Ui.Place(Ui.Label(p, cat.Subtitle, 13f, Ui.InkSoft, TextAlignmentOptions.Left, false, true), subLeft, 0f, width - subLeft - 190f, AccordionHeaderHeight);
                    subtitle.overflowMode = TextOverflowModes.Ellipsis;
                }
                // Placed with empty text; StyleAccordionHeader fills in the count and the
                // SHOW/HIDE word.
                item.Badge = Ui.Place(Ui.Label(p, "", 12.5f, Ui.InkSoft, TextAlignmentOptions.Right), width - 196f, 0f, 180f, AccordionHeaderHeight);
                StyleAccordionHeader(item);
                y += AccordionHeaderHeight;

                // drawer: a bordered, masked area holding this category's two-column option cards
                var drawer = Ui.Place(Ui.Panel(content, "Drawer", new Color(Ui.Surface.r, Ui.Surface.g, Ui.Surface.b, 0.55f)), 0f, y, width, item.CurHeight);
                // Clips the cards to the drawer's current height, so a partly open drawer hides
                // the rows past its edge.
                drawer.gameObject.AddComponent<RectMask2D>();
                Ui.Frame(drawer.transform, Ui.Accent(0.28f));
                item.DrawerRect = drawer.rectTransform;
                // Columns is called while _settingsInto points at this drawer. It is set back to
                // content straight after, because LayoutAccordions needs content there.
                _settingsInto = drawer.transform;
                Columns(cat.Rows.Count, DrawerPad, DrawerPad, column, cat.RowHeight, i => cat.Rows[i]);
                _settingsInto = content;
                // A closed drawer is made inactive and adds nothing to y, which matches the first
                // pass that worked out contentH.
                if (!open) drawer.gameObject.SetActive(false); else y += drawerFullH;
                y += AccordionGap;
                _accordions.Add(item);
            }
            // The saved scrollY is clamped to the new range. For example, contentH 1000 and
            // scrollH 400 allow 0 to 600, so a saved 800 becomes 600.
            if (content != null) // restore the scroll position across re-renders
            {
                float maxY = Mathf.Max(0f, contentH - scrollH);
                content.anchoredPosition = new Vector2(0f, Mathf.Clamp(scrollY, 0f, maxY));
            }
        }

        // repaint a header for its collapsed/expanded state
        private static void StyleAccordionHeader(AccordionItem item)
        {
            // Returns quietly when the item or its header is missing.
            if (item == null || item.Header == null) return;
            bool open = item.Open;
            item.Header.Normal        = open ? Ui.Accent(0.15f) : Ui.Surface;
            item.Header.Hover         = open ? Ui.Accent(0.24f) : Ui.SurfaceHover;
            item.Header.FrameNormal   = open ? Ui.Main : Ui.Line;
            item.Header.FrameHover    = Ui.Main;
            // The fill and frame colors are applied now, using the current hover state, so the
            // change shows without waiting for the pointer to move.
            item.Header.Fill.color    = item.Header.Over ? item.Header.Hover : item.Header.Normal;
            item.Header.Frame.color   = item.Header.Over ? item.Header.FrameHover : item.Header.FrameNormal;
            if (item.Glyph != null) { item.Glyph.text = open ? "[-]" : "[+]"; item.Glyph.color = open ? Ui.Main : Ui.InkSoft; }
            if (item.Title != null) item.Title.color = open ? Ui.Main : Ui.Ink;
            // For example, Count 1 while open gives "1 OPTION  ·  HIDE", and Count 14 while closed
            // gives "14 OPTIONS  ·  SHOW".
            if (item.Badge != null) { item.Badge.text = $"{item.Count} {(item.Count == 1 ? "OPTION" : "OPTIONS")}  ·  {(open ? "HIDE" : "SHOW")}"; item.Badge.color = open ? Ui.Main : Ui.InkSoft; }
        }

        // open or close one category; with animations on, the frame loop tweens its drawer height
        private static void SetAccordionOpen(AccordionItem item, bool open)
        {
            // A call that asks for the state the item already has does nothing, so EXPAND ALL only
            // changes categories that were closed.
            if (item == null || item.Open == open) return;
            item.Open = open;
            StyleAccordionHeader(item);
            // The drawer is turned on before the height change, so an opening tween grows a
            // visible drawer from its current height.
            if (open && item.DrawerRect != null && !item.DrawerRect.gameObject.activeSelf) item.DrawerRect.gameObject.SetActive(true);
            // With effects off there is no tween. The height jumps to its end value and the layout
            // is re-packed at once.
            if (Fx.Mode == FxMode.Off)
            {
                item.CurHeight = open ? item.FullHeight : 0f;
                // A closing drawer is turned off straight away here. In the animated path this
                // happens only once the tween reaches zero.
                if (!open && item.DrawerRect != null) item.DrawerRect.gameObject.SetActive(false);
                LayoutAccordions();
            }
            else _accordionAnimating = true;
        }

        // per-frame drawer tween
        private static void TickAccordions()
        {
            // Runs only while a tween is pending and the Settings or Host tab is showing, so
            // switching tabs pauses any drawer mid-move.
            if (!_accordionAnimating || _accordions.Count == 0 || (_tab != Tab.Settings && _tab != Tab.Host)) return;
            float dt = Mathf.Min(0.05f, Time.unscaledDeltaTime); // clamp big frame drops so the spring can't snap or overshoot
            // An exponential ease that does not depend on frame rate. At 60 fps (dt ≈ 0.0167)
            // about 31% of the remaining distance is covered each frame. At the 0.05 cap it is
            // about 67%.
            float k = 1f - Mathf.Exp(-22f * dt);
            bool moving = false;
            for (int i = 0; i < _accordions.Count; i++)
            {
                var item = _accordions[i];
                if (item.HeaderRect == null || item.DrawerRect == null) continue; // cleared/rebuilt mid-tween
                float target = item.Open ? item.FullHeight : 0f;
                // Heights within 0.75 of their target are snapped to it, so the ease, which never
                // quite reaches the target, can end.
                if (Mathf.Abs(item.CurHeight - target) <= 0.75f)
                {
                    item.CurHeight = target;
                    // A closing drawer is turned off only once it has shrunk to zero, so it stays
                    // visible while it collapses.
                    if (!item.Open && item.DrawerRect.gameObject.activeSelf) item.DrawerRect.gameObject.SetActive(false);
                }
                else
                {
                    item.CurHeight = Mathf.Lerp(item.CurHeight, target, k);
                    moving = true;
                }
            }
            // Re-packs on every tick, because a drawer's height moves every header and drawer
            // below it.
            LayoutAccordions();
            // The flag stays raised while any item is still moving, and clears once all have
            // settled.
            _accordionAnimating = moving;
        }

        // re-pack the category view's variable-height headers + drawers top to bottom
        private static void LayoutAccordions()
        {
            // Does nothing unless _settingsInto holds a live RectTransform, which RenderAccordion
            // sets to the scroll content.
            if (!(_settingsInto is RectTransform content) || content == null)
                return;

            float y = 0f;
            for (int i = 0; i < _accordions.Count; i++)
            {
                var item = _accordions[i];
                if (item.HeaderRect == null || item.DrawerRect == null) continue;
                // Offsets are negative because the layout runs downward from the top of the
                // content.
                item.HeaderRect.anchoredPosition = new Vector2(0f, -y);
                y += AccordionHeaderHeight;
                // Drawers no taller than 0.25 are left where they are and add no height, so
                // collapsed drawers take no space.
                if (item.CurHeight > 0.25f)
                {
                    item.DrawerRect.anchoredPosition = new Vector2(0f, -y);
                    // Only the height changes; the width set at build time is kept.
                    item.DrawerRect.sizeDelta = new Vector2(item.DrawerRect.sizeDelta.x, item.CurHeight);
                    y += item.CurHeight;
                }
                y += AccordionGap;
            }
            // The content is never shorter than the visible area, even when every category is
            // collapsed.
            content.sizeDelta = new Vector2(content.sizeDelta.x, Mathf.Max(_accordionScrollH, y));
            float maxY = Mathf.Max(0f, y - _accordionScrollH);
            // When collapsing shortens the content, a scroll position past the new end is pulled
            // back so no blank space shows.
            if (content.anchoredPosition.y > maxY) content.anchoredPosition = new Vector2(0f, maxY); // shrink back into range
        }

        private static void BuildSettings()
        {
            float width = _body.rect.width;
            // Uses the same two-column width as RenderAccordion, so each row builder is sized for
            // its column.
            float column = (width - Gap - Gap) / 2f;

            // The interface & HUD category
            var ui = new List<Action<float, float>>
            {
                (x, top) => Toggle(x, top, column, "Open the screen after each day",     "Opens this screen in orbit after each day, with your XP.",         Settings.OpenAfterDay),
                (x, top) => Choice(x, top, column, "Animations",                         "How much the screens move: full, reduced or off.",               Settings.Animations),
                (x, top) => NumberRow(x, top, column, "UI sound volume",                 "Volume of BrariDex's screen and HUD sounds.",           Settings.SoundVolume,         10, 0, 100, "%"),
                (x, top) => Toggle(x, top, column, "Hover sounds",                       "A soft blip when the pointer moves onto a button.",              Settings.HoverSounds),
                (x, top) => Toggle(x, top, column, "CRT effects",                        "Old-monitor flicker, echo and rolling bar on this screen.",                   Settings.Crt),
                (x, top) => NumberRow(x, top, column, "CRT effects strength",            "How strong the CRT effects are.",          Settings.CrtStrength,         10, 0, 100, "%"),
                (x, top) => Toggle(x, top, column, "Department colors",                  "Each department's icon in its own color.",       Settings.DepartmentColors),
                (x, top) => Toggle(x, top, column, "Always ready",                       "Ready by itself in orbit. The Ready key turns it off until you land.",            Settings.AlwaysReady),
                (x, top) => Toggle(x, top, column, "HUD events",                         "Promotions, awards and the live XP feed on the HUD.",             Settings.HudEvents),
                (x, top) => Toggle(x, top, column, "Site briefing",                      "Your record on a moon, shown after landing.",         Settings.SiteBriefing),
                (x, top) => Toggle(x, top, column, "Spectator HUD",                      "While dead: the teammate you watch, and the crew, dead and alive.",         Settings.SpectatorHud),
                (x, top) => Toggle(x, top, column, "Show crewmate skills",               "Labels, pulses and emotes when crewmates use skills.",        Settings.CrewSkillsShown),
                (x, top) => Toggle(x, top, column, "Skill hints",                        "The key to hold and what it will do, over the crosshair, before you press.",             Settings.SkillHints),
                (x, top) => NumberRow(x, top, column, "Skill sounds",                    "Volume of the sounds skills make in the world.",          Settings.SkillSounds,          10, 0, 100, "%"),
            };

            // Clips, audio & Death Cam
            var clips = new List<Action<float, float>>
            {
                (x, top) => Toggle(x, top, column, "Record clips (all run moments)",     "Master switch to record & save every highlight clip on your PC. [CPU: Low]",   Settings.LastPhotos),
                (x, top) => Choice(x, top, column, "Clip video quality",                 "LOW: 240x144 10fps · MED: 384x216 12fps · HIGH: 480x270 15fps HD. [0 FPS impact]",  Settings.ClipVideoQuality,
                    v => v switch { ClipVideoQuality.High => "HIGH (HD 15FPS)", ClipVideoQuality.Low => "LOW (240p)", _ => "MED (384p 12FPS)" }),
                (x, top) => NumberRow(x, top, column, "Clip buffer length", "Seconds kept BEFORE a trigger (+1 s tail = ~5 s clips at default 4 s).",  Settings.ClipLengthSeconds,          1, 2, 6, " s"),
                (x, top) => Toggle(x, top, column, "Record clip audio",                  "Captures game SFX & proximity voice chat into your clips. [CPU: Tiny]", Settings.ClipAudioEnabled),
                (x, top) => Toggle(x, top, column, "Record own microphone",              ClipAudio.BaconAudioLinked ? "Mixes your voice-chat mic into clips (linked with BaconAudio!). [CPU: Tiny]" : "Mixes your voice-chat mic into clips via Dissonance. [CPU: Tiny]",   Settings.ClipAudioMic),
                (x, top) => NumberRow(x, top, column, "Clip audio volume", "Your local playback loudness in CLIPS viewer & Crew Reel.",       Settings.ClipAudioVolume,         5, 0, 100, "%"),
                (x, top) => Choice(x, top, column, "Death camera",                       "First person (head cam), third person body hold, or untouched vanilla.",   Settings.DeathCamera,       v => v switch { DeathCamMode.ThirdPerson => "THIRD PERSON", DeathCamMode.FirstPerson => "FIRST PERSON", _ => "VANILLA" }),
                (x, top) => Toggle(x, top, column, "Watch crew clip reel",             "Local opt-in: turn OFF if you personally want to hide the orbit reel.",   Settings.ClipReel),
                (x, top) => Toggle(x, top, column, "Kick from terminal for reel",        "Local: exits the Terminal when the crew reel starts so you see it.",   Settings.ReelKickTerminal),
                (x, top) => Toggle(x, top, column, "Share my day clips",       "Sends your best clips from each day back in orbit for the crew reel.",   Settings.ShareDayClip),
                (x, top) => Toggle(x, top, column, "Receive crew clips",       "Shows clips your crewmates share with you.",    Settings.CrewPhotos),
                (x, top) => ZeroUnlimitedNumberRow(x, top, column, "Saved clips kept on PC",   "0 = UNLIMITED (save all clips from every run!), or 10-5000 cap. [Disk]",   Settings.PhotosKept, 50, 0, 5000, "UNLIMITED"),
                (x, top) => Toggle(x, top, column, "Save GIF files",              "Also writes an animated .gif copy in BrariDex/clips for Discord. [Disk]",   Settings.SaveGif),
                (x, top) => Toggle(x, top, column, "Discord GIF size",            "ON: 480x288 Discord size. OFF: compact 240x144. Zero net impact.",     Settings.BigGif),
                (x, top) => ClipPresetRow(x, top, column),
                (x, top) => Toggle(x, top, column, "Clip on death",                      "Auto-record your deaths with a +1 s post-death ragdoll tail.",    Settings.ClipDeaths),
                (x, top) => Toggle(x, top, column, "Clip witnessed deaths",              "Auto-record when a crewmate dies nearby or in view.",       Settings.ClipWitness),
                (x, top) => Toggle(x, top, column, "Clip fear & jumpscares",             "Auto-record Coil-head / Bracken jumpscares and finding dead bodies.",        Settings.ClipFear),
                (x, top) => Choice(x, top, column, "Jumpscare sensitivity",              "LOW: extreme scares + bodies · NORMAL: Coil-head/Bracken/Ghost/Masked · HIGH: sensitive.",   Settings.ClipFearSensitivity),
                (x, top) => Toggle(x, top, column, "Clip monster kills",                 "Auto-record when you kill a monster.",      Settings.ClipKills),
                (x, top) => Toggle(x, top, column, "Ignore small enemy kills",           "Skips Tulip Snakes, Snare Fleas, Hoarding Bugs, Bees & pests (edit list in config).", Settings.ClipIgnoreSmallKills),
                (x, top) => Toggle(x, top, column, "Clip close calls & falls",           "Auto-record surviving <=20 HP hits and hard landings.",     Settings.ClipCloseCalls),
                (x, top) => Toggle(x, top, column, "Clip mine blasts",                   "Auto-record surviving a nearby landmine explosion.",       Settings.ClipMines),
                (x, top) => Toggle(x, top, column, "Clip apparatus & clutch",          "Auto-record pulling the Apparatus and Sole Survivor lift-offs.",    Settings.ClipSpecial),
            };

            // Proximity voice audio: rows only for settings whose mod config is bound
            var clientAudio = CollectModRows(ClientAudioSettings, column);

            // Each action gives one keybind row, built from the tuple's two items in the order
            // KeyRebind.Actions returns them.
            var actions = KeyRebind.Actions().ToArray();
            var keybinds = new List<Action<float, float>>(actions.Length);
            foreach (var bind in actions)
            {
                var capturedBind = bind;
                // The copy ties each lambda to its own action and not to the loop variable.
                keybinds.Add((x, top) => KeyRowOf(x, top, column, capturedBind.Item1, capturedBind.Item2));
            }

            // Like the voice rows, performance rows come only from definitions whose config entry
            // resolves.
            var perf = CollectModRows(PerfSettings, column);

            // The categories the disclosure can expand; headers stay put, drawers animate.
            var sections = new List<Category>
            {
                new Category { Id = "s_ui",    Title = "INTERFACE & HUD",             Subtitle = "Your BrariDex screen, sounds, CRT & HUD preferences",
                               Rows = ui },
                new Category { Id = "s_clips", Title = "CLIPS, AUDIO & DEATH CAM",  Subtitle = "Your local recording, mic capture, saved clips cap & triggers",
                               Rows = clips },
            };
            // The voice category is added only when at least one of its entries resolves, so its
            // header is not shown otherwise.
            if (clientAudio.Count > 0)
                sections.Add(new Category { Id = "s_audio", Title = "VOICE & MICROPHONE (BACON AUDIO)",  Subtitle = "Your mic boost, AI noise removal & crew volume boost",
                               Rows = clientAudio });
            // Keybinds use their own RowHeight (KeyRow), which RenderAccordion uses for drawer
            // height and card spacing.
            sections.Add(new Category { Id = "s_keys",  Title = "KEYBINDS",                      Subtitle = "Click a key, then press the new one  ·  ESC cancels  ·  DEL clears",           RowHeight = KeyRow,
                               Rows = keybinds });
            // The performance category is likewise added only when it has at least one row.
            if (perf.Count > 0)
                sections.Add(new Category { Id = "s_perf", Title = "PERFORMANCE (CLIENT GRAPHICS)", Subtitle = "Other installed mods' settings that cost the most FPS", Rows = perf });

            // Passing _settingsScrollY lets RenderAccordion restore the earlier scroll position,
            // clamped to the new content height.
            RenderAccordion("YOUR PLAYER SETTINGS  ·  CLICK ANY CATEGORY TO SHOW OR HIDE", sections, _settingsScrollY);
        }
    }
}
