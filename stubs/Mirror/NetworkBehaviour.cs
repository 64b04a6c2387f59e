// Stand-in for Mirror: network identities and behaviours, their attributes, and the transports.
// There is no code weaver: a SyncVar hook runs, with the old and the new value, when its field has
// changed at a network tick while a client runs, as Mirror's host mode calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    public class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; internal set; }
        public NetworkConnectionToClient connectionToClient { get; internal set; }
        public bool isServer => netId != 0 && NetworkServer.active;
        public bool isClient => netId != 0 && NetworkClient.active;
        public bool isOwned => isClient && connectionToClient != null && connectionToClient == NetworkClient.connection;
        internal bool isLocalPlayer => isClient && NetworkClient.connection.identity == this;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        static readonly Dictionary<Type, (FieldInfo field, MethodInfo hook)[]> hooks = new Dictionary<Type, (FieldInfo, MethodInfo)[]>();
        object[] syncedValues;

        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public uint netId => netIdentity.netId;
        public bool isServer => netIdentity.isServer;
        public bool isClient => netIdentity.isClient;
        public bool isOwned => netIdentity.isOwned;
        public bool isLocalPlayer => netIdentity.isLocalPlayer;
        public NetworkConnectionToClient connectionToClient => netIdentity.connectionToClient;

        /// <summary>Takes the hooked SyncVars' values; with runHooks, calls the hook of each that changed.</summary>
        internal void CheckSyncVars(bool runHooks)
        {
            Type type = GetType();
            if (!hooks.TryGetValue(type, out var hooked))
            {
                hooks[type] = hooked = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Select(f => (field: f, attribute: f.GetCustomAttribute<SyncVarAttribute>()))
                    .Where(f => f.attribute?.hook != null)
                    .Select(f => (f.field, type.GetMethod(f.attribute.hook, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)))
                    .ToArray();
            }
            bool first = syncedValues == null;
            syncedValues ??= new object[hooked.Length];
            for (int i = 0; i < hooked.Length; i++)
            {
                object value = hooked[i].field.GetValue(this);
                if (!first && Equals(syncedValues[i], value)) continue;
                object old = syncedValues[i];
                syncedValues[i] = value;
                if (runHooks && !first) Host.Invoke(this, hooked[i].hook, old, value);
            }
        }
    }

    public class NetworkTransformUnreliable : NetworkBehaviour { }

    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute
    {
        public string hook;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerAttribute : Attribute { }

    public abstract class Transport : MonoBehaviour
    {
        /// <summary>The address a server at this host listens on, or a client connects to.</summary>
        internal abstract string Address(string host);
    }
}

namespace Mirror.SimpleWeb
{
    public class SimpleWebTransport : Transport
    {
        public ushort port = 7778;
        public int maxMessageSize = 16384;
        public bool noDelay = true;
        public bool sslEnabled;

        internal override string Address(string host) => $"{(sslEnabled ? "wss" : "ws")}://{host}:{port}";
    }
}

namespace kcp2k
{
    public class KcpTransport : Mirror.Transport
    {
        public ushort port = 7777;

        internal override string Address(string host) => $"kcp://{host}:{port}";
    }
}
