/*
 * Recolors the materials of a prefab's renderers, passing over particle renderers and any material
 * without a _Color property. Apply and TintMatching go through ReplaceMaterials, which makes a
 * fresh copy for every material it changes, taking color and texture handling from a
 * MaterialPaint. TintShared instead goes through Tinted, which shares one copy per source material
 * and tint. Icon rendering is forwarded to Icons.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elvatec.Content
{
    internal static class Visuals
    {
        /// <summary>
        /// Tinted materials keyed by source instance ID and rounded tint; nothing in this class
        /// ever removes an entry.
        /// </summary>
        private static readonly Dictionary<string, Material> SharedTints = new Dictionary<string, Material>();

        /// <summary>
        /// Returns at once when neither a tint nor a paint table is given; otherwise each eligible
        /// material is copied through ReplaceMaterials.
        /// </summary>
        public static void Apply(GameObject prefab, Color? tint, IDictionary<string, MaterialPaint> paint = null)
        {
            if (!tint.HasValue && paint == null)
            {
                return;
            }
            ReplaceMaterials(prefab, source =>
            {
                MaterialPaint painted;
                // A paint entry for the material's exact name wins over the tint; with neither,
                // null leaves the material untouched.
                if (paint != null && paint.TryGetValue(source.name, out painted))
                {
                    return painted;
                }
                return tint.HasValue ? MaterialPaint.Keep(source.color * tint.Value) : null;
            });
        }

        /// <summary>
        /// Case-insensitive substring match on the material name; only matching materials are
        /// copied, with their color multiplied by the tint.
        /// </summary>
        public static void TintMatching(GameObject prefab, string nameContains, Color tint)
        {
            ReplaceMaterials(prefab, source =>
                source.name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) < 0
                    ? null
                    : MaterialPaint.Keep(source.color * tint));
        }

        // Getönte Materialien werden je Quelle und Farbe nur einmal angelegt.
        public static Material Tinted(Material source, Color tint)
        {
            // A missing material, or one without _Color, comes back unchanged, so callers can pass
            // any slot.
            if (!source || !source.HasProperty("_Color"))
            {
                return source;
            }
            // Invariant formatting keeps a dot as the decimal separator, and rounding to three
            // places merges near-equal tints: a tint of (1, 0.5, 0.25, 1) gives the key
            // id|1|0.5|0.25|1.
            var key = FormattableString.Invariant($"{source.GetInstanceID()}|{tint.r:0.###}|{tint.g:0.###}|{tint.b:0.###}|{tint.a:0.###}");
            Material cached;
            // Unity's bool check fails for a destroyed material, so a destroyed cache entry is
            // rebuilt and overwritten.
            if (SharedTints.TryGetValue(key, out cached) && cached)
            {
                return cached;
            }
            var tinted = new Material(source) { name = source.name + "_km", color = source.color * tint };
            SharedTints[key] = tinted;
            return tinted;
        }

        public static void TintShared(GameObject prefab, Color tint, params string[] skip)
        {
            TintShared(prefab, tint, (Func<Material, Material>)null, skip);
        }

        /// <summary>
        /// A source and tint pair maps to one material across all renderers and prefabs. prepare
        /// may swap the source first; a null result falls back to the original.
        /// </summary>
        public static void TintShared(GameObject prefab, Color tint, Func<Material, Material> prepare, params string[] skip)
        {
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                var materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    var source = materials[i];
                    if (!source || !source.HasProperty("_Color")
                        || Array.Exists(skip, word => source.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        continue;
                    }
                    var prepared = prepare == null ? source : (prepare(source) ?? source);
                    materials[i] = Tinted(prepared, tint);
                    changed = true;
                }
                if (changed)
                {
                    // sharedMaterials hands out a copy of the array, so edits only take effect
                    // once the array is assigned back.
                    renderer.sharedMaterials = materials;
                }
            }
        }

        private static void ReplaceMaterials(GameObject prefab, Func<Material, MaterialPaint> paintFor)
        {
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                var materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    var paint = material && material.HasProperty("_Color") ? paintFor(material) : null;
                    if (paint == null)
                    {
                        continue;
                    }
                    // Each changed slot gets its own copy, even when two slots share one source
                    // material.
                    var copy = new Material(material) { name = material.name + "_km", color = paint.Color };
                    if (paint.RemoveTexture)
                    {
                        copy.mainTexture = null;
                    }
                    materials[i] = copy;
                    changed = true;
                }
                if (changed)
                {
                    renderer.sharedMaterials = materials;
                }
            }
        }

        public static Sprite RenderIcon(GameObject prefab)
        {
            return Icons.Render(prefab);
        }

        public static Sprite RenderItemIcon(GameObject prefab, string id, bool upright = false)
        {
            return Icons.RenderItem(prefab, id, upright);
        }
    }
}
