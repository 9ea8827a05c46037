/*
 * Draws the mod's small icons in code, so no picture ships with it: one white shape per name on a
 * clear ground, made into a sprite once and kept, and tinted by whatever Image shows it. Shapes are
 * built from a few primitives (discs, rings, boxes, strokes, polygons), each pixel sampled four
 * times so the edges come out smooth. Barcode and EmployeeNumber turn a player's id into a stripe
 * texture and a number through a fixed hash, so the same file always reads the same on every
 * machine and every run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrariDex
{
    // The department badges and the small marks (check, star, cursed, diamond, padlock), drawn
    // into textures here.
    internal static class Icons
    {
        private const int Size = 64;

        private static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>();

        // Each department's own colour; the marks and anything unknown take the terminal's.
        private static readonly Dictionary<string, Color> Tints = new Dictionary<string, Color>
        {
            { "Scout", new Color(0.45f, 0.85f, 1.00f) },
            { "Hauler", new Color(0.95f, 0.72f, 0.30f) },
            { "Security", new Color(1.00f, 0.42f, 0.36f) },
            { "Operator", new Color(0.55f, 0.62f, 1.00f) },
            { "Medic", new Color(0.40f, 0.95f, 0.55f) },
            { "Engineer", new Color(1.00f, 0.85f, 0.25f) },
            { "Hacker", new Color(0.78f, 0.45f, 1.00f) },
            { "Unemployed", new Color(0.70f, 0.72f, 0.76f) },
        };

        /// <summary>
        /// Adds the icon as an Image under parent, its top-left corner at x, y and size square.
        /// An unknown name gives an Image with no sprite, which shows as a plain square.
        /// </summary>
        internal static Image Place(Transform parent, string name, float x, float y, float size, Color colour)
        {
            Image image = Ui.Panel(parent, "Icon " + name, colour);
            image.sprite = Draw(name);
            image.preserveAspect = true;
            return Ui.Place(image, x, y, size, size);
        }

        // A department's badge. No department at all wears the Unemployed one; a name that is no
        // department gives null.
        internal static Sprite Department(string name)
        {
            if (string.IsNullOrEmpty(name)) name = Tree.Unemployed;
            return Tints.ContainsKey(name) ? Draw(name) : null;
        }

        internal static Color Tint(string name)
        {
            if (string.IsNullOrEmpty(name)) name = Tree.Unemployed;
            return name != null && Tints.TryGetValue(name, out Color tint) ? tint : Ui.Main;
        }

        /// <summary>
        /// White bars on a clear ground, one texel high: a guard bar at each end and between them
        /// the id's hash, two bits to a bar, each bar one to three texels wide with a texel of gap.
        /// </summary>
        internal static Texture2D Barcode(string id)
        {
            uint hash = Hash(id ?? "");
            var bars = new List<int> { 1, 1 };          // the start guard: bar, gap
            for (int i = 0; i < 16; i++)
            {
                // The hash is stirred every 16 bits, so all 16 bars come from fresh bits.
                if (i == 8) hash = Hash(hash.ToString());
                bars.Add(1 + (int)(hash >> (i % 8 * 2) & 3) % 3);
                bars.Add(1);
            }
            bars.Add(1);                                 // the end guard
            int width = 0;
            foreach (int bar in bars) width += bar;

            var pixels = new Color32[width];
            int x = 0;
            for (int i = 0; i < bars.Count; i++)
            {
                // Even entries are bars, odd ones gaps.
                byte alpha = i % 2 == 0 ? (byte)255 : (byte)0;
                for (int j = 0; j < bars[i]; j++) pixels[x++] = new Color32(255, 255, 255, alpha);
            }
            var texture = new Texture2D(width, 1, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Point;
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            return texture;
        }

        // The file's number: the department's first three letters, or NEW with none, and six
        // digits from the id. Example: "MED-204811".
        internal static string EmployeeNumber(string id, string department)
        {
            string code = string.IsNullOrEmpty(department) ? "NEW"
                : department.Substring(0, Math.Min(3, department.Length)).ToUpperInvariant();
            return code + "-" + (Hash(id ?? "") % 1000000).ToString("000000");
        }

        // FNV-1a: the same on every machine, unlike string.GetHashCode.
        private static uint Hash(string text)
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return hash;
        }

        // ---- drawing ----

        private static Sprite Draw(string name)
        {
            if (name == null) return null;
            if (Made.TryGetValue(name, out Sprite made)) return made;
            Func<float, float, bool> shape = Shape(name);
            if (shape == null) return null;

            var pixels = new Color32[Size * Size];
            for (int py = 0; py < Size; py++)
            {
                for (int px = 0; px < Size; px++)
                {
                    // Four samples a pixel, in a unit square with y up and 0, 0 at the middle.
                    int hits = 0;
                    for (int s = 0; s < 4; s++)
                    {
                        float u = (px + 0.25f + 0.5f * (s % 2)) / Size * 2f - 1f;
                        float v = (py + 0.25f + 0.5f * (s / 2)) / Size * 2f - 1f;
                        if (shape(u, v)) hits++;
                    }
                    pixels[py * Size + px] = new Color32(255, 255, 255, (byte)(hits * 255 / 4));
                }
            }
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            Made[name] = sprite;
            return sprite;
        }

        // Each icon as a test of a point in -1..1, y up.
        private static Func<float, float, bool> Shape(string name)
        {
            switch (name)
            {
                // A compass: a ring and its needle.
                case "Scout":
                    return (x, y) => Ring(x, y, 0f, 0f, 0.78f, 0.12f)
                        || Inside(x, y, new[] { 0f, 0.62f, 0.16f, 0f, 0f, -0.62f, -0.16f, 0f });
                // A crate: a box with a band across it.
                case "Hauler":
                    return (x, y) => (Box(x, y, 0f, 0f, 0.72f, 0.62f) && !Box(x, y, 0f, 0f, 0.56f, 0.46f))
                        || Box(x, y, 0f, 0.08f, 0.72f, 0.08f) || Box(x, y, 0f, 0f, 0.08f, 0.62f);
                // A shield.
                case "Security":
                    return (x, y) => Inside(x, y, new[] { -0.7f, 0.75f, 0.7f, 0.75f, 0.7f, 0.05f, 0f, -0.85f, -0.7f, 0.05f })
                        && !Inside(x, y, new[] { -0.5f, 0.58f, 0.5f, 0.58f, 0.5f, 0.1f, 0f, -0.6f, -0.5f, 0.1f })
                        || Stroke(x, y, 0f, 0.45f, 0f, -0.35f, 0.09f);
                // A radar: a ring, its sweep and a blip.
                case "Operator":
                    return (x, y) => Ring(x, y, 0f, 0f, 0.78f, 0.12f) || Stroke(x, y, 0f, 0f, 0.5f, 0.5f, 0.09f)
                        || Disc(x, y, -0.3f, -0.25f, 0.12f) || Disc(x, y, 0f, 0f, 0.12f);
                // A cross.
                case "Medic":
                    return (x, y) => Box(x, y, 0f, 0f, 0.24f, 0.72f) || Box(x, y, 0f, 0f, 0.72f, 0.24f);
                // A gear: a ring with eight teeth.
                case "Engineer":
                    return (x, y) =>
                    {
                        float r = Mathf.Sqrt(x * x + y * y);
                        float a = Mathf.Atan2(y, x);
                        bool tooth = Mathf.Repeat(a / (Mathf.PI / 4f) + 0.25f, 1f) < 0.5f;
                        return r >= 0.24f && (r <= 0.6f || (tooth && r <= 0.82f));
                    };
                // Code brackets: < / >.
                case "Hacker":
                    return (x, y) => Stroke(x, y, -0.35f, 0.45f, -0.8f, 0f, 0.1f) || Stroke(x, y, -0.8f, 0f, -0.35f, -0.45f, 0.1f)
                        || Stroke(x, y, 0.35f, 0.45f, 0.8f, 0f, 0.1f) || Stroke(x, y, 0.8f, 0f, 0.35f, -0.45f, 0.1f)
                        || Stroke(x, y, 0.18f, 0.6f, -0.18f, -0.6f, 0.09f);
                // A blank badge: a card with a head and a line for the name.
                case "Unemployed":
                    return (x, y) => (Box(x, y, 0f, 0f, 0.62f, 0.78f) && !Box(x, y, 0f, 0f, 0.48f, 0.64f))
                        || Disc(x, y, 0f, 0.22f, 0.2f) || Box(x, y, 0f, -0.3f, 0.3f, 0.07f);
                case "check":
                    return (x, y) => Stroke(x, y, -0.62f, 0.02f, -0.2f, -0.45f, 0.14f) || Stroke(x, y, -0.2f, -0.45f, 0.66f, 0.52f, 0.14f);
                // A five-pointed star.
                case "star":
                    return (x, y) => Inside(x, y, StarPoints());
                // A ring struck through with a cross.
                case "cursed":
                    return (x, y) => Ring(x, y, 0f, 0f, 0.78f, 0.12f)
                        || Stroke(x, y, -0.42f, 0.42f, 0.42f, -0.42f, 0.11f) || Stroke(x, y, -0.42f, -0.42f, 0.42f, 0.42f, 0.11f);
                case "diamond":
                    return (x, y) => Mathf.Abs(x) / 0.7f + Mathf.Abs(y) / 0.9f <= 1f;
                // A shackle over a body with a keyhole.
                case "padlock":
                    return (x, y) => (Box(x, y, 0f, -0.3f, 0.62f, 0.5f) && !Disc(x, y, 0f, -0.22f, 0.12f) && !Box(x, y, 0f, -0.42f, 0.05f, 0.16f))
                        || (y > 0.2f && Ring(x, y, 0f, 0.2f, 0.42f, 0.1f));
                default:
                    return null;
            }
        }

        private static float[] StarPoints()
        {
            var points = new float[20];
            for (int i = 0; i < 10; i++)
            {
                // Tips at radius 0.9 and notches at 0.38, the first tip straight up.
                float r = i % 2 == 0 ? 0.9f : 0.38f;
                float a = Mathf.PI / 2f + i * Mathf.PI / 5f;
                points[i * 2] = Mathf.Cos(a) * r;
                points[i * 2 + 1] = Mathf.Sin(a) * r - 0.05f;
            }
            return points;
        }

        private static bool Disc(float x, float y, float cx, float cy, float r)
        {
            float dx = x - cx, dy = y - cy;
            return dx * dx + dy * dy <= r * r;
        }

        // A ring of the given width whose outer edge is at r.
        private static bool Ring(float x, float y, float cx, float cy, float r, float width)
        {
            return Disc(x, y, cx, cy, r) && !Disc(x, y, cx, cy, r - width);
        }

        // A box by its middle and half sizes.
        private static bool Box(float x, float y, float cx, float cy, float halfWidth, float halfHeight)
        {
            return Mathf.Abs(x - cx) <= halfWidth && Mathf.Abs(y - cy) <= halfHeight;
        }

        // A line from a to b with round ends, half its width either side.
        private static bool Stroke(float x, float y, float ax, float ay, float bx, float by, float half)
        {
            float dx = bx - ax, dy = by - ay;
            float t = Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy));
            return Disc(x, y, ax + dx * t, ay + dy * t, half);
        }

        // Even-odd test against a polygon given as x, y pairs.
        private static bool Inside(float x, float y, float[] points)
        {
            bool inside = false;
            int n = points.Length / 2;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                float xi = points[i * 2], yi = points[i * 2 + 1];
                float xj = points[j * 2], yj = points[j * 2 + 1];
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }
    }
}
