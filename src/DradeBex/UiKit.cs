using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DradeBex {

	// The kit's groundwork: the font and logger a game hands it, symbols the font may lack, the
	// design-size canvas, small tiling textures made in code, a soft frame, and a pointer test.
	internal static class UiKit {
		internal static TMP_FontAsset Font;
		internal static Action<string> Log;

		// Every screen is laid out on a 1920 x 1080 design.
		const float DesignWidth = 1920f;
		const float DesignHeight = 1080f;

		// Plain stand-ins for the symbols the screens use, for fonts that lack them.
		static readonly Dictionary<char, string> Fallbacks = new Dictionary<char, string> {
			{ '·', "-" },
			{ '×', "x" },
			{ '›', ">" },
			{ '→', "->" },
			{ '▓', "#" },
			{ '▪', "-" },
			{ '▲', "^" },
			{ '▼', "v" },
			{ '◆', "*" },
			{ '★', "*" },
			{ '▶', ">" }
		};
		static readonly HashSet<char> Missing = new HashSet<char>();

		static Texture2D _scanline;
		static Texture2D _noise;
		static Texture2D _band;
		static Texture2D _dotLeader;
		static Texture2D _perforation;
		static Texture2D _hazard;

		// Notes which of the symbols above the font can't draw, so Glyph swaps them.
		internal static void Probe(TMP_FontAsset font) {
			Missing.Clear();
			if (font == null)
				return;
			foreach (char symbol in Fallbacks.Keys)
				if (!font.HasCharacter(symbol))
					Missing.Add(symbol);
			if (Missing.Count > 0 && Log != null)
				Log("UiKit: the font lacks " + new string(new List<char>(Missing).ToArray()) + ", plain stand-ins are used");
		}

		// The symbol as a string, or its plain stand-in when Probe found the font without it.
		internal static string Glyph(char symbol) {
			string stand;
			if (Missing.Contains(symbol) && Fallbacks.TryGetValue(symbol, out stand))
				return stand;
			return symbol.ToString();
		}

		/// <summary>
		/// Scales the canvas from the design size. A screen wider than the design matches its
		/// height and a narrower one its width, so the whole design always fits.
		/// </summary>
		internal static void Fit(CanvasScaler scaler) {
			if (scaler == null)
				return;
			scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			scaler.referenceResolution = new Vector2(DesignWidth, DesignHeight);
			scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
			float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : DesignWidth / DesignHeight;
			scaler.matchWidthOrHeight = aspect >= DesignWidth / DesignHeight ? 1f : 0f;
		}

		// A design-size rect centred in parent, for a screen to lay itself out in.
		internal static RectTransform Root(Transform parent, string name = null) {
			GameObject go = new GameObject(name ?? "Root", typeof(RectTransform));
			RectTransform rect = (RectTransform)go.transform;
			rect.SetParent(parent, false);
			rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
			rect.sizeDelta = new Vector2(DesignWidth, DesignHeight);
			rect.anchoredPosition = Vector2.zero;
			return rect;
		}

		// ------------------------------------------------------------ tiles
		// White on clear, tinted by the image colour and repeated through uvRect.

		// One line in three rows.
		internal static Texture2D Scanline() {
			if (_scanline == null)
				_scanline = Tile("Scanline", 1, 3, false, (x, y) => y == 0 ? 1f : 0f);
			return _scanline;
		}

		// Even grain, the same every run.
		internal static Texture2D Noise() {
			if (_noise == null) {
				System.Random grain = new System.Random(7);
				_noise = Tile("Noise", 64, 64, false, (x, y) => (float)grain.NextDouble());
			}
			return _noise;
		}

		// A soft band across the height, brightest in the middle.
		internal static Texture2D Band() {
			if (_band == null)
				_band = Tile("Band", 1, 32, true, (x, y) => {
					float across = Mathf.Sin(Mathf.PI * (y + 0.5f) / 32f);
					return across * across;
				});
			return _band;
		}

		// One 2 px dot in 8 px.
		internal static Texture2D DotLeader() {
			if (_dotLeader == null)
				_dotLeader = Tile("Dot leader", 8, 2, false, (x, y) => x < 2 ? 1f : 0f);
			return _dotLeader;
		}

		// Paper with a round hole every 12 px.
		internal static Texture2D Perforation() {
			if (_perforation == null)
				_perforation = Tile("Perforation", 12, 4, false, (x, y) => {
					float dx = x + 0.5f - 6f;
					float dy = y + 0.5f - 2f;
					return dx * dx + dy * dy < 2.25f ? 0f : 1f;
				});
			return _perforation;
		}

		// Diagonal stripes, 8 px on and 8 off.
		internal static Texture2D Hazard() {
			if (_hazard == null)
				_hazard = Tile("Hazard", 16, 16, false, (x, y) => (x + y) % 16 < 8 ? 1f : 0f);
			return _hazard;
		}

		/// <summary>
		/// Lines the inside of rect with a width-thick frame of colour, and a fainter one twice as
		/// wide just outside it, so the edge reads soft.
		/// </summary>
		internal static void SoftFrame(RectTransform rect, Color colour, float width) {
			if (rect == null)
				return;
			Color glow = new Color(colour.r, colour.g, colour.b, colour.a * 0.25f);
			Edges(rect, "Frame", colour, 0f, width);
			Edges(rect, "Glow", glow, -2f * width, 2f * width);
		}

		// Whether the mouse is over rect, for a rect on a screen-space overlay canvas.
		internal static bool PointerOver(RectTransform rect) {
			if (rect == null || !rect.gameObject.activeInHierarchy)
				return false;
			Mouse mouse = Mouse.current;
			if (mouse == null)
				return false;
			return RectTransformUtility.RectangleContainsScreenPoint(rect, mouse.position.ReadValue(), null);
		}

		static Texture2D Tile(string name, int width, int height, bool smooth, Func<int, int, float> alpha) {
			Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
			texture.name = name;
			texture.wrapMode = TextureWrapMode.Repeat;
			texture.filterMode = smooth ? FilterMode.Bilinear : FilterMode.Point;
			Color[] pixels = new Color[width * height];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
					pixels[y * width + x] = new Color(1f, 1f, 1f, alpha(x, y));
			texture.SetPixels(pixels);
			texture.Apply();
			return texture;
		}

		// Four bars of thickness along rect's edges, from inset in from them.
		static void Edges(RectTransform rect, string name, Color colour, float inset, float thickness) {
			Bar(rect, name, colour, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(inset, -inset - thickness), new Vector2(-inset, -inset));
			Bar(rect, name, colour, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(inset, inset), new Vector2(-inset, inset + thickness));
			Bar(rect, name, colour, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(inset, inset + thickness), new Vector2(inset + thickness, -inset - thickness));
			Bar(rect, name, colour, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-inset - thickness, inset + thickness), new Vector2(-inset, -inset - thickness));
		}

		static void Bar(RectTransform parent, string name, Color colour, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax) {
			GameObject go = new GameObject(name, typeof(RectTransform));
			go.transform.SetParent(parent, false);
			Image bar = go.AddComponent<Image>();
			bar.color = colour;
			bar.raycastTarget = false;
			RectTransform rect = bar.rectTransform;
			rect.anchorMin = anchorMin;
			rect.anchorMax = anchorMax;
			rect.offsetMin = offsetMin;
			rect.offsetMax = offsetMax;
		}
	}
}
