using System;
using System.Collections.Generic;
using DradeBex;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace BrariDex;

// how a skill being used looks and sounds to the crew: the game's own sound for the
// moment, a floating word over the caller and a ring on the floor, and a gesture on
// the caller's body.
//
// the sounds play on a small set of the mod's own sources. every playback sets its
// source.outputAudioMixerGroup - on loan from the game source the clip belongs to -
// and radios through WalkieTalkie.TransmitOneShotAudio where the moment is a call.
//
// the game's clips are loaded the first time each is needed, from the items' own prefabs.
[HarmonyPatch]
internal static class SkillPresence
{
    internal static bool Shown = true;
    /// <summary>
    /// This is the master level, multiplied in after each moment's own volume is clamped to 0..1.
    /// At 0.8, a look at 0.7 plays at 0.56. At 0 or below, nothing plays.
    /// </summary>
    internal static float Volume = 0.8f;

    /// <summary>
    /// This is both how far from the active camera a word or ring is still shown and how far the
    /// test searches for a crewmate to stand in.
    /// </summary>
    private const float Far = 60f;
    /// <summary>
    /// Life is how long the word lasts. RingLife is shorter, so the ring is gone while the word is
    /// still fading.
    /// </summary>
    private const float Life = 1.6f;
    private const float RingLife = 0.9f;
    /// <summary>
    /// This scales the caller's own playback. A taunt at volume 1 plays at 0.7, and its second horn
    /// at 0.9 plays at 0.63, before the master Volume.
    /// </summary>
    private const float SelfVolume = 0.7f;
    /// <summary>
    /// Up to six clips can overlap on the mod's own sources before one has to be shared.
    /// </summary>
    private const int Voices = 6;
    private const int PopCount = 6;
    /// <summary>
    /// At most eight second barrages can wait at once.
    /// </summary>
    private const int Delayed = 8;

    // the emote layer of the game's body animator, and its two states. Dance1 is the
    // game's own dance; Dance2 stands in for the point.
    private static readonly int DanceState = Animator.StringToHash("EmotesNoArms.Dance1");
    private static readonly int PointState = Animator.StringToHash("EmotesNoArms.Dance2");
    private const string EmoteLayer = "EmotesNoArms";
    /// <summary>
    /// A Look.Emote of 0 means no gesture, and every check tests Emote &gt; 0.
    /// </summary>
    private const int Dance = 1, Point = 2;
    /// <summary>
    /// At most four bodies gesture at once. A fifth request is ignored.
    /// </summary>
    private const int EmoteCount = 4;

    // the presentation of each moment the mod announces: its word, its ring, its
    // sound and its gesture.
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["backdoor"] = new Look { Label = "BACKDOOR",      Sound = "broadcast",  Volume = 0.7f, Range = 25f, Ring = 2f },
        ["lockdown"] = new Look { Label = "LOCKDOWN",      Sound = "broadcast",  Volume = 0.7f, Range = 25f, Ring = 2f },
        ["doorweb"]  = new Look { Label = "DOOR WEB",      Sound = "broadcast",  Volume = 0.8f, Range = 25f, Ring = 2.4f },
        ["blackout"] = new Look { Label = "BLACKOUT",      Warn = true, Sound = "shock",        Volume = 1f,   Range = 40f, Ring = 4f },
        ["lockpick"] = new Look { Label = "LOCKPICK",      Sound = "lockpick",   Volume = 0.8f, Range = 15f, Ring = 1.6f },
        ["picknoise"]= new Look { Label = "CLICK",         Warn = true, AtSpot = true, Sound = "lockpick", Volume = 1f, Range = 18f, Ring = 0f },
        ["detonate"] = new Look { Label = "DETONATOR",     Warn = true, Sound = "flashclick", Volume = 0.8f, Range = 20f, Ring = 2f },
        ["turretcmd"] = new Look { Label = "TURRET COMMAND", Sound = "terminalenter", Volume = 0.7f, Range = 20f, Ring = 1.8f },
        ["ghostsignal"] = new Look { Label = "GHOST SIGNAL", Sound = "terminalenter", Volume = 0.6f, Range = 20f, Ring = 2f },

        ["taunt"]    = new Look { Label = "TAUNT!", Warn = true, Sound = "airhorn", Volume = 1f,
                                  Second = "clownhorn", SecondVolume = 0.9f, SecondAfter = 0.35f, Range = 60f, Walkie = true,
                                  Emote = Dance, EmoteSeconds = 1.6f, Ring = 4f },
        ["callout"]  = new Look { Label = "CALLOUT", Sound = "radarping", Volume = 0.8f, Range = 30f, Walkie = true,
                                  Emote = Point, EmoteSeconds = 1.2f, Ring = 2f },
        ["mayday"]   = new Look { Label = "MAYDAY", Warn = true, Sound = "walkieon", Volume = 1f, Range = 40f, Walkie = true, Ring = 3f },
        ["pointman"] = new Look { Label = "LISTENING", Sound = "lockpick", Volume = 0.7f, Range = 15f, Ring = 1.6f },
        ["lure"]     = new Look { Label = "LURE", Sound = "flashclick", Volume = 0.7f, Range = 15f, Emote = Point, EmoteSeconds = 1f, Ring = 1.6f },
        ["heave"]    = new Look { Label = "HEAVE!", Sound = "shovelswing", Volume = 0.9f, Range = 20f, Ring = 1.8f },
        ["express"]  = new Look { Label = "EXPRESS", Ring = 2f },
        ["overwatch"] = new Look { Label = "OVERWATCH", Sound = "terminalenter", Volume = 0.7f, Range = 15f, Ring = 1.6f },
        ["insertion"] = new Look { Label = "INSERTION", Warn = true, Sound = "alert", Volume = 0.9f, Range = 30f, Walkie = true, Ring = 3f },
        ["cover"]    = new Look { Label = "COVER", Sound = "shovelreel", Volume = 0.8f, Range = 20f, Emote = Point, EmoteSeconds = 1f, Ring = 2.2f },
        ["blind"]    = new Look { Label = "HEADLIGHTS", Warn = true, Sound = "radarflash", Volume = 0.9f, Range = 25f, Ring = 2f },
        ["pry"]      = new Look { Label = "PRY OFF", Sound = "shovelhit", Volume = 0.8f, Range = 20f, Ring = 1.8f },

        ["heal"]     = new Look { Label = "PATCH UP", Sound = "spray", Volume = 0.8f, Range = 15f, Ring = 1.8f },
        ["revive"]   = new Look { Label = "REVIVE", Sound = "shock", Volume = 0.9f, Range = 25f, Ring = 2.4f },
        ["hackfeed"] = new Look { Label = "HACK", Sound = "broadcast", Volume = 0.8f, Range = 20f, Ring = 2f },
        ["reprogram"] = new Look { Label = "REPROGRAM", Warn = true, Sound = "zap", Volume = 0.8f, Range = 20f, Ring = 2f },

        ["fillin"]   = new Look { Label = "FILL IN", Sound = "suit", Volume = 0.9f, Range = 15f, Ring = 2f, SelfSound = false },
        ["lifeline"] = new Look { Label = "LIFELINE", Sound = "tpbutton", Volume = 0.9f, Range = 20f, Walkie = true, Ring = 2.4f },
        ["martyr"]   = new Look { Label = "MARTYR", Warn = true, AtSpot = true, Ring = 4f },
        ["stowed"]   = new Look { Label = "STOWAWAY", Sound = "beam", Volume = 0.9f, Range = 25f, SelfSound = false, Ring = 0f },

        ["spot"]     = new Look { Label = "SPOTTED", Sound = "scan", Volume = 0.6f, Range = 20f, Ring = 1.6f },
        ["dud"]      = new Look { Label = "LUCKY STEP", Ring = 1.6f },
    };

    private sealed class Look
    {
        internal string Label;
        internal string Sound;          // the game's clip for what happened here, for everyone
        internal string Second;         // a clip played on a delay - the taunt's second barrage
        internal float SecondAfter;
        internal float Volume = 0.8f;
        internal float SecondVolume = 0.8f;
        /// <summary>
        /// Range becomes the source's maxDistance, floored at 5 m.
        /// </summary>
        internal float Range = 20f;
        /// <summary>
        /// A ring canvas pixel is a centimetre, so a Ring of 2 grows the square to 200 px, which is
        /// 2 m across.
        /// </summary>
        internal float Ring = 2f;       // how far the shock ring reaches, in metres (0: none)
        internal bool Warn;
        internal bool Walkie;
        internal bool AtSpot;           // words and ring where it happened, not above the player
        internal bool SelfSound = true; // false where the game already announced it to this client
        /// <summary>
        /// 0 means none. Otherwise the value is Dance or Point.
        /// </summary>
        internal int Emote;
        internal float EmoteSeconds = 1.2f;
    }

    // the game's clips, loaded from its own items' prefabs the first time each one is
    // needed. re-resolved after 10 s when one was missing, so a late-loaded prefab
    // cannot leave a moment with no sound forever.
    private static readonly Dictionary<string, Found> Clips = new();
    private sealed class Found
    {
        internal AudioClip Clip;
        internal string Source;          // the audio source's name, for the log
        internal AudioMixerGroup Group;  // the mixer group it plays through
        /// <summary>
        /// This is in unscaledTime. After a miss, the key is left alone for 10 s.
        /// </summary>
        internal float Tried;            // when something was last found or missing
    }

    private static Transform _holder;
    private static readonly AudioSource[] Sources = new AudioSource[Voices];
    private static int _nextVoice;
    private static readonly Later[] Pending = new Later[Delayed];

    // one floating word and one shock ring, built once and moved about.
    private static readonly PopView[] Pops = new PopView[PopCount];

    // the gesture each crewmate is playing. we enter the clip directly on their body
    // and remember what was under it, because the clip never blends out and the body
    // stays wherever the last frame left it.
    private static readonly EmoteState[] Emotes = new EmoteState[EmoteCount];

    // play one for real, for /braridex fx test. no player is involved, so the
    // words stand where the player is pointing and take a second body for the emote.
    internal static string Test(string kind)
    {
        // The null test comes first because Dictionary.TryGetValue throws on a null key.
        if (kind == null || !Looks.TryGetValue(kind, out Look look))
        {
            return "no presence for '" + kind + "'";
        }

        PlayerControllerB local = Client.Local;
        if (local == null)
        {
            return "no player";
        }

        // an open floor in front of the player, not stood inside their own model.
        Transform gaze = local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform;
        // The view is flattened to the horizontal. Looking straight up or down leaves almost
        // nothing, so the body's forward is used instead.
        Vector3 facing = new(gaze.forward.x, 0f, gaze.forward.z);
        if (facing.sqrMagnitude < 0.01f)
        {
            facing = local.transform.forward;
        }
        Vector3 spot = gaze.position + facing.normalized * 4f;

        // down onto the ground there, or at the player's own height where there is none.
        StartOfRound round = StartOfRound.Instance;
        // The ray starts 1 m above the point and reaches 6 m down, so ground up to 5 m below the
        // point is found.
        if (round != null && Physics.Raycast(spot + Vector3.up, Vector3.down, out RaycastHit hit, 6f,
                round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            spot = hit.point;
        }
        else
        {
            spot.y = local.transform.position.y;
        }

        // Play returns null whenever nothing was heard, which is reported as "(none)".
        string played = look.Sound == null ? "none (the skill's own)"
                                           : Play(look.Sound, look.Volume, look.Range, look.Walkie, spot + Vector3.up * 1.5f) ?? look.Sound + " (none)";
        string more = "";
        if (look.Second != null)
        {
            Found found = Clip(look.Second);
            more = " + " + (found != null && found.Clip != null ? found.Clip.name : look.Second + " (none)")
                 + " after " + look.SecondAfter.ToString("0.00") + " s";
            // only the second barrage goes into the queue: the first has just played.
            Sounds(new Look { Second = look.Second, SecondVolume = look.SecondVolume, SecondAfter = look.SecondAfter,
                              Range = look.Range, Walkie = look.Walkie }, spot + Vector3.up * 1.5f, 1f);
        }
        // Without a follow body, the word stays on the spot for its whole life.
        Pop(look, spot, null);

        string danced = look.Emote == Dance ? "dance" : look.Emote == Point ? "point" : "none";
        if (look.Emote > 0)
        {
            // someone to stand in it, since the caller is the one thing that cannot be
            // looked at from its own body
            PlayerControllerB other = null;
            if (round != null)
            {
                // The first controlled, living crewmate within Far is used. Emote refuses the
                // local player, so the tester's own body cannot stand in.
                foreach (PlayerControllerB candidate in round.allPlayerScripts)
                {
                    if (candidate != null && candidate != local && candidate.isPlayerControlled
                        && !candidate.isPlayerDead && Vector3.Distance(candidate.transform.position,
                            local.transform.position) < Far)
                    {
                        other = candidate;
                        break;
                    }
                }
            }
            if (other != null)
            {
                Emote(other, look.Emote, look.EmoteSeconds);
                danced += " on " + other.playerUsername;
            }
            else
            {
                danced += " (no crewmate to stand in)";
            }
        }

        return kind + ": '" + look.Label + "', clip " + played + more + ", square " + look.Ring.ToString("0.0")
             + " m, emote " + danced + ", volume " + Volume.ToString("0.00");
    }

    /// <summary>
    /// Every entry must be a key of Looks, or Test answers that it has no presence.
    /// </summary>
    internal static readonly string[] TestMoments =
    {
        "taunt", "callout", "mayday", "pointman", "lure", "heave", "express", "overwatch", "insertion", "cover", "blind", "pry",
        "heal", "revive", "hackfeed", "reprogram", "fillin", "lifeline", "martyr", "stowed", "spot", "dud",
    };

    /// <summary>
    /// shows a skill being used here: the game's own sound and a floating announcement
    /// everyone can hear and see, and a gesture it plays on the crewmate who used it.
    /// a skill with no look returns silent.
    /// </summary>
    internal static void Show(Skill skill)
    {
        // IsNullOrEmpty also keeps a null key away from the dictionary.
        if (skill == null || string.IsNullOrEmpty(skill.Kind) || !Looks.TryGetValue(skill.Kind, out Look look))
        {
            return;
        }

        // a presentation that fails is logged, never passed on to the skill itself.
        try
        {
            Present(skill, look);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("SkillPresence: showing " + skill.Kind + " failed: " + e.Message);
        }
    }

    private static void Present(Skill skill, Look look)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
        {
            return;
        }

        // the caller is the player who did it.
        PlayerControllerB caller = skill.By >= 0 && skill.By < round.allPlayerScripts.Length
            ? round.allPlayerScripts[skill.By] : null;

        PlayerControllerB mine = Client.Local;
        Vector3 spot;
        if (look.AtSpot)
        {
            // a place in the level, found on the ground under the given point.
            spot = skill.A;
            // The ray starts 0.2 m above the point and reaches 3 m down. With no hit, the given
            // point is used as it is.
            if (Physics.Raycast(spot + Vector3.up * 0.2f, Vector3.down, out RaycastHit hit, 3f,
                round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                spot = hit.point;
            }
        }
        else
        {
            // the word follows the crewmate. if the body is not there to follow, the
            // effect says nothing.
            if (caller == null || !caller.isPlayerControlled || caller.isPlayerDead)
            {
                return;
            }

            spot = caller.transform.position;
        }

        // Only body-following looks count as the caller's own. An AtSpot look is heard at full
        // volume and shown to the caller like anyone else's.
        bool theirs = !look.AtSpot && caller == mine;

        // the caller's own client hears it quieter, and not at all where the game
        // already made its own sound for them.
        if (!theirs || look.SelfSound)
        {
            // The sound plays 1.5 m above the spot, about head height.
            Sounds(look, spot + Vector3.up * 1.5f, theirs ? SelfVolume : 1f);
        }

        // the caller gets no ring and no words floated at him, but his HUD lane still
        // answers, in the same colours everyone else's does.
        if (theirs)
        {
            // This runs before the Shown check, so the caller's lane still glows with fx off.
            HudLane.Glow(ColorOf(look), 0.06f, 0.4f);
            return;
        }

        // fx = 0 turns only the floating words, the ring and the emote off - not the
        // sounds.
        if (!Shown)
        {
            return;
        }

        // nothing to show where there is no camera to read it from.
        Camera camera = round.activeCamera;
        // This uses distance to the camera rather than to the local body, so a spectating camera
        // sees what is near it.
        if (camera == null || Vector3.Distance(camera.transform.position, spot) > Far)
        {
            return;
        }

        // AtSpot looks pass no body, so they never replace a word over a crewmate.
        Pop(look, spot, look.AtSpot ? null : caller);

        // the emote, for the crewmate who did it.
        if (look.Emote > 0 && !look.AtSpot)
        {
            Emote(caller, look.Emote, look.EmoteSeconds);
        }
    }

    private static Color ColorOf(Look look) => look.Warn ? Ui.Warn : Ui.Main;

    // everything a look asks for that is about sound: its own clip, and the second one
    // the taunt waits out.
    private static void Sounds(Look look, Vector3 spot, float scale)
    {
        if (look.Sound != null)
        {
            Play(look.Sound, look.Volume * scale, look.Range, look.Walkie, spot);
        }

        // the second barrage after a beat. one buffer shared by every caller, rather
        // than a coroutine a caller's disconnect could leave ticking forever.
        if (look.Second == null)
        {
            return;
        }

        for (int i = 0; i < Pending.Length; i++)
        {
            if (Pending[i].Live)
            {
                continue;
            }

            Pending[i] = new Later
            {
                Key = look.Second,
                Volume = look.SecondVolume * scale,
                Range = look.Range,
                Walkie = look.Walkie,
                Spot = spot,
                At = Time.unscaledTime + look.SecondAfter,
                Live = true,
            };
            // The search stops at the first free slot. With all eight slots busy, the delayed clip
            // is dropped.
            break; // a full buffer drops the second beat rather than the moment's own sound
        }
    }

    // plays one of the game's own clips where it is heard, on one of the mod's own
    // sources. returns the clip's name for the log.
    private static string Play(string key, float volume, float range, bool walkie, Vector3 spot)
    {
        // a volume of zero means nothing is played at all.
        if (Volume <= 0f || volume <= 0f)
        {
            return null;
        }

        Found found = Clip(key);
        // The clip is resolved before the voices are built, and Ready rebuilds them once a scene
        // change has destroyed the holder.
        if (found == null || found.Clip == null || !Ready())
        {
            return null;
        }

        AudioSource source = Voice();
        if (source == null)
        {
            return null;
        }

        // named for the game source it is drawn from, so the clip reads as the
        // game's own sound.
        if (source.gameObject.name != found.Source)
        {
            source.gameObject.name = found.Source;
        }
        // through the source's own mixer group. the mixer belongs to the game and the
        // asset, so it is only ever borrowed.
        source.outputAudioMixerGroup = found.Group;

        // range is how far the moment reaches, never less than five metres.
        source.transform.position = spot;
        // A range of 0 or anything under 5 still reaches 5 m.
        source.maxDistance = Mathf.Max(5f, range);
        if (found.Clip.loadState == AudioDataLoadState.Unloaded)
        {
            // The clip comes off a prefab and may not have its data in memory yet.
            found.Clip.LoadAudioData();
        }
        // A look volume of 0.9 with scale 1 and master 0.8 plays at 0.72.
        float played = Mathf.Clamp01(volume) * Volume;
        source.PlayOneShot(found.Clip, played);

        // on the walkie where the moment is a call.
        if (walkie)
        {
            // The walkie gets the same clip at the same level as the local playback.
            WalkieTalkie.TransmitOneShotAudio(source, found.Clip, played);
        }

        return found.Clip.name;
    }

    // the holder and its voices, made the first time anything is shown and again once
    // a scene change has taken them away.
    private static bool Ready()
    {
        // Unity's null check also reads true for a holder destroyed with its scene, which is what
        // triggers the rebuild.
        if (_holder != null)
        {
            return true;
        }

        GameObject holder = new("BrariDex Skill Presence");
        if (Runner.Root != null)
        {
            // Without Runner.Root, the holder sits at the scene root and goes with the scene.
            holder.transform.SetParent(Runner.Root, false);
        }
        _holder = holder.transform;

        for (int i = 0; i < Voices; i++)
        {
            GameObject voice = new("MovementAudio");
            voice.transform.SetParent(_holder, false);
            AudioSource source = voice.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Sources are fully 3D. Linear rolloff from 2 m falls to silence at maxDistance.
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 2f;
            // Doppler is off, so a moving listener hears the clip at its own pitch.
            source.dopplerLevel = 0f;
            Sources[i] = source;
        }

        // the old words went with the old holder.
        for (int i = 0; i < PopCount; i++)
        {
            // The pop canvases were children of the old holder, so the stale entries are dropped
            // and rebuilt on demand.
            Pops[i] = null;
        }

        return true;
    }

    // the next idle voice; failing that, the next one in turn is cut off.
    private static AudioSource Voice()
    {
        for (int i = 0; i < Voices; i++)
        {
            // The search starts at _nextVoice, so voices are handed out in turn rather than always
            // from the first.
            int index = (_nextVoice + i) % Voices;
            if (Sources[index] != null && !Sources[index].isPlaying)
            {
                _nextVoice = (index + 1) % Voices;
                return Sources[index];
            }
        }

        // Every voice is busy, so the one next in turn takes this clip on top of whatever it is
        // playing. Its position and maxDistance move to this moment.
        AudioSource next = Sources[_nextVoice];
        _nextVoice = (_nextVoice + 1) % Voices;
        return next;
    }

    // find each sound the game already has, from its own item prefab: the sounds a
    // player would expect this level to say.
    private static Found Clip(string key)
    {
        // a miss caches too, with a stamp, so a key this installation does not define
        // is not re-searched every time the moment fires.
        if (Clips.TryGetValue(key, out Found cached) && (cached.Clip != null || Time.unscaledTime - cached.Tried < 10f))
        {
            return cached;
        }

        // The cached entry is reused and refilled, so it keeps its place in Clips.
        Found found = cached ?? new Found();
        found.Tried = Time.unscaledTime;
        found.Clip = Find(key, out AudioSource from);

        // the mixer group comes from the game's own effect player where the item has
        // one, otherwise from the player's movement audio (the UI player is local).
        PlayerControllerB player = Client.Local;
        HUDManager hud = HUDManager.Instance;
        found.Source = from != null ? from.gameObject.name : "MovementAudio";
        // Scan and alert come off the HUD's UIAudio. That source is not used for the mixer group,
        // so those clips take movementAudio's group while keeping the UI source's name.
        AudioSource origin = from != null && (hud == null || from != hud.UIAudio) ? from
            : player != null ? player.movementAudio : null;
        found.Group = origin != null ? origin.outputAudioMixerGroup : null;

        Clips[key] = found;

        if (found.Clip == null)
        {
            Plugin.Log.LogInfo("SkillPresence: the game has no clip for '" + key + "' here");
        }

        return found;
    }

    private static AudioClip First(AudioClip[] clips)
        => clips == null || clips.Length == 0 ? null : clips[0];

    // resolves a name to one of the game's clips and reports the source it was played
    // from (the mixer group comes off that source). from is null if nothing was found.
    private static AudioClip Find(string key, out AudioSource from)
    {
        from = null;
        HUDManager hud = HUDManager.Instance;
        StartOfRound round = StartOfRound.Instance;

        switch (key)
        {
            case "airhorn":
            case "clownhorn": {
                // Item names are matched by case-insensitive substring, so "clown" picks the clown
                // horn's item.
                NoisemakerProp prop = Part<NoisemakerProp>(key == "airhorn" ? "airhorn" : "clown");
                from = prop != null ? prop.noiseAudio : null;
                return prop != null ? First(prop.noiseSFX) : null;
            }

            case "radarping":
            case "radarflash": {
                RadarBoosterItem booster = Part<RadarBoosterItem>();
                if (booster == null)
                {
                    return null;
                }

                from = key == "radarping" ? booster.pingAudio : booster.radarBoosterAudio;
                return key == "radarping" ? booster.pingSFX : booster.flashSFX;
            }

            case "flashclick": {
                FlashlightItem light = Part<FlashlightItem>();
                from = light != null ? light.flashlightAudio : null;
                return light != null ? First(light.flashlightClips) : null;
            }

            case "walkieon": {
                WalkieTalkie walkie = Part<WalkieTalkie>();
                from = walkie != null ? walkie.thisAudio : null;
                return walkie != null ? First(walkie.startTransmissionSFX) : null;
            }

            case "lockpick": {
                LockPicker tool = Part<LockPicker>();
                from = tool != null ? tool.GetComponent<AudioSource>() : null;
                return tool != null ? First(tool.placeLockPickerClips) : null;
            }

            case "shovelhit":
            case "shovelreel":
            case "shovelswing": {
                Shovel shovel = Part<Shovel>();
                if (shovel == null)
                {
                    return null;
                }

                from = shovel.shovelAudio;
                return key == "shovelswing" ? shovel.swing : key == "shovelreel" ? shovel.reelUp : First(shovel.hitSFX);
            }

            case "spray": {
                SprayPaintItem spray = Part<SprayPaintItem>();
                from = spray != null ? spray.sprayAudio : null;
                return spray != null ? spray.sprayStart : null;
            }

            case "shock":
            case "zap": {
                PatcherTool patcher = Part<PatcherTool>();
                if (patcher == null)
                {
                    return null;
                }

                from = patcher.mainAudio;

                // a revive wants the big zap; the rest want the tool named for the moment.
                return First(key == "shock" ? patcher.beginShockClips : patcher.activateClips)
                    ?? First(patcher.beginShockClips);
            }

            // the game's own scan beep and its alert, both off the HUD.
            case "scan":
                from = hud != null ? hud.UIAudio : null;
                return hud != null ? hud.scanSFX : null;

            case "alert":
                from = hud != null ? hud.UIAudio : null;
                return round != null ? round.HUDSystemAlertSFX : null;

            case "suit":
                from = Client.Local != null ? Client.Local.movementAudio : null;
                return round != null ? round.changeSuitSFX : null;

            case "broadcast":
            case "terminalenter": {
                // This scene search runs only when the clip is not cached or its miss has expired.
                Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (terminal == null)
                {
                    return null;
                }

                from = terminal.terminalAudio;
                return key == "broadcast" ? terminal.codeBroadcastSFX : terminal.enterTerminalSFX;
            }

            case "tpbutton":
            case "beam": {
                ShipTeleporter teleporter = Teleporter();
                if (teleporter == null)
                {
                    return null;
                }

                from = key == "tpbutton" ? teleporter.buttonAudio : teleporter.shipTeleporterAudio;
                return key == "tpbutton" ? teleporter.buttonPressSFX : teleporter.teleporterBeamUpSFX;
            }

            default:
                return null;
        }
    }

    // the first instance of an item carrying this component, from the game's own item
    // list - which is what the game spawns from - so the clip is one this level can play.
    private static T Part<T>(string named = null) where T : Component
    {
        List<Item> items = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
            ? StartOfRound.Instance.allItemsList.itemsList : null;
        if (items == null)
        {
            return null;
        }

        // prefer the named variant (the clown horn is an airhorn with clown clips).
        foreach (Item item in items)
        {
            if (item == null || item.spawnPrefab == null)
            {
                continue;
            }

            // A named search skips items whose name lacks the word, so it never falls back to
            // another variant.
            if (named != null && (item.itemName == null
                || item.itemName.IndexOf(named, StringComparison.OrdinalIgnoreCase) < 0))
            {
                continue;
            }

            // Only the prefab's root object is searched for the component.
            T part = item.spawnPrefab.GetComponent<T>();
            if (part != null)
            {
                return part;
            }
        }

        return null;
    }

    // the ship's own teleporter in the scene, not the inverse one; failing that, the
    // one in the unlockables' prefabs.
    private static ShipTeleporter Teleporter()
    {
        foreach (ShipTeleporter tp in UnityEngine.Object.FindObjectsOfType<ShipTeleporter>())
        {
            if (tp != null && !tp.isInverseTeleporter)
            {
                return tp;
            }
        }

        List<UnlockableItem> list = StartOfRound.Instance != null && StartOfRound.Instance.unlockablesList != null
            ? StartOfRound.Instance.unlockablesList.unlockables : null;
        if (list == null)
        {
            return null;
        }

        foreach (UnlockableItem unlock in list)
        {
            // Inactive children of the prefab are searched too.
            ShipTeleporter tp = unlock?.prefabObject != null ? unlock.prefabObject.GetComponentInChildren<ShipTeleporter>(true) : null;
            if (tp != null && !tp.isInverseTeleporter)
            {
                return tp;
            }
        }

        return null;
    }

    // a sound due later. one buffer shared by every caller, rather than a coroutine a
    // caller's death or a disconnect could leave ticking forever.
    private struct Later
    {
        internal string Key;
        internal float Volume;
        internal float Range;
        internal float At;
        internal Vector3 Spot;
        internal bool Walkie;
        /// <summary>
        /// A default struct has Live false, so every slot starts free.
        /// </summary>
        internal bool Live;
    }

    // ---------------------------------------------------------------------

    // the floating word and the ground ring.

    private sealed class PopView
    {
        internal Canvas LabelCanvas;
        internal Canvas RingCanvas;
        internal RectTransform LabelRoot;
        internal RectTransform Back;
        internal RectTransform Ring, Inner;
        internal CanvasGroup LabelGroup, RingGroup;
        internal TextMeshProUGUI Text;
        internal Image BackFill, Frame, RingFrame, InnerFill;
        internal PlayerControllerB Follow;
        internal Vector3 Spot;
        /// <summary>
        /// Start is in unscaledTime. Reach is the ring's full width in metres.
        /// </summary>
        internal float Start, Reach;
        internal bool Live;
    }

    private static void Pop(Look look, Vector3 spot, PlayerControllerB follow)
    {
        if (!Ready())
        {
            return;
        }

        // reuse an idle one; failing that, the oldest.
        PopView pop = null;
        for (int i = 0; i < PopCount; i++)
        {
            // Views are built lazily, and built again once their canvas was destroyed with the
            // holder.
            if (Pops[i] == null || Pops[i].LabelCanvas == null)
            {
                Pops[i] = Build(i);
            }

            if (!Pops[i].Live)
            {
                pop = Pops[i];
                break;
            }

            // When no view is idle, the one started earliest is taken over.
            if (pop == null || Pops[i].Start < pop.Start)
            {
                pop = Pops[i];
            }
        }

        if (pop == null)
        {
            return;
        }

        // one word at a time per body: a second skill over the same crewmate replaces the
        // one still above them, so a dance and a point do not read as two announcements.
        for (int i = 0; i < PopCount; i++)
        {
            // A null follow never matches, so words at a spot can stack.
            if (Pops[i] != null && Pops[i] != pop && Pops[i].Live && follow != null
                && Pops[i].Follow == follow)
            {
                Hide(Pops[i]);
            }
        }

        Color color = ColorOf(look);
        pop.Follow = follow;
        pop.Spot = spot; // overridden per frame while a body has a Follow
        pop.Start = Time.unscaledTime;
        pop.Reach = look.Ring;
        pop.Live = true;

        pop.Text.text = look.Label;
        pop.Text.color = color;
        pop.Frame.color = new Color(color.r, color.g, color.b, 0.8f);
        pop.RingFrame.color = color;
        pop.InnerFill.color = new Color(color.r, color.g, color.b, 0.25f);

        // sized to the label so "HEADLIGHTS" and "TAUNT!" do not share a width.
        float width = pop.Text.GetPreferredValues(look.Label).x + 18f;
        pop.Back.sizeDelta = new Vector2(width, 30f);

        pop.LabelCanvas.gameObject.SetActive(true);
        // A Ring of 0 keeps the ring canvas off, which Place reads as no ring.
        pop.RingCanvas.gameObject.SetActive(look.Ring > 0f);

        // The view is placed at once so its first visible frame is not at its last position.
        Place(pop, Time.unscaledTime);
    }

    // world canvases at a 0.01 scale, so a canvas pixel is a centimetre.
    private static PopView Build(int index)
    {
        Ui.Prepare();

        PopView pop = new()
        {
            LabelCanvas = WorldCanvas("Skill Label " + index, new Vector2(400, 40)),
            RingCanvas = WorldCanvas("Skill Pulse " + index, new Vector2(100, 100)),
        };

        pop.LabelRoot = (RectTransform)pop.LabelCanvas.transform;
        pop.LabelGroup = pop.LabelCanvas.gameObject.AddComponent<CanvasGroup>();
        pop.LabelGroup.interactable = pop.LabelGroup.blocksRaycasts = false;

        pop.Back = Ui.Empty(pop.LabelRoot, "Tag");
        pop.Back.anchorMin = pop.Back.anchorMax = pop.Back.pivot = new Vector2(0.5f, 0.5f);
        pop.BackFill = Ui.Panel(pop.Back, "Back", new Color(0f, 0f, 0f, 0.45f));
        Ui.Stretch(pop.BackFill.rectTransform);
        pop.Frame = Ui.Frame(pop.Back, Ui.Main, 2f);

        pop.Text = Hud.HudText(pop.Back, 22f, Ui.Main, TextAlignmentOptions.Center);
        pop.Text.characterSpacing = 3f;
        Ui.Stretch(pop.Text.rectTransform);

        pop.RingGroup = pop.RingCanvas.gameObject.AddComponent<CanvasGroup>();
        pop.RingGroup.interactable = pop.RingGroup.blocksRaycasts = false;

        pop.Ring = Ui.Empty(pop.RingCanvas.transform, "Square");
        pop.Ring.anchorMin = pop.Ring.anchorMax = pop.Ring.pivot = new Vector2(0.5f, 0.5f);
        pop.RingFrame = Ui.Frame(pop.Ring, Ui.Main, 4f);

        // a smaller square flashing at the point on landing, then fading to nothing.
        pop.Inner = Ui.Empty(pop.RingCanvas.transform, "Flash");
        pop.Inner.anchorMin = pop.Inner.anchorMax = pop.Inner.pivot = new Vector2(0.5f, 0.5f);
        // The flash is 0.8 m across before it shrinks.
        pop.Inner.sizeDelta = new Vector2(80f, 80f);
        pop.InnerFill = Ui.Panel(pop.Inner, "Fill", Ui.Main);
        Ui.Stretch(pop.InnerFill.rectTransform);

        pop.LabelCanvas.gameObject.SetActive(false);
        pop.RingCanvas.gameObject.SetActive(false);
        return pop;
    }

    // one world-space canvas at transform.localScale 0.01, so a canvas pixel is a
    // centimetre. it takes the crewmates' own nametag layer, sorting layer and order,
    // so nothing of the mod's draws in front of or behind theirs.
    internal static Canvas WorldCanvas(string name, Vector2 size, Transform parent = null)
    {
        GameObject gameObject = new(name, typeof(RectTransform));
        // The parent defaults to _holder, which Pop's call to Ready has already built.
        gameObject.transform.SetParent(parent != null ? parent : _holder, false);
        Canvas result = gameObject.AddComponent<Canvas>();
        result.renderMode = RenderMode.WorldSpace;

        StartOfRound round = StartOfRound.Instance;
        Canvas other = null;
        if (round != null)
        {
            foreach (PlayerControllerB item in round.allPlayerScripts)
            {
                // The first player with a nametag canvas is copied. With none, the Unity defaults
                // stay.
                if (item != null && item.usernameCanvas != null)
                {
                    other = item.usernameCanvas;
                    break;
                }
            }
        }

        if (other != null)
        {
            gameObject.layer = other.gameObject.layer;
            result.sortingLayerID = other.sortingLayerID;
            result.sortingOrder = other.sortingOrder;
        }

        RectTransform rect = (RectTransform)gameObject.transform;
        rect.sizeDelta = size;
        rect.localScale = Vector3.one * 0.01f;
        return result;
    }

    private static void Hide(PopView pop)
    {
        pop.Live = false;
        pop.Follow = null;
        if (pop.LabelCanvas != null)
        {
            pop.LabelCanvas.gameObject.SetActive(false);
        }
        if (pop.RingCanvas != null)
        {
            pop.RingCanvas.gameObject.SetActive(false);
        }
    }

    private static void Place(PopView pop, float now)
    {
        StartOfRound round = StartOfRound.Instance;
        Camera camera = round != null ? round.activeCamera : null;
        float age = now - pop.Start;
        // A missing camera also ends the word, since there is nothing to face or measure from.
        if (camera == null || age >= Life)
        {
            Hide(pop);
            return;
        }

        // a body that no longer answers keeps the spot it was last seen at.
        PlayerControllerB body = pop.Follow;
        if (body != null && (!body.isPlayerControlled || body.isPlayerDead))
        {
            // Dropping Follow here keeps the last Spot, and the word finishes in place.
            body = pop.Follow = null;
        }

        if (body != null)
        {
            pop.Spot = body.transform.position;
        }

        // with the effects' motion off, the word stands still at full strength.
        bool moving = DradeBex.Fx.Mode != FxMode.Off;
        float t = age / Life;
        // The alpha fades in over 0.12 s, holds, then fades out over the last 30% of Life. With
        // Life 1.6 s the fade-out starts at 1.12 s, so at age 1.36 s t is 0.85 and alpha is 0.5.
        float alpha = !moving ? 1f : age < 0.12f ? age / 0.12f
            : t > 0.7f ? 1f - (t - 0.7f) / 0.3f : 1f;

        // floats a little and settles, always above the head: 0.35 m over the
        // usernameBillboard, or 2.5 m over the spot.
        Vector3 head = body != null && body.usernameBillboard != null
            ? body.usernameBillboard.position + Vector3.up * 0.35f
            : pop.Spot + Vector3.up * 2.5f;
        // The word rises 0.2 m over its life, fast at first.
        head += Vector3.up * (moving ? 0.2f * DradeBex.Fx.OutCubic(Mathf.Clamp01(t)) : 0f);

        // it always faces the viewer, and grows with distance so it reads the same size.
        Vector3 viewer = camera.transform.position;
        float distance = Vector3.Distance(viewer, head);
        // The scale grows 0.0012 per metre of distance, clamped to 2 to 45 m. At 10 m it is 0.012,
        // so a canvas pixel is 1.2 cm. Under 2 m it stays at 0.0024, and past 45 m it stops
        // growing.
        float scale = 0.0012f * Mathf.Clamp(distance, 2f, 45f);
        if (DradeBex.Fx.Mode == FxMode.Full && age < 0.15f)
        {
            // In Full mode the word starts 25% larger and settles over 0.15 s.
            scale *= Mathf.Lerp(1.25f, 1f, DradeBex.Fx.OutCubic(age / 0.15f));
        }
        pop.LabelRoot.position = head;
        // The canvas's forward points away from the viewer, so its face is toward the camera.
        pop.LabelRoot.rotation = distance > 0.01f
            ? Quaternion.LookRotation(head - viewer, Vector3.up)
            : camera.transform.rotation;
        pop.LabelRoot.localScale = Vector3.one * scale;
        pop.LabelGroup.alpha = alpha;

        // the ring: out to its reach over its life, fading as it goes.
        if (pop.Reach <= 0f || !pop.RingCanvas.gameObject.activeSelf)
        {
            return;
        }

        float ringTime = Mathf.Clamp01(age / RingLife);
        if (ringTime >= 1f)
        {
            pop.RingCanvas.gameObject.SetActive(false);
            return;
        }

        RectTransform ringRoot = (RectTransform)pop.RingCanvas.transform;
        // The ring is lifted 6 cm off the floor so it draws above it.
        ringRoot.position = pop.Spot + Vector3.up * 0.06f;
        ringRoot.rotation = Quaternion.Euler(90f, 0f, 0f); // flat on the floor

        // The ring grows from 60 px to Reach × 100 px. A Reach of 2 goes from 0.6 m to 2 m across.
        float size = moving ? Mathf.Lerp(60f, pop.Reach * 100f, DradeBex.Fx.OutCubic(ringTime))
            : pop.Reach * 100f;
        pop.Ring.sizeDelta = new Vector2(size, size);

        // When moving, the ring's alpha falls from 0.9 to 0. Still, it holds 0.6.
        pop.RingGroup.alpha = moving ? 0.9f * (1f - ringTime) : 0.6f;

        // the flash at where it happened: gone by the time the ring is a third of the way.
        pop.InnerFill.enabled = moving && ringTime < 0.35f;
        if (pop.InnerFill.enabled)
        {
            // The flash shrinks from full to nothing over the first 35% of RingLife, about 0.31 s.
            pop.Inner.localScale = Vector3.one * (1f - ringTime / 0.35f);
        }
    }

    // ---------------------------------------------------------------------

    // the gesture.

    private sealed class EmoteState
    {
        internal PlayerControllerB Player;
        internal int Layer;
        /// <summary>
        /// A value of 0 means nothing was recorded, and Settle then puts nothing back.
        /// </summary>
        internal int State;   // the state that was playing before this one entered
        /// <summary>
        /// Until is in Time.time, which is scaled, while the pops and the delayed sounds run on
        /// unscaledTime.
        /// </summary>
        internal float Until;
        internal Vector3 From; // wherever they were standing when it began
        internal bool Live;
        internal bool Fading;
    }

    // a crewmate starting an emote of their own ends ours on them.
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.StartPerformingEmoteClientRpc))]
    private static void TheirEmote(PlayerControllerB __instance)
    {
        for (int i = 0; i < EmoteCount; i++)
        {
            // Live covers fading emotes too, so one still blending off is settled at once.
            if (Emotes[i] != null && Emotes[i].Live && Emotes[i].Player == __instance)
            {
                EndEmote(Emotes[i], true);
            }
        }
    }

    // ---------------------------------------------------------------------

    private static void Emote(PlayerControllerB player, int number, float seconds)
    {
        // performingEmote is also set by our own Emote, so a body already in one of ours, or in
        // the game's own emote, is skipped. The local player is never made to gesture.
        if (player == null || player == Client.Local || player.playerBodyAnimator == null || player.performingEmote)
        {
            return;
        }

        // never over something with its own animation already in it.
        if (player.inSpecialInteractAnimation || player.inVehicleAnimation || player.isClimbingLadder || player.isCrouching || player.inAnimationWithEnemy != null)
        {
            return;
        }

        // one slot per body, because two queued restores of the same body put down
        // the wrong pose: a body already in one of ours is left as it is.
        EmoteState slot = null;
        for (int i = 0; i < EmoteCount; i++)
        {
            if (Emotes[i] == null)
            {
                Emotes[i] = new EmoteState();
            }

            if (Emotes[i].Live && Emotes[i].Player == player)
            {
                return;
            }

            if (!Emotes[i].Live && slot == null)
            {
                slot = Emotes[i];
            }
        }

        if (slot == null)
        {
            return;
        }

        Animator animator = player.playerBodyAnimator;
        int layer = animator.GetLayerIndex(EmoteLayer);
        int state = number == Dance ? DanceState : PointState;
        if (layer < 0 || !animator.HasState(layer, state))
        {
            return; // a body model without the game's emote states reads nothing here
        }

        slot.Player = player;
        slot.Until = Time.time + seconds;
        slot.From = player.transform.position;
        slot.Layer = layer;
        // Mid-transition, the state the layer was heading into is what gets restored later, not
        // the one it was leaving.
        slot.State = animator.IsInTransition(layer) ? animator.GetNextAnimatorStateInfo(layer).fullPathHash
            : animator.GetCurrentAnimatorStateInfo(layer).fullPathHash;
        slot.Fading = false;
        slot.Live = true;

        // CrossFade blends from the body's current self, so a dance that is still
        // mid-blend when this lands is not snapped.
        animator.CrossFadeInFixedTime(state, 0.1f, layer);
        // This flag is what the performingEmote check at the top of Emote reads, and what EndEmote
        // clears when our gesture fades.
        player.performingEmote = true;
    }

    // ends one of our emotes: at once where the crewmate started their own, otherwise
    // by letting it blend off for up to a second.
    private static void EndEmote(EmoteState emote, bool theirs)
    {
        PlayerControllerB player = emote.Player;
        if (player == null || player.playerBodyAnimator == null)
        {
            emote.Live = emote.Fading = false;
            emote.Player = null;
            return;
        }

        if (theirs)
        {
            // they are performing one again, so what was under the dance is theirs:
            // put them down on it still rather than blending into it.
            Settle(emote);
        }
        else
        {
            // The flag is cleared now, but the slot stays Live until the fade settles, so the same
            // body cannot be taken again meanwhile.
            player.performingEmote = false;
            emote.Fading = true;
            emote.Until = Time.time + 1f;
        }
    }

    private static void Settle(EmoteState emote)
    {
        Animator animator = emote.Player != null ? emote.Player.playerBodyAnimator : null;
        emote.Live = emote.Fading = false;
        emote.Player = null;
        // A missing animator, an unknown layer or a state the body lacks leaves the pose as the
        // animator has it.
        if (animator == null || !animator.isActiveAndEnabled || emote.Layer < 0
            || emote.State == 0 || !animator.HasState(emote.Layer, emote.State))
        {
            return;
        }

        // Play is called only when the layer is not already in the recorded state, so a body that
        // blended back on its own is not restarted.
        if (animator.GetCurrentAnimatorStateInfo(emote.Layer).fullPathHash != emote.State)
        {
            animator.Play(emote.State, emote.Layer);
        }
    }

    internal static void Tick()
    {
        float now = Time.unscaledTime;

        // the second barrage (the taunt), once its beat is up.
        for (int i = 0; i < Delayed; i++)
        {
            if (!Pending[i].Live || now < Pending[i].At)
            {
                continue;
            }

            // The slot is freed before the clip plays, so a new taunt can take it in the same
            // frame.
            Pending[i].Live = false;
            Play(Pending[i].Key, Pending[i].Volume, Pending[i].Range, Pending[i].Walkie, Pending[i].Spot);
        }

        for (int i = 0; i < PopCount; i++)
        {
            PopView pop = Pops[i];
            if (pop == null || !pop.Live)
            {
                continue;
            }

            if (pop.LabelCanvas == null)
            {
                // The canvas went with the holder, so the view is simply freed.
                pop.Live = false;
                continue;
            }

            Place(pop, now);
        }

        for (int i = 0; i < EmoteCount; i++)
        {
            EmoteState emote = Emotes[i];
            if (emote == null || !emote.Live)
            {
                continue;
            }

            PlayerControllerB player = emote.Player;
            if (emote.Fading)
            {
                // restore once the body has blended off the dance, or the fade's own
                // deadline so a dance that never blends off cannot be held forever.
                bool blendedOff = player == null || player.playerBodyAnimator == null
                    || !player.playerBodyAnimator.isActiveAndEnabled || emote.Layer < 0
                    || Time.time >= emote.Until
                    || player.playerBodyAnimator.GetLayerWeight(emote.Layer) < 0.05f;
                if (blendedOff)
                {
                    Settle(emote);
                }

                continue;
            }

            // stand up when the time is up, or once the body dies, leaves, or moves away
            // from where it began.
            bool done = player == null || player.isPlayerDead || !player.isPlayerControlled || Time.time >= emote.Until
                || (player.transform.position - emote.From).sqrMagnitude > 0.36f;
            if (done)
            {
                EndEmote(emote, false);
            }
        }
    }
}
