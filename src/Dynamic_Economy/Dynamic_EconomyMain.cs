/*
 * Sets up the market plugin under Torch and ties its parts to the server session. Init loads or
 * creates the configuration and the folder layout on disk, then builds the offer store, market
 * utilities, transaction history and price adjustment helper. It then publishes the instance,
 * subscribes to session changes and saves the configuration. When a session loads, item types are
 * reloaded, the Nexus connection is made, and file watchers and the price loop start; when it
 * unloads, the loop stops. Configuration edits go through UpdateConfig, which saves them and can
 * forward them to other servers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Controls;
using Dynamic_Economy.GUI;
using Torch;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Plugins;
using Torch.API.Session;
using Dynamic_Economy.Config;
using Dynamic_Economy.Nexus;
using Dynamic_Economy.Network;
using Dynamic_Economy.Utils;
using NLog;
using Nexus.API;
using Sandbox.ModAPI;
using Torch.Session;
using Torch.Managers;

namespace Dynamic_Economy
{
    /// <summary>
    /// Main plugin class for Dynamic_Economy.
    /// </summary>
    public class Dynamic_EconomyMain : TorchPluginBase, IWpfPlugin
    {
        /// <summary>
        /// Logger instance for this plugin.
        /// </summary>
        public static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// User interface for the plugin's configuration.
        /// </summary>
        private Dynamic_EconomyControl _control;
        /// <summary>
        /// Stores the plugin's configuration.
        /// </summary>
        private Persistent<Dynamic_EconomyConfig> _config;

        /// <summary>
        /// Public so the command module can reach it through its Plugin property. It is built in
        /// Init from the loaded configuration.
        /// </summary>
        public MarketUtilities _marketUtilities;
        private PriceAdjustmentUtilities _priceAdjustmentUtilities;

        private Dictionary<string, Tuple<string, string>> _itemMappings;

        /// <summary>
        /// This is only the file name; SetupConfig places the file in the Config subfolder of the
        /// plugin's storage folder.
        /// </summary>
        static readonly string CONFIG_FILE_NAME = "Dynamic_EconomyConfig.cfg";
        
        /// <summary>
        /// Set in ConnectNexus only when the Nexus plugin and its API type are found; otherwise it
        /// stays null.
        /// </summary>
        public static NexusAPI nexusAPI { get; private set; }

        private static readonly Guid NexusGUID = new Guid("28a12184-0422-43ba-a6e6-2e228611cca5");
        /// <summary>
        /// NexusInited records that the lookup finished, whatever its result. NexusInstalled is
        /// true only if the Nexus API type was found and patched.
        /// </summary>
        public static bool NexusInstalled { get; private set; } = false;
        public static bool NexusInited = false;
        
        /// <summary>
        /// Singleton instance of the Dynamic_EconomyMain class.
        /// </summary>
        public static Dynamic_EconomyMain Instance;
        
        /// <summary>
        /// Public accessor for the UI component of the plugin.
        /// </summary>
        public UserControl GetControl() => _control ?? (_control = new Dynamic_EconomyControl(this));

        /// <summary>
        /// Public accessor for the plugin's configuration.
        /// </summary>
        public Dynamic_EconomyConfig Config => _config.Data;
        
        /// <summary>
        /// Public accessor for the chat manager.
        /// </summary>
        public static IChatManagerServer ChatManager => TorchBase.Instance.CurrentSession.Managers.GetManager<IChatManagerServer>();

        /// <summary>
        /// Indicates whether the plugin's configuration should be reloaded or saved on server restart.
        /// </summary>
        public bool IsReloadable => true;

        /// <summary>
        /// Overriding the Init method from TorchPluginBase to provide custom initialization.
        /// </summary>
        /// <param name="torch">Torch base instance.</param>
        public override void Init(ITorchBase torch)
        {
            base.Init(torch);

            // The configuration is loaded first because the utilities below are built from its
            // Data object, and SetupConfig also creates the plugin's folders.
            _config = SetupConfig<Dynamic_EconomyConfig>(CONFIG_FILE_NAME, new Dynamic_EconomyConfig());
            
            OfferUtilities.Initialize(StoragePath); 
            // Both utilities get the same config object that UpdateConfig edits field by field, so
            // later edits reach them without rebuilding them.
            _marketUtilities = new MarketUtilities(_config.Data);
            // Item types are loaded here and loaded again when the session loads.
            _marketUtilities.LoadAvailableItemTypesAndSubtypes();
            TransactionHistoryUtilities.Initialize(StoragePath);
            _priceAdjustmentUtilities = new PriceAdjustmentUtilities(_config.Data, StoragePath);
            
            // Instance is set only after the utilities exist.
            Instance = this;
            
            var sessionManager = Torch.Managers.GetManager<TorchSessionManager>();
            // Without a session manager the plugin still initialises, but SessionChanged never
            // runs: no item mappings, Nexus connection, watchers or price loop.
            if (sessionManager != null) sessionManager.SessionStateChanged += SessionChanged;
            else Log.Warn($"No session manager loaded!");
            
            // Writing the configuration back also persists a default that SetupConfig created only
            // in memory after a failed load.
            Save();
        }

        /// <summary>
        /// Handling session state changes.
        /// </summary>
        /// <param name="session">Torch session instance.</param>
        /// <param name="state">Torch session state.</param>
        private void SessionChanged(ITorchSession session, TorchSessionState state)
        {
            // Only the Loaded and Unloading states are handled; other states are ignored.
            switch (state)
            {
                case TorchSessionState.Loaded:
                    Log.Info("Session Loaded!");
                    // This repeats Init's call on the same MarketUtilities instance.
                    _marketUtilities.LoadAvailableItemTypesAndSubtypes();
                    // The result is stored in the field, but nothing reads it.
                    _itemMappings = ItemMappingUtils.GenerateItemMappings();
                    _config.Data.UpdateItemMappings();
                    ConnectNexus();
                    // The offer watcher starts on every load. The transaction watcher and the
                    // price loop start only if adjustment is enabled at load time, and this method
                    // does not start them if adjustment is switched on later in the session.
                    NexusManager.InitializeWatcher(StoragePath);
                    if (Config.IsPriceAdjustmentEnabled)
                    {
                        _priceAdjustmentUtilities.StartPriceAdjustmentLoop();
                        NexusManager.InitializeTransactionFileWatcher(StoragePath);
                    }

                    // The object is built from the current config and is not kept in a field.
                    new GUI_Communication(Config);
                    break;
                case TorchSessionState.Unloading:
                    Log.Info("Session Unloading!");
                    // Stopped whatever the current setting, so a loop started while adjustment
                    // was on ends even if it was switched off mid-session.
                    _priceAdjustmentUtilities.StopPriceAdjustmentLoop();
                    break;
            }
        }

        /// <summary>
        /// Sets up the plugin's configuration.
        /// </summary>
        /// <typeparam name="T">Type of configuration.</typeparam>
        /// <param name="fileName">Name of the configuration file.</param>
        /// <param name="defaultConfig">Default configuration values.</param>
        /// <returns>A persistent instance of the configuration.</returns>
        private Persistent<T> SetupConfig<T>(string fileName, T defaultConfig) where T : new()
        {
            // Builds the folder tree under StoragePath: Dynamic_Economy with Config, Offers and
            // Exchange subfolders. CreateDirectory leaves existing folders as they are.
            var pluginFolder = Path.Combine(StoragePath, "Dynamic_Economy");
            Directory.CreateDirectory(pluginFolder);
            
            var configFolder = Path.Combine(pluginFolder, "Config");
            Directory.CreateDirectory(configFolder);
            
            var offersFolder = Path.Combine(pluginFolder, "Offers");
            Directory.CreateDirectory(offersFolder);
            
            var exchangeFolder = Path.Combine(pluginFolder, "Exchange");
            Directory.CreateDirectory(exchangeFolder);
            
            var exchangeFile = Path.Combine(exchangeFolder, "Exchange.dat");
            // An empty Exchange.dat is created only when missing. The using block closes the
            // handle that File.Create opens, so the file is not left held open.
            if (!File.Exists(exchangeFile))
            {
                using (File.Create(exchangeFile)) { }
                Log.Info($"Created {exchangeFile}");
            }
            
            var configFilePath = Path.Combine(configFolder, fileName);
            Persistent<T> config;
            
            // If loading throws, the default config is used in memory without being saved; Init's
            // later Save call writes it.
            try
            {
                config = Persistent<T>.Load(configFilePath);
            }
            catch (Exception e)
            {
                Log.Warn(e);
                config = new Persistent<T>(configFilePath, defaultConfig);
            }

            // A file that loads with no data is replaced by the default config, which is saved at
            // once.
            if (config.Data == null)
            {
                Log.Info($"Creating default config for {fileName} because none was found!");
                config = new Persistent<T>(configFilePath, defaultConfig);
                config.Save();
            }

            return config;
        }
        
        /// <summary>
        /// Function to connect with Nexus.
        /// </summary>
        private void ConnectNexus()
        {
            // The plugin lookup and patching happen once per run; later calls go straight to the
            // server announcement below.
            if (!NexusInited)
            {
                var pluginManager = Torch.Managers.GetManager<PluginManager>();
                // Returning here leaves NexusInited false, so the lookup is tried again on the
                // next session load; the same holds for a null plugin entry below.
                if (pluginManager == null) return;

                if (pluginManager.Plugins.TryGetValue(NexusGUID, out ITorchPlugin torchPlugin))
                {
                    if (torchPlugin == null) return;

                    var otherPluginType = torchPlugin.GetType();
                    var otherPluginAssembly = otherPluginType?.Assembly;
                    // The Nexus plugin is found by its GUID in the plugin manager, and its API
                    // type is loaded by name from that plugin's assembly through reflection.
                    var pluginAPISyncType = otherPluginAssembly?.GetType("Nexus.API.PluginAPISync");

                    if (pluginAPISyncType != null)
                    {
                        // ApplyPatching is a non-public static method, called through reflection
                        // with the local NexusAPI type and a display name.
                        pluginAPISyncType.GetMethod("ApplyPatching", BindingFlags.Static | BindingFlags.NonPublic)
                            .Invoke(null, new object[] { typeof(NexusAPI), "Dynamic Economy Plugin" });

                        // The API object and the incoming message handler use the same channel
                        // number, and incoming messages go to NexusManager.HandleNexusMessage.
                        nexusAPI = new NexusAPI(9453);
                        MyAPIGateway.Multiplayer.RegisterSecureMessageHandler(9453, NexusManager.HandleNexusMessage);
                        NexusInstalled = true;
                    }
                }
                // This is set even when the Nexus plugin is absent, so a missing plugin is looked
                // up only once per run.
                NexusInited = true;
            }

            if (NexusInstalled && nexusAPI != null)
            {
                var thisServer = NexusAPI.GetThisServer();
                // Once Nexus is found, this part runs on every session load.
                NexusManager.SetServerData(thisServer);

                // Only a server configured as the lobby sends this server's data to each other
                // server, skipping itself by ServerID.
                if (Config.isLobby)
                {
                    var allServers = NexusAPI.GetAllServers();
                    foreach (var server in allServers)
                    {
                        if (server.ServerID != thisServer.ServerID)
                        {
                            var recipientMessage = new NexusMessage(thisServer.ServerID, server.ServerID, false, thisServer, false, true);
                            var serializedRecipient = MyAPIGateway.Utilities.SerializeToBinary(recipientMessage);
                            nexusAPI?.SendMessageToServer(server.ServerID, serializedRecipient);
                        }
                    }
                }
            }
            else
            {
                Log.Warn("Nexus API is not installed or not initialized. Skipping Nexus connection.");
            }
        }
        
        /// <summary>
        /// Logs this server's Nexus details. ServerType values 0, 1 and 2 map to the labels below,
        /// and any other value adds no Type line.
        /// </summary>
        private void ShowNexusServerDetails()
        {
            var thisServer = NexusAPI.GetThisServer();
            var serverDetailsMessage = new StringBuilder();
            serverDetailsMessage.AppendLine("");
            serverDetailsMessage.AppendLine("------------------------");
            serverDetailsMessage.AppendLine("Nexus Server Info");
            serverDetailsMessage.AppendLine("------------------------");
            serverDetailsMessage.AppendLine($"Name: {thisServer.Name}");
            serverDetailsMessage.AppendLine($"ID: {thisServer.ServerID}");

            switch (thisServer?.ServerType)
            {
                case 0:
                    serverDetailsMessage.AppendLine("Type: Synced & Sectored");
                    break;
                case 1:
                    serverDetailsMessage.AppendLine("Type: Synced & Non-Sectored");
                    break;
                case 2:
                    serverDetailsMessage.AppendLine("Type: Non-Synced & Non-Sectored");
                    break;
            }

            serverDetailsMessage.AppendLine($"Total Grids: {thisServer.TotalGrids}");
            serverDetailsMessage.AppendLine($"Max Players: {thisServer.MaxPlayers}");
            serverDetailsMessage.AppendLine($"Server SS: {thisServer.ServerSS}");
            serverDetailsMessage.AppendLine("------------------------");
            Log.Info(serverDetailsMessage.ToString());
        }

        
        /// <summary>
        /// Updates the plugin configuration.
        /// </summary>
        /// <param name="newConfig">New configuration values.</param>
        /// <param name="propagateToServers">If true, propagates the configuration change to all servers.</param>
        public void UpdateConfig(Dynamic_EconomyConfig newConfig, bool propagateToServers = true)
        {
            // Nothing is changed or sent while the config is not loaded.
            if (_config?.Data == null)
            {
                Log.Warn("Config is not initialized.");
                return;
            }

            // Fields are copied one by one into the existing object rather than replacing it, so
            // every holder of that object sees the new values. Fields not listed here, such as
            // isLobby, keep their current values.
            _config.Data.DebugMode = newConfig.DebugMode;
            _config.Data.CommissionPercentage = newConfig.CommissionPercentage;
            _config.Data.IsPriceAdjustmentEnabled = newConfig.IsPriceAdjustmentEnabled;
            _config.Data.IncreasePriceFactorPercentage = newConfig.IncreasePriceFactorPercentage;
            _config.Data.DecreasePriceFactorPercentage = newConfig.DecreasePriceFactorPercentage;
            _config.Data.PriceUpdateIntervalInMinutes = newConfig.PriceUpdateIntervalInMinutes;
            _config.Data.CommandCooldownInSeconds = newConfig.CommandCooldownInSeconds;
            _config.Data.ConsistentOversupplyCycles = newConfig.ConsistentOversupplyCycles;
            _config.Data.Threshold = newConfig.Threshold;
            _config.Data.IncreaseRatePercentage = newConfig.IncreaseRatePercentage;
            _config.Data.DecreaseRatePercentage = newConfig.DecreaseRatePercentage;

            _config.Save();

            // The whole newConfig is sent, including fields not copied above; passing false
            // applies and saves the values without sending them.
            if (propagateToServers)
            {
                NexusManager.SendConfigToAllServers(newConfig);
            }
        }

        
        /// <summary>
        /// Saves the plugin's configuration.
        /// </summary>
        public void Save()
        {
            // Only IOException is caught and logged; any other exception from saving reaches the
            // caller.
            try
            {
                _config.Save();
                Log.Info("Configuration Saved.");
            }
            catch (IOException e)
            {
                Log.Warn(e, "Configuration failed to save");
            }
        }
    }
}
