// Stand-in for the game server's world (Sandbox.Game.*, VRage.Game.Entity, VRage.Game.ModAPI):
// players found by steam id, each with an identity id, display name, promote level and a character
// whose inventory really holds amounts per item, and bank balances kept per identity id.
using System.Collections.Generic;
using System.Linq;
using Sandbox.Definitions;
using Sandbox.Game;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.GameSystems.BankingAndCurrency;
using VRage;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.ObjectBuilders;

namespace VRage.Game.ModAPI
{
    public enum MyPromoteLevel { None, Scripter, Moderator, SpaceMaster, Admin, Owner }

    public interface IMyPlayer
    {
        ulong SteamUserId { get; }
        long IdentityId { get; }
        string DisplayName { get; }
        MyPromoteLevel PromoteLevel { get; }
        bool TryGetBalanceInfo(out long balance);
        void RequestChangeBalance(long amount);
    }
}

namespace VRage.Game.Entity
{
    public class MyEntity
    {
        internal MyInventory Inventory { get; set; }
    }
}

namespace Sandbox.Game.Entities
{
    public static class MyEntityExtensions
    {
        public static MyInventory GetInventory(this MyEntity entity) => entity.Inventory;
    }
}

namespace Sandbox.Game.Entities.Character
{
    public class MyCharacter : MyEntity
    {
        public bool IsDead { get; set; }

        public MyCharacter(MyInventory inventory) => Inventory = inventory;
    }
}

namespace Sandbox.Game
{
    /// <summary>Amounts per item id, limited by volume (the definitions give each unit's volume).</summary>
    public class MyInventory
    {
        private readonly Dictionary<MyDefinitionId, MyFixedPoint> _items = new Dictionary<MyDefinitionId, MyFixedPoint>();

        public MyFixedPoint MaxVolume { get; }

        public MyInventory(MyFixedPoint maxVolume) => MaxVolume = maxVolume;

        public MyFixedPoint CurrentVolume => _items.Aggregate((MyFixedPoint)0, (sum, item) =>
            sum + item.Value * (MyFixedPoint)(MyDefinitionManager.Static.TryGetPhysicalItemDefinition(item.Key, out var definition) ? definition.Volume : 0f));

        public MyFixedPoint GetItemAmount(MyDefinitionId id) => _items.TryGetValue(id, out var amount) ? amount : (MyFixedPoint)0;

        public void AddItems(MyFixedPoint amount, MyObjectBuilder_Base objectBuilder) =>
            _items[objectBuilder.DefinitionId] = GetItemAmount(objectBuilder.DefinitionId) + amount;

        /// <summary>Removes up to the amount asked for and answers how much was removed.</summary>
        public MyFixedPoint RemoveItemsOfType(MyFixedPoint amount, MyDefinitionId id)
        {
            var removed = MyFixedPoint.Min(amount, GetItemAmount(id));
            _items[id] = GetItemAmount(id) - removed;
            return removed;
        }

        public IEnumerable<KeyValuePair<MyDefinitionId, MyFixedPoint>> Items => _items.Where(item => item.Value > (MyFixedPoint)0);
    }
}

namespace Sandbox.Game.GameSystems.BankingAndCurrency
{
    /// <summary>Bank accounts by identity id.</summary>
    public static class MyBankingSystem
    {
        private static readonly Dictionary<long, long> Accounts = new Dictionary<long, long>();

        /// <summary>Host side: opens an account with a starting balance.</summary>
        public static void CreateAccount(long identityId, long balance)
        {
            lock (Accounts) Accounts[identityId] = balance;
        }

        internal static bool TryGetBalance(long identityId, out long balance)
        {
            lock (Accounts) return Accounts.TryGetValue(identityId, out balance);
        }

        public static long GetBalance(long identityId) => TryGetBalance(identityId, out var balance) ? balance : 0;

        /// <summary>Adds the amount (negative to charge); an identity without an account is refused.</summary>
        public static bool ChangeBalance(long identityId, long amount)
        {
            lock (Accounts)
            {
                if (!Accounts.ContainsKey(identityId)) return false;
                Accounts[identityId] += amount;
                return true;
            }
        }
    }
}

namespace Sandbox.Game.World
{
    public class MyPlayer : IMyPlayer
    {
        public ulong SteamUserId { get; set; }
        public long IdentityId { get; set; }
        public string DisplayName { get; set; }
        public MyPromoteLevel PromoteLevel { get; set; }
        public MyCharacter Character { get; set; }

        public bool TryGetBalanceInfo(out long balance) => MyBankingSystem.TryGetBalance(IdentityId, out balance);

        public void RequestChangeBalance(long amount) => MyBankingSystem.ChangeBalance(IdentityId, amount);
    }

    public class MyPlayerCollection
    {
        private readonly Dictionary<ulong, MyPlayer> _players = new Dictionary<ulong, MyPlayer>();

        /// <summary>Host side: a player joins.</summary>
        public void Add(MyPlayer player) => _players[player.SteamUserId] = player;

        public MyPlayer TryGetPlayerBySteamId(ulong steamId) => _players.TryGetValue(steamId, out var player) ? player : null;

        public long TryGetIdentityId(ulong steamId) => TryGetPlayerBySteamId(steamId)?.IdentityId ?? 0;
    }

    public class MySession
    {
        /// <summary>The running session; the host makes a new one for each world it loads.</summary>
        public static MySession Static { get; set; } = new MySession();

        public MyPlayerCollection Players { get; } = new MyPlayerCollection();
    }
}
