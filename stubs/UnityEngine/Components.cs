// Stand-in for the Unity engine: physics, rendering, light, audio and particle components as
// plain holders of their settings. A ray finds the box colliders it crosses; other physics queries
// find nothing. The physics step sends the trigger messages of overlapping bounds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public class PhysicsMaterial : Object { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.one);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Rotation is ignored here. Unity's bounds are the world box that encloses the rotated
        /// collider, while this one only scales size by lossyScale.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// The radius is not scaled by the transform's scale here, unlike Unity.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        /// <summary>
        /// Direction, rotation and scale are ignored: the capsule always stands along Y, unlike
        /// Unity.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), new Vector3(radius * 2f, height, radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public static class Physics
    {

        /// <summary>The nearest enabled, active, non-trigger box collider of a masked layer that the ray enters (boxes are unrotated).</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Unlike Unity, which tests every collider shape with its rotation and does not report
            // colliders the ray starts inside, this stub tests only box colliders, as axis-aligned
            // boxes. A ray that starts inside a box hits it at distance 0. queryTriggerInteraction
            // is ignored, and triggers are always skipped.
            hitInfo = default(RaycastHit);
            direction = direction.normalized;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || box.isTrigger || (layerMask & (1 << box.gameObject.layer)) == 0)
                {
                    continue;
                }
                // Slab test: the ray's entry is the latest of the three axes' near planes.
                Bounds bounds = box.bounds;
                float enter = 0f, exit = maxDistance;
                Vector3 normal = Vector3.zero;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    if (Mathf.Abs(direction[axis]) < 1e-6f)
                    {
                        if (origin[axis] < bounds.min[axis] || origin[axis] > bounds.max[axis]) exit = -1f;
                        continue;
                    }
                    float near = ((direction[axis] > 0f ? bounds.min[axis] : bounds.max[axis]) - origin[axis]) / direction[axis];
                    float far = ((direction[axis] > 0f ? bounds.max[axis] : bounds.min[axis]) - origin[axis]) / direction[axis];
                    if (near > enter)
                    {
                        enter = near;
                        normal = Vector3.zero;
                        normal[axis] = -Mathf.Sign(direction[axis]);
                    }
                    exit = Mathf.Min(exit, far);
                }
                if (enter <= exit && (hitInfo.collider == null || enter < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { point = origin + direction * enter, normal = normal, distance = enter, collider = box };
                }
            }
            return hitInfo.collider != null;
        }
        /// <summary>
        /// This stub finds nothing. RaycastNonAlloc returns 0 and leaves results untouched, and the
        /// checks below return false or an empty array, while Unity tests the scene's colliders.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => 0;
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => new Collider[0];
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => false;
        public static void SyncTransforms() { }

        private static HashSet<(Collider trigger, Collider other)> _touching = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// The physics step's trigger messages: when an enabled collider under a rigidbody starts or stops overlapping
        /// the bounds of an enabled trigger (under another rigidbody or none), OnTriggerEnter or OnTriggerExit goes to
        /// the behaviours of both objects, each given the other's collider. A pair whose collider is destroyed,
        /// disabled or inactive is dropped without a message.
        /// </summary>
        internal static void Step()
        {
            // Unlike Unity, a trigger-trigger pair sends nothing, and neither does a trigger with
            // its own rigidbody overlapping a collider that has none. OnTriggerStay is never sent,
            // and overlap is judged by bounds rather than shapes.
            var colliders = new HashSet<Collider>(Object.FindObjectsOfType<Collider>().Where(c => c.enabled));
            var bodies = colliders.Where(c => !c.isTrigger).Select(c => (collider: c, body: c.GetComponentInParent<Rigidbody>())).Where(b => b.body != null).ToList();
            var touching = new HashSet<(Collider, Collider)>();
            foreach (Collider trigger in colliders.Where(c => c.isTrigger))
            {
                Rigidbody own = trigger.GetComponentInParent<Rigidbody>();
                Bounds bounds = trigger.bounds;
                foreach ((Collider collider, Rigidbody body) in bodies)
                {
                    if (body != own && bounds.Intersects(collider.bounds))
                    {
                        touching.Add((trigger, collider));
                    }
                }
            }
            var left = _touching.Where(pair => !touching.Contains(pair) && colliders.Contains(pair.trigger) && colliders.Contains(pair.other)).ToList();
            var entered = touching.Where(pair => !_touching.Contains(pair)).ToList();
            _touching = touching;
            left.ForEach(pair => Tell(pair, "OnTriggerExit"));
            entered.ForEach(pair => Tell(pair, "OnTriggerEnter"));
        }

        private static void Tell((Collider trigger, Collider body) pair, string message)
        {
            foreach ((Collider own, Collider other) in new[] { (pair.trigger, pair.body), (pair.body, pair.trigger) })
            {
                foreach (MonoBehaviour behaviour in own ? own.GetComponents<MonoBehaviour>() : new MonoBehaviour[0])
                {
                    if (behaviour)
                    {
                        Engine.Send(behaviour, message, other);
                    }
                }
            }
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public int subMeshCount { get; set; } = 1;
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        /// <summary>
        /// These calls do nothing here, unlike Unity, which computes the values from vertices and
        /// triangles. Normals, bounds and tangents keep whatever was set.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); for (int i = 0; i < 16; i++) t._pixels[i] = Color.white; return t; } }
        public static Texture2D blackTexture => new Texture2D(4, 4);
        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Takes the nearest pixel, clamped at the edges, instead of blending four pixels and
        /// honouring wrapMode as Unity does.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public void SetPixels32(Color32[] colors) => _pixels = Array.ConvertAll(colors, c => (Color)c);

        /// <summary>Copies the pixels of the active render target's content into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            if (RenderTexture.active?.Content is Texture2D from)
            {
                for (int y = 0; y < (int)source.height; y++)
                {
                    for (int x = 0; x < (int)source.width; x++)
                    {
                        SetPixel(destX + x, destY + y, from.GetPixel((int)source.x + x, (int)source.y + y));
                    }
                }
            }
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public static RenderTexture active { get; set; }
        /// <summary>The texture last drawn into this one.</summary>
        public Texture Content { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
        public bool Create() => true;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public Vector2 pivot { get; set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture?.name ?? "" };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        public bool isSupported { get; set; } = true;
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
            {
                Ids[name] = id = Ids.Count + 1;
            }
            return id;
        }
    }

    /// <summary>A material holds the values set on it, under their property ids.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        /// <summary>The properties its shader has, as a bundle's material line names them.</summary>
        internal HashSet<int> Properties = new HashSet<int>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var pair in source._values) _values[pair.Key] = pair.Value;
            _keywords.UnionWith(source._keywords);
            Properties.UnionWith(source.Properties);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        private T Get<T>(int id, T fallback) => _values.TryGetValue(id, out object v) && v is T t ? t : fallback;
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => Properties.Contains(id);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => _values[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => Get(id, 0f);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => _values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => Get(id, Color.white);
        public void SetVector(int id, Vector4 value) => _values[id] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => _values[id] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => Get<Texture>(id, null);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        /// <summary>
        /// _tags is never filled, so every tag gives defaultValue here, while Unity reads the
        /// shader's tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => _tags.TryGetValue(tag, out string value) ? value : defaultValue;
    }

    public class MaterialPropertyBlock
    {
        private readonly Material _values = new Material((Shader)null);
        public void SetFloat(int id, float value) => _values.SetFloat(id, value);
        public void SetColor(string name, Color value) => _values.SetColor(name, value);
        public void SetColor(int id, Color value) => _values.SetColor(id, value);
        public void SetTexture(int id, Texture value) => _values.SetTexture(id, value);
        /// <summary>
        /// Clear does nothing here, and the renderer's GetPropertyBlock and SetPropertyBlock are
        /// empty, so values set on a block never reach a renderer or come back from one, unlike
        /// Unity.
        /// </summary>
        public void Clear() { }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        [NonSerialized] private bool _ownMaterial;
        /// <summary>The renderer's own copy of its material, made on first use, so edits stay out of the shared one.</summary>
        public Material material
        {
            get
            {
                if (!_ownMaterial && sharedMaterial != null)
                {
                    sharedMaterial = new Material(sharedMaterial);
                    _ownMaterial = true;
                }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        /// <summary>
        /// Unlike Unity, where materials gives the renderer its own copies, this gives the shared
        /// materials themselves in a new array.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public Bounds localBounds { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public void GetPropertyBlock(MaterialPropertyBlock block) { }
        public void SetPropertyBlock(MaterialPropertyBlock block) { }
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex) { }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
    }
    public class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[0];
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, value); }
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public void SetPosition(int index, Vector3 position) => _points[index] = position;
    }

    public class LODGroup : Component
    {
        public void SetLODs(LOD[] lods) { }
        /// <summary>
        /// No LODs are kept: SetLODs drops them and GetLODs is always empty, unlike Unity.
        /// </summary>
        public LOD[] GetLODs() => new LOD[0];
        public void RecalculateBounds() { }
        public void ForceLOD(int index) { }
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Camera : Behaviour
    {
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static string version => "0.221.4";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
    }

    public enum RuntimePlatform { OSXEditor = 0, WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1 }

    public static class SystemInfo
    {
        /// <summary>A game client with a graphics device; the stand-in's rendering calls are plain holders.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class Graphics
    {
        /// <summary>
        /// No pixels are copied and any material is ignored: dest only records source as its
        /// Content, which ReadPixels then reads.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { if (dest != null) dest.Content = source; }
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    }

    public class TextAsset : Object
    {
        public TextAsset() { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; set; } = "";
    }

    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    [Serializable]
    public class Gradient
    {
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color color, float time) { this.color = color; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private string _state = "";
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public void SetInteger(string name, int value) => _values[name] = value;
        public int GetInteger(string name) => _values.TryGetValue(name, out object v) && v is int i ? i : 0;
        public void Update(float deltaTime) { }
        /// <summary>The state a trigger leads to is the one it names; the animator stays in it until sent to another.</summary>
        public void SetTrigger(string name) => _state = name;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo(_state);
    }

    public struct AnimatorStateInfo
    {
        private readonly string _name;
        internal AnimatorStateInfo(string name) { _name = name; }
        public bool IsName(string name) => name == _name;
    }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public class RuntimeAnimatorController : Object { }

    /// <summary>A loaded sound; as the engine's loaded assets, Resources finds it by type.</summary>
    public class AudioClip : Object
    {
        public AudioClip() { Engine.Track(this); }
        public float length { get; set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name, length = lengthSamples / (float)frequency };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        public float time { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// Unlike Unity, isPlaying stays true after the clip's length has passed, until Stop is
        /// called.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Metal = 16, Vulkan = 21 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "main";
    }
}
