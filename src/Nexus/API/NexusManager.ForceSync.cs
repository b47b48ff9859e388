/*
 * Mirrors the whole Dynamic_Economy storage folder between Nexus servers. ForceSync zips the
 * folder into the temp directory and sends the bytes to every other server as a ForceSync message.
 * HandleForceSync, reached from the message dispatcher, writes a received archive to its own temp
 * file and checks that every entry stays inside the folder. It then deletes the folder, extracts
 * the archive and reloads the plugin through a Torch command. The _isUpdatingForce flag is shared
 * by both directions: while it is set, a new send returns and an incoming archive is dropped.
 */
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
        #region Force Sync Folder Management
        // Getter for the Dynamic_Economy folder path
        private static string DynamicEconomyFolderPath => Path.Combine(_storagePath, "Dynamic_Economy");

        /// <summary>
        /// Exceptions from deleting the old zip or creating the new one are not caught here; they
        /// reach the caller, and finally still clears the flag.
        /// </summary>
        public static void ForceSync()
        {
            if (_isUpdatingForce)
                return;

            _isUpdatingForce = true;
            try
            {
                // The name is fixed, so the existing file is removed first, since
                // CreateFromDirectory throws if the destination already exists.
                string zipFilePath = Path.Combine(Path.GetTempPath(), "Dynamic_Economy.zip");

                if (File.Exists(zipFilePath))
                {
                    File.Delete(zipFilePath); // Usuwanie istniejącego pliku ZIP
                }

                // Tworzenie archiwum ZIP dla folderu Dynamic_Economy
                ZipFile.CreateFromDirectory(DynamicEconomyFolderPath, zipFilePath);
                Log.Info("Created ZIP archive for Dynamic_Economy folder.");

                int attempt = 0;
                // With MaxAttempts 3, attempts 0 and 1 sleep 100 ms after an IOException, and
                // attempt 2 logs the error instead.
                while (attempt < MaxAttempts)
                {
                    try
                    {
                        byte[] zipData = File.ReadAllBytes(zipFilePath);

                        NexusMessage zipMessage = new NexusMessage
                        {
                            Type = NexusMessage.MessageType.ForceSync,
                            ForceSync = zipData
                        };

                        byte[] serializedMessage = MyAPIGateway.Utilities.SerializeToBinary(zipMessage);

                        List<NexusAPI.Server> allServers = NexusAPI.GetAllServers();
                        foreach (var server in allServers)
                        {
                            // If ThisServer is null, no ServerID matches it, so the message goes
                            // to every listed server.
                            if (server.ServerID != ThisServer?.ServerID) // Nie wysyłamy do siebie
                            {
                                Dynamic_EconomyMain.nexusAPI?.SendMessageToServer(server.ServerID, serializedMessage);
                            }
                        }
                        Log.Info("Successfully sent Dynamic_Economy folder sync request.");
                        // Leaves through finally, which clears the flag.
                        return;
                    }
                    catch (IOException ex)
                    {
                        if (attempt == MaxAttempts - 1)
                        {
                            Log.Error(ex, "Error occurred during the serialization or sending of the Dynamic_Economy folder.");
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
                _isUpdatingForce = false;
            }
        }

        private static void HandleForceSync(NexusMessage message)
        {
            // A null message or payload is ignored, as is any archive arriving while this server
            // is already syncing.
            if (_isUpdatingForce || message?.ForceSync == null)
                return;

            _isUpdatingForce = true;
            try
            {
                try
                {
                    string zipFilePath = Path.Combine(Path.GetTempPath(), "ReceivedDynamic_Economy.zip");
                    File.WriteAllBytes(zipFilePath, message.ForceSync);

                    // Make sure every archive entry ends up inside the target folder before touching it
                    EnsureZipEntriesStayInside(zipFilePath, DynamicEconomyFolderPath);

                    // Usuwanie rekurencyjne folderu Dynamic_Economy
                    if (Directory.Exists(DynamicEconomyFolderPath))
                    {
                        // The old folder is removed first, because ExtractToDirectory throws when
                        // a file it would create already exists.
                        DeleteDirectoryRecursively(DynamicEconomyFolderPath);
                    }

                    // Rozpakowywanie archiwum ZIP
                    ZipFile.ExtractToDirectory(zipFilePath, DynamicEconomyFolderPath);
                    Log.Info("Successfully updated Dynamic_Economy folder from another server.");

                    // Runs only after extraction succeeds, so the plugin reloads with the new
                    // files.
                    RestartSystem();
                }
                catch (IOException ex)
                {
                    // Only IOException is caught here, including the one thrown for an entry
                    // outside the folder, in which case nothing has been deleted yet. Other
                    // exceptions reach the catch in HandleNexusMessage.
                    Log.Error(ex, "Error updating Dynamic_Economy folder from another server.");
                }
            }
            finally
            {
                _isUpdatingForce = false;
            }
        }
        /// <summary>
        /// basePath always ends in exactly one separator, e.g. "C:\S\Dynamic_Economy\". An entry
        /// "../x.txt" resolves to "C:\S\x.txt" and fails the prefix test, and so does a sibling
        /// such as "Dynamic_Economy2", which the trailing separator keeps from matching.
        /// </summary>
        private static void EnsureZipEntriesStayInside(string zipFilePath, string destinationDirectory)
        {
            string basePath = Path.GetFullPath(destinationDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string entryPath = Path.GetFullPath(Path.Combine(basePath, entry.FullName));
                    if (!entryPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException($"Archive entry '{entry.FullName}' lies outside the target folder.");
                    }
                }
            }
        }

        /// <summary>
        /// Subfolders are deleted deepest first, then the folder itself. A failed delete is retried
        /// once, and if the retry fails too its exception propagates.
        /// </summary>
        private static void DeleteDirectoryRecursively(string path)
        {
            foreach (var directory in Directory.GetDirectories(path))
            {
                DeleteDirectoryRecursively(directory); // Rekurencyjne usuwanie podfolderów
            }

            try
            {
                Directory.Delete(path, true); // true - rekurencyjne usuwanie
            }
            catch (IOException)
            {
                // Spróbuj raz jeszcze usunąć folder
                Directory.Delete(path, true); // Ponowna próba
            }
            catch (UnauthorizedAccessException)
            {
                // Spróbuj raz jeszcze usunąć folder
                Directory.Delete(path, true); // Ponowna próba
            }
        }

        /// <summary>
        /// Does nothing when there is no Torch instance or no CommandManager; otherwise it runs the
        /// reload command for the plugin named "Dynamic Economy".
        /// </summary>
        private static void RestartSystem()
        {
            ITorchBase torchInstance = TorchBase.Instance;
            if (torchInstance != null)
            {
                var commandManager = torchInstance.CurrentSession.Managers.GetManager<CommandManager>();
                commandManager?.HandleCommandFromServer("!reload \"Dynamic Economy\"");
            }
        }
        #endregion
    }

}
