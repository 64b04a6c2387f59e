using UnityEngine;
using Mirror;
using System.Collections.Generic;
using UnityEngine.Tilemaps;

/// <summary>
/// Map generation on a centred grid: the server picks a seed, and clients build the same map from
/// the synced seed.
/// </summary>
public class NetworkMapGenerator : NetworkBehaviour
{
    [Header("Map Settings")]
    public int mapWidth = 100;
    public int mapHeight = 100;
    public int lakeCount = 5;
    public int minLakeSize = 10;
    public int maxLakeSize = 30;
    [SyncVar] public int mapSeed; // Picked by the server; clients build the same map from it
    
    [Header("Tile References")]
    public AnimatedTile grassTile;
    public AnimatedTile waterTile;
    
    private Tilemap tilemap;
    private TilemapRenderer tilemapRenderer;
    
    void Start()
    {
        tilemap = GetComponent<Tilemap>();
        tilemapRenderer = GetComponent<TilemapRenderer>();
        
        if (tilemap == null)
        {
            Debug.LogError("NetworkMapGenerator: No Tilemap component found!");
            return;
        }
        
        // Load default tiles if not assigned
        if (grassTile == null)
        {
            grassTile = Resources.Load<AnimatedTile>("GrassTile");
            if (grassTile == null)
                grassTile = Resources.Load<AnimatedTile>("Grass");
        }
        
        if (waterTile == null)
        {
            waterTile = Resources.Load<AnimatedTile>("WaterTile");
            if (waterTile == null)
                waterTile = Resources.Load<AnimatedTile>("Water");
        }
        
        // The server picks the seed; a client generates the same map from the synced seed
        if (isServer)
        {
            Debug.Log("NetworkMapGenerator: Server generating shared map");
            mapSeed = Random.Range(int.MinValue, int.MaxValue);
        }
        else
        {
            Debug.Log("NetworkMapGenerator: Client generating map from the server's seed");
        }
        GenerateMap();
    }
    
    private void GenerateMap()
    {
        // Tiles are loaded in Start, so this check covers both inspector and Resources lookups
        // failing.
        if (grassTile == null || waterTile == null)
        {
            Debug.LogError("NetworkMapGenerator: Missing tile assets!");
            return;
        }
        
        Random.InitState(mapSeed);
        // Fill the entire map with grass
        for (int x = -mapWidth / 2; x < mapWidth / 2; x++)
        {
            // With the default 100, cells run -50 to 49 on each axis; odd sizes lose one column or
            // row to integer division.
            for (int y = -mapHeight / 2; y < mapHeight / 2; y++)
            {
                Vector3Int pos = new Vector3Int(x, y, 0);
                tilemap.SetTile(pos, grassTile);
            }
        }
        
        // Generate lakes with blob animation
        for (int i = 0; i < lakeCount; i++)
        {
            // Keeps lake centres 10 cells inside each edge. Lakes can still spread past the grass
            // area, since nothing bounds-checks the lake cells.
            Vector3Int center = new Vector3Int(
                Random.Range(-mapWidth / 2 + 10, mapWidth / 2 - 10),
                Random.Range(-mapHeight / 2 + 10, mapHeight / 2 - 10),
                0
            );
            
            // The int overload excludes maxLakeSize, so sizes run from minLakeSize to maxLakeSize
            // minus 1.
            int size = Random.Range(minLakeSize, maxLakeSize);
            GenerateLake(center, size);
        }
        
        // Tell clients to refresh their tilemap
        if (isServer) RpcSendMapData();
        
        Debug.Log($"NetworkMapGenerator: Generated map with {lakeCount} lakes");
    }
    
    private void GenerateLake(Vector3Int center, int size)
    {
        Queue<Vector3Int> queue = new Queue<Vector3Int>();
        HashSet<Vector3Int> visited = new HashSet<Vector3Int>();
        
        queue.Enqueue(center);
        // Cells are marked visited when queued, so each cell is placed at most once per lake.
        visited.Add(center);
        int tilesPlaced = 0;
        
        while (queue.Count > 0 && tilesPlaced < size)
        {
            Vector3Int pos = queue.Dequeue();
            
            // Place water tile
            tilemap.SetTile(pos, waterTile);
            tilesPlaced++;
            
            // Add neighbors with random chance for organic blob shape
            Vector3Int[] directions = {
                pos + Vector3Int.up,
                pos + Vector3Int.down,
                pos + Vector3Int.left,
                pos + Vector3Int.right
            };
            
            foreach (Vector3Int neighbor in directions)
            {
                if (!visited.Contains(neighbor) && Random.value < 0.6f)
                {
                    visited.Add(neighbor);
                    queue.Enqueue(neighbor);
                }
            }
        }
    }
    
    [ClientRpc]
    private void RpcSendMapData()
    {
        // Force tilemap refresh on client
        if (tilemap != null)
        {
            // Clients only rebuild bounds and toggle the renderer here; they place the tiles
            // themselves from the synced seed.
            tilemap.CompressBounds();
            if (tilemapRenderer != null)
            {
                tilemapRenderer.enabled = false;
                tilemapRenderer.enabled = true;
            }
        }
        
        Debug.Log("NetworkMapGenerator: Client received map data");
    }
}
