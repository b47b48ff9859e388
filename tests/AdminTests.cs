/*
 * Tests of the owner-only commands and of the price adjustment the plugin runs when it starts,
 * each on its own TestServer whose config a lambda may change first. Lines that begin with a
 * player name run as that player, and bare lines run as the console. The adjustment tests restart
 * the host and clear a static path field so that Init sets it again, then poll the history file
 * until it holds the expected entry.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using Dynamic_Economy.Config;
using Dynamic_Economy.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class AdminTests
    {
        [Fact]
        public void ForceSyncAnswersTheConsoleCallerInTheLog()
        {
            using (var server = new TestServer())
            {
                // The console has no player, so its replies come back as log lines of the admin
                // command class; with no argument the command only asks for confirmation, 'no'
                // cancels and 'maybe' is rejected.
                Assert.Contains("[log Info] Dynamic_EconomyAdminCommands: To force synchronization, type 'forcesync yes'.", server.Run("!forcesync"));
                Assert.Contains("[log Info] Dynamic_EconomyAdminCommands: Synchronization operation canceled by user.", server.Run("!forcesync no"));
                Assert.Contains("[log Info] Dynamic_EconomyAdminCommands: Invalid argument.", server.Run("!forcesync maybe"));
                // The permission check refuses Bob because his promote level is below Owner; 'a
                // Owner' is the enum name put into the fixed message.
                Assert.Contains("You need to be a Owner or higher", server.Run("Bob !forcesync yes"));
            }
        }

        [Fact]
        public void DeleteAllOffersClearsEveryLocalOffer()
        {
            using (var server = new TestServer())
            {
                server.Run("Alice !market add \"Iron Ingot\" 10 5", "Bob !market add \"Computer\" 2 50");

                // Bob is refused, so both offers remain; only the console run below clears them.
                server.Run("Bob !deletealloffers");
                Assert.Equal(2, OfferUtilities.GetAllOffers().Count);

                Assert.Contains("All market offers have been successfully deleted.", server.Run("!deletealloffers"));
                Assert.Empty(OfferUtilities.GetAllOffers());
            }
        }

        [Fact]
        public void PriceAdjustmentLowersOversuppliedItemsAndKeepsItsHistoryAcrossStarts()
        {
            using (var server = new TestServer(c => c.IsPriceAdjustmentEnabled = true))
            {
                var history = Path.Combine(server.Data, "TransactionHistory", "DemandSupplyDifferences.json");
                // Alice lists 10 at 5 and Bob buys 4, leaving 6 offered.
                server.Run("Alice !market add \"Iron Ingot\" 10 5", "Bob !market buy 1 4");

                // Each start adjusts once: 4 purchased against 6 offered is oversupply, -2.
                RestartAsNewProcess(server);
                Assert.Equal("[-2]", WaitForHistory(history));
                // 5 lowered by 2 % is 4.9, compared to six decimal places because the price is a
                // double.
                Assert.Equal(4.9, OfferUtilities.LoadOfferById(1).Price, 6);

                RestartAsNewProcess(server);
                // No trades happen between the starts, so the second start appends another -2;
                // passing the old text makes the wait ignore the file until it changes.
                Assert.Equal("[-2,-2]", WaitForHistory(history, "[-2]"));
            }
        }

        [Fact]
        public void PriceAdjustmentRaisesItemsBoughtBeyondWhatIsOffered()
        {
            using (var server = new TestServer(c => c.IsPriceAdjustmentEnabled = true))
            {
                server.Run("Alice !market add \"Iron Ingot\" 20 5", "Bob !market buy 1 12");

                // 12 purchased against 8 offered is a shortage of 4: the price rises by 2 %.
                RestartAsNewProcess(server);
                Assert.Equal("[4]", WaitForHistory(Path.Combine(server.Data, "TransactionHistory", "DemandSupplyDifferences.json")));
                // 5 raised by 2 % is 5.1.
                Assert.Equal(5.1, OfferUtilities.LoadOfferById(1).Price, 6);
            }
        }

        [Fact]
        public void PriceAdjustmentEndsAtUnloadAfterBeingSwitchedOff()
        {
            using (var server = new TestServer(c => { c.IsPriceAdjustmentEnabled = true; c.DebugMode = true; }))
            {
                // The new config sets only DebugMode, so adjustment is off while debug messages
                // stay visible; stopping the host then has to end the loop.
                server.Host.Plugin.UpdateConfig(new Dynamic_EconomyConfig { DebugMode = true }, false);
                server.Host.Stop();
                var output = "";
                // Polls up to 50 times at 100 ms, about 5 s, keeping all output seen so far, since
                // the message may come after Stop returns.
                for (var i = 0; i < 50 && !output.Contains("Price adjustment loop cancelled."); i++)
                {
                    Thread.Sleep(100);
                    output += server.Output();
                }
                Assert.Contains("Price adjustment loop cancelled.", output);
            }
        }

        [Fact]
        public void AnUnreadablePurchaseLogIsNotReplacedByTheNextPurchase()
        {
            using (var server = new TestServer(c => c.IsPriceAdjustmentEnabled = true))
            {
                var log = Path.Combine(server.Data, "TransactionHistory", "AllTransactions.json");
                // A purchase log cut off before its closing bracket, so it does not parse as JSON.
                var cutShort = "[{\"BuyerId\":1002,\"ItemName\":\"Computer\",\"Quantity\":2}";
                File.WriteAllText(log, cutShort);

                // The buy itself still succeeds and leaves 6 in the offer, but the broken log must
                // keep its old content.
                server.Run("Alice !market add \"Iron Ingot\" 10 5", "Bob !market buy 1 4");
                Assert.Equal(6, OfferUtilities.LoadOfferById(1).Quantity);
                Assert.Equal(cutShort, File.ReadAllText(log));
            }
        }

        /// <summary>A new process has no history file path set until the plugin's Init sets it.</summary>
        private static void RestartAsNewProcess(TestServer server)
        {
            server.Host.Stop();
            // The null target is for a static field; if the field is renamed, GetField returns
            // null and SetValue throws NullReferenceException.
            typeof(TransactionHistoryUtilities).GetField("DemandSupplyDifferencesFilePath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            server.Start();
        }

        private static string WaitForHistory(string path, string previous = null)
        {
            // Tries 100 times at 100 ms, about 10 s, and returns null on timeout so the caller's
            // Assert.Equal fails.
            for (var i = 0; i < 100; i++)
            {
                // The file may be read while the plugin is still writing it.
                var content = File.Exists(path) ? File.ReadAllText(path) : "";
                // Only content ending in '}' is parsed, which skips a half-written file; the 'Iron
                // Ingot' entry comes back as compact JSON such as [-2,-2], or null while that key
                // is absent.
                var text = content.EndsWith("}") ? JObject.Parse(content)["Iron Ingot"]?.ToString(Newtonsoft.Json.Formatting.None) : null;
                if (text != null && text != previous) return text;
                Thread.Sleep(100);
            }
            return null;
        }
    }
}
