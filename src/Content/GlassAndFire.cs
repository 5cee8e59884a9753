/*
 * Adds coloured variants to the hammer's build menu: glass panes cloned from a crystal wall and
 * tinted, and fire pieces cloned from vanilla torches, braziers and hearths whose flame particles
 * and lights take a new colour. Register walks the seven glass hues and the eight-by-five grid of
 * fire templates and flame hues, and hands each id with its builder to OrchardBuild.Guard.
 * AddGlass and AddFire clone a template, recolour it, then pass it to Add, which copies the
 * template's station and costs and adds one dye item. AddTranslations must key its text through
 * the same GlassId and FireId helpers, or names will not resolve. Recoloured materials are cached
 * in static dictionaries, and the additive shader is found once and reused by every later fire.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    ///   Bunter Satz für den Hammer: farbige Glasscheiben nach der Kristallwand und Feuerstellen,
    ///   die in bunten Flammen brennen. Jede Farbe kostet beim Bauen eine Tinktur.
    /// </summary>
    internal static class GlassAndFire
    {
        /// <summary>
        /// Tab name given to every piece through PieceConfig.Category in Add.
        /// </summary>
        public const string Category = "Glass and flame";
        /// <summary>
        /// Prefab name cloned once per glass hue; the error text in AddGlass spells out the same
        /// name as a literal.
        /// </summary>
        public const string GlassTemplate = "crystal_wall_1x1";

        /// <summary>
        /// Looked up in Plain in three places in turn: Shader.Find, every loaded shader, then the
        /// fire_pit prefab's particle materials.
        /// </summary>
        private const string AdditiveShader = "Legacy Shaders/Particles/Additive";

        /// <summary>
        ///   Der Zusatz-Shader, der das Farbfeuer bis zum letzten Funken hell macht.
        /// </summary>
        private static Shader additive;

        /// <summary>
        ///   Nur die erste Lampe, die den Shader nicht findet, meldet sich – nicht jede nach ihr.
        /// </summary>
        private static bool noAdditive;

        /// <summary>
        /// Key becomes the id suffix, NameEn the visible name, Color the tint or light colour, and
        /// Dye the item name charged once per build.
        /// </summary>
        internal sealed class Hue
        {
            public string Key;
            public string NameEn;
            public Color Color;
            public string Dye;
        }

        /// <summary>
        /// Seven hues give seven glass ids, from KM_piece_Glass_Amber to KM_piece_Glass_Smoke.
        /// </summary>
        public static readonly Hue[] GlassHues = new[]
        {
            new Hue { Key = "Amber",  NameEn = "Amber",  Color = new Color(1f, 0.62f, 0.18f), Dye = "Resin" },
            new Hue { Key = "Red",    NameEn = "Red",    Color = new Color(0.95f, 0.18f, 0.16f), Dye = "Raspberry" },
            new Hue { Key = "Blue",   NameEn = "Blue",   Color = new Color(0.20f, 0.38f, 1f), Dye = "Blueberries" },
            new Hue { Key = "Green",  NameEn = "Green",  Color = new Color(0.25f, 0.85f, 0.35f), Dye = "Copper" },
            new Hue { Key = "Violet", NameEn = "Violet", Color = new Color(0.60f, 0.28f, 0.95f), Dye = "Thistle" },
            new Hue { Key = "Milk",   NameEn = "Milk",   Color = new Color(1f, 0.97f, 0.90f), Dye = "BoneFragments" },
            new Hue { Key = "Smoke",  NameEn = "Smoke",  Color = new Color(0.42f, 0.42f, 0.45f), Dye = "Coal" }
        };

        /// <summary>
        /// Five flame hues; the first entry, Blue, is also the one that triggers the
        /// once-per-template log in AddFire, so reordering moves that log to another hue.
        /// </summary>
        public static readonly Hue[] FlameHues = new[]
        {
            new Hue { Key = "Blue",   NameEn = "Blue-burning",   Color = new Color(0.25f, 0.55f, 1f), Dye = "Blueberries" },
            new Hue { Key = "Green",  NameEn = "Green-burning",  Color = new Color(0.30f, 1f, 0.35f), Dye = "Copper" },
            new Hue { Key = "Violet", NameEn = "Violet-burning", Color = new Color(0.72f, 0.35f, 1f), Dye = "Thistle" },
            new Hue { Key = "Red",    NameEn = "Red-burning",    Color = new Color(1f, 0.16f, 0.12f), Dye = "Raspberry" },
            new Hue { Key = "White",  NameEn = "White-burning",  Color = new Color(0.92f, 0.95f, 1f), Dye = "BoneFragments" }
        };

        /// <summary>
        /// Key forms part of the id, Template is the vanilla prefab cloned, and NameEn is appended
        /// after the hue name; eight fires times five hues give forty fire pieces.
        /// </summary>
        public static readonly (string Key, string Template, string NameEn)[] Fires = new[]
        {
            ("Torch", "piece_groundtorch_wood", "standing wood torch"),
            ("Sconce", "piece_walltorch", "sconce"),
            ("Brazier", "piece_brazierfloor01", "standing brazier"),
            ("Campfire", "fire_pit", "campfire"),
            ("Hearth", "hearth", "hearth"),
            ("Bonfire", "bonfire", "bonfire"),
            ("HangingBrazier", "piece_brazierceiling01", "hanging brazier"),
            ("IronTorch", "piece_groundtorch", "standing iron torch")
        };

        /// <summary>
        /// Example: the Amber hue gives "KM_piece_Glass_Amber".
        /// </summary>
        public static string GlassId(Hue hue) => "KM_piece_Glass_" + hue.Key;
        /// <summary>
        /// Example: FireId("Torch", Blue) gives "KM_piece_Torch_Blue".
        /// </summary>
        public static string FireId(string fire, Hue hue) => "KM_piece_" + fire + "_" + hue.Key;

        public static IEnumerable<string> GlassIds => GlassHues.Select(GlassId);
        /// <summary>
        /// Fire-major order: all five hues of Torch first, then all of Sconce, and so on.
        /// </summary>
        public static IEnumerable<string> FireIds => Fires.SelectMany(f => FlameHues.Select(h => FireId(f.Key, h)));

        /// <summary>
        /// 7 glass plus 40 fire ids, 47 in all, rebuilt lazily on each enumeration.
        /// </summary>
        public static IEnumerable<string> Ids => GlassIds.Concat(FireIds);

        /// <summary>
        /// Writes into the caller's dictionary with the indexer, so an existing entry for the same
        /// token is overwritten.
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            foreach (Hue hue in GlassHues)
            {
                string token = ContentLoader.Token(GlassId(hue));
                // Example: Amber yields "Amber glass 1x1"; the "_desc" key matches the Description
                // token set in Add.
                english[token] = hue.NameEn + " glass 1x1";
                english[token + "_desc"] =
                    "A pane of " + hue.NameEn.ToLowerInvariant() + " glass, coloured in the melt. " +
                    "Builds and snaps like the crystal wall.";
            }

            foreach ((string fire, _, string nameEn) in Fires)
            {
                foreach (Hue hue in FlameHues)
                {
                    string token = ContentLoader.Token(FireId(fire, hue));
                    // Example: "Blue-burning standing wood torch".
                    english[token] = hue.NameEn + " " + nameEn;
                    english[token + "_desc"] =
                        "Burns " + hue.NameEn.ToLowerInvariant().Replace("-burning", string.Empty) +
                        " – a pinch of dye in the fuel does it. Otherwise just like the common one.";
                }
            }
        }

        /// <summary>
        ///   Jedes Stück wird einzeln gebaut – fällt eine Vorlage aus, bleiben die anderen stehen.
        /// </summary>
        public static void Register()
        {
            foreach (Hue hue in GlassHues)
            {
                // Each foreach iteration has its own hue variable, so every queued lambda builds
                // its own colour rather than the last one.
                OrchardBuild.Guard(GlassId(hue), () => AddGlass(hue));
            }

            foreach ((string key, string template, _) in Fires)
            {
                foreach (Hue hue in FlameHues)
                {
                    // key, template and hue are per-iteration variables as well, so each of the
                    // forty closures keeps its own pair.
                    OrchardBuild.Guard(FireId(key, hue), () => AddFire(key, template, hue));
                }
            }
        }

        private static void AddGlass(Hue hue)
        {
            string id = GlassId(hue);
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(id, GlassTemplate);
            // Unity's bool test treats a destroyed object like null; a Piece is required because
            // Add reads the station and costs from it.
            if (!prefab || !prefab.GetComponent<Piece>())
            {
                Jotunn.Logger.LogError("Buntglas: Vorlage crystal_wall_1x1 fehlt");
                return;
            }

            // Includes inactive children, so parts hidden at clone time are tinted too.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers keep their materials; only the solid pane is glassed.
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                // Materials that are null or whose name contains "snow" in any case pass through
                // unchanged; sharedMaterials hands back an array, so the whole array is rebuilt
                // and assigned back.
                renderer.sharedMaterials = renderer.sharedMaterials
                    .Select(m => m && !Contains(m.name, "snow") ? Glassy(m, hue.Color) : m)
                    .ToArray();
            }

            Add(prefab, id, prefab.GetComponent<Piece>(), hue.Dye);
        }

        /// <summary>
        /// Returns one tinted copy per source material and colour, reused from Panes on later
        /// calls; on failure the source itself comes back.
        /// </summary>
        private static Material Glassy(Material source, Color color)
        {
            if (!source)
            {
                return source;
            }

            Describe(source);

            // RGB hex without alpha; the key joins the source's instance id and that hex, so two
            // hues never share a cached pane.
            string hex = ColorUtility.ToHtmlStringRGB(color);
            string cache = System.FormattableString.Invariant($"{source.GetInstanceID()}|{hex}");

            // The second test rebuilds a cached material that has since been destroyed.
            if (Panes.TryGetValue(cache, out Material pane) && pane)
            {
                return pane;
            }

            // Every listed property the shader has is tinted, not only the first match.
            string[] names = ColourProperties.Where(source.HasProperty).ToArray();
            if (names.Length > 0)
            {
                pane = new Material(source) { name = source.name + "_km_" + hex };
                foreach (string name in names)
                {
                    Color old = source.GetColor(name);
                    // Lift keeps some of the old brightness with a floor: old grayscale 1 gives
                    // 1.2, 0.2 gives max(0.6, 0.2) × 1.2 = 0.72, so dark panes still show the hue.
                    float lift = Mathf.Max(0.6f, old.grayscale) * 1.2f;
                    // Original alpha is kept, so the pane stays as transparent as the crystal
                    // wall.
                    pane.SetColor(name, new Color(color.r * lift, color.g * lift, color.b * lift, old.a));
                }
            }
            else
            {
                // Without a colour property the tint goes into the texture through the callback;
                // lift is grayscale × 1.3 capped at 1, e.g. 0.5 becomes 0.65.
                pane = FaunaLook.Repaint(source, "glass_" + hex, (c, u, v) =>
                {
                    float lift = Mathf.Min(1f, c.grayscale * 1.3f);
                    return new Color(color.r * lift, color.g * lift, color.b * lift, c.a);
                });
                if (!pane)
                {
                    // A failed repaint is not cached, so the next call for this pair tries again.
                    return source;
                }

                pane.name = source.name + "_km_" + hex;
            }

            Panes[cache] = pane;
            return pane;
        }

        /// <summary>
        ///   Die Form jeder Vorlage nur einmal ins Log.
        /// </summary>
        private static readonly HashSet<string> Described = new HashSet<string>();
        /// <summary>
        /// Matched by name against the source shader in Glassy; Describe logs the shader's actual
        /// colour properties alongside.
        /// </summary>
        private static readonly string[] ColourProperties =
        {
            "_Color", "_TintColor", "_BaseColor", "_MainColor", "_GlassColor", "_Tint"
        };

        /// <summary>
        /// Logs each material name once; two materials sharing a name log only the first.
        /// </summary>
        private static void Describe(Material source)
        {
            // HashSet.Add returns false for a name already seen, which ends the call early.
            if (!source.shader || !Described.Add(source.name))
            {
                return;
            }

            Shader shader = source.shader;
            IEnumerable<string> colours = Enumerable.Range(0, shader.GetPropertyCount())
                .Where(i => shader.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Color)
                .Select(shader.GetPropertyName);

            Jotunn.Logger.LogInfo(
                "Buntglas: Material " + source.name + ", Shader " + shader.name +
                ", Farbwerte " + string.Join(", ", colours));
        }

        /// <summary>
        ///   Die lackierten Flächen – dieselben Texturen, die Farbe im Shader.
        /// </summary>
        private static readonly Dictionary<string, Material> Panes = new Dictionary<string, Material>();

        /// <summary>
        /// Additive replacements from Plain, keyed by the source material's instance id.
        /// </summary>
        private static readonly Dictionary<int, Material> Plains = new Dictionary<int, Material>();

        /// <summary>
        /// Keeps the old colour's brightness (its highest channel) and swaps its hue: old (1, 0.5,
        /// 0.1) with Blue flame (0.25, 0.55, 1) gives (0.2875, 0.6325, 1), the last channel capped
        /// from 1.15; alpha is kept.
        /// </summary>
        private static Color Shift(Color old, Color hue)
        {
            float light = Mathf.Max(old.r, Mathf.Max(old.g, old.b));

            return new Color(
                Mathf.Min(1f, hue.r * light * 1.15f),
                Mathf.Min(1f, hue.g * light * 1.15f),
                Mathf.Min(1f, hue.b * light * 1.15f),
                old.a);
        }

        /// <summary>
        /// Null stays null; colour keys are shifted at their same times while alpha keys and the
        /// blend mode are carried over unchanged.
        /// </summary>
        private static Gradient Shift(Gradient gradient, Color hue)
        {
            if (gradient == null)
            {
                return null;
            }

            Gradient shifted = new Gradient { mode = gradient.mode };
            shifted.SetKeys(
                gradient.colorKeys.Select(k => new GradientColorKey(Shift(k.color, hue), k.time)).ToArray(),
                gradient.alphaKeys);

            return shifted;
        }

        /// <summary>
        /// Handles each stored form of a particle colour; any other mode, such as RandomColor, is
        /// replaced with a single constant hue.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Recolour(ParticleSystem.MinMaxGradient value, Color hue)
        {
            switch (value.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Shift(value.color, hue));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Shift(value.colorMin, hue), Shift(value.colorMax, hue));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Shift(value.gradient, hue));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Shift(value.gradientMin, hue), Shift(value.gradientMax, hue));

                default:
                    return new ParticleSystem.MinMaxGradient(hue);
            }
        }

        /// <summary>
        ///   Das Feuer bunt: nur die Flammen der Vorlage werden umgefärbt – Rauch bleibt Rauch.
        /// </summary>
        private static void AddFire(string key, string template, Hue hue)
        {
            string id = FireId(key, hue);
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(id, template);
            // Not every template has a Fireplace; those without simply keep their name.
            Fireplace fireplace = prefab ? prefab.GetComponent<Fireplace>() : null;
            if (!prefab || !prefab.GetComponent<Piece>())
            {
                Jotunn.Logger.LogError("Farbiges Feuer: Vorlage " + template + " fehlt");
                return;
            }

            if (fireplace)
            {
                // The leading "$" marks a localisation token, so the name comes from
                // AddTranslations.
                fireplace.m_name = "$" + ContentLoader.Token(id);
            }

            // Every light, inactive ones included, takes the raw hue colour.
            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.color = hue.Color;
            }

            // Only collected for the log below.
            List<string> flames = new List<string>();
            List<string> smoke = new List<string>();

            foreach (ParticleSystem system in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Systems judged not to be flame keep their materials and colours untouched.
                if (!IsFlame(system))
                {
                    smoke.Add(system.name);
                    continue;
                }

                flames.Add(system.name);

                ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
                if (renderer)
                {
                    // Each material is greyed first and then possibly swapped for an additive
                    // copy, so Plain sees the grey material.
                    renderer.sharedMaterials = renderer.sharedMaterials.Select(m => Plain(Grey(m))).ToArray();
                }

                // Start colour is always recoloured; the other colour modules only when enabled.
                Color tint = hue.Color;
                ParticleSystem.MainModule main = system.main;
                main.startColor = Recolour(main.startColor, tint);

                ParticleSystem.ColorOverLifetimeModule lifetime = system.colorOverLifetime;
                if (lifetime.enabled)
                {
                    lifetime.color = Recolour(lifetime.color, tint);
                }

                ParticleSystem.ColorBySpeedModule colourBySpeed = system.colorBySpeed;
                if (colourBySpeed.enabled)
                {
                    colourBySpeed.color = Recolour(colourBySpeed.color, tint);
                }

                ParticleSystem.TrailModule trails = system.trails;
                if (trails.enabled)
                {
                    trails.colorOverLifetime = Recolour(trails.colorOverLifetime, tint);
                    trails.colorOverTrail = Recolour(trails.colorOverTrail, tint);
                }
            }

            // Reference comparison, so only the first flame hue logs, once per template.
            if (hue == FlameHues[0])
            {
                Jotunn.Logger.LogInfo(
                    "Farbiges Feuer: " + template + " – umgefärbt " + string.Join(", ", flames) +
                    "; grau gelassen " + string.Join(", ", smoke));
            }

            Add(prefab, id, prefab.GetComponent<Piece>(), hue.Dye);
        }

        /// <summary>
        /// Order matters: a "smok" match on the object or any material rules it out before the
        /// fire-word test; only then are colours checked.
        /// </summary>
        private static bool IsFlame(ParticleSystem system)
        {
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            if (Contains(system.gameObject.name, "smok") ||
                (renderer && renderer.sharedMaterials.Any(m => m && Contains(m.name, "smok"))))
            {
                return false;
            }

            if (FireWords.Any(word => Contains(system.gameObject.name, word)))
            {
                return true;
            }

            ParticleSystem.MainModule main = system.main;
            List<Color> colours = Colours(main.startColor).ToList();
            if (system.colorOverLifetime.enabled)
            {
                colours.AddRange(Colours(system.colorOverLifetime.color));
            }

            // Flame means a colour that is not near black and clearly saturated: (1, 0.5, 0.1)
            // gives (1 − 0.1)/1 = 0.9 > 0.25 and counts, while (0.5, 0.5, 0.45) gives 0.05/0.5 =
            // 0.1 and does not.
            return colours.Any(c => Mathf.Max(c.r, Mathf.Max(c.g, c.b)) > 0.05f &&
                (Mathf.Max(c.r, Mathf.Max(c.g, c.b)) - Mathf.Min(c.r, Mathf.Min(c.g, c.b))) /
                Mathf.Max(c.r, Mathf.Max(c.g, c.b)) > 0.25f);
        }

        /// <summary>
        /// Matched as case-insensitive substrings of the particle object's name.
        /// </summary>
        private static readonly string[] FireWords = { "flame", "fire", "torch", "flare", "ember", "spark", "glow" };
        /// <summary>
        /// Null text never matches.
        /// </summary>
        private static bool Contains(string text, string word) => text != null && text.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        ///   Die Farben einer Partikelgröße, über alle Ausprägungen – den Zweifarben- und den
        ///   Zweiverlaufbereich, nicht nur den obersten.
        /// </summary>
        private static IEnumerable<Color> Colours(ParticleSystem.MinMaxGradient value)
        {
            // RandomColor or unknown modes and null gradients give no colours, so the colour test
            // in IsFlame finds nothing.
            switch (value.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new[] { value.color };

                case ParticleSystemGradientMode.TwoColors:
                    return new[] { value.colorMin, value.colorMax };

                case ParticleSystemGradientMode.Gradient:
                    return value.gradient == null
                        ? Enumerable.Empty<Color>()
                        : value.gradient.colorKeys.Select(k => k.color);

                case ParticleSystemGradientMode.TwoGradients:
                    // Either gradient may be null; a missing side contributes no keys.
                    return (value.gradientMin?.colorKeys ?? new GradientColorKey[0])
                        .Concat(value.gradientMax?.colorKeys ?? new GradientColorKey[0])
                        .Select(k => k.color);

                default:
                    return Enumerable.Empty<Color>();
            }
        }

        /// <summary>
        ///   Die Flammen des Feuers grau – der Rauch bleibt unangerührt.
        /// </summary>
        private static Material Grey(Material source)
        {
            // Here the name test looks for "smoke", whereas IsFlame looks for "smok".
            if (!source || source.name.IndexOf("smoke", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return source;
            }

            Material grey = FaunaLook.Repaint(source, "flame_grey", (color, u, v) =>
            {
                // Each texel becomes grey at its highest channel, e.g. (1, 0.5, 0.1) becomes (1,
                // 1, 1), keeping brightness but dropping the texture's own hue.
                float g = Mathf.Max(color.r, Mathf.Max(color.g, color.b));

                return new Color(g, g, g, color.a);
            });
            if (!grey)
            {
                return source;
            }

            // Tint properties go grey by the same highest-channel rule, alpha kept.
            foreach (string name in new[] { "_TintColor", "_Color" })
            {
                if (grey.HasProperty(name))
                {
                    Color old = grey.GetColor(name);
                    float g = Mathf.Max(old.r, Mathf.Max(old.g, old.b));
                    grey.SetColor(name, new Color(g, g, g, old.a));
                }
            }

            return grey;
        }

        /// <summary>
        /// Only materials whose shader name contains "Gradient Mapped" are replaced; all others
        /// pass through unchanged.
        /// </summary>
        private static Material Plain(Material source)
        {
            if (!source || !source.shader || Contains(source.shader.name, "Gradient Mapped") == false)
            {
                return source;
            }

            if (Plains.TryGetValue(source.GetInstanceID(), out Material cached) && cached)
            {
                return cached;
            }

            // Found once and kept in the static field; later calls skip the search.
            if (!additive)
            {
                additive = Shader.Find(AdditiveShader)
                    ?? Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s && s.name == AdditiveShader)
                    ?? PrefabManager.Instance.GetPrefab("fire_pit")?
                        .GetComponentsInChildren<ParticleSystemRenderer>(true)
                        .SelectMany(r => r.sharedMaterials)
                        .FirstOrDefault(m => m && m.shader && m.shader.name == AdditiveShader)?
                        .shader;
            }

            // noAdditive limits the warning to the first miss; the material stays as it was.
            if (!additive)
            {
                if (!noAdditive)
                {
                    noAdditive = true;
                    Jotunn.Logger.LogWarning("Farbiges Feuer: Shader 'Legacy Shaders/Particles/Additive' fehlt – Fackeln brennen im Vanilla-Verlauf");
                }

                return source;
            }

            // Only texture, offset, scale and render queue carry over from the source; other
            // properties take the shader's defaults.
            Material plain = new Material(additive)
            {
                name = source.name + "_km_additive",
                mainTexture = source.mainTexture,
                mainTextureOffset = source.mainTextureOffset,
                mainTextureScale = source.mainTextureScale,
                renderQueue = source.renderQueue
            };

            // A fixed grey tint, so the recoloured particle colour supplies the hue.
            plain.SetColor("_TintColor", new Color(0.62f, 0.62f, 0.62f, 0.5f));

            Plains[source.GetInstanceID()] = plain;

            return plain;
        }

        private static void Add(GameObject prefab, string id, Piece template, string dye)
        {
            string token = ContentLoader.Token(id);
            // A template without a crafting station is built at the workbench.
            string station = template.m_craftingStation ? template.m_craftingStation.name : CraftingStations.Workbench;
            PieceConfig config = new PieceConfig
            {
                Name = "$" + token,
                Description = "$" + token + "_desc",
                PieceTable = PieceTables.Hammer,
                Category = Category,
                CraftingStation = station
            };

            // Copies the template's costs, skipping null entries, missing items and zero amounts,
            // and keeps each recover flag.
            foreach (Piece.Requirement requirement in template.m_resources.Where(r => r != null && r.m_resItem && r.m_amount > 0))
            {
                config.AddRequirement(requirement.m_resItem.name, requirement.m_amount, requirement.m_recover);
            }

            // One dye item on top, returned when the piece is torn down.
            config.AddRequirement(dye, 1, true);

            CustomPiece piece = new CustomPiece(prefab, false, config);
            piece.Piece.m_usage = OrchardBuild.OwnTabOnly;

            // The template's cloned icon stays when rendering yields nothing.
            Sprite icon = Visuals.RenderIcon(prefab);
            if (icon)
            {
                piece.Piece.m_icon = icon;
            }

            PieceManager.Instance.AddPiece(piece);
        }
    }
}
