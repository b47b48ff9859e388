/*
 * Stores two JSON files in the TransactionHistory folder: the full purchase log, and the per-item
 * queues of demand minus supply used by price adjustment. Initialize creates the folder and sets
 * both paths, and it must run before any other member. Each purchase reads the whole log, appends
 * one entry and rewrites the file indented. A failed load of the log returns null, while a failed
 * load of the queues returns an empty dictionary.
 */
using Dynamic_Economy.Config;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;

namespace Dynamic_Economy.Utils
{
    public static class TransactionHistoryUtilities
    {
        private static string StoragePath;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private static string GeneralTransactionHistoryFilePath;
        private static string DemandSupplyDifferencesFilePath;

        public static void Initialize(string storagePath)
        {
            StoragePath = storagePath;
            string baseFolder = Path.Combine(storagePath, "Dynamic_Economy");
            string transactionHistoryFolder = Path.Combine(baseFolder, "TransactionHistory");

            Directory.CreateDirectory(transactionHistoryFolder);
            GeneralTransactionHistoryFilePath = Path.Combine(transactionHistoryFolder, "AllTransactions.json");
            DemandSupplyDifferencesFilePath = Path.Combine(transactionHistoryFolder, "DemandSupplyDifferences.json");
        }
        /// <summary>
        /// The record is stamped with local time, and the whole log file is rewritten on every
        /// purchase, so each write costs more as the log grows.
        /// </summary>
        public static void RegisterTransaction(ulong buyerId, string itemName, int quantity, double pricePerUnit)
        {
            var newTransaction = new Transaction
            {
                BuyerId = buyerId,
                ItemName = itemName,
                Quantity = quantity,
                PricePerUnit = pricePerUnit,
                TransactionTime = DateTime.Now
            };

            var existingTransactions = LoadTransactions();
            // A log that cannot be read is left as it is, not replaced by this purchase alone.
            if (existingTransactions == null) return;
            existingTransactions.Add(newTransaction);

            SaveTransactions(existingTransactions);
        }


        /// <summary>
        /// Overwrites the log with exactly the given list; errors are only logged, so callers
        /// cannot tell that a write failed.
        /// </summary>
        public static void SaveTransactions(List<Transaction> transactions)
        {
            try
            {
                string serializedData = JsonConvert.SerializeObject(transactions, Formatting.Indented);
                File.WriteAllText(GeneralTransactionHistoryFilePath, serializedData);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while saving transactions.");
            }
        }

        /// <summary>
        /// A missing file and a file holding null both give an empty list, while a read or parse
        /// failure gives null, which RegisterTransaction takes as a reason not to write.
        /// </summary>
        public static List<Transaction> LoadTransactions()
        {
            try
            {
                if (!File.Exists(GeneralTransactionHistoryFilePath))
                {
                    return new List<Transaction>();
                }

                var serializedData = File.ReadAllText(GeneralTransactionHistoryFilePath);
                var transactions = JsonConvert.DeserializeObject<List<Transaction>>(serializedData);

                return transactions ?? new List<Transaction>();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while loading transactions.");
                return null;
            }
        }
        /// <summary>
        /// Each queue is written as a JSON array with the oldest value first and reads back in the
        /// same order.
        /// </summary>
        public static void SaveDemandSupplyDifferences(Dictionary<string, Queue<int>> differences)
        {
            try
            {
                var serializedData = JsonConvert.SerializeObject(differences, Formatting.Indented);
                File.WriteAllText(DemandSupplyDifferencesFilePath, serializedData);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while saving demand-supply differences.");
            }
        }

        /// <summary>
        /// Unlike LoadTransactions, a failure here returns an empty dictionary, so every item's
        /// history restarts, and the next save overwrites the file that could not be read.
        /// </summary>
        public static Dictionary<string, Queue<int>> LoadDemandSupplyDifferences()
        {
            try
            {
                if (!File.Exists(DemandSupplyDifferencesFilePath))
                {
                    return new Dictionary<string, Queue<int>>();
                }

                var serializedData = File.ReadAllText(DemandSupplyDifferencesFilePath);
                var differences = JsonConvert.DeserializeObject<Dictionary<string, Queue<int>>>(serializedData);

                return differences ?? new Dictionary<string, Queue<int>>();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while loading demand-supply differences.");
                return new Dictionary<string, Queue<int>>();
            }
        }












    }
}
