/*
 * Builds the crew tab of the career screen and declares the static state and layout constants that
 * the class's other parts share. BuildCrew lays everything out by hand with one running y offset.
 * It draws a header row, then one clickable row per online player with the highest level first,
 * and then an expanded profile for the selected player. After that come the hall, stamp and
 * commend lines, then a joint-ops panel if there is room, and last a line listing offline players.
 * Each helper either returns its height or advances y by ref, so each section stacks below the one
 * before it. Clicks only toggle static selection fields (_profileId, _commendTarget) and then call
 * Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DradeBex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex;

internal static partial class CareerScreen
{
    /// <summary>
    /// Id of the player whose profile is expanded, or null when none is. It survives rebuilds. If
    /// that player goes offline, the lookup over online players finds nothing and no profile is
    /// drawn, but the id stays set.
    /// </summary>
    private static string _profileId;
    private static void BuildCrew()
    {
        var width = _body.rect.width;
        // The first column is fixed at 70 and the rest are fractions of the body width. For a
        // width of 1000 they fall at 250, 360, 480, 765, 820 and 860.
        var columns = new[] { 70f, width * 0.25f, width * 0.36f, width * 0.48f, width * 0.765f, width * 0.82f, width * 0.86f };
        var headers = new[] { "NAME", "DEPARTMENT", "LEVEL", "TITLE", "GRADE", "READY", "PING" };
        for (var i = 0; i < headers.Length; i++)
        {
            Ui.Place(Ui.Label(_body, headers[i], 14f, Ui.InkSoft, TextAlignmentOptions.TopLeft), columns[i], 0f, 300f, 20f).characterSpacing = 3f;
        }
        // Rows start InfoPad (30) below the header labels.
        var y = InfoPad;
        // Only online players are listed, highest level first. OrderByDescending is a stable sort,
        // so players with equal levels keep their order from Players.
        var online = Client.Latest.Players.Where(record => record.Online)
            .OrderByDescending(record => record.Level).ToList();
        foreach (var record in online)
        {
            // The background panel is added before the row, so the row's contents render above it.
            Ui.Place(Ui.Panel(_body, "Row", Ui.Surface), 0f, y, width, 58f);
            var row = CrewList.NewRow(_body, record, width, 58f, true);
            Ui.Place(row.Rect, 0f, y, width, 58f);
            CrewList.Fill(row, record);
            // The id is copied into a local so the click handler below captures this row's id.
            var profileId = record.Id;
            // This transparent panel is added after the row, so it sits on top and catches clicks
            // anywhere on the row. raycastTarget must be true, or a fully transparent image would
            // not receive the click.
            var click = Ui.Place(Ui.Panel(_body, "Profile click", new Color(0f, 0f, 0f, 0f)), 0f, y, width, 58f);
            click.raycastTarget = true;
            click.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                // Clicking the row that is already open clears the selection. Clicking any other
                // row switches the selection to it.
                _profileId = _profileId == profileId ? null : profileId;
                Sfx.Play(Cue.Press, 1f, 1f);
                Refresh();
            });
            // Row pitch is 66: a 58-high row plus an 8 gap.
            y += 58f + 8f;
        }
        var shown = online.FirstOrDefault(record => record.Id == _profileId);
        if (shown != null)
        {
            // The profile starts 6 below the rows. It returns a fixed 170, so y grows by 186 in
            // total counting the 16 gap, not counting the 6 offset.
            y += Profile(shown, y + 6f, width) + 16f;
        }
        // CrewExtras advances y itself through the ref parameter.
        CrewExtras(width, ref y);
        // The joint-ops panel is drawn only if at least 160 units remain above the bottom Pad.
        // With a body height of 900 and Pad 40, y must be 700 or less.
        if (y + 160f <= _body.rect.height - Pad)
        {
            y += JointOps.Panel(_body, y + 6f, width) + 16f;
        }
        // Offline players are not sorted and keep their order from Players. Each one appears as
        // "Name (level N)" in a single wrapping label.
        var offline = Client.Latest.Players.Where(record => !record.Online).ToList();
        if (offline.Count > 0)
        {
            // This label is the last item, so y is not advanced after it.
            Ui.Place(Ui.Label(_body, "Not here: " + string.Join(", ", offline.Select(record => string.Format("{0} (level {1})", record.Name, record.Level))), 17f, Ui.InkFaint, TextAlignmentOptions.TopLeft, true, true), 0f, y + 10f, width, 60f);
        }
    }

    // Everything you know about one person, on the board itself. Returns its height.
    private static float Profile(PlayerRecord record, float y, float width)
    {
        // Keeps only nodes with at least one level and resolves each through Tree.Get. Ids that
        // Tree.Get does not resolve are dropped.
        var nodes = record.Nodes
            .Where(level => level.Levels > 0)
            .Select(level => (Tree.Get(level.Node), level.Levels))
            .Where(pair => pair.Item1 != null).ToList();
        // Skills are the nodes that are not IsLgu. A node with MaxLevels above 1 shows its level
        // count, so "Label 2" for 2 levels of a 3-level node. A single-level node shows just its
        // label.
        var skills = string.Join(", ", nodes.Where(pair => !pair.Item1.IsLgu)
            .Select(pair => pair.Item1.MaxLevels > 1 ? string.Format("{0} {1}", pair.Item1.Label, pair.Item2) : pair.Item1.Label));
        // Upgrades are the IsLgu nodes, and they always show the count.
        var upgrades = string.Join(", ", nodes.Where(pair => pair.Item1.IsLgu)
            .Select(pair => string.Format("{0} {1}", pair.Item1.Label, pair.Item2)));
        // A perk falls back to its raw id when Perks.Get returns null or the perk has no name.
        var perks = string.Join(", ", record.Perks.Select(id => Perks.Get(id)?.Name ?? id));
        // The fixed height fits the title at 12 to 36 and three parts at 46, 86 and 126, each 38
        // high. The last part ends at 164.
        const float height = 170f;
        var frame = Ui.Place(Ui.Panel(_body, "Profile", Ui.Surface), 0f, y, width, height);
        Ui.Frame(frame.transform, Ui.Main, 1f);
        var root = frame.transform;
        // Department must not be null, because ToUpperInvariant is called on it. An empty
        // department shows as NO DEPARTMENT.
        var name = Ui.Place(Ui.Label(root, string.Format(
            "PROFILE  ·  {0}  ·  {1}  ·  LEVEL {2}  ·  {3}",
            (record.Name ?? "").ToUpperInvariant(),
            record.Department == "" ? "NO DEPARTMENT" : record.Department.ToUpperInvariant(),
            record.Level,
            Levels.Title(record.Level)), 17f, Ui.Main), 16f, 12f, width - 32f, 24f);
        name.characterSpacing = 2f;
        // Running offset inside the frame. Each Part call draws its heading at line + 2 and its
        // text at line, then moves down 40.
        var line = 46f;
        void Part(string head, string text)
        {
            Ui.Place(Ui.Label(root, head, 14f, Ui.InkSoft, TextAlignmentOptions.TopLeft), 16f, line + 2f, 160f, 20f).characterSpacing = 3f;
            // Empty text is shown as "none yet" in faint ink, so an empty section still reads as
            // an answer.
            Ui.Place(Ui.Label(root, text.Length > 0 ? text : "none yet", 17f, text.Length > 0 ? Ui.Ink : Ui.InkFaint, TextAlignmentOptions.TopLeft, true, true), 180f, line, width - 200f, 38f);
            line += 40f;
        }
        Part("SKILLS", skills);
        Part("UPGRADES", upgrades);
        Part("PERKS", perks);
        return height;
    }

    // Hall of the day, then the stamps the crew hold, then your own one to give.
    private static void CrewExtras(float width, ref float y)
    {
        // me may be null. The hall and stamp lines are still drawn, but everything from the
        // commend section on needs a local record.
        var me = Client.Me;
        var dot = UiKit.Glyph('·');
        var hall = Client.Latest.Hall;
        // At most five hall entries are shown, and the first one is prefixed with a star glyph.
        // Entries are joined by a dot glyph padded with three spaces on each side.
        if (hall != null && hall.Count > 0)
        {
            Ui.Place(Ui.Label(_body, "HALL", 14f, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0f, y + 4f, 80f, 20f).characterSpacing = 3f;
            var days = string.Join("   " + dot + "   ", hall.Take(5).Select((eotd, i) => string.Format("{0}DAY {1} {2} {3}",
                i == 0 ? UiKit.Glyph('★') + " " : "", eotd.Day, (eotd.Name ?? "").ToUpperInvariant(), Awards.Reason(eotd))));
            // Everything sits on one 22-high line, and any overflow is cut with an ellipsis.
            Ui.Place(Ui.Label(_body, days, 15f, Hud.Gold, TextAlignmentOptions.TopLeft), 90f, y + 3f, width - 90f, 22f).overflowMode = TextOverflowModes.Ellipsis;
            // Each extras line that is shown advances y by InfoPad.
            y += InfoPad;
        }
        // Only online players holding at least one commend are listed. A null Commends list counts
        // as empty.
        var stamped = Client.Latest.Players
            .Where(record => record.Online && record.Commends != null && record.Commends.Count > 0).ToList();
        if (stamped.Count > 0)
        {
            Ui.Place(Ui.Label(_body, "STAMPS", 14f, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0f, y + 4f, 80f, 20f).characterSpacing = 3f;
            // Each player appears as "NAME: STAMP (NAME), ...". The bracketed part is the commend
            // entry's own Name, upper-cased.
            var stamps = string.Join("   " + dot + "   ", stamped.Select(record => (record.Name ?? "").ToUpperInvariant() + ": "
                + string.Join(", ", record.Commends.Select(stamp => Awards.StampName(stamp.Stamp) + " (" + (stamp.Name ?? "").ToUpperInvariant() + ")"))));
            Ui.Place(Ui.Label(_body, stamps, 15f, Ui.Main, TextAlignmentOptions.TopLeft), 90f, y + 3f, width - 90f, 22f).overflowMode = TextOverflowModes.Ellipsis;
            y += InfoPad;
        }
        if (me == null)
        {
            return;
        }
        // Finds the first commend in any player's list whose From is the local id, paired with the
        // player holding it. When none exists, FirstOrDefault gives a default tuple with Item1
        // null.
        var given = Client.Latest.Players
            .SelectMany(record => (record.Commends ?? new List<Commend>())
                .Where(stamp => stamp.From == me.Id)
                .Select(stamp => (record, stamp)))
            .FirstOrDefault();
        // A commend already given today is only reported, and the picker is not shown. If that
        // commend cannot be found, control falls through to the CanCommend check.
        if (me.CommendedToday && given.Item1 != null)
        {
            Ui.Place(Ui.Label(_body, "YOU COMMENDED " + (given.Item1.Name ?? "").ToUpperInvariant() + " " + dot + " " + Awards.StampName(given.Item2.Stamp), 15f, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0f, y + 4f, width, 22f).characterSpacing = 1f;
            y += InfoPad;
            return;
        }
        if (!CanCommend(me))
        {
            return;
        }
        // Teammates are online players, other than the local one, whose id is in Worked.
        var worked = Client.Latest.Worked;
        var teammates = Client.Latest.Players
            .Where(other => other.Online && other.Id != me.Id && worked.Contains(other.Id)).ToList();
        // Clears a selected target that is no longer among the teammates, for example after they
        // go offline.
        if (!teammates.Exists(other => other.Id == _commendTarget))
        {
            _commendTarget = null;
        }
        // Teammate buttons start at x = 230, to the right of this 220-wide heading.
        Ui.Place(Ui.Label(_body, "COMMEND A TEAMMATE", 14f, Ui.Main, TextAlignmentOptions.TopLeft), 0f, y + 9f, 220f, 20f).characterSpacing = 3f;
        var x = 230f;
        foreach (var teammate in teammates)
        {
            var id = teammate.Id;
            // Each button toggles the target on or off, and it is drawn as selected when it is the
            // current target.
            var button = Ui.MenuButton(_body, (teammate.Name ?? "?").ToUpperInvariant(), 15f, () =>
            {
                _commendTarget = _commendTarget == id ? null : id;
                Sfx.Play(Cue.Press, 1f, 1f);
                Refresh();
            }, _commendTarget == id, true);
            // Width is the name's preferred text width plus 34, clamped to 90 to 220. A 40-wide
            // name gives 90, and a 150-wide name gives 184.
            var buttonWidth = Mathf.Clamp(button.GetComponentInChildren<TextMeshProUGUI>().GetPreferredValues(teammate.Name ?? "?").x + 34f, 90f, 220f);
            // The loop stops at the first button that would pass the right edge, so any later
            // teammates get no placed button.
            if (x + buttonWidth > width)
            {
                break;
            }
            Ui.Place(button.Fill, x, y, buttonWidth, 36f);
            // Init is called only after the button has been positioned.
            button.Init();
            x += buttonWidth + 8f;
        }
        // 44 is the 36-high button plus an 8 gap.
        y += 44f;
        if (_commendTarget == null)
        {
            return;
        }
        // Stamp tiles need both the target's record and its in-game player script, which is
        // matched through Host.IdOf. If either one is missing, the section ends after the teammate
        // buttons.
        var target = Client.Record(_commendTarget);
        var player = StartOfRound.Instance?.allPlayerScripts
            .FirstOrDefault(p => p != null && Host.IdOf(p) == _commendTarget);
        if (target == null || player == null)
        {
            return;
        }
        // The player's client id is the slot sent with the commend request.
        var slot = (int)player.playerClientId;
        Ui.Place(Ui.Label(_body, "HOLD A STAMP", 13f, Ui.InkSoft, TextAlignmentOptions.TopLeft), 0f, y + 10f, 220f, 18f).characterSpacing = 3f;
        x = 230f;
        // Tiles run left to right, each 190 wide with an 8 gap, and stop at the first one that
        // would not fit. StampNames is read with the same index as StampIds.
        for (var i = 0; i < Awards.StampIds.Length; i++)
        {
            var stamp = Awards.StampIds[i];
            // The prefix gives each stamp tile its own id, distinct from other tiles.
            var tileId = "commend:" + stamp;
            const float tileWidth = 190f;
            if (x + tileWidth > width)
            {
                break;
            }
            var tile = NewTile(tileId, x, y, tileWidth, 36f);
            var label = Ui.Label(tile.transform, Awards.StampNames[i], 14f, Ui.Main, TextAlignmentOptions.Center);
            label.characterSpacing = 2f;
            Ui.Stretch(label.rectTransform);
            // Holding the tile sends a "commend" request carrying this iteration's stamp and the
            // target's slot.
            tile.OnHold = () => Client.Ask("commend", stamp, null, false, slot);
            x += tileWidth + 8f;
        }
        y += 44f;
    }

    private static ReadyPip _readyHover;
    private static bool _allReady;
    private static int _readyFlashFrame;
    private static float _testFacesUntil;

    /// <summary>
    /// Pips are 28 wide and spaced 34 apart, which leaves a 6 gap between them.
    /// </summary>
    private const float ReadyPipSize = 28f;
    private const float ReadyPipStep = 34f;
    private static readonly Dictionary<string, ReadyPip> ReadyPips = new();
    private static readonly List<ReadyPip> ReadyRowPips = new();
    private static TextMeshProUGUI _readyStatus;
    private static string _readyLine;

    private static readonly List<CardLook> Cards;
    private static bool _perkAside;
    private static List<DraftCard> _testOffer;
    private static int _testWaiting;
    private static bool _testPromotion;
    private static bool _skipDeal;
    private static float _testLookUntil;
    private static int _takeIndex;
    private static string _takeHand;
    private static float _takeAt;
    private static readonly List<GameObject> Leaving;
    private static bool _scanning;
    private static float _scanAsked;
    private static string _scanHand;
    private static HoverTile _rerollButton;
    private static readonly List<Image> RerollTokens;
    /// <summary>
    /// Reroll tokens start at x = 104 and are spaced 14 apart.
    /// </summary>
    private const float TokenX = 104f;
    private const float TokenStep = 14f;
    private static bool _skipDealFlip;
    private static string _joinName;
    private static string _joinFrom;
    private static float _joinAt;
    private static readonly HashSet<string> NewAchievements;
    private static object _photoShown;
    private static string _shareNote;
    private const float PictureSize = 96f;
    private const float HeaderShift = 112f;
    private const float BarcodeWidth = 140f;
    private static RawImage _picture;
    private static RawImage _pictureLines;
    private static RawImage _barcode;
    private static TextMeshProUGUI _pictureLetter;
    private static TextMeshProUGUI _employee;
    private static TextMeshProUGUI _rate;
    private static TextMeshProUGUI _tenure;
    private static Image _departmentIcon;
    private static RectTransform _rank;
    private static RectTransform _rankMark;
    private static int _rankLevel;
    private static string _pictureFor;
    private static string _barcodeFor;
    private static bool _nameTyped;
    private const float LogLine = 26f;
    private const float LogRate = 40f;
    private const float LogTypeLimit = 2f;
    private static bool _logMine;
    private static bool _showNotice;
    private static bool _logHooked;
    private static int _logTyped;
    private static float _logCame;
    private static Notice _noticePrinted;
    private const float LineGap = 0.06f;
    private static PlayerRecord _debriefFrom;
    private static DayReport _debriefSeen;
    private static bool _debriefPending;
    private static bool _debriefQuota;
    private static bool _debriefing;
    private static bool _debriefDecrypted;
    private static float _debriefCame;
    private static float _debriefStart;
    private static float _debriefEnd;
    private static float _debriefFillEnd;
    private static int _debriefShownLevel;
    private static int _debriefPointsFrom;
    private static int _debriefPointsTo;
    private static int _debriefLevelsDone;
    private static float _debriefPoints;
    private static readonly List<XpFill> Fills;
    private const float SegmentStep = 0.04f;
    private const float BarsFrom = 0.15f;
    private const float CharsPerSecond = 50f;
    private const float CrewStep = 0.15f;
    private const float ReviewLongest = 5.8f;
    private const float GradeBox = 180f;
    private static DayReport _reviewReport;
    private static DayReport _reviewKnown;
    private static bool _reviewPending;
    private static float _reviewStart;
    private static float _reviewCame;
    private static int _reviewTicks;
    private static int _reviewKeys;
    private static int _reviewCrew;
    private static bool _reviewGraded;
    private static readonly List<Image> ReviewFill;
    private static readonly List<int> ReviewRowOf;
    private static readonly int[] ReviewRowSegments;
    private static readonly int[] ReviewRowScore;
    private static readonly int[] ReviewRowLit;
    private static readonly TextMeshProUGUI[] ReviewNumbers;
    private static readonly int[] ReviewMax;
    private static readonly List<CanvasGroup> ReviewCrewBoxes;
    private static CanvasGroup _reviewGradeGroup;
    private static CanvasGroup _reviewWriteUps;
    private static RectTransform _reviewGrade;
    private static Image _reviewFlash;
    private static TextMeshProUGUI _reviewFeedback;
    private static string _reviewLetter;
    private static float _reviewGradeAt;
    private static float _reviewTypeAt;
    private static float _reviewCrewAt;
    private static float _reviewEnd;
    private static float _reviewCps;
    private static Vector2 _reviewGradeHome;
    /// <summary>
    /// Id of the teammate picked in the commend section, or null when none is picked. CrewExtras
    /// resets it when that player is no longer a teammate.
    /// </summary>
    private static string _commendTarget;
    private const float Width = 1700f;
    private const float Height = 980f;
    /// <summary>
    /// Bottom margin of the body. BuildCrew subtracts it from the body height when deciding whether
    /// the joint-ops panel fits.
    /// </summary>
    private const float Pad = 40f;
    private const float InfoWidth = 540f;
    private const float Gap = 24f;
    private const float BodyTop = 250f;
    private const float FooterHeight = 92f;
    private const float TileHeight = 80f;
    private const float TileGap = 12f;
    /// <summary>
    /// Vertical step used for the first crew row's offset and after each crew extras line.
    /// </summary>
    private const float InfoPad = 30f;
    private const float XpBarX = 14f;
    private const float XpBarWidth = 100f;
    private const float TabY = 176f;
    private const float TabWidth = 214f;
    private const float TabStep = 226f;
    private const float ViewsHeight = 38f;
    private static Canvas _canvas;
    private static CanvasGroup _group;
    private static RectTransform _frame;
    private static RectTransform _window;
    private static RectTransform _content;
    private static RectTransform _body;
    private static RectTransform _info;
    private static RectTransform _footer;
    private static RectTransform _views;
    private static RectTransform _fx;
    private static RectTransform _pointsBox;
    private static RectMask2D _wipeMask;
    private static TextMeshProUGUI _name;
    private static TextMeshProUGUI _title;
    private static TextMeshProUGUI _level;
    private static TextMeshProUGUI _xp;
    private static TextMeshProUGUI _points;
    private static TextMeshProUGUI _pointsLabel;
    private static TextMeshProUGUI _department;
    private static string _dealtHand;
    private static Image _xpBar;
    private static Image _departmentChip;
    private static Image _tabBar;
    private static readonly Dictionary<Tab, HoverTile> TabButtons;
    private static readonly Dictionary<Tab, Image> TabPips;
    private static readonly Dictionary<string, HoverTile> Tiles;
    private static Tab _tab;
    private static View _reportsView;
    private static View _careerView;
    private static readonly HashSet<View> Missing;
    private static bool _open;
    private static bool _picking;
    private static bool _borrowing;
    private static string _selected;
    private static string _hint;
    private static float _xpShown;
    private static float _xpTarget;
    private const float HoldTime = 0.6f;
    private const float FlashTime = 0.35f;
    private const float CancelAfter = 0.25f;
    private const float RefuseAfter = 0.2f;
    private static string _holdId;
    private static string _flashId;
    private static float _holdStart;
    private static float _flashStart;
    private static bool _holdSpent;
    private static Anim _anim;
    private static bool _closing;
    private static float _animStart;
    private const float OpenTime = 0.22f;
    private static Fx.Crt _crt;
    private static bool _settingsOnly;
    private static Fx.Brackets _windowBrackets;
    private static Fx.Brackets _selectRig;
    private static Fx.Brackets _hoverRig;
    private static TextMeshProUGUI _cursor;
    private static TextMeshProUGUI _reason;
    private static TextMeshProUGUI _plus;
    private static RectTransform _charge;
    private static RectTransform _ring;
    private static RawImage _chargeLines;
    private static RawImage _scanlines;
    private static Image _chargeEdge;
    private static Image _flash;
    private static Image _block;
    private static Image _pointsGlow;
    private static Image _pointsCursor;
    private static bool _repliesHooked;
    private static bool _changed;
    private static bool _dirty;
    private static bool _tabChanged;
    private static int _exits;
    private static float _gateSince;
    private const float GateLimit = 0.8f;
    private static DayReport _seenReport;
    private static readonly (View, string)[] ReportViews;
    private static readonly (View, string)[] CareerViews;
    private static bool _spendable;
    private static float _wipeStart;
    private const float WipeTime = 0.12f;
    private static readonly Dictionary<string, TilePart> Parts;
    private static bool _pressed;
    private static bool _refusedThisPress;
    private static string _askedId;
    private static float _askedAt;
    private static string _shownSelection;
    private static string _hoverId;
    private static float _hoverSince;
    private static bool _hoverBlip;
    private static TilePart _slid;
    private static string _infoShownId;
    private static string _infoKey;
    private static bool _firstPrint;
    private static TextMeshProUGUI _blockText;
    private static int _blockIndex;
    private static Image _chartNext;
    private static readonly Regex Number;
    private static readonly Regex Tags;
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
    private static float _lastDeniedAt;
    private static float _reasonUntil;
    private static float _chipFlashStart;
    private static Image _chipFlash;
    private static Color _chipColor;

    /// <summary>
    /// Each token pairs a path string with a pip index. Both xp paths and "level" use distinct
    /// pips: 0, 1 and 2.
    /// </summary>
    private static readonly Token[] Tokens =
    {
        new() { Path = "level", Pip = 2 },
        new() { Path = "xp:1", Pip = 0 },
        new() { Path = "xp:2", Pip = 1 },
    };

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
    private static float _xpShownValue;
    private static int _xpLevel;
    private static bool _xpRolling;
    private static bool _xpSound;
    private static float _lastRows;
    private static float _testPipsUntil;
    private static string _cursorFor;
    private const float SettingRow = 64f;
    private const float KeyRow = 46f;
    private const float SettingValueWidth = 200f;

    /// <summary>
    /// Each entry carries a label, a key, three numbers, an integer and a display formatter. The
    /// percent formatters turn 0.5 into "50%". The FPS formatter shows "Max" at or above
    /// PerfConfig.FpsMax and the whole number otherwise. The lock formatter shows "On" from 0.5
    /// upward.
    /// </summary>
    private static readonly Perf[] PerfSettings =
    {
        new("Flicker", "flicker", 0.5f, 0f, 1f, 2, v => $"{v * 100:0}%"),
        new("Jumpscare", "jumpscare", 0.3f, 0f, 1f, 2, v => $"{v * 100:0}%"),
        new("Bob", "bob", 1f, 0f, 1f, 2, v => $"{v * 100:0}%"),
        new("Tilt", "tilt", 1f, 0f, 1f, 2, v => $"{v * 100:0}%"),
        new("FPS cap", "fps", 165f, 60f, 240f, 0, v => v >= PerfConfig.FpsMax ? "Max" : string.Format("{0}", (int)v)),
        new("Trail", "trail", 15f, 0f, 30f, 0, v => ((int)v).ToString()),
        new("Lock", "lock", 0f, 0f, 1f, 0, v => v >= 0.5f ? "On" : "Off"),
    };

    private static Transform _settingsInto;
    private const float ArrowWidth = 34f;
    private static float _resetArmedUntil;
    private static readonly Color Specialty;
}
