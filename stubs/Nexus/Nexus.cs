// Stand-in for the Nexus API and the Nexus Torch plugin: servers that run on this machine list
// themselves in a shared folder, and a message for a server is left in that server's inbox there,
// which the running server hands to the handler registered on the message's channel.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Nexus.API;
using Sandbox.ModAPI;
using Torch.API;
using Torch.API.Plugins;

namespace Nexus.API
{
    public class NexusAPI
    {
        /// <summary>The running Nexus plugin; set when PluginAPISync binds this API.</summary>
        internal static NexusPlugin Nexus;

        public ushort CrossServerModID { get; }

        public NexusAPI(ushort socketID) => CrossServerModID = socketID;

        public static Server GetThisServer() => Nexus?.ThisServer;

        public static List<Server> GetAllServers() => Nexus?.GetServers() ?? new List<Server>();

        public void SendMessageToServer(int serverID, byte[] message) => Nexus?.Send(serverID, CrossServerModID, message);

        /// <summary>Sent between servers inside the plugin's messages, so it is serialisable.</summary>
        [ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
        public class Server
        {
            public string Name;
            public int ServerID;
            public int ServerType;
            public string ServerSS;
            public int MaxPlayers;
            public int TotalGrids;
        }
    }

    internal static class PluginAPISync
    {
        /// <summary>Binds a plugin's NexusAPI type to the running Nexus plugin.</summary>
        internal static void ApplyPatching(Type api, string pluginName)
        {
            if (api != typeof(NexusAPI)) throw new ArgumentException($"{api} is not the Nexus API.");
            NexusAPI.Nexus = NexusPlugin.Running;
            Console.WriteLine($"[nexus] API bound for {pluginName}");
        }
    }
}

namespace Nexus
{
    /// <summary>
    /// Folder layout: servers/&lt;id&gt; holds "pid name" of each running server; inbox/&lt;id&gt;/ holds
    /// the messages waiting for that server, one file each, named "ticks_channel_guid.msg".
    /// </summary>
    public class NexusPlugin : ITorchPlugin, IDisposable
    {
        public static readonly Guid Id = new Guid("28a12184-0422-43ba-a6e6-2e228611cca5");
        internal static NexusPlugin Running;

        private readonly string _folder;
        private readonly object _deliverLock = new object();
        private Timer _timer;

        public NexusAPI.Server ThisServer { get; }

        public NexusPlugin(string folder, int serverId, string name)
        {
            _folder = folder;
            ThisServer = new NexusAPI.Server { ServerID = serverId, Name = name };
        }

        private string ServersFolder => Path.Combine(_folder, "servers");
        private string Inbox(int serverId) => Path.Combine(_folder, "inbox", serverId.ToString());

        public void Init(ITorchBase torch)
        {
            Directory.CreateDirectory(ServersFolder);
            Directory.CreateDirectory(Inbox(ThisServer.ServerID));
            File.WriteAllText(Path.Combine(ServersFolder, ThisServer.ServerID.ToString()), $"{Process.GetCurrentProcess().Id} {ThisServer.Name}");
            Running = this;
            _timer = new Timer(_ => Deliver(), null, 200, 200);
        }

        /// <summary>Every listed server whose process is still running, this one included.</summary>
        internal List<NexusAPI.Server> GetServers()
        {
            var servers = new List<NexusAPI.Server>();
            foreach (var file in Directory.GetFiles(ServersFolder))
            {
                var parts = File.ReadAllText(file).Split(new[] { ' ' }, 2);
                if (int.TryParse(Path.GetFileName(file), out var id) && int.TryParse(parts[0], out var pid) && IsRunning(pid))
                    servers.Add(new NexusAPI.Server { ServerID = id, Name = parts.Length > 1 ? parts[1] : "" });
            }
            return servers.OrderBy(s => s.ServerID).ToList();
        }

        private static bool IsRunning(int pid)
        {
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        internal void Send(int serverId, ushort channel, byte[] message)
        {
            if (GetServers().All(s => s.ServerID != serverId))
            {
                Console.WriteLine($"[nexus] server {serverId} is not running; {message.Length} bytes not sent");
                return;
            }
            var name = $"{DateTime.UtcNow.Ticks:D19}_{channel}_{Guid.NewGuid():N}.msg";
            var temp = Path.Combine(_folder, name + ".tmp");
            File.WriteAllBytes(temp, message);
            File.Move(temp, Path.Combine(Inbox(serverId), name));
            Console.WriteLine($"[nexus] {message.Length} bytes on channel {channel} sent to server {serverId}");
        }

        /// <summary>Hands each waiting message, oldest first, to the handlers of its channel.</summary>
        public void Deliver()
        {
            lock (_deliverLock)
            {
                foreach (var file in Directory.GetFiles(Inbox(ThisServer.ServerID), "*.msg").OrderBy(f => f))
                {
                    var data = File.ReadAllBytes(file);
                    File.Delete(file);
                    var channel = ushort.Parse(Path.GetFileName(file).Split('_')[1]);
                    Console.WriteLine($"[nexus] {data.Length} bytes received on channel {channel}");
                    MyAPIGateway.Multiplayer.Receive(channel, data, 0, true);
                }
            }
        }

        public void Dispose()
        {
            _timer?.Dispose();
            lock (_deliverLock)
                File.Delete(Path.Combine(ServersFolder, ThisServer.ServerID.ToString()));
            if (Running == this) Running = null;
        }
    }
}
