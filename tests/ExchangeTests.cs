/*
 * Tests of exchange offers, which have no quantity limit, are sold under the name 'Exchange', and
 * can be added or deleted only by the Owner. Players buy from and sell to them, and once the
 * trades reach a threshold the price moves by a configured percentage. Each test checks the
 * replies, the stored offers from OfferUtilities and the players' items and balances.
 */
using System;
using Dynamic_Economy.Utils;
using Xunit;

namespace Tests
{
    public class ExchangeTests
    {
        [Fact]
        public void OnlyTheOwnerAddsAndDeletesExchangeOffers()
        {
            using (var server = new TestServer())
            {
                Assert.Contains("You need to be a Owner or higher", server.Run("Bob !exchange add \"Iron Ingot\" 100"));
                Assert.Contains("Added unlimited offer: Iron Ingot for 100 each.", server.Run("Admin !exchange add \"Iron Ingot\" 100"));
                var offer = Assert.Single(OfferUtilities.GetExchangeOffers());
                Assert.Equal(("Iron Ingot", 100.0, "Exchange"), (offer.ItemName, offer.Price, offer.SellerNickname));

                Assert.Contains("Could not find offer with ID: 2.", server.Run("Admin !exchange delete 2"));
                Assert.Contains("Successfully deleted offer with ID: 1.", server.Run("Admin !exchange delete 1"));
                Assert.Empty(OfferUtilities.GetExchangeOffers());
            }
        }

        [Fact]
        public void ExchangeOffersAreSortedByTheGivenTerms()
        {
            using (var server = new TestServer())
            {
                server.Run("Admin !exchange add \"Iron Ingot\" 50", "Admin !exchange add \"Gold Ingot\" 10", "Admin !exchange add \"Computer\" 30");

                // -price sorts from high to low: 50 (ID 1), 30 (ID 3), 10 (ID 2); name sorts
                // Computer, Gold Ingot, Iron Ingot.
                Assert.Equal(new[] { 1, 3, 2 }, MarketTests.ListedIds(server.Run("Bob !exchange offers 1 -price")));
                Assert.Equal(new[] { 3, 2, 1 }, MarketTests.ListedIds(server.Run("Bob !exchange offers 1 name")));
            }
        }

        [Fact]
        public void BuyingAThresholdRaisesThePriceByTheConfiguredRate()
        {
            using (var server = new TestServer(c => { c.Threshold = 5; c.IncreaseRatePercentage = 10; }))
            {
                server.Run("Admin !exchange add \"Iron Ingot\" 100");

                // 4 sold is below the threshold of 5, so the price stays 100.
                Assert.Contains("Purchased 4 x Iron Ingot for 400 SC.", server.Run("Bob !exchange buy 1 4"));
                Assert.Equal(100, OfferUtilities.LoadOfferExchange(1).Price);

                // The fifth unit reaches the threshold: it is paid at 100, then the price becomes
                // 100 × 1.10 = 110 and the sold count starts again at 0, so Bob paid 500 for 5.
                server.Run("Bob !exchange buy 1 1");
                var offer = OfferUtilities.LoadOfferExchange(1);
                Assert.Equal(110, Math.Round(offer.Price, 6));
                Assert.Equal(0, offer.ItemsSold);
                Assert.Equal(5, server.Amount("Bob", TestServer.Iron));
                Assert.Equal(10000 - 500, server.Balance("Bob"));
            }
        }

        [Fact]
        public void AThresholdOfZeroLeavesThePriceAndTheBuyEnds()
        {
            using (var server = new TestServer(c => c.Threshold = 0))
            {
                server.Run("Admin !exchange add \"Iron Ingot\" 100");

                // Runs on a task with a 10 s limit, so a buy that never returns fails the test
                // instead of hanging it.
                var buy = System.Threading.Tasks.Task.Run(() => server.Run("Bob !exchange buy 1 2"));
                Assert.True(buy.Wait(10000));
                Assert.Contains("Purchased 2 x Iron Ingot for 200 SC.", buy.Result);
                Assert.Equal(100, OfferUtilities.LoadOfferExchange(1).Price);
            }
        }

        [Fact]
        public void SellingAThresholdLowersThePriceAndPaysTheSeller()
        {
            using (var server = new TestServer(c => { c.Threshold = 5; c.DecreaseRatePercentage = 20; }))
            {
                server.Run("Admin !exchange add \"Iron Ingot\" 100");

                Assert.Contains("You sold 5 x Iron Ingot for 500 SC.", server.Run("Alice !exchange sell 1 5"));
                // Five sold at 100 reach the threshold, and 100 × (1 − 0.20) = 80; Alice had 200
                // ingots and 10000 credits.
                Assert.Equal(80, Math.Round(OfferUtilities.LoadOfferExchange(1).Price, 6));
                Assert.Equal(195, server.Amount("Alice", TestServer.Iron));
                Assert.Equal(10500, server.Balance("Alice"));

                // Bob holds no iron ingots, and no offer with ID 7 was ever created.
                Assert.Contains("You do not have enough items", server.Run("Bob !exchange sell 1 1"));
                Assert.Contains("Offer not found.", server.Run("Bob !exchange sell 7 1"));
            }
        }
    }
}
