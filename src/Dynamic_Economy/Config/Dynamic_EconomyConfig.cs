/*
 * Holds the plugin's economy settings as a view model. Each value lives in a private field with a
 * default and is exposed through a property whose setter goes through the Torch ViewModel SetValue
 * helper, so the WPF panel bound to this object reads and writes these properties directly. The
 * ProtoContract and numbered ProtoMember attributes let the whole object be serialized with
 * protobuf, and UpdateItemMappings fills the item name table on demand.
 */
using System;
using System.Collections.Generic;
using Dynamic_Economy.Utils;
using NLog;
using ProtoBuf;
using Torch;
using System.Xml.Serialization;
using Dynamic_Economy.Nexus;

namespace Dynamic_Economy.Config
{
	[ProtoContract]
	public class Dynamic_EconomyConfig : ViewModel
	{
		private bool _debugMode = false;

		/// <summary>
		/// Tags 1 to 13 identify members in the protobuf form; changing or reusing a number makes
		/// already serialized configs load into the wrong property.
		/// </summary>
		[ProtoMember(1)]
		public bool DebugMode
		{
			get => _debugMode;
			set => SetValue(ref _debugMode, value);
		}

		private double _commandCooldownInSeconds = 600; // Default value is 600 seconds (10 minutes)
		[ProtoMember(2)]
		public double CommandCooldownInSeconds
		{
			get => _commandCooldownInSeconds;
			set => SetValue(ref _commandCooldownInSeconds, value);
		}
		private double _commissionPercentage = 5.0;
		[ProtoMember(3)]
		public double CommissionPercentage
		{
			get => _commissionPercentage;
			set => SetValue(ref _commissionPercentage, value);
		}
		private bool _isPriceAdjustmentEnabled = false; // Default value is false

		[ProtoMember(4)]
		public bool IsPriceAdjustmentEnabled
		{
			get => _isPriceAdjustmentEnabled;
			set => SetValue(ref _isPriceAdjustmentEnabled, value);
		}

		private double _increasePriceFactorPercentage = 2;
		[ProtoMember(5)]
		public double IncreasePriceFactorPercentage
		{
			get => _increasePriceFactorPercentage;
			set => SetValue(ref _increasePriceFactorPercentage, value);
		}

		private double _decreasePriceFactorPercentage = 2;
		[ProtoMember(6)]
		public double DecreasePriceFactorPercentage
		{
			get => _decreasePriceFactorPercentage;
			set => SetValue(ref _decreasePriceFactorPercentage, value);
		}

		private TimeSpan _priceUpdateInterval = TimeSpan.FromMinutes(10080); // Default value is 10080 minutes (7 days)

		/// <summary>
		/// Stored as a TimeSpan but exposed in minutes: setting 60 stores one hour through
		/// TimeSpan.FromMinutes, and the getter returns 60 again through TotalMinutes.
		/// </summary>
		[ProtoMember(7)]
		public double PriceUpdateIntervalInMinutes
		{
			get => _priceUpdateInterval.TotalMinutes;
			set => SetValue(ref _priceUpdateInterval, TimeSpan.FromMinutes(value));
		}

		private int _consistentOversupplyCycles = 5; // Default value is 5
		[ProtoMember(8)]
		public int ConsistentOversupplyCycles
		{
			get => _consistentOversupplyCycles;
			set => SetValue(ref _consistentOversupplyCycles, value);
		}
		/// <summary>
		/// Unlike the other members this is a plain auto-property outside SetValue, initialized
		/// empty so UpdateItemMappings can test Count without a null check.
		/// </summary>
		[ProtoMember(9)]
		public List<ItemMapping> ItemNameToIdMap { get; set; } = new List<ItemMapping>();
		private bool _isLobby = false;
		[ProtoMember(10)]
		public bool isLobby
		{
			get => _isLobby;
			set => SetValue(ref _isLobby, value);
		}
		private int _threshold = 100;
		[ProtoMember(11)]
		public int Threshold
		{
			get => _threshold;
			set => SetValue(ref _threshold, value);
		}
		private double _increaseRatePercentage = 10.0;
		[ProtoMember(12)]
		public double IncreaseRatePercentage
		{
			get => _increaseRatePercentage;
			set => SetValue(ref _increaseRatePercentage, value);
		}

		private double _decreaseRatePercentage = 10.0;
		[ProtoMember(13)]
		public double DecreaseRatePercentage
		{
			get => _decreaseRatePercentage;
			set => SetValue(ref _decreaseRatePercentage, value);
		}

		/// <summary>
		/// Fills the table only when it is empty, so a list that already holds entries, such as one
		/// loaded with the config, is kept as is and never merged with generated mappings. Repeated
		/// calls therefore add nothing. Each generated key becomes ItemName, and its tuple supplies
		/// TypeId (Item1) and SubtypeId (Item2).
		/// </summary>
		public void UpdateItemMappings()
		{
			if (ItemNameToIdMap.Count == 0)
			{
				var mappings = ItemMappingUtils.GenerateItemMappings();
				foreach (var item in mappings)
				{
					ItemNameToIdMap.Add(new ItemMapping
					{
						ItemName = item.Key,
						TypeId = item.Value.Item1,
						SubtypeId = item.Value.Item2
					});
				}
			}
		}

	}

	/// <summary>
	/// One row of the name table: a display name paired with the TypeId and SubtypeId strings of an
	/// item definition.
	/// </summary>
	[ProtoContract]
	public class ItemMapping
	{
		[ProtoMember(1)]
		public string ItemName { get; set; }

		[ProtoMember(2)]
		public string TypeId { get; set; }

		[ProtoMember(3)]
		public string SubtypeId { get; set; }
	}
}
