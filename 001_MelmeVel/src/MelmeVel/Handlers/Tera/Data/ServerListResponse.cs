using System.Collections.Generic;

namespace MelmeVel.Handlers.Tera.Data {
    /// <summary>
    /// The server list answer of the address in a game's Vars (SnailPatcher.GetServerList).
    /// </summary>
    public class ServerListResponse {
        public List<ServerInfo> Servers { get; set; }

        public int LastServerId { get; set; }
    }
}
