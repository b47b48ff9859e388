/*
 * Receives every Nexus message for the plugin. It logs the raw size and Base64 text, deserializes
 * a NexusMessage and dispatches on Type to a handler in the other NexusManager parts. On a lobby
 * server, a message with requestLobbyServer set also triggers GetLobbyServer after its handler has
 * run. Any exception is logged here, so none escapes to the caller. SetServerData supplies
 * ThisServer, which the senders use to skip this server and which GetLobbyServer needs.
 */
using Torch.API;
using Torch.Commands;
using Sandbox.ModAPI;
using System;
using NLog; // Import NLog
using NLog.Fluent;
using System.Linq;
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
        // This method handles incoming messages from the Nexus system
        internal static void HandleNexusMessage(ushort handlerId, byte[] data, ulong steamID, bool fromServer)
        {
            try
            {
                // Log the data length and Base64 content for debugging
                LoggerHelper.DebugLog(Log, Config, $"Received raw data. Length: {data.Length} bytes.");
                // The Base64 string is built for every message before DebugLog is called.
                string base64Data = Convert.ToBase64String(data);
                LoggerHelper.DebugLog(Log, Config, $"Received data (Base64): {base64Data}");

                // Deserialize the message
                NexusMessage message = MyAPIGateway.Utilities.SerializeFromBinary<NexusMessage>(data);
                // A null result ends handling, so the lobby request below is not checked either.
                if (message == null)
                {
                    LoggerHelper.DebugLog(Log, Config, "Received a null message or deserialization failed.");
                    return;
                }

                // Handle the message based on its type
                switch (message.Type)
                {
                    case NexusMessage.MessageType.Configuration:
                        HandleConfigurationMessage(message);  // Specific handling for configuration message
                        break;

                    case NexusMessage.MessageType.PlayerOffers:
                        HandlePlayerOffersMessage(message);  // Specific handling for player offers message
                        break;

                    case NexusMessage.MessageType.BuyOffer:
                        HandleBuyOfferMessage(message);  // Obsługa wiadomości typu BuyOffer
                        break;

                    case NexusMessage.MessageType.RevokeOffer:
                        HandleRevokeOfferMessage(message);  // Obsługa wiadomości o cofnięciu oferty
                        break;

                    case NexusMessage.MessageType.ExchangeFile:
                        HandleExchangeFile(message);  // Obsługa wiadomości o pliku Exchange.dat
                        break;

                    case NexusMessage.MessageType.TransactionFile:
                        HandleTransactionFolder(message);  // Obsługa wiadomości o folderze TransactionHistory
                        break;

        
                         case NexusMessage.MessageType.ForceSync:
                            HandleForceSync(message);  // Obsługa wiadomości o wymuszonej synchronizacji
                            break;
                        

                    // Unknown types are only warned about, and the lobby check below still runs
                    // for them.
                    default:
                        Log.Warn($"Received an unknown type of Nexus message. Type: {message.Type}");
                        break;
                }

                // Both conditions must hold, and this runs after whichever handler was chosen.
                if(Config.isLobby)
                if(message.requestLobbyServer) {
                    GetLobbyServer();
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error occurred during the receiving or deserialization of data.");
            }
        }

        /// <summary>
        /// Without ThisServer nothing is sent. Otherwise it passes this server's id as both of the
        /// first two constructor arguments and sends the message to this server itself.
        /// </summary>
        private static void GetLobbyServer() {
            if(ThisServer == null) return;
            // Create the Nexus message
            NexusMessage combinedMessage = new NexusMessage(
                ThisServer.ServerID,
                ThisServer.ServerID,
                false,
                null,
                true,
                false
            );

            // Serialize the Nexus message
            byte[] serializedMessage = MyAPIGateway.Utilities.SerializeToBinary(combinedMessage);
            Dynamic_EconomyMain.nexusAPI?.SendMessageToServer(ThisServer.ServerID, serializedMessage);
        }

        /// <summary>
        /// Must be called before the senders can skip this server or name it as the source.
        /// </summary>
        public static void SetServerData(NexusAPI.Server server)
        {
            ThisServer = server;
        }
    }

}
