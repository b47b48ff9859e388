using NLog;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Sandbox.ModAPI;
using Torch.API;
using Torch.Commands;
using Torch.API.Managers;
using Dynamic_Economy.Nexus;
using Dynamic_Economy.Utils;

namespace Nexus.API
{
    public static partial class NexusManager
    {
        /// <summary>
        /// One logger shared by every part of the partial NexusManager class.
        /// </summary>
        public static readonly Logger Log = LogManager.GetCurrentClassLogger();

        #region Private Fields
        private static NexusAPI.Server LobbyServer;
        /// <summary>
        /// Set by SetServerData; until then every "skip self" comparison matches nothing.
        /// </summary>
        private static NexusAPI.Server ThisServer;

        private static FileSystemWatcher _watcher;
        private static string _storagePath;

        /// <summary>
        /// Shared by the exchange and transaction paths: while either sends or applies data, both
        /// watchers ignore events. Applying also pauses the watcher of what is written, since the
        /// events of that write arrive after the flag is cleared.
        /// </summary>
        private static bool _isUpdating = false;
        /// <summary>
        /// Each retried step gets MaxAttempts tries with DelayBetweenAttempts milliseconds between
        /// them, so at most two waits of 100 ms.
        /// </summary>
        private const int MaxAttempts = 3;
        private const int DelayBetweenAttempts = 100;

        // Dodanie pola do przechowywania czasu ostatniej zmiany
        private static DateTime _lastFileChange = DateTime.MinValue;
        /// <summary>
        /// Milliseconds. A watcher event within 5000 ms of the last accepted event, even from a
        /// different write, is not sent at once: it goes with the send of that event when it comes
        /// within DelayBetweenAttempts of it, else 5000 ms after it when no later event comes.
        /// </summary>
        private const int FileChangeCooldown = 5000; // 5 sekund cooldown
        private static readonly Timer _exchangeSendTimer = new Timer(_ => { if (!_isUpdating) SendExchangeFileToAllServers(); });
        private static readonly Timer _transactionSendTimer = new Timer(_ => { if (!_isUpdating) SendTransactionFolderToAllServers(); });

        // Prevent multiple force syncs
        private static bool _isUpdatingForce = false;

        private static FileSystemWatcher _transactionFileWatcher;
        private static DateTime _lastTransactionFileChange = DateTime.MinValue;
        #endregion
    }
}
