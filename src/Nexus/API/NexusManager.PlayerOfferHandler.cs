using Torch.API;
using Torch.Commands;
using Sandbox.ModAPI;
using System;
using NLog; // Import NLog
using System.Collections.Generic;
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
        // Method to handle the received offer message
        private static void HandlePlayerOffersMessage(NexusMessage message)
        {
            // Sprawdzamy, czy dane oferty nie są puste
            if (message.PlayerOffers != null)
            {
                // Any failure while deserializing or saving is logged and the offer is dropped;
                // there is no retry.
                try
                {
                    // Deserializacja oferty
                    Offer offer = MyAPIGateway.Utilities.SerializeFromBinary<Offer>(message.PlayerOffers);

                    // Użyj LoggerHelper do logowania danych oferty
                    LoggerHelper.DebugLog(Log, Config,
                        $"Offer data: OfferId={offer.OfferId}, SellerId={offer.SellerId}, SellerNickname={offer.SellerNickname}, ItemName={offer.ItemName}, Quantity={offer.Quantity}, Price={offer.Price}, SellerIdentityId={offer.SellerIdentityId} ");

                    // Użyj LoggerHelper do logowania
                    LoggerHelper.DebugLog(Log, Config,
                        $"Deserialized offer from {offer.SellerNickname}. Attempting to save.");

                    // Save the deserialized offer using OfferUtilities
                    OfferUtilities.SavePlayerOffer(offer.SellerId, offer);

                    // Use LoggerHelper for final action logging
                    LoggerHelper.DebugLog(Log, Config,
                        $"Offer from {offer.SellerNickname} successfully saved.");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error occurred during deserialization or saving of the offer.");
                }
            }
            else
            {
                Log.Warn("Received an offer message, but the offer data is null.");
            }
        }

        // Method to send a message to all servers
        public static void SendOfferToAllServers(Offer offer)
        {
            // Unlike the other senders, this call sits outside the try, so an exception from
            // GetAllServers reaches the caller.
            List<NexusAPI.Server> allServers = NexusAPI.GetAllServers();

            if (allServers.Count == 0)
            {
                Log.Warn("SendOfferToAllServers: No servers available to send the offer.");
                return;
            }

            try
            {
                // Logowanie szczegółów oferty przed serializacją
                LoggerHelper.DebugLog(Log, Config,
                    $"Offer data: OfferId={offer.OfferId}, SellerId={offer.SellerId}, SellerNickname={offer.SellerNickname}, ItemName={offer.ItemName}, Quantity={offer.Quantity}, Price={offer.Price}, SellerIdentityId={offer.SellerIdentityId} ");

                // Serializowanie oferty na dane binarne
                byte[] serializedOffer = MyAPIGateway.Utilities.SerializeToBinary(offer);

                // Bezpośrednia konwersja serializacji oferty na Base64
                string base64Data = Convert.ToBase64String(serializedOffer);
                // The offer is logged in full as Base64, so a log with debug on holds every traded
                // offer.
                LoggerHelper.DebugLog(Log, Config, $"Serialized offer data (Base64): {base64Data}");

                // Wysłanie wiadomości Nexus do każdego serwera
                foreach (var server in allServers)
                {
                    // As in the other senders, a null ThisServer means no server is skipped; the
                    // message then names server 0 as its source.
                    if (server.ServerID != ThisServer?.ServerID) // Skip the source server
                    {
                        // Create a new Nexus message with the serialized offer data
                        NexusMessage message = new NexusMessage(ThisServer?.ServerID ?? 0, server.ServerID, serializedOffer, NexusMessage.MessageType.PlayerOffers);

                        // Serializacja wiadomości
                        byte[] serializedMessage = MyAPIGateway.Utilities.SerializeToBinary(message);

                        // Wysłanie wiadomości do serwera docelowego
                        Dynamic_EconomyMain.nexusAPI?.SendMessageToServer(server.ServerID, serializedMessage);
                        LoggerHelper.DebugLog(Log, Config, $"SendOfferToAllServers: Offer sent to server with ID: {server.ServerID}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error occurred during the serialization or sending of the offer.");
            }
        }

        // Obsługuje cofnięcie oferty
        private static void HandleRevokeOfferMessage(NexusMessage message)
        {
            try
            {
                // Revocation uses the same PlayerOffers field as a buy; only the message type
                // tells them apart.
                Offer revokedOffer = MyAPIGateway.Utilities.SerializeFromBinary<Offer>(message.PlayerOffers);
                ProcessRevokeOffer(revokedOffer);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error occurred during deserialization or processing of the revoke offer message.");
            }
        }

        // Przetworzenie oferty na podstawie otrzymanej wiadomości
        private static void ProcessRevokeOffer(Offer revokedOffer)
        {
            try
            {
                // Wczytaj ofertę
                Offer existingOffer = OfferUtilities.LoadOfferById(revokedOffer.OfferId);
                // A revoke for an unknown offer is only logged, so a duplicate revoke does no
                // harm.
                if (existingOffer == null)
                {
                    Log.Warn($"Offer with ID {revokedOffer.OfferId} not found.");
                    return;
                }

                // Sprawdź, czy oferta należy do użytkownika
                if (existingOffer.SellerId != revokedOffer.SellerId)
                {
                    Log.Warn($"Offer with ID {revokedOffer.OfferId} does not belong to the user trying to revoke it.");
                    return;
                }

                // Usuń ofertę
                OfferUtilities.DeleteOffer(existingOffer.SellerId, revokedOffer.OfferId);
                LoggerHelper.DebugLog(Log, Config, $"Offer with ID {revokedOffer.OfferId} was successfully revoked.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error processing revoke offer with ID {revokedOffer.OfferId}.");
            }
        }

        // Wyślij wiadomość o cofnięciu oferty do wszystkich serwerów
        public static void SendRevokeOfferToAllServers(Offer revokedOffer)
        {
            try
            {
                List<NexusAPI.Server> allServers = NexusAPI.GetAllServers();

                if (allServers.Count == 0)
                {
                    Log.Warn("SendRevokeOfferToAllServers: No servers available to send the revoked offer.");
                    return;
                }

                // Serializuj ofertę, która ma zostać cofnięta
                byte[] serializedOffer = MyAPIGateway.Utilities.SerializeToBinary(revokedOffer);

                // Stwórz wiadomość Nexus dla cofnięcia oferty
                NexusMessage combinedMessage = new NexusMessage
                {
                    Type = NexusMessage.MessageType.RevokeOffer,
                    PlayerOffers = serializedOffer
                };

                // Serializuj wiadomość
                byte[] serializedMessage = MyAPIGateway.Utilities.SerializeToBinary(combinedMessage);

                // Wyślij wiadomość do wszystkich serwerów
                foreach (var server in allServers)
                {
                    // As in the other senders, a null ThisServer means this server is not skipped
                    // and handles its own revoke, which then finds nothing to delete.
                    if (server.ServerID != ThisServer?.ServerID)
                    {
                        Dynamic_EconomyMain.nexusAPI?.SendMessageToServer(server.ServerID, serializedMessage);
                        LoggerHelper.DebugLog(Log, Config, $"SendRevokeOfferToAllServers: Revoked offer message sent to server with ID: {server.ServerID}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error occurred during the serialization or sending of the revoked offer.");
            }
        }
    }

}
