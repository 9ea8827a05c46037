/*
 * Generates the kit's sound effects in code and plays them through audio sources added to a host
 * object. Cue clips are built on demand by Synth, which writes tones one after another into a mono
 * buffer, and are cached so each is made once. Play and Hover pass a clip to Voice, which rotates
 * through a small pool of sources with PlayOneShot. Hum and Tick drive a separate looping source:
 * Hum sets a target level and fade rate, and Tick, called each frame, moves the level toward it
 * and stops the loop once silent. Nothing plays until Attach has created the sources.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DradeBex {

	// The kit's sounds. There are no sound files: each cue is a few short tones, sweeps or noise
	// bursts made in code on first use and kept, played through AudioSources on the transform
	// given to Attach. Volume and HoverSounds come from the settings.
	internal static class Sfx {
		/// <summary>
		/// Multiplies every one-shot's level and, on each Tick, the hum's; Voice skips any play
		/// whose volume times this is zero or less.
		/// </summary>
		internal static float Volume = 1f;
		/// <summary>
		/// Gates only Hover; Play ignores it.
		/// </summary>
		internal static bool HoverSounds = true;

		/// <summary>
		/// Sample rate of every clip made here; the hum clip is exactly this many samples, one
		/// second long.
		/// </summary>
		const int Rate = 22050;
		// The hum at full fade-in, before Volume.
		const float HumLevel = 0.12f;
		/// <summary>
		/// Size of the rotating one-shot pool; the fifth play lands on the source used four plays
		/// earlier.
		/// </summary>
		const int Voices = 4;

		/// <summary>
		/// Noise ignores the tone's frequencies, which is why noise cues pass zero.
		/// </summary>
		enum Wave {
			Sine,
			Square,
			Triangle,
			Noise
		}

		/// <summary>
		/// A cached clip that Unity has destroyed compares equal to null, and Clip rebuilds it.
		/// </summary>
		static readonly Dictionary<Cue, AudioClip> Clips = new Dictionary<Cue, AudioClip>();
		static AudioClip _hover;
		static AudioClip _hum;
		static AudioSource[] _voices;
		/// <summary>
		/// Stays in 0 to Voices - 1 because Voice wraps it with the modulus.
		/// </summary>
		static int _next;
		static AudioSource _humSource;
		/// <summary>
		/// True from Hum starting the loop until Tick stops it; Tick does nothing while it is
		/// false.
		/// </summary>
		static bool _humming;
		/// <summary>
		/// Hum level before Volume, moved toward _humTarget by Tick at _humSpeed per second.
		/// </summary>
		static float _humVolume;
		static float _humTarget;
		static float _humSpeed;
		/// <summary>
		/// Reapplied by every Tick, so a Hum call while already on changes pitch without restarting
		/// the loop.
		/// </summary>
		static float _humPitch = 1f;

		// Puts the sources on host's object, so they live and die with it.
		internal static void Attach(Transform host) {
			if (host == null)
				return;
			GameObject go = host.gameObject;
			// Each call adds a fresh set of sources and drops references to any earlier ones;
			// _next needs no reset since it stays below Voices.
			_voices = new AudioSource[Voices];
			for (int i = 0; i < Voices; i++) {
				AudioSource voice = go.AddComponent<AudioSource>();
				voice.playOnAwake = false;
				_voices[i] = voice;
			}
			_humSource = go.AddComponent<AudioSource>();
			_humSource.playOnAwake = false;
			_humSource.loop = true;
			_humSource.volume = 0f;
			_humming = false;
			_humVolume = 0f;
			_humTarget = 0f;
		}

		// Makes every clip now, so the first play of each doesn't stall a frame.
		internal static void Preload() {
			// Clip caches what it builds, so repeated calls build nothing already cached.
			foreach (Cue cue in Enum.GetValues(typeof(Cue)))
				Clip(cue);
			HoverClip();
			HumClip();
		}

		internal static void Play(Cue cue, float volume = 1f, float pitch = 1f) {
			Voice(Clip(cue), volume, pitch);
		}

		// The soft blip of the pointer reaching a tile, when hover sounds are on.
		internal static void Hover(float volume = 1f) {
			if (HoverSounds)
				Voice(HoverClip(), volume, 1f);
		}

		/// <summary>
		/// Fades a steady hum in at the given pitch, or out, over fade seconds. Calling it again
		/// while on only moves the pitch.
		/// </summary>
		internal static void Hum(bool on, float pitch, float fade) {
			_humTarget = on ? HumLevel : 0f;
			// Speed is level per second over the full 0 to HumLevel range: fade 0.5 gives 0.24, so
			// fading in from silence takes half a second. A zero or negative fade makes the next
			// Tick jump straight to the target.
			_humSpeed = fade > 0f ? HumLevel / fade : float.MaxValue;
			if (!on)
				return;
			_humPitch = pitch;
			// Only a call after a stop starts the source; before Attach there is no source, so
			// just pitch and target are stored.
			if (!_humming && _humSource != null) {
				_humSource.clip = HumClip();
				_humSource.pitch = pitch;
				_humSource.volume = _humVolume * Volume;
				_humSource.Play();
				_humming = true;
			}
		}

		internal static void Tick() {
			if (_humSource == null || !_humming)
				return;
			// Unscaled time keeps the fade running when the time scale is zero; Volume is applied
			// every frame, so a settings change reaches a hum already playing.
			_humVolume = Mathf.MoveTowards(_humVolume, _humTarget, _humSpeed * Time.unscaledDeltaTime);
			_humSource.volume = _humVolume * Volume;
			_humSource.pitch = _humPitch;
			// A Hum(true) arriving mid-fade raises the target again, so the loop keeps going.
			if (_humVolume <= 0f && _humTarget <= 0f) {
				_humSource.Stop();
				_humming = false;
			}
		}

		static void Voice(AudioClip clip, float volume, float pitch) {
			float level = volume * Volume;
			if (level <= 0f || _voices == null || clip == null)
				return;
			AudioSource voice = _voices[_next];
			// The index advances before the null check, so a destroyed source is passed over
			// rather than retried.
			_next = (_next + 1) % Voices;
			// Gone with the object it was attached to.
			if (voice == null)
				return;
			// Pitch belongs to the source, so it also affects anything that source is still
			// playing.
			voice.pitch = pitch;
			voice.PlayOneShot(clip, level);
		}

		static AudioClip Clip(Cue cue) {
			AudioClip clip;
			if (Clips.TryGetValue(cue, out clip) && clip != null)
				return clip;
			// A fixed seed per cue makes its noise the same each time it is built.
			Synth s = new Synth((int)cue + 1);
			switch (cue) {
				case Cue.Tick:
					s.Tone(1800f, 1800f, 0.015f, Wave.Square, 0.3f);
					break;
				case Cue.TickDone:
					s.Tone(1200f, 1200f, 0.05f, Wave.Sine, 0.5f);
					s.Tone(1800f, 1800f, 0.09f, Wave.Sine, 0.5f);
					break;
				case Cue.Scan:
					s.Tone(400f, 1600f, 0.35f, Wave.Sine, 0.4f);
					break;
				case Cue.Injury:
					// Tones are laid end to end, not mixed: the noise burst comes first, then the
					// falling square.
					s.Tone(0f, 0f, 0.08f, Wave.Noise, 0.5f);
					s.Tone(140f, 80f, 0.2f, Wave.Square, 0.4f);
					break;
				case Cue.Notify:
					s.Tone(880f, 880f, 0.08f, Wave.Sine, 0.5f);
					s.Tone(1320f, 1320f, 0.12f, Wave.Sine, 0.5f);
					break;
				case Cue.Tip:
					s.Tone(1046f, 1046f, 0.06f, Wave.Sine, 0.35f);
					s.Tone(1568f, 1568f, 0.09f, Wave.Sine, 0.35f);
					break;
				case Cue.Warning:
					s.Tone(440f, 440f, 0.12f, Wave.Square, 0.35f);
					s.Rest(0.05f);
					s.Tone(440f, 440f, 0.12f, Wave.Square, 0.35f);
					break;
				case Cue.Bleep:
					s.Tone(990f, 990f, 0.06f, Wave.Square, 0.3f);
					break;
				case Cue.LevelUp:
					s.Tone(523f, 523f, 0.07f, Wave.Triangle, 0.5f);
					s.Tone(659f, 659f, 0.07f, Wave.Triangle, 0.5f);
					s.Tone(784f, 784f, 0.07f, Wave.Triangle, 0.5f);
					s.Tone(1046f, 1046f, 0.22f, Wave.Triangle, 0.5f);
					break;
				case Cue.XpDown:
					s.Tone(700f, 300f, 0.2f, Wave.Triangle, 0.45f);
					break;
				case Cue.Collect:
					s.Tone(1318f, 1318f, 0.05f, Wave.Sine, 0.5f);
					s.Tone(1760f, 1760f, 0.12f, Wave.Sine, 0.5f);
					break;
				case Cue.CollectSmall:
					s.Tone(1760f, 1760f, 0.06f, Wave.Sine, 0.4f);
					break;
				case Cue.XpUp:
					s.Tone(500f, 1000f, 0.15f, Wave.Triangle, 0.45f);
					break;
				case Cue.LevelDown:
					s.Tone(784f, 784f, 0.07f, Wave.Triangle, 0.5f);
					s.Tone(659f, 659f, 0.07f, Wave.Triangle, 0.5f);
					s.Tone(523f, 523f, 0.07f, Wave.Triangle, 0.5f);
					s.Tone(392f, 392f, 0.22f, Wave.Triangle, 0.5f);
					break;
				case Cue.Alert:
					for (int i = 0; i < 3; i++) {
						s.Tone(660f, 660f, 0.07f, Wave.Square, 0.3f);
						s.Tone(880f, 880f, 0.07f, Wave.Square, 0.3f);
					}
					break;
				case Cue.Deny:
					s.Tone(180f, 180f, 0.08f, Wave.Square, 0.4f);
					s.Rest(0.03f);
					s.Tone(150f, 150f, 0.14f, Wave.Square, 0.4f);
					break;
				case Cue.Enter:
					s.Tone(300f, 900f, 0.12f, Wave.Sine, 0.45f);
					break;
				case Cue.Leave:
					s.Tone(900f, 300f, 0.12f, Wave.Sine, 0.45f);
					break;
				case Cue.Key:
					s.Tone(0f, 0f, 0.012f, Wave.Noise, 0.4f);
					break;
				case Cue.Purchase:
					s.Tone(880f, 880f, 0.05f, Wave.Square, 0.25f);
					s.Tone(1320f, 1320f, 0.05f, Wave.Square, 0.25f);
					s.Tone(1760f, 1760f, 0.12f, Wave.Square, 0.25f);
					break;
				case Cue.Broadcast:
					s.Tone(600f, 700f, 0.25f, Wave.Square, 0.2f);
					break;
				case Cue.Suit:
					s.Tone(0f, 0f, 0.25f, Wave.Noise, 0.35f);
					s.Tone(220f, 110f, 0.15f, Wave.Triangle, 0.4f);
					break;
				case Cue.Select:
					s.Tone(660f, 660f, 0.05f, Wave.Triangle, 0.45f);
					break;
				case Cue.Press:
					s.Tone(1200f, 1200f, 0.02f, Wave.Square, 0.3f);
					break;
				case Cue.Cancel:
					s.Tone(500f, 350f, 0.08f, Wave.Triangle, 0.45f);
					break;
				case Cue.Tune:
					s.Tone(800f, 1400f, 0.18f, Wave.Triangle, 0.4f);
					break;
				case Cue.Callout:
					s.Tone(1000f, 1000f, 0.06f, Wave.Sine, 0.45f);
					s.Rest(0.03f);
					s.Tone(1000f, 1000f, 0.06f, Wave.Sine, 0.45f);
					break;
				case Cue.Confirm:
					s.Tone(660f, 660f, 0.06f, Wave.Sine, 0.5f);
					s.Tone(990f, 990f, 0.1f, Wave.Sine, 0.5f);
					break;
				case Cue.Critical:
					for (int i = 0; i < 3; i++) {
						s.Tone(220f, 220f, 0.1f, Wave.Square, 0.4f);
						s.Rest(0.04f);
					}
					break;
				case Cue.Error:
					s.Tone(200f, 200f, 0.2f, Wave.Square, 0.4f);
					break;
				case Cue.Reveal:
					s.Tone(600f, 1200f, 0.12f, Wave.Sine, 0.45f);
					s.Tone(1200f, 1200f, 0.1f, Wave.Sine, 0.4f);
					break;
				case Cue.RevealRare:
					s.Tone(784f, 784f, 0.06f, Wave.Sine, 0.45f);
					s.Tone(988f, 988f, 0.06f, Wave.Sine, 0.45f);
					s.Tone(1175f, 1175f, 0.06f, Wave.Sine, 0.45f);
					s.Tone(1568f, 1568f, 0.25f, Wave.Sine, 0.45f);
					break;
				case Cue.Success:
					s.Tone(523f, 523f, 0.08f, Wave.Triangle, 0.5f);
					s.Tone(784f, 784f, 0.08f, Wave.Triangle, 0.5f);
					s.Tone(1046f, 1046f, 0.2f, Wave.Triangle, 0.5f);
					break;
				case Cue.ToggleOn:
					s.Tone(700f, 700f, 0.04f, Wave.Square, 0.3f);
					s.Tone(1050f, 1050f, 0.05f, Wave.Square, 0.3f);
					break;
				case Cue.ToggleOff:
					s.Tone(1050f, 1050f, 0.04f, Wave.Square, 0.3f);
					s.Tone(700f, 700f, 0.05f, Wave.Square, 0.3f);
					break;
				// Any cue without its own case gets this plain 1 kHz blip.
				default:
					s.Tone(1000f, 1000f, 0.05f, Wave.Sine, 0.4f);
					break;
			}
			// Named "Cue " plus the enum name, for example "Cue Tick"; the indexer overwrites a
			// destroyed entry.
			clip = s.Clip("Cue " + cue);
			Clips[cue] = clip;
			return clip;
		}

		static AudioClip HoverClip() {
			if (_hover == null) {
				Synth s = new Synth(0);
				s.Tone(1500f, 1500f, 0.02f, Wave.Sine, 0.25f);
				_hover = s.Clip("Hover");
			}
			return _hover;
		}

		// One second of a low buzz, whole cycles only, so it loops without a click.
		static AudioClip HumClip() {
			if (_hum == null) {
				float[] data = new float[Rate];
				for (int i = 0; i < Rate; i++) {
					float time = (float)i / Rate;
					// Weights 0.7 and 0.3 sum to 1, so samples stay within -1 to 1.
					data[i] = 0.7f * Mathf.Sin(2f * Mathf.PI * 110f * time) + 0.3f * Mathf.Sin(2f * Mathf.PI * 220f * time);
				}
				_hum = AudioClip.Create("Hum", Rate, 1, Rate, false);
				_hum.SetData(data, 0);
			}
			return _hum;
		}

		// Lays tones end to end into one mono clip.
		sealed class Synth {
			readonly List<float> _samples = new List<float>();
			readonly System.Random _noise;

			internal Synth(int seed) {
				_noise = new System.Random(seed);
			}

			// A tone gliding from one frequency to another, with a quick attack and a fading tail.
			internal void Tone(float from, float to, float seconds, Wave wave, float gain) {
				// At least one sample: 0.015 s gives 330.75, rounded to 331.
				int count = Mathf.Max(1, Mathf.RoundToInt(seconds * Rate));
				// Capped at Rate / 500, 44 samples or 2 ms; for 331 samples the quarter, 82,
				// becomes 44. Under four samples it is zero and the ramp is skipped, so nothing
				// divides by zero.
				int attack = Mathf.Min(count / 4, Rate / 500);
				double phase = 0;
				for (int i = 0; i < count; i++) {
					float t = (float)i / count;
					// Phase accumulates the current frequency per sample rather than multiplying
					// by time, so a glide like 400 to 1600 Hz stays continuous.
					phase += Mathf.Lerp(from, to, t) / Rate;
					float cycle = (float)(phase - Math.Floor(phase));
					float value;
					switch (wave) {
						case Wave.Square:
							value = cycle < 0.5f ? 1f : -1f;
							break;
						case Wave.Triangle:
							// Gives 1 at the cycle's start and end and -1 at its middle.
							value = 4f * Mathf.Abs(cycle - 0.5f) - 1f;
							break;
						case Wave.Noise:
							value = (float)(_noise.NextDouble() * 2.0 - 1.0);
							break;
						default:
							value = Mathf.Sin(cycle * Mathf.PI * 2f);
							break;
					}
					// After the attack ramp, level falls linearly from 1 to 0.15 at the tone's
					// end.
					float envelope = i < attack ? (float)i / attack : 1f - 0.85f * Mathf.InverseLerp(attack, count, i);
					// The last few milliseconds close to silence, so tones don't click.
					envelope *= Mathf.Clamp01((count - i) / (Rate * 0.003f));
					// The tail factor spans the last Rate * 0.003, about 66 samples, leaving the
					// final sample near 0.015 of its level.
					_samples.Add(value * envelope * gain);
				}
			}

			internal void Rest(float seconds) {
				int count = Mathf.RoundToInt(seconds * Rate);
				for (int i = 0; i < count; i++)
					_samples.Add(0f);
			}

			/// <summary>
			/// Holds everything Tone and Rest added; each cue uses a new Synth, so clips share no
			/// samples.
			/// </summary>
			internal AudioClip Clip(string name) {
				AudioClip clip = AudioClip.Create(name, _samples.Count, 1, Rate, false);
				clip.SetData(_samples.ToArray(), 0);
				return clip;
			}
		}
	}
}
