// Stand-in for the game's own prefabs: the plain list of the game's objects that the plug-in clones or looks up by
// name, and one small factory per kind that gives a prefab the components the plug-in reads, with default values;
// also the game's recipes for its equipment and its locations, made from plain lists too.
//
// GamePrefabs.Make() builds them all once under an inactive holder object (so they stay prefabs: no Awake until the
// game instantiates a copy) and returns them. GameStart.Prefabs() (B_Start.cs) calls it and hands them to ZNetScene and
// ObjectDB. Names: `$item_<name>`, `$piece_<name>`, `$enemy_<name>` tokens (lower case). Icons are blank sprites.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The game's own prefabs, made from a plain list at the start of the stand-in game.</summary>
public static class GamePrefabs
{
    /// <summary>
    /// Kind, then the names of that kind (blank-separated). A kind names one factory below; item kinds also fix the
    /// item type and stack size. A tool entry may carry its piece table after a colon (`Hammer:_HammerPieceTable`), a chest
    /// entry its width and height (`name:8x4`), a livestock or poultry entry its offspring, a young one its grown form.
    /// </summary>
    public static readonly (string Kind, string Names)[] List =
    {
        ("piecetable", "_HammerPieceTable _CultivatorPieceTable _FeastPieceTable"),
        ("tool", "Hammer:_HammerPieceTable Cultivator:_CultivatorPieceTable Feaster:_FeastPieceTable Hoe Torch FishingRod "
            + "Lantern_hooded"),
        ("weapon", "Club Knife KnifeSilver Sword SwordIron SwordBlackmetal THSwordKrom Axe AxeIron Atgeir AtgeirIron Mace MaceIron "
            + "Spear SpearFlint SpearBronze SpearWolfFang SpearChitin SpearCarapace SpearElderbark SpearGold PickaxeIron "
            + "PickaxeBlackMetal StaffFireball"),
        ("bow", "Bow BowFineWood"),
        ("shield", "ShieldBanded ShieldBronzeBuckler ShieldSilver Shieldwall"),
        ("ammo", "ArrowFlint ArrowObsidian ArrowFrost ArrowPoison ArrowNeedle ArrowCarapace ArrowCharred BoltIron BoltBlackmetal "
            + "BoltCarapace"),
        ("helmet", "HelmetYule HelmetPointyHat HelmetHat1 HelmetHat3 HelmetHat5 HelmetHat6 HelmetMidsummerCrown HelmetTrollLeather"),
        ("body", "ArmorDress1 ArmorDress2 ArmorDress3 ArmorDress5 ArmorDress6 ArmorDress9 ArmorDress10 ArmorTunic1 ArmorTunic5 "
            + "ArmorTunic6 ArmorTunic7 ArmorTunic10 ArmorLeatherChest ArmorRagsChest"),
        ("legs", "ArmorLeatherLegs ArmorRagsLegs"),
        ("shoulder", "CapeDeerHide CapeLinen CapeTrollHide"),
        ("utility", "BeltStrength"),
        ("material", "Wood FineWood RoundLog ElderBark YggdrasilWood Blackwood Frostwood Stone Flint Grausten BlackMarble Resin Sap "
            + "Coal Tar Coins Amber AmberPearl Ruby SilverNecklace Copper Tin Iron Silver BlackMetal FlametalNew Gold Obsidian Crystal "
            + "Thunderstone Eitr BlackCore MoltenCore FrostCore SurtlingCore DragonTear CelestialFeather Ectoplasm Wisp GreydwarfEye "
            + "LeatherScraps DeerHide ScaleHide WolfPelt MooseHide AskHide BoneFragments WitheredBone CharredBone Charredskull Feathers "
            + "WolfFang WolfClaw WolfHairBundle ElakingHairBundle MoleClaws Mandible Carapace Chitin Needle FreezeGland Bilebag "
            + "Bloodbag Guck Ooze OozeMork Entrails Softtissue AskBladder MorgenHeart MorgenSinew AsksvinCarrionNeck "
            + "AsksvinCarrionPelvic AsksvinCarrionRibcage AsksvinCarrionSkull MechanicalSpring BarrelRings CeramicPlate CharcoalResin "
            + "Ice LinenThread JuteRed JuteBlue BronzeNails GiantBloodSack NeckTail SerpentMeat SerpentScale MushroomYellow "
            + "CuredSquirrelHamstring Acorn BeechSeeds BirchSeeds FirCone FirConeFrost PineCone AncientSeed Barley Flax "
            + "Turnip Onion Carrot Kale Poteitr Dandelion Thistle Root Fiddleheadfern GlowWorm QueenBee RoyalJelly BarleyFlour "
            + "OatFlour OatMilk BreadDough RawMeat DeerMeat WolfMeat LoxMeat MooseMeat HareMeat ChickenMeat BjornMeat BjornPaw "
            + "AsksvinMeat VoltureMeat BugMeat BoneMawSerpentMeat RottenMeat SealBlubber ChickenEgg AsksvinEgg VoltureEgg FishRaw "
            + "FishingBait FishingBaitPlains HoneyGlazedChickenUncooked LoxPieUncooked MisthareSupremeUncooked Upgrader0Armor Upgrader1Armor Upgrader2Armor "
            + "Upgrader3Armor Upgrader4Armor Upgrader5Armor Upgrader6Armor Upgrader7Armor Upgrader0Weapon Upgrader1Weapon "
            + "Upgrader2Weapon Upgrader3Weapon Upgrader4Weapon Upgrader5Weapon Upgrader6Weapon Upgrader7Weapon"),
        ("fish", "Fish1 Fish2 Fish3 Fish4_cave Fish5 Fish6 Fish7 Fish8 Fish9 Fish10 Fish11 Fish12"),
        ("meadbase", "MeadBase MeadBaseTasty MeadBaseLightFoot MeadBaseStrength MeadBaseHasty MeadBaseSwimmer MeadBaseTamer "
            + "MeadBaseBzerker MeadBaseFrostResist MeadBasePoisonResist MeadBaseBugRepellent MeadBaseHealthMinor "
            + "MeadBaseHealthLingering MeadBaseStaminaMinor MeadBaseEitrMinor MeadBaseEitrLingering BarleyWineBase"),
        ("food", "Raspberry Blueberries Cloudberry Lingonberry Vineberry Mushroom MushroomJotunPuffs MushroomMagecap "
            + "MushroomSmokePuff Pukeberries Honey QueensJam Bread Sausages DeerStew CookedMeat CookedDeerMeat CookedLoxMeat "
            + "CookedMooseMeat CookedWolfMeat CookedHareMeat CookedChickenMeat CookedAsksvinMeat CookedEgg CookedBoneMawSerpentMeat "
            + "SerpentMeatCooked BoarJerky BlackSoup BloodPudding CarrotSoup TurnipStew OnionSoup FishCooked FishSoup FishWraps "
            + "FishAndBread KaleChips LoxPie MeatPlatter MeatballsMashedPoteitr BakedPoteitr MinceMeatSauce MisthareSupreme MooseKebab "
            + "MushroomOmelette MagicallyStuffedShroom OatmealLingonberryJam Pancakes Salad ScorchingMedley SealSoup SeekerAspic "
            + "SerpentStew ShocklateSmoothie SmokedMooseMeat SpicyMarmalade VikingCupcake WolfMeatSkewer YggdrasilPorridge "
            + "FierySvinstew HoneyGlazedChicken"),
        ("drink", "MeadTasty MeadLightfoot MeadStrength MeadHasty MeadSwimmer MeadTamer MeadBzerker MeadFrostResist MeadPoisonResist "
            + "MeadBugRepellent MeadHealthMinor MeadHealthMajor MeadHealthLingering MeadStaminaMinor MeadEitrMinor MeadEitrLingering "
            + "BarleyWine"),
        ("feast", "FeastMeadows FeastBlackforest FeastSwamps FeastMountains FeastPlains FeastOceans FeastMistlands FeastAshlands "
            + "FeastDeepNorth"),
        ("trophy", "TrophyEikthyr TrophyBoar TrophyDeer TrophyNeck TrophyGreydwarf TrophyGreydwarfBrute TrophyGreydwarfShaman "
            + "TrophyWolf TrophyLox TrophySerpent TrophyHare TrophySeal TrophyAbomination TrophyAsksvin TrophyBarka TrophyBjorn "
            + "TrophyBjornUndead TrophyBlob TrophyBlob_Lava TrophyBlob_Morkhalla TrophyBonemawSerpent TrophyCharredArcher "
            + "TrophyCharredMage TrophyCharredMelee TrophyCultist TrophyCultist_Hildir TrophyDeathsquito TrophyDraugr "
            + "TrophyDraugrElite TrophyDvergr TrophyElaking TrophyFallenValkyrie TrophyFenring TrophyFrostTroll TrophyGhost "
            + "TrophyGjall TrophyGoblin TrophyGoblinBrute TrophyGoblinBruteBrosBrute TrophyGoblinBruteBrosShaman TrophyGoblinShaman "
            + "TrophyGrowth TrophyHatchling TrophyJotunWarrior TrophyJotunWitch TrophyKvastur TrophyLeech TrophyMole TrophyMoose "
            + "TrophyMorgen TrophySGolem TrophySeeker TrophySeekerBrute TrophySkeleton TrophySkeletonHildir TrophySkeletonPoison "
            + "TrophySurtling TrophyTick TrophyUlv TrophyVolture TrophyWraith TrophyWrithan"),
        ("station", "piece_workbench forge blackforge piece_cauldron piece_MeadCauldron piece_preptable UpgradeStation"),
        ("extension", "cauldron_ext1_spice cauldron_ext3_butchertable cauldron_ext4_pots cauldron_ext5_mortarandpestle "
            + "cauldron_ext6_rollingpins cauldron_ext7_smoker"),
        ("cooker", "piece_cookingstation piece_cookingstation_iron piece_oven"),
        ("fermenter", "fermenter"),
        ("smelter", "windmill smelter charcoal_kiln"),
        ("fire", "fire_pit hearth bonfire piece_walltorch piece_groundtorch piece_groundtorch_wood piece_brazierfloor01 "
            + "piece_brazierceiling01"),
        ("hive", "piece_beehive"),
        ("piece", "piece_mistletoe stone_pile wood_beam wood_pole_log wood_roof_top piece_bench01 piece_table crystal_wall_1x1 "
            + "Piece_grausten_stone_ladder deepnorth_lantern_standing darkwood_gate rug_straw rug_deer rug_wolf bed piece_bed02 "
            + "piece_chair piece_chair_runed piece_bench_runed piece_table_oak piece_table_round piece_table_runed woodwall wood_window wood_door wood_gate "
            + "wood_fence wood_fence_gate wood_floor wood_floor_1x1 wood_stair wood_pole wood_pole2 wood_pole_log_4 wood_beam_1 "
            + "wood_beam_26 wood_beam_45 wood_log_26 wood_log_45 wood_dragon1 wood_wall_half wood_wall_quarter wood_wall_log "
            + "wood_wall_log_4x0.5 wood_wall_roof_45 wood_wall_roof_45_upsidedown wood_wall_roof_a wood_wall_roof_top wood_wall_roof_top_45 "
            + "wood_wall_roof_upsidedown wood_roof wood_roof_45 wood_roof_top_45 wood_roof_icorner wood_roof_icorner_45 "
            + "wood_roof_ocorner wood_roof_ocorner_45 darkwood_roof darkwood_roof_45 darkwood_roof_top darkwood_roof_top_45 "
            + "darkwood_roof_icorner darkwood_roof_icorner_45 darkwood_roof_ocorner darkwood_roof_ocorner_45 stone_floor_2x2"),
        ("chest", "piece_chest piece_chest_wood piece_chest_barrel piece_chest_blackmetal:8x4"),
        ("sign", "sign"),
        ("creature", "Neck Wolf Lox Serpent Seeker SeekerBrood TrollFrost Greydwarf Frysling Bjorn Elaking Moose Seal "
            + "Greyling Greydwarf_Shaman Greydwarf_Elite Draugr Skeleton Ghost Wraith"),
        ("boss", "gd_king Bonemass Dragon GoblinKing SeekerQueen Fader"),
        ("animal", "Deer Hare"),
        ("livestock", "Boar:Boar_piggy"),
        ("poultry", "Hen:ChickenEgg"),
        ("young", "Boar_piggy:Boar Chicken:Hen"),
        ("humanoid", "Dverger DvergerMage DvergerMageFire DvergerMageIce DvergerMageSupport DvergerArbalest DvergerAshlands "
            + "DvergerDeepNorth"),
        ("trader", "Haldor Hildir BogWitch"),
        ("player", "Player"),
        ("pickable", "Pickable_Dandelion Pickable_Branch Pickable_Mushroom Pickable_Barley_Wild Pickable_SeedOnion RaspberryBush "
            + "BlueberryBush CloudberryBush LingonberryBush Pickable_Barley Pickable_Carrot Pickable_Kale Pickable_Onion "
            + "Pickable_Turnip"),
        ("sapling", "Beech_Sapling sapling_barley sapling_carrot sapling_Kale sapling_onion sapling_turnip"),
        ("tree", "Beech1 Birch1 Birch2 Oak1 SwampTree1 FirTree Pinetree Pinetree_01 Birch1_aut Birch2_aut FirTree_big SnowFirTree "
            + "YggaShoot1 YggaShoot2 YggaShoot3 AshlandsTree1 AshlandsTree3 AshlandsTree4 AshlandsTree5 AshlandsTree6 AshlandsTree6_big"),
        ("smalltree", "Beech_small1 Beech_small2"),
        ("effect", "fx_crystal_destruction sfx_dverger_vo_idle"),
        ("odin", "odin"),
        ("raven", "Ravens"),
        ("float", "FishingRodFloat"),
        ("projectile", "FishingRodFloatProjectile"),
        ("container", "TreasureChest_meadows TreasureChest_meadows_buried TreasureChest_blackforest TreasureChest_forestcrypt "
            + "TreasureChest_trollcave TreasureChest_swamp TreasureChest_sunkencrypt TreasureChest_mountains TreasureChest_mountaincave "
            + "TreasureChest_heath TreasureChest_plains_stone TreasureChest_dvergrtown TreasureChest_dvergrtower "
            + "TreasureChest_charredfortress TreasureChest_ashland_stone TreasureChest_morkhalla TreasureChest_deepnorth_village "
            + "TreasureChest_memorial_buried loot_chest_stone"),
    };

    /// <summary>
    /// Prefabs whose visual parts carry named materials that the plug-in reads (one part per material); every other
    /// prefab has one part with a material named after the prefab.
    /// </summary>
    public static readonly (string Prefab, string Materials)[] MaterialList =
    {
        ("wood_beam", "woodwall woodwall_worn"),
        ("crystal_wall_1x1", "crystal_window"),
        ("piece_beehive", "beehive beehive_worn beehive_broken"),
    };

    /// <summary>
    /// The game's recipes for its equipment: item kind (every item of that kind in <see cref="List"/>), the station, the
    /// material with its amount for the first quality and per upgrade, and the idol that each upgrade also takes (an
    /// upgrade resource, one a level). These items reach quality <see cref="EquipmentQuality"/>; an idol succeeds
    /// with <see cref="IdolChance"/>.
    /// </summary>
    public static readonly (string Kind, string Station, string Material, int Amount, int PerLevel, string Idol)[] RecipeList =
    {
        ("weapon", "forge", "Iron", 10, 5, "Upgrader0Weapon"),
        ("bow", "piece_workbench", "FineWood", 10, 5, "Upgrader0Weapon"),
        ("shield", "forge", "Iron", 8, 4, "Upgrader0Armor"),
        ("helmet", "piece_workbench", "LeatherScraps", 6, 3, "Upgrader0Armor"),
        ("body", "piece_workbench", "LeatherScraps", 10, 5, "Upgrader0Armor"),
        ("legs", "piece_workbench", "LeatherScraps", 8, 4, "Upgrader0Armor"),
        ("shoulder", "piece_workbench", "LeatherScraps", 6, 3, "Upgrader0Armor"),
    };

    public const int EquipmentQuality = 4;
    public const float IdolChance = 0.5f;

    /// <summary>The station where items are upgraded with idols.</summary>
    public const string UpgradeStation = "UpgradeStation";

    /// <summary>The recipes made by <see cref="Make"/> (ObjectDB.m_recipes at the start).</summary>
    public static readonly List<Recipe> Recipes = new List<Recipe>();

    /// <summary>Creatures whose death leaves a body (a prefab with a Ragdoll, made here too): the creature, then its body.</summary>
    public static readonly (string Prefab, string Ragdoll)[] RagdollList =
    {
        ("Boar", "boar_ragdoll"),
        ("Deer", "Deer_ragdoll"),
        ("Hare", "Hare_ragdoll"),
    };

    /// <summary>What the tameable creatures eat (item names).</summary>
    public const string LivestockFood = "Raspberry Blueberries Mushroom Carrot Turnip Onion";
    public const string PoultryFood = "Barley Flax BeechSeeds BirchSeeds";

    /// <summary>
    /// The game's locations the plug-in looks for: name, biome, and the prefabs that stand inside it as its loot
    /// markers (placed a few metres apart). Made into <see cref="Locations"/>, the world's location list.
    /// </summary>
    public static readonly (string Name, Heightmap.Biome Biome, string Markers)[] LocationList =
    {
        ("TrollCave", Heightmap.Biome.BlackForest, "TreasureChest_trollcave TreasureChest_trollcave"),
    };

    /// <summary>The locations made by <see cref="Make"/> (ZoneSystem.m_locations at the world's start).</summary>
    public static readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();

    /// <summary>The game's status effects the plug-in looks up (type, then names); into ObjectDB.m_StatusEffects.</summary>
    public static readonly (Type Type, string Names)[] StatusList =
    {
        (typeof(SE_Stats), "CampFire Warm"),
        (typeof(SE_Rested), "Rested"),
        (typeof(SE_Poison), "Poison"),
    };

    /// <summary>The status effects made by <see cref="Make"/>.</summary>
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();

    /// <summary>The inactive parent of all game prefabs.</summary>
    public static GameObject Holder { get; private set; }

    /// <summary>Every prefab made, in list order.</summary>
    public static readonly List<GameObject> All = new List<GameObject>();

    /// <summary>One factory per kind: the components a prefab of that kind gets (its visual parts come after).</summary>
    private static readonly Dictionary<string, Action<GameObject, string>> s_factories = new Dictionary<string, Action<GameObject, string>>
    {
        ["piecetable"] = (go, arg) => go.AddComponent<PieceTable>(),
        ["tool"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Misc, 1, arg),
        ["weapon"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, arg),
        ["bow"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, arg),
        ["shield"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Misc, 1, arg),
        ["ammo"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Ammo, 100, arg),
        ["helmet"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Helmet, 1, arg),
        ["body"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Chest, 1, arg),
        ["legs"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Legs, 1, arg),
        ["shoulder"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Shoulder, 1, arg),
        ["utility"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Utility, 1, arg),
        ["material"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Material, 50, arg),
        ["trophy"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Misc, 20, arg),
        ["fish"] = (go, arg) => { Item(go, ItemDrop.ItemData.ItemType.Material, 1, arg); go.AddComponent<Fish>(); },
        ["meadbase"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Material, 50, arg),
        ["food"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Consumable, 10, arg),
        ["drink"] = (go, arg) => Item(go, ItemDrop.ItemData.ItemType.Consumable, 10, arg).m_isDrink = true,
        ["feast"] = Feast,
        ["station"] = (go, arg) => Station(go),
        ["extension"] = (go, arg) => Piece(go).gameObject.AddComponent<StationExtension>(),
        ["cooker"] = (go, arg) => Cooker(go),
        ["fermenter"] = (go, arg) => Piece(go).gameObject.AddComponent<Fermenter>().m_name = Token("piece_", go.name),
        ["smelter"] = (go, arg) => Piece(go).gameObject.AddComponent<Smelter>().m_name = Token("piece_", go.name),
        ["fire"] = (go, arg) => Piece(go).gameObject.AddComponent<Fireplace>().m_name = Token("piece_", go.name),
        ["hive"] = (go, arg) => Piece(go).gameObject.AddComponent<Beehive>().m_name = Token("piece_", go.name),
        ["piece"] = (go, arg) => Piece(go),
        ["chest"] = (go, arg) => Container(Piece(go).gameObject, arg),
        ["sign"] = (go, arg) => Piece(go).gameObject.AddComponent<Sign>(),
        ["container"] = (go, arg) => Container(Net(go)),
        ["creature"] = (go, arg) => Creature<Character, MonsterAI>(go),
        ["boss"] = (go, arg) => Creature<Character, MonsterAI>(go).m_boss = true,
        ["animal"] = (go, arg) => Creature<Character, AnimalAI>(go),
        ["livestock"] = (go, arg) => Livestock(go, arg, Character.Faction.ForestMonsters, LivestockFood, 600f, 1200f),
        ["poultry"] = Poultry,
        ["young"] = Young,
        ["humanoid"] = (go, arg) => Humanoid(go),
        ["trader"] = Trader,
        ["player"] = Player,
        ["pickable"] = (go, arg) => Pickable(go),
        ["sapling"] = Sapling,
        ["tree"] = Tree,
        ["smalltree"] = (go, arg) => Crown(Destructible(go)),
        ["odin"] = (go, arg) => Net(go).AddComponent<Odin>(),
        ["raven"] = (go, arg) => go.AddComponent<Raven>(),
        ["float"] = (go, arg) => Net(go).AddComponent<FishingFloat>(),
        ["projectile"] = (go, arg) => Net(go).AddComponent<Projectile>(),
        ["effect"] = (go, arg) => { },
    };

    /// <summary>Makes every listed prefab once (later calls return the same list).</summary>
    public static List<GameObject> Make()
    {
        if (Holder)
        {
            return All;
        }
        Holder = new GameObject("Game prefabs");
        Holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(Holder);
        // The tools point at their piece tables, so the tables come first in the list.
        foreach ((string kind, string names) in List)
        {
            Action<GameObject, string> factory = s_factories[kind];
            foreach (string entry in names.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = entry.IndexOf(':');
                string name = colon < 0 ? entry : entry.Substring(0, colon);
                var go = new GameObject(name);
                go.transform.SetParent(Holder.transform, false);
                factory(go, colon < 0 ? null : entry.Substring(colon + 1));
                if (kind != "piecetable")
                {
                    (string, string) named = Array.Find(MaterialList, m => m.Prefab == name);
                    foreach (string material in (named.Item2 ?? name).Split(' '))
                    {
                        Model(go, "model", material);
                    }
                }
                All.Add(go);
            }
        }
        // Links between prefabs (offspring, grown forms) once every prefab is made.
        foreach (Action link in s_links)
        {
            link();
        }
        s_links.Clear();
        foreach ((string kind, string station, string material, int amount, int perLevel, string idol) in RecipeList)
        {
            string names = Array.Find(List, e => e.Kind == kind).Names;
            foreach (string entry in names.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Recipes.Add(Recipe(entry.Split(':')[0], station, material, amount, perLevel, idol));
            }
        }
        Find(UpgradeStation).GetComponent<CraftingStation>().m_upgrader = true;
        foreach ((string name, Heightmap.Biome biome, string markers) in LocationList)
        {
            Locations.Add(Location(name, biome, markers));
        }
        foreach ((Type type, string names) in StatusList)
        {
            foreach (string name in names.Split(' '))
            {
                var effect = (StatusEffect)ScriptableObject.CreateInstance(type);
                effect.name = name;
                effect.m_name = Token("se_", name) + "_name";
                effect.m_icon = BlankIcon(name);
                StatusEffects.Add(effect);
            }
        }
        return All;
    }

    /// <summary>The prefab of that name among the made ones (null if none).</summary>
    public static GameObject Find(string name) => All.Find(go => go && go.name == name);

    /// <summary>A visual part: a child with a blank mesh and a material of its own.</summary>
    private static MeshRenderer Model(GameObject go, string part, string material)
    {
        var child = new GameObject(part);
        child.transform.SetParent(go.transform, false);
        child.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name + "_" + part };
        MeshRenderer renderer = child.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = material } };
        return renderer;
    }

    /// <summary>The token of a name; a name that already starts with the prefix (piece_cauldron) does not get it twice.</summary>
    private static string Token(string prefix, string name) =>
        "$" + (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? string.Empty : prefix) + name.ToLowerInvariant();

    private static GameObject Net(GameObject go)
    {
        go.AddComponent<ZNetView>().m_persistent = true;
        return go;
    }

    private static Sprite BlankIcon(string name)
    {
        var texture = new Texture2D(64, 64) { name = name };
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    /// <summary>An item: ZNetView, ItemDrop with shared data of the given type; a tool carries its piece table.</summary>
    private static ItemDrop.ItemData.SharedData Item(GameObject go, ItemDrop.ItemData.ItemType type, int stack, string pieceTable)
    {
        ItemDrop drop = Net(go).AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        drop.m_itemData.m_dropPrefab = go;
        shared.m_name = Token("item_", go.name);
        shared.m_description = shared.m_name + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_icons = new[] { BlankIcon(go.name) };
        // Equipment (tools, weapons, armour: one to a stack) wears down; materials, food and fish do not.
        shared.m_useDurability = stack == 1 && type != ItemDrop.ItemData.ItemType.Material
            && type != ItemDrop.ItemData.ItemType.Consumable;
        if (pieceTable != null)
        {
            GameObject table = Find(pieceTable);
            shared.m_buildPieces = table ? table.GetComponent<PieceTable>() : null;
        }
        return shared;
    }

    /// <summary>What every listed piece costs to build (one of this item).</summary>
    public const string PieceCost = "Wood";

    private static Piece Piece(GameObject go)
    {
        Piece piece = Net(go).AddComponent<Piece>();
        piece.m_name = Token("piece_", go.name);
        piece.m_icon = BlankIcon(go.name);
        ItemDrop cost = Find(PieceCost)?.GetComponent<ItemDrop>();
        piece.m_resources = cost ? new[] { new Piece.Requirement { m_resItem = cost, m_amount = 1 } } : new Piece.Requirement[0];
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_new = Child(go, "new");
        wear.m_worn = Child(go, "worn");
        wear.m_broken = Child(go, "broken");
        return piece;
    }

    private static CraftingStation Station(GameObject go)
    {
        Piece(go);
        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = Token("piece_", go.name);
        return station;
    }

    /// <summary>A cooking station: slots, the two switches (food, fuel), fire and fuel objects and a spawn point.</summary>
    private static void Cooker(GameObject go)
    {
        Piece(go);
        CookingStation station = go.AddComponent<CookingStation>();
        station.m_name = Token("piece_", go.name);
        station.m_slots = new[] { Child(go, "slot0").transform, Child(go, "slot1").transform, Child(go, "slot2").transform };
        station.m_addFoodSwitch = Child(go, "addfood").AddComponent<Switch>();
        station.m_addFuelSwitch = Child(go, "addfuel").AddComponent<Switch>();
        station.m_haveFireObject = Child(go, "fire");
        station.m_haveFuelObject = Child(go, "fuel");
        station.m_spawnPoint = Child(go, "spawnpoint").transform;
    }

    private static GameObject Child(GameObject go, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(go.transform, false);
        return child;
    }

    /// <summary>A container; a size after the colon (`8x4`) sets its width and height (the showcase fills 32 stacks a chest).</summary>
    private static void Container(GameObject go, string size = null)
    {
        Container container = go.AddComponent<Container>();
        container.m_name = Token("piece_", go.name);
        if (size != null)
        {
            string[] wh = size.Split('x');
            container.m_width = int.Parse(wh[0]);
            container.m_height = int.Parse(wh[1]);
        }
    }

    /// <summary>A feast: an item that is also a piece, and its "_Material" item (made here too).</summary>
    private static void Feast(GameObject go, string arg)
    {
        ItemDrop.ItemData.SharedData shared = Item(go, ItemDrop.ItemData.ItemType.Consumable, 10, null);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = shared.m_name;
        piece.m_icon = shared.m_icons[0];
        go.AddComponent<Feast>().m_foodItem = go.GetComponent<ItemDrop>();
        var material = new GameObject(go.name + "_Material");
        material.transform.SetParent(Holder.transform, false);
        Item(material, ItemDrop.ItemData.ItemType.Material, 10, null);
        Model(material, "model", material.name);
        All.Add(material);
    }

    /// <summary>Links made after every prefab exists (see <see cref="Make"/>).</summary>
    private static readonly List<Action> s_links = new List<Action>();

    /// <summary>A creature: character, body, animated visual (an Animator on a child), AI, drops, and the body its death
    /// leaves when it has one (<see cref="RagdollList"/>).</summary>
    private static TCharacter Creature<TCharacter, TAI>(GameObject go) where TCharacter : Character where TAI : BaseAI
    {
        TCharacter character = Net(go).AddComponent<TCharacter>();
        character.m_name = Token("enemy_", go.name);
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncAnimation>();
        Child(go, "visual").AddComponent<Animator>();
        go.AddComponent<TAI>();
        go.AddComponent<CharacterDrop>();
        (string, string) body = Array.Find(RagdollList, r => r.Prefab == go.name);
        if (body.Item2 != null)
        {
            GameObject ragdoll = Part(body.Item2);
            ragdoll.AddComponent<Ragdoll>();
            character.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ragdoll } };
        }
        return character;
    }

    /// <summary>A humanoid: equipment, and a head that turns (LookAt) on its visual.</summary>
    private static void Humanoid(GameObject go)
    {
        Creature<Humanoid, MonsterAI>(go).gameObject.AddComponent<VisEquipment>();
        go.GetComponentInChildren<Animator>(true).gameObject.AddComponent<LookAt>();
    }

    /// <summary>A trader: Trader, and a visual with its Animator and LookAt (the trader greets and talks with both).</summary>
    private static void Trader(GameObject go, string arg)
    {
        Net(go).AddComponent<Trader>().m_name = Token("npc_", go.name);
        GameObject visual = Child(go, "visual");
        visual.AddComponent<Animator>();
        visual.AddComponent<LookAt>();
    }

    /// <summary>
    /// A creature that is tamed by feeding and breeds: a humanoid of the faction with an attack, MonsterAI that eats the
    /// foods, Tameable (fed duration, taming time), Procreation with its offspring (after the colon in the list).
    /// </summary>
    private static Tameable Livestock(GameObject go, string offspring, Character.Faction faction, string food, float fedSeconds,
        float tamingSeconds)
    {
        Humanoid humanoid = Creature<Humanoid, MonsterAI>(go);
        humanoid.m_faction = faction;
        humanoid.m_defaultItems = new[] { Attack(go.name) };
        go.GetComponent<MonsterAI>().m_consumeItems = Items(food);
        Tameable tameable = go.AddComponent<Tameable>();
        tameable.m_fedDuration = fedSeconds;
        tameable.m_tamingTime = tamingSeconds;
        Procreation procreation = go.AddComponent<Procreation>();
        s_links.Add(() => procreation.m_offspring = Find(offspring));
        return tameable;
    }

    /// <summary>Poultry: livestock of the animals' faction that is tame from the start and flees while not alerted.</summary>
    private static void Poultry(GameObject go, string offspring)
    {
        Livestock(go, offspring, Character.Faction.AnimalsVeg, PoultryFood, 300f, 600f).m_startsTamed = true;
        go.GetComponent<MonsterAI>().m_fleeIfNotAlerted = true;
    }

    /// <summary>A young creature: it grows into its grown prefab (after the colon in the list).</summary>
    private static void Young(GameObject go, string grown)
    {
        Creature<Character, MonsterAI>(go);
        Growup growup = go.AddComponent<Growup>();
        s_links.Add(() => growup.m_grownPrefab = Find(grown));
    }

    /// <summary>A creature's own attack: a weapon item kept with the prefabs, not registered (no one picks it up).</summary>
    private static GameObject Attack(string creature)
    {
        var go = new GameObject(creature.ToLowerInvariant() + "_attack");
        go.transform.SetParent(Holder.transform, false);
        Item(go, ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, null);
        return go;
    }

    /// <summary>The item prefabs of the names (blank-separated; names not made are left out).</summary>
    private static List<ItemDrop> Items(string names)
    {
        var items = new List<ItemDrop>();
        foreach (string name in names.Split(' '))
        {
            ItemDrop item = Find(name)?.GetComponent<ItemDrop>();
            if (item)
            {
                items.Add(item);
            }
        }
        return items;
    }

    /// <summary>A recipe for the item: the material at the station, and an idol for each upgrade; the item reaches the
    /// equipment quality, and the idol carries its chance.</summary>
    private static Recipe Recipe(string item, string station, string material, int amount, int perLevel, string idol)
    {
        ItemDrop made = Find(item).GetComponent<ItemDrop>();
        made.m_itemData.m_shared.m_maxQuality = EquipmentQuality;
        ItemDrop idolItem = Find(idol).GetComponent<ItemDrop>();
        idolItem.m_itemData.m_shared.m_upgradeChance = IdolChance;
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = made;
        recipe.m_craftingStation = Find(station).GetComponent<CraftingStation>();
        recipe.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = Find(material).GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = perLevel },
            new Piece.Requirement { m_resItem = idolItem, m_amount = 1, m_amountPerLevel = 1, m_upgraderResource = true },
        };
        return recipe;
    }

    /// <summary>A location: its prefab (a Location with copies of the marker prefabs inside, 4 m apart) and its entry.</summary>
    private static ZoneSystem.ZoneLocation Location(string name, Heightmap.Biome biome, string markers)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Holder.transform, false);
        go.AddComponent<Location>();
        int i = 0;
        foreach (string marker in markers.Split(' '))
        {
            GameObject prefab = Find(marker);
            if (prefab)
            {
                GameObject inside = UnityEngine.Object.Instantiate(prefab, go.transform);
                inside.name = marker;
                inside.transform.localPosition = new Vector3(4f * i++, 0f, 4f);
            }
        }
        return new ZoneSystem.ZoneLocation
        {
            m_prefabName = name,
            m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(go),
            m_biome = biome,
        };
    }

    private static void Player(GameObject go, string arg)
    {
        Net(go).AddComponent<Player>().m_name = "Player";
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<VisEquipment>();
        go.AddComponent<Skills>();
    }

    private static Pickable Pickable(GameObject go)
    {
        Pickable pickable = Net(go).AddComponent<Pickable>();
        pickable.m_overrideName = Token("pickable_", go.name);
        return pickable;
    }

    private static void Sapling(GameObject go, string arg)
    {
        Piece(go);
        go.AddComponent<Plant>().m_name = Token("piece_", go.name);
    }

    /// <summary>A small tree or bush: Destructible with a drop table.</summary>
    private static GameObject Destructible(GameObject go)
    {
        Net(go).AddComponent<Destructible>().m_destructibleType = DestructibleType.Tree;
        go.AddComponent<DropOnDestroyed>();
        return go;
    }

    /// <summary>A made part of another prefab (log, stub), kept and registered like the listed ones.</summary>
    private static GameObject Part(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Holder.transform, false);
        Model(go, "model", name);
        All.Add(go);
        return Net(go);
    }

    /// <summary>A tree: TreeBase with its log (that splits in half logs) and stub, a crown and a trunk.</summary>
    private static void Tree(GameObject go, string arg)
    {
        TreeBase tree = Net(go).AddComponent<TreeBase>();
        TreeLog half = Part(go.name + "_log_half").AddComponent<TreeLog>();
        TreeLog log = Part(go.name + "_log").AddComponent<TreeLog>();
        log.m_subLogPrefab = half.gameObject;
        tree.m_logPrefab = log.gameObject;
        tree.m_stubPrefab = Part(go.name + "_stub");
        tree.m_stubPrefab.AddComponent<Destructible>().m_destructibleType = DestructibleType.Tree;
        Crown(go);
        Trunk(go);
    }

    /// <summary>A trunk: the tree's collider, an upright capsule on the default layer (what looks for trees finds).</summary>
    private static void Trunk(GameObject go)
    {
        CapsuleCollider trunk = go.AddComponent<CapsuleCollider>();
        trunk.radius = 0.5f;
        trunk.height = 8f;
        trunk.center = new Vector3(0f, 4f, 0f);
    }

    /// <summary>A crown: a leaf part in the first detail level.</summary>
    private static void Crown(GameObject go)
    {
        MeshRenderer renderer = Model(go, "crown", "leaf");
        LODGroup lod = go.AddComponent<LODGroup>();
        lod.SetLODs(new[] { new LOD(0.5f, new Renderer[] { renderer }) });
    }
}
