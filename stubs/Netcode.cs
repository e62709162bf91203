// Replacement for Netcode for GameObjects and Unity Transport over TCP: a host's text before it
// closes a client's connection is that client's disconnect reason. Sockets are polled in Update.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public event Action<ulong> OnClientDisconnectCallback;
        public ulong LocalClientId { get; }
        public string DisconnectReason { get; private set; } = "";
        private TcpListener listener;
        private readonly List<TcpClient> clients = new();
        private TcpClient client;
        private Task connecting;

        private void Awake() => Singleton = this;

        /// <summary>
        /// Always returns true without checking for a running host or client, unlike Netcode's
        /// StartHost, which returns false then.
        /// </summary>
        public bool StartHost()
        {
            listener = new TcpListener(GetComponent<UnityTransport>().endPoint);
            listener.Start();
            return true;
        }

        public bool StartClient()
        {
            if (listener != null || client != null)
            {
                Debug.Log("A host or client is already running");
                return false;
            }
            DisconnectReason = "";
            client = new TcpClient();
            connecting = client.ConnectAsync(GetComponent<UnityTransport>().endPoint);
            return true;
        }

        public void Shutdown()
        {
            listener?.Stop();
            listener = null;
            clients.ForEach(c => c.Close());
            clients.Clear();
            client?.Close();
            client = null;
        }

        private void Update()
        {
            while (listener != null && listener.Pending())
                clients.Add(listener.AcceptTcpClient());
            if (client == null || !connecting.IsCompleted)
                return;
            if (connecting.IsCompletedSuccessfully)
            {
                var socket = client.Client;
                if (!socket.Poll(0, SelectMode.SelectRead))
                    return;
                if (socket.Available > 0)
                {
                    var buffer = new byte[socket.Available];
                    DisconnectReason += Encoding.UTF8.GetString(buffer, 0, socket.Receive(buffer));
                    return;
                }
            }
            client.Close();
            client = null;
            OnClientDisconnectCallback?.Invoke(LocalClientId);
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : MonoBehaviour
    {
        internal IPEndPoint endPoint;

        /// <summary>
        /// Uses only the address and port; Unity Transport also uses the allocation id, key and
        /// connection data to reach a relay.
        /// </summary>
        public void SetRelayServerData(string ipv4Address, ushort port, byte[] allocationIdBytes, byte[] key, byte[] connectionData, byte[] hostConnectionData, bool isSecure)
        {
            endPoint = new IPEndPoint(IPAddress.Parse(ipv4Address), port);
        }
    }
}
