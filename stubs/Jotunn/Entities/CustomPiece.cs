// Stand-in for the modding library's (Jotunn) CustomPiece and CustomPieceTable: only what the plug-in calls.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>
    /// A buildable piece made from a prefab: the PieceConfig's texts, icon, category and usage go into its Piece at
    /// once (a Piece is added if the prefab has none); PieceManager.AddPiece puts the prefab into its piece table (by
    /// name) when the game starts, with its station and ingredients looked up then.
    /// </summary>
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        internal PieceConfig Config { get; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Config = pieceConfig;
            PieceTable = pieceConfig?.PieceTable;
            if (!piecePrefab) return;
            Piece = piecePrefab.GetComponent<Piece>();
            if (!Piece) Piece = piecePrefab.AddComponent<Piece>();
            pieceConfig?.Apply(Piece);
        }

        public override string ToString() => PiecePrefab ? PiecePrefab.name : "(CustomPiece without prefab)";
    }

    /// <summary>A piece table of the mod's own, found by its name (e.g. for a build tool's m_buildPieces).</summary>
    public class CustomPieceTable
    {
        internal GameObject PieceTablePrefab { get; }
        internal PieceTable PieceTable { get; }

        public CustomPieceTable(string name, PieceTableConfig config)
        {
            PieceTablePrefab = new GameObject(name);
            PieceTablePrefab.transform.SetParent(PrefabManager.Instance.Container, false);
            PieceTable = PieceTablePrefab.AddComponent<PieceTable>();
            PieceTable.m_canRemovePieces = config == null || config.CanRemovePieces;
        }

        public override string ToString() => PieceTablePrefab ? PieceTablePrefab.name : "(CustomPieceTable)";
    }
}
