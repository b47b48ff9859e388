using NLog;
using System;
using System.IO;
using System.IO.Compression;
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
        /// watchers ignore events, so files written from a received message are not sent back out.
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
        /// Milliseconds. Watcher events within 5000 ms of the last accepted event are dropped, even
        /// when they come from a different write.
        /// </summary>
        private const int FileChangeCooldown = 5000; // 5 sekund cooldown

        // Prevent multiple force syncs
        private static bool _isUpdatingForce = false;

        private static FileSystemWatcher _transactionFileWatcher;
        private static DateTime _lastTransactionFileChange = DateTime.MinValue;
        #endregion
    }
}
