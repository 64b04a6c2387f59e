// NetworkMapGenerator and MapGenerator: their grid, bounds and lakes.
using Mirror;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;

public class MapTests
{
    /// <summary>Water cells inside the grid; asserts every cell of it is grass or water.</summary>
    static int WaterIn(Tilemap map, int from, int to)
    {
        int water = 0;
        // Both bounds are inclusive, so -50 to 49 covers a 100 by 100 square.
        for (int x = from; x <= to; x++)
            for (int y = from; y <= to; y++)
            {
                TileBase tile = map.GetTile(new Vector3Int(x, y, 0));
                // A null tile fails here, so any hole in the grid fails the test, not just a wrong
                // count.
                Assert.True(tile == Play.Grass || tile == Play.Water);
                if (tile == Play.Water) water++;
            }
        return water;
    }

    [Fact]
    public void TheServerMakesACentredGrassMapWithLakes()
    {
        Play.NewGame();
        NetworkManager.singleton.StartServer();
        Play.Frames(1);
        int water = WaterIn(Play.Map, -50, 49);
        Assert.InRange(water, 5, 5 * 29);
        // Cells just past the edges, x 50 and y -51, must be empty, so the grid stops at the
        // bounds checked above.
        Assert.Null(Play.Map.GetTile(new Vector3Int(50, 0, 0)));
        Assert.Null(Play.Map.GetTile(new Vector3Int(0, -51, 0)));
    }

    [Fact]
    public void AClientBuildsTheServersMapFromTheSyncedSeed()
    {
        Play.NewGame();
        NetworkManager.singleton.StartServer();
        Play.Frames(1);
        // A remote client's copy of the Map: not spawned here, so it runs as a client would.
        GameObject copy = new GameObject("ClientMap");
        // Inactive while its components are added, because AddComponent wakes nothing on an
        // inactive object; SetActive(true) then wakes the generator with mapSeed already copied.
        copy.SetActive(false);
        Tilemap tiles = copy.AddComponent<Tilemap>();
        copy.AddComponent<NetworkIdentity>();
        copy.AddComponent<NetworkMapGenerator>().mapSeed = Play.Map.GetComponent<NetworkMapGenerator>().mapSeed;
        copy.SetActive(true);
        Play.Frames(1);
        Assert.Equal(WaterIn(Play.Map, -50, 49), WaterIn(tiles, -50, 49));
        for (int x = -50; x < 50; x++)
            for (int y = -50; y < 50; y++)
                Assert.Same(Play.Map.GetTile(new Vector3Int(x, y, 0)), tiles.GetTile(new Vector3Int(x, y, 0)));
    }

    [Fact]
    public void TheSinglePlayerMapRunsFrom0To99WithLakes()
    {
        Play.NewGame();
        GameObject mapObject = new GameObject("Single");
        // The same order as above: tilemap and tiles are assigned before the generator wakes.
        mapObject.SetActive(false);
        MapGenerator generator = mapObject.AddComponent<MapGenerator>();
        generator.tilemap = mapObject.AddComponent<Tilemap>();
        generator.grassTile = (AnimatedTile)Play.Grass;
        generator.waterTile = (AnimatedTile)Play.Water;
        mapObject.SetActive(true);
        Play.Frames(1);
        int water = WaterIn(generator.tilemap, 0, 99);
        Assert.InRange(water, 1, 5 * 30);
        // Cells -1 and 100 lie just outside the 0 to 99 grid.
        Assert.Null(generator.tilemap.GetTile(new Vector3Int(-1, 0, 0)));
        Assert.Null(generator.tilemap.GetTile(new Vector3Int(0, 100, 0)));
    }
}
