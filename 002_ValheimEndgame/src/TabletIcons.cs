/*
 * Draws numbered tablet icons. Get returns a cached 256×256 sprite for each tier from 1 to 15,
 * creating it on first request: the artwork is resampled onto a square canvas and the tier's
 * digits are stamped into the lower right corner with a dark outline. Source textures are copied
 * through a temporary render texture so their pixels can be read whether or not they are
 * CPU-readable. Any creation failure sets a flag that stops further attempts, and the plain
 * artwork is returned in its place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame
{
    internal static class TabletIcons
    {
        private const int Size = 256;
        private const int FontSize = 76;

        /// <summary>
        /// Cache keyed by tier; entries are never removed.
        /// </summary>
        private static readonly Dictionary<int, Sprite> Icons = new Dictionary<int, Sprite>();
        /// <summary>
        /// Set once creation throws; after that, every uncached tier falls back to the artwork
        /// without retrying.
        /// </summary>
        private static bool failed;

        internal static Sprite Get(Sprite artwork, int tier)
        {
            // Tiers outside 1–15 and runs with no graphics device return the artwork unchanged,
            // since the render-texture copy needs a GPU.
            if (tier < 1 || tier > 15 ||
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return artwork;
            }
            if (Icons.TryGetValue(tier, out Sprite icon))
            {
                return icon;
            }

            Font numberFont = GUIManager.Instance.AveriaSerifBold;
            // Checked after the cache lookup, so icons created before a failure are still served.
            if (numberFont == null || failed)
            {
                return artwork;
            }

            try
            {
                icon = Create(artwork, numberFont, tier);
            }
            catch (Exception e)
            {
                failed = true;
                Debug.LogError("[Valheim Endgame] Could not create numbered tablet icons: " + e);
                return artwork;
            }

            Icons.Add(tier, icon);
            return icon;
        }

        private static Sprite Create(Sprite artwork, Font font, int tier)
        {
            string text = tier.ToString(CultureInfo.InvariantCulture);
            // Rasterizes all ten digits at size 76 so that GetCharacterInfo below can find them in
            // the font atlas.
            font.RequestCharactersInTexture("0123456789", FontSize);

            List<CharacterInfo> glyphs = new List<CharacterInfo>();
            int advance = 0;
            int minY = int.MaxValue;
            // Sums the advances to get the total string width and keeps the lowest glyph bottom;
            // for tier 12 the width is advance of '1' plus advance of '2'.
            foreach (char character in text)
            {
                if (!font.GetCharacterInfo(character, out CharacterInfo glyph, FontSize))
                {
                    throw new InvalidOperationException("Game font has no digit " + character);
                }
                glyphs.Add(glyph);
                advance += glyph.advance;
                minY = Math.Min(minY, glyph.minY);
            }

            Texture2D fontTexture = Read(font.material.mainTexture);
            Texture2D artworkTexture = Read(artwork.texture);
            Texture2D combined = null;
            try
            {
                // A new Color array is fully transparent, so canvas pixels that fall outside the
                // artwork stay clear.
                Color[] pixels = new Color[Size * Size];
                Rect source = artwork.textureRect;
                Vector2 borderTrim = artwork.textureRectOffset;
                // Artwork importers may trim a fully transparent border into
                // texture rect plus offset. Restore that canvas before cropping.
                float trimmedWidth = artwork.rect.width;
                float trimmedHeight = artwork.rect.height;
                for (int y = 0; y < Size; y++)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        // Maps the pixel centre into the full sprite rect, then subtracts the trim
                        // offset. Example with a rect 128 wide, an offset of 8 and a texture rect
                        // 112 wide: x 0 gives -7.75 and stays clear, while x 128 gives 56.25 and
                        // samples at source.x + 56.25.
                        float logicalX = ((x + 0.5f) * trimmedWidth) / Size
                            - borderTrim.x;
                        float logicalY = ((y + 0.5f) * trimmedHeight) / Size
                            - borderTrim.y;
                        if (logicalX < 0 || logicalY < 0 ||
                            logicalX >= source.width || logicalY >= source.height)
                        {
                            continue;
                        }
                        float srcX = source.x + logicalX;
                        float srcY = source.y + logicalY;
                        // GetPixelBilinear takes normalized coordinates, hence the division by the
                        // texture size.
                        pixels[y * Size + x] = artworkTexture.GetPixelBilinear(
                            srcX / artworkTexture.width,
                            srcY / artworkTexture.height);
                    }
                }

                float[] stroke = new float[pixels.Length];
                // Right-aligns the digits with a 42-pixel margin: with a total advance of 80,
                // drawing starts at x 134 and ends at 214. The baseline puts the lowest glyph
                // bottom at y 42, so a minY of -2 gives a baseline of 44.
                int x0 = Size - 42 - advance;
                int baseline = 42 - minY;
                foreach (CharacterInfo glyph in glyphs)
                {
                    for (int y = glyph.minY; y < glyph.maxY; y++)
                    {
                        for (int x = glyph.minX; x < glyph.maxX; x++)
                        {
                            int targetX = x0 + x;
                            int targetY = baseline + y;
                            if (targetX < 0 || targetY < 0 ||
                                targetX >= Size || targetY >= Size)
                            {
                                continue;
                            }
                            // Samples at the centre of each glyph pixel and interpolates between
                            // all four atlas UV corners, which also handles glyphs stored flipped
                            // in the atlas.
                            float tx = (x - glyph.minX + .5f) /
                                (glyph.maxX - glyph.minX);
                            float ty = (y - glyph.minY + .5f) /
                                (glyph.maxY - glyph.minY);
                            Vector2 uv = Vector2.Lerp(
                                Vector2.Lerp(glyph.uvBottomLeft, glyph.uvBottomRight, tx),
                                Vector2.Lerp(glyph.uvTopLeft, glyph.uvTopRight, tx),
                                ty);
                            // Only the atlas alpha is kept, as coverage in the stroke mask.
                            stroke[targetY * Size + targetX] =
                                fontTexture.GetPixelBilinear(uv.x, uv.y).a;
                        }
                    }
                    x0 += glyph.advance;
                }

                for (int y = 0; y < Size; y++)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        float outline = 0f;
                        // The outline takes the maximum stroke coverage in a 7×7 square around
                        // each pixel, which dilates the digits by 3 pixels.
                        for (int dy = -3; dy <= 3; dy++)
                        {
                            for (int dx = -3; dx <= 3; dx++)
                            {
                                if (x + dx >= 0 && x + dx < Size &&
                                    y + dy >= 0 && y + dy < Size)
                                {
                                    outline = Math.Max(outline,
                                        stroke[(y + dy) * Size + x + dx]);
                                }
                            }
                        }
                        int index = y * Size + x;
                        // The accent is lighter and narrower than the dark
                        // stroke, giving a visible outline around it.
                        pixels[index] = Over(
                            Over(pixels[index], new Color(.08f, .06f, .03f, outline)),
                            new Color(1f, .94f, .78f, stroke[index]));
                    }
                }

                combined = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
                {
                    name = "ve_tablet_icon_" + tier,
                    wrapMode = TextureWrapMode.Clamp,
                };
                combined.SetPixels(pixels);
                // Uploads without mipmaps and marks the texture no longer readable, which releases
                // its CPU-side pixel copy.
                combined.Apply(false, true);
                Sprite sprite = Sprite.Create(combined, new Rect(0, 0, Size, Size),
                    new Vector2(.5f, .5f));
                sprite.name = combined.name;
                return sprite;
            }
            catch
            {
                if (combined != null) UnityEngine.Object.Destroy(combined);
                throw;
            }
            finally
            {
                // The two readable copies are destroyed whether or not creation succeeds; only
                // combined survives, as the returned sprite's texture.
                UnityEngine.Object.Destroy(fontTexture);
                UnityEngine.Object.Destroy(artworkTexture);
            }
        }

        private static Color Over(Color background, Color foreground)
        {
            // Standard "over" compositing of non-premultiplied colours. For example, a foreground
            // with alpha 0.5 over an opaque background gives alpha 1 and an even mix of the two
            // colours.
            float alpha = foreground.a + background.a * (1f - foreground.a);
            // Avoids dividing by zero when both layers are fully transparent.
            if (alpha <= 0f) return Color.clear;
            Color color = (foreground * foreground.a +
                background * background.a * (1f - foreground.a)) / alpha;
            color.a = alpha;
            return color;
        }

        private static Texture2D Read(Texture texture)
        {
            // The previous render target is restored and the temporary texture released in
            // finally, even when reading fails.
            RenderTexture previous = RenderTexture.active;
            RenderTexture temporary = RenderTexture.GetTemporary(
                texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
            Texture2D copy = null;
            try
            {
                // Blit draws the source into the temporary render texture; ReadPixels then copies
                // from the active target into the CPU texture.
                Graphics.Blit(texture, temporary);
                RenderTexture.active = temporary;
                copy = new Texture2D(texture.width, texture.height,
                    TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
                copy.Apply();
                return copy;
            }
            catch
            {
                if (copy != null) UnityEngine.Object.Destroy(copy);
                throw;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }
    }
}
