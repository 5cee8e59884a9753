using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Elvatec.Content;

/// <summary>A smokehouse over a slow fire, with hooks along the walls, and a wooden drying rack – databases and
///     code, so that the building still works on the client of a server that does not have this mod.</summary>
static class Smokehouse
{
    public const string House = "KM_piece_Smokehouse";
    public const string Rack = "KM_piece_DryingRack";

    /// <summary>
    /// Stockfish has no Way entry; it is registered as a rack recipe through ItemDef.CookFrom.
    /// </summary>
    public const string Stockfish = "KM_Stockfish";
    public const string DriedMeat = "KM_DriedMeat";
    public const string SmokedSausage = "KM_SmokedSausage";
    public const string SmokedWolf = "KM_SmokedWolf";
    public const string SmokedLox = "KM_SmokedLox";

    public const float SmokeSeconds = 180f;

    public const int SecondsPerWood = 90;

    public const int MaxWood = 10;

    /// <summary>How many pieces the smokehouse gives for each one that used to be smoked over an open fire.</summary>
    public const int OldWayYield = 2;

    public const float DrySeconds = 480f;

    public const float DryMeatSeconds = 600f;

    /// <summary>Either one is good.</summary>
    public const int Comfort = 1;

    // Blocked air is not wet air.
    public const float RoofCheckHeight = 2.3f;

    // The rack carries its wet notice as a little suffix on its name.
    public const string RackName = "$km_piece_dryingrack";
    /// <summary>
    /// The suffix is appended to the name token, so the colored wet notice appears on its own line.
    /// </summary>
    public const string RackWetName = RackName + "\n<color=orange>$km_rack_wet</color>";

    /// <summary>How many pieces each smokehouse product yields, by the product's name.</summary>
    static readonly Dictionary<string, int> Yields = new();

    static bool errorLogged;

    /// <summary>The flames shrink with everything else.</summary>
    const float FireScale = 0.8f;

    /// <summary>Comfort group of its own: only the best larder piece nearby counts.</summary>
    const Piece.ComfortGroup LarderComfort = (Piece.ComfortGroup)19277;

    /// <summary>
    /// Hook counts follow SmokeLook's slot tables, which also decide how many slots each prefab is
    /// given.
    /// </summary>
    public static int HouseHooks => SmokeLook.HouseSlots.Length;
    public static int RackHooks => SmokeLook.RackSlots.Length;

    /// <summary>
    /// A null or unknown product gives 1, so anything that is not a smokehouse product yields
    /// single pieces.
    /// </summary>
    public static int YieldOf(string product) => product != null && Yields.TryGetValue(product, out var yield) ? yield : 1;

    internal sealed class Way
    {
        public string Station, From, To;
        public float Seconds;
        public int Yield = 1;
        public string OldStation;
    }

    /// <summary>The recipes of both stations.</summary>
    public static readonly Way[] Ways =
    {
        new() { Station = House, From = "KM_BoarBelly", To = "KM_Bacon", Seconds = SmokeSeconds, Yield = OldWayYield, OldStation = "piece_cookingstation" },
        new() { Station = House, From = "KM_CuredVenisonRaw", To = "KM_SmokedVenison", Seconds = SmokeSeconds, Yield = OldWayYield, OldStation = "piece_cookingstation" },
        new() { Station = House, From = "KM_SaltedHerring", To = "KM_Bockling", Seconds = SmokeSeconds, Yield = OldWayYield, OldStation = "piece_cookingstation" },
        new() { Station = House, From = "KM_SalmonSide", To = "KM_HotSmokedSalmon", Seconds = SmokeSeconds, Yield = OldWayYield, OldStation = "piece_cookingstation_iron" },

        new() { Station = Rack, From = "DeerMeat", To = DriedMeat, Seconds = DryMeatSeconds },
        new() { Station = Rack, From = "KM_CrabApple", To = "KM_DriedAppleRings", Seconds = DrySeconds, OldStation = "KM_piece_ClayOven" },
        new() { Station = Rack, From = "KM_WildCherries", To = "KM_DriedCherries", Seconds = DrySeconds, OldStation = "KM_piece_ClayOven" },
        new() { Station = Rack, From = "KM_WildPlums", To = "KM_Prunes", Seconds = DrySeconds, OldStation = "KM_piece_ClayOven" },
        new() { Station = Rack, From = "KM_Cep", To = "KM_DriedCeps", Seconds = DrySeconds, OldStation = "KM_piece_ClayOven" },
        new() { Station = Rack, From = "KM_FireMorels", To = "KM_DriedMorels", Seconds = DrySeconds, OldStation = "KM_piece_ClayOven" },
        new() { Station = Rack, From = "Barley", To = "KM_Malt", Seconds = DrySeconds, OldStation = "KM_piece_ClayOven" }
    };

    public static readonly ContentSet Set = new()
    {
        Name = "Smokehouse",
        Items = new[]
        {
            new ItemDef
            {
                Id = Stockfish, CloneFrom = "Raspberry", NameEn = "Stockfish",
                Weight = 0.3f, StackSize = 20,
                Model = Biomes.Make.Herring("D9CBA6", "EFE6CC", "B9A77E"),
                DescEn = "Fish split and hung on the hjell until it is hard as wood – the north's oldest travel food. Light to carry, and it keeps for years.",
                Food = Biomes.Make.Food(30f, 22f, 2f, 50f, 0f),
                CookFrom = "FishRaw", CookStation = Rack, CookSeconds = DryMeatSeconds
            },
            new ItemDef
            {
                Id = DriedMeat, CloneFrom = "BoarJerky",
                Tint = Biomes.Make.Rgb(0.78f, 0.52f, 0.46f),
                NameEn = "Dried meat",
                DescEn = "Strips of boar or venison dried on the rack by wind and sun. Tough and plain, but it lasts for weeks on the trail.",
                Food = Biomes.Make.Food(24f, 12f, 1f, 45f, 0f),
                CookFrom = "RawMeat", CookStation = Rack, CookSeconds = DryMeatSeconds
            },
            new ItemDef
            {
                Id = SmokedSausage, CloneFrom = "Sausages",
                Tint = Biomes.Make.Rgb(0.62f, 0.42f, 0.34f),
                NameEn = "Rökt korv",
                DescEn = "Sausages hung in the smokehouse until the skin turns dark and tight. They keep far longer than fresh ones.",
                Food = Biomes.Make.Food(46f, 20f, 3f, 40f, 0f),
                CookFrom = "Sausages", CookStation = House, CookSeconds = SmokeSeconds
            },
            new ItemDef
            {
                Id = SmokedWolf, CloneFrom = "CookedWolfMeat",
                Tint = Biomes.Make.Rgb(0.66f, 0.50f, 0.46f),
                NameEn = "Smoked wolf haunch",
                DescEn = "Wolf meat smoked slowly over a low fire. Dark, lean and strong – mountain food for long marches.",
                Food = Biomes.Make.Food(52f, 18f, 3f, 45f, 0f),
                CookFrom = "WolfMeat", CookStation = House, CookSeconds = SmokeSeconds
            },
            new ItemDef
            {
                Id = SmokedLox, CloneFrom = "CookedLoxMeat",
                Tint = Biomes.Make.Rgb(0.7f, 0.54f, 0.5f),
                NameEn = "Smoked lox",
                DescEn = "Lox meat left in the smoke for hours. Yes, smoked lox – the skalds never tire of the joke.",
                Food = Biomes.Make.Food(60f, 20f, 4f, 45f, 0f),
                CookFrom = "LoxMeat", CookStation = House, CookSeconds = SmokeSeconds
            }
        }
    };

    public static void AddTranslations(Dictionary<string, string> english)
    {
        // The keys carry no '$'; the pieces use them as "$km_…" tokens.
        english["km_piece_smokehouse"] = "Smokehouse";
        english["km_piece_smokehouse_desc"] = "A small thatched hut over a slow fire. Hang up to six pieces of meat or fish, feed it wood and wait: it smokes far slower than a cooking station, but nothing ever burns. Whatever you used to smoke over an open fire comes out of "
                                              + "here as " + OldWayYield + " pieces instead of one. Comfort +" + Comfort + " – larder: only the best larder piece within 10 m counts.";
        english["km_piece_dryingrack"] = "Drying rack";
        english["km_piece_dryingrack_desc"] = "A hjell, the wooden frame of the northern fishing villages. Hang fish, meat, fruit and mushrooms on it and let wind and sun do the rest – slow, but it needs no fire and holds eight. Nothing dries while rain falls on it: give it a "
                                              + "roof or wait for fair weather. Comfort +" + Comfort + " – larder: only the best larder piece within 10 m counts.";
        english["km_smokehouse_hang"] = "Hang up to smoke";
        english["km_rack_hang"] = "Hang up to dry";
        english["km_rack_wet"] = "Too wet to dry – it needs a roof or fair weather";
    }

    public static void Register()
    {
        // Clearing first keeps a second call to Register from leaving stale yields behind.
        Yields.Clear();
        // Only smokehouse recipes with a yield above 1 are recorded; YieldOf returns 1 for every
        // product that is not listed.
        foreach (Way way in System.Linq.Enumerable.Where(Ways, w => w.Station == House && w.Yield > 1))
        {
            Yields[way.To] = way.Yield;
        }

        // The look of both pieces comes from SmokeLook – without it they are still built, only bare.
        bool parts = SmokeLook.Load();

        bool house = AddHouse(parts);
        bool rack = AddRack(parts);
        foreach (Way way in Ways)
        {
            // Conversions are added only for a station whose prefab was actually built, so a
            // failed clone leaves no recipes pointing at a missing station.
            if (way.Station == House ? !house : !rack)
            {
                continue;
            }

            ItemManager.Instance.AddItemConversion(new CustomItemConversion(new CookingConversionConfig
            {
                Station = way.Station, FromItem = way.From, ToItem = way.To, CookTime = way.Seconds
            }));
        }

        // This runs after all conversions are registered, so it covers the items of every Way as
        // well as every cook recipe in ContentLoader.
        FixAttachPoints();
    }

    /// <summary>Clones the stone oven, keeps only its working parts – the first slot, the two switches, the fire,
    ///     the fuel, the spawn point and the effect areas – and builds its own body around them.</summary>
    static bool AddHouse(bool parts)
    {
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(House, "piece_oven");
        CookingStation station = prefab ? prefab.GetComponent<CookingStation>() : null;
        WearNTear wear = prefab ? prefab.GetComponent<WearNTear>() : null;
        Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
        if (!station || !wear || !piece || station.m_slots == null || station.m_slots.Length == 0
            || !station.m_slots[0] || !station.m_addFoodSwitch || !station.m_addFuelSwitch)
        {
            Jotunn.Logger.LogError("Räucherhaus: Vorlage " + "piece_oven" + " fehlt oder ist anders aufgebaut");
            return false;
        }

        Transform block = prefab.transform;
        GameObject haveFire = station.m_haveFireObject;
        GameObject haveFuel = station.m_haveFuelObject;
        Transform firstSlot = station.m_slots[0];

        // The first slot, both switches, fire, fuel and spawn point survive the strip below.
        // Children with an EffectArea are also spared, in the loop at the destroy step.
        var keep = new HashSet<Transform> { firstSlot, station.m_addFoodSwitch.transform, station.m_addFuelSwitch.transform };
        foreach (Transform mark in new[] { haveFire ? haveFire.transform : null, haveFuel ? haveFuel.transform : null, station.m_spawnPoint })
        {
            if (mark)
            {
                keep.Add(mark);
            }
        }

        // The hearth is measured off the glowing logs of the oven's fire, else off its fuel.
        bool measured = SmokeLook.BoundsIn(block, haveFire ? FindChild(haveFire.transform, "logs_glowing") : null, out var logs)
                        || SmokeLook.BoundsIn(block, haveFuel, out logs);

        // The LOD groups would still point at renderers that are about to be destroyed, so they
        // are removed first.
        foreach (LODGroup lod in prefab.GetComponents<LODGroup>())
        {
            UnityEngine.Object.DestroyImmediate(lod);
        }
        // The children are copied to a list first because destroying them while iterating the
        // transform would change the collection under the loop.
        foreach (Transform child in block.Cast<Transform>().ToList())
        {
            if (!keep.Contains(child) && !child.GetComponent<EffectArea>())
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        GameObject assembly = NewChild(block, "New", prefab.layer);
        if (parts)
        {
            SmokeLook.BuildHouse(assembly.transform);
        }

        // One assembly serves as the new, worn and broken look alike, so damage never swaps the
        // model; wet and snow variants are cleared because their objects have been destroyed.
        wear.m_new = assembly;
        wear.m_worn = assembly;
        wear.m_broken = assembly;
        wear.m_wet = null;
        wear.m_snow = null;
        wear.m_snowWorn = null;
        wear.m_snowBroken = null;
        // An empty fragment list leaves no pieces for the breaking effect to scatter, since the
        // oven's own fragment parts are gone.
        wear.m_fragmentRoots = Array.Empty<GameObject>();
        wear.m_materialType = WearNTear.MaterialType.Wood;

        // The oven's fire and fuel objects move to the hearth: shrunk around the foot of the logs and turned a
        // quarter to the side.
        if (measured)
        {
            Vector3 hearthFoot = new Vector3(logs.center.x, logs.min.y, logs.center.z);
            Quaternion turn = Quaternion.Euler(0f, -90f, 0f);
            foreach (GameObject part in new[] { haveFire, haveFuel })
            {
                if (!part)
                {
                    continue;
                }

                Transform t = part.transform;
                // Each part keeps its offset from the foot of the logs, scaled by FireScale and
                // rotated a quarter turn, then is moved onto the new hearth. For example, a part 1
                // m above the foot ends up 0.8 m above SmokeLook.Hearth.
                t.localPosition = SmokeLook.Hearth + turn * ((t.localPosition - hearthFoot) * FireScale);
                t.localRotation = turn * t.localRotation;
                t.localScale *= FireScale;
            }
        }

        SmokeSpawner smoke = haveFire ? haveFire.GetComponentInChildren<SmokeSpawner>(true) : null;
        if (smoke)
        {
            // This is a world position, so the point is converted from prefab space; it only lines
            // up while the prefab sits at the identity transform.
            smoke.transform.position = block.TransformPoint(SmokeLook.Chimney);
        }

        // Where the meat hangs – the oven's own slot is the first, the rest are copies of it.
        var hangSlots = new Transform[SmokeLook.HouseSlots.Length];
        for (int i = 0; i < hangSlots.Length; i++)
        {
            // Slot 0 reuses the original slot so the station's own references stay valid; the
            // others are copies placed under the prefab root.
            hangSlots[i] = i == 0 ? firstSlot : UnityEngine.Object.Instantiate(firstSlot.gameObject, block).transform;
            hangSlots[i].name = "slot" + (i + 1);
            hangSlots[i].localPosition = SmokeLook.HouseSlots[i];
            hangSlots[i].localRotation = Quaternion.identity;
            hangSlots[i].localScale = Vector3.one;
        }

        station.m_slots = hangSlots;
        // Empty effect arrays stop the done and burnt effects from referring to destroyed
        // children.
        station.m_donePS = new ParticleSystem[0];
        station.m_burntPS = new ParticleSystem[0];

        prefab.AddComponent<HangingGoods>();

        // The handles sit on the front of the body, the food one above the fuel one.
        float front = 0.72f;
        float handleWall = 1.4f;
        PlaceSwitch(station.m_addFoodSwitch, new Vector3(0f, 1.2f, front), new Vector3(handleWall, 1.05f, 0.14f));
        PlaceSwitch(station.m_addFuelSwitch, new Vector3(0f, 0.3f, front), new Vector3(handleWall, 0.5f, 0.14f));

        // Two plain boxes: one for the body, one for the roof above it.
        Transform colliders = NewChild(block, "colliders", prefab.layer).transform;
        AddBox(colliders, "body", new Vector3(0f, 0.875f, -0.06f), new Vector3(1.6f, 1.75f, 1.28f));
        AddBox(colliders, "roof", new Vector3(0f, 2.01f, 0f), new Vector3(2f, 0.62f, 1.7f));

        if (station.m_spawnPoint)
        {
            station.m_spawnPoint.localPosition = new Vector3(0f, 1f, front + 0.35f);
            station.m_spawnPoint.localRotation = Quaternion.identity;
        }

        station.m_name = "$km_piece_smokehouse";
        station.m_addItemTooltip = "$km_smokehouse_hang";
        // The inherited oven recipes and exclusions are cleared; the Ways register this station's
        // conversions through Jotunn instead.
        station.m_conversion.Clear();
        station.m_incompatibleItems.Clear();
        station.m_canOvercookItems = false;
        // It burns its own wood and needs no fire beneath it.
        station.m_requireFire = false;
        station.m_fireCheckPoints = Array.Empty<Transform>();
        station.m_useFuel = true;
        station.m_useFueldWhileEmpty = false;
        // MaxWood also sets the building cost below, so both stay equal.
        station.m_maxFuel = MaxWood;
        station.m_secPerFuel = SecondsPerWood;

        piece.m_comfort = Comfort;
        piece.m_comfortGroup = LarderComfort;
        piece.m_comfortObject = null;

        var recipe = new PieceConfig
        {
            Name = "$km_piece_smokehouse",
            Description = "$km_piece_smokehouse_desc",
            PieceTable = PieceTables.Hammer,
            CraftingStation = CraftingStations.Workbench
        };
        // The RoundLog and Wood counts reuse MaxWood, so changing the fuel capacity also changes
        // the cost.
        recipe.AddRequirement("RoundLog", MaxWood);
        recipe.AddRequirement("Wood", MaxWood);
        recipe.AddRequirement("Stone", 12);
        recipe.AddRequirement("BronzeNails", 8);
        var customPiece = new CustomPiece(prefab, false, recipe);
        customPiece.Piece.m_icon = Visuals.RenderIcon(prefab);
        PieceManager.Instance.AddPiece(customPiece);
        return true;
    }

    /// <summary>Clones the cooking station, keeps only its first slot and builds a rack around it.</summary>
    static bool AddRack(bool parts)
    {
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(Rack, "piece_cookingstation");
        CookingStation station = prefab ? prefab.GetComponent<CookingStation>() : null;
        WearNTear wear = prefab ? prefab.GetComponent<WearNTear>() : null;
        Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
        if (!station || !wear || !piece || station.m_slots == null || station.m_slots.Length == 0 || !station.m_slots[0])
        {
            Jotunn.Logger.LogError("Trockengestell: Vorlage " + "piece_cookingstation" + " fehlt oder ist anders aufgebaut");
            return false;
        }

        Transform block = prefab.transform;
        Transform firstSlot = station.m_slots[0];
        // The layers must be read before the children are destroyed below; if a child is missing,
        // the named layer is used, and if that layer does not exist either, NewChild falls back to
        // the parent's layer.
        int interactLayer = LayerOf(block, "collider_interact", "piece_nonsolid");
        int blockLayer = LayerOf(block, "collider_block", "blocker");

        foreach (LODGroup lod in prefab.GetComponents<LODGroup>())
        {
            UnityEngine.Object.DestroyImmediate(lod);
        }
        foreach (Transform child in block.Cast<Transform>().ToList())
        {
            // Everything except the first slot is destroyed, including the original colliders;
            // their layers were read into LayerOf beforehand for that reason.
            if (child != firstSlot)
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        GameObject assembly = NewChild(block, "new", prefab.layer);
        if (parts)
        {
            SmokeLook.BuildRack(assembly.transform);
        }

        wear.m_new = assembly;
        wear.m_worn = assembly;
        wear.m_broken = assembly;
        wear.m_wet = null;
        wear.m_fragmentRoots = Array.Empty<GameObject>();

        var hookSlots = new Transform[SmokeLook.RackSlots.Length];
        for (int i = 0; i < hookSlots.Length; i++)
        {
            hookSlots[i] = i == 0 ? firstSlot : UnityEngine.Object.Instantiate(firstSlot.gameObject, block).transform;
            hookSlots[i].name = "slot" + (i + 1);
            hookSlots[i].localPosition = SmokeLook.RackSlots[i];
            hookSlots[i].localRotation = Quaternion.identity;
            hookSlots[i].localScale = Vector3.one;

            // The clone brings the station's smoke and sound along; they are switched off rather than destroyed.
            ParticleSystemRenderer smoke = hookSlots[i].GetComponent<ParticleSystemRenderer>();
            if (smoke)
            {
                smoke.enabled = false;
            }
            AudioSource crackle = hookSlots[i].GetComponent<AudioSource>();
            if (crackle)
            {
                crackle.clip = null;
                crackle.playOnAwake = false;
                crackle.volume = 0f;
            }
        }

        station.m_slots = hookSlots;
        station.m_burntPS = new ParticleSystem[0];
        station.m_donePS = new ParticleSystem[0];

        // No spawn point: a rack throws nothing out.
        station.m_spawnPoint = null;

        // One box to interact with, the same box to block.
        var size = new Vector3(2.6f, 2f, 0.4f);
        var middle = new Vector3(0f, 1f, 0f);
        AddBox(NewChild(block, "collider_interact", interactLayer).transform, null, middle, size);
        AddBox(NewChild(block, "collider_block", blockLayer).transform, null, middle, size);

        station.m_name = RackName;
        station.m_addItemTooltip = "$km_rack_hang";
        station.m_conversion.Clear();
        station.m_incompatibleItems.Clear();
        station.m_canOvercookItems = false;
        // A rack takes nothing from fire or fuel – weather and the roof decide whether it dries.
        station.m_requireFire = false;
        station.m_fireCheckPoints = Array.Empty<Transform>();

        // It takes no wood: its one unit of fuel stands for the weather, which DryingRack writes in and out.
        station.m_useFuel = true;
        // Fuel is consumed even with empty slots so the station keeps the same fuel accounting
        // whether or not anything hangs on it; the amount is negligible given the seconds per unit
        // below.
        station.m_useFueldWhileEmpty = true;
        // With no fuel item and no fuel switch, players have no way to add fuel; only DryingRack
        // sets it.
        station.m_fuelItem = null;
        station.m_addFuelSwitch = null;
        station.m_maxFuel = 1;
        // With one unit lasting int.MaxValue seconds, the weather unit never runs out by burning;
        // only DryingRack's writes of 1 or 0 turn drying on and off.
        station.m_secPerFuel = int.MaxValue;

        prefab.AddComponent<DryingRack>();
        prefab.AddComponent<HangingGoods>();

        piece.m_comfort = Comfort;
        piece.m_comfortGroup = LarderComfort;
        piece.m_comfortObject = null;

        var recipe = new PieceConfig
        {
            Name = RackName, Description = "$km_piece_dryingrack_desc",
            PieceTable = PieceTables.Hammer, CraftingStation = CraftingStations.Workbench
        };
        recipe.AddRequirement("Wood", 12);
        recipe.AddRequirement("LeatherScraps", 4);
        recipe.AddRequirement("Resin", 2);
        var customPiece = new CustomPiece(prefab, false, recipe);
        customPiece.Piece.m_icon = Visuals.RenderIcon(prefab);
        PieceManager.Instance.AddPiece(customPiece);
        return true;
    }

    /// <summary>Whether the station is a built smokehouse.</summary>
    public static bool IsHouse(CookingStation station)
    {
        // Matching by prefab name means only placed smokehouses count; a view that is missing or
        // invalid gives false.
        return station && station.m_nview && station.m_nview.IsValid()
                       && Utils.GetPrefabName(station.gameObject) == House;
    }

    /// <summary>How much of the elapsed time the smokehouse really worked: no longer than its wood lasts and no
    ///     longer than the slowest piece on it still needs.</summary>
    public static float UsefulTime(CookingStation station, float elapsed)
    {
        ZDO zdo = station.m_nview.GetZDO();
        // Each fuel unit lasts m_secPerFuel seconds, so 3 wood at 90 s per wood gives 270 s of
        // work left.
        float left = zdo.GetFloat(ZDOVars.s_fuel, 0f) * station.m_secPerFuel;
        float needed = 0f;
        for (int i = 0; i < station.m_slots.Length; i++)
        {
            // The slot keys here count from 0 ("slot0"), while the slot transforms are named from
            // 1 ("slot1"); the two naming schemes are separate.
            string value = zdo.GetString("slot" + i, "");
            CookingStation.ItemConversion conversion = value != "" ? station.GetItemConversion(value) : null;
            // The stored string must match the conversion's source item name exactly, so a slot
            // holding an already finished item adds no remaining time.
            if (conversion != null && conversion.m_from && conversion.m_from.name == value)
            {
                // Remaining time is cook time minus time already spent, plus one second of margin.
                // For example, a 180 s recipe that has run 150 s leaves 31 s; the slowest slot
                // sets the limit.
                needed = Mathf.Max(needed, conversion.m_cookTime - zdo.GetFloat("slot" + i, 0f) + 1f);
            }
        }
        // Both the wood left and the remaining cook time cap the result, then it is clamped to
        // 0..elapsed. With 2 wood at 90 s each (180 s), a slowest slot needing 31 s and 600 s
        // elapsed, the result is 31. With empty slots needed stays 0, so the result is 0.
        return Mathf.Clamp(Mathf.Min(needed, left), 0f, elapsed);
    }

    public static bool IsDry(Vector3 top)
    {
        try
        {
            EnvSetup env = Weather.EnvAt(top);
            // A missing environment counts as dry, so drying goes on wherever no weather is known.
            return env == null || !env.m_isWet || Cover.IsUnderRoof(top);
        }
        catch (Exception e)
        {
            Report("Trocken-Prüfung", e);
            // A failed check counts as dry, and only the first failure is logged, through Report.
            return true;
        }
    }

    static GameObject NewChild(Transform parent, string name, int layer)
    {
        // A negative layer, which NameToLayer returns for an unknown name, falls back to the
        // parent's layer.
        var child = new GameObject(name) { layer = layer >= 0 ? layer : parent.gameObject.layer };
        child.transform.SetParent(parent, false);
        return child;
    }

    static void AddBox(Transform parent, string name, Vector3 center, Vector3 size)
    {
        // A null name puts the box on the parent itself, as the rack's collider children do.
        var go = name == null ? parent.gameObject : NewChild(parent, name, parent.gameObject.layer);
        var box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }

    /// <summary>
    ///     Turns a switch into an invisible handle: placed at the given spot, its meshes and colliders gone, and a
    ///     box of the given size to aim at.
    /// </summary>
    static void PlaceSwitch(Switch target, Vector3 center, Vector3 size)
    {
        Transform self = target.transform;
        self.localPosition = center;
        self.localRotation = Quaternion.identity;
        self.localScale = Vector3.one;
        // Meshes and colliders are removed outright so only the new box is left to aim at.
        foreach (MeshRenderer renderer in target.GetComponents<MeshRenderer>())
        {
            UnityEngine.Object.DestroyImmediate(renderer);
        }
        foreach (MeshFilter filter in target.GetComponents<MeshFilter>())
        {
            UnityEngine.Object.DestroyImmediate(filter);
        }
        foreach (Collider collider in target.GetComponents<Collider>())
        {
            UnityEngine.Object.DestroyImmediate(collider);
        }
        var box = target.gameObject.AddComponent<BoxCollider>();
        box.center = Vector3.zero;
        box.size = size;
    }

    static int LayerOf(Transform root, string child, string fallback)
    {
        Transform t = root.Find(child);
        return t ? t.gameObject.layer : LayerMask.NameToLayer(fallback);
    }

    static Transform FindDeep(Transform root, string name) =>
        root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    static GameObject FindChild(Transform root, string name)
    {
        Transform t = FindDeep(root, name);
        return t ? t.gameObject : null;
    }

    /// <summary>Gives every item that goes onto or comes off a station an 'attach' point where it lacks one, so it
    ///     can be shown on the slots.</summary>
    static void FixAttachPoints()
    {
        // Both the cooked pairs from ContentLoader and every Way's input and output are collected,
        // duplicates removed, and each passed to EnsureAttach once; the names it actually changed
        // are kept for the log.
        List<string> fixedItems = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(Enumerable.SelectMany(ContentLoader.Items.Where(d => d.CookFrom != null), d => new[] { d.CookFrom, d.Id }).Concat(Ways.SelectMany(w => new[] { w.From, w.To })))), id => EnsureAttach(PrefabManager.Instance.GetPrefab(id))));
        if (fixedItems.Count > 0)
        {
            Jotunn.Logger.LogInfo("Kochstellen: 'attach' ergänzt bei " + string.Join(", ", fixedItems));
        }
    }

    /// <summary>Every attach point the game itself gives its cooked things, under the name it uses.</summary>
    public static bool HasAttach(GameObject item) =>
        item && (item.transform.Find("attach_cook") || item.transform.Find("attach"));

    /// <summary>Whatever still lacks an attach point gets one: everything that already has one keeps it, and the
    ///     rest gets a child named 'attach' into which every child with a mesh moves as it is.</summary>
    static bool EnsureAttach(GameObject item)
    {
        // Items with either attach name, items that are not item drops, and ids with no prefab are
        // left as they are.
        if (!item || HasAttach(item) || !item.GetComponent<ItemDrop>())
        {
            return false;
        }

        // Only what is a model moves.
        var models = item.transform.Cast<Transform>()
            .Where(c => c.GetComponentInChildren<MeshRenderer>(true)).ToList();
        if (models.Count == 0)
        {
            Jotunn.Logger.LogWarning("Kochstellen: " + item.name + " hat kein Modell für den Garplatz");
            return false;
        }

        GameObject attach = NewChild(item.transform, "attach", item.layer);
        foreach (Transform model in models)
        {
            // The false argument keeps each model's local pose, so it stays exactly where it was
            // inside the new attach child.
            model.SetParent(attach.transform, false);
        }
        return true;
    }

    public static void Report(string where, Exception e)
    {
        if (!errorLogged)
        {
            // The flag is static and never reset, so across the whole session only the first error
            // is logged.
            errorLogged = true;
            Jotunn.Logger.LogWarning($"Räucherhaus ({where}): {e}");
        }
    }
}

/// <summary>
///     A drying rack is no fireplace: no wood, no flames, nothing charred. It only dries things in rainless
///     weather or under a roof, and what the station interface calls its fuel is switched on and off along with
///     that weather check.
/// </summary>
sealed class DryingRack : MonoBehaviour
{
    private ZNetView view;
    private CookingStation station;

    internal void CheckNow() => Check();

    private void Start()
    {
        view = GetComponent<ZNetView>();
        station = GetComponent<CookingStation>();
        if (!view || !station || view.GetZDO() == null)
        {
            return;
        }
        // The random first delay of 0.1 to 0.6 seconds spreads many racks' checks over different
        // frames; after that each rack checks every 2 seconds.
        InvokeRepeating(nameof(Check), UnityEngine.Random.Range(0.1f, 0.6f), 2f);
    }

    private void Check()
    {
        try
        {
            if (!view || !view.IsValid())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            // Non-owners read dryness from the synced fuel value, so every client shows the same
            // wet notice the owner decided on.
            bool dry = zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f;
            if (view.IsOwner())
            {
                // Weather and roof, checked above the rack.
                bool nowDry = Smokehouse.IsDry(transform.position + Vector3.up * Smokehouse.RoofCheckHeight);
                // The owner rewrites fuel only on a change, or when dry but the stored fuel has
                // run below half a unit, so a rack that has burnt part of its single unit is
                // topped back up to 1.
                if (nowDry != dry || (nowDry && zdo.GetFloat(ZDOVars.s_fuel, 0f) < 0.5f))
                {
                    zdo.Set(ZDOVars.s_fuel, nowDry ? 1f : 0f);
                }
                // On the owner the fresh weather result wins over the stored value, so its name
                // changes in the same pass rather than after the next sync.
                dry = nowDry;
            }

            // The wet notice rides on the rack's name, so its hover text shows it.
            station.m_name = dry ? Smokehouse.RackName : Smokehouse.RackWetName;
        }
        catch (Exception e)
        {
            Smokehouse.Report("Gestell", e);
        }
    }
}
