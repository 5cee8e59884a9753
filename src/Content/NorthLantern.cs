/*
 * Registers two fuel-burning standing lanterns cloned from one template, a blubber-oil item cooked
 * from blubber in the clay oven, and a recipe with new text for the existing hooded lantern.
 * Register drives everything: AddLantern runs once per lantern with its fuel, burn time, capacity,
 * optional light colour and cost, then AddHoodedRecipe, then the cooking conversions. AddLantern
 * strips destruction behaviour from the clone, gathers lights and particles under one switchable
 * child, borrows effects from the wall torch, and configures Piece, WearNTear and Fireplace before
 * handing the prefab to Jotunn. AddTranslations supplies the English strings behind the tokens
 * these pieces use.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Elvatec.Content
{
    internal static class NorthLantern
    {
        public const string Oil = "KM_BlubberOil";
        public const string Lantern = "KM_piece_NorthLantern";
        public const string RimeLantern = "KM_piece_RimeLantern";
        /// <summary>
        /// Set holds the single oil item; Register reads the oil's cook time through Items[0], so
        /// the oil must stay first.
        /// </summary>
        public static readonly ContentSet Set = new ContentSet { Name = "Nordlaterne", Items = new[] { new ItemDef {
            Id = Oil, CloneFrom = "Tar", Tint = Biomes.Make.Rgb(1f, 0.82f, 0.45f),
            NameEn = "Blubber oil", StackSize = 50,
            DescEn = "Seal or pingvin blubber rendered down in a clay oven. It burns clean and long in a northern lantern."
        } }};
        public const string Template = "deepnorth_lantern_standing";
        public const string Hooded = "Lantern_hooded";
        public const string LitName = "km_lit";
        /// <summary>
        /// Seconds per fuel unit: 20000 s is about 5.6 hours, and with the lantern's maximum of 6
        /// units a full load lasts 120000 s, about 33 hours.
        /// </summary>
        public const float OilSeconds = 20000f;
        /// <summary>
        /// 30000 s per ember is about 8.3 hours; the rime lantern holds 4 embers, so its full load
        /// is also 120000 s.
        /// </summary>
        public const float EmberSeconds = 30000f;
        public const int Comfort = 2;

        /// <summary>
        /// Writes into the given dictionary, overwriting existing keys; lantern keys come from
        /// ContentLoader.Token so they match the $-names set in AddLantern, while the hooded keys
        /// match the names AddHoodedRecipe writes into that item.
        /// </summary>
        public static void AddTranslations(Dictionary<string, string> english)
        {
            english[ContentLoader.Token(Lantern)] = "Northern lantern";
            english[ContentLoader.Token(Lantern) + "_desc"] = "A tall iron lantern of the Deep North, built after the old ones that still stand in lost places. "
                + "Burns blubber oil – one oil lasts about five hours, even in rain and snow. Comfort 2 (lanterns).";
            english[ContentLoader.Token(RimeLantern)] = "Rime lantern";
            english[ContentLoader.Token(RimeLantern) + "_desc"] = "The northern lantern with a frostcore in its cage. It burns the rime ember of a frysling with a cold blue light – "
                + "one ember lasts more than eight hours. Comfort 2 (lanterns).";
            english["km_hooded_lantern"] = "Hooded lantern";
            english["km_hooded_lantern_desc"] = "A dvergr lantern with a deep hood that throws its light far ahead – 30 metres into the dark. "
                + "It burns nothing and takes the shield hand.";
        }

        public static void Register()
        {
            // A null colour leaves the template's light, particle and emission colours unchanged.
            AddLantern(Lantern, Oil, OilSeconds, 6, null,
                ("Frostwood", 4), ("Gold", 2), ("Crystal", 1));
            AddLantern(RimeLantern, "KM_RimeEmber", EmberSeconds, 4, new Color(0.55f, 0.78f, 1f),
                ("Frostwood", 4), ("Gold", 2), ("Crystal", 1), ("FrostCore", 1));
            AddHoodedRecipe();
            // Speck von Robbe und Pingvin wird im Lehmofen zu Öl ausgelassen.
            foreach (string blubber in new[] { "SealBlubber", "KM_PenguinBlubber" })
                ItemManager.Instance.AddItemConversion(new CustomItemConversion(new CookingConversionConfig
                { Station = "KM_piece_ClayOven", FromItem = blubber, ToItem = Oil, CookTime = Set.Items[0].CookSeconds }));
        }

        // Vorlage entschärfen (keine Drops, nicht zerstörbar), Licht und Partikel
        // unter ein schaltbares Objekt hängen; Effekte wie bei der Wandfackel.
        private static void AddLantern(string id, string fuel, float seconds, int maxFuel,
            Color? lightColor, params (string Item, int Amount)[] cost)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(id, Template);
            ItemDrop fuelItem = PrefabManager.Instance.GetPrefab(fuel)?.GetComponent<ItemDrop>();
            GameObject torch = PrefabManager.Instance.GetPrefab("piece_walltorch");
            // If the template, the fuel's ItemDrop or the wall torch is missing, the error is
            // logged and this lantern is not registered.
            if (!prefab || !fuelItem || !torch)
            { Jotunn.Logger.LogError(id + ": Vorlage " + Template + ", Brennstoff " + fuel + " oder Fackel fehlt"); return; }
            // Both component lists are gathered with ToList before anything is destroyed,
            // including components on inactive children.
            foreach (Component breakable in prefab.GetComponentsInChildren<DropOnDestroyed>(true)
                .Cast<Component>().Concat(prefab.GetComponentsInChildren<Destructible>(true)).ToList())
                Object.DestroyImmediate(breakable);

            // Holder for all glow; it becomes the Fireplace's enabled object and starts inactive,
            // so the lantern stays dark until fuelled and lit.
            GameObject lit = new GameObject(LitName) { layer = prefab.layer };
            lit.transform.SetParent(prefab.transform, false);
            List<Transform> glowing = prefab.GetComponentsInChildren<Light>(true).Select(l => l.transform)
                .Concat(prefab.GetComponentsInChildren<ParticleSystem>(true).Select(p => p.transform))
                .Where(t => t != prefab.transform && t != lit.transform).Distinct().ToList();
            // Only the topmost glowing transforms move, those whose parent is not itself in the
            // list, so nested effects travel with their parent and keep their hierarchy and world
            // position.
            foreach (Transform glow in glowing.Where(t => !glowing.Contains(t.parent))) glow.SetParent(lit.transform, true);
            lit.SetActive(false);
            if (lightColor.HasValue)
            {
                foreach (Light l in lit.GetComponentsInChildren<Light>(true)) l.color = lightColor.Value;
                foreach (ParticleSystem ps in lit.GetComponentsInChildren<ParticleSystem>(true))
                { var m = ps.main; m.startColor = new ParticleSystem.MinMaxGradient(lightColor.Value); }
                // Leuchtende Materialien in der Lichtfarbe neu färben
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true).Where(r => !(r is ParticleSystemRenderer)))
                {
                    Material[] mats = r.sharedMaterials;
                    bool touched = false;
                    for (int k = 0; k < mats.Length; k++)
                    {
                        Material m = mats[k];
                        // Materials without an emission colour, or with every channel below 0.05,
                        // are skipped.
                        if (!m || !m.HasProperty("_EmissionColor")) continue;
                        Color e = m.GetColor("_EmissionColor");
                        if (e.maxColorComponent < 0.05f) continue;
                        // Brightness is kept: emission (2, 1, 0.5) has strength 2, so the rime
                        // colour (0.55, 0.78, 1) becomes (1.1, 1.56, 2).
                        float strength = e.maxColorComponent;
                        // A new material copy is made so the template's shared material stays
                        // untouched for other objects using it.
                        mats[k] = new Material(m) { name = m.name + "_km_rime" };
                        mats[k].SetColor("_EmissionColor", lightColor.Value * strength);
                        touched = true;
                    }
                    if (touched) r.sharedMaterials = mats;
                }
            }

            Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            Piece torchPiece = torch.GetComponent<Piece>();
            piece.m_comfort = Comfort;
            piece.m_comfortGroup = (Piece.ComfortGroup)10;
            piece.m_groundPiece = false;
            piece.m_allowedInDungeons = false;
            // Effects are copied only when the wall torch has the matching component; otherwise
            // the clone's own values stay.
            if (torchPiece) piece.m_placeEffect = torchPiece.m_placeEffect;

            WearNTear wear = prefab.GetComponent<WearNTear>() ?? prefab.AddComponent<WearNTear>();
            WearNTear torchWear = torch.GetComponent<WearNTear>();
            wear.m_health = 200f;
            wear.m_materialType = WearNTear.MaterialType.Iron;
            wear.m_noRoofWear = true;
            wear.m_noSupportWear = true;
            if (torchWear)
            { wear.m_destroyedEffect = torchWear.m_destroyedEffect; wear.m_hitEffect = torchWear.m_hitEffect; }

            Fireplace fire = prefab.GetComponent<Fireplace>() ?? prefab.AddComponent<Fireplace>();
            Fireplace torchFire = torch.GetComponent<Fireplace>();
            fire.m_name = "$" + ContentLoader.Token(id);
            // No starting fuel: a freshly placed lantern is empty and needs the fuel item before
            // it burns.
            fire.m_startFuel = 0f;
            fire.m_maxFuel = maxFuel;
            fire.m_secPerFuel = seconds;
            fire.m_fuelItem = fuelItem;
            fire.m_enabledObject = lit;
            fire.m_canTurnOff = true;
            fire.m_disableCoverCheck = true;
            fire.m_infiniteFuel = false;
            if (torchFire)
            { fire.m_fuelAddedEffects = torchFire.m_fuelAddedEffects; fire.m_toggleOnEffects = torchFire.m_toggleOnEffects; fire.m_holdRepeatInterval = torchFire.m_holdRepeatInterval; }

            int pieceLayer = LayerMask.NameToLayer("piece");
            prefab.layer = pieceLayer;
            // Root and collider objects move to the piece layer; other children, including the lit
            // holder, keep the template's layer.
            foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true)) col.gameObject.layer = pieceLayer;

            string token = ContentLoader.Token(id);
            PieceConfig pieceConfig = new PieceConfig
            {
                Name = "$" + token, Description = "$" + token + "_desc",
                PieceTable = PieceTables.Hammer, CraftingStation = CraftingStations.Workbench, Usage = new[] { PieceUsages.Decor }
            };
            foreach ((string itemName, int amount) in cost) pieceConfig.AddRequirement(itemName, amount, true);
            CustomPiece piecePrefab = new CustomPiece(prefab, false, pieceConfig);
            // The icon is rendered after all recolouring and reparenting, so it shows the finished
            // lantern.
            piecePrefab.Piece.m_icon = Visuals.RenderIcon(prefab);
            PieceManager.Instance.AddPiece(piecePrefab);
        }

        private static void AddHoodedRecipe()
        {
            // Changes the existing hooded lantern's own shared item data instead of a clone; a
            // missing prefab or ItemDrop only logs an error and adds no recipe.
            ItemDrop.ItemData.SharedData shared = PrefabManager.Instance.GetPrefab(Hooded)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            if (shared == null) { Jotunn.Logger.LogError("Lantern_hooded fehlt"); return; }
            shared.m_name = "$km_hooded_lantern";
            shared.m_description = "$km_hooded_lantern_desc";
            RecipeConfig recipe = new RecipeConfig
            {
                Name = "Recipe_KM_HoodedLantern", Item = Hooded,
                CraftingStation = CraftingStations.BlackForge, MinStationLevel = 2
            };
            recipe.AddRequirement(new RequirementConfig("Gold", 2));
            recipe.AddRequirement(new RequirementConfig("Crystal", 1));
            recipe.AddRequirement(new RequirementConfig("GlowWorm", 1));
            recipe.AddRequirement(new RequirementConfig(Oil, 2));
            ItemManager.Instance.AddRecipe(new CustomRecipe(recipe));
        }
    }
}
