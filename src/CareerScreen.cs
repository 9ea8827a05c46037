/*
 * Builds the crew page of the career screen inside _body. Each builder takes a running vertical
 * offset y, places its pieces below it and moves y down, so the order of the calls sets the order
 * on screen: column labels, one row per online teammate, the clicked teammate's profile card, the
 * hall and stamps lines, the commendation picker, a joint-ops panel when space is left, and a line
 * for players who are away. The data comes from Client.Latest each time the page is built. A click
 * only toggles a static selection (_profileId or _commendTarget), plays a sound and calls Refresh,
 * so the choice lasts between builds only in those fields. The other static fields hold state that
 * this page does not use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DradeBex;
using static DradeBex.Fx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex;

internal static partial class CareerScreen
{
    private const float ReadyPipSize = 28f;
    private const float ReadyPipStep = 34f;
    /// <summary>
    /// Id of the teammate whose profile card is open, or null for none. Clicking the same row a
    /// second time sets it back to null.
    /// </summary>
    private static string _profileId;


    private static TextMeshProUGUI _readyStatus;
    private static string _readyLine;
    private static ReadyPip _readyHover;
    private static bool _allReady;

    private static bool _perkAside;


    private static List<DraftCard> _testOffer;
    private static bool _testPromotion;
    private static bool _skipDeal;

    private static string _takeHand;
    private static float _takeAt;

    private static bool _scanning;
    private static string _scanHand;

    private static string _cursorFor;

    private static HoverTile _rerollButton;
    private const float TokenX = 104f;
    private const float TokenStep = 14f;
    private static bool _skipDealFlip;
    private static string _joinName;
    private static string _joinFrom;
    private static float _joinAt;
    private static object _photoShown;
    private static PhotoFile _confirmDeletePhoto;
    private static string _shareNote;
    private static int _photoPage;
    private const int PhotosPerPage = 36;
    private static ClipPlayer _viewerPlayer;
    private static RectTransform _viewerScrubTrack, _viewerScrubFill, _viewerVolFill;
    private static TextMeshProUGUI _viewerTime, _viewerPauseLbl, _viewerLoopLbl, _viewerSpeedLbl, _viewerVolLbl;

    private static RawImage _picture, _pictureLines, _barcode;
    private static TextMeshProUGUI _pictureLetter, _employee, _rate, _tenure, _nextPerk;
    private const float PictureSize = 96f;
    private const float HeaderShift = PictureSize + 16f;
    private const float BarcodeWidth = 140f;
    private static Image _departmentIcon;
    private static RectTransform _rank;
    private static RectTransform _rankMark;
    private static string _pictureFor, _barcodeFor;
    private static bool _nameTyped;

    private const float LogLine = 26f;
    private const float LogRate = 40f;
    private const float LogTypeLimit = 2f;
    private static bool _logMine;
    private static bool _showNotice;
    private static bool _logHooked;
    private static int _logTyped;
    private static Notice _noticePrinted;
    private const float LineGap = 0.06f;

    private static PlayerRecord _debriefFrom;
    private static DayReport _debriefSeen;
    private static bool _debriefPending, _debriefQuota, _debriefing, _debriefDecrypted;
    private static float _debriefCame, _debriefStart, _debriefEnd, _debriefFillEnd;
    private static int _debriefShownLevel;
    private static int _debriefPointsFrom, _debriefPointsTo, _debriefLevelsDone;
    private static float _debriefPoints;

    private const float SegmentStep = 0.04f;
    private const float BarsFrom = 0.15f;
    private const float CharsPerSecond = 50f;
    private const float CrewStep = 0.15f, ReviewLongest = 5.8f;
    private const float GradeBox = 180f;

    private static DayReport _reviewReport, _reviewKnown;
    private static bool _reviewPending;
    private static float _reviewCame;
    private static int _reviewTicks, _reviewKeys, _reviewCrew;
    private static bool _reviewGraded;
    private static CanvasGroup _reviewGradeGroup;
    private static CanvasGroup _reviewWriteUps;
    private static RectTransform _reviewGrade;
    private static Image _reviewFlash;
    private static TextMeshProUGUI _reviewFeedback;
    private static float _reviewGradeAt, _reviewTypeAt, _reviewCrewAt;
    private static float _reviewEnd;
    private static Vector2 _reviewGradeHome;

    /// <summary>
    /// Teammate picked in the commendation picker, or null. CrewExtras clears it whenever that
    /// teammate is not among the eligible coworkers.
    /// </summary>
    private static string _commendTarget;

    private const float Width = 1700, Height = 980, Pad = 40;
    private const float InfoWidth = 540;
    private const float Gap = 24;
    private const float BodyTop = 250;
    private const float FooterHeight = 92;
    private const float TileHeight = 80;
    private const float TileGap = 12;
    private const float InfoPad = 30;
    private const float XpBarX = 14;
    private const float XpBarWidth = 100;
    private const float TabY = 176, TabWidth = 214, TabStep = 226;
    private const float ViewsHeight = 38;

    private static Canvas _canvas;
    private static CanvasGroup _group;
    private static RectTransform _frame, _window, _content, _body, _info, _footer, _views, _fx, _pointsBox;
    private static RectMask2D _wipeMask;
    private static TextMeshProUGUI _name, _title, _level, _xp, _points, _pointsLabel, _department;
    private static string _dealtHand;
    private static Image _xpBar, _departmentChip, _tabBar;
    private static bool _open, _picking, _borrowing;
    private static string _selected;
    private static float _xpShown, _xpTarget;

    private const float HoldTime = 0.6f;
    private const float FlashTime = 0.35f;
    private const float CancelAfter = 0.25f;
    private const float RefuseAfter = 0.2f;

    private static string _holdId, _flashId;
    private static float _holdStart, _flashStart;
    private static bool _holdSpent;

    private static Anim _anim = Anim.None;
    private static bool _closing;
    private static float _animStart;
    private const float OpenTime = 0.22f;
    private static Crt _crt;

    private static bool _settingsOnly;
    private static bool _clipsOnly;

    private static Brackets _windowBrackets, _selectRig, _hoverRig;
    private static TextMeshProUGUI _cursor, _reason, _plus;
    private static RectTransform _charge, _ring;
    private static RawImage _chargeLines, _scanlines;
    private static Image _chargeEdge, _flash, _block, _pointsGlow, _pointsCursor;

    private static bool _repliesHooked;

    private static bool _changed, _dirty, _tabChanged;
    private static Color _builtColor;

    private static int _exits;
    private static float _gateSince;

    private const float GateLimit = 0.8f;

    private static DayReport _seenReport;

    private static bool _spendable;
    private const float WipeTime = 0.12f;

    private static bool _pressed;
    private static bool _refusedThisPress;
    private static string _askedId;
    private static string _shownSelection;
    private static string _hoverId;
    private static float _hoverSince;
    private static bool _hoverBlip;
    private static TilePart _slid;
    private static string _infoShownId;
    private static string _infoKey;
    private static bool _firstPrint;
    private static TextMeshProUGUI _blockText;
    private static Image _chartNext;
    private static Vector2 _tremble;
    private static RectTransform _trembled;
    private static float _nextTremble;
    private static Image _blinkPip;
    private static Color _blinkColor;
    private static string _testHoldId;
    private static float _testProgress;
    private static float _testUntil;
    private static Reply _pendingReply;
    private static string _lastDenied;
    private static Image _chipFlash;
    private static Color _chipColor;
    private const float FlightTime = 0.32f;
    private const float TokenGap = 0.06f;
    private static string _flightId;
    private static int _flightPip;
    private static bool _flightMax;
    private static float _xpFrom;
    private static float _xpTo;
    private static float _needFrom;
    private static float _needTo;
    private static float _xpStart;
    private static float _xpDuration;
    private static float _xpNextTick;
    private static int _xpLevel;
    private static bool _xpRolling;
    private static bool _xpSound;

    private const float SettingRow = 64f;
    private const float KeyRow = 46f;
    private const float SettingValueWidth = 200f;
    private const float AccordionHeaderHeight = 44f;
    private const float AccordionGap = 10f;
    private const float DrawerPad = 12f;
    private static Transform _settingsInto;
    private static float _settingsScrollY;
    private static float _hostScrollY;
    private static float _accordionScrollH;
    private static bool _accordionAnimating;
    private const float ArrowWidth = 34f;
    private static float _resetArmedUntil;

    private static void BuildCrew()
    {
        // Columns start at a fixed 70 and then at fractions of the body width, matched to labels
        // by index, so both arrays must keep the same length. With w = 1000 the x positions are
        // 70, 250, 360, 480, 765, 820 and 860.
        var w = _body.rect.width;
        var columns = new[] { 70f, w * 0.25f, w * 0.36f, w * 0.48f, w * 0.765f, w * 0.82f, w * 0.86f };
        var labels = new[] { "NAME", "DEPARTMENT", "LEVEL", "TITLE", "GRADE", "READY", "PING" };
        for (var i = 0; i < labels.Length; i++)
        {
            Ui.Place(Ui.Label(_body, labels[i], 14, Ui.InkSoft, TextAlignmentOptions.TopLeft), columns[i], 0, 300, 20).characterSpacing = 3;
        }

        // The first row starts 30 below the top, which clears the 20-high labels.
        var y = 30f;
        // Only online players get rows, highest level first. OrderByDescending is stable, so
        // players on the same level keep their order from Client.Latest.
        var players = Client.Latest.Players.Where(record => record.Online).OrderByDescending(record => record.Level).ToList();
        foreach (var record in players)
        {
            // Three layers share the same 58-high box: a background panel, the filled row, and a
            // see-through click panel added last. Because the click panel is the last sibling, it
            // gets the raycasts for the whole row.
            Ui.Place(Ui.Panel(_body, "Row", Ui.Surface), 0, y, w, 58f);
            var row = CrewList.NewRow(_body, record, w, 58f, true);
            Ui.Place(row.Rect, 0, y, w, 58f);
            CrewList.Fill(row, record);
            // The id is copied into a loop-local variable so that each click handler captures its
            // own player.
            var id = record.Id;
            var click = Ui.Place(Ui.Panel(_body, "Profile click", new Color(0, 0, 0, 0)), 0, y, w, 58f);
            click.raycastTarget = true;
            click.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                // Clicking the open row closes the card, and clicking any other row switches the
                // card to that player.
                _profileId = _profileId == id ? null : id;
                Sfx.Play(Cue.Press);
                Refresh();
            });
            // Each row is 58 high plus an 8 gap.
            y += 66f;
        }

        // The card is looked up only among online players, so a stored id for someone who went
        // offline shows no card.
        var card = players.FirstOrDefault(record => record.Id == _profileId);
        // The card starts 6 below the rows and pushes y down by its height plus 16.
        if (card != null)
            y += Profile(card, y + 6, w) + 16f;

        CrewExtras(w, ref y);

        // The joint-ops panel is added only if at least 160 units remain above a 40 margin at the
        // bottom. For a body 700 high, that means y must be 500 or less.
        if (y + 160 <= _body.rect.height - 40)
            y += JointOps.Panel(_body, y + 6, w) + 16f;

        // Players who are away are listed on one wrapping line, for example "Not here: A (level
        // 3), B (level 7)".
        var away = Client.Latest.Players.Where(record => !record.Online).ToList();
        if (away.Count > 0)
            Ui.Place(
                Ui.Label(_body, "Not here: " + string.Join(", ", away.Select(record => $"{record.Name} (level {record.Level})")),
                    17, Ui.InkFaint, TextAlignmentOptions.TopLeft, true, true),
                0, y + 10, w, 60);
    }

    // One player's profile card: their skills, upgrades and perks.
    private static float Profile(PlayerRecord record, float y, float width)
    {
        // Keeps only nodes with at least one level whose id Tree.Get resolves, and pairs each node
        // with its level count.
        var skills = record.Nodes.Where(level => level.Levels > 0)
            .Select(level => (node: Tree.Get(level.Node), levels: level.Levels))
            .Where(pair => pair.node != null).ToList();
        // Non-IsLgu nodes go on the skills line, and the level count is added only when the node
        // can have more than one level.
        var skillsLine = string.Join(", ", skills.Where(pair => !pair.node.IsLgu).Select(pair => pair.node.MaxLevels > 1 ? $"{pair.node.Label} {pair.levels}" : pair.node.Label));
        // IsLgu nodes go on the upgrades line and always show their level count.
        var upgradesLine = string.Join(", ", skills.Where(pair => pair.node.IsLgu).Select(pair => $"{pair.node.Label} {pair.levels}"));
        // A perk id with no known perk is shown as the raw id.
        var perks = string.Join(", ", record.Perks.Select(id => Perks.Get(id)?.Name ?? id));
        // The height is fixed: the header sits at 12 and three parts sit at 46, 86 and 126, each
        // 38 high, so the last ends at 164, inside 170. Adding a part would need a taller box.
        var height = 170f;
        var box = Ui.Place(Ui.Panel(_body, "Profile", Ui.Surface), 0, y, width, height);
        Ui.Frame(box.transform, Ui.Main, 1);
        var p = box.transform;
        // An empty department string is shown as NO DEPARTMENT.
        var head = $"PROFILE  ·  {(record.Name ?? "").ToUpperInvariant()}  ·  {(record.Department == "" ? "NO DEPARTMENT" : record.Department.ToUpperInvariant())}  ·  LEVEL {record.Level}  ·  {Levels.Title(record.Level)}";
        Ui.Place(Ui.Label(p, head, 17, Ui.Main, TextAlignmentOptions.TopLeft), 16, 12, width - 32, 24).characterSpacing = 2;
        // The first part starts at an offset of 46, just under the header.
        var line = 46f;
        // The local function writes to the card p and to the captured line, moving line down 40
        // after each part, so the parts stack in the order they are called.
        void Part(string kind, string text)
        {
            Ui.Place(Ui.Label(p, kind, 14, Ui.InkSoft, TextAlignmentOptions.TopLeft), 16, line + 2, 160, 20).characterSpacing = 3;
            // The kind label sits at x 16, and the text sits at 180 with a width of the
            // card width minus 200. Empty text shows "none yet" in faint ink.
            Ui.Place(Ui.Label(p, text.Length > 0 ? text : "none yet", 17, text.Length > 0 ? Ui.Ink : Ui.InkFaint, TextAlignmentOptions.TopLeft, true, true), 180f, line, width - 200f, 38f);
            line += 40;
        }
        Part("SKILLS", skillsLine);
        Part("UPGRADES", upgradesLine);
        Part("PERKS", perks);
        return height;
    }

    // The day's hall and stamps, then the commendation picker for a teammate
    // worked beside today.
    private static void CrewExtras(float width, ref float y)
    {
        var me = Client.Me;
        var bullet = UiKit.Glyph('·');
        // The hall line appears only when the list exists and is not empty. It shows at most the
        // first five entries and puts a star before the first.
        var hall = Client.Latest.Hall;
        if (hall != null && hall.Count > 0)
        {
            Ui.Place(Ui.Label(_body, "HALL", 14, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0, y + 4, 80f, 20).characterSpacing = 3;
            // Each entry reads "DAY <day> <NAME> <reason>", and a missing name becomes an empty
            // string.
            var stamps = string.Join($"   {bullet}   ", hall.Take(5).Select((eotd, i) => (i == 0 ? UiKit.Glyph('★') + " " : "") + $"DAY {eotd.Day} {(eotd.Name ?? "").ToUpperInvariant()} {Awards.Reason(eotd)}"));
            Ui.Place(Ui.Label(_body, stamps, 15, Hud.Gold, TextAlignmentOptions.TopLeft), 90, y + 3, width - 90, 22).overflowMode = TextOverflowModes.Ellipsis;
            y += 30;
        }

        // Lists online players who hold at least one stamp, each as "NAME: STAMP (NAME), …".
        var stampedToday = Client.Latest.Players.Where(record => record.Online && record.Commends != null && record.Commends.Count > 0).ToList();
        if (stampedToday.Count > 0)
        {
            Ui.Place(Ui.Label(_body, "STAMPS", 14, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0, y + 4, 80f, 20).characterSpacing = 3;
            var stamps = string.Join($"   {bullet}   ", stampedToday.Select(record => $"{(record.Name ?? "").ToUpperInvariant()}: {string.Join(", ", record.Commends.Select(stamp => $"{Awards.StampName(stamp.Stamp)} ({(stamp.Name ?? "").ToUpperInvariant()})"))}"));
            Ui.Place(Ui.Label(_body, stamps, 15, Ui.Main, TextAlignmentOptions.TopLeft), 90, y + 3, width - 90, 22).overflowMode = TextOverflowModes.Ellipsis;
            y += 30;
        }

        // With no local player record, the page ends after the hall and stamps lines.
        if (me == null) return;
        // Finds the first stamp on anyone's record that was given by the local player. If there is
        // none, the default tuple has a null record.
        var given = Client.Latest.Players.SelectMany(record => (record.Commends ?? new()).Where(stamp => stamp.From == me.Id).Select(stamp => (record, stamp))).FirstOrDefault();
        // The "you commended" line replaces the picker only when the flag is set and a matching
        // stamp is found. Otherwise the CanCommend check decides.
        if (me.CommendedToday && given.record != null)
        {
            Ui.Place(Ui.Label(_body, $"YOU COMMENDED {(given.record.Name ?? "").ToUpperInvariant()} {bullet} {Awards.StampName(given.stamp.Stamp)}", 15, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0, y + 4, width, 22).characterSpacing = 1;
            y += 30;
            return;
        }

        if (!CanCommend(me)) return;
        var worked = Client.Latest.Worked;
        // Eligible coworkers are online, are not the local player, and appear in today's Worked
        // list.
        var others = Client.Latest.Players
            .Where(other => other.Online && other.Id != me.Id && worked.Contains(other.Id)).ToList();
        // A selection that is no longer eligible is dropped before the chips are drawn, so no chip
        // shows as picked for someone who left.
        if (!others.Exists(other => other.Id == _commendTarget)) _commendTarget = null;
        Ui.Place(Ui.Label(_body, "COMMEND A TEAMMATE", 14, Ui.Main, TextAlignmentOptions.TopLeft), 0, y + 9, 220, 20).characterSpacing = 3;
        // Chips start at x 230, just after the 220-wide picker label.
        var x = 230f;
        const float chipH = 36f;
        const float gapX = 8f;
        const float chipMax = 220f;
        const float chipPad = 34f;
        const float chipFloor = 90f;
        foreach (var other in others)
        {
            var id = other.Id;
            var button = Ui.MenuButton(_body, (other.Name ?? "?").ToUpperInvariant(), 15, () =>
            {
                _commendTarget = _commendTarget == id ? null : id;
                Sfx.Play(Cue.Press);
                Refresh();
            }, _commendTarget == id, true);
            // Chip width is the measured name width plus 34, clamped between 90 and 220. A name 40
            // wide gives 90, and one 120 wide gives 154.
            var textW = button.GetComponentInChildren<TextMeshProUGUI>().GetPreferredValues(other.Name ?? "?").x;
            var w = Mathf.Clamp(textW + chipPad, chipFloor, chipMax);
            // Chips stop at the first one that would pass the width. There is no wrapping, so
            // later coworkers get no chip.
            if (x + w > width) break;
            Ui.Place(button.Fill, x, y, w, chipH);
            // Init runs only after the chip has been placed at its final size.
            button.Init();
            x += w + gapX;
        }
        // The chip row takes 44 of height.
        y += 44f;

        // Stamps appear only once a coworker is picked.
        if (_commendTarget == null) return;
        var target = Client.Record(_commendTarget);
        // Needs both a record and a live player script whose Host.IdOf matches the picked id. If
        // either is missing, no stamps are drawn.
        var alive = StartOfRound.Instance?.allPlayerScripts.FirstOrDefault(p => p != null && Host.IdOf(p) == _commendTarget);
        if (target == null || alive == null) return;
        // The live script's playerClientId is passed as the slot for the commend request.
        var slot = (int)alive.playerClientId;
        Ui.Place(Ui.Label(_body, "HOLD A STAMP", 13, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0, y + 10, 220, 18).characterSpacing = 3;
        x = 230f;
        const float rowH = 36f;
        const float stampGapX = 8f;
        const float stampMax = 190f;
        // Stamp tiles are a fixed 190 wide with an 8 gap, starting at 230. With a width of 1000
        // they land at 230, 428 and 626, and a fourth at 824 would end at 1014, so it is left out.
        for (var i = 0; i < Awards.StampIds.Length; i++)
        {
            var id = Awards.StampIds[i];
            var w = stampMax;
            if (x + w > width) break;
            // Each tile id is "commend:" plus the stamp id. Holding the tile asks for "commend"
            // with that stamp id and the target's slot.
            var stampTile = NewTile("commend:" + id, x, y, w, rowH);
            // StampNames is read at the same index as StampIds, so the two arrays must line up.
            var stampLabel = Ui.Label(stampTile.transform, Awards.StampNames[i], 14, Ui.Main, TextAlignmentOptions.Center);
            stampLabel.characterSpacing = 2;
            Ui.Stretch(stampLabel.rectTransform);
            stampTile.OnHold = () => Client.Ask("commend", id, null, false, slot);
            x += w + stampGapX;
        }
        y += 44f;
    }
}
