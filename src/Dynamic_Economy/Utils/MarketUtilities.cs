/*
 * Resolves configured item names to game item definitions and reads or changes a spawned player's
 * character inventory for the exchange commands. LoadAvailableItemTypesAndSubtypes must run first:
 * IsItemAvailable checks names against the type and subtype lists it fills, and until then returns
 * false for everything. The name-based methods resolve a name through the config's ItemNameToIdMap
 * by exact, case-sensitive match, then find the player by Steam ID and use only the character's
 * own inventory. Every failure path returns false, usually with a debug log, and none of these
 * methods throws for a missing player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.World;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.ObjectBuilders;
using VRage.Utils;

namespace Dynamic_Economy.Utils
{
    using Torch;
    using VRage;
    using static Dynamic_Economy.Config.Dynamic_EconomyConfig;

    public class MarketUtilities
    {
        private Config.Dynamic_EconomyConfig _config;
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Distinct type IDs of all loaded physical item definitions, filled by
        /// LoadAvailableItemTypesAndSubtypes.
        /// </summary>
        public List<string> AvailableItemTypes = new List<string>();
        /// <summary>
        /// Maps each type ID to its distinct subtype IDs. IsItemAvailable needs both this and
        /// AvailableItemTypes to contain the mapped pair.
        /// </summary>
        public Dictionary<string, List<string>> AvailableItemSubtypes = new Dictionary<string, List<string>>();

        public MarketUtilities(Config.Dynamic_EconomyConfig config)
        {
            _config = config;
            LoggerHelper.DebugLog(Log, _config, "MARKETUTILITIES(): Initialized with configuration.");
        }

        public void LoadAvailableItemTypesAndSubtypes()
        {
            foreach (var itemDefinition in MyDefinitionManager.Static.GetPhysicalItemDefinitions())
            {
                string typeId = itemDefinition.Id.TypeId.ToString();
                string subtypeId = itemDefinition.Id.SubtypeId.String;

                LoggerHelper.DebugLog(Log, _config, "ITEM(): Loading item: TypeId=" + typeId + ", SubtypeId=" + subtypeId);

                // Add to AvailableItemTypes if it doesn't exist
                if (!AvailableItemTypes.Contains(typeId))
                {
                    AvailableItemTypes.Add(typeId);
                }

                // Add to AvailableItemSubtypes if it doesn't exist
                if (!AvailableItemSubtypes.ContainsKey(typeId))
                {
                    AvailableItemSubtypes[typeId] = new List<string>();
                }
                if (!AvailableItemSubtypes[typeId].Contains(subtypeId))
                {
                    AvailableItemSubtypes[typeId].Add(subtypeId);
                }
            }

            // Ensure every TypeId has an associated list in AvailableItemSubtypes
            foreach (var typeId in AvailableItemTypes)
            {
                if (!AvailableItemSubtypes.ContainsKey(typeId))
                {
                    AvailableItemSubtypes[typeId] = new List<string>();
                }
            }

            // The second count is the number of type keys in the dictionary, not the total of
            // subtypes across them.
            LoggerHelper.DebugLog(Log, _config, $"ITEM(): Loaded {AvailableItemTypes.Count} item types and {AvailableItemSubtypes.Count} item subtypes.");

            // Log the content of AvailableItemSubtypes
            foreach (var kvp in AvailableItemSubtypes)
            {
                LoggerHelper.DebugLog(Log, _config, "ITEM(): Type: " + kvp.Key + ", Subtypes: " + string.Join(", ", kvp.Value));
            }
        }




        public bool RemoveItemFromPlayer(ulong steamId, string itemName, int amountToRemove)
        {
            // Returns false before touching the player when the name has no entry in the config
            // map.
            var itemMapping = _config.ItemNameToIdMap.FirstOrDefault(x => x.ItemName == itemName);
            if (itemMapping == null)
            {
                LoggerHelper.DebugLog(Log, _config, "ITEM(): Could not find mapping for item name " + itemName);
                return false;
            }

            string typeId = itemMapping.TypeId;
            string subtypeId = itemMapping.SubtypeId;

            // Parses the configured type string into a definition ID; the config's strings must
            // use the type-ID form the game parses.
            var itemDefinition = new MyDefinitionId(MyObjectBuilderType.Parse(typeId), subtypeId);
            var player = MySession.Static.Players.TryGetPlayerBySteamId(steamId);

            if (player == null)
            {
                return false;
            }

            var character = player.Character;
            if (character == null)
            {
                LoggerHelper.DebugLog(Log, _config, "PLAYER(): Player " + player.DisplayName + " is not spawned.");
                return false;
            }

            var playerInventory = character.GetInventory();
            if (playerInventory == null)
            {
                LoggerHelper.DebugLog(Log, _config, "PLAYER(): Could not get the inventory for player " + player.DisplayName + ".");
                return false;
            }

            // Removes up to the requested amount of that exact definition from the character
            // inventory only.
            MyFixedPoint amountRemoved = playerInventory.RemoveItemsOfType((MyFixedPoint)amountToRemove, itemDefinition);

            // Success requires the reported removed amount, truncated to int, to equal the request
            // exactly. For example, asking for 5 with 3 present does not count as success.
            return (int)amountRemoved == amountToRemove;
        }

        /// <summary>
        /// Same removal as RemoveItemFromPlayer, but it takes a definition ID directly instead of a
        /// configured name, and it also rejects a dead character.
        /// </summary>
        public bool RemoveItemFromPlayerGUI(ulong steamId, MyDefinitionId definitionId, int amountToRemove)
        {

            LoggerHelper.DebugLog(Log, _config, "RemoveItemFromPlayerGUI(): Try to remove item " + definitionId.ToString());
            var player = MySession.Static.Players.TryGetPlayerBySteamId(steamId);

            if (player == null)
            {
                LoggerHelper.DebugLog(Log, _config, "RemoveItemFromPlayerGUI(): Player not found");
                return false;
            }

            var character = player.Character;
            if (character == null || character.IsDead)
            {
                LoggerHelper.DebugLog(Log, _config, "RemoveItemFromPlayerGUI(): Player " + player.DisplayName + " is not spawned or dead.");
                return false;
            }

            var playerInventory = character.GetInventory();
            if (playerInventory == null)
            {
                LoggerHelper.DebugLog(Log, _config, "RemoveItemFromPlayerGUI(): Could not get the inventory for player " + player.DisplayName + ".");
                return false;
            }

            LoggerHelper.DebugLog(Log, _config, "RemoveItemFromPlayerGUI(): Successfully got players inventory");
            MyFixedPoint amountRemoved = playerInventory.RemoveItemsOfType((MyFixedPoint)amountToRemove, definitionId);
            LoggerHelper.DebugLog(Log, _config, $"RemoveItemFromPlayerGUI(): {amountRemoved} x {definitionId.ToString()} was removed from player {player.DisplayName}");

            return (int)amountRemoved == amountToRemove;
        }



        public bool PlayerHasItem(ulong steamId, string itemName, int requiredAmount)
        {

            var itemMapping = _config.ItemNameToIdMap.FirstOrDefault(x => x.ItemName == itemName);
            if (itemMapping == null)
            {
                LoggerHelper.DebugLog(Log, _config, "ITEM(): Could not find mapping for item name " + itemName);
                return false;
            }

            string typeId = itemMapping.TypeId;
            string subtypeId = itemMapping.SubtypeId;

            var player = MySession.Static.Players.TryGetPlayerBySteamId(steamId);

            if (player == null)
            {
                return false;
            }

            // The definition lookup also rejects map entries whose type/subtype pair the game has
            // no physical item for.
            MyDefinitionId itemDefinitionId = new MyDefinitionId(MyObjectBuilderType.Parse(typeId), subtypeId);
            if (!MyDefinitionManager.Static.TryGetPhysicalItemDefinition(itemDefinitionId, out var itemDefinition))
            {
                LoggerHelper.DebugLog(Log, _config, "ITEM(): Could not find item definition for " + typeId + " " + subtypeId);
                return false;
            }

            var character = player.Character;

            if (character == null)
            {
                LoggerHelper.DebugLog(Log, _config, "PLAYER(): Player " + player.DisplayName + " is not spawned.");
                return false;
            }

            var playerInventory = character.GetInventory();

            if (playerInventory == null)
            {
                LoggerHelper.DebugLog(Log, _config, "PLAYER(): Could not get the inventory for player " + player.DisplayName + ".");
                return false;
            }

            // Counts only the character's own inventory, so items in grids or containers do not
            // count.
            var playerItemAmount = playerInventory.GetItemAmount(itemDefinitionId);

            return playerItemAmount >= (MyFixedPoint)requiredAmount;
        }





        public bool AddItemToPlayer(ulong steamId, string itemName, int quantity)
        {
            var player = MySession.Static.Players.TryGetPlayerBySteamId(steamId);

            if (player == null)
            {
                return false;
            }

            var itemMapping = _config.ItemNameToIdMap.FirstOrDefault(item => item.ItemName == itemName);
            if (itemMapping == null)
            {
                LoggerHelper.DebugLog(Log, _config, "ITEM(): Could not find item mapping for " + itemName);
                return false;
            }

            // Resolves the configured name to a definition and confirms it exists before any
            // object is built or the inventory is touched.
            MyDefinitionId itemDefinitionId = new MyDefinitionId(MyObjectBuilderType.Parse(itemMapping.TypeId), itemMapping.SubtypeId);
            MyPhysicalItemDefinition itemDefinition;
            if (!MyDefinitionManager.Static.TryGetPhysicalItemDefinition(itemDefinitionId, out itemDefinition))
            {
                LoggerHelper.DebugLog(Log, _config, "ITEM(): Could not find item definition for " + itemName);
                return false;
            }

            var physicalObject = MyObjectBuilderSerializer.CreateNewObject(itemDefinitionId) as MyObjectBuilder_PhysicalObject;

            var character = player.Character;
            if (character == null)
            {
                LoggerHelper.DebugLog(Log, _config, "PLAYER(): Player " + player.DisplayName + " is not spawned.");
                return false;
            }

            var playerInventory = character.GetInventory();
            if (playerInventory == null)
            {
                LoggerHelper.DebugLog(Log, _config, "PLAYER(): Could not get the inventory for player " + player.DisplayName + ".");
                return false;
            }

            // Space is checked up front from the definition's per-item volume. For example, 100
            // items of volume 0.05 need 5 free volume beyond CurrentVolume, or nothing is added
            // and false is returned.
            MyFixedPoint volumeNeeded = (MyFixedPoint)(quantity * itemDefinition.Volume);

            if (playerInventory.CurrentVolume + volumeNeeded > playerInventory.MaxVolume)
            {
                return false;
            }

            playerInventory.AddItems((MyFixedPoint)quantity, physicalObject);
            // Returns true once AddItems is called; the volume check above is the only capacity
            // gate.
            return true;
        }


        public bool IsItemAvailable(string itemName)
        {
            // An item counts as available only when the name is in the config map and its mapped
            // type and subtype were both loaded from the game definitions.
            var itemMapping = _config.ItemNameToIdMap.FirstOrDefault(x => x.ItemName == itemName);
            if (itemMapping == null)
            {
                return false;
            }

            if (!AvailableItemTypes.Contains(itemMapping.TypeId) || !AvailableItemSubtypes.ContainsKey(itemMapping.TypeId) ||
                !AvailableItemSubtypes[itemMapping.TypeId].Contains(itemMapping.SubtypeId))
            {
                return false;
            }

            return true;
        }
    }
}
