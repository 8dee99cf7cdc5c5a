using System.Collections.Generic;
using Newtonsoft.Json;
using LantaLia;

namespace wn_contribution_for_ndi
{
    /// <summary>
    /// An offline link as stored in connectionsTX.json or connectionsRX.json; the state is kept
    /// only while the program runs.
    /// </summary>
    public class Connection
    {
        [JsonIgnore]
        public ConnectionState State { get; set; }

        public string Ip { get; set; } = "";
        public int Port { get; set; }
        public bool Ptz { get; set; }
        public bool Alpha { get; set; }
        public bool Tally { get; set; }
        /// <summary>
        /// Key length in bytes (16, 24 or 32); 0 means no encryption.
        /// </summary>
        public int SrtEncryption { get; set; }
        public string SrtEncryptionKey { get; set; }
        public bool Recording { get; set; }
    }

    public class ConnectionTX : Connection
    {
        /// <summary>
        /// Index into the configurations received from the cloud.
        /// </summary>
        public int Configuration { get; set; }
        public int SrtLatency { get; set; } = 1000;
        public int SrtOverhead { get; set; } = 25;
        public bool SrtDropPackets { get; set; }
        public bool DebugLog { get; set; }
        public List<string> NdiSources { get; set; } = new List<string>();
    }

    public class ConnectionRX : Connection
    {
    }
}
