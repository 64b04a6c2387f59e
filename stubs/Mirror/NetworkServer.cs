// Stand-in for Mirror: the server and client sides of this process, its connections and its
// spawned objects. Commands and RPCs are plain calls, as they run on a host.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active { get; internal set; }
        internal static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        internal static readonly List<NetworkConnectionToClient> connections = new List<NetworkConnectionToClient>();
        internal static readonly Queue<NetworkConnectionToClient> playerRequests = new Queue<NetworkConnectionToClient>();
        static uint nextNetId = 1;

        /// <summary>Gives the object the next netId, with its owner; a running client sees it too.</summary>
        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            identity.netId = nextNetId++;
            identity.connectionToClient = ownerConnection;
            spawned[identity.netId] = identity;
            foreach (NetworkBehaviour behaviour in obj.components.OfType<NetworkBehaviour>()) behaviour.CheckSyncVars(false);
        }

        public static void Destroy(GameObject obj)
        {
            spawned.Remove(obj.GetComponent<NetworkIdentity>().netId);
            Object.Destroy(obj);
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            Spawn(player, conn);
            conn.identity = player.GetComponent<NetworkIdentity>();
            return true;
        }

        /// <summary>Each frame: SyncVar hooks for values that changed, then the players asked for.</summary>
        internal static void Tick()
        {
            foreach (NetworkIdentity identity in spawned.Values.ToArray())
                if (identity != null)
                    foreach (NetworkBehaviour behaviour in identity.gameObject.components.OfType<NetworkBehaviour>())
                        behaviour.CheckSyncVars(NetworkClient.active);
            while (playerRequests.Count > 0)
            {
                NetworkConnectionToClient connection = playerRequests.Dequeue();
                if (connections.Contains(connection)) NetworkManager.singleton.OnServerAddPlayer(connection);
            }
        }

        internal static void Reset()
        {
            active = false;
            spawned.Clear();
            connections.Clear();
            playerRequests.Clear();
            nextNetId = 1;
            NetworkClient.connection = null;
            NetworkManager.singleton = null;
        }
    }

    public static class NetworkClient
    {
        static readonly Dictionary<uint, NetworkIdentity> none = new Dictionary<uint, NetworkIdentity>();

        /// <summary>This process's client connection, while the client runs.</summary>
        public static NetworkConnectionToClient connection { get; internal set; }
        public static bool active => connection != null;
        public static bool ready => active;

        /// <summary>The client shares the server's objects in this process.</summary>
        public static Dictionary<uint, NetworkIdentity> spawned => active ? NetworkServer.spawned : none;
    }

    public class NetworkConnectionToClient
    {
        public int connectionId { get; }
        public NetworkIdentity identity { get; internal set; }

        internal NetworkConnectionToClient(int connectionId) { this.connectionId = connectionId; }
    }
}
