using UnityEngine;
using Mirror;

/// <summary>
/// Server-authoritative ball. The server runs the flight timer and physics, and each state change
/// is mirrored to clients through an RPC.
/// </summary>
public class BallController : NetworkBehaviour
{
    [SyncVar]
    public bool isInAir;
    public float airTime = 0.5f;

    [SyncVar]
    private float airTimer = 2f;
    public float drag = 2f;

    private Rigidbody2D rb;
    [SyncVar]
    public uint ownerId;

    private PlayerMove owner;

    void Start()
    {
        rb = GetComponent<Rigidbody2D>();
        rb.simulated = false;
        rb.gravityScale = 0;
        rb.linearDamping = drag;  // Acts as air resistance, slows the ball over time

        // An ownerId of 0 means no owner has been set yet.
        if (ownerId != 0)
        {
            FindOwner();
        }
    }

    void FindOwner()
    {
        // Find the player with this netId
        GameObject[] players = GameObject.FindGameObjectsWithTag("Player");
        // Matches on netId. If no player matches, owner stays null and the timer expiry does not
        // reset anyone's throw.
        foreach (GameObject player in players)
        {
            PlayerMove playerMove = player.GetComponent<PlayerMove>();
            if (playerMove != null && playerMove.netId == ownerId)
            {
                owner = playerMove;
                owner.SetMyBall(gameObject);
                break;
            }
        }
    }

    void Update()
    {
        // Only the server counts down flight time; clients just receive isInAir through the
        // SyncVar.
        if (!isServer) return;

        if (isInAir)
        {
            airTimer -= Time.deltaTime;

            // Once the timer expires, the owner may throw again, but only if FindOwner resolved a
            // PlayerMove.
            if (airTimer <= 0f)
            {
                isInAir = false; // Ball is no longer in the air, can now be caught
                if (owner != null)
                {
                    owner.SetHasThrown(false); // Allow the player to throw again
                }
            }
        }
    }

    [Server]
    public void Throw(Vector2 direction, float force)
    {
        transform.SetParent(null); //Detach from player to allow propper physics
        // Offset is 0.2 units along the normalized direction, so it is independent of force.
        transform.position += (Vector3)(direction.normalized * 0.2f); //So it dont immdiatly collide with the 'thrower'

        rb.simulated = true;
        // Velocity uses the raw direction times force, so a non-unit direction changes the speed.
        rb.linearVelocity = direction * force;
        isInAir = true;
        // Stays uncatchable until Update counts airTimer down from airTime to zero, e.g. 0.5
        // seconds at the default.
        airTimer = airTime; //Ball wont be catchable until it has been in the air for a while
        RpcThrow(direction, force);
    }

    [ClientRpc]
    private void RpcThrow(Vector2 direction, float force)
    {
        transform.SetParent(null);

        //Set position slightly in the throw direction so it doesn't immediately collide with the thrower
        //(on a host the server's Throw has already done so)
        if (!isServer)
        {
            transform.position += (Vector3)(direction.normalized * 0.2f);
        }

        // rb is set in Start, so an RPC arriving before Start only moves the transform.
        if (rb != null)
        {
            rb.simulated = true;
            rb.linearVelocity = direction * force;
        }

        Debug.Log($"BallController: Client threw ball in direction {direction} with force {force}");
    }

    [Server]
    public void PickUp(Transform newParent)
    {
        // PickUp may run before Start has cached the Rigidbody2D.
        if (rb == null)
        {
            rb = GetComponent<Rigidbody2D>();
        }

        if (rb != null)
        {
            rb.simulated = false;
            rb.linearVelocity = Vector2.zero;
        }
        else Debug.LogError("BallController: Rigidbody2D component missing!");

        transform.SetParent(newParent);
        transform.localPosition = Vector3.zero; // Position it in the hand/top of head

        isInAir = false;
        airTimer = airTime; //Instantly set to be catchable once in the hands.

        // Clients can only re-parent through a networked object, so a parent without
        // NetworkIdentity is held on the server alone.
        NetworkIdentity parentIdentity = newParent.GetComponent<NetworkIdentity>();
        if (parentIdentity != null)
        {
            RpcPickUp(parentIdentity.netId);
        }
        else Debug.LogError("BallController: Parent missing NetworkIdentity!");
    }

    [ClientRpc]
    private void RpcPickUp(uint parentNetId)
    {
        // Find the parent with this netId
        NetworkClient.spawned.TryGetValue(parentNetId, out NetworkIdentity parentIdentity);
        if (parentIdentity != null)
        {
            transform.SetParent(parentIdentity.transform);
            transform.localPosition = Vector3.zero;

            if (rb != null)
            {
                rb.simulated = false;
                rb.linearVelocity = Vector2.zero;
            }

            Debug.Log($"BallController: Client picked up ball and attached to {parentIdentity.name}");
        }
        else
        {
            Debug.LogError($"BallController: Could not find parent with netId {parentNetId}");
        }
    }

    public bool CanBeCaught()
    {
        return !isInAir; // Can be caught unless it's in the air
    }

    [Server]
    public void Drop()
    {
        transform.SetParent(null);
        // Dropping freezes the ball where it was released instead of letting it slide.
        rb.simulated = false; // Disable physics so it doesn't fly away
        rb.linearVelocity = Vector2.zero;

        isInAir = false;
        airTimer = airTime; //Instantly set to be catchable once dropped.

        RpcDrop();
    }

    [ClientRpc]
    private void RpcDrop()
    {
        transform.SetParent(null);

        if (rb != null)
        {
            rb.simulated = false;
            rb.linearVelocity = Vector2.zero;
        }

        Debug.Log("BallController: Client dropped ball");
    }

    public void SetOwner(uint newOwnerId)
    {
        ownerId = newOwnerId;

        FindOwner();
    }
}
