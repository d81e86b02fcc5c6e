/*
 * Keeps one NetworkConnection per server name, created and initialised on first request and reused
 * afterwards. A connection leaves the table through its OnClose handler, which Close raises, and
 * Dispose closes any that remain.
 */
using System.Collections.Generic;
using Bloom.QuavoTra.Common;

namespace Bloom.QuavoTra.Network
{
    public class NetworkManager : Singleton<NetworkManager>
    {
        readonly Dictionary<string, NetworkConnection> connections = new Dictionary<string, NetworkConnection>();

        public void Dispose()
        {
            if (connections.Count > 0)
            {
                Log.Warning("Network", "Still has {0} connection(s) when NetworkManager dispose", connections.Count);
                // Iterates a copy because each Close raises OnClose, which removes its entry from
                // connections.
                foreach (var connection in new List<KeyValuePair<string, NetworkConnection>>(connections))
                {
                    connection.Value.Close(1000, "Dispose");
                }
            }
            connections.Clear();
        }

        public NetworkConnection Connect(string host, int port, string serverName = "default")
        {
            var connection = AssureConnection(serverName);
            // An existing connection that is not idle logs the call and ignores the new host and
            // port.
            connection.ConnectServer(host, port);
            return connection;
        }

        public NetworkConnection GetConnection(string serverName)
        {
            return AssureConnection(serverName);
        }

        private NetworkConnection AssureConnection(string serverName)
        {
            if (!connections.ContainsKey(serverName))
            {
                var connection = new NetworkConnection(serverName);
                connection.Init();
                connection.OnClose += (reason) =>
                {
                    connections.Remove(serverName);
                };
                connections.Add(serverName, connection);
            }

            return connections[serverName];
        }
    }
}
