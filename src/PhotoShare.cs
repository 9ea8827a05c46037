/*
 * Lets a player send a saved photo, with its optional clip sheet and clip audio, to the rest of
 * the session, and turns incoming shares into bridge rows. Outbound shares go through Share or
 * ShareDaily, which pack on the calling thread, or through ShareDailyAsync, which packs on a
 * worker and queues the packet for PumpAsyncSends to send from the main thread. The host receives
 * every share in OnHostBin or OnHost. It rate-limits plain shares or hands dailies to DayClips,
 * overwrites the sender's name and slot, and relays a re-serialized packet. Receivers parse it in
 * ReceiveBin or Receive, and ReceiveParsed writes the files on a worker and inserts a CrewPhoto at
 * the front of Crew, whose decoded sheets are bounded by the SheetLru list. Clear resets all of
 * this shared state at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BrariDex
{
    // Sharing photos and clips with the crew. The host is the relay. A daily clip that arrives mid-mission
    // lands on the bridge hidden until the return to orbit, so it never spoils the mission.
    internal static class PhotoShare
    {
        // Don't flood the network - this much time between shares from one person.
        internal const float Gap = 30f;
        // Hard caps.
        private const int MaxBytes = 64 * 1024;
        /// <summary>
        /// 2 MiB cap on the clip sheet; an oversized clip is dropped and the picture is still sent,
        /// whereas a picture over MaxBytes fails the whole share.
        /// </summary>
        private const int MaxClipBytes = 2 * 1024 * 1024;
        // Clip audio (.bca) cap.
        private const int MaxAudioBytes = 192 * 1024;
        /// <summary>
        /// Most rows held in Crew; ReceiveParsed trims from the oldest end past this and deletes
        /// each trimmed row's cached files.
        /// </summary>
        private const int Keep = 120;
        // Decoded clips we keep in RAM at once - each holds only its first frame until played.
        private const int MaxDecodedSheets = 8;
        // JSON share packets carry the base64 image (and maybe a clip) - anything longer than this is refused.
        internal const int MaxPacked = 4718592;
        // A cached clip counts as "fresh" for this long after it arrives.
        private const float FreshFor = 20f;
        // Keep the EXACT wire format - version, magic, field order - so a mixed party still decodes.
        private const byte BinVersion = 1;
        // Background packs still running.
        private static int _packingCount;
        // Session-folder file stem counter. Not a secret.
        private static int _sessionSeq;
        // The outbound gate: no second share until this time. Host-side caps are the authority.
        private static float _readyAt;
        // Where received crew shares are cached for this session.
        internal static string SessionFolder
        {
            get
            {
                // The cache is a subfolder of the clip folder, so CleanSessionTemp removes it
                // recursively without touching the files beside it.
                return Path.Combine(Clips.Folder, "_session");
            }
        }

        // True while a daily share is still being packed in the background.
        internal static bool
        PackingAsync
        {
            get
            {
                // Read with Volatile because pack workers change the counter through Interlocked
                // on pool threads; any count above zero means at least one pack has not yet
                // reached its finally block.
                return Volatile.Read(ref _packingCount) > 0;
            }
        }

        // The crew rows that are not held back until orbit.
        internal static List<CrewPhoto>
        VisibleCrew()
        {
            // Builds a new list on each call, in Crew order (newest first), so callers may keep it
            // while Crew changes.
            return Crew.Where((CrewPhoto p) => { return !p.HiddenUntilOrbit; }).ToList();
        }

        // Drop the session cache folder.
        internal static void CleanSessionTemp()
        {
            // Any IO error is swallowed, leaving in place whatever could not be deleted.
            try
            { if (Directory.Exists(SessionFolder))
                { Directory.Delete(SessionFolder, true); } }
            catch (Exception)
            {
            }
        }

        // The 8-entry decoded-sheet cap - touch the clip that is being played.
        internal static void TouchSheetLru(CrewPhoto item)
        {
            // Null is ignored so callers need not check.
            if (item == null)
            { return; }
            // Removing first keeps each clip in the list once, and adding puts it at the
            // most-recent end. Example: with eight sheets loaded, playing a ninth gives nine
            // entries, so the one at index 0, the longest unplayed, is unloaded.
            SheetLru.Remove(item);
            SheetLru.Add(item);
            while (SheetLru.Count > MaxDecodedSheets)
            {
                CrewPhoto lru = SheetLru[0];
                SheetLru.RemoveAt(0);
                if (!ReferenceEquals(lru, item))
                { lru.UnloadSheet(); }
            }
        }

        // Back in orbit - reveal the pre-loaded clips.
        internal static void RevealOrbitClips()
        {
            int shown = 0;
            for (int i = 0; i < Crew.Count; i++)
            {
                // Each revealed row gets a fresh At, so Fresh can report it as newly arrived for
                // FreshFor seconds; its place in Crew does not change.
                if (Crew[i].HiddenUntilOrbit)
                {
                    Crew[i].HiddenUntilOrbit = false;
                    Crew[i].At = Time.unscaledTime;
                    shown++;
                }
            }
            // The log line and refreshes run only when at least one row was actually revealed.
            if (shown > 0)
            {
                Plugin.Log.LogInfo(string.Format("PhotoShare: revealed {0} pre-loaded crew clip(s) on return to orbit", shown));
                ClipReel.OnClipReceived();
                CareerScreen.Refresh();
            }
        }

        // Sends every finished background pack, on the main thread only.
        internal static void
        PumpAsyncSends()
        {
            // Drains the whole queue in one call. The lock is held only for the dequeue, so a
            // worker enqueueing a packet never waits on a network send.
            while (true)
            {
                byte[] packet = null;
                lock (AsyncGate)
                {
                    if (ReadyDaily.Count > 0)
                    { packet = ReadyDaily.Dequeue(); }
                }
                if (packet == null)
                { break; }
                Net.SharePhotoBin(packet);
            }
        }

        /// <summary>
        /// Seconds left on the outbound gate, never negative. Example: _readyAt 100 and now 88.5
        /// give 11.5, which Share shows as WAIT 12 s through CeilToInt.
        /// </summary>
        internal static float WaitLeft
        { get { return Mathf.Max(0f, _readyAt - Time.unscaledTime); } }

        internal static bool
        WasShared(PhotoFile photo)
        {
            // Matches on the photo's file name against this client's own Sent set.
            return photo != null && Sent.Contains(photo.File);
        }

        // Someone else is connected to share with.
        internal static bool
        CrewHere
        {
            get
            {
                NetworkManager net = NetworkManager.Singleton;
                // True only on a listening manager with more than one connected client id; a null
                // manager reads as no crew.
                return net != null && net.IsListening && net.ConnectedClientsIds.Count > 1;
            }
        }

        // Share a photo (with its clip, if any) with the crew; null on success, else the reason.
        internal static string
        Share(PhotoFile photo)
        {
            // The checks run cheapest first: null, already shared, then the cooldown, all before
            // any file is read.
            if (photo == null)
            { return "NO PHOTO"; }
            if (WasShared(photo))
            { return "ALREADY SHARED"; }
            if (WaitLeft > 0f)
            { return string.Format("WAIT {0} s", Mathf.CeilToInt(WaitLeft)); }
            string why = null;
            byte[] packet = PackBin(photo, false, 0, out why);
            if (packet == null)
            { return why; }
            // The cooldown and the Sent mark are set only after packing succeeds, so a failed
            // share can be retried at once.
            _readyAt = Time.unscaledTime + Gap;
            Sent.Add(photo.File);
            Net.SharePhotoBin(packet);
            return null;
        }
        // Daily share packed off the main thread; PumpAsyncSends sends it.
        internal static string
        ShareDailyAsync(PhotoFile photo, int clipId = 0)
        {
            // NetworkManager and the path checks run here on the calling thread; the worker below
            // only reads files and calls SerializeBin.
            NetworkManager net = NetworkManager.Singleton;
            if (photo == null)
            { return "NO PHOTO"; }
            if (net == null || !net.IsListening)
            { return "NOT IN A GAME"; }
            // The paths are built now so the worker captures plain strings; the audio file sits
            // beside the clip with a .bca extension.
            string thumbPath = !string.IsNullOrEmpty(photo.File) ? Path.Combine(Photo.Folder, photo.File) : null;
            string clipPath = !string.IsNullOrEmpty(photo.Clip) ? Path.Combine(Clips.Folder, photo.Clip) : null;
            string audioPath = !string.IsNullOrEmpty(photo.Clip) ? Path.Combine(Clips.Folder, Path.ChangeExtension(photo.Clip, ".bca")) : null;
            if (string.IsNullOrEmpty(thumbPath) || !File.Exists(thumbPath))
            { return "PHOTO IS GONE"; }
            // Mark shared NOW (client-side only): a rapid double-click in the same second
            // must see ALREADY SHARED, not queue the day twice before the worker finishes.
            Sent.Add(photo.File);
            // Name stays empty and Slot stays -1 because the host stamps both before relaying.
            SharedPhoto meta = new SharedPhoto() { Moon = photo.Moon ?? "", Clock = photo.Clock ?? "", Why = photo.Why ?? "", Name = "", Day = photo.Day, Daily = true, ClipId = clipId, Slot = -1, Frames = photo.Frames, Columns = photo.Columns, Fps = photo.Fps };
            // Incremented before the task starts, so PackingAsync is already true when this
            // returns; the finally block pairs it with exactly one decrement.
            Interlocked.Increment(ref _packingCount);
            Task.Run(() =>
            {
                try
                {
                    // The file is checked again because it may be gone by the time the worker
                    // runs. A picture under 4 bytes or over MaxBytes ends the job silently: no
                    // packet is queued, and the photo stays in Sent.
                    byte[] jpg = File.Exists(thumbPath) ? File.ReadAllBytes(thumbPath) : null;
                    if (jpg == null || jpg.Length < 4 || jpg.Length > MaxBytes)
                    { return; }
                    byte[] clip = !string.IsNullOrEmpty(clipPath) && File.Exists(clipPath) ? File.ReadAllBytes(clipPath) : null;
                    if (clip != null && clip.Length > MaxClipBytes)
                    { clip = null; }
                    // Without a clip, the geometry is zeroed so receivers do not expect a sheet.
                    if (clip == null)
                    { meta.Frames = meta.Columns = meta.Fps = 0; }
                    byte[] audio = !string.IsNullOrEmpty(audioPath) && File.Exists(audioPath) ? File.ReadAllBytes(audioPath) : null;
                    if (audio != null && audio.Length > MaxAudioBytes)
                    { audio = null; }
                    // SerializeBin only reads - safe off the main thread (no Unity API inside).
                    byte[] packedDaily = SerializeBin(meta, jpg, clip, audio);
                    // Only a non-empty packet is queued; PumpAsyncSends picks it up on its next
                    // call.
                    if (packedDaily != null && packedDaily.Length > 0)
                    {
                        lock (AsyncGate)
                        { ReadyDaily.Enqueue(packedDaily); }
                    }
                    return;
                }
                catch (Exception bad)
                {
                    Plugin.Log.LogInfo("PhotoShare: async pack failed: " + bad.Message);
                    return;
                }
                finally
                {
                    Interlocked.Decrement(ref _packingCount);
                }
            });
            // Null here only means the job was started; a later pack failure is logged and not
            // reported back.
            return null;
        }
        /// <summary>
        /// Packs on the calling thread with the daily flag and the clip id, then sends at once;
        /// unlike Share, it neither consults WasShared nor moves _readyAt.
        /// </summary>
        internal static string
        ShareDaily(PhotoFile photo, int clipId = 0)
        {
            string why = null;
            // For a null photo, PackBin returns NO PHOTO here, before photo.File is read.
            byte[] packet = PackBin(photo, true, clipId, out why);
            if (packet == null)
            { return why; }
            // No gate, no crew check.
            Sent.Add(photo.File);
            Net.SharePhotoBin(packet);
            return null;
        }

        // Pack a saved photo (with its clip and audio) into the compact binary packet; why says what is missing.
        private static byte[] PackBin(PhotoFile photo, bool daily, int clipId, out string why)
        {
            // Each check runs only while why is still null, so the first failure is the reason
            // reported, and Photo.Bytes is never called for a null photo or outside a session.
            why = null;
            NetworkManager net = NetworkManager.Singleton;
            if (photo == null)
            { why = "NO PHOTO"; }
            else if (net == null || !net.IsListening)
            { why = "NOT IN A GAME"; }
            byte[] jpg = why == null ? Photo.Bytes(photo) : null;
            if (why == null && jpg == null)
            { why = "PHOTO IS GONE"; }
            else if (why == null && jpg.Length > MaxBytes)
            { why = "TOO BIG"; }
            if (why != null)
            { return null; }
            // Clip and audio are optional: an oversized one is dropped and the share goes ahead
            // with the picture alone.
            byte[] clip = Clips.Bytes(photo);
            if (clip != null && clip.Length > MaxClipBytes)
            { clip = null; }
            byte[] audio = ClipAudio.ReadFileBytes(photo);
            if (audio != null && audio.Length > MaxAudioBytes)
            { audio = null; }
            // Clip geometry is zeroed whenever no clip bytes go with it, matching the worker path
            // in ShareDailyAsync.
            return SerializeBin(new SharedPhoto() { Moon = photo.Moon ?? "", Clock = photo.Clock ?? "", Why = photo.Why ?? "", Name = "", Day = photo.Day, Daily = daily, ClipId = clipId, Slot = -1, Frames = clip != null ? photo.Frames : 0, Columns = clip != null ? photo.Columns : 0, Fps = clip != null ? photo.Fps : 0 }, jpg, clip, audio);
        }

        // Hand-rolled binary bundle: "BCB" v1, byte flags (b0 daily, b1 audio deflated),
        // six i32 fields, four short strings, then the picture, clip and audio blobs.
        private static byte[] SerializeBin(SharedPhoto m, byte[] jpg, byte[] clip, byte[] audio)
        {
            // a stays null when there is no audio or it is shorter than 17 bytes, so WriteBlob
            // writes a zero length for it.
            byte[] a = null;
            bool flate = false;
            // Only bother compressing real clips (a placeholder tone is 17 bytes).
            if (audio != null && audio.Length >= 17)
            {
                // The deflated copy is kept only if it is strictly smaller; otherwise the raw
                // bytes go out with flag b1 clear, and DeserializeBin inflates only when that flag
                // is set.
                byte[] deflated = DeflateBytes(audio);
                if (deflated != null && deflated.Length < audio.Length)
                {
                    a = deflated;
                    flate = true;
                }
                else
                {
                    a = audio;
                }
            }
            // Capacity is the three blobs plus 64 bytes for the header and strings, so short
            // captions fit without the stream regrowing.
            using (MemoryStream ms = new MemoryStream(64 + (jpg != null ? jpg.Length : 0) + (clip != null ? clip.Length : 0) + (a != null ? a.Length : 0)))
            using (BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                // Ints are written little-endian by BinaryWriter, and strings use WriteStr's u16
                // prefix rather than BinaryWriter's own. The smallest packet, with empty strings
                // and blobs, is 4 + 1 + 24 + 8 + 12 = 49 bytes.
                bw.Write((byte)66); bw.Write((byte)67); bw.Write((byte)66); bw.Write(BinVersion);
                byte flags = (byte)((m.Daily ? 1 : 0) | (flate ? 2 : 0));
                bw.Write(flags);
                bw.Write(m.Day); bw.Write(m.Frames); bw.Write(m.Columns); bw.Write(m.Fps); bw.Write(m.Slot); bw.Write(m.ClipId);
                // This field order must match the read order in DeserializeBin exactly; there are
                // no field tags, so any reorder shifts every later read.
                WriteStr(bw, m.Name); WriteStr(bw, m.Moon); WriteStr(bw, m.Clock); WriteStr(bw, m.Why);
                WriteBlob(bw, jpg); WriteBlob(bw, clip); WriteBlob(bw, a);
                return ms.ToArray();
            }
        }

        // Reverses SerializeBin; null on any malformation (the wire is hostile - bounded at every read).
        private static SharedPhoto DeserializeBin(byte[] data, out byte[] jpg, out byte[] clip, out byte[] audio)
        {
            jpg = clip = audio = null;
            // Fewer than 32 bytes cannot hold a packet (the smallest is 49), so such data is
            // rejected before any stream is opened.
            if (data == null || data.Length < 32)
            { return null; }
            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8))
                {
                    // The header and version must match exactly; no other version is accepted.
                    if (br.ReadByte() != 66 || br.ReadByte() != 67 || br.ReadByte() != 66 || br.ReadByte() != BinVersion)
                    { return null; }
                    byte flags = br.ReadByte();
                    // The initializer evaluates left to right, which makes the reads happen in the
                    // written order. Each string is read under a byte cap, then Clip strips angle
                    // brackets and shortens it to caption length, e.g. Moon to 24 chars.
                    SharedPhoto shared = new SharedPhoto()
                    {
                        Daily = (flags & 1) != 0,
                        Day = br.ReadInt32(), Frames = br.ReadInt32(), Columns = br.ReadInt32(), Fps = br.ReadInt32(), Slot = br.ReadInt32(), ClipId = br.ReadInt32(),
                        Name = Clip(ReadStr(br, 48), 32), Moon = Clip(ReadStr(br, 48), 24), Clock = Clip(ReadStr(br, 24), 12), Why = Clip(ReadStr(br, 64), 32),
                    };
                    jpg = ReadBlob(br, MaxBytes);
                    // The picture is mandatory and its first two bytes must match a fixed header;
                    // anything else rejects the whole packet.
                    if (jpg == null || jpg.Length < 4 || jpg[0] != 255 || jpg[1] != 216)
                    { return null; }
                    clip = ReadBlob(br, MaxClipBytes);
                    if (clip != null)
                    {
                        // A clip is only a bonus. A bad header, or geometry outside 2-96 frames,
                        // 1-16 columns or 1-30 fps, drops the clip and zeroes the geometry but
                        // keeps the share.
                        if (clip.Length < 4 || clip[0] != 255 || clip[1] != 216 || shared.Frames < 2 || shared.Frames > 96 || shared.Columns < 1 || shared.Columns > 16 || shared.Fps < 1 || shared.Fps > 30)
                        { clip = null; shared.Frames = shared.Columns = shared.Fps = 0; }
                    }
                    byte[] rawAudio = ReadBlob(br, MaxAudioBytes);
                    if (rawAudio != null)
                    {
                        // Flag b1 marks a deflated blob, and inflation is capped at MaxAudioBytes.
                        // The result must still be at least 17 bytes and start with a fixed
                        // four-byte header, or the audio is dropped.
                        audio = (flags & 2) != 0 ? InflateBytes(rawAudio, MaxAudioBytes) : rawAudio;
                        if (audio == null || audio.Length < 17 || audio.Length > MaxAudioBytes || audio[0] != 66 || audio[1] != 67 || audio[2] != 65 || audio[3] != 68)
                        { audio = null; }
                    }
                    return shared;
                }
            }
            catch
            {
                // Truncated input makes BinaryReader throw on the next read; that and any other
                // exception become null.
                return null;
            }
        }

        // Short string ([u16] length + UTF-8 bytes, capped at 255 bytes on write / maxBytes on read).
        private static void WriteStr(BinaryWriter bw, string s)
        {
            // Null and empty both become a zero length, and longer text is cut at 255 bytes, so
            // the u16 prefix never exceeds 255.
            byte[] b = string.IsNullOrEmpty(s) ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(s);
            int len = Math.Min(b.Length, 255);
            bw.Write((ushort)len);
            if (len > 0)
            { bw.Write(b, 0, len); }
        }
        private static string ReadStr(BinaryReader br, int maxBytes)
        {
            // The u16 length is never negative; zero reads as an empty string with nothing more
            // consumed.
            int n = br.ReadUInt16();
            if (n == 0)
            { return ""; }
            // A length over maxBytes, or one running past the end of the data, gives an empty
            // string; over maxBytes, its bytes are skipped so later fields stay aligned.
            if (br.BaseStream.Position + (long)(ulong)n > br.BaseStream.Length)
            { return ""; }
            if (n > maxBytes)
            { br.BaseStream.Position += n; return ""; }
            return Encoding.UTF8.GetString(br.ReadBytes(n));
        }
        private static void WriteBlob(BinaryWriter bw, byte[] b)
        {
            // Null and empty blobs are both written as length 0, which ReadBlob returns as null,
            // so an empty blob reads back as absent.
            if (b == null || b.Length == 0)
            { bw.Write(0); return; }
            bw.Write(b.Length); bw.Write(b);
        }

        private static byte[] ReadBlob(BinaryReader br, int maxBytes)
        {
            // Negative lengths from the wire fall into n <= 0 and count as absent.
            int n = br.ReadInt32();
            if (n <= 0)
            { return null; }
            // The end check means ReadBytes is never asked for more than the data holds, so a
            // returned array always has n bytes.
            if (n > maxBytes || br.BaseStream.Position + (long)n > br.BaseStream.Length)
            { return null; }
            return br.ReadBytes(n);
        }

        // Deflate (RFC 1951) for the clip audio.
        private static byte[] DeflateBytes(byte[] src)
        {
            try
            {
                // leaveOpen is true so o survives the DeflateStream's disposal. The inner using
                // must close first, because disposing flushes the final deflate block, and only
                // then does ToArray hold the whole output.
                using (MemoryStream o = new MemoryStream(src.Length))
                {
                    using (DeflateStream ds = new DeflateStream(o, CompressionLevel.Fastest, true))
                    { ds.Write(src, 0, src.Length); }
                    return o.ToArray();
                }
            }
            catch
            { return null; }
        }
        private static byte[] InflateBytes(byte[] src, int maxLen)
        {
            try
            {
                // Output is read 4 KB at a time and the running total is checked after each read,
                // so inflation stops within one chunk of maxLen. Example: with a 196608-byte cap,
                // the read that takes the total past it returns null without writing that chunk.
                using (MemoryStream i = new MemoryStream(src))
                using (DeflateStream ds = new DeflateStream(i, CompressionMode.Decompress))
                using (MemoryStream o = new MemoryStream())
                {
                    byte[] buf = new byte[4096];
                    int got;
                    int total = 0;
                    while ((got = ds.Read(buf, 0, buf.Length)) > 0)
                    {
                        total += got;
                        // Bail out: likely a deflate bomb.
                        if (total > maxLen)
                        { return null; }
                        o.Write(buf, 0, got);
                    }
                    return o.ToArray();
                }
            }
            catch
            { return null; }
        }

        // Host: a binary share arrives - gate it, stamp the sender and relay it.
        internal static void OnHostBin(ulong sender, byte[] data)
        {
            // The packet is fully parsed and validated first, so a malformed one is dropped
            // without touching the rate gate.
            byte[] jpg, clip, audio;
            SharedPhoto shared = DeserializeBin(data, out jpg, out clip, out audio);
            if (shared == null)
            { return; }
            float now = Time.unscaledTime;
            // Shares whose sender id does not resolve to a player are dropped.
            PlayerControllerB from = Abilities.Sender(sender);
            if (from == null)
            { return; }
            if (shared.Daily)
            {
                // Dailies skip the per-sender gap; DayClips.HostAdd alone decides whether one is
                // accepted.
                if (!DayClips.HostAdd(from, shared))
                { return; }
            }
            else
            {
                // Gate the relay - no flood chewing host memory and UI.
                float last;
                // The host allows Gap - 2 = 28 s between plain shares from one sender. Example:
                // with the last share at 100 s, one at 127.5 s is dropped and HostLast is left
                // unchanged, while one at 128.1 s is relayed and becomes the new time.
                if (HostLast.TryGetValue(sender, out last) && now - last < Gap - 2f)
                {
                    Plugin.Log.LogInfo(string.Format("PhotoShare: dropped a share from client {0}, sent too soon", sender));
                    return;
                }
                HostLast[sender] = now;
            }
            // Name and slot come from the host's own player record; whatever the sender wrote in
            // those fields is replaced.
            shared.Name = from.playerUsername ?? "EMPLOYEE";
            shared.Slot = (int)from.playerClientId;
            // Re-serialized rather than forwarded, so the relayed bytes carry the stamped fields,
            // and the audio is deflated again if that makes it smaller.
            byte[] packet = SerializeBin(shared, jpg, clip, audio);
            Plugin.Log.LogInfo(string.Format("PhotoShare: {0} shared binary clip ({1} KB total{2}{3})", shared.Name, packet.Length / 1024, clip != null ? string.Format(", {0}f@{1}fps", shared.Frames, shared.Fps) : "", audio != null ? string.Format(", audio {0} KB", audio.Length / 1024) : ""));
            Net.PassPhotoBin(packet, sender);
            // The host is also a player - it receives its own share here.
            if (sender != 0ul && Settings.CrewPhotos.Value)
            { ReceiveParsed(shared, jpg, clip, audio); }
        }

        // The binary bundle arrives: parse + receive (the net layer routes it here).
        internal static void ReceiveBin(byte[] data)
        {
            // The setting is checked before parsing, so with crew photos turned off, incoming
            // packets cost nothing.
            if (!Settings.CrewPhotos.Value)
            { return; }
            byte[] jpg, clip, audio;
            SharedPhoto shared = DeserializeBin(data, out jpg, out clip, out audio);
            if (shared == null)
            { return; }
            ReceiveParsed(shared, jpg, clip, audio);
        }

        // Pack a photo (with its clip and audio) into the JSON share shape.
        private static SharedPhoto Pack(PhotoFile photo, out string why)
        {
            // Same checks in the same order as PackBin, but the result is the JSON shape with
            // base64 blobs; Name, Slot and Daily are not set here.
            why = null;
            NetworkManager net = NetworkManager.Singleton;
            if (photo == null)
            { why = "NO PHOTO"; }
            else if (net == null || !net.IsListening)
            { why = "NOT IN A GAME"; }
            byte[] jpg = why == null ? Photo.Bytes(photo) : null;
            if (why == null && jpg == null)
            { why = "PHOTO IS GONE"; }
            else if (why == null && jpg.Length > MaxBytes)
            { why = "TOO BIG"; }
            if (why != null)
            { return null; }
            byte[] clip = Clips.Bytes(photo);
            if (clip != null && clip.Length > MaxClipBytes)
            { clip = null; }
            byte[] audio = ClipAudio.ReadFileBytes(photo);
            if (audio != null && audio.Length > MaxAudioBytes)
            { audio = null; }
            return new SharedPhoto()
            {
                Data = Convert.ToBase64String(jpg),
                Moon = photo.Moon ?? "",
                Clock = photo.Clock ?? "",
                Why = photo.Why ?? "",
                Day = photo.Day,
                Clip = clip != null ? Convert.ToBase64String(clip) : "",
                Audio = audio != null ? Convert.ToBase64String(audio) : "",
                Frames = clip != null ? photo.Frames : 0,
                Columns = clip != null ? photo.Columns : 0,
                Fps = clip != null ? photo.Fps : 0,
            };
        }

        // Tests only: mark the newest crew photo as a daily from the given slot.
        internal static void TestDaily(int slot)
        {
            // Crew[0] is the newest row because ReceiveParsed inserts at the front.
            if (Crew.Count == 0)
            { return; }
            Crew[0].Daily = true;
            Crew[0].Slot = slot;
        }

        // Tests only: pack the newest photo that has a clip, optionally padded to the caps.
        internal static string TestPack(bool daily, bool atCap = false)
        {
            PhotoFile candidate = null;
            // Walks Career.Data.Photos from the end and stops at the first photo Clips.Has
            // accepts; if there is none, Pack gets null and this returns !NO PHOTO.
            for (int i = Career.Data.Photos.Count - 1; i >= 0 && candidate == null; i--)
            {
                if (Clips.Has(Career.Data.Photos[i]))
                { candidate = Career.Data.Photos[i]; }
            }
            SharedPhoto packed = Pack(candidate, out string why);
            if (packed == null)
            { return "!" + why; }
            packed.Daily = daily;
            if (atCap)
            {
                // atCap pads the decoded picture and clip with zero bytes up to MaxBytes and
                // MaxClipBytes, giving a share at the size limits.
                packed.Data = Convert.ToBase64String(Filled(Convert.FromBase64String(packed.Data), MaxBytes));
                if (!string.IsNullOrEmpty(packed.Clip))
                { packed.Clip = Convert.ToBase64String(Filled(Convert.FromBase64String(packed.Clip), MaxClipBytes)); }
            }
            return JsonUtility.ToJson(packed);
        }
        private static byte[] Filled(byte[] bytes, int length)
        {
            // Input already at or over the length is returned as is, never truncated.
            if (bytes.Length >= length)
            { return bytes; }
            byte[] big = new byte[length];
            Buffer.BlockCopy(bytes, 0, big, 0, bytes.Length);
            return big;
        }

        // Tests only: a one-line summary of the crew photos.
        internal static string TestState()
        {
            // Lists rows in Crew order, newest first, hidden ones included.
            return Crew.Count == 0 ? "no crew photos" : string.Format("{0} crew photos: ", Crew.Count) + string.Join("; ", Crew.ConvertAll((CrewPhoto photo) => string.Format("{0}{1} slot {2} {3} '{4}'", photo.Name, photo.Daily ? " daily" : "", photo.Slot, photo.Sheet != null ? string.Format("clip of {0} frames", photo.Frames) : "photo", photo.Why)));
        }

        // Host: a JSON share arrives - gate it, stamp the sender and relay it.
        internal static void OnHost(ulong sender, string json)
        {
            // The JSON twin of OnHostBin: same sender lookup, daily hand-off and 28 s gap; only
            // the parsing and the relayed form differ.
            byte[] jpg, clip, audio;
            SharedPhoto shared = Read(json, out jpg, out clip, out audio);
            if (shared == null)
            { return; }
            float now = Time.unscaledTime;
            PlayerControllerB from = Abilities.Sender(sender);
            if (from == null)
            { return; }
            if (shared.Daily)
            {
                if (!DayClips.HostAdd(from, shared))
                { return; }
            }
            else
            {
                // Gate the relay - no flood chewing host memory and UI.
                float last;
                if (HostLast.TryGetValue(sender, out last) && now - last < Gap - 2f)
                {
                    Plugin.Log.LogInfo(string.Format("PhotoShare: dropped a share from client {0}, sent too soon", sender));
                    return;
                }
                HostLast[sender] = now;
            }
            shared.Name = from.playerUsername ?? "EMPLOYEE";
            shared.Slot = (int)from.playerClientId;
            // The stamped object is re-encoded with JsonUtility, and receivers parse that string
            // again in Receive.
            json = JsonUtility.ToJson(shared);
            Plugin.Log.LogInfo(string.Format("PhotoShare: {0} shared a photo ({1} KB){2}", shared.Name, jpg.Length / 1024, clip != null ? string.Format(" with a {0}-frame clip ({1} KB)", shared.Frames, clip.Length / 1024) : ""));
            // Relayed first; then, as in OnHostBin, only a share from a non-zero client id is
            // received locally, through Receive, which also applies the CrewPhotos setting.
            Net.PassPhoto(json, sender);
            // The host is also a player - it receives its own share here.
            if (sender != 0ul)
            { Receive(json); }
        }

        // A relayed JSON share arrives.
        internal static void Receive(string json)
        {
            if (!Settings.CrewPhotos.Value)
            { return; }
            byte[] jpg, clip, audio;
            SharedPhoto shared = Read(json, out jpg, out clip, out audio);
            if (shared == null)
            { return; }
            ReceiveParsed(shared, jpg, clip, audio);
        }

        // A share arrives: cache its files to the session folder in the background and put it on the bridge.
        private static void ReceiveParsed(SharedPhoto shared, byte[] jpg, byte[] clip, byte[] audio)
        {
            // Checked again because OnHostBin passes its parsed bytes straight here, and every row
            // must have a picture with the expected header.
            if (jpg == null || jpg.Length < 4 || jpg[0] != 255 || jpg[1] != 216)
            { return; }
            StartOfRound round = StartOfRound.Instance;
            // With no StartOfRound the player counts as not in orbit, so a daily arriving then is
            // hidden too.
            bool inOrbit = round != null && round.inShipPhase;
            // A daily clip that comes in mid-mission waits hidden until the return to orbit.
            bool hidden = shared.Daily && !inOrbit;
            // The sequence number keeps stems unique even when one player sends the same day and
            // clip twice. Example: slot 2, day 5, clip 3, seq 7 gives s2_d5_c3_7, cached as .jpg,
            // .sheet.jpg and .bca.
            int seq = Interlocked.Increment(ref _sessionSeq);
            string stem = string.Format("s{0}_d{1}_c{2}_{3}", shared.Slot, shared.Day, shared.ClipId, seq);
            string folder = SessionFolder;
            string thumbPath = Path.Combine(folder, stem + ".jpg");
            string sheetPath = clip != null ? Path.Combine(folder, stem + ".sheet.jpg") : null;
            string audioPath = audio != null ? Path.Combine(folder, stem + ".bca") : null;
            string dot = DradeBex.UiKit.Glyph('·');
            string name = string.IsNullOrEmpty(shared.Name) ? "A CREWMATE" : shared.Name.ToUpperInvariant();
            // Empty clock or moon parts are left out together with their separator. Example: day
            // 5, clock 10:30 and an empty moon give D5, the dot glyph, then 10:30.
            string caption = string.Format("D{0}{1}{2}", shared.Day, shared.Clock != "" ? " " + dot + " " + shared.Clock : "", shared.Moon != "" ? " " + dot + " " + shared.Moon : "");
            // The pending byte arrays let the row draw before its files exist on disk.
            CrewPhoto entry = new CrewPhoto()
            {
                Name = name,
                Caption = caption,
                Why = shared.Why ?? "",
                Moon = shared.Moon ?? "",
                Clock = shared.Clock ?? "",
                Day = shared.Day,
                At = Time.unscaledTime,
                Frames = clip != null ? shared.Frames : 0,
                Columns = clip != null ? shared.Columns : 0,
                Fps = clip != null ? shared.Fps : 0,
                Daily = shared.Daily,
                Slot = shared.Slot,
                ClipId = shared.ClipId,
                HiddenUntilOrbit = hidden,
                HasPicture = true,
                HasSheet = clip != null,
                ThumbPath = thumbPath,
                SheetPath = sheetPath,
                AudioPath = audioPath,
                PendingThumb = jpg,
                PendingSheet = clip,
                AudioBytes = audio,
            };
            byte[] jpgCopy = jpg;
            byte[] clipCopy = clip;
            byte[] audioCopy = audio;
            // Disk writes off the main thread; until they land the entry reads its pending bytes.
            Task.Run(() =>
            {
                try
                {
                    // Created on every receive because CleanSessionTemp may have removed the
                    // folder.
                    Directory.CreateDirectory(folder);
                    WriteAtomic(thumbPath, jpgCopy);
                    if (sheetPath != null && clipCopy != null)
                    { WriteAtomic(sheetPath, clipCopy); }
                    if (audioPath != null && audioCopy != null)
                    { WriteAtomic(audioPath, audioCopy); }
                    // Reached only when every write succeeded; after an exception the pending
                    // bytes stay, and the row keeps drawing from memory.
                    entry.PendingThumb = null;
                    entry.PendingSheet = null;
                }
                catch (Exception)
                {
                }
            });
            // The newest row goes to index 0, which Fresh, TestDaily and the trim below rely on.
            Crew.Insert(0, entry);
            // Past Keep, the oldest rows are removed from the end and dropped from SheetLru, so
            // the LRU never holds a removed row; they are then unloaded and their cached files
            // deleted.
            while (Crew.Count > Keep)
            {
                CrewPhoto oldest = Crew[Crew.Count - 1];
                Crew.RemoveAt(Crew.Count - 1);
                SheetLru.Remove(oldest);
                oldest.UnloadAll();
                TryDelete(oldest.ThumbPath);
                TryDelete(oldest.SheetPath);
                TryDelete(oldest.AudioPath);
            }
            // A hidden row is cached and counts toward Keep, but gets no HUD line and no reel or
            // career refresh until RevealOrbitClips.
            if (hidden)
            {
                Plugin.Log.LogInfo(string.Format("PhotoShare: cached pre-sent clip from {0} (D{1} #{2}, hidden until orbit)", name, shared.Day, shared.ClipId));
                return;
            }
            PlayerControllerB local = Client.Local;
            string key = Keybinds.Name(Plugin.Keys.CareerScreen);
            // The hint says view now when in orbit or dead, and view in orbit otherwise; with no
            // StartOfRound it always says VIEW IN ORBIT.
            string hint = round != null && (round.inShipPhase || (local != null && local.isPlayerDead)) ? "[" + key + "] TO VIEW" : "VIEW IN ORBIT [" + key + "]";
            // Plain shares always get a HUD line; a daily gets one only when the clip reel setting
            // is off.
            if (!shared.Daily)
            { HudLane.Status(name + " SHARED A " + (entry.HasSheet ? "CLIP" : "PHOTO") + "  " + dot + "  " + hint, Ui.Main, 5f, false, DradeBex.Cue.Notify); }
            else if (!Settings.ClipReel.Value)
            { HudLane.Status(name + "'S CLIP (" + shared.Why + ")  " + dot + "  " + hint, Ui.Main, 5f, false, DradeBex.Cue.Notify); }
            ClipReel.OnClipReceived();
            CareerScreen.Refresh();
        }

        // Write to a temp file, then swap it in.
        private static void WriteAtomic(string path, byte[] bytes)
        {
            // The temp file sits next to the target, so Move and Replace stay within one folder.
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            // File.Replace needs an existing target, so a first write uses Move instead.
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
                return;
            }
            File.Move(temp, path);
        }

        private static void TryDelete(string path)
        {
            // Null or empty paths, such as a row with no sheet, are ignored, and delete errors are
            // swallowed.
            if (string.IsNullOrEmpty(path))
            { return; }
            try
            {
                if (File.Exists(path))
                { File.Delete(path); }
            }
            catch
            {
            }
        }

        // The newest visible crew share, if it is unseen and still fresh.
        internal static CrewPhoto
        Fresh()
        {
            // Only the newest visible row is considered; an older unseen one is never returned.
            // Example: a row with At 50 is fresh at 69.9 but not at 70.
            CrewPhoto c = Crew.FirstOrDefault((CrewPhoto p) => { return !p.HiddenUntilOrbit; });
            if (c == null || c.Seen || Time.unscaledTime - c.At >= FreshFor)
            { return null; }
            return c;
        }

        // Parse + unpack a wire packet into its three blobs; null on anything off.
        private static SharedPhoto Read(string json, out byte[] jpg, out byte[] clip, out byte[] audio)
        {
            SharedPhoto m = null;
            jpg = clip = audio = null;
            // The length check on the raw string runs before JsonUtility, so an oversized packet
            // is refused without parsing.
            if (string.IsNullOrEmpty(json) || json.Length > MaxPacked)
            { return null; }
            try
            {
                m = JsonUtility.FromJson<SharedPhoto>(json);
                if (m == null || string.IsNullOrEmpty(m.Data))
                { return null; }
                // Bad base64 throws and is handled like unparsable JSON.
                jpg = Convert.FromBase64String(m.Data);
            }
            catch (Exception)
            {
                return null;
            }
            // A bad picture is worth nothing; a clip is only a bonus on top of the picture.
            if (jpg.Length < 4 || jpg.Length > MaxBytes || jpg[0] != 255 || jpg[1] != 216)
            { return null; }
            // Clip limits on this path are 2-64 frames, 1-16 columns and 1-30 fps; outside them
            // the clip is dropped and the share kept.
            if (!string.IsNullOrEmpty(m.Clip))
            {
                try
                { clip = Convert.FromBase64String(m.Clip); }
                catch (Exception)
                { clip = null; }
                if (clip == null || clip.Length < 4 || clip.Length > MaxClipBytes || clip[0] != 255 || clip[1] != 216 || m.Frames < 2 || m.Frames > 64 || m.Columns < 1 || m.Columns > 16 || m.Fps < 1 || m.Fps > 30)
                { clip = null; m.Clip = ""; m.Frames = m.Columns = m.Fps = 0; }
            }
            // Audio arrives raw in JSON, with no deflate step, and must be 17 bytes to
            // MaxAudioBytes long and start with the fixed four-byte header.
            if (!string.IsNullOrEmpty(m.Audio))
            {
                try
                { audio = Convert.FromBase64String(m.Audio); }
                catch (Exception)
                { audio = null; }
                if (audio == null || audio.Length < 17 || audio.Length > MaxAudioBytes || audio[0] != 66 || audio[1] != 67 || audio[2] != 65 || audio[3] != 68)
                { audio = null; m.Audio = ""; }
            }
            // Captions are drawn from name + moon + clock + why - cut those.
            m.Moon = Clip(m.Moon, 24);
            m.Clock = Clip(m.Clock, 12);
            m.Why = Clip(m.Why, 32);
            m.Name = Clip(m.Name, 32);
            return m;
        }

        // Cut a wire string down and drop markup, so a rude share can't break the caption row.
        private static string Clip(string text, int length)
        {
            // Null becomes empty. Brackets are removed before the length cut, so markup does not
            // use up the limit. Example: Clip("<b>HI</b>", 5) gives bHI/b.
            if (text == null)
            { return ""; }
            text = text.Replace("<", "").Replace(">", "");
            if (text.Length <= length)
            { return text; }
            return text.Substring(0, length);
        }

        // Drop the bridge rows and everything pending.
        internal static void Clear()
        {
            // DayClips is reset first, then every row is unloaded before the list is cleared, so
            // no decoded sheet is left without its row.
            DayClips.ResetSession();
            foreach (CrewPhoto c in Crew)
            { c.UnloadAll(); }
            Crew.Clear();
            SheetLru.Clear();
            HostLast.Clear();
            // Locked because a pack worker may be enqueueing at this moment.
            lock (AsyncGate)
            { ReadyDaily.Clear(); }
            // The session cache folder goes too.
            CleanSessionTemp();
        }

        /// <summary>
        /// Newest first; trimmed to Keep in ReceiveParsed and filtered by VisibleCrew and Fresh.
        /// </summary>
        internal static readonly List<CrewPhoto> Crew = new List<CrewPhoto>();
        // The decoded sheets we keep in RAM - most recent last; the rest sit on disk.
        private static readonly List<CrewPhoto> SheetLru = new List<CrewPhoto>();
        // Client: the files we've shared - so the same photo is not shared twice.
        private static readonly HashSet<string> Sent = new HashSet<string>();
        // Host only: who shared when - gates the relay.
        private static readonly Dictionary<ulong, float> HostLast = new Dictionary<ulong, float>();
        // Guards ReadyDaily between the pack worker and the main thread.
        private static readonly object AsyncGate = new object();
        /// <summary>
        /// FIFO of finished daily packets, filled by ShareDailyAsync workers and drained by
        /// PumpAsyncSends.
        /// </summary>
        private static readonly Queue<byte[]> ReadyDaily = new Queue<byte[]>();
    }
}
