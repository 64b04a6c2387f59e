// Stand-in for the Unity engine: the tilemap and its tiles. Cells are one unit wide, with the grid
// at the origin; tiles are blank placeholder assets with no sprites.
using System;
using System.Collections.Generic;

namespace UnityEngine.Tilemaps
{
    public class TileBase : Object { }

    public class AnimatedTile : TileBase { }

    public class Tilemap : Component
    {
        readonly Dictionary<Vector3Int, TileBase> tiles = new Dictionary<Vector3Int, TileBase>();

        public void SetTile(Vector3Int position, TileBase tile) => tiles[position] = tile;
        public TileBase GetTile(Vector3Int position) => tiles.TryGetValue(position, out TileBase tile) ? tile : null;
        public void ClearAllTiles() => tiles.Clear();
        public void CompressBounds() { }

        /// <summary>The cell under a world point.</summary>
        public Vector3Int WorldToCell(Vector3 position) =>
            new Vector3Int((int)Math.Floor(position.x), (int)Math.Floor(position.y), (int)Math.Floor(position.z));

        /// <summary>The cell's lower-left corner.</summary>
        public Vector3 CellToWorld(Vector3Int cell) => new Vector3(cell.x, cell.y, cell.z);
    }

    public class TilemapRenderer : Renderer { }
}
