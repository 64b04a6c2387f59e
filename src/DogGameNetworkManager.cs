using UnityEngine;
using Mirror;

/// <summary>
/// Network manager for the dog game: configures a SimpleWebTransport when none is set, registers
/// the dog and ball prefabs, and on the server gives each joining player a ball and a dog.
/// </summary>
public class DogGameNetworkManager : NetworkManager
{
    [Header("Dog Game Settings")]
    public GameObject dogPrefab;
    public GameObject ballPrefab;
    
    [Header("Auto-register Prefabs")]
    public bool autoRegisterPrefabs = true;
    
    [Header("SimpleWebTransport Settings")]
    public ushort webPort = 7778;
    public int maxMessageSize = 16384;
    public bool enableNoDelay = true;
    public bool enableSsl = false; // Set to true for HTTPS/WSS in production

    /// <summary>
    /// Order matters here: the transport must be assigned and prefabs added to spawnPrefabs before
    /// base.Awake runs, since the base Awake sets up the manager from that state.
    /// </summary>
    public override void Awake()
    {
        // Headless server fixes
        if (Application.isBatchMode)
        {
            // Batch mode turns off cameras, renderers and canvases so the server does no drawing
            // work.
            Debug.Log("Applying headless server fixes...");
            // Ensure physics runs in background
            Application.runInBackground = true;
            
            // Disable vsync
            QualitySettings.vSyncCount = 0;
            // With vsync off the frame rate is otherwise uncapped, so 30 caps the server tick
            // loop.
            Application.targetFrameRate = 30;
            
            // Disable rendering components
            foreach (Camera cam in FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                // This deactivates the whole GameObject, not just the component, so any other
                // scripts on the same object stop running too.
                cam.gameObject.SetActive(false);
            }
            
            foreach (Renderer renderer in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                // Only the renderer is switched off: its GameObject may also carry a tilemap or
                // gameplay scripts, and those keep running.
                renderer.enabled = false;
            }
            
            foreach (Canvas canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                canvas.gameObject.SetActive(false);
            }
            
            Debug.Log("Headless fixes applied");
        }
        
        // SimpleWebTransport setup for WebGL support
        // Check if transport is already set to avoid overriding user configuration
        if (transport == null)
        {
            // An existing SimpleWebTransport component is reused, so only one is ever added to
            // this object.
            var simpleWebTransport = gameObject.GetComponent<Mirror.SimpleWeb.SimpleWebTransport>();
            if (simpleWebTransport == null)
            {
                simpleWebTransport = gameObject.AddComponent<Mirror.SimpleWeb.SimpleWebTransport>();
            }
            
            // Configure SimpleWebTransport settings
            simpleWebTransport.port = webPort;
            simpleWebTransport.maxMessageSize = maxMessageSize;
            simpleWebTransport.noDelay = enableNoDelay;
            
            // Handle SSL/TLS configuration safely
            if (enableSsl)
            {
                simpleWebTransport.sslEnabled = true;
                Debug.Log("DogGameNetworkManager: SSL enabled for SimpleWebTransport");
            }
            else
            {
                simpleWebTransport.sslEnabled = false;
                Debug.Log("DogGameNetworkManager: SSL disabled for SimpleWebTransport");
            }
            
            // The transport is only set up here when none was assigned in the inspector; an
            // assigned transport keeps its own port and SSL settings.
            transport = simpleWebTransport;
            Debug.Log($"DogGameNetworkManager: Configured SimpleWebTransport - Port: {webPort}, SSL: {enableSsl}, MaxMessageSize: {maxMessageSize}");
        }
        
        // Auto-register prefabs if enabled
        if (autoRegisterPrefabs)
        {
            // Runs before base.Awake so the prefabs are already in spawnPrefabs when the base
            // manager starts.
            RegisterPrefabs();
        }
        
        // Base Awake follows transport assignment and prefab registration.
        base.Awake();
        
        // Start headless server automatically
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            Debug.Log("Headless server detected - starting server automatically");
            // A Null graphics device means no screen, so the server starts itself without any UI
            // input.
            StartServer();
        }
    }

    /// <summary>
    /// Loads prefabs from Resources folder and registers them with NetworkManager
    /// </summary>
    private void RegisterPrefabs()
    {
        // Fills in missing prefabs from Resources, checks their components, then adds each to
        // spawnPrefabs once; a failed component check returns early and registers nothing.
        Debug.Log("DogGameNetworkManager: Starting prefab registration...");
        
        // Load prefabs from Resources if not assigned in inspector
        if (dogPrefab == null)
        {
            Debug.Log("DogGameNetworkManager: Attempting to load dog prefab from Resources/Prefabs/Dog");
            // The Prefabs/ subfolder is tried first and the Resources root second, so a prefab in
            // both places resolves to the subfolder copy.
            dogPrefab = Resources.Load<GameObject>("Prefabs/Dog");
            if (dogPrefab == null)
            {
                Debug.Log("DogGameNetworkManager: Prefabs/Dog not found, trying Resources/Dog");
                dogPrefab = Resources.Load<GameObject>("Dog");
            }
            if (dogPrefab != null)
            {
                Debug.Log($"DogGameNetworkManager: Successfully loaded dog prefab: {dogPrefab.name}");
            }
            else
            {
                Debug.LogError("DogGameNetworkManager: Failed to load dog prefab from Resources!");
            }
        }
        
        if (ballPrefab == null)
        {
            ballPrefab = Resources.Load<GameObject>("Prefabs/Ball");
            if (ballPrefab == null)
            {
                ballPrefab = Resources.Load<GameObject>("Ball");
            }
        }
        
        // Verify prefabs have required components
        if (dogPrefab != null)
        {
            // Returning here skips registering the ball as well, even if the ball prefab is valid.
            if (dogPrefab.GetComponent<NetworkIdentity>() == null)
            {
                Debug.LogError("Dog prefab is missing NetworkIdentity component!");
                return;
            }
            if (dogPrefab.GetComponent<DogAI>() == null)
            {
                Debug.LogError("Dog prefab is missing DogAI component!");
                return;
            }
        }
        
        if (ballPrefab != null)
        {
            if (ballPrefab.GetComponent<NetworkIdentity>() == null)
            {
                Debug.LogError("Ball prefab is missing NetworkIdentity component!");
                return;
            }
            if (ballPrefab.GetComponent<BallController>() == null)
            {
                Debug.LogError("Ball prefab is missing BallController component!");
                return;
            }
        }
        
        // Check if prefabs are already in the list to avoid duplicates
        if (dogPrefab != null)
        {
            // Prefabs already added in the inspector are skipped so spawnPrefabs never gets the
            // same entry twice.
            bool dogExists = false;
            foreach (var prefab in spawnPrefabs)
            {
                if (prefab == dogPrefab)
                {
                    dogExists = true;
                    break;
                }
            }
            if (!dogExists)
            {
                spawnPrefabs.Add(dogPrefab);
                Debug.Log($"Auto-registered Dog prefab: {dogPrefab.name}");
            }
            else
            {
                Debug.Log($"Dog prefab already registered: {dogPrefab.name}");
            }
        }
        else
        {
            Debug.LogError("Dog prefab not found! Make sure it's assigned or in Resources folder");
        }
        
        if (ballPrefab != null)
        {
            bool ballExists = false;
            foreach (var prefab in spawnPrefabs)
            {
                if (prefab == ballPrefab)
                {
                    ballExists = true;
                    break;
                }
            }
            if (!ballExists)
            {
                spawnPrefabs.Add(ballPrefab);
                Debug.Log($"Auto-registered Ball prefab: {ballPrefab.name}");
            }
            else
            {
                Debug.Log($"Ball prefab already registered: {ballPrefab.name}");
            }
        }
        else
        {
            Debug.LogError("Ball prefab not found! Make sure it's assigned or in Resources folder");
        }
        
        Debug.Log($"DogGameNetworkManager: Prefab registration complete. Total registered prefabs: {spawnPrefabs.Count}");
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        Debug.Log("Dog Game Server Started");
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        Debug.Log("Dog Game Client Started");
    }

    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        // Instantiate player at safe spawn position
        Vector3 spawnPos = FindSafeSpawnPosition();
        // Runs only on the server, once per connection asking for a player.
        GameObject player = Instantiate(playerPrefab, spawnPos, Quaternion.identity);
        
        // Get PlayerMove component and set network player ID
        PlayerMove playerMove = player.GetComponent<PlayerMove>();
        if (playerMove != null)
        {
            // The connection id becomes the player id; the host's local connection is usually 0.
            playerMove.playerId = (uint)conn.connectionId;
        }
        
        // Add player to connection
        NetworkServer.AddPlayerForConnection(conn, player);
        
        Debug.Log($"Player {conn.connectionId} spawned at {spawnPos}");
        
        // Server-side logging for the coroutine
        Debug.Log($"DogGameNetworkManager: About to start SpawnPlayerObjectsOnServer coroutine for player {conn.connectionId}");

        // Schedule ball and dog spawning on terrain
        StartCoroutine(SpawnPlayerObjectsOnServer(player, conn));
    }

    /// <summary>
    /// Finds a safe spawn position on grass tiles on the map in world space
    /// </summary>
    Vector3 FindSafeSpawnPosition()
    {
        // Lookup order is Terrain, Ground, then Map; the dog lookup uses Tilemap first instead of
        // Terrain.
        GameObject terrainObj = GameObject.Find("Terrain");
        if (terrainObj == null)
        {
            terrainObj = GameObject.Find("Ground");
            if (terrainObj == null)
            {
                terrainObj = GameObject.Find("Map");
            }
        }
        
        if (terrainObj != null)
        {
            var tilemap = terrainObj.GetComponent<UnityEngine.Tilemaps.Tilemap>();
            if (tilemap != null)
            {
                var grassTile = Resources.Load<UnityEngine.Tilemaps.AnimatedTile>("GrassTile");
                if (grassTile == null) grassTile = Resources.Load<UnityEngine.Tilemaps.AnimatedTile>("Grass");
                
                if (grassTile != null)
                {
                    // Search for a grass tile within 100 tiles
                    for (int i = 0; i < 100; ++i)
                    {
                        // Random.Range with ints excludes the max, so cells run -50 to 49,
                        // matching NetworkMapGenerator's default centred 100x100 grid.
                        // MapGenerator's 0..99 grid only overlaps the positive quarter.
                        Vector3Int randomPos = new Vector3Int(
                            UnityEngine.Random.Range(-50, 50),
                            UnityEngine.Random.Range(-50, 50),
                            0
                        );
                        // Reference comparison only matches if the tilemap holds this exact asset
                        // that Resources loaded.
                        if (tilemap.GetTile(randomPos) == grassTile)
                        {
                            // CellToWorld gives the cell's corner; adding 0.5 moves to the centre
                            // for unit-sized cells, so cell (3,-2) becomes (3.5,-1.5).
                            return tilemap.CellToWorld(randomPos) + new Vector3(0.5f, 0.5f, 0f);
                        }
                    }
                }
            }
        }
        
        // After 100 failed random tries, or when no tilemap or grass asset is found, the player
        // spawns at the origin, which may be water.
        Debug.LogWarning("Could not find safe spawn position on grass tile, spawning at origin");
        return Vector3.zero;
    }

    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        // Clean up player's ball and dog when they disconnect
        if (conn.identity != null)
        {
            PlayerMove playerMove = conn.identity.GetComponent<PlayerMove>();
            if (playerMove != null && playerMove.GetMyBall() != null)
            {
                // The ball and the dog are destroyed here. The player object is removed by the
                // base call afterwards, so both must be read first.
                NetworkServer.Destroy(playerMove.GetMyBall());
            }
            // The dog is spawned with server authority, so the base call would leave it behind.
            if (playerMove != null && playerMove.GetMyDogGameObject() != null)
            {
                NetworkServer.Destroy(playerMove.GetMyDogGameObject());
            }
        }
        
        base.OnServerDisconnect(conn);
    }

    /// <summary>
    /// Checks if prefabs are properly registered
    /// </summary>
    public bool ArePrefabsRegistered()
    {
        // Both prefabs must be non-null and present in spawnPrefabs for this to return true.
        bool ballRegistered = ballPrefab != null && spawnPrefabs.Contains(ballPrefab);
        bool dogRegistered = dogPrefab != null && spawnPrefabs.Contains(dogPrefab);
        
        Debug.Log($"DogGameNetworkManager: Prefab registration status - Ball: {ballRegistered}, Dog: {dogRegistered}");
        return ballRegistered && dogRegistered;
    }

    /// <summary>
    /// Gets the ball prefab for runtime registration
    /// </summary>
    public GameObject GetBallPrefab()
    {
        return ballPrefab;
    }

    /// <summary>
    /// Gets the dog prefab for runtime registration
    /// </summary>
    public GameObject GetDogPrefab()
    {
        return dogPrefab;
    }

    /// <summary>
    /// Coroutine to spawn ball and dog objects on the server after player initialization
    /// This ensures network identities are properly set up and prevents spawning before players are ready
    /// </summary>
    private System.Collections.IEnumerator SpawnPlayerObjectsOnServer(GameObject player, NetworkConnectionToClient conn)
    {
        Debug.Log($"DogGameNetworkManager: Starting server-side spawn for player {conn.connectionId}");
        Debug.Log($"DogGameNetworkManager: Coroutine started successfully");
        
        // Wait for player to be fully initialized on server
        Debug.Log($"DogGameNetworkManager: Waiting 1 second for player initialization...");
        // A fixed delay before using the player; if the player disconnects during the wait, the
        // player reference may already be destroyed.
        yield return new WaitForSeconds(1f);
        Debug.Log($"DogGameNetworkManager: Wait completed, checking player components");
        
        // Get the PlayerMove component to access player's network ID
        PlayerMove playerMove = player.GetComponent<PlayerMove>();
        if (playerMove == null)
        {
            Debug.LogError($"DogGameNetworkManager: Player missing PlayerMove component!");
            yield break;
        }
        
        Debug.Log($"DogGameNetworkManager: PlayerMove component found: {playerMove.name}");
        
        // Spawn ball at the player's position
        if (ballPrefab != null)
        {
            Debug.Log($"DogGameNetworkManager: Spawning ball for player {conn.connectionId}");
            GameObject ball = Instantiate(ballPrefab, player.transform.position, Quaternion.identity);
            BallController ballController = ball.GetComponent<BallController>();
            
            if (ballController != null)
            {
                // Set the ball's owner
                ballController.SetOwner(playerMove.netId);
                
                // Spawn with the player's connection as authority
                NetworkServer.Spawn(ball, conn);
                
                // Now pick up the ball
                yield return null; // Wait a frame for spawn to complete
                // Waits one frame after spawning before picking up, so the ball is spawned on the
                // network before it gets a parent.
                ballController.PickUp(player.transform);
                
                // Set on PlayerMove for easy access using proper setter
                playerMove.SetMyBall(ball);
                playerMove.SetHasThrown(false);
                Debug.Log($"DogGameNetworkManager: Ball spawned and assigned to player {conn.connectionId}");
            }
            else
            {
                Debug.LogError($"DogGameNetworkManager: Ball prefab missing BallController!");
                // The instance was never spawned on the network, so a local DestroyImmediate is
                // enough.
                DestroyImmediate(ball);
            }
        }
        
        // Wait a bit between spawns to ensure ball spawn is complete before dog spawn
        Debug.Log($"DogGameNetworkManager: Waiting 0.2 seconds before dog spawn...");
        // The dog spawns 0.2 seconds after the ball.
        yield return new WaitForSeconds(0.2f);
        Debug.Log($"DogGameNetworkManager: Wait completed, starting dog spawn process");
        
        // Spawn dog near the player, owned by the server
        Debug.Log($"DogGameNetworkManager: Checking dog prefab - dogPrefab: {(dogPrefab != null ? dogPrefab.name : "null")}");
        if (dogPrefab != null)
        {
            Debug.Log($"DogGameNetworkManager: Spawning dog for player {conn.connectionId}");
            Vector3 dogSpawnPos = FindSafeDogSpawnPosition(player.transform.position);
            Debug.Log($"DogGameNetworkManager: Dog spawn position: {dogSpawnPos}");
            
            // A yield cannot sit inside a try block with a catch, so the body has no yields. The
            // try keeps a failed dog spawn from stopping the coroutine with an unhandled error.
            try
            {
                GameObject dog = Instantiate(dogPrefab, dogSpawnPos, Quaternion.identity);
                Debug.Log($"DogGameNetworkManager: Dog instantiated: {dog.name}");
                
                DogAI dogAI = dog.GetComponent<DogAI>();
                Debug.Log($"DogGameNetworkManager: DogAI component: {(dogAI != null ? "found" : "missing")}");
                
                if (dogAI != null)
                {
                    // Set owner but let server own the object initially to avoid multiple owner error
                    Debug.Log($"DogGameNetworkManager: Setting dog owner to {playerMove.netId}");
                    // The dog records the player's netId but is spawned with no client connection,
                    // so the server holds authority.
                    dogAI.SetOwner(playerMove.netId);
                    
                    Debug.Log($"DogGameNetworkManager: Attempting NetworkServer.Spawn for dog with SERVER authority");
                    // Spawn with SERVER authority first (no multiple owner issue)
                    NetworkServer.Spawn(dog);
                    Debug.Log($"DogGameNetworkManager: NetworkServer.Spawn completed");
                    
                    // Verify dog has required components for movement
                    NetworkTransformUnreliable networkTransform = dog.GetComponent<NetworkTransformUnreliable>();
                    NetworkIdentity networkIdentity = dog.GetComponent<NetworkIdentity>();
                    
                    if (networkTransform != null && networkIdentity != null)
                    {
                        Debug.Log($"DogGameNetworkManager: NetworkTransformUnreliable found - NetworkIdentity isOwned: {networkIdentity.isOwned}, isServer: {networkIdentity.isServer}, isClient: {networkIdentity.isClient}");
                    }
                    else
                    {
                        Debug.LogWarning($"DogGameNetworkManager: Missing components - NetworkTransformUnreliable: {networkTransform != null}, NetworkIdentity: {networkIdentity != null}");
                    }
                    
                    // Set on PlayerMove for easy access using proper setter
                    playerMove.SetMyDogGameObject(dog);
                    Debug.Log($"DogGameNetworkManager: Dog spawned and assigned to player {conn.connectionId}");
                    yield break; // Success - exit the coroutine
                }
                else
                {
                    Debug.LogError($"DogGameNetworkManager: Dog prefab missing DogAI!");
                    DestroyImmediate(dog);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"DogGameNetworkManager: Error spawning dog: {e.Message}");
                Debug.LogError($"DogGameNetworkManager: Stack trace: {e.StackTrace}");
            }
        }
        else
        {
            Debug.LogError($"DogGameNetworkManager: dogPrefab is null - cannot spawn dog!");
        }
    }
    
    /// <summary>
    /// Finds a safe position near the player for dog spawn
    /// </summary>
    Vector3 FindSafeDogSpawnPosition(Vector3 playerPos)
    {
        GameObject terrainObj = GameObject.Find("Tilemap");
        if (terrainObj == null)
        {
            terrainObj = GameObject.Find("Ground");
            if (terrainObj == null)
            {
                terrainObj = GameObject.Find("Map");
            }
        }
        
        if (terrainObj != null)
        {
            var tilemap = terrainObj.GetComponent<UnityEngine.Tilemaps.Tilemap>();
            if (tilemap != null)
            {
                var grassTile = Resources.Load<UnityEngine.Tilemaps.AnimatedTile>("GrassTile");
                if (grassTile == null) grassTile = Resources.Load<UnityEngine.Tilemaps.AnimatedTile>("Grass");
                
                if (grassTile != null)
                {
                    // Nearby cells are checked column by column from (-2,-2) up to (2,2), skipping
                    // the player's own cell; the first grass match wins.
                    Vector3Int gridPos = tilemap.WorldToCell(playerPos);
                    
                    // Search for a grass tile within 2 tiles of the player
                    for (int x = -2; x <= 2; x++)
                    {
                        for (int y = -2; y <= 2; y++)
                        {
                            if (x == 0 && y == 0) continue; // Skip center position
                            
                            Vector3Int checkPos = gridPos + new Vector3Int(x, y, 0);
                            if (tilemap.GetTile(checkPos) == grassTile)
                            {
                                return tilemap.CellToWorld(checkPos) + new Vector3(0.5f, 0.5f, 0f);
                            }
                        }
                    }
                }
            }
        }
        
        // Fallback: return position slightly offset from player
        return playerPos + Vector3.right * 1.5f;
    }
}
