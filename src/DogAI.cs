/*
 * Runs a networked dog companion whose behaviour is decided on the server and mirrored to clients.
 * On the server, Update finds the owning player by netId and starts a fetch when that player has a
 * ball and has thrown it, while FixedUpdate runs a five-state machine that moves the dog by
 * writing transform and rigidbody positions directly. A fetch goes through chasing the ball,
 * picking it up once it can be caught, carrying it back to the owner, searching the tilemap for a
 * grass cell near the owner, and dropping the ball there. The drop then clears the owner's thrown
 * flag so a new throw can start the cycle again. State, target position and the moving flag reach
 * clients through SyncVars, and both sides animate from the change in position.
 */
using UnityEngine;
using Mirror;
using System.Collections;

/// <summary>
/// Start reads a Rigidbody2D, Animator and SpriteRenderer from this object. Movement code writes
/// positions itself and only ever sets the body's velocity to zero.
/// </summary>
public class DogAI : NetworkBehaviour
{
    /// <summary>
    /// Wait follows the owner, Playing wanders to random points, Fetching chases the ball,
    /// Returning carries it to the owner, and FindingDropSpot walks to the chosen grass cell.
    /// </summary>
    public enum DogState { Wait, Fetching, Playing, Returning, FindingDropSpot }
    
    /// <summary>
    /// Within this class it is written only on server paths: Update after its isServer return, the
    /// FixedUpdate handlers, and the server-only coroutine.
    /// </summary>
    [SyncVar] public DogState currentState = DogState.Wait;
    
    /// <summary>
    /// In Wait the dog stops once it is within this many units of the owner.
    /// </summary>
    public float followDistance = 2.5f;
    /// <summary>
    /// This speed is used by Wait and FindingDropSpot, while Playing, Fetching and Returning use
    /// playSpeed.
    /// </summary>
    public float followSpeed = 3f;
    public float playDuration = 3f;
    public float playSpeed = 4f;
    /// <summary>
    /// This is the chance on each one-second StateChecker tick. At 0.01 a waiting dog starts
    /// playing after about 100 seconds on average.
    /// </summary>
    public float playChance = 0.01f;
    
    /// <summary>
    /// The server sets this to wherever the dog is heading. On clients it is only logged, and on
    /// the server FixedUpdate also uses it to clear isMoving.
    /// </summary>
    [SyncVar(hook = nameof(OnTargetPositionChanged))] public Vector3 targetPosition;
    [SyncVar(hook = nameof(OnMovingChanged))] public bool isMoving = false;

    /// <summary>
    /// A value of 0 means no owner is set, and the owner lookups are skipped in that case.
    /// </summary>
    [SyncVar] public uint ownerId; // Synced so clients know who owns the dog
    /// <summary>
    /// This holds the PlayerMove whose netId matches ownerId. While it is null, the server skips
    /// all AI in Update and FixedUpdate.
    /// </summary>
    private PlayerMove owner;
    private Rigidbody2D rb;
    /// <summary>
    /// The target is chosen by SetRandomPlayTarget within 5 units on each axis of the dog's
    /// position at that moment.
    /// </summary>
    private Vector2 randomPlayTarget;
    /// <summary>
    /// This counts down in fixed-step seconds from playDuration.
    /// </summary>
    private float playTimer;
    private Animator animator;
    /// <summary>
    /// This is the position at the end of the previous FixedUpdate, used to work out speed and
    /// which way the sprite faces.
    /// </summary>
    private Vector2 lastPosition;
    private SpriteRenderer spriteRenderer;

    [Header("Tilemap Settings")]
    public UnityEngine.Tilemaps.Tilemap tilemap;
    public UnityEngine.Tilemaps.AnimatedTile waterTile;
    public UnityEngine.Tilemaps.AnimatedTile grassTile;

    /// <summary>
    /// The ball is set when Wait turns into Fetching and cleared in DropBall.
    /// </summary>
    private GameObject targetBall;
    /// <summary>
    /// This is written by FindNearestGrassTile and is either the centre of a grass cell or the
    /// dog's own position.
    /// </summary>
    private Vector2 dropTarget;

    void Start()
    {
        rb = GetComponent<Rigidbody2D>();
        lastPosition = rb.position;
        animator = GetComponent<Animator>();
        spriteRenderer = GetComponent<SpriteRenderer>();
        
        // Find tilemap if not assigned
        FindTilemap();
        
        // Only the server rolls for play, and clients never start the coroutine.
        if (isServer)
        {
            StartCoroutine(StateChecker());
        }

        targetBall = null;
        // If ownerId is still 0 at this point, the server keeps retrying from Update once a value
        // arrives.
        if (ownerId != 0)
        {
            FindOwner();
        }
    }

    /// <summary>
    /// It looks for a tilemap in this order: the Inspector reference, objects with the listed
    /// names, and then any Tilemap in the scene. After that it loads any tiles that are still
    /// missing from Resources. IsInWater calls it again while the tilemap is null.
    /// </summary>
    void FindTilemap()
    {
        if (tilemap == null)
        {
            // Try the usual terrain object names first
            string[] tilemapNames = { "Tilemap", "Terrain", "Ground", "Map" };
            // The search stops at the first named object that has a Tilemap component, and named
            // objects without one are logged and skipped.
            foreach (string tilemapName in tilemapNames)
            {
                GameObject tilemapObject = GameObject.Find(tilemapName);
                if (tilemapObject != null)
                {
                    tilemap = tilemapObject.GetComponent<UnityEngine.Tilemaps.Tilemap>();
                    if (tilemap != null)
                    {
                        Debug.Log($"DogAI: Found tilemap '{tilemapObject.name}' with component");
                        break;
                    }
                    Debug.LogWarning($"DogAI: Found GameObject '{tilemapName}' but no Tilemap component");
                }
            }

            if (tilemap == null)
            {
                Debug.LogError("DogAI: Could not find terrain tilemap! Searching all Tilemaps in scene...");
                // Try to find any tilemap in the scene
                UnityEngine.Tilemaps.Tilemap[] tilemaps = FindObjectsByType<UnityEngine.Tilemaps.Tilemap>(FindObjectsSortMode.None);
                if (tilemaps.Length > 0)
                {
                    // FindObjectsSortMode.None gives no defined order, so with several tilemaps in
                    // the scene which one is used is not fixed.
                    tilemap = tilemaps[0]; // Use the first one found
                    Debug.Log($"DogAI: Using first found tilemap: {tilemap.gameObject.name}");
                }
                else
                {
                    Debug.LogError("DogAI: No tilemaps found in scene!");
                }
            }
        }

        // Load tiles from Resources if not assigned
        if (grassTile == null)
        {
            // Resources.Load returns null when nothing is at that path, so a second name is tried.
            grassTile = Resources.Load<UnityEngine.Tilemaps.AnimatedTile>("GrassTile");
            if (grassTile == null)
            {
                // Try alternative locations
                grassTile = Resources.Load<UnityEngine.Tilemaps.AnimatedTile>("Grass");
            }
            if (grassTile != null)
                Debug.Log($"DogAI: Found grass tile '{grassTile.name}'");
            else
            {
                Debug.LogWarning("DogAI: Could not find grass tile! AI will work with basic movement.");
                Debug.LogWarning("To fix: Assign grass tile in Inspector or create asset in Resources folder named 'GrassTile' or 'Grass'");
            }
        }

        if (waterTile == null)
        {
            waterTile = Resources.Load<UnityEngine.Tilemaps.AnimatedTile>("WaterTile");
            if (waterTile == null)
            {
                // Try alternative locations
                waterTile = Resources.Load<UnityEngine.Tilemaps.AnimatedTile>("Water");
            }
            if (waterTile != null)
            {
                Debug.Log($"DogAI: Found water tile '{waterTile.name}' - Type: {waterTile.GetType()}");
                // Returning here only skips the listing of available tiles below, because nothing
                // else follows in the method.
                return;
            }

            Debug.LogError("DogAI: Could not find water tile! This will break water detection!");
            Debug.Log("DogAI: Available tiles in Resources:");
            // An empty path makes LoadAll search the whole Resources folder, so every AnimatedTile
            // there is logged.
            foreach (UnityEngine.Tilemaps.AnimatedTile availableTile in Resources.LoadAll<UnityEngine.Tilemaps.AnimatedTile>(""))
            {
                Debug.Log($"  - {availableTile.name} (Type: {availableTile.GetType()})");
            }
        }
    }

    /// <summary>
    /// This scans the Player-tagged objects in a straight line and takes the first one whose netId
    /// equals ownerId. If none match, owner keeps its previous value. On the server, Update calls
    /// it every frame until a match appears.
    /// </summary>
    void FindOwner()
    {
        GameObject[] players = GameObject.FindGameObjectsWithTag("Player");
        Debug.Log($"DogAI: Looking for owner with netId {ownerId}. Found {players.Length} players.");
        foreach (var player in players) {
            var playerMove = player.GetComponent<PlayerMove>();
            if (playerMove != null) {
                Debug.Log($"DogAI: Checking player with netId {playerMove.netId}");
                // Use ownerId to match the specific player
                if (playerMove.netId == ownerId) {
                    owner = playerMove;
                    Debug.Log($"DogAI: Found owner! {owner.name}");
                    break;
                }
            }
        }
        if (owner == null) {
            Debug.LogWarning($"DogAI: Could not find owner with netId {ownerId}");
        }
    }

    /// <summary>
    /// The debug keys work on both server and clients, but the state logic below runs only on the
    /// server.
    /// </summary>
    void Update()
    {
        // Client-side debugging
        if (!isServer && Input.GetKeyDown(KeyCode.D))
        {
            Debug.Log($"DogAI Client Debug - isMoving: {isMoving}, targetPosition: {targetPosition}, currentState: {currentState}");
            Debug.Log($"DogAI Client Position - Current: {transform.position}, Distance to target: {Vector3.Distance(transform.position, targetPosition):F2}");
            
            // Check if NetworkTransform is working
            var netTransform = GetComponent<NetworkTransformUnreliable>();
            var netIdentity = GetComponent<NetworkIdentity>();
            if (netTransform != null && netIdentity != null)
            {
                Debug.Log($"DogAI Client: NetworkTransformUnreliable found - NetworkIdentity isOwned: {netIdentity.isOwned}, isServer: {netIdentity.isServer}, isClient: {netIdentity.isClient}");
            }
            else
            {
                Debug.LogWarning($"DogAI Client: Missing components - NetworkTransformUnreliable: {netTransform != null}, NetworkIdentity: {netIdentity != null}");
            }
        }

        // Server-side debugging
        if (isServer && Input.GetKeyDown(KeyCode.D))
        {
            Debug.Log($"DogAI Server Debug - isMoving: {isMoving}, targetPosition: {targetPosition}, currentState: {currentState}");
            Debug.Log($"DogAI Server Position - Current: {transform.position}, Owner: {(owner != null ? owner.transform.position : Vector3.zero)}");
            Debug.Log($"DogAI Server Ball - targetBall: {(targetBall != null ? targetBall.name : "null")}");
        }
        
        // Test tile detection manually
        if (Input.GetKeyDown(KeyCode.T))
        {
            Debug.Log("=== TILE DETECTION TEST ===");
            // It is called only for its log output, and the returned value is thrown away.
            IsInWater(); // This will show debug info
            Debug.Log("=== END TILE TEST ===");
        }
        
        // Clients should NOT run AI logic - only the server should
        if (!isServer) return;

        // Frequent server debugging
        if (Time.time % 2f < Time.deltaTime) // Every 2 seconds
        {
            Debug.Log($"DogAI Server Update: isServer={isServer}, currentState={currentState}, owner={(owner != null ? owner.name : "null")}");
        }

        // Keep trying to find owner if we don't have one
        if (owner == null && ownerId != 0) {
            FindOwner();
            if (owner == null) {
                Debug.LogWarning($"DogAI: Still cannot find owner with ID {ownerId}");
                return;
            }
            Debug.Log($"DogAI: Found owner: {owner.name}");
        }
        if (owner == null) {
            Debug.LogWarning("DogAI: No owner found, cannot perform AI logic");
            return;
        }

        // State Change: Wait -> Fetching
        if (currentState == DogState.Wait && owner.GetMyBall() != null && CheckIsThrown()) {
            currentState = DogState.Fetching;
            targetBall = owner.GetMyBall();
        }
    }

    void FixedUpdate()
    {
        // The server runs the handler for the current state first, so the stop check below sees
        // this step's isMoving and targetPosition.
        if (isServer && owner != null)
        {
            switch (currentState)
            {
                case DogState.Wait: HandleWait(); break;
                case DogState.Fetching: HandleFetching(); break;
                case DogState.Playing: HandlePlay(); break;
                case DogState.Returning: HandleReturning(); break;
                case DogState.FindingDropSpot: HandleFindingDropSpot(); break;
            }
        }

        // Client-side prediction
        if (!isServer && isMoving)
        {
            if (Vector3.Distance(transform.position, targetPosition) > 0.1f)
            {
                Debug.Log($"DogAI Client: Target position: {targetPosition}, current: {transform.position}, distance: {Vector3.Distance(transform.position, targetPosition):F2}");
            }
        }

        // Stop movement if close to target
        if (isServer && isMoving && Vector3.Distance(transform.position, targetPosition) <= 0.1f)
        {
            isMoving = false;
            rb.linearVelocity = Vector2.zero;
        }

        // Animation parameters
        if (animator != null)
        {
            // The speed is the distance moved during one fixed step, divided by that step. For
            // example, followSpeed 3 with a 0.02 s step moves 0.06 units, which gives a Speed of
            // 3.
            float speed = ((Vector2)transform.position - lastPosition).magnitude / Time.fixedDeltaTime;
            animator.SetFloat("Speed", speed);
            // It runs on every peer each fixed step, so the tile lookup and its logging happen at
            // the physics rate.
            animator.SetBool("IsSwimming", IsInWater());
        }
        var delta = (Vector2)transform.position - lastPosition;
        // Horizontal moves of 0.01 units or less per step leave the facing alone, which stops
        // small jitter from flipping the sprite.
        if (Mathf.Abs(delta.x) > 0.01f)
        {
            spriteRenderer.flipX = delta.x > 0; // Adjust this logic if the dog faces opposite direction by default
        }
        lastPosition = rb.position;
    }

    /// <summary>
    /// It rolls once a second for as long as the component's coroutines keep running, and it can
    /// only start play from Wait.
    /// </summary>
    IEnumerator StateChecker()
    {
        while (true)
        {
            if (currentState == DogState.Wait && Random.value < playChance)
            {
                EnterPlayState();
            }
            yield return new WaitForSeconds(1.0f);
        }
    }

    void HandleWait()
    {
        if (owner == null)
        {
            Debug.LogWarning("DogAI: HandleWait called but owner is null!");
            return;
        }
        
        // This is a straight-line distance in 2D, so the z positions are ignored.
        float dist = Vector2.Distance(transform.position, owner.transform.position);

        // Debug the distance to the owner
        Debug.Log($"DogAI Server HandleWait: Distance to owner: {dist:F2}, followDistance: {followDistance}");

        // Each step moves followSpeed times fixedDeltaTime straight at the owner, for example 3 ×
        // 0.02 = 0.06 units. The dog does this until it is within followDistance.
        if (dist > followDistance)
        {
            targetPosition = owner.transform.position;
            isMoving = true;
            Vector2 dir = (owner.transform.position - transform.position).normalized;
            Vector3 newPosition = transform.position + (Vector3)(dir * followSpeed * Time.fixedDeltaTime);
            Debug.Log($"DogAI Server: Moving from {transform.position} to {newPosition}, direction: {dir}");
            transform.position = newPosition;
            if (rb != null) rb.position = newPosition;
            
            Debug.Log($"DogAI Server: Following owner. Distance: {dist:F2}, Target: {targetPosition}, isMoving: {isMoving}");
        }
        else 
        {
            isMoving = false;
            // With the target set to the dog's own spot, the distance check in FixedUpdate stays
            // at zero while it waits.
            targetPosition = transform.position; // Update to current position instead of zero
            rb.linearVelocity = Vector2.zero;
            Debug.Log($"DogAI Server: Close enough to owner, stopping movement");
        }
    }

    /// <summary>
    /// It is called only from StateChecker, and it resets the timer before choosing the first point
    /// to run to.
    /// </summary>
    void EnterPlayState()
    {
        currentState = DogState.Playing;
        playTimer = playDuration;
        SetRandomPlayTarget();
    }

    void HandlePlay()
    {
        // With playDuration 3 and a 0.02 s step, play lasts 150 fixed steps before the dog goes
        // back to Wait.
        playTimer -= Time.fixedDeltaTime;
        if (playTimer <= 0) {
            currentState = DogState.Wait;
            isMoving = false;
            rb.linearVelocity = Vector2.zero;
            return;
        }

        targetPosition = randomPlayTarget;
        isMoving = true;
        Vector2 dir = (randomPlayTarget - (Vector2)transform.position).normalized;
        Vector3 newPosition = transform.position + (Vector3)(dir * playSpeed * Time.fixedDeltaTime);
        transform.position = newPosition;
        if (rb != null) rb.position = newPosition;

        // The check runs after the move. At playSpeed 4 a step is 0.08 units, which is less than
        // 0.2, so the dog always ends up within the threshold instead of jumping past it.
        if (Vector2.Distance(transform.position, randomPlayTarget) < 0.2f) {
            SetRandomPlayTarget();
        }
    }

    void SetRandomPlayTarget() {
        // The offset is picked inside a square, so a target can be up to about 7.07 units away.
        // That takes close to 1.8 s at playSpeed 4.
        Vector2 randomDir = new Vector2(Random.Range(-5f, 5f), Random.Range(-5f, 5f));
        randomPlayTarget = (Vector2)transform.position + randomDir;
    }

    /// <summary>
    /// It looks up the tile in the dog's current cell and returns true only when that tile is the
    /// waterTile asset itself. When the tilemap or the water tile is missing it returns false, and
    /// it retries FindTilemap only when the tilemap is the missing one.
    /// </summary>
    bool IsInWater()
    {
        if (tilemap == null || waterTile == null) 
        {
            Debug.LogWarning($"DogAI: IsInWater() - tilemap: {tilemap != null}, waterTile: {waterTile != null}");
            // Try to find tilemap again if it's null
            if (tilemap == null)
            {
                FindTilemap();
            }
            return false;
        }
            
        Vector3 worldPos = transform.position;
        Vector3Int cellPos = tilemap.WorldToCell(worldPos);
        UnityEngine.Tilemaps.TileBase tile = tilemap.GetTile(cellPos);
        
        // This compares references, so another asset that looks the same as water does not count.
        bool isWater = tile == waterTile;
        bool isGrass = tile == grassTile;
        
        Debug.Log($"DogAI: IsInWater() at {worldPos} (tile pos {cellPos})");
        Debug.Log($"DogAI: Current tile: {(tile != null ? tile.name : "null")}");
        Debug.Log($"DogAI: Water tile: {(waterTile != null ? waterTile.name : "null")}");
        Debug.Log($"DogAI: Grass tile: {(grassTile != null ? grassTile.name : "null")}");
        Debug.Log($"DogAI: isWater: {isWater}, isGrass: {isGrass}");
        
        return isWater;
    }

    // Handle movement toward ball
    void HandleFetching() 
    {
        // Fetching has two phases that depend on CanBeCaught. While the ball can't be caught, the
        // dog closes to 1.5 units and holds there. Once it can, the dog moves every step and tries
        // to pick the ball up within 1.0 unit.
        if (targetBall == null) {
            currentState = DogState.Wait;
            isMoving = false;
            return;
        }
        
        // This distance is measured before this step's move, and both checks below use it.
        float distToBall = Vector2.Distance(transform.position, targetBall.transform.position);
        BallController bc = targetBall.GetComponent<BallController>();
        
        if (bc != null && !bc.CanBeCaught()) {
            // Wait until it lands if it's still in the air
            if (distToBall > 1.5f) {
                targetPosition = targetBall.transform.position;
                isMoving = true;
                Vector2 dir = (targetBall.transform.position - transform.position).normalized;
                Vector3 newPosition = transform.position + (Vector3)(dir * playSpeed * Time.fixedDeltaTime);
                transform.position = newPosition;
                if (rb != null) rb.position = newPosition;
            } else {
                isMoving = false;
                rb.linearVelocity = Vector2.zero;
            }
            return;
        }

        targetPosition = targetBall.transform.position;
        isMoving = true;
        Vector2 directionToBall = (targetBall.transform.position - transform.position).normalized;
        Vector3 newPos = transform.position + (Vector3)(directionToBall * playSpeed * Time.fixedDeltaTime);
        transform.position = newPos;
        if (rb != null) rb.position = newPos;

        if (distToBall < 1.0f) {
            if (bc != null)
            {
                Debug.Log($"DogAI: Dog attempting to pick up ball at distance {distToBall:F2}");
                Debug.Log($"DogAI: Ball can be caught: {bc.CanBeCaught()}");
                
                // Only pick up if the ball CAN be caught (has landed)
                if (bc.CanBeCaught())
                {
                    Debug.Log($"DogAI: Dog picking up ball");
                    // The dog's transform is passed to PickUp. Clearing isMoving lasts only until
                    // HandleReturning sets it again on the next step.
                    bc.PickUp(transform);
                    currentState = DogState.Returning;
                    isMoving = false;
                }
                else
                {
                    Debug.Log($"DogAI: Ball cannot be caught yet (still in air)");
                    // Continue moving toward landing position
                }
            }
            else
            {
                Debug.LogError("DogAI: targetBall missing BallController component!");
            }
        }
    }

    void HandleReturning() 
    {
        // The dog heads for the owner at playSpeed, and the distance check afterwards uses the
        // position after the move.
        Vector2 dirToOwner = (owner.transform.position - transform.position).normalized;
        Vector3 newPos = transform.position + (Vector3)(dirToOwner * playSpeed * Time.fixedDeltaTime);
        transform.position = newPos;
        if (rb != null) rb.position = newPos;
        
        targetPosition = owner.transform.position;
        isMoving = true;

        // Stop and cooldown once returned
        if (Vector2.Distance(transform.position, owner.transform.position) < 1.2f) {
            isMoving = false;
            
            // CRITICAL DEBUG: Check what's happening with IsInWater
            Debug.Log($"DogAI: FORCING grass tile search - bypassing IsInWater check");
            Debug.Log($"DogAI: Dog position: {transform.position}");
            
            // Debug IsInWater but don't use it to decide
            bool waterCheck = IsInWater();
            Debug.Log($"DogAI: IsInWater returned: {waterCheck}");
            
            // ALWAYS find grass tile - force this behavior
            Debug.Log($"DogAI: FORCING grass tile search to prevent water drops");
            // dropTarget has to be set before the state changes, because the next FixedUpdate
            // walks straight toward it.
            FindNearestGrassTile();
            
            currentState = DogState.FindingDropSpot;
        }
    }

    void HandleFindingDropSpot() 
    {
        // The dog walks at followSpeed toward dropTarget. When dropTarget is the dog's own
        // position, the direction normalizes to zero, the distance is 0, and the ball is dropped
        // on the first step.
        targetPosition = dropTarget;
        isMoving = true;
        
        float distToDropSpot = Vector2.Distance(transform.position, dropTarget);
        Debug.Log($"DogAI: Moving to grass drop spot - distance: {distToDropSpot:F2}, target: {dropTarget}");
        
        Vector2 dirToSpot = (dropTarget - (Vector2)transform.position).normalized;
        Vector3 newPos = transform.position + (Vector3)(dirToSpot * followSpeed * Time.fixedDeltaTime);
        transform.position = newPos;
        if (rb != null) rb.position = newPos;
        
        // Check if we're close enough to the drop spot (smaller threshold)
        if (distToDropSpot < 0.5f)
        {
            isMoving = false;
            Debug.Log($"DogAI: Reached grass drop spot, attempting to drop ball");
            DropBall();
        }
    }

    void FindNearestGrassTile() 
    {
        // With no tilemap, grass tile or owner, the drop spot falls back to where the dog stands.
        if (tilemap == null || grassTile == null || owner == null) 
        {
            Debug.LogWarning($"DogAI: FindNearestGrassTile() - tilemap: {tilemap != null}, grassTile: {grassTile != null}, owner: {owner != null}");
            dropTarget = transform.position;
            return;
        }
        
        // First try to find a grass tile near the dog
        Vector3Int currentTilePos = tilemap.WorldToCell(transform.position);
        Vector3 playerPosition = owner.transform.position;
        
        Debug.Log($"DogAI: Looking for grass tile closest to player at {playerPosition}");
        
        Vector3 bestGrassPosition = Vector3.zero;
        float bestDistanceToPlayer = float.MaxValue;
        bool foundGrass = false;
        
        // Search outward in rings around the dog, up to 15 tiles
        for (int radius = 1; radius <= 15; radius++)
        {
            for (int x = -radius; x <= radius; x++)
            {
                for (int y = -radius; y <= radius; y++)
                {
                    // Only check tiles on the edge of current radius to avoid duplicates
                    if (Mathf.Abs(x) == radius || Mathf.Abs(y) == radius)
                    {
                        Vector3Int checkPos = currentTilePos + new Vector3Int(x, y, 0);
                        UnityEngine.Tilemaps.TileBase tile = tilemap.GetTile(checkPos);
                        
                        if (tile == grassTile) 
                        {
                            // CellToWorld gives the cell's corner, so adding 0.5 on each axis
                            // reaches the centre of a one-unit cell.
                            Vector3 worldPos = tilemap.CellToWorld(checkPos) + new Vector3(0.5f, 0.5f, 0);
                            float distanceToPlayer = Vector3.Distance(worldPos, playerPosition);
                            
                            // Check if this tile is closer to the player than our current best
                            if (distanceToPlayer < bestDistanceToPlayer)
                            {
                                bestDistanceToPlayer = distanceToPlayer;
                                bestGrassPosition = worldPos;
                                foundGrass = true;
                                Debug.Log($"DogAI: Found better grass tile at {checkPos}, distance to player: {distanceToPlayer:F2}");
                            }
                        }
                    }
                }
            }
            
            // If we found grass at this radius, we can stop (closer tiles are preferred)
            if (foundGrass && radius > 3) // Search at least 3 tiles for optimal choice
            {
                break;
            }
        }
        
        if (foundGrass)
        {
            dropTarget = bestGrassPosition;
            Debug.Log($"DogAI: Best grass tile found at {dropTarget}, distance to player: {bestDistanceToPlayer:F2}");
        }
        else
        {
            // Final fallback - stay where we are
            Debug.LogWarning($"DogAI: No grass tile found within 15 tile radius, dropping at current position");
            dropTarget = transform.position;
        }
    }

    void DropBall() 
    {
        // A final water check runs before the ball is released. If the dog is in water and a grass
        // target elsewhere turns up, it goes back to FindingDropSpot without dropping the ball.
        Debug.Log("=== DROPBALL SAFETY CHECK ===");
        
        // ABSOLUTE FAILSAFE - check water one final time before dropping
        if (IsInWater()) 
        {
            Debug.LogError("DogAI: EMERGENCY - Attempted to drop ball in water! Finding grass tile...");
            FindNearestGrassTile();
            // With no grass found the drop target is the dog's own spot, so the ball is dropped here.
            if (dropTarget != (Vector2)transform.position)
            {
                currentState = DogState.FindingDropSpot;
                return;
            }
        }
        
        Debug.Log("DogAI: Safety check passed - dropping ball on land");
        
        if (targetBall != null) 
        {
            BallController bc = targetBall.GetComponent<BallController>();
            if (bc != null) 
            {
                Debug.Log("DogAI: Dog dropping ball");
                bc.Drop();
            }
            else 
            {
                Debug.LogError("DogAI: targetBall missing BallController component during drop!");
            }
        }
        
        // Reset the player's throw state so they can throw a new ball
        if (owner != null) 
        {
            // Clearing the flag that CheckIsThrown reads means Wait won't turn into Fetching again
            // until the owner throws once more.
            owner.SetHasThrown(false);
        }
        
        // Clearing the ball, the state and the moving flag together puts the dog back into plain
        // following on the next fixed step.
        targetBall = null;
        currentState = DogState.Wait;
        isMoving = false;
    }
    
    /// <summary>
    /// It reads owner without checking for null. Its one caller in Update runs only after owner has
    /// been confirmed.
    /// </summary>
    bool CheckIsThrown() {
        return owner.GetHasThrown(); 
    }
    
    // Method to set owner ID from server
    public void SetOwner(uint newOwnerId) {
        // Mirror passes SyncVar changes only from server to clients, so this reaches clients only
        // when it is called on the server.
        ownerId = newOwnerId;
        FindOwner(); // Try to find the owner immediately
    }
    
    // SyncVar hook for target position
    void OnTargetPositionChanged(Vector3 oldPos, Vector3 newPos) {
        // Mirror has already written newPos to the field when it calls the hook, so this
        // assignment leaves it unchanged and the hook only logs.
        Debug.Log($"DogAI: Target position changed from {oldPos} to {newPos}");
        targetPosition = newPos;
    }
    
    // SyncVar hook for moving state
    void OnMovingChanged(bool oldMoving, bool newMoving) {
        // As with the target hook, the field already holds newMoving, so this only logs the
        // change.
        Debug.Log($"DogAI: Moving state changed from {oldMoving} to {newMoving}");
        isMoving = newMoving;
    }
}
