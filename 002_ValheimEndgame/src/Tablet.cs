/*
 * Reads and writes the tier, theme, room and remaining attempts of tablet items, stored as strings
 * in the item's custom data, and builds tier-numbered icons for them. The tier comes from the drop
 * prefab name, and Read returns null for items whose prefab is not one of the 15 tablet prefabs.
 * Initialize stamps a new tablet with its attempts and, when possible, a rolled theme. Read and
 * Save round-trip those values, and both enforce the 1 to 7 attempts range. TabletIcons paints the
 * tier number onto a 256 by 256 copy of the artwork, caches the sprite per tier and falls back to
 * the plain artwork on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame
{
    internal sealed class Tablet
    {
        internal const string AttemptsKey = "melravex.ValheimEndgame.Attempts";
        internal const string ThemeKey = "melravex.ValheimEndgame.Theme";
        internal const string RoomKey = "melravex.ValheimEndgame.Room";
        internal const int DefaultAttempts = 7;
        /// <summary>
        /// The wrapped item itself; Save writes into its custom data and returns the same object.
        /// </summary>
        private readonly ItemDrop.ItemData item;

        internal int Tier { get; }
        internal string Theme { get; set; }
        internal string Room { get; set; }
        internal int Attempts { get; set; }
        /// <summary>
        /// Recomputed from the item on every access.
        /// </summary>
        internal TabletEffects Modifiers => EpicLootIntegration.Read(item);

        private Tablet(ItemDrop.ItemData item, int tier)
        {
            this.item = item;
            Tier = tier;
            Theme = item.m_customData != null && item.m_customData.TryGetValue(ThemeKey, out var theme) ? theme : null;
            Room = item.m_customData != null && item.m_customData.TryGetValue(RoomKey, out var room) ? room : null;
            Attempts = DefaultAttempts;
            if (item.m_customData != null && item.m_customData.TryGetValue(AttemptsKey, out var value))
            {
                // NumberStyles.None accepts only plain digits, so a stored value such as "+3" or "
                // 3" throws, just like an out-of-range count.
                if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var attempts))
                {
                    throw new InvalidOperationException("Tablet attempts must be between 1 and 7.");
                }
                Attempts = attempts;
            }
            Validate();
        }

        internal static int TierFromPrefab(string name)
        {
            // A linear search over tiers 1 to 15; a result of 0 means the name matches no tablet
            // prefab.
            for (int i = 1; i <= 15; i++)
            {
                if (name == TabletItem.PrefabName(i))
                {
                    return i;
                }
            }
            return 0;
        }

        internal static int TierOf(ItemDrop.ItemData item)
        {
            // Items without a drop prefab count as tier 0, and callers treat that as not a tablet.
            return item?.m_dropPrefab == null ? 0 : TierFromPrefab(item.m_dropPrefab.name);
        }

        internal static Tablet Read(ItemDrop.ItemData item)
        {
            var tier = TierOf(item);
            return tier == 0 ? null : new Tablet(item, tier);
        }

        internal ItemDrop.ItemData Save()
        {
            Validate();
            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }
            // Attempts is always written, but a null Theme or Room leaves any value stored earlier
            // in place instead of removing it.
            item.m_customData[AttemptsKey] = Attempts.ToString(CultureInfo.InvariantCulture);
            if (Theme != null)
            {
                item.m_customData[ThemeKey] = Theme;
            }
            if (Room != null)
            {
                item.m_customData[RoomKey] = Room;
            }
            return item;
        }

        internal static void Initialize(ItemDrop.ItemData item)
        {
            var tier = TierOf(item);
            // Skips non-tablets and the prefab's own template item data, so only item instances
            // get stamped.
            if (tier == 0 || item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData == item)
            {
                return;
            }
            var tablet = new Tablet(item, tier);
            // A theme is rolled only when none is stored and rooms are loaded; otherwise the
            // tablet is saved without one, and a later call can roll it.
            if (Plugin.Instance?.Catalog != null && tablet.Theme == null && RoomAssets.HasLoadedRooms)
            {
                tablet.Theme = RoomAssets.RollTheme();
            }
            tablet.Save();
        }

        private void Validate()
        {
            if (Attempts < 1 || Attempts > DefaultAttempts)
            {
                throw new InvalidOperationException("Tablet attempts must be between 1 and 7.");
            }
        }
    }

    internal static class TabletIcons
    {
        const int Size = 256;
        const int FontSize = 76;
        /// <summary>
        /// Composed sprites are keyed by tier only, so once a tier is cached, the artwork passed
        /// for it on later calls is ignored.
        /// </summary>
        static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Set after any compose failure; from then on, every call returns the plain artwork.
        /// </summary>
        static bool failed;

        internal static Sprite Get(Sprite artwork, int tier)
        {
            if (tier < 1 || tier > 15 || !Available())
            {
                return artwork;
            }
            if (Icons.TryGetValue("tier" + tier, out var cached))
            {
                return cached;
            }
            var font = GUIManager.Instance.AveriaSerifBold;
            if (font == null)
            {
                return artwork;
            }
            return Compose("tier" + tier, "ve_tablet_icon_" + tier, artwork,
                pixels => PaintNumber(pixels, font, tier)) ?? artwork;
        }

        private static bool Available()
        {
            // A Null graphics device, as on a headless server, cannot run the GPU copies, so no
            // icons are built there.
            return !failed && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
        }

        private static Sprite Compose(string key, string name, Sprite artwork,
            Action<Color[]> paint)
        {
            Texture2D output = null;
            try
            {
                var pixels = Sample(artwork, Size, Size);
                paint(pixels);
                output = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
                {
                    name = name, wrapMode = TextureWrapMode.Clamp
                };
                output.SetPixels(pixels);
                // Passing true for makeNoLongerReadable uploads the pixels and frees the CPU copy
                // of the texture.
                output.Apply(false, true);
                var sprite = Sprite.Create(output, new Rect(0, 0, Size, Size),
                    new Vector2(0.5f, 0.5f));
                sprite.name = output.name;
                Icons.Add(key, sprite);
                return sprite;
            }
            catch (Exception error)
            {
                if (output != null)
                {
                    // The partly built texture is destroyed, and failed is set so that later calls
                    // skip composing.
                    UnityEngine.Object.Destroy(output);
                }
                failed = true;
                Debug.LogError("[Valheim Endgame] Could not compose tablet icons: " + error);
                return null;
            }
        }

        private static Color[] Sample(Sprite sprite, int width, int height)
        {
            // Read copies the texture through the GPU so that a non-readable texture can still be
            // sampled; finally destroys that copy.
            var source = Read(sprite.texture);
            try
            {
                var result = new Color[width * height];
                var rect = sprite.textureRect;
                var offset = sprite.textureRectOffset;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Maps the output pixel's centre into sprite space and removes the trim
                        // offset. For example, a 64-pixel-wide sprite scaled to 256 maps x 0 to
                        // 0.125. Pixels outside the trimmed rect keep the default transparent
                        // black.
                        var sourceX = (x + 0.5f) * sprite.rect.width / width - offset.x;
                        var sourceY = (y + 0.5f) * sprite.rect.height / height - offset.y;
                        if (sourceX >= 0 && sourceY >= 0 && sourceX < rect.width && sourceY < rect.height)
                        {
                            result[y * width + x] = source.GetPixelBilinear((rect.x + sourceX) / source.width, (rect.y + sourceY) / source.height);
                        }
                    }
                }
                return result;
            }
            finally
            {
                UnityEngine.Object.Destroy(source);
            }
        }

        private static void PaintNumber(Color[] pixels, Font font, int tier)
        {
            // For example, tier 12 gives the digits "1" and "2", laid out as two glyphs.
            var digits = tier.ToString(CultureInfo.InvariantCulture);
            // Requests every digit at this size so that GetCharacterInfo can find them in the font
            // atlas.
            font.RequestCharactersInTexture("0123456789", FontSize);
            var glyphs = new List<CharacterInfo>();
            var width = 0;
            var top = int.MaxValue;
            foreach (var digit in digits)
            {
                if (!font.GetCharacterInfo(digit, out var glyph, FontSize))
                {
                    throw new InvalidOperationException("Game font has no digit " + digit);
                }
                glyphs.Add(glyph);
                width += glyph.advance;
                top = Math.Min(top, glyph.minY);
            }

            var atlas = Read(font.material.mainTexture);
            try
            {
                var coverage = new float[pixels.Length];
                // The start x is 214 minus the total advance, so the digits end at column 214. The
                // baseline is shifted so that the lowest glyph minY lands on row 42.
                var x = 214 - width;
                var baseline = 42 - top;
                foreach (var glyph in glyphs)
                {
                    for (int sourceY = glyph.minY; sourceY < glyph.maxY; sourceY++)
                    {
                        for (int sourceX = glyph.minX; sourceX < glyph.maxX; sourceX++)
                        {
                            var targetX = x + sourceX;
                            var targetY = baseline + sourceY;
                            if (targetX >= 0 && targetY >= 0 && targetX < Size && targetY < Size)
                            {
                                var u = (sourceX - glyph.minX + 0.5f) / (glyph.maxX - glyph.minX);
                                var v = (sourceY - glyph.minY + 0.5f) / (glyph.maxY - glyph.minY);
                                var uv = Vector2.Lerp(Vector2.Lerp(glyph.uvBottomLeft, glyph.uvBottomRight, u), Vector2.Lerp(glyph.uvTopLeft, glyph.uvTopRight, u), v);
                                // Only the atlas alpha is kept as coverage, and where glyph boxes
                                // overlap, the later glyph overwrites the earlier one.
                                coverage[targetY * Size + targetX] = atlas.GetPixelBilinear(uv.x, uv.y).a;
                            }
                        }
                    }
                    x += glyph.advance;
                }

                for (int y = 0; y < Size; y++)
                {
                    for (int px = 0; px < Size; px++)
                    {
                        float shade = 0;
                        // The shadow alpha is the largest coverage in a 7 by 7 window, which
                        // spreads each digit by 3 pixels into a dark outline.
                        for (int sy = -3; sy <= 3; sy++)
                        {
                            for (int sx = -3; sx <= 3; sx++)
                            {
                                var sampleX = px + sx;
                                var sampleY = y + sy;
                                if (sampleX >= 0 && sampleX < Size && sampleY >= 0 && sampleY < Size)
                                {
                                    shade = Math.Max(shade, coverage[sampleY * Size + sampleX]);
                                }
                            }
                        }
                        var index = y * Size + px;
                        // The dark shadow is blended over the artwork first, and the pale digit is
                        // then blended on top.
                        pixels[index] = Over(Over(pixels[index], new Color(0.08f, 0.06f, 0.03f, shade)), new Color(1, 0.94f, 0.78f, coverage[index]));
                    }
                }
            }
            finally
            {
                UnityEngine.Object.Destroy(atlas);
            }
        }

        private static Color Over(Color background, Color foreground)
        {
            // Non-premultiplied over blending. For example, a foreground with alpha 0.5 over an
            // opaque background gives alpha 1 and an even mix of the two colours.
            var alpha = foreground.a + background.a * (1 - foreground.a);
            if (alpha <= 0)
            {
                // When both layers are fully transparent, clear is returned so the division below
                // never divides by zero.
                return Color.clear;
            }
            var color = (foreground * foreground.a + background * background.a * (1 - foreground.a)) / alpha;
            color.a = alpha;
            return color;
        }

        private static Texture2D Read(Texture texture)
        {
            // The active render texture is saved so that finally can restore it for other
            // rendering.
            var previous = RenderTexture.active;
            var surface = RenderTexture.GetTemporary(texture.width, texture.height, 0);
            Texture2D copy = null;
            try
            {
                Graphics.Blit(texture, surface);
                RenderTexture.active = surface;
                copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                // ReadPixels reads from the active render texture, which is why the surface is
                // made active first.
                copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
                copy.Apply();
                return copy;
            }
            catch
            {
                if (copy != null)
                {
                    // The caller owns and destroys the returned copy; it is destroyed here only on
                    // failure.
                    UnityEngine.Object.Destroy(copy);
                }
                throw;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(surface);
            }
        }
    }
}
