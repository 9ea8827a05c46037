/*
 * Runs the end-of-day clip reel. On the host, HostTick waits for clips to gather after the ship
 * reaches orbit, then sends "reel" skills ("play", "step", "pause", "resume", "votes", "end") to
 * every client. Each client's OnReel applies those messages to its own static playback state and
 * to one lazily built canvas. A local replay that is not synced advances clips by its own timer in
 * Tick, while synced non-hosts can only vote to skip. Every open plays a short cassette intro
 * before RefreshClip loads the clip, and OpenSingle reuses the same canvas as a one-clip player.
 */
namespace BrariDex;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BrariDex;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DradeBex;
using GameNetcodeStuff;
using Dissonance;
using Unity.Netcode;
using HarmonyLib;
using BepInEx;

static class ClipReel
{
    const float GatherAfterOrbitSolo = 1.2f;
    /// <summary>
    /// Host gather timings in seconds: GatherAfterOrbit is the quiet gap since the last clip when
    /// crew are present, and GatherAfterLast is that gap when alone.
    /// </summary>
    const float GatherAfterOrbit = 2.2f;
    const float GatherAfterLast = 0.8f;
    /// <summary>
    /// Lower bound on the longest time a reel started alone waits before starting anyway.
    /// </summary>
    const float GatherMax = 4.5f;
    const float ReelEndPause = 1f;
    /// <summary>
    /// Clip length used when a broadcast duration is 1 second or less.
    /// </summary>
    const float DefaultClipSeconds = 5.1f;
    /// <summary>
    /// Length of the cassette intro; the first clip's duration includes it, because clients play
    /// the intro before the clip starts.
    /// </summary>
    const float TapeIntroSeconds = 1.45f;
    /// <summary>
    /// Design size of the theater frame; all layout coordinates in EnsureBuilt are in these units,
    /// with y measured down from the top edge.
    /// </summary>
    const float TheaterWidth = 1920f;
    const float TheaterHeight = 1080f;

    /// <summary>
    /// The round and day last seen by HostReset, used to detect a new day or a new round; -1 means
    /// none yet.
    /// </summary>
    static StartOfRound _hostRound;
    static int _hostDay = -1;
    /// <summary>
    /// Unscaled time when the host first ticked in the ship phase; it stays -1 until HostTick sets
    /// it and goes back to -1 whenever the ship leaves orbit.
    /// </summary>
    static float _hostOrbitAt = -1f;
    /// <summary>
    /// Set by HostClipAdded, so the gather timer can wait until clips stop arriving.
    /// </summary>
    static float _hostLastClipAt = -1f;
    /// <summary>
    /// Stops the automatic reel from starting more than once per day; only HostReset clears it.
    /// </summary>
    static bool _hostStartedToday;
    static bool _hostActive;
    static bool _hostPaused;
    static int _hostIndex;
    /// <summary>
    /// Unscaled time at which the host moves to the next clip; while paused, _hostPauseLeft holds
    /// the remaining seconds instead.
    /// </summary>
    static float _hostStepAt;
    static float _hostPauseLeft;
    /// <summary>
    /// Client ids that voted to skip the clip now showing; HashSet.Add rejects a second vote from
    /// the same id, and every step clears the set.
    /// </summary>
    static readonly HashSet<ulong> HostSkipVoters = new HashSet<ulong>();

    /// <summary>
    /// UI references filled by EnsureBuilt; they stay null until the reel or the single player
    /// first opens.
    /// </summary>
    static Canvas _canvas;
    static RectTransform _frame;
    static RectTransform _progressFill;
    static RectTransform _pillsRow;
    static RectTransform _controlsRow;
    static RawImage _video;
    static RawImage _scanlines;
    static TextMeshProUGUI _header;
    static TextMeshProUGUI _counter;
    static TextMeshProUGUI _syncTag;
    static TextMeshProUGUI _camName;
    static TextMeshProUGUI _why;
    static TextMeshProUGUI _meta;
    static TextMeshProUGUI _loading;
    static TextMeshProUGUI _hints;
    /// <summary>
    /// Theme colour at build time; EnsureBuilt compares it and rebuilds the canvas after a theme
    /// change.
    /// </summary>
    static Color _builtColor;
    static RectTransform _volCard;
    static RectTransform _volBarFill;
    static TextMeshProUGUI _volLabel;

    /// <summary>
    /// Single-clip player state: OpenSingle needs at least one of the two sources, and the own file
    /// wins when both are set.
    /// </summary>
    static bool _singleMode;
    static PhotoFile _singleOwn;
    static CrewPhoto _singleCrew;

    /// <summary>
    /// Parts of the cassette intro overlay, animated each frame by TickTapeIntro.
    /// </summary>
    static RectTransform _tapeOverlay;
    static RectTransform _tapeShell;
    static RectTransform _reelL;
    static RectTransform _reelR;
    static RectTransform _tapeBarFill;
    static RectTransform _tapeTrackHead;
    static TextMeshProUGUI _tapeStatus;
    static TextMeshProUGUI _tapeSub;
    static TextMeshProUGUI _tapeDeckTitle;
    static Texture2D _reelTex;
    static bool _introActive;
    static float _introStart;
    /// <summary>
    /// Intro stage whose text and sounds were applied last; -1 makes the first tick apply stage 0.
    /// </summary>
    static int _introStage;

    /// <summary>
    /// _active means a reel session exists; _hidden means the session goes on with the canvas off;
    /// _waitingTerminal means Tick reopens the canvas once the player leaves the terminal; _synced
    /// means host messages move the clips, not the local timer.
    /// </summary>
    static bool _active;
    static bool _hidden;
    static bool _waitingTerminal;
    static bool _paused;
    static bool _synced;
    static bool _votedSkip;
    static bool _seenReelToday;
    /// <summary>
    /// Clip this client shows; _loadedIndex records which index RefreshClip last tried, and Tick
    /// keeps retrying until _loadedSheet is true for the current index.
    /// </summary>
    static int _index;
    static int _day;
    static int _skipVotes;
    static int _skipNeeded;
    static float _clipStartedAt;
    static float _clipDuration = DefaultClipSeconds;
    static int _loadedIndex = -1;
    static bool _loadedSheet;
    /// <summary>
    /// Time this client first ticked in orbit; HoldingDebrief measures its waits from here.
    /// </summary>
    static float _orbitAt = -1f;
    /// <summary>
    /// Round seen on the last Tick; a different round closes the reel and clears the per-day flags.
    /// </summary>
    static StartOfRound _localRound;

    /// <summary>
    /// Routes incoming "reel" skills to OnReel.
    /// </summary>
    static void RegisterAbilities() => Abilities.OnSkill("reel", OnReel);
    /// <summary>
    /// Called on the host as each clip arrives; HostTick waits out a quiet gap after this time
    /// before starting.
    /// </summary>
    internal static void HostClipAdded() => _hostLastClipAt = Time.unscaledTime;

    /// <summary>
    /// Clears the per-day host state only when the round object or its day count differs from the
    /// last seen, so HostTick can call this every frame. A missing round or missing stats counts as
    /// day -1. An active reel is ended through HostEnd, which also tells clients to close.
    /// </summary>
    internal static void HostReset(StartOfRound round)
    {
        int day = (round != null && round.gameStats != null) ? round.gameStats.daysSpent : -1;
        if (round == _hostRound && day == _hostDay)
            return;
        _hostRound = round;
        _hostDay = day;
        _hostOrbitAt = -1f;
        _hostLastClipAt = -1f;
        _hostStartedToday = false;
        HostSkipVoters.Clear();
        if (_hostActive)
            HostEnd();
    }

    /// <summary>
    /// Host driver, called every frame. Leaving the ship phase ends any reel and clears the orbit
    /// time, so the next orbit starts a fresh gather clock. Day 0 or below never starts a reel.
    /// While a reel runs, this moves to the next clip at _hostStepAt unless paused, and ends the
    /// reel after the last clip.
    /// </summary>
    internal static void HostTick(StartOfRound round)
    {
        if (!Host.IsHost || round == null)
            return;
        if (!round.inShipPhase)
        {
            if (_hostActive) HostEnd();
            _hostOrbitAt = -1f;
            return;
        }

        // Must run before the checks below so that a new day clears _hostStartedToday.
        HostReset(round);
        int day = round.gameStats != null ? round.gameStats.daysSpent : 0;
        if (day <= 0)
            return;
        float now = Time.unscaledTime;
        if (_hostOrbitAt < 0f)
            _hostOrbitAt = now;

        if (_hostActive)
        {
            if (DayClips.HostedCount == 0) { HostEnd(); return; }
            if (!_hostPaused && now >= _hostStepAt)
            {
                if (_hostIndex + 1 < DayClips.HostedCount)
                    HostShow(_hostIndex + 1);
                else
                    HostEnd();
            }
            return;
        }

        // Auto-start happens at most once per day, only when clips are hosted and the ClipReel
        // setting is on.
        if (_hostStartedToday || DayClips.HostedCount == 0) return;
        if (!Settings.ClipReel.Value) return;
        // Holds off while the firing cutscene runs, while a new quota is shown, or while RpgApi
        // reports busy; the timers below keep counting, so the reel can start at once afterwards.
        if (round.firingPlayersCutsceneRunning
            || (HUDManager.Instance != null && HUDManager.Instance.displayingNewQuota)
            || RpgApi.Busy())
            return;
        TimeOfDay todNow = TimeOfDay.Instance;
        // No reel when the profit quota is met outside challenge files, or when the deadline has
        // passed with the quota short.
        if (todNow != null && !round.isChallengeFile && todNow.profitQuota > 0
            && todNow.quotaFulfilled >= todNow.profitQuota)
            return;
        if (todNow != null && todNow.timeUntilDeadline <= 0f
            && todNow.quotaFulfilled < todNow.profitQuota)
            return;

        // Example with crew present and ReelDelay 3: minWait = max(3, 2.5) = 3, gatherGap =
        // 2.2, maxReel = max(8, 7) = 8, hard cap 20. Alone with ReelDelay 3: minWait = max(0.8,
        // 1.65) = 1.65, gatherGap = 0.8, maxReel = max(4.5, 5.5) = 5.5, and the hard cap equals
        // maxReel.
        float minReel = Mathf.Clamp((float)Settings.ReelDelay.Value, 1, 8);
        float minWait = PhotoShare.CrewHere ? Mathf.Max(minReel, 2.5f) : Mathf.Max(GatherAfterLast, minReel * 0.55f);
        float gatherGap = PhotoShare.CrewHere ? GatherAfterOrbit : GatherAfterLast;
        float maxReel = PhotoShare.CrewHere ? Mathf.Max(8f, minReel + 4f) : Mathf.Max(GatherMax, minReel + 2.5f);
        float maxReelHard = PhotoShare.CrewHere ? 20f : maxReel;
        bool waitingForCrewPhotos = PhotoShare.CrewHere && Net.HasPendingTransfers;
        // The normal start: no crew transfers pending, the minimum wait since orbit has passed,
        // and no clip has arrived within the last gatherGap seconds.
        bool quietStart = !waitingForCrewPhotos && now - _hostOrbitAt >= minWait
            && (_hostLastClipAt < 0f || now - _hostLastClipAt >= gatherGap);
        // && binds tighter than ||, so this reads (no transfers pending and wait ≥ maxReel) or
        // wait ≥ maxReelHard. Pending crew transfers can therefore hold the reel back only until
        // the hard cap, which is 20 s with crew.
        bool hardTimer = !waitingForCrewPhotos && now - _hostOrbitAt >= maxReel
            || now - _hostOrbitAt >= maxReelHard;
        if (!quietStart && !hardTimer)
            return;
        HostStart(0);
    }

    /// <summary>
    /// Marks the day as started and sends "play" carrying the clamped start index in Target, the
    /// day in By, and the first clip's duration plus the intro in X. Does nothing for non-hosts or
    /// when no clips are hosted. HostTick, OpenLocal for a host with crew, and TestStart call this.
    /// </summary>
    internal static void HostStart(int startIndex = 0)
    {
        if (!Host.IsHost || DayClips.HostedCount == 0)
            return;
        StartOfRound round = StartOfRound.Instance;
        int day = round != null && round.gameStats != null ? round.gameStats.daysSpent : 0;
        _hostStartedToday = true;
        _hostActive = true;
        _hostPaused = false;
        _hostIndex = Mathf.Clamp(startIndex, 0, DayClips.HostedCount - 1);
        HostSkipVoters.Clear();
        float duration = EstimateDuration(_hostIndex) + TapeIntroSeconds;
        _hostStepAt = Time.unscaledTime + duration;
        Net.SkillToAll(new Skill { Kind = "reel", Text = "play", Target = _hostIndex, By = day, X = duration });
        Plugin.Log.LogInfo($"ClipReel: host started Day {day} reel ({DayClips.HostedCount} clip(s))");
    }

    /// <summary>
    /// Jumps the shared reel to a clip and restarts the host timer; no intro time is added, because
    /// clients drop the intro overlay when they get "step".
    /// </summary>
    internal static void HostShow(int index)
    {
        if (!Host.IsHost || !_hostActive || DayClips.HostedCount == 0)
            return;
        _hostIndex = Mathf.Clamp(index, 0, DayClips.HostedCount - 1);
        _hostPaused = false;
        HostSkipVoters.Clear();
        float duration = EstimateDuration(_hostIndex);
        _hostStepAt = Time.unscaledTime + duration;
        Net.SkillToAll(new Skill { Kind = "reel", Text = "step", Target = _hostIndex, X = duration });
    }

    /// <summary>
    /// Pausing stores the seconds left, with a floor of 1.5; resuming restarts the timer from that
    /// value. For example, pausing with 0.4 s left gives 1.5 s after resume.
    /// </summary>
    internal static void HostTogglePause()
    {
        if (!Host.IsHost || !_hostActive)
            return;
        _hostPaused = !_hostPaused;
        if (_hostPaused)
            _hostPauseLeft = Mathf.Max(1.5f, _hostStepAt - Time.unscaledTime);
        else
            _hostStepAt = Time.unscaledTime + Mathf.Max(1.5f, _hostPauseLeft);
        Net.SkillToAll(new Skill { Kind = "reel", Text = _hostPaused ? "pause" : "resume", Target = _hostIndex });
    }

    /// <summary>
    /// Counts a skip vote. Votes naming a clip other than the one showing are ignored. Sender 0,
    /// the server's own client id in Netcode, skips at once without a vote. Otherwise the votes
    /// needed are half of the connected clients, rounded up, with a minimum of 1: 1 client needs 1,
    /// 3 need 2, and 4 need 2. Below that count the tally goes out, with the votes in By and the
    /// votes needed in Id.
    /// </summary>
    internal static void HostSkipVote(ulong sender, int clipIndex)
    {
        if (!Host.IsHost || !_hostActive || clipIndex != _hostIndex)
            return;
        if (sender == 0)
        {
            if (_hostIndex + 1 < DayClips.HostedCount)
                HostShow(_hostIndex + 1);
            else
                HostEnd();
            return;
        }
        if (!HostSkipVoters.Add(sender))
            return;
        var nm = Unity.Netcode.NetworkManager.Singleton;
        int connected = nm != null ? Mathf.Max(1, nm.ConnectedClientsIds.Count) : 1;
        int needed = Mathf.Max(1, (connected + 1) / 2);
        if (HostSkipVoters.Count >= needed)
        {
            if (_hostIndex + 1 < DayClips.HostedCount)
                HostShow(_hostIndex + 1);
            else
                HostEnd();
            return;
        }
        Net.SkillToAll(new Skill { Kind = "reel", Text = "votes", Target = _hostIndex, By = HostSkipVoters.Count, Id = needed });
    }

    /// <summary>
    /// Ends the shared reel and tells clients to close; _hostStartedToday stays set, so the reel
    /// does not auto-start again that day.
    /// </summary>
    internal static void HostEnd()
    {
        if (!Host.IsHost) return;
        _hostActive = false;
        _hostPaused = false;
        HostSkipVoters.Clear();
        Net.SkillToAll(new Skill { Kind = "reel", Text = "end" });
        Plugin.Log.LogInfo("ClipReel: host ended reel");
    }

    /// <summary>
    /// Play time for a clip: frame count divided by fps, plus ReelPause clamped to 0..4. For
    /// example, 60 frames at 12 fps with a pause of 1 gives 6 s. A file exists only for clips
    /// marked Mine, so crew data is checked otherwise. Stills, single frames, a bad index or
    /// missing data all give 4.1 s plus the pause.
    /// </summary>
    static float EstimateDuration(int index)
    {
        float pause = Mathf.Clamp(Settings.ReelPause.Value, 0, 4);
        if (index >= 0 && index < DayClips.Clips.Count)
        {
            var e = DayClips.Clips[index];
            PhotoFile own = e.Mine ? DayClips.OwnFile(e) : null;
            if (own != null && own.Frames > 1 && own.Fps > 0)
                return (own.Frames / (float)own.Fps) + pause;
            CrewPhoto c = DayClips.Crew(e);
            if (c != null && c.Frames > 1 && c.Fps > 0)
                return (c.Frames / (float)c.Fps) + pause;
        }
        return 4.1f + pause;
    }

    /// <summary>
    /// True only while a session is running, not hidden, and its canvas is actually shown.
    /// </summary>
    internal static bool IsOpen => _active && !_hidden && _canvas != null && _canvas.gameObject.activeSelf;

    static bool InTerminal()
    {
        var local = Client.Local;
        return local != null && local.inTerminalMenu;
    }

    /// <summary>
    /// Quits the terminal and closes the quick menu before the reel takes the screen; an exception
    /// from either is logged or ignored, so the reel still opens.
    /// </summary>
    static void LeaveTerminalAndMenus()
    {
        var local = Client.Local;
        if (local == null)
            return;
        if (local.inTerminalMenu)
        {
            var terminal = Object.FindObjectOfType<Terminal>();
            if (terminal != null)
            {
                try { terminal.QuitTerminal(); }
                catch (System.Exception e) { Plugin.Log.LogInfo($"ClipReel: QuitTerminal: {e.Message}"); }
            }
        }
        if (local.quickMenuManager != null && local.quickMenuManager.menuContainer != null
            && local.quickMenuManager.menuContainer.activeSelf)
        {
            try { local.quickMenuManager.CloseQuickMenu(); }
            catch (System.Exception) { }
        }
    }

    /// <summary>
    /// Tells other code to hold the debrief while the reel is open or likely to open soon. Once the
    /// reel has been seen today or hidden, this is false. With reel content, it waits up to 7 s
    /// after orbit, or 14 s when crew are present and transfers are pending. With crew present, it
    /// also waits 4.4 s even when no content is known yet.
    /// </summary>
    internal static bool HoldingDebrief
    {
        get
        {
            if (!Settings.ClipReel.Value)
                return false;
            if (IsOpen)
                return true;
            StartOfRound round = StartOfRound.Instance;
            if (round == null || !round.inShipPhase || _hidden || _seenReelToday)
                return false;
            int day = round.gameStats != null ? round.gameStats.daysSpent : 0;
            if (day <= 0 || _orbitAt < 0f)
                return false;
            float wait = Time.unscaledTime - _orbitAt;
            bool hasReel = DayClips.Clips.Count > 0
                || DayClips.HasLocalToday(round)
                || Clips.HasPending
                || Net.HasPendingTransfers;
            float maxWait = PhotoShare.CrewHere && Net.HasPendingTransfers ? 14f : 7f;
            if (hasReel && wait < maxWait)
                return true;
            if (PhotoShare.CrewHere && wait < 4.4f)
                return true;
            return false;
        }
    }

    /// <summary>
    /// Applies one host message to this client. "play" resets the whole session; the other messages
    /// change the session already running, and "step" and "votes" are ignored when there is none.
    /// </summary>
    static void OnReel(Skill skill)
    {
        if (skill == null)
            return;
        switch (skill.Text)
        {
            case "play":
                _singleMode = false;
                _singleOwn = null;
                _singleCrew = null;
                // Uses the host's day when it sent a positive one, otherwise the local day count,
                // otherwise 0.
                _day = skill.By > 0 ? skill.By : StartOfRound.Instance?.gameStats?.daysSpent ?? 0;
                _seenReelToday = true;
                _synced = true;
                _hidden = false;
                _waitingTerminal = false;
                _paused = false;
                _active = true;
                _index = skill.Target;
                _skipVotes = 0;
                _skipNeeded = 0;
                _votedSkip = false;
                _clipDuration = skill.X > 1f ? skill.X : DefaultClipSeconds;
                _clipStartedAt = Time.unscaledTime;
                _loadedIndex = -1;
                _loadedSheet = false;
                // With the setting off, the session is still tracked but stays hidden, so later
                // "step" and "end" messages keep the state right.
                if (!Settings.ClipReel.Value)
                {
                    _hidden = true;
                    return;
                }
                // When the player may not be pulled out of the terminal, the reel waits hidden,
                // and Tick opens it once the terminal closes.
                if (!Settings.ReelKickTerminal.Value && InTerminal())
                {
                    _hidden = true;
                    _waitingTerminal = true;
                    return;
                }
                ShowUI();
                break;
            case "step":
                // When open, a step also cancels the intro, because the host has already moved on.
                if (!_active) break;
                _index = skill.Target;
                _paused = false;
                _skipVotes = 0;
                _skipNeeded = 0;
                _votedSkip = false;
                _clipDuration = skill.X > 1f ? skill.X : DefaultClipSeconds;
                _clipStartedAt = Time.unscaledTime;
                _loadedIndex = -1;
                _loadedSheet = false;
                if (IsOpen)
                {
                    _introActive = false;
                    if (_tapeOverlay != null)
                        _tapeOverlay.gameObject.SetActive(false);
                    Sfx.Play(Cue.Press, 1f, 1f);
                    RefreshClip();
                }
                break;
            case "votes":
                // A tally for an older clip is ignored; Id carries the votes needed and By the
                // current count.
                if (!_active || skill.Target != _index) break;
                _skipVotes = skill.By;
                _skipNeeded = (int)skill.Id;
                if (IsOpen) RebuildControls();
                break;
            case "pause":
                // Pause and resume reach the player even while the reel is hidden; the controls
                // are rebuilt only when it is visible.
                _paused = true;
                ApplyPause();
                if (IsOpen) RebuildControls();
                break;
            case "resume":
                _paused = false;
                ApplyPause();
                if (IsOpen) RebuildControls();
                break;
            case "end":
                // Ends the session whatever its state; CloseUI(true) clears _active.
                CloseUI(true);
                break;
        }
    }

    /// <summary>
    /// Opens one clip fullscreen outside any reel: not synced, no intro, and the career screen is
    /// closed first. Setting isMenuOpen and freeing the cursor lets the mouse work on the controls.
    /// ExitSingle brings the career screen back.
    /// </summary>
    internal static void OpenSingle(PhotoFile own, CrewPhoto crew)
    {
        if (own == null && crew == null)
            return;
        _singleMode = true;
        _singleOwn = own;
        _singleCrew = crew;
        _synced = false;
        _hidden = false;
        _paused = false;
        _active = true;
        _introActive = false;
        _loadedIndex = -1;
        _loadedSheet = false;
        if (CareerScreen.IsOpen)
            CareerScreen.CloseImmediate();
        EnsureBuilt();
        _canvas.gameObject.SetActive(true);
        if (_tapeOverlay != null)
            _tapeOverlay.gameObject.SetActive(false);
        var local = Client.Local;
        if (local != null && local.quickMenuManager != null)
            local.quickMenuManager.isMenuOpen = true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        RefreshSingleClip();
        RefreshVolumeUI();
    }

    /// <summary>
    /// Own files try the animated clip first and fall back to the still photo; crew clips try the
    /// frame sheet and then the picture. The pip row is cleared because a single clip has no list.
    /// </summary>
    static void RefreshSingleClip()
    {
        if (_canvas == null)
            return;
        string glyph = UiKit.Glyph('·');
        _counter.text = "FULLSCREEN PLAYER";
        _syncTag.text = "";
        if (_singleOwn != null)
        {
            _camName.text = "YOUR CLIP";
            _why.text = _singleOwn.Why ?? "";
            // An empty Clock or Moon is left out with its separator, so a file with only Day 3 set
            // shows "D3".
            string time = _singleOwn.Clock != "" ? " " + glyph + " " + _singleOwn.Clock : "";
            string moon = _singleOwn.Moon != "" ? " " + glyph + " " + _singleOwn.Moon : "";
            _meta.text = $"D{_singleOwn.Day}{time}{moon}";
            bool ok = Clips.Has(_singleOwn) && Clips.Play(_video, _singleOwn, true);
            if (!ok)
            {
                var pic = Photo.Load(_singleOwn);
                _video.texture = pic;
                _video.uvRect = new Rect(0, 0, 1, 1);
                ok = pic != null;
            }
            _loadedSheet = ok;
        }
        else if (_singleCrew != null)
        {
            _camName.text = _singleCrew.Name.ToUpperInvariant() + "'S CAM";
            _why.text = _singleCrew.Why ?? "";
            _meta.text = _singleCrew.Caption ?? "";
            bool ok = _singleCrew.Sheet != null
                && Clips.Play(_video, _singleCrew.Sheet, _singleCrew.Frames, _singleCrew.Columns, _singleCrew.Fps, true, _singleCrew.AudioBytes);
            if (!ok && _singleCrew.Picture != null)
            {
                _video.texture = _singleCrew.Picture;
                _video.uvRect = new Rect(0, 0, 1, 1);
                ok = true;
            }
            _loadedSheet = ok;
        }
        _video.enabled = _loadedSheet;
        _loading.gameObject.SetActive(!_loadedSheet);
        if (_pillsRow != null)
        {
            for (int i = _pillsRow.childCount - 1; i >= 0; i--)
                Object.Destroy(_pillsRow.GetChild(i).gameObject);
        }
        RebuildControls();
    }

    /// <summary>
    /// A host with crew present routes through HostStart so everyone watches together. Otherwise
    /// this starts an unsynced replay that runs on its own timer, with the first duration including
    /// the intro. Does nothing when the list is empty.
    /// </summary>
    internal static void OpenLocal(int startIndex = 0)
    {
        _singleMode = false;
        _singleOwn = null;
        _singleCrew = null;
        if (DayClips.Clips.Count == 0)
            return;
        if (Host.IsHost && PhotoShare.CrewHere)
        {
            HostStart(startIndex);
            return;
        }
        StartOfRound round = StartOfRound.Instance;
        _day = round != null && round.gameStats != null ? round.gameStats.daysSpent : 0;
        _synced = false;
        _hidden = false;
        _paused = false;
        _active = true;
        _skipVotes = 0;
        _skipNeeded = 0;
        _votedSkip = false;
        _index = Mathf.Clamp(startIndex, 0, DayClips.Clips.Count - 1);
        _clipDuration = EstimateDuration(_index) + TapeIntroSeconds;
        _clipStartedAt = Time.unscaledTime;
        _loadedIndex = -1;
        _loadedSheet = false;
        ShowUI();
    }

    /// <summary>
    /// Retries loading when a clip arrives while the "LOADING CLIP..." text is showing.
    /// </summary>
    internal static void OnClipReceived()
    {
        if (IsOpen && !_loadedSheet)
            RefreshClip();
    }

    /// <summary>
    /// Keeps the counter and pips in step with a list that grew while open; the intro keeps its own
    /// counter wording.
    /// </summary>
    internal static void OnListUpdated()
    {
        if (!IsOpen || _singleMode)
            return;
        var clips = DayClips.Clips;
        if (clips.Count == 0)
            return;
        if (_introActive)
        {
            if (_counter != null)
                _counter.text = $"LOADING TAPE ({clips.Count} CLIPS)";
        }
        else
        {
            if (_counter != null)
                _counter.text = $"CLIP {_index + 1} / {clips.Count}";
        }
        RebuildPips(Host.IsHost || !_synced);
    }

    /// <summary>
    /// Client driver, called every frame. The order matters: reset on leaving orbit, the terminal
    /// wait, input, the intro, the local timer, then the display refresh and load retry.
    /// </summary>
    internal static void Tick()
    {
        StartOfRound round = StartOfRound.Instance;
        if (!_singleMode)
        {
            // Leaving orbit or a new round resets the per-day flags and closes the reel; the
            // single player is exempt so it can open outside orbit.
            if (round != _localRound || round == null || !round.inShipPhase)
            {
                _localRound = round;
                _orbitAt = -1f;
                _seenReelToday = false;
                _hidden = false;
                _waitingTerminal = false;
                if (_active)
                    CloseUI(true);
                return;
            }
        }

        // The single player closes only when there is no round at all.
        if (_singleMode && round == null)
        {
            CloseUI(true);
            return;
        }
        if (_orbitAt < 0f)
            _orbitAt = Time.unscaledTime;

        // While waiting on the terminal nothing else runs; on leaving, ShowUI reopens the reel
        // with a fresh intro.
        if (_active && _waitingTerminal)
        {
            if (!InTerminal())
            {
                _waitingTerminal = false;
                _hidden = false;
                ShowUI();
            }
            return;
        }
        if (!IsOpen)
            return;
        var local = Client.Local;
        // The terminal was opened over the reel: either leave it when that setting is on, or hide
        // the reel and wait for the player to leave.
        if (local != null && local.inTerminalMenu)
        {
            if (Settings.ReelKickTerminal.Value)
            {
                LeaveTerminalAndMenus();
            }
            else
            {
                _hidden = true;
                _waitingTerminal = true;
                if (_canvas != null)
                    _canvas.gameObject.SetActive(false);
                return;
            }
        }
        // Frees the cursor each frame, since other code may lock it again while the reel is open.
        if (Cursor.lockState != CursorLockMode.None || !Cursor.visible)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        var kb = UnityEngine.InputSystem.Keyboard.current;
        if (kb != null && kb.escapeKey.wasPressedThisFrame)
        {
            if (_singleMode)
                ExitSingle();
            else
                HideLocal();
            return;
        }
        if (kb != null)
        {
            if (kb.mKey.wasPressedThisFrame)
            {
                ClipAudio.ToggleMute();
                RefreshVolumeUI();
                RebuildControls();
            }
            // Volume moves in steps of 10; up takes priority when both keys are pressed in one
            // frame.
            if (kb.upArrowKey.wasPressedThisFrame || kb.equalsKey.wasPressedThisFrame
                || kb.numpadPlusKey.wasPressedThisFrame)
            {
                AdjustVolume(10);
            }
            else if (kb.downArrowKey.wasPressedThisFrame || kb.minusKey.wasPressedThisFrame
                || kb.numpadMinusKey.wasPressedThisFrame)
            {
                AdjustVolume(-10);
            }
            if (_singleMode)
            {
                if (kb.spaceKey.wasPressedThisFrame)
                    TogglePause();
                else if (kb.rKey.wasPressedThisFrame)
                    _video?.GetComponent<ClipPlayer>()?.Restart();
            }
            else
            {
                // Space or Right during the intro skips to the clip at once.
                if (_introActive
                    && (kb.spaceKey.wasPressedThisFrame || kb.rightArrowKey.wasPressedThisFrame))
                {
                    FinishTapeIntro();
                    return;
                }
                // The host and unsynced viewers move through clips; synced non-hosts can only
                // vote, using the same keys.
                if (Host.IsHost || !_synced)
                {
                    if (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame) Next();
                    else if (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame) Prev();
                    else if (kb.spaceKey.wasPressedThisFrame) TogglePause();
                }
                else if (kb.spaceKey.wasPressedThisFrame || kb.rightArrowKey.wasPressedThisFrame) VoteSkip();
            }
        }
        // No clip timer runs during the intro; the clip clock was already started and its duration
        // includes the intro.
        if (_introActive)
        {
            TickTapeIntro();
            RefreshVolumeUI();
            return;
        }
        // Local timer for unsynced replays: after the duration it moves to the next clip and plays
        // the press sound, or closes after the last one.
        if (!_singleMode && !_synced && !_paused
            && Time.unscaledTime - _clipStartedAt >= _clipDuration)
        {
            if (_index + 1 < DayClips.Clips.Count)
            {
                _index++;
                _clipDuration = EstimateDuration(_index);
                _clipStartedAt = Time.unscaledTime;
                _loadedIndex = -1;
                _loadedSheet = false;
                Sfx.Play(Cue.Press, 1f, 1f);
                RefreshClip();
            }
            else
            {
                CloseUI(true);
            }
        }
        // Uses the player's own progress when a clip is loaded; a single clip with no player shows
        // full; otherwise elapsed over duration, with a 0.1 s floor that avoids dividing by zero.
        // For example, 2.5 s into a 5 s clip gives 0.5.
        if (_progressFill != null)
        {
            var player = _video != null ? _video.GetComponent<ClipPlayer>() : null;
            float frac = player != null && _loadedSheet ? player.Progress
                : _singleMode ? 1f
                : Mathf.Clamp01((Time.unscaledTime - _clipStartedAt) / Mathf.Max(0.1f, _clipDuration));
            _progressFill.anchorMax = new Vector2(frac, 1f);
        }
        if (_header != null)
        {
            // Blinking dot: one cycle per 1/1.4 s, bright for the first 65% of each cycle.
            string dot = (Time.unscaledTime * 1.4f) % 1f < 0.65f ? "<color=#FF4444>●</color> " : "<color=#551111>●</color> ";
            string pauseTag = _paused ? "  ·  <color=#FFCC44>PAUSED</color>" : "";
            if (_singleMode)
            {
                _header.text = dot + "CLIP PLAYBACK" + pauseTag;
            }
            else
            {
                string dayTag = _day > 0 ? $"DAY {_day}" : "TODAY";
                _header.text = dot + "REC  ·  " + dayTag + pauseTag;
            }
        }
        RefreshVolumeUI();
        // Retries the load each frame until the current index is loaded, for clips whose data
        // arrives late.
        if (!_singleMode)
        {
            bool loaded = _loadedIndex == _index && _loadedSheet;
            if (!loaded)
                RefreshClip();
        }
    }

    /// <summary>
    /// Closes the player and, when it had a clip, reopens the career screen focused on that photo.
    /// It passes the dead flag when the player is dead outside the ship phase.
    /// </summary>
    static void ExitSingle()
    {
        object back = (object)_singleOwn ?? _singleCrew;
        _singleMode = false;
        _singleOwn = null;
        _singleCrew = null;
        CloseUI(true);
        if (back != null)
        {
            var local = Client.Local;
            var round = StartOfRound.Instance;
            bool dead = local != null && local.isPlayerDead && round != null && !round.inShipPhase;
            CareerScreen.Open(false, dead);
            if (CareerScreen.IsOpen)
                CareerScreen.ShowPhoto(back);
        }
    }

    /// <summary>
    /// Sets volume from a 0..100 percentage; any value above zero also unmutes.
    /// </summary>
    static void SetVolume(int pct, bool playSfx = false)
    {
        int v = Mathf.Clamp(pct, 0, 100);
        if (v > 0 && ClipAudio.Muted)
            ClipAudio.ToggleMute();
        Settings.ClipAudioVolume.Value = v;
        ClipAudio.ApplyVolume();
        RefreshVolumeUI();
        if (playSfx)
            Sfx.Play(Cue.Press, 0.3f, 1f);
    }

    /// <summary>
    /// Steps the volume within 0..100; only raising it unmutes, so lowering while muted stays
    /// silent.
    /// </summary>
    static void AdjustVolume(int delta)
    {
        int next = Mathf.Clamp(Settings.ClipAudioVolume.Value + delta, 0, 100);
        Settings.ClipAudioVolume.Value = next;
        if (delta > 0 && ClipAudio.Muted && next > 0)
            ClipAudio.ToggleMute();
        ClipAudio.ApplyVolume();
        RefreshVolumeUI();
        Sfx.Play(Cue.Press, 0.35f, 1f);
    }

    /// <summary>
    /// A muted or zero volume shows an empty grey bar; the label reads "MUTED" only for a true
    /// mute, and "VOL 0%" otherwise.
    /// </summary>
    static void RefreshVolumeUI()
    {
        int vol = Mathf.Clamp(Settings.ClipAudioVolume.Value, 0, 100);
        bool silent = ClipAudio.Muted || vol <= 0;
        if (_volBarFill != null)
        {
            _volBarFill.anchorMax = new Vector2(silent ? 0f : vol / 100f, 1f);
            var fill = _volBarFill.GetComponent<Image>();
            if (fill != null)
                fill.color = silent ? new Color(0.45f, 0.45f, 0.48f, 0.45f) : Ui.Main;
        }
        if (_volLabel != null)
        {
            _volLabel.text = ClipAudio.Muted ? "MUTED" : $"VOL {vol}%";
            _volLabel.color = silent ? Ui.Alarm : Ui.Ink;
        }
    }

    /// <summary>
    /// The synced host moves everyone through HostShow or HostEnd; an unsynced viewer steps locally
    /// and closes after the last clip; a synced non-host does nothing here.
    /// </summary>
    static void Next()
    {
        if (DayClips.Clips.Count == 0)
            return;
        if (_synced && Host.IsHost)
        {
            if (_index + 1 < DayClips.Clips.Count)
                HostShow(_index + 1);
            else
                HostEnd();
            return;
        }
        if (!_synced)
        {
            if (_index + 1 < DayClips.Clips.Count)
            {
                _index++;
                _clipDuration = EstimateDuration(_index);
                _clipStartedAt = Time.unscaledTime;
                _loadedIndex = -1;
                _loadedSheet = false;
                Sfx.Play(Cue.Press, 1f, 1f);
                RefreshClip();
            }
            else
                CloseUI(true);
        }
    }

    /// <summary>
    /// Goes back one clip, never below 0; synced non-hosts are ignored as in Next.
    /// </summary>
    static void Prev()
    {
        if (DayClips.Clips.Count == 0)
            return;
        int target = Mathf.Max(0, _index - 1);
        if (_synced && Host.IsHost)
        {
            HostShow(target);
            return;
        }
        if (!_synced)
        {
            _index = target;
            _clipDuration = EstimateDuration(_index);
            _clipStartedAt = Time.unscaledTime;
            _loadedIndex = -1;
            _loadedSheet = false;
            Sfx.Play(Cue.Press, 1f, 1f);
            RefreshClip();
        }
    }

    /// <summary>
    /// One vote per clip; "step" and "play" clear _votedSkip. The index is sent so the host can
    /// drop a vote for a clip already passed.
    /// </summary>
    static void VoteSkip()
    {
        if (_votedSkip)
            return;
        _votedSkip = true;
        Sfx.Play(Cue.Press, 1f, 1f);
        Client.Ask("reel_skip", null, null, false, _index);
        RebuildControls();
    }

    /// <summary>
    /// The synced host pauses for everyone; an unsynced viewer pauses locally; a synced non-host
    /// has no pause.
    /// </summary>
    static void TogglePause()
    {
        if (_synced && Host.IsHost)
        {
            HostTogglePause();
            return;
        }
        if (!_synced)
        {
            _paused = !_paused;
            ApplyPause();
            RebuildControls();
        }
    }

    /// <summary>
    /// Saves only crew clips not yet saved; success rebuilds the controls so the button reads
    /// SAVED.
    /// </summary>
    static void SaveCurrentClip()
    {
        var clips = DayClips.Clips;
        if (_index < 0 || _index >= clips.Count)
            return;
        var entry = clips[_index];
        if (entry.Mine)
            return;
        CrewPhoto crew = DayClips.Crew(entry);
        if (crew == null || crew.Saved)
            return;
        if (Photo.SaveFromCrew(crew))
        {
            Sfx.Play(Cue.Tip, 0.8f, 1f);
            RebuildControls();
        }
        else
        {
            Sfx.Play(Cue.Deny, 1f, 1f);
        }
    }

    /// <summary>
    /// Pushes _paused to the clip player on the video, when one is attached.
    /// </summary>
    static void ApplyPause()
    {
        var player = _video != null ? _video.GetComponent<ClipPlayer>() : null;
        if (player != null)
            player.SetPaused(_paused);
    }

    /// <summary>
    /// Hides the reel but keeps _active, so later host messages are still tracked; it always
    /// restores the cursor and plays a press sound.
    /// </summary>
    internal static void HideLocal()
    {
        _hidden = true;
        _introActive = false;
        if (_tapeOverlay != null) _tapeOverlay.gameObject.SetActive(false);
        ClipAudio.Stop(0);
        if (_canvas != null)
            _canvas.gameObject.SetActive(false);
        RestoreCursor();
        Sfx.Play(Cue.Press, 1f, 1f);
    }

    /// <summary>
    /// endAll false keeps the session alive with the canvas hidden. The cursor is restored only
    /// when the canvas had been visible, so closing an already hidden reel leaves the cursor alone.
    /// </summary>
    static void CloseUI(bool endAll)
    {
        bool wasOpen = _canvas != null && _canvas.gameObject.activeSelf;
        if (endAll)
            _active = false;
        _hidden = true;
        _introActive = false;
        if (_tapeOverlay != null) _tapeOverlay.gameObject.SetActive(false);
        ClipAudio.Stop(0);
        if (_canvas != null)
            _canvas.gameObject.SetActive(false);
        if (wasOpen)
            RestoreCursor();
    }

    /// <summary>
    /// Shuts everything down on scene unload without sending "end" and without touching the cursor.
    /// </summary>
    internal static void SceneGone()
    {
        _active = false;
        _hostActive = false;
        _hidden = true;
        _introActive = false;
        if (_tapeOverlay != null) _tapeOverlay.gameObject.SetActive(false);
        ClipAudio.Stop(0);
        if (_canvas != null)
            _canvas.gameObject.SetActive(false);
    }

    /// <summary>
    /// Leaves the cursor to the career screen when it is open, and to the terminal when the reel
    /// may not leave it.
    /// </summary>
    static void RestoreCursor()
    {
        if (CareerScreen.IsOpen)
            return;
        if (!Settings.ReelKickTerminal.Value && InTerminal())
            return;
        var local = Client.Local;
        if (local != null && local.quickMenuManager != null)
            local.quickMenuManager.isMenuOpen = false;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    /// <summary>
    /// Order matters: the career screen and terminal are closed before the canvas is shown, and the
    /// intro starts last so its first frame renders already laid out.
    /// </summary>
    static void ShowUI()
    {
        if (CareerScreen.IsOpen)
            CareerScreen.CloseImmediate();
        LeaveTerminalAndMenus();
        EnsureBuilt();
        _canvas.gameObject.SetActive(true);
        var local = Client.Local;
        if (local != null && local.quickMenuManager != null)
            local.quickMenuManager.isMenuOpen = true;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        StartTapeIntro();
    }

    /// <summary>
    /// Hides the video until FinishTapeIntro loads the clip; resetting _loadedIndex stops Tick from
    /// loading under the overlay, because Tick returns early while _introActive is set.
    /// </summary>
    static void StartTapeIntro()
    {
        ClipAudio.Stop(0);
        _introActive = true;
        _introStart = Time.unscaledTime;
        _introStage = -1;
        _loadedIndex = -1;
        _loadedSheet = false;
        if (_video != null)
            _video.enabled = false;
        if (_loading != null)
            _loading.gameObject.SetActive(false);
        if (_tapeOverlay != null)
            _tapeOverlay.gameObject.SetActive(true);
        if (_progressFill != null)
            _progressFill.anchorMax = new Vector2(0f, 1f);
        string dayTag = _day > 0 ? $"DAY {_day}" : "TODAY";
        if (_header != null)
            _header.text = "<color=#FF4444>●</color> CREW CLIP REEL  ·  " + dayTag;
        if (_counter != null)
            _counter.text = $"LOADING TAPE ({DayClips.Clips.Count} CLIPS)";
        if (_camName != null)
            _camName.text = "COMPANY VCR-9000 DECK";
        if (_why != null)
            _why.text = "LOADING SUIT-CAM CASSETTE...";
        if (_meta != null)
            _meta.text = dayTag;
        if (_tapeDeckTitle != null)
            _tapeDeckTitle.text = "SUIT-CAM CASSETTE  ·  " + dayTag;
        Sfx.Play(Cue.Enter, 1f, 1f);
        RebuildPips(Host.IsHost || !_synced);
        RebuildControls();
        TickTapeIntro();
    }

    /// <summary>
    /// The shell slides in over 0.32 s with a cubic ease-out: at 0.16 s, slide 0.5 gives ease 0.875
    /// and y = 90 - 68 × 0.875 = 30.5. The reels spin by stage, the head ping-pongs, and both bars
    /// fill over TapeIntroSeconds.
    /// </summary>
    static void TickTapeIntro()
    {
        float elapsed = Time.unscaledTime - _introStart;
        float t = Mathf.Clamp01(elapsed / TapeIntroSeconds);
        if (_tapeShell != null)
        {
            float slide = Mathf.Clamp01(elapsed / 0.32f);
            float ease = 1f - Mathf.Pow(1f - slide, 3f);
            _tapeShell.anchoredPosition = new Vector2(0f, Mathf.Lerp(90f, 22f, ease));
        }
        float reelAngVel = elapsed < 0.42f ? 120f
            : elapsed < 1f ? -540f   // rewind spin
            : 260f;                  // play spin
        if (_reelL != null)
            _reelL.Rotate(0f, 0f, reelAngVel * Time.unscaledDeltaTime);
        if (_reelR != null)
            _reelR.Rotate(0f, 0f, reelAngVel * Time.unscaledDeltaTime);
        if (_tapeTrackHead != null)
        {
            float pingPong = Mathf.PingPong(elapsed * 2.4f, 1f);
            _tapeTrackHead.anchoredPosition = new Vector2(Mathf.Lerp(-72f, 72f, pingPong), 0f);
        }
        if (_tapeBarFill != null)
            _tapeBarFill.anchorMax = new Vector2(t, 1f);
        if (_progressFill != null)
            _progressFill.anchorMax = new Vector2(t, 1f);
        // Stage 0 runs before 0.42 s, stage 1 before 1 s, stage 2 after; text and sound change
        // only on a stage change.
        int stage = elapsed < 0.42f ? 0 : elapsed < 1f ? 1 : 2;
        if (stage != _introStage)
        {
            _introStage = stage;
            if (stage == 1)
                Sfx.Play(Cue.Press, 0.7f, 1f);
            else if (stage == 2)
                Sfx.Play(Cue.Tip, 0.75f, 1f);
            string dayTag = _day > 0 ? $"DAY {_day}" : "TODAY";
            if (_tapeStatus != null)
                _tapeStatus.text = stage switch
                {
                    0 => "INSERTING " + dayTag + " CASSETTE...",
                    1 => $"REWINDING {DayClips.Clips.Count} RECORDED CLIP(S)...",
                    _ => "PLAY  ·  SYNCING VIDEO & AUDIO...",
                };
            if (_tapeSub != null)
                _tapeSub.text = stage switch
                {
                    0 => "SEATING MAGNETIC REELS  [VCR-9000]",
                    1 => "TRACKING TIME-CODE & SUIT-CAM SIGNALS",
                    _ => "SIGNAL LOCKED  ·  STARTING REEL",
                };
        }
        // Ends by itself after TapeIntroSeconds; FinishTapeIntro's guard makes a skip in the same
        // frame harmless.
        if (elapsed >= TapeIntroSeconds)
            FinishTapeIntro();
    }

    /// <summary>
    /// Drops the overlay and loads the current clip; does nothing when no intro is running.
    /// </summary>
    static void FinishTapeIntro()
    {
        if (!_introActive)
            return;
        _introActive = false;
        if (_tapeOverlay != null)
            _tapeOverlay.gameObject.SetActive(false);
        RefreshClip();
    }

    /// <summary>
    /// Builds one 96-pixel white reel with alpha set by radius, so RawImage.color can tint it; it
    /// is cached after the first call. The rim peaks at radius 41 and the hub at 15.5, with linear
    /// falloff: r = 43 gives alpha 1 - 2/3.2 = 0.375. Three spokes sit 120° apart.
    /// </summary>
    static Texture2D MakeReelTexture()
    {
        if (_reelTex != null)
            return _reelTex;
        const int sz = 96;
        var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false);
        // Kept out of the scene and out of unloads, so the cached texture lives as long as the
        // canvas.
        tex.hideFlags = HideFlags.HideAndDontSave;
        tex.filterMode = FilterMode.Bilinear;
        var pixels = new Color32[sz * sz];
        float half = (sz - 1) * 0.5f;
        for (int y = 0; y < sz; y++)
        {
            for (int x = 0; x < sz; x++)
            {
                float dx = x - half;
                float dy = y - half;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float a = 0f;
                // The checks run from the rim inward; the spoke band overlaps the hub band but
                // only pixels outside both get spokes.
                if (r >= 38f && r <= 44f) // outer rim
                    a = 1f - Mathf.Abs(r - 41f) / 3.2f;
                else if (r >= 13f && r <= 18f) // hub
                    a = 1f - Mathf.Abs(r - 15.5f) / 2.8f;
                else if (r > 16f && r < 40f) // three spokes
                {
                    float angle = Mathf.Atan2(dy, dx);
                    for (int spoke = 0; spoke < 3; spoke++)
                    {
                        float spokeAngle = spoke * (Mathf.PI * 2f / 3f);
                        float delta = Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, spokeAngle * Mathf.Rad2Deg));
                        // Distance from the spoke's centre line; 2.6 units and nearer are solid,
                        // fading to clear at 4.2.
                        float arcDist = r * Mathf.Sin(delta * Mathf.Deg2Rad);
                        if (delta < 30f && arcDist < 4.2f)
                            a = Mathf.Max(a, 1f - Mathf.Clamp01((arcDist - 2.6f) / 1.6f));
                    }
                }
                byte alpha = (byte)Mathf.Clamp(Mathf.RoundToInt(a * 255f), 0, 255);
                pixels[y * sz + x] = new Color32(255, 255, 255, alpha);
            }
        }
        tex.SetPixels32(pixels);
        // No mipmaps; the second argument drops the CPU copy, since the pixels are never read
        // back.
        tex.Apply(false, true);
        _reelTex = tex;
        return tex;
    }

    /// <summary>
    /// Builds the whole canvas on first use, and destroys and rebuilds it when the theme colour has
    /// changed since the last build.
    /// </summary>
    static void EnsureBuilt()
    {
        if (_canvas != null && Ui.ThemeChanged(_builtColor))
        {
            Object.Destroy(_canvas.gameObject);
            _canvas = null;
        }
        if (_canvas != null)
            return;
        Ui.PrepareModern();
        _builtColor = Ui.Main;
        _canvas = Ui.Canvas("BrariDex Clip Reel", 95);
        // The canvas survives scene loads; SceneGone only hides it.
        Object.DontDestroyOnLoad(_canvas.gameObject);
        var shade = Ui.Box(_canvas.transform, "Shade", new Color(0f, 0f, 0f, 0.93f));
        // The full-screen shade catches clicks, so the game UI behind cannot be used while the
        // reel is open.
        shade.GetComponent<Image>().raycastTarget = true;
        Ui.Stretch(shade);

        _frame = Ui.Empty(UiKit.Root(_canvas.transform, "Root"), "Theater");
        _frame.anchorMin = _frame.anchorMax = _frame.pivot = new Vector2(0.5f, 0.5f);
        _frame.sizeDelta = new Vector2(TheaterWidth, TheaterHeight);
        _frame.anchoredPosition = Vector2.zero;

        var vf = Ui.Place<Image>(Ui.Panel(_frame, "VideoFrame", new Color(0.01f, 0.01f, 0.01f, 1f)), 0f, 0f, TheaterWidth, TheaterHeight);
        _video = Ui.Empty(vf.transform, "Video").gameObject.AddComponent<RawImage>();
        _video.raycastTarget = false;
        Ui.Stretch(_video.rectTransform);
        _scanlines = Ui.Empty(vf.transform, "Scanlines").gameObject.AddComponent<RawImage>();
        _scanlines.texture = DradeBex.UiKit.Scanline();
        _scanlines.color = new Color(0f, 0f, 0f, 0.14f);
        // Tiles the scanline texture 1080 / 4 = 270 times down the frame.
        _scanlines.uvRect = new Rect(0f, 0f, 1f, TheaterHeight / 4f);
        _scanlines.raycastTarget = false;
        Ui.Stretch(_scanlines.rectTransform);
        _loading = Ui.Label(vf.transform, "LOADING CLIP...", 26f, Ui.InkSoft, TextAlignmentOptions.Center);
        Ui.Stretch(_loading.rectTransform);

        // Cassette tape loader overlay (plays once when reel opens)
        _tapeOverlay = Ui.Panel(vf.transform, "TapeOverlay", new Color(0.015f, 0.025f, 0.02f, 0.98f)).rectTransform;
        Ui.Stretch(_tapeOverlay);
        _tapeShell = Ui.Panel(_tapeOverlay, "Cassette", Ui.Surface).rectTransform;
        _tapeShell.anchorMin = _tapeShell.anchorMax = _tapeShell.pivot = new Vector2(0.5f, 0.5f);
        _tapeShell.sizeDelta = new Vector2(460f, 224f);
        _tapeShell.anchoredPosition = new Vector2(0f, 22f);
        Ui.Frame(_tapeShell, Ui.Main, 2f);
        var labelStrip = Ui.Place<Image>(Ui.Panel(_tapeShell, "LabelStrip", Ui.Accent(0.18f)), 14f, 12f, 432f, 32f);
        Ui.Frame(labelStrip.transform, Ui.Main, 1f);
        _tapeDeckTitle = Ui.Label(labelStrip.transform, "SUIT-CAM CASSETTE", 14f, Ui.Main, TextAlignmentOptions.Center);
        _tapeDeckTitle.characterSpacing = 3f;
        Ui.Stretch(_tapeDeckTitle.rectTransform);
        var tapeWindow = Ui.Place<Image>(Ui.Panel(_tapeShell, "TapeWindow", new Color(0.01f, 0.02f, 0.015f, 1f)), 32f, 58f, 396f, 118f);
        Ui.Frame(tapeWindow.transform, Ui.Line, 1.5f);
        var reelTexture = MakeReelTexture();
        var reelLeft = Ui.Empty(tapeWindow.transform, "ReelL").gameObject.AddComponent<RawImage>();
        reelLeft.texture = reelTexture;
        reelLeft.color = Ui.Main;
        reelLeft.raycastTarget = false;
        _reelL = reelLeft.rectTransform;
        _reelL.anchorMin = _reelL.anchorMax = _reelL.pivot = new Vector2(0.5f, 0.5f);
        _reelL.sizeDelta = new Vector2(88f, 88f);
        _reelL.anchoredPosition = new Vector2(-118f, 0f);
        var reelRight = Ui.Empty(tapeWindow.transform, "ReelR").gameObject.AddComponent<RawImage>();
        reelRight.texture = reelTexture;
        reelRight.color = Ui.Main;
        reelRight.raycastTarget = false;
        _reelR = reelRight.rectTransform;
        _reelR.anchorMin = _reelR.anchorMax = _reelR.pivot = new Vector2(0.5f, 0.5f);
        _reelR.sizeDelta = new Vector2(88f, 88f);
        _reelR.anchoredPosition = new Vector2(118f, 0f);
        var ribbon = Ui.Panel(tapeWindow.transform, "Ribbon", Ui.Accent(0.22f));
        ribbon.rectTransform.anchorMin = ribbon.rectTransform.anchorMax = ribbon.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        ribbon.rectTransform.sizeDelta = new Vector2(150f, 18f);
        ribbon.rectTransform.anchoredPosition = Vector2.zero;
        _tapeTrackHead = Ui.Panel(tapeWindow.transform, "Head", Ui.Main).rectTransform;
        _tapeTrackHead.anchorMin = _tapeTrackHead.anchorMax = _tapeTrackHead.pivot = new Vector2(0.5f, 0.5f);
        _tapeTrackHead.sizeDelta = new Vector2(16f, 22f);
        _tapeTrackHead.anchoredPosition = Vector2.zero;
        var bottomBay = Ui.Place<Image>(Ui.Panel(_tapeShell, "BottomBay", Ui.Window), 56f, 186f, 348f, 26f);
        Ui.Frame(bottomBay.transform, Ui.Line, 1f);
        Ui.Stretch(Ui.Label(bottomBay.transform, "VHS-C  ·  AUTO-SYNC  ·  STEREO/ADPCM", 11f, Ui.InkFaint, TextAlignmentOptions.Center).rectTransform);
        _tapeStatus = Ui.Label(_tapeOverlay, "INSERTING CASSETTE...", 22f, Ui.Main, TextAlignmentOptions.Center);
        _tapeStatus.characterSpacing = 3f;
        _tapeStatus.rectTransform.anchorMin = _tapeStatus.rectTransform.anchorMax = _tapeStatus.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        _tapeStatus.rectTransform.sizeDelta = new Vector2(820f, 32f);
        _tapeStatus.rectTransform.anchoredPosition = new Vector2(0f, -132f);
        _tapeSub = Ui.Label(_tapeOverlay, "SEATING MAGNETIC REELS  [VCR-9000]", 14f, Ui.InkSoft, TextAlignmentOptions.Center);
        _tapeSub.characterSpacing = 2f;
        _tapeSub.rectTransform.anchorMin = _tapeSub.rectTransform.anchorMax = _tapeSub.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        _tapeSub.rectTransform.sizeDelta = new Vector2(820f, 22f);
        _tapeSub.rectTransform.anchoredPosition = new Vector2(0f, -162f);
        var tapeBar = Ui.Panel(_tapeOverlay, "TapeBarTrack", Ui.Track);
        tapeBar.rectTransform.anchorMin = tapeBar.rectTransform.anchorMax = tapeBar.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        tapeBar.rectTransform.sizeDelta = new Vector2(460f, 8f);
        tapeBar.rectTransform.anchoredPosition = new Vector2(0f, -192f);
        _tapeBarFill = Ui.Panel(tapeBar.transform, "TapeBarFill", Ui.Main).rectTransform;
        _tapeBarFill.anchorMin = Vector2.zero;
        _tapeBarFill.anchorMax = new Vector2(0f, 1f);
        _tapeBarFill.offsetMin = _tapeBarFill.offsetMax = Vector2.zero;
        // Hidden until StartTapeIntro shows it.
        _tapeOverlay.gameObject.SetActive(false);

        var topShade = Ui.Place<Image>(Ui.Panel(_frame, "TopShade", new Color(0f, 0f, 0f, 0.52f)), 0f, 0f, TheaterWidth, 84f);
        topShade.raycastTarget = false;
        var botShade = Ui.Place<Image>(Ui.Panel(_frame, "BotShade", new Color(0f, 0f, 0f, 0.62f)), 0f, TheaterHeight - 96f, TheaterWidth, 96f);
        botShade.raycastTarget = false;

        _header = Ui.Place<TextMeshProUGUI>(Ui.Label(_frame, "REC", 22f, Ui.Main, TextAlignmentOptions.TopLeft), 34f, 16f, 520f, 28f);
        _header.characterSpacing = 3f;
        _counter = Ui.Place<TextMeshProUGUI>(Ui.Label(_frame, "CLIP 1 / 1", 15f, Ui.InkSoft, TextAlignmentOptions.TopLeft), 34f, 46f, 340f, 22f);
        _counter.characterSpacing = 2f;
        _syncTag = Ui.Place<TextMeshProUGUI>(Ui.Label(_frame, "", 13f, Ui.InkFaint, TextAlignmentOptions.TopLeft), 220f, 48f, 480f, 18f);
        _syncTag.characterSpacing = 1.5f;
        // Placed at the top right: x = 1920 - 30 - 264 = 1626.
        _volCard = Ui.Place<Image>(Ui.Panel(_frame, "VolumeCard", new Color(0.02f, 0.03f, 0.025f, 0.82f)), TheaterWidth - 30f - 264f, 18f, 264f, 42f).rectTransform;
        Ui.Frame(_volCard, Ui.Accent(0.55f), 1.5f);
        float volY = 9f;
        Ui.Place<Image>(Ui.MenuButton(_volCard, "M", 12f, () => { ClipAudio.ToggleMute(); RefreshVolumeUI(); RebuildControls(); }).Fill, 8f, volY, 28f, 24f);
        Ui.Place<Image>(Ui.MenuButton(_volCard, "-", 14f, () => AdjustVolume(-10)).Fill, 42f, volY, 28f, 24f);
        var volTrack = Ui.Place<Image>(Ui.Panel(_volCard, "VolTrack", Ui.Track), 76f, volY + 2f, 146f, 20f);
        Ui.Frame(volTrack.transform, Ui.Line, 1f);
        volTrack.raycastTarget = true;
        var volFill = Ui.Panel(volTrack.transform, "VolFill", Ui.Main);
        volFill.raycastTarget = false;
        _volBarFill = volFill.rectTransform;
        _volBarFill.anchorMin = Vector2.zero;
        _volBarFill.anchorMax = new Vector2(0.85f, 1f);
        _volBarFill.offsetMin = _volBarFill.offsetMax = Vector2.zero;
        var volThumb = Ui.Panel(volFill.transform, "VolThumb", Ui.Ink);
        volThumb.raycastTarget = false;
        volThumb.rectTransform.anchorMin = new Vector2(1f, 0f);
        volThumb.rectTransform.anchorMax = new Vector2(1f, 1f);
        volThumb.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        volThumb.rectTransform.sizeDelta = new Vector2(4f, 4f);
        volThumb.rectTransform.anchoredPosition = Vector2.zero;
        _volLabel = Ui.Label(volTrack.transform, "VOL 85%", 11f, Ui.Ink, TextAlignmentOptions.Center);
        _volLabel.raycastTarget = false;
        _volLabel.characterSpacing = 1.2f;
        Ui.Stretch(_volLabel.rectTransform);
        // Clicking the track sets the volume from the click position; the mouse wheel steps it by
        // 5.
        var volScrub = volTrack.gameObject.AddComponent<CareerScreen.ScrubClick>();
        volScrub.Track = volTrack.rectTransform;
        volScrub.OnScrub = (pct => SetVolume(Mathf.RoundToInt(pct * 100f)));
        volScrub.OnPress = _ => Sfx.Play(Cue.Press, 0.3f, 1f);
        volScrub.OnWheel = dir => AdjustVolume(dir * 5);
        Ui.Place<Image>(Ui.MenuButton(_volCard, "+", 14f, () => AdjustVolume(10)).Fill, 228f, volY, 28f, 24f);
        RefreshVolumeUI();

        _camName = Ui.Place<TextMeshProUGUI>(Ui.Label(_frame, "", 22f, Ui.Ink, TextAlignmentOptions.TopLeft), 34f, TheaterHeight - 86f, 680f, 28f);
        _camName.overflowMode = TextOverflowModes.Ellipsis;
        _why = Ui.Place<TextMeshProUGUI>(Ui.Label(_frame, "", 17f, Ui.Warn, TextAlignmentOptions.TopLeft), 34f, TheaterHeight - 56f, 580f, 22f);
        _why.overflowMode = TextOverflowModes.Ellipsis;
        _meta = Ui.Place<TextMeshProUGUI>(Ui.Label(_frame, "", 13f, Ui.InkSoft, TextAlignmentOptions.TopLeft), 34f, TheaterHeight - 31f, 380f, 18f);
        _meta.overflowMode = TextOverflowModes.Ellipsis;

        _pillsRow = Ui.Place<RectTransform>(Ui.Empty(_frame, "Pills"), 430f, TheaterHeight - 28f, 360f, 14f);
        _hints = Ui.Place<TextMeshProUGUI>(Ui.Label(_frame, "", 12f, Ui.InkFaint, TextAlignmentOptions.BottomRight), 980f, TheaterHeight - 32f, 906f, 18f);
        _hints.characterSpacing = 1.2f;
        _controlsRow = Ui.Place<RectTransform>(Ui.Empty(_frame, "Controls"), 1400f, TheaterHeight - 80f, 486f, 38f);

        // A 5-unit progress bar along the bottom edge; its fill grows through anchorMax.x.
        _progressFill = Ui.Panel(Ui.Place<Image>(Ui.Panel(_frame, "ProgressTrack", new Color(1f, 1f, 1f, 0.14f)), 0f, TheaterHeight - 5f, TheaterWidth, 5f).transform, "ProgressFill", Ui.Main).rectTransform;
        _progressFill.anchorMin = Vector2.zero;
        _progressFill.anchorMax = new Vector2(0f, 1f);
        _progressFill.offsetMin = _progressFill.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Loads the current clip and rewrites every label. An empty list closes the reel. _loadedIndex
    /// is set even when loading fails, so Tick sees _loadedSheet false and tries again next frame.
    /// A crew clip with only a still picture counts as loaded.
    /// </summary>
    static void RefreshClip()
    {
        if (_canvas == null)
            return;
        var clips = DayClips.Clips;
        if (clips.Count == 0)
        {
            CloseUI(true);
            return;
        }
        _index = Mathf.Clamp(_index, 0, clips.Count - 1);
        var entry = clips[_index];
        _loadedIndex = _index;
        _counter.text = $"CLIP {_index + 1} / {clips.Count}";
        bool canControl = Host.IsHost || !_synced;
        _syncTag.text = _synced
            ? (Host.IsHost ? "SYNCED WITH CREW  ·  HOST CONTROLS" : "WATCHING TOGETHER  ·  SYNCED WITH HOST")
            : "REPLAY MODE";
        string who = entry.Name.ToUpperInvariant();
        _camName.text = entry.Mine ? who + "'S CAM  (YOU)" : who + "'S CAM";
        _why.text = entry.Why;
        string glyph = DradeBex.UiKit.Glyph('·');
        PhotoFile own = entry.Mine ? DayClips.OwnFile(entry) : null;
        CrewPhoto crew = entry.Mine ? null : DayClips.Crew(entry);
        if (own != null)
        {
            string time = own.Clock != "" ? " " + glyph + " " + own.Clock : "";
            string moon = own.Moon != "" ? " " + glyph + " " + own.Moon : "";
            _meta.text = $"D{own.Day}{time}{moon}";
        }
        else if (crew != null)
            _meta.text = crew.Caption;
        else
        {
            // With neither file nor crew data, only list fields are shown, and only when a moon is
            // known.
            _meta.text = !string.IsNullOrEmpty(entry.Moon) ? entry.Clock + " " + glyph + " " + entry.Moon : "";
        }
        bool ok = false;
        if (own != null)
        {
            ok = Clips.Play(_video, own, false);
        }
        else if (crew != null)
        {
            if (crew.Sheet != null)
                ok = Clips.Play(_video, crew.Sheet, crew.Frames, crew.Columns, crew.Fps, false, crew.AudioBytes);
            else if (crew.Picture != null)
            {
                _video.texture = crew.Picture;
                _video.uvRect = new Rect(0f, 0f, 1f, 1f);
                _video.enabled = true;
                ok = true;
            }
        }
        _loadedSheet = ok;
        _video.enabled = ok;
        _loading.gameObject.SetActive(!ok);
        // Pushes the pause state to the newly started clip, so a paused reel stays paused across
        // loads.
        if (ok)
            ApplyPause();
        RebuildPips(canControl);
        RebuildControls();
    }

    /// <summary>
    /// Recreates one pip per clip: played, current and upcoming in different colours, clickable
    /// only when this client controls playback. Width example: 5 clips give (400 - 24) / 5 = 75.2,
    /// capped to 42; 12 clips give (400 - 66) / 12 ≈ 27.8.
    /// </summary>
    static void RebuildPips(bool canControl)
    {
        for (int i = _pillsRow.childCount - 1; i >= 0; i--)
            Object.Destroy(_pillsRow.GetChild(i).gameObject);
        var clips = DayClips.Clips;
        float gap = 6f;
        float max = 400f;
        float w = Mathf.Min(42f, (max - (clips.Count - 1) * gap) / Mathf.Max(1, clips.Count));
        for (int i = 0; i < clips.Count; i++)
        {
            // Copies the loop variable so each click handler keeps its own index.
            int target = i;
            var pip = Ui.Place<Image>(Ui.Panel(_pillsRow, "Pip", i == _index ? Ui.Main : (i < _index ? Ui.Accent(0.45f) : Ui.Track)), i * (w + gap), 4f, w, 10f);
            if (canControl)
            {
                pip.raycastTarget = true;
                var b = pip.gameObject.AddComponent<Button>();
                b.transition = Selectable.Transition.None;
                b.onClick.AddListener(() =>
                {
                    if (_synced && Host.IsHost)
                        HostShow(target);
                    else if (!_synced)
                    {
                        _index = target;
                        _clipDuration = EstimateDuration(_index);
                        _clipStartedAt = Time.unscaledTime;
                        _loadedIndex = -1;
                        _loadedSheet = false;
                        Sfx.Play(Cue.Press, 1f, 1f);
                        RefreshClip();
                    }
                });
            }
        }
    }

    /// <summary>
    /// Recreates the button row for the current mode and lays it out from the right edge leftwards,
    /// each button w wide with an 8-unit gap.
    /// </summary>
    static void RebuildControls()
    {
        if (_controlsRow == null)
            return;
        for (int i = _controlsRow.childCount - 1; i >= 0; i--)
            Object.Destroy(_controlsRow.GetChild(i).gameObject);
        if (_singleMode)
        {
            if (_hints != null)
                _hints.text = "[SPACE] PAUSE  ·  [R] REPLAY  ·  [+ / -] VOL  ·  [M] MUTE  ·  [ESC] BACK";
            float srx = _controlsRow != null ? _controlsRow.sizeDelta.x : 486f;
            // Right-to-left layout starting at the panel's right edge.
            void AddSingleButton(string label, float w, System.Action onClick, bool filled = false)
            {
                srx -= w;
                Ui.Place<Image>(Ui.MenuButton(_controlsRow, label, 13f, onClick, filled, true).Fill, srx, 2f, w, 34f);
                srx -= 8f;
            }
            AddSingleButton("BACK [ESC]", 116f, ExitSingle);
            AddSingleButton(_paused ? "PLAY" : "PAUSE", 86f, TogglePause);
            AddSingleButton("REPLAY", 88f, () => { _video?.GetComponent<ClipPlayer>()?.Restart(); });
            return;
        }
        var clips = DayClips.Clips;
        var cur = _index >= 0 && _index < clips.Count ? clips[_index] : null;
        CrewPhoto crew = cur != null && !cur.Mine ? DayClips.Crew(cur) : null;
        bool canControl = Host.IsHost || !_synced;
        if (_hints != null)
        {
            _hints.text = canControl
                ? "[SPACE] PAUSE  ·  [A / D] PREV / NEXT  ·  [+ / -] VOL  ·  [M] MUTE  ·  [ESC] HIDE"
                : "[SPACE] VOTE SKIP  ·  [+ / -] VOL  ·  [M] MUTE  ·  [ESC] HIDE";
        }
        float rx = _controlsRow != null ? _controlsRow.sizeDelta.x : 486f;
        // Right-to-left layout starting at the panel's right edge.
        void AddButton(string label, float w, System.Action onClick, bool filled = false, bool enabled = true)
        {
            rx -= w;
            Ui.Place<Image>(Ui.MenuButton(_controlsRow, label, 13f, onClick, filled, enabled).Fill, rx, 2f, w, 34f);
            rx -= 8f;
        }
        // Controllers get END and SKIP; END from the synced host ends the reel for everyone,
        // otherwise it closes only the local view.
        if (canControl)
        {
            AddButton("END", 76f, () =>
            {
                if (_synced && Host.IsHost) HostEnd(); else CloseUI(true);
            }, false);
            AddButton("SKIP >", 92f, Next);
        }
        else
        {
            AddButton("HIDE", 78f, HideLocal);
            // Shows the tally only after the host has sent one; the button is disabled once this
            // client voted.
            string skipLabel = _skipNeeded > 0 ? $"SKIP ({_skipVotes}/{_skipNeeded})" : "SKIP";
            AddButton(skipLabel, 118f, VoteSkip, false, !_votedSkip);
        }
        // Saving is offered only for crew clips; a saved one shows a disabled SAVED button.
        if (cur != null && !cur.Mine && crew != null)
        {
            if (crew.Saved)
            {
                AddButton("SAVED", 92f, () => { }, enabled: false);
            }
            else
            {
                AddButton("SAVE CLIP", 116f, SaveCurrentClip, true);
            }
        }
    }

    /// <summary>
    /// Test hook: starts the hosted reel from clip 0 and reports the resulting local state.
    /// </summary>
    internal static string TestStart()
    {
        if (DayClips.HostedCount == 0)
            return "no hosted clips";
        HostStart(0);
        return $"open={IsOpen}, index={_index}, clips={DayClips.Clips.Count}, loaded={_loadedSheet}";
    }

    /// <summary>
    /// Test hook: saves the current clip's crew data without the UI checks or sounds.
    /// </summary>
    internal static bool TestSaveCurrent()
    {
        var clips = DayClips.Clips;
        if (_index < 0 || _index >= clips.Count)
            return false;
        CrewPhoto crew = DayClips.Crew(clips[_index]);
        return crew != null && Photo.SaveFromCrew(crew);
    }

    internal static string TestState()
    {
        return $"open={IsOpen}, active={_active}, paused={_paused}, index={_index}/{DayClips.Clips.Count}, loaded={_loadedSheet}";
    }
}
