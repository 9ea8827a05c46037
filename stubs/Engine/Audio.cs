// Stand-in for the engine's audio: AudioClip keeps its samples; AudioSource and AudioListener hold
// what is set (Play marks a source playing); each frame the listener's object is handed the
// mono mix of the playing sources (AudioListener.Mix).
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        float[] _data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }
        public AudioDataLoadState loadState { get { return AudioDataLoadState.Loaded; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start > _data.Length) return false;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start > _data.Length) return false;
            Array.Clear(data, 0, data.Length);
            Array.Copy(_data, start, data, 0, Math.Min(data.Length, _data.Length - start));
            return true;
        }

        public bool LoadAudioData() { return true; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float priority { get; set; } = 128f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float time { get { return (float)position; } set { position = value; } }
        public bool isPlaying { get; private set; }
        internal double position;   // kept exact, so one frame's block joins the next

        public void Play() { isPlaying = clip != null; }
        /// <summary>
        /// Does nothing here; Unity plays the given clip once on this source, scaled by
        /// volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void Stop() { isPlaying = false; time = 0f; }
        public void Pause() { isPlaying = false; }
        public void UnPause() { isPlaying = clip != null; }
    }

    public static class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }

        // Each frame: a mono block of the playing sources' clip samples, mixed at their play
        // position, handed to OnAudioFilterRead on the listener's object; sources move on by the
        // block's length.
        internal static void Mix(float deltaTime)
        {
            AudioListener listener = Object.FindObjectOfType<AudioListener>();
            var block = new float[Math.Max(1, (int)Math.Round(deltaTime * AudioSettings.outputSampleRate))];
            foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>())
            {
                AudioClip clip = source.clip;
                if (!source.isPlaying || clip == null || clip.samples == 0) continue;
                var data = new float[clip.samples * clip.channels];
                clip.GetData(data, 0);
                float gain = source.mute ? 0f : source.volume;
                for (int i = 0; i < block.Length; i++)
                {
                    int at = (int)Math.Round((source.position + (double)i / AudioSettings.outputSampleRate * source.pitch) * clip.frequency);
                    if (source.loop) at %= clip.samples;
                    // Only each clip's first channel is read, and spatialBlend, the distances,
                    // AudioListener.volume and AudioListener.pause have no effect, unlike Unity's
                    // mixer.
                    if (at < clip.samples) block[i] += data[at * clip.channels] * gain;
                }
                source.position += (double)block.Length / AudioSettings.outputSampleRate * source.pitch;
                if (source.position >= clip.length) { if (source.loop) source.position %= clip.length; else source.Stop(); }
            }
            if (listener == null || !listener.isActiveAndEnabled) return;
            foreach (MonoBehaviour mb in listener.GetComponents<MonoBehaviour>())
            {
                var m = mb.GetType().GetMethod("OnAudioFilterRead", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                // Unity calls OnAudioFilterRead on the audio thread with the output's channel
                // count; here it runs inside the frame step with one mono channel.
                if (mb.isActiveAndEnabled && m != null) m.Invoke(mb, new object[] { block, 1 });
            }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }

    public class AudioMixer : Object
    {
        /// <summary>
        /// Always false here; Unity sets an exposed mixer parameter and returns true when that
        /// parameter exists.
        /// </summary>
        public bool SetFloat(string name, float value) { return false; }
    }
}
