/*
 * Handles the market's chat commands: listing an item, viewing your own offers or all offers,
 * buying from an offer and revoking one. Each command first rejects calls made with no player. It
 * then validates input and state, and only then changes inventories, balances and stored offers
 * through OfferUtilities and the plugin's MarketUtilities. After a local change succeeds, add, buy
 * and revoke pass the offer to NexusManager so other servers can mirror it. Replies go to the
 * calling player through the main plugin's chat manager, and a purchase also notifies the seller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Torch.Commands;
using Torch.Commands.Permissions;
using VRageMath;
using Dynamic_Economy.Utils;
using Nexus.API;
using Sandbox.Game.GameSystems.BankingAndCurrency;
using VRage.Game.ModAPI;

namespace Dynamic_Economy
{
    /// <summary>
    /// This class contains the commands available in the Dynamic_Economy plugin.
    /// </summary>
    [Category("market")]
    public class Dynamic_EconomyCommands : CommandModule
    {
        /// <summary>
        /// Logger instance for this plugin.
        /// </summary>
        public static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Currency symbol.
        /// </summary>
        private const string CurrencySymbol = "SC";

        /// <summary>
        /// Public accessor for the plugin instance.
        /// </summary>
        public Dynamic_EconomyMain Plugin => (Dynamic_EconomyMain)Context.Plugin;

        /// <summary>
        /// Adds an item offer to the market.
        /// </summary>
        /// <param name="itemName">The name of the item.</param>
        /// <param name="quantity">The quantity of the item.</param>
        /// <param name="price">The price of the item.</param>
        [Command("add", "Adds an item to the market. Usage: !market add <itemName> <quantity> <price>")]
        [Permission(MyPromoteLevel.None)]
        public void AddOffer(string itemName, int quantity, double price)
        {
            // Commands run from the server console have no player, and every later step needs the
            // player's Steam ID, identity or balance.
            if (Context.Player == null)
            {
                Context.Respond("This command can only be run by a player.");
                Log.Info("This command can only be run by a player.");
                return;
            }

            // NaN and infinite prices are rejected along with negative ones, because the price
            // feeds both the commission and the stored offer. A price of zero is allowed and makes
            // the commission zero.
            if (quantity <= 0 || price < 0 || double.IsNaN(price) || double.IsInfinity(price))
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", "Quantity must be positive and price cannot be negative.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            // The cooldown is kept per Steam ID. It is checked here but only recorded at the end
            // of the method, so an attempt rejected by any later check does not start a new
            // cooldown.
            var cooldownManager = CommandInCooldown.Instance;
            var cooldownDuration = TimeSpan.FromSeconds(Plugin.Config.CommandCooldownInSeconds);

            if (cooldownManager.IsCommandInCooldown(Context.Player.SteamUserId, cooldownDuration))
            {
                var timeLeft = cooldownManager.TimeLeftForCommand(Context.Player.SteamUserId, cooldownDuration);
                // Minutes and Seconds are components of the remaining span, not totals: 90 seconds
                // left shows as 1m 30s, and whole hours are not shown.
                int minutes = timeLeft.Minutes;
                int seconds = timeLeft.Seconds;
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", $"Wait {minutes}m {seconds}s to use this command again.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            // The item must be known to the market before the player's inventory is checked for
            // it.
            if (!Plugin._marketUtilities.IsItemAvailable(itemName))
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", $"The item '{itemName}' is not recognized in the market database. Please check the item name and try again.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            if (!Plugin._marketUtilities.PlayerHasItem(Context.Player.SteamUserId, itemName, quantity))
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", "You do not have enough items in your inventory to create this offer.", Color.Red, Context.Player.SteamUserId);
                return;
            }
            
            // The commission is a percentage of the whole listing value: price 10, quantity 5 and
            // 5 percent give 50 * 0.05 = 2.5.
            var commissionPercentage = Plugin.Config.CommissionPercentage;
            double commission = price * quantity * (commissionPercentage / 100.0);

            // The balance is compared against the unrounded commission. A failed balance lookup,
            // or a NaN commission such as one from a NaN configured percentage, ends the command
            // before anything is taken.
            if (!Context.Player.TryGetBalanceInfo(out long currentBalance) || double.IsNaN(commission) || currentBalance < commission)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", $"You do not have enough funds to cover the commission of {commission}.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            // Items are taken before the commission, so a failed removal leaves the balance
            // untouched. Past this point both the items and the fee are taken.
            if (!Plugin._marketUtilities.RemoveItemFromPlayer(Context.Player.SteamUserId, itemName, quantity))
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", "Failed to remove items from your inventory.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            // The cast to long drops the fraction, so the commission of 2.5 above deducts 2.
            Context.Player.RequestChangeBalance(-(long)commission);

            // OfferId is not assigned here. The offer records both the Steam ID and the identity
            // ID, and BuyOffer later pays the seller through SellerIdentityId.
            var offer = new Offer
            {
                SellerId = Context.Player.SteamUserId,
                SellerIdentityId = Context.Player.IdentityId,
                SellerNickname = Context.Player.DisplayName,
                ItemName = itemName,
                Quantity = quantity,
                Price = price
            };

            OfferUtilities.SavePlayerOffer(Context.Player.SteamUserId, offer);
            Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", $"Added offer: {itemName} x{quantity} for {price} each. Commission of {commission} has been deducted.", Color.Green, Context.Player.SteamUserId);
            // The offer is sent to other servers only after the local save and the player's
            // confirmation.
            NexusManager.SendOfferToAllServers(offer);
            cooldownManager.UpdateCommandUsage(Context.Player.SteamUserId);
        }

        /// <summary>
        /// List of player's offers.
        /// </summary>
        [Command("myoffers", "Shows all of your offers on the market. !market myoffers")]
        [Permission(MyPromoteLevel.None)]
        public void MyOffers(int page = 1)
        {
            if (Context.Player == null)
            {
                Context.Respond("This command can only be run by a player.");
                Log.Info("This command can only be run by a player.");
                return;
            }

            // Offers are sorted by ID so that page boundaries stay fixed between calls while the
            // set of offers does not change.
            var offers = OfferUtilities.GetOffersForPlayer(Context.Player.SteamUserId)
                .OrderBy(o => o.OfferId)
                .ToList();

            if (offers.Count == 0)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", $"You have no offers on the market.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            int offersPerPage = 5;
            // Five offers per page, rounded up: 12 offers give ceil(2.4) = 3 pages, and page 3
            // skips 10 and shows the last 2.
            int totalPages = (int)Math.Ceiling((double)offers.Count / offersPerPage);

            // An empty list has already returned, so totalPages is at least 1 here.
            if (page < 1 || page > totalPages)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", $"Invalid page number. Choose a number between 1 and {totalPages}.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            var offersToDisplay = offers.Skip((page - 1) * offersPerPage).Take(offersPerPage);
            var response = new System.Text.StringBuilder($"Your offers (Page {page}/{totalPages}):\n");

            foreach (var offer in offersToDisplay)
            {
                response.AppendLine($"- ID: {offer.OfferId} | {offer.ItemName} x{offer.Quantity} for {offer.Price} {CurrencySymbol} per unit.");
            }

            Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", response.ToString(), Color.Green, Context.Player.SteamUserId);
        }
        
        /// <summary>
        /// Shows offers on the market.
        /// </summary>
        /// <param name="pageNumber">Page number for pagination.</param>
        /// <param name="sortBy">Sorting criteria ('price', '-price', 'name', '-name', etc.).</param>
        [Command("offers", "Shows offers on the market. Optional: page number and sorting by 'price', 'name', or 'quantity'.")]
        [Permission(MyPromoteLevel.None)]
        public void ShowOffers(int pageNumber = 1, string sortBy = "")
        {
            if (Context.Player == null)
            {
                Context.Respond("This command can only be run by a player.");
                Log.Info("This command can only be run by a player.");
                return;
            }

            var offers = OfferUtilities.GetAllOffers();
            if (offers.Count == 0)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", $"No current offers on the market.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            // The constant first key leaves the order to the sort terms added with ThenBy below,
            // in the order given; OfferId is added last and only breaks the remaining ties.
            IOrderedEnumerable<Offer> sortedOffers = offers.OrderBy(o => 0);

            // sortBy is a comma-separated list applied in order as successive ThenBy keys, so
            // 'price,-name' sorts by ascending price and then by descending name. A leading '-'
            // makes a key descending, while empty entries and unrecognised keys are ignored.
            foreach (var sortTerm in sortBy.ToLowerInvariant().Split(',').Where(s => !string.IsNullOrWhiteSpace(s)))
            {
                var isDescending = sortTerm.StartsWith("-");
                var sortKey = isDescending ? sortTerm.Substring(1) : sortTerm;

                switch (sortKey.Trim())
                {
                    case "price":
                        sortedOffers = isDescending ? sortedOffers.ThenByDescending(o => o.Price) : sortedOffers.ThenBy(o => o.Price);
                        break;
                    case "name":
                        sortedOffers = isDescending ? sortedOffers.ThenByDescending(o => o.ItemName) : sortedOffers.ThenBy(o => o.ItemName);
                        break;
                    case "quantity":
                        sortedOffers = isDescending ? sortedOffers.ThenByDescending(o => o.Quantity) : sortedOffers.ThenBy(o => o.Quantity);
                        break;
                }
            }
            
            int offersPerPage = 5;
            // The page count uses the unsorted total, which is the same as the sorted count
            // because sorting drops nothing.
            int totalPages = (int)Math.Ceiling((double)offers.Count / offersPerPage);
            // Page 0 or a negative page is rejected rather than treated as page 1, the same range
            // rule as MyOffers.
            if (pageNumber > totalPages || pageNumber <= 0)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", $"Invalid page number. Please choose between 1 and {totalPages}.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            int skip = (pageNumber - 1) * offersPerPage;
            // The query runs only when the loop enumerates it, with OfferId as the last tiebreak,
            // so offers with equal sort keys keep a fixed order across pages.
            var offersToDisplay = sortedOffers.ThenBy(o => o.OfferId).Skip(skip).Take(offersPerPage);

            var chatMessage = new System.Text.StringBuilder();
            chatMessage.AppendLine($"Market Offers (Page {pageNumber}/{totalPages}):");
            chatMessage.AppendLine("------------------------------------------------");

            foreach (var offer in offersToDisplay)
            {
                chatMessage.AppendLine($"> [ID: {offer.OfferId}] '{offer.SellerNickname}' offers '{offer.ItemName}' (Qty: {offer.Quantity}) for {offer.Price} {CurrencySymbol}/unit.");
            }

            chatMessage.AppendLine("------------------------------------------------");
            chatMessage.AppendLine("Use '!market buy <offerID> <quantity>' to purchase.");
            
            Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", chatMessage.ToString(), Color.Green, Context.Player.SteamUserId);
        }

        /// <summary>
        /// Buys items from a specified offer.
        /// </summary>
        /// <param name="offerId">ID of the offer to buy from.</param>
        /// <param name="quantity">Quantity of items to buy.</param>
        [Command("buy", "Buy items from a market offer. Usage: !market buyoffer <offerId> <quantity>")]
        [Permission(MyPromoteLevel.None)]
        public void BuyOffer(int offerId, int quantity)
        {
            if (Context.Player == null)
            {
                Context.Respond("This command can only be run by a player.");
                Log.Info("This command can only be run by a player.");
                return;
            }

            // Zero and negative quantities are rejected before the offer is loaded.
            if (quantity <= 0)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", "Quantity must be positive.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            var offer = OfferUtilities.LoadOfferById(offerId);
            if (offer == null)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", "Offer not found.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            // Buyer and seller are compared by Steam ID, so a player cannot buy from their own
            // listing.
            if (Context.Player.SteamUserId == offer.SellerId)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", "You can't buy your listing.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            // Partial purchases are allowed: buying 3 from an offer of 10 leaves 7 listed.
            if (offer.Quantity < quantity)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", "Not enough items available in the offer.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            // The cost is price times the bought quantity, e.g. 3 units at 12.5 cost 37.5. Since
            // the quantity is positive here, a negative total can only come from a negative stored
            // price, and it is refused like a shortfall.
            double totalCost = offer.Price * quantity;
            if (!Context.Player.TryGetBalanceInfo(out long balance) || double.IsNaN(totalCost) || totalCost < 0 || balance < totalCost)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", $"You do not have enough funds to cover the cost of {totalCost} {CurrencySymbol}.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            // Items are delivered before any money moves or the offer changes, so a failed
            // delivery leaves the buyer, the seller and the offer as they were.
            bool itemAdded = Plugin._marketUtilities.AddItemToPlayer(Context.Player.SteamUserId, offer.ItemName, quantity);
            if (!itemAdded)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", "Failed to add items to your inventory. It might be full.", Color.Red, Context.Player.SteamUserId);
                return;
            }

            // The stored offer is reduced in place, and at zero it is deleted rather than kept as
            // an empty listing.
            offer.Quantity -= quantity;
            if (offer.Quantity <= 0)
            {
                OfferUtilities.DeleteOffer(offer.SellerId, offerId);
            }
            else
            {
                OfferUtilities.UpdateOffer(offer.SellerId, offer);
            }

            // Transactions are recorded, at the offer's unit price, only while price adjustment is
            // enabled.
            if (Plugin.Config.IsPriceAdjustmentEnabled)
            {
                TransactionHistoryUtilities.RegisterTransaction(Context.Player.SteamUserId, offer.ItemName, quantity, offer.Price);
            }
            
            // The buyer is debited and the seller credited with the same truncated amount, so 37.5
            // becomes 37 on both sides. The seller is credited through the banking system by
            // identity ID rather than through a player object.
            Context.Player.RequestChangeBalance(-(long)totalCost);
            MyBankingSystem.ChangeBalance(offer.SellerIdentityId, (long)totalCost);

            // offer.Quantity now holds what is left after this purchase.
            Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", $"Purchased {quantity} x {offer.ItemName} for {totalCost} {CurrencySymbol}. Remaining in offer: {offer.Quantity}", Color.Green, Context.Player.SteamUserId);

            var message = $"{Context.Player.DisplayName} purchased {quantity} x {offer.ItemName} for {totalCost} {CurrencySymbol}.";
            
            Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", message, Color.Green, offer.SellerId);
            
            // A failed broadcast is only logged. The purchase has already been applied and paid
            // for locally and is not undone.
            try
            {
                // A separate copy carries the quantity just bought, not the remaining stock, to
                // describe this purchase to other servers.
                var buyOffer = new Offer
                {
                    OfferId = offer.OfferId,
                    SellerId = offer.SellerId,
                    SellerNickname = offer.SellerNickname,
                    ItemName = offer.ItemName,
                    Quantity = quantity,
                    Price = offer.Price,
                    SellerIdentityId = offer.SellerIdentityId
                };

                NexusManager.SendBuyOfferToAllServers(buyOffer);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"An error occurred while sending the buy offer to all servers.");
            }
        }
        
        /// <summary>
        /// Revokes the player's offer and returns items to their inventory.
        /// </summary>
        /// <param name="offerId">ID of the offer to revoke.</param>
        [Command("revoke", "Revoke your offer and get your items back.")]
        [Permission(MyPromoteLevel.None)]
        public void RevokeOffer(int offerId)
        {
            if (Context.Player == null)
            {
                Context.Respond("This command can only be run by a player.");
                Log.Info("This command can only be run by a player.");
                return;
            }

            var steamUserId = Context.Player.SteamUserId;
            // Returns the revoked offer on success and null otherwise. The items are returned
            // through the plugin's MarketUtilities.
            var revokedOffer = OfferUtilities.RevokeOfferAndReturnItems(steamUserId, offerId, Plugin._marketUtilities);

            if (revokedOffer != null)
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", $"Successfully revoked offer with ID: {offerId}. You received back {revokedOffer.ItemName} x{revokedOffer.Quantity}.", Color.Green, Context.Player.SteamUserId);
                try
                {
                    // Other servers are told only about a revoke that succeeded here, and a send
                    // failure is logged without changing the player's result.
                    NexusManager.SendRevokeOfferToAllServers(revokedOffer);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"An error occurred while trying to send the revoked offer information to other servers.");
                }
            }
            else
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", $"Failed to revoke offer with ID: {offerId}. Check if the offer exists, belongs to you, and if there's enough space in your inventory to return the items.", Color.Red, Context.Player.SteamUserId);
            }
        }
    }
}
