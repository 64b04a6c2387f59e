/*
 * Builds a width-by-height grid of grass with numLakes water blobs and paints it onto the tilemap
 * at cells (0,0) to (width-1,height-1). Start allocates the map array, GenerateMap fills it and
 * carves lakes, then DrawMap copies it into tiles, so the array must exist before either runs.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using System.Collections.Generic;

public class MapGenerator : MonoBehaviour
{
    public Tilemap tilemap;
    public AnimatedTile grassTile;
    public AnimatedTile waterTile;

    public int width = 100;
    public int height = 100;
    public int numLakes = 5;
    public int lakeSize = 30;

    private enum TileType { Grass, Water }
    private TileType[,] map;

    void Start()
    {
        map = new TileType[width, height];
        GenerateMap();
        DrawMap();
    }

    void GenerateMap()
    {
        for (int x = 0; x < width; x++)
            for (int y = 0; y < height; y++)
                map[x, y] = TileType.Grass;

        for (int i = 0; i < numLakes; i++)
        {
            // Lake starts stay at least 10 cells from each edge; the integer upper bound is
            // exclusive, so width 100 gives 10 to 89.
            int startX = Random.Range(10, width - 10);
            int startY = Random.Range(10, height - 10);
            CreateLake(startX, startY, lakeSize);
        }
    }

    void CreateLake(int startX, int startY, int size)
    {
        Queue<Vector2Int> queue = new Queue<Vector2Int>();
        HashSet<Vector2Int> visited = new HashSet<Vector2Int>();
        queue.Enqueue(new Vector2Int(startX, startY));
        int tiles = 0;

        // A lake turns at most size cells to water, but can stop sooner because each neighbour is
        // queued with only 60% chance.
        while (queue.Count > 0 && tiles < size)
        {
            Vector2Int pos = queue.Dequeue();
            // Duplicate and out-of-bounds positions can be queued; they are skipped here without
            // counting toward size.
            if (!IsInBounds(pos.x, pos.y) || visited.Contains(pos)) continue;
            visited.Add(pos);
            map[pos.x, pos.y] = TileType.Water;
            tiles++;

            foreach (Vector2Int dir in Directions())
            {
                // Random branching to keep blobby/organic
                if (Random.value < 0.6f)
                    queue.Enqueue(pos + dir);
            }
        }
    }

    void DrawMap()
    {
        // Clearing first removes tiles from an earlier draw that lie outside the grid.
        tilemap.ClearAllTiles();
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                AnimatedTile tile = map[x, y] == TileType.Grass ? grassTile : waterTile;
                tilemap.SetTile(new Vector3Int(x, y, 0), tile);
            }
        }
    }

    bool IsInBounds(int x, int y) => x >= 0 && y >= 0 && x < width && y < height;
    List<Vector2Int> Directions() => new List<Vector2Int>() { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };
}
