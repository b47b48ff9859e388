/*
 * Raises or lowers the prices of stored player offers at intervals, from the balance between
 * recorded purchases and offered quantities of each item. Each run reloads the purchase log, sums
 * purchases and offered quantities per item name, and appends the difference to that item's queue
 * of past differences. It then picks a factor from that queue and writes the new prices through
 * OfferUtilities.UpdateOffer. The queues are kept between runs through
 * TransactionHistoryUtilities, so its Initialize must have run before this class is constructed. A
 * background loop repeats the run at the configured interval until it is stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dynamic_Economy.Config;
using Newtonsoft.Json;
using NLog;
using VRageMath;

namespace Dynamic_Economy.Utils
{
    public class PriceAdjustmentUtilities
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly Dynamic_EconomyConfig _config;
        /// <summary>
        /// Replaced on each run from the file; it keeps the previous run's contents when the file
        /// is missing or cannot be read.
        /// </summary>
        private List<Transaction> _transactionHistories;
        /// <summary>
        /// Holds the source of the most recently started loop only, and StopPriceAdjustmentLoop
        /// cancels that one, so stop the loop before starting it again.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private readonly object _transactionHistoryLock = new object();
        private readonly string _transactionHistoryFilePath;
        /// <summary>
        /// Per item name, the demand minus supply values of past runs, oldest first; they are
        /// loaded at construction and saved at the end of every run.
        /// </summary>
        private Dictionary<string, Queue<int>> _demandSupplyDifferences;
        public PriceAdjustmentUtilities(Dynamic_EconomyConfig config, string storagePath)
        {
            _config = config;
            var transactionHistoryPath = Path.Combine(storagePath, "Dynamic_Economy", "TransactionHistory");
            _transactionHistoryFilePath = Path.Combine(transactionHistoryPath, "AllTransactions.json");
            _transactionHistories = new List<Transaction>();
            // Uses the path that TransactionHistoryUtilities.Initialize sets; while that path is
            // null, File.Exists returns false and the queues start empty.
            _demandSupplyDifferences = TransactionHistoryUtilities.LoadDemandSupplyDifferences();
            LoggerHelper.DebugLog(Log, _config, $"PRICEADJUSTMENT(): Initialized with configuration and storage path: {_transactionHistoryFilePath}.");
        }
        public async Task AdjustPricesAsync()
        {
            LoggerHelper.DebugLog(Log, _config, "ADJUSTPRICES(): Beginning price adjustment.");
            if (!_config.IsPriceAdjustmentEnabled)
            {
                return;
            }

            try
            {
                await LoadTransactionHistoriesAsync();
                // The prices in allOffers are the ones changed and saved below; the second read
                // inside the lock only feeds the supply sums.
                var allOffers = OfferUtilities.GetAllOffers();
                LoggerHelper.DebugLog(Log, _config, $"ADJUSTPRICES(): Loaded {allOffers.Count} offers for price adjustment.");

                lock (_transactionHistoryLock)
                {
                    var actualOffers = OfferUtilities.GetAllOffers();
                    var itemOfferSummary = actualOffers.GroupBy(o => o.ItemName).Select(g => new { ItemName = g.Key, Offered = g.Sum(o => o.Quantity) }).ToDictionary(o => o.ItemName, o => o.Offered);

                    // Purchased sums every transaction in the loaded history, not only those since
                    // the last run. Items with no transaction get no summary, so their prices are
                    // never adjusted.
                    var itemTransactionSummary = _transactionHistories.GroupBy(t => t.ItemName).Select(g => new { ItemName = g.Key, Purchased = g.Sum(t => t.Quantity) });

                    foreach (var summary in itemTransactionSummary)
                    {
                        var totalOffersForItem = itemOfferSummary.ContainsKey(summary.ItemName) ? itemOfferSummary[summary.ItemName] : 0;
                        LoggerHelper.DebugLog(Log, _config, $"ADJUSTPRICES(): Adjusting price for {summary.ItemName}. Current Purchased: {summary.Purchased}, Offered: {totalOffersForItem}.");

                        // Positive means more units were bought than are on offer, and negative
                        // means the reverse; for example, 30 purchased against 50 offered gives
                        // -20.
                        var demandSupplyDifference = summary.Purchased - totalOffersForItem;
                        if (!_demandSupplyDifferences.ContainsKey(summary.ItemName))
                        {
                            _demandSupplyDifferences[summary.ItemName] = new Queue<int>();
                        }
                        _demandSupplyDifferences[summary.ItemName].Enqueue(demandSupplyDifference);
                        int numCycles = _config.ConsistentOversupplyCycles;
                        var historyQueue = _demandSupplyDifferences[summary.ItemName];
                        double priceAdjustmentFactor;
                        // With ConsistentOversupplyCycles 3 and queued values -20, -5, -1, all are
                        // negative, so the price drops once more and the queue restarts empty.
                        // With -20, -5, +4 instead, the count reaches 3 but not all values are
                        // negative, so the oldest one is dropped and the price stays as it is this
                        // run. Below that count, the sign of this run's difference alone decides,
                        // and zero changes nothing.
                        if (historyQueue.Count >= numCycles && historyQueue.All(h => h < 0))
                        {
                            priceAdjustmentFactor = 1.0 - _config.DecreasePriceFactorPercentage / 100.0;
                            historyQueue.Clear();
                        }
                        else if (historyQueue.Count >= numCycles)
                        {
                            historyQueue.Dequeue();
                            continue; // Skip the rest of the loop to check the next summary
                        }
                        else if (demandSupplyDifference > 0)
                        {
                            priceAdjustmentFactor = 1.0 + _config.IncreasePriceFactorPercentage / 100.0;
                        }
                        else if (demandSupplyDifference < 0)
                        {
                            priceAdjustmentFactor = 1.0 - _config.DecreasePriceFactorPercentage / 100.0;
                        }
                        else
                        {
                            continue; // Skip the rest of the loop to check the next summary
                        }
                        // Prices change on the list read before the lock; UpdateOffer then rereads
                        // the seller's file for each offer and copies the new price along with
                        // ItemName, Quantity and DefinitionId.
                        var offers = allOffers.Where(o => o.ItemName == summary.ItemName).ToList();
                        foreach (var offer in offers)
                        {
                            var oldPrice = offer.Price;
                            offer.Price *= priceAdjustmentFactor;
                            OfferUtilities.UpdateOffer(offer.SellerId, offer);
                            LoggerHelper.DebugLog(Log, _config, $"ADJUSTPRICES(): Updated price for {summary.ItemName} from {oldPrice} to {offer.Price} (adjusted by {priceAdjustmentFactor}).");
                        }
                    }

                    // Saved once after all items are done, so a run that throws before this point
                    // keeps its queue changes only in memory.
                    TransactionHistoryUtilities.SaveDemandSupplyDifferences(_demandSupplyDifferences);
                }

                // The chat notice is sent after every run that completes, even when no price
                // changed.
                Dynamic_EconomyMain.ChatManager.SendMessageAsOther("MARKET", "Market prices have been updated based on supply and demand.", Color.Green, 0, "White");
                LoggerHelper.DebugLog(Log, _config, "ADJUSTPRICES(): Completed price adjustment.");
            }
            catch (Exception ex)
            {
                LoggerHelper.DebugLog(Log, _config, "ADJUSTPRICES(): Error during price adjustment:", ex);
            }
        }

        /// <summary>
        /// Runs the first adjustment at once and then waits the interval between runs. The interval
        /// is read again before each wait, so a changed PriceUpdateIntervalInMinutes applies from
        /// the next wait on. The task is not awaited, and AdjustPricesAsync catches its own errors,
        /// so one failed run does not end the loop.
        /// </summary>
        public void StartPriceAdjustmentLoop()
        {
            LoggerHelper.DebugLog(Log, _config, $"STARTPRICEADJUSTMENTLOOP(): Starting price adjustment loop with interval: {_config.PriceUpdateIntervalInMinutes} minutes.");
            // Each loop keeps its own token, so a loop stopped and replaced by a new one still ends.
            var cancellationTokenSource = _cancellationTokenSource = new CancellationTokenSource();
            Task.Run(async () =>
            {
                while (!cancellationTokenSource.IsCancellationRequested)
                {
                    await AdjustPricesAsync();
                    try
                    {
                        // Cancelling interrupts this wait; the exception is caught, and the while
                        // check then ends the loop.
                        await Task.Delay(TimeSpan.FromMinutes(_config.PriceUpdateIntervalInMinutes), cancellationTokenSource.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        LoggerHelper.DebugLog(Log, _config, "Price adjustment loop cancelled.");
                    }
                    catch (Exception ex)
                    {
                        LoggerHelper.DebugLog(Log, _config, "Error in price adjustment loop.", ex);
                    }
                }
            });
        }
        public void StopPriceAdjustmentLoop()
        {
            LoggerHelper.DebugLog(Log, _config, "STOPPRICEADJUSTMENTLOOP(): Stopping price adjustment loop.");
            _cancellationTokenSource?.Cancel();
        }




        /// <summary>
        /// Reads the same AllTransactions.json that TransactionHistoryUtilities writes, found under
        /// the same storage root.
        /// </summary>
        private async Task LoadTransactionHistoriesAsync()
        {
            LoggerHelper.DebugLog(Log, _config, "LOADTRANSACTIONHISTORIES(): Loading transaction histories.");
            if (File.Exists(_transactionHistoryFilePath))
            {
                try
                {
                    using (var reader = new StreamReader(_transactionHistoryFilePath))
                    {
                        string serializedData = await reader.ReadToEndAsync();
                        // The lock is released before the count is logged. A file holding "null"
                        // reads as no purchases.
                        lock (_transactionHistoryLock) { _transactionHistories = JsonConvert.DeserializeObject<List<Transaction>>(serializedData) ?? new List<Transaction>(); }
                        LoggerHelper.DebugLog(Log, _config, $"LOADTRANSACTIONHISTORIES(): Successfully loaded {_transactionHistories.Count} transaction histories.");
                    }
                }
                catch (Exception ex)
                {
                    LoggerHelper.DebugLog(Log, _config, "LOADTRANSACTIONHISTORIES(): Error loading transaction histories.", ex);
                }
            }
            else
            {
                LoggerHelper.DebugLog(Log, _config, "LOADTRANSACTIONHISTORIES(): Transaction history file does not exist.");
            }
        }
    }
}
