/*
 * Builds parts of the career screen: a test hand of draft cards, a two-column achievements grid
 * with filling bars and celebrations, badge tiles that can be worn, a photo viewer with crew
 * sharing, record chips that roll from old to new value, and the identity header. Static fields
 * such as _tab, _body, _fx, _photoShown and the header widgets link the methods. Click handlers
 * set those fields and then call Rebuild or Refresh to redraw. HeaderParts creates the header
 * widgets once, Header rewrites their text on each call, and Picture, Badge and Rank redo costly
 * work only when the player id or level changes.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex
{
    /// <summary>
    /// The career screen: the player's card, achievements, badges, records and photos.
    /// </summary>
    static partial class CareerScreen
    {
        /// <summary>
        /// Switches to the Tree tab and returns true at once if the current offer already has at
        /// least one card drawn with a tile. Otherwise it builds a fake offer of up to three perks
        /// the player does not own, taken in Perks.All order, and rebuilds. It returns false only
        /// when the player owns every perk; otherwise the result is whether a card got a tile after
        /// the rebuild.
        /// </summary>
        static bool Hand(PlayerRecord me)
        {
            // Rebuilding only on a real tab change means the card check below sees the tree's
            // cards.
            if (_tab != Tab.Tree)
            {
                _tab = Tab.Tree;
                Rebuild();
            }
            if (Offer(me).Count > 0 && Cards.Exists(look => look.Tile != null)) return true;
            _testOffer = Perks.All.Where(perk => !me.Perks.Contains(perk.Id)).Take(3)
                .Select(perk => new DraftCard { Kind = "perk", Id = perk.Id }).ToList();
            if (_testOffer.Count == 0)
            {
                Plugin.Log.LogInfo("CareerScreen.Test: no cards to show");
                return false;
            }
            // The test hand counts as a promotion exactly when Client.Latest.Draft is off.
            _testPromotion = !Client.Latest.Draft;
            // Unscaled time keeps the four-second window running even when the game's time scale
            // is changed.
            _testLookUntil = Time.unscaledTime + 4f;
            _dealtHand = null;
            Rebuild();
            return Cards.Exists(look => look.Tile != null);
        }

        /// <summary>
        /// Places each Career.All entry in a grid of two columns, each half the body width less a
        /// 16 px gutter, with tiles 128 high and rows 142 apart. For example, cell 5 lands at x =
        /// column + 16, y = 2 × 142 = 284. A footer note goes below the last row.
        /// </summary>
        static void BuildAchievements()
        {
            var width = _body.rect.width;
            var column = (width - 16f) / 2f;
            var height = 128f;
            // Animations play only on the build that follows a tab change and only when effects
            // are not off, so plain redraws don't replay them.
            var printing = _tabChanged && DradeBex.Fx.Mode != DradeBex.FxMode.Off;
            var cell = 0;
            // Counts fresh achievements seen so far, so that their celebrations are staggered one
            // after another.
            var sweep = 0;
            foreach (var achievement in Career.All)
            {
                var done = Career.IsDone(achievement);
                // Earned but not yet seen: marked new and celebrated.
                var fresh = done && !Career.IsSeen("ach:" + achievement.Id);
                // The NEW chip below reads this collection, so an id added on an earlier build
                // keeps its chip even after it is no longer fresh.
                if (fresh) NewAchievements.Add(achievement.Id);
                // Progress is capped at the goal: 12 against a goal of 10 shows 10 / 10.
                var value = Mathf.Min(achievement.Progress(Career.Data), achievement.Goal);
                var x = cell % 2 * (column + 16f);
                var y = cell / 2 * (height + 14f);
                // Done tiles get a shaded panel 2 px larger on every side, drawn first so it shows
                // as a border behind the tile.
                if (done) Ui.Place(Ui.Panel(_body, "Done", Ui.Shade(HoldTime)), x - 2f, y - 2f, column + 4f, height + 4f);
                var tile = Ui.Place(Ui.Panel(_body, "Achievement", Ui.Surface), x, y, column, height).rectTransform;
                Ui.Frame(tile, Ui.Line);
                var name = Ui.Place(Ui.Label(tile, achievement.Name, 22f, done ? Ui.Main : Ui.Ink,
                    TextAlignmentOptions.TopLeft), 22f, 16f, column - 220f, InfoPad);
                if (NewAchievements.Contains(achievement.Id))
                {
                    // The chip follows the measured name width, capped at column - 300 so a long
                    // name cannot push it off the tile.
                    var width2 = Mathf.Min(column - 300f, name.GetPreferredValues(achievement.Name).x);
                    Chip(tile, "NEW", Hud.Gold, 22f + width2 + TileGap, 20f);
                }
                Ui.Place(Ui.Label(tile, achievement.Description, 17f, Ui.InkSoft,
                    TextAlignmentOptions.TopLeft, true, true), 22f, CharsPerSecond, column - 44f, 44f);
                // A goal of zero gives a fraction of 0, which avoids a division by zero and draws
                // no fill.
                var fraction = achievement.Goal > 0 ? (float)value / achievement.Goal : 0f;
                var trackWidth = column - 150f;
                var track = Ui.Place(Ui.Panel(tile, "Track", Ui.Track), 22f, height - Gap, trackWidth, 8f);
                // Each cell starts its sweep SegmentStep later than the one before, so the bars
                // fill in reading order.
                var sweepAt = SegmentStep * cell;
                Image bar = null;
                if (fraction > 0f)
                {
                    bar = Ui.Place(Ui.Panel(track.transform, "Fill", Ui.Main),
                        0f, 0f, trackWidth * fraction, 8f);
                    if (printing)
                    {
                        var ticked = 0;
                        // The fill starts at zero width and grows over 0.5 s. A tick plays at each
                        // new tenth, with pitch rising 0.03 per step. A fraction of 0.45 reaches
                        // step 4 and plays ticks at pitches 0.93, 0.96, 0.99 and 1.02.
                        bar.rectTransform.sizeDelta = new Vector2(0f, 8f);
                        DradeBex.Fx.Run(bar, 0.5f, t =>
                        {
                            bar.rectTransform.sizeDelta = new Vector2(trackWidth * fraction * t, 8f);
                            int step = Mathf.FloorToInt(fraction * t * 10f);
                            if (step > ticked)
                            {
                                ticked = step;
                                DradeBex.Sfx.Play(DradeBex.Cue.Tick, WipeTime, 0.9f + 0.03f * step);
                            }
                        }, DradeBex.Ease.OutCubic, sweepAt);
                    }
                }
                Ui.Place(Ui.Label(tile, done ? "DONE" : $"{value} / {achievement.Goal}", 16f,
                    done ? Ui.Main : Ui.InkSoft, TextAlignmentOptions.TopRight),
                    column - 122f, height - 34f, XpBarWidth, Gap);
                if (fresh)
                {
                    var spot = tile;
                    // When printing, the celebration waits until the bar has filled (sweepAt +
                    // 0.5); otherwise it waits 0.1 s. Each earlier fresh achievement adds another
                    // CancelAfter.
                    var delay = (printing ? sweepAt + 0.5f : 0.1f) + CancelAfter * sweep++;
                    // A 0.01 s run with no step function acts as a timer, and its end callback
                    // does the celebration.
                    DradeBex.Fx.Run(tile, 0.01f, null, DradeBex.Ease.Linear, delay, () =>
                    {
                        // The player may have changed tab in the meantime.
                        if (spot == null || _fx == null) return;
                        DradeBex.Fx.Stamp(_fx, "COMMENDED", Ui.Main, 22f, GateLimit, Local(spot));
                        DradeBex.Fx.Burst(spot, Ui.Main, 16, 220f);
                        DradeBex.Sfx.Play(DradeBex.Cue.LevelUp, HoldTime, 1f);
                    });
                    // The log is written when the grid is built, not when the delayed stamp plays.
                    Plugin.Log.LogInfo($"Career screen: achievement {achievement.Name} celebrated");
                }
                cell++;
            }
            // Rows are rounded up, so 5 achievements take 3 rows and the footer sits under the
            // third.
            var rows = (cell + 1) / 2;
            Ui.Place(Ui.Label(_body, "Your career stays on this PC and goes with you to every lobby and save.",
                16f, Ui.InkFaint, TextAlignmentOptions.TopLeft, false, true),
                0f, rows * (height + 14f) + 6f, width, Gap);
        }

        /// <summary>
        /// Draws a small tag with a fill at 0.16 alpha of the colour and a frame in the full
        /// colour. Its width is the measured word plus 18 px of padding, and its height is fixed at
        /// 22.
        /// </summary>
        static void Chip(Transform parent, string word, Color color, float x, float y)
        {
            var chip = Ui.Panel(parent, "Chip", new Color(color.r, color.g, color.b, 0.16f));
            var label = Ui.Label(chip.transform, word, TileGap, color, TextAlignmentOptions.Center);
            label.characterSpacing = 2f; Ui.Stretch(label.rectTransform);
            Ui.Frame(chip.transform, color);
            Ui.Place(chip, x, y, label.GetPreferredValues(word).x + 18f, 22f);
        }

        /// <summary>
        /// Draws a spaced section title with a 1 px rule under it, then moves the caller's y down
        /// by 34 for the next content.
        /// </summary>
        static void Head(string title, float x, ref float y, float width)
        {
            var label = Ui.Place(Ui.Label(_body, title, 14f, Ui.Main, TextAlignmentOptions.TopLeft), x, y, width, 20f);
            label.characterSpacing = 4f;
            Ui.Place(Ui.Panel(_body, "Line", Ui.Accent(CancelAfter)), x, y + Gap, width, 1f);
            y += 34f;
        }

        /// <summary>
        /// Draws a label on the left, limited to 62% of the width, and a right-aligned value in a
        /// box that covers the right 70%. A leader fills the space between the two measured texts,
        /// but only when that space is over 8 px. For example, with width 400, a 100 px label and
        /// an 80 px value, the leader runs from x+108 to x+312.
        /// </summary>
        static void FileRow(Transform parent, string label, string value, float x, float y, float width,
                            float height, float size)
        {
            var name = Ui.Place(Ui.Label(parent, label, size, Ui.InkSoft, TextAlignmentOptions.TopLeft), x, y,
                width * 0.62f, height);
            name.overflowMode = TextOverflowModes.Ellipsis;
            var figure = Ui.Place(Ui.Label(parent, value, size + 1f, Ui.Main, TextAlignmentOptions.TopRight), x + width * 0.3f, y,
                width * 0.7f, height);
            figure.overflowMode = TextOverflowModes.Ellipsis;
            var start = x + Mathf.Min(width * 0.62f, name.GetPreferredValues(label).x) + 8f;
            var end = x + width - Mathf.Min(width * 0.7f, figure.GetPreferredValues(value).x) - 8f;
            // The leader's y is the row height times HoldTime.
            if (end - start > 8f) Leader(parent, start, y + height * HoldTime, end - start, Ui.InkFaint);
        }

        /// <summary>
        /// Earned badges become hover tiles that toggle wearing on click. Unearned badges get a
        /// plain frame, a padlock, and a progress count.
        /// </summary>
        static void BadgeTile(PlayerRecord me, Records.BadgeInfo badge, float x, float y, float width, float height)
        {
            var earned = Records.Earned(badge);
            var worn = me.Badge == badge.Id;
            var tile = Ui.Place(Ui.Empty(_body, "Badge"), x, y, width, height);
            var panel = Ui.Panel(tile, "Fill", Ui.Surface);
            Ui.Stretch(panel.rectTransform);
            if (earned)
            {
                panel.raycastTarget = true;
                var hover = tile.gameObject.AddComponent<DradeBex.HoverTile>();
                hover.Fill = panel;
                hover.Normal = worn ? Ui.SurfaceHigh : Ui.Surface;
                hover.Hover = Ui.SurfaceHover;
                hover.Frame = Ui.Frame(panel.transform, worn ? Ui.Main : Ui.Line, worn ? 2f : 1f);
                hover.FrameNormal = worn ? Ui.Main : Ui.Line;
                hover.FrameHover = Ui.Main;
                // The id is copied into a local so the click handler captures it.
                string id = badge.Id;
                hover.OnClick = () =>
                {
                    // The value of worn was captured when the tile was built: a click on the worn
                    // badge wears "" (none), and any other click wears this badge with an ISSUED
                    // stamp.
                    Records.Wear(worn ? "" : id);
                    if (worn) DradeBex.Sfx.Play(DradeBex.Cue.Press, 1f, 1f);
                    else { DradeBex.Sfx.Play(DradeBex.Cue.Tip, 0.7f, 1f);
                        DradeBex.Fx.Stamp(_fx, "ISSUED", Ui.Main, 18f, 0.5f, Local(tile)); }
                };
                // Init runs after every hover field is set.
                hover.Init();
            }
            else Ui.Frame(panel.transform, Ui.Track);
            var indent = 18f;
            // A lock in front of an unearned badge's name.
            if (!earned) { Icons.Place(tile, "padlock", 16f, 18f, 18f, Ui.InkFaint); indent = 42f; }
            var title = Ui.Place(Ui.Label(tile, badge.Name.ToUpperInvariant(), 18f,
                    earned ? Ui.Main : Ui.InkFaint, TextAlignmentOptions.TopLeft), indent, 14f,
                width - indent - TileHeight, Gap);
            title.overflowMode = TextOverflowModes.Ellipsis;
            // WORN takes precedence over NEW. NEW appears only for an earned badge that has not
            // been seen under its "badge:" key.
            if (worn) Chip(tile, "WORN", Ui.Main, width - 74f, 14f);
            else if (earned && !Career.IsSeen("badge:" + badge.Id))
                Chip(tile, "NEW", Hud.Gold, width - SettingRow, 14f);
            Ui.Place(Ui.Label(tile, badge.How, 14f, Ui.InkSoft, TextAlignmentOptions.TopLeft, true, true),
                18f, 44f, width - 36f, 40f);
            if (!earned)
            {
                // Progress is capped at the goal and printed with thousands separators by the N0
                // format.
                var value = Mathf.Min(badge.Progress(Career.Data), badge.Goal);
                Ui.Place(Ui.Label(tile, $"{value:N0} / {badge.Goal:N0}", 13f, Ui.InkFaint, TextAlignmentOptions.TopRight),
                    width - 160f, height - 22f, 146f, 18f);
            }
        }

        /// <summary>
        /// Makes a photo frame clickable. It turns on raycasts for the frame's Image so clicks
        /// reach it, and sets no transition so the frame does not tint.
        /// </summary>
        static void Clickable(RectTransform frame, object photo)
        {
            var image = frame.GetComponent<Image>();
            if (image != null) image.raycastTarget = true;
            var button = frame.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => ShowPhoto(photo));
        }

        /// <summary>
        /// Jumps straight to the photo view of the Achievements tab and clears any picking or
        /// borrowing mode. It also sets _tabChanged, which makes the next build animate as after a
        /// tab change.
        /// </summary>
        internal static void ShowPhoto(object photo)
        {
            _photoShown = photo;
            _shareNote = null;
            if (photo is CrewPhoto crew) crew.Seen = true;
            _tab = Tab.Achievements;
            _careerView = View.Photos;
            _picking = _borrowing = false;
            _tabChanged = true;
            DradeBex.Sfx.Play(DradeBex.Cue.Press, 1f, 1f);
            Refresh();
        }

        /// <summary>
        /// Shows one photo from _photoShown, either the player's own PhotoFile or a CrewPhoto. A
        /// BACK button clears the selection, and own photos also get a share button.
        /// </summary>
        static void PhotoViewer()
        {
            var width = _body.rect.width;
            var height = _body.rect.height;
            var dot = DradeBex.UiKit.Glyph('·');
            var own = _photoShown as PhotoFile;
            var crew = _photoShown as CrewPhoto;
            Ui.Place(Ui.MenuButton(_body, "< BACK", 15f, () =>
            {
                _photoShown = null;
                _shareNote = null;
                DradeBex.Sfx.Play(DradeBex.Cue.Press, 1f, 1f);
                Refresh();
            }, false, true).Fill, 0f, 0f, 120f, 34f);
            var heading = crew != null ? "SHARED BY " + crew.Name : "YOUR PHOTO";
            var headingLabel = Ui.Place(Ui.Label(_body, heading, 15f, Ui.Main, TextAlignmentOptions.TopLeft),
                136f, 8f, width - 136f - 260f, 22f);
            headingLabel.characterSpacing = 3f;
            if (own != null)
            {
                var shared = PhotoShare.WasShared(own);
                var wait = PhotoShare.WaitLeft;
                // Sharing is enabled only when the photo has not been shared, no wait remains, and
                // crew are present. The button text follows the same order, so a 3.2 s wait reads
                // "SHARE IN 4 s".
                var can = !shared && wait <= 0f && PhotoShare.CrewHere;
                var word = shared ? "SHARED"
                    : wait > 0f ? $"SHARE IN {Mathf.CeilToInt(wait)} s"
                    : PhotoShare.CrewHere ? "SHARE WITH CREW" : "NOBODY TO SHARE WITH";
                Ui.Place(Ui.MenuButton(_body, word, 15f, () =>
                {
                    // Share returns null on success or an error text, and that text is shown in
                    // place of the sent note.
                    var error = PhotoShare.Share(own);
                    _shareNote = error ?? $"SENT TO YOUR CREW {dot} ONE SHARE EVERY {InfoPad:0} s";
                    DradeBex.Sfx.Play(error == null ? DradeBex.Cue.Sent : DradeBex.Cue.Denied, 1f, 1f);
                    Refresh();
                }, can, can).Fill, width - BodyTop, 0f, BodyTop, 34f);
            }
            var picture = own != null ? Photo.Load(own) : crew != null ? crew.Picture : null;
            // The room left below the 34 px button row, less 16 and 56 px of margin, limits a 5:3
            // frame. With a body of 1000 wide and 450 of room, the frame is 750 × 450.
            var room = height - 34f - 16f - 56f;
            var frameWidth = Mathf.Min(width, room * 5f / 3f);
            var frameHeight = frameWidth * 3f / 5f;
            // The caption is "D" plus the day, then the clock and the moon, each joined with a dot
            // only when it is not empty.
            var caption = own != null
                ? $"D{own.Day}{(own.Clock != "" ? " " + dot + " " + own.Clock : "")}{(own.Moon != "" ? " " + dot + " " + own.Moon : "")}"
                : (crew != null ? crew.Caption : null) ?? "";
            PhotoFrame(_body, picture, (width - frameWidth) / 2f, CharsPerSecond, frameWidth, frameHeight, caption,
                own != null ? own.Why : crew != null ? crew.Why : null);
            if (!string.IsNullOrEmpty(_shareNote))
                Ui.Place(Ui.Label(_body, _shareNote, 14f, Ui.Main, TextAlignmentOptions.Right),
                    0f, CharsPerSecond + frameHeight + 4f, width, 20f);
        }

        /// <summary>
        /// Draws a gold chip with the record's label, the old value struck through, and the new
        /// value. When print is set, the strike grows in and the new value rolls up from the old
        /// one, after a delay that depends on order.
        /// </summary>
        static void RecordChip(Transform card, Records.Beaten beaten, float inner, float y, bool print, int order)
        {
            var gold = Hud.Gold;
            var chip = Ui.Place(Ui.Panel(card, "New record",
                new Color(gold.r, gold.g, gold.b, WipeTime)), Gap, y, inner, 32f).rectTransform;
            Ui.Frame(chip, gold);
            var word = "NEW RECORD " + DradeBex.UiKit.Glyph('·') + " " + beaten.Label;
            var label = Ui.Place(Ui.Label(chip, word, 13f, gold, TextAlignmentOptions.TopLeft), 10f, 8f,
                inner - 150f, 18f);
            label.overflowMode = TextOverflowModes.Ellipsis;
            // A record never set before shows its texts as they are and does not roll.
            var unset = beaten.Old < 0;
            var old = unset ? beaten.OldText : beaten.Prefix + beaten.Old;
            var fresh = unset ? beaten.NewText : beaten.Prefix + beaten.New;
            var now = Ui.Place(Ui.Label(chip, fresh, 16f, gold, TextAlignmentOptions.TopRight),
                inner - TileHeight, 6f, 70f, 22f);
            var before = Ui.Place(Ui.Label(chip, old, 13f, Ui.InkFaint, TextAlignmentOptions.TopRight),
                inner - 150f, 8f, 62f, 18f);
            // The strike matches the measured old text, capped at 62 px. It ends at inner - 88,
            // the right edge of the right-aligned old value's box.
            var struck = Mathf.Min(62f, before.GetPreferredValues(old).x);
            var strike = Ui.Place(Ui.Panel(chip, "Strike", Ui.InkSoft), inner - 88f - struck, 17f,
                struck, 1f);
            PrintIn(chip, print, order);
            if (!print) return;
            // Chips are staggered 0.06 s per order after 0.15 s, so order 2 starts at 0.27 s.
            var when = 0.06f * order + 0.15f;
            strike.rectTransform.sizeDelta = new Vector2(0f, 1f);
            DradeBex.Fx.Run(strike, CancelAfter, t =>
                strike.rectTransform.sizeDelta = new Vector2(struck * t, 1f), DradeBex.Ease.OutCubic, when);
            if (unset) return;
            // The old value is shown first so the roll starts from it.
            now.SetText(beaten.Prefix + "{0}", (float)beaten.Old);
            // The duration from Steps is used both for the roll and to delay the completion tick.
            var roll = Steps(beaten.Old, beaten.New);
            DradeBex.Fx.Run(now, 0.01f, null, DradeBex.Ease.Linear, when + CancelAfter,
                () =>
                {
                    // The chip may have been destroyed before this delayed callback runs.
                    if (now == null) return;
                    DradeBex.Fx.Roll(now, beaten.Old, beaten.New, roll,
                        beaten.Prefix + "{0}", true);
                    DradeBex.Fx.Run(now, 0.01f, null, DradeBex.Ease.Linear, roll,
                        () => DradeBex.Sfx.Play(DradeBex.Cue.TickDone, 0.7f, 1f));
                });
        }

        static float HeaderX => 312f;

        /// <summary>
        /// Fills in the header for the given player, building its widgets first if needed. During a
        /// debrief, the level, title, XP text and points are left to the debrief animations.
        /// </summary>
        static void Header(PlayerRecord me)
        {
            HeaderParts();
            // The top level is reached only when the save has a positive ceiling and the player's
            // level is at or above it.
            var ceiling = Client.Latest.Ceiling > 0 && me.Level >= Client.Latest.Ceiling;
            var need = Levels.Need(me.Level);
            // Typed once per menu, the first time the identity appears.
            var who = me.Name.ToUpperInvariant();
            // The name is assigned only when it changed, so the typing effect on it is not reset.
            if (_name.text != who) _name.text = who;
            if (!_nameTyped) { _nameTyped = true; DradeBex.Fx.Type(_name, 60f); }
            _department.text = me.Department != "" ? me.Department.ToUpperInvariant() : "NO DEPARTMENT";
            var has = me.Department != "";
            _departmentIcon.sprite = Icons.Department(me.Department);
            _departmentIcon.enabled = has;
            _departmentIcon.color = Icons.Tint(me.Department);
            // The department text moves right by Gap to leave room for its icon, and only when
            // there is a department.
            _department.rectTransform.offsetMin = new Vector2(has ? Gap : 0f, 0f);
            var slot = 130f;
            // The chip is at least 130 wide; otherwise it is the text width plus 40, plus Gap when
            // the icon shows.
            var width = Mathf.Max(slot, _department.GetPreferredValues(_department.text).x + 40f
                + (has ? Gap : 0f));
            _departmentChip.rectTransform.sizeDelta = new Vector2(width, InfoPad);
            var text = HeaderX + width + 18f;
            _xp.rectTransform.anchoredPosition = new Vector2(text, -128f);
            Picture(me);
            Badge(me);
            Rank(me);
            if (!_debriefing)
            {
                if (!DradeBex.Fx.Rolling(_level)) _level.text = me.Level.ToString();
                if (!DradeBex.Fx.IsDecrypting(_title)) _title.text = Levels.Title(me.Level);
                // Held during the debrief roll, which owns this text until it's done.
                if (!XpRolling || ceiling)
                    _xp.text = ceiling ? "Top level of this save" : $"{me.Xp} / {need} XP to level {me.Level + 1}";
                var stock = Client.Latest.Draft;
                // In draft mode the player has cards waiting; otherwise the count is points to
                // spend.
                if (!DradeBex.Fx.Rolling(_points)) _points.text = (stock ? me.Waiting : me.Points).ToString();
                // At the ceiling the bar target is full; otherwise it is XP over need, clamped to
                // 0–1.
                _xpTarget = ceiling ? 1f : Mathf.Clamp01((float)me.Xp / need);
            }
            _pointsLabel.text = Client.Latest.Draft ? "CARDS TO PICK" : "POINTS TO SPEND";
            var rate = "XP RATE " + Percent(Rate(me));
            if (me.Has("hot_streak")) rate += $"  <color=#{Ui.Hex(Ui.InkFaint)}>(+3% each day in a row)</color>";
            _rate.text = rate;
            // The rate sits after the XP line.
            var drawn = ceiling ? _xp.text : $"{me.Xp} / {need} XP to level {me.Level + 1}";
            var lineW = _xp.GetPreferredValues(drawn).x;
            _rate.rectTransform.anchoredPosition = new Vector2(text + Mathf.Max(220f, lineW) + 22f, -128f);
        }

        /// <summary>The head's backdrop — picture, barcode, employee number, rank — built once per screen.</summary>
        static void HeaderParts()
        {
            // _picture is created below, so once it exists all parts are in place.
            if (_picture != null) return;
            var body = _content;
            var left = HeaderX;
            Ui.Place(_name, left, 34f, 1222f - left, KeyRow);
            Ui.Place(_title, left, 84f, 1222f - left, InfoPad);
            Ui.Place(_departmentChip, left, 124f, GradeBox, InfoPad);
            _name.overflowMode = TextOverflowModes.Ellipsis;
            _title.overflowMode = TextOverflowModes.Ellipsis;
            _departmentIcon = Icons.Place(_departmentChip.transform, "Unemployed", 9f, 6f, 18f, Ui.Main);

            var portrait = Ui.Place(Ui.Panel(body, "Picture", Ui.Shade(0.16f)), SettingValueWidth, KeyRow,
                PictureSize, PictureSize);
            _pictureLetter = Ui.Label(portrait.transform, "", 44f, Ui.Main, TextAlignmentOptions.Center);
            Ui.Stretch(_pictureLetter.rectTransform);
            _picture = Ui.Empty(portrait.transform, "Steam").gameObject.AddComponent<RawImage>();
            _picture.raycastTarget = false;
            _picture.enabled = false;
            Ui.Stretch(_picture.rectTransform);
            _pictureLines = Ui.Empty(portrait.transform, "Lines").gameObject.AddComponent<RawImage>();
            _pictureLines.texture = DradeBex.UiKit.Scanline();
            _pictureLines.color = new Color(0f, 0f, 0f, 0.5f);
            _pictureLines.raycastTarget = false;
            Ui.Stretch(_pictureLines.rectTransform);
            Ui.Frame(portrait.transform, Ui.Main);
            var barcodeX = 1246f;
            _barcode = Ui.Place(Ui.Empty(body, "Barcode").gameObject.AddComponent<RawImage>(), barcodeX, 44f,
                BarcodeWidth, ReadyPipSize);
            _barcode.raycastTarget = false;
            _barcode.color = Ui.Ink;
            _employee = Ui.Place(Ui.Label(body, "", 14f, Ui.InkSoft, TextAlignmentOptions.TopRight), barcodeX - 20f, 78f,
                160f, 20f);
            _employee.characterSpacing = 2f;
            _rank = Ui.Place(Ui.Empty(body, "Rank"), 52f, 36f, 40f, 16f);
            _tenure = Ui.Place(Ui.Label(body, "", 15f, Ui.Main, TextAlignmentOptions.TopRight), PictureSize, 34f,
                62f, 18f);
            _rate = Ui.Place(Ui.Label(body, "", 17f, Ui.Main, TextAlignmentOptions.TopLeft, false, true), 0f, 128f,
                520f, LogLine);
            // -1 forces the next Rank call to draw the insignia.
            _rankLevel = -1;
            Centre((RectTransform)_xpBar.rectTransform.parent);
            Centre(_pointsBox);
        }

        // Moves the pivot to the centre without moving the box.
        static void Centre(RectTransform box)
        {
            // Moving the pivot shifts the box, so anchoredPosition is moved back by the pivot
            // change times the size. A pivot of (0,1) on a 200 × 40 box shifts it by (100, -20).
            box.anchoredPosition += Vector2.Scale(new Vector2(0.5f, 0.5f) - box.pivot, box.sizeDelta);
            box.pivot = new Vector2(0.5f, 0.5f);
        }

        /// <summary>
        /// The steam portrait may arrive after the header does; this shows it, hiding the
        /// letter, once a texture is actually there — without rebuilding the rest of the header.
        /// </summary>
        static void PictureCame()
        {
            // Does nothing until the header exists and only while the picture is hidden with a
            // texture now present.
            if (_picture == null || _picture.enabled || _picture.texture == null) return;
            _picture.enabled = true;
            _pictureLetter.enabled = false;
        }

        /// <summary>
        /// Keeps the portrait in step with the player. It tiles the scanline overlay, requests a
        /// Steam picture when the player changes, and shows the picture or the initial letter
        /// depending on whether a texture is there.
        /// </summary>
        static void Picture(PlayerRecord me)
        {
            // The scanlines follow the canvas scale so they keep their size on screen.
            var unit = PictureSize * (_canvas != null ? _canvas.scaleFactor : 1f) / 3f;
            if (!Mathf.Approximately(_pictureLines.uvRect.height, unit))
                _pictureLines.uvRect = new Rect(0f, 0f, 1f, unit);
            // The picture is reset and requested again only when the player id changes.
            if (_pictureFor != me.Id)
            {
                _pictureFor = me.Id;
                _picture.texture = null;
                // The initial is the name's first character, or "?" for an empty name.
                _pictureLetter.text = !string.IsNullOrEmpty(me.Name) ? me.Name.Substring(0, 1).ToUpperInvariant() : "?";
                var steam = SteamIdOf(me);
                if (steam != 0UL)
                {
                    try
                    {
                        // A failure is logged as a warning and the letter stays in place.
                        HUDManager.FillImageWithSteamProfile(_picture, (Steamworks.SteamId)steam, true);
                    }
                    catch (Exception error)
                    {
                        Plugin.Log.LogWarning("Career screen: no Steam picture: " + error.Message);
                    }
                }
            }
            // This is checked on every call because the Steam texture can arrive after the
            // request.
            var has = _picture.texture != null;
            if (_picture.enabled != has) _picture.enabled = has;
            _pictureLetter.enabled = !has;
        }

        /// <summary>
        /// Returns the number after a leading "s" in the record id, so "s123" gives 123. It returns
        /// 0 when Steam is disabled, there is no network manager, or the id is null, lacks the
        /// prefix or does not parse.
        /// </summary>
        static ulong SteamIdOf(PlayerRecord record)
        {
            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.disableSteam
                || record.Id == null || !record.Id.StartsWith("s")) return 0UL;
            return ulong.TryParse(record.Id.Substring(1), out var id) ? id : 0UL;
        }

        static void Badge(PlayerRecord me)
        {
            // The barcode texture is made again only for a new id, while the employee number is
            // refreshed on every call.
            if (_barcodeFor != me.Id)
            {
                _barcodeFor = me.Id;
                _barcode.texture = Icons.Barcode(me.Id);
            }
            _employee.text = Icons.EmployeeNumber(me.Id, me.Department);
        }

        static void Rank(PlayerRecord me)
        {
            // One mark per four days of tenure, five at most.
            var marks = Mathf.Clamp(me.Tenure / 4, 0, 5);
            // For example, 9 days of tenure give 2 marks and 30 days give 5.
            _tenure.text = marks > 0 ? string.Concat(Enumerable.Repeat(DradeBex.UiKit.Glyph('›'), marks)) : "";
            // During a debrief the insignia follows the level being shown, not the final one.
            var level = _debriefing ? _debriefShownLevel : me.Level;
            // The insignia is redrawn only when the level changes or none exists yet; the old one
            // is destroyed first.
            if (_rankLevel == level && _rankMark != null) return;
            _rankLevel = level;
            if (_rankMark != null) UnityEngine.Object.Destroy(_rankMark.gameObject);
            _rankMark = Ceremony.DrawInsignia(_rank, level, Ui.Main, 3f);
            _rankMark.anchorMin = _rankMark.anchorMax = new Vector2(0f, 0.5f);
            _rankMark.anchoredPosition = Vector2.zero;
        }
    }
}
