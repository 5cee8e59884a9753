/*
 * Recolours prefab materials by running a per-pixel painter over each main texture and swapping in
 * painted copies of the materials. Repaint walks a prefab's renderers and material-variation
 * entries and hands each material to Paint. Paint reads the pixels back through a temporary render
 * texture, applies the painter at each pixel's UV centre and keeps the original alpha. It then
 * builds a new mipmapped texture and a material copy. Results, failures included, are cached per
 * look and source material. Hog, SnowHare, Capercaillie and Reindeer are ready-made painters, and
 * Hog draws fixed spots made by Blobs and Spot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Elvatec.Content
{
    // Umfärben: die Materialien eines Prefabs bekommen eine umgemalte Haupttextur. Kopien werden
    // je Aussehen und Quellmaterial zwischengespeichert. Die Textur wird über eine RenderTexture
    // gelesen und muss daher nicht lesbar importiert sein.
    internal static class FaunaLook
    {
        /// <summary>
        /// Only the RGB of the returned colour counts, because Paint restores the alpha. For a
        /// 256-pixel-wide texture, x = 0 gives u = 0.5/256.
        /// </summary>
        internal delegate Color Painter(Color color, float u, float v);  //  u/v: Mitte des Pixels in [0,1)
        /// <summary>
        /// Keyed by look plus the source material's instance ID. A null value marks a texture that
        /// failed, and that texture is not tried again.
        /// </summary>
        private static readonly Dictionary<string, Material> Painted = new Dictionary<string, Material>();
        /// <summary>
        /// Forty-six spots with radii from 0.020 to 0.055 in UV units, generated once from a fixed
        /// seed so every run paints the same pattern.
        /// </summary>
        private static readonly Vector4[] HogSpots = Blobs(4711, 46, 0.020f, 0.055f);

        /// <summary>
        /// Returns how many material slots were replaced, counting renderer slots and variation
        /// entries alike, and inactive children are included. AddTool treats zero as a failed
        /// repaint.
        /// </summary>
        public static int Repaint(GameObject prefab, string look, Painter painter)
        {
            if (!prefab || painter == null) return 0;
            int changed = 0;
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                // sharedMaterials hands out a copy, so the edited array has to be assigned back,
                // which happens only when some slot changed.
                var materials = renderer.sharedMaterials;
                bool any = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    var painted = Paint(materials[i], look, painter);
                    if (!painted) continue;
                    materials[i] = painted;
                    any = true;
                    changed++;
                }
                if (any) renderer.sharedMaterials = materials;
            }
            // Variationslisten tauschen das Material selbst, die Einträge werden mit umgefärbt
            foreach (var variation in prefab.GetComponentsInChildren<MaterialVariation>(true))
                foreach (var entry in variation.m_materials)
                {
                    var painted = entry != null ? Paint(entry.m_material, look, painter) : null;
                    if (!painted) continue;
                    entry.m_material = painted;
                    changed++;
                }
            return changed;
        }

        /// <summary>
        /// False when no graphics device exists, where render textures cannot be read back. Only
        /// the single-material Repaint checks this.
        /// </summary>
        public static bool CanPaint => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        public static Material Repaint(Material source, string look, Painter painter)
        {
            if (!CanPaint || painter == null) return null;
            return Paint(source, look, painter);
        }

        private static Material Paint(Material source, string look, Painter painter)
        {
            // Only materials with a _MainTex property holding a Texture2D are painted. Anything
            // else yields null and is not cached.
            if (!source || !source.HasProperty("_MainTex") || !(source.mainTexture is Texture2D texture)) return null;
            string key = look + "/" + source.GetInstanceID();
            if (Painted.TryGetValue(key, out var cached)) return cached;
            Material result = null;
            try
            {
                int width = texture.width;
                int height = texture.height;
                Color32[] pixels = ReadPixels(texture);
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int index = y * width + x;
                        Color32 original = pixels[index];
                        // The Color32 pixel converts to Color for the painter, and the result
                        // converts back to Color32 with each channel clamped to 0–255.
                        Color32 repainted = painter(original, (x + 0.5f) / width, (y + 0.5f) / height);
                        repainted.a = original.a;  //  Transparenz bleibt
                        pixels[index] = repainted;
                    }
                }
                var painted = new Texture2D(width, height, TextureFormat.RGBA32, true)
                {
                    name = texture.name + "_" + look,
                    filterMode = texture.filterMode,
                    wrapMode = texture.wrapMode,
                    anisoLevel = texture.anisoLevel,
                    mipMapBias = texture.mipMapBias
                };
                painted.SetPixels32(pixels);
                // Passing true as the second argument frees the CPU-side pixels after upload, so
                // the painted texture cannot be read again.
                painted.Apply(true, true);
                result = new Material(source) { name = source.name + "_" + look, mainTexture = painted };
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Umfärben " + look + ": Textur von " + source.name + " nicht lesbar (" + ex.Message + ")");
            }
            // Stored even when null, so a texture that threw is warned about only once per look.
            Painted[key] = result;
            return result;
        }

        private static Color32[] ReadPixels(Texture2D texture)
        {
            // Blitting into a render texture and reading that back also works for textures that
            // are not marked readable.
            var target = RenderTexture.GetTemporary(texture.width, texture.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active;
            Texture2D copy = null;
            try
            {
                Graphics.Blit(texture, target);
                // ReadPixels copies from whichever render texture is active, so the target is made
                // active here, and finally restores the previous one.
                RenderTexture.active = target;
                copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0f, 0f, texture.width, texture.height), 0, 0);
                copy.Apply();
                return copy.GetPixels32();
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                if (copy) UnityEngine.Object.Destroy(copy);
            }
        }

        // Hog: helle Haut mit dunklen Flecken.
        public static Color Hog(Color color, float u, float v)
        {
            // Brightness places a pixel on the skin and spot ramps: luminance 0.22 or less gives
            // 0, 0.58 or more gives 1, and 0.4 gives 0.5.
            float sunlit = Mathf.Clamp01((Luminance(color) - 0.22f) / 0.36f);
            var hide = Color.Lerp(new Color(0.58f, 0.45f, 0.38f), new Color(0.95f, 0.83f, 0.73f), sunlit);
            var patch = Color.Lerp(new Color(0.16f, 0.12f, 0.1f), new Color(0.32f, 0.24f, 0.2f), sunlit);
            // Spot strength 1 gives the patch colour and 0 gives the skin. The source hue is
            // dropped entirely.
            return Color.Lerp(hide, patch, Spot(u, v, HogSpots));
        }

        // Schneehase: Rötliches wird rosa aufgehellt, alles andere auf Weiß gehoben.
        public static Color SnowHare(Color color, float u, float v)
        {
            // Reddish means red above 1.25 times green and above 0.5. For example, (0.7, 0.4, 0.3)
            // qualifies and moves 45% of the way towards pink.
            if (color.r > color.g * 1.25f && color.r > 0.5f) return Color.Lerp(color, new Color(1f, 0.8f, 0.8f), 0.45f);
            float whiteness = Mathf.Clamp01(Luminance(color) / 0.55f);
            return Color.Lerp(new Color(0.64f, 0.67f, 0.72f), new Color(1f, 1f, 0.98f), whiteness);
        }

        // Auerhahn: erst die rote Stelle verstärkt...
        public static Color Capercaillie(Color color, float u, float v)
        {
            // Strongly red pixels (red above 1.9 times green and above 0.35) keep their hue: red
            // rises by 15% up to 1, and green and blue are halved.
            if (color.r > color.g * 1.9f && color.r > 0.35f)
                return new Color(Mathf.Min(1f, color.r * 1.15f), color.g * 0.5f, color.b * 0.5f);
            // ...dann das Gefieder dunkel, in den mittleren Tönen mit grünlichem Schimmer.
            float shade = Mathf.Clamp01(Luminance(color) / 0.6f);
            var forest = Color.Lerp(new Color(0.02f, 0.025f, 0.035f), new Color(0.19f, 0.225f, 0.255f), shade);
            // The tint peaks at shade 0.55 and falls to zero at 0.1 and at 1.0, so only mid tones
            // get the green shimmer.
            float green = 1f - Mathf.Abs(shade - 0.55f) / 0.45f;
            if (green > 0f) { forest.g += 0.035f * green; forest.b += 0.015f * green; }
            return forest;
        }

        // Ren: das Rehbraun wird kühles Graubraun, die hellsten Stellen fast weiß.
        public static Color Reindeer(Color color, float u, float v)
        {
            float shade = Mathf.Clamp01((Luminance(color) - 0.08f) / 0.5f);
            var coat = Color.Lerp(new Color(0.2f, 0.18f, 0.16f), new Color(0.56f, 0.52f, 0.47f), shade);
            // Shades above 0.7 fade towards the pale winter coat of neck and belly.
            return Color.Lerp(coat, new Color(0.92f, 0.9f, 0.86f), Mathf.Clamp01((shade - 0.7f) / 0.3f));
        }

        private static float Luminance(Color color) => 0.299f * color.r + 0.587f * color.g + 0.114f * color.b;

        // Feste Zufallsflecken: x, y, Radius, Streckung
        private static Vector4[] Blobs(int seed, int count, float minRadius, float maxRadius)
        {
            // A linear congruential generator masked to 31 bits, so the same seed always gives the
            // same blobs. Next returns values in [0, 1).
            long state = seed;
            float Next()
            {
                state = (state * 1103515245L + 12345L) & 2147483647L;
                return state / 2147483648f;
            }
            var blobs = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                float x = Next();
                float y = Next();
                float radius = minRadius + (maxRadius - minRadius) * Next();
                // The fourth component is a stretch between 0.6 and 1.4, which Spot uses to squash
                // a spot along one axis.
                blobs[i] = new Vector4(x, y, radius, 0.6f + 0.8f * Next());
            }
            return blobs;
        }

        // Stärke der Flecken an u/v, über den Texturrand hinweg umlaufend
        private static float Spot(float u, float v, Vector4[] blobs)
        {
            float strength = 0f;
            foreach (var blob in blobs)
            {
                float dx = Mathf.Abs(u - blob.x);
                // Distance is measured the short way around the texture edge, so spots near u = 0
                // continue at u = 1. For example, 0.02 and 0.98 are 0.04 apart.
                dx = Mathf.Min(dx, 1f - dx) * blob.w;
                float dy = Mathf.Abs(v - blob.y);
                dy = Mathf.Min(dy, 1f - dy) / blob.w;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                // Strength is full inside three quarters of the radius and eases to zero at the
                // radius. With radius 0.04, a distance of 0.035 gives 0.5. Overlapping spots take
                // the strongest value, not a sum.
                strength = Mathf.Max(strength,
                    1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(blob.z * 0.75f, blob.z, distance)));
            }
            return strength;
        }
    }
}
