/*
 * Runs the tablet side of three abilities and its overlay. RegisterAbilities hands the abilities
 * to Abilities. For trap codes and spoof, a Find method turns the current Aim into a labelled Use.
 * A Host method on the host re-checks the request, enforces the cooldown through HostUsed and
 * calls Approve. An OnSkill handler then acts on each client. The map download skips the host and
 * only starts a local timer (_mapUntil) that Tick and MapPanel read. Draw is hooked to
 * Tablet.Drawing: it refreshes the Near list once per ListEvery through Gather, then places pooled
 * Mark objects over each entry every frame.
 */
using System.Collections.Generic;
using System.Linq;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex;

// The Hacker's tablet: three abilities on one screen — "trap_codes" switches off a trap in reach,
// "map_download" holds the radar picture on screen for a few seconds, and "spoof" makes the
// monsters near a teammate lose track of them for a short while. It also marks traps, doors and
// teammates in reach on the tablet overlay.
internal static class HackerTablet
{
    /// <summary>
    /// Base trap reach in metres, scaled by the antenna.
    /// </summary>
    internal const float Reach = 25f;
    /// <summary>
    /// SpoofReach limits how far the caster may be from the teammate and is scaled by the antenna.
    /// SpoofArea is the fixed radius around that teammate in which monsters are counted and
    /// ghosted. SpoofSeconds travels to clients in Skill.X.
    /// </summary>
    private const float SpoofReach = 15f;
    private const float SpoofArea = 15f;
    private const float SpoofSeconds = 4f;
    private const float SpoofWait = 45f;

    /// <summary>
    /// MapSeconds sets how long _mapUntil stays ahead of Time.time. MapWait is the ability's
    /// cooldown.
    /// </summary>
    private const float MapSeconds = 10f;
    private const float MapWait = 60f;

    /// <summary>
    /// Gather reruns at most once per ListEvery of unscaled time. DoorReach is not multiplied by
    /// the antenna, unlike the trap and spoof reaches.
    /// </summary>
    private const float ListEvery = 1f;
    private const float DoorReach = 15f;

    /// <summary>
    /// Upper bound on marks drawn in one frame; visible entries of Near past this count are
    /// skipped.
    /// </summary>
    private const int Pool = 24;

    /// <summary>
    /// Trap-code cooldowns for node levels 1 to 3, picked through LevelIndex: level 1 waits 30 s, level
    /// 3 waits 10 s.
    /// </summary>
    private static readonly float[] TrapWait = { 30f, 20f, 10f };

    /// <summary>
    /// Holding any one of these nodes makes Carries true, even outside the Hacker department.
    /// </summary>
    private static readonly string[] Upgrades = { "trap_codes", "map_download", "spoof" };

    /// <summary>
    /// Reads DoorLock's private isDoorOpened field, which Describe uses to tell OPEN from SHUT on
    /// an unlocked door.
    /// </summary>
    private static readonly AccessTools.FieldRef<DoorLock, bool> DoorOpened = AccessTools.FieldRefAccess<DoorLock, bool>("isDoorOpened");

    // The map download's only identity: a free object is all Use needs to say which one resolved.
    private static readonly object MapThing = new();

    /// <summary>
    /// Near is rebuilt by Gather and read by Draw every frame. Marks is a reuse pool in which index
    /// i holds the i-th mark drawn this frame.
    /// </summary>
    private static readonly List<Component> Near = new();
    private static readonly List<Mark> Marks = new();

    /// <summary>
    /// The panel shows Map.Texture; Tick keeps the view following the local player while the
    /// download lasts.
    /// </summary>
    private static readonly RadarView Map = new("Map Download", 640, 444);

    /// <summary>
    /// One overlay marker: Root is positioned, Box is the corner frame sized by distance, Label
    /// sits under it, and Parts holds the corner images so they are recoloured together with the
    /// label.
    /// </summary>
    private sealed class Mark
    {
        internal RectTransform Root;
        internal RectTransform Box;
        internal TextMeshProUGUI Label;
        internal readonly List<Image> Parts = new();
    }

    // Host-side pacing: each use is remembered per ability and person, so a tampered client
    // cannot force one more often than the node allows.
    private static readonly Dictionary<string, float> HostUsed = new();

    /// <summary>
    /// _marksParent records which overlay the pool was built under. _mapUntil is a Time.time
    /// deadline, and 0 means no download.
    /// </summary>
    private static RectTransform _marksParent;
    private static float _nextList;
    private static float _mapUntil;
    private static RawImage _mapPicture;
    private static TextMeshProUGUI _mapLabel;

    /// <summary>
    /// A null record never carries the tablet.
    /// </summary>
    internal static bool Carries(PlayerRecord record) =>
        record != null && (record.Department == "Hacker" || Upgrades.Any(record.Has));

    /// <summary>
    /// Antenna is a multiplier: an antenna of 1.2 gives 30 m of trap reach and 18 m of spoof reach.
    /// </summary>
    private static float TrapReach(float antenna) => Reach * antenna;

    private static float SpoofReachOf(float antenna) => SpoofReach * antenna;

    /// <summary>
    /// Needs both the running timer and an existing texture, so a download with no rendered texture
    /// yet shows nothing.
    /// </summary>
    internal static bool MapLive => Time.time < _mapUntil && Map.Texture != null;

    /// <summary>
    /// Trap codes take a per-level cooldown through WaitFor, while the other two use a flat Wait.
    /// Map download has no Host method: it is marked Local and TabOnly and fires StartMap directly.
    /// Trap codes and spoof are validated by their Host methods and answered through the OnSkill
    /// handlers below.
    /// </summary>
    private static void RegisterAbilities()
    {
        // WaitFor example: a record at trap_codes level 2 gives LevelIndex 1, so a 20 s wait;
        // levels below 1 or above 3 clamp to the ends of the table.
        Abilities.Register(new Ability
        {
            Id = "trapcode",
            Node = "trap_codes",
            Letter = "C",
            Slot = Slot.Trap,
            Order = 5,
            Hold = 0.5f,
            WaitFor = record => TrapWait[LevelIndex(record, "trap_codes")],
            Find = FindTrapCode,
            Host = HostTrapCode,
        });
        Abilities.Register(new Ability
        {
            Id = "spoof",
            Node = "spoof",
            Letter = "S",
            Slot = Slot.Teammate,
            Order = 30,
            Hold = 0.5f,
            Wait = SpoofWait,
            Find = FindSpoof,
            Host = HostSpoof,
        });
        Abilities.Register(new Ability
        {
            Id = "mapdownload",
            Node = "map_download",
            Letter = "M",
            Slot = Slot.Stand,
            Order = 42,
            Hold = 0.3f,
            Wait = MapWait,
            Local = true,
            TabOnly = true,
            Find = FindMap,
            Fire = (_, _) => StartMap(),
        });
        Abilities.OnSkill("trapcode", ShowTrapCode);
        Abilities.OnSkill("spoof", ShowSpoof);

        Tablet.Drawing += Draw;
    }

    /// <summary>
    /// Returns null to offer nothing. Id can be 0 when the code's network object is not spawned, in
    /// which case the host's Spawned lookup fails and answers NOTHING THERE.
    /// </summary>
    private static Use FindTrapCode(Aim aim)
    {
        if (aim.Code == null || aim.Trap == null || aim.TrapAt > TrapReach(HackerSkills.Antenna(aim.Player))) return null;

        if (!Passives.TrapIsOn(aim.Trap)) return null;

        return new Use
        {
            Thing = aim.Code,
            Id = NetId(aim.Code),
            Label = "TRAP CODES  ·  TYPE " + CodeName(aim.Code),
        };
    }

    /// <summary>
    /// Still offers the spoof when no monsters are near; only the label changes.
    /// </summary>
    private static Use FindSpoof(Aim aim)
    {
        var mate = aim.Teammate;
        if (mate == null || aim.TeammateAt > SpoofReachOf(HackerSkills.Antenna(aim.Player))) return null;

        int near = MonstersNear(mate);
        var name = mate.playerUsername.ToUpperInvariant();

        // Target is the teammate's client id as an int, which PlayerAt on the host treats as an
        // index into allPlayerScripts.
        return new Use
        {
            Thing = mate,
            Target = (int)mate.playerClientId,
            Label = near == 0 ? "SPOOF  ·  " + name + "  ·  NO MONSTERS NEAR" : string.Format("SPOOF  ·  HIDE {0} FROM {1}", name, near),
        };
    }

    /// <summary>
    /// Every branch returns MapThing as the Thing, so the offer keeps one identity whether it is
    /// ready or blocked.
    /// </summary>
    private static Use FindMap(Aim aim)
    {
        if (MapLive) return new Use { Thing = MapThing, Blocked = true, Label = "MAP DOWNLOAD  ·  THE MAP IS UP" };

        var round = StartOfRound.Instance;
        if (round == null || round.mapScreen == null || round.mapScreen.mapCamera == null)
            return new Use { Thing = MapThing, Blocked = true, Label = "MAP DOWNLOAD  ·  NO RADAR SIGNAL" };

        return new Use
        {
            Thing = MapThing,
            Label = string.Format("MAP DOWNLOAD  ·  THE RADAR AROUND YOU FOR {0:0} S", MapSeconds),
        };
    }

    /// <summary>
    /// Only local state changes here; nothing is sent over the network.
    /// </summary>
    private static void StartMap()
    {
        _mapUntil = Time.time + MapSeconds;
        Tablet.Glitch(0.6f, 0.25f);
        Plugin.Log.LogInfo(string.Format("HackerTablet: map downloaded for {0:0} s", MapSeconds));
    }

    // ------------------------------------------------------------------ receive

    internal static void Tick()
    {
        // A missing or dead local player ends the download at once, so the panel closes on the
        // next Draw.
        var local = Client.Local;

        if (_mapUntil > 0 && (local == null || local.isPlayerDead)) _mapUntil = 0;

        if (Time.time < _mapUntil && local != null) Map.Follow(local);
        Map.Tick();
    }

    // ------------------------------------------------------------------ draw

    private static void Draw()
    {
        var me = Client.Me;
        var player = Client.Local;
        var overlay = Tablet.Overlay;
        if (overlay == null || player == null) return;

        // A new overlay means the old marks and map picture hang under the previous one, so the
        // pool and picture are dropped and rebuilt lazily.
        if (_marksParent != overlay) { Marks.Clear(); _marksParent = overlay; _mapPicture = null; }

        // Only the list is throttled; mark positions are recomputed from Point every frame, so
        // marks track moving teammates smoothly between gathers.
        bool shown = Carries(me);
        if (shown && Time.unscaledTime >= _nextList)
        {
            _nextList = Time.unscaledTime + ListEvery;
            Gather(player, me);
        }

        int live = 0;
        if (shown)
        {
            var view = Tablet.ViewNow;

            // Destroyed Unity objects compare equal to null and are skipped; once Pool marks are
            // in use the rest are passed over.
            foreach (var thing in Near)
            {
                if (thing == null || live >= Pool) continue;

                var at = Point(thing);
                // Entries that don't project into the current view are skipped and take no mark.
                if (!Tablet.Spot(at, out var point) || !view.Contains(point)) continue;

                var mark = MarkAt(live++);
                // Positions are relative to the view's centre. When Fx.Mode is the default, a
                // random jitter of up to 5 × Interference pixels is added.
                mark.Root.anchoredPosition = point - view.center + (Fx.Mode == default ? UnityEngine.Random.insideUnitCircle * (5f * Tablet.Interference) : Vector2.zero);
                Describe(thing, player, at, mark);
            }
        }

        // Unused marks are hidden rather than destroyed, so the pool only grows.
        for (int i = live; i < Marks.Count; i++)
            if (Marks[i].Root.gameObject.activeSelf) Marks[i].Root.gameObject.SetActive(false);

        MapPanel();
    }

    /// <summary>
    /// Collects trap codes and big doors within the antenna-scaled trap reach, and ordinary doors
    /// within DoorReach. Teammates are added only when the record has the spoof node.
    /// </summary>
    private static void Gather(PlayerControllerB player, PlayerRecord me)
    {
        Near.Clear();
        var pos = player.transform.position;
        float antenna = HackerSkills.Antenna(me);
        float reach = TrapReach(antenna);

        foreach (var code in UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>())
        {
            if (code == null) continue;
            if (!code.isBigDoor && Passives.TrapOf(code) == null) continue;
            if (Vector3.Distance(pos, Point(code)) <= reach) Near.Add(code);
        }

        // Each pair of twin doors shows once, through whichever of the two is found first.
        var seen = new HashSet<DoorLock>();
        foreach (var door in UnityEngine.Object.FindObjectsOfType<DoorLock>())
        {
            if (door == null || !seen.Add(door)) continue;
            if (door.twinDoor != null) seen.Add(door.twinDoor);
            if (Vector3.Distance(pos, door.transform.position) <= DoorReach) Near.Add(door);
        }

        // The teammate filters match those HostSpoof applies, so a marked teammate is one the host
        // would accept.
        if (me != null && me.Has("spoof"))
        {
            float spoofReach = SpoofReachOf(antenna);
            foreach (var mate in StartOfRound.Instance.allPlayerScripts)
            {
                if (mate == null || mate == player || !mate.isPlayerControlled || mate.isPlayerDead) continue;
                if (Vector3.Distance(pos, mate.transform.position) <= spoofReach) Near.Add(mate);
            }
        }
    }

    /// <summary>
    /// Anchor point for a mark. A code tied to a trap uses the trap's own position 0.4 m up, other
    /// codes 1 m up, doors 1.2 m up and players 2.3 m up.
    /// </summary>
    private static Vector3 Point(Component thing) => thing switch
    {
        TerminalAccessibleObject code when Passives.TrapOf(code) is { } trap => trap.transform.position + Vector3.up * 0.4f,
        TerminalAccessibleObject => thing.transform.position + Vector3.up,
        DoorLock door => door.transform.position + Vector3.up * 1.2f,
        PlayerControllerB mate => mate.transform.position + Vector3.up * 2.3f,
        _ => thing.transform.position + Vector3.up,
    };

    /// <summary>
    /// Builds the label text and colour by the kind of thing, then sizes the box from the rounded
    /// distance.
    /// </summary>
    private static void Describe(Component thing, PlayerControllerB player, Vector3 point, Mark mark)
    {
        int meters = Mathf.RoundToInt(Vector3.Distance(player.transform.position, point));

        string text;
        Color color;

        switch (thing)
        {
            // Big doors are also TerminalAccessibleObjects, so this case must stay ahead of the
            // general code case or they would be described as traps.
            case TerminalAccessibleObject { isBigDoor: true } door:
                bool powered = HackerSkills.Powered(door);
                text = string.Format("{0}  BIG DOOR  {1}  {2} M", CodeName(door), powered ? (HackerSkills.DoorOpen(door) ? "OPEN" : "SHUT") : "NO POWER", meters);
                color = powered ? Ui.Main : Ui.InkSoft;
                break;

            case TerminalAccessibleObject code:
                bool on = Passives.TrapIsOn(Passives.TrapOf(code));
                text = string.Format("{0}  {1}  {2}  {3} M", CodeName(code), Passives.TrapName(code) ?? "TRAP", on ? "ON" : "OFF", meters);
                color = on ? Ui.Warn : Ui.InkSoft;
                break;

            case DoorLock door:
                float shut = HackerSkills.LockedFor(door);
                // A locked door with time left reads LOCKED with seconds rounded up, so 2.1 s
                // shows as LOCKED 3 S; an unlocked door reads OPEN or SHUT from the private field.
                text = string.Format("DOOR  {0}  {1} M",
                    door.isLocked ? shut > 0 ? string.Format("LOCKED {0} S", Mathf.CeilToInt(shut)) : "LOCKED" : DoorOpened(door) ? "OPEN" : "SHUT", meters);
                color = door.isLocked ? Ui.Warn : Ui.Ink;
                break;

            case PlayerControllerB mate:
                int near = MonstersNear(mate);
                text = string.Format("{0}  {1}  {2} M", mate.playerUsername.ToUpperInvariant(), near == 0 ? "CLEAR" : string.Format("{0} MONSTER{1} NEAR", near, near == 1 ? "" : "S"), meters);
                color = near == 0 ? Ui.Main : Ui.Warn;
                break;

            default:
                text = "";
                color = Ui.Ink;
                break;
        }

        // Text and colours are assigned only when they change, so TextMeshPro isn't made to
        // rebuild every frame.
        if (mark.Label.text != text) mark.Label.text = text;

        if (mark.Label.color != color)
        {
            mark.Label.color = color;
            foreach (var part in mark.Parts) part.color = color;
        }

        // Boxes shrink with distance: 3 m or closer gives 26, 25 m or farther gives 12, and 14 m
        // sits halfway at 19.
        float size = Mathf.Lerp(26f, 12f, Mathf.InverseLerp(3f, 25f, meters));
        mark.Box.sizeDelta = new Vector2(size, size);
        mark.Label.rectTransform.anchoredPosition = new Vector2(0f, -size / 2f - 2f);
    }

    /// <summary>
    /// Grows the pool until the index exists. SetAsFirstSibling puts new marks behind other overlay
    /// content, and a reused mark is reactivated before it is returned.
    /// </summary>
    private static Mark MarkAt(int index)
    {
        while (Marks.Count <= index)
        {
            var mark = new Mark { Root = Ui.Empty(_marksParent, "Code") };
            mark.Root.pivot = mark.Root.anchorMin = mark.Root.anchorMax = new Vector2(0.5f, 0.5f);
            mark.Root.SetAsFirstSibling();

            mark.Box = Ui.Empty(mark.Root, "Box");
            mark.Box.pivot = mark.Box.anchorMin = mark.Box.anchorMax = new Vector2(0.5f, 0.5f);
            Hud.Corners(mark.Box, 6f, 2f, Ui.Main, mark.Parts);

            mark.Label = Hud.HudText(mark.Root, 14f, Ui.Main, TextAlignmentOptions.Top);
            mark.Label.rectTransform.anchorMin = mark.Label.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            mark.Label.rectTransform.pivot = new Vector2(0.5f, 1f);
            mark.Label.rectTransform.sizeDelta = new Vector2(420f, 20f);

            Marks.Add(mark);
        }

        var item = Marks[index];
        if (!item.Root.gameObject.activeSelf) item.Root.gameObject.SetActive(true);
        return item;
    }

    // The map download, drawn in the tablet's corner; the panel is only built once a map is live.
    private static void MapPanel()
    {
        var anchor = Tablet.Corner;
        if (anchor == null) return;

        bool live = MapLive;

        // The panel is built only on the first frame a map is live, so players who never download
        // never get one.
        if (_mapPicture == null)
        {
            if (!live) return;

            var frame = Ui.Panel(anchor, "Map", new Color(0f, 0f, 0f, 0.7f));
            Ui.Stretch(frame.rectTransform);
            Ui.Frame(frame.transform, Ui.Main, 2f);

            _mapPicture = Ui.Empty(frame.transform, "Picture").gameObject.AddComponent<RawImage>();
            _mapPicture.raycastTarget = false;
            _mapPicture.rectTransform.pivot = _mapPicture.rectTransform.anchorMin = _mapPicture.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _mapPicture.rectTransform.anchoredPosition = new Vector2(0f, -10f);

            _mapLabel = Hud.HudText(frame.transform, 15f, Ui.Main, TextAlignmentOptions.TopLeft);
            _mapLabel.rectTransform.pivot = _mapLabel.rectTransform.anchorMin = _mapLabel.rectTransform.anchorMax = new Vector2(0f, 1f);
            _mapLabel.rectTransform.anchoredPosition = new Vector2(8f, -4f);
            _mapLabel.rectTransform.sizeDelta = new Vector2(280f, 20f);
        }

        // The frame is the picture's parent, and it is toggled only when its state differs from
        // MapLive.
        var panel = _mapPicture.transform.parent.gameObject;
        if (panel.activeSelf != live) panel.SetActive(live);
        if (!live) return;

        var picture = Map.Texture;
        if (_mapPicture.texture != picture)
        {
            _mapPicture.texture = picture;

            // Fits the texture into a 284 box while keeping its shape: a 640×444 texture gives
            // aspect ≈1.44 and a 284×197 picture, and a zero height falls back to square.
            float aspect = picture != null && picture.height > 0 ? (float)picture.width / picture.height : 1f;
            _mapPicture.rectTransform.sizeDelta = aspect >= 1f ? new Vector2(284f, 284f / aspect) : new Vector2(284f * aspect, 284f);
        }

        // The countdown rounds up, so 9.2 s left reads 10 S.
        _mapLabel.text = string.Format("MAP DOWNLOAD  ·  {0} S", Mathf.CeilToInt(_mapUntil - Time.time));
    }

    // ------------------------------------------------------------------ cast

    // How many living monsters are within spoof range of a teammate right now.
    private static int MonstersNear(PlayerControllerB mate) =>
        RoundManager.Instance == null
            ? 0
            : RoundManager.Instance.SpawnedEnemies.Count(monster =>
                monster != null && !monster.isEnemyDead && Vector3.Distance(monster.transform.position, mate.transform.position) <= SpoofArea);

    /// <summary>
    /// Runs on the host and returns null on success or a rejection string. It re-resolves the code
    /// from the network id and re-checks trap, state and distance, allowing 2 m of slack. The
    /// cooldown is checked last and marked just before Approve, so rejected requests don't spend
    /// it.
    /// </summary>
    private static string HostTrapCode(PlayerRecord record, PlayerControllerB by, Ask ask)
    {
        var thing = Spawned(ask.Id);
        var code = thing != null ? thing.GetComponentInChildren<TerminalAccessibleObject>() : null;
        var trap = Passives.TrapOf(code);

        if (trap == null) return "NOTHING THERE";
        if (!Passives.TrapIsOn(trap)) return "IT'S OFF ALREADY";
        if (Vector3.Distance(by.transform.position, trap.transform.position) > TrapReach(HackerSkills.Antenna(record)) + 2f) return "TOO FAR";
        if (!HostReady(record, "trapcode")) return "NOT READY";

        HostMark(record, "trapcode");
        Plugin.Log.LogInfo(string.Format("HackerTablet: {0} types the code of a {1}", by.playerUsername, Passives.TrapName(code)?.ToLowerInvariant() ?? "trap"));

        Abilities.Approve(record, new Skill { Kind = "trapcode", By = (int)by.playerClientId, Id = ask.Id });
        return null;
    }

    /// <summary>
    /// The same host pattern as the trap code: validate the teammate, the distance with 2 m of
    /// slack, then the cooldown. The spoof duration is sent in X so every client ghosts for the
    /// same time.
    /// </summary>
    private static string HostSpoof(PlayerRecord record, PlayerControllerB by, Ask ask)
    {
        var mate = PlayerAt(ask.Target);
        if (mate == null || mate == by || !mate.isPlayerControlled || mate.isPlayerDead) return "NO TEAMMATE THERE";
        if (Vector3.Distance(by.transform.position, mate.transform.position) > SpoofReachOf(HackerSkills.Antenna(record)) + 2f)
            return "TOO FAR";
        if (!HostReady(record, "spoof")) return "NOT READY";

        HostMark(record, "spoof");
        Plugin.Log.LogInfo(string.Format("HackerTablet: {0} spoofs {1}", by.playerUsername, mate.playerUsername));

        Abilities.Approve(record, new Skill { Kind = "spoof", By = (int)by.playerClientId, Target = ask.Target, X = SpoofSeconds });
        return null;
    }

    // ------------------------------------------------------------------ receive

    private static void ShowTrapCode(Skill skill)
    {
        // Every client receives it; only the caster's own client switches the trap off.
        var by = PlayerAt(skill.By);
        if (by == null || by != Client.Local) return;

        // The code is resolved again from the network id on this client; if it is gone, nothing
        // happens.
        var thing = Spawned(skill.Id);
        var code = thing != null ? thing.GetComponentInChildren<TerminalAccessibleObject>() : null;
        if (code == null) return;

        Passives.HackTrap(code, by);
        Say((Passives.TrapName(code) ?? "TRAP") + " SWITCHED OFF");
    }

    /// <summary>
    /// Runs on every client. Each one ghosts the living monsters within SpoofArea of the teammate
    /// as it sees their positions, and uses SpoofSeconds when X arrives as 0. Only the caster and
    /// the spoofed teammate get a message.
    /// </summary>
    private static void ShowSpoof(Skill skill)
    {
        var by = PlayerAt(skill.By);
        var mate = PlayerAt(skill.Target);
        if (mate == null || RoundManager.Instance == null) return;

        float seconds = skill.X > 0 ? skill.X : SpoofSeconds;
        int tricked = 0;
        foreach (var monster in RoundManager.Instance.SpawnedEnemies)
        {
            if (monster == null || monster.isEnemyDead || Vector3.Distance(monster.transform.position, mate.transform.position) > SpoofArea) continue;
            HackerSkills.Ghost(monster, mate, seconds);
            tricked++;
        }

        var name = mate.playerUsername.ToUpperInvariant();
        if (by == Client.Local)
            Say(tricked == 0 ? "SPOOFED " + name + ": NO MONSTERS NEAR" : string.Format("SPOOF  ·  {0} MONSTER{1} LOST {2} FOR {3:0} S", tricked, tricked == 1 ? "" : "S", name, seconds));

        if (mate == Client.Local && by != null)
            HudLane.Status(string.Format("SPOOF  ·  {0} HID YOU FROM THE MONSTERS FOR {1:0} S", by.playerUsername.ToUpperInvariant(), seconds), Ui.Main, 3f);
    }

    // The tablet's own status line while it is showing, the HUD lane otherwise.
    private static void Say(string text)
    {
        // While the tablet is open the message goes to its status line and the HUD lane is
        // skipped.
        if (Tablet.Showing)
        {
            Tablet.Status(text, true);
            return;
        }

        HudLane.Status(text, Ui.Main, 2.5f);
    }

    // ------------------------------------------------------------------ helpers

    // The node's level as an index into a three-step table.
    private static int LevelIndex(PlayerRecord record, string node) => Mathf.Clamp(record.LevelOf(node), 1, 3) - 1;

    /// <summary>
    /// Codes with no objectCode are shown as ITS CODE.
    /// </summary>
    private static string CodeName(TerminalAccessibleObject code) =>
        string.IsNullOrEmpty(code.objectCode) ? "ITS CODE" : code.objectCode.ToUpperInvariant();

    /// <summary>
    /// Negative or out-of-range slots, or no round, give null.
    /// </summary>
    private static PlayerControllerB PlayerAt(int slot)
    {
        var round = StartOfRound.Instance;
        return round != null && slot >= 0 && slot < round.allPlayerScripts.Length ? round.allPlayerScripts[slot] : null;
    }

    /// <summary>
    /// An id of 0 stands for "no network object" and always resolves to null.
    /// </summary>
    private static NetworkObject Spawned(long id) =>
        id != 0 && NetworkManager.Singleton != null && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue((ulong)id, out var obj) ? obj : null;

    /// <summary>
    /// Unspawned or non-network components give 0, which Spawned treats as nothing.
    /// </summary>
    private static long NetId(Component thing) =>
        thing is NetworkBehaviour behaviour && behaviour.NetworkObject != null && behaviour.NetworkObject.IsSpawned ? (long)behaviour.NetworkObjectId : 0;

    // A second of slack, so a client's own cooldown and the host's never disagree by a frame.
    private static bool HostReady(PlayerRecord record, string kind) =>
        !HostUsed.TryGetValue(kind + ":" + record.Id, out var used) || Time.time - used >= Abilities.Wait(record, kind) - 1f;

    /// <summary>
    /// Keys combine kind and record id, such as "spoof:" plus the id. If Abilities.Wait gives 45 s,
    /// HostReady accepts the next spoof 44 s after this mark.
    /// </summary>
    private static void HostMark(PlayerRecord record, string kind) =>
        HostUsed[kind + ":" + record.Id] = Time.time;

    // ------------------------------------------------------------------ testing hook

    internal static string TestState() =>
        string.Format("{0} marked within {1:0} m, map {2}",
            Near.Count, Reach,
            MapLive ? string.Format("live, {0}x{1} at {2}", Map.Texture.width, Map.Texture.height, Map.Camera.transform.position) : "off");
}
