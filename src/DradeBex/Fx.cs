using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DradeBex {

	// The kit's moving parts: a tween runner stepped once a frame on unscaled time, so effects run
	// on while the game is paused; the text effects (typewriter, number roll, decrypt, glitch); the
	// motion effects (stamp, burst, shake, punch, flash); the easing curves; and the two rigs a
	// screen keeps, corner brackets and the CRT. Mode sets how much of it plays: Full is all of it,
	// Reduced leaves out shake, burst and glitch, Off lands every effect on its end state at once.
	internal static class Fx {
		internal static FxMode Mode;
		internal static bool CrtOn = true;
		internal static float CrtStrength = 0.6f;

		// Text shown whole: the count TMP treats as no limit.
		const int All = 99999;
		const string Scramble = "#$%&*+/<=>?@0123456789ABCDEF";

		enum Kind {
			Tween,
			Type,
			Roll,
			Decrypt,
			Nudge,
			Punch
		}

		sealed class Tween {
			internal Object Owner;
			internal bool Owned;
			internal Kind Kind;
			internal float Seconds;
			internal float Delay;
			internal float Elapsed;
			internal Ease Ease;
			internal Action<float> Step;
			internal Action Then;
			// Puts back what a nudge or punch moved when it is cut short.
			internal Action Undo;
			internal Vector3 Rest;
			internal bool Done;
		}

		static readonly List<Tween> Tweens = new List<Tween>();
		static readonly List<Brackets> Rigs = new List<Brackets>();
		static readonly List<Crt> Tubes = new List<Crt>();

		internal static bool Full {
			get { return Mode == FxMode.Full; }
		}

		/// <summary>
		/// Calls step with the eased progress, 0 to 1, every frame for the given seconds after the
		/// delay; the last call is step(1), then then runs. A tween whose owner is destroyed is
		/// dropped without its then; a null owner never is. With Mode Off step(1) and then run at
		/// once.
		/// </summary>
		internal static void Run(Object owner, float seconds, Action<float> step, Ease ease = Ease.Linear, float delay = 0f, Action then = null) {
			Add(owner, Kind.Tween, seconds, step, ease, delay, then);
		}

		// Drops the owner's tweens without finishing them. Nudges and punches put back what they moved.
		internal static void CancelAll(Object owner) {
			foreach (Tween tween in Tweens.ToArray())
				if (ReferenceEquals(tween.Owner, owner))
					Drop(tween);
		}

		internal static void Tick() {
			float dt = Time.unscaledDeltaTime;
			// Tweens added by a step or a then join this list and start next frame.
			foreach (Tween tween in Tweens.ToArray()) {
				if (tween.Done)
					continue;
				if (tween.Owned && tween.Owner == null) {
					tween.Done = true;
					Tweens.Remove(tween);
					continue;
				}
				tween.Elapsed += dt;
				if (tween.Elapsed < tween.Delay)
					continue;
				float t = tween.Seconds <= 0f ? 1f : Mathf.Clamp01((tween.Elapsed - tween.Delay) / tween.Seconds);
				if (t >= 1f) {
					Finish(tween);
					continue;
				}
				try {
					if (tween.Step != null)
						tween.Step(Evaluate(tween.Ease, t));
				} catch (Exception error) {
					Fail(tween, error);
				}
			}
			TickRigs();
		}

		// ------------------------------------------------------------ text

		/// <summary>
		/// Types the label's text out at speed characters a second after the delay, through
		/// maxVisibleCharacters. With clickEvery above 0 a key click sounds every that many
		/// characters, at the given volume.
		/// </summary>
		internal static void Type(TMP_Text label, float speed, float delay = 0f, int clickEvery = 0, Action then = null, float volume = 0.25f) {
			if (label == null)
				return;
			Drop(label, Kind.Type);
			int total = label.text != null ? label.text.Length : 0;
			if (Mode == FxMode.Off || total == 0 || speed <= 0f) {
				label.maxVisibleCharacters = All;
				if (then != null)
					then();
				return;
			}
			label.maxVisibleCharacters = 0;
			int shown = 0;
			Add(label, Kind.Type, total / speed, t => {
				if (t >= 1f) {
					label.maxVisibleCharacters = All;
					return;
				}
				int count = Mathf.FloorToInt(total * t);
				if (count == shown)
					return;
				if (clickEvery > 0 && count / clickEvery > shown / clickEvery)
					Sfx.Play(Cue.Key, volume, 1f);
				shown = count;
				label.maxVisibleCharacters = count;
			}, Ease.Linear, delay, then);
		}

		internal static bool IsTyping(TMP_Text label) {
			return Has(label, Kind.Type);
		}

		/// <summary>
		/// Counts the label from one number to another over the given seconds, written through
		/// format. With ticks a tick sounds as the number moves, at most every 0.04 s.
		/// </summary>
		internal static void Roll(TMP_Text label, float from, float to, float seconds, string format, bool ticks = false) {
			if (label == null)
				return;
			Drop(label, Kind.Roll);
			if (Mode == FxMode.Off || seconds <= 0f || from == to) {
				label.SetText(format, to);
				return;
			}
			float shown = from;
			float ticked = -1f;
			label.SetText(format, from);
			Add(label, Kind.Roll, seconds, t => {
				float value = t >= 1f ? to : Mathf.Round(Mathf.Lerp(from, to, t));
				if (value == shown)
					return;
				shown = value;
				label.SetText(format, value);
				if (ticks && t < 1f && Time.unscaledTime - ticked >= 0.04f) {
					ticked = Time.unscaledTime;
					Sfx.Play(Cue.Tick, 0.35f, to > from ? 1.1f : 0.9f);
				}
			}, Ease.Linear, 0f, null);
		}

		internal static bool Rolling(TMP_Text label) {
			return Has(label, Kind.Roll);
		}

		// Scrambles the label and lets the new text settle in from the left over the given seconds.
		internal static void Decrypt(TMP_Text label, string text, float seconds) {
			if (label == null)
				return;
			Drop(label, Kind.Decrypt);
			if (Mode == FxMode.Off || seconds <= 0f || string.IsNullOrEmpty(text)) {
				label.text = text;
				return;
			}
			char[] shown = new char[text.Length];
			Add(label, Kind.Decrypt, seconds, t => {
				if (t >= 1f) {
					label.text = text;
					return;
				}
				int settled = Mathf.FloorToInt(text.Length * t);
				for (int i = 0; i < text.Length; i++)
					shown[i] = i < settled || text[i] == ' ' ? text[i] : Scramble[UnityEngine.Random.Range(0, Scramble.Length)];
				label.text = new string(shown);
			}, Ease.Linear, 0f, null);
		}

		internal static bool IsDecrypting(TMP_Text label) {
			return Has(label, Kind.Decrypt);
		}

		// Lands the label's typing, roll and decrypt on their end text now.
		internal static void Skip(TMP_Text label) {
			foreach (Tween tween in Tweens.ToArray())
				if (!tween.Done && ReferenceEquals(tween.Owner, label) && (tween.Kind == Kind.Type || tween.Kind == Kind.Roll || tween.Kind == Kind.Decrypt))
					Finish(tween);
		}

		// Tears the label sideways for a moment, only under full effects.
		internal static void Glitch(TMP_Text label, float seconds) {
			if (label == null || Mode != FxMode.Full)
				return;
			Nudge(label.rectTransform, seconds, t => new Vector2(UnityEngine.Random.Range(-4f, 4f), 0f));
		}

		// ------------------------------------------------------------ motion

		/// <summary>
		/// Slams a framed word onto parent at a point measured from its centre, holds it, fades it
		/// and destroys it.
		/// </summary>
		internal static void Stamp(RectTransform parent, string word, Color colour, float size, float hold, Vector2 at) {
			if (parent == null || Mode == FxMode.Off)
				return;
			GameObject go = new GameObject("Stamp", typeof(RectTransform));
			RectTransform rect = (RectTransform)go.transform;
			rect.SetParent(parent, false);
			rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
			rect.anchoredPosition = at;
			rect.localRotation = Quaternion.Euler(0f, 0f, 4f);
			CanvasGroup group = go.AddComponent<CanvasGroup>();
			group.blocksRaycasts = false;
			group.alpha = 0f;

			GameObject wordObject = new GameObject("Word", typeof(RectTransform));
			wordObject.transform.SetParent(rect, false);
			TextMeshProUGUI label = wordObject.AddComponent<TextMeshProUGUI>();
			if (UiKit.Font != null)
				label.font = UiKit.Font;
			label.fontSize = size;
			label.color = colour;
			label.alignment = TextAlignmentOptions.Center;
			label.raycastTarget = false;
			label.text = word;
			Vector2 needs = label.GetPreferredValues(word);
			rect.sizeDelta = new Vector2(Mathf.Max(needs.x, size) + size * 1.2f, size * 1.8f);
			Stretch(label.rectTransform);
			UiKit.SoftFrame(rect, colour, Mathf.Max(2f, size / 12f));

			const float slam = 0.15f;
			const float fade = 0.25f;
			float total = slam + Mathf.Max(0f, hold) + fade;
			bool full = Mode == FxMode.Full;
			Add(go, Kind.Tween, total, t => {
				float time = t * total;
				float k = time < slam ? OutCubic(time / slam) : 1f;
				float scale = full ? Mathf.Lerp(1.8f, 1f, k) : 1f;
				rect.localScale = new Vector3(scale, scale, 1f);
				group.alpha = time < slam ? k : 1f - Mathf.Clamp01((time - slam - hold) / fade);
			}, Ease.Linear, 0f, () => Object.Destroy(go));
		}

		// Throws count sparks out from the middle of at, up to reach across. Gold sparks twinkle
		// and last longer.
		internal static void Burst(RectTransform at, Color colour, int count, float reach, bool gold = false) {
			if (at == null || Mode != FxMode.Full || count <= 0)
				return;
			GameObject go = new GameObject("Burst", typeof(RectTransform));
			RectTransform root = (RectTransform)go.transform;
			root.SetParent(at, false);
			root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
			root.sizeDelta = Vector2.zero;
			root.anchoredPosition = Vector2.zero;
			Image[] sparks = new Image[count];
			Vector2[] ways = new Vector2[count];
			for (int i = 0; i < count; i++) {
				GameObject sparkObject = new GameObject("Spark", typeof(RectTransform));
				sparkObject.transform.SetParent(root, false);
				Image spark = sparkObject.AddComponent<Image>();
				spark.color = colour;
				spark.raycastTarget = false;
				float side = gold ? 8f : 6f;
				spark.rectTransform.sizeDelta = new Vector2(side, side);
				float angle = (i + UnityEngine.Random.Range(0f, 0.6f)) / count * Mathf.PI * 2f;
				float distance = reach * 0.5f * UnityEngine.Random.Range(0.6f, 1f);
				ways[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
				sparks[i] = spark;
			}
			Add(go, Kind.Tween, gold ? 0.7f : 0.45f, t => {
				for (int i = 0; i < count; i++) {
					Image spark = sparks[i];
					if (spark == null)
						continue;
					spark.rectTransform.anchoredPosition = ways[i] * t;
					float size = 1f - 0.6f * t;
					spark.rectTransform.localScale = new Vector3(size, size, 1f);
					float alpha = colour.a * (1f - t);
					if (gold)
						alpha *= 0.6f + 0.4f * Mathf.Sin(t * 40f + i);
					spark.color = new Color(colour.r, colour.g, colour.b, alpha);
				}
			}, Ease.OutCubic, 0f, () => Object.Destroy(go));
		}

		// Shakes the rect by up to amplitude pixels, frequency times a second, dying away over the seconds.
		internal static void Shake(RectTransform rect, float amplitude, float seconds, float frequency) {
			if (rect == null || Mode != FxMode.Full)
				return;
			Nudge(rect, seconds, t => {
				float fade = amplitude * (1f - t);
				float phase = t * seconds * frequency * Mathf.PI * 2f;
				return new Vector2(Mathf.Sin(phase) * fade, Mathf.Cos(phase * 1.3f) * fade * 0.5f);
			});
		}

		// Swells the rect's scale by amount and lets it wobble back over the seconds, vibrato half-waves
		// in all. Reduced effects punch at half the amount.
		internal static void Punch(RectTransform rect, float amount, float seconds, float vibrato) {
			if (rect == null || Mode == FxMode.Off)
				return;
			Vector3 rest = rect.localScale;
			// A punch still running on the rect gives back its resting scale, so quick repeats
			// don't grow it.
			foreach (Tween running in Tweens.ToArray())
				if (!running.Done && running.Kind == Kind.Punch && ReferenceEquals(running.Owner, rect)) {
					rest = running.Rest;
					running.Done = true;
					Tweens.Remove(running);
				}
			float swell = Mode == FxMode.Full ? amount : amount * 0.5f;
			Tween tween = Add(rect, Kind.Punch, seconds, t => {
				float k = t >= 1f ? 1f : 1f + swell * (1f - t) * Mathf.Sin(t * Mathf.PI * Mathf.Max(1f, vibrato) * 0.5f);
				rect.localScale = rest * k;
			}, Ease.Linear, 0f, null);
			if (tween != null) {
				tween.Rest = rest;
				tween.Undo = () => rect.localScale = rest;
			}
		}

		// Lights the graphic in colour at strength alpha and fades it out over the seconds. With white
		// it starts white and cools to the colour.
		internal static void Flash(Graphic target, Color colour, float strength, float seconds, bool white) {
			if (target == null)
				return;
			Add(target, Kind.Tween, seconds, t => {
				Color tint = white ? Color.Lerp(Color.white, colour, t) : colour;
				target.color = new Color(tint.r, tint.g, tint.b, strength * (1f - t));
			}, Ease.OutCubic, 0f, null);
		}

		// ------------------------------------------------------------ easing

		internal static float OutCubic(float t) {
			t = 1f - Mathf.Clamp01(t);
			return 1f - t * t * t;
		}

		internal static float InCubic(float t) {
			t = Mathf.Clamp01(t);
			return t * t * t;
		}

		internal static float InOutSine(float t) {
			return 0.5f - 0.5f * Mathf.Cos(Mathf.Clamp01(t) * Mathf.PI);
		}

		// Runs a little past 1 before settling on it.
		internal static float OutBack(float t) {
			return Back(t, 1.70158f);
		}

		static float Back(float t, float overshoot) {
			t = Mathf.Clamp01(t) - 1f;
			return 1f + t * t * ((overshoot + 1f) * t + overshoot);
		}

		static float Evaluate(Ease ease, float t) {
			switch (ease) {
				case Ease.OutCubic:
					return OutCubic(t);
				case Ease.InCubic:
					return InCubic(t);
				case Ease.OutBack:
					return OutBack(t);
				case Ease.InOutSine:
					return InOutSine(t);
				case Ease.Smooth:
					return t * t * (3f - 2f * t);
				case Ease.Overshoot:
					return Back(t, 3f);
				// Front moves most early on, Back most at the end.
				case Ease.Front:
					return 1f - (1f - t) * (1f - t);
				case Ease.Back:
					return t * t;
				default:
					return t;
			}
		}

		// ------------------------------------------------------------ rigs

		// Corner brackets of colour: arms arm long and thickness thick, sitting pad outside the rect
		// they attach to. They land from spread further out, and breathe out by up to spread.
		internal static Brackets NewBrackets(Color colour, float arm, float thickness, float pad, float spread) {
			return new Brackets(colour, arm, thickness, pad, spread);
		}

		// A CRT over rect: a faint tint of colour, grain that flickers, a rolling bar, and a tear on
		// GlitchNow. Shown while CrtOn and effects aren't off, at CrtStrength.
		internal static Crt NewCrt(RectTransform rect, Color tint) {
			Crt crt = new Crt(rect, tint);
			Tubes.Add(crt);
			return crt;
		}

		internal sealed class Brackets {
			internal bool Breathe;
			readonly Color _colour;
			readonly float _arm;
			readonly float _thickness;
			readonly float _pad;
			readonly float _spread;
			RectTransform _root;
			float _landing;

			internal Brackets(Color colour, float arm, float thickness, float pad, float spread) {
				_colour = colour;
				_arm = arm;
				_thickness = thickness;
				_pad = pad;
				_spread = spread;
			}

			// Moves the brackets onto rect, above its content; with animate they close in on it.
			internal void Attach(RectTransform rect, bool animate) {
				if (rect == null)
					return;
				if (_root == null)
					Build();
				_root.SetParent(rect, false);
				_root.SetAsLastSibling();
				_root.gameObject.SetActive(true);
				CancelAll(_root);
				_landing = 0f;
				if (animate && Mode != FxMode.Off)
					Run(_root, 0.15f, t => _landing = _spread * (1f - t), Ease.OutCubic);
				Place();
				if (!Rigs.Contains(this))
					Rigs.Add(this);
			}

			internal void Hide() {
				if (_root != null)
					_root.gameObject.SetActive(false);
			}

			// False once the rect they sat on is gone.
			internal bool Tick() {
				if (_root == null)
					return false;
				if (_root.gameObject.activeSelf)
					Place();
				return true;
			}

			void Place() {
				float breath = Breathe && Mode == FxMode.Full ? _spread * 0.5f * (1f - Mathf.Cos(Time.unscaledTime * Mathf.PI * 2f / 1.4f)) : 0f;
				float outset = _pad + _landing + breath;
				_root.offsetMin = new Vector2(-outset, -outset);
				_root.offsetMax = new Vector2(outset, outset);
			}

			void Build() {
				GameObject go = new GameObject("Brackets", typeof(RectTransform));
				_root = (RectTransform)go.transform;
				_root.anchorMin = Vector2.zero;
				_root.anchorMax = Vector2.one;
				_root.pivot = new Vector2(0.5f, 0.5f);
				for (int corner = 0; corner < 4; corner++) {
					Vector2 at = new Vector2(corner % 2, corner / 2);
					Arm(at, new Vector2(_arm, _thickness));
					Arm(at, new Vector2(_thickness, _arm));
				}
			}

			void Arm(Vector2 corner, Vector2 size) {
				GameObject go = new GameObject("Arm", typeof(RectTransform));
				go.transform.SetParent(_root, false);
				Image arm = go.AddComponent<Image>();
				arm.color = _colour;
				arm.raycastTarget = false;
				RectTransform rect = arm.rectTransform;
				rect.anchorMin = rect.anchorMax = rect.pivot = corner;
				rect.anchoredPosition = Vector2.zero;
				rect.sizeDelta = size;
			}
		}

		internal sealed class Crt {
			readonly RectTransform _glass;
			readonly Image _tint;
			readonly RawImage _grain;
			readonly RawImage _bar;
			readonly Color _colour;
			readonly List<RectTransform> _adopted = new List<RectTransform>();
			float _roll;

			internal Crt(RectTransform rect, Color tint) {
				_colour = tint;
				GameObject go = new GameObject("CRT", typeof(RectTransform));
				_glass = (RectTransform)go.transform;
				_glass.SetParent(rect, false);
				Stretch(_glass);
				_tint = Layer("Tint").gameObject.AddComponent<Image>();
				_grain = Layer("Grain").gameObject.AddComponent<RawImage>();
				_grain.texture = UiKit.Noise();
				_bar = Layer("Bar").gameObject.AddComponent<RawImage>();
				_bar.texture = UiKit.Band();
				_bar.rectTransform.sizeDelta = new Vector2(0f, 120f);
				_tint.raycastTarget = _grain.raycastTarget = _bar.raycastTarget = false;
				Paint(0f);
			}

			/// <summary>
			/// Takes in what was just drawn under content: the tube moves back on top of it, and
			/// GlitchNow tears it. Call again after content gets new children.
			/// </summary>
			internal void Adopt(Transform content) {
				if (_glass == null || content == null)
					return;
				_adopted.RemoveAll(rect => rect == null);
				RectTransform rect = content as RectTransform;
				if (rect != null && rect != _glass && !_adopted.Contains(rect))
					_adopted.Add(rect);
				_glass.SetAsLastSibling();
			}

			// A burst of static: the adopted content tears sideways for a moment.
			internal void GlitchNow() {
				if (_glass == null || !CrtOn || Mode != FxMode.Full)
					return;
				float reach = 8f * CrtStrength;
				foreach (RectTransform rect in _adopted.ToArray())
					if (rect != null)
						Nudge(rect, 0.18f, t => new Vector2(UnityEngine.Random.Range(-reach, reach), 0f));
				_roll = UnityEngine.Random.value;
			}

			// False once the screen it sat on is gone.
			internal bool Tick() {
				if (_glass == null)
					return false;
				bool on = CrtOn && Mode != FxMode.Off && CrtStrength > 0f;
				if (_glass.gameObject.activeSelf != on)
					_glass.gameObject.SetActive(on);
				if (on)
					Paint(Time.unscaledDeltaTime);
				return true;
			}

			void Paint(float dt) {
				float strength = CrtStrength;
				bool full = Mode == FxMode.Full;
				_tint.color = new Color(_colour.r, _colour.g, _colour.b, 0.04f * strength);
				float flicker = full ? UnityEngine.Random.Range(0.7f, 1f) : 0.85f;
				_grain.color = new Color(1f, 1f, 1f, 0.06f * strength * flicker);
				if (full)
					_grain.uvRect = new Rect(UnityEngine.Random.value, UnityEngine.Random.value, 4f, 4f);
				// The bar rolls top to bottom every six seconds, only under full effects.
				_bar.enabled = full;
				_roll = Mathf.Repeat(_roll + dt / 6f, 1f);
				float y = 1.1f - 1.2f * _roll;
				RectTransform bar = _bar.rectTransform;
				bar.anchorMin = new Vector2(0f, y);
				bar.anchorMax = new Vector2(1f, y);
				_bar.color = new Color(_colour.r, _colour.g, _colour.b, 0.05f * strength);
			}

			RectTransform Layer(string name) {
				GameObject go = new GameObject(name, typeof(RectTransform));
				RectTransform rect = (RectTransform)go.transform;
				rect.SetParent(_glass, false);
				Stretch(rect);
				return rect;
			}
		}

		// ------------------------------------------------------------ runner

		static Tween Add(Object owner, Kind kind, float seconds, Action<float> step, Ease ease, float delay, Action then) {
			Tween tween = new Tween {
				Owner = owner,
				Owned = !ReferenceEquals(owner, null),
				Kind = kind,
				Seconds = seconds,
				Delay = delay,
				Ease = ease,
				Step = step,
				Then = then
			};
			if (Mode == FxMode.Off) {
				tween.Done = true;
				Complete(tween);
				return null;
			}
			Tweens.Add(tween);
			return tween;
		}

		static void Finish(Tween tween) {
			tween.Done = true;
			Tweens.Remove(tween);
			Complete(tween);
		}

		static void Complete(Tween tween) {
			try {
				if (tween.Step != null)
					tween.Step(1f);
				if (tween.Then != null)
					tween.Then();
			} catch (Exception error) {
				Fail(tween, error);
			}
		}

		static void Drop(Tween tween) {
			tween.Done = true;
			Tweens.Remove(tween);
			if (tween.Undo != null && !(tween.Owned && tween.Owner == null))
				tween.Undo();
		}

		static void Drop(Object owner, Kind kind) {
			foreach (Tween tween in Tweens.ToArray())
				if (!tween.Done && tween.Kind == kind && ReferenceEquals(tween.Owner, owner))
					Drop(tween);
		}

		static bool Has(Object owner, Kind kind) {
			if (owner == null)
				return false;
			foreach (Tween tween in Tweens)
				if (!tween.Done && tween.Kind == kind && ReferenceEquals(tween.Owner, owner))
					return true;
			return false;
		}

		static void Fail(Tween tween, Exception error) {
			tween.Done = true;
			Tweens.Remove(tween);
			if (UiKit.Log != null)
				UiKit.Log("Fx: an effect failed and was dropped: " + error.Message);
		}

		// Moves the rect by offset(t) on top of wherever it is, and takes the move back at the end.
		static void Nudge(RectTransform rect, float seconds, Func<float, Vector2> offset) {
			if (rect == null)
				return;
			Vector2 applied = Vector2.zero;
			Tween tween = Add(rect, Kind.Nudge, seconds, t => {
				Vector2 next = t >= 1f ? Vector2.zero : offset(t);
				rect.anchoredPosition += next - applied;
				applied = next;
			}, Ease.Linear, 0f, null);
			if (tween != null)
				tween.Undo = () => {
					rect.anchoredPosition -= applied;
					applied = Vector2.zero;
				};
		}

		static void TickRigs() {
			Rigs.RemoveAll(rig => !rig.Tick());
			Tubes.RemoveAll(tube => !tube.Tick());
		}

		static void Stretch(RectTransform rect) {
			rect.anchorMin = Vector2.zero;
			rect.anchorMax = Vector2.one;
			rect.offsetMin = Vector2.zero;
			rect.offsetMax = Vector2.zero;
		}
	}
}
