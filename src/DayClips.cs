/*
 * Collects each player's best awarded clips of a day and builds a capped lineup on the host that
 * every screen then shows. Tick runs on every screen. On the moon it quietly pre-sends clips, and
 * back in orbit it shares the rest through PhotoShare. LocalByClipId and SentThisDay record what
 * was sent and under which index. On the host, HostAdd files each shared clip into Hosted, and
 * HostTick clears a stale day or reveals clips held from the moon. HostSend broadcasts the lineup
 * as one "dayclips" text, which OnList parses into Clips on each screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using GameNetcodeStuff;
using UnityEngine;

namespace BrariDex
{
    /// Today's clips: each crewmate's best awarded clips of the day are sent to the host, which keeps a
    /// capped lineup and tells every player's screen what that day's lineup is.
    internal static class DayClips
    {
        /// <summary>
        /// Routes every incoming "dayclips" skill, the kind HostSend broadcasts, to OnList.
        /// </summary>
        static void RegisterAbilities()
        {
            Abilities.OnSkill("dayclips", OnList);
        }

        /// <summary>
        /// Host-only lineup in the order clips were accepted, which is also the order broadcast.
        /// </summary>
        static readonly List<Kept> Hosted = new List<Kept>();
        /// <summary>
        /// Day the Hosted list belongs to; -1 means none yet.
        /// </summary>
        static int _hostDay = -1;

        /// Today's lineup as received from the host, in order.
        internal static readonly List<Entry> Clips = new List<Entry>();

        /// <summary>
        /// Maps the send index, which doubles as the clip id given to PhotoShare, to the local
        /// file, so OwnFile can find your file for a lineup entry.
        /// </summary>
        static readonly Dictionary<int, PhotoFile> LocalByClipId = new Dictionary<int, PhotoFile>();
        /// <summary>
        /// Clip file names already sent this day, compared case-insensitively, so PickNextUnsent
        /// never offers the same file twice.
        /// </summary>
        static readonly HashSet<string> SentThisDay = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Seconds after orbit begins during which sharing may still start, and the minimum gap
        /// between two orbit shares.
        /// </summary>
        const float ShareWait = 60f;
        const float ShareStagger = 0.5f;

        static float _orbitSince = -1f;
        static float _nextShareAt = -1f;
        static float _nextPreSendCheck = -1f;
        /// <summary>
        /// Clip files last written before this moment are ignored as belonging to an earlier day.
        /// </summary>
        static DateTime _dayStartUtc = DateTime.UtcNow;
        static StartOfRound _hostRound;
        static bool _hostPendingBroadcast;
        static StartOfRound _round;
        static int _sharedCount;
        static bool _shareDone;
        static bool _returnedFromMoon;
        static bool _onMoon;
        static bool _revealedOrbit;

        /// <summary>
        /// A setting of zero or less means no cap; otherwise it is clamped, so 250 becomes 100.
        /// </summary>
        static int MaxTotal =>
            Settings.ReelMaxTotal.Value > 0 ? Mathf.Clamp(Settings.ReelMaxTotal.Value, 1, 100) : int.MaxValue;

        /// The session's per-player cap if one was received; else the local setting.
        static int MaxPerPlayer
        {
            get
            {
                // A positive cap received from the session wins over the local setting.
                int syncedCap = Client.Latest != null && Client.Latest.ReelPerPlayer > 0
                    ? Client.Latest.ReelPerPlayer : Settings.DayClipsPerPlayer.Value;
                // Zero, negative or 999 and above mean unlimited; otherwise clamped, so 3 stays 3
                // and 80 becomes 50.
                return syncedCap > 0 && syncedCap < 999 ? Mathf.Clamp(syncedCap, 1, 50) : int.MaxValue;
            }
        }

        /// How many clip(s) the host accepted for the day's lineup.
        internal static int HostedCount => Hosted.Count;

        sealed class Kept
        {
            /// <summary>
            /// Slot is the sender's client id; ClipId is the sender's own send index.
            /// </summary>
            internal int Slot, ClipId;
            internal string Name, Why, Moon, Clock;
        }

        /// Host: add a crewmate's shared clip to the day's lineup (deduped per crewmate/clip, capped) and
        /// tell everyone, or hold it until orbit. A shared day > 0 wins; else the host's own day is used.
        internal static bool HostAdd(PlayerControllerB by, SharedPhoto shared)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || by == null)
            {
                return false;
            }

            int localDay = round.gameStats != null ? round.gameStats.daysSpent : 0;
            // On the moon a clip belongs to the next day. A clip pre-sent while daysSpent reads 2
            // is filed under day 3, the same day HostTick and the orbit path use once daysSpent
            // reads 3.
            int day = shared.Day > 0 ? shared.Day : round.inShipPhase ? localDay : localDay + 1;
            // Happens in orbit before any trip when the sender gave no day.
            if (day <= 0)
            {
                return false;
            }

            // Wipes the lineup only when the round or the day changed, so repeated adds on the
            // same day accumulate.
            HostFresh(round, day);
            PlayerRecord record = Host.Find(Host.IdOf(by));
            int slot = (int)by.playerClientId;
            // Rejected when the total cap is full, this player's cap is full, or this player
            // already sent the same clip id. A duplicate therefore returns false and changes
            // nothing.
            if (record == null || Hosted.Count >= MaxTotal ||
                Hosted.Count(kept => kept.Slot == slot) >= MaxPerPlayer ||
                Hosted.Exists(kept => kept.Slot == slot && kept.ClipId == shared.ClipId))
            {
                return false;
            }

            // Every text field goes through Clean so it cannot shift the fields when OnList splits
            // the broadcast.
            Hosted.Add(new Kept
            {
                Slot = slot,
                ClipId = shared.ClipId,
                Name = Clean(record.Name),
                Why = Clean(shared.Why),
                Moon = Clean(shared.Moon),
                Clock = Clean(shared.Clock)
            });
            Plugin.Log.LogInfo("DayClips: " + record.Name + "'s clip #" + shared.ClipId + " (" + shared.Why + ") " +
                               (round.inShipPhase ? "is in" : "pre-cached on moon") + ", " + Hosted.Count + " for Day " + day);
            // In orbit the lineup is broadcast at once; on the moon the clip is held and flagged
            // for HostTick to reveal later.
            if (round.inShipPhase)
            {
                // The broadcast below carries every held clip, so nothing remains pending.
                _hostPendingBroadcast = false;
                ClipReel.HostClipAdded();
                HostSend();
                return true;
            }

            _hostPendingBroadcast = true;
            return true;
        }

        /// Host: per-frame housekeeping. On the moon of a new day the old lineup is cleared; back in
        /// orbit, clips held while on the moon are revealed.
        internal static void HostTick(StartOfRound round)
        {
            int daysSpent = round.gameStats != null ? round.gameStats.daysSpent : 0;
            if (!round.inShipPhase)
            {
                // While on the moon, the day under way is daysSpent + 1; a lineup kept for any
                // other day is stale.
                int shippingDay = daysSpent + 1;
                if (Hosted.Count > 0 && _hostDay != shippingDay)
                {
                    // Clearing and broadcasting an empty list makes every screen drop the old
                    // lineup; clips pre-cached for the current moon day survive.
                    Hosted.Clear();
                    _hostPendingBroadcast = false;
                    HostSend();
                }
            }
            else if (_hostPendingBroadcast && Hosted.Count > 0 && _hostDay == daysSpent)
            {
                // Reveals held clips only once orbit's daysSpent has caught up with the day they
                // were filed under.
                _hostPendingBroadcast = false;
                ClipReel.HostClipAdded();
                HostSend();
                Plugin.Log.LogInfo("DayClips: revealed " + Hosted.Count + " pre-cached clip(s) for Day " + daysSpent);
            }

            // Runs every call, whatever the phase.
            ClipReel.HostTick(round);
        }

        /// <summary>
        /// Without a day it uses daysSpent, or -1 when there are no stats. Calling it again with
        /// the same round and day does nothing.
        /// </summary>
        static void HostFresh(StartOfRound round, int day = -1)
        {
            if (day < 0)
            {
                day = round.gameStats != null ? round.gameStats.daysSpent : -1;
            }

            if (round == _hostRound && day == _hostDay)
            {
                return;
            }

            _hostRound = round;
            _hostDay = day;
            _hostPendingBroadcast = false;
            Hosted.Clear();
            ClipReel.HostReset(round);
        }

        static void HostSend()
        {
            // Entries are joined by ';' and their six fields by ','; for example
            // "2,0,NAME,WHY,MOON,CLOCK". An empty lineup sends empty text, which clears every
            // screen.
            Net.SkillToAll(new Skill
            {
                Kind = "dayclips",
                Text = string.Join(";", Hosted.Select(kept => kept.Slot + "," + kept.ClipId + "," + kept.Name + "," + kept.Why + "," + kept.Moon + "," + kept.Clock))
            });
        }

        /// <summary>
        /// Null becomes empty. Commas and semicolons turn into spaces so fields stay aligned, and
        /// angle brackets are removed.
        /// </summary>
        static string Clean(string text) => (text ?? "").Replace(",", " ").Replace(";", " ").Replace("<", "").Replace(">", "");

        /// Every crewmate's screen: fresh state for the new session.
        internal static void ResetSession()
        {
            // The same per-day reset Tick does on a new round, plus the host's lineup state.
            _round = null;
            _hostRound = null;
            _hostDay = -1;
            _hostPendingBroadcast = false;
            _returnedFromMoon = false;
            _onMoon = false;
            _revealedOrbit = false;
            _dayStartUtc = DateTime.UtcNow;
            _sharedCount = 0;
            _shareDone = false;
            _orbitSince = -1f;
            _nextShareAt = -1f;
            _nextPreSendCheck = -1f;
            Hosted.Clear();
            LocalByClipId.Clear();
            SentThisDay.Clear();
            Clips.Clear();
        }

        internal static bool Showing => Clips.Count > 0;

        /// <summary>
        /// Rebuilds the whole lineup from the broadcast. Parts with fewer than four fields or a
        /// non-numeric slot or clip id are dropped. Missing moon and clock fields become empty.
        /// </summary>
        static void OnList(Skill skill)
        {
            PlayerControllerB local = Client.Local;
            // With no local player, me is -1 and no entry is marked Mine.
            int me = local != null ? (int)local.playerClientId : -1;
            Clips.Clear();
            foreach (string part in (skill.Text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = part.Split(',');
                if (fields.Length >= 4 && int.TryParse(fields[0], out int slot) && int.TryParse(fields[1], out int clipId))
                {
                    Clips.Add(new Entry
                    {
                        Slot = slot,
                        ClipId = clipId,
                        Name = fields[2],
                        Why = fields[3],
                        Moon = fields.Length > 4 ? fields[4] : "",
                        Clock = fields.Length > 5 ? fields[5] : "",
                        Mine = slot == me
                    });
                }
            }

            // Listeners run only after Clips is fully rebuilt.
            ClipReel.OnListUpdated();
            CareerScreen.Refresh();
        }

        internal sealed class Entry
        {
            internal int Slot, ClipId;
            internal string Name, Why, Moon, Clock;
            internal bool Mine;
        }

        // ---------- Runs on every screen, out and in ----------

        /// On the moon, once landed, every 1.5 seconds: quietly pre-send today's best unsent awarded clip,
        /// keeping one slot free unless dead. Back in orbit: share the rest, staggered, within the wait.
        internal static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB me = Client.Local;
            if (round == null || me == null)
            {
                return;
            }

            // A new round instance starts from scratch, the same as a session reset minus host
            // state.
            if (round != _round)
            {
                _round = round;
                _returnedFromMoon = false;
                _onMoon = false;
                _revealedOrbit = false;
                _dayStartUtc = DateTime.UtcNow;
                _sharedCount = 0;
                _shareDone = false;
                _orbitSince = -1f;
                _nextShareAt = -1f;
                _nextPreSendCheck = -1f;
                LocalByClipId.Clear();
                SentThisDay.Clear();
                Clips.Clear();
            }

            if (Host.IsHost) HostTick(round);
            // Unscaled time, so the waits below are unaffected by Time.timeScale.
            float now = Time.unscaledTime;
            if (!round.inShipPhase)
            {
                if (!_onMoon)
                {
                    // Heading down to a moon: a fresh day window.
                    _onMoon = true;
                    _revealedOrbit = false;
                    // Set two seconds back, so clip files written just before descent still pass
                    // the start-of-day check.
                    _dayStartUtc = DateTime.UtcNow.AddSeconds(-2);
                    _sharedCount = 0;
                    _shareDone = false;
                    _orbitSince = -1f;
                    _nextShareAt = -1f;
                    // The first pre-send check comes three seconds after leaving orbit.
                    _nextPreSendCheck = now + 3f;
                    LocalByClipId.Clear();
                    SentThisDay.Clear();
                    Clips.Clear();
                }

                if (round.shipHasLanded)
                {
                    // Stays true back in orbit; both the orbit sharing path and TodayAll require
                    // it.
                    _returnedFromMoon = true;
                }

                // Pre-sends only when both settings are on, the check timer has elapsed, and no
                // chunks, packing or pending clips are in flight.
                if (_returnedFromMoon && Settings.ShareDayClip.Value && Settings.LastPhotos.Value &&
                    now >= _nextPreSendCheck && !Net.HasOutgoingChunks && !PhotoShare.PackingAsync && !BrariDex.Clips.HasPending)
                {
                    _nextPreSendCheck = now + 1.5f;
                    // An unlimited cap stays unlimited. A dead player may use the full cap, while
                    // a living one leaves one slot for orbit. With a cap of 3, a living player
                    // gets 2 and a dead one 3; a cap of 1 stays 1.
                    int preSendCap = MaxPerPlayer == int.MaxValue
                        ? int.MaxValue
                        : me.isPlayerDead ? MaxPerPlayer : MaxPerPlayer >= 2 ? MaxPerPlayer - 1 : 1;
                    // Targets the day the moon counts toward and skips files written in the last
                    // two seconds.
                    if (_sharedCount < preSendCap && PickNextUnsent(round.gameStats != null ? round.gameStats.daysSpent + 1 : 0, 2.0) is PhotoFile preFile)
                    {
                        // Post-increment, so the first send gets index 0.
                        int sendIndex = _sharedCount++;
                        LocalByClipId[sendIndex] = preFile;
                        SentThisDay.Add(preFile.Clip);
                        // A null result means the share started; otherwise it is the reason it
                        // didn't. The index and SentThisDay were recorded beforehand, so a skipped
                        // clip is not retried.
                        string preNote = PhotoShare.ShareDailyAsync(preFile, sendIndex);
                        Plugin.Log.LogInfo(preNote == null
                            ? "DayClips: pre-sending clip #" + sendIndex + " (" + preFile.Why + ") quietly on moon"
                            : "DayClips: pre-send #" + sendIndex + " skipped: " + preNote);
                    }
                }

                return;
            }

            _onMoon = false;
            if (!_revealedOrbit)
            {
                // Reveals orbit clips once per orbit stay; the flag is cleared again on the next
                // descent.
                _revealedOrbit = true;
                PhotoShare.RevealOrbitClips();
            }

            int day = round.gameStats != null ? round.gameStats.daysSpent : 0;
            // No sharing on day 0, or if the ship never landed this round.
            if (day <= 0 || !_returnedFromMoon)
            {
                return;
            }

            if (_orbitSince < 0f)
            {
                // Marks the first orbit frame that may share; ShareWait and the 3.5-second check
                // count from here.
                _orbitSince = now;
            }

            if (_shareDone || !Settings.ShareDayClip.Value || !Settings.LastPhotos.Value)
            {
                return;
            }

            if (now - _orbitSince > ShareWait)
            {
                // The sixty-second window has passed, so sharing stops for this day.
                _shareDone = true; // Late return: too stale to reveal.
                return;
            }

            if (BrariDex.Clips.HasPending || PhotoShare.PackingAsync || now < _nextShareAt)
            {
                return;
            }

            // Counts moon pre-sends too, so orbit shares only fill the slots they left.
            if (_sharedCount >= MaxPerPlayer)
            {
                _shareDone = true;
                return;
            }

            // No minimum age here, unlike the moon path.
            PhotoFile file = PickNextUnsent(day);
            if (file == null)
            {
                // Gives up only once something was shared and 3.5 seconds have passed. With
                // nothing shared it keeps polling until ShareWait ends.
                if (_sharedCount > 0 && now - _orbitSince >= 3.5f)
                {
                    _shareDone = true; // Nothing new to share.
                }

                return;
            }

            int index = _sharedCount++;
            LocalByClipId[index] = file;
            SentThisDay.Add(file.Clip);
            // The next share waits at least ShareStagger seconds.
            _nextShareAt = now + ShareStagger;
            if (_sharedCount >= MaxPerPlayer)
            {
                _shareDone = true;
            }

            string note = PhotoShare.ShareDailyAsync(file, index);
            Plugin.Log.LogInfo(note == null
                ? "DayClips: shared clip #" + index + " (" + file.Why + ")"
                : "DayClips: clip #" + index + " wasn't shared: " + note);
        }

        /// The best unsent awarded clip of this run's given day, written since the day began.
        static PhotoFile PickNextUnsent(int targetDay, double minAgeSeconds = 0)
        {
            // Scans newest first and keeps the highest priority. The strict comparison means ties
            // keep the newer file, and a file whose priority is below zero is never picked.
            if (targetDay <= 0)
            {
                return null;
            }

            DateTime utcNow = DateTime.UtcNow;
            PhotoFile best = null;
            int bestPriority = -1;
            List<PhotoFile> photos = Career.Data.Photos;
            for (int i = photos.Count - 1; i >= 0; i--)
            {
                PhotoFile file = photos[i];
                // Only files from the current run and the target day, accepted by Clips.Has and
                // not yet sent, are considered.
                if (file.Run != Career.Data.RunsPlayed || file.Day != targetDay ||
                    !BrariDex.Clips.Has(file) || SentThisDay.Contains(file.Clip))
                {
                    continue;
                }

                string path = Path.Combine(BrariDex.Clips.Folder, file.Clip);
                if (!File.Exists(path))
                {
                    continue;
                }

                DateTime clipTime = File.GetLastWriteTimeUtc(path);
                // Skips files written before the day window opened, and files younger than
                // minAgeSeconds when that is positive.
                if (clipTime < _dayStartUtc || (minAgeSeconds > 0 && (utcNow - clipTime).TotalSeconds < minAgeSeconds))
                {
                    continue;
                }

                int priority = ClipMoments.Priority(file.Why);
                if (priority > bestPriority)
                {
                    bestPriority = priority;
                    best = file;
                }
            }

            return best;
        }

        internal static bool HasLocalToday(StartOfRound round) => TodayAll(round).Count > 0;

        /// Your awarded clips from today, best first, up to the per-player cap.
        internal static List<PhotoFile> TodayAll(StartOfRound round)
        {
            List<PhotoFile> found = new List<PhotoFile>();
            // Empty until the ship has landed this round, and on day 0.
            if (round == null || round.gameStats == null || !_returnedFromMoon)
            {
                return found;
            }

            // Uses daysSpent as it reads in orbit, the day the orbit path shares under.
            int day = round.gameStats.daysSpent;
            if (day <= 0)
            {
                return found;
            }

            List<PhotoFile> photos = Career.Data.Photos;
            for (int i = photos.Count - 1; i >= 0; i--)
            {
                PhotoFile file = photos[i];
                if (file.Run != Career.Data.RunsPlayed || file.Day != day || !BrariDex.Clips.Has(file))
                {
                    continue;
                }

                string path = Path.Combine(BrariDex.Clips.Folder, file.Clip);
                if (File.Exists(path) && File.GetLastWriteTimeUtc(path) >= _dayStartUtc)
                {
                    found.Add(file);
                }
            }

            // The list was built newest first and the sort is stable, so equal priorities keep
            // newest first. Then it is cut to the per-player cap.
            return found.OrderByDescending(p => ClipMoments.Priority(p.Why)).Take(MaxPerPlayer).ToList();
        }

        internal static PhotoFile Today(StartOfRound round) => TodayAll(round).FirstOrDefault();

        /// Your own file for one of your lineup entries, by its clip id.
        internal static PhotoFile OwnFile(Entry entry)
        {
            // Only your own entries map to a local file.
            if (entry == null || !entry.Mine)
            {
                return null;
            }

            if (LocalByClipId.TryGetValue(entry.ClipId, out PhotoFile mapped) && mapped != null)
            {
                return mapped;
            }

            List<PhotoFile> ordered = TodayAll(StartOfRound.Instance);
            // Without a mapped file, as after a reset, it takes the file at that rank in TodayAll.
            // When that rank is out of range it takes the first file, or null if there is none.
            return entry.ClipId >= 0 && entry.ClipId < ordered.Count ? ordered[entry.ClipId] : ordered.FirstOrDefault();
        }

        /// The shared clip of this entry's crewmate that has come in over the wire, if it has.
        internal static CrewPhoto Crew(Entry entry)
        {
            // Only other crewmates' entries are looked up among received photos.
            if (entry == null || entry.Mine)
            {
                return null;
            }

            int day = StartOfRound.Instance?.gameStats?.daysSpent ?? 0;
            // A match must share slot and clip id. One with a sheet is preferred over one with
            // only a picture. The day filter is skipped while the day is unknown.
            return PhotoShare.Crew.FirstOrDefault(photo => photo.Daily && photo.Slot == entry.Slot && photo.ClipId == entry.ClipId &&
                photo.HasSheet && (day <= 0 || photo.Day == day))
                ?? PhotoShare.Crew.FirstOrDefault(photo => photo.Daily && photo.Slot == entry.Slot && photo.ClipId == entry.ClipId &&
                photo.HasPicture && (day <= 0 || photo.Day == day));
        }

        internal static string TestState()
        {
            // Lists the host lineup, this screen's lineup with Mine and received-clip marks, and
            // whether the lineup is showing.
            return "host [" + string.Join("; ", Hosted.Select(kept => kept.Slot + "#" + kept.ClipId + "," + kept.Name + "," + kept.Why)) +
                "], here [" + string.Join("; ", Clips.Select(entry => entry.Slot + "#" + entry.ClipId + "," + entry.Name + "," + entry.Why + (entry.Mine ? " (mine)" : "") +
                    (Crew(entry) != null ? " with its clip" : ""))) + "], on the report " + Showing;
        }

        /// Test: pretend today's lineup (a fake crewmate and your latest clip) without restarting.
        internal static string TestList()
        {
            // Uses your latest clip; it must still pass Clips.Has.
            PhotoFile file = Career.Data.Photos.LastOrDefault();
            if (file == null || !BrariDex.Clips.Has(file))
            {
                return "no clip to test with";
            }

            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return "no game";
            }

            // Uses daysSpent as the day, so the lineup is cleared unless it already belongs to
            // this round and day.
            HostFresh(round);
            PlayerControllerB local = Client.Local;
            // Shares your clip as index 0 at once, unless your slot is already in the lineup. A
            // failure note is returned as the result.
            if (local != null && !Hosted.Exists(kept => kept.Slot == (int)local.playerClientId))
            {
                LocalByClipId[0] = file;
                string failure = PhotoShare.ShareDaily(file, 0);
                if (failure != null)
                {
                    return failure;
                }
            }

            // Adds the fake slot 1 entry only once, however often this runs.
            if (!Hosted.Exists(kept => kept.Slot == 1))
            {
                Hosted.Add(new Kept
                {
                    Slot = 1,
                    ClipId = 0,
                    Name = "TEST CREWMATE",
                    Why = "SAW BACON DIE",
                    Moon = "EXPERIMENTATION",
                    Clock = "2:15 PM"
                });
            }

            // Broadcasts like a real lineup, so every screen's OnList runs.
            HostSend();
            return Hosted.Count + " clips today: " + string.Join(", ", Hosted.Select(kept => kept.Name + " (" + kept.Why + ")"));
        }
    }
}
