/*
 * Holds the state and fixed data behind a multi-tab career and settings screen, and every member
 * is static, so one screen instance shares it all. The state covers per-player ready markers,
 * animated cards, queued XP bar fills, scored review rows, tabs and sub-views, plus timers and
 * indices that start at negative values before first use. Several tables map other mods' config
 * entries to labels, help text and allowed values, and `ConfigByFile` caches the opened config
 * files by file name. `ScrubClick` turns pointer input into a 0–1 position along a track and a ±1
 * wheel step. `Apply` is the shared button path: apply a change, play the press sound, then redraw.
 */
using System;
using System.Collections.Generic;
using DradeBex;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BrariDex;

internal static partial class CareerScreen {
	/// <summary>
	/// One player's marker in the ready row: its UI pieces (fill, picture, letter) plus the Steam
	/// ID, display name and ready flag they show. The same object can sit both in `ReadyPips`,
	/// found by string key, and in `ReadyRowPips`, in row order.
	/// </summary>
	private sealed class ReadyPip {
		internal RectTransform Rect;
		internal UnityEngine.UI.Image Fill;
		internal UnityEngine.UI.RawImage Picture;
		internal TMPro.TextMeshProUGUI Letter;
		internal ulong SteamId;
		internal string Name;
		internal bool Ready;
	}
	/// <summary>
	/// Visual and animation state for one dealt card. `Face`, `Back` and `Shine` are separate
	/// rects, and `FlipAt`, `FlipLength`, `ShineFrom`, `NextGlitch` and `GlitchFrames` hold its
	/// timings. `Rarity` and `FlipAt` start at -1 rather than 0, so a new card differs from one
	/// given rarity 0 or a flip time of 0.
	/// </summary>
	private sealed class CardLook {
		internal string Id;
		internal int Index;
		internal HoverTile Tile;
		internal RectTransform Face;
		internal RectTransform Back;
		internal RectTransform Shine;
		internal UnityEngine.UI.Image Flash;
		internal UnityEngine.UI.Image NextPip;
		internal TMPro.TextMeshProUGUI Title;
		internal string TitleText;
		internal CardKind Kind;
		internal Color Color;
		internal int Rarity = -1;
		internal float FlipAt = -1f;
		internal bool Landing;
		internal float FlipLength;
		internal float NextGlitch;
		internal float ShineFrom;
		internal int GlitchFrames;
	}
	/// <summary>
	/// Unity EventSystems component that reports pointer presses, drags and scroll wheel moves over
	/// the object it sits on. All callbacks are optional. Presses and drags are measured against
	/// `Track`, which may be a different rect from the one being clicked. Without a `Track` it
	/// reports no presses or drags.
	/// </summary>
	internal sealed class ScrubClick : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IEventSystemHandler, UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IScrollHandler {
		internal RectTransform Track;
		internal Action<float> OnScrub;
		internal Action<float> OnPress;
		internal Action<int> OnWheel;

		/// <summary>
		/// A press sets `pressed` to true, so both `OnScrub` and `OnPress` fire. A drag sends
		/// false, so only `OnScrub` fires and a drag never counts as a new press.
		/// </summary>
		public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e) { Handle(e, true); }
		public void OnDrag(UnityEngine.EventSystems.PointerEventData e) { Handle(e, false); }
		public void OnScroll(UnityEngine.EventSystems.PointerEventData e) {
			// Deltas smaller than 0.01 in size are dropped. Any larger delta is cut to its sign,
			// so a wheel jump of 3.0 still sends one step of +1, and -0.5 sends -1.
			if (OnWheel != null && Mathf.Abs(e.scrollDelta.y) >= 0.01f) OnWheel(e.scrollDelta.y > 0f ? 1 : -1);
		}

		/// <summary>
		/// Maps the pointer's screen position to a fraction of the track's width, from 0 at its
		/// left edge to 1 at its right edge.
		/// </summary>
		private void Handle(UnityEngine.EventSystems.PointerEventData e, bool pressed) {
			if (Track == null) return;
			// It uses the camera that took the press, so a drag keeps being measured in the same
			// space. If the point can't be converted, nothing fires.
			if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Track, e.position, e.pressEventCamera, out var localPoint)) return;
			float width = Track.rect.width;
			// A track 1 unit wide or less, such as one collapsed before layout, would make the
			// division below huge or undefined, so it is skipped.
			if (width <= 1f) return;
			// Example: a track with xMin -100 and width 200 and a pointer at local x 50 gives (50
			// + 100) / 200 = 0.75. At x -150 the raw value is -0.25, which clamps to 0, so
			// dragging past either end pins the position at that end.
			float position = Mathf.Clamp01((localPoint.x - Track.rect.xMin) / width);
			// The scrub fires before the press, so a press handler sees the position already
			// updated.
			OnScrub?.Invoke(position);
			if (pressed) OnPress?.Invoke(position);
		}
	}
	/// <summary>
	/// One queued XP bar animation for a given `Level`. It moves from `From` to `To` over `Length`,
	/// starting at `Start`, with a `Pause`. `Started` and `Done` mark its progress through the
	/// `Fills` list.
	/// </summary>
	private sealed class XpFill {
		internal int Level;
		internal float From;
		internal float To;
		internal float Start;
		internal float Length;
		internal float Pause;
		internal bool Up;
		internal bool Started;
		internal bool Done;
	}

	/// <summary>
	/// Lookup by string key. The list below keeps the row order used for layout.
	/// </summary>
	private static Dictionary<string, ReadyPip> ReadyPips = new Dictionary<string, ReadyPip>();
	private static List<ReadyPip> ReadyRowPips = new List<ReadyPip>();
	/// <summary>
	/// Frame and timer fields here start at -1. A time of -1 lies below any nonnegative game clock
	/// reading, so a check of the form "now &lt; until" is false until the field is set.
	/// </summary>
	private static int _readyFlashFrame = -1;
	private static float _testFacesUntil = -1f;
	private static List<CardLook> Cards = new List<CardLook>();
	private static int _testWaiting = -1;
	private static float _testLookUntil = -1f;
	private static int _takeIndex = -1;
	/// <summary>
	/// Objects kept here stay tracked after they leave the visible layout.
	/// </summary>
	private static List<GameObject> Leaving = new List<GameObject>();
	private static float _scanAsked = -1f;
	private static List<UnityEngine.UI.Image> RerollTokens = new List<UnityEngine.UI.Image>();
	/// <summary>
	/// IDs in this set are distinct, so adding the same achievement twice keeps one entry.
	/// </summary>
	private static HashSet<string> NewAchievements = new HashSet<string>();
	/// <summary>
	/// The viewer starts looping at normal speed, a factor of 1.
	/// </summary>
	private static bool _viewerLoop = true;
	private static float _viewerSpeed = 1f;
	/// <summary>
	/// Exactly three perk markers, fixed in size.
	/// </summary>
	private static UnityEngine.UI.Image[] PerkPips = new UnityEngine.UI.Image[3];
	private static int _rankLevel = -1;
	/// <summary>
	/// Starts far below zero, so "now minus this" is already large at the first frame.
	/// </summary>
	private static float _logCame = -99f;
	private static List<XpFill> Fills = new List<XpFill>();
	private static float _reviewStart = -1f;
	/// <summary>
	/// `ReviewFill` holds every segment image in order, and `ReviewRowOf` gives the row index for
	/// the image at the same position. Both lists must grow together.
	/// </summary>
	private static List<UnityEngine.UI.Image> ReviewFill = new List<UnityEngine.UI.Image>();
	private static List<int> ReviewRowOf = new List<int>();
	/// <summary>
	/// The four arrays that follow are parallel, one slot per review row, so a row index from 0 to
	/// 3 reads the same row in each.
	/// </summary>
	private static int[] ReviewRowSegments = new int[4];
	private static int[] ReviewRowScore = new int[4];
	private static int[] ReviewRowLit = new int[4];
	private static TMPro.TextMeshProUGUI[] ReviewNumbers = new TMPro.TextMeshProUGUI[4];
	/// <summary>
	/// Per-row maximums of 40, 30, 20 and 10, which add up to 100.
	/// </summary>
	private static int[] ReviewMax = new int[] { 40, 30, 20, 10 };
	private static List<UnityEngine.CanvasGroup> ReviewCrewBoxes = new List<UnityEngine.CanvasGroup>();
	private static string _reviewLetter = "";
	/// <summary>
	/// Reveal rate for the review screen, in units per second.
	/// </summary>
	private static float _reviewCps = CharsPerSecond;
	private static Dictionary<Tab, HoverTile> TabButtons = new Dictionary<Tab, HoverTile>();
	private static Dictionary<Tab, UnityEngine.UI.Image> TabPips = new Dictionary<Tab, UnityEngine.UI.Image>();
	private static Dictionary<string, HoverTile> Tiles = new Dictionary<string, HoverTile>();
	/// <summary>
	/// Each group of sub-views keeps its own current view. Leaving a tab and coming back therefore
	/// returns to the last view chosen there and not to the default.
	/// </summary>
	private static Tab _tab = Tab.Tree;
	private static View _reportsView = View.Today;
	private static View _careerView = View.File;
	/// <summary>
	/// Views put in this set are kept as a distinct group, separate from the ones available.
	/// </summary>
	private static HashSet<View> Missing = new HashSet<View>();
	private static string _hint = "";
	/// <summary>
	/// Each pair links a view to the caption shown for it. Array order gives the order of the
	/// buttons.
	/// </summary>
	private static (View, string)[] ReportViews = new (View, string)[] { (View.Today, "TODAY"), (View.Review, "REVIEW"), (View.Log, "LOG") };
	private static (View, string)[] CareerViews = new (View, string)[] { (View.File, "FILE"), (View.Badges, "BADGES"), (View.Achievements, "ACHIEVEMENTS") };
	private static float _wipeStart = -1f;
	private static Dictionary<string, TilePart> Parts = new Dictionary<string, TilePart>();
	/// <summary>
	/// Both time stamps start far in the past, so any interval measured from them has already
	/// passed when the screen first opens.
	/// </summary>
	private static float _askedAt = -999f;
	private static int _blockIndex = -2;
	/// <summary>
	/// Matches an optional minus sign, digits, and an optional decimal part, for example "-12.5" or
	/// "40". It has no exponent form, and ".5" matches only as "5". Compiled because it is reused.
	/// </summary>
	private static System.Text.RegularExpressions.Regex Number = new System.Text.RegularExpressions.Regex(@"-?\d+(?:\.\d+)?", System.Text.RegularExpressions.RegexOptions.Compiled);
	/// <summary>
	/// Matches one rich-text tag from "&lt;" to the first "&gt;". In "&lt;b&gt;9&lt;/b&gt;" it
	/// matches both tags and leaves "9". A lone "&lt;" with no closing "&gt;" is left alone.
	/// </summary>
	private static System.Text.RegularExpressions.Regex Tags = new System.Text.RegularExpressions.Regex(@"<[^>]*>", System.Text.RegularExpressions.RegexOptions.Compiled);
	private static float _lastDeniedAt = -999f;
	private static float _reasonUntil = -1f;
	private static float _chipFlashStart = -1f;
	/// <summary>
	/// Fixed at five token slots.
	/// </summary>
	private static Token[] Tokens = new Token[5];
	private static float _xpShownValue = -1f;
	private static float _lastRows = -1f;
	private static float _testPipsUntil = -1f;
	/// <summary>
	/// Sections listed here start expanded. Adding or removing a key opens or closes that accordion
	/// section.
	/// </summary>
	private static HashSet<string> OpenSections = new HashSet<string> { "s_ui", "h_reel" };
	private static List<AccordionItem> _accordions = new List<AccordionItem>();
	/// <summary>
	/// Each row points at one entry in another mod's config: file name, section and key, with a
	/// label and help text. `Steps` lists the exact values to step through, and `Unit` is added
	/// after the shown value. Some steps use named constants and not literal numbers. Rows with
	/// `IntStep`, `IntMin` and `IntMax` step in whole numbers between those limits. Some rows also
	/// set `Later`.
	/// </summary>
	private static Perf[] PerfSettings = new Perf[] {
		new Perf { File = "com.github.entrancemaker.ImmersiveEntrance.cfg", Section = "Portal", Key = "Enabled", Label = "Door portals", Desc = "See-through portal on entrance doors (turn off for smoother interiors). [GPU: High]" },
		new Perf { File = "com.github.entrancemaker.ImmersiveEntrance.cfg", Section = "Portal Graphics", Key = "PixelResolution", Label = "Door portal quality", Desc = "Rendering resolution of entrance door portals. [GPU]" },
		new Perf { File = "com.github.entrancemaker.ImmersiveEntrance.cfg", Section = "Portal", Key = "ActivationRange", Label = "Door portal range", Desc = "Distance before entrance door portals start rendering. [GPU]", Steps = new[] { 3f, 5f, 10f, 20f }, Unit = " m" },
		new Perf { File = "com.github.entrancemaker.ImmersiveEntrance.cfg", Section = "Portal Graphics", Key = "CustomPassEnabled", Label = "Door portal shading", Desc = "Extra LC outline/shading pass inside entrance door portals. [GPU]" },
		new Perf { File = "com.github.entrancemaker.ImmersiveEntrance.cfg", Section = "Portal Graphics", Key = "FogEnabled", Label = "Door portal fog", Desc = "Render volumetric fog inside entrance door portals. [GPU]" },

		new Perf { File = "ImmersiveVisor.cfg", Section = "General", Key = "RaindropShow", Label = "Visor rain", Desc = "Raindrops on your helmet visor. [GPU: Med]" },
		new Perf { File = "ImmersiveVisor.cfg", Section = "Raindrops", Key = "RaindropShadow", Label = "Visor rain shadows", Desc = "Shadows under visor raindrops. [GPU: High]" },
		new Perf { File = "ImmersiveVisor.cfg", Section = "General", Key = "SnowShow", Label = "Visor snow", Desc = "Snow and frost on your helmet visor. [GPU: Low]" },
		new Perf { File = "ImmersiveVisor.cfg", Section = "General", Key = "FogShow", Label = "Visor fog", Desc = "Fog condensation on your visor. [GPU: Low]" },
		new Perf { File = "ImmersiveVisor.cfg", Section = "General", Key = "BloodShow", Label = "Visor blood", Desc = "Blood splatter on your visor. [GPU: Low]" },
		new Perf { File = "ImmersiveVisor.cfg", Section = "General", Key = "CrackShow", Label = "Visor cracks", Desc = "Cracks on your visor when hurt. [GPU: Low]" },

		new Perf { File = "bodycammaker.OpenBodyCams.cfg", Section = "Camera", Key = "EnableCamera", Label = "Body cam", Desc = "Ship monitor live body camera. [GPU: High]" },
		new Perf { File = "bodycammaker.OpenBodyCams.cfg", Section = "Camera", Key = "Framerate", Label = "Body cam frame rate", Desc = "Frames per second the body cam renders. [GPU]", Steps = new[] { 10f, 15f, 30f, 60f }, Unit = " fps" },
		new Perf { File = "bodycammaker.OpenBodyCams.cfg", Section = "Camera", Key = "HorizontalResolution", Label = "Body cam resolution", Desc = "Body cam picture width in pixels. [GPU]", Steps = new[] { 80f, 120f, 160f, 240f }, Unit = " px" },
		new Perf { File = "bodycammaker.OpenBodyCams.cfg", Section = "Camera", Key = "RenderDistance", Label = "Body cam distance", Desc = "How far the body cam renders. [GPU]", Steps = new[] { 15f, 25f, 40f }, Unit = " m" },

		new Perf { File = "com.bloodmaker.bloodfx.cfg", Section = "08 - Blood FX", Key = "Enabled", Label = "Blood FX", Desc = "Blood stains and hit effects. [GPU/CPU]" },
		new Perf { File = "com.bloodmaker.bloodfx.cfg", Section = "08 - Blood FX", Key = "World Decal Cap", Label = "Blood decals", Desc = "Max blood stains kept in the world. [GPU/RAM]", Steps = new[] { 16f, 32f, 48f, 96f } },
		new Perf { File = "com.bloodmaker.bloodfx.cfg", Section = "08 - Blood FX", Key = "Gib Deaths Enabled", Label = "Blood gibs", Desc = "Bodies burst on explosive deaths. [CPU: Spike]" },

		new Perf { File = "elementsmaker.LethalElementsPlugin.cfg", Section = "Snow Graphics", Key = "snowParticlesMultiplier", Label = "Snow particles", Desc = "Falling snow density in snowy weather. [GPU]", Steps = new[] { 0.25f, 0.5f, 1f }, Later = true },
		new Perf { File = "elementsmaker.LethalElementsPlugin.cfg", Section = "Snow Graphics", Key = "blizzardWaveParticlesMultiplier", Label = "Blizzard particles", Desc = "Snow gusts in blizzards. [GPU]", Steps = new[] { 0.25f, 0.5f, 1f }, Later = true },
		new Perf { File = "elementsmaker.LethalElementsPlugin.cfg", Section = "Heatwave", Key = "ParticlesSpawnRate", Label = "Heatwave particles", Desc = "Heat haze particle rate in heatwaves. [GPU]", Steps = new[] { 5f, 10f, 20f }, Later = true }
	};
	/// <summary>
	/// Client audio rows, all in one file. The two percentage sliders use steps of 10 from 50 to
	/// 400 and steps of 50 from 100 to 600.
	/// </summary>
	private static Perf[] ClientAudioSettings = new Perf[] {
		new Perf { File = "baconaudio.cfg", Section = "Microphone", Key = "Mic boost", Label = "Mic boost", Desc = "Outgoing voice & clip mic loudness before noise removal. [Audio]", IntStep = 10, IntMin = 50, IntMax = 400, Unit = "%" },
		new Perf { File = "baconaudio.cfg", Section = "Microphone", Key = "Noise removal", Label = "AI noise removal", Desc = "Strips fans, keyboards and room hum from your mic. [CPU: Low]" },
		new Perf { File = "baconaudio.cfg", Section = "Microphone", Key = "Noise suppression", Label = "Classic noise filter", Desc = "Voice chat's older noise filter (Game leaves default). [Audio]" },
		new Perf { File = "baconaudio.cfg", Section = "Microphone", Key = "Voice detection", Label = "Voice activation", Desc = "How easily open-mic activates on quiet speech. [Audio]" },
		new Perf { File = "baconaudio.cfg", Section = "Voices", Key = "Loudest voice", Label = "Max crewmate boost", Desc = "Max loudness at top of a player's volume slider. [Audio]", IntStep = 50, IntMin = 100, IntMax = 600, Unit = "%" },
		new Perf { File = "baconaudio.cfg", Section = "Voices", Key = "Remember volumes", Label = "Remember crew volumes", Desc = "Saves per-player volume sliders by Steam ID across lobbies." },
		new Perf { File = "baconaudio.cfg", Section = "Mimic voices", Key = "Auto clips", Label = "Share voice lines for mimics", Desc = "Auto-captures your voice chat lines in RAM for LethalMimics." }
	};
	/// <summary>
	/// Host card rules. Where the help text gives a range such as (2-5), it matches `IntMin` and
	/// `IntMax`, so a range change needs both edits.
	/// </summary>
	private static Perf[] HostBaconCardsSettings = new Perf[] {
		new Perf { File = "baconcards.cfg", Section = "Gameplay", Key = "MoonTierMode", Label = "Moon progression mode", Desc = "[HOST] Auto tiers unknown modded moons; Curated uses classic list; PriceOnly; Off keeps all moons open." },
		new Perf { File = "baconcards.cfg", Section = "Gameplay", Key = "RewardCardCount", Label = "Reward cards dealt", Desc = "[HOST] Number of reward cards offered after each quota (2-5).", IntStep = 1, IntMin = 2, IntMax = 5 },
		new Perf { File = "baconcards.cfg", Section = "Gameplay", Key = "MysteryCardCount", Label = "Mystery cards dealt", Desc = "[HOST] Number of blind mystery cards dealt after the reward card (2-4).", IntStep = 1, IntMin = 2, IntMax = 4 },
		new Perf { File = "baconcards.cfg", Section = "Gameplay", Key = "StartingRerolls", Label = "Starting card rerolls", Desc = "[HOST] Free reward-hand rerolls the crew starts each run with.", IntStep = 1, IntMin = 0, IntMax = 5 },
		new Perf { File = "baconcards.cfg", Section = "Gameplay", Key = "RewardVoteSeconds", Label = "Reward vote timer", Desc = "[HOST] Seconds before a reward card vote resolves.", IntStep = 5, IntMin = 10, IntMax = 90, Unit = " s" },
		new Perf { File = "baconcards.cfg", Section = "Gameplay", Key = "MysteryVoteSeconds", Label = "Mystery vote timer", Desc = "[HOST] Seconds before a blind mystery vote resolves.", IntStep = 5, IntMin = 5, IntMax = 60, Unit = " s" },
		new Perf { File = "baconcards.cfg", Section = "Gameplay", Key = "EnableContentGates", Label = "Gate modded threats", Desc = "[HOST] Hold back modded monsters/weathers until their mystery card is drawn." },
		new Perf { File = "baconcards.cfg", Section = "Gameplay", Key = "MaxStacks", Label = "Max card stacks", Desc = "[HOST] Maximum stacks for any stackable buff or debuff (1-5).", IntStep = 1, IntMin = 1, IntMax = 5 },
		new Perf { File = "baconcards.cfg", Section = "Gameplay", Key = "SellShotgunShells", Label = "Sell shotgun shells", Desc = "[HOST] List shotgun shells in the store (requires LethalLib).", Later = true },
		new Perf { File = "baconcards.cfg", Section = "Gameplay", Key = "ShotgunShellPrice", Label = "Shotgun shell price", Desc = "[HOST] Store price for shotgun shells.", IntStep = 5, IntMin = 5, IntMax = 100, Later = true }
	};
	/// <summary>
	/// Host clip-archive rows. The archive capacity steps by 20 from 20 to 500.
	/// </summary>
	private static Perf[] HostBaconClipsSettings = new Perf[] {
		new Perf { File = "baconclips.cfg", Section = "Clips - Host", Key = "Server Clip Archive", Label = "Server Clip Archive", Desc = "[HOST] Keeps crew clips on host per save for instant watching." },
		new Perf { File = "baconclips.cfg", Section = "Clips - Host", Key = "Auto-upload timing", Label = "Archive upload timing", Desc = "[HOST · NET] InOrbit = 0 moon lag; Live = instant; ManualOnly." },
		new Perf { File = "baconclips.cfg", Section = "Clips - Host", Key = "Server archive capacity", Label = "Server archive capacity", Desc = "[HOST · DISK] Max clips stored per save before pruning oldest.", IntStep = 20, IntMin = 20, IntMax = 500 },
		new Perf { File = "baconclips.cfg", Section = "Clips - Host", Key = "Allow crew to watch Server Archive", Label = "Crew can browse archive", Desc = "[HOST · NET] Lets clients stream saved clips from host archive." },
		new Perf { File = "baconclips.cfg", Section = "Clips - Host", Key = "Include audio in Crew Reel", Label = "Crew reel audio", Desc = "[HOST · NET] Sends synced audio along with crew reel clips." }
	};
	/// <summary>
	/// Host voice-mimic rows. Most use fixed `Steps`, and the last row reads a different file from
	/// the rest, so a table is not tied to a single file.
	/// </summary>
	private static Perf[] HostLethalMimicsSettings = new Perf[] {
		new Perf { File = "mimicsmaker.LethalMimics.cfg", Section = "Mimics (host only)", Key = "Enabled", Label = "Voice mimics enabled", Desc = "[HOST] Allows enemies to speak recorded crew voice clips." },
		new Perf { File = "mimicsmaker.LethalMimics.cfg", Section = "Mimics (host only)", Key = "MimicChance", Label = "Mimic talk chance", Desc = "[HOST] Probability an enemy speaks when its timer triggers.", Steps = new[] { 0.1f, 0.25f, 0.4f, 0.5f, 0.65f, 0.75f, 0.9f, 1f } },
		new Perf { File = "mimicsmaker.LethalMimics.cfg", Section = "Mimics (host only)", Key = "MinMimicShare", Label = "Min mimic enemy share", Desc = "[HOST] Minimum fraction of enemies able to mimic (1 = all).", Steps = new[] { 0.25f, 0.5f, 0.75f, 1f } },
		new Perf { File = "mimicsmaker.LethalMimics.cfg", Section = "Mimics (host only)", Key = "MinInterval", Label = "Min mimic interval", Desc = "[HOST] Shortest gap between voice lines from the same enemy.", Steps = new[] { 5f, 10f, 15f, 25f, 40f, 60f, 90f }, Unit = " s" },
		new Perf { File = "mimicsmaker.LethalMimics.cfg", Section = "Mimics (host only)", Key = "MaxInterval", Label = "Max mimic interval", Desc = "[HOST] Longest gap between voice lines from the same enemy.", Steps = new[] { 15f, 30f, 45f, 60f, 80f, 120f, 180f }, Unit = " s" },
		new Perf { File = "mimicsmaker.LethalMimics.cfg", Section = "Mimics (host only)", Key = "ListenerCooldown", Label = "Listener cooldown", Desc = "[HOST] Quiet window near a player after hearing a mimic.", Steps = new[] { 0f, 3f, 5f, 7f, 10f, 15f, 25f }, Unit = " s" },
		new Perf { File = "mimicsmaker.LethalMimics.cfg", Section = "Mimics (host only)", Key = "HearingRange", Label = "Mimic hearing range", Desc = "[HOST] Enemy mimics only when another living player is in range.", Steps = new[] { 15f, 25f, 35f, 50f, 75f, 100f }, Unit = " m" },
		new Perf { File = "mimicsmaker.LethalMimics.cfg", Section = "Mimics (host only)", Key = "MinOwnerDistance", Label = "Min voice owner distance", Desc = "[HOST] Avoids playing a living player's voice right next to them.", Steps = new[] { 5f, 10f, 15f, 25f, 35f, 50f }, Unit = " m" },
		new Perf { File = "mimicsmaker.LethalMimics.cfg", Section = "Mimics (host only)", Key = "MaxClipsPerPlayer", Label = "Voice clips per player", Desc = "[HOST · RAM] Recorded voice clips kept per player in lobby.", IntStep = 5, IntMin = 5, IntMax = 100 },
		new Perf { File = "mimicsmaker.LethalMimics.cfg", Section = "Mimics (host only)", Key = "DeadOwnerWeight", Label = "Dead player voice weight", Desc = "[HOST] How much enemies prefer dead crewmates' voices.", Steps = new[] { 0.5f, 1f, 1.5f, 2f, 3f, 5f } },
		new Perf { File = "mimicsmaker.LethalMimics.cfg", Section = "Mimics (host only)", Key = "RepeatChance", Label = "Follow-up repeat chance", Desc = "[HOST] Chance an enemy follows up with another line right after.", Steps = new[] { 0f, 0.1f, 0.15f, 0.25f, 0.4f, 0.6f } },
		new Perf { File = "mimicsmaker.LethalMimics.cfg", Section = "Mimics (host only)", Key = "FragmentChance", Label = "Clip fragment chance", Desc = "[HOST] Chance to play only a random slice of a voice clip.", Steps = new[] { 0f, 0.1f, 0.25f, 0.4f, 0.6f } },
		new Perf { File = "mimicsmaker.LethalMimics.cfg", Section = "Mimics (host only)", Key = "PitchVariation", Label = "Voice pitch variation", Desc = "[HOST] Random pitch/speed wobble (+/-) on mimic voices.", Steps = new[] { 0f, 0.03f, 0.05f, 0.1f, 0.15f, 0.25f } },
		new Perf { File = "mimicsmaker.LethalMimics.cfg", Section = "Mimics (host only)", Key = "AllowNearbyOwnerFallback", Label = "Nearby owner fallback", Desc = "[HOST] Play a nearby player's voice if no far owner exists." },
		new Perf { File = "baconaudio.cfg", Section = "Mimic voices", Key = "Lines on contact", Label = "Masked lines on contact", Desc = "[HOST] Masked within 15 m tries a voice line immediately." }
	};
	/// <summary>
	/// Mixes rows from two files. The four spawn-weight rows each step by 5 from 0 to 100.
	/// </summary>
	private static Perf[] HostEnemyMimicsSettings = new Perf[] {
		new Perf { File = "doormaker.Mimics.cfg", Section = "Spawn Rate", Key = "Dynamic Spawn Rate", Label = "Dynamic fake-door spawns", Desc = "[HOST] Scales fake fire-exit mimic count with dungeon size.", Later = true },
		new Perf { File = "doormaker.Mimics.cfg", Section = "Difficulty", Key = "Perfect Mimics", Label = "Perfect fake-door mimics", Desc = "[HOST] Exact same color as real fire exits (hardest).", Later = true },
		new Perf { File = "doormaker.Mimics.cfg", Section = "Difficulty", Key = "Easy Mode", Label = "Easy mode fake doors", Desc = "[HOST] Adds visible flaws so fake doors are easier to spot.", Later = true },
		new Perf { File = "doormaker.Mimics.cfg", Section = "Difficulty", Key = "Upgrade Compatibility", Label = "Mimic shovel compat", Desc = "[HOST] Prevents instant counterattack on upgraded shovel hits." },
		new Perf { File = "doormaker.Mimics.cfg", Section = "Spawn Rate", Key = "Zero Mimics", Label = "0 fake-doors weight", Desc = "[HOST] Spawn roll weight for zero fake fire exits.", IntStep = 5, IntMin = 0, IntMax = 100, Later = true },
		new Perf { File = "doormaker.Mimics.cfg", Section = "Spawn Rate", Key = "One Mimic", Label = "1 fake-door weight", Desc = "[HOST] Spawn roll weight for one fake fire exit.", IntStep = 5, IntMin = 0, IntMax = 100, Later = true },
		new Perf { File = "doormaker.Mimics.cfg", Section = "Spawn Rate", Key = "Two Mimics", Label = "2 fake-doors weight", Desc = "[HOST] Spawn roll weight for two fake fire exits.", IntStep = 5, IntMin = 0, IntMax = 100, Later = true },
		new Perf { File = "doormaker.Mimics.cfg", Section = "Spawn Rate", Key = "Maximum Mimics", Label = "Max fake-doors weight", Desc = "[HOST] Spawn roll weight for max fake fire exits.", IntStep = 5, IntMin = 0, IntMax = 100, Later = true },
		new Perf { File = "com.maskmaker.NoMaskMaskeds.cfg", Section = "General", Key = "Enabled", Label = "NoMaskMaskeds enabled", Desc = "[HOST/VISUAL] Hides the comedy/tragedy mask on Masked enemies." },
		new Perf { File = "com.maskmaker.NoMaskMaskeds.cfg", Section = "General", Key = "Mask Presence", Label = "Show mask on Masked", Desc = "[VISUAL] Keeps the physical mask visible on Masked enemies." },
		new Perf { File = "com.maskmaker.NoMaskMaskeds.cfg", Section = "General", Key = "Mask Sounds", Label = "Masked laugh / cry SFX", Desc = "[AUDIO] Keeps vanilla haunted-mask laughs & cries on Masked." },
		new Perf { File = "com.maskmaker.NoMaskMaskeds.cfg", Section = "General", Key = "Red eyes", Label = "Masked red eyes", Desc = "[VISUAL] Shows glowing red eyes on infected Masked players." }
	};
	/// <summary>
	/// Host lobby and networking rows. Several share the key "enabled" in different sections, so
	/// only section and key together tell them apart.
	/// </summary>
	private static Perf[] HostLobbySettings = new Perf[] {
		new Perf { File = "lobbymaker.LobbyControl.cfg", Section = "SteamLobby", Key = "auto_lobby", Label = "Auto-reopen Steam lobby", Desc = "[HOST] Reopens Steam lobby automatically whenever you reach orbit." },
		new Perf { File = "lobbymaker.LobbyControl.cfg", Section = "SaveLimit", Key = "enabled", Label = "Remove ship item save limit", Desc = "[HOST] Allows saving more than vanilla's 45-item cap on ship." },
		new Perf { File = "lobbymaker.LobbyControl.cfg", Section = "JoinQueue", Key = "enabled", Label = "Player join queue", Desc = "[HOST · NET] Connects joining crew one-by-one to prevent desyncs." },
		new Perf { File = "lobbymaker.LobbyControl.cfg", Section = "Networking", Key = "reset_player_values", Label = "Reset player values fix", Desc = "[HOST · NET] Fixes invisible/stuck player state on reconnect." },
		new Perf { File = "lobbymaker.LobbyControl.cfg", Section = "LogSpam", Key = "CalculatePolygonPath", Label = "Stop dead enemy pathfinding", Desc = "[HOST · CPU] Prevents dead monsters from wasting pathfinding CPU." }
	};
	/// <summary>
	/// Keys are compared without regard to case, so two rows naming the same file with different
	/// capitals share one open config.
	/// </summary>
	private static Dictionary<string, ConfigFile> ConfigByFile = new Dictionary<string, ConfigFile>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Starts at -1, a count no real plugin list can have, so the first comparison with an actual
	/// count always differs.
	/// </summary>
	private static int _cachedPluginCount = -1;
	/// <summary>
	/// Four preset captions, in a fixed order.
	/// </summary>
	private static string[] ClipPresetNames = new string[] { "BEST MOMENTS", "CHAOS & SCARES", "EVERYTHING", "DEATHS ONLY" };
	/// <summary>
	/// A warm yellow with alpha left at its default of 1.
	/// </summary>
	private static UnityEngine.Color Specialty = new UnityEngine.Color(1f, 0.78f, 0.25f);

	/// <summary>
	/// The order matters. The change runs first, then the press sound plays, and `Refresh` redraws
	/// last so it shows the new state. If `change` throws, neither the sound nor the refresh
	/// happens.
	/// </summary>
	internal static void Apply(Action change) { change(); Sfx.Play(Cue.Press, 1f, 1f); Refresh(); }
}
