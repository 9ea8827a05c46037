/*
 * The sound of clips. Two rings hold the last few seconds at the clip rate ("Clip audio quality":
 * Low 11025, Medium 16000, High 22050, Crystal 32000 Hz, the lobby's choice when the host sent
 * one): one fed with what the audio listener hears, through a small Tap behaviour put on the
 * listener's object, and one fed with the own microphone, through a Harmony postfix on the voice
 * library's microphone capture. Snapshot mixes the end of both for a clip, EncodeAdpcm packs that
 * into a .bca file (a 16-byte header, then 4-bit IMA-ADPCM), and PlayBytes plays such a file back
 * through one shared AudioSource, under a token so a player only stops its own sound. The rings
 * are written from the audio and capture threads, so they are touched only under Gate.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrariDex
{
    internal static class ClipAudio
    {
        /// <summary>
        /// .bca layout, little-endian: "BCAD", int32 sample rate, int32 sample count, int16 first
        /// predictor, byte step index, byte version; then two samples a byte, low nibble first. A
        /// file of 16 bytes or less holds no sound, which is why callers ask for 17.
        /// </summary>
        private const int HeaderBytes = 16;
        private const byte Version = 1;

        /// <summary>
        /// Longest clip is 108 frames at 10 fps, 10.8 s, so 12 s of ring covers any of them.
        /// </summary>
        private const float RingSeconds = 12f;

        /// <summary>
        /// The own-microphone rate when the capture doesn't tell; voice chat captures at 48 kHz.
        /// </summary>
        private const int DefaultMicRate = 48000;

        private static readonly int[] IndexTable = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };

        private static readonly int[] StepTable =
        {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66,
            73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408,
            449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
            2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630,
            9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767,
        };

        private static readonly object Gate = new object();
        private static readonly Ring Game = new Ring();
        private static readonly Ring Mic = new Ring();

        /// <summary>
        /// Copied from the settings and the engine by Tick on the main thread, so the audio and
        /// capture threads never read them there.
        /// </summary>
        private static volatile bool _recording, _mixMic;
        private static volatile int _outputRate, _micRate;
        private static volatile float _voiceLevel;

        private static Tap _tap;
        private static float _nextLook;

        private static AudioSource _source;
        private static AudioClip _clip;
        /// <summary>
        /// The bytes _clip was decoded from, so a loop restarting the same clip doesn't decode again.
        /// </summary>
        private static byte[] _clipBytes;
        /// <summary>
        /// _token is the last token handed out; _playing is the one whose sound _source holds, 0 for
        /// none.
        /// </summary>
        private static int _token, _playing;

        /// <summary>
        /// Silences clip playback without touching "Clip audio volume"; lasts for the session.
        /// </summary>
        internal static bool Muted { get; private set; }

        /// <summary>
        /// Loudness (RMS, 0..1) of the own microphone lately, falling off within a fraction of a
        /// second once it goes quiet; 0 when no microphone is hooked.
        /// </summary>
        internal static float LocalVoiceLevel => _voiceLevel;

        /// <summary>
        /// BaconAudio boosts the microphone before the voice library hands it on, so clips get
        /// the boosted voice when it is loaded.
        /// </summary>
        internal static bool BaconAudioLinked => Chainloader.PluginInfos.ContainsKey("baconaudio");

        /// <summary>
        /// A ring of mono samples at Rate. Add takes input at any rate: when that is higher each
        /// output sample is the mean of the inputs it covers, when lower the last value repeats.
        /// </summary>
        private sealed class Ring
        {
            internal float[] Samples;
            internal int Head;
            internal int Rate;
            private float _sum, _last;
            private int _count;
            private long _acc;

            internal void Reset(int rate)
            {
                Rate = rate;
                Samples = new float[(int)(rate * RingSeconds)];
                Head = 0;
                _sum = _last = 0f;
                _count = 0;
                _acc = 0;
            }

            internal void Add(float sample, int inRate)
            {
                _sum += sample;
                _count++;
                _acc += Rate;
                while (_acc >= inRate)
                {
                    _acc -= inRate;
                    if (_count > 0)
                    {
                        _last = _sum / _count;
                        _sum = 0f;
                        _count = 0;
                    }
                    Samples[Head] = _last;
                    Head = (Head + 1) % Samples.Length;
                }
            }

            /// <summary>
            /// Adds the newest into.Length samples onto into, oldest first.
            /// </summary>
            internal void AddLast(float[] into)
            {
                int n = Math.Min(into.Length, Samples.Length);
                int start = (Head - n + Samples.Length) % Samples.Length;
                for (int i = 0; i < n; i++)
                    into[into.Length - n + i] += Samples[(start + i) % Samples.Length];
            }
        }

        /// <summary>
        /// Sits on the audio listener's object; the engine hands it each block of what the
        /// listener hears, interleaved, on the audio thread. It only reads the block.
        /// </summary>
        internal sealed class Tap : MonoBehaviour
        {
            private void OnAudioFilterRead(float[] data, int channels)
            {
                Feed(Game, data, 0, data != null ? data.Length : 0, channels, _outputRate);
            }
        }

        private static void Feed(Ring ring, float[] data, int offset, int count, int channels, int inRate)
        {
            if (!_recording || data == null || channels < 1 || inRate <= 0) return;
            lock (Gate)
            {
                if (ring.Samples == null) return;
                for (int i = offset; i + channels <= offset + count; i += channels)
                {
                    float sum = 0f;
                    for (int c = 0; c < channels; c++) sum += data[i + c];
                    ring.Add(sum / channels, inRate);
                }
            }
        }

        private static int Rate()
        {
            int lobby = Client.Latest != null ? Client.Latest.ClipAudioQuality : -1;
            ClipAudioQuality quality = lobby >= 0 ? (ClipAudioQuality)lobby
                : Settings.ClipAudioQuality != null ? Settings.ClipAudioQuality.Value : ClipAudioQuality.Medium;
            switch (quality)
            {
                case ClipAudioQuality.Low: return 11025;
                case ClipAudioQuality.High: return 22050;
                case ClipAudioQuality.Crystal: return 32000;
                default: return 16000;
            }
        }

        /// <summary>
        /// A new rate starts both rings over, silent.
        /// </summary>
        private static void EnsureRings()
        {
            int rate = Rate();
            if (Game.Samples != null && Game.Rate == rate) return;
            lock (Gate)
            {
                Game.Reset(rate);
                Mic.Reset(rate);
            }
        }

        /// <summary>
        /// Main thread, every frame: settings copied for the other threads, the Tap put on the
        /// listener (looked for once a second while there is none), the voice level let down.
        /// </summary>
        internal static void Tick()
        {
            _recording = Settings.ClipAudioEnabled.Value;
            _mixMic = _recording && Settings.ClipAudioMic.Value;
            _outputRate = AudioSettings.outputSampleRate;
            EnsureRings();

            if (_tap == null && Time.unscaledTime >= _nextLook)
            {
                _nextLook = Time.unscaledTime + 1f;
                AudioListener listener = Object.FindObjectOfType<AudioListener>();
                if (listener != null) _tap = listener.GetComponent<Tap>() ?? listener.gameObject.AddComponent<Tap>();
            }

            _voiceLevel *= Mathf.Exp(-8f * Time.unscaledDeltaTime);
        }

        /// <summary>
        /// The last seconds of game sound, with the own microphone mixed in when "Record own
        /// microphone" is on, clamped to -1..1; a part older than the ring reaches holds silence.
        /// Null, with rate 0, when "Record clip audio" is off.
        /// </summary>
        internal static float[] Snapshot(float seconds, out int rate)
        {
            rate = 0;
            if (!Settings.ClipAudioEnabled.Value || seconds <= 0f) return null;
            EnsureRings();
            lock (Gate)
            {
                rate = Game.Rate;
                var pcm = new float[Math.Min(Game.Samples.Length, (int)Math.Round(seconds * rate))];
                Game.AddLast(pcm);
                if (Settings.ClipAudioMic.Value) Mic.AddLast(pcm);
                for (int i = 0; i < pcm.Length; i++) pcm[i] = Math.Max(-1f, Math.Min(1f, pcm[i]));
                return pcm;
            }
        }

        /// <summary>
        /// Packs samples (-1..1) as a .bca file; null when there is nothing to pack. Safe on a
        /// worker thread.
        /// </summary>
        internal static byte[] EncodeAdpcm(float[] samples, int rate)
        {
            if (samples == null || samples.Length == 0 || rate <= 0) return null;
            var bytes = new byte[HeaderBytes + (samples.Length + 1) / 2];
            bytes[0] = (byte)'B';
            bytes[1] = (byte)'C';
            bytes[2] = (byte)'A';
            bytes[3] = (byte)'D';
            WriteInt(bytes, 4, rate);
            WriteInt(bytes, 8, samples.Length);
            int predictor = ToShort(samples[0]);
            int index = 0;
            bytes[12] = (byte)predictor;
            bytes[13] = (byte)(predictor >> 8);
            bytes[14] = (byte)index;
            bytes[15] = Version;

            for (int i = 0; i < samples.Length; i++)
            {
                int sample = ToShort(samples[i]);
                int step = StepTable[index];
                int diff = sample - predictor;
                int nibble = 0;
                if (diff < 0) { nibble = 8; diff = -diff; }
                int delta = step >> 3;
                if (diff >= step) { nibble |= 4; diff -= step; delta += step; }
                step >>= 1;
                if (diff >= step) { nibble |= 2; diff -= step; delta += step; }
                step >>= 1;
                if (diff >= step) { nibble |= 1; delta += step; }
                // The encoder tracks exactly what the decoder will rebuild.
                predictor = Math.Max(short.MinValue, Math.Min(short.MaxValue, predictor + ((nibble & 8) != 0 ? -delta : delta)));
                index = Math.Max(0, Math.Min(StepTable.Length - 1, index + IndexTable[nibble]));
                if ((i & 1) == 0) bytes[HeaderBytes + i / 2] = (byte)nibble;
                else bytes[HeaderBytes + i / 2] |= (byte)(nibble << 4);
            }
            return bytes;
        }

        /// <summary>
        /// The rate in a .bca header, 0 when bytes hold no sound.
        /// </summary>
        internal static int ReadSampleRate(byte[] bytes)
        {
            return Valid(bytes) ? ReadInt(bytes, 4) : 0;
        }

        /// <summary>
        /// The photo's .bca from the clips folder, or null when it has none or it doesn't read as one.
        /// </summary>
        internal static byte[] ReadFileBytes(PhotoFile photo)
        {
            if (photo == null || string.IsNullOrEmpty(photo.Audio)) return null;
            string path = Path.Combine(Clips.Folder, photo.Audio);
            try
            {
                byte[] bytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
                return Valid(bytes) ? bytes : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("ClipAudio: couldn't read " + photo.Audio + ": " + e.Message);
                return null;
            }
        }

        private static bool Valid(byte[] bytes)
        {
            return bytes != null && bytes.Length > HeaderBytes && bytes[0] == 'B' && bytes[1] == 'C' && bytes[2] == 'A' && bytes[3] == 'D'
                && ReadInt(bytes, 4) > 0;
        }

        /// <summary>
        /// Rebuilds the samples; a count in the header larger than the data holds is cut to it.
        /// </summary>
        private static float[] Decode(byte[] bytes, out int rate)
        {
            rate = 0;
            if (!Valid(bytes)) return null;
            rate = ReadInt(bytes, 4);
            int count = Math.Min(ReadInt(bytes, 8), (bytes.Length - HeaderBytes) * 2);
            if (count <= 0) return null;
            int predictor = (short)(bytes[12] | (bytes[13] << 8));
            int index = Math.Max(0, Math.Min(StepTable.Length - 1, (int)bytes[14]));
            var samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                int b = bytes[HeaderBytes + i / 2];
                int nibble = (i & 1) == 0 ? b & 0x0F : b >> 4;
                int step = StepTable[index];
                int delta = step >> 3;
                if ((nibble & 4) != 0) delta += step;
                if ((nibble & 2) != 0) delta += step >> 1;
                if ((nibble & 1) != 0) delta += step >> 2;
                predictor = Math.Max(short.MinValue, Math.Min(short.MaxValue, predictor + ((nibble & 8) != 0 ? -delta : delta)));
                index = Math.Max(0, Math.Min(StepTable.Length - 1, index + IndexTable[nibble]));
                samples[i] = predictor / 32768f;
            }
            return samples;
        }

        private static int ToShort(float sample)
        {
            return (int)Math.Round(Math.Max(-1f, Math.Min(1f, sample)) * 32767f);
        }

        private static void WriteInt(byte[] bytes, int at, int value)
        {
            bytes[at] = (byte)value;
            bytes[at + 1] = (byte)(value >> 8);
            bytes[at + 2] = (byte)(value >> 16);
            bytes[at + 3] = (byte)(value >> 24);
        }

        private static int ReadInt(byte[] bytes, int at)
        {
            return bytes[at] | (bytes[at + 1] << 8) | (bytes[at + 2] << 16) | (bytes[at + 3] << 24);
        }

        /// <summary>
        /// Decodes .bca bytes and plays them from the start at speed (pitch, 0.25..2), stopping
        /// whatever clip sound was playing. Returns the token for later calls, 0 when the bytes
        /// hold no sound.
        /// </summary>
        internal static int PlayBytes(byte[] bytes, float speed)
        {
            AudioClip clip = ClipFor(bytes);
            if (clip == null) { Stop(0); return 0; }
            AudioSource source = Source();
            source.Stop();
            source.clip = clip;
            source.pitch = Mathf.Clamp(speed, 0.25f, 2f);
            source.time = 0f;
            ApplyVolume();
            source.Play();
            _playing = ++_token;
            return _playing;
        }

        /// <summary>
        /// Token 0 stops any clip sound; another token stops only its own sound, so a player
        /// being hidden doesn't cut the one that took over.
        /// </summary>
        internal static void Stop(int token = 0)
        {
            if (token != 0 && token != _playing) return;
            if (_source != null) _source.Stop();
            _playing = 0;
        }

        internal static void SetPaused(bool paused)
        {
            if (_source == null || _playing == 0) return;
            if (paused) _source.Pause();
            else _source.UnPause();
        }

        internal static void SetPitch(float speed)
        {
            if (_source != null) _source.pitch = Mathf.Clamp(speed, 0.25f, 2f);
        }

        /// <summary>
        /// Moves the sound to seconds into the clip. A token that no longer holds the sound
        /// starts it again first, and the token to keep is returned; paused stays paused. A
        /// point past the sound's end leaves it stopped.
        /// </summary>
        internal static int SeekSeconds(float seconds, byte[] bytes, float speed, bool paused, int token)
        {
            AudioClip clip = ClipFor(bytes);
            if (clip == null) return 0;
            if (token == 0 || token != _playing || _source == null || _source.clip != clip) token = PlayBytes(bytes, speed);
            else if (!_source.isPlaying && !paused) _source.Play();
            if (seconds >= clip.length) { _source.Stop(); return token; }
            _source.time = Mathf.Max(0f, seconds);
            if (paused) _source.Pause();
            return token;
        }

        internal static void ToggleMute()
        {
            Muted = !Muted;
            ApplyVolume();
        }

        /// <summary>
        /// "Clip audio volume" as 0..1 on the playing source, 0 while muted.
        /// </summary>
        internal static void ApplyVolume()
        {
            if (_source != null) _source.volume = Muted ? 0f : Mathf.Clamp(Settings.ClipAudioVolume.Value, 0, 100) / 100f;
        }

        private static AudioSource Source()
        {
            if (_source != null) return _source;
            var go = new GameObject("BrariDex clip audio");
            Object.DontDestroyOnLoad(go);
            _source = go.AddComponent<AudioSource>();
            return _source;
        }

        private static AudioClip ClipFor(byte[] bytes)
        {
            if (bytes != null && bytes == _clipBytes && _clip != null) return _clip;
            float[] samples = Decode(bytes, out int rate);
            if (samples == null) return null;
            if (_clip != null)
            {
                if (_source != null && _source.clip == _clip) { _source.Stop(); _source.clip = null; }
                Object.Destroy(_clip);
            }
            _clip = AudioClip.Create("BrariDex clip", samples.Length, 1, rate, false);
            _clip.SetData(samples, 0);
            _clipBytes = bytes;
            return _clip;
        }

        /// <summary>
        /// Hooks the voice library's microphone capture (Dissonance's
        /// BasicMicrophoneCapture.ConsumeSamples, handed each block of mono microphone samples).
        /// Without the voice library clips keep game sound only.
        /// </summary>
        internal static void RegisterMicHook(Harmony harmony)
        {
            MethodInfo capture = AccessTools.Method("Dissonance.Audio.Capture.BasicMicrophoneCapture:ConsumeSamples");
            if (capture == null)
            {
                Plugin.Log.LogInfo("ClipAudio: no voice chat microphone to hook, clips keep game sound only");
                return;
            }
            try { harmony.Patch(capture, postfix: new HarmonyMethod(typeof(ClipAudio), nameof(AfterMicSamples))); }
            catch (Exception e) { Plugin.Log.LogWarning("ClipAudio: couldn't hook the microphone: " + e.Message); }
        }

        /// <summary>
        /// Runs on the capture's thread. The capture's rate is read once from its Format.SampleRate.
        /// </summary>
        private static void AfterMicSamples(object __instance, ArraySegment<float> __0)
        {
            if (__0.Array == null || __0.Count == 0) return;
            if (_micRate <= 0) _micRate = MicRate(__instance);
            double sum = 0;
            for (int i = __0.Offset; i < __0.Offset + __0.Count; i++) sum += __0.Array[i] * __0.Array[i];
            float level = (float)Math.Sqrt(sum / __0.Count);
            if (level > _voiceLevel) _voiceLevel = level;
            if (_mixMic) Feed(Mic, __0.Array, __0.Offset, __0.Count, 1, _micRate);
        }

        private static int MicRate(object capture)
        {
            try
            {
                object rate = Traverse.Create(capture).Property("Format").Property("SampleRate").GetValue();
                return rate is int r && r > 0 ? r : DefaultMicRate;
            }
            catch (Exception) { return DefaultMicRate; }
        }
    }
}
