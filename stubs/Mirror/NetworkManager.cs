// Stand-in for Mirror: the network manager. There is no network between processes: the server and
// its client share one set of objects in this process, as Mirror's host mode does. A client reaches
// only a server running in this process, at "localhost".
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; internal set; }

        public string networkAddress = "localhost";
        public Transport transport;
        public GameObject playerPrefab;
        public List<GameObject> spawnPrefabs = new List<GameObject>();
        int nextConnectionId = 1;

        public virtual void Awake() => singleton = this;

        /// <summary>Starts the server, then spawns the scene's objects that carry a NetworkIdentity.</summary>
        public void StartServer()
        {
            if (NetworkServer.active)
            {
                Debug.LogWarning("Server already started.");
                return;
            }
            NetworkServer.active = true;
            Debug.Log($"Server listening on {transport.Address("localhost")}");
            OnStartServer();
            foreach (GameObject sceneObject in GameObject.scene.ToArray())
            {
                NetworkIdentity identity = sceneObject.GetComponent<NetworkIdentity>();
                if (identity == null || identity.netId != 0) continue;
                sceneObject.SetActive(true);
                NetworkServer.Spawn(sceneObject);
            }
        }

        /// <summary>A server and a local client on connection 0.</summary>
        public void StartHost()
        {
            if (NetworkServer.active)
            {
                Debug.LogWarning("Server already started.");
                return;
            }
            StartServer();
            Connect(0);
        }

        public void StartClient()
        {
            if (NetworkClient.active)
            {
                Debug.LogWarning("Client already started.");
                return;
            }
            Connect(networkAddress == "localhost" && NetworkServer.active ? nextConnectionId++ : -1);
        }

        /// <summary>The client's request for its player reaches the server on the next network tick.</summary>
        void Connect(int connectionId)
        {
            Debug.Log($"Client connecting to {transport.Address(networkAddress)}");
            OnStartClient();
            if (connectionId < 0)
            {
                Debug.LogError($"Client could not connect to {networkAddress}: no server is listening there. Client stopped.");
                return;
            }
            NetworkClient.connection = new NetworkConnectionToClient(connectionId);
            NetworkServer.connections.Add(NetworkClient.connection);
            NetworkServer.playerRequests.Enqueue(NetworkClient.connection);
        }

        /// <summary>Quitting closes each client connection.</summary>
        public virtual void OnApplicationQuit()
        {
            foreach (NetworkConnectionToClient connection in NetworkServer.connections.ToArray())
            {
                NetworkServer.connections.Remove(connection);
                OnServerDisconnect(connection);
            }
            NetworkClient.connection = null;
        }

        public virtual void OnStartServer() { }

        public virtual void OnStartClient() { }

        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn) =>
            NetworkServer.AddPlayerForConnection(conn, Instantiate(playerPrefab, Vector3.zero, Quaternion.identity));

        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            if (conn.identity != null) NetworkServer.Destroy(conn.identity.gameObject);
        }
    }
}
