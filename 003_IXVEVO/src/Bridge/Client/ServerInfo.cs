/*
 * Holds the server version that RpcClient parses when it opens a connection; the default
 * constructor leaves it null.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using IXVEVO.Hsa.Helpers;

namespace Ixvevo.Bridge.Client
{
    internal class ServerInfo
    {
        public Version ServerVersion { get; set; }

        public ServerInfo()
        {
            this.ServerVersion = null;
        }

        /// <summary>
        /// new Version needs at least major.minor: "1.2" parses, while "1" or null throws.
        /// </summary>
        public ServerInfo(string version)
        {
            ServerVersion = new Version(version);
        }
    }
}
