/*
 * Runs the in-game "exchange" chat commands, through which owners add or delete fixed-price offers
 * and players list, buy from or sell to them. Each command first requires a player caller, then
 * loads or saves offers through OfferUtilities. It checks items and inventories through the
 * plugin's MarketUtilities instance and moves money through the player's balance. Buying and
 * selling share one order: validate the input, move the items, change the balance, bump the
 * offer's counter, call AdjustOfferPrice and then persist the offer. Every reply goes to the
 * calling player as a private "EXCHANGE" chat message.
 */
using System;
using System.Linq;
using System.Text;
using Dynamic_Economy.Utils;
using NLog;
using Sandbox.Game.GameSystems.BankingAndCurrency;
using Torch.Commands;
using Torch.Commands.Permissions;
using VRage.Game.ModAPI;
using VRageMath;

namespace Dynamic_Economy
{
    [Category("exchange")]
    public class Dynamic_EconomyCommandExchange : CommandModule
    {
        public static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Currency label appended to every price shown in replies; it only affects text, not any
        /// balance.
        /// </summary>
        const string CurrencySymbol = "SC";

        /// <summary>
        /// Casts the command context's plugin to the plugin type so its MarketUtilities instance
        /// can be reached; every item check in this class goes through it.
        /// </summary>
        public Dynamic_EconomyMain Plugin => (Dynamic_EconomyMain)Context.Plugin;

        [Command("add", "Add Exchange Offer. Usage: !exchange add <itemName> <price>")]
        [Permission(MyPromoteLevel.Owner)]
        public void AdminAddOffer(string itemName, double price)
        {
            // Commands run from the server console have no player, and every later step needs the
            // caller's Steam and identity IDs.
            if (Context.Player == null)
            {
                Context.Respond("This command can only be run by a player.");
                Log.Info("This command can only be run by a player.");
                return;
            }

            // Rejects names that lack an entry in the configured name map or whose type and
            // subtype were not loaded by LoadAvailableItemTypesAndSubtypes, so the offer can later
            // be resolved to a real item.
            if (!Plugin._marketUtilities.IsItemAvailable(itemName))
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", "The item '" + itemName + "' is not recognized in the market database. Please check the item name and try again.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            // The offer is tied to the admin's own IDs but shown under the fixed nickname
            // "Exchange"; OfferId is not set here, so SaveExchangeOffer owns whatever ID the offer
            // gets.
            Offer newOffer = new Offer
            {
                SellerId = Context.Player.SteamUserId,              // Admin's SteamID
                SellerIdentityId = Context.Player.IdentityId,       // Admin's IdentityID
                SellerNickname = "Exchange",
                ItemName = itemName,
                Price = price,
            };

            OfferUtilities.SaveExchangeOffer(Context.Player.SteamUserId, newOffer);

            Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", $"Added unlimited offer: {itemName} for {price} each.", Color.Green, Context.Player.SteamUserId);
        }

        [Command("delete", "Delete Exchange Offer.")]
        [Permission(MyPromoteLevel.Owner)]
        public void AdminDeleteOffer(int offerId)
        {
            if (Context.Player == null)
            {
                Context.Respond("This command can only be run by a player.");
                Log.Info("This command can only be run by a player.");
                return;
            }

            // Loads the offer first so a missing ID produces a "could not find" reply instead of a
            // silent delete.
            var offer = OfferUtilities.LoadOfferExchange(offerId);

            if (offer != null)
            {
                OfferUtilities.DeleteExchangeOffer(offerId);

                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", $"Successfully deleted offer with ID: {offerId}.", Color.Green, Context.Player.SteamUserId);
            }
            else
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", $"Could not find offer with ID: {offerId}.", Color.Red, Context.Player.SteamUserId);
            }
        }

        [Command("offers", "Shows offers on the market. Optional: page number and sorting by 'price', 'name', or 'quantity'.")]
        [Permission(MyPromoteLevel.None)]
        public void ExchangeOffers(int pageNumber = 1, string sortBy = "")
        {
            if (Context.Player == null)
            {
                Context.Respond("This command can only be run by a player.");
                Log.Info("This command can only be run by a player.");
                return;
            }

            // The empty check comes before paging, because zero offers would give zero total pages
            // and the page-range message would read "between 1 and 0".
            var offerList = OfferUtilities.GetExchangeOffers();


            if (offerList.Count == 0)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", "No current offers on the Exchange.", Color.Red, Context.Player.SteamUserId);
                return;
            }


            // A constant key that leaves the order unchanged and only yields an ordered sequence,
            // so each requested field below can be chained with ThenBy in the order given.
            var sortedOffers = offerList.OrderBy(o => 0);

            // sortBy is a comma-separated list, lower-cased, with blank entries dropped. For
            // example "Price,-name" sorts by price ascending, then by name descending. An empty
            // string adds no sort fields.
            var sortFields = sortBy.ToLowerInvariant().Split(',').Where(s => !string.IsNullOrWhiteSpace(s));
            foreach (var field in sortFields)
            {
                // A leading "-" means descending, and it is checked before trimming. Because of
                // this, " -name" (with a space before the minus) does not start with "-" and trims
                // to "-name", which matches no case.
                bool descending = field.StartsWith("-");
                string modifiedField = descending ? field.Substring(1) : field;

                // Unknown field names fall through the switch and are ignored rather than
                // reported.
                switch (modifiedField.Trim())
                {
                    case "price":
                        sortedOffers = descending ? sortedOffers.ThenByDescending(o => o.Price) : sortedOffers.ThenBy(o => o.Price);
                        break;
                    case "name":
                        sortedOffers = descending ? sortedOffers.ThenByDescending(o => o.ItemName) : sortedOffers.ThenBy(o => o.ItemName);
                        break;
                    case "quantity":
                        sortedOffers = descending ? sortedOffers.ThenByDescending(o => o.Quantity) : sortedOffers.ThenBy(o => o.Quantity);
                        break;
                }
            }


            // Five offers per page. For example, 12 offers give Ceiling(2.4) = 3 pages, and page 3
            // starts at index 10 and shows the last two offers.
            int totalPages = (int)Math.Ceiling(offerList.Count / 5.0);
            if (pageNumber > totalPages || pageNumber <= 0)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", $"Invalid page number. Please choose between 1 and {totalPages}.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            int startIndex = (pageNumber - 1) * 5;
            // OfferId is the final tie-breaker, so offers with equal sort keys keep a fixed order
            // and paging never repeats or skips one.
            var pagedOffers = sortedOffers.ThenBy(o => o.OfferId).Skip(startIndex).Take(5);

            var response = new StringBuilder();
            response.AppendLine($"Exchange Offers (Page {pageNumber}/{totalPages}):");
            response.AppendLine("------------------------------------------------");

            foreach (var offer in pagedOffers)
            {
                response.AppendLine($"> [ID: {offer.OfferId}] '{offer.SellerNickname}' offers '{offer.ItemName}' (Qty: 1) for {Math.Round(offer.Price, 2)} {CurrencySymbol}/unit.");
            }

            response.AppendLine("------------------------------------------------");
            response.AppendLine("Use '!exchange buy <offerID> <quantity>' to purchase.");
            response.AppendLine("Use '!exchange sell <offerID> <quantity>' to sell.");

            Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", response.ToString(), Color.Green, Context.Player.SteamUserId);
        }


        [Command("buy", "Buy items from a exchange offer. Usage: !exchange buy <offerId> <quantity>")]
        [Permission(MyPromoteLevel.None)]
        public void ExchangeBuy(int offerId, int quantity)
        {
            if (Context.Player == null)
            {
                Context.Respond("This command can only be run by a player.");
                Log.Info("This command can only be run by a player.");
                return;
            }

            // Zero or negative quantities are refused before the offer is loaded. A negative
            // quantity would otherwise make the total price negative.
            if (quantity <= 0)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", "Quantity must be greater than zero.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            var offer = OfferUtilities.LoadOfferExchange(offerId);

            if (offer == null)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", "Offer not found.", Color.Red, Context.Player.SteamUserId);
                return;
            }


            // For example, a price of 2.5 and a quantity of 3 give 7.5.
            double totalPrice = offer.Price * quantity;
            // A failed balance lookup is treated the same as too little money. The long balance is
            // compared with the unrounded double total.
            if (!Context.Player.TryGetBalanceInfo(out long balance) || balance < totalPrice)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", $"You do not have enough funds to cover the cost of {Math.Round(totalPrice, 2)} {CurrencySymbol}.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            // Items are added before any money is taken, so a full inventory or an unmapped item
            // ends the purchase with the balance untouched.
            bool itemAdded = Plugin._marketUtilities.AddItemToPlayer(Context.Player.SteamUserId, offer.ItemName, quantity);
            if (!itemAdded)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", "Failed to add items to your inventory. It might be full.", Color.Red, Context.Player.SteamUserId);
                return;
            }
            // The cast to long drops the fraction before negating, so a total of 7.5 deducts 7.
            Context.Player.RequestChangeBalance(-(long)totalPrice);
            offer.ItemsSold += quantity;
            // Price adjustment runs after the counter is bumped and before saving, so the stored
            // offer carries both the new count and whatever price AdjustOfferPrice sets.
            OfferUtilities.AdjustOfferPrice(offer);
            OfferUtilities.UpdateExchangeOffer(offer);

            Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", $"Purchased {quantity} x {offer.ItemName} for {Math.Round(totalPrice, 2)} {CurrencySymbol}.", Color.Green, Context.Player.SteamUserId);
        }

        [Command("sell", "Sell items to an exchange offer. Usage: !exchange sell <offerId> <quantity>")]
        [Permission(MyPromoteLevel.None)]
        public void ExchangeSell(int offerId, int quantity)
        {
            if (Context.Player == null)
            {
                Context.Respond("This command can only be run by a player.");
                Log.Info("This command can only be run by a player.");
                return;
            }

            if (quantity <= 0)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", "Quantity must be greater than zero.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            var offer = OfferUtilities.LoadOfferExchange(offerId);

            if (offer == null)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", "Offer not found.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            string itemNameInOffer = offer.ItemName;
            // Re-checks the offer's stored item name against the current item data, in case the
            // item map or the loaded definitions changed after the offer was created.
            if (!Plugin._marketUtilities.IsItemAvailable(itemNameInOffer))
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", $"The item '{itemNameInOffer}' is not recognized in the market database. Please check the item name and try again.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            // Checks the full amount first, so RemoveItemFromPlayer is only reached when the
            // inventory holds enough.
            if (!Plugin._marketUtilities.PlayerHasItem(Context.Player.SteamUserId, itemNameInOffer, quantity))
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", "You do not have enough items in your inventory to fulfill this offer.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            double totalPrice = offer.Price * quantity;

            bool removedItem = Plugin._marketUtilities.RemoveItemFromPlayer(Context.Player.SteamUserId, itemNameInOffer, quantity);
            if (!removedItem)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", "Failed to remove items from your inventory.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            // The payout is truncated to whole units like the purchase charge, so 3 × 2.5 pays 7.
            // The payout is credited by identity ID through the banking system.
            MyBankingSystem.ChangeBalance(Context.Player.IdentityId, (long)totalPrice);

            // Sales to the exchange bump ItemsBought, mirroring ItemsSold in ExchangeBuy, before
            // the price is adjusted and the offer is saved.
            offer.ItemsBought += quantity;
            OfferUtilities.AdjustOfferPrice(offer);
            OfferUtilities.UpdateExchangeOffer(offer);

            Dynamic_EconomyMain.ChatManager.SendMessageAsOther("EXCHANGE", $"You sold {quantity} x {itemNameInOffer} for {Math.Round(totalPrice, 2)} {CurrencySymbol}.", Color.Green, Context.Player.SteamUserId);
        }
    }
}
