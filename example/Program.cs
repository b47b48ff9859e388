// The example host: does the Torch host's part for the plugin, on the stand-ins in stubs/.
// Usage: dotnet run --project example -- <storageFolder> [<nexusFolder> <serverId> [<serverName>]]
// Then one line per action on standard input (see README.md); end of input unloads the session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dynamic_Economy;
using Dynamic_Economy.Utils;
using Nexus;
using NLog;
using NLog.Config;
using NLog.Targets;
using ProtoBuf;
using Sandbox.Definitions;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.GameSystems.BankingAndCurrency;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using Torch;
using Torch.API.Session;
using Torch.Commands;
using Torch.Managers;
using Torch.Session;
using VRage;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.ObjectBuilders;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Accepts exactly one argument, which runs a single server without Nexus, or three or
            // more arguments, which also join Nexus; two arguments (a folder with no server id)
            // exit with code 2.
            if (args.Length != 1 && args.Length < 3)
            {
                Console.Error.WriteLine("Usage: Example <storageFolder> [<nexusFolder> <serverId> [<serverName>]]");
                Environment.Exit(2);
            }
            LogToConsole();
            // The server id must be an integer, because int.Parse throws on anything else and
            // nothing catches it here; without a fourth argument the name becomes "Server <id>",
            // for example "Server 2".
            var nexus = args.Length >= 3 ? new NexusPlugin(args[1], int.Parse(args[2]), args.Length > 3 ? args[3] : "Server " + args[2]) : null;
            var host = new ExampleHost(args[0], nexus);
            host.Start();
            string line;
            // Each line of standard input is handled in turn; ReadLine gives null only at end of
            // input, which ends the loop and unloads the session.
            while ((line = Console.ReadLine()) != null)
                host.Run(line);
            host.Stop();
        }

        /// <summary>The host's log goes to the console, as Torch's does.</summary>
        public static void LogToConsole()
        {
            var config = new LoggingConfiguration();
            // Only Info through Fatal reach the console, so Debug and Trace messages are dropped;
            // an exception shows just its message, not its stack.
            config.AddRule(LogLevel.Info, LogLevel.Fatal, new ConsoleTarget("console")
            {
                Layout = "[log ${level}] ${logger:shortName=true}: ${message}${onexception: ${exception:format=Message}}"
            });
            LogManager.Configuration = config;
        }
    }

    /// <summary>The client GUI's message on channel 34316: the client is another program, so this is its own copy.</summary>
    [ProtoContract(UseProtoMembersOnly = true)]
    public class GuiMessage
    {
        /// <summary>
        /// The values travel as their numbers, so the order of these four must agree with whatever
        /// decodes messages on channel 34316.
        /// </summary>
        public enum Type { AddOffer, RequestOffers, BuyOffer, RevokeOffer }

        /// <summary>
        /// The ProtoMember numbers 1 and 2 are the field tags on the wire, so changing them breaks
        /// decoding on the other side.
        /// </summary>
        [ProtoMember(1)] public Type MsgType { get; set; }
        [ProtoMember(2)] public byte[] Data { get; set; }
    }

    /// <summary>One server: the Torch stand-in, a small game world, the plugin and, when given, Nexus.</summary>
    public class ExampleHost
    {
        public const ushort GuiChannel = 34316;

        private readonly NexusPlugin _nexus;

        public TorchBase Torch { get; }
        public Dynamic_EconomyMain Plugin { get; private set; }
        /// <summary>
        /// Names are matched ignoring case, so "alice status" finds Alice.
        /// </summary>
        public Dictionary<string, MyPlayer> Players { get; } = new Dictionary<string, MyPlayer>(StringComparer.OrdinalIgnoreCase);

        public ExampleHost(string storagePath, NexusPlugin nexus = null)
        {
            Torch = new TorchBase(Path.GetFullPath(storagePath));
            _nexus = nexus;
            // The new session and network layer must exist before SeedWorld, which adds players to
            // MySession.Static; subscribing to MessageSent is how the plugin's replies to clients
            // get printed.
            MySession.Static = new MySession();
            MyAPIGateway.Multiplayer = new MyMultiplayer();
            MyAPIGateway.Multiplayer.MessageSent += PrintClientMessage;
            SeedWorld();
        }

        private void SeedWorld()
        {
            // Volumes are per unit and are used against each player's inventory limit of 1000; for
            // example, Alice's 200 iron ingots use 25.4 and her 50 steel plates use 150, for 175.4
            // in all.
            Item("MyObjectBuilder_Ingot/Iron", "Iron Ingot", 0.127f);
            Item("MyObjectBuilder_Ingot/Gold", "Gold Ingot", 0.052f);
            Item("MyObjectBuilder_Ore/Iron", "Iron Ore", 0.37f);
            Item("MyObjectBuilder_Component/SteelPlate", "Steel Plate", 3f);
            Item("MyObjectBuilder_Component/Computer", "Computer", 1f);

            Player("Alice", 1001, 2001, MyPromoteLevel.None, 10000, ("MyObjectBuilder_Ingot/Iron", 200), ("MyObjectBuilder_Component/SteelPlate", 50));
            Player("Bob", 1002, 2002, MyPromoteLevel.None, 10000, ("MyObjectBuilder_Ore/Iron", 100), ("MyObjectBuilder_Component/Computer", 20));
            Player("Admin", 1003, 2003, MyPromoteLevel.Owner, 100000, ("MyObjectBuilder_Ingot/Gold", 100), ("MyObjectBuilder_Ingot/Iron", 100));
        }

        private static void Item(string id, string displayName, float volume)
        {
            // The parse result is ignored; every id used here contains a slash, so it parses.
            MyDefinitionId.TryParse(id, out var definitionId);
            MyDefinitionManager.Static.Add(new MyPhysicalItemDefinition { Id = definitionId, DisplayNameText = displayName, Volume = volume });
        }

        private void Player(string name, ulong steamId, long identityId, MyPromoteLevel level, long balance, params (string Id, int Amount)[] items)
        {
            var inventory = new MyInventory((MyFixedPoint)1000);
            foreach (var (id, amount) in items)
            {
                MyDefinitionId.TryParse(id, out var definitionId);
                inventory.AddItems((MyFixedPoint)amount, MyObjectBuilderSerializer.CreateNewObject(definitionId));
            }
            var player = new MyPlayer { SteamUserId = steamId, IdentityId = identityId, DisplayName = name, PromoteLevel = level, Character = new MyCharacter(inventory) };
            MySession.Static.Players.Add(player);
            // The bank account is keyed by identity id, not steam id, which is why each player
            // gets both.
            MyBankingSystem.CreateAccount(identityId, balance);
            // Registering the same name again replaces the earlier player in this lookup.
            Players[name] = player;
        }

        /// <summary>Loads the plugins as Torch does: Init, commands registered, then session Loaded.</summary>
        public void Start()
        {
            // Nexus is initialised and put into the plugin manager under NexusPlugin.Id before the
            // economy plugin's Init runs, so it is already registered by then.
            if (_nexus != null)
            {
                _nexus.Init(Torch);
                Torch.Managers.GetManager<PluginManager>().Plugins[NexusPlugin.Id] = _nexus;
            }
            Plugin = new Dynamic_EconomyMain();
            Plugin.Init(Torch);
            // Commands are registered before the session reaches Loaded, following the order Torch
            // uses.
            Torch.CurrentSession.Managers.GetManager<CommandManager>().RegisterPluginCommands(Plugin);
            Sessions.SetState(TorchSessionState.Loaded);
        }

        public void Stop()
        {
            // The session is marked Unloading before Nexus is disposed, so the plugin unloads
            // while Nexus is still running.
            Sessions.SetState(TorchSessionState.Unloading);
            _nexus?.Dispose();
        }

        private TorchSessionManager Sessions => Torch.Managers.GetManager<TorchSessionManager>();

        /// <summary>
        /// "!command ..." from the console; "&lt;player&gt; !command ...", "&lt;player&gt; gui ..." and
        /// "&lt;player&gt; status" as that player.
        /// </summary>
        public void Run(string line)
        {
            line = line.Trim();
            // Blank lines and lines starting with "#" are ignored, so an input script can carry
            // comments.
            if (line.Length == 0 || line.StartsWith("#")) return;
            var commands = Torch.CurrentSession.Managers.GetManager<CommandManager>();
            if (line.StartsWith("!"))
            {
                // A leading "!" runs the command as the server console, with no player.
                commands.HandleCommandFromServer(line);
                return;
            }
            // Splits into at most two parts, the player name and the rest; for example "Alice gui
            // buy 3 5" gives "Alice" and "gui buy 3 5".
            var words = line.Split(new[] { ' ' }, 2);
            // A known name with nothing after it is also refused.
            if (!Players.TryGetValue(words[0], out var player) || words.Length < 2)
            {
                Console.WriteLine($"Unknown player or nothing to do: {line}");
                return;
            }
            var action = words[1].Trim();
            if (action.StartsWith("!"))
                commands.HandleCommand(action, player);
            else if (action == "status")
                PrintStatus(player);
            else if (action.StartsWith("gui "))
                SendGui(player, action.Split(' ').Skip(1).ToArray());
            else
                Console.WriteLine($"Unknown action: {action}");
        }

        private static void PrintStatus(MyPlayer player)
        {
            // Items lists only amounts above zero, so fully spent items vanish from the status
            // line.
            var items = player.Character.GetInventory().Items.Select(i => $"{i.Key} x{i.Value}");
            Console.WriteLine($"[status] {player.DisplayName}: balance {MyBankingSystem.GetBalance(player.IdentityId)}; inventory: {string.Join(", ", items)}");
        }

        /// <summary>Sends what the client GUI sends: add, offers, buy or revoke.</summary>
        private static void SendGui(MyPlayer player, string[] args)
        {
            var message = new GuiMessage();
            try
            {
                // Too few arguments throw IndexOutOfRangeException and bad numbers throw
                // FormatException; the catch below turns both into the usage text.
                switch (args[0])
                {
                    case "add":
                        message.MsgType = GuiMessage.Type.AddOffer;
                        // The seller fields come from the sending player, not from the input, so a
                        // player can only add offers under their own name.
                        message.Data = MyAPIGateway.Utilities.SerializeToBinary(new Offer
                        {
                            DefinitionId = args[1], Quantity = int.Parse(args[2]), Price = double.Parse(args[3]),
                            SellerId = player.SteamUserId, SellerIdentityId = player.IdentityId, SellerNickname = player.DisplayName
                        });
                        break;
                    case "offers":
                        message.MsgType = GuiMessage.Type.RequestOffers;
                        // An offers request carries no payload, only its type.
                        message.Data = new byte[0];
                        break;
                    case "buy":
                        message.MsgType = GuiMessage.Type.BuyOffer;
                        // A buy names only the offer id and the quantity wanted; every other field
                        // is left at its default.
                        message.Data = MyAPIGateway.Utilities.SerializeToBinary(new Offer { OfferId = int.Parse(args[1]), Quantity = int.Parse(args[2]) });
                        break;
                    case "revoke":
                        message.MsgType = GuiMessage.Type.RevokeOffer;
                        // Revoke sends the offer id as four raw bytes in the machine's byte order,
                        // not as protobuf.
                        message.Data = BitConverter.GetBytes(int.Parse(args[1]));
                        break;
                    default:
                        // An unknown verb throws FormatException on purpose, so it gets the same
                        // usage text as bad arguments.
                        throw new FormatException();
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("Usage: <player> gui add <definitionId> <quantity> <price> | gui offers | gui buy <offerId> <quantity> | gui revoke <offerId>");
                return;
            }
            // The message arrives as if sent by this player's steam id, with fromServer false, and
            // reaches whichever handlers are registered on the GUI channel.
            MyAPIGateway.Multiplayer.Receive(GuiChannel, MyAPIGateway.Utilities.SerializeToBinary(message), player.SteamUserId, false);
        }

        /// <summary>Prints what the plugin sends to clients on the GUI channel, readable.</summary>
        private static void PrintClientMessage(ushort channel, byte[] data, ulong recipient)
        {
            // Messages on other channels are not GUI replies, so they are not decoded.
            if (channel != GuiChannel) return;
            var message = MyAPIGateway.Utilities.SerializeFromBinary<GuiMessage>(data);
            // A RevokeOffer reply carries a raw four-byte offer id rather than offers, so it is
            // printed separately with a count of 0.
            if (message.MsgType == GuiMessage.Type.RevokeOffer)
            {
                Console.WriteLine($"[client] RevokeOffer (0 offers) offer {BitConverter.ToInt32(message.Data, 0)}");
                return;
            }
            // Only a RequestOffers reply holds a list; any other type holds a single offer.
            var offers = message.MsgType == GuiMessage.Type.RequestOffers
                ? MyAPIGateway.Utilities.SerializeFromBinary<List<Offer>>(message.Data)
                : new List<Offer> { MyAPIGateway.Utilities.SerializeFromBinary<Offer>(message.Data) };
            var detail = string.Concat(offers.Select(o => $"\n  [ID: {o.OfferId}] '{o.SellerNickname}' {o.ItemName} ({o.DefinitionId}) x{o.Quantity} for {o.Price}"));
            Console.WriteLine($"[client] {message.MsgType} ({offers.Count} offers){detail}");
        }
    }
}
