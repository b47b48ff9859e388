/*
 * Builds a lookup from every physical item definition's display name to its type ID and subtype ID
 * strings, and offers a reverse search from a type/subtype pair back to a display name. The
 * dictionary is rebuilt from the definition manager on every call, so it always reflects the
 * currently loaded definitions.
 */
using System;
using System.Collections.Generic;
using Sandbox.Definitions;
using VRage.Game.ModAPI;
using VRage.ObjectBuilders;
using VRage.Utils;

namespace Dynamic_Economy.Utils
{
    public static class ItemMappingUtils
    {
        public static Dictionary<string, Tuple<string, string>> GenerateItemMappings()
        {
            var itemMappings = new Dictionary<string, Tuple<string, string>>();

            foreach (var itemDefinition in MyDefinitionManager.Static.GetPhysicalItemDefinitions())
            {
                if (itemDefinition == null)
                    continue;

                string typeId = itemDefinition.Id.TypeId.ToString();
                string subtypeId = itemDefinition.Id.SubtypeId.String;
                string displayName = itemDefinition.DisplayNameText;

                if (!string.IsNullOrEmpty(displayName) && !string.IsNullOrEmpty(typeId) && !string.IsNullOrEmpty(subtypeId))
                {
                    // The indexer overwrites entries, so when two items share a display name only
                    // the last one enumerated is kept, and the other can never be found by either
                    // method.
                    itemMappings[displayName] = new Tuple<string, string>(typeId, subtypeId);
                }
            }

            return itemMappings;
        }

        public static string FindDisplayNameByTypeIdAndSubtypeId(string typeId, string subtypeId)
        {
            // Rebuilds the full mapping and scans it linearly on each call. Returns null when no
            // display name matches, including when the pair was dropped as a duplicate name.
            Dictionary<string, Tuple<string, string>> itemMappings = GenerateItemMappings();

            foreach (var kvp in itemMappings)
            {
                if (kvp.Value.Item1 == typeId && kvp.Value.Item2 == subtypeId)
                {
                    return kvp.Key;
                }
            }

            return null;
        }
    }
}
