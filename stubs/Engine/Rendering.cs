// Stand-in for the engine's rendering types: cameras, lights, renderers, materials and shaders hold
// what is set and draw nothing; Canvas and CanvasGroup hold their settings.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Most members only store what is set and hand it back; Camera maps points between world,
    /// viewport and screen through its own transform, Camera.Render raises the pipeline events, and
    /// Animator and ParticleSystem keep their parameters and a playing flag without running
    /// anything.
    /// </summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            MonoBehaviour.Find(type, "Awake")?.Invoke(so, null);
            return so;
        }
    }

    public class Shader : Object
    {
        Shader(string name) { this.name = name; }
        // Any shader name is "found": the stand-in draws nothing, so all shaders are alike.
        public static Shader Find(string name) { return new Shader(name); }
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        // Each property name gets its own number, the same for the whole run.
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var p in source._props) _props[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public string[] shaderKeywords { get { return new List<string>(_keywords).ToArray(); } set { _keywords.Clear(); if (value != null) _keywords.UnionWith(value); } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        static int Id(string name) { return Shader.PropertyToID(name); }

        // A property exists once it has been set (the stand-in's shaders declare none of their own).
        public bool HasProperty(string name) { return _props.ContainsKey(Id(name)); }
        public bool HasProperty(int nameID) { return _props.ContainsKey(nameID); }
        public void SetColor(string name, Color value) { _props[Id(name)] = value; }
        public void SetColor(int nameID, Color value) { _props[nameID] = value; }
        public Color GetColor(string name) { return _props.TryGetValue(Id(name), out object v) && v is Color c ? c : Color.clear; }
        public void SetFloat(string name, float value) { _props[Id(name)] = value; }
        public void SetFloat(int nameID, float value) { _props[nameID] = value; }
        public void SetInt(string name, int value) { _props[Id(name)] = (float)value; }
        public void SetTexture(string name, Texture value) { _props[Id(name)] = value; }
        public void SetTextureScale(string name, Vector2 value) { _props[Id(name + "_ST.scale")] = value; }
        public void SetTextureOffset(string name, Vector2 value) { _props[Id(name + "_ST.offset")] = value; }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        [SerializeField] Material[] _materials = new Material[0];
        bool _ownMaterial;

        public bool enabled { get; set; } = true;
        /// <summary>
        /// A box of zero size at the transform's position, unlike Unity, whose renderer bounds
        /// enclose the drawn mesh in world space.
        /// </summary>
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
        public Material sharedMaterial { get { return _materials.Length > 0 ? _materials[0] : null; } set { _materials = new[] { value }; _ownMaterial = false; } }
        // The renderer's own copy of its first material, made on first use.
        public Material material
        {
            get
            {
                if (!_ownMaterial && sharedMaterial != null) { _materials[0] = new Material(sharedMaterial); _ownMaterial = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; _ownMaterial = true; }
        }
        public Material[] sharedMaterials { get { return (Material[])_materials.Clone(); } set { _materials = value ?? new Material[0]; } }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];

        public int positionCount { get { return _positions.Length; } set { Array.Resize(ref _positions, value); } }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public void SetPosition(int index, Vector3 position) { _positions[index] = position; }
    }

    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (Object o in Search(typeof(Camera), false))
                    if (o is Camera c && c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        /// <summary>
        /// Always null, even inside the pipeline callbacks raised by Render, while in Unity it is
        /// the camera being drawn.
        /// </summary>
        public static Camera current { get { return null; } }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int targetDisplay { get; set; }
        /// <summary>
        /// Uses the whole screen or target texture and ignores rect, whereas in Unity the pixel
        /// sizes are those of the camera's viewport rectangle.
        /// </summary>
        public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
        public float aspect { get { return _aspect ?? (float)pixelWidth / pixelHeight; } set { _aspect = value; } }
        float? _aspect;

        public void ResetAspect() { _aspect = null; }

        // Takes the other camera's settings (not its place, which stays with this transform).
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; depth = other.depth;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; rect = other.rect; targetDisplay = other.targetDisplay; _aspect = other._aspect;
        }
        // Nothing is drawn; the render-pipeline hooks still run around the camera.
        public void Render()
        {
            Rendering.RenderPipelineManager.RaiseBegin(this);
            Rendering.RenderPipelineManager.RaiseEnd(this);
        }

        // Perspective (or orthographic) projection through the camera's transform, viewport 0..1.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position);
            if (orthographic)
                return new Vector3(0.5f + p.x / (2f * orthographicSize * aspect), 0.5f + p.y / (2f * orthographicSize), p.z);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
            return new Vector3(0.5f + p.x / (z * t * aspect) * 0.5f, 0.5f + p.y / (z * t) * 0.5f, p.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float z = position.z;
            Vector3 local;
            if (orthographic)
                local = new Vector3((position.x - 0.5f) * 2f * orthographicSize * aspect, (position.y - 0.5f) * 2f * orthographicSize, z);
            else
            {
                float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                local = new Vector3((position.x - 0.5f) * 2f * z * t * aspect, (position.y - 0.5f) * 2f * z * t, z);
            }
            return transform.TransformPoint(local);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>
        /// Does nothing here; in Unity this forces a layout and mesh update of all canvases.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        Color _color = Color.white;
        public void SetColor(Color color) { _color = color; }
        public Color GetColor() { return _color; }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed sizes that can be set, whereas Unity's Screen sizes cannot be set and report the
        /// real window or display.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Graphics
    {
        // Copies pixels between textures the stand-in knows (a Texture2D or RenderTexture source); no shaders run.
        public static void Blit(Texture source, RenderTexture dest) { dest?.CopyFrom(source); }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();

        public float speed { get; set; } = 1f;

        /// <summary>
        /// Uses string.GetHashCode rather than Unity's own name hash, so the numbers differ from
        /// Unity's and, on .NET, can change from one run to the next.
        /// </summary>
        public static int StringToHash(string name) { return name.GetHashCode(); }

        public void SetFloat(string name, float value) { _floats[StringToHash(name)] = value; }
        public void SetFloat(int id, float value) { _floats[id] = value; }
        public void SetInteger(string name, int value) { _ints[StringToHash(name)] = value; }
        public void SetBool(string name, bool value) { _bools[StringToHash(name)] = value; }
        public bool GetBool(string name) { return _bools.TryGetValue(StringToHash(name), out bool v) && v; }
        /// <summary>
        /// The trigger becomes a bool that stays true and can be read by GetBool; Unity resets a
        /// trigger when a transition consumes it.
        /// </summary>
        public void SetTrigger(string name) { _bools[StringToHash(name)] = true; }
        /// <summary>
        /// Play and the crossfade do nothing, and the state queries give empty info, no transition,
        /// no state and no layer found, so callers see no animation running, unlike Unity.
        /// </summary>
        public void Play(int stateNameHash, int layer) { }
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer) { }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return default(AnimatorStateInfo); }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { return default(AnimatorStateInfo); }
        public bool IsInTransition(int layerIndex) { return false; }
        public bool HasState(int layerIndex, int stateID) { return false; }
        public int GetLayerIndex(string layerName) { return -1; }
        public float GetLayerWeight(int layerIndex) { return layerIndex == 0 ? 1f : 0f; }
    }

    public class RuntimeAnimatorController : Object { }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get { return 0; } }
        public float length { get { return 0f; } }
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; }
        public void Play(bool withChildren) { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystemRenderer : Renderer { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public struct ScriptableRenderContext { }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RaiseBegin(Camera camera) { beginCameraRendering?.Invoke(default(ScriptableRenderContext), camera); }
        internal static void RaiseEnd(Camera camera) { endCameraRendering?.Invoke(default(ScriptableRenderContext), camera); }
    }
}
