/*
 * Declares the Mistlands content set as one static data object: two buffs, the foraged and crafted
 * food items, three pickable plants, one creature drop and one feast. Entries refer to each other
 * only by string id. For example, truffles picked from KM_Pickable_Truffles are ground with lard
 * into KM_TrufflePaste, and that paste then feeds the terrine, omelette and seeker dishes. Those
 * dishes are in turn ingredients of KM_FeastMist, whose Buff names KM_SE_MistSense, defined at the
 * top of the same set. The static import of Make supplies the Buff, Model, Food, Use, Spawn and
 * Rgb helpers.
 */
using static Elvatec.Content.Make;
using ContentSet = Elvatec.Content.Def.ContentSet;
using ItemDef = Elvatec.Content.Def.ItemDef;
using PlantDef = Elvatec.Content.Def.PlantDef;
using DropDef = Elvatec.Content.Def.DropDef;
using BuffDef = Elvatec.Content.Def.BuffDef;
using FeastDef = Elvatec.Content.Def.FeastDef;

namespace Elvatec.Content.Biomes
{
  /// <summary>
  /// Holds no behaviour of its own; everything is the single Set field, built by one object
  /// initializer when the class is first touched.
  /// </summary>
  internal static class Mistlands
  {
    /// <summary>
    /// Ids are plain strings, so links such as KM_YggBun's Buff="KM_SE_Fika",
    /// CookFrom="KM_YggBunDough" and the plants' Item values must match the Id of the entry they
    /// name character for character, and the compiler does not check them. Changing an Id means
    /// updating every string that refers to it here. The lambdas in Buffs set fields on the status
    /// effect: Fika sets its stamina regeneration multiplier to 1.15, matching the "+15 %" text.
    /// Mist sense sets the eitr regeneration multiplier to 1.15 and the stealth modifier to -0.25.
    /// Any change to these numbers should be mirrored in the descriptions, which repeat them as
    /// prose. The hare drop's Chance of 0.10 is the "one misthare in ten" that KM_HareFoot's
    /// description promises. Among the items, only the glowing moss jelly and the Ygg bud broth
    /// pass a fifth value to Food, as does the feast below. The truffle plant's spawn is the only
    /// one also wrapped in Area with BiomeArea.Median.
    /// </summary>
    public static readonly ContentSet Set = new ContentSet
    {
      Name = "Mistlands",
      Buffs = new[]
      {
        Buff("KM_SE_Fika", "Fika", "A bun and a break. Everything feels a little easier. +15 % stamina regeneration.", 20, "KM_YggBun", null, se => se.m_staminaRegenMultiplier = 1.15f),
        Buff("KM_SE_MistSense", "Mist sense", "The mist is your friend. +15 % eitr regeneration, harder to spot.", 50, "KM_FeastMist_Material", null, se => { se.m_eitrRegenMultiplier = 1.15f; se.m_stealthModifier = -0.25f; }),
      },
      Items = new[]
      {
        new ItemDef{ Id="KM_Truffles", CloneFrom="Raspberry", NameEn="Truffles", Model=Model("truffle",1.6f,("truffle","2B2420")), DescEn="Black truffles from under the misty roots. Pungent and precious.", Food=Food(22,22,1,15) },
        new ItemDef{ Id="KM_GlowMoss", CloneFrom="Raspberry", NameEn="Glowing moss", Model=Model("moss_clump",1.4f,("moss","6FD0C0")), DescEn="Faintly glowing moss from the mist. It tingles with eitr." },
        new ItemDef{ Id="KM_YggaBuds", CloneFrom="Raspberry", NameEn="Ygg buds", Model=Model("berry_handful",1.3f,("berry","9FD8A0")), DescEn="Tender buds from the young shoots of Yggdrasil's roots." },
        new ItemDef{ Id="KM_HareFoot", CloneFrom="Raspberry", NameEn="Lucky hare's foot", StackSize=20, Model=Model("hare_foot",1.4f,("fur","B5A58C"),("claw","3C3530"),("cord","6B4A2E")), DescEn="One misthare in ten leaves a foot behind that is luckier than the rest of it was. Brewers of Sleipnir's mead pay for these." },
        new ItemDef{ Id="KM_TrufflePaste", CloneFrom="QueensJam", Tint=Rgb(0.4f,0.35f,0.3f), NameEn="Truffle paste", DescEn="Black truffles ground with lard on the quern. A little goes a long way.", Station="KM_piece_Quern", Amount=2, Ingredients=Use(("KM_Truffles",2),("KM_Lard",1)) },
        new ItemDef{ Id="KM_YggSpice", CloneFrom="Raspberry", NameEn="Ygg bark spice", Model=Pile("8A4A2A",1.3f), DescEn="Yggdrasil wood ground fine on the quern. It smells warm and sweet – almost like cinnamon from the far south.", Station="KM_piece_Quern", Amount=2, Ingredients=Use(("YggdrasilWood",2)) },
        new ItemDef{ Id="KM_PuffPowder", CloneFrom="Raspberry", NameEn="Jotun puff powder", Model=Pile("D8C8A0",1.3f), DescEn="Dried jotun puffs ground to a savoury powder. One spoon makes any broth deeper.", Station="KM_piece_Quern", Amount=2, Ingredients=Use(("MushroomJotunPuffs",3)) },
        new ItemDef{ Id="KM_YggBunDough", CloneFrom="Raspberry", NameEn="Ygg bun dough", Model=Dough("D8B888","8A4A2A"), DescEn="Barley dough with egg, honey and Ygg bark spice, rolled up into knots. Bake it in an oven.", Station="piece_preptable", Amount=2, Ingredients=Use(("BarleyFlour",2),("KM_YggSpice",1),("Honey",1),("ChickenEgg",1)) },
        new ItemDef{ Id="KM_HareTerrineUnbaked", CloneFrom="MisthareSupremeUncooked", Tint=Rgb(0.85f,0.75f,0.7f), NameEn="Unbaked hare terrine", DescEn="Misthare pressed into a form with truffle paste and lard. Bake it in the stone oven.", Station="piece_preptable", Ingredients=Use(("HareMeat",2),("KM_TrufflePaste",1),("KM_Lard",1)) },
        new ItemDef{ Id="KM_YggBun", CloneFrom="VikingCupcake", Tint=Rgb(0.9f,0.7f,0.5f), NameEn="Yggbulle", DescEn="A sticky spiced bun twisted into a knot. Best with a hot drink and nowhere to be. +15 % stamina regeneration for 20 minutes.", Food=Food(30,88,3,30), Buff="KM_SE_Fika", CookFrom="KM_YggBunDough", CookStation="KM_piece_ClayOven", CookSeconds=40 },
        new ItemDef{ Id="KM_HareTerrine", CloneFrom="MisthareSupreme", Tint=Rgb(0.8f,0.7f,0.65f), NameEn="Hare terrine", DescEn="A slice of misthare terrine with a black truffle heart.", Food=Food(92,30,6,30), CookFrom="KM_HareTerrineUnbaked", CookStation="piece_oven", CookSeconds=50 },
        new ItemDef{ Id="KM_HareRagout", CloneFrom="MisthareSupreme", Tint=Rgb(0.9f,0.8f,0.7f), NameEn="Misthare ragout", DescEn="Misthare braised in kitchen mead with ceps and jotun puff powder.", Food=Food(74,44,5,30), Station="KM_piece_HunterCauldron", StationLevel=5, Ingredients=Use(("HareMeat",1),("KM_KitchenMead",1),("KM_Cep",2),("KM_PuffPowder",1)) },
        new ItemDef{ Id="KM_TruffleOmelette", CloneFrom="MushroomOmelette", Tint=Rgb(0.7f,0.65f,0.6f), NameEn="Truffle omelette", DescEn="Fluffy eggs with black truffle paste.", Food=Food(32,92,4,25), Station="KM_piece_HarvestCauldron", StationLevel=5, Ingredients=Use(("ChickenEgg",3),("KM_TrufflePaste",1)) },
        new ItemDef{ Id="KM_GlowMossJelly", CloneFrom="YggdrasilPorridge", Tint=Rgb(0.6f,1f,1f), NameEn="Glowing moss jelly", DescEn="A wobbling, faintly glowing jelly full of eitr.", Food=Food(20,10,3,20,92), Station="piece_cauldron", StationLevel=5, Ingredients=Use(("KM_GlowMoss",3),("RoyalJelly",1)) },
        new ItemDef{ Id="KM_SeekerTruffle", CloneFrom="MeatPlatter", Tint=Rgb(0.7f,0.7f,0.75f), NameEn="Seeker braised with truffles", DescEn="Seeker meat braised under truffle paste. Better than it sounds.", Food=Food(84,30,5,35), Station="KM_piece_HunterCauldron", StationLevel=5, Ingredients=Use(("BugMeat",2),("KM_TrufflePaste",1)) },
        new ItemDef{ Id="KM_YggaBroth", CloneFrom="SealSoup", Tint=Rgb(0.7f,0.9f,1f), NameEn="Ygg bud broth", DescEn="A clear broth of Ygg buds, magecap and jotun puff powder on bone stock.", Food=Food(34,22,5,30,84), Station="piece_cauldron", StationLevel=5, Ingredients=Use(("KM_YggaBuds",3),("MushroomMagecap",1),("KM_PuffPowder",1),("KM_BoneStock",1)) },
      },
      Plants = new[]
      {
        new PlantDef{ Id="KM_Pickable_Truffles", CloneFrom="Pickable_Dandelion", Item="KM_Truffles", RespawnMinutes=480, Model=Model("truffle",2.5f,("truffle","2B2420")), Spawn=Area(Forest(Spawn(Heightmap.Biome.Mistlands,0.9f,1,2,3,0,1,1000,30),0f,1f),Heightmap.BiomeArea.Median) },
        new PlantDef{ Id="KM_Pickable_GlowMoss", CloneFrom="Pickable_Dandelion", Item="KM_GlowMoss", Amount=2, RespawnMinutes=300, Model=Model("moss_clump",2.2f,("moss","6FD0C0")), Spawn=Spawn(Heightmap.Biome.Mistlands,0.3f,2,4,3,0,2,1000,60) },
        new PlantDef{ Id="KM_Pickable_YggaBuds", CloneFrom="Pickable_Dandelion", Item="KM_YggaBuds", Amount=2, RespawnMinutes=300, Model=Model("herb_plant",0.9f,("leaf","9FD8A0"),("stem","5A7A6A")), Spawn=Forest(Spawn(Heightmap.Biome.Mistlands,0.55f,1,3,3,0,1,1000,40),0f,1.15f) },
      },
      Drops = new[]
      {
        new DropDef{ Creature = "Hare", Item = "KM_HareFoot", Chance = 0.10f },
      },
      Feasts = new[]
      {
        new FeastDef{
          // Consumes one of each of two dishes and two of each of four others, ten dishes in all.
          // Four of them carry truffle paste directly: one terrine through its unbaked form, one
          // ragout-free omelette pair and one seeker pair. Counted per dish, that is 1 + 2 + 2 = 5
          // paste. At Amount=2 per quern craft, that needs three crafts, using 6 truffles and 3
          // lard and leaving one paste over. The two Ygg buns need at least one dough craft, which
          // yields two, and that craft needs one Ygg bark spice.
          Id="KM_FeastMist", CloneFrom="FeastMistlands", NameEn="Dimmans gästabud",
          Tint=Rgb(0.85f,0.9f,1f),
          DescEn="The feast of the mist: hare terrine, misthare ragout, truffle omelette, glowing moss jelly, seeker with truffles and Ygg buns. Place it with the serving tray – eitr flows faster and the mist hides you.",
          Food=Food(66,66,5,50,34), Buff="KM_SE_MistSense",
          Ingredients=Use(("KM_HareTerrine",1),("KM_HareRagout",1),("KM_TruffleOmelette",2),("KM_GlowMossJelly",2),("KM_SeekerTruffle",2),("KM_YggBun",2)),
        },
      },
    };
  }
}
