/*
 * Defines four upgradable forge tools, registers them as items crafted at the black forge and ties
 * their recipes back to the tool data. AddTool builds each item from a vanilla template,
 * overwrites its stats, either attaches a new model or repaints the texture, and renders an icon.
 * Map records a recipe and its requirement objects. Resolve repeats that mapping from ObjectDB
 * whenever Jotunn reports items registered. TryCost and TryStation turn recorded recipe and
 * requirement objects into level-dependent amounts and station levels taken from ForgeTool.
 * Tooltip and the level curves describe what each level gives, and ForgeLook holds the two pickaxe
 * painters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Elvatec.Content.Biomes;
using UnityEngine;
using static Elvatec.Content.Biomes.Make;

namespace Elvatec.Content
{
    /// <summary>Forge tools: a pickaxe and a felling axe in flametal and in bloodgold.
    /// Each can be upgraded fifty times at the black forge; every level raises damage,
    /// yield, stamina saving and reach.</summary>
    internal static class Forge
    {
        // ------------------------------------------------------------------
        // The levels.

        public const int MaxLevel = 50;
        /// <summary>
        /// The first station steps and every rare-material charge fall on multiples of this.
        /// </summary>
        public const int MilestoneEvery = 10;

        /// <summary>Extra shatter radius per forge level, in metres.</summary>
        public const float ShatterPerLevel = 0.1f;
        public const int ShatterMaxPieces = 64;

        /// <summary>Damage factor for nearby trunks clipped by a felling axe's swing.</summary>
        public const float TreeAoeNeighborDamage = 0.5f;

        // The vanilla pickaxe also shatters nearby vein pieces, growing with its quality.
        public const float VanillaPickaxeShatterPerLevel = 0.3f;
        /// <summary>
        /// Starting piece count for the vanilla pickaxe, raised by VanillaPickaxeShatterPieces.
        /// </summary>
        public const int VanillaPickaxeShatterMaxPieces = 8;

        // ------------------------------------------------------------------
        // Durability gained per level.

        public const float DurabilityPerLevel = 50f;

        /// <summary>
        /// Copied onto every particle scaler of a tool in AddTool, together with GlowPerLevel.
        /// </summary>
        public const int GlowAfterLevel = 9;
        public const float GlowPerLevel = 0.02f;

        // Prefab names of the tools.
        public const string PickaxeFlametal = "KM_PickaxeFlametal";
        public const string AxeFlametal = "KM_AxeFlametal";
        public const string PickaxeBloodgold = "KM_PickaxeBloodgold";
        public const string AxeBloodgold = "KM_AxeBloodgold";

        /// <summary>The two forge metals.</summary>
        public const string Flametal = "FlametalNew";

        /// <summary>
        /// These are item prefab names used as requirement resources, so the bloodgold tools
        /// require the prefab named Gold.
        /// </summary>
        public const string Bloodgold = "Gold";

        public const string Station = "blackforge";

        /// <summary>
        /// Flametal tools need station level 4 from tool level 10, 5 from level 20 and 6 from level
        /// 30. Below level 10 their StationLevel of 3 applies.
        /// </summary>
        private static readonly (int level, int station)[] FlametalSteps =
        {
            (MilestoneEvery, 4),
            (2 * MilestoneEvery, 5),
            (3 * MilestoneEvery, 6),
        };

        /// <summary>
        /// Bloodgold tools need station level 5 from tool level 10 and 6 from level 25, on top of a
        /// base of 4.
        /// </summary>
        private static readonly (int level, int station)[] BloodgoldSteps =
        {
            (MilestoneEvery, 5),
            (25, 6),
        };

        // ------------------------------------------------------------------

        public static readonly ForgeTool[] Tools =
        {
            new ForgeTool
            {
                // The pickaxes carry ShatterBase and a painter. The axes carry a Model instead, so
                // AddTool replaces their mesh rather than repainting it.
                Id = PickaxeFlametal,
                NameEn = "Flametal pickaxe",
                Kind = ForgeKind.Pickaxe,
                CloneFrom = "PickaxeBlackMetal",
                DescEn = "Eldhacka – a pick whose head never quite cools. It bites deeper than"
                       + " black metal and wastes less of the vein. A black forge is never done"
                       + " with it: fifty times it can be drawn out again, and each time it"
                       + " strikes harder, tires you less, brings more ore and stone out of the"
                       + " rock and cracks a wider ring of it around the blow.",
                ToolTier = 4,
                Damage = 70f, DamagePerLevel = 2f, SideDamage = 50f,
                Durability = 300f,
                Stamina = 14f,
                YieldBase = 1.10f, YieldTop = 6.00f,
                StaminaSaveTop = 0.40f,
                ShatterBase = 0.4f,
                Metal = Flametal, MetalCraft = 24, Wood = "Blackwood", WoodCraft = 6,
                Rare = "MoltenCore", RareCraft = 1,
                MetalBase = 3f, MetalCurve = 0.05f,
                WoodBase = 2f, WoodCurve = 0.02f,
                RarePerMilestone = 1, StationLevel = 3, StationSteps = FlametalSteps,
                Look = "flametal",
                Paint = new FaunaLook.Painter(ForgeLook.Flametal),
            },
            new ForgeTool
            {
                Id = AxeFlametal,
                NameEn = "Flametal felling axe",
                Kind = ForgeKind.Axe,
                CloneFrom = "AxeIron",
                DescEn = "Eldyxa – a woodsman's axe with an edge that glows like the last coal in"
                       + " the hearth. A tool, not a weapon: it fells faster than any war axe and"
                       + " leaves less in splinters. A black forge can draw it out fifty times;"
                       + " each time it cuts deeper, swings lighter and brings more wood out of"
                       + " the trunk. From level 5, a swing also clips nearby tree trunks;"
                       + " buildings are left alone.",
                ToolTier = 5,
                Damage = 100f, DamagePerLevel = 4f, SideDamage = 80f,
                Durability = 300f,
                Stamina = 14f,
                YieldBase = 1.10f, YieldTop = 6.00f,
                StaminaSaveTop = 0.40f,
                Metal = Flametal,
                MetalCraft = 20,
                Wood = "Blackwood", WoodCraft = 8,
                Rare = "MoltenCore",
                RareCraft = 1,
                MetalBase = 3f, MetalCurve = 0.05f,
                WoodBase = 2f, WoodCurve = 0.02f,
                RarePerMilestone = 1,
                StationLevel = 3, StationSteps = FlametalSteps,
                Model = Make.Model("felling_axe", 1f, ("head", "3A2A26"), ("edge", "FF8A2A"),
                                   ("rune", "FFC44A"), ("haft", "4A3A34"),
                                   ("grip", "7A3A22"), ("binding", "8A3A22")),
            },
            new ForgeTool
            {
                Id = PickaxeBloodgold,
                NameEn = "Bloodgold pickaxe",
                Kind = ForgeKind.Pickaxe,
                CloneFrom = "PickaxeBlackMetal",
                DescEn = "Blodhacka – bloodgold remembers that it once lived, and it is"
                       + " hungry. This pick cracks even a petrified gammeltroll without"
                       + " ember charges. A black forge can feed it fifty times; in the end"
                       + " one blow shatters the rock for strides around and leaves hardly"
                       + " a crumb of ore behind.",
                ToolTier = 6,
                Damage = 85f, DamagePerLevel = 2f, SideDamage = 60f,
                Durability = 400f,
                Stamina = 14f,
                YieldBase = 1.25f, YieldTop = 6.15f,
                StaminaSaveTop = 0.50f,
                ShatterBase = 0.6f,
                Metal = Bloodgold, MetalCraft = 24, Wood = "Frostwood", WoodCraft = 10,
                Rare = "FrostCore", RareCraft = 2,
                MetalBase = 3f, MetalCurve = 0.06f,
                WoodBase = 2f, WoodCurve = 0.02f,
                RarePerMilestone = 1, StationLevel = 4, StationSteps = BloodgoldSteps,
                Look = "bloodgold",
                Paint = new FaunaLook.Painter(ForgeLook.Bloodgold),
            },
            new ForgeTool
            {
                Id = AxeBloodgold,
                NameEn = "Bloodgold felling axe",
                Kind = ForgeKind.Axe,
                CloneFrom = "AxeIron",
                DescEn = "Blodyxa – a woodsman's axe of bloodgold with a blood-red rune. A tool,"
                       + " not a weapon. The trees of the Deep North give it everything they"
                       + " have. A black forge can feed it fifty times; in the end one blow"
                       + " splits a trunk and hardly a chip of wood is lost. From level 5, a"
                       + " swing also clips nearby tree trunks; buildings are left alone.",
                ToolTier = 5,
                Damage = 120f, DamagePerLevel = 4f, SideDamage = 100f,
                Durability = 400f,
                Stamina = 14f,
                YieldBase = 1.25f, YieldTop = 6.15f,
                StaminaSaveTop = 0.50f,
                Metal = Bloodgold,
                MetalCraft = 20,
                Wood = "Frostwood", WoodCraft = 12,
                Rare = "FrostCore",
                RareCraft = 2,
                MetalBase = 3f, MetalCurve = 0.06f,
                WoodBase = 2f, WoodCurve = 0.02f,
                RarePerMilestone = 1,
                StationLevel = 4, StationSteps = BloodgoldSteps,
                Model = Make.Model("felling_axe", 1f, ("head", "B08A32"), ("edge", "E6C870"),
                                   ("rune", "B01A1A"), ("haft", "BDB29A"),
                                   ("grip", "6A1E1E"), ("binding", "A07828")),
            },
        };

        /// <summary>
        /// Looks tools up by the token AddTool stores as the item's shared name, which is "$" plus
        /// Token of the Id.
        /// </summary>
        private static readonly Dictionary<string, ForgeTool> ByName =
            Tools.ToDictionary(t => "$" + ContentLoader.Token(t.Id));

        /// <summary>
        /// Looks tools up by the stable hash of the prefab name. ToDictionary throws if two tools
        /// share an Id or a hash.
        /// </summary>
        private static readonly Dictionary<int, ForgeTool> ByHash =
            Tools.ToDictionary(t => t.Id.GetStableHashCode());

        /// <summary>Cost hooks: the exact requirement objects and their slot, mapped
        /// back to the tool once recipes and items have resolved.</summary>
        private static readonly Dictionary<Piece.Requirement, (ForgeTool tool, ForgeSlot slot)> Requirements = new();

        /// <summary>
        /// Keyed by object identity, as Requirements is, so only recipe instances that were passed
        /// to Map can be found.
        /// </summary>
        private static readonly Dictionary<Recipe, ForgeTool> Recipes = new();

        /// <summary>
        /// Keeps Resolve from being subscribed twice when Register runs more than once.
        /// </summary>
        private static bool subscribed;

        /// <summary>
        /// After clamping, level 1 gives 0 and each further level adds 0.2 m, capped at 4 m from
        /// level 21. For example, level 5 gives 0.8 m.
        /// </summary>
        public static float TreeRadius(int level)
        {
            level = Mathf.Clamp(level, 1, MaxLevel);
            return Mathf.Min(4f, Mathf.Max(0, level - 1) * 0.2f);
        }

        /// <summary>
        /// Trees per swing: 1 at level 1, 2 for levels 2–9, 3 for 10–24, 4 for 25–49, and 5 only at
        /// level 50.
        /// </summary>
        public static int TreeLimit(int level)
        {
            level = Mathf.Clamp(level, 1, MaxLevel);
            if (level < 2) return 1;
            if (level < 10) return 2;
            if (level < 25) return 3;
            return level < MaxLevel ? 4 : 5;
        }

        /// <summary>
        /// Adds 0.3 m per level above the first, so level 1 gives nothing and level 4 gives 0.9 m.
        /// </summary>
        public static float VanillaPickaxeShatter(int level) =>
            Mathf.Max(0, Mathf.Clamp(level, 1, MaxLevel) - 1) * VanillaPickaxeShatterPerLevel;

        /// <summary>Pieces shattered by a vanilla pickaxe: eight, plus two for every
        /// level above four.</summary>
        public static int VanillaPickaxeShatterPieces(int level) =>
            VanillaPickaxeShatterMaxPieces + 2 * Mathf.Max(0, Mathf.Clamp(level, 1, MaxLevel) - 4);

        /// <summary>
        /// Returns null when the item, its shared data or its name is missing, or when the name is
        /// not in ByName.
        /// </summary>
        public static ForgeTool Find(ItemDrop.ItemData item) =>
            item?.m_shared?.m_name is string name && ByName.TryGetValue(name, out var tool) ? tool : null;

        /// <summary>
        /// A hash of 0 is treated as no prefab.
        /// </summary>
        public static ForgeTool Find(int prefabHash) =>
            prefabHash != 0 && ByHash.TryGetValue(prefabHash, out var tool) ? tool : null;

        /// <summary>
        /// Linear search by exact prefab name. Resolve uses it with a recipe's item name.
        /// </summary>
        public static ForgeTool Get(string id) =>
            Array.Find(Tools, t => t.Id == id);

        /// <summary>
        /// Succeeds only for requirement objects recorded by Map, and the amount then comes from
        /// ForgeTool.Cost for the recorded slot and level. Otherwise it returns false with amount
        /// 0.
        /// </summary>
        public static bool TryCost(Piece.Requirement requirement, int level, out int amount)
        {
            if (requirement is not null && Requirements.TryGetValue(requirement, out var entry))
            {
                amount = entry.tool.Cost(entry.slot, level);
                return true;
            }

            amount = 0;
            return false;
        }

        /// <summary>
        /// Works the same way for recipes and returns the station level that the given tool level
        /// requires.
        /// </summary>
        public static bool TryStation(Recipe recipe, int level, out int station)
        {
            if (recipe != null && Recipes.TryGetValue(recipe, out var tool))
            {
                station = tool.Station(level);
                return true;
            }

            station = 0;
            return false;
        }

        /// <summary>English rows for the tooltip: tool names and the level lines.</summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            foreach (var tool in Tools)
            {
                english[ContentLoader.Token(tool.Id)] = tool.NameEn;
                english[ContentLoader.Token(tool.Id) + "_desc"] = tool.DescEn;
            }

            // Keys are stored without the $ that Tooltip puts in front of them. km_forge_tree_aoe
            // holds a {0} placeholder that Tooltip fills with the tree limit.
            english["km_forge_level"] = "Deep-forged";
            english["km_forge_yield_ore"] = "Ore and stone";
            english["km_forge_yield_wood"] = "Wood from trees";
            english["km_forge_stamina"] = "Swing stamina";
            english["km_forge_shatter"] = "Shatters rock within";
            english["km_forge_vanilla_shatter"] = "Shatters nearby vein pieces within";
            english["km_forge_tree_aoe"] = "Fells up to {0} trees within";
            english["km_forge_next"] = "Next level needs black forge";
            english["km_forge_max"] = "The forge can do no more";
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator whatever the player's locale is.
        /// </summary>
        private static string Number(float value, string format) =>
            value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// For example, 1.5 gives ×1.5 and 2 gives ×2.
        /// </summary>
        public static string Times(float factor) => "×" + Number(factor, "0.##");

        /// <summary>The appended block for a forge tool; <paramref name="crafting"/>
        /// drops the next-level line.</summary>
        public static string Tooltip(ForgeTool tool, int level, bool crafting)
        {
            // Out-of-range levels are clamped, so level 0 shows as level 1.
            level = Mathf.Clamp(level, 1, MaxLevel);

            // For example, a flametal pickaxe at level 10 reads 10/50 and ×2.00, because 1.10 +
            // 0.1·9 = 2.00.
            var text = string.Format("\n\n$km_forge_level: <color=orange>{0}</color>/{1}", level, MaxLevel)
                     + "\n" + (tool.Kind == ForgeKind.Pickaxe ? "$km_forge_yield_ore" : "$km_forge_yield_wood")
                     + ": <color=orange>×" + Number(tool.Yield(level), "0.00") + "</color>";

            var stamina = tool.StaminaSave(level);
            // Level 1 saves nothing, and the threshold hides any value that would print as 0 %. A
            // flametal tool at level 25 shows −20 %, from 0.40·24/49.
            if (stamina >= 0.005f) text += "\n$km_forge_stamina: <color=orange>−" + Number(stamina * 100f, "0") + " %</color>";

            var shatter = tool.Shatter(level);
            // For axes this value is always 0, so only pickaxes with a ShatterBase show the line.
            if (shatter > 0f) text += "\n$km_forge_shatter: <color=orange>" + Number(shatter, "0.00") + " m</color>";

            var aoe = tool.TreeRadius(level);
            // The token is localised before string.Format so that the {0} in the translated text
            // can be filled. Axes at level 1 have radius 0 and show no line.
            if (aoe > 0f)
                text += "\n" + string.Format(Localization.instance.Localize("$km_forge_tree_aoe"), tool.TreeLimit(level))
                     + ": <color=orange>" + Number(aoe, "0.0") + " m</color>";

            // While crafting, the next-level line is left out. Otherwise it shows the station
            // level the next upgrade needs, or the maximum notice at level 50.
            if (!crafting)
                text += level < MaxLevel ? "\n<color=#9A9A9A>$km_forge_next " + tool.Station(level + 1) + "</color>"
                                         : "\n<color=#E8B45A>$km_forge_max</color>";

            return text;
        }

        /// <summary>Adds every tool and maps their recipes again whenever the items
        /// are registered.</summary>
        public static void Register()
        {
            // Each tool is registered inside its own try, so a failure leaves the other tools
            // registered.
            foreach (var tool in Tools)
            {
                try { AddTool(tool); }
                catch (Exception e) { Jotunn.Logger.LogError("Schmiede: " + tool.Id + " nicht registriert: " + e); }
            }

            if (!subscribed)
            {
                subscribed = true;
                // Both events run Resolve, which only adds or overwrites mappings.
                ItemManager.OnItemsRegistered += Resolve;
                ItemManager.OnItemsRegisteredFejd += Resolve;
            }
        }

        private static void AddTool(ForgeTool tool)
        {
            // Name and description are tokens, and AddTranslations supplies their English text.
            var config = new ItemConfig
            {
                Name = "$" + ContentLoader.Token(tool.Id),
                Description = "$" + ContentLoader.Token(tool.Id) + "_desc",
                CraftingStation = Station,
                MinStationLevel = tool.StationLevel,
            };
            // There is one requirement per ForgeSlot, using CraftAmount for level 1 and a
            // per-level amount of 1 in the config. Level-based amounts are exposed separately
            // through TryCost.
            foreach (ForgeSlot slot in Enum.GetValues(typeof(ForgeSlot)))
                config.AddRequirement(new RequirementConfig(tool.Item(slot), tool.CraftAmount(slot), 1, true));

            var item = new CustomItem(tool.Id, tool.CloneFrom, config);
            // A missing template stops here, so the tool is neither added nor mapped.
            if (!item.ItemPrefab)
            {
                Jotunn.Logger.LogError("Schmiede: Vorlage " + tool.CloneFrom + " für " + tool.Id + " fehlt");
                return;
            }

            var data = item.ItemDrop.m_itemData.m_shared;
            // Quality serves as the forge level, capped at MaxLevel.
            data.m_maxQuality = MaxLevel;
            data.m_toolTier = tool.ToolTier;
            data.m_weight = 2f;
            data.m_useDurability = true;
            data.m_maxDurability = tool.Durability;
            data.m_durabilityPerLevel = DurabilityPerLevel;
            data.m_equipStatusEffect = null;
            data.m_attack.m_attackStamina = tool.Stamina;

            // Pickaxes deal pickaxe damage with pierce as the side type, and axes deal chop with
            // slash. Only the main type grows per level, e.g. a flametal pickaxe at level 50 deals
            // 70 + 2·49 = 168.
            if (tool.Kind == ForgeKind.Pickaxe)
            {
                data.m_damages = new HitData.DamageTypes { m_pickaxe = tool.Damage, m_pierce = tool.SideDamage };
                data.m_damagesPerLevel = new HitData.DamageTypes { m_pickaxe = tool.DamagePerLevel };
            }
            else
            {
                data.m_damages = new HitData.DamageTypes { m_chop = tool.Damage, m_slash = tool.SideDamage };
                data.m_damagesPerLevel = new HitData.DamageTypes { m_chop = tool.DamagePerLevel };
                // The axe's secondary attack costs twice the primary stamina.
                data.m_secondaryAttack.m_attackStamina = tool.Stamina * 2f;
            }

            // A Model is attached under the "attach" child, or under the prefab root if there is
            // none. The template mesh is removed only if attaching succeeds. Tools without a Model
            // are repainted, and zero repainted slots is logged.
            if (tool.Model is not null)
            {
                if (Models.Attach(item.ItemPrefab.transform.Find("attach") ?? item.ItemPrefab.transform,
                                  tool.Model, new Vector3(0f, 0f, -0.12f), Quaternion.LookRotation(Vector3.right, Vector3.forward), 1f, false))
                    Models.RemoveOriginal(item.ItemPrefab);
            }
            else if (tool.Paint is not null && FaunaLook.Repaint(item.ItemPrefab, tool.Look, tool.Paint) == 0)
            {
                Jotunn.Logger.LogWarning("Schmiede: Textur von " + tool.Id + " nicht umgemalt");
            }

            // Inactive scalers are included.
            foreach (var scaler in item.ItemPrefab.GetComponentsInChildren<ParticleIntensityScaler>(true))
            {
                scaler.maxQuality = GlowAfterLevel;
                scaler.itemDropLevelMultiplier = GlowPerLevel;
            }

            // If no icon renders, the template's icons stay in place.
            var icon = Visuals.RenderIcon(item.ItemPrefab);
            if (icon) data.m_icons = new[] { icon };

            ItemManager.Instance.AddItem(item);

            // Maps the recipe right away. Resolve maps recipes found in ObjectDB again later.
            if (item.Recipe?.Recipe is { } recipe && recipe) Map(tool, recipe);
        }

        private static void Map(ForgeTool tool, Recipe recipe)
        {
            Recipes[recipe] = tool;

            // A null resource array is treated as empty.
            var resources = recipe.m_resources ?? Array.Empty<Piece.Requirement>();
            for (var i = 0; i < resources.Length; i++)
            {
                var requirement = resources[i];
                if (requirement is null) continue;

                var name = requirement.m_resItem ? requirement.m_resItem.name : null;
                ForgeSlot? slot = null;
                // A requirement whose item matches a slot's item gets that slot, and the last
                // matching slot wins. Without a match, a requirement in one of the first three
                // positions falls back to the slot with that numeric value.
                foreach (ForgeSlot candidate in Enum.GetValues(typeof(ForgeSlot)))
                    if (name == tool.Item(candidate)) slot = candidate;
                if (slot is null && i < 3) slot = (ForgeSlot)i;

                // Requirements with neither a match nor a fallback position stay unmapped, so
                // TryCost returns false for them.
                if (slot is not null) Requirements[requirement] = (tool, slot.Value);
            }
        }

        private static void Resolve()
        {
            try
            {
                var db = ObjectDB.instance;
                if (!db) return;

                foreach (var recipe in db.m_recipes)
                {
                    // Recipes are matched by the prefab name of the crafted item, so every
                    // ObjectDB recipe that makes a forge tool is mapped.
                    var tool = recipe && recipe.m_item ? Get(recipe.m_item.name) : null;
                    if (tool is not null) Map(tool, recipe);
                }
            }
            catch (Exception e)
            {
                // Mappings made before an exception are kept.
                Jotunn.Logger.LogWarning("Schmiede: Rezepte nicht zugeordnet: " + e);
            }
        }
    }

    /// <summary>
    /// Pickaxe painters: each pixel is classified by colour and recoloured according to its part,
    /// and u and v are not used.
    /// </summary>
    internal static class ForgeLook
    {
        private enum Part { Seam, Metal, Wrap, Wood }

        /// <summary>
        /// shine is where the brightest channel falls between 0.115 and 0.42, so 0.27 gives about
        /// 0.51.
        /// </summary>
        private static Part Classify(Color color, out float shine)
        {
            var value = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            shine = Mathf.InverseLerp(0.115f, 0.42f, value);

            // Near-black pixels are seams, grey ones metal, warm ones wood and deep red
            // ones the wrap.
            if (value < 0.07f) return Part.Seam;
            // The order of the tests matters. For example, (0.4, 0.2, 0.1) is wood and (0.4, 0.1,
            // 0.05) is wrap.
            if (color.g >= color.r) return Part.Metal;
            if (color.g >= color.r * 0.3f) return Part.Wood;
            return Part.Wrap;
        }

        private static float Luminance(Color color) => 0.299f * color.r + 0.587f * color.g + 0.114f * color.b;

        /// <summary>Flat tint, then a ramp in the value with a knee.</summary>
        private static Color Ramp(float shine, float knee, Color flat, Color mid, Color edge) =>
            shine < knee ? Color.Lerp(flat, mid, shine / knee)
                         : Color.Lerp(mid, edge, (shine - knee) / (1f - knee));

        public static Color Flametal(Color color, float u, float v)
        {
            switch (Classify(color, out var shine))
            {
                // Seams keep their original colour.
                case Part.Seam: return color;
                // Metal runs from a dark base to orange at the 0.20 knee and then to a bright gold
                // edge. Shine 0.1 lands halfway between the first two.
                case Part.Metal: return Ramp(shine, 0.20f, Hex("2E2220"), Hex("B8400E"), Hex("FFB648"));
                // The wrap is rebuilt from the red channel alone.
                case Part.Wrap: return new Color(color.r * 0.75f, color.r * 0.38f, color.r * 0.28f);
                default:
                    // Wood becomes grey by luminance and is then warmed. Channels above 1 are
                    // clamped when Paint converts back to Color32.
                    var wood = Luminance(color);
                    return new Color(wood * 1.25f, wood * 1.05f, wood * 0.95f);
            }
        }

        public static Color Bloodgold(Color color, float u, float v)
        {
            switch (Classify(color, out var shine))
            {
                case Part.Seam: return color;
                case Part.Metal: return Ramp(shine, 0.35f, Hex("A47A26"), Hex("D6AC44"), Hex("F6E3A0"));
                // Only red rises by 15%.
                case Part.Wrap: return new Color(color.r * 1.15f, color.g, color.b);
                default:
                    // The wood pales to a birch white.
                    var wood = Mathf.Clamp(Luminance(color) / 0.2f, 0.65f, 1.25f);
                    // Luminance 0.1 gives 0.5, which is raised to the floor of 0.65. Luminance
                    // 0.25 or more stays at 1.25.
                    return new Color(0.74f * wood, 0.70f * wood, 0.62f * wood);
            }
        }
    }
}
