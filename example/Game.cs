// The start: plays Unity's part for the game's scripts on the stand-ins in stubs/. It makes the
// assets and the scene in code, as Unity would load them, then runs frames from lines of input.
using System;
using System.Linq;
using System.Text;
using Mirror;
using UnityEngine;
using UnityEngine.Tilemaps;

public static class Game
{
    static GameObject map;

    /// <summary>
    /// Lines: "KEYS [N]" holds the keys (KeyCode names joined by +) for N frames, "wait N" runs N
    /// frames with no key held, "map" prints the map. The end of input quits, as closing the game does.
    /// </summary>
    public static void Main()
    {
        BuildScene();
        Host.RunFrame();
        for (string line; (line = Console.ReadLine()) != null;) Command(line);
        Application.Quit();
        Console.Write(MapText());
    }

    public static void BuildScene()
    {
        Resources.AddAsset(new AnimatedTile { name = "GrassTile" }, "GrassTile");
        Resources.AddAsset(new AnimatedTile { name = "WaterTile" }, "WaterTile");

        GameObject player = Prefab("Player", null, "Player");
        player.AddComponent<NetworkIdentity>();
        player.AddComponent<Rigidbody2D>();
        player.AddComponent<Animator>();
        player.AddComponent<PlayerMove>();

        GameObject dog = Prefab("Dog", "Prefabs/Dog", "Untagged");
        dog.AddComponent<NetworkIdentity>();
        dog.AddComponent<Rigidbody2D>();
        dog.AddComponent<Animator>();
        dog.AddComponent<SpriteRenderer>();
        dog.AddComponent<NetworkTransformUnreliable>();
        dog.AddComponent<DogAI>();

        GameObject ball = Prefab("Ball", "Prefabs/Ball", "Ball");
        ball.AddComponent<NetworkIdentity>();
        ball.AddComponent<Rigidbody2D>();
        ball.AddComponent<BallController>();

        new GameObject("Main Camera").AddComponent<Camera>();

        // Mirror keeps the scene's networked objects switched off until the server spawns them.
        map = new GameObject("Map");
        map.SetActive(false);
        map.AddComponent<Tilemap>();
        map.AddComponent<TilemapRenderer>();
        map.AddComponent<NetworkIdentity>();
        map.AddComponent<NetworkMapGenerator>();

        GameObject managerObject = new GameObject("NetworkManager");
        managerObject.SetActive(false);
        DogGameNetworkManager manager = managerObject.AddComponent<DogGameNetworkManager>();
        manager.playerPrefab = player;
        manager.transport = managerObject.AddComponent<kcp2k.KcpTransport>();
        managerObject.AddComponent<CommandLineArgs>();
        managerObject.SetActive(true);
    }

    static GameObject Prefab(string name, string path, string tag)
    {
        GameObject prefab = Resources.AddAsset(new GameObject(name), path);
        prefab.tag = tag;
        return prefab;
    }

    static void Command(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int frames = 1;
        if (words.Length == 0) return;
        KeyCode?[] keys = words[0].Split('+')
            .Select(name => Enum.TryParse(name, true, out KeyCode key) && Enum.IsDefined(key) ? key : (KeyCode?)null).ToArray();
        if (words.Length > 2 || (words.Length == 2 && !int.TryParse(words[1], out frames)))
            Console.WriteLine($"Unknown word: {words.Last()}; line skipped");
        else if (words[0] == "map" && words.Length == 1)
            Console.Write(MapText());
        else if (words[0] == "wait")
            for (int i = 0; i < frames; i++) Host.RunFrame();
        else if (keys.All(key => key.HasValue))
            for (int i = 0; i < frames; i++) Host.RunFrame(keys.Select(key => key.Value).ToArray());
        else
            Console.WriteLine($"Unknown word: {words[0]}; line skipped");
    }

    /// <summary>A row a line from the top: . grass, ~ water, P player, D dog, o ball.</summary>
    static string MapText()
    {
        Tilemap tilemap = map.GetComponent<Tilemap>();
        NetworkMapGenerator generator = map.GetComponent<NetworkMapGenerator>();
        TileBase grass = Resources.Load<AnimatedTile>("GrassTile");
        int left = -generator.mapWidth / 2, bottom = -generator.mapHeight / 2;
        char[,] cells = new char[generator.mapWidth, generator.mapHeight];
        for (int x = 0; x < generator.mapWidth; x++)
            for (int y = 0; y < generator.mapHeight; y++)
            {
                TileBase tile = tilemap.GetTile(new Vector3Int(left + x, bottom + y, 0));
                cells[x, y] = tile == null ? ' ' : tile == grass ? '.' : '~';
            }
        void Mark(Component[] things, char mark)
        {
            foreach (Component thing in things)
            {
                Vector3Int cell = tilemap.WorldToCell(thing.transform.position);
                if (cell.x >= left && cell.x < left + generator.mapWidth && cell.y >= bottom && cell.y < bottom + generator.mapHeight)
                    cells[cell.x - left, cell.y - bottom] = mark;
            }
        }
        Mark(UnityEngine.Object.FindObjectsByType<BallController>(FindObjectsSortMode.None), 'o');
        Mark(UnityEngine.Object.FindObjectsByType<DogAI>(FindObjectsSortMode.None), 'D');
        Mark(UnityEngine.Object.FindObjectsByType<PlayerMove>(FindObjectsSortMode.None), 'P');
        StringBuilder text = new StringBuilder();
        for (int y = generator.mapHeight - 1; y >= 0; y--)
        {
            for (int x = 0; x < generator.mapWidth; x++) text.Append(cells[x, y]);
            text.AppendLine();
        }
        return text.ToString();
    }
}
