/*
 * Sets up the kitchen content through Jotunn: English strings, four crafting pieces cloned from
 * vanilla prefabs (clay oven, quern, hunter's and harvest cauldron) and two items (seed pouch,
 * chef's hat). Each Add method clones a template, logs an error and skips the entry if the
 * template or its key component is missing, then retunes components, tints or swaps the model,
 * renders an icon and registers the result. The cauldron names set in AddPot are what BorrowsLevel
 * matches, and the Harmony postfix on CraftingStation.GetLevel uses that check to let those pots
 * report a nearby vanilla cauldron's level.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content
{

/// <summary>
/// Kochstationen (Lehmofen, Handmühle, Jäger- und Erntekessel) und
/// Werkzeuge (Saatbeutel, Kochmütze).
/// </summary>
static class Kitchen
{
    public const string SeedPouch = "KM_SeedPouch";
    /// <summary>
    /// Name of the pouch's own piece table; AddSeedPouch creates the table under this name and then
    /// looks it up by the same name, so both uses must match.
    /// </summary>
    public const string SeedPouchTable = "_KM_SeedPouchPieceTable";
    /// <summary>
    /// Hold pose and attack animation for the pouch, copied into its shared item data so planting
    /// plays the hammer swing.
    /// </summary>
    public const ItemDrop.ItemData.AnimationState HoldState = ItemDrop.ItemData.AnimationState.OneHanded;
    public const string PlantAnimation = "swing_hammer";
    public const string ChefHat = "KM_ChefHat";
    public const string ChefHatEffect = "KM_SE_ChefHat";
    public const int ChefHatCookingLevel = 10;
    /// <summary>
    /// Tokens are stored without the leading "$"; names prepend it, and BorrowsLevel compares
    /// against the "$"-prefixed literals, so a renamed token must be changed there too.
    /// </summary>
    public const string HunterToken = "km_piece_huntercauldron";
    public const string HarvestToken = "km_piece_harvestcauldron";
    /// <summary>
    /// Search radius in metres for the borrowed cauldron, matching the 10 metres stated in the
    /// cauldron descriptions.
    /// </summary>
    public const float BorrowRange = 10f;
    /// <summary>
    /// m_name of the vanilla cauldron; the custom pots get different names, so the level lookup
    /// never finds itself or the other pot.
    /// </summary>
    public const string CauldronName = "$piece_cauldron";

    /// <summary>
    /// Keys are the tokens without "$"; the indexer overwrites an existing key instead of throwing
    /// on duplicates.
    /// </summary>
    public static void AddTranslations(Dictionary<string, string> english)
    {
        english["km_piece_clayoven"] = "Clay oven";
        english["km_piece_clayoven_desc"] =
            "A small domed oven of clay and stone. Roasts nuts and roots, " +
            "dries fruit and mushrooms, renders fat and bakes flat cakes and " +
            "bread – long before you can build a stone oven. Feed it with " +
            "wood. Anything it can do, the stone oven can do too.";
        english[HunterToken] = "Hunter's cauldron";
        english["km_piece_huntercauldron_desc"] =
            "A cauldron rusted red by years of game over the fire. Stews, " +
            "roasts, sausages and fish – what is cooked here mainly fills your " +
            "health. Needs a fire beneath and cooks at the level of a cauldron " +
            "within 10 metres.";
        english[HarvestToken] = "Harvest cauldron";
        english["km_piece_harvestcauldron_desc"] =
            "A cauldron of yellow brass for grain, fruit, berries and honey. " +
            "Porridge, jam, soups and cakes – what is cooked here mainly fills " +
            "your stamina. Needs a fire beneath and cooks at the level of a " +
            "cauldron within 10 metres.";
        english["km_piece_quern"] = "Hand quern";
        english["km_piece_quern_desc"] =
            "Two round stones on an old stump. Grinds acorns, nuts, bark, " +
            "roots, seeds, salt and herbs into meal, flour and spice.";
        english["km_seedpouch"] = "Seed pouch";
        english["km_seedpouch_desc"] =
            "A leather pouch of seeds, nuts and stones of fruit. Plants berry " +
            "bushes, hazel and fruit trees anywhere they like to grow – no " +
            "cultivated ground needed – and they bear again after every harvest.";
        english["km_chefhat"] = "Chef's hat";
        english["km_chefhat_desc"] =
            "A tall white hat that Haldor swears he won from a southern cook. " +
            "Only sold to those who already know their way around a cauldron. " +
            "Cooking +20 while worn.";
        english["km_se_chefhat"] = "Chef's hat";
        english["km_se_chefhat_tooltip"] = "Cooking +20. You look like you know what you are doing.";
        english["km_msg_almond"] = "You found the almond! Luck is with you.";
    }

    /// <summary>
    /// Registriert Lehmofen, Handmühle und die beiden Kessel.
    /// </summary>
    public static void RegisterStations()
    {
        AddClayOven();
        AddQuern();
        // Cost tuples are (prefab name, amount) and are added as requirements in the given order.
        AddPot(
            "KM_piece_HunterCauldron", HunterToken,
            Biomes.Make.Rgb(1.5f, 0.62f, 0.5f),
            ("Tin", 6), ("DeerHide", 4));
        AddPot(
            "KM_piece_HarvestCauldron", HarvestToken,
            Biomes.Make.Rgb(1.45f, 1.2f, 0.45f),
            ("Copper", 6), ("Tin", 2), ("Honey", 2));
    }

    /// <summary>
    /// True für Station, die die Stufe vom Kochtopf in der Nähe ausleihen.
    /// </summary>
    public static bool BorrowsLevel(CraftingStation station)
    {
        // Unity's implicit bool rejects null and destroyed stations before m_name is read; the
        // match is by m_name only, so any station carrying these names borrows.
        return station
            && (station.m_name == "$km_piece_huntercauldron" ||
                station.m_name == "$km_piece_harvestcauldron");
    }

    /// <summary>
    /// Kessel: piece_cauldron klonen, Name setzen, am Kochtopf bauen und
    /// einfärben. Der GuidePoint fällt raus.
    /// </summary>
    private static void AddPot(
        string id, string token, Color tint,
        params (string, int)[] cost)
    {
        var prefab = PrefabManager.Instance.CreateClonedPrefab(id, "piece_cauldron");
        // One null-guarded path covers both a missing template and a clone without
        // CraftingStation, and the pot is then skipped entirely.
        var cauldron = prefab ? prefab.GetComponent<CraftingStation>() : null;
        if (!cauldron)
        {
            Jotunn.Logger.LogError(id + ": Vorlage piece_cauldron fehlt");
            return;
        }
        // This name is what BorrowsLevel and the GetLevel postfix key on.
        cauldron.m_name = "$" + token;
        DestroyChild(prefab, "GuidePoint");
        Visuals.Apply(prefab, tint);
        var piece = new PieceConfig
        {
            Name = "$" + token,
            Description = "$" + token + "_desc",
            PieceTable = PieceTables.Hammer,
            CraftingStation = "piece_cauldron"
        };
        foreach (var (item, amount) in cost)
        {
            piece.AddRequirement(item, amount);
        }
        var entity = new CustomPiece(prefab, false, piece);
        var icon = Visuals.RenderIcon(prefab);
        entity.Piece.m_icon = icon;
        // The same rendered icon goes on the piece and the station so build menu and crafting
        // panel both show the tinted pot.
        cauldron.m_icon = icon;
        PieceManager.Instance.AddPiece(entity);
    }

    private static void AddClayOven()
    {
        var prefab = PrefabManager.Instance.CreateClonedPrefab("KM_piece_ClayOven", "piece_oven");
        var oven = prefab ? prefab.GetComponent<CookingStation>() : null;
        if (!oven)
        {
            Jotunn.Logger.LogError("Lehmofen: Vorlage piece_oven fehlt");
            return;
        }
        // Scaling the root shrinks the model, colliders and child effects together to 72 %.
        prefab.transform.localScale = Vector3.one * 0.72f;
        oven.m_name = "$km_piece_clayoven";
        // Empties the conversions inherited from the stone oven; with an empty list the clay oven
        // converts nothing until entries are added.
        oven.m_conversion.Clear();
        Visuals.Apply(prefab, Biomes.Make.Rgb(1.0f, 0.68f, 0.5f));
        var piece = new PieceConfig
        {
            Name = "$km_piece_clayoven",
            Description = "$km_piece_clayoven_desc",
            PieceTable = PieceTables.Hammer,
            CraftingStation = CraftingStations.Workbench
        };
        piece.AddRequirement("Stone", 12);
        piece.AddRequirement("Wood", 6);
        piece.AddRequirement("KM_Hazelnuts", 2);
        var entity = new CustomPiece(prefab, false, piece);
        entity.Piece.m_icon = Visuals.RenderIcon(prefab);
        PieceManager.Instance.AddPiece(entity);
    }

    private static void AddQuern()
    {
        var prefab = PrefabManager.Instance.CreateClonedPrefab("KM_piece_Quern", "piece_workbench");
        var table = prefab ? prefab.GetComponent<CraftingStation>() : null;
        if (!table)
        {
            Jotunn.Logger.LogError("Handmühle: Vorlage piece_workbench fehlt");
            return;
        }
        // Kein Dach, kein Feuer, keine Reparatur, keine Grundrezepte.
        table.m_name = "$km_piece_quern";
        table.m_craftRequireRoof = false;
        table.m_craftRequireFire = false;
        table.m_showBasicRecipies = false;
        table.m_canRepair = false;
        // Shrinks the station's range to 4 metres.
        table.m_rangeBuild = 4f;
        // Recipes made here train Cooking instead of the workbench's skill.
        table.m_craftingSkill = Skills.SkillType.Cooking;
        DestroyChild(prefab, "GuidePoint");
        var model = Biomes.Make.Model("quern", 1.3f, ("stone", "8C8A84"), ("wood", "6B4A2E"), ("flour", "E8E0CC"));
        // The workbench mesh is removed only when the new model attached, so a failed attach
        // leaves the old look instead of an invisible piece.
        if (Models.Attach(prefab.transform, model, Vector3.zero, Quaternion.identity))
        {
            Models.RemoveOriginal(prefab);
        }
        var solid = prefab.transform.Find("collider")?.GetComponent<BoxCollider>();
        if (solid)
        {
            var size = Models.Size(model);
            // Resetting the collider's transform makes center and size plain prefab-local units; a
            // model size of (1, 0.8, 1) gives a 0.8 × 0.8 × 0.8 box centred at y 0.4, resting on
            // the ground.
            solid.transform.localPosition = Vector3.zero;
            solid.transform.localRotation = Quaternion.identity;
            solid.transform.localScale = Vector3.one;
            solid.center = new Vector3(0, size.y / 2, 0);
            solid.size = new Vector3(size.x * 0.8f, size.y, size.z * 0.8f);
        }
        var piece = new PieceConfig
        {
            Name = "$km_piece_quern",
            Description = "$km_piece_quern_desc",
            PieceTable = PieceTables.Hammer,
            CraftingStation = CraftingStations.Workbench
        };
        piece.AddRequirement("Stone", 10);
        piece.AddRequirement("Wood", 4);
        piece.AddRequirement("Resin", 2);
        var entity = new CustomPiece(prefab, false, piece);
        var icon = Visuals.RenderIcon(prefab);
        entity.Piece.m_icon = icon;
        table.m_icon = icon;
        PieceManager.Instance.AddPiece(entity);
    }

    private static void DestroyChild(GameObject prefab, string name)
    {
        // Find with a plain name only searches direct children.
        var child = prefab.transform.Find(name);
        if (child)
        {
            // DestroyImmediate removes the child at once; Destroy would defer it, so the later
            // tint and icon render in AddPot would still see it.
            Object.DestroyImmediate(child.gameObject);
        }
    }

    /// <summary>
    /// Werkzeuge: der Saatbeutel (Cultivator-Vorlage mit eigener Bauliste)
    /// und die Kochmütze (Julmützen-Vorlage, Cooking +20 beim Tragen).
    /// </summary>
    public static void RegisterTools()
    {
        AddSeedPouch();
        AddChefHat();
    }

    private static void AddSeedPouch()
    {
        // The table must exist before the item's build list is pointed at it; CanRemovePieces
        // false stops the pouch from deconstructing.
        PieceManager.Instance.AddPieceTable(new CustomPieceTable(SeedPouchTable,
            new PieceTableConfig { CanRemovePieces = false }));
        var config = new ItemConfig
        {
            Name = "$km_seedpouch",
            Description = "$km_seedpouch_desc",
            CraftingStation = CraftingStations.Workbench
        };
        config.AddRequirement("DeerHide", 2);
        config.AddRequirement("KM_Hazelnuts", 3);
        var entity = new CustomItem(SeedPouch, "Cultivator", config);
        // A missing Cultivator template leaves ItemPrefab null, and the pouch is not registered.
        if (!entity.ItemPrefab)
        {
            Jotunn.Logger.LogError("Saatbeutel: Vorlage Cultivator fehlt");
            return;
        }
        var shared = entity.ItemDrop.m_itemData.m_shared;
        // Replaces the cultivator's piece table, so the pouch offers only the pieces of its own
        // table.
        shared.m_buildPieces = PieceManager.Instance.GetPieceTable(SeedPouchTable);
        // Without durability the pouch never wears out.
        shared.m_useDurability = false;
        shared.m_weight = 0.5f;
        shared.m_animationState = HoldState;
        shared.m_attack.m_attackAnimation = PlantAnimation;
        shared.m_attachOverride = ItemDrop.ItemData.ItemType.Misc;
        // The model goes under the "attach" child when present, the part shown in hand, otherwise
        // under the root.
        var attach = entity.ItemPrefab.transform.Find("attach") ?? entity.ItemPrefab.transform;
        var model = Biomes.Make.Model("seed_pouch", 1.3f,
            ("leather", "7A5232"), ("string", "C8B48A"), ("seed", "8B5A2B"));
        if (Models.Attach(attach, model, Vector3.zero, Quaternion.identity))
        {
            Models.RemoveOriginal(entity.ItemPrefab);
        }
        var pouchIcon = Visuals.RenderIcon(entity.ItemPrefab);
        // The cultivator's icons stay when rendering fails.
        if (pouchIcon)
        {
            shared.m_icons = new[] { pouchIcon };
        }
        ItemManager.Instance.AddItem(entity);
    }

    private static void AddChefHat()
    {
        // The effect is created in code and registered before the hat so the equip reference below
        // points at a registered effect.
        var effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = ChefHatEffect;
        effect.m_name = "$km_se_chefhat";
        effect.m_tooltip = "$km_se_chefhat_tooltip";
        effect.m_skillLevel = Skills.SkillType.Cooking;
        effect.m_skillLevelModifier = Hugin.HatBonus;
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

        var config = new ItemConfig
        {
            Name = "$km_chefhat",
            Description = "$km_chefhat_desc"
        };
        var entity = new CustomItem(ChefHat, "HelmetYule", config);
        var prefab = entity.ItemPrefab;
        if (!prefab)
        {
            Jotunn.Logger.LogError("Kochmütze: Vorlage HelmetYule fehlt");
            return;
        }
        var shared = entity.ItemDrop.m_itemData.m_shared;
        // The stat effect is active only while the hat is equipped.
        shared.m_equipStatusEffect = effect;
        DressChefHat(prefab);
        var icon = Visuals.RenderIcon(prefab);
        // Item and effect icons are only replaced when the render succeeded; otherwise the effect
        // keeps no icon of its own.
        if (icon)
        {
            shared.m_icons = new[] { icon };
            effect.m_icon = icon;
        }
        // Two equipped items sharing this set name trigger the set effect; the effect object is
        // fetched now, so whatever GetStatusEffect returns at this moment is what the hat keeps.
        shared.m_setName = "km_familybusiness";
        shared.m_setSize = 2;
        shared.m_setStatusEffect = ContentLoader.GetStatusEffect("KM_SE_FamilyBusiness");
        ItemManager.Instance.AddItem(entity);
    }

    /// <summary>
    /// Setzt das Kochmützen-Modell auf die Krempe der Julmütze und entfernt
    /// deren Stoffsimulation.
    /// </summary>
    private static void DressChefHat(GameObject prefab)
    {
        // Searches inactive children too and only counts MeshFilter plus MeshRenderer pairs, so
        // skinned meshes are ignored; the first match wins.
        var filter = prefab.GetComponentsInChildren<MeshFilter>(true)
            .FirstOrDefault(f => f.sharedMesh && f.GetComponent<MeshRenderer>());
        if (!filter)
        {
            Jotunn.Logger.LogWarning("Kochmütze: kein Mesh in der Julmütze gefunden");
            return;
        }
        var mesh = filter.sharedMesh;
        var bounds = mesh.bounds;
        // Fallback brim point: bottom centre of the mesh bounds in mesh-local space.
        var brim = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        // Vertices can only be read from a readable mesh; otherwise the bounds-based point stays.
        if (mesh.isReadable)
        {
            // Takes the lowest 15 % of the height, e.g. min.y 0 and size.y 0.4 give a cutoff of
            // 0.06; averaging those vertices' x and z centres the brim even on a lopsided hat.
            var rim = mesh.vertices
                .Where(v => v.y < bounds.min.y + bounds.size.y * 0.15f)
                .ToList();
            if (rim.Count > 0)
            {
                brim = new Vector3(rim.Average(v => v.x), bounds.min.y, rim.Average(v => v.z));
            }
        }
        Jotunn.Logger.LogInfo(
            $"Kochmütze: Julmützen-Bounds {bounds.size}, Krempe bei {brim}, lesbar {mesh.isReadable}");
        // Cloth components are found by type-name text, so no compile-time reference to those
        // types is needed; only components on the filter's own object are checked.
        var cloth = filter.GetComponents<Component>()
            .Where(c => c && (c.GetType().Name.Contains("MagicaCloth") ||
                              c.GetType().Name.Contains("ClothWindShelter")))
            .ToList();
        foreach (var component in cloth)
        {
            Object.DestroyImmediate(component);
        }
        var model = Biomes.Make.Model("chef_hat", 1f, ("cloth", "F4F2EC"), ("band", "D8D2C4"));
        // Attached under the mesh's transform so the brim point, in mesh-local space, lines up.
        var hat = Models.Attach(filter.transform, model, brim, Quaternion.identity, 1.1f, true);
        if (hat)
        {
            // Dividing by the lossy y scale turns 0.045 world units into a local offset, e.g.
            // scale 0.5 gives 0.09; Max keeps a zero scale from dividing by zero.
            hat.transform.localPosition +=
                Vector3.up * (0.045f / Mathf.Max(0.0001f, filter.transform.lossyScale.y));
            // The Yule hat mesh is removed only when the chef hat attached.
            Models.RemoveOriginal(prefab);
        }
    }
    }

    /// <summary>
    /// Patches für die Kessel.
    /// </summary>
    [HarmonyPatch]
    static class KitchenPatches
    {
        /// <summary>
        /// Die Kessel übernehmen die Stufe des nächsten Kochtopfs in
        /// Reichweite, sonst Stufe 1.
        /// </summary>
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetLevel))]
        [HarmonyPostfix]
        private static void BorrowLevel(CraftingStation __instance, bool checkExtensions, ref int __result)
        {
            // Every other station keeps its normal level.
            if (!Kitchen.BorrowsLevel(__instance))
            {
                return;
            }
            // Only vanilla cauldrons carry this name, so the nested GetLevel call below never
            // re-enters the borrowing branch.
            var cauldron = CraftingStation.FindClosestStationInRange(Kitchen.CauldronName,
                __instance.transform.position, Kitchen.BorrowRange);
            // Without a cauldron in range the pot reports level 1; checkExtensions is passed
            // through so the borrowed level counts the cauldron's extensions the same way.
            __result = cauldron ? cauldron.GetLevel(checkExtensions) : 1;
        }
    }
}
