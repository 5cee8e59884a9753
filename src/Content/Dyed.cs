/*
 * Builds dyed variants of existing roof pieces and rugs by crossing every Look with every part
 * template, each pair giving one piece id. Register clones each template prefab through Jotunn,
 * repaints its materials with the look's painter, copies the template's build costs plus an
 * optional dye, renders an icon and adds the piece to the hammer. AddTranslations and Ids walk the
 * same cross product, so names, descriptions and ids line up with what Register builds.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    /// Dyed roof thatch and dyed fabric rugs. Dye: one piece of the look's dye ingredient, if it has one.
    /// </summary>
    internal static class Dyed
    {
        /// <summary>
        /// Key goes into the piece id and the repaint name; Painter maps each texel colour (with
        /// its u, v) to the dyed colour; a null Dye adds no extra cost.
        /// </summary>
        internal sealed class Look
        {
            public string Key, NameEn;
            public FaunaLook.Painter Painter;
            public string Dye;
        }

        /// <summary>
        /// Part is the id suffix, Template the prefab that is cloned, En the English part name used
        /// in names and descriptions.
        /// </summary>
        public static readonly (string Part, string Template, string En)[] RoofParts =
        {
            ("Roof26", "wood_roof", "roof 26°"),
            ("Ridge26", "wood_roof_top", "ridge 26°"),
            ("OCorner26", "wood_roof_ocorner", "outer corner 26°"),
            ("ICorner26", "wood_roof_icorner", "inner corner 26°"),
            ("Roof45", "wood_roof_45", "roof 45°"),
            ("Ridge45", "wood_roof_top_45", "ridge 45°"),
            ("OCorner45", "wood_roof_ocorner_45", "outer corner 45°"),
            ("ICorner45", "wood_roof_icorner_45", "inner corner 45°"),
        };
        /// <summary>
        /// Neither roof look sets Dye. Old thatch mixes 40% of each channel with 60% grey and then
        /// darkens blue most, so a grey 0.5 texel becomes (0.275, 0.265, 0.25).
        /// </summary>
        public static readonly Look[] Roofs =
        {
            new Look { Key = "Turf", NameEn = "Turf", Painter = (c, u, v) => Hue(c, new Color(0.34f, 0.56f, 0.2f), 1.7f) },
            new Look { Key = "OldThatch", NameEn = "Old thatch", Painter = (c, u, v) =>
            { float g = c.grayscale; return new Color((c.r * 0.4f + g * 0.6f) * 0.55f, (c.g * 0.4f + g * 0.6f) * 0.53f, (c.b * 0.4f + g * 0.6f) * 0.5f, c.a); } }, };

        public static readonly (string Part, string Template, string En)[] RugParts =
        {
            ("Straw", "rug_straw", "straw mat"),
            ("Deer", "rug_deer", "deer rug"),
            ("Wolf", "rug_wolf", "wolf rug"),
        };
        /// <summary>
        /// Each Dye is passed as an item name to AddRequirement, one piece per built rug.
        /// </summary>
        public static readonly Look[] Rugs =
        {
            new Look { Key = "Red", NameEn = "Red", Painter = (c, u, v) => Hue(c, new Color(0.78f, 0.16f, 0.12f), 1.8f), Dye = "Raspberry" },
            new Look { Key = "Blue", NameEn = "Blue", Painter = (c, u, v) => Hue(c, new Color(0.2f, 0.32f, 0.72f), 1.8f), Dye = "Blueberries" },
            new Look { Key = "Green", NameEn = "Green", Painter = (c, u, v) => Hue(c, new Color(0.24f, 0.55f, 0.24f), 1.8f), Dye = "Copper" },
            new Look { Key = "Ochre", NameEn = "Ochre", Painter = (c, u, v) => Hue(c, new Color(0.8f, 0.58f, 0.2f), 1.7f), Dye = "Resin" },
            new Look { Key = "Bleached", NameEn = "Bleached", Painter = (c, u, v) => Hue(c, new Color(0.95f, 0.92f, 0.85f), 1.45f), Dye = "BoneFragments" },
        };

        /// <summary>
        /// Look comes before part here, e.g. "KM_piece_Turf_Roof26", while rug ids put the part
        /// first, e.g. "KM_piece_Rug_Wolf_Red".
        /// </summary>
        public static string RoofId(Look look, string part) { return "KM_piece_" + look.Key + "_" + part; }
        public static string RugId(Look look, string part) { return "KM_piece_Rug_" + part + "_" + look.Key; }
        /// <summary>
        /// Yields 2 × 8 roof ids and then 5 × 3 rug ids, 31 in all.
        /// </summary>
        public static IEnumerable<string> Ids
        {
            get
            {
                foreach (Look look in Roofs)
                    foreach (var p in RoofParts) yield return RoofId(look, p.Part);
                foreach (Look look in Rugs)
                    foreach (var p in RugParts) yield return RugId(look, p.Part);
            }
        }

        /// <summary>The template's lit pattern pulled towards the hue; shadow keeps its form.</summary>
        private static Color Hue(Color c, Color hue, float gain)
        {
            // Brightness times gain, capped at 1, so bright texels saturate. Example: grey 0.4
            // with gain 1.8 gives shade 0.72, and red hue 0.78 gives 0.78 × 0.72 × 1.25 ≈ 0.70
            // before the cap; alpha is kept.
            float shade = Mathf.Min(1f, c.grayscale * gain);
            return new Color(Mathf.Min(1f, hue.r * shade * 1.25f), Mathf.Min(1f, hue.g * shade * 1.25f),
                Mathf.Min(1f, hue.b * shade * 1.25f), c.a);
        }

        /// <summary>English names and descriptions of the dyed roof parts and rugs.</summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            foreach (Look look in Roofs)
                foreach (var p in RoofParts)
                {
                    string t = ContentLoader.Token(RoofId(look, p.Part));
                    english[t] = look.NameEn + " " + p.En;
                    // Only the Turf key gets the turf text; every other roof look gets the
                    // old-thatch text.
                    english[t + "_desc"] = look.Key == "Turf"
                        ? "A thatch roof under a living layer of turf, the way the old farmsteads of the north are roofed. Builds and snaps like the thatch roof."
                        : "A thatch roof of old, sun-darkened straw. Builds and snaps like the thatch roof.";
                }
            foreach (Look look in Rugs)
                foreach (var p in RugParts)
                {
                    string t = ContentLoader.Token(RugId(look, p.Part));
                    english[t] = look.NameEn + " " + p.En;
                    // For example "A wolf rug, dyed red. Comfort like the undyed one."
                    english[t + "_desc"] = "A " + p.En + ", dyed " + look.NameEn.ToLowerInvariant() + ". Comfort like the undyed one.";
                }
        }

        public static void Register()
        {
            foreach (Look look in Roofs)
                foreach (var p in RoofParts)
                {
                    // The lambda captures local and part, so each call to Add sees this pair's
                    // look and template.
                    var (part, template, _) = p; var local = look;
                    // Roofs pass the preference words straw, thatch and roof, which narrow which
                    // materials get dyed; rugs pass none.
                    OrchardBuild.Guard(RoofId(look, part), () => Add(RoofId(local, part), template, local, PieceCategories.Building, "straw", "thatch", "roof"));
                }
            foreach (Look look in Rugs)
                foreach (var p in RugParts)
                {
                    var (part, template, _) = p; var local = look;
                    OrchardBuild.Guard(RugId(look, part), () => Add(RugId(local, part), template, local, PieceCategories.Furniture));
                }
        }

        private static void Add(string id, string template, Look look, string category, params string[] prefer)
        {
            // When the clone fails or has no Piece, the error is logged and nothing is registered
            // for this id.
            var go = PrefabManager.Instance.CreateClonedPrefab(id, template);
            var src = go ? go.GetComponent<Piece>() : null;
            if (!src)
            {
                Jotunn.Logger.LogError("Gefärbt: Vorlage " + template + " fehlt");
                return;
            }
            // Includes inactive children; particle renderers are left out so their materials are
            // never repainted.
            var renderers = Array.FindAll(go.GetComponentsInChildren<Renderer>(true), r => !(r is ParticleSystemRenderer));
            var names = new List<string>();
            foreach (Renderer r in renderers)
                foreach (Material m in r.sharedMaterials)
                    if (m && !names.Contains(m.name)) names.Add(m.name);
            // True when some non-snow material name contains a preference word; with no preference
            // words, as for rugs, it is false.
            bool preferred = Array.Exists(names.ToArray(), n =>
                Array.Exists(prefer, w => Contains(n, w)) && !Contains(n, "snow"));
            // HashSet.Add is true only the first time, so each template's material list is logged
            // once even though several looks clone it.
            if (Described.Add(template)) Jotunn.Logger.LogInfo("Gefärbt: " + template + " – Materialien " + string.Join(", ", names));
            // A material is repainted when it is not snow and either nothing is preferred or its
            // name holds a preference word; if Repaint returns null the original stays.
            foreach (Renderer r in renderers)
                r.sharedMaterials = Array.ConvertAll(r.sharedMaterials, m => m && !Contains(m.name, "snow")
                    && !(preferred && !Array.Exists(prefer, w => Contains(m.name, w))) ? FaunaLook.Repaint(m, "dyed_" + look.Key, look.Painter) ?? m : m);

            string tok = ContentLoader.Token(id);
            var config = new PieceConfig
            {
                Name = "$" + tok,
                Description = "$" + tok + "_desc",
                PieceTable = PieceTables.Hammer,
                Category = category,
                CraftingStation = src.m_craftingStation ? src.m_craftingStation.name : CraftingStations.Workbench,
            };
            // Copies the template's costs, skipping entries that are null, lack an item or have a
            // zero amount.
            foreach (Piece.Requirement r in Array.FindAll(src.m_resources, r => r != null && r.m_resItem && r.m_amount > 0))
                config.AddRequirement(r.m_resItem.name, r.m_amount, r.m_recover);
            if (look.Dye != null) config.AddRequirement(look.Dye, 1, true);

            var piece = new Jotunn.Entities.CustomPiece(go, false, config);
            // The cloned prefab's icon stays when rendering gives nothing.
            var icon = Visuals.RenderIcon(go);
            if (icon) piece.Piece.m_icon = icon;
            PieceManager.Instance.AddPiece(piece);
        }

        private static bool Contains(string text, string word)
        {
            // Case-insensitive substring test; a null text counts as no match.
            return text != null && text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Template names whose materials have already been logged.
        /// </summary>
        private static readonly HashSet<string> Described = new HashSet<string>();
    }
}
