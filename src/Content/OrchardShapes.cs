/*
 * Builds one carved building piece for each shape in Shapes and each wood in Orchard.Woods, cloned
 * from the "wood_stair" prefab. The piece's rendered mesh comes from Models, and its collision
 * boxes come from that mesh. Register runs Add for every shape–wood pair, and Ids and
 * AddTranslations walk the same pairs, so ids, names and registered pieces line up. SolidsOf turns
 * a shape into a mesh, material slot names and colliders, cached by shape key: one box over the
 * bounds, arc segments, or boxes sliced from the triangles along an axis. MaterialFor builds and
 * caches a material per wood, slot and wear state, and the "infill" slot draws on PlasterSource,
 * which looks up a stone material once and limewashes a copy of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Elvatec.Content.Biomes;

namespace Elvatec.Content
{
    /// <summary>
    /// Geschnitzte Bauteile aus Obstholz: je Form und Holzart ein Prefab. Das Modell
    /// kommt aus Blender, die Kollision wird daraus als Quader gebaut, die Snap-Punkte
    /// setzt die Form.
    /// </summary>
    internal static class OrchardShapes
    {
        /// <summary>
        /// Texture scale for every material slot except "infill", which switches to PlasterTiling.
        /// </summary>
        public static readonly Vector2 WoodTiling = new Vector2(0.14f, 0.15f);

        public static readonly Vector2 PlasterTiling = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Tint for the "infill" slot. Worn pieces get 0.85 of it with alpha put back to 1.
        /// </summary>
        public static readonly Color Plaster = new Color(0.84f, 0.81f, 0.72f);
        /// <summary>
        /// Multiplies the wood tint's RGB for the "carve" slot, so a tint of (0.6, 0.4, 0.2)
        /// becomes (0.3, 0.2, 0.1).
        /// </summary>
        public const float CarveShade = 0.5f;

        /// <summary>
        /// This is the lime brightness for stone of grey PlasterMid.
        /// </summary>
        private const float PlasterLevel = 0.92f;
        /// <summary>
        /// Limewash stretches a stone's grey value away from PlasterMid by this factor before
        /// scaling by PlasterLevel.
        /// </summary>
        private const float PlasterContrast = 1f / 3f;
        /// <summary>
        /// Grey value that maps exactly to PlasterLevel. Darker stone comes out darker and lighter
        /// stone lighter, and a grey of about 0.48 or more gives a level above 1.
        /// </summary>
        private const float PlasterMid = 0.38f;

        public const float PlasterRelief = 0.5f;

        /// <summary>
        /// Passed with Limewash to FaunaLook.Repaint when the plaster material is made.
        /// </summary>
        public const string PlasterLook = "limewash";

        /// <summary>
        /// Tint for the "metal" slot, used in place of the wood tint.
        /// </summary>
        public static readonly Color Iron = new Color(0.200f, 0.210f, 0.240f);

        /// <summary>
        /// Radii of the Arch collision ring around the local origin. With 12 segments over 180°
        /// each box covers 15°, sits on radius 1.045, and is 0.11 thick and about 0.29 wide.
        /// </summary>
        public const float ArchInner = 0.99f, ArchOuter = 1.10f;
        public const int ArchSegments = 12;

        /// <summary>
        /// StretchY of Portal about FloorY -1: a vertex at y = 1 lands at -1 + 2 × 1.04 = 1.08.
        /// </summary>
        public const float PortalStretch = 1.04f;

        /// <summary>
        /// Each entry yields one piece per wood. Key has to be unique, because it keys the Solids
        /// cache and forms the piece id with the wood. Snap points go on the prefab root as written
        /// and are not stretched by StretchY.
        /// </summary>
        public static readonly ShapeDef[] Shapes =
        {
            new ShapeDef
            {
                Key = "BeamCarved", Model = "orchard_beam_carved_2m", Label = "carved beam 2m",
                Fruit = 2, Body = Body.Box,
                DescEn = "A two-metre beam with a band of knotwork cut along its face.",
                Snaps = new[] { ("$hud_snappoint_edge 1", new Vector3(-1, 0, 0)), ("$hud_snappoint_edge 2", new Vector3(1, 0, 0)), ("$hud_snappoint_bottom 1", new Vector3(-1, -0.11f, 0)), ("$hud_snappoint_bottom 2", new Vector3(1, -0.11f, 0)) },
            },
            new ShapeDef
            {
                Key = "PoleCarved", Model = "orchard_pole_carved_2m", Label = "carved pole 2m",
                Fruit = 2, Body = Body.Box,
                DescEn = "A turned two-metre post with a carved capital and a square foot.",
                Snaps = new[] { ("$hud_snappoint_top", new Vector3(0, 1, 0)), ("$hud_snappoint_bottom", new Vector3(0, -1, 0)) },
            },
            new ShapeDef
            {
                Key = "Arch", Model = "orchard_arch_2m", Label = "arch 2m",
                Fruit = 3, Body = Body.Arch,
                DescEn = "A round arch over a two-metre bay, with a carved keystone. Set it on posts and walk beneath it.",
                Snaps = new[] { ("$hud_snappoint_bottom 1", new Vector3(-1, 0, 0)), ("$hud_snappoint_bottom 2", new Vector3(1, 0, 0)), ("$hud_snappoint_top", new Vector3(0, 1, 0)) },
            },
            new ShapeDef
            {
                Key = "Railing", Model = "orchard_railing_2m", Label = "railing 2m",
                Fruit = 2, Body = Body.Box,
                DescEn = "A balustrade of turned spindles, one metre high. Keeps you on the gallery and lets the light through.",
                Snaps = new[] { ("$hud_snappoint_bottom 1", new Vector3(-1, -0.5f, 0)), ("$hud_snappoint_bottom 2", new Vector3(1, -0.5f, 0)), ("$hud_snappoint_top 1", new Vector3(-1, 0.5f, 0)), ("$hud_snappoint_top 2", new Vector3(1, 0.5f, 0)) },
            },
            new ShapeDef
            {
                Key = "Lattice2", Model = "orchard_lattice_2x2", Label = "lattice window 2x2",
                Fruit = 3, Extra = Make.Use(("BronzeNails", 2)), Body = Body.Box,
                Snaps = Corners(1f),
                DescEn = "A wall-sized window of crossed laths. Closed to wolves, open to the wind and the view.",
            },
            new ShapeDef
            {
                Key = "Lattice1", Model = "orchard_lattice_1x1", Label = "lattice window 1x1",
                Fruit = 2, Extra = Make.Use(("BronzeNails", 1)), Body = Body.Box,
                Snaps = Corners(0.5f),
                DescEn = "A small window of crossed laths.",
            },
            new ShapeDef
            {
                Key = "HalfTimber", Model = "orchard_halftimber_2x2", Label = "half-timbered wall 2x2",
                Fruit = 2, Extra = Make.Use(("Stone", 2)), Body = Body.Box,
                Snaps = Corners(1f),
                DescEn = "Korsvirke: a timber frame with a cross brace, the fields between filled and limewashed.",
            },
            new ShapeDef
            {
                Key = "WallCarved", Model = "orchard_wall_carved_2x2", Label = "carved wall 2x2",
                Fruit = 3, Body = Body.Box,
                Snaps = Corners(1f),
                DescEn = "A wall of upright planks with a carved band at chest height.",
            },
            new ShapeDef
            {
                Key = "KneeBrace", Model = "orchard_knee_brace_1x1", Label = "knee brace",
                Fruit = 1, Body = Body.Brace,
                DescEn = "A curved brace between post and beam. Two of them, mirrored, make a round arch over a two-metre bay.",
                Snaps = new[] { ("$hud_snappoint_bottom", new Vector3(0.5f, -0.5f, 0)), ("$hud_snappoint_top", new Vector3(-0.5f, 0.5f, 0)), ("$hud_snappoint_corner", new Vector3(0.5f, 0.5f, 0)) },
            },
            new ShapeDef
            {
                Key = "Finial", Model = "orchard_dragon_finial", Label = "dragon finial",
                Fruit = 3, Body = Body.Slabs, Axis = 2, SlabCount = 9,
                DescEn = "A slender dragon head for a gable or a prow, looking the way you face it.",
                Snaps = new[] { ("$hud_snappoint_attach", Vector3.zero) },
            },
            new ShapeDef
            {
                Key = "Vindskier", Model = "orchard_vindskier_45", Label = "gable boards 45°",
                Fruit = 2, Body = Body.Slabs, Axis = 0, SlabCount = 10,
                DescEn = "Vindskier: the crossed barge boards of a steep gable, their ends carved into beasts' heads.",
                Snaps = new[] { ("$hud_snappoint_top", Vector3.zero), ("$hud_snappoint_bottom 1", new Vector3(-1, -1, 0)), ("$hud_snappoint_bottom 2", new Vector3(1, -1, 0)) },
            },
            new ShapeDef
            {
                Key = "Portal", Model = "orchard_portal_2x2", Label = "portal 2x2",
                Fruit = 4, Body = Body.Slabs, Axis = 0,
                StretchY = PortalStretch, FloorY = -1f,
                Cuts = new[] { -1.15f, -0.85f, -0.8f, -0.7f, -0.6f, -0.5f, 0.5f, 0.6f, 0.7f, 0.8f, 0.85f, 1.15f },
                DescEn = "A carved door frame for a two-metre bay, open and wide enough to walk through side by side with your axe.",
                Snaps = new[] { ("$hud_snappoint_bottom 1", new Vector3(-1, -1, 0)), ("$hud_snappoint_bottom 2", new Vector3(1, -1, 0)), ("$hud_snappoint_top 1", new Vector3(-1, 1, 0)), ("$hud_snappoint_top 2", new Vector3(1, 1, 0)) },
            },
            new ShapeDef
            {
                Key = "Bracket", Model = "orchard_bracket", Label = "bracket",
                Fruit = 1, Extra = Make.Use(("BronzeNails", 1)), Body = Body.Slabs, Axis = 2, SlabCount = 4,
                DescEn = "A carved bracket to hold a shelf, a beam end or a jutting upper floor.",
                Snaps = new[] { ("$hud_snappoint_attach", Vector3.zero), ("$hud_snappoint_edge", new Vector3(0, 0, 0.41f)) },
            },
            new ShapeDef
            {
                Key = "BenchEnd", Model = "orchard_bench_end", Label = "bench end",
                Fruit = 2, Body = Body.Slabs, Axis = 2, SlabCount = 5,
                DescEn = "The carved end of a settle. Two of them and a few beams between make a bench of any length.",
                Snaps = new[] { ("$hud_snappoint_bottom", Vector3.zero), ("$hud_snappoint_center", new Vector3(0, 0.45f, 0)) },
            },
        };

        /// <summary>
        /// Chooses the collision build in SolidsOf. Box and any unlisted value fall through to one
        /// box over the mesh bounds.
        /// </summary>
        internal enum Body { Box, Slabs, Arch, Brace }

        /// <summary>
        /// Static description of one shape. Add reads it for every wood, and SolidsOf reads it once
        /// per Key.
        /// </summary>
        internal sealed class ShapeDef
        {
            /// <summary>
            /// Key names the piece together with the wood, Model is the mesh name passed to
            /// Models.TryGetMesh, and Label follows the wood's adjective in the display name.
            /// </summary>
            public string Key, Model, Label, DescEn;
            /// <summary>
            /// Shape-specific amount passed with the wood and Extra to OrchardBuild.Cost.
            /// </summary>
            public int Fruit;
            /// <summary>
            /// Defaults to an empty array, so shapes without extra items still hand Cost a non-null
            /// list.
            /// </summary>
            public (string Item, int Amount)[] Extra = new (string, int)[0];
            public Body Body;

            /// <summary>Achse, auf der die Querschnitte geschnitten werden.</summary>
            public int Axis;
            /// <summary>Schnittebenen entlang der Achse; fehlen sie, wird in SlabCount gleiche Scheiben geschnitten.</summary>
            public float[] Cuts;
            /// <summary>
            /// Only read when Cuts is null. Even treats values below 1 as 1.
            /// </summary>
            public int SlabCount;
            /// <summary>Streckung in der Höhe, gemessen ab FloorY.</summary>
            public float StretchY = 1f;
            /// <summary>
            /// Slot token and local position for each snap point added to the prefab.
            /// </summary>
            public (string Slot, Vector3 Point)[] Snaps;

            /// <summary>Höhe, von der aus gestreckt wird.</summary>
            public float FloorY;
        }

        /// <summary>Vier Eck-Snappunkte einer Fläche mit der halben Kantenlänge half.</summary>
        private static (string Slot, Vector3 Point)[] Corners(float half)
        {
            // Corners lie in the XY plane around the origin. With half = 1 they span a 2×2 face: 1
            // bottom right, 2 bottom left, 3 top right, 4 top left.
            return new[]
            {
                ("$hud_snappoint_corner 1", new Vector3(half, -half, 0)),
                ("$hud_snappoint_corner 2", new Vector3(-half, -half, 0)),
                ("$hud_snappoint_corner 3", new Vector3(half, half, 0)),
                ("$hud_snappoint_corner 4", new Vector3(-half, half, 0)),
            };
        }

        /// <summary>
        /// Yields one id per shape and wood, shapes outermost. It does not depend on whether
        /// Register built the piece.
        /// </summary>
        public static IEnumerable<string> Ids
        {
            get { return Shapes.SelectMany(s => Orchard.Woods.Select(w => OrchardBuild.Id(w, s.Key))); }
        }

        /// <summary>
        /// Writes the name key and the "_desc" key for every shape–wood pair, overwriting entries
        /// already present.
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            foreach (var wood in Orchard.Woods)
                foreach (var s in Shapes)
                {
                    // The token comes from the same id that Register gives the prefab.
                    var token = ContentLoader.Token(OrchardBuild.Id(wood, s.Key));
                    english[token] = wood.Adjective + " " + s.Label;
                    english[token + "_desc"] = s.DescEn;
                }
        }

        public static void Register()
        {
            // MaterialFor builds its wood faces from PlankNew, so nothing is registered while it
            // is unset.
            if (!OrchardBuild.PlankNew) return;
            // Each Add runs through OrchardBuild.Guard with its id.
            foreach (var s in Shapes) foreach (var wood in Orchard.Woods) OrchardBuild.Guard(OrchardBuild.Id(wood, s.Key), () => Add(wood, s));
        }

        /// <summary>
        /// Clones the stair prefab, swaps in the shape's visuals for all three wear states, then
        /// adds colliders, snap points, centre of mass and piece cost.
        /// </summary>
        private static void Add(OrchardWood wood, ShapeDef def)
        {
            var id = OrchardBuild.Id(wood, def.Key);
            var solids = SolidsOf(def);
            // No model means no piece for this wood. Because the null is cached, the remaining
            // woods of the shape return here without another lookup.
            if (solids == null) return;

            // The stair clone supplies a WearNTear with its new, worn and broken objects. All four
            // must exist, or the piece is dropped with an error.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(id, "wood_stair");
            var wnt = prefab ? prefab.GetComponent<WearNTear>() : null;
            if (!wnt || !wnt.m_new || !wnt.m_worn || !wnt.m_broken)
            {
                Jotunn.Logger.LogError("Obstholz: Vorlage wood_stair für " + id + " fehlt oder ist unvollständig");
                return;
            }
            // The value returned by Strip is handed to every collider made below.
            var tag = OrchardBuild.Strip(prefab, wnt);

            // The new state uses the unworn materials, while the worn and broken states share the
            // worn set.
            foreach (var (shell, worn) in new[] { (wnt.m_new, false), (wnt.m_worn, true), (wnt.m_broken, true) })
            {
                // The holder takes the shell's layer, so it renders on that state's layer.
                var holder = new GameObject("km_shape") { layer = shell.layer };
                holder.transform.SetParent(shell.transform, false);
                // Scaling by StretchY and shifting by FloorY × (1 − StretchY) keeps y = FloorY
                // fixed. This matches the vertex stretch in SolidsOf, so colliders and the drawn
                // mesh agree. For Portal the shift is 0.04 and y = 1 draws at 1.08.
                holder.transform.localScale = new Vector3(1, def.StretchY, 1);
                holder.transform.localPosition = new Vector3(0, def.FloorY * (1 - def.StretchY), 0);

                // The loaded mesh is shared unchanged by every wood and state. Only the collision
                // copy of its vertices is stretched.
                holder.AddComponent<MeshFilter>().sharedMesh = solids.Mesh;
                // One material per slot name, in Slots order. Unity pairs shared materials with
                // submeshes by index.
                holder.AddComponent<MeshRenderer>().sharedMaterials =
                    solids.Slots.Select(slot => MaterialFor(wood, slot, worn)).ToArray();
            }

            // Each cached box becomes a "km_solid" collider under the prefab root.
            for (var i = 0; i < solids.Boxes.Count; i++)
            {
                var (center, size, rotation) = solids.Boxes[i];
                OrchardBuild.Solid(prefab.transform, "km_solid", center, size, rotation, tag);
            }

            foreach (var (slot, point) in def.Snaps) OrchardBuild.Snap(prefab.transform, slot, point);

            // The centre of mass is offset only in height, to the centre of the stretched bounds.
            wnt.m_comOffset = new Vector3(0, solids.Bounds.center.y, 0);
            OrchardBuild.AddPiece(prefab, id, wood, OrchardBuild.Cost(wood, def.Fruit, def.Extra), null);
        }

        /// <summary>
        /// Key is wood|slot|worn, so the same wood, slot and state reuse one material across all
        /// shapes.
        /// </summary>
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

        private static Material MaterialFor(OrchardWood wood, string slot, bool worn)
        {
            var key = wood.Key + "|" + slot + "|" + worn;
            // Unity's boolean check makes a destroyed cached material count as missing, so it is
            // rebuilt.
            if (Materials.TryGetValue(key, out var cached) && cached) return cached;

            // The worn state starts from PlankWorn and the new state from PlankNew.
            var source = OrchardBuild.Base(wood, worn ? OrchardBuild.PlankWorn : OrchardBuild.PlankNew);
            Material face;
            Color tint;
            var tiling = WoodTiling;
            switch (slot)
            {
                case "carve": // Schnitzband: Holzton gedunkelt
                    face = source;
                    tint = new Color(wood.Tint.r * CarveShade, wood.Tint.g * CarveShade, wood.Tint.b * CarveShade);
                    break;
                case "metal":
                    face = source; tint = Iron;
                    break;
                case "infill": // Fachfelder gekalkt
                    // Without a plaster material the infill falls back to the wood plank with the
                    // plaster tint.
                    face = PlasterSource() ?? source;
                    tint = worn ? Plaster * 0.85f : Plaster;
                    // Multiplying a Color by 0.85 also scales alpha, so alpha is set back to 1.
                    tint.a = 1f;
                    tiling = PlasterTiling;
                    break;
                default:
                    face = source;
                    tint = wood.Tint;
                    break;
            }

            // Works on a copy, so the base plank or plaster material stays untouched.
            var mat = new Material(face);
            mat.name = "km_orchard_" + wood.Key + "_" + slot + (worn ? "_worn" : "");
            mat.color = tint;
            mat.mainTextureScale = tiling;
            mat.mainTextureOffset = Vector2.zero;
            // Keeps the material alive when Unity unloads unused assets, since it is cached here
            // before any scene object uses it.
            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Each property is set only when the shader has it, so other shaders are left alone.
            if (mat.HasProperty("_RippleDistance")) mat.SetFloat("_RippleDistance", 0f);
            if (mat.HasProperty("_ValueNoiseVertex"))
            {
                mat.SetFloat("_ValueNoiseVertex", 0f);
                mat.DisableKeyword("_VALUENOISEVERTEX_ON");
                mat.SetFloat("_ValueNoise", 0.6f);
            }
            // Cached under the key checked at the top, so later shapes with the same wood, slot
            // and state get this instance.
            Materials[key] = mat;
            return mat;
        }

        /// <summary>
        /// Das Grausten-Material der Steinleiter als Kopie, weiss gekalkt.
        /// </summary>
        private static Material plasterSource;
        /// <summary>
        /// Set on the first call, even when that call fails. Later calls return the stored result,
        /// null included, without searching or warning again.
        /// </summary>
        private static bool plasterSearched;

        private static Material PlasterSource()
        {
            if (plasterSearched) return plasterSource;
            plasterSearched = true;

            // Looks for the first material on the ladder's renderers, inactive ones too, whose
            // name contains "Ashen" in any case and which has _Color.
            var ladder = PrefabManager.Instance.GetPrefab("Piece_grausten_stone_ladder");
            // A missing ladder gives an empty renderer list, so FirstOrDefault yields null and the
            // warning below fires.
            var source = (ladder
                    ? ladder.GetComponentsInChildren<MeshRenderer>(true)
                    : new MeshRenderer[0])
                .Select(r => r.sharedMaterial)
                .FirstOrDefault(m => m && m.name.IndexOf("Ashen", StringComparison.OrdinalIgnoreCase) >= 0 && m.HasProperty("_Color"));
            if (!source)
            {
                Jotunn.Logger.LogWarning("Obstholz: Grausten-Material nicht gefunden, der Putz nimmt die Holzplanke");
                return null;
            }

            // Repaint gets the look name and Limewash. A falsy result falls through to a copy
            // without a texture.
            plasterSource = FaunaLook.Repaint(source, PlasterLook, Limewash);

            if (!plasterSource)
            {
                // The warning is only logged when FaunaLook.CanPaint. Either way the copy drops
                // its main texture, so the tint alone colours it.
                if (FaunaLook.CanPaint) Jotunn.Logger.LogWarning("Obstholz: Putz-Textur nicht umgemalt, der Putz bleibt ohne Textur");
                plasterSource = new Material(source)
                {
                    name = source.name + "_limewash",
                    mainTexture = null
                };
            }

            // Set after either branch, so both the repainted and the plain copy get a bump scale
            // of 0.5.
            if (plasterSource.HasProperty("_BumpScale")) plasterSource.SetFloat("_BumpScale", 0.5f);
            plasterSource.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return plasterSource;
        }

        /// <summary>
        /// Kalk auf grauem Stein: aus dem Grauwert wird ein heller, leicht kontrastierter Grauton.
        /// </summary>
        private static Color Limewash(Color c, float u, float v)
        {
            // u and v are not used. With grey 0.38 the level is 0.92; with grey 0.19 it is 0.92 ×
            // (1 − 0.5/3) ≈ 0.77.
            var level = PlasterLevel * (1f + (c.grayscale / PlasterMid - 1f) * PlasterContrast);
            return new Color(level, level, level);
        }

        /// <summary>
        /// Keyed by ShapeDef.Key. A failed model load is stored as null.
        /// </summary>
        private static readonly Dictionary<string, Solids> Cache = new Dictionary<string, Solids>();

        /// <summary>
        /// The render mesh, its slot names, collider boxes as centre, size and rotation, and the
        /// bounds of the stretched vertices.
        /// </summary>
        private sealed class Solids
        {
            public Mesh Mesh;
            public string[] Slots;
            public List<(Vector3, Vector3, Quaternion)> Boxes;
            public Bounds Bounds;
        }

        /// <summary>Kollision der Form: ein Quader über die Bounds-Box, Bogensegmente oder geschnittene Scheiben.</summary>
        private static Solids SolidsOf(ShapeDef def)
        {
            // Also returns a cached null, so a missing model is looked up only once.
            if (Cache.TryGetValue(def.Key, out var cached)) return cached;

            if (!Models.TryGetMesh(def.Model, out var loaded, out var slots))
            {
                Cache[def.Key] = null;
                return null;
            }

            // Vertices are stretched about FloorY exactly as the holder transform in Add stretches
            // the drawn mesh. With StretchY 1 they are unchanged.
            var source = loaded.vertices.Select(v => new Vector3(v.x, def.FloorY + (v.y - def.FloorY) * def.StretchY, v.z)).ToArray();
            var min = source.Aggregate(Vector3.one * float.MaxValue, Vector3.Min);
            var max = source.Aggregate(Vector3.one * float.MinValue, Vector3.Max);
            var bounds = new Bounds((min + max) / 2, max - min);
            var boxes = new List<(Vector3, Vector3, Quaternion)>();

            switch (def.Body)
            {
                case Body.Arch:
                    // A half ring from 0° to 180° around the local origin, as deep as the model.
                    Arc(boxes, Vector3.zero, 0, 180, ArchSegments, ArchInner, ArchOuter, bounds.size.z);
                    break;
                case Body.Brace:
                    // A quarter ring of radius 1 around (−0.5, −0.5), in five 18° segments. It
                    // runs from (0.5, −0.5) to (−0.5, 0.5), where the bottom and top snaps sit.
                    Arc(boxes, new Vector3(-0.5f, -0.5f, 0), 0, 90, 5, 0.92f, 1.08f, bounds.size.z);
                    break;
                case Body.Slabs:
                    // Cuts are in stretched coordinates. Without Cuts, the stretched extent along
                    // Axis is split into SlabCount equal slabs.
                    Slice(boxes, source, loaded.triangles, def.Axis, def.Cuts ?? Even(min[def.Axis], max[def.Axis], def.SlabCount));
                    break;
                default:
                    // One axis-aligned box over the whole stretched mesh.
                    boxes.Add((bounds.center, Thick(bounds.size), Quaternion.identity));
                    break;
            }

            var solids = new Solids { Mesh = loaded, Slots = slots, Boxes = boxes, Bounds = bounds };
            Cache[def.Key] = solids;
            return solids;
        }

        /// <summary>
        /// Raises each axis to at least 0.04, so a flat model still gets a collider that is 4 cm
        /// thick.
        /// </summary>
        private static Vector3 Thick(Vector3 size) { return Vector3.Max(size, Vector3.one * 0.04f); }

        /// <summary>
        /// Returns count + 1 boundaries, so 0 to 1 with count 4 gives 0, 0.25, 0.5, 0.75, 1, which
        /// is four slabs.
        /// </summary>
        private static float[] Even(float from, float to, int count)
        {
            count = Mathf.Max(1, count);
            return Enumerable.Range(0, count + 1).Select(i => Mathf.Lerp(from, to, i / (float)count)).ToArray();
        }

        /// <summary>
        /// Ein Bogen aus Segmenten, jedes ein gedrehter Quader zwischen Innen- und Außenradius.
        /// </summary>
        private static void Arc(List<(Vector3, Vector3, Quaternion)> boxes, Vector3 centre,
            float from, float to, int segments, float inner, float outer, float depth)
        {
            // Width is measured at the outer radius, so neighbouring boxes meet at the outer edge
            // and overlap inside.
            var per = (to - from) / segments;
            var radius = (inner + outer) / 2;
            var width = 2 * outer * Mathf.Tan(per * 0.5f * Mathf.Deg2Rad);

            for (var i = 0; i < segments; i++)
            {
                // Each box sits at the middle angle of its segment. Rotating by angle − 90 turns
                // the box's local y, its thickness, toward the radius.
                var angle = from + (i + 0.5f) * per;
                var radial = new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad), 0);
                boxes.Add((centre + radial * radius, new Vector3(width, outer - inner, depth), Quaternion.Euler(0, 0, angle - 90)));
            }
        }

        /// <summary>
        /// Scheiben aus dem Modell geschnitten statt als ein Quader überdeckt: je Scheibe
        /// die Bounds der darin liegenden Dreiecksteile.
        /// </summary>
        private static void Slice(List<(Vector3, Vector3, Quaternion)> boxes, Vector3[] vertices, int[] triangles, int axis, float[] cuts)
        {
            // Both lists are reused for every triangle, swapping roles between the two Clip calls.
            var clipped = new List<Vector3>(8);
            var scratch = new List<Vector3>(8);

            // n cut values give n − 1 slabs. A slab that no triangle reaches adds no box, so the
            // Portal's cuts can leave gaps.
            for (var s = 0; s + 1 < cuts.Length; s++)
            {
                var lo = cuts[s];
                var hi = cuts[s + 1];
                var min = Vector3.one * float.MaxValue;
                var max = Vector3.one * float.MinValue;
                var any = false;

                for (var t = 0; t + 2 < triangles.Length; t += 3)
                {
                    var a = vertices[triangles[t]];
                    var b = vertices[triangles[t + 1]];
                    var c = vertices[triangles[t + 2]];
                    // Skips triangles lying wholly below lo or above hi on the cut axis.
                    if (Mathf.Max(a[axis], b[axis], c[axis]) < lo || Mathf.Min(a[axis], b[axis], c[axis]) > hi) continue;

                    clipped.Clear();
                    clipped.Add(a); clipped.Add(b); clipped.Add(c);
                    // Clipping to lo into scratch, then to hi back into clipped, leaves only the
                    // part of the triangle between the two planes.
                    Clip(clipped, scratch, axis, lo, true);
                    Clip(scratch, clipped, axis, hi, false);
                    foreach (var v in clipped)
                    {
                        min = Vector3.Min(min, v);
                        max = Vector3.Max(max, v);
                        any = true;
                    }
                }

                // The slab's box is axis-aligned and spans only the clipped triangle parts found
                // in it.
                if (any) boxes.Add(((min + max) / 2, Thick(max - min), Quaternion.identity));
            }
        }

        /// <summary>Sutherland-Hodgman gegen eine Ebene.</summary>
        private static void Clip(List<Vector3> source, List<Vector3> target, int axis, float plane, bool keepAbove)
        {
            // Walks every edge, wrapping the last vertex back to the first. An empty source leaves
            // target empty.
            target.Clear();
            for (var i = 0; i < source.Count; i++)
            {
                var a = source[i];
                var b = source[(i + 1) % source.Count];
                var inA = keepAbove ? a[axis] >= plane : a[axis] <= plane;
                var inB = keepAbove ? b[axis] >= plane : b[axis] <= plane;
                if (inA) target.Add(a);
                if (inA == inB) continue;

                // inA differs from inB here, so the two ends sit on opposite sides of the plane
                // and the divisor cannot be zero.
                var t = (plane - a[axis]) / (b[axis] - a[axis]);
                target.Add(Vector3.Lerp(a, b, t));
            }
        }
    }
}
