/*
 * Keeps market offers as JSON files on disk: each seller's offers sit in a file named by the
 * seller's steamId under Offers, and all exchange offers share one Exchange.dat. Every change
 * reads the whole list, edits it in memory and writes the whole list back, so no offer list is
 * kept in memory between calls. A new offer's ID is one above the largest ID already stored, and
 * player offers and exchange offers are numbered apart. Initialize must run first, because it sets
 * the storage root that every path is built from and loads the configuration that AdjustOfferPrice
 * reads. Most failures are logged and turned into an empty list, a null result or no change rather
 * than thrown.
 */
using Dynamic_Economy.Config;
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torch;

namespace Dynamic_Economy.Utils
{
    public static class OfferUtilities
    {
        /// <summary>
        /// Root folder set by Initialize; it stays null until then, and every path below is
        /// combined from it.
        /// </summary>
        private static string StoragePath;

        public static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only by LoadConfig and read by AdjustOfferPrice, which checks for the null it holds
        /// before LoadConfig has run.
        /// </summary>
        private static Dynamic_EconomyConfig _config;


        /// <summary>
        /// Must be called before any other member; the root is stored before LoadConfig runs
        /// because LoadConfig builds its path from StoragePath.
        /// </summary>
        public static void Initialize(string storagePath)
        {
            StoragePath = storagePath;
            LoadConfig();
        }

        /// <summary>
        /// Can be called again to reread the file; a missing file and a failed load both fall back
        /// to a new default configuration.
        /// </summary>
        public static void LoadConfig()
        {
            try
            {
                string configPath = Path.Combine(StoragePath, "Dynamic_Economy", "Config", "Dynamic_EconomyConfig.cfg");

                if (File.Exists(configPath))
                {
                    _config = Persistent<Dynamic_EconomyConfig>.Load(configPath).Data;
                }
                else
                {
                    _config = new Dynamic_EconomyConfig();
                    Log.Warn("Config file not found. Using default configuration.");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error loading configuration.");
                _config = new Dynamic_EconomyConfig(); // Fallback to default configuration
            }
        }

        /// <summary>
        /// Gives the offer a new ID and appends it to the seller's file, creating the Offers folder
        /// on first use. The ID is one above the largest one in any player's file: with IDs 3 and 7
        /// stored the new offer gets 8, and with no offers it gets 1. Deleting the offer with the
        /// largest ID frees that number for the next offer. The passed offer is changed in place,
        /// so the caller sees the assigned ID.
        /// </summary>
        public static void SavePlayerOffer(ulong steamId, Offer offer)
        {
            try
            {
                string baseFolder = Path.Combine(StoragePath, "Dynamic_Economy");
                string offerFolder = Path.Combine(baseFolder, "Offers");
                Directory.CreateDirectory(offerFolder);

                var allOffers = GetAllOffers();
                offer.OfferId = allOffers.Any() ? allOffers.Max(o => o.OfferId) + 1 : 1;

                // Reads the seller's current list before adding, so the write below replaces the
                // file with old offers plus the new one rather than only the new one. The file is
                // read here without the fallbacks of GetOffersForPlayer, so a file that cannot be
                // read or parsed fails the save instead of being replaced by the new offer alone.
                string filePath = Path.Combine(offerFolder, $"{steamId}.dat");
                var allPlayerOffers = File.Exists(filePath) ? JsonConvert.DeserializeObject<List<Offer>>(File.ReadAllText(filePath)) ?? new List<Offer>() : new List<Offer>();
                allPlayerOffers.Add(offer);

                File.WriteAllText(filePath, SerializeOffers(allPlayerOffers));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error saving player offer.");
            }
        }
        /// <summary>
        /// Returns the offers in the seller's file, or an empty list when there is no such file.
        /// The pattern is an exact file name, so at most one file matches. If the Offers folder
        /// itself is missing, GetFiles throws, and the catch logs an error and returns an empty
        /// list.
        /// </summary>
        public static List<Offer> GetOffersForPlayer(ulong steamId)
        {
            try
            {
                string baseFolder = Path.Combine(StoragePath, "Dynamic_Economy");
                string offerFolder = Path.Combine(baseFolder, "Offers");
                string[] files = Directory.GetFiles(offerFolder, $"{steamId}.dat");

                var offers = new List<Offer>();
                foreach (var file in files)
                {
                    string content = File.ReadAllText(file);
                    offers.AddRange(DeserializeOffers(content));
                }
                return offers;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error retrieving offers for player {steamId}.");
                return new List<Offer>();
            }
        }

        /// <summary>
        /// Merges the offer lists of the files matching *.dat in the Offers folder, in the order
        /// GetFiles returns them. A file that cannot be parsed adds nothing, through
        /// DeserializeOffers. A missing folder or a read failure logs an error and returns an empty
        /// list, which SavePlayerOffer then reads as no stored IDs.
        /// </summary>
        public static List<Offer> GetAllOffers()
        {
            try
            {
                string baseFolder = Path.Combine(StoragePath, "Dynamic_Economy");
                string offerFolder = Path.Combine(baseFolder, "Offers");
                string[] files = Directory.GetFiles(offerFolder, "*.dat");

                var allOffers = new List<Offer>();
                foreach (var file in files)
                {
                    string content = File.ReadAllText(file);
                    allOffers.AddRange(DeserializeOffers(content));
                }
                return allOffers;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error retrieving all offers.");
                return new List<Offer>();
            }
        }

        /// <summary>
        /// Searches the offers of all players and returns the first one with the ID, or null when
        /// none matches; every offer file is read on each call.
        /// </summary>
        public static Offer LoadOfferById(int offerId)
        {
            try
            {
                var allOffers = GetAllOffers();
                var offer = allOffers.FirstOrDefault(o => o.OfferId == offerId);

                if (offer == null)
                {
                    Log.Warn($"Offer with ID {offerId} not found.");
                }

                return offer;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error loading offer by ID {offerId}.");
                return null;
            }
        }

        /// <summary>
        /// Looks for the offer by ID in the given seller's file only, copies ItemName, Price,
        /// Quantity and DefinitionId onto it and rewrites that file. Fields such as ItemsSold,
        /// ItemsBought and SellerId keep their stored values, and an offer filed under another
        /// steamId is not found.
        /// </summary>
        public static void UpdateOffer(ulong steamId, Offer updatedOffer)
        {
            try
            {
                var playerOffers = GetOffersForPlayer(steamId);
                var existingOffer = playerOffers.FirstOrDefault(o => o.OfferId == updatedOffer.OfferId);

                if (existingOffer != null)
                {
                    existingOffer.ItemName = updatedOffer.ItemName;
                    existingOffer.Price = updatedOffer.Price;
                    existingOffer.Quantity = updatedOffer.Quantity;
                    existingOffer.DefinitionId = updatedOffer.DefinitionId;

                    SaveAllOffersForPlayer(steamId, playerOffers);
                }
                else
                {
                    Log.Error($"Offer with ID {updatedOffer.OfferId} not found for user {steamId}. Cannot update non-existing offer.");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"An error occurred while updating offer with ID {updatedOffer.OfferId} for user {steamId}.");
            }
        }



        /// <summary>
        /// Removes the offer only when it is in the given player's file and its SellerId equals
        /// that player; otherwise the file is left unchanged and an error is logged.
        /// </summary>
        public static void DeleteOffer(ulong steamId, int offerId)
        {
            try
            {
                var playerOffers = GetOffersForPlayer(steamId);
                var offerToDelete = playerOffers.FirstOrDefault(o => o.OfferId == offerId);

                if (offerToDelete != null && offerToDelete.SellerId == steamId)
                {
                    playerOffers.Remove(offerToDelete);

                    SaveAllOffersForPlayer(steamId, playerOffers);
                }
                else
                {
                    Log.Error($"Offer with ID {offerId} not found or not owned by user {steamId}. Cannot delete.");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error deleting offer with ID {offerId} for user {steamId}.");
            }
        }


        /// <summary>
        /// Finds the offer across all files, checks its seller, gives its items back through
        /// AddItemToPlayer, and removes it from the seller's file only after that call succeeds. A
        /// failed item return leaves the offer stored and returns null. The returned offer is the
        /// copy loaded before removal, so the caller still has its item name and quantity.
        /// </summary>
        public static Offer RevokeOfferAndReturnItems(ulong steamId, int offerId, MarketUtilities marketUtilities)
        {
            try
            {
                Offer offerToRevoke = LoadOfferById(offerId);

                if (offerToRevoke == null || offerToRevoke.SellerId != steamId)
                {
                    Log.Error($"Offer with ID {offerId} not found or not owned by user {steamId}. Cannot revoke.");
                    return null;
                }

                bool itemAdded = marketUtilities.AddItemToPlayer(steamId, offerToRevoke.ItemName, offerToRevoke.Quantity);

                if (!itemAdded)
                {
                    Log.Error($"Failed to return items to player {steamId} for revoked offer ID {offerId}.");
                    return null;
                }

                // The offer is looked up again in the seller's own file, because LoadOfferById
                // found it in a merged list that cannot be saved back per player.
                var playerOffers = GetOffersForPlayer(steamId);
                var offerInList = playerOffers.FirstOrDefault(o => o.OfferId == offerId);
                if (offerInList != null)
                {
                    playerOffers.Remove(offerInList);

                    SaveAllOffersForPlayer(steamId, playerOffers);
                }
                else
                {
                    Log.Error($"Offer with ID {offerId} not found in the list for user {steamId} during revocation.");
                }

                return offerToRevoke;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error revoking offer with ID {offerId} for user {steamId}.");
                return null;
            }
        }

        /// <summary>
        /// Overwrites the seller's file with exactly the given list, so an empty list leaves a file
        /// that holds an empty JSON array. It does not create the Offers folder; a missing folder
        /// makes the write fail, and that failure is only logged.
        /// </summary>
        public static void SaveAllOffersForPlayer(ulong steamId, List<Offer> offers)
        {
            try
            {
                string baseFolder = Path.Combine(StoragePath, "Dynamic_Economy");
                string offerFolder = Path.Combine(baseFolder, "Offers");
                string filePath = Path.Combine(offerFolder, $"{steamId}.dat");

                File.WriteAllText(filePath, SerializeOffers(offers));
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error saving all offers for player {steamId}.");
            }
        }




        /// <summary>
        /// On failure it returns an empty string, which callers write to the file as it is;
        /// DeserializeOffers later reads such a file as no offers.
        /// </summary>
        private static string SerializeOffers(List<Offer> offers)
        {
            try
            {
                return JsonConvert.SerializeObject(offers);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error serializing offers.");
                return "";
            }
        }

        /// <summary>
        /// An empty string or "null" in the file reads as no offers, so one such file does not
        /// empty the merged list of GetAllOffers.
        /// </summary>
        private static List<Offer> DeserializeOffers(string serializedOffers)
        {
            try
            {
                return JsonConvert.DeserializeObject<List<Offer>>(serializedOffers) ?? new List<Offer>();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error deserializing offers.");
                return new List<Offer>();
            }
        }

        /// <summary>
        /// All exchange offers share this one file, while player offers have one file per seller.
        /// </summary>
        private static string ExchangeFilePath => Path.Combine(StoragePath, "Dynamic_Economy", "Exchange", "Exchange.dat");
        /// <summary>
        /// Appends the offer to Exchange.dat with an ID one above the largest exchange ID. Exchange
        /// IDs are counted apart from player offer IDs, so the same number can exist in both. The
        /// folder is created first because the write needs it.
        /// </summary>
        public static void SaveExchangeOffer(ulong steamId, Offer offer)
        {
            try
            {
                string baseFolder = Path.Combine(StoragePath, "Dynamic_Economy");
                string exchangeFolder = Path.Combine(baseFolder, "Exchange");
                Directory.CreateDirectory(exchangeFolder);

                var allOffers = GetExchangeOffers() ?? new List<Offer>();
                offer.OfferId = allOffers.Any() ? allOffers.Max(o => o.OfferId) + 1 : 1;

                allOffers.Add(offer);
                File.WriteAllText(ExchangeFilePath, SerializeOffers(allOffers));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error saving exchange offer.");
            }
        }

        /// <summary>
        /// A missing file means there are no exchange offers yet; a file that cannot be read or
        /// parsed also reads as an empty list.
        /// </summary>
        public static List<Offer> GetExchangeOffers()
        {
            try
            {
                if (!File.Exists(ExchangeFilePath)) return new List<Offer>();

                string content = File.ReadAllText(ExchangeFilePath);
                return DeserializeOffers(content);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error retrieving exchange offers.");
                return new List<Offer>();
            }
        }

        public static Offer LoadOfferExchange(int offerId)
        {
            try
            {
                var allOffers = GetExchangeOffers();
                var offer = allOffers.FirstOrDefault(o => o.OfferId == offerId);

                if (offer == null)
                {
                    Log.Warn($"Offer with ID {offerId} not found.");
                }

                return offer;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error loading offer by ID {offerId}.");
                return null;
            }
        }

        /// <summary>
        /// Copies ItemName, Price, ItemsSold and ItemsBought onto the stored exchange offer and
        /// rewrites the whole file; unlike UpdateOffer, it copies the sale counters but not
        /// Quantity or DefinitionId.
        /// </summary>
        public static void UpdateExchangeOffer(Offer updatedOffer)
        {
            try
            {
                var allOffers = GetExchangeOffers();
                var existingOffer = allOffers.FirstOrDefault(o => o.OfferId == updatedOffer.OfferId);

                if (existingOffer != null)
                {
                    existingOffer.ItemName = updatedOffer.ItemName;
                    existingOffer.Price = updatedOffer.Price;
                    existingOffer.ItemsSold = updatedOffer.ItemsSold;
                    existingOffer.ItemsBought = updatedOffer.ItemsBought;
                    File.WriteAllText(ExchangeFilePath, SerializeOffers(allOffers));
                }
                else
                {
                    Log.Error($"Offer with ID {updatedOffer.OfferId} not found in exchange offers. Cannot update non-existing offer.");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error updating exchange offer with ID {updatedOffer.OfferId}.");
            }
        }

        /// <summary>
        /// Removes the first exchange offer with the ID and rewrites the file; when nothing
        /// matches, the file is left untouched.
        /// </summary>
        public static void DeleteExchangeOffer(int offerId)
        {
            try
            {
                var allOffers = GetExchangeOffers();
                var offerToDelete = allOffers.FirstOrDefault(o => o.OfferId == offerId);

                if (offerToDelete == null)
                {
                    Log.Error($"Offer with ID {offerId} not found in exchange offers. Cannot delete non-existing offer.");
                    return;
                }

                allOffers.Remove(offerToDelete);
                File.WriteAllText(ExchangeFilePath, SerializeOffers(allOffers));
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error deleting exchange offer with ID {offerId}.");
            }
        }


        /// <summary>
        /// Changes the offer's Price in memory from its sale and purchase counters and does not
        /// save it; UpdateExchangeOffer is the writer here that stores Price, ItemsSold and
        /// ItemsBought together. Each full Threshold of ItemsSold multiplies the price by the
        /// increase factor and is subtracted, and ItemsBought works the same way with the decrease
        /// factor, so remainders below Threshold carry over. With Threshold 10,
        /// IncreaseRatePercentage 5 and ItemsSold 25, the price is multiplied by 1.05 twice, about
        /// 1.1025 in all, and ItemsSold ends at 5.
        /// </summary>
        public static void AdjustOfferPrice(Offer offer)
        {
            if (offer == null)
            {
                Log.Error("AdjustOfferPrice received a null Offer.");
                return;
            }
            if (_config == null)
            {
                Log.Error("Dynamic_EconomyConfig _config is null.");
                return;
            }

            int threshold = _config.Threshold;
            // Percentages become multipliers: an IncreaseRatePercentage of 5 gives 1.05, and a
            // DecreaseRatePercentage of 5 gives 0.95.
            double increaseFactor = 1.0 + _config.IncreaseRatePercentage / 100.0;
            double decreaseFactor = 1.0 - _config.DecreaseRatePercentage / 100.0;

            // A Threshold of zero or less would never lower ItemsSold, so the loops below would
            // not end; the price is then left as it is.
            if (threshold <= 0)
            {
                Log.Error($"Threshold must be positive, but is {threshold}. The price is not adjusted.");
                return;
            }

            while (offer.ItemsSold >= threshold)
            {
                offer.Price *= increaseFactor;
                offer.ItemsSold -= threshold;
            }

            // Increase steps run before decrease steps; because both are multiplications, the
            // final price does not depend on that order, apart from rounding.
            while (offer.ItemsBought >= threshold)
            {
                offer.Price *= decreaseFactor;
                offer.ItemsBought -= threshold;
            }
        }






    }
}
