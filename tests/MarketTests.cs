/*
 * Tests of the player market commands add, myoffers, offers, buy and revoke, and of how offers are
 * stored. Alice (Steam ID 1001) starts with 200 iron ingots and Bob (1002) with none, and both
 * hold 10000 credits. Offers are numbered from 1 in the order they are listed and saved as JSON
 * per player in Offers/<Steam ID>.dat under server.Data. ListedIds reads the IDs out of a listing
 * and is also used by ExchangeTests.
 */
using System.IO;
using System.Linq;
using Dynamic_Economy.Utils;
using Xunit;

namespace Tests
{
    public class MarketTests
    {
        [Fact]
        public void StartThenAddListsOfferAndChargesCommission()
        {
            using (var server = new TestServer())
            {
                // Starting the server alone creates the exchange file and the offers folder.
                Assert.True(File.Exists(Path.Combine(server.Data, "Exchange", "Exchange.dat")));
                Assert.True(Directory.Exists(Path.Combine(server.Data, "Offers")));

                var output = server.Run("Alice !market add \"Iron Ingot\" 10 5");

                Assert.Contains("Added offer: Iron Ingot x10 for 5 each", output);
                Assert.Equal(190, server.Amount("Alice", TestServer.Iron));
                // The 2 is the commission for listing 10 at 5.
                Assert.Equal(10000 - 2, server.Balance("Alice"));
                var offer = Assert.Single(OfferUtilities.GetOffersForPlayer(1001));
                // 2001 is Alice's identity ID, kept beside her Steam ID 1001.
                Assert.Equal(("Iron Ingot", 10, 5.0, 2001L), (offer.ItemName, offer.Quantity, offer.Price, offer.SellerIdentityId));
                Assert.Contains("Iron Ingot", File.ReadAllText(Path.Combine(server.Data, "Offers", "1001.dat")));
            }
        }

        [Fact]
        public void AddIsRefusedWithoutItemsFundsOrValidValuesAndDuringCooldown()
        {
            // Admin lists nothing in the other tests, so no earlier use has started its cooldown.
            using (var server = new TestServer(c => c.CommandCooldownInSeconds = 600))
            {
                // Each line fails for its own reason: an unknown item, no Iron Ore in Admin's
                // inventory, a quantity of 0, a price of -5, a commission of 500000 (5 % of 100 ×
                // 100000) that Admin cannot pay, and a console caller, which is not a player.
                var output = server.Run(
                    "Admin !market add \"Unobtainium\" 1 5",
                    "Admin !market add \"Iron Ore\" 1 5",
                    "Admin !market add \"Iron Ingot\" 0 5",
                    "Admin !market add \"Iron Ingot\" 1 -5",
                    "Admin !market add \"Iron Ingot\" 100 100000",
                    "!market add \"Iron Ingot\" 1 5");

                Assert.Contains("'Unobtainium' is not recognized", output);
                Assert.Contains("You do not have enough items", output);
                // The zero quantity and the negative price give the same message, so it appears
                // twice.
                Assert.Equal(2, output.Split('\n').Count(l => l.Contains("Quantity must be positive")));
                Assert.Contains("You do not have enough funds to cover the commission of 500000", output);
                Assert.Contains("This command can only be run by a player.", output);
                Assert.Empty(OfferUtilities.GetAllOffers());

                // The first add succeeds and starts the 600 s cooldown; less than a second later
                // 599 whole seconds remain, shown as 9m 59s, and Admin's 100 ingots are down to
                // 99.
                output = server.Run("Admin !market add \"Iron Ingot\" 1 5", "Admin !market add \"Iron Ingot\" 1 5");
                Assert.Contains("Wait 9m 59s to use this command again.", output);
                Assert.Single(OfferUtilities.GetAllOffers());
                Assert.Equal(99, server.Amount("Admin", TestServer.Iron));
            }
        }

        [Fact]
        public void MyOffersShowsOwnOffersByPage()
        {
            using (var server = new TestServer())
            {
                server.Run("Bob !market add \"Iron Ore\" 1 1");
                for (var i = 1; i <= 6; i++) server.Run($"Alice !market add \"Iron Ingot\" 1 {i}");

                // Bob's offer has ID 1, so Alice's six are IDs 2 to 7; five fill page 1, which
                // leaves only ID 7 for page 2.
                var page2 = server.Run("Alice !market myoffers 2");
                Assert.Contains("Your offers (Page 2/2)", page2);
                Assert.Contains("- ID: 7 | Iron Ingot x1 for 6 SC", page2);
                Assert.DoesNotContain("ID: 6", page2);

                // A page past the last is refused, and a player without offers gets a message
                // instead of an empty page.
                Assert.Contains("Choose a number between 1 and 2", server.Run("Alice !market myoffers 3"));
                Assert.Contains("You have no offers", server.Run("Admin !market myoffers"));
            }
        }

        [Fact]
        public void OffersAreSortedByTheGivenTermsThenById()
        {
            using (var server = new TestServer())
            {
                // IDs and prices: 1 Iron Ingot 50, 2 Iron Ingot 10, 3 Computer 30, 4 Computer 10.
                server.Run("Alice !market add \"Iron Ingot\" 1 50", "Alice !market add \"Iron Ingot\" 1 10", "Bob !market add \"Computer\" 1 30", "Bob !market add \"Computer\" 1 10");

                // Equal prices keep ID order: -price gives 50, 30, 10 (2), 10 (4); name,price puts
                // Computer before Iron Ingot and sorts each by price; with no terms the order is
                // by ID.
                Assert.Equal(new[] { 1, 3, 2, 4 }, ListedIds(server.Run("Bob !market offers 1 -price")));
                Assert.Equal(new[] { 2, 4, 3, 1 }, ListedIds(server.Run("Bob !market offers 1 price")));
                Assert.Equal(new[] { 4, 3, 2, 1 }, ListedIds(server.Run("Bob !market offers 1 name,price")));
                Assert.Equal(new[] { 1, 2, 3, 4 }, ListedIds(server.Run("Bob !market offers")));
                // All four fit on page 1, so page 2 is out of range.
                Assert.Contains("Please choose between 1 and 1", server.Run("Bob !market offers 2"));
                Assert.Contains("This command can only be run by a player.", server.Run("!market offers"));
            }
        }

        [Fact]
        public void AnEmptyOrBrokenOfferFileLosesNoOtherOffers()
        {
            using (var server = new TestServer())
            {
                server.Run("Alice !market add \"Iron Ingot\" 10 5");
                // An empty file of a player with no offers must not stop the listing.
                File.WriteAllText(Path.Combine(server.Data, "Offers", "1003.dat"), "");
                server.Run("Bob !market add \"Computer\" 1 30");
                Assert.Equal(new[] { 1, 2 }, ListedIds(server.Run("Bob !market offers")));

                var bobs = Path.Combine(server.Data, "Offers", "1002.dat");
                // Dropping the closing ']' makes Bob's file unreadable; the next add must not
                // overwrite it, so his offer at 30 is still in it.
                File.WriteAllText(bobs, File.ReadAllText(bobs).TrimEnd(']'));
                server.Run("Bob !market add \"Computer\" 1 40");
                Assert.Contains("\"Price\":30.0", File.ReadAllText(bobs));
            }
        }

        /// <summary>
        /// Takes lines that start with "&gt; [ID: ", skips those 7 characters and parses up to the
        /// first ']', so "&gt; [ID: 12] ..." gives 12.
        /// </summary>
        internal static int[] ListedIds(string output) =>
            output.Split('\n').Where(l => l.StartsWith("> [ID: ")).Select(l => int.Parse(l.Substring(7, l.IndexOf(']') - 7))).ToArray();

        [Fact]
        public void BuyMovesItemsAndMoneyAndTellsTheSeller()
        {
            using (var server = new TestServer())
            {
                server.Run("Alice !market add \"Iron Ingot\" 10 5");

                var output = server.Run("Bob !market buy 1 4");

                // Both sides are told through chat from MARKET, addressed by Steam ID.
                Assert.Contains("[chat MARKET -> Bob(1002)] Purchased 4 x Iron Ingot for 20 SC. Remaining in offer: 6", output);
                Assert.Contains("[chat MARKET -> Alice(1001)] Bob purchased 4 x Iron Ingot for 20 SC.", output);
                Assert.Equal(4, server.Amount("Bob", TestServer.Iron));
                Assert.Equal(10000 - 20, server.Balance("Bob"));
                // Alice gets 20 for the 4 sold, less the 2 commission paid on listing.
                Assert.Equal(10000 - 2 + 20, server.Balance("Alice"));
                Assert.Equal(6, OfferUtilities.LoadOfferById(1).Quantity);

                server.Run("Bob !market buy 1 6");
                Assert.Empty(OfferUtilities.GetAllOffers());
                Assert.Equal(10, server.Amount("Bob", TestServer.Iron));
            }
        }

        [Fact]
        public void BuyIsRefusedForOwnMissingOversizedOrUnaffordableOffers()
        {
            using (var server = new TestServer())
            {
                server.Run("Alice !market add \"Iron Ingot\" 100 1000");

                // Refused in turn: Alice's own offer, the missing ID 9, 101 of the 100 offered, 11
                // × 1000 = 11000 against Bob's 10000, and a quantity of 0; none moves items or
                // money.
                var output = server.Run("Alice !market buy 1 1", "Bob !market buy 9 1", "Bob !market buy 1 101", "Bob !market buy 1 11", "Bob !market buy 1 0");

                Assert.Contains("You can't buy your listing.", output);
                Assert.Contains("Offer not found.", output);
                Assert.Contains("Not enough items available in the offer.", output);
                Assert.Contains("You do not have enough funds to cover the cost of 11000 SC.", output);
                Assert.Contains("Quantity must be positive.", output);
                Assert.Equal(100, OfferUtilities.LoadOfferById(1).Quantity);
                Assert.Equal(10000, server.Balance("Bob"));
                Assert.Equal(0, server.Amount("Bob", TestServer.Iron));
            }
        }

        [Fact]
        public void RevokeReturnsItemsToTheSellerOnly()
        {
            using (var server = new TestServer())
            {
                server.Run("Alice !market add \"Iron Ingot\" 10 5");

                // Only the seller may revoke; Alice then gets all 10 back and is at 200 again.
                Assert.Contains("Failed to revoke offer with ID: 1", server.Run("Bob !market revoke 1"));
                Assert.Contains("Successfully revoked offer with ID: 1. You received back Iron Ingot x10.", server.Run("Alice !market revoke 1"));
                Assert.Equal(200, server.Amount("Alice", TestServer.Iron));
                Assert.Empty(OfferUtilities.GetAllOffers());
            }
        }
    }
}
