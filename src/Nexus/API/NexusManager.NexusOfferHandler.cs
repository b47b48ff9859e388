using Torch.API;
using Torch.Commands;
using Sandbox.ModAPI;
using System;
using NLog; // Import NLog
using System.Collections.Generic;
using NLog.Fluent;
using Torch;
using Torch.API.Managers;
using Dynamic_Economy.Utils;
using Dynamic_Economy.Nexus;
using Dynamic_Economy;
using Dynamic_Economy.Config;
using System.IO.Compression;
using static Dynamic_Economy.Nexus.NexusMessage;

namespace Nexus.API
{
    public static partial class NexusManager
    {
        // Handles the BuyOffer message type
        private static void HandleBuyOfferMessage(NexusMessage message)
        {
            // Deserialization and processing share one catch, so a malformed payload is logged and
            // dropped and never reaches the Nexus receive loop.
            try
            {
                Offer buyOffer = MyAPIGateway.Utilities.SerializeFromBinary<Offer>(message.PlayerOffers);
                ProcessBuyOffer(buyOffer);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error occurred during deserialization or processing of the buy offer.");
            }
        }

        // Method to process the buy offer
        private static void ProcessBuyOffer(Offer buyOffer)
        {
            try
            {
                // Load the offer
                Offer existingOffer = OfferUtilities.LoadOfferById(buyOffer.OfferId);
                // A buy for an offer this server does not hold is ignored rather than recreated,
                // so a missed PlayerOffers message leaves this server without the offer.
                if (existingOffer == null)
                {
                    Log.Warn($"Offer with ID {buyOffer.OfferId} not found.");
                    return;
                }

                // Check if the offer has enough quantity to fulfill the requested amount
                if (existingOffer.Quantity < buyOffer.Quantity)
                {
                    // A purchase larger than the remaining stock is rejected whole; no partial
                    // fill is applied.
                    Log.Warn($"Not enough items in the offer. Available: {existingOffer.Quantity}, trying to buy: {buyOffer.Quantity}");
                    return;
                }

                // Update the offer quantity
                existingOffer.Quantity -= buyOffer.Quantity;

                // Check if there are remaining quantities in the offer
                if (existingOffer.Quantity <= 0)
                {
                    // Delete the offer if no items are left
                    OfferUtilities.DeleteOffer(existingOffer.SellerId, buyOffer.OfferId);
                    LoggerHelper.DebugLog(Log, Config, $"Offer with ID {buyOffer.OfferId} was sold out and deleted.");
                }
                else
                {
                    // Update the offer with the new quantity
                    OfferUtilities.UpdateOffer(existingOffer.SellerId, existingOffer);
                    // The remaining quantity is only persisted here; the decrement above lives
                    // only in memory until UpdateOffer or DeleteOffer runs.
                    LoggerHelper.DebugLog(Log, Config, $"Offer with ID {buyOffer.OfferId} was updated. Remaining quantity: {existingOffer.Quantity}");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error processing buy offer with ID {buyOffer.OfferId}.");
            }
        }

        // Send a buy offer to all servers
        public static void SendBuyOfferToAllServers(Offer buyOffer)
        {
            try
            {
                // The list includes this server, so a count of one passes this check but the loop
                // below sends nothing.
                List<NexusAPI.Server> allServers = NexusAPI.GetAllServers();

                if (allServers.Count == 0)
                {
                    Log.Warn("SendBuyOfferToAllServers: No servers available to send purchase offer.");
                    return;
                }

                // Serialize the buy offer
                byte[] serializedOffer = MyAPIGateway.Utilities.SerializeToBinary(buyOffer);

                // Create a Nexus message for the buy offer
                NexusMessage combinedMessage = new NexusMessage
                {
                    Type = NexusMessage.MessageType.BuyOffer,
                    PlayerOffers = serializedOffer
                };

                // Serialize the Nexus message
                byte[] serializedMessage = MyAPIGateway.Utilities.SerializeToBinary(combinedMessage);

                // Send the message to all servers
                foreach (var server in allServers)
                {
                    // ThisServer may still be null before SetServerData runs; the null-conditional
                    // then matches no server, and the message goes to every server, including this
                    // one.
                    if (server.ServerID != ThisServer?.ServerID)
                    {
                        Dynamic_EconomyMain.nexusAPI?.SendMessageToServer(server.ServerID, serializedMessage);
                        LoggerHelper.DebugLog(Log, Config, $"SendBuyOfferToAllServers: Wiadomość z ofertą zakupu wysłana do serwera o ID: {server.ServerID}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while serializing or sending a purchase offer.");
            }
        }


        // Method to handle configuration messages
        private static void HandleConfigurationMessage(NexusMessage message)
        {
            // A configuration message with no payload, such as a lobby announcement, is dropped
            // without any log entry. An empty payload arrives as an empty array, not as null.
            if (message.ConfigData != null && message.ConfigData.Length > 0)
            {
                // Deserialize the configuration data
                Dynamic_EconomyConfig deserializedConfig = MyAPIGateway.Utilities.SerializeFromBinary<Dynamic_EconomyConfig>(message.ConfigData);
                // Deserialization is not wrapped here, so a bad payload surfaces in the catch of
                // HandleNexusMessage.
                UpdateConfiguration(deserializedConfig);
            }
        }

        // Method to send the configuration to all servers
        public static void SendConfigToAllServers(Dynamic_EconomyConfig config)
        {
            List<NexusAPI.Server> allServers = NexusAPI.GetAllServers();

            if (allServers.Count == 0)
            {
                Log.Warn("SendConfigToAllServers: No servers available to send the configuration.");
                return;
            }

            foreach (var server in allServers)
            {
                // ThisServer is dereferenced without a null check in SendConfigToServer, so every
                // send throws until SetServerData has run; each failure is caught and logged per
                // server.
                if (server.ServerID != ThisServer?.ServerID) // Skip the source server
                {
                    try
                    {
                        // Send the configuration to the target server
                        SendConfigToServer(server.ServerID, config);
                        LoggerHelper.DebugLog(Log, Config, $"SendConfigToAllServers: Configuration sent to server with ID: {server.ServerID}");
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, $"SendConfigToAllServers: Failed to send configuration to server with ID: {server.ServerID}");
                    }
                }
                else
                {
                    LoggerHelper.DebugLog(Log, Config, $"SendConfigToAllServers: Skipped sending configuration to the source server.");
                }
            }
        }

        // Method to send the configuration to a specific server
        public static void SendConfigToServer(int targetServerId, Dynamic_EconomyConfig config)
        {
            // Serialize the configuration
            byte[] serializedConfig = MyAPIGateway.Utilities.SerializeToBinary(config);
            // This overload carries the source and target IDs; the receiver only acts on Type and
            // ConfigData.
            NexusMessage message = new NexusMessage(ThisServer.ServerID, targetServerId, serializedConfig, NexusMessage.MessageType.Configuration);

            // Serialize the message
            byte[] serializedMessage = MyAPIGateway.Utilities.SerializeToBinary(message);

            // Send the configuration to the target server
            Dynamic_EconomyMain.nexusAPI?.SendMessageToServer(targetServerId, serializedMessage);
        }

        // Update the local configuration with the received data
        private static void UpdateConfiguration(Dynamic_EconomyConfig newConfig)
        {
            // Update the configuration and save it
            Dynamic_EconomyMain.Instance?.UpdateConfig(newConfig, false);
        }

        // Retrieve the plugin configuration
        private static Dynamic_EconomyConfig Config => Dynamic_EconomyMain.Instance?.Config;
    }
}
