using Torch.API;
using Torch.Commands;
using Sandbox.ModAPI;
using System;
using NLog;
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
        #region Exchange File Management
        // Getter for the path to the 'Exchange.dat' file
        private static string ExchangeFilePath => Path.Combine(_storagePath, "Dynamic_Economy", "Exchange", "Exchange.dat");

        // Method to initialize the watcher for the 'Exchange.dat' file
        public static void InitializeWatcher(string storagePath)
        {
            // Must run before any exchange or force-sync path, because those paths build on
            // _storagePath.
            _storagePath = storagePath;

            // Ustawienia watcher'a dla pliku 'Exchange.dat'
            _watcher = new FileSystemWatcher
            {
                Path = Path.Combine(_storagePath, "Dynamic_Economy", "Exchange"), // Directory to watch
                Filter = "Exchange.dat",  // Watch only 'Exchange.dat' file
                NotifyFilter = NotifyFilters.LastWrite // Watch for changes (LastWrite)
            };



            // Only Changed events are handled; a file replaced by rename or first created raises
            // no sync.
            _watcher.Changed += OnFileChanged; // Event for file change
            _watcher.EnableRaisingEvents = true;
        }

        // Method to handle file changes
        private static void OnFileChanged(object source, FileSystemEventArgs e)
        {
            // Sprawdzamy, czy upłynęło wystarczająco dużo czasu od ostatniej zmiany
            double sinceLastChange = (DateTime.Now - _lastFileChange).TotalMilliseconds;
            if (sinceLastChange < FileChangeCooldown)
            {
                _exchangeSendTimer.Change(sinceLastChange < DelayBetweenAttempts ? DelayBetweenAttempts : FileChangeCooldown, Timeout.Infinite);
                return;
            }

            // The timestamp moves forward even when the event is then skipped because of
            // _isUpdating. A local write that lands while a received file is applied is therefore
            // lost until the next change after the cooldown.
            _lastFileChange = DateTime.Now; // Zaktualizuj czas ostatniej zmiany

            if (_isUpdating)
                return;

            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                // The first event of a write can come before the writer has finished, so the
                // send waits DelayBetweenAttempts, for the events that follow too.
                // If the 'Exchange.dat' file changes, send it to other servers
                _exchangeSendTimer.Change(DelayBetweenAttempts, Timeout.Infinite);
            }
        }

        // Method to send the 'Exchange.dat' file to all servers
        public static void SendExchangeFileToAllServers()
        {
            // While a send runs, this server's own watcher events are ignored, so a read during
            // the send does not start a second send.
            _isUpdating = true;
            try
            {
                int attempt = 0;
                // Only IOException is retried, for example the file still being locked by its
                // writer. Any other exception leaves the method through finally without a log
                // entry.
                while (attempt < MaxAttempts)
                {
                    try
                    {
                        // Odczytujemy plik 'Exchange.dat'
                        byte[] exchangeFileData = File.ReadAllBytes(ExchangeFilePath);

                        // Tworzymy NexusMessage dla pliku 'Exchange.dat'
                        NexusMessage exchangeMessage = new NexusMessage
                        {
                            Type = NexusMessage.MessageType.ExchangeFile, // Używamy nowego typu wiadomości
                            ExchangeFile = exchangeFileData // Dodajemy plik do wiadomości
                        };

                        // Serializujemy wiadomość
                        byte[] serializedMessage = MyAPIGateway.Utilities.SerializeToBinary(exchangeMessage);

                        // Pobieramy wszystkie serwery poza lokalnym
                        List<NexusAPI.Server> allServers = NexusAPI.GetAllServers();
                        foreach (var server in allServers)
                        {
                            if (server.ServerID != ThisServer?.ServerID) // Nie wysyłamy do siebie
                            {
                                Dynamic_EconomyMain.nexusAPI?.SendMessageToServer(server.ServerID, serializedMessage);
                            }
                        }
                        // Success means the messages were handed to the Nexus API, not that the
                        // peers received them.
                        return; // Jeśli operacja zakończyła się sukcesem, wychodzimy z pętli
                    }
                    catch (IOException ex)
                    {
                        if (attempt == MaxAttempts - 1)
                        {
                            Log.Error(ex, "Error occurred during the serialization or sending of the Exchange.dat file.");
                        }
                        else
                        {
                            Thread.Sleep(DelayBetweenAttempts); // Poczekaj przed ponowną próbą
                        }
                    }
                    attempt++;
                }
            }
            finally
            {
                _isUpdating = false;
            }
        }

        // Method to handle receiving the 'Exchange.dat' file
        private static void HandleExchangeFile(NexusMessage message)
        {
            // The watcher is paused while the received file is written: the event of the write
            // arrives after the flag is cleared, and would send the file straight back to every
            // server.
            _isUpdating = true;
            _watcher.EnableRaisingEvents = false;
            try
            {
                // Sprawdzamy, czy lokalny plik 'Exchange.dat' różni się od otrzymanego
                byte[] localExchangeFileData = File.Exists(ExchangeFilePath) ? File.ReadAllBytes(ExchangeFilePath) : null;
                // Identical content is not rewritten, which avoids a pointless watcher event. A
                // null ExchangeFile makes SequenceEqual throw, and that ends up in the
                // HandleNexusMessage catch.
                if (localExchangeFileData == null || !localExchangeFileData.SequenceEqual(message.ExchangeFile))
                {
                    int attempt = 0;
                    while (attempt < MaxAttempts)
                    {
                        try
                        {
                            // Jeśli plik jest różny, aktualizujemy go
                            File.WriteAllBytes(ExchangeFilePath, message.ExchangeFile);
                            Log.Info("Successfully updated Exchange.dat from another server.");
                            return;
                        }
                        catch (IOException ex)
                        {
                            if (attempt == MaxAttempts - 1)
                            {
                                Log.Error(ex, "Error updating Exchange.dat from another server.");
                            }
                            else
                            {
                                Thread.Sleep(DelayBetweenAttempts); // Poczekaj przed ponowną próbą
                            }
                        }
                        attempt++;
                    }
                }
            }
            finally
            {
                _watcher.EnableRaisingEvents = true;
                _isUpdating = false;
            }
        }
        #endregion
    }

}
