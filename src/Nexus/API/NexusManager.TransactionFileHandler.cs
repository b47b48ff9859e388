using Torch.API;
using Torch.Commands;
using Sandbox.ModAPI;
using System;
using NLog; // Import NLog
using System.Collections.Generic;
using System.IO;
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
using System.Threading;


namespace Nexus.API
{
    public static partial class NexusManager
    {
        #region Transaction Folder Management
        // Getter for the path to the 'TransactionFolder' folder
        private static string TransactionFolderPath => Path.Combine(_storagePath, "Dynamic_Economy", "TransactionHistory");

        // Method to initialize the watcher for the 'TransactionFolder' folder
        public static void InitializeTransactionFileWatcher(string storagePath)
        {
            // The folder must already exist; FileSystemWatcher throws when Path points to a
            // missing directory. The storagePath argument is not used here, so InitializeWatcher
            // must set _storagePath first.
            _transactionFileWatcher = new FileSystemWatcher
            {
                Path = TransactionFolderPath, // Directory to watch
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite // Watch for file name changes and writes
            };

            _transactionFileWatcher.Changed += OnTransactionFileChanged; // Event for folder change
            // Created and Deleted events reach the handler but are filtered out there, so only
            // changes to file content start a send.
            _transactionFileWatcher.Created += OnTransactionFileChanged; // Event for folder change
            _transactionFileWatcher.Deleted += OnTransactionFileChanged; // Event for folder change

            _transactionFileWatcher.EnableRaisingEvents = true;
        }

        // Method to handle the 'TransactionFolder' folder change
        private static void OnTransactionFileChanged(object source, FileSystemEventArgs e)
        {
            // This shares FileChangeCooldown with the exchange watcher but keeps its own
            // timestamp, so one path never blocks the other.
            double sinceLastChange = (DateTime.Now - _lastTransactionFileChange).TotalMilliseconds;
            if (sinceLastChange < FileChangeCooldown)
            {
                _transactionSendTimer.Change(sinceLastChange < DelayBetweenAttempts ? DelayBetweenAttempts : FileChangeCooldown, Timeout.Infinite);
                return;
            }

            _lastTransactionFileChange = DateTime.Now; // Update last change timestamp

            // This uses the same _isUpdating flag as the exchange path, so applying a received
            // Exchange.dat also hides transaction changes made at that moment.
            if (_isUpdating)
                return;

            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                // The first event of a write can come before the writer has finished, so the
                // send waits DelayBetweenAttempts, for the events that follow too.
                // If a file in the transaction folder changes, send the folder to other servers
                _transactionSendTimer.Change(DelayBetweenAttempts, Timeout.Infinite);
            }
        }

        // Method to send the 'TransactionFolder' folder to all servers
        public static void SendTransactionFolderToAllServers()
        {
            _isUpdating = true;
            try
            {
                string zipFilePath = Path.Combine(Path.GetTempPath(), "TransactionHistory.zip");

                if (File.Exists(zipFilePath))
                {
                    File.Delete(zipFilePath); // Delete existing zip file
                }

                // Create the zip archive
                ZipFile.CreateFromDirectory(TransactionFolderPath, zipFilePath);

                int attempt = 0;
                while (attempt < MaxAttempts)
                {
                    try
                    {
                        // Read the zip file
                        byte[] zipData = File.ReadAllBytes(zipFilePath);

                        // Create a NexusMessage for the folder (zipped version)
                        NexusMessage transactionMessage = new NexusMessage
                        {
                            Type = NexusMessage.MessageType.TransactionFile, // Use new message type
                            TransactionFile = zipData // Add zipped folder
                        };

                        // Serialize the message
                        byte[] serializedMessage = MyAPIGateway.Utilities.SerializeToBinary(transactionMessage);

                        // Get all servers except the local one
                        List<NexusAPI.Server> allServers = NexusAPI.GetAllServers();
                        foreach (var server in allServers)
                        {
                            if (server.ServerID != ThisServer?.ServerID) // Do not send to itself
                            {
                                Dynamic_EconomyMain.nexusAPI?.SendMessageToServer(server.ServerID, serializedMessage);
                            }
                        }
                        return; // If operation was successful, exit the loop
                    }
                    catch (IOException ex)
                    {
                        if (attempt == MaxAttempts - 1)
                        {
                            Log.Error(ex, "Error occurred during the serialization or sending of the TransactionHistory folder.");
                        }
                        else
                        {
                            Thread.Sleep(DelayBetweenAttempts); // Wait before retrying
                        }
                    }
                    attempt++;
                }
            }
            catch (IOException ex)
            {
                // The folder cannot be zipped while a file in it is still open. This runs on a
                // timer's thread, where an exception would end the server process.
                Log.Error(ex, "Error occurred while zipping the TransactionHistory folder.");
            }
            finally
            {
                _isUpdating = false;
            }
        }

        // Method to handle receiving the 'TransactionFolder' folder
        private static void HandleTransactionFolder(NexusMessage message)
        {
            // The watcher is paused while the folder is replaced: the events of the extraction
            // arrive after the flag is cleared, and the watcher has to be bound to the new folder.
            _isUpdating = true;
            if (_transactionFileWatcher != null) _transactionFileWatcher.EnableRaisingEvents = false;
            try
            {
                try
                {
                    // Extract the zipped folder data
                    string zipFilePath = Path.Combine(Path.GetTempPath(), "ReceivedTransactionHistory.zip");
                    File.WriteAllBytes(zipFilePath, message.TransactionFile);

                    // Make sure every archive entry ends up inside the target folder before touching it
                    EnsureZipEntriesStayInside(zipFilePath, TransactionFolderPath);

                    // Delete the old folder and extract the new one
                    if (Directory.Exists(TransactionFolderPath))
                    {
                        // Unlike the force-sync path, this delete is not retried; a locked file
                        // throws an IOException that is logged, and the folder may then be left
                        // half deleted.
                        Directory.Delete(TransactionFolderPath, recursive: true); // Rekurencyjne usuwanie
                    }
                    ZipFile.ExtractToDirectory(zipFilePath, TransactionFolderPath);
                    Log.Info("Successfully updated TransactionHistory from another server.");
                }
                catch (IOException ex)
                {
                    Log.Error(ex, "Error updating TransactionHistory from another server.");
                }
            }
            finally
            {
                if (_transactionFileWatcher != null && Directory.Exists(TransactionFolderPath)) _transactionFileWatcher.EnableRaisingEvents = true;
                _isUpdating = false;
            }
        }

        #endregion
    }
}
