/*
 * Adds Orchard-wood building pieces to the hammer through Jotunn. Register first reads a plank
 * mesh and two plank materials from the vanilla wood_beam into static fields. It then clones the
 * listed vanilla pieces for each wood, builds stairs, a ladder and a jetty from boards on a cloned
 * wood_stair (only when that plank could be read), and registers OrchardShapes, the hall pieces,
 * the per-wood chests and the painted chest. Each registration runs inside Guard, so a failing
 * piece is logged and the rest still load, and most pieces end in AddPiece. AddTranslations writes
 * the English name and description under the same ids that Id and ContentLoader.Token produce, so
 * the "$" tokens set on each piece find their text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Elvatec.Content.Biomes;

namespace Elvatec.Content
{
    /// <summary>
    /// Woodwork made of Orchard wood: vanilla building pieces cloned and repainted into each wood's colour,
    /// stairs, a ladder and a jetty built from plain boards, chests, a few hall pieces and the rowan door charm.
    /// </summary>
    internal static class OrchardBuild
    {
        /// <summary>
        /// One vanilla piece to clone once per wood. Its Key becomes the id suffix through Id, and
        /// its cost is either Fruit plus Extra or, when FromTemplate is set, worked out from the
        /// template by DerivedCost.
        /// </summary>
        internal sealed class CloneDef
        {
            public string Key;           // prefab suffix
            public string Template;      // vanilla prefab it is cloned from
            public string Label;         // generic part of the display name, without the wood adjective
            /// <summary>
            /// Amount of the wood's own item (wood.Item) that Cost puts first in the recipe.
            /// DerivedCost ignores it and computes its own amount.
            /// </summary>
            public int Fruit = 1;
            /// <summary>
            /// Resources added after the fruit. The default is an empty array, so Cost always has
            /// something to concatenate.
            /// </summary>
            public (string item, int amount)[] Extra = new (string, int)[0];
            public string[] Waived = new string[0];
            /// <summary>
            /// AddTranslations fills the placeholder with the wood's NameEn in lower case, then
            /// appends Note, or the default sentence about building like the common wooden piece
            /// when Note is null.
            /// </summary>
            public string DescEn;        // {0} = lower-case noun of the item
            /// <summary>
            /// Passed to AddPiece, which falls back to the Workbench when this is null.
            /// </summary>
            public string Station;       // default: Workbench
            /// <summary>
            /// In AddClone this runs LiftShingles and clears m_snowDamageImmune on the clone's
            /// WearNTear, before the recolouring.
            /// </summary>
            public bool Roof;            // shingle roof: lightened shingles, not immune to snow damage
            /// <summary>
            /// Appended to the description exactly as written, so it needs its own leading space,
            /// as the one in Shingles has.
            /// </summary>
            public string Note;          // replaces the default end of the description
            /// <summary>
            /// When true, AddClone prices the piece with DerivedCost, and Fruit and Extra are not
            /// read.
            /// </summary>
            public bool FromTemplate;    // recipe derived from the vanilla template
            /// <summary>
            /// The furnishing tint is nullable. When it is missing, AddClone falls back to the
            /// wood's ItemTint, not to the building Tint.
            /// </summary>
            public bool Furniture;       // paints with the wood's furnishing tint instead of the building tint
        }

        /// <summary>
        /// A chest cloned for each wood that In admits. Chest clamps Width and Height, and Cost
        /// prices the piece from Fruit and Extra.
        /// </summary>
        internal sealed class StoreDef
        {
            public string Key;           // prefab suffix
            public string Template;      // vanilla prefab it is cloned from
            public string Label;         // generic part of the display name
            public string DescEn;        // {0} = lower-case noun of the item
            public int Width, Height;    // slots
            public int Fruit;
            public (string item, int amount)[] Extra = new (string, int)[0];
            /// <summary>
            /// Matched against OrchardWood.Key.
            /// </summary>
            public string[] Woods;       // only these woods; null = all of them
            /// <summary>
            /// Re-evaluated on every enumeration. Register, AddTranslations and StoreIds all go
            /// through it, so ids and texts cover the same woods. Example: the Chest entry lists
            /// Apple and Cherry and so exists for those two woods only, while the Coffer has null
            /// and exists for every wood.
            /// </summary>
            public IEnumerable<OrchardWood> In =>
                Orchard.Woods.Where(w => Woods == null || Woods.Contains(w.Key));
        }

        /// <summary>
        /// Picks which look builder and which body builder AddWay calls. Stair is the default
        /// branch of both switches.
        /// </summary>
        internal enum WayKind { Stair, Ladder, Jetty }

        /// <summary>
        /// A board-built way, made once per wood on a cloned wood_stair.
        /// </summary>
        internal sealed class WayDef
        {
            public string Key;
            public WayKind Kind;
            public string Label;
            public string DescEn;
            /// <summary>
            /// Metres in the piece's local axes: Width across x, Run along z from the foot at
            /// +Run/2 to the top edge at -Run/2, Rise up y. Steps uses Rise to count treads, and
            /// AddWay uses it for the centre of mass.
            /// </summary>
            public float Width, Run, Rise;
            /// <summary>
            /// Amount of the wood's own item put first in the recipe by Cost.
            /// </summary>
            public int Fruit = 1;
            /// <summary>
            /// Extra resources after the fruit; empty by default.
            /// </summary>
            public (string item, int amount)[] Extra = new (string, int)[0];
            /// <summary>Pitch of the ramp collider in degrees.</summary>
            public float RampAngle => Mathf.Atan2(Rise + TopLift, Run) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// A single piece registered once, not once per wood. Wood selects the category and tint
        /// through Orchard.Wood, and a null Template sends it to AddCharm instead of a clone.
        /// </summary>
        internal sealed class HallDef
        {
            /// <summary>
            /// Used as given as the prefab and token id; Id is not applied to it.
            /// </summary>
            public string Id;            // KM_piece_<...>
            public string Wood;          // Orchard wood key
            public string Template;      // piece_table / piece_bench01; null = the Rönnkors
            /// <summary>
            /// Handed straight to AddPiece; no fruit is prepended.
            /// </summary>
            public (string item, int amount)[] Cost;
            /// <summary>
            /// NameEn is the display name as it stands. For the charm, AddTranslations appends a
            /// comfort sentence to DescEn.
            /// </summary>
            public string NameEn, DescEn;
        }

        public const float SlideAngle = 38f;

        /// <summary>
        /// Height by which the stair ramp collider's top end rises above the top edge in StairBody;
        /// it also enters RampAngle. Example: StairNarrow (Rise 1, Run 2) gives atan2(1.09, 2),
        /// about 28.6°.
        /// </summary>
        public const float TopLift = 0.09f;

        /// <summary>
        /// The ladder's Rise, the height of its climb-up zone, and the height of its top snap
        /// points.
        /// </summary>
        public const float LadderHeight = 2f;

        /// <summary>
        /// Height of the jetty deck's top. The deck collider is 0.1 thick and centred at JettyTop -
        /// 0.05, so its upper face lies exactly here.
        /// </summary>
        private const float JettyTop = 0.097f;
        /// <summary>
        /// Depth below the piece origin that the piles reach. With under = JettyTop - 0.2 = -0.103,
        /// each pile is 3.897 long and centred at -2.0515, so it spans from -0.103 down to -4.
        /// </summary>
        private const float JettyDepth = 4f;

        /// <summary>
        /// Chest clamps container width to 1..8. The Coffer's 7 fits.
        /// </summary>
        public const int MaxStoreWidth = 8;
        /// <summary>
        /// Chest clamps container height to 1..4.
        /// </summary>
        public const int MaxStoreHeight = 4;

        /// <summary>
        /// x offset of each ladder rail. The rungs are 0.84 long, so they end at ±0.42, on the rail
        /// centres.
        /// </summary>
        private const float LadderRail = 0.42f;
        /// <summary>
        /// Rail length. Rails are centred at 1.45, so they run from 0 to 2.9, which is 0.9 above
        /// LadderHeight, the span the climb-down zone covers.
        /// </summary>
        private const float LadderTop = 2.9f;

        /// <summary>
        /// Mesh of the wood_beam renderer whose material is named woodwall. Register sets it; until
        /// then it is null, and Board, Rod, the ways and AddCharm rely on it.
        /// </summary>
        private static Mesh cube;
        /// <summary>
        /// Material of that same woodwall renderer.
        /// </summary>
        private static Material plankNew;
        /// <summary>
        /// Material of the woodwall_worn renderer, or plankNew when the beam has none.
        /// </summary>
        private static Material plankWorn;

        /// <summary>
        /// Read-only access for other classes. It is null until Register has run.
        /// </summary>
        internal static Material PlankNew => plankNew;
        internal static Material PlankWorn => plankWorn;

        /// <summary>
        /// Example: a wood with Key Apple and def key Beam2 gives KM_piece_Apple_Beam2.
        /// Registration, the id lists and AddTranslations all build ids through this method, which
        /// keeps them matching.
        /// </summary>
        public static string Id(OrchardWood wood, string key) => "KM_piece_" + wood.Key + "_" + key;

        /// <summary>
        /// Returns source unchanged when the wood, its Paint or the material is missing, or when
        /// FaunaLook.Repaint returns null. Otherwise it returns the repainted material, keyed with
        /// "wood_" plus the wood key.
        /// </summary>
        internal static Material Base(OrchardWood wood, Material source) => wood == null || wood.Paint == null || !source ? source : FaunaLook.Repaint(source, "wood_" + wood.Key, wood.Paint) ?? source;

        /// <summary>The vanilla pieces cloned into Orchard wood.</summary>
        public static readonly CloneDef[] Clones =
        {
            // ---- planks --------------------------------------------------------
            new CloneDef { Key = "Beam2", Template = "wood_beam", Label = "beam 2m", Extra = Make.Use(("Wood", 1)), DescEn = "A two-metre beam of {0}." },
            new CloneDef { Key = "Beam1", Template = "wood_beam_1", Label = "beam 1m", DescEn = "A one-metre beam of {0}." },
            new CloneDef { Key = "Pole2", Template = "wood_pole2", Label = "pole 2m", Extra = Make.Use(("Wood", 1)), DescEn = "A two-metre pole of {0}." },
            new CloneDef { Key = "Pole1", Template = "wood_pole", Label = "pole 1m", DescEn = "A one-metre pole of {0}." },
            new CloneDef { Key = "Floor", Template = "wood_floor", Label = "floor 2x2", Extra = Make.Use(("Wood", 1)), DescEn = "A floor of {0} planks." },
            new CloneDef { Key = "Floor1", Template = "wood_floor_1x1", Label = "floor 1x1", DescEn = "A small floor of {0} planks, one metre square." },
            new CloneDef { Key = "Wall", Template = "woodwall", Label = "wall 2x2", Extra = Make.Use(("Wood", 1)), DescEn = "A wall of {0} planks." },
            new CloneDef { Key = "HalfWall", Template = "wood_wall_half", Label = "half wall", DescEn = "A half-height wall of {0} planks." },
            new CloneDef { Key = "QuarterWall", Template = "wood_wall_quarter", Label = "quarter wall", DescEn = "A quarter wall of {0} planks, one metre square." },
            // ---- slanted beams ------------------------------------------------
            new CloneDef { Key = "Beam26", Template = "wood_beam_26", Label = "beam 26°", Extra = Make.Use(("Wood", 1)), DescEn = "A beam of {0}, slanted at 26° – the rafter under a shallow roof." },
            new CloneDef { Key = "Beam45", Template = "wood_beam_45", Label = "beam 45°", Extra = Make.Use(("Wood", 1)), DescEn = "A slanted beam of {0}." },
            // ---- log buildings ----------------------------------------------------
            Derived("Log2", "wood_wall_log", "log beam 2m", "A round log of {0}, two metres long. Stack them into the walls of a log cabin."),
            Derived("Log4", "wood_wall_log_4x0.5", "log beam 4m", "A round log of {0}, four metres long. Stack them into the walls of a log cabin."),
            Derived("LogPole2", "wood_pole_log", "log pole 2m", "A round pole of {0}, two metres high."),
            Derived("LogPole4", "wood_pole_log_4", "log pole 4m", "A round pole of {0}, four metres high."),
            Derived("Log26", "wood_log_26", "log beam 26°", "A round rafter of {0}, slanted at 26°."),
            Derived("Log45", "wood_log_45", "log beam 45°", "A round rafter of {0}, slanted at 45°."),
            // ---- gable walls ---------------------------------------------------
            Gable("Gable26", "wood_wall_roof_a", "gable wall 26°", "A slanted wall of {0} planks that closes the gable under a 26° roof."),
            Gable("Gable45", "wood_wall_roof_45", "gable wall 45°", "A slanted wall of {0} planks that closes the gable under a 45° roof."),
            Gable("GableTop26", "wood_wall_roof_top", "roof cross 26°", "Crossed rafters of {0} for the top of a 26° gable."),
            Gable("GableTop45", "wood_wall_roof_top_45", "roof cross 45°", "Crossed rafters of {0} for the top of a 45° gable."),
            // ---- under the roof --------------------------------------------------
            Derived("GableDown26", "wood_wall_roof_upsidedown", "inverted gable 26°", "A slanted wall of {0} planks, upside down – under eaves, bay windows and overhangs."),
            Derived("GableDown45", "wood_wall_roof_45_upsidedown", "inverted gable 45°", "A slanted wall of {0} planks, upside down – under eaves, bay windows and overhangs."),
            // ---- shingle roofs --------------------------------------------------
            Shingles("Shingle26", "darkwood_roof", "shingle roof 26°", "A roof of {0} shingles, pitched at 26°."),
            Shingles("Shingle45", "darkwood_roof_45", "shingle roof 45°", "A steep roof of {0} shingles, pitched at 45°."),
            Shingles("ShingleTop26", "darkwood_roof_top", "shingle ridge 26°", "The ridge for a 26° roof of {0} shingles."),
            Shingles("ShingleTop45", "darkwood_roof_top_45", "shingle ridge 45°", "The ridge for a 45° roof of {0} shingles."),
            Shingles("ShingleOCorner26", "darkwood_roof_ocorner", "shingle outer corner 26°", "The outer corner of a 26° roof of {0} shingles."),
            Shingles("ShingleOCorner45", "darkwood_roof_ocorner_45", "shingle outer corner 45°", "The outer corner of a 45° roof of {0} shingles."),
            Shingles("ShingleICorner26", "darkwood_roof_icorner", "shingle inner corner 26°", "The inner corner of a 26° roof of {0} shingles."),
            Shingles("ShingleICorner45", "darkwood_roof_icorner_45", "shingle inner corner 45°", "The inner corner of a 45° roof of {0} shingles."),
            // ---- doors, adornments, gates ---------------------------------------
            new CloneDef { Key = "Door", Template = "wood_door", Label = "door", Fruit = 2, Extra = Make.Use(("Wood", 2)), DescEn = "A door of {0}." },
            new CloneDef { Key = "Dragon", Template = "wood_dragon1", Label = "dragon adornment", Fruit = 4, Extra = Make.Use(("FineWood", 6)), DescEn = "A dragon head carved from {0}, for the gable of a hall." },
            new CloneDef { Key = "Shutter", Template = "wood_window", Label = "window shutter", Fruit = 2, Extra = Make.Use(("Wood", 2), ("BronzeNails", 2)), DescEn = "A window shutter of {0}. Opens and closes like a door." },
            new CloneDef { Key = "Gate", Template = "wood_gate", Label = "gate", Fruit = 4, Extra = Make.Use(("Wood", 8)), DescEn = "A tall gate of {0}." },
            new CloneDef { Key = "FenceGate", Template = "wood_fence_gate", Label = "garden gate", Fruit = 2, Extra = Make.Use(("Wood", 2)), DescEn = "A garden gate of {0}, for the orchard fence." },
            Derived("Fence", "wood_fence", "roundpole fence", "A fence of {0} poles around the orchard – the garden gate fits right in."),
            new CloneDef { Key = "HallGate", Template = "darkwood_gate", Label = "hall gate", Fruit = 6, Extra = Make.Use(("Wood", 10), ("Iron", 4), ("Tar", 2)), Station = CraftingStations.Forge,
                DescEn = "A great iron-bound gate of {0}, two storeys high, for the hall of a chieftain." },
            new CloneDef { Key = "Stair", Template = "wood_stair", Label = "stair", Extra = Make.Use(("Wood", 1)), DescEn = "The common two-metre stair, in {0}." },
            // ---- furnishing ------------------------------------------------------
            Furnishing("Chair", "piece_chair", "chair", "A plain chair of {0}."),
            Furnishing("CarvedChair", "piece_chair_runed", "carved chair", "A high-backed chair of {0} with carved runes."),
            Furnishing("CarvedBench", "piece_bench_runed", "carved bench", "A carved bench of {0}."),
            Furnishing("RoundTable", "piece_table_round", "round table", "A round table of {0}, for a small hearth."),
            Furnishing("LongTable", "piece_table_oak", "long heavy table", "A long, heavy table of {0}, for the whole household."),
            Furnishing("CarvedTable", "piece_table_runed", "carved table", "A table of {0} with carved legs and runes along the edge."),
            Furnishing("Bed", "bed", "bed", "A bed of {0}. Sleep and spawn in it like in the common bed."),
            Furnishing("DragonBed", "piece_bed02", "dragon bed", "A great bed of {0} with dragon heads at the posts. Sleep and spawn in it like in the dragon bed."),
        };

        /// <summary>The template resources a derived recipe takes as the body of the piece.</summary>
        private static readonly string[] SplitWoods = { "Wood", "RoundLog", "FineWood" };

        /// <summary>A clone whose recipe is derived from its template.</summary>
        private static CloneDef Derived(string key, string template, string label, string desc) =>
            new CloneDef { Key = key, Template = template, Label = label, DescEn = desc, FromTemplate = true };

        /// <summary>A derived clone painted in the wood's furnishing tint.</summary>
        private static CloneDef Furnishing(string key, string template, string label, string desc) =>
            new CloneDef { Key = key, Template = template, Label = label, DescEn = desc, FromTemplate = true, Furniture = true };

        /// <summary>A gable wall: the wood's fruit plus one Wood.</summary>
        private static CloneDef Gable(string key, string template, string label, string desc) =>
            new CloneDef { Key = key, Template = template, Label = label, Extra = Make.Use(("Wood", 1)), DescEn = desc };

        /// <summary>A shingle roof of the wood: no tar, lightened shingles.</summary>
        private static CloneDef Shingles(string key, string template, string label, string desc) =>
            new CloneDef
            {
                Key = key, Template = template, Label = label, Extra = Make.Use(("Wood", 1)), Waived = new[] { "Tar" }, Roof = true, DescEn = desc,
                Note = " Keeps out the rain and snaps like the darkwood roof – but it needs no tar, so heavy snow wears it like any wooden piece.",
            };

        /// <summary>Recipe from the template: the wood's fruit takes over half of the template's main resource,
        /// everything else stays as the template names it.</summary>
        private static List<(string item, int amount)> DerivedCost(OrchardWood wood, Piece template, string id)
        {
            // Keeps only entries with an item and a positive amount, reduced to name and amount.
            // Null entries and zero amounts never reach the recipe.
            var resources = template.m_resources
                .Where(r => r != null && r.m_resItem && r.m_amount > 0)
                .Select(r => (item: r.m_resItem.name, amount: r.m_amount))
                .ToList();
            // The main resource is the first one, in template order, whose name is exactly Wood,
            // RoundLog or FineWood. With no match, FirstOrDefault yields a default tuple whose
            // item is null, which the next test checks.
            var main = resources.FirstOrDefault(r => SplitWoods.Contains(r.item));
            if (main.item == null)
            {
                // First fallback: any resource whose name contains "wood" in any letter case.
                main = resources.FirstOrDefault(r => r.item.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0);
                // Last fallback: the largest amount. OrderByDescending is stable, so on a tie the
                // earlier resource wins.
                if (main.item == null && resources.Count > 0) main = resources.OrderByDescending(r => r.amount).First();
                // Reached only when the template has no usable resources at all.
                if (main.item == null)
                {
                    Jotunn.Logger.LogWarning("Obstholz: Vorlage von " + id + " kostet nichts – " + wood.Item + " kommt dazu");
                    // A template that costs nothing becomes one unit of the wood's item.
                    return new List<(string item, int amount)> { (wood.Item, 1) };
                }
                // Logs which resource is being split, followed by the template's whole resource
                // list.
                Jotunn.Logger.LogInfo("Obstholz: " + id + " – Vorlage ohne Holz/Kernholz/Edelholz, Obstholz ersetzt einen Teil von " + main.item +
                    " (" + string.Join(", ", resources.Select(r => string.Format("{0} {1}", r.item, r.amount))) + ")");
            }
            // Half the main amount, rounded up, and at least one. Example: Wood 4 gives fruit 2;
            // Wood 3 gives 2; Wood 1 gives 1.
            var fruit = Mathf.Max(1, (main.amount + 1) / 2);
            var cost = new List<(string item, int amount)> { (wood.Item, fruit) };
            // The rest of the main resource stays in the recipe only when something remains. Wood
            // 4 leaves Wood 2, while Wood 1 leaves nothing.
            if (main.amount > fruit) cost.Add((main.item, main.amount - fruit));
            // Every other resource keeps its name and amount, after the fruit and the remainder.
            cost.AddRange(resources.Where(r => r.item != main.item));
            return cost;
        }

        /// <summary>Brightens the "RoofShingles" surfaces of a roof clone towards the top of their texture.</summary>
        private static void LiftShingles(GameObject prefab)
        {
            // Includes inactive children, so hidden state objects such as worn or broken versions
            // are lifted too.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so the edits only take effect when
                // the array is assigned back at the end.
                var materials = renderer.sharedMaterials;
                var changed = false;
                for (var m = 0; m < materials.Length; m++)
                {
                    var source = materials[m];
                    // Only materials whose names begin with RoofShingles are changed; null and
                    // destroyed entries are skipped.
                    if (!source || !source.name.StartsWith("RoofShingles", StringComparison.Ordinal)) continue;
                    // Materials with "worn" in their name are scaled by 1.4 at most, the others by
                    // 2.
                    var lift = source.name.IndexOf("worn", StringComparison.OrdinalIgnoreCase) >= 0 ? ShingleLiftWorn : ShingleLift;

                    // The scale is the full lift for u up to 0.36 and 1 for u from 0.44, easing
                    // with SmoothStep in between. Example with lift 2 and u 0.40: InverseLerp
                    // gives 0.5, SmoothStep 0.5, scale 1.5. Each colour channel is capped at 1,
                    // and alpha is kept.
                    var repaints = FaunaLook.Repaint(source, "shingles", (color, u, _) => {
                        var scale = Mathf.Lerp(lift, 1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ShingleSplitFrom, ShingleSplitTo, u)));
                        return new Color(Mathf.Min(1f, color.r * scale), Mathf.Min(1f, color.g * scale), Mathf.Min(1f, color.b * scale), color.a);
                    });
                    // A null repaint leaves the slot's original material in place.
                    if (!repaints) continue;
                    materials[m] = repaints;
                    changed = true;
                }
                // Assigns only when a slot changed, so untouched renderers keep their arrays.
                if (changed) renderer.sharedMaterials = materials;
            }
        }

        /// <summary>How much the shingles are brightened, new and worn.</summary>
        public const float ShingleLift = 2f;
        /// <summary>
        /// Used for materials whose name contains "worn" (in any case); the others get ShingleLift.
        /// </summary>
        public const float ShingleLiftWorn = 1.4f;

        /// <summary>The texture band over which the brightening fades out.</summary>
        private const float ShingleSplitFrom = 0.36f;
        /// <summary>
        /// Between u 0.36 and 0.44 the scale eases from the lift to 1.
        /// </summary>
        private const float ShingleSplitTo = 0.44f;

        /// <summary>The chests made of Orchard wood.</summary>
        public static readonly StoreDef[] Stores =
        {
            new StoreDef { Key = "Chest", Template = "piece_chest_wood", Label = "chest", Width = 6, Height = 3, Fruit = 4,
                Extra = Make.Use(("Wood", 6)), Woods = new[] { "Apple", "Cherry" },
                DescEn = "A chest of {0}, roomier than the common wooden one." },
            new StoreDef { Key = "Coffer", Template = "piece_chest", Label = "iron-bound chest", Width = 7, Height = 4, Fruit = 4,
                Extra = Make.Use(("FineWood", 6), ("Iron", 2)), DescEn = "A chest of {0} with iron bands. Holds more than a reinforced chest." },
        };

        /// <summary>The blueberry-blue painted chest: the vanilla wooden chest's body, enlarged.</summary>
        public const string PaintedChest = "KM_piece_Bondkista";
        /// <summary>
        /// Tint used by AddPaintedChest. Its blue channel is above 1.
        /// </summary>
        public static readonly Color PaintedChestTint = new Color(0.7f, 1f, 2.4f);

        /// <summary>
        /// 6 × 3 gives the 18 stacks quoted in the description, within the clamp limits of Chest.
        /// </summary>
        public const int PaintedChestWidth = 6, PaintedChestHeight = 3;

        /// <summary>Stairs, the ladder and the jetty, built from boards on a cloned wood_stair.</summary>
        public static readonly WayDef[] Ways =
        {
            new WayDef { Key = "StairNarrow", Kind = WayKind.Stair, Label = "narrow stair", Width = 1, Run = 2, Rise = 1,
                Extra = Make.Use(("Wood", 1)),
                DescEn = "A stair only one metre wide – half as broad as the common wooden stair, with the same easy slope: one metre up over two." },
            new WayDef { Key = "StairSteep", Kind = WayKind.Stair, Label = "steep stair", Width = 1, Run = 3, Rise = 2, Fruit = 2,
                Extra = Make.Use(("Wood", 2)),
                DescEn = "A whole storey in three metres instead of four: two metres up over three, one metre wide. As steep as feet can climb without slipping." },
            new WayDef { Key = "StairLong", Kind = WayKind.Stair, Label = "long stair", Width = 2, Run = 4, Rise = 2, Fruit = 2,
                Extra = Make.Use(("Wood", 2)),
                DescEn = "A whole storey in one piece: two metres up over four, two metres wide, with the slope of the common wooden stair." },
            new WayDef { Key = "StairHalf", Kind = WayKind.Stair, Label = "half stair", Width = 1, Run = 1, Rise = 0.5f,
                DescEn = "Two steps: half a metre up over one metre. For a dais, a threshold or a split level." },
            new WayDef { Key = "Ladder", Kind = WayKind.Ladder, Label = "ladder", Width = 1, Run = 0, Rise = LadderHeight, Fruit = 2,
                DescEn = "A real ladder: upright, one metre wide, two metres high. Use it at the foot to climb up; use the rails at the top to climb down. Stand it against the edge of the floor above." },
            new WayDef { Key = "Jetty", Kind = WayKind.Jetty, Label = "jetty 2x2", Width = 2, Run = 2, Rise = 0f, Fruit = 2,
                Extra = Make.Use(("Wood", 2)),
                DescEn = "A deck on four long piles. The piles reach four metres down into shore or sea bed and carry the deck on their own – build out over the water square by square. Snaps to floors and to itself." },
        };

        /// <summary>
        /// Each entry is registered once under its fixed Id. The entry without a Template becomes
        /// the charm through AddCharm.
        /// </summary>
        public static readonly HallDef[] Hall =
        {
            new HallDef { Id = "KM_piece_CiderBarrel", Wood = "Apple", Template = "piece_chest_barrel",
                NameEn = "Cider barrel", DescEn = "A barrel of apple-wood staves, the way cider wants to be kept. Holds as much as a common barrel.",
                Cost = Make.Use(("KM_AppleWood", 6), ("Wood", 4), ("BarrelRings", 1)) },
            new HallDef { Id = "KM_piece_CherryTable", Wood = "Cherry", Template = "piece_table",
                NameEn = "Cherry-wood table", DescEn = "A long table of red cherry wood, waxed until the candles show in it. Comfort like a common table.",
                Cost = Make.Use(("KM_CherryWood", 4), ("FineWood", 2)) },
            new HallDef { Id = "KM_piece_PlumBench", Wood = "Plum", Template = "piece_bench01",
                NameEn = "Plum-wood bench", DescEn = "A bench of dark plum wood. Seats three, and comfort like a common bench.",
                Cost = Make.Use(("KM_PlumWood", 4), ("FineWood", 2)) },
            new HallDef { Id = "KM_piece_RowanCross", Wood = "Rowan", Template = null, Cost = Make.Use(("KM_RowanWood", 2), ("KM_RowanBerries", 3)),
                NameEn = "Rönnkors", DescEn = "Two rowan twigs bound into a cross, with a sprig of the berries. Hung above a door it keeps out what should stay out – or so every grandmother says." },
        };

        /// <summary>
        /// Comfort the charm gets in AddCharm. The same value is quoted in its description, so the
        /// two stay in step.
        /// </summary>
        private const int CharmComfort = 1;
        /// <summary>
        /// Assigned as the charm's comfort group in AddCharm.
        /// </summary>
        public const Piece.ComfortGroup CharmGroup = (Piece.ComfortGroup)19279;
        /// <summary>
        /// Written into m_usage by AddPiece for every piece it registers. AddPaintedChest does not
        /// go through AddPiece and does not set it.
        /// </summary>
        public const Piece.UsageTagFlags OwnTabOnly = (Piece.UsageTagFlags)(1 << 24);

        /// <summary>
        /// The wood's English name is its hammer category, so all pieces of one wood share a tab.
        /// </summary>
        public static string Category(OrchardWood wood) => wood.NameEn;
        /// <summary>
        /// One id per clone per wood, ordered clone by clone.
        /// </summary>
        public static IEnumerable<string> CloneIds =>
            Clones.SelectMany(c => Orchard.Woods.Select(w => Id(w, c.Key)));
        /// <summary>
        /// One id per way per wood.
        /// </summary>
        public static IEnumerable<string> WayIds =>
            Ways.SelectMany(c => Orchard.Woods.Select(w => Id(w, c.Key)));
        /// <summary>
        /// Goes through StoreDef.In, so restricted chests give ids only for their woods.
        /// </summary>
        public static IEnumerable<string> StoreIds =>
            Stores.SelectMany(s => s.In.Select(w => Id(w, s.Key)));
        /// <summary>
        /// Clone, way, hall and store ids in that order.
        /// </summary>
        public static IEnumerable<string> AllIds => CloneIds.Concat(WayIds).Concat(Hall.Select(h => h.Id)).Concat(StoreIds);

        public static void AddTranslations(Dictionary<string, string> english)
        {
            // Keys come from ContentLoader.Token, which AddPiece also uses for the "$" names. The
            // indexer overwrites an existing entry rather than throwing.
            foreach (var wood in Orchard.Woods)
                foreach (var c in Clones)
                {
                    var token = ContentLoader.Token(Id(wood, c.Key));
                    // The display name is the wood's adjective followed by the generic label.
                    english[token] = wood.Adjective + " " + c.Label;
                    // Example: the Door's "A door of {0}." becomes the door sentence with the
                    // wood's name in lower case, followed by the default sentence, since the Door
                    // has no Note.
                    english[token + "_desc"] = string.Format(c.DescEn, wood.NameEn.ToLowerInvariant()) + (c.Note ?? " Builds, snaps and carries like the common wooden one.");
                }
            foreach (var wood in Orchard.Woods)
                foreach (var w in Ways)
                {
                    var token = ContentLoader.Token(Id(wood, w.Key));
                    english[token] = wood.Adjective + " " + w.Label;
                    // Way descriptions are not formatted, so every wood gets the same text.
                    english[token + "_desc"] = w.DescEn;
                }
            foreach (var h in Hall)
            {
                var token = ContentLoader.Token(h.Id);
                english[token] = h.NameEn;
                // Only the charm (Template null) gets the comfort and wall-mount sentence.
                english[token + "_desc"] = h.Template == null
                    ? $"{h.DescEn} Comfort +{CharmComfort} – door charm: only one within 10 m counts. Mount it on a wall."
                    : h.DescEn;
            }
            foreach (var store in Stores)
                foreach (var wood in store.In)
                {
                    var token = ContentLoader.Token(Id(wood, store.Key));
                    english[token] = wood.Adjective + " " + store.Label;
                    // The stack count uses the def's own Width and Height. Example: the Chest's 6
                    // × 3 gives "Holds 18 stacks", and the Coffer's 7 × 4 gives 28.
                    english[token + "_desc"] = string.Format(store.DescEn, wood.NameEn.ToLowerInvariant()) + $" Holds {store.Width * store.Height} stacks.";
                }
            // The painted chest's name and description are fixed and do not depend on any wood.
            var paintedChest = ContentLoader.Token(PaintedChest);
            english[paintedChest] = "Bondkista";
            english[paintedChest + "_desc"] = "A farmer's chest painted blueberry blue, the way the valley folk make them for a bride's linen. " +
                $"Roomier than the common wooden one: holds {PaintedChestWidth * PaintedChestHeight} stacks.";
            // OrchardShapes adds its own entries to the same dictionary.
            OrchardShapes.AddTranslations(english);
            // Hover names that Grip sets on the ladder zones as "$km_ladder_up" and
            // "$km_ladder_down".
            english["km_ladder_up"] = "Climb up";
            english["km_ladder_down"] = "Climb down";
        }

        /// <summary>Reads the plank mesh and materials from the vanilla beam, then registers every piece.
        /// Stairs, ladder and jetty are skipped where the beam cannot be read.</summary>
        public static void Register()
        {
            // When the beam prefab is missing, the renderer list is empty and all three plank
            // fields end up null.
            var beam = PrefabManager.Instance.GetPrefab("wood_beam");
            var renderers = beam ? beam.GetComponentsInChildren<MeshRenderer>(true) : new MeshRenderer[0];
            // The fresh and worn planks are told apart only by their material names.
            var fresh = renderers.FirstOrDefault(r => r.sharedMaterial && r.sharedMaterial.name == "woodwall");
            var worn = renderers.FirstOrDefault(r => r.sharedMaterial && r.sharedMaterial.name == "woodwall_worn");
            // The mesh is null as well when the woodwall renderer has no MeshFilter.
            cube = fresh ? fresh.GetComponent<MeshFilter>()?.sharedMesh : null;
            plankNew = fresh ? fresh.sharedMaterial : null;
            // Worn falls back to the fresh material, so the ways never get a null worn plank while
            // plankNew exists.
            plankWorn = worn ? worn.sharedMaterial : plankNew;
            // The error is logged, but the clones below are still registered, because they do not
            // use the plank.
            if (!cube || !plankNew)
                Jotunn.Logger.LogError("Obstholz: Vanilla-Balken (wood_beam) nicht lesbar, Treppen entfallen");

            // Clones only repaint vanilla models and do not need the plank fields.
            foreach (var def in Clones)
                foreach (var wood in Orchard.Woods)
                    Guard(Id(wood, def.Key), () => AddClone(wood, def));

            // The ways are built entirely from Board, which needs the mesh and the fresh material.
            if (cube && plankNew)
                foreach (var def in Ways)
                    foreach (var wood in Orchard.Woods)
                        Guard(Id(wood, def.Key), () => AddWay(wood, def));

            OrchardShapes.Register();

            // Hall pieces are registered once each; AddCharm checks for the cube on its own.
            foreach (var def in Hall)
                Guard(def.Id, () => AddHall(def));

            // Only the woods that StoreDef.In admits.
            foreach (var def in Stores)
                foreach (var wood in def.In)
                    Guard(Id(wood, def.Key), () => AddStore(wood, def));

            // The painted chest is registered last, as a single piece.
            Guard(PaintedChest, AddPaintedChest);
        }

        /// <summary>Runs one registration; a failing piece is logged and the others go on.</summary>
        internal static void Guard(string id, Action add)
        {
            // Catches every exception from one registration, so a broken template or missing asset
            // does not stop the loop in Register.
            try
            {
                add();
            }
            catch (Exception e)
            {
                // The message names the id and includes the full exception text.
                Jotunn.Logger.LogError($"Obstholz: Bauteil {id}: {e}");
            }
        }

        /// <summary>Registers a piece on the hammer in the wood's own category, with a rendered icon.</summary>
        internal static void AddPiece(GameObject prefab, string id, OrchardWood wood, IEnumerable<(string item, int amount)> cost, string station = null)
        {
            // The same token that AddTranslations filled, referenced with "$" so the game looks
            // the text up.
            var token = ContentLoader.Token(id);
            var config = new PieceConfig
            {
                Name = "$" + token,
                Description = "$" + token + "_desc",
                PieceTable = PieceTables.Hammer,
                Category = Category(wood),
                CraftingStation = station ?? CraftingStations.Workbench,
            };
            // The third argument marks each requirement as recoverable. Duplicate item names are
            // added as separate requirements.
            foreach (var (item, amount) in cost) config.AddRequirement(item, amount, true);
            var piece = new CustomPiece(prefab, false, config);
            // Replaces the template's usage flags with OwnTabOnly.
            piece.Piece.m_usage = OwnTabOnly;
            // The cloned template's icon stays when rendering yields none.
            var icon = Visuals.RenderIcon(prefab);
            if (icon) piece.Piece.m_icon = icon;
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>The wood's fruit, then the extra resources.</summary>
        internal static IEnumerable<(string item, int amount)> Cost(OrchardWood wood, int fruit, (string item, int amount)[] extra) =>
            new (string item, int amount)[] { (wood.Item, fruit) }.Concat(extra);

        /// <summary>A repainted clone of a vanilla piece.</summary>
        private static void AddClone(OrchardWood wood, CloneDef def)
        {
            // Per-wood id, which is also the clone's prefab name.
            var id = Id(wood, def.Key);
            var prefab = PrefabManager.Instance.CreateClonedPrefab(id, def.Template);
            // The clone must exist and carry a Piece, since pricing and AddPiece both need it.
            if (!prefab || !prefab.GetComponent<Piece>())
            {
                Jotunn.Logger.LogError($"Obstholz: Vorlage {def.Template} für {id} fehlt");
                return;
            }
            // Shingles are lifted before Recolour, so the wood's tint applies on top of the
            // brightened materials.
            if (def.Roof)
            {
                LiftShingles(prefab);
                var roof = prefab.GetComponent<WearNTear>();
                if (roof) roof.m_snowDamageImmune = false;
            }
            // A derived recipe reads the resources on the clone's Piece, which carries the
            // template's requirements.
            var cost = def.FromTemplate
                ? DerivedCost(wood, prefab.GetComponent<Piece>(), id)
                : Cost(wood, def.Fruit, def.Extra);
            // Furniture pieces use FurnitureTint, or ItemTint when that is null; building pieces
            // use Tint. The wood is passed in so its Paint can be applied.
            Recolour(prefab, def.Furniture ? wood.FurnitureTint ?? wood.ItemTint : wood.Tint, id, wood);
            // Station null means the Workbench.
            AddPiece(prefab, id, wood, cost, def.Station);
        }

        /// <summary>A chest of Orchard wood, painted in the wood's furnishing tint.</summary>
        private static void AddStore(OrchardWood wood, StoreDef def)
        {
            // The chest's id, built the same way as StoreIds builds it.
            var id = Id(wood, def.Key);
            // Returns null when the template is missing or has no chest, and that has already been
            // logged.
            var prefab = Chest(id, def.Template, def.Width, def.Height);
            if (!prefab) return;
            // Chests always take the furnishing tint, with ItemTint as the fallback.
            Recolour(prefab, wood.FurnitureTint ?? wood.ItemTint, id, wood);
            AddPiece(prefab, id, wood, Cost(wood, def.Fruit, def.Extra));
        }

        /// <summary>The painted chest: wood, blueberries and resin, in the furniture category.</summary>
        private static void AddPaintedChest()
        {
            // The body of the vanilla wooden chest, resized to 6 × 3 slots.
            var prefab = Chest(PaintedChest, "piece_chest_wood", PaintedChestWidth, PaintedChestHeight);
            if (!prefab) return;
            // No wood is passed, so only the tint is applied and no wood paint.
            Recolour(prefab, PaintedChestTint, PaintedChest);
            var token = ContentLoader.Token(PaintedChest);
            // Goes into the game's Furniture category instead of a wood tab, and its usage flags
            // are left as the template's.
            var config = new PieceConfig
            {
                Name = "$" + token,
                Description = "$" + token + "_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Workbench,
            };
            // Fixed recipe: 10 Wood, 5 Blueberries and 2 Resin, all recoverable.
            config.AddRequirement("Wood", 10, true);
            config.AddRequirement("Blueberries", 5, true);
            config.AddRequirement("Resin", 2, true);
            var piece = new CustomPiece(prefab, false, config);
            var icon = Visuals.RenderIcon(prefab);
            if (icon) piece.Piece.m_icon = icon;
            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>A cloned chest with its slot count set, clamped to the largest size allowed.</summary>
        private static GameObject Chest(string id, string template, int width, int height)
        {
            // Every chest starts as a clone of a vanilla chest, which brings its Container and
            // Piece.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(id, template);
            var container = prefab ? prefab.GetComponent<Container>() : null;
            // Returns null unless the clone has both a Container and a Piece.
            if (!container || !prefab.GetComponent<Piece>())
            {
                Jotunn.Logger.LogError($"Obstholz: Vorlage {template} für {id} fehlt oder ist keine Truhe");
                return null;
            }
            // Example: width 9 becomes 8 and width 0 becomes 1.
            container.m_width = Mathf.Clamp(width, 1, MaxStoreWidth);
            container.m_height = Mathf.Clamp(height, 1, MaxStoreHeight);
            return prefab;
        }

        /// <summary>Tints the shared surfaces (repainted in the wood's paint where it has one, snow left alone) and
        /// names doors, chests and seats after the piece.</summary>
        private static void Recolour(GameObject prefab, Color tint, string id, OrchardWood wood = null)
        {
            // When the wood has Paint, each shared material is first passed through Base; "snow"
            // is the name passed to leave snow surfaces untinted.
            Visuals.TintShared(prefab, tint,
                wood?.Paint != null ? new Func<Material, Material>(source => Base(wood, source)) : null,
                "snow");

            // Doors, chests and seats get the piece's own token, so their hover names match the
            // piece name and not the template's.
            var name = "$" + ContentLoader.Token(id);
            foreach (var door in prefab.GetComponentsInChildren<Door>(true)) door.m_name = name;
            foreach (var chest in prefab.GetComponentsInChildren<Container>(true)) chest.m_name = name;
            foreach (var seat in prefab.GetComponentsInChildren<Chair>(true)) seat.m_name = name;
        }

        // ------------------------------------------------------------- ways

        private static void AddWay(OrchardWood wood, WayDef def)
        {
            // The per-wood id, also the prefab name.
            var id = Id(wood, def.Key);
            // Every way, ladder and jetty included, starts from wood_stair for its Piece and
            // WearNTear.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(id, "wood_stair");
            var wear = prefab ? prefab.GetComponent<WearNTear>() : null;
            // All three state objects are needed, since a full set of boards is built under each
            // of them.
            if (!wear || !wear.m_new || !wear.m_worn || !wear.m_broken)
            {
                Jotunn.Logger.LogError($"Obstholz: Vorlage wood_stair für {id} fehlt oder ist unvollständig");
                return;
            }

            // Strip clears the stair's model and returns the collider tag that the new colliders
            // reuse.
            var loose = Strip(prefab, wear);
            // The new state uses the fresh plank; the worn and broken states use the worn plank.
            // Each is passed through Base and then tinted with wood.Tint, and only the broken
            // state gets wobbling boards.
            foreach (var look in new[]
            {
                (wear.m_new.transform, Visuals.Tinted(Base(wood, PlankNew), wood.Tint), false),
                (wear.m_worn.transform, Visuals.Tinted(Base(wood, PlankWorn), wood.Tint), false),
                (wear.m_broken.transform, Visuals.Tinted(Base(wood, PlankWorn), wood.Tint), true),
            })
                switch (def.Kind)
                {
                    case WayKind.Ladder: LadderLook(look.Item1, look.Item2, look.Item3); break;
                    case WayKind.Jetty: JettyLook(look.Item1, look.Item2, look.Item3); break;
                    default: StairLook(look.Item1, look.Item2, def, look.Item3); break;
                }

            // Colliders, climb zones and snap points go once onto the root, not under each state.
            switch (def.Kind)
            {
                case WayKind.Ladder: LadderBody(prefab.transform, loose); break;
                // The jetty's piles reach JettyDepth below the deck, so the piece is flagged
                // m_clipGround.
                case WayKind.Jetty: JettyBody(prefab.transform, loose); prefab.GetComponent<Piece>().m_clipGround = true; break;
                default: StairBody(prefab.transform, def, loose); break;
            }

            // Centre of mass at half the rise: 0.5 for StairNarrow, 1 for the ladder and the long
            // stairs, 0 for the jetty.
            wear.m_comOffset = new Vector3(0f, def.Rise / 2f, 0f);

            // Every way is priced from Fruit and Extra and placed at the Workbench.
            AddPiece(prefab, id, wood, Cost(wood, def.Fruit, def.Extra));
        }

        /// <summary>Removes the vanilla body's children, LOD groups and fragment lists, and returns the tag of its
        /// first tagged solid collider.</summary>
        internal static string Strip(GameObject prefab, WearNTear wear)
        {
            // The three state objects are the only children that survive.
            var states = new HashSet<Transform> { wear.m_new.transform, wear.m_worn.transform, wear.m_broken.transform };

            // The tag is read before anything is destroyed, since the colliders live among the
            // children removed below. It falls back to Untagged.
            var solidCollider = prefab.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger)
                .Select(c => c.gameObject.tag).FirstOrDefault(tag => tag != "Untagged") ?? "Untagged";

            // ToList takes a snapshot first, so destroying children does not disturb the
            // enumeration.
            foreach (var child in prefab.transform.Cast<Transform>().ToList())
                if (!states.Contains(child)) UnityEngine.Object.DestroyImmediate(child.gameObject);

            // Each state object is kept but emptied. Its LODGroup goes too, since the renderers it
            // listed are gone.
            foreach (var state in states)
            {
                var group = state.GetComponent<LODGroup>();
                if (group) UnityEngine.Object.DestroyImmediate(group);
                foreach (var child in state.Cast<Transform>().ToList()) UnityEngine.Object.DestroyImmediate(child.gameObject);
            }

            // These referred to snow and wet objects under the destroyed children.
            wear.m_snow = null; wear.m_snowWorn = null; wear.m_snowBroken = null; wear.m_wet = null;
            // No fragment roots remain once the model has been removed.
            wear.m_fragmentRoots = new GameObject[0];
            // The destroyed renderers are removed from the list of non-solid renderers.
            wear.m_nonSolidRenderers.Clear();
            // Example: a solid collider tagged with something other than Untagged passes that tag
            // on to Solid for the ramp, deck, piles and climb zones.
            return solidCollider;
        }

        /// <summary>One board: the plank mesh scaled to thickness × width × length, laid along a direction,
        /// turned a little where a wobble is given.</summary>
        private static void Board(Transform parent, Material material, Vector3 center, Vector3 along, Vector3 normal,
            float length, float width, float thickness, float wobble)
        {
            // Takes the parent's layer, so the board renders and collides with the rest of the
            // piece.
            var plank = new GameObject("km_plank") { layer = parent.gameObject.layer };
            plank.transform.SetParent(parent, false);
            // Local z follows along (length), local y follows Cross(along, normal) (width), and
            // local x carries the thickness. Example: along left and normal down give a y axis of
            // +z, so a stair tread's width runs along the run and its thickness is vertical.
            var rotation = Quaternion.LookRotation(along, Vector3.Cross(along, normal));
            // The wobble is in degrees, mostly about the length axis, with smaller turns about the
            // other two.
            if (wobble != 0f) rotation *= Quaternion.Euler(wobble * 0.6f, wobble * 0.3f, wobble);
            plank.transform.localPosition = center;
            plank.transform.localRotation = rotation;
            // Scale order thickness, width, length matches the local axes chosen by the rotation.
            plank.transform.localScale = new Vector3(thickness, width, length);
            // All boards share the one mesh read from the beam.
            plank.AddComponent<MeshFilter>().sharedMesh = cube;
            plank.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>A rod in the given tint, unaffected by the parent's scale; false where the plank is not available.</summary>
        public static bool Rod(Transform parent, Color tint, Vector3 center, Vector3 along, Vector3 normal, float length, float thickness)
        {
            // Needs the plank read by Register and a parent, and returns false before creating
            // anything when one is missing.
            if (!cube || !PlankNew || !parent) return false;
            var holder = new GameObject("km_rod") { layer = parent.gameObject.layer };
            holder.transform.SetParent(parent, false);
            var scale = parent.lossyScale;
            // Undoes the parent's world scale, so length and thickness are world sizes. Example: a
            // lossyScale of 2 gives a holder scale of 0.5. The 0.001 floor prevents division by
            // zero.
            holder.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, scale.x), 1f / Mathf.Max(0.001f, scale.y), 1f / Mathf.Max(0.001f, scale.z));
            // The centre is set in the parent's local space, before the holder's own counter-scale
            // applies.
            holder.transform.localPosition = center;
            // A square section, thickness by thickness, in the fresh plank tinted as given, with
            // no wood paint.
            Board(holder.transform, Visuals.Tinted(PlankNew, tint), Vector3.zero, along, normal, length, thickness, thickness, 0f);
            return true;
        }

        /// <summary>Loose planks get a small fixed turn per board.</summary>
        private static float Wobble(bool loose, int index) => loose ? ((index * 37) % 11 - 5) * 1.3f : 0f;

        /// <summary>One tread per quarter metre of rise.</summary>
        private static int Steps(WayDef def) => Mathf.Max(1, Mathf.RoundToInt(def.Rise / 0.25f));

        private static void StairLook(Transform parent, Material material, WayDef def, bool loose)
        {
            // One tread per quarter metre of rise: StairNarrow (Rise 1) has 4, StairSteep (Rise 2)
            // has 8, StairHalf (0.5) has 2.
            var steps = Steps(def);
            // Per-step rise and run. For StairNarrow these are 0.25 and 0.5.
            var tread = def.Rise / steps;
            var going = def.Run / steps;
            // Tread i is a 0.1-thick board centred 0.05 below i × tread, so its top is at step
            // height. Its width along the run is going + 0.06, which overlaps its neighbours.
            // Example for StairNarrow: i = 1 sits at y 0.2, z 0.75, and i = 4 at y 0.95, z -0.75.
            // Loose wobble for i = 1 is (37 % 11 - 5) × 1.3 = -1.3°.
            for (int i = 1; i <= steps; i++)
            {
                var center = new Vector3(0f, i * tread - 0.05f, def.Run / 2f - (i - 0.5f) * going);
                Board(parent, material, center, Vector3.left, Vector3.down, def.Width, going + 0.06f, 0.1f, Wobble(loose, i));
            }

            // Two stringers along the edges, under the treads.
            var slant = Mathf.Sqrt(def.Run * def.Run + def.Rise * def.Rise);
            // Unit vector down the slope, from the top edge toward the foot at +z.
            var forward = new Vector3(0f, -def.Rise, def.Run) / slant;
            // Perpendicular to forward, pointing up and out of the slope; the dot product Rise·Run
            // - Run·Rise is zero.
            var normal = new Vector3(0f, def.Run, def.Rise) / slant;
            // Stringer breadth: 0.3 for a one-metre stair, and capped at 0.5 for a two-metre one.
            var thickness = Mathf.Min(0.5f, def.Width * 0.3f);
            foreach (var edge in new[] { -1f, 1f })
            {
                // Each stringer sits 0.02 inside its edge at mid-height and 0.02 below the slope,
                // so it stays under the treads.
                var center = new Vector3(edge * (def.Width / 2f - thickness / 2f - 0.02f), def.Rise / 2f, 0f) - normal * 0.02f;
                // slant + 0.1 lets each end overhang by 0.05. StairNarrow's slant is √5, about
                // 2.24. Stringers use their own wobble indices, scaled down.
                Board(parent, material, center, forward, normal, slant + 0.1f, thickness, 0.14f, Wobble(loose, edge > 0 ? 20 : 21) * 0.3f);
            }
        }

        private static void StairBody(Transform root, WayDef def, string colliderTag)
        {
            // One sloped collider from the foot to TopLift above the top edge.
            var from = new Vector3(0f, 0f, def.Run / 2f);
            // The top end lies TopLift above the top edge, which makes the ramp slightly steeper
            // than the treads (see RampAngle).
            var to = new Vector3(0f, def.Rise + TopLift, -def.Run / 2f);
            var length = Vector3.Distance(from, to);
            var along = (to - from) / length;
            // Perpendicular to the ramp direction: (0, Run, Rise+TopLift) dotted with (0,
            // Rise+TopLift, -Run) is zero.
            var normal = new Vector3(0f, def.Run, def.Rise + TopLift).normalized;
            // The centre is pushed 0.05 along the normal, so the upper face of the 0.1-thick box
            // lies on the foot-to-top line.
            Solid(root, "km_ramp", (from + to) / 2f - normal * 0.05f,
                new Vector3(def.Width, 0.1f, length), Quaternion.LookRotation(along, normal), colliderTag);
            // Snap points sit at the four corners of the foot and the top edge. The top ones are
            // at Rise, not at the lifted ramp end.
            var half = def.Width / 2f;
            Snap(root, "$hud_snappoint_bottom 1", new Vector3(-half, 0f, def.Run / 2f));
            Snap(root, "$hud_snappoint_bottom 2", new Vector3(half, 0f, def.Run / 2f));
            Snap(root, "$hud_snappoint_top 1", new Vector3(-half, def.Rise, -def.Run / 2f));
            Snap(root, "$hud_snappoint_top 2", new Vector3(half, def.Rise, -def.Run / 2f));
        }

        private static void LadderLook(Transform parent, Material material, bool loose)
        {
            // Rails stand at x = ±0.42, 0.1 wide and 0.09 thick. Their wobble is scaled down so
            // the rails stay nearly upright.
            foreach (var edge in new[] { -1f, 1f })
                Board(parent, material, new Vector3(edge * LadderRail, 1.45f, 0f), Vector3.up, Vector3.right, LadderTop, 0.1f, 0.09f, Wobble(loose, edge > 0 ? 30 : 31) * 0.2f);
            // Nine rungs, 0.3 apart, from 0.3 up to 2.7.
            foreach (var i in Enumerable.Range(1, 9))
                Board(parent, material, new Vector3(0f, i * 0.3f, 0f), Vector3.left, Vector3.down, 0.84f, 0.07f, 0.06f, Wobble(loose, i));
        }

        /// <summary>The ladder body: a climb zone from the foot to the top and one at rail height back down to the foot.</summary>
        private static void LadderBody(Transform root, string colliderTag)
        {
            // Where climbing up ends: 2.12 high and 0.75 back on -z, turned 180° to face along -z.
            var finish = Target(root, "km_top", new Vector3(0f, 2.12f, -0.75f), 180f);
            // Where climbing down ends: just above the ground, 0.8 forward on +z, facing +z.
            var start = Target(root, "km_foot", new Vector3(0f, 0.05f, 0.8f), 0f);
            // The climb-up zone fills 0 to 2 m of height and 1 m of width, and sends the player to
            // km_top.
            Grip(Solid(root, "km_ladder_up", new Vector3(0f, 1f, 0f), new Vector3(1f, LadderHeight, 0.14f), Quaternion.identity, colliderTag), "$km_ladder_up", finish);
            // The climb-down zone covers the rails from 2.0 to 2.9, above the up zone without
            // overlapping it, and returns the player to km_foot.
            Grip(Solid(root, "km_ladder_down", new Vector3(0f, 2.45f, 0f), new Vector3(1f, 0.9f, 0.14f), Quaternion.identity, colliderTag), "$km_ladder_down", start);
            // Snap points at the foot and at LadderHeight, at the ladder's outer width of ±0.5.
            Snap(root, "$hud_snappoint_bottom 1", new Vector3(-0.5f, 0f, 0f));
            Snap(root, "$hud_snappoint_bottom 2", new Vector3(0.5f, 0f, 0f));
            Snap(root, "$hud_snappoint_top 1", new Vector3(-0.5f, LadderHeight, 0f));
            Snap(root, "$hud_snappoint_top 2", new Vector3(0.5f, LadderHeight, 0f));
        }

        private static void JettyLook(Transform parent, Material material, bool loose)
        {
            // Eight deck boards, 0.24 wide at 0.25 spacing, spanning z -0.875 to 0.875 and 2 m
            // across x, laid just under JettyTop.
            foreach (var row in Enumerable.Range(0, 8))
                Board(parent, material, new Vector3(0f, 0.057f, -0.875f + 0.25f * row), Vector3.left, Vector3.down, 2f, 0.24f, 0.08f, Wobble(loose, row));
            // -0.103, so the piles start 0.2 under the deck top.
            const float under = JettyTop - 0.2f; // piles run from under the deck down to JettyDepth
            foreach (var edge in new[] { -0.7f, 0.7f })
            {
                // Two bearers along z under the deck, at x = ±0.7.
                Board(parent, material, new Vector3(edge, JettyTop - 0.14f, 0f), Vector3.forward, Vector3.down, 2f, 0.14f, 0.12f, Wobble(loose, edge > 0 ? 40 : 41) * 0.3f);
                // Four piles at x ±0.7, z ±0.85. Each is under + JettyDepth = 3.897 long, centred
                // at -2.0515, so it reaches down to -4.
                foreach (var side in new[] { -0.85f, 0.85f })
                    Board(parent, material, new Vector3(edge, (under - JettyDepth) / 2f, side), Vector3.up, Vector3.right, under + JettyDepth, 0.22f, 0.22f, Wobble(loose, side > 0 ? 42 : 43) * 0.2f);
            }
        }

        private static void JettyBody(Transform root, string colliderTag)
        {
            // Walkable deck: 2 × 2, and 0.1 thick with its top at JettyTop.
            Solid(root, "km_deck", new Vector3(0f, JettyTop - 0.05f, 0f), new Vector3(2f, 0.1f, 2f), Quaternion.identity, colliderTag);
            const float under = JettyTop - 0.2f; // piles run from under the deck down to JettyDepth
            // One collider per visible pile with the same centre and length, so the jetty rests on
            // its piles.
            foreach (var edge in new[] { -0.7f, 0.7f })
                foreach (var side in new[] { -0.85f, 0.85f })
                    Solid(root, "km_pile", new Vector3(edge, (under - JettyDepth) / 2f, side), new Vector3(0.22f, under + JettyDepth, 0.22f), Quaternion.identity, colliderTag);
            // Corner snaps at deck level at ±1 on both axes, so squares join edge to edge.
            Snap(root, "$hud_snappoint_corner 1", new Vector3(-1f, 0f, 1f));
            Snap(root, "$hud_snappoint_corner 2", new Vector3(1f, 0f, 1f));
            Snap(root, "$hud_snappoint_corner 3", new Vector3(-1f, 0f, -1f));
            Snap(root, "$hud_snappoint_corner 4", new Vector3(1f, 0f, -1f));
        }

        // ------------------------------------------------------------- ladder

        /// <summary>A climb zone with its hover name and the place it takes the player to.</summary>
        private static void Grip(GameObject zone, string name, Transform target)
        {
            // Adds the game's Ladder component to the zone object. The zone's collider is what the
            // player uses.
            var ladder = zone.AddComponent<Ladder>();
            ladder.m_name = name;
            // The target's position and rotation are where the player is set down.
            ladder.m_targetPos = target;
            // The player can use the zone from up to 2.2 away.
            ladder.m_useDistance = 2.2f;
        }

        /// <summary>A named child transform used only as a ladder's stopping position (rotation = direction of travel).</summary>
        private static Transform Target(Transform root, string name, Vector3 position, float yaw)
        {
            // An empty object that only marks a position and facing.
            var target = new GameObject(name) { layer = root.gameObject.layer };
            target.transform.SetParent(root, false);
            target.transform.localPosition = position;
            // Only yaw is set; 180 turns the facing to -z.
            target.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            return target.transform;
        }

        /// <summary>A named, tagged collider; `size` is in the body's own axes before the rotation.</summary>
        internal static GameObject Solid(Transform root, string name, Vector3 center, Vector3 size, Quaternion rotation, string tag)
        {
            // Inherits the root's layer.
            var solid = new GameObject(name) { layer = root.gameObject.layer };
            solid.transform.SetParent(root, false);
            solid.transform.localPosition = center;
            solid.transform.localRotation = rotation;
            // The tag passed in, which is the one Strip found, so the new colliders are tagged
            // like the stair's own.
            solid.tag = tag;
            // Only size is set; the box's centre is the object's position, and its axes follow the
            // given rotation.
            solid.AddComponent<BoxCollider>().size = size;
            return solid;
        }

        /// <summary>A named snap point, inactive like the game's own.</summary>
        internal static void Snap(Transform root, string name, Vector3 position)
        {
            var point = new GameObject(name) { layer = root.gameObject.layer };
            point.transform.SetParent(root, false);
            point.transform.localPosition = position;
            // The snappoint tag is what marks the object as a snap point.
            point.tag = "snappoint";
            // Left inactive, as the game's own snap points are.
            point.SetActive(false);
        }

        // ------------------------------------------------------------- hall pieces

        /// <summary>A hall piece cloned from its template, or the charm where it has none.</summary>
        private static void AddHall(HallDef def)
        {
            // Looked up by the def's wood key.
            var wood = Orchard.Wood(def.Wood);
            // The only HallDef without a Template is the Rönnkors.
            if (def.Template == null)
            {
                AddCharm(def, wood);
                return;
            }

            // The hall piece keeps its fixed Id as the prefab name.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(def.Id, def.Template);
            if (!prefab || !prefab.GetComponent<Piece>())
            {
                Jotunn.Logger.LogError($"Obstholz: Vorlage {def.Template} für {def.Id} fehlt");
                return;
            }
            // Tinted with the wood's ItemTint. No wood is passed, so no Paint is applied.
            Recolour(prefab, wood.ItemTint, def.Id);
            // Priced from def.Cost as listed, at the default Workbench.
            AddPiece(prefab, def.Id, wood, def.Cost);
        }

        /// <summary>The Rönnkors: the mistletoe piece with its model replaced by a board cross and a berry umbel,
        /// a small collider, wall-mounted, with its own comfort group.</summary>
        private static void AddCharm(HallDef def, OrchardWood wood)
        {
            // The mistletoe piece supplies the Piece and WearNTear that get reused.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(def.Id, "piece_mistletoe");
            var piece = prefab ? prefab.GetComponent<Piece>() : null;
            var wear = prefab ? prefab.GetComponent<WearNTear>() : null;
            // Also needs the plank mesh, because the cross is built from Board.
            if (!piece || !wear || !cube)
            {
                Jotunn.Logger.LogError($"Obstholz: Vorlage piece_mistletoe für {def.Id} fehlt oder ist unvollständig");
                return;
            }

            Models.RemoveOriginal(prefab);
            // Fresh plank in the wood's tint, without Base, so the wood's Paint is not applied.
            var tint = Visuals.Tinted(PlankNew, wood.Tint);
            var cross = new GameObject("km_cross") { layer = prefab.layer };
            cross.transform.SetParent(prefab.transform, false);
            // Upright bar, 0.42 long.
            Board(cross.transform, tint, new Vector3(0f, 0f, 0.03f), Vector3.up, Vector3.forward, 0.42f, 0.04f, 0.035f, 0f);
            // Crossbar, 0.28 long, 0.07 above the middle and a little further forward so it sits
            // in front of the upright.
            Board(cross.transform, tint, new Vector3(0f, 0.07f, 0.05f), Vector3.right, Vector3.forward, 0.28f, 0.04f, 0.035f, 0f);
            // A small red-tinted block over the crossing, in front of the crossbar.
            Board(cross.transform, Visuals.Tinted(PlankNew, new Color(2.2f, 0.3f, 0.25f)), new Vector3(0f, 0.07f, 0.052f), Vector3.right, Vector3.forward, 0.045f, 0.052f, 0.045f, 0f);
            // A berry umbel below the cross.
            Models.Attach(prefab.transform, Make.Model("berry_umbel", 1f, new[] { ("berry", "D9541E"), ("stem", "6B4A2A") }), new Vector3(0f, -0.13f, 0.08f), Quaternion.identity, 1f, false);

            // Every collider on the clone goes, including any on the attached model.
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
            // A child named "collider" is removed as a whole object.
            var colliderChild = prefab.transform.Find("collider");
            if (colliderChild) UnityEngine.Object.DestroyImmediate(colliderChild.gameObject);

            // One small box around the cross and berries, 0.32 wide, 0.5 high and 0.1 deep.
            var trigger = new GameObject("km_collider") { layer = prefab.layer };
            trigger.transform.SetParent(prefab.transform, false);
            var box = trigger.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.02f, 0.05f);
            box.size = new Vector3(0.32f, 0.5f, 0.1f);

            // Comfort 1 in CharmGroup, with no separate comfort object.
            piece.m_comfort = CharmComfort;
            piece.m_comfortGroup = CharmGroup;
            piece.m_comfortObject = null;
            // The piece is allowed outside ceilings but not on floors.
            piece.m_inCeilingOnly = false;
            piece.m_notOnFloor = true;
            // Health 40.
            wear.m_health = 40f;

            // Priced from def.Cost, in the Rowan wood's category.
            AddPiece(prefab, def.Id, wood, def.Cost);
        }
    }
}
