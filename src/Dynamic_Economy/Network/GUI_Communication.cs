/*
 * Server-side handler for the market GUI's network traffic on one fixed channel. Every message is
 * a Dynamic_Economy_GUI_Message: its MsgType selects a handler, and its Data carries the payload,
 * which is a serialized Offer for add and buy and a four-byte offer id for revoke. A list request
 * uses no payload. The handlers validate each request, move items and credits through
 * MarketUtilities and MyBankingSystem, and store the change through OfferUtilities. They then
 * forward it to other servers through NexusManager and echo it to other clients on the same
 * channel. The constructor registers the handler, and Dispose removes it.
 */
using System;
using System.Linq;
using Dynamic_Economy.Config;
using Dynamic_Economy.Utils;
using ProtoBuf;
using VRage.Game.ModAPI;
using NLog;
using Sandbox.Definitions;
using Sandbox.ModAPI;
using VRage.Game;
using Sandbox.Game.GameSystems.BankingAndCurrency;
using Sandbox.Game.World;
using Nexus.API;
using VRageMath;

namespace Dynamic_Economy.Network
{
    class GUI_Communication
    {
        public static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Client and server must agree on this id; MessageHandler also drops anything that arrives
        /// with a different one.
        /// </summary>
        private const ushort ChannelId = 34316;
        /// <summary>
        /// Created once from the config and shared by the add, buy and revoke handlers for all
        /// inventory changes.
        /// </summary>
        private MarketUtilities _marketUtilities;

        public GUI_Communication(Dynamic_EconomyConfig config)
        {
            // Register the custom message handler
            MyAPIGateway.Multiplayer.RegisterSecureMessageHandler(ChannelId, MessageHandler);
            _marketUtilities = new MarketUtilities(config);
        }

        /// <summary>
        /// MsgType values outside the four cases fall through the switch and are ignored.
        /// steamSenderId becomes the acting player in each handler, and isFromServer is not
        /// consulted.
        /// </summary>
        private void MessageHandler(ushort channelId, byte[] data, ulong steamSenderId, bool isFromServer)
        {
            if (channelId != ChannelId) return;

            // Deserialize the received data into a Dynamic_Economy_GUI_Message object
            var receivedMessage = MyAPIGateway.Utilities.SerializeFromBinary<Dynamic_Economy_GUI_Message>(data);
            if (receivedMessage == null)
            {
                Log.Error("Received data could not be deserialized into a Dynamic_Economy_GUI_Message object.");
                return;
            }

            switch (receivedMessage.MsgType)
            {
                case Dynamic_Economy_GUI_Message.Type.AddOffer:
                    HandleAddOffer(receivedMessage, steamSenderId);
                    break;

                case Dynamic_Economy_GUI_Message.Type.RequestOffers:
                    HandleRequestOffers(steamSenderId);
                    break;

                case Dynamic_Economy_GUI_Message.Type.BuyOffer:
                    HandleBuyOffer(receivedMessage, steamSenderId);
                    break;

                case Dynamic_Economy_GUI_Message.Type.RevokeOffer:
                    HandleRevokeOffer(receivedMessage, steamSenderId);
                    break;
            }
        }
        /// <summary>
        /// Validation comes first, and items are removed only after every check passes, so a
        /// rejected offer leaves the inventory untouched. Next the item name is resolved, and then
        /// the offer is saved and broadcast. Any exception in these steps is logged and swallowed.
        /// </summary>
        private void HandleAddOffer(Dynamic_Economy_GUI_Message message, ulong steamSenderId)
        {
            try
            {
                Offer offer = MyAPIGateway.Utilities.SerializeFromBinary<Offer>(message.Data);

                if (offer != null)
                {
                    Log.Info($"HandleAddOffer: Received offer with DefinitionId: {offer.DefinitionId}");

                    MyDefinitionId definitionId;
                    // TryParse expects the TypeId/SubtypeName form, for example
                    // "MyObjectBuilder_Ore/Iron"; any other string ends the handler before the
                    // inventory is touched.
                    if (!MyDefinitionId.TryParse(offer.DefinitionId, out definitionId))
                    {
                        Log.Error($"Invalid DefinitionId: {offer.DefinitionId}");
                        return;
                    }
                    if (offer.Quantity <= 0)
                    {
                        Log.Error($"Invalid offer quantity: {offer.Quantity}");
                        return;
                    }
                    // As for "!market add", a negative price would make a buyer be paid by the seller.
                    if (offer.Price < 0 || double.IsNaN(offer.Price) || double.IsInfinity(offer.Price))
                    {
                        Log.Error($"Invalid offer price: {offer.Price}");
                        return;
                    }
                    // Overwrites whatever the client sent, so an offer arriving through this path
                    // is always stored as a player offer.
                    offer.IsServerOffer = false;
                    // Remove items from the player's inventory
                    bool removed = _marketUtilities.RemoveItemFromPlayerGUI(steamSenderId, definitionId, offer.Quantity);
                    // A false result ends the handler before anything is saved or sent.
                    if (!removed)
                    {
                        Log.Error($"Failed to remove items from player {steamSenderId}'s inventory.");
                        return;
                    }
                    string typeId = definitionId.TypeId.ToString();
                    string subtypeId = definitionId.SubtypeName;
                    // The name is looked up first in the item mapping table, then by scanning the
                    // physical item definitions, then taken from the raw SubtypeName, and set to
                    // "N/A" only when that is blank. For "MyObjectBuilder_Ore/Iron" with no match
                    // in either lookup, ItemName becomes "Iron".
                    string itemName = ItemMappingUtils.FindDisplayNameByTypeIdAndSubtypeId(typeId, subtypeId);
                    if (itemName == null)
                    {
                        // Alternative method to find the name if the first attempt fails
                        itemName = AlternativeFindDisplayNameMethod(definitionId);
                        if (itemName != null)
                        {
                            Log.Info($"Item name found on second attempt: {itemName}");
                        }
                        else
                        {
                            Log.Warn("No item name found even after second attempt.");
                            itemName = definitionId.SubtypeName; // Fallback to SubtypeName
                            if (string.IsNullOrWhiteSpace(itemName))
                            {
                                itemName = "N/A";
                            }
                        }
                    }
                    if(itemName != null)
                    {
                        offer.ItemName = itemName;
                    }
                    

                    // Save the offer to the player
                    OfferUtilities.SavePlayerOffer(steamSenderId, offer);

                    // An OfferId that is still 0 after saving stops the handler here, so that
                    // offer is neither forwarded to other servers nor sent to other clients.
                    if (offer.OfferId == 0)
                    {
                        return;
                    }

                    // Broadcast the offer to all servers
                    NexusManager.SendOfferToAllServers(offer);

                    // Broadcast the offer to all other clients
                    byte[] updatedData = MyAPIGateway.Utilities.SerializeToBinary(offer);
                    // Other clients receive the offer as saved, with its resolved ItemName and
                    // non-zero OfferId, wrapped in a new AddOffer message.
                    var updatedMessage = new Dynamic_Economy_GUI_Message
                    {
                        MsgType = Dynamic_Economy_GUI_Message.Type.AddOffer,
                        Data = updatedData
                    };
                    byte[] serializedUpdatedMessage = MyAPIGateway.Utilities.SerializeToBinary(updatedMessage);
                    MyAPIGateway.Multiplayer.SendMessageToOthers(ChannelId, serializedUpdatedMessage, true);

                    Log.Info($"Offer added and broadcasted: {offer.OfferId}");
                }
                else
                {
                    Log.Error("Received an offer message, but the data could not be deserialized into an Offer object.");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred in HandleAddOffer: {0}", ex.Message);
            }
        }

        // Alternative method to find the name using definitionId
        private string AlternativeFindDisplayNameMethod(MyDefinitionId definitionId)
        {
            // Scans every loaded definition, comparing only physical item definitions by their
            // full Id (type and subtype). It returns the DisplayNameText of the first match, or
            // null when no physical item has this Id.
            foreach (var definition in MyDefinitionManager.Static.GetAllDefinitions())
            {
                if (definition is MyPhysicalItemDefinition physicalItemDefinition)
                {
                    if (physicalItemDefinition.Id == definitionId)  // Use the Id property for comparison
                    {
                        return physicalItemDefinition.DisplayNameText; // Return the DisplayName as a string
                    }
                }
            }
            return null;
        }



        /// <summary>
        /// Replies only to the requester, through SendMessageTo, with the whole offer list
        /// serialized as one RequestOffers payload. IsServerOffer is set to false on every returned
        /// offer before serializing.
        /// </summary>
        private void HandleRequestOffers(ulong steamSenderId)
        {
            var offers = OfferUtilities.GetAllOffers();
            foreach (var offer in offers) { offer.IsServerOffer = false; }
            byte[] serializedOffers = MyAPIGateway.Utilities.SerializeToBinary(offers);
            if (serializedOffers != null)
            {
                var message = new Dynamic_Economy_GUI_Message
                {
                    MsgType = Dynamic_Economy_GUI_Message.Type.RequestOffers,
                    Data = serializedOffers
                };
                byte[] serializedMessage = MyAPIGateway.Utilities.SerializeToBinary(message);
                MyAPIGateway.Multiplayer.SendMessageTo(ChannelId, serializedMessage, steamSenderId, true);
            }
            else
            {
                Log.Error("Could not serialize offers for sending.");
            }
        }

        /// <summary>
        /// Only OfferId and Quantity are taken from the client's offer for the checks. Price,
        /// seller and item name come from the stored offer, which must exist, belong to another
        /// player and hold at least the requested quantity.
        /// </summary>
        private void HandleBuyOffer(Dynamic_Economy_GUI_Message message, ulong steamSenderId)
        {
            // Deserialize the offer
            Offer offer = MyAPIGateway.Utilities.SerializeFromBinary<Offer>(message.Data);
            if (offer == null)
            {
                Log.Error("Could not deserialize the data into an Offer object.");
                return;
            }
            int offerId = offer.OfferId;
            int requestedQuantity = offer.Quantity;
            if (requestedQuantity <= 0)
            {
                Log.Error($"Invalid requested quantity: {requestedQuantity}");
                return;
            }

            // Fetching the offer by its ID
            Offer loadedOffer = OfferUtilities.LoadOfferById(offerId);
            if (loadedOffer == null)
            {
                Log.Error($"Offer with ID {offerId} not found.");
                return;
            }

            if (steamSenderId == loadedOffer.SellerId)
            {
                Log.Error("Cannot buy your own offer.");
                return;
            }
            if (loadedOffer.Quantity < requestedQuantity)
            {
                Log.Error("Not enough items available in the offer.");
                return;
            }

            // Calculating total price and checking player balance
            double totalPrice = loadedOffer.Price * requestedQuantity;
            // The balance check uses the unrounded total, but money moves in Math.Round amounts.
            // For example, price 2.5 and quantity 3 give 7.5, so 8 credits are charged to the
            // buyer and paid to the seller.
            long buyerIdentityId = MySession.Static.Players.TryGetIdentityId(steamSenderId);
            long playerBalance = MyBankingSystem.GetBalance(buyerIdentityId);
            if (playerBalance < totalPrice)
            {
                Log.Error("Player does not have enough funds.");
                return;
            }

            // Transaction process
            if (_marketUtilities.AddItemToPlayer(steamSenderId, loadedOffer.ItemName, requestedQuantity))
            {
                // The buyer is charged only after AddItemToPlayer succeeds; a failed delivery
                // leaves both the balance and the stored offer unchanged.
                MyBankingSystem.ChangeBalance(buyerIdentityId, -(long)Math.Round(totalPrice));
                // A partial purchase stores the reduced quantity, and buying all that remains
                // deletes the offer instead. The client's offer is set to the amount bought or to
                // 0, and that value is what other clients receive below.
                if (loadedOffer.Quantity > requestedQuantity)
                {
                    loadedOffer.Quantity -= requestedQuantity;
                    OfferUtilities.UpdateOffer(loadedOffer.SellerId, loadedOffer);
                    offer.Quantity = requestedQuantity;
                }
                else
                {
                    // The whole offer was bought, remove it
                    OfferUtilities.DeleteOffer(loadedOffer.SellerId, loadedOffer.OfferId);
                    offer.Quantity = 0;
                }
                try
                {
                    // Built from the client-sent offer's fields, with Quantity set to the amount
                    // bought. A send failure is only logged, and the seller is still paid
                    // afterwards.
                    var sendBuyOffer = new Offer
                    {
                        OfferId = offer.OfferId,
                        SellerId = offer.SellerId,
                        SellerNickname = offer.SellerNickname, // Set from the provided Offer object
                        ItemName = offer.ItemName,
                        Quantity = requestedQuantity,
                        Price = offer.Price,
                        SellerIdentityId = offer.SellerIdentityId
                    };

                    NexusManager.SendBuyOfferToAllServers(sendBuyOffer);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "An error occurred while sending the buy offer to all servers.");
                }


                // Pay seller
                MyBankingSystem.ChangeBalance(loadedOffer.SellerIdentityId, (long)Math.Round(totalPrice));

                // Send Message That Transaction Has Occured
                message.Data = MyAPIGateway.Utilities.SerializeToBinary(offer);
                // Reuses the incoming message with its Data replaced by the adjusted offer, so it
                // still carries the BuyOffer type.
                byte[] serializedMessage = MyAPIGateway.Utilities.SerializeToBinary(message);
                MyAPIGateway.Multiplayer.SendMessageToOthers(ChannelId, serializedMessage, true);

                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", $"Successfully purchased {requestedQuantity}x {loadedOffer.ItemName} for {(long)Math.Round(totalPrice)} credits.", Color.Green, steamSenderId, "White");
            }
            else
            {
                Log.Error("Failed to process the buy offer. Could not add item to player's inventory.");
            }
        }

        /// <summary>
        /// The payload is just the offer id: BitConverter reads its first four bytes in the
        /// machine's byte order and throws on null or shorter data. A null result from
        /// RevokeOfferAndReturnItems is reported to the sender as a failure, and nothing is
        /// broadcast.
        /// </summary>
        private void HandleRevokeOffer(Dynamic_Economy_GUI_Message message, ulong steamSenderId)
        {
            int offerId = BitConverter.ToInt32(message.Data, 0);

            // Revoke the offer
            Offer revokedOffer = OfferUtilities.RevokeOfferAndReturnItems(steamSenderId, offerId, _marketUtilities);
            if (revokedOffer != null)
            {
                try
                {
                    // Broadcast the revoked offer to all servers
                    NexusManager.SendRevokeOfferToAllServers(revokedOffer);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "An error occurred while trying to send the revoked offer information to other servers.");
                }

                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", $"Offer with ID {offerId} has been successfully revoked.", Color.Green, steamSenderId, "White");

                // Broadcast the revoke action to other clients
                byte[] serializedMessage = MyAPIGateway.Utilities.SerializeToBinary(message);
                // Other clients receive the incoming message unchanged, still holding the
                // four-byte id, and only after the revoke returned an offer.
                MyAPIGateway.Multiplayer.SendMessageToOthers(ChannelId, serializedMessage, true);
            }
            else
            {
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", $"Failed to revoke offer with ID {offerId}.", Color.Red, steamSenderId, "White");
            }
        }
        /// <summary>
        /// Removes the handler that the constructor registered on the same channel; until this
        /// runs, the channel keeps delivering to this instance.
        /// </summary>
        public void Dispose()
        {
            // Unregister the message handler
            MyAPIGateway.Multiplayer.UnregisterSecureMessageHandler(ChannelId, MessageHandler);
        }

        /// <summary>
        /// UseProtoMembersOnly limits the serialized envelope to MsgType and Data.
        /// </summary>
        [ProtoContract(UseProtoMembersOnly = true)]
        public class Dynamic_Economy_GUI_Message
        {
            [ProtoMember(1)]
            public Type MsgType { get; set; }

            [ProtoMember(2)]
            public byte[] Data { get; set; }

            /// <summary>
            /// Serialized by integer value, so client and server must keep the same order: AddOffer
            /// 0, RequestOffers 1, BuyOffer 2, RevokeOffer 3.
            /// </summary>
            public enum Type
            {
                AddOffer,
                RequestOffers,
                BuyOffer,
                RevokeOffer
            }
        }
    }
}
