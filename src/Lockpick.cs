/*
 * Runs a lock-picking minigame on the tablet overlay and settles its result through the host.
 * FindPick offers the ability for a locked, spawned door in reach, and firing it calls Begin,
 * which builds the dial and seeds the tumblers. Frame then turns and paints the current tumbler
 * each frame, while Click tests it against the pick. All state is static, so a client has one
 * picker at a time, and Open stays true until Close or Reset clears it. Each slip asks the host
 * for a "picknoise" and a finished pick asks for "lockpick"; once the host approves, the door
 * unlocks on every client, and a crack fires the ability it was opened for instead.
 */
using System.Collections.Generic;
using DradeBex;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex
{
    // PICK A LOCK.
    //
    // The lock in view becomes a dial of tumbler arcs, each with a notch that has to be under the
    // pick when you click. The arcs spin, each one the other way and a little faster than the last.
    // A slipped click knocks the last set tumbler back out and makes a noise the enemies can hear.
    // When the last one lands the lock opens.
    //
    // Host-settled: the client sends the finished pick and the host checks it before the door
    // unlocks for everyone.
    //
    // One picker at a time per client, the others are taken until it's closed.
    internal static class Lockpick
    {
        // Per level: the notch width, the spin in degrees a second and how many tumblers.
        private static readonly float[] PickNotch = { 30f, 42f, 42f };
        private static readonly float[] PickSpin = { 210f, 165f, 165f };
        /// <summary>
        /// Indexed by level minus one after Begin clamps the level to 1..3. A tumbler count can't
        /// exceed Radii's three entries, since Build sizes tumbler i from Radii[i].
        /// </summary>
        private static readonly int[] PickTumblers = { 3, 3, 2 };
        /// <summary>
        /// Crack mode ignores the level: it always uses these two values and three tumblers.
        /// </summary>
        private const float CrackNotch = 32f;
        private const float CrackSpin = 190f;

        // A lock you're looking at, within this far of it.
        internal const float PickReach = 2f;
        /// <summary>
        /// Slack serves twice: as degrees added to each side of the hit window in Click, and as
        /// meters added to the reach in the distance checks. Grace widens only the host's noise
        /// check, so a slip made at the edge of reach still sounds.
        /// </summary>
        private const float Slack = 2f;
        private const float Grace = 2f;
        /// <summary>
        /// Seconds of unscaled time: how long clicks are ignored after a slip, and how long the
        /// finished dial stays up before Close.
        /// </summary>
        private const float MissLockout = 0.35f;
        private const float DoneSeconds = 0.8f;

        // The dial: the arcs, biggest to smallest, so the notches all line up along the pick.
        private static readonly float[] Radii = { 175f, 135f, 95f };
        /// <summary>
        /// Passed as the noise id to PlayAudibleNoise: the host plays with HostNoise and every
        /// other client with CopyNoise.
        /// </summary>
        private const int HostNoise = 61;
        private const int CopyNoise = 7;
        /// <summary>
        /// NoiseGap is seconds of game time between approved noises from one picker, counted on the
        /// host.
        /// </summary>
        private const float NoiseRange = 14f;
        private const float NoiseLoudness = 0.6f;
        private const float NoiseGap = 0.25f;
        /// <summary>
        /// MaxJitter is the widest wobble in degrees at full interference; FarJitter is the most
        /// interference distance can add in crack mode.
        /// </summary>
        private const float MaxJitter = 28f;
        private const float FarJitter = 0.35f;
        /// <summary>
        /// How long the current arc shows the warn color and the panel shakes after a slip.
        /// </summary>
        private const float SlipFlash = 0.3f;
        /// <summary>
        /// Layout in canvas units: Thickness is each ring's band width, Center the dial's height
        /// within the panel, PanelUp the panel's lift above the overlay's middle.
        /// </summary>
        private const float Thickness = 15f;
        private const float PanelSize = 470f;
        private const float Center = -12f;
        private const float PanelUp = 24f;
        /// <summary>
        /// A set tumbler is drawn 45% of the way from the main color to ink, and an open notch as
        /// near-opaque black.
        /// </summary>
        private static Color SetColor { get { return Color.Lerp(Ui.Main, Ui.Ink, 0.45f); } }
        private static readonly Color Hole = new Color(0f, 0f, 0f, 0.9f);
        /// <summary>
        /// Digits for the scrolling readout in crack mode.
        /// </summary>
        private const string Hex = "0123456789ABCDEF";

        /// <summary>
        /// The player whose cursor tip ShowTip hid, so the same one is put back even if the local
        /// player changes meanwhile.
        /// </summary>
        private static GameNetcodeStuff.PlayerControllerB _tipOf;

        // One ring sprite per radius and style, made on the fly.
        private static readonly Dictionary<int, Sprite> Rings = new Dictionary<int, Sprite>();
        /// <summary>
        /// Filled by Build in radius order; tumbler i is drawn on Radii[i].
        /// </summary>
        private static readonly List<Tumbler> Tumblers = new List<Tumbler>();
        /// <summary>
        /// Share of signal left after interference, 0 to 1, shown as a percent in crack mode.
        /// </summary>
        private static float _signal = 1f;

        /// <summary>
        /// Host side: when each picker, by record id, last had a noise approved.
        /// </summary>
        private static readonly Dictionary<string, float> NoiseAt = new Dictionary<string, float>();
        /// <summary>
        /// Parts of the dial made by Build; Reset drops the root reference when the overlay goes
        /// away.
        /// </summary>
        private static RectTransform _root;
        private static RectTransform _panel;
        private static RectTransform _pinMark;
        private static Image _flash;
        private static Image _pick;
        private static Image _head;
        private static TextMeshProUGUI _title;
        private static TextMeshProUGUI _count;
        private static TextMeshProUGUI _foot;
        private static TextMeshProUGUI _signalText;
        /// <summary>
        /// The door being worked; null when nothing is in progress, and also during the short
        /// finish after Done.
        /// </summary>
        private static DoorLock _door;
        /// <summary>
        /// The door's network object id, or 0 if it wasn't spawned, in which case no ask is sent to
        /// the host.
        /// </summary>
        private static long _doorId;
        private static Mode _mode;
        private static Ability _ability; // the one to fire once the cipher's broken, or null
        private static Use _use; // and what it's fired at
        /// <summary>
        /// Notch width in degrees and reach in meters, both fixed by Begin for the session.
        /// </summary>
        private static float _notch;
        private static float _reach;
        /// <summary>
        /// Unscaled times: _doneAt is when the last tumbler set (0 while unsolved), _jamUntil ends
        /// the post-slip lockout, _slipUntil ends the warn flash, _nextHex is the next readout
        /// refresh.
        /// </summary>
        private static float _doneAt;
        private static float _jamUntil;
        private static float _slipUntil;
        private static float _nextHex;
        /// <summary>
        /// Last signed offset of the current notch from the pick, used to tick once as it crosses.
        /// </summary>
        private static float _lastPass;
        /// <summary>
        /// The tumbler being worked; it equals the count once all are set.
        /// </summary>
        private static int _index;
        private static int _misses;
        /// <summary>
        /// Set by TestPlay so TestTick clicks in place of the player.
        /// </summary>
        private static bool _testSolve;
        private static bool _testSlip;
        /// <summary>
        /// Reused for the hex readout; every third slot is a space, giving twelve pairs of digits.
        /// </summary>
        private static readonly char[] HexBuffer = new char[35];

        /// <summary>
        /// Hooks the lock into the ability system: the ability itself, the host's noise check, the
        /// effects shown on clients once approved, and the handler for refusals.
        /// </summary>
        private static void RegisterAbilities()
        {
            // The lock's own ability: aim at a locked door in reach and the picker opens.
            Abilities.Register(new Ability
            {
                Id = "lockpick",
                Node = "lockpick",
                Letter = "L",
                Slot = Slot.Door,
                Order = -2,
                Hold = 0.2f,
                Local = true,
                Find = FindPick,
                Host = HostLockpick,
                Fire = (ability, use) =>
                    Begin((DoorLock)use.Thing, Mode.Pick, Client.LevelOf(Client.Local, "lockpick"), PickReach, ability, use),
            });

            // A slip is audible: the host checks it and plays the noise to everyone.
            Abilities.OnAsk("picknoise", HostPickNoise, Who.Alive, null);
            // These run for approved skills: "lockpick" unlocks the door, "picknoise" plays the
            // slip's noise.
            Abilities.OnSkill("lockpick", ShowLockpick);
            Abilities.OnSkill("picknoise", ShowPickNoise);

            // A refused pick or crack: the reason goes on the tablet if it's open.
            Client.Replied += OnReply;
        }

        /// <summary>
        /// Offered only for a locked door within PickReach that has a network id, since the host
        /// looks the door up by that id; anything else yields null.
        /// </summary>
        private static Use FindPick(Aim aim)
        {
            DoorLock door = aim.Door as DoorLock;
            if (door == null || !door.isLocked || aim.DoorAt > PickReach)
            {
                return null;
            }

            long id = NetId(door);
            return id == 0L ? null : new Use { Thing = door, Id = id, Label = "LOCKPICK  ·  PICK THE LOCK" };
        }

        /// <summary>
        /// Host check for a finished pick: the door must still exist and be locked, with the picker
        /// within PickReach plus Slack plus half a meter, 4.5 m. Returns the refusal reason, or
        /// null after approving the skill for everyone.
        /// </summary>
        private static string HostLockpick(PlayerRecord record, GameNetcodeStuff.PlayerControllerB by, Ask ask)
        {
            NetworkObject nob = Spawned(ask.Id);
            DoorLock door = nob == null ? null : nob.GetComponentInChildren<DoorLock>();
            if (door == null)
            {
                return "NOTHING THERE";
            }
            if (!door.isLocked)
            {
                return "NOT LOCKED";
            }

            if (Vector3.Distance(by.transform.position, door.transform.position) > PickReach + Slack + 0.5f)
            {
                return "TOO FAR";
            }

            Plugin.Log.LogInfo($"Lockpick: {by.playerUsername} picked a lock");
            Abilities.Approve(record, new Skill { Kind = "lockpick", By = (int)by.playerClientId, Id = ask.Id });
            return null;
        }

        // A slip's noise, checked on the host and played at the lock for everyone
        private static string HostPickNoise(PlayerRecord record, GameNetcodeStuff.PlayerControllerB by, Ask ask)
        {
            NetworkObject nob = Spawned(ask.Id);
            DoorLock door = nob == null ? null : nob.GetComponentInChildren<DoorLock>();
            if (door == null)
            {
                return "NOTHING THERE";
            }

            // Flag marks a crack, which needs backdoor at level 2 or more and uses the backdoor
            // reach; a pick needs the lockpick skill and uses PickReach, giving a limit of 2 + 2 +
            // 2 = 6 m.
            bool crack = ask.Flag;
            if (crack ? record.LevelOf("backdoor") < 2 : !record.Has("lockpick"))
            {
                return "NO PICK";
            }

            float reach = crack ? HackerSkills.BackdoorReachOf(record) : PickReach;
            if (Vector3.Distance(by.transform.position, door.transform.position) > reach + Slack + Grace)
            {
                return "TOO FAR";
            }

            // One noise per picker every NoiseGap seconds
            if (NoiseAt.TryGetValue(record.Id, out float stamp) && Time.time - stamp < NoiseGap)
            {
                // A throttled noise returns null rather than a reason: nothing is approved, and
                // nothing is reported as refused.
                return null;
            }
            // Only approved noises are stamped, so a refused ask doesn't start the gap.
            NoiseAt[record.Id] = Time.time;

            // At the lock, not the picker
            Abilities.Approve(record, new Skill
            {
                Kind = "picknoise",
                By = (int)by.playerClientId,
                Id = ask.Id,
                A = door.transform.position + Vector3.up,
            });
            return null;
        }

        /// <summary>
        /// Runs on each client for an approved slip, at the position the host put in A, just above
        /// the lock.
        /// </summary>
        private static void ShowPickNoise(Skill skill)
        {
            if (RoundManager.Instance != null)
            {
                RoundManager.Instance.PlayAudibleNoise(skill.A, NoiseRange, NoiseLoudness, 0, false, Host.IsHost ? HostNoise : CopyNoise);
            }
        }

        // A pick or crack the host refused: say why on the tablet
        private static void OnReply(Reply reply)
        {
            // Only refusals of lockpick or backdoor asks get through; without a reason or an open
            // tablet nothing is shown.
            if (reply == null || reply.Ok || reply.Kind != "lockpick" && reply.Kind != "backdoor")
            {
                return;
            }

            if (!string.IsNullOrEmpty(reply.Reason) && Tablet.Showing)
            {
                Tablet.Status((reply.Kind == "lockpick" ? "LOCKPICK" : "BACKDOOR") + "  ·  " + reply.Reason,
                    false);
            }
        }

        // The host approved it: unlock it here too
        private static void ShowLockpick(Skill skill)
        {
            // Runs on each client, so the door unlocks for all; a door no longer spawned becomes
            // null, which Unlock ignores.
            NetworkObject nob = Spawned(skill.Id);
            Unlock(nob == null ? null : nob.GetComponentInChildren<DoorLock>());

            // Only the picker gets the message, found by client id among the round's player slots.
            if (PlayerAt(skill.By) == Client.Local)
            {
                Say("LOCKPICK  ·  UNLOCKED", true);
            }
        }

        // Opens the lock and its twin, if it has one.
        internal static void Unlock(DoorLock door)
        {
            if (door == null)
            {
                return;
            }
            // Each side is checked first, so an already open door or twin isn't unlocked again.
            if (door.isLocked)
            {
                door.UnlockDoor();
            }

            if (door.twinDoor != null && door.twinDoor.isLocked)
            {
                door.twinDoor.UnlockDoor();
            }
        }

        // One picker at a time: success opens the lock or lets the ability through, closing any
        // other way leaves the door locked for the next try.
        internal static void Begin(DoorLock door, Mode mode, int level, float reach, Ability ability, Use use)
        {
            // Needs the tablet's overlay to draw on; without it, or without a door, nothing opens.
            RectTransform overlay = Tablet.Overlay;
            if (door == null || overlay == null)
            {
                return;
            }

            // The level is clamped to 1..3 before indexing, so level 0 uses the first entry and 5
            // the last. Picking at level 2 gives 42-degree notches at 165 degrees a second on
            // three tumblers.
            int levelIndex = Mathf.Clamp(level, 1, 3) - 1;
            int tumblers = mode == Mode.Crack ? 3 : PickTumblers[levelIndex];

            _door = door;
            _doorId = NetId(door);
            _mode = mode;
            _reach = reach;
            _ability = ability;
            _use = use;
            _notch = mode == Mode.Crack ? CrackNotch : PickNotch[levelIndex];
            float spin = mode == Mode.Crack ? CrackSpin : PickSpin[levelIndex];
            // Build must run before the loop below, since it fills Tumblers; it also destroys any
            // earlier dial, so a second Begin replaces the first.
            Build(overlay, mode == Mode.Crack, tumblers);

            for (int i = 0; i < tumblers; i++)
            {
                Tumbler t = Tumblers[i];
                // Each tumbler runs 20% faster than the one before and turns the other way: at 165
                // they run 165, -198 and 231 degrees a second.
                t.Speed = spin * (1f + (0.2f * i)) * ((i % 2) == 0 ? 1f : -1f);
                // Starting 100 to 260 degrees round keeps every notch at least 100 degrees from
                // the pick, so the first click can't land at once.
                t.Angle = t.Shown = Random.Range(100f, 260f);
                t.Seed = Random.Range(0f, 100f);
                t.Set = false;
            }

            // All per-session state is reset here, because the static fields outlive the last
            // pick.
            _index = _misses = 0;
            _slipUntil = _jamUntil = _doneAt = 0f;
            _testSolve = _testSlip = false;
            _lastPass = 0f;
            _signal = 1f;
            _title.text = mode == Mode.Crack ? "BACKDOOR  ·  CRACKING"
                : "LOCKPICK";
            _foot.text = mode == Mode.Crack ? "" : "CLICK AS EACH NOTCH PASSES THE PICK";
            _signalText.text = "";
            _root.gameObject.SetActive(true);
            // Drawn last among the overlay's children, so it sits on top.
            _root.SetAsLastSibling();
            // Hide the cursor tip for the session; Close puts it back.
            ShowTip(false);
            Sfx.Play(Cue.Tune, 0.4f, 1.3f);
            Tablet.Glitch(0.3f, 0.1f);
            Plugin.Log.LogInfo($"Lockpick: {(mode == Mode.Crack ? "cracking" : "picking")} a lock: {tumblers} tumblers, {_notch:0} degree notches, {spin:0} degrees a second");
        }

        /// <summary>
        /// Stays true after Done has cleared _door, until DoneSeconds pass and Frame closes it.
        /// </summary>
        internal static bool Open { get { return _door != null || _doneAt > 0f; } }

        /// <summary>
        /// Per-frame driver, passed the local player. The finish is checked first because Done
        /// clears _door, and the null-door check below would otherwise close the dial at once.
        /// </summary>
        internal static void Frame(GameNetcodeStuff.PlayerControllerB player)
        {
            if (!Open)
            {
                return;
            }
            float now = Time.unscaledTime;

            if (_doneAt > 0f)
            {
                if (now - _doneAt >= DoneSeconds)
                {
                    Close();
                }
                else
                {
                    Paint(now);
                }

                return;
            }

            // The door object went away mid-pick.
            if (_door == null)
            {
                Close();
                return;
            }

            // Someone else got it open first, say so on the way out
            if (!_door.isLocked)
            {
                Stop("SOMEONE GOT IT OPEN", true);
                return;
            }

            if (player == null || player.isPlayerDead)
            {
                Close();
                return;
            }

            // For a pick this is the same 4.5 m limit the host uses, so a pick finished here isn't
            // refused for distance.
            float distance = Vector3.Distance(player.transform.position, _door.transform.position);
            if (distance > _reach + Slack + 0.5f)
            {
                Stop(_mode == Mode.Crack ? "LOST THE LOCK'S SIGNAL" : "TOO FAR FROM THE LOCK", false);
                return;
            }

            // Only the current tumbler turns; set ones sit at 0, and later ones hold their start
            // angle until reached.
            Tumbler t = Tumblers[_index];
            t.Angle = Mathf.Repeat(t.Angle + (t.Speed * Time.deltaTime), 360f);

            // The data lies, the farther you work the cipher the worse the copy gets
            float interference = Tablet.Interference;
            if (_mode == Mode.Crack)
            {
                // Distance adds interference from 4 m out up to the full reach: with reach 10 and
                // distance 7 that's 0.35 × 0.5 = 0.175 more. A reach under 5 ramps it from 4 to 5
                // m.
                interference = Mathf.Clamp01(interference + (FarJitter * Mathf.InverseLerp(4f, Mathf.Max(5f, _reach), distance)));
            }

            _signal = 1f - interference;
            // Interference only moves what is drawn (Shown); Click tests the true Angle, so a
            // noisy copy misleads the eye but not the lock.
            float jitter = interference;
            foreach (Tumbler tumbler in Tumblers)
            {
                if (tumbler.Set)
                {
                    // A tumbler that's set never slips, its mark must hold still for the reader
                    tumbler.Shown = 0f;
                    continue;
                }

                // Perlin noise mapped to about -1..1, times MaxJitter and the jitter: at full
                // interference the shown notch drifts up to about 28 degrees.
                float wobble = ((Mathf.PerlinNoise(now * 2.2f, tumbler.Seed) - 0.5f) * 2f * MaxJitter * jitter);
                // The odds are about four kicks a second at full jitter, scaled by the frame time.
                if (Fx.Mode == FxMode.Full && Random.value < jitter * 4f * Time.unscaledDeltaTime)
                {
                    // At full jitter and 60 frames a second the chance is 4/60, about 0.067 a
                    // frame, and each kick adds up to 12 degrees either way.
                    wobble += Random.Range(-12f, 12f) * jitter;
                }

                tumbler.Shown = tumbler.Angle + wobble;
            }

            // Signed gap from the shown notch to the pick. A sign flip within 60 degrees means the
            // notch just crossed the pick, so the key ticks once per pass, while the flip on the
            // far side, near 180, is ignored. Pitch rises with each set tumbler.
            float offset = Mathf.DeltaAngle(t.Shown, 0f);
            if (Mathf.Sign(offset) != Mathf.Sign(_lastPass) && Mathf.Abs(offset) < 60f)
            {
                Sfx.Play(Cue.Key, 0.22f, 1.5f + (0.15f * _index));
            }

            _lastPass = offset;

            // Test clicks come after the angle update and before painting, so they act on this
            // frame's angle.
            TestTick();
            Paint(now);
        }

        /// <summary>
        /// Handles a player click. It does nothing with no pick open, during the finish, or within
        /// MissLockout after a slip.
        /// </summary>
        internal static void Click()
        {
            if (_door == null || _doneAt > 0f)
            {
                return;
            }

            float now = Time.unscaledTime;
            if (now < _jamUntil)
            {
                return;
            }

            Tumbler t = Tumblers[_index];
            // A hit is within half the notch plus Slack of the pick, on the true angle: 42-degree
            // notches allow 23 degrees either side, crack's 32 allow 18.
            bool hit = Mathf.Abs(Mathf.DeltaAngle(t.Angle, 0f)) <= (_notch / 2f) + Slack;
            if (hit)
            {
                t.Set = true;
                t.Angle = t.Shown = 0f;
                // The bleep's pitch climbs 12% for each tumbler set.
                _index++;
                Sfx.Play(Cue.Bleep, 0.5f, 1f + (0.12f * _index));
                Tablet.Glitch(0.15f, 0.05f);
                Fx.Punch(t.Rect, 0.05f, 0.2f, 8f);

                // When _index reaches the count, Done runs and _index stays at the count; Paint
                // clamps it for the pin and counter.
                if (_index >= Tumblers.Count)
                {
                    Done();
                }

                return;
            }

            // A missed click knocks the last set tumbler back out, you pay for mashing
            _jamUntil = now + MissLockout;
            _slipUntil = now + SlipFlash;
            _misses++;
            // On the first tumbler there is nothing to lose, so the miss costs only the lockout
            // and the noise. Otherwise the last set tumbler is unset and thrown 120 to 240 degrees
            // round, well away from the pick.
            if (_index > 0)
            {
                _index--;
                Tumbler lost = Tumblers[_index];
                lost.Set = false;
                lost.Angle = lost.Shown = Random.Range(120f, 240f);
            }

            Sfx.Play(Cue.Deny, 0.6f, 1f);
            Tablet.Glitch(0.5f, 0.15f);
            Fx.Shake(_panel, 9f, SlipFlash, 30f);
            // A door with no network id makes no noise.
            if (_doorId != 0L)
            {
                // Every slip is audible, the host plays the noise at the lock
                Net.ToHost(new Ask { Kind = "picknoise", Id = _doorId, Flag = _mode == Mode.Crack });
            }

            Tablet.Status(_mode == Mode.Crack ? "SIGNAL SLIPPED  ·  THE LOCK CLICKED" : "SLIPPED  ·  THE LOCK CLICKED", false);
        }

        /// <summary>
        /// The door is cleared at the end so Click and Frame stop working it, while _doneAt keeps
        /// Open true for the finish animation.
        /// </summary>
        private static void Done()
        {
            _doneAt = Time.unscaledTime;

            Sfx.Play(Cue.TickDone, 0.7f, 1f);
            Tablet.Glitch(0.4f, 0.12f);
            Fx.Flash(_flash, Ui.Main, 0.3f, 0.5f, false);
            Fx.Stamp(_panel, _mode == Mode.Crack ? "ACCESS GRANTED" : "UNLOCKED", Ui.Main, 30f,
                0.45f, new Vector2(0f, Center));

            // A crack opened with an ability hands off to it; a plain pick, or a crack without
            // one, asks the host to unlock by door id.
            if (_mode == Mode.Crack && _ability != null && _use != null)
            {
                // Fire the ability it was cracked for, held pending while the host answers
                _ability.PendingUntil = Time.time + Abilities.PendingWait;
                Abilities.Send(_ability, _use);
            }
            else if (_doorId != 0L)
            {
                Net.ToHost(new Ask { Kind = "lockpick", Id = _doorId });
            }

            Plugin.Log.LogInfo($"Lockpick: {(_mode == Mode.Crack ? "cracked" : "picked")} the lock after {_misses} slip(s)");
            _door = null;
        }

        // Drops the pick in progress, saying so on the HUD
        internal static void Drop()
        {
            // Only a session still in progress gets the notice; a finished one closes quietly.
            if (_door != null && _doneAt <= 0f)
            {
                if (_mode == Mode.Crack)
                {
                    HudLane.Status("BACKDOOR  ·  CRACK DROPPED", Ui.Warn, 2f);
                }
                else
                {
                    HudLane.Status("LOCKPICK  ·  PICK DROPPED", Ui.Warn, 2f);
                }
            }

            Close();
        }

        // Backs out of the pick in progress without opening the lock.
        internal static void Cancel()
        {
            // Reports on the tablet through Stop, where Drop uses the HUD lane.
            Stop(_mode == Mode.Crack ? "CRACK DROPPED" : "PICK DROPPED", false);
        }

        /// <summary>
        /// A null reason closes without a status line.
        /// </summary>
        private static void Stop(string why, bool good)
        {
            if (why != null)
            {
                Tablet.Status(why, good);
            }
            Close();
        }

        /// <summary>
        /// Hides the dial without destroying it; the next Build destroys and replaces it.
        /// </summary>
        private static void Close()
        {
            _door = null;
            _doneAt = 0f;
            _ability = null;
            _use = null;
            ShowTip(true);
            if (_root != null)
            {
                _root.gameObject.SetActive(false);
            }
        }

        // The cursor tip is hidden while the picker is open and put back when it closes
        private static void ShowTip(bool shown)
        {
            if (!shown)
            {
                _tipOf = Client.Local;
                if (_tipOf != null && _tipOf.cursorTip != null)
                {
                    _tipOf.cursorTip.enabled = false;
                }
                return;
            }

            if (_tipOf != null && _tipOf.cursorTip != null)
            {
                _tipOf.cursorTip.enabled = true;
            }
            _tipOf = null;
        }

        // The overlay's gone, and the picker's parts with it
        internal static void Reset()
        {
            // Unlike Close, the root reference is dropped rather than hidden, so Build won't try
            // to destroy a dial that went with the overlay.
            ShowTip(true);
            _door = null;
            _doneAt = 0f;
            _ability = null;
            _use = null;
            _root = null;
            Tumblers.Clear();
        }

        /// <summary>
        /// Draws the dial from the tumblers' Shown angles; Frame calls it both while working and
        /// during the finish.
        /// </summary>
        private static void Paint(float now)
        {
            if (_root == null)
            {
                return;
            }
            bool slipping = now < _slipUntil;

            for (int i = 0; i < Tumblers.Count; i++)
            {
                Tumbler t = Tumblers[i];

                // Turn the arc so its notch sits where the tumbler is shown
                t.Rect.localRotation = Quaternion.Euler(0f, 0f, 360f - (_notch / 2f) - t.Shown);

                bool current = i == _index && _doneAt <= 0f;
                // Set arcs fill their gap too, closing the ring; the current arc shows warn during
                // a slip; the rest are dimmed. During the finish no arc is current.
                Color color = t.Set ? SetColor : current ? slipping ? Ui.Warn : Ui.Main : Ui.Shade(0.32f);
                t.Body.color = color;
                t.Gap.color = t.Set ? color : Hole;
            }

            // The pin and its notch keep pointing at the next tumbler to set
            int lead = Mathf.Min(_index, Tumblers.Count - 1);
            float radius = Radii[lead];
            _pinMark.anchoredPosition = new Vector2(0f, Center + radius - Thickness / 2f);
            _pinMark.gameObject.SetActive(_doneAt <= 0f);

            // Also clamped, so a finished three-tumbler dial reads 3 / 3 rather than 4 / 3.
            _count.text = $"{(_mode == Mode.Crack ? "LAYER" : "TUMBLER")} {Mathf.Min(_index + 1, Tumblers.Count)} / {Tumblers.Count}";

            // The readout and signal percent are crack-only; a pick keeps its fixed footer.
            if (_mode != Mode.Crack)
            {
                return;
            }

            // Refreshed every 0.07 s of unscaled time from the reused buffer, with no new string
            // each time.
            if (now >= _nextHex)
            {
                _nextHex = now + 0.07f;
                for (int i = 0; i < HexBuffer.Length; i++)
                {
                    HexBuffer[i] = (i % 3) == 2 ? ' ' : Hex[Random.Range(0, Hex.Length)];
                }
                _foot.SetCharArray(HexBuffer, 0, HexBuffer.Length);
            }

            string signal = $"SIGNAL {Mathf.RoundToInt(_signal * 100f)}%";
            if (_signalText.text != signal)
            {
                _signalText.text = signal;
            }
            // Below half signal the percent turns warn.
            _signalText.color = _signal < 0.5f ? Ui.Warn : Ui.InkSoft;
        }

        /// <summary>
        /// Rebuilds the whole dial under the overlay; digital selects the crack's dashed rings and
        /// accent pick. It reads _notch, so Begin must set that first.
        /// </summary>
        private static void Build(RectTransform overlay, bool digital, int tumblerCount)
        {
            if (_root != null)
            {
                Object.Destroy(_root.gameObject);
            }
            Tumblers.Clear();

            _root = Ui.Empty(overlay, "Lockpick");
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.anchoredPosition = new Vector2(0f, PanelUp);
            _root.sizeDelta = new Vector2(PanelSize, PanelSize);

            _panel = Ui.Empty(_root, "Panel");
            Ui.Stretch(_panel);

            Image back = Ui.Panel(_panel, "Back", new Color(0f, 0f, 0f, 0.72f));
            Ui.Stretch((RectTransform)back.transform);
            Ui.Frame(_panel, Ui.Line, 2f);

            RectTransform corners = Ui.Empty(_panel, "Corners");
            Ui.Stretch(corners);
            Hud.Corners(corners, 16f, 3f, Ui.Main, null);

            // Tumbler i takes Radii[i], so the first is outermost and the rings nest around one
            // center.
            for (int i = 0; i < tumblerCount; i++)
            {
                float radius = Radii[i];
                RectTransform piece = Ui.Empty(_panel, "Tumbler");
                piece.pivot = new Vector2(0.5f, 0.5f);
                piece.anchorMin = piece.anchorMax = new Vector2(0.5f, 0.5f);
                piece.anchoredPosition = new Vector2(0f, Center);
                piece.sizeDelta = new Vector2(radius * 2f, radius * 2f);

                Sprite sprite = RingSprite(radius, digital);
                // Two filled arcs share one ring sprite: the body covers all but the notch, and
                // the gap covers the notch and is turned back by its width, so the two meet
                // without overlap.
                Image body = Arc(piece, sprite, (360f - _notch) / 360f);
                Image gap = Arc(piece, sprite, _notch / 360f);
                gap.rectTransform.localRotation = Quaternion.Euler(0f,
                    0f, _notch);

                Tumblers.Add(new Tumbler { Rect = piece, Body = body, Gap = gap });
            }

            // The pick runs from inside the last tumbler to past the first
            float pickBottom = Radii[tumblerCount - 1] - Thickness - 8f;
            float pickTop = Radii[0] + 16f;
            _pick = Ui.Panel(_panel, "Pick", digital ? Ui.Accent(0.85f) : Ui.Ink);
            RectTransform pickRect = _pick.rectTransform;
            pickRect.pivot = new Vector2(0.5f, 0f);
            pickRect.anchorMin = pickRect.anchorMax = new Vector2(0.5f, 0.5f);
            pickRect.anchoredPosition = new Vector2(0f, Center + pickBottom);
            pickRect.sizeDelta = new Vector2(3f, pickTop - pickBottom);

            _head = Ui.Panel(_panel, "Head", digital ? Ui.Main : Ui.Ink);
            RectTransform headRect = _head.rectTransform;
            headRect.pivot = new Vector2(0.5f, 0.5f);
            headRect.anchorMin = headRect.anchorMax = new Vector2(0.5f, 0.5f);
            headRect.anchoredPosition = new Vector2(0f, Center + pickTop + 4f);
            headRect.sizeDelta = new Vector2(12f, 12f);
            // A small square turned 45 degrees, drawn as a diamond just above the pick's top.
            headRect.localRotation = Quaternion.Euler(0f, 0f, 45f);

            _pinMark = Ui.Panel(_panel, "Pin", Ui.Ink).rectTransform;
            _pinMark.pivot = new Vector2(0.5f, 0.5f);
            _pinMark.anchorMin = _pinMark.anchorMax = new Vector2(0.5f, 0.5f);
            _pinMark.sizeDelta = new Vector2(10f, 25f);

            _title = Caption(new Vector2(0f, 1f), new Vector2(16f, -12f), 18f, Ui.Main, TextAlignmentOptions.TopLeft);
            _title.fontStyle = FontStyles.Bold;
            _count = Caption(new Vector2(1f, 1f), new Vector2(-16f, -12f), 16f, Ui.InkSoft, TextAlignmentOptions.TopRight);
            _foot = Caption(new Vector2(0f, 0f), new Vector2(16f, 10f), 15f, Ui.InkSoft, TextAlignmentOptions.BottomLeft);
            _signalText = Caption(new Vector2(1f, 0f), new Vector2(-16f, 10f), 15f, Ui.InkSoft, TextAlignmentOptions.BottomRight);

            // Made last so it draws over everything, and it ignores raycasts so it doesn't catch
            // clicks.
            _flash = Ui.Panel(_panel, "Flash", Color.clear);
            Ui.Stretch((RectTransform)_flash.transform);
            _flash.raycastTarget = false;
        }

        /// <summary>
        /// Anchor, pivot and offset all sit at the given corner, so the offset counts inward from
        /// it. Rich text is off, so status text shows literally.
        /// </summary>
        private static TextMeshProUGUI Caption(Vector2 corner, Vector2 at, float size, Color color, TextAlignmentOptions align)
        {
            TextMeshProUGUI text = Hud.HudText(_panel, size, color, align);
            RectTransform rect = text.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = corner;
            rect.anchoredPosition = at;
            rect.sizeDelta = new Vector2(PanelSize - 40f, 24f);
            text.richText = false;
            return text;
        }

        /// <summary>
        /// A child image filled radially, clockwise from the top, over the given fraction of a full
        /// turn.
        /// </summary>
        private static Image Arc(RectTransform parent, Sprite sprite, float fill)
        {
            Image image = Ui.Empty(parent, "Arc").gameObject.AddComponent<Image>();
            Ui.Stretch(image.rectTransform);
            image.sprite = sprite;
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Radial360;
            image.fillOrigin = (int)Image.Origin360.Top;
            image.fillClockwise = true;
            image.fillAmount = fill;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Builds a white ring whose shape lives in alpha alone, so Image.color tints it. The key
        /// pairs the rounded radius with the style, 350 or 351 for radius 175; a destroyed cached
        /// sprite compares equal to null and is rebuilt.
        /// </summary>
        private static Sprite RingSprite(float radius, bool digital)
        {
            int key = Mathf.RoundToInt(radius) * 2 + (digital ? 1 : 0);
            if (Rings.TryGetValue(key, out Sprite cached) && cached != null)
            {
                return cached;
            }

            // The side is twice the radius rounded up to a multiple of 4 and held to 64..512:
            // radius 175 gives 352, radius 95 gives 192. texel maps canvas units to pixels, so the
            // band stays Thickness wide.
            int side = Mathf.Clamp(Mathf.CeilToInt(radius * 2f / 4f) * 4, 64, 512);
            float texel = side / (radius * 2f);
            float outer = side / 2f - 1f;
            float inner = outer - (Thickness * texel);
            Color32[] pixels = new Color32[side * side];
            for (int row = 0; row < side; row++)
            {
                for (int col = 0; col < side; col++)
                {
                    float dx = col + 0.5f - (side / 2f);
                    float dy = row + 0.5f - (side / 2f);
                    float distance = Mathf.Sqrt((dx * dx) + (dy * dy));
                    // Each factor ramps over one pixel at an edge of the band, softening both
                    // rims.
                    float alpha = Mathf.Clamp01(outer - distance + 0.5f) * Mathf.Clamp01(distance - inner + 0.5f);

                    if (alpha > 0f)
                    {
                        // Heading is measured from the top toward +x, matching the arcs' top
                        // origin. The plain ring dims a 1.2-degree tick every 15 degrees, 24 in
                        // all, to 45% alpha.
                        float heading = Mathf.Repeat(Mathf.Atan2(dx, dy) * Mathf.Rad2Deg, 360f);
                        if (digital)
                        {
                            // Forty little marks around it, the crack's dial instead of a ring
                            float phase = Mathf.Repeat(heading, 9f);
                            // Each 9-degree step fades in around 1.5 and out around 7.5 degrees,
                            // leaving a dark gap between marks.
                            alpha *= Mathf.Clamp01((phase - 1.25f) * 2f) * Mathf.Clamp01((7.75f - phase) * 2f);
                        }
                        else if (Mathf.Repeat(heading + 0.6f, 15f) < 1.2f)
                        {
                            // Just enough graduation to read it as a dial, not a slider
                            alpha *= 0.45f;
                        }
                    }

                    pixels[row * side + col] = new Color32(255, 255, 255,
                        (byte)(alpha * 255f));
                }
            }

            Texture2D texture = new Texture2D(side, side, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels32(pixels);
            // Apply with makeNoLongerReadable drops the CPU copy after upload; the hide flags keep
            // the texture and sprite from being saved or unloaded as unused, so the cache lasts
            // between picks.
            texture.Apply(false, true);

            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, side, side), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            Rings[key] = sprite;
            return sprite;
        }

        // On the tablet if it's up, on the HUD's lane otherwise
        private static void Say(string text, bool good)
        {
            if (Tablet.Showing)
            {
                Tablet.Status(text, good);
            }
            else
            {
                HudLane.Status(text, good ? Ui.Main : Ui.Warn, 2.5f);
            }
        }

        /// <summary>
        /// Null for an out-of-range slot or when there is no round.
        /// </summary>
        private static PlayerControllerB PlayerAt(int slot)
        {
            StartOfRound round = StartOfRound.Instance;
            return round == null || slot < 0 || slot >= round.allPlayerScripts.Length ? null : round.allPlayerScripts[slot];
        }

        /// <summary>
        /// Looks up a spawned network object by id; 0 means none.
        /// </summary>
        private static NetworkObject Spawned(long id)
        {
            return id == 0L || NetworkManager.Singleton == null || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue((ulong)id, out NetworkObject obj)
                ? null
                : obj;
        }

        /// <summary>
        /// Gives 0 for anything that isn't a spawned network behaviour, which callers treat as no
        /// id.
        /// </summary>
        private static long NetId(Component thing)
        {
            return thing is NetworkBehaviour behaviour && behaviour.NetworkObject != null && behaviour.NetworkObject.IsSpawned
                ? (long)behaviour.NetworkObjectId
                : 0L;
        }

        // Test hook: plays the open picker on its own, "solve" or "slip"
        internal static string TestPlay(string how)
        {
            if (!Open)
            {
                return "no pick up";
            }

            // Any other word clears both, stopping a test run.
            _testSolve = how == "solve";
            _testSlip = how == "slip";
            return "lockpick test: " + how;
        }

        // Stands in for the click: a solve takes each notch as it passes, a slip clicks once
        // well off the notch
        internal static void TestTick()
        {
            if (_door == null || _doneAt > 0f || (!_testSolve && !_testSlip))
            {
                return;
            }

            // Uses the true angle, like Click. A slip waits until the notch is over 90 degrees
            // away so it surely misses, then clears itself so only one slip happens; a solve
            // clicks within a quarter notch, well inside the window, once any lockout has passed.
            float off = Mathf.Abs(Mathf.DeltaAngle(Tumblers[_index].Angle, 0f));
            if (_testSlip && off > 90f)
            {
                _testSlip = false;
                Click();
            }
            else if (_testSolve && off <= _notch / 4f && Time.unscaledTime >= _jamUntil)
            {
                Click();
            }
        }

        /// <summary>
        /// One-line dump of the session: mode, door, progress, notch, slips, signal, then each
        /// tumbler as set or as true/shown angle.
        /// </summary>
        internal static string TestState()
        {
            if (!Open)
            {
                return "no pick up";
            }

            return $"{_mode} on {(_door != null ? _door.name : "a door")}: tumbler {_index + 1} of {Tumblers.Count}, " +
                $"notch {_notch:0}, slips {_misses}, signal {_signal:0.00}, done {_doneAt > 0f}, " +
                string.Join(" ", Tumblers.ConvertAll(t => "[" + (t.Set ? "set" : $"{t.Angle:0}/{t.Shown:0}") + "]"));
        }

        /// <summary>
        /// Pick is the plain lock; Crack is the backdoor's take on the same dial.
        /// </summary>
        internal enum Mode
        {
            Pick,
            Crack
        }

        /// <summary>
        /// One ring: Angle is the true position in degrees, the one clicks test; Shown is what's
        /// drawn, Angle plus wobble; Speed is signed degrees a second; Seed picks the tumbler's own
        /// row of Perlin noise.
        /// </summary>
        private sealed class Tumbler
        {
            internal RectTransform Rect;
            internal Image Body;
            internal Image Gap;
            internal float Angle;
            internal float Shown;
            internal float Speed;
            internal float Seed;
            internal bool Set;
        }
    }
}
