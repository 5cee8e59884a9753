// Stand-in for the modding library's (Jotunn) name constants: the names the plug-in uses, matching the prefab and
// piece-table names of the stand-in game.
namespace Jotunn.Configs
{
    /// <summary>Names of the game's piece tables (the PieceTable objects that the build tools carry).</summary>
    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
        public const string Cultivator = "_CultivatorPieceTable";
        public const string ServingTray = "_FeastPieceTable";
    }

    /// <summary>Prefab names of the game's crafting stations.</summary>
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
        public const string BlackForge = "blackforge";
    }

    /// <summary>Names of the game's piece categories (Piece.PieceCategory members).</summary>
    public static class PieceCategories
    {
        public const string Misc = "Misc";
        public const string Building = "Building";
        public const string Furniture = "Furniture";
    }

    /// <summary>Names of piece usage tags (Piece.UsageTagFlags members).</summary>
    public static class PieceUsages
    {
        public const string Decor = "Decor";
    }

    /// <summary>Prefab names of the game's smelting stations.</summary>
    public static class Smelters
    {
        public const string Windmill = "windmill";
    }
}
