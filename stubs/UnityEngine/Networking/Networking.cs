// Stands in for UNET (UnityEngine.Networking) in host mode, in one process: the host is server and its own local client.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SyncVarAttribute : Attribute { public string hook; }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandAttribute : Attribute { public int channel; }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute { public int channel; }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerAttribute : Attribute { }

    public static class NetworkServer
    {
        public static bool active { get; internal set; }
        public static bool localClientActive { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isServer { get; internal set; }
        public bool isLocalPlayer { get; internal set; }
        protected bool syncVarHookGuard { get; set; }

        public virtual void OnStartClient() { }

        /// <summary>
        /// Only assigns here: the dirty bit is ignored and nothing is sent, whereas UNET marks the
        /// field dirty for syncing to clients.
        /// </summary>
        protected void SetSyncVar<T>(T value, ref T field, uint dirtyBit)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
        }
    }

    public class NetworkConnection
    {
        public string address;
    }

    public class NetworkClient
    {
        public NetworkConnection connection;
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public GameObject playerPrefab;
        public NetworkClient client;

        void Awake()
        {
            if (singleton == null) singleton = this;
        }

        // Starts the server and its local client, then spawns the local player (isServer, isLocalPlayer, OnStartClient).
        public NetworkClient StartHost()
        {
            if (singleton == null) singleton = this;
            NetworkServer.active = NetworkServer.localClientActive = true;
            client = new NetworkClient { connection = new NetworkConnection { address = "localhost" } };
            if (playerPrefab == null) return client;
            var behaviours = Instantiate(playerPrefab).GetComponents<NetworkBehaviour>();
            // Only OnStartClient is called on the spawned player; UNET also calls OnStartServer
            // and OnStartLocalPlayer.
            foreach (var b in behaviours) b.isServer = b.isLocalPlayer = true;
            foreach (var b in behaviours)
            {
                try { b.OnStartClient(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return client;
        }
    }

    // Packed unsigned integers: 7 bits a byte, low bits first, the high bit set while more bytes follow.
    public class NetworkWriter
    {
        readonly List<byte> bytes = new List<byte>();

        /// <summary>
        /// UNET packs differently, writing values up to 240 as one byte, so these bytes only
        /// round-trip with the reader below.
        /// </summary>
        public void WritePackedUInt32(uint value)
        {
            for (; value >= 0x80; value >>= 7) bytes.Add((byte)(value | 0x80));
            bytes.Add((byte)value);
        }

        public byte[] ToArray() { return bytes.ToArray(); }
    }

    public class NetworkReader
    {
        readonly byte[] bytes;
        int position;

        public NetworkReader(byte[] buffer) { bytes = buffer; }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }

        public uint ReadPackedUInt32()
        {
            uint value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = bytes[position++];
                value |= (uint)(b & 0x7F) << shift;
                if (b < 0x80) return value;
            }
        }
    }
}
