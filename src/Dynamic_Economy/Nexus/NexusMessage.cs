using ProtoBuf;
using Nexus.API;
using Dynamic_Economy.Config;
using Dynamic_Economy.Utils;

namespace Dynamic_Economy.Nexus
{
    /// <summary>
    /// Carries one payload chosen by Type. The other payload properties are set to empty arrays by
    /// the data constructor.
    /// </summary>
    [ProtoContract]

    public class NexusMessage
    {
        /// <summary>
        /// Tags 9–14 sit beside the payload tags 1–8. Every field needs a unique, unchanging
        /// number.
        /// </summary>
        [ProtoMember(9)]
        public readonly int fromServerID;
        [ProtoMember(10)]
        public readonly int toServerID;
        [ProtoMember(11)]
        public readonly bool isTestAnnouncement;
        [ProtoMember(12)]
        public readonly bool requestLobbyServer;
        [ProtoMember(13)]
        public readonly NexusAPI.Server lobbyServerData;
        [ProtoMember(14)]
        public readonly bool isLobbyReply;

        [ProtoMember(1)]
        public byte[] ConfigData { get; set; }

        [ProtoMember(2)]
        public MessageType Type { get; set; }

        /// <summary>
        /// Sent as an integer, so order matters. Configuration is 0 and is therefore also the value
        /// when none is set.
        /// </summary>
        public enum MessageType
        {
            Configuration,
            PlayerOffers,
            BuyOffer,
            RevokeOffer,
            ExchangeFile,
            TransactionFile,
            ForceSync
        }

        [ProtoMember(3)]
        public byte[] PlayerOffers { get; set; }

        [ProtoMember(4)]
        public byte[] BuyOffer { get; set; }

        [ProtoMember(5)]
        public byte[] RevokeOffer { get; set; }
        
        [ProtoMember(6)]
        public byte[] ExchangeFile { get; set; }
        
        [ProtoMember(7)]
        public byte[] TransactionFile { get; set; }
        [ProtoMember(8)]
        public byte[] ForceSync { get; set; }

        // Default Constructor for Protobuf.net
        public NexusMessage() { }

        /// <summary>
        /// Data goes only into the property matching messageType. A value not handled below leaves
        /// every payload property null while Type still holds that value.
        /// </summary>
        public NexusMessage(int _fromServerId, int _toServerId, byte[] data, MessageType messageType)
        {
            fromServerID = _fromServerId;
            toServerID = _toServerId;
            isTestAnnouncement = false;
            requestLobbyServer = false;
            isLobbyReply = false;
            lobbyServerData = null;

            // Explicitly setting the other message types to empty arrays
            if (messageType == MessageType.Configuration)
            {
                ConfigData = data;
                PlayerOffers = new byte[0];  // Set PlayerOffers to an empty array
                BuyOffer = new byte[0];  // Set BuyOffer to an empty array
                RevokeOffer = new byte[0];  // Set RevokeOffer to an empty array
                ExchangeFile = new byte[0]; // Set ExchangeFile to an empty array
                TransactionFile = new byte[0]; // Set TransactionFile to an empty array
                ForceSync = new byte[0]; // Set ForceSync to an empty array
            }
            else if (messageType == MessageType.PlayerOffers)
            {
                PlayerOffers = data;
                ConfigData = new byte[0];  // Set ConfigData to an empty array
                BuyOffer = new byte[0];  // Set BuyOffer to an empty array
                RevokeOffer = new byte[0];  // Set RevokeOffer to an empty array
                ExchangeFile = new byte[0]; // Set ExchangeFile to an empty array
                TransactionFile = new byte[0]; // Set TransactionFile to an empty array
                ForceSync = new byte[0]; // Set ForceSync to an empty array
            }
            else if (messageType == MessageType.BuyOffer)
            {
                BuyOffer = data;
                ConfigData = new byte[0];  // Set ConfigData to an empty array
                PlayerOffers = new byte[0];  // Set PlayerOffers to an empty array
                RevokeOffer = new byte[0];  // Set RevokeOffer to an empty array
                ExchangeFile = new byte[0]; // Set ExchangeFile to an empty array
                TransactionFile = new byte[0]; // Set TransactionFile to an empty array
                ForceSync = new byte[0]; // Set ForceSync to an empty array
            }
            else if (messageType == MessageType.RevokeOffer)
            {
                RevokeOffer = data;
                ConfigData = new byte[0];  // Set ConfigData to an empty array
                PlayerOffers = new byte[0];  // Set PlayerOffers to an empty array
                BuyOffer = new byte[0];  // Set BuyOffer to an empty array
                ExchangeFile = new byte[0];  // Set ExchangeFile to an empty array
                TransactionFile = new byte[0]; // Set TransactionFile to an empty array
                ForceSync = new byte[0];
            }
            else if (messageType == MessageType.ExchangeFile)
            {
                ExchangeFile = data;
                ConfigData = new byte[0];  // Set ConfigData to an empty array
                PlayerOffers = new byte[0];  // Set PlayerOffers to an empty array
                BuyOffer = new byte[0];  // Set BuyOffer to an empty array
                RevokeOffer = new byte[0];  // Set RevokeOffer to an empty array
                TransactionFile = new byte[0]; // Set TransactionFile to an empty array
                ForceSync = new byte[0]; // Set ForceSync to an empty array
            }
            else if (messageType == MessageType.TransactionFile)
            {
                TransactionFile = data;
                ConfigData = new byte[0];  // Set ConfigData to an empty array
                PlayerOffers = new byte[0];  // Set PlayerOffers to an empty array
                BuyOffer = new byte[0];  // Set BuyOffer to an empty array
                RevokeOffer = new byte[0];
                ExchangeFile = new byte[0];
                ForceSync = new byte[0]; // Set ForceSync to an empty array
            }
            else if (messageType == MessageType.ForceSync)
            {
                ForceSync = data;
                ConfigData = new byte[0];  // Set ConfigData to an empty array
                PlayerOffers = new byte[0];  // Set PlayerOffers to an empty array
                BuyOffer = new byte[0];  // Set BuyOffer to an empty array
                RevokeOffer = new byte[0];
                ExchangeFile = new byte[0];
                TransactionFile = new byte[0];
            }

            // Type is set last and always equals the messageType that chose the payload.
            Type = messageType;
        }

        /// <summary>
        /// For lobby and test announcements. Type is Configuration with empty ConfigData, so
        /// receivers must tell these apart by the flags. All payload properties except ConfigData
        /// stay null.
        /// </summary>
        public NexusMessage(int _fromServerId, int _toServerId, bool _isTestAnnouncement, NexusAPI.Server _lobbyServerData, bool _requestLobbyServer, bool _isLobbyReply)
        {
            fromServerID = _fromServerId;
            toServerID = _toServerId;
            isTestAnnouncement = _isTestAnnouncement;
            requestLobbyServer = _requestLobbyServer;
            isLobbyReply = _isLobbyReply;
            lobbyServerData = _lobbyServerData;
            
            ConfigData = new byte[0];
            Type = MessageType.Configuration;
        }

    }
}
