/*
 * Keeps a rolling ring of downscaled screen frames read back from the GPU, and when Keep is called
 * it copies the recent frames, optionally films a few more tail frames, then encodes everything on
 * a worker thread into a JPG frame sheet, an optional GIF and an audio file, and links them to the
 * PhotoFile. Tick must run every frame on the main thread. It drains completions queued by worker
 * threads, advances survival gates, and issues at most one async readback, which feeds both the
 * ring and any pending tails. A survival gate holds a finished photo and clip until the player is
 * seated in the ship or its deadline passes, and the gate is discarded on death or round end.
 * Saved sheets are loaded back through a small texture cache to show stills or play them with
 * ClipPlayer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace BrariDex
{
    internal static class Clips
    {
        /// <summary>
        /// Frames per sheet row, used both to lay out the sheet and as the stored info.Columns; for
        /// example, 30 frames fill 4 rows, the last one holding 6 frames.
        /// </summary>
        internal const int Columns = 8;

        /// <summary>
        /// Save and FinishPending keep only this many frames, newest last. The ring holds at most
        /// 90 frames and a tail adds up to 20 more, so 110 frames would be trimmed to the last 108.
        /// </summary>
        private const int MaxFramesCap = 108;

        private const int Kept = 6;

        /// <summary>
        /// Passed to GifWriter.Encode after the per-frame delay; 120 centiseconds is the same 1.2
        /// seconds as Hold.
        /// </summary>
        private const int HoldCentiseconds = 120;

        internal const float Hold = 1.2f;

        /// <summary>
        /// Ring slots are allocated on the first readback into them and then reused; EnsureConfig
        /// replaces both arrays whenever the size, rate or capacity changes, and 36 matches the
        /// starting _ringCap.
        /// </summary>
        private static byte[][] _ringFrames = new byte[36][];
        private static float[] _ringTimes = new float[36];
        private static int _ringCap = 36;
        private static int _ringW = 384;
        private static int _ringH = 216;
        private static int _ringFps = 12;
        /// <summary>
        /// _head is the next slot to write and _filled counts valid slots up to _ringCap, so the
        /// oldest frame sits at (_head - _filled) modulo the capacity.
        /// </summary>
        private static int _head, _filled;
        /// <summary>
        /// _doubled is twice the capture size and _small is the capture size; readbacks always read
        /// _small.
        /// </summary>
        private static RenderTexture _doubled, _small;
        /// <summary>
        /// Earliest unscaled time at which the next ring frame may be captured.
        /// </summary>
        private static float _nextAt;
        /// <summary>
        /// True while Tick's readback is in flight, so Tick never requests a second one.
        /// </summary>
        private static bool _reading;

        /// <summary>
        /// Commit needs both PhotoReady, which is set outside this class, and ClipReady, which
        /// FinishPending sets after filling Frames and the audio fields.
        /// </summary>
        internal sealed class SurvivalGate
        {
            internal PhotoFile Info;
            internal string Category;
            internal float StartedAt;
            internal float Deadline;
            internal bool MarkFresh;
            internal bool Cancelled;
            internal bool PhotoReady, ClipReady;
            internal Texture2D Still;
            internal List<byte[]> Frames;
            internal float[] AudioPcm;
            internal int AudioRate;
            internal int Width, Height, Fps;
        }

        /// <summary>
        /// A clip still collecting tail frames: Remaining frames are added at least 1/Fps seconds
        /// apart, and a non-null Gate sends the result to the gate instead of saving it.
        /// </summary>
        private sealed class PendingClip
        {
            internal PhotoFile Info;
            internal List<byte[]> Frames;
            internal int Width, Height, Fps;
            internal int Remaining;
            internal float NextAt;
            internal bool DeathTail;
            internal SurvivalGate Gate;
        }

        private static readonly List<PendingClip> Pending = new List<PendingClip>();
        private static readonly List<SurvivalGate> Survivals = new List<SurvivalGate>();

        /// <summary>
        /// Worker threads only enqueue here; Tick runs the actions on the main thread, so photo
        /// info, career data and logging from a save are touched only there.
        /// </summary>
        private static readonly ConcurrentQueue<Action> Done = new ConcurrentQueue<Action>();

        private static string _lastName;
        private static int _nameRepeat;

        /// <summary>
        /// Local time down to the millisecond; a name already given in the same millisecond gets
        /// "-1", "-2" and so on, so saves made together keep their own files.
        /// </summary>
        internal static string NewName()
        {
            string name = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            if (name == _lastName) name += "-" + (++_nameRepeat);
            else { _lastName = name; _nameRepeat = 0; }
            return name;
        }

        internal static string Folder
        {
            get { return Path.Combine(Application.persistentDataPath, "BrariDex", "clips"); }
        }

        internal static bool HasPending { get { return Pending.Count > 0 || Survivals.Count > 0; } }

        internal static bool HasDeathTail { get { return Pending.Exists(p => p.DeathTail); } }

        /// <summary>
        /// Falls back to Medium when the setting is missing; maxBytes is the JPG size that
        /// SavePrepared tries to stay under.
        /// </summary>
        private static void ActivePreset(out int w, out int h, out int fps, out int jpgQuality, out int maxBytes)
        {
            ClipVideoQuality preset = Settings.ClipVideoQuality != null
                ? Settings.ClipVideoQuality.Value
                : ClipVideoQuality.Medium;
            switch (preset)
            {
                case ClipVideoQuality.Low:
                    w = 240;
                    h = 144;
                    fps = 10;
                    jpgQuality = 72;
                    maxBytes = 300 * 1024;
                    break;
                case ClipVideoQuality.High:
                    w = 480;
                    h = 270;
                    fps = 15;
                    jpgQuality = 82;
                    maxBytes = 950 * 1024;
                    break;
                default:
                    w = 384;
                    h = 216;
                    fps = 12;
                    jpgQuality = 78;
                    maxBytes = 650 * 1024;
                    break;
            }
        }

        private static void EnsureConfig()
        {
            int presetW, presetH, presetFps, jpgQuality, maxBytes;
            ActivePreset(out presetW, out presetH, out presetFps, out jpgQuality, out maxBytes);
            // Clip length is clamped to 2 to 6 seconds, with 4 seconds when the setting is
            // missing.
            int seconds = Mathf.Clamp(Settings.ClipLengthSeconds != null ? Settings.ClipLengthSeconds.Value : 4, 2, 6);
            // Medium at 4 s gives 12 × 4 = 48 frames, High at 6 s gives 15 × 6 = 90, and Low at 2
            // s gives 20; the result is always between 16 and 90.
            int neededCap = Mathf.Clamp(presetFps * seconds, 16, 90);

            // Any change restarts the ring empty and frees both render textures. Shrink rebuilds
            // them, and readback callbacks started under the old size see the mismatch and drop
            // their data.
            if (presetW != _ringW || presetH != _ringH || presetFps != _ringFps || neededCap != _ringCap)
            {
                _ringW = presetW;
                _ringH = presetH;
                _ringFps = presetFps;
                _ringCap = neededCap;
                _ringFrames = new byte[neededCap][];
                _ringTimes = new float[neededCap];
                _head = 0;
                _filled = 0;

                if (_doubled != null)
                {
                    _doubled.Release();
                    UnityEngine.Object.Destroy(_doubled);
                    _doubled = null;
                }

                if (_small != null)
                {
                    _small.Release();
                    UnityEngine.Object.Destroy(_small);
                    _small = null;
                }
            }
        }

        // The taken photo is about to sit there waiting a moment before it's kept or thrown away.
        internal static void TrackSurvival(SurvivalGate gate)
        {
            if (gate != null) Survivals.Add(gate);
        }

        // While the hold is still in progress.
        internal static void CancelAllSurvivals(string reason)
        {
            // Each gate is marked cancelled and its still, frames and audio are dropped, and its
            // category cooldown is refunded. Then every pending clip tied to any gate is removed,
            // so no tail keeps filming for it.
            if (Survivals.Count == 0) return;
            float now = Time.unscaledTime;
            for (int i = Survivals.Count - 1; i >= 0; i--)
            {
                SurvivalGate gate = Survivals[i];
                gate.Cancelled = true;
                if (gate.Still != null) { UnityEngine.Object.Destroy(gate.Still); gate.Still = null; }
                gate.Frames = null;
                gate.AudioPcm = null;
                ClipMoments.RefundCooldown(gate.Category);
                Plugin.Log.LogInfo("Clips: discarded " + (gate.Info != null ? gate.Info.Why : "") + " (" + reason + " " + Mathf.Max(0f, now - gate.StartedAt).ToString("0.0") + "s later)");
            }

            Survivals.Clear();
            Pending.RemoveAll(p => p.Gate != null);
        }

        /// <summary>
        /// Called once per Tick. A missing player or round, or a dead player, cancels every gate at
        /// once.
        /// </summary>
        private static void TickSurvivals(PlayerControllerB local, StartOfRound round)
        {
            if (Survivals.Count == 0) return;
            if (local == null || round == null || local.isPlayerDead)
            {
                CancelAllSurvivals(local != null && local.isPlayerDead ? "player died" : "round ended");
                return;
            }

            float now = Time.unscaledTime;
            // Treated as seated while the round is in its ship phase.
            bool seated = round.inShipPhase && !local.isPlayerDead;
            for (int i = Survivals.Count - 1; i >= 0; i--)
            {
                SurvivalGate gate = Survivals[i];
                if (gate.Cancelled)
                {
                    if (gate.Still != null) { UnityEngine.Object.Destroy(gate.Still); gate.Still = null; }
                    Survivals.RemoveAt(i);
                    continue;
                }

                // Kept when seated inside the ship, or after a real timeout still standing out there.
                if (!gate.PhotoReady || !gate.ClipReady) continue;
                // For a gate that is ready at t = 10 with deadline 15, it waits until 15 while out
                // in the level, or commits at t = 12 if the ship phase starts then.
                if (now < gate.Deadline && !seated) continue;

                Survivals.RemoveAt(i);
                // The still texture passes to Photo.CommitSurvival and is nulled here, so no later
                // cancel path destroys it.
                Photo.CommitSurvival(gate.Still, gate.Info, gate.MarkFresh);
                gate.Still = null;
                SavePrepared(gate.Info, gate.Frames, gate.Width, gate.Height, gate.Fps, gate.AudioPcm, gate.AudioRate);
                gate.Frames = null;
                gate.AudioPcm = null;
            }
        }

        /// <summary>
        /// With allowSpectate set, the active camera's target wins over the spectate camera's;
        /// otherwise only the local gameplay camera is used, and its targetTexture may itself be
        /// null.
        /// </summary>
        private static RenderTexture CaptureSource(PlayerControllerB local, bool allowSpectate)
        {
            StartOfRound round = StartOfRound.Instance;
            if (allowSpectate && round != null)
            {
                if (round.activeCamera != null && round.activeCamera.targetTexture != null) return round.activeCamera.targetTexture;
                if (round.spectateCamera != null && round.spectateCamera.targetTexture != null) return round.spectateCamera.targetTexture;
            }

            if (local != null && local.gameplayCamera != null) return local.gameplayCamera.targetTexture;
            return null;
        }

        /// <summary>
        /// Must run on the main thread every frame.
        /// </summary>
        internal static void Tick()
        {
            Action task;
            // Completions from worker threads run first, and an exception in one is logged without
            // stopping the rest.
            while (Done.TryDequeue(out task))
            {
                try { task(); }
                catch (Exception e) { Plugin.Log.LogWarning("Clips: " + e.Message); }
            }

            PlayerControllerB local = Client.Local;
            StartOfRound round = StartOfRound.Instance;
            TickSurvivals(local, round);

            // With clips off or no player or round, pending clips without a gate are saved with
            // the frames they have, and gated ones are dropped by FlushPending.
            if (!Settings.LastPhotos.Value || local == null || round == null)
            {
                if (Pending.Count > 0) FlushPending();
                if (local == null && _filled > 0) _filled = 0;
                return;
            }

            EnsureConfig();
            // A frame that took over 0.6 s empties the ring when no clip is pending, so the next
            // clip doesn't jump across the gap.
            if (Time.unscaledDeltaTime > 0.6f && Pending.Count == 0) _filled = 0;

            float now = Time.unscaledTime;
            bool alive = !local.isPlayerDead && local.isPlayerControlled;
            // Ring frames are only taken while the player is alive and controlled, at most once
            // every 1/fps seconds.
            bool captureNow = alive && now >= _nextAt;
            bool needTail = false;
            bool needDead = false;
            // Going backwards allows removal: cancelled clips are dropped, full ones finished, and
            // any clip due for a frame raises needTail.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                PendingClip p = Pending[i];
                if (p.Gate != null && p.Gate.Cancelled) { Pending.RemoveAt(i); continue; }
                if (p.Remaining <= 0) { Pending.RemoveAt(i); FinishPending(p); continue; }
                if (now < p.NextAt) continue;
                needTail = true;
                if (p.DeathTail || local.isPlayerDead) needDead = true;
            }

            // One read back at a time, and only while there's something to use it for.
            if ((!captureNow && !needTail) || _reading || !SystemInfo.supportsAsyncGPUReadback) return;

            // The spectated player's model isn't updated when you're not watching them. Pose it now, before reading the screen.
            if (needDead) DeathCam.SyncNow();

            // Watching from above when it's expected, rather than looping back at your own view.
            RenderTexture source = CaptureSource(local, needDead || !alive);
            // Without a source, tails of a dead player would wait forever, so they are flushed
            // with what they hold.
            if (source == null)
            {
                if (needTail && !alive) FlushPending();
                return;
            }

            // These values are captured so the callback can tell whether EnsureConfig changed the
            // ring while the read was in flight.
            int capW = _ringW;
            int capH = _ringH;
            int fps = _ringFps;
            int capRing = _ringCap;
            // At 12 fps the next ring frame is due about 0.083 s later; tail-only reads don't move
            // this.
            if (captureNow) _nextAt = now + 1f / fps;
            Shrink(source, capW, capH);
            _reading = true;
            bool captureRing = captureNow;
            bool captureTail = needTail;

            // The callback runs later on the main thread, and `now` is the time of the request,
            // not the time of arrival.
            AsyncGPUReadback.Request(_small, 0, TextureFormat.RGBA32, request =>
            {
                _reading = false;
                if (request.hasError) return;
                // A readback made before a config change doesn't match the new ring or clips and
                // is thrown away.
                if (capW != _ringW || capH != _ringH || capRing != _ringCap) return;

                byte[] copiedHere = null;
                if (captureRing)
                {
                    // Slot buffers are reused; a frame in a slot stays valid only until the ring
                    // wraps back to it.
                    byte[] buf = _ringFrames[_head];
                    if (buf == null) buf = _ringFrames[_head] = new byte[capW * capH * 4];
                    request.GetData<byte>().CopyTo(buf);
                    _ringTimes[_head] = now;
                    // With a capacity of 48 and _head at 47, _head wraps to 0.
                    _head = (_head + 1) % capRing;
                    if (_filled < capRing) _filled++;
                    // Copying it into every clip that's filming right now.
                    copiedHere = buf;
                }

                // Each due clip needs its own array, because the ring slot will be overwritten
                // later.
                if (captureTail)
                    for (int i = Pending.Count - 1; i >= 0; i--)
                    {
                        PendingClip p = Pending[i];
                        // Clips sized for an older config are skipped and wait for a matching
                        // frame.
                        if (now < p.NextAt || p.Width != capW || p.Height != capH) continue;
                        byte[] copy = copiedHere != null ? (byte[])copiedHere.Clone() : request.GetData<byte>().ToArray();
                        p.Frames.Add(copy);
                        p.Remaining--;
                        p.NextAt = now + 1f / p.Fps;
                        // Finished clips leave the list here too; going backwards keeps the index
                        // valid.
                        if (p.Remaining <= 0) { Pending.RemoveAt(i); FinishPending(p); }
                    }
            });
        }

        /// <summary>
        /// A gated clip only hands its frames and audio to the gate. An ungated clip is saved at
        /// once.
        /// </summary>
        private static void FinishPending(PendingClip p)
        {
            if (p.Gate != null)
            {
                if (p.Gate.Cancelled) return;
                var list = p.Frames;
                if (list.Count > MaxFramesCap) list = list.GetRange(list.Count - MaxFramesCap, MaxFramesCap); // keep the end, that's when it happened

                // For example, 60 frames at 12 fps give 5 s, and that much audio is snapshotted to
                // match.
                float duration = (float)list.Count / Math.Max(1, p.Fps);
                p.Gate.Frames = list;
                p.Gate.Width = p.Width;
                p.Gate.Height = p.Height;
                p.Gate.Fps = p.Fps;
                // Kept PCM for .bca encode later, only when the survival commit runs.
                p.Gate.AudioPcm = ClipAudio.Snapshot(duration, out var rate);
                p.Gate.AudioRate = rate;
                p.Gate.ClipReady = true;
                return;
            }

            Save(p.Info, p.Frames, p.Width, p.Height, p.Fps);
        }

        /// <summary>
        /// Works on a copy and clears the list first; gated clips are dropped here without
        /// FinishPending, so their gate never gets ClipReady from them.
        /// </summary>
        private static void FlushPending()
        {
            var write = Pending.ToList();
            Pending.Clear();
            foreach (PendingClip p in write)
            {
                if (p.Gate != null) continue;
                Save(p.Info, p.Frames, p.Width, p.Height, p.Fps);
            }
        }

        /// <summary>
        /// Rebuilds both textures when they are missing or the capture size changed, then blits the
        /// source down in two steps, through _doubled at 2w × 2h into _small at w × h.
        /// </summary>
        private static void Shrink(RenderTexture source, int w, int h)
        {
            if (_doubled == null || _small == null || _small.width != w || _small.height != h)
            {
                if (_doubled != null) { _doubled.Release(); UnityEngine.Object.Destroy(_doubled); }
                if (_small != null) { _small.Release(); UnityEngine.Object.Destroy(_small); }
                _doubled = new RenderTexture(w * 2, h * 2, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = "BrariDex clip half" };
                _doubled.Create();
                _small = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = "BrariDex clip" };
                _small.Create();
            }

            Graphics.Blit(source, _doubled);
            Graphics.Blit(_doubled, _small);
        }

        /// <summary>
        /// Does nothing when clips are off or info is null. A tail of more than 0.05 s becomes a
        /// pending clip that Tick fills; otherwise one extra frame of the current screen is read
        /// and the clip is finished right away.
        /// </summary>
        internal static void Keep(PhotoFile info, float tailSeconds = 0f, bool deathTail = false, SurvivalGate gate = null)
        {
            if (!Settings.LastPhotos.Value || info == null) return;
            EnsureConfig();
            float now = Time.unscaledTime;
            var frames = new List<byte[]>(_filled + 16);
            // At 48 frames and 12 fps this is 4.35 s; older frames, left from before a pause in
            // capture, are skipped.
            float lifetime = (_ringCap / (float)_ringFps) + 0.35f;
            for (int i = 0; i < _filled; i++)
            {
                // Walks oldest to newest; with capacity 48, _head at 5 and all 48 filled, i = 0
                // gives slot 5, the oldest.
                int idx = (_head - _filled + i + _ringCap) % _ringCap;
                if (_ringFrames[idx] == null) continue;
                if (now - _ringTimes[idx] > lifetime) continue;
                // Cloned because the ring slot will be overwritten.
                frames.Add((byte[])_ringFrames[idx].Clone());
            }

            int w = _ringW;
            int h = _ringH;
            int fps = _ringFps;
            if (tailSeconds > 0.05f && SystemInfo.supportsAsyncGPUReadback)
            {
                // A 1 s tail at 12 fps asks for 13 frames, and the count is always clamped to
                // between 2 and 20.
                int more = Mathf.Clamp(Mathf.RoundToInt(tailSeconds * fps) + 1, 2, 20);
                Pending.Add(new PendingClip
                {
                    Info = info,
                    Frames = frames,
                    Width = w,
                    Height = h,
                    Fps = fps,
                    Remaining = more,
                    NextAt = now + (deathTail ? 0.09f : 0f),
                    DeathTail = deathTail,
                    Gate = gate,
                });
                return;
            }

            var source = CaptureSource(Client.Local, deathTail);
            // Without a source or readback support, the clip is finished from the ring frames
            // alone.
            if (source == null || !SystemInfo.supportsAsyncGPUReadback)
            {
                if (gate != null)
                {
                    FinishPending(new PendingClip { Info = info, Frames = frames, Width = w, Height = h, Fps = fps, Gate = gate });
                    return;
                }
                Save(info, frames, w, h, fps);
                return;
            }

            Shrink(source, w, h);
            AsyncGPUReadback.Request(_small, 0, TextureFormat.RGBA32, r =>
            {
                // A failed read just leaves the clip one frame shorter.
                if (!r.hasError) frames.Add(r.GetData<byte>().ToArray());
                if (gate != null)
                {
                    FinishPending(new PendingClip { Info = info, Frames = frames, Width = w, Height = h, Fps = fps, Gate = gate });
                    return;
                }
                Save(info, frames, w, h, fps);
            });
        }

        /// <summary>
        /// Fewer than 2 frames saves nothing. Otherwise only the last 108 frames are kept and audio
        /// of the matching length is snapshotted.
        /// </summary>
        private static void Save(PhotoFile info, List<byte[]> frames, int width, int height, int fps)
        {
            if (frames == null || frames.Count < 2)
            {
                Plugin.Log.LogInfo("Clips: no clip, only " + (frames != null ? frames.Count : 0) + " frame(s) kept");
                return;
            }
            if (frames.Count > MaxFramesCap) frames = frames.GetRange(frames.Count - MaxFramesCap, MaxFramesCap);
            int pcmRate;
            float duration = (float)frames.Count / Math.Max(1, fps);
            float[] audioPcm = ClipAudio.Snapshot(duration, out pcmRate);
            SavePrepared(info, frames, width, height, fps, audioPcm, pcmRate);
        }

        /// <summary>
        /// Settings, name and folder are read here on the main thread, and only the captured values
        /// are used on the worker.
        /// </summary>
        private static void SavePrepared(PhotoFile info, List<byte[]> frames, int width, int height, int fps, float[] audioPcm, int audioRate)
        {
            if (frames == null || frames.Count < 2)
            {
                Plugin.Log.LogInfo("Clips: no clip, only " + (frames != null ? frames.Count : 0) + " frame(s) kept");
                return;
            }

            int jpgQual, maxBytes;
            int presetW, presetH, presetFps;
            ActivePreset(out presetW, out presetH, out presetFps, out jpgQual, out maxBytes);
            // Timestamp down to milliseconds; the .jpg, .gif and .bca files share this name.
            string name = NewName();
            string folder = Folder;
            bool wantGif = Settings.SaveGif.Value;
            bool bigGif = Settings.BigGif.Value;
            // Encoding on a thread so the game doesn't freeze while it happens.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    int count = frames.Count;
                    // rows holds the number of sheet rows: 30 frames give 4, so at Medium the
                    // sheet is 8 × 384 = 3072 by 4 × 216 = 864 pixels.
                    int rows = (count + Columns - 1) / Columns;
                    int sheetW = Columns * width;
                    int sheetH = rows * height;
                    int row = width * 4;
                    var sheet = new byte[sheetW * sheetH * 4];
                    for (int i = 0; i < count; i++)
                    {
                        int col = i % Columns;
                        // With 4 rows, frame 0 starts at pixel row 648, the highest band, and
                        // frame 8 starts one band lower. Unused cells in the last row stay zero.
                        int y0 = (rows - 1 - i / Columns) * height; // first frame at the TOP left, like in the viewer
                        for (int r = 0; r < height; r++)
                            Buffer.BlockCopy(frames[i], r * row, sheet, ((y0 + r) * sheetW + col * width) * 4, row);
                    }

                    byte[] jpg = ImageConversion.EncodeArrayToJPG(sheet, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)sheetW, (uint)sheetH, 0, jpgQual);
                    // Medium retries at 66 and then at 56, High at 70 and then at 56, and the
                    // quality is never below 60 before the last try. The third result is written
                    // even if it is still too big.
                    if (jpg.Length > maxBytes) jpg = ImageConversion.EncodeArrayToJPG(sheet, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)sheetW, (uint)sheetH, 0, Math.Max(60, jpgQual - 12));
                    if (jpg.Length > maxBytes) jpg = ImageConversion.EncodeArrayToJPG(sheet, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)sheetW, (uint)sheetH, 0, 56);

                    // Only frames 240 pixels wide or less, which means the Low preset, pass the
                    // big-GIF setting on.
                    bool shareBig = bigGif && width <= 240;
                    // The per-frame delay is 100/fps centiseconds, at least 4: 12 fps gives 8 and
                    // 15 fps gives 6.
                    byte[] gif = wantGif ? GifWriter.Encode(frames, width, height, Math.Max(4, 100 / Math.Max(1, fps)), HoldCentiseconds, shareBig) : null;
                    byte[] bca = audioPcm != null ? ClipAudio.EncodeAdpcm(audioPcm, audioRate) : null;
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(Path.Combine(folder, name + ".jpg"), jpg);
                    if (gif != null && gif.Length > 0) File.WriteAllBytes(Path.Combine(folder, name + ".gif"), gif);
                    if (bca != null && bca.Length > 0) File.WriteAllBytes(Path.Combine(folder, name + ".bca"), bca);
                    // Files are written before Saved links them to the photo, which happens on the
                    // main thread through Done.
                    Done.Enqueue(() => Saved(info, name, count, fps, jpg.Length, gif != null ? gif.Length : 0, bca != null ? bca.Length : 0));
                }
                catch (Exception e)
                {
                    Done.Enqueue(() => Plugin.Log.LogWarning("Clips: couldn't save the clip: " + e.Message));
                }
            });
        }

        /// <summary>
        /// Missing GIF or audio is recorded as an empty name. The career is saved only if the photo
        /// is already in the album, and the screen is refreshed in either case.
        /// </summary>
        private static void Saved(PhotoFile info, string name, int frames, int fps, int jpg, int gif, int bca)
        {
            info.Clip = name + ".jpg";
            info.Gif = gif > 0 ? name + ".gif" : "";
            info.Audio = bca > 0 ? name + ".bca" : "";
            info.Frames = frames;
            info.Columns = Columns;
            info.Fps = fps;
            Plugin.Log.LogInfo("Clips: saved " + name + ", " + frames + "f@" + fps + "fps, sheet " + (jpg / 1024) + " KB"
                + (gif > 0 ? ", GIF " + (gif / 1024) + " KB" : "") + (bca > 0 ? ", audio " + (bca / 1024) + " KB" : "") + " (" + info.Why + ")");
            if (Career.Data.Photos.Contains(info)) Career.Save();
            CareerScreen.Refresh();
        }

        // Crew sheets already exist as one texture, so they won't go through the async encode path.
        internal static void SaveCrewSheet(PhotoFile info, Texture2D sheet, int frames, int columns, int fps, byte[] audioBytes = null)
        {
            // Runs on the calling thread: the sheet is saved as JPG at the preset quality with no
            // size retries, then frames are cut back out of the texture only to build the GIF.
            if (info == null || sheet == null || frames < 2 || columns < 1) return;

            try
            {
                int jpgQual, maxBytes, ignoredW, ignoredH, ignoredFps;
                ActivePreset(out ignoredW, out ignoredH, out ignoredFps, out jpgQual, out maxBytes);

                byte[] jpg = ImageConversion.EncodeToJPG(sheet, jpgQual);
                string name = NewName();
                string folder = Folder;
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, name + ".jpg"), jpg);

                // Audio shorter than 17 bytes isn't written.
                if (audioBytes != null && audioBytes.Length >= 17)
                {
                    File.WriteAllBytes(Path.Combine(folder, name + ".bca"), audioBytes);
                    info.Audio = name + ".bca";
                }

                info.Clip = name + ".jpg";
                info.Frames = frames;
                info.Columns = columns;
                info.Fps = Mathf.Clamp(fps, 1, 30);

                // For example, 20 frames in 8 columns give 3 rows, so each frame is the sheet
                // width / 8 by the sheet height / 3.
                int rows = Mathf.Max(1, (frames + columns - 1) / columns);
                int sheetW = sheet.width;
                int sheetH = sheet.height;
                int fw = sheetW / columns;
                int fh = sheetH / rows;
                // Returning here leaves the JPG saved and linked, but with no GIF.
                if (fw <= 0 || fh <= 0) return;

                Color32[] pixels = sheet.GetPixels32();
                var frameCopies = new List<byte[]>(frames);
                // Sheet UV row 0 is bottom; frame 0 first at top-left.
                for (int i = 0; i < frames; i++)
                {
                    int col = i % columns;
                    // As in SavePrepared, frame 0 comes from the highest band of pixel rows.
                    int y0 = (rows - 1 - i / columns) * fh;
                    var rgba = new byte[fw * fh * 4];
                    for (int r = 0; r < fh; r++)
                    {
                        int srcRow = (y0 + r) * sheetW + col * fw;
                        int dstRow = r * fw * 4;
                        for (int x = 0; x < fw; x++)
                        {
                            Color32 c = pixels[srcRow + x];
                            int o = dstRow + x * 4;
                            rgba[o] = c.r;
                            rgba[o + 1] = c.g;
                            rgba[o + 2] = c.b;
                            // Alpha is forced opaque whatever the sheet holds.
                            rgba[o + 3] = 255;
                        }
                    }
                    frameCopies.Add(rgba);
                }

                // Uses the clamped fps, so 30 fps gives a delay of 3, which is raised to 4.
                int delayCs = Mathf.Max(4, 100 / info.Fps);
                bool wantGif = Settings.SaveGif.Value;
                bool bigGif = Settings.BigGif.Value;
                if (!wantGif) return;

                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        byte[] gif = GifWriter.Encode(frameCopies, fw, fh, delayCs, HoldCentiseconds, bigGif);
                        File.WriteAllBytes(Path.Combine(folder, name + ".gif"), gif);
                        Done.Enqueue(() =>
                        {
                            info.Gif = name + ".gif";
                            if (Career.Data.Photos.Contains(info)) Career.Save();
                            CareerScreen.Refresh();
                        });
                    }
                    catch (Exception e)
                    {
                        Done.Enqueue(() => Plugin.Log.LogInfo("Clips: couldn't write saved crew GIF: " + e.Message));
                    }
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Clips: couldn't save crew sheet: " + e.Message);
            }
        }

        /// <summary>
        /// A clip counts only with a sheet name and at least 2 frames.
        /// </summary>
        internal static bool Has(PhotoFile photo)
        {
            return photo != null && !string.IsNullOrEmpty(photo.Clip) && photo.Frames > 1;
        }

        /// <summary>
        /// Path relative to the persistent data folder, or null when there is no GIF.
        /// </summary>
        internal static string GifPlace(PhotoFile photo)
        {
            if (!Has(photo) || string.IsNullOrEmpty(photo.Gif)) return null;
            return Path.Combine("BrariDex", "clips", photo.Gif);
        }

        internal static string GifPath(PhotoFile photo)
        {
            if (!Has(photo) || string.IsNullOrEmpty(photo.Gif)) return null;
            return Path.Combine(Folder, photo.Gif);
        }

        /// <summary>
        /// Cuts the full path down to start at its "LocalLow" part; without that part it falls back
        /// to GifPlace.
        /// </summary>
        internal static string GifShown(PhotoFile photo)
        {
            string path = GifPath(photo);
            if (path == null) return null;
            int cut = path.IndexOf("LocalLow", StringComparison.OrdinalIgnoreCase);
            return cut < 0 ? GifPlace(photo) : path.Substring(cut);
        }

        internal static byte[] Bytes(PhotoFile photo)
        {
            if (!Has(photo)) return null;
            string path = Path.Combine(Folder, photo.Clip);
            try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
            catch (Exception e) { Plugin.Log.LogInfo("Clips: couldn't read " + photo.Clip + ": " + e.Message); return null; }
        }

        /// <summary>
        /// Removes the sheet, GIF and audio files, and evicts the cached texture of each one.
        /// </summary>
        internal static void Delete(PhotoFile photo)
        {
            if (photo == null) return;
            Delete(photo.Clip);
            Delete(photo.Gif);
            Delete(photo.Audio);
        }

        private static void Delete(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            Forget(name);
            try { File.Delete(Path.Combine(Folder, name)); }
            catch (Exception e) { Plugin.Log.LogInfo("Clips: couldn't delete " + name + ": " + e.Message); }
        }

        /// <summary>
        /// Names are compared without regard to case. An unlinked file is deleted only once it is
        /// more than a minute old, so files that SavePrepared has just written, before Saved links
        /// them, survive.
        /// </summary>
        internal static void Tidy(IEnumerable<PhotoFile> photos)
        {
            try
            {
                if (!Directory.Exists(Folder)) return;
                var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (PhotoFile p in photos)
                {
                    if (!string.IsNullOrEmpty(p.Clip)) keep.Add(p.Clip);
                    if (!string.IsNullOrEmpty(p.Gif)) keep.Add(p.Gif);
                    if (!string.IsNullOrEmpty(p.Audio)) keep.Add(p.Audio);
                }
                foreach (FileInfo f in new DirectoryInfo(Folder).GetFiles())
                {
                    if (keep.Contains(f.Name)) continue;
                    if ((DateTime.Now - f.LastWriteTime).TotalMinutes > 1) Delete(f.Name);
                }
            }
            catch (Exception e) { Plugin.Log.LogInfo("Clips: couldn't tidy the clips folder: " + e.Message); }
        }

        /// <summary>
        /// Sheet textures by file name, holding at most LoadedLimit entries; Forget destroys a
        /// texture when it leaves.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Loaded = new Dictionary<string, Texture2D>();

        private const int LoadedLimit = 6;

        internal static Texture2D Sheet(PhotoFile photo)
        {
            if (!Has(photo)) return null;
            // A cached entry whose texture was destroyed reads as null and gets loaded again.
            if (Loaded.TryGetValue(photo.Clip, out Texture2D tex) && tex != null) return tex;

            string path = Path.Combine(Folder, photo.Clip);
            if (!File.Exists(path)) return null;
            try
            {
                // The 2 × 2 size is only a start, because LoadImage resizes the texture to the
                // image.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = photo.Clip, hideFlags = HideFlags.HideAndDontSave };
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) { UnityEngine.Object.Destroy(tex); return null; }
                Forget(photo.Clip);
                while (Loaded.Count >= LoadedLimit)
                {
                    string old = Loaded.Keys.FirstOrDefault(k => !Shown(Loaded[k]));
                    if (old == null) break;
                    Forget(old);
                }
                Loaded[photo.Clip] = tex;
                return tex;
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("Clips: couldn't load " + photo.Clip + ": " + e.Message);
                return null;
            }
        }

        private static bool Shown(Texture2D tex)
        {
            if (tex == null) return false;
            foreach (RawImage p in UnityEngine.Object.FindObjectsOfType<RawImage>(true))
                if (p != null && p.texture == tex) return true;
            return false;
        }

        private static void Forget(string name)
        {
            if (name == null || !Loaded.TryGetValue(name, out Texture2D tex)) return;
            Loaded.Remove(name);
            if (tex != null) UnityEngine.Object.Destroy(tex);
        }

        internal static bool ShowStatic(RawImage picture, PhotoFile photo)
        {
            return Has(photo) && ShowStatic(picture, Sheet(photo), photo.Frames, photo.Columns);
        }

        /// <summary>
        /// Shows one frame about 65% of the way in. With 30 frames, frame 19 in column 3 and row 2
        /// of 4 gives a uvRect at x = 0.375, y = 0.25 with size 0.125 by 0.25.
        /// </summary>
        internal static bool ShowStatic(RawImage picture, Texture2D sheet, int frames, int columns)
        {
            if (picture == null || sheet == null || frames < 1 || columns < 1) return false;
            // May have been playing before.
            var existing = picture.GetComponent<ClipPlayer>();
            // A leftover ClipPlayer would keep moving uvRect, so it is removed first.
            if (existing != null) UnityEngine.Object.Destroy(existing);

            int rows = Mathf.Max(1, (frames + columns - 1) / columns);
            int end = Mathf.Clamp(Mathf.RoundToInt((frames - 1) * 0.65f), 0, frames - 1);
            float cw = 1f / columns;
            float ch = 1f / rows;
            picture.texture = sheet;
            picture.uvRect = new Rect((end % columns) * cw, 1f - ((end / columns) + 1) * ch, cw, ch);
            picture.enabled = true;
            return true;
        }

        internal static bool Play(RawImage picture, PhotoFile photo, bool loop = true, bool withAudio = true)
        {
            if (!Has(photo)) return false;
            // The audio file is read only when withAudio is set.
            return Play(picture, Sheet(photo), photo.Frames, photo.Columns, photo.Fps, loop, withAudio ? ClipAudio.ReadFileBytes(photo) : null);
        }

        internal static bool Play(RawImage picture, Texture2D sheet, int frames, int columns, int fps, bool loop = true, byte[] audioBytes = null)
        {
            if (picture == null || sheet == null || frames < 2 || columns < 1) return false;
            int rows = Mathf.Max(1, (frames + columns - 1) / columns);
            picture.texture = sheet;
            picture.enabled = true;
            // An existing player is reused and restarted with the new settings.
            var player = picture.GetComponent<ClipPlayer>() ?? picture.gameObject.AddComponent<ClipPlayer>();
            // fps is clamped to 1 to 30, as SaveCrewSheet also does.
            player.Set(picture, frames, columns, rows, Mathf.Clamp(fps, 1, 30), loop, audioBytes);
            return true;
        }
    }
}
