/*
 * Keeps a keyed set of timed glow requests for monsters and landmines and decides on every Tick
 * whether each one should be drawn. ShowMonster and ShowMine only create or extend an entry. Tick
 * then expires entries and, the first time an entry should be visible, builds see-through copies
 * of the target's meshes; after that it only switches them on and off. All state is static, and
 * every entry of a colour uses one shared red or green material, so all glows pulse in step. While
 * there is no round, or during the ship phase, everything is cleared once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace BrariDex
{
    internal static class WorldHighlight
    {
        /// <summary>
        /// Holds a mine light's colour from before it was turned green, so SetActive can put it
        /// back.
        /// </summary>
        private sealed class SavedLight
        {
            internal Light Light;
            internal Color Original;
        }

        /// <summary>
        /// Holds a mine material's emissive colour from before it was overwritten, so SetActive can
        /// restore it.
        /// </summary>
        private sealed class SavedMat
        {
            internal Material Material;
            internal Color Original;
        }

        /// <summary>
        /// One highlight request under a caller-chosen key: the target root, the visibility rule,
        /// the expiry time, the range, and every ghost object and saved colour created for it.
        /// </summary>
        private sealed class Entry
        {
            internal string Key;
            internal Transform Root;
            internal EnemyAI Enemy;
            internal Landmine Mine;
            internal HighlightMode Mode;
            internal bool IsGreen;
            /// <summary>
            /// This is an absolute Time.unscaledTime value, so changes to the time scale neither
            /// stretch nor shrink the lifetime.
            /// </summary>
            internal float Until;
            internal float MaxRange;
            /// <summary>
            /// The visibility last applied, which lets SetActive skip all work when nothing
            /// changed.
            /// </summary>
            internal bool ActiveNow;
            /// <summary>
            /// Set as soon as BuildVisuals runs, even if it returns early, so an entry's visuals
            /// are never built twice.
            /// </summary>
            internal bool Built;
            internal readonly List<GameObject> Ghosts = new List<GameObject>();
            internal readonly List<SavedLight> Lights = new List<SavedLight>();
            internal readonly List<SavedMat> Mats = new List<SavedMat>();
        }

        internal static readonly Color Red = new Color(1f, 0.14f, 0.12f, 1f);
        internal static readonly Color Green = new Color(0.28f, 1f, 0.45f, 1f);

        /// <summary>
        /// Every ghost object's name starts with this, and BuildVisuals skips renderers whose names
        /// have it, so ghosts are never copied again.
        /// </summary>
        private const string GhostPrefix = "__BrariDex_Glow_";
        /// <summary>
        /// Renderers on Unity's built-in UI layer are left without a ghost.
        /// </summary>
        private const int UiLayer = 5;

        private static Material _redMat;
        private static Material _greenMat;
        private static bool _materialsReady;
        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();
        /// <summary>
        /// Tick gathers keys to drop here and removes them after its loop, because removing from a
        /// Dictionary during enumeration throws.
        /// </summary>
        private static readonly List<string> RemoveBuffer = new List<string>();
        /// <summary>
        /// Makes ClearAll run only on the first tick of a ship or no-round stretch instead of on
        /// every tick.
        /// </summary>
        private static bool _inShipCleared;

        /// <summary>
        /// Looks for an EnemyAI first below the target and then above it. If one is found, the
        /// entry is anchored on the enemy's own transform, so calls that pass different child
        /// transforms of one monster still match the same root in Register. Dead enemies are
        /// ignored.
        /// </summary>
        internal static void ShowMonster(string key, Transform target, float seconds, HighlightMode mode = HighlightMode.Tablet, float maxRange = 65f)
        {
            if (string.IsNullOrEmpty(key) || target == null)
            {
                return;
            }

            EnemyAI enemy = target.GetComponentInChildren<EnemyAI>() ?? target.GetComponentInParent<EnemyAI>();
            if (enemy != null && enemy.isEnemyDead)
            {
                return;
            }

            Register(key, enemy != null ? enemy.transform : target, enemy, null, false, mode, seconds, maxRange);
        }

        /// <summary>
        /// Mines are always green and use TabletAim, so they show only while the tablet is up and
        /// the mine is on screen. Exploded mines are ignored.
        /// </summary>
        internal static void ShowMine(string key, Landmine mine, float seconds = 600f, float maxRange = 45f)
        {
            if (string.IsNullOrEmpty(key) || mine == null || mine.hasExploded)
            {
                return;
            }

            Register(key, mine.transform, null, mine, true, HighlightMode.TabletAim, seconds, maxRange);
        }

        /// <summary>
        /// Restores and destroys the entry's visuals before dropping it. An unknown key does
        /// nothing.
        /// </summary>
        internal static void Hide(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            Entry e;
            if (!Entries.TryGetValue(key, out e))
            {
                return;
            }

            Cleanup(e);
            Entries.Remove(key);
        }

        /// <summary>
        /// Cleanup never changes Entries, so iterating Values while calling it does not break the
        /// loop. The dictionary is then emptied in one step.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (Entry e in Entries.Values)
            {
                Cleanup(e);
            }

            Entries.Clear();
        }

        /// <summary>
        /// Re-registering a key with the same root only extends the entry. Until becomes the later
        /// time, MaxRange the larger range, and Mode can be raised to Always but is never lowered.
        /// For example, an entry ending at 10 with range 45, re-sent at time 8 with 5 seconds and
        /// range 65, ends at 13 with range 65. A different root replaces the entry after cleaning
        /// up the old visuals.
        /// </summary>
        private static void Register(string key, Transform root, EnemyAI enemy, Landmine mine, bool isGreen, HighlightMode mode, float seconds, float maxRange)
        {
            // Zero or negative durations still keep the entry for a quarter second.
            float until = Time.unscaledTime + Mathf.Max(0.25f, seconds);
            Entry existing;
            if (Entries.TryGetValue(key, out existing))
            {
                if (existing.Root == root)
                {
                    existing.Until = Mathf.Max(existing.Until, until);
                    if (mode == HighlightMode.Always)
                    {
                        existing.Mode = HighlightMode.Always;
                    }

                    existing.MaxRange = Mathf.Max(existing.MaxRange, maxRange);
                    return;
                }

                Cleanup(existing);
                Entries.Remove(key);
            }

            // The new entry starts unbuilt and inactive, and Tick builds its visuals only when it
            // first qualifies to show.
            Entries[key] = new Entry
            {
                Key = key,
                Root = root,
                Enemy = enemy,
                Mine = mine,
                IsGreen = isGreen,
                Mode = mode,
                Until = until,
                MaxRange = maxRange
            };
        }

        internal static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            // With no round, or while in the ship, highlights are dropped rather than hidden, so
            // they do not carry over to the next landing.
            if (round == null || round.inShipPhase)
            {
                if (!_inShipCleared && Entries.Count > 0)
                {
                    ClearAll();
                }

                _inShipCleared = true;
                return;
            }

            _inShipCleared = false;
            if (Entries.Count == 0)
            {
                return;
            }

            // This must run before BuildVisuals, which reads _redMat and _greenMat.
            EnsureMaterials();
            float now = Time.unscaledTime;
            PulseMaterials(now);

            Camera camera = round.activeCamera;
            GameNetcodeStuff.PlayerControllerB local = Client.Local;
            // Spectating counts only for Tablet-mode entries in ShouldShow. TabletAim entries
            // still need a living player with the tablet up.
            bool deadSpectating = local != null && local.isPlayerDead;
            bool tabletUp = local != null && !local.isPlayerDead && Tablet.Showing;

            RemoveBuffer.Clear();
            foreach (KeyValuePair<string, Entry> pair in Entries)
            {
                Entry e = pair.Value;
                // Covers a destroyed target (Unity's null check) as well as a lapsed lifetime.
                if (e.Root == null || now >= e.Until)
                {
                    RemoveBuffer.Add(pair.Key);
                    continue;
                }

                if ((e.Enemy != null && e.Enemy.isEnemyDead) || (e.Mine != null && e.Mine.hasExploded))
                {
                    RemoveBuffer.Add(pair.Key);
                    continue;
                }

                // The visibility decision is remade every tick, while the costly build happens at
                // most once per entry.
                bool show = ShouldShow(e, camera, tabletUp, deadSpectating);
                if (show && !e.Built)
                {
                    BuildVisuals(e);
                }

                // This is called every tick but does nothing unless visibility changed.
                SetActive(e, show);
            }

            for (int i = 0; i < RemoveBuffer.Count; i++)
            {
                string key = RemoveBuffer[i];
                Entry e;
                if (Entries.TryGetValue(key, out e))
                {
                    Cleanup(e);
                    Entries.Remove(key);
                }
            }
        }

        /// <summary>
        /// The range check applies to every mode and is measured from the active camera, not the
        /// player body. Always ignores the tablet. Tablet needs the tablet up or spectating.
        /// TabletAim needs the tablet up and the target on screen. Personal needs only the local
        /// player alive, tablet or not: it marks a danger they pinged themselves.
        /// Any other mode never shows.
        /// </summary>
        private static bool ShouldShow(Entry e, Camera camera, bool tabletUp, bool deadSpectating)
        {
            if (camera == null || e.Root == null)
            {
                return false;
            }

            float dist = Vector3.Distance(camera.transform.position, e.Root.position);
            if (dist > e.MaxRange)
            {
                return false;
            }

            if (e.Mode == HighlightMode.Always)
            {
                return true;
            }

            if (e.Mode == HighlightMode.Tablet)
            {
                return tabletUp || deadSpectating;
            }

            if (e.Mode == HighlightMode.Personal)
            {
                return !deadSpectating;
            }

            if (e.Mode != HighlightMode.TabletAim)
            {
                return false;
            }

            if (!tabletUp)
            {
                return false;
            }

            // Tests a point a quarter unit above the root. It must be in front of the camera (z
            // above 0.1) and inside the viewport minus a 4% border, so a point at x 0.97 or y 0.02
            // counts as off screen.
            Vector3 v = camera.WorldToViewportPoint(e.Root.position + Vector3.up * 0.25f);
            return v.z > 0.1f
                && v.x >= 0.04f
                && v.x <= 0.96f
                && v.y >= 0.04f
                && v.y <= 0.96f;
        }

        /// <summary>
        /// Built is set before the null checks, so if a material is missing at this moment the
        /// entry stays without ghosts for its whole life.
        /// </summary>
        private static void BuildVisuals(Entry e)
        {
            e.Built = true;
            Material mat = e.IsGreen ? _greenMat : _redMat;
            if (mat == null || e.Root == null)
            {
                return;
            }

            // For a mine, its lights' colours and its materials' emissive colours are saved first,
            // so SetActive can recolour them and restore them later.
            if (e.Mine != null)
            {
                foreach (Light l in e.Mine.GetComponentsInChildren<Light>(true))
                {
                    if (l == null)
                    {
                        continue;
                    }

                    SavedLight sl = new SavedLight();
                    sl.Light = l;
                    sl.Original = l.color;
                    e.Lights.Add(sl);
                }

                foreach (Renderer r in e.Mine.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || r is ParticleSystemRenderer || r.name.StartsWith(GhostPrefix))
                    {
                        continue;
                    }

                    // Renderer.material returns a per-renderer instance, so recolouring it does
                    // not touch other objects that share the material.
                    Material mm = r.material;
                    if (mm != null && mm.HasProperty("_EmissiveColor"))
                    {
                        SavedMat sm = new SavedMat();
                        sm.Material = mm;
                        sm.Original = mm.GetColor("_EmissiveColor");
                        e.Mats.Add(sm);
                    }
                }
            }

            // Each skinned ghost is a child at identity with the same mesh, bones and root bone,
            // so it deforms with the animation. updateWhenOffscreen keeps it animating when its
            // bounds would otherwise be culled, and shadows and probes are off because the glow is
            // unlit.
            SkinnedMeshRenderer[] skinned = e.Root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skinned.Length; i++)
            {
                SkinnedMeshRenderer src = skinned[i];
                if (src == null || src.sharedMesh == null || src.name.StartsWith(GhostPrefix) || src.gameObject.layer == UiLayer)
                {
                    continue;
                }

                GameObject host = new GameObject(GhostPrefix + i);
                host.hideFlags = HideFlags.HideAndDontSave;
                host.transform.SetParent(src.transform, false);
                host.transform.localPosition = Vector3.zero;
                host.transform.localRotation = Quaternion.identity;
                host.transform.localScale = Vector3.one;
                host.layer = src.gameObject.layer;

                SkinnedMeshRenderer ghost = host.AddComponent<SkinnedMeshRenderer>();
                ghost.sharedMesh = src.sharedMesh;
                ghost.bones = src.bones;
                ghost.rootBone = src.rootBone;
                ghost.localBounds = src.localBounds;
                ghost.updateWhenOffscreen = true;
                ghost.shadowCastingMode = ShadowCastingMode.Off;
                ghost.receiveShadows = false;
                ghost.lightProbeUsage = LightProbeUsage.Off;
                ghost.reflectionProbeUsage = ReflectionProbeUsage.Off;

                // One glow material per submesh, with at least one slot, so the whole mesh is
                // covered whatever its original materials were.
                int subs = Mathf.Max(1, src.sharedMesh.subMeshCount);
                Material[] mats = new Material[subs];
                for (int s = 0; s < subs; s++)
                {
                    mats[s] = mat;
                }

                ghost.sharedMaterials = mats;
                // Ghosts start inactive, and SetActive turns them on right after the build.
                host.SetActive(false);
                e.Ghosts.Add(host);
            }

            MeshRenderer[] meshes = e.Root.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < meshes.Length; i++)
            {
                MeshRenderer src = meshes[i];
                // Renderers on objects with ScanNodeProperties are skipped, as are disabled
                // renderers and ones without a mesh.
                if (src == null || src.name.StartsWith(GhostPrefix) || src.gameObject.layer == UiLayer || src.GetComponent<ScanNodeProperties>() != null)
                {
                    continue;
                }

                MeshFilter mf = src.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || !src.enabled)
                {
                    continue;
                }

                // The "M" marks static-mesh ghosts apart from skinned ones, and both still carry
                // the shared prefix.
                GameObject host = new GameObject(GhostPrefix + "M" + i);
                host.hideFlags = HideFlags.HideAndDontSave;
                host.transform.SetParent(src.transform, false);
                host.transform.localPosition = Vector3.zero;
                host.transform.localRotation = Quaternion.identity;
                host.transform.localScale = Vector3.one;
                host.layer = src.gameObject.layer;

                MeshFilter gf = host.AddComponent<MeshFilter>();
                gf.sharedMesh = mf.sharedMesh;
                MeshRenderer gr = host.AddComponent<MeshRenderer>();
                gr.shadowCastingMode = ShadowCastingMode.Off;
                gr.receiveShadows = false;
                gr.lightProbeUsage = LightProbeUsage.Off;
                gr.reflectionProbeUsage = ReflectionProbeUsage.Off;

                int subs = Mathf.Max(1, mf.sharedMesh.subMeshCount);
                Material[] mats = new Material[subs];
                for (int s = 0; s < subs; s++)
                {
                    mats[s] = mat;
                }

                gr.sharedMaterials = mats;
                host.SetActive(false);
                e.Ghosts.Add(host);
            }
        }

        /// <summary>
        /// Turning on shows the ghosts and, for mines, sets lights to Green and emissive to twice
        /// Green. Turning off puts the saved originals back. Colours are written only on a change
        /// of state.
        /// </summary>
        private static void SetActive(Entry e, bool active)
        {
            if (e.ActiveNow == active)
            {
                return;
            }

            e.ActiveNow = active;
            for (int i = 0; i < e.Ghosts.Count; i++)
            {
                if (e.Ghosts[i] != null)
                {
                    e.Ghosts[i].SetActive(active);
                }
            }

            if (e.Mine != null)
            {
                for (int i = 0; i < e.Lights.Count; i++)
                {
                    if (e.Lights[i].Light != null)
                    {
                        e.Lights[i].Light.color = active ? Green : e.Lights[i].Original;
                    }
                }

                for (int i = 0; i < e.Mats.Count; i++)
                {
                    if (e.Mats[i].Material != null)
                    {
                        e.Mats[i].Material.SetColor("_EmissiveColor", active ? Green * 2f : e.Mats[i].Original);
                    }
                }
            }
        }

        /// <summary>
        /// SetActive(false) runs first so a mine's colours are restored before their saved values
        /// are cleared. Removal from Entries is left to the caller.
        /// </summary>
        private static void Cleanup(Entry e)
        {
            if (e == null)
            {
                return;
            }

            SetActive(e, false);
            for (int i = 0; i < e.Ghosts.Count; i++)
            {
                if (e.Ghosts[i] != null)
                {
                    UnityEngine.Object.Destroy(e.Ghosts[i]);
                }
            }

            e.Ghosts.Clear();
            e.Lights.Clear();
            e.Mats.Clear();
        }

        /// <summary>
        /// Creation is retried on every tick until both materials exist, and it also repeats if
        /// either has since been destroyed.
        /// </summary>
        private static void EnsureMaterials()
        {
            if (_materialsReady && _redMat != null && _greenMat != null)
            {
                return;
            }

            _redMat = CreateXrayMaterial("BrariDex_XrayRed", Red, 0.34f);
            _greenMat = CreateXrayMaterial("BrariDex_XrayGreen", Green, 0.28f);
            _materialsReady = _redMat != null && _greenMat != null;
        }

        /// <summary>
        /// Tries HDRP/Unlit first, then two fallback shaders, and returns null if none is found. In
        /// every case the material blends transparently, does not write depth and tests depth with
        /// Always, so the ghost draws over walls. Render queue 3500 places it after the regular
        /// transparent queue of 3000.
        /// </summary>
        private static Material CreateXrayMaterial(string name, Color tint, float alpha)
        {
            Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
            if (shader == null)
            {
                return null;
            }

            Material mat = new Material(shader);
            mat.name = name;
            mat.hideFlags = HideFlags.HideAndDontSave;

            if (shader.name == "HDRP/Unlit")
            {
                try
                {
                    if (mat.HasProperty("_SurfaceType")) mat.SetFloat("_SurfaceType", 1f);
                    if (mat.HasProperty("_BlendMode")) mat.SetFloat("_BlendMode", 0f);
                    if (mat.HasProperty("_AlphaCutoffEnable")) mat.SetFloat("_AlphaCutoffEnable", 0f);
                    if (mat.HasProperty("_TransparentZWrite")) mat.SetFloat("_TransparentZWrite", 0f);
                    if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", (float)CullMode.Back);
                    if (mat.HasProperty("_CullModeForward")) mat.SetFloat("_CullModeForward", (float)CullMode.Back);
                    if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", new Color(tint.r, tint.g, tint.b, alpha));
                    if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", new Color(tint.r * 2.2f, tint.g * 2.2f, tint.b * 2.2f, 1f));
                    // The depth-test overrides below come after validation and outside the try, so
                    // they are still set when validation throws.
                    HDMaterial.ValidateMaterial(mat);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogInfo("WorldHighlight: HDRP validate fallback: " + ex.Message);
                }

                if (mat.HasProperty("_ZTestTransparent")) mat.SetInt("_ZTestTransparent", (int)CompareFunction.Always);
                if (mat.HasProperty("_ZTestDepthEqualForOpaque")) mat.SetInt("_ZTestDepthEqualForOpaque", (int)CompareFunction.Always);
                if (mat.HasProperty("_ZTestGBuffer")) mat.SetInt("_ZTestGBuffer", (int)CompareFunction.Always);
                if (mat.HasProperty("_ZWrite")) mat.SetInt("_ZWrite", 0);
                mat.renderQueue = 3500;
            }
            else
            {
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(tint.r, tint.g, tint.b, alpha));
                if (mat.HasProperty("_ZTest")) mat.SetInt("_ZTest", (int)CompareFunction.Always);
                if (mat.HasProperty("_ZWrite")) mat.SetInt("_ZWrite", 0);
                mat.renderQueue = 3500;
            }

            return mat;
        }

        /// <summary>
        /// Maps a sine to 0 to 1 and blends alpha and emission with it. For red, a peak gives alpha
        /// 0.42 and emission 2.8, and a trough gives 0.24 and 1.6. Red runs at 5.2 rad/s, about
        /// 1.21 s per pulse, and green at 3.4 rad/s, about 1.85 s. Whichever of the three colour
        /// properties exists is set, which covers both shader paths.
        /// </summary>
        private static void PulseMaterials(float now)
        {
            if (_redMat != null)
            {
                float a = 0.50f + 0.50f * Mathf.Sin(now * 5.2f);
                float alpha = Mathf.Lerp(0.24f, 0.42f, a);
                float emis = Mathf.Lerp(1.6f, 2.8f, a);
                if (_redMat.HasProperty("_UnlitColor")) _redMat.SetColor("_UnlitColor", new Color(Red.r, Red.g, Red.b, alpha));
                if (_redMat.HasProperty("_EmissiveColor")) _redMat.SetColor("_EmissiveColor", new Color(Red.r * emis, Red.g * emis, Red.b * emis, 1f));
                if (_redMat.HasProperty("_Color")) _redMat.SetColor("_Color", new Color(Red.r, Red.g, Red.b, alpha));
            }

            if (_greenMat != null)
            {
                float p = 0.50f + 0.50f * Mathf.Sin(now * 3.4f);
                float alpha = Mathf.Lerp(0.18f, 0.32f, p);
                float emis = Mathf.Lerp(1.5f, 2.4f, p);
                if (_greenMat.HasProperty("_UnlitColor")) _greenMat.SetColor("_UnlitColor", new Color(Green.r, Green.g, Green.b, alpha));
                if (_greenMat.HasProperty("_EmissiveColor")) _greenMat.SetColor("_EmissiveColor", new Color(Green.r * emis, Green.g * emis, Green.b * emis, 1f));
                if (_greenMat.HasProperty("_Color")) _greenMat.SetColor("_Color", new Color(Green.r, Green.g, Green.b, alpha));
            }
        }
    }
}
