/*
 * Runs a networked player on Mirror. On the local player, Update turns axis input and key presses
 * into a movement vector and into server commands that throw or pick up the player's ball, and
 * FixedUpdate moves the Rigidbody2D only onto cells of the terrain tilemap that hold the grass
 * tile. Start finds the tilemap, the grass tile and the ball and dog prefabs from the Inspector,
 * the DogGameNetworkManager or Resources. A chain of coroutines waits for the network to be ready,
 * then asks the server for one ball and one dog, retrying until the synced references arrive. The
 * myBall, myDogGameObject and hasThrown SyncVars are the state shared between server commands and
 * client input, and a hook keeps a cached DogAI in step with the dog reference.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using System.Collections;
using Mirror;

/// <summary>
/// Start caches the Rigidbody2D and FixedUpdate moves through it, so it must exist; the Animator is
/// optional and is checked for null before each use.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class PlayerMove : NetworkBehaviour
{
    [Header("Tilemap Settings")]
    public Tilemap terrainTilemap; // Reference to terrain tilemap
    /// <summary>
    /// Tiles are compared by reference with this asset, so only cells holding exactly this tile
    /// count as walkable or as dog spawn cells; while it is null, movement is not restricted.
    /// </summary>
    public AnimatedTile grassTile; // Reference to grass tile (the only walkable tile)
    
    Rigidbody2D rb;
    /// <summary>
    /// Written by Update each frame and read by FixedUpdate; after normalizing, its length is
    /// either 0 or 1.
    /// </summary>
    Vector2 movement;
    /// <summary>
    /// Units per second: at 3 with a 0.02 s fixed step, each physics step moves the player 0.06
    /// units.
    /// </summary>
    public float moveSpeed = 3f;
    /// <summary>
    /// Passed as the force argument to BallController.Throw in CmdThrowBall.
    /// </summary>
    public float throwForce = 8f;
    Animator animator;
    
    /// <summary>
    /// Filled by FindPrefabs on every copy of the player, including the server copy, where the
    /// spawn commands need them.
    /// </summary>
    private GameObject ballPrefab;
    private GameObject dogPrefab;
    
    // Networked variables
    [SyncVar] private bool hasThrown = false;
    [SyncVar] public uint playerId;
    
    // Just store references - don't pass them as spawn data to avoid conflicts
    [SyncVar] private GameObject myBall;
    /// <summary>
    /// Mirror runs the hook on clients when the server changes this value, and the hook refreshes
    /// myDog from it.
    /// </summary>
    [SyncVar(hook = nameof(OnDogGameObjectChanged))] private GameObject myDogGameObject;
    /// <summary>
    /// Not synced; it is refreshed from myDogGameObject in Start, in the hook, in CmdSpawnDog and
    /// in SetMyDogGameObject.
    /// </summary>
    private DogAI myDog; // Local reference for performance
    
    /// <summary>
    /// Time.time of the last automatic pickup request; starting at -1 lets the first request pass
    /// the 0.1 s cooldown at once.
    /// </summary>
    float lastPickupAttempt = -1f;
    
    void Start()
    {
        rb = GetComponent<Rigidbody2D>();
        animator = GetComponent<Animator>();
        FindTilemap();
        FindPrefabs();
        
        // Cache dog reference if it exists
        if (myDogGameObject != null)
        {
            // Covers a dog reference that is already set by the time Start runs, so myDog is
            // usable from the first frame.
            myDog = myDogGameObject.GetComponent<DogAI>();
        }
        
        // Only spawn objects for local player using Mirror networking
        if (isLocalPlayer)
        {
            // Spawning of ball and dog is left to the coroutine chain and the server commands, not
            // Start.
            Debug.Log("PlayerMove: This is the local player, server will handle spawning");
            // Don't spawn here - let server handle it
        }
        else
        {
            Debug.Log("PlayerMove: This is a remote player");
        }
    }
    
    /// <summary>
    /// Looks up a GameObject named Tilemap, then Ground, then Map, and takes the Tilemap component
    /// of the first one found. The grass tile is loaded from Resources under GrassTile, then Grass.
    /// FixedUpdate calls this again on every physics step while terrainTilemap is null, so the
    /// lookup and its warning repeat until a tilemap is found.
    /// </summary>
    void FindTilemap()
    {
        // If terrain tilemap not assigned, try to find it in scene
        if (terrainTilemap == null)
        {
            // Try to find by common names
            GameObject tilemapObj = GameObject.Find("Tilemap");
            if (tilemapObj == null)
            {
                tilemapObj = GameObject.Find("Ground");
            }
            if (tilemapObj == null)
            {
                tilemapObj = GameObject.Find("Map");
            }
            
            if (tilemapObj != null)
            {
                // If the object found has no Tilemap component, this stays null and FixedUpdate
                // keeps retrying the lookup.
                terrainTilemap = tilemapObj.GetComponent<Tilemap>();
                Debug.Log("PlayerMove: Found tilemap '" + tilemapObj.name + "'");
            }
            else
            {
                Debug.LogWarning("PlayerMove: Could not find terrain tilemap! Assign it in Inspector or make sure it's named 'Tilemap', 'Ground', or 'Map'");
            }
        }
        
        // Try to find grass tile if not assigned
        if (grassTile == null)
        {
            // A typed Resources.Load returns null when no asset of that type exists under that
            // name, which moves the lookup on to the next name.
            grassTile = Resources.Load<AnimatedTile>("GrassTile");
            if (grassTile == null)
            {
                grassTile = Resources.Load<AnimatedTile>("Grass");
            }
            
            if (grassTile != null)
            {
                Debug.Log("PlayerMove: Found grass tile '" + grassTile.name + "'");
            }
            else
            {
                // No grass tile found - movement is unrestricted
                Debug.LogWarning("PlayerMove: Could not find grass tile! Movement will be unrestricted.");
                Debug.LogWarning("To fix: Assign grass tile in Inspector or create asset in Resources folder named 'GrassTile' or 'Grass'");
            }
        }
    }

    /// <summary>
    /// Takes prefabs from the network manager first and returns early only if both come back.
    /// Otherwise only the missing ones are loaded from Resources, first under Prefabs/ and then at
    /// the root. For example, if the manager supplies a ball but no dog, the ball prefab is kept
    /// and the dog is loaded from Prefabs/Dog or Dog.
    /// </summary>
    void FindPrefabs()
    {
        // Get prefabs from NetworkManager (preferred method)
        DogGameNetworkManager networkManager = NetworkManager.singleton as DogGameNetworkManager;
        if (networkManager != null)
        {
            ballPrefab = networkManager.GetBallPrefab();
            dogPrefab = networkManager.GetDogPrefab();
            
            if (ballPrefab != null && dogPrefab != null)
            {
                Debug.Log("PlayerMove: Got prefabs from NetworkManager - Ball: " + ballPrefab.name + ", Dog: " + dogPrefab.name);
                return;
            }
        }
        
        // Fallback: try Resources folder - look for Prefabs folder subdirectory
        if (ballPrefab == null)
        {
            ballPrefab = Resources.Load<GameObject>("Prefabs/Ball");
            if (ballPrefab == null) ballPrefab = Resources.Load<GameObject>("Ball");
        }
        if (ballPrefab != null)
        {
            Debug.Log("PlayerMove: Found ball prefab '" + ballPrefab.name + "'");
        }
        else
        {
            Debug.LogWarning("PlayerMove: Could not find ball prefab! Make sure it's in Resources folder as 'Prefabs/Ball' or 'Ball'");
        }
        
        if (dogPrefab == null)
        {
            dogPrefab = Resources.Load<GameObject>("Prefabs/Dog");
            if (dogPrefab == null) dogPrefab = Resources.Load<GameObject>("Dog");
        }
        if (dogPrefab != null)
        {
            Debug.Log("PlayerMove: Found dog prefab '" + dogPrefab.name + "'");
        }
        else
        {
            Debug.LogWarning("PlayerMove: Could not find dog prefab! Make sure it's in Resources folder as 'Prefabs/Dog' or 'Dog'");
        }
    }
    
    /// <summary>
    /// Only starts the delayed spawn coroutine; all waiting and command sending happens there.
    /// </summary>
    void SpawnPlayerObjects()
    {
        // This method is just a trigger - actual spawning happens in coroutine
        Debug.Log("PlayerMove: SpawnPlayerObjects called for " + gameObject.name);
        StartCoroutine(SpawnPlayerObjectsDelayed());
    }
    
    IEnumerator SpawnPlayerObjectsDelayed()
    {
        // Polls every 0.1 s with no time limit. It waits for the client to be ready, which is
        // skipped when no client is active, then for ownership of this object, and then, unless
        // this is a client without a local server, for the server to be active.
        Debug.Log("PlayerMove: SpawnPlayerObjectsDelayed started for " + gameObject.name);
        Debug.Log($"PlayerMove: Initial state - NetworkClient.ready: {NetworkClient.ready}, NetworkClient.active: {NetworkClient.active}, isOwned: {isOwned}, NetworkServer.active: {NetworkServer.active}");
        
        // Wait for network client to be ready
        while (!NetworkClient.ready && NetworkClient.active)
        {
            Debug.Log("PlayerMove: Waiting for NetworkClient.ready...");
            yield return new WaitForSeconds(0.1f);
        }
        
        // Wait for ownership
        while (!isOwned)
        {
            Debug.Log("PlayerMove: Waiting for isOwned...");
            yield return new WaitForSeconds(0.1f);
        }
        
        // Check network status more flexibly
        if (NetworkClient.active && !NetworkServer.active)
        {
            Debug.Log("PlayerMove: Client-only mode detected, skipping server wait");
        }
        else
        {
            // Wait for server to be active before sending commands
            while (!NetworkServer.active && NetworkClient.active)
            {
                Debug.Log("PlayerMove: Waiting for NetworkServer.active...");
                yield return new WaitForSeconds(0.1f);
            }
        }
        
        Debug.Log("PlayerMove: Network client is ready, spawning player objects");
        Debug.Log($"PlayerMove: Final state - NetworkClient.ready: {NetworkClient.ready}, NetworkClient.active: {NetworkClient.active}, isOwned: {isOwned}, NetworkServer.active: {NetworkServer.active}");
        
        // Additional delay to ensure everything is properly set up
        yield return new WaitForSeconds(0.5f);
        
        // Final check before sending commands
        if (!isOwned || !NetworkClient.ready)
        {
            // Ownership and readiness are checked again after the 0.5 s pause because either can
            // be lost while waiting; a failure ends the chain without spawning.
            Debug.LogError("PlayerMove: Lost authority or connection during spawn delay");
            yield break;
        }
        
        // Use NetworkManager prefab registration to handle spawning
        DogGameNetworkManager networkManager = NetworkManager.singleton as DogGameNetworkManager;
        // Nothing is requested unless the manager reports its prefabs as registered, since the
        // server commands spawn those same prefabs for clients.
        if (networkManager != null && networkManager.ArePrefabsRegistered())
        {
            Debug.Log("PlayerMove: NetworkManager prefabs are registered, starting spawn retry logic");
            StartCoroutine(SpawnBallWithRetry());
            // The ball and dog coroutines run side by side; the dog one starts 0.2 s after the
            // ball one.
            yield return new WaitForSeconds(0.2f); // Small delay between ball and dog spawning
            StartCoroutine(SpawnDogWithRetry());
        }
        else
        {
            Debug.LogError("PlayerMove: NetworkManager prefabs are not registered or NetworkManager not found!");
        }
    }
    
    /// <summary>
    /// Sends CmdSpawnBall up to three times, waiting 1 s after each for the synced myBall to arrive
    /// and 0.5 s more before the next try. The worst case therefore takes about 4.5 s. A missing
    /// prefab, lost ownership or an unready connection ends the loop at once with no retry. If
    /// myBall is already set, no command is sent.
    /// </summary>
    IEnumerator SpawnBallWithRetry()
    {
        int attempts = 0;
        int maxAttempts = 3;
        
        while (attempts < maxAttempts && myBall == null)
        {
            attempts++;
            Debug.Log($"PlayerMove: Attempting to spawn ball (attempt {attempts}/{maxAttempts})");
            
            if (ballPrefab != null && isOwned)
            {
                Debug.Log($"PlayerMove: Calling CmdSpawnBall (attempt {attempts})");
                Debug.Log($"PlayerMove: Client state before command - isClient: {isClient}, isServer: {isServer}, NetworkClient.ready: {NetworkClient.ready}");
                Debug.Log($"PlayerMove: Connection state - connectionToServer: {NetworkClient.connection != null}, connectionToClient: {netIdentity.connectionToClient != null}");
                
                // Check if connection is ready to send commands
                if (NetworkClient.connection != null && NetworkClient.ready)
                {
                    try
                    {
                        Debug.Log($"PlayerMove: About to call CmdSpawnBall...");
                        // Calling a command on the client only sends a message. The ball shows up
                        // here only after the server spawns it and the myBall SyncVar comes back,
                        // so this call cannot report success.
                        CmdSpawnBall();
                        Debug.Log($"PlayerMove: CmdSpawnBall call completed (client side)");
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogError($"PlayerMove: Error calling CmdSpawnBall: {e.Message}");
                        yield break;
                    }
                }
                else
                {
                    Debug.LogError($"PlayerMove: Cannot send command - client not connected or not ready");
                    yield break;
                }
                
                // This second is the window for the server round trip and the SyncVar update
                // before the attempt is judged failed.
                yield return new WaitForSeconds(1f);
                
                if (myBall != null)
                {
                    Debug.Log($"PlayerMove: Ball spawned successfully");
                    yield break;
                }
                else
                {
                    Debug.LogWarning($"PlayerMove: Ball spawn attempt {attempts} failed - myBall is still null");
                }
            }
            else
            {
                Debug.LogError($"PlayerMove: Cannot spawn ball - ballPrefab null: {ballPrefab == null}, isOwned: {isOwned}");
                yield break;
            }
            
            yield return new WaitForSeconds(0.5f);
        }
        
        if (myBall == null)
        {
            Debug.LogError($"PlayerMove: Failed to spawn ball after all retry attempts");
        }
    }
    
    /// <summary>
    /// Same retry scheme as the ball: up to three CmdSpawnDog calls, each judged by whether the
    /// myDogGameObject SyncVar has arrived after 1 s.
    /// </summary>
    IEnumerator SpawnDogWithRetry()
    {
        int attempts = 0;
        int maxAttempts = 3;
        
        while (attempts < maxAttempts && myDogGameObject == null)
        {
            attempts++;
            Debug.Log($"PlayerMove: Attempting to spawn dog (attempt {attempts}/{maxAttempts})");
            
            if (dogPrefab != null && isOwned)
            {
                Debug.Log($"PlayerMove: Calling CmdSpawnDog (attempt {attempts})");
                Debug.Log($"PlayerMove: Client state before command - isClient: {isClient}, isServer: {isServer}, NetworkClient.ready: {NetworkClient.ready}");
                
                // Check if connection is ready to send commands
                if (NetworkClient.connection != null && NetworkClient.ready)
                {
                    try
                    {
                        Debug.Log($"PlayerMove: About to call CmdSpawnDog...");
                        CmdSpawnDog();
                        Debug.Log($"PlayerMove: CmdSpawnDog call completed (client side)");
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogError($"PlayerMove: Error calling CmdSpawnDog: {e.Message}");
                        yield break;
                    }
                }
                else
                {
                    Debug.LogError($"PlayerMove: Cannot send command - client not connected or not ready");
                    yield break;
                }
                
                yield return new WaitForSeconds(1f);
                
                if (myDogGameObject != null)
                {
                    Debug.Log($"PlayerMove: Dog spawned successfully");
                    yield break;
                }
                else
                {
                    Debug.LogWarning($"PlayerMove: Dog spawn attempt {attempts} failed - myDogGameObject is still null");
                }
            }
            else
            {
                Debug.LogError($"PlayerMove: Cannot spawn dog - dogPrefab null: {dogPrefab == null}, isOwned: {isOwned}");
                yield break;
            }
            
            yield return new WaitForSeconds(0.5f);
        }
        
        if (myDogGameObject == null)
        {
            Debug.LogError($"PlayerMove: Failed to spawn dog after all retry attempts");
        }
    }

    /// <summary>
    /// Runs on the server. It creates a ball only when none is recorded for this player, the owning
    /// connection exists and the prefab is known. The prefab must also appear by reference in the
    /// manager's spawnPrefabs list, because Mirror clients can only instantiate registered prefabs.
    /// </summary>
    [Command]
    void CmdSpawnBall()
    {
        Debug.Log($"PlayerMove: CmdSpawnBall called on server for {gameObject.name}");
        Debug.Log($"PlayerMove: Server check - isServer: {isServer}, NetworkServer.active: {NetworkServer.active}");
        
        if (myBall == null && connectionToClient != null && ballPrefab != null)
        {
            // Check if ball prefab is properly registered
            bool isBallRegistered = false;
            foreach (GameObject prefab in NetworkManager.singleton.spawnPrefabs)
            {
                if (prefab == ballPrefab)
                {
                    isBallRegistered = true;
                    break;
                }
            }
            
            if (!isBallRegistered)
            {
                Debug.LogError("PlayerMove: Ball prefab is not registered in NetworkManager!");
                return;
            }
            
            try
            {
                // The ball is created at the player's current position.
                myBall = Instantiate(ballPrefab, transform.position, Quaternion.identity);
                BallController ballController = myBall.GetComponent<BallController>();
                
                if (ballController == null)
                {
                    Debug.LogError("PlayerMove: Ball prefab missing BallController component!");
                    // The instance was never network-spawned, so it is removed at once and myBall
                    // is cleared so that a later command can try again.
                    DestroyImmediate(myBall);
                    myBall = null;
                    return;
                }
                
                // Stores this player's netId on the ball; CmdPickUpBall later matches ownerId
                // against netId to find the ball again when myBall is null.
                ballController.SetOwner(netId);
                
                // Spawning with connectionToClient gives the owning client authority over the
                // ball.
                NetworkServer.Spawn(myBall, connectionToClient);
                // The ball starts out held by this player, and hasThrown is cleared so that the
                // space key can throw it.
                ballController.PickUp(transform);
                hasThrown = false;
                
                Debug.Log("PlayerMove: Ball spawned and picked up successfully");
            }
            catch (System.Exception e)
            {
                Debug.LogError($"PlayerMove: Error spawning ball: {e.Message}");
                if (myBall != null)
                {
                    DestroyImmediate(myBall);
                    myBall = null;
                }
            }
        }
        else
        {
            Debug.LogWarning($"PlayerMove: CmdSpawnBall failed - myBall already exists: {myBall != null}, connection null: {connectionToClient == null}, ballPrefab null: {ballPrefab == null}");
        }
    }
    
    /// <summary>
    /// Runs on the server with the same guards as CmdSpawnBall: no dog recorded yet, an owning
    /// connection, and a dog prefab present in spawnPrefabs. If spawning throws, the instance is
    /// destroyed and both dog references are reset, so a retry starts from a clean state.
    /// </summary>
    [Command]
    void CmdSpawnDog()
    {
        Debug.Log($"PlayerMove: CmdSpawnDog called on server for {gameObject.name}");
        Debug.Log($"PlayerMove: Server check - isServer: {isServer}, NetworkServer.active: {NetworkServer.active}");
        
        if (myDogGameObject == null && connectionToClient != null && dogPrefab != null)
        {
            // Check if dog prefab is properly registered
            bool isDogRegistered = false;
            foreach (GameObject prefab in NetworkManager.singleton.spawnPrefabs)
            {
                if (prefab == dogPrefab)
                {
                    isDogRegistered = true;
                    break;
                }
            }
            
            if (!isDogRegistered)
            {
                Debug.LogError("PlayerMove: Dog prefab is not registered in NetworkManager!");
                return;
            }
            
            GameObject dogObj = null;
            try
            {
                // Spawn dog on a nearby grass tile
                Vector3 spawnPos = FindSafeDogSpawnPosition();
                // The position comes from a nearby grass cell when one exists, so the dog does not
                // appear on terrain the player cannot walk on.
                dogObj = Instantiate(dogPrefab, spawnPos, Quaternion.identity);
                DogAI dogScript = dogObj.GetComponent<DogAI>();
                
                if (dogScript == null)
                {
                    Debug.LogError("PlayerMove: Dog prefab missing DogAI component!");
                    DestroyImmediate(dogObj);
                    return;
                }
                
                // Tell the dog which player owns it
                dogScript.SetOwner(netId);
                
                NetworkServer.Spawn(dogObj, connectionToClient);
                
                // Update both local and synced references
                myDog = dogScript;
                // Set after Spawn: a GameObject SyncVar is sent as the object's network identity,
                // so the dog must already be spawned for clients to resolve it.
                myDogGameObject = dogObj; // Set SyncVar - triggers hook on all clients
                
                Debug.Log("PlayerMove: Dog spawned successfully");
            }
            catch (System.Exception e)
            {
                Debug.LogError($"PlayerMove: Error spawning dog: {e.Message}");
                if (dogObj != null)
                {
                    DestroyImmediate(dogObj);
                }
                myDog = null;
                myDogGameObject = null;
            }
        }
        else
        {
            Debug.LogWarning($"PlayerMove: CmdSpawnDog failed - myDogGameObject already exists: {myDogGameObject != null}, connection null: {connectionToClient == null}, dogPrefab null: {dogPrefab == null}");
        }
    }
    
    /// <summary>
    /// Scans the 24 cells of the 5 by 5 block around the player's cell, leaving out that cell, with
    /// x as the outer loop from -2 to 2 and y as the inner loop. The first grass cell wins, which
    /// is the leftmost column, lowest row. Example: with the player in cell (10,4) and grass at
    /// (8,2), it returns CellToWorld((8,2)) plus (0.5,0.5), the centre of that cell when cells are
    /// 1 unit. Without a tilemap, without a grass tile, or with no grass in range, it returns a
    /// point 1.5 units to the right of the player.
    /// </summary>
    Vector3 FindSafeDogSpawnPosition()
    {
        // If no terrain tilemap, just use simple offset
        if (terrainTilemap == null || grassTile == null)
        {
            return transform.position + Vector3.right * 1.5f;
        }

        // Find a safe position on the grass tile nearby
        Vector3 playerPos = transform.position;
        Vector3Int playerCell = terrainTilemap.WorldToCell(playerPos);
        
        // Check surrounding tiles for grass tile
        for (int x = -2; x <= 2; x++)
        {
            for (int y = -2; y <= 2; y++)
            {
                if (x == 0 && y == 0) continue; // Skip player's position
                
                Vector3Int checkCell = playerCell + new Vector3Int(x, y, 0);
                TileBase tile = terrainTilemap.GetTile(checkCell);
                
                // If grass tile, spawn here
                if (tile == grassTile)
                {
                    return terrainTilemap.CellToWorld(checkCell) + new Vector3(0.5f, 0.5f, 0);
                }
            }
        }
        
        // Fallback: spawn 1.5 units away
        return transform.position + Vector3.right * 1.5f;
    }
    
    /// <summary>
    /// Runs only on the local player: it reads input, drives the animator and sends ball commands;
    /// the server checks each command again.
    /// </summary>
    void Update()
    {
        // Only process input for local player
        if (!isLocalPlayer) return;
        
        // Normal movement with WASD - ONLY for local player
        movement.x = Input.GetAxisRaw("Horizontal");
        movement.y = Input.GetAxisRaw("Vertical");
        // Diagonal input (1,1) becomes about (0.707,0.707), so diagonal speed equals straight
        // speed; zero input stays zero.
        movement = movement.normalized; // prevent faster diagonal movement
        
        // Update animator
        if (animator != null)
        {
            // The squared length of the normalized vector is 0 when idle and 1 when moving, so
            // Speed works as a two-state value.
            animator.SetFloat("Speed", movement.sqrMagnitude);
        }

        // Throw ball with space (only if has ball and hasn't thrown yet)
        if (Input.GetKeyDown(KeyCode.Space) && HasBall() && !GetHasThrown())
        {
            // Gated on the synced state seen by this client; CmdThrowBall checks again on the
            // server that the ball is held.
            CmdThrowBall();
        }
        
        // Manual pickup test key (E key)
        if (Input.GetKeyDown(KeyCode.E) && myBall != null && !HasBall())
        {
            Debug.Log("PlayerMove: Manual pickup attempt");
            // The E key asks for a pickup at any distance; whether it succeeds is left to the
            // server and BallController.CanBeCaught.
            CmdPickUpBall();
        }
        
        // Check if ball needs pickup - backup pickup for stuck balls
        if (myBall != null)
        {
            // Automatic pickup needs all of these: the ball not parented to this player, within
            // 0.5 units, hasThrown false and 0.1 s since the last request. In this class hasThrown
            // is set only by CmdThrowBall and cleared only by pickups and SetHasThrown, so a
            // thrown ball is not picked up automatically until something resets hasThrown.
            bool hasBall = HasBall();
            bool parentCheck = myBall.transform.parent != transform;
            float distance = Vector2.Distance(transform.position, myBall.transform.position);
            bool distanceCheck = distance < 0.5f;
            bool notThrown = !GetHasThrown();
            bool cooldownPassed = Time.time - lastPickupAttempt > 0.1f;
            
            // Debug pickup info
            if (Input.GetKeyDown(KeyCode.P))
            {
                Debug.Log($"Pickup Debug - HasBall: {hasBall}, ParentCheck: {parentCheck}, Distance: {distance:F2} < 0.5: {distanceCheck}, HasThrown: {!notThrown}, Cooldown: {cooldownPassed}");
                Debug.Log($"Pickup Debug - Ball parent: {(myBall.transform.parent != null ? myBall.transform.parent.name : "null")}, Player: {transform.name}");
                Debug.Log($"Pickup Debug - Time.time: {Time.time:F2}, lastPickupAttempt: {lastPickupAttempt:F2}, timeSince: {Time.time - lastPickupAttempt:F2}");
            }
            
            // Backup pickup logic - multiple conditions must be met to prevent glitching
            if ((!hasBall || parentCheck) && distanceCheck && notThrown && cooldownPassed)
            {
                Debug.Log("PlayerMove: Attempting to pick up ball");
                // Limits requests to one per 0.1 s while the conditions hold. For example, a ball
                // lying 0.3 units away that the server will not attach is requested about ten
                // times a second.
                lastPickupAttempt = Time.time; // Prevent spam
                CmdPickUpBall();
            }
        }
        
        // Debug ball distance with key (B key)
        if (myBall != null && Input.GetKeyDown(KeyCode.B))
        {
            float distance = Vector2.Distance(transform.position, myBall.transform.position);
            Debug.Log($"Ball Debug - Distance: {distance:F2}, HasBall: {HasBall()}, HasThrown: {GetHasThrown()}");
        }
        
        // Debug networking info (N key)
        if (Input.GetKeyDown(KeyCode.N))
        {
            Debug.Log($"PlayerMove Debug - isLocalPlayer: {isLocalPlayer}, isOwned: {isOwned}, isServer: {isServer}, isClient: {isClient}");
            Debug.Log($"PlayerMove Objects - myBall: {(myBall != null ? myBall.name : "null")}, myDogGameObject: {(myDogGameObject != null ? myDogGameObject.name : "null")}, myDog: {(myDog != null ? myDog.name : "null")}");
            Debug.Log($"PlayerMove Network - NetworkClient.ready: {NetworkClient.ready}, NetworkClient.active: {NetworkClient.active}, NetworkServer.active: {NetworkServer.active}");
            Debug.Log($"PlayerMove Prefabs - ballPrefab: {(ballPrefab != null ? ballPrefab.name : "null")}, dogPrefab: {(dogPrefab != null ? dogPrefab.name : "null")}");
            
            if (myBall != null)
            {
                Debug.Log($"PlayerMove Ball Parent Debug - Ball parent: {(myBall.transform.parent != null ? myBall.transform.parent.name : "null")}, Player: {transform.name}");
                Debug.Log($"PlayerMove Ball Position Debug - Ball world pos: {myBall.transform.position}, Ball local pos: {myBall.transform.localPosition}");
                Debug.Log($"PlayerMove Ball State Debug - HasBall: {HasBall()}, HasThrown: {GetHasThrown()}");
            }
        }
    }
    
    /// <summary>
    /// Runs only on the local player. While no tilemap is known, it retries the lookup and skips
    /// movement for that step, so the player cannot move until a tilemap is found.
    /// </summary>
    void FixedUpdate()
    {
        // Only update movement for local player
        if (!isLocalPlayer) return;
        
        // Check terrain tilemap before each use
        if (terrainTilemap == null)
        {
            // Try to find it again if we lost the reference
            FindTilemap();
            return;
        }        // Move player with Rigidbody2D
        // The target position for this step is worked out first so that the terrain can be checked
        // before moving.
        Vector2 newPosition = rb.position + movement * moveSpeed * Time.fixedDeltaTime;
        
        // Check if grass tile is assigned
        if (grassTile != null)
        {
            // If grass tile found, check boundaries
            Vector3Int tilePosition = terrainTilemap.WorldToCell(newPosition);
            // Only the cell at the target position is tested. A step that would land on any other
            // tile, or on an empty cell where GetTile returns null, is refused and velocity is set
            // to zero, so the player stops at the edge of the grass.
            TileBase tile = terrainTilemap.GetTile(tilePosition);
            
            // Only move if it's the grass tile
            if (tile == grassTile)
            {
                rb.MovePosition(newPosition);
            }
            else
            {
                // Stop movement when trying to move off grass tile
                rb.linearVelocity = Vector2.zero;
            }
        }
        else
        {
            // If no grass tile, allow movement
            rb.MovePosition(newPosition);
        }
    }
    
    /// <summary>
    /// Mirror hands over both the old and the new object; the hook takes the DogAI from the new
    /// one. If that component is missing, the error is logged and myDog stays null.
    /// </summary>
    void OnDogGameObjectChanged(GameObject oldDog, GameObject newDog)
    {
        Debug.Log($"PlayerMove: Dog GameObject changed from {(oldDog != null ? oldDog.name : "null")} to {(newDog != null ? newDog.name : "null")}");
        
        // Update the local reference
        myDogGameObject = newDog;
        
        if (newDog != null)
        {
            myDog = newDog.GetComponent<DogAI>();
            if (myDog != null)
            {
                Debug.Log("PlayerMove: Dog reference updated successfully");
            }
            else
            {
                Debug.LogError("PlayerMove: Dog GameObject missing DogAI component");
            }
        }
        else
        {
            myDog = null;
        }
    }
    
    /// <summary>
    /// Runs on the server and needs the ball to be a child of this player. It throws the ball in a
    /// random unit-length direction with throwForce and sets hasThrown, which syncs to the client
    /// and blocks both the space throw and automatic pickup until it is cleared.
    /// </summary>
    [Command]
    void CmdThrowBall()
    {
        Debug.Log($"PlayerMove: CmdThrowBall called on server for {gameObject.name}");
        Debug.Log($"PlayerMove: Throw check - myBall: {(myBall != null ? myBall.name : "null")}, HasBall: {HasBall()}");
        
        if (myBall != null && HasBall())
        {
            Vector2 randomDirection = Random.insideUnitCircle.normalized;
            myBall.GetComponent<BallController>().Throw(randomDirection, throwForce);
            hasThrown = true;
            Debug.Log("PlayerMove: Ball thrown successfully");
        }
        else
        {
            Debug.LogWarning($"PlayerMove: Cannot throw ball - myBall null: {myBall == null}, HasBall: {HasBall()}");
        }
    }
    
    /// <summary>
    /// Runs on the server. If myBall is null, it first searches objects tagged Ball for a
    /// BallController whose ownerId equals this netId. Only when no tagged objects exist at all
    /// does it search every BallController. The first match is written back to myBall. If tagged
    /// balls exist but none belongs to this player, the untagged search is not made and the pickup
    /// fails.
    /// </summary>
    [Command]
    void CmdPickUpBall()
    {
        Debug.Log($"PlayerMove: CmdPickUpBall called on server for {gameObject.name}");
        Debug.Log($"PlayerMove: Ball pickup server check - myBall: {(myBall != null ? myBall.name : "null")}, HasBall: {HasBall()}");
        
        // Try to find ball if myBall is null
        GameObject ballToPickup = myBall;
        if (ballToPickup == null)
        {
            Debug.Log("PlayerMove: myBall is null, searching for ball by owner ID");
            
            // First try with Ball tag
            GameObject[] balls = GameObject.FindGameObjectsWithTag("Ball");
            if (balls.Length == 0)
            {
                Debug.Log("PlayerMove: No balls found with 'Ball' tag, searching all BallController objects");
                BallController[] ballControllers = FindObjectsByType<BallController>(FindObjectsSortMode.None);
                foreach (BallController bc in ballControllers)
                {
                    if (bc.ownerId == netId)
                    {
                        ballToPickup = bc.gameObject;
                        myBall = bc.gameObject; // Update myBall reference
                        Debug.Log($"PlayerMove: Found ball by owner ID (no tag): {bc.gameObject.name}");
                        break;
                    }
                }
            }
            else
            {
                foreach (GameObject ball in balls)
                {
                    BallController bc = ball.GetComponent<BallController>();
                    if (bc != null && bc.ownerId == netId)
                    {
                        ballToPickup = ball;
                        myBall = ball; // Update myBall reference
                        Debug.Log($"PlayerMove: Found ball by owner ID: {ball.name}");
                        break;
                    }
                }
            }
        }
        
        if (ballToPickup == null)
        {
            Debug.LogError("PlayerMove: Server pickup failed - cannot find ball");
            return;
        }
        
        // Both flags reduce to the ball not being a child of this transform, so a ball already
        // held goes to the warning branch.
        bool hasBall = ballToPickup.transform.parent == transform;
        bool parentCheck = ballToPickup.transform.parent != transform;
        Debug.Log($"PlayerMove: Server pickup condition - hasBall: {hasBall}, parentCheck: {parentCheck}, condition: {!hasBall || parentCheck}");
        
        if (ballToPickup != null && (!hasBall || parentCheck))
        {
            Debug.Log("PlayerMove: Server picking up ball");
            BallController ballController = ballToPickup.GetComponent<BallController>();
            
            // BallController.CanBeCaught decides whether a pickup is allowed; on success the ball
            // is handed this transform and hasThrown is cleared so the ball can be thrown again.
            if (ballController != null && ballController.CanBeCaught())
            {
                Debug.Log("PlayerMove: Ball can be caught, picking up...");
                ballController.PickUp(transform);
                hasThrown = false;
                Debug.Log("PlayerMove: Ball picked up successfully");
            }
            else
            {
                Debug.LogError($"PlayerMove: Ball pickup failed. BallController null: {ballController == null}, CanBeCaught: {(ballController != null ? ballController.CanBeCaught() : false)}");
            }
        }
        else
        {
            Debug.LogWarning($"PlayerMove: Cannot pick up ball on server. ballToPickup null: {ballToPickup == null}, HasBall: {hasBall}, parentCheck: {parentCheck}");
        }
    }
    
    public bool GetHasThrown()
    {
        return hasThrown;
    }
    
    /// <summary>
    /// hasThrown is a SyncVar, so Mirror sends a change to clients only when this is called on the
    /// server; on a client it changes just the local copy.
    /// </summary>
    public void SetHasThrown(bool value)
    {
        hasThrown = value;
    }
    
    /// <summary>
    /// Holding means the ball's parent is exactly this player's transform. Pressing H while this
    /// runs logs the values behind the result.
    /// </summary>
    bool HasBall()
    {
        bool hasBall = myBall != null && myBall.transform.parent == transform;
        
        if (Input.GetKeyDown(KeyCode.H))
        {
            Debug.Log($"HasBall Debug - myBall null: {myBall == null}, parent is player: {myBall != null && myBall.transform.parent == transform}, parent name: {(myBall != null && myBall.transform.parent != null ? myBall.transform.parent.name : "null")}");
        }
        
        return hasBall;
    }
    
    public GameObject GetMyBall()
    {
        return myBall;
    }
    
    /// <summary>
    /// Assigns the SyncVar directly; on the server, clients receive the new reference.
    /// </summary>
    public void SetMyBall(GameObject ball)
    {
        myBall = ball;
    }
    
    public GameObject GetMyDogGameObject()
    {
        return myDogGameObject;
    }
    
    public DogAI GetMyDog()
    {
        return myDog;
    }
    
    
    // Method to manually set dog GameObject (for when it's spawned later)
    public void SetMyDogGameObject(GameObject dog)
    {
        // Refreshes the cached DogAI together with the reference, the way the hook does, so myDog
        // matches myDogGameObject right after this call.
        myDogGameObject = dog;
        if (dog != null)
        {
            myDog = dog.GetComponent<DogAI>();
        }
        else
        {
            myDog = null;
        }
    }
}
