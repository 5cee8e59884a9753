/*
 * Small tag enums shared by the content code. Only LootTier sets explicit values, numbering its
 * nine regions from 1 to 9 in progression order.
 */
namespace Elvatec.Content;

internal enum FaunaStep { Idle, Wild, Alerted, Hungry, Waiting, NoTrees, Full, Produced }

internal enum ForgeKind { Pickaxe, Axe }

internal enum ForgeSlot { Metal, Wood, Rare }

internal enum GuestReward { Gift, Scroll, Song }

internal enum HabitatKind { TreeTrunk, TreeFoot, RockSide }

internal enum LootTier
{
    Meadows = 1,
    BlackForest = 2,
    Ocean = 3,
    Swamp = 4,
    Mountain = 5,
    Plains = 6,
    Mistlands = 7,
    Ashlands = 8,
    DeepNorth = 9,
}

internal enum Sky { Dull, Sun, Mist, Rain, Blizzard }

internal enum WeatherGroup { None, Damp, Sunny, Bog }
