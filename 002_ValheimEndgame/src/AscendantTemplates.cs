/*
 * Loads a boss look's assets from a per-platform asset bundle: a file beside the plugin if one
 * exists, otherwise the copy embedded in the assembly. Load builds the templates and then unloads
 * the bundle while keeping the loaded assets. The constructor throws InvalidOperationException for
 * each required asset that is missing. Load therefore returns a complete set or throws, and
 * returns null only when there is no graphics device. AscendantLook.Apply uses Supported, BodyFor
 * and the renderer name lists.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimEndgame;

// The Ascendant's assets from its bundle: the look prefab, the body materials, the hide mask and the config that names
// which renderers they go to.
internal sealed class AscendantTemplates
{
    /// <summary>
    /// Read from the bundle's YAML; the defaults make absent keys empty.
    /// </summary>
    private sealed class Config
    {
        public string[] Body { get; set; } = [];
        public string[] Disable { get; set; } = [];
        public string Skin { get; set; } = "";
        public string HideRenderer { get; set; } = "";
        public int HideVertexCount { get; set; }
    }

    internal readonly string Title;
    private readonly string asset;
    internal readonly GameObject Look;
    internal readonly Material Body;
    private readonly Material parts;
    internal readonly Texture2D HideMask;
    internal readonly int HideVertexCount;
    internal readonly string[] BodyRenderers;
    internal readonly string[] DisabledRenderers;
    internal readonly string SkinRenderer;
    internal readonly string HideRenderer;
    private readonly System.Collections.Generic.Dictionary<string, Material> extra;

    private AscendantTemplates(string title, AssetBundle bundle, string asset)
    {
        Title = title;
        this.asset = asset;
        // Assets follow the pattern VE_<asset>_<kind>.
        Look = bundle.LoadAsset<GameObject>($"VE_{asset}_Look")
               ?? throw new InvalidOperationException($"{title} look prefab missing");
        TextAsset yaml = bundle.LoadAsset<TextAsset>($"VE_{asset}_Config")
                         ?? throw new InvalidOperationException($"{title} config missing");
        var config = Yaml.ConfigurationReader.Deserialize<Config>(yaml.text);
        BodyRenderers = config.Body;
        // A body material is required only when there are body renderers to swap.
        Body = BodyRenderers.Length > 0
            ? bundle.LoadAsset<Material>($"VE_{asset}_Body") ?? throw new InvalidOperationException($"{title} body material missing")
            : null;
        // The first skinned part's material. Supported checks it when there is no body material.
        parts = Look.transform.Find("Skinned").GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial;
        DisabledRenderers = config.Disable;
        // Skin falls back to the first body renderer. With neither, the index throws.
        SkinRenderer = config.Skin.Length > 0 ? config.Skin : BodyRenderers[0];
        HideRenderer = config.HideRenderer;
        HideVertexCount = config.HideVertexCount;
        // The hide mask is required only when a hide renderer is named.
        HideMask = !string.IsNullOrEmpty(config.HideRenderer)
            ? bundle.LoadAsset<Texture2D>($"VE_{asset}_HideMask") ?? throw new InvalidOperationException($"{title} hide mask missing")
            : null;
        // Every material in the bundle, by name, including the body material. A duplicate name
        // throws.
        extra = bundle.LoadAllAssets<Material>().ToDictionary(m => m.name);
    }

    internal bool Supported => (Body ?? parts).shader.isSupported;

    // Its own body material for this source material, if the bundle carries one — otherwise the common body material.
    internal Material BodyFor(Material source) =>
        extra.TryGetValue(
            $"VE_{asset}_Body_{source.name.Replace(" (Instance)", "")}",
            out Material own) ? own : Body ?? throw new InvalidOperationException($"{Title} has no body material");

    /// <summary>
    /// Throws rather than returning null when the material is absent.
    /// </summary>
    internal Material Material(string suffix) =>
        extra.TryGetValue($"VE_{asset}_{suffix}", out Material m) ? m : throw new InvalidOperationException($"{Title} material missing: {suffix}");

    // A bundle file beside the plugin, if there is one (valheimendgame_<asset>_windows / valheimendgame_<asset>_osx);
    // otherwise the embedded copy.
    internal static AscendantTemplates Load(string title, string asset)
    {
        // Without a graphics device, such as on a headless server, nothing is loaded and the
        // caller gets null.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
        bool osx = Application.platform is RuntimePlatform.OSXPlayer or RuntimePlatform.OSXEditor;
        string file = $"valheimendgame_{asset.ToLowerInvariant()}_{(osx ? "osx" : "windows")}";
        string resource = $"ValheimEndgame.{asset.ToLowerInvariant()}_{(osx ? "osx" : "windows")}";
        // An empty directory is used if the assembly has no location.
        string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", file);
        AssetBundle bundle;
        if (File.Exists(path))
        {
            bundle = AssetBundle.LoadFromFile(path);
            Debug.Log($"[Valheim Endgame] {title}: loaded the bundle file {path} instead of the built-in copy.");
        }
        else
        {
            using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(resource)
                                  ?? throw new InvalidOperationException($"{title} bundle missing: {resource}");
            // LoadFromMemory needs a byte array, so the stream is copied into memory.
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            bundle = AssetBundle.LoadFromMemory(copy.ToArray());
        }
        if (bundle == null) throw new InvalidOperationException($"Cannot load {title} bundle {resource}");
        try
        {
            var templates = new AscendantTemplates(title, bundle, asset);
            if (!templates.Supported) Debug.LogWarning($"[Valheim Endgame] {title} shader is not supported on this platform; the boss keeps his vanilla look.");
            return templates;
        }
        finally
        {
            // Unload(false) releases the bundle but keeps the loaded assets usable. This runs even
            // when the constructor throws.
            bundle.Unload(false);
        }
    }
}
