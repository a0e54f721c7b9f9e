using System;
using System.Net;

namespace MelmeVel.Handlers.Tera.Data {
    public class ServerInfo {
        public int ServerId { get; set; }

        public string Name { get; set; }

        public string Category { get; set; }

        public string Open { get; set; }

        public string Crowdness { get; set; }

        public int CharacterCount { get; set; }

        /// <summary>
        /// IPv4 address, such as "127.0.0.1".
        /// </summary>
        public string Address { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// The address's bytes in network order, read as one int.
        /// </summary>
        public int GetIntIpAddress() {
            return BitConverter.ToInt32(IPAddress.Parse(Address).GetAddressBytes(), 0);
        }
    }
}
