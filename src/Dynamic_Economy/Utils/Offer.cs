/*
 * Holds one exchange offer's data as a protobuf contract so offers can be stored and read back by
 * OfferUtilities. The ProtoMember numbers are the wire keys, so changing or reusing one would
 * break reading offers that were already saved.
 */
using NLog;
using ProtoBuf;
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using VRage.Utils;
using VRageMath;

namespace Dynamic_Economy.Utils
{
    [ProtoContract]
    public class Offer
    {
        [ProtoMember(1)]
        public int OfferId { get; set; }

        [ProtoMember(2)]
        public ulong SellerId { get; set; }

        [ProtoMember(3)]
        public string SellerNickname { get; set; }

        [ProtoMember(4)]
        public string ItemName { get; set; }

        [ProtoMember(5)]
        public int Quantity { get; set; }

        [ProtoMember(6)]
        public double Price { get; set; }

        [ProtoMember(7)]
        public long SellerIdentityId { get; set; }

        /// <summary>
        /// ItemsSold counts units players bought from the offer, and ItemsBought counts units
        /// players sold into it; both are bumped before AdjustOfferPrice runs.
        /// </summary>
        [ProtoMember(8)]
        public int ItemsSold { get; set; } = 0;

        [ProtoMember(9)]
        public int ItemsBought { get; set; } = 0;

        [ProtoMember(10)]
        public string DefinitionId { get; set; }

        /// <summary>
        /// This is a field rather than a property, but it is still serialized under tag 11.
        /// </summary>
        [ProtoMember(11)]
        public bool IsServerOffer = false;
    }
}
