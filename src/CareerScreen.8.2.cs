using System;
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex
{
    internal static partial class CareerScreen
    {
        /// <summary>
        /// Sets built before anything else, so the caller never falls back to another view once
        /// this one starts drawing.
        /// </summary>
        private static void ViewFile(PlayerRecord me, ref bool built)
        {
            built = true;

            float right = _body.rect.width;
            float deskH = _body.rect.height;
            string dot = UiKit.Glyph('·');

            Image card = Ui.Place(Ui.Panel(_body, "Personnel card", Ui.Surface), 0, 0, 360, deskH);
            Transform doc = card.transform;
            Ui.Frame(doc, Ui.Line);

            TextMeshProUGUI head = Ui.Place(Ui.Label(doc, "PERSONNEL FILE", 14, Ui.Main, TextAlignmentOptions.TopLeft), 20, 16, 320, 20);
            head.characterSpacing = 4;

            RectTransform pic = Ui.Place(Ui.Panel(doc, "Picture", Ui.Shade(0.16f)), 20, KeyRow, 168, 168).rectTransform;

            RawImage steam = Ui.Empty(pic, "Steam").gameObject.AddComponent<RawImage>();
            Ui.Stretch(steam.rectTransform);
            steam.rectTransform.offsetMin = new Vector2(3, 3);
            steam.rectTransform.offsetMax = new Vector2(-3, -3);
            steam.raycastTarget = false;
            // The picture is used only while its source image is enabled. Otherwise the frame
            // shows the first letter of the name instead.
            steam.texture = _picture != null && _picture.enabled ? (Texture)_picture.texture : null;
            steam.enabled = steam.texture != null;

            if (!steam.enabled)
            {
                string initial = string.IsNullOrEmpty(me.Name) ? "?" : me.Name.Substring(0, 1).ToUpperInvariant();
                Ui.Stretch(Ui.Label(pic, initial, 72, Ui.Main, TextAlignmentOptions.Center).rectTransform);
            }

            RawImage scan = Ui.Empty(pic, "Scanlines").gameObject.AddComponent<RawImage>();
            Ui.Stretch(scan.rectTransform);
            scan.texture = Ui.ScanlineTexture();
            scan.raycastTarget = false;
            // The height of 56 tiles the scanline texture 56 times down the picture rather than
            // stretching one copy over it.
            scan.uvRect = new Rect(0, 0, 1, 56);

            Ui.Frame(pic, Ui.Line);

            float by = 228;
            TextMeshProUGUI nameText = Ui.Place(Ui.Label(doc, (me.Name ?? "").ToUpperInvariant(), Gap, Ui.Ink, TextAlignmentOptions.TopLeft), 20, by, 320, InfoPad);
            nameText.overflowMode = TextOverflowModes.Ellipsis;
            by += 32;
            TextMeshProUGUI title = Ui.Place(Ui.Label(doc, Levels.Title(me.Level), 16, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true), 20, by, 320, 22);
            title.overflowMode = TextOverflowModes.Ellipsis;
            by += InfoPad;

            // One rank for every 4 quotas, capped at 5. For example, tenure 9 gives II and tenure
            // 30 gives V. Below 4, the row shows the plain quota count instead.
            int observed = Mathf.Clamp(me.Tenure / 4, 0, 5);
            // The best level shown is never below the current level, even if BestLevel has fallen
            // behind.
            int bestSeen = Mathf.Max(me.BestLevel, me.Level);
            int pointsEarned = Host.VeteranPoints(me);
            var rows = new List<(string Label, string Value)>
            {
                ("EMPLOYEE NO.", Icons.EmployeeNumber(me.Id, me.Department)),
                ("DEPARTMENT", me.Department != "" ? me.Department.ToUpperInvariant() : "NONE"),
                ("BADGE", Records.BadgeName(me.Badge) is string worn && worn != "" ? worn : "NONE"),
                ("TENURE", observed > 0
                    ? Records.Roman(observed) + Records.Chevrons(me) + " (" + me.Tenure + ")"
                    : me.Tenure + " QUOTA" + (me.Tenure == 1 ? "" : "S")),
                ("BEST LEVEL", pointsEarned > 0
                    ? bestSeen + " " + dot + " VETERAN +" + pointsEarned
                    : bestSeen.ToString()),
            };

            foreach ((string label, string value) in rows)
            {
                FileRow(doc, label, value, 20, by, 320, Gap, 14);
                by += LogLine;
            }

            Ui.Place(Ui.Label(doc, "Kept on this PC. Editing it changes nothing in play.", 13, Ui.InkFaint, TextAlignmentOptions.TopLeft, true, true), 20, deskH - 44, 320, 36);

            // Two equal columns share the space left between the 360 card and the 380 moon list,
            // less 90 for gaps. With a body 1200 wide, each is 185.
            float colW = (right - 360 - 380 - 90) / 2;
            float x = 390;
            float cy = 0;

            Head("RECORDS", x, ref cy, colW);
            foreach ((string label, string value) in Records.RecordLines())
            {
                FileRow(_body, label, value, x, cy, colW, LogLine, 15);
                cy += ReadyPipSize;
            }
            cy += 10;

            Head("HOW YOU USUALLY DIE", x, ref cy, colW);
            List<Tally> deaths = Records.TopDeaths();
            if (deaths.Count == 0)
            {
                Ui.Place(Ui.Label(_body, "No deaths on file. Yet.", 15, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true), x, cy, colW, Gap);
                cy += ReadyPipSize;
            }

            foreach (Tally cause in deaths)
            {
                FileRow(_body, cause.Key.ToUpperInvariant(), cause.Count + "x", x, cy, colW, LogLine, 15);
                cy += ReadyPipSize;
            }

            float tx = x + colW + InfoPad;
            float ty = 0;
            Head("TOTALS", tx, ref ty, colW);
            foreach ((string label, string value) in Records.TotalLines())
            {
                FileRow(_body, label, value, tx, ty, colW, LogLine, 15);
                ty += ReadyPipSize;
            }

            float mx = right - 380;
            float my = 0;
            Head("MOONS", mx, ref my, 380);

            // Sorted by days, most first, so moons[0] holds the largest count that scales the
            // bars.
            List<MoonFile> moons = Career.Data.Moons.OrderByDescending(unit => unit.Days).ToList();
            if (moons.Count == 0)
            {
                Ui.Place(Ui.Label(_body, "Moon dossiers fill in as you work them.", 15, Ui.InkSoft, TextAlignmentOptions.TopLeft, false, true), mx, my, 380, Gap);
            }

            // Kept at 1 or more so the bar ratio below never divides by zero when there are no
            // moons or the top one has 0 days.
            int biggest = Math.Max(1, moons.Count > 0 ? moons[0].Days : 1);
            // Each moon takes 40 rows of height. This is how many fit below the heading, and it is
            // at least 1 even on a short desk.
            int shown = Mathf.Max(1, Mathf.FloorToInt((deskH - my - LogLine) / 40f));

            foreach (MoonFile moon in moons.Take(shown))
            {
                TextMeshProUGUI moonName = Ui.Place(Ui.Label(_body, moon.Name, 15, Ui.Ink), mx, my, 230, 20);
                moonName.overflowMode = TextOverflowModes.Ellipsis;
                Ui.Place(Ui.Label(_body, moon.Days + " DAY" + (moon.Days == 1 ? "" : "S"), 14, Ui.Main, TextAlignmentOptions.TopRight), mx + 380 - 150, my, 150, 20);

                // Ten-segment bar scaled to the busiest moon, rounded up, with at least one lit.
                // For example, 7 of 20 days gives ceil(3.5) = 4.
                int on = Mathf.Clamp(Mathf.CeilToInt(10f * moon.Days / biggest), 1, 10);
                for (int i = 0; i < 10; i++)
                {
                    Ui.Place(Ui.Panel(_body, "Bar", i < on ? Ui.Main : Ui.Track), mx + i * 11, my + Gap, 8, 8);
                }

                Ui.Place(Ui.Label(_body, "BEST $" + moon.BestHaul + " " + dot + " " + (moon.Deaths > 0 ? "DIED " + moon.Deaths + "x" : "NO DEATHS"), TileGap, Ui.InkSoft, TextAlignmentOptions.TopLeft), mx + 120, my + 20, 260, 16);

                my += 40;
            }

            // Counts the moons trimmed by the height limit.
            if (moons.Count > shown)
            {
                Ui.Place(Ui.Label(_body, "+" + (moons.Count - shown) + " MORE", TileGap, Ui.InkFaint, TextAlignmentOptions.TopLeft), mx, my, 380, 16);
            }
        }

        private static void ViewBadges(PlayerRecord me, ref bool built)
        {
            built = true;

            float right = _body.rect.width;
            string worn        = Records.BadgeName(me.Badge);
            int    earnedCount = Records.Badges.Count(Records.Earned);

            TextMeshProUGUI summary = Ui.Place(Ui.Label(_body, worn != "" ? "WEARING " + UiKit.Glyph('·') + " " + worn : "NO BADGE WORN", 18, worn != "" ? Ui.Main : Ui.InkSoft, TextAlignmentOptions.TopLeft), 0, 4, 500, Gap);
            summary.characterSpacing = 2;

            Ui.Place(Ui.Label(_body, earnedCount + " OF " + Records.Badges.Count + " EARNED. A badge worn shows on your name tag, in the crew list and on the plaque.", 14, Ui.InkFaint, TextAlignmentOptions.TopRight, false, true), 500, 8, right - 500, 20);

            // Four cards per row. The 36 is taken off the width before dividing to leave room for
            // the gaps between them.
            float cardW = (right - 36) / 4;
            float cardH = PictureSize;

            int index = 0;
            foreach (Records.BadgeInfo badge in Records.Badges)
            {
                BadgeTile(me, badge, index % 4 * (cardW + TileGap), 40 + index / 4 * (cardH + 10), cardW, cardH);
                index++;
            }

            // Earned badges are marked seen only after the grid is built, once this view is
            // actually open.
            foreach (Records.BadgeInfo kind in Records.Badges)
            {
                if (Records.Earned(kind))
                {
                    Career.MarkSeen("badge:" + kind.Id);
                }
            }
        }

        private static void ViewPhotos(PlayerRecord me, ref bool built)
        {
            built = true;
            // An open photo replaces the whole grid until it is closed.
            if (_photoShown != null)
            {
                PhotoViewer();
                return;
            }

            float right = _body.rect.width;
            float bottom = _body.rect.height;
            // Reversed so the last stored photo comes first.
            List<PhotoFile> mine = Career.Data.Photos.AsEnumerable().Reverse().ToList();
            List<CrewPhoto> crew = PhotoShare.Crew;
            string dot = UiKit.Glyph('·');

            TextMeshProUGUI summary = Ui.Place(Ui.Label(_body, "LAST PHOTOS " + dot + " " + mine.Count + " OF " + Settings.PhotosKept.Value + " KEPT " + dot + " CLICK ONE TO VIEW OR SHARE IT", 14, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0, 4, right, 20);
            summary.characterSpacing = 3;

            if (mine.Count == 0 && crew.Count == 0)
            {
                EmptyView(Settings.LastPhotos.Value ? "No photos yet. When you die, your suit cam keeps the last thing you saw here." : "Last photos are off in BrariDex's settings.");
                return;
            }

            // Each card is 240 wide on a 252 stride. The extra TileGap lets the last column drop
            // its trailing gap. There is always at least one column.
            int columns = Mathf.Max(1, Mathf.FloorToInt((right + TileGap) / 252f));
            float stride   = 194;
            // Ceiling division. For example, 5 photos in 3 columns make 2 rows, and 0 photos make
            // 0.
            int Rows(int count) => (count + columns - 1) / columns;

            // The two headings are counted only when crew photos exist, matching the layout below.
            float height = (crew.Count > 0 ? ReadyPipSize + Rows(crew.Count) * stride + ReadyPipSize : 0) + Rows(mine.Count) * stride;

            RectTransform area = Scroller(_body, 0, 34, right, bottom - 34, height, out _);
            float y = 0;

            if (crew.Count > 0)
            {
                TextMeshProUGUI heading = Ui.Place(Ui.Label(area, "SHARED BY YOUR CREW", 13, Ui.Main, TextAlignmentOptions.TopLeft), 0, y + 4, right, 18);
                heading.characterSpacing = 4;
                y += ReadyPipSize;

                for (int i = 0; i < crew.Count; i++)
                {
                    CrewPhoto    snap = crew[i];
                    RectTransform card = PhotoFrame(area, snap.Picture, i % columns * 252f, y + i / columns * stride, 240, 144, snap.Name + " " + dot + " " + snap.Caption, snap.Why);
                    Clickable(card, snap);

                    if (!snap.Seen)
                    {
                        // Gold dot in the card's top-right corner for a crew photo not yet seen.
                        Ui.Place(Ui.Panel(area, "New", Hud.Gold), i % columns * 252f + 240 - 14, y + i / columns * stride + 6, 8, 8);
                    }
                }

                y += Rows(crew.Count) * stride;

                TextMeshProUGUI mine2 = Ui.Place(Ui.Label(area, "YOURS", 13, Ui.Main, TextAlignmentOptions.TopLeft), 0, y + 4, right, 18);
                mine2.characterSpacing = 4;
                y += ReadyPipSize;
            }

            for (int i = 0; i < mine.Count; i++)
            {
                Clickable(PhotoFrame(area, mine[i], i % columns * 252f, y + i / columns * stride, 240, 144, true), mine[i]);
            }
        }

        private static void BuildReportsTab(PlayerRecord me)
        {
            // A view that reports it could not be built is added to Missing, so the switcher hides
            // it, and the tab falls back to Today.
            if (_reportsView == CareerScreen.View.Log)
            {
                bool shown = false;
                ViewLog(me, ref shown);
                if (shown) return;
                Missing.Add(CareerScreen.View.Log);
                _reportsView = CareerScreen.View.Today;
            }

            if (_reportsView == CareerScreen.View.Review)
            {
                bool shown = false;
                ViewReview(me, ref shown);
                if (shown) return;
                Missing.Add(CareerScreen.View.Review);
                _reportsView = CareerScreen.View.Today;
            }

            BuildReports(me);
            // Remembering the newest report clears the Today pip until a different report object
            // arrives.
            if (Client.Reports.Count > 0) _seenReport = Client.Reports[0];
        }

        private static void BuildCareerTab(PlayerRecord me)
        {
            bool shown = false;
            switch (_careerView)
            {
                case View.File:   ViewFile(me, ref shown);   break;
                case View.Badges: ViewBadges(me, ref shown); break;
                case View.Photos: ViewPhotos(me, ref shown); break;
            }
            // Anything not built here falls through to Achievements, which is never added to
            // Missing, so the tab always shows something.
            if (shown) return;

            if (_careerView != View.Achievements) Missing.Add(_careerView);
            _careerView = View.Achievements;
            BuildAchievements();
            // Achievements are marked seen only when that view is the one on screen.
            foreach (Achievement achievement in Career.All)
            {
                if (Career.IsDone(achievement)) Career.MarkSeen("ach:" + achievement.Id);
            }
        }

        private static void Views()
        {
            bool reports = _tab == Tab.Today;
            View current = reports ? _reportsView : _careerView;
            float x      = 0;
            int   tabs   = 0;

            // Views in Missing get no button, and x only advances for the buttons drawn.
            foreach ((View value, string text) in reports ? ReportViews : CareerViews)
            {
                if (Missing.Contains(value)) continue;

                View route = value;
                HoverTile tab = Ui.MenuButton(_views, text, 14, () =>
                {
                    // Clicking the current view does nothing, unless a photo is open. In that case
                    // it closes the photo and rebuilds.
                    if ((reports ? _reportsView == route : _careerView == route) && _photoShown == null) return;
                    _photoShown = null;
                    if (reports) _reportsView = route; else _careerView = route;
                    _tabChanged = true;
                    Sfx.Play(Cue.Press);
                    Refresh();
                }, false, true);
                Highlight(tab, value == current);

                TextMeshProUGUI label = tab.GetComponentInChildren<TextMeshProUGUI>();
                label.characterSpacing = 3;
                float width = label.GetPreferredValues(text).x + InfoPad;

                Ui.Place(tab.Fill, x, 0, width, ReadyPipSize);
                tab.Init();
                x    += width + 8;
                tabs += 1;
            }

            // One button alone switches nothing, so the row is cleared.
            if (tabs < 2) Ui.Clear(_views);
        }

        private static void EmptyView(string text)
        {
            Ui.Place(Ui.Label(_body, text, 20, Ui.InkSoft, TextAlignmentOptions.Center, true, true), 0, 120, _body.rect.width, 60);
        }

        // The Crew tab has the pip when you can commend someone.
        private static void CrewPip(ref bool warn)
        {
            if (CanCommend(Client.Me)) warn = true;
        }

        private static void MarkTabs(PlayerRecord me)
        {
            bool crew = false;
            CrewPip(ref crew);
            bool fresh = false;
            foreach (Achievement achievement in Career.All)
            {
                if (!Career.IsDone(achievement)) continue;
                if (Career.IsSeen("ach:" + achievement.Id)) continue;
                fresh = true;
                break;
            }

            // During a draft the pip means points are waiting. Otherwise it means no department
            // has been picked yet.
            Pip(Tab.Tree,  Client.Latest.Draft ? me.Waiting > 0 : me.Department == "",                 Ui.Warn);
            Pip(Tab.Crew,  crew,                                                                         Ui.Warn);
            Pip(Tab.Today, Client.Reports.Count > 0 && !ReferenceEquals(Client.Reports[0], _seenReport), Ui.Main);
            Pip(Tab.Achievements, fresh,                                                                 Ui.Main);
        }

        private static void Pip(Tab tab, bool on, Color color)
        {
            if (!TabPips.TryGetValue(tab, out Image pip)) return;
            // The tab being viewed never shows its own pip.
            pip.enabled = on && tab != _tab;
            pip.color   = color;
        }

        private static void Wipe()
        {
            // With effects off, the mask is never enabled and tiles appear in place.
            if (Fx.Mode == FxMode.Off) return;

            _wipeStart       = Time.unscaledTime;
            _wipeMask.enabled = true;
            // Top padding equal to the full height starts the body fully masked.
            _wipeMask.padding = new Vector4(0, _body.rect.height, 0, 0);

            int index = 0;
            foreach (HoverTile tile in Tiles.Values)
            {
                // Tiles that already carry a DealIn are skipped so a second wipe doesn't stack
                // another slide.
                if (tile == null || tile.GetComponent<DealIn>() != null) continue;

                DealIn slide    = tile.gameObject.AddComponent<DealIn>();
                slide.Distance  = 6;
                slide.Duration  = WipeTime;
                // The slides start after the wipe. The stagger stops growing after the sixth tile,
                // adding at most 0.072 s.
                slide.Delay     = WipeTime + 0.012f * Mathf.Min(index, 6);
                index++;
            }
        }

        private static TilePart Part(string id)
        {
            // Parts are created on first use, so callers always get one to write into.
            if (!Parts.TryGetValue(id, out TilePart part)) Parts[id] = part = new TilePart();
            return part;
        }

        private static void Refusal(string id, string reason)
        {
            // Empty reasons are ignored, so an earlier refusal stays.
            if (!string.IsNullOrEmpty(reason)) Part(id).Refusal = reason;
        }

        private static HoverTile NewTile(string id, float x, float y, float width, float height)
        {
            RectTransform rect = Ui.Place(Ui.Empty(_body, "Tile"), x, y, width, height);
            Image fill = Ui.Panel(rect, "Fill", Ui.Surface);
            Ui.Stretch(fill.rectTransform);
            fill.raycastTarget = true;

            HoverTile tile = rect.gameObject.AddComponent<HoverTile>();
            tile.Fill = fill;
            tile.Normal = Ui.Surface;
            tile.Hover = Ui.SurfaceHover;
            tile.Frame = Ui.Frame(fill.transform);
            tile.FrameNormal = Ui.Line;
            tile.FrameHover = Ui.Main;
            tile.OnPress = () => Press(id);
            tile.Init();

            Tiles[id] = tile;
            return tile;
        }

        private static void Press(string id)
        {
            // Set before Select so pressing the tile already selected still counts as a pick.
            _pressed = true;
            _refusedThisPress = false;
            Sfx.Play(Cue.Press);
            Select(id);

            _holdId    = id;
            _holdStart = Time.unscaledTime;
            _holdSpent = false;
        }

        private static void Asked(string id)
        {
            _askedId = id;
            _askedAt = Time.unscaledTime;
        }

        private static void Select(string id)
        {
            Movable();

            // Consumed here, so only the select right after a press sees it.
            bool picked = _pressed || id != _shownSelection;
            _pressed = false;

            _selected = id;
            foreach (KeyValuePair<string, HoverTile> pair in Tiles)
            {
                // The selected tile keeps a raised base colour that survives the pointer leaving
                // it.
                pair.Value.Normal = pair.Key == id ? Ui.SurfaceHigh : Ui.Surface;
            }

            if (id != null && Tiles.TryGetValue(id, out HoverTile tile) && tile != null)
            {
                // The rig animates only when the selection moves to a different tile. Reselecting
                // the same tile snaps it.
                _selectRig.Attach((RectTransform)tile.transform, picked && id != _shownSelection);
                PointAt(id, picked && id != _shownSelection);
            }
            else
            {
                _selectRig.Hide();
                PointAt(null, false);
            }
            _shownSelection = id;

            // Hides the hover rig when it sits on the tile just selected.
            ShowHover(false);
            Info(id);
        }

        private static void ShowHover(bool animate)
        {
            if (_hoverId == null || _hoverId == _selected || !Tiles.TryGetValue(_hoverId, out HoverTile tile) || tile == null)
            {
                _hoverRig.Hide();
                return;
            }
            _hoverRig.Attach((RectTransform)tile.transform, animate);
        }

        private static void Hover(float now)
        {
            string over = null;
            foreach (KeyValuePair<string, HoverTile> pair in Tiles)
            {
                // Only the first tile reporting Over counts.
                if (pair.Value != null && pair.Value.Over) { over = pair.Key; break; }
            }

            if (over != _hoverId)
            {
                _hoverId    = over;
                _hoverSince = now;
                _hoverBlip  = over != null;
                ShowHover(true);
            }

            // The hover sound waits SegmentStep on one tile, so sweeping across tiles doesn't blip
            // each one. Leaving to empty space plays nothing.
            if (_hoverBlip && now - _hoverSince >= SegmentStep)
            {
                _hoverBlip = false;
                Sfx.Hover(0.3f);
            }
        }

        // A hand on the selected tile. It's reparented into the tile while it's showing and
        // stowed when the selection leaves, with the part name sliding in beside it.
        private static void PointAt(string id, bool animate)
        {
            // The previous tile's name and icon are returned to rest before the hand moves.
            Unslide();

            if (id == null || !Parts.TryGetValue(id, out TilePart part) || part.Name == null || !Tiles.TryGetValue(id, out HoverTile tile))
            {
                // With no tile or no name part, the hand is stowed rather than left on an old
                // tile.
                Stow(_cursor.transform);
                return;
            }

            _cursor.transform.SetParent(tile.Fill.transform, false);
            _cursor.gameObject.SetActive(true);

            RectTransform name = part.Name.rectTransform;
            // The hand is lined up with the name's row and height, 6 in from the left.
            Ui.Place(_cursor, 6, -name.anchoredPosition.y, 16, name.sizeDelta.y);

            _slid    = part;
            // Rest positions are read after Unslide and before any shift, so Slide always offsets
            // from where the text sat unshifted.
            part.NameX = name.anchoredPosition.x;
            if (part.Icon != null) part.IconX = part.Icon.anchoredPosition.x;
            Slide(part, 0);

            if (animate && Fx.Mode != FxMode.Off)
            {
                Fx.Run(part.Name, WipeTime, t => Slide(part, t), Ease.OutCubic);
            }
            else
            {
                Slide(part, 1);
            }
        }

        private static void Slide(TilePart part, float t)
        {
            if (part.Name == null) return;

            RectTransform name = part.Name.rectTransform;
            // At t = 1 the name sits 6 further right and the icon 8. Both are rounded to whole
            // pixels.
            name.anchoredPosition = new Vector2(part.NameX + Mathf.Round(6 * t), name.anchoredPosition.y);

            if (part.Icon != null)
            {
                part.Icon.anchoredPosition = new Vector2(part.IconX + Mathf.Round(8 * t), part.Icon.anchoredPosition.y);
            }

            // The hand fades in while the name slides.
            if (ReferenceEquals(_slid, part)) _cursor.alpha = t;
        }

        private static void Unslide()
        {
            if (_slid == null) return;

            TilePart part = _slid;
            // Cleared before the reset, so Slide leaves the hand's alpha alone for a part no
            // longer pointed at.
            _slid = null;
            if (part.Name == null) return;

            // Stops any running slide so it can't push the name back out after the reset.
            Fx.CancelAll(part.Name);
            Slide(part, 0);
        }

        // The info block rebuilds whenever what it would say changes or another tile is chosen.
        private static void Info(string id)
        {
            PlayerRecord me = Client.Me;
            if (me == null || !_info.gameObject.activeSelf) return;

            string key = InfoKey(id, me);
            bool chosen = id != _infoShownId;
            // Same tile, same key and content already built means there is nothing to redraw.
            if (!chosen && key == _infoKey && _info.childCount > 0) return;

            _infoShownId = id;
            _infoKey     = key;

            ClearInfo();
            ShowInfo(id);
            // The block is reparented before Print so the tile's name isn't read from stale text.
            _crt?.Adopt(_info);
            Print(chosen);
        }

        private static void ClearInfo()
        {
            Stow(_block.transform);
            _blockText = null;
            _chartNext = null;
            Ui.Clear(_info);
        }

        // Everything the info block puts on screen, taken from what it'll say here and now.
        private static string InfoKey(string id, PlayerRecord me)
        {
            var key = new System.Text.StringBuilder(id ?? "");
            key.Append('|').Append(UiEvents.Masked(me)).Append('|').Append(Client.Latest.InOrbit).Append(Client.Latest.Draft).Append(Client.Latest.SlotLimit);
            // Department and online state of every player go into the key, so any crew change
            // rebuilds the block.
            foreach (PlayerRecord player in Client.Latest.Players) key.Append('|').Append(player.Department).Append(player.Online);
            key.Append('|').Append(Career.Data.Done.Count);
            return key.ToString();
        }

        // The title types out first, then the description; the other parts fade in after.
        private static void Print(bool fresh)
        {
            if (_info.childCount == 0) return;

            // Only the last child of the info block is read. Its first two text components are
            // taken as title and description.
            Transform dialog = _info.GetChild(_info.childCount - 1);
            TextMeshProUGUI title = null, description = null;
            for (int i = 0; i < dialog.childCount && description == null; i++)
            {
                TextMeshProUGUI text = dialog.GetChild(i).GetComponent<TextMeshProUGUI>();
                if (text == null) continue;
                if (title == null) title = text; else description = text;
            }

            _blockText  = description;
            _blockIndex = -2;
            if (description != null)
            {
                // The block marker rides inside the description so it moves with that text.
                _block.transform.SetParent(description.transform, false);
                _block.gameObject.SetActive(true);
                description.ForceMeshUpdate();
            }

            // Reopening the same tile or running with effects off leaves the text fully shown.
            if (!fresh || Fx.Mode == FxMode.Off || !dialog.gameObject.activeInHierarchy) return;

            // Only the very first print in a session uses rate 3.
            int rate      = _firstPrint ? 3 : 0;
            _firstPrint   = false;
            // At 400 characters a second, a 40-character title takes 0.1 s, and the description
            // starts then.
            float titleAt = title != null ? title.text.Length / 400f : 0;
            float descAt  = description != null ? description.text.Length / 400f : 0;

            if (title != null) Fx.Type(title, 400f, 0, rate, null, RefuseAfter);
            if (description != null) Fx.Type(description, 400f, titleAt, rate, null, RefuseAfter);

            int step = 0;
            for (int i = 0; i < dialog.childCount; i++)
            {
                Transform child = dialog.GetChild(i);
                Graphic parent = child.GetComponent<Graphic>();
                // Title, description and the outline are skipped here because they are typed out
                // or stay visible.
                if (parent == title || parent == description || child.name == "Outline") continue;

                float at = child.name == "Mark" || child.name == "Level"
                    ? titleAt + descAt + 0.035f * (step++ / 2)
                    : titleAt;

                CanvasGroup group = child.gameObject.AddComponent<CanvasGroup>();
                group.alpha = 0;
                // The group may be destroyed by a rebuild before the fade ends, hence the null
                // check.
                Fx.Run(null, 0.18f, t => { if (group != null) group.alpha = t; }, Ease.OutCubic, at);
            }
        }
    }
}
