using System;
using System.Collections.Concurrent;

namespace Dynamic_Economy.Utils
{
    /// <summary>
    /// Remembers when each player last used a command, so a command can be refused until its
    /// cooldown has passed. Usage is kept in memory only, so a restart clears every cooldown.
    /// </summary>
    public class CommandInCooldown
    {
        public static CommandInCooldown Instance { get; } = new CommandInCooldown();

        private readonly ConcurrentDictionary<ulong, DateTime> _lastUsage = new ConcurrentDictionary<ulong, DateTime>();

        public bool IsCommandInCooldown(ulong steamId, TimeSpan cooldownDuration)
        {
            return TimeLeftForCommand(steamId, cooldownDuration) > TimeSpan.Zero;
        }

        /// <summary>
        /// Zero when the player never used the command or the cooldown has already passed.
        /// </summary>
        public TimeSpan TimeLeftForCommand(ulong steamId, TimeSpan cooldownDuration)
        {
            if (!_lastUsage.TryGetValue(steamId, out var lastUsage))
            {
                return TimeSpan.Zero;
            }

            var timeLeft = lastUsage + cooldownDuration - DateTime.UtcNow;
            return timeLeft > TimeSpan.Zero ? timeLeft : TimeSpan.Zero;
        }

        public void UpdateCommandUsage(ulong steamId)
        {
            _lastUsage[steamId] = DateTime.UtcNow;
        }
    }
}
