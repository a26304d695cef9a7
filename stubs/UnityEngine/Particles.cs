// Stand-in for the Unity engine: particle systems, asset bundles, resources and input, as plain
// holders. No particle is simulated; an asset bundle is read from the blank placeholder file that
// names its assets (see AssetBundle).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public class ParticleSystem : Component
    {
        private readonly List<Particle> _particles = new List<Particle>();
        private bool _playing;

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; color = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public MinMaxCurve(float constant) : this() { this.constant = constantMin = constantMax = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Color32 startColor { get; set; }
        }

        public class MainModule
        {
            public MinMaxGradient startColor { get; set; } = new MinMaxGradient(Color.white);
            public MinMaxCurve startSize { get; set; } = 1f;
            public float startSizeMultiplier { get; set; } = 1f;
            public float startSpeedMultiplier { get; set; } = 1f;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public float duration { get; set; } = 5f;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; }
        }

        public class ShapeModule
        {
            public float radius { get; set; } = 1f;
            public Vector3 position { get; set; }
        }

        public class VelocityOverLifetimeModule
        {
            public float xMultiplier { get; set; } = 1f;
            public float yMultiplier { get; set; } = 1f;
            public float zMultiplier { get; set; } = 1f;
            public float radialMultiplier { get; set; } = 1f;
        }

        public class LimitVelocityOverLifetimeModule { public float limitMultiplier { get; set; } = 1f; }

        public MainModule main { get; } = new MainModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
        public int particleCount => _particles.Count;
        public bool isEmitting => _playing;
        /// <summary>
        /// Only a flag is set and no particle is emitted. particleCount changes only through
        /// SetParticles or a clearing Stop, whereas Unity's Play starts emission.
        /// </summary>
        public void Play(bool withChildren) => _playing = true;
        public void Stop() => _playing = false;
        public void Stop(bool withChildren) => _playing = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { _playing = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _particles.Clear(); }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, _particles.Count);
            _particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            _particles.Clear();
            _particles.AddRange(particles.Take(size));
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }

    public class ParticleSystemForceField : Behaviour { }

    /// <summary>
    /// An asset bundle read from a placeholder file: each line "Name" or "Name: Component, Component"
    /// names a blank asset the code loads. A line "Name/child" adds a child object to that asset.
    /// A line "Name/child.Component.field.field = value" sets a reference the code checks to the
    /// bundle's asset of that name or its object at that path (for a list, names with commas between).
    /// A line "Name: TextAsset text" names a text asset holding the text after the kind; a material
    /// comes with a blank shader, as every material has one, and has the shader properties its line names
    /// after the kind ("Name: Material, _Property, ..."). Components are found in UnityEngine and then in the loaded assemblies (the game's, a mod's).
    /// </summary>
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        private readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _paths = new Dictionary<string, string>();

        public static Func<string, Type> ComponentResolver { get; set; } = name => Type.GetType("UnityEngine." + name + ", UnityEngine")
            ?? AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(name, false)).FirstOrDefault(type => type != null && typeof(Component).IsAssignableFrom(type));

        public static AssetBundle LoadFromMemory(byte[] binary) => LoadFromStream(new MemoryStream(binary));

        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? LoadFromMemory(File.ReadAllBytes(path)) : null;

        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null)
            {
                return null;
            }
            var bundle = new AssetBundle();
            string[] lines = new StreamReader(stream).ReadToEnd().Replace("\r", "").Split('\n');
            var holder = new GameObject("AssetBundleHolder");
            holder.SetActive(false);
            // A bundle's assets are not scene objects: they outlive a change of scene.
            DontDestroyOnLoad(holder);
            string folder = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("name:"))
                {
                    bundle.name = line.Substring(5).Trim();
                    continue;
                }
                // The assets after "folder: assets/x/rooms" stand at "assets/x/rooms/<name>.prefab" in the bundle.
                if (line.StartsWith("folder:"))
                {
                    folder = line.Substring(7).Trim();
                    continue;
                }
                if (line.Contains("="))
                {
                    bundle.SetValue(line);
                    continue;
                }
                string[] parts = line.Split(new[] { ':' }, 2);
                string path = parts[0].Trim();
                string[] components = parts.Length > 1 ? parts[1].Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray() : new string[0];
                string[] names = path.Split('/');
                string kind = components.FirstOrDefault() ?? "";
                if (names.Length == 1 && kind.StartsWith("TextAsset"))
                {
                    bundle._assets[path] = new TextAsset(parts[1].Trim().Substring("TextAsset".Length).Trim()) { name = path };
                    continue;
                }
                if (names.Length == 1 && (kind == "Sprite" || kind == "Texture2D" || kind == "Material" || kind == "AudioClip" || kind == "Mesh" || kind == "Shader" || kind == "RuntimeAnimatorController"))
                {
                    Object asset = kind == "Sprite" ? Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero)
                        : kind == "Texture2D" ? new Texture2D(4, 4)
                        : kind == "Material" ? new Material(new Shader()) { Properties = new HashSet<int>(components.Skip(1).Select(Shader.PropertyToID)) }
                        : kind == "AudioClip" ? new AudioClip()
                        : kind == "Mesh" ? new Mesh()
                        : kind == "RuntimeAnimatorController" ? new RuntimeAnimatorController()
                        : (Object)new Shader();
                    asset.name = path;
                    bundle._assets[path] = asset;
                    continue;
                }
                GameObject go;
                if (names.Length == 1)
                {
                    go = new GameObject(path);
                    go.transform.SetParent(holder.transform, false);
                    bundle._assets[path] = go;
                    if (folder != null) bundle._paths[path] = folder + "/" + path.ToLowerInvariant() + ".prefab";
                }
                else
                {
                    Transform parent = ((GameObject)bundle._assets[names[0]]).transform;
                    for (int i = 1; i < names.Length - 1; i++)
                    {
                        parent = parent.Find(names[i]);
                    }
                    go = new GameObject(names[names.Length - 1]);
                    go.transform.SetParent(parent, false);
                }
                foreach (string component in components)
                {
                    Type type = ComponentResolver(component);
                    if (type == null)
                    {
                        throw new InvalidDataException("Unknown component " + component + " in asset bundle " + bundle.name);
                    }
                    go.AddComponent(type);
                }
            }
            foreach (GameObject go in bundle._assets.Values.OfType<GameObject>())
            {
                go.transform.SetParent(null, false);
                go.ActiveSelfField = true;
                go.transform.SetParent(holder.transform, false);
            }
            Loaded.Add(bundle);
            return bundle;
        }

        /// <summary>Sets "Name/child.Component.field.field = value" on an asset read before it.</summary>
        private void SetValue(string line)
        {
            string[] sides = line.Split(new[] { '=' }, 2);
            string[] members = sides[0].Trim().Split('.');
            // A component of the project's own is named with its namespace: "Ns.Component.field".
            int first = 2;
            Type component = ComponentResolver(members[1]);
            for (; component == null; first++)
            {
                component = ComponentResolver(string.Join(".", members, 1, first));
            }
            object target = Find(members[0]).GetComponent(component);
            for (int i = first; i < members.Length - 1; i++)
            {
                target = target.GetType().GetField(members[i]).GetValue(target);
            }
            var field = target.GetType().GetField(members[members.Length - 1]);
            // A member the engine keeps as a property (a renderer's sharedMaterial) is set the same way.
            var property = target.GetType().GetProperty(members[members.Length - 1]);
            Type type = field?.FieldType ?? property.PropertyType;
            string text = sides[1].Trim();
            object value = type.IsArray
                ? ToArray(type.GetElementType(), text.Split(',').Select(name => Asset(name.Trim(), type.GetElementType())))
                : typeof(Object).IsAssignableFrom(type) ? Asset(text, type) : Plain(text, type);
            if (field != null) field.SetValue(target, value); else property.SetValue(target, value);
        }

        /// <summary>A plain value: text, a number, true/false, an enum name or "x, y, z".</summary>
        private static object Plain(string text, Type type)
        {
            if (type == typeof(Vector3))
            {
                float[] axes = text.Split(',').Select(axis => float.Parse(axis, CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(axes[0], axes[1], axes[2]);
            }
            return type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>An asset of the bundle, or for a component the one on its object at that path ("Name/child").</summary>
        private Object Asset(string path, Type type) =>
            typeof(Component).IsAssignableFrom(type) ? Find(path).GetComponent(type) : _assets[path];

        private GameObject Find(string path)
        {
            string[] names = path.Split('/');
            Transform transform = ((GameObject)_assets[names[0]]).transform;
            for (int i = 1; i < names.Length; i++)
            {
                transform = transform.Find(names[i]);
            }
            return transform.gameObject;
        }

        private static Array ToArray(Type element, IEnumerable<Object> assets)
        {
            Object[] list = assets.ToArray();
            Array array = Array.CreateInstance(element, list.Length);
            Array.Copy(list, array, list.Length);
            return array;
        }

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        public Object LoadAsset(string name, Type type)
        {
            string key = Path.GetFileNameWithoutExtension(name);
            if (!_assets.TryGetValue(key, out Object asset) && !_assets.TryGetValue(name, out asset))
            {
                return null;
            }
            if (type.IsInstanceOfType(asset))
            {
                return asset;
            }
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(type))
            {
                return go.GetComponent(type);
            }
            if (asset is Sprite sprite && type == typeof(Texture2D))
            {
                return sprite.texture;
            }
            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object => _assets.Values.OfType<T>().ToArray();
        public string[] GetAllAssetNames() => _assets.Keys.Select(name => _paths.TryGetValue(name, out string path) ? path : name).ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            Loaded.Remove(this);
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in _assets.Values)
                {
                    DestroyImmediate(asset);
                }
            }
        }
    }

    public static class Resources
    {
        /// <summary>
        /// This gives the same list as FindObjectsOfType(true). Unity's version also returns loaded
        /// assets and objects hidden from the hierarchy.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        Insert, Home, End, PageUp, PageDown, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
    }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        private readonly Dictionary<(char, int), CharacterInfo> _glyphs = new Dictionary<(char, int), CharacterInfo>();
        public Material material { get; set; } = new Material((Shader)null) { mainTexture = new Texture2D(1024, 1024) };

        /// <summary>Gives each requested character a glyph box in the font texture; nothing is drawn into it.</summary>
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal)
        {
            foreach (char ch in characters)
            {
                // Glyphs are keyed by character and size only, so the style argument changes
                // nothing here. Unity keeps separate glyphs for each style.
                if (_glyphs.ContainsKey((ch, size)))
                {
                    continue;
                }
                // A size of 0 is taken as it stands: cells becomes 1024, and advance, maxX and
                // maxY all come out 0. Unity reads size 0 as the font's own size.
                int cell = _glyphs.Count, cells = 1024 / Math.Max(size, 1);
                float u = cell % cells / (float)cells, v = cell / cells / (float)cells, step = 1f / cells;
                _glyphs[(ch, size)] = new CharacterInfo
                {
                    index = ch, size = size, advance = size * 3 / 5, maxX = size / 2, maxY = size * 7 / 10,
                    uvBottomLeft = new Vector2(u, v), uvBottomRight = new Vector2(u + step, v),
                    uvTopLeft = new Vector2(u, v + step), uvTopRight = new Vector2(u + step, v + step)
                };
            }
        }

        /// <summary>
        /// The style argument is ignored here as well. A lookup matches only the character and size
        /// given to RequestCharactersInTexture.
        /// </summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal) => _glyphs.TryGetValue((ch, size), out info);
    }

    public struct CharacterInfo
    {
        public int index, size, advance, minX, maxX, minY, maxY;
        public Vector2 uvBottomLeft, uvBottomRight, uvTopLeft, uvTopRight;
    }
}
