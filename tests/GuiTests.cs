/*
 * Tests of the 'gui' lines, which add, list, revoke and buy offers like the chat commands and
 * answer the client with [client] lines that give the request name and the offer count.
 */
using Dynamic_Economy.Utils;
using Xunit;

namespace Tests
{
    public class GuiTests
    {
        [Fact]
        public void GuiAddListsTheOfferThenOffersAndRevokeAnswerTheClient()
        {
            using (var server = new TestServer())
            {
                var output = server.Run("Alice gui add MyObjectBuilder_Ingot/Iron 10 5");
                // \r is removed so the multiline reply matches whatever line ending the output
                // uses.
                Assert.Contains("[client] AddOffer (1 offers)\n  [ID: 1] 'Alice' Iron Ingot (MyObjectBuilder_Ingot/Iron) x10 for 5", output.Replace("\r", ""));
                Assert.Equal(190, server.Amount("Alice", TestServer.Iron));

                output = server.Run("Bob gui offers");
                // 1002 is Bob's Steam ID, the same one his chat lines go to.
                Assert.Contains("bytes to 1002", output);
                Assert.Contains("[client] RequestOffers (1 offers)", output);

                output = server.Run("Alice gui revoke 1");
                Assert.Contains("Offer with ID 1 has been successfully revoked.", output);
                Assert.Contains("[client] RevokeOffer (0 offers) offer 1", output);
                Assert.Equal(200, server.Amount("Alice", TestServer.Iron));
                Assert.Empty(OfferUtilities.GetAllOffers());

                // Bob has no iron and a price of -5 is invalid, so neither add lists anything or
                // takes items.
                Assert.Contains("Failed to remove items", server.Run("Bob gui add MyObjectBuilder_Ingot/Iron 1 5"));
                Assert.Contains("Invalid offer price: -5", server.Run("Alice gui add MyObjectBuilder_Ingot/Iron 1 -5"));
                Assert.Empty(OfferUtilities.GetAllOffers());
                Assert.Equal(200, server.Amount("Alice", TestServer.Iron));
            }
        }

        [Fact]
        public void GuiBuyChargesTheBuyerPaysTheSellerAndLowersTheOffer()
        {
            using (var server = new TestServer())
            {
                server.Run("Alice !market add \"Iron Ingot\" 10 5");

                Assert.Contains("Successfully purchased 4x Iron Ingot for 20 credits.", server.Run("Bob gui buy 1 4"));
                Assert.Equal(4, server.Amount("Bob", TestServer.Iron));
                Assert.Equal(10000 - 20, server.Balance("Bob"));
                // 4 × 5 = 20 moves from Bob to Alice; the 2 is the commission she paid on listing.
                Assert.Equal(10000 - 2 + 20, server.Balance("Alice"));
                Assert.Equal(6, OfferUtilities.LoadOfferById(1).Quantity);

                // Buying the last 6 removes the offer, and Bob has spent 50 in all.
                server.Run("Bob gui buy 1 6");
                Assert.Empty(OfferUtilities.GetAllOffers());
                Assert.Equal(10000 - 50, server.Balance("Bob"));

                // With no offers left, the new one gets ID 1 again; 10 × 5000 is more than Bob
                // has, so nothing changes.
                server.Run("Alice !market add \"Iron Ingot\" 10 5000");
                Assert.Contains("Player does not have enough funds.", server.Run("Bob gui buy 1 10"));
                Assert.Equal(10, OfferUtilities.LoadOfferById(1).Quantity);
            }
        }
    }
}
