/*
 * These tests drive server 1 of the economy plugin through a shared Nexus folder. To send server 1
 * something, a test writes a binary-serialized NexusMessage, moves it into inbox/1 and calls
 * Deliver, then checks the offers, config, exchange and transaction data held there. What server 1
 * sends out is read back from inbox/2, but only once a servers/2 entry with a live process id
 * lists server 2 as running. Sends caused by watched files are held back by a cooldown, so helpers
 * poll that inbox for up to 15 seconds instead of reading it once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Dynamic_Economy.Config;
using Dynamic_Economy.Nexus;
using Dynamic_Economy.Utils;
using Sandbox.ModAPI;
using Xunit;

namespace Tests
{
    public class NexusTests
    {
        /// <summary>Leaves a message for server 1 in the Nexus folder, as server 2's stand-in does.</summary>
        private static void LeaveMessageFromServer2(TestServer server, NexusMessage message)
        {
            // The name starts with the UTC tick count padded to 19 digits, so a plain name sort
            // follows write time. The Guid keeps two messages written in the same tick apart.
            var name = $"{DateTime.UtcNow.Ticks:D19}_9453_{Guid.NewGuid():N}.msg";
            File.WriteAllBytes(Path.Combine(server.NexusFolder, name), MyAPIGateway.Utilities.SerializeToBinary(message));
            // The file is written whole in the Nexus folder and only then moved, so a partly
            // written file never appears in inbox/1.
            File.Move(Path.Combine(server.NexusFolder, name), Path.Combine(server.NexusFolder, "inbox", "1", name));
            // Deliver is called here rather than left to a background reader, so the message is
            // handled before the helper returns and callers can assert at once.
            server.Nexus.Deliver();
        }

        /// <summary>Leaves server 2's TransactionHistory folder, holding one purchase of 2 Computers.</summary>
        private static void LeaveTransactionsFromServer2(TestServer server)
        {
            var source = Path.Combine(server.Storage, "history");
            Directory.CreateDirectory(source);
            // This is compact JSON with one purchase of 2 Computers. Later tests look for
            // "Computer" in the received history and in what is sent back.
            File.WriteAllText(Path.Combine(source, "AllTransactions.json"), "[{\"BuyerId\":1002,\"ItemName\":\"Computer\",\"Quantity\":2}]");
            // The archive holds the folder's contents, not the folder itself, so
            // AllTransactions.json sits at the archive root, which is where SentTransactions looks
            // for it.
            ZipFile.CreateFromDirectory(source, source + ".zip");
            LeaveMessageFromServer2(server, new NexusMessage { Type = NexusMessage.MessageType.TransactionFile, TransactionFile = File.ReadAllBytes(source + ".zip") });
        }

        /// <summary>
        /// Files are ordered by full path, and all of them are in one folder.
        /// ChangesAreSentToRunningLinkedServersOnly relies on this name order matching the order
        /// the messages were sent.
        /// </summary>
        private static NexusMessage[] MessagesForServer2(TestServer server) =>
            Directory.GetFiles(Path.Combine(server.NexusFolder, "inbox", "2")).OrderBy(f => f)
                .Select(f => MyAPIGateway.Utilities.SerializeFromBinary<NexusMessage>(File.ReadAllBytes(f))).ToArray();

        /// <summary>Lists a running server 2 with an empty inbox.</summary>
        private static void LinkServer2(TestServer server)
        {
            Directory.CreateDirectory(Path.Combine(server.NexusFolder, "inbox", "2"));
            // The entry holds this process's own id, so server 2 counts as running. Compare
            // servers/3, whose id 999999999 gets no inbox.
            File.WriteAllText(Path.Combine(server.NexusFolder, "servers", "2"), $"{Process.GetCurrentProcess().Id} Test 2");
            // A send of the previous test server, or of this one's start, may still be on its way
            // (the first in a process can take a while); what it sends is not this test's.
            System.Threading.Thread.Sleep(1500);
            // The inbox is emptied only after the wait, so every later read sees only what this
            // test caused.
            foreach (var file in Directory.GetFiles(Path.Combine(server.NexusFolder, "inbox", "2"))) File.Delete(file);
        }

        /// <summary>The purchase log in a TransactionFile message sent to server 2, or null.</summary>
        private static string SentTransactions(NexusMessage message)
        {
            // Returning null for other message types lets callers pass this helper straight to
            // Select or to a condition over mixed messages.
            if (message.Type != NexusMessage.MessageType.TransactionFile) return null;
            using (var zip = new ZipArchive(new MemoryStream(message.TransactionFile)))
            {
                var entry = zip.GetEntry("AllTransactions.json");
                // An archive without the log also gives null, not an exception.
                if (entry == null) return null;
                using (var reader = new StreamReader(entry.Open())) return reader.ReadToEnd();
            }
        }

        /// <summary>Waits up to 15 seconds for a message to server 2 that meets the condition.</summary>
        private static NexusMessage WaitForMessageToServer2(TestServer server, Func<NexusMessage, bool> condition)
        {
            // 150 tries at 100 ms each make the 15 second limit.
            for (var i = 0; i < 150; i++)
            {
                // LastOrDefault picks the newest match, so a message sent after the cooldown wins
                // over an earlier one of the same kind.
                var message = MessagesForServer2(server).LastOrDefault(condition);
                if (message != null) return message;
                System.Threading.Thread.Sleep(100);
            }
            return null;
        }

        [Fact]
        public void OfferFromALinkedServerIsHeldHere()
        {
            using (var server = new TestServer())
            {
                var offer = new Offer { SellerId = 1002, SellerIdentityId = 2002, SellerNickname = "Bob", ItemName = "Computer", Quantity = 3, Price = 40 };
                LeaveMessageFromServer2(server, new NexusMessage(2, 1, MyAPIGateway.Utilities.SerializeToBinary(offer), NexusMessage.MessageType.PlayerOffers));

                // The offer is filed under seller 1002, the id carried in the message, not under
                // any local player.
                var held = Assert.Single(OfferUtilities.GetOffersForPlayer(1002));
                Assert.Equal(("Computer", 3, 40.0), (held.ItemName, held.Quantity, held.Price));
                // The received offer is listed with local ID 1 and its price shown per unit.
                Assert.Contains("> [ID: 1] 'Bob' offers 'Computer' (Qty: 3) for 40 SC/unit.", server.Run("Alice !market offers"));
            }
        }

        [Fact]
        public void BuysAndRevokesFromALinkedServerChangeTheOfferHere()
        {
            using (var server = new TestServer())
            {
                server.Run("Alice !market add \"Iron Ingot\" 10 5");
                // Only OfferId, SellerId and Quantity are set. Buying 4 of the 10 listed leaves 6.
                var sold = new Offer { OfferId = 1, SellerId = 1001, Quantity = 4 };
                LeaveMessageFromServer2(server, new NexusMessage { Type = NexusMessage.MessageType.BuyOffer, PlayerOffers = MyAPIGateway.Utilities.SerializeToBinary(sold) });
                Assert.Equal(6, OfferUtilities.LoadOfferById(1).Quantity);

                // A revoke naming seller 1002 must leave Alice's offer in place. Only the matching
                // seller id 1001 removes it.
                sold.SellerId = 1002;
                LeaveMessageFromServer2(server, new NexusMessage { Type = NexusMessage.MessageType.RevokeOffer, PlayerOffers = MyAPIGateway.Utilities.SerializeToBinary(sold) });
                Assert.NotNull(OfferUtilities.LoadOfferById(1));
                sold.SellerId = 1001;
                LeaveMessageFromServer2(server, new NexusMessage { Type = NexusMessage.MessageType.RevokeOffer, PlayerOffers = MyAPIGateway.Utilities.SerializeToBinary(sold) });
                Assert.Empty(OfferUtilities.GetAllOffers());
            }
        }

        [Fact]
        public void ConfigExchangeAndTransactionsFromALinkedServerAreAppliedHere()
        {
            using (var server = new TestServer())
            {
                var config = new Dynamic_EconomyConfig { Threshold = 7, CommissionPercentage = 1 };
                LeaveMessageFromServer2(server, new NexusMessage(2, 1, MyAPIGateway.Utilities.SerializeToBinary(config), NexusMessage.MessageType.Configuration));
                Assert.Equal((7, 1.0), (server.Host.Plugin.Config.Threshold, server.Host.Plugin.Config.CommissionPercentage));
                // Applying a received config also saves it to the config file.
                Assert.Contains("<Threshold>7</Threshold>", File.ReadAllText(Path.Combine(server.Data, "Config", "Dynamic_EconomyConfig.cfg")));
                // A message from the other constructor, with null where data would go, must leave
                // the applied Threshold of 7 unchanged.
                LeaveMessageFromServer2(server, new NexusMessage(2, 1, false, null, false, true));
                Assert.Equal(7, server.Host.Plugin.Config.Threshold);

                var exchange = "[{\"OfferId\":1,\"SellerNickname\":\"Exchange\",\"ItemName\":\"Gold Ingot\",\"Price\":80.0}]";
                // Exchange data travels as raw UTF-8 JSON, unlike transaction data, which is
                // zipped.
                LeaveMessageFromServer2(server, new NexusMessage { Type = NexusMessage.MessageType.ExchangeFile, ExchangeFile = System.Text.Encoding.UTF8.GetBytes(exchange) });
                Assert.Equal(80, Assert.Single(OfferUtilities.GetExchangeOffers()).Price);

                LeaveTransactionsFromServer2(server);
                // After the received archive is applied, server 2's purchase is the only entry in
                // the local history.
                Assert.Equal("Computer", Assert.Single(TransactionHistoryUtilities.LoadTransactions()).ItemName);
            }
        }

        [Fact]
        public void ChangesAreSentToRunningLinkedServersOnly()
        {
            // The server is restarted below so that its start sees server 2 already listed. Its
            // first message is then the Configuration lobby reply checked on messages[0].
            using (var server = new TestServer(c => c.isLobby = true))
            {
                Directory.CreateDirectory(Path.Combine(server.NexusFolder, "inbox", "2"));
                // Server 3 is listed under a process id that is not running, so nothing may be
                // sent to it. The check at the end confirms that no inbox/3 is ever created.
                File.WriteAllText(Path.Combine(server.NexusFolder, "servers", "3"), "999999999 Stopped");
                File.WriteAllText(Path.Combine(server.NexusFolder, "servers", "2"), $"{Process.GetCurrentProcess().Id} Test 2");
                server.Host.Stop();
                server.Start();

                // The four commands should add one message each, after the start's Configuration,
                // in the order asserted below.
                server.Run("Alice !market add \"Iron Ingot\" 10 5", "Bob !market buy 1 4", "Alice !market revoke 1", "!forcesync yes");

                var messages = MessagesForServer2(server);
                Assert.Equal(new[] { NexusMessage.MessageType.Configuration, NexusMessage.MessageType.PlayerOffers, NexusMessage.MessageType.BuyOffer, NexusMessage.MessageType.RevokeOffer, NexusMessage.MessageType.ForceSync },
                    messages.Select(m => m.Type));
                // The offer carries the full 10 listed, while the buy in messages[2] carries only
                // the 4 bought.
                Assert.Equal(10, MyAPIGateway.Utilities.SerializeFromBinary<Offer>(messages[1].PlayerOffers).Quantity);
                Assert.Equal(4, MyAPIGateway.Utilities.SerializeFromBinary<Offer>(messages[2].PlayerOffers).Quantity);
                Assert.Equal((1, 2, true, 1), (messages[0].fromServerID, messages[0].toServerID, messages[0].isLobbyReply, messages[0].lobbyServerData.ServerID));
                Assert.False(Directory.Exists(Path.Combine(server.NexusFolder, "inbox", "3")));
            }
        }

        [Fact]
        public void WatchedExchangeAndTransactionFilesAreSentWhenTheyChange()
        {
            using (var server = new TestServer(c => c.IsPriceAdjustmentEnabled = true))
            {
                LinkServer2(server);
                // The first exchange change is sent at once and starts the five-second cooldown.
                // The next run falls inside it.
                server.Run("Admin !exchange add \"Gold Ingot\" 100", "Alice !market add \"Iron Ingot\" 10 5", "Bob !market buy 1 4");
                Assert.NotNull(WaitForMessageToServer2(server, m => m.Type == NexusMessage.MessageType.ExchangeFile));
                // Changes within five seconds of the last one sent are sent once that time has passed.
                server.Run("Admin !exchange add \"Computer\" 50", "Bob !market buy 1 2");

                var exchange = WaitForMessageToServer2(server, m => m.Type == NexusMessage.MessageType.ExchangeFile && System.Text.Encoding.UTF8.GetString(m.ExchangeFile).Contains("Computer"));
                // The space after the colon matches the indented JSON the server writes, not the
                // compact JSON from LeaveTransactionsFromServer2.
                var transactions = WaitForMessageToServer2(server, m => SentTransactions(m)?.Contains("\"Quantity\": 2") == true);

                // What was sent first is the whole file, not one read while it was being written.
                var messages = MessagesForServer2(server);
                Assert.Contains("Gold Ingot", System.Text.Encoding.UTF8.GetString(messages.First(m => m.Type == NexusMessage.MessageType.ExchangeFile).ExchangeFile));
                Assert.Contains("Iron Ingot", messages.Select(SentTransactions).First(t => t != null));
                Assert.Contains("Gold Ingot", System.Text.Encoding.UTF8.GetString(exchange.ExchangeFile));
                // The later file still holds the first purchase of 4, showing that the whole
                // history is sent, not only the new entry.
                Assert.Contains("\"Quantity\": 4", SentTransactions(transactions));
            }
        }

        [Fact]
        public void ReceivedTransactionsAreNotSentBackAndLaterPurchasesAreSent()
        {
            using (var server = new TestServer(c => c.IsPriceAdjustmentEnabled = true))
            {
                // What the start writes to the folder is not this test's.
                while (!File.Exists(Path.Combine(server.Data, "TransactionHistory", "DemandSupplyDifferences.json"))) System.Threading.Thread.Sleep(50);
                LinkServer2(server);
                // Applying this writes into the watched TransactionHistory folder, which the check
                // below relies on.
                LeaveTransactionsFromServer2(server);

                // Longer than the cooldown, after which a change that it held back is sent.
                System.Threading.Thread.Sleep(5500);
                // Nothing was sent, so writing received history does not trigger a send back.
                Assert.Empty(MessagesForServer2(server));

                server.Run("Alice !market add \"Iron Ingot\" 10 5", "Bob !market buy 1 4");
                var sent = SentTransactions(WaitForMessageToServer2(server, m => SentTransactions(m)?.Contains("Iron Ingot") == true));
                // The later send includes server 2's Computer purchase, so received entries are
                // kept and go out with the next local change.
                Assert.Contains("Computer", sent);
            }
        }

        [Fact]
        public void ATransactionFileStillOpenIsNotSentAndEndsNothing()
        {
            using (var server = new TestServer())
            {
                // FileShare.None keeps the log locked while the send runs, so zipping the folder
                // fails.
                using (new FileStream(Path.Combine(server.Data, "TransactionHistory", "AllTransactions.json"), FileMode.Create, FileAccess.Write, FileShare.None))
                    Nexus.API.NexusManager.SendTransactionFolderToAllServers();
                // The failure is logged and does not throw out of
                // SendTransactionFolderToAllServers.
                Assert.Contains("[log Error] NexusManager: Error occurred while zipping the TransactionHistory folder.", server.Output());
            }
        }

        [Fact]
        public void ForceSyncFromALinkedServerReplacesTheDataFolder()
        {
            using (var server = new TestServer())
            {
                server.Run("Alice !market add \"Iron Ingot\" 10 5");
                var source = Path.Combine(server.Storage, "other");
                Directory.CreateDirectory(Path.Combine(source, "Offers"));
                File.WriteAllText(Path.Combine(source, "Offers", "1002.dat"), "[{\"OfferId\":4,\"SellerId\":1002,\"SellerNickname\":\"Bob\",\"ItemName\":\"Computer\",\"Quantity\":2,\"Price\":9.0}]");
                var zip = Path.Combine(server.Storage, "other.zip");
                ZipFile.CreateFromDirectory(source, zip);

                // Only the archive's Offers/1002.dat is shipped. Alice's offer exists only
                // locally.
                LeaveMessageFromServer2(server, new NexusMessage { Type = NexusMessage.MessageType.ForceSync, ForceSync = File.ReadAllBytes(zip) });

                var offer = Assert.Single(OfferUtilities.GetAllOffers());
                Assert.Equal((4, "Computer"), (offer.OfferId, offer.ItemName));
                // Alice's offer file is gone, so the received folder replaces local data rather
                // than merging with it.
                Assert.False(File.Exists(Path.Combine(server.Data, "Offers", "1001.dat")));
            }
        }
    }
}
