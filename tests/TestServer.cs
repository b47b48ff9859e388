using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Dynamic_Economy;
using Dynamic_Economy.Config;
using Example;
using Nexus;
using Nexus.API;
using Sandbox.Game.Entities;
using Sandbox.Game.GameSystems.BankingAndCurrency;
using Torch;
using VRage;
using VRage.Game;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One server of the example host in a new temporary folder, with the Nexus stand-in as server 1,
    /// its console output captured. The command cooldown is off unless a test sets it.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public const string Iron = "MyObjectBuilder_Ingot/Iron";

        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        /// <summary>
        /// The test servers' folders, cleared once per run: a file event still on its way when a
        /// test ends would fail on a folder deleted under it.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "dynamic-economy-tests");

        static TestServer()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }

        public string Storage { get; } = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        public string NexusFolder => Path.Combine(Storage, "nexus");
        public string Data => Path.Combine(Storage, "Dynamic_Economy");
        public ExampleHost Host { get; private set; }
        public NexusPlugin Nexus { get; private set; }

        public TestServer(Action<Dynamic_EconomyConfig> configure = null)
        {
            var config = new Dynamic_EconomyConfig { CommandCooldownInSeconds = 0 };
            configure?.Invoke(config);
            Directory.CreateDirectory(Path.Combine(Data, "Config"));
            new Persistent<Dynamic_EconomyConfig>(Path.Combine(Data, "Config", "Dynamic_EconomyConfig.cfg"), config).Save();
            Console.SetOut(TextWriter.Synchronized(_output));
            Program.LogToConsole();
            Start();
        }

        /// <summary>Output since the last call.</summary>
        public string Output()
        {
            var text = _output.ToString();
            _output.GetStringBuilder().Clear();
            return text;
        }

        public string Run(params string[] lines)
        {
            foreach (var line in lines) Host.Run(line);
            return Output();
        }

        public void Start()
        {
            // The plugin looks Nexus up once per process; each test server is a new process to it.
            Dynamic_EconomyMain.NexusInited = false;
            Nexus = new NexusPlugin(NexusFolder, 1, "Test 1");
            Host = new ExampleHost(Storage, Nexus);
            Host.Start();
        }

        public long Balance(string player) => MyBankingSystem.GetBalance(Host.Players[player].IdentityId);

        public int Amount(string player, string definitionId)
        {
            MyDefinitionId.TryParse(definitionId, out var id);
            return (int)Host.Players[player].Character.GetInventory().GetItemAmount(id);
        }

        private static FieldInfo NexusField(string name) => typeof(NexusManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        public void Dispose()
        {
            Host.Stop();
            // The plugin's file watchers, their cooldowns and send timers last as long as its process;
            // each test server is a process of its own.
            foreach (var watcher in new[] { "_watcher", "_transactionFileWatcher" })
                (NexusField(watcher).GetValue(null) as FileSystemWatcher)?.Dispose();
            foreach (var timer in new[] { "_exchangeSendTimer", "_transactionSendTimer" })
                ((Timer)NexusField(timer).GetValue(null)).Change(Timeout.Infinite, Timeout.Infinite);
            foreach (var lastChange in new[] { "_lastFileChange", "_lastTransactionFileChange" })
                NexusField(lastChange).SetValue(null, DateTime.MinValue);
            Console.SetOut(_console);
        }
    }
}
