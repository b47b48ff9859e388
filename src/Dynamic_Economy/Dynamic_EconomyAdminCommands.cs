/*
 * Defines two owner-only Torch commands. forcesync needs a confirmation word: with none it only
 * prints instructions, with "yes" (any letter case) it hands off to NexusManager.ForceSync, and
 * with "no" or anything else it only reports back. deletealloffers loads every offer through
 * OfferUtilities and deletes them one at a time, sending no Nexus message itself.
 */
using System;
using System.Collections.Generic;
using Torch.Commands;
using Torch.Commands.Permissions;
using Torch.API;
using Torch.API.Managers;
using NLog;
using NLog.Fluent;
using Nexus.API;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using Dynamic_Economy.Utils;

namespace Dynamic_Economy
{
    public class Dynamic_EconomyAdminCommands : CommandModule
    {
        public static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The empty default lets a bare "forcesync" reach the prompt branch instead of failing
        /// argument binding.
        /// </summary>
        [Command("forcesync", "Nexus Force Sync all file")]
        [Permission(VRage.Game.ModAPI.MyPromoteLevel.Owner)]
        public void ForceSync(string confirmation = "")
        {
            // Check if no confirmation was passed
            if (string.IsNullOrWhiteSpace(confirmation))
            {
                Log.Info("To force synchronization, type 'forcesync yes'. To cancel, type 'forcesync no'.");
                // Context.Player is null when the command comes from the console, so the chat
                // reply is skipped and only the log line remains.
                if(this.Context.Player != null) Dynamic_EconomyMain.ChatManager.SendMessageAsOther("NEXUS FORCE SYNC", "To force synchronization, type 'forcesync yes'. To cancel, type 'forcesync no'.", VRageMath.Color.Red, this.Context.Player.SteamUserId, "White");
                return;
            }

            // Check if the confirmation is 'yes'
            if (confirmation.ToLower() == "yes")
            {
                // Returns at once, doing nothing, if another force sync is still running.
                NexusManager.ForceSync(); // Call the function to force sync the folder
                Log.Info("Forced synchronization of Dynamic_Economy folder.");
                if(this.Context.Player != null) Dynamic_EconomyMain.ChatManager.SendMessageAsOther("NEXUS FORCE SYNC", "Forced synchronization of Dynamic_Economy folder.", VRageMath.Color.Green, this.Context.Player.SteamUserId, "White");
            }
            else if (confirmation.ToLower() == "no")
            {
                Log.Info("Synchronization operation canceled by user.");
                if(this.Context.Player != null) Dynamic_EconomyMain.ChatManager.SendMessageAsOther("NEXUS FORCE SYNC", "Synchronization operation canceled by user.", VRageMath.Color.Green, this.Context.Player.SteamUserId, "White");
            }
            else
            {
                // Handle unexpected arguments
                Log.Info("Invalid argument. To force synchronization, type 'forcesync yes'. To cancel, type 'forcesync no'.");
                // For example, "forcesync y" ends here, because only the exact words "yes" and
                // "no" are matched.
                if(this.Context.Player != null) Dynamic_EconomyMain.ChatManager.SendMessageAsOther("NEXUS FORCE SYNC", "Invalid argument. To force synchronization, type 'forcesync yes'. To cancel, type 'forcesync no'.", VRageMath.Color.Green, this.Context.Player.SteamUserId, "White");
            }
        }

        [Command("deletealloffers", "Delete All offers by Market (No Nexus sync)")]
        [Permission(VRage.Game.ModAPI.MyPromoteLevel.Owner)]
        public void DeleteAllOffers()
        {
            // A single try wraps the whole loop, so the first failing delete stops the remaining
            // ones and only the error is logged.
            try
            {
                // Pobierz wszystkie oferty
                List<Offer> allOffers = OfferUtilities.GetAllOffers();

                // Usuń każdą ofertę
                foreach (Offer offer in allOffers)
                {
                    // Offers are deleted by seller and offer id, as stored by OfferUtilities.
                    OfferUtilities.DeleteOffer(offer.SellerId, offer.OfferId);
                }

                OfferUtilities.Log.Info("All market offers have been successfully deleted.");
            }
            catch (Exception ex)
            {
                OfferUtilities.Log.Error(ex, "Error occurred while trying to delete all market offers.");
            }
        }
    }
}
