/*
 * Defines the property objects that together describe an item, each subclass holding one group of
 * data such as name, icon, price, cards, stats or scripts. The abstract base registers every
 * subclass with XmlSerializer and protobuf-net so that a collection typed as ItemProperty can be
 * written and read back with the concrete subclass preserved. Each subclass pairs a copy
 * constructor with a Clone override, so copies are made through the base Clone method.
 * IsPropertyRequired reads the ItemPropertyAttribute on a property type to tell whether that kind
 * is required. NamedItemValue holds a named integer range and is the element type of
 * RandomItemValuesProperty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Xml.Serialization;
using Polenter.Serialization;

namespace Derelicts
{
	// XmlSerializer only accepts a subclass instance in a member declared as ItemProperty if that
	// subclass is listed here. The ProtoInclude numbers (100 to 117) are the wire tags that tell
	// protobuf-net which subclass follows in the stream. A new subclass needs an entry in both
	// lists and an unused tag, and an existing tag must keep its number or data already written
	// would decode as a different subclass.
	[XmlInclude(typeof(NameProperty))]
	[XmlInclude(typeof(DescriptionProperty))]
	[XmlInclude(typeof(IconProperty))]
	[XmlInclude(typeof(PriceProperty))]
	[XmlInclude(typeof(LevelProperty))]
	[XmlInclude(typeof(EquipmentTypeProperty))]
	[XmlInclude(typeof(IsCoreModProperty))]
	[XmlInclude(typeof(CardsProperty))]
	[XmlInclude(typeof(ReplaceCardsProperty))]
	[XmlInclude(typeof(StatsProperty))]
	[XmlInclude(typeof(StatusEffectsProperty))]
	[XmlInclude(typeof(AttackerEffectTagsProperty))]
	[XmlInclude(typeof(DefenderEffectTagsProperty))]
	[XmlInclude(typeof(ScriptsProperty))]
	[XmlInclude(typeof(UniqueEquipmentProperty))]
	[XmlInclude(typeof(ChargesProperty))]
	[XmlInclude(typeof(RandomItemValuesProperty))]
	[XmlInclude(typeof(DLCProperty))]
	[ProtoBuf.ProtoContract]
	[ProtoBuf.ProtoInclude(100, typeof(NameProperty))]
	[ProtoBuf.ProtoInclude(101, typeof(DescriptionProperty))]
	[ProtoBuf.ProtoInclude(102, typeof(IconProperty))]
	[ProtoBuf.ProtoInclude(103, typeof(PriceProperty))]
	[ProtoBuf.ProtoInclude(104, typeof(LevelProperty))]
	[ProtoBuf.ProtoInclude(105, typeof(EquipmentTypeProperty))]
	[ProtoBuf.ProtoInclude(106, typeof(IsCoreModProperty))]
	[ProtoBuf.ProtoInclude(107, typeof(CardsProperty))]
	[ProtoBuf.ProtoInclude(108, typeof(ReplaceCardsProperty))]
	[ProtoBuf.ProtoInclude(109, typeof(StatsProperty))]
	[ProtoBuf.ProtoInclude(110, typeof(StatusEffectsProperty))]
	[ProtoBuf.ProtoInclude(111, typeof(AttackerEffectTagsProperty))]
	[ProtoBuf.ProtoInclude(112, typeof(DefenderEffectTagsProperty))]
	[ProtoBuf.ProtoInclude(113, typeof(ScriptsProperty))]
	[ProtoBuf.ProtoInclude(114, typeof(UniqueEquipmentProperty))]
	[ProtoBuf.ProtoInclude(115, typeof(ChargesProperty))]
	[ProtoBuf.ProtoInclude(116, typeof(RandomItemValuesProperty))]
	[ProtoBuf.ProtoInclude(117, typeof(DLCProperty))]
	abstract public class ItemProperty
	{
		protected ItemProperty()
		{
		}

		// The base holds no state, so there is nothing to copy. The subclass copy constructors
		// below do not chain to this overload and run the parameterless one instead.
		protected ItemProperty(ItemProperty other)
		{
		}

		// Returns the same instance rather than a copy. Every subclass in this hierarchy overrides
		// it to build a new object through its copy constructor, so this body only applies to a
		// subclass that does not override it.
		public virtual object Clone()
		{
			return this;
		}

		// Takes a property type such as typeof(IconProperty), not an instance. Passing null throws
		// NullReferenceException on the GetCustomAttributes call.
		public static bool IsPropertyRequired(Type property)
		{
			bool result = false;

			// Passing true also asks for attributes declared on base classes.
			object[] attributes = property.GetCustomAttributes(true);
			foreach (object attribute in attributes)
			{
				ItemPropertyAttribute cardAttribute = attribute as ItemPropertyAttribute;
				if (cardAttribute != null)
				{
					result = cardAttribute.IsRequired;
					// Only the first ItemPropertyAttribute found is used. A type without one
					// yields false. For example, IconProperty's attribute sets IsRequired = true,
					// so the method returns true for typeof(IconProperty).
					break;
				}
			}

			return result;
		}
	}

	/// <summary>
	/// A named integer range. Nothing here enforces MinValue &lt;= MaxValue.
	/// </summary>
	[Serializable, ProtoBuf.ProtoContract]
	public class NamedItemValue
	{
		[ProtoBuf.ProtoMember(1)]
		public string Name
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(2)]
		public int MinValue
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(3)]
		public int MaxValue
		{
			get;
			set;
		}

		/// <summary>
		/// All three members are value types or immutable strings, so this copy shares nothing that
		/// can change with the source.
		/// </summary>
		public NamedItemValue Clone()
		{
			return new NamedItemValue
			{
				Name = Name,
				MinValue = MinValue,
				MaxValue = MaxValue,
			};
		}
	}

	/// <summary>
	/// One of the two kinds whose attribute sets IsRequired = true, so IsPropertyRequired returns
	/// true for it. IconProperty is the other.
	/// </summary>
	[ItemProperty(Name = "Name", IsRequired = true)]
	[ProtoBuf.ProtoContract]
	public class NameProperty : ItemProperty
	{
		[ProtoBuf.ProtoMember(1)]
		public string FolderName
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(2)]
		public string DatabaseName
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(3)]
		public bool UseDisplayName
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(4)]
		public string Name
		{
			get;
			set;
		}

		/// <summary>
		/// OverwriteList = true makes protobuf-net replace the array during deserialization.
		/// Without it, decoded entries would be appended to the empty array set by the constructor.
		/// </summary>
		[ProtoBuf.ProtoMember(5, OverwriteList = true)]
		public string[] LocalizedNameParts
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(6)]
		public bool IsQuestItem
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(7)]
		public bool IsNotLootDrop
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(8)]
		public bool IsJunk
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(9)]
		public bool IsUnique
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(10)]
		public int RollWeight
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(11)]
		public bool IsConsumable
		{
			get;
			set;
		}

		/// <summary>
		/// Starting with an empty array means a freshly built instance never has a null
		/// LocalizedNameParts.
		/// </summary>
		public NameProperty()
		{
			LocalizedNameParts = new string[0];
		}

		protected NameProperty(NameProperty other)
		{
			FolderName = other.FolderName;
			DatabaseName = other.DatabaseName;
			UseDisplayName = other.UseDisplayName;
			Name = other.Name;
			LocalizedNameParts = other.LocalizedNameParts;
			IsQuestItem = other.IsQuestItem;
			IsNotLootDrop = other.IsNotLootDrop;
			IsJunk = other.IsJunk;
			IsUnique = other.IsUnique;
			RollWeight = other.RollWeight;
			IsConsumable = other.IsConsumable;
		}

		public override object Clone()
		{
			return new NameProperty(this);
		}
	}

	[ItemProperty(Name = "Description")]
	[ProtoBuf.ProtoContract]
	public class DescriptionProperty : ItemProperty
	{
		[ProtoBuf.ProtoMember(1)]
		public string Description
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(2)]
		public string LocalizedFormatKey
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(3)]
		public string LocalizedFormatValue
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(4)]
		public bool AppendOtherProperties
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(5)]
		public bool UseItemValuesFormat
		{
			get;
			set;
		}

		public DescriptionProperty()
		{
		}

		/// <summary>
		/// Copies all five members. Strings and bools need no deeper copy.
		/// </summary>
		protected DescriptionProperty(DescriptionProperty other)
		{
			Description = other.Description;
			LocalizedFormatKey = other.LocalizedFormatKey;
			LocalizedFormatValue = other.LocalizedFormatValue;
			UseItemValuesFormat = other.UseItemValuesFormat;
			AppendOtherProperties = other.AppendOtherProperties;
		}

		public override object Clone()
		{
			return new DescriptionProperty(this);
		}
	}

	[ItemProperty(Name = "Icon", IsRequired = true)]
	[ProtoBuf.ProtoContract]
	public class IconProperty : ItemProperty
	{
		[ProtoBuf.ProtoMember(1)]
		public string IconPath
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(2, OverwriteList = true)]
		public string[] UsableIconPaths
		{
			get;
			set;
		}

		public IconProperty()
		{
			UsableIconPaths = new string[0];
		}

		/// <summary>
		/// This constructor does not run the parameterless one. If the source's UsableIconPaths is
		/// null, the clone's stays null instead of becoming an empty array.
		/// </summary>
		protected IconProperty(IconProperty other)
		{
			IconPath = other.IconPath;

			if (other.UsableIconPaths != null)
			{
				UsableIconPaths = new string[other.UsableIconPaths.Length];
				// The clone gets its own array, so replacing an entry in one object does not show
				// in the other.
				Array.Copy(other.UsableIconPaths, UsableIconPaths, other.UsableIconPaths.Length);
			}
		}

		public override object Clone()
		{
			return new IconProperty(this);
		}
	}

	[ItemProperty(Name = "Price")]
	[ProtoBuf.ProtoContract]
	public class PriceProperty : ItemProperty
	{
		[ProtoBuf.ProtoMember(1)]
		public int BuyPrice
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(2)]
		public int SellPrice
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(3)]
		public float ItemValueBuyMultiplier
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(4)]
		public float ItemValueSellMultiplier
		{
			get;
			set;
		}

		public PriceProperty()
		{
		}

		/// <summary>
		/// Copies all four numbers, both fixed prices and both multipliers.
		/// </summary>
		protected PriceProperty(PriceProperty other)
		{
			BuyPrice = other.BuyPrice;
			SellPrice = other.SellPrice;
			ItemValueBuyMultiplier = other.ItemValueBuyMultiplier;
			ItemValueSellMultiplier = other.ItemValueSellMultiplier;
		}
		
		public override object Clone()
		{
			return new PriceProperty(this);
		}
	}

	[ItemProperty(Name = "Level")]
	[ProtoBuf.ProtoContract]
	public class LevelProperty : ItemProperty
	{
		[ProtoBuf.ProtoMember(1)]
		public int Level
		{
			get;
			set;
		}

		public LevelProperty()
		{
		}

		protected LevelProperty(LevelProperty other)
		{
			Level = other.Level;
		}
		
		public override object Clone()
		{
			return new LevelProperty(this);
		}
	}

	[ItemProperty(Name = "Equipment Type")]
	[ProtoBuf.ProtoContract]
	public class EquipmentTypeProperty : ItemProperty
	{
		/// <summary>
		/// The wire tag is 2, and data written under this tag depends on it staying 2.
		/// </summary>
		[ProtoBuf.ProtoMember(2)]
		public string EquipmentTypeID
		{
			get;
			set;
		}

		public EquipmentTypeProperty()
		{
		}

		protected EquipmentTypeProperty(EquipmentTypeProperty other)
		{
			EquipmentTypeID = other.EquipmentTypeID;
		}
		
		public override object Clone()
		{
			return new EquipmentTypeProperty(this);
		}
	}

	[ItemProperty(Name = "Is Core Mod")]
	[ProtoBuf.ProtoContract]
	public class IsCoreModProperty : ItemProperty
	{
		[ProtoBuf.ProtoMember(1)]
		public bool IsCoreMod
		{
			get;
			set;
		}

		public IsCoreModProperty()
		{
		}

		protected IsCoreModProperty(IsCoreModProperty other)
		{
			IsCoreMod = other.IsCoreMod;
		}
		
		public override object Clone()
		{
			return new IsCoreModProperty(this);
		}
	}

	[ItemProperty(Name = "Cards")]
	[ProtoBuf.ProtoContract]
	public class CardsProperty : ItemProperty
	{
		[ProtoBuf.ProtoMember(1, OverwriteList = true)]
		public List<EquipmentCard> Cards
		{
			get;
			set;
		}

		public CardsProperty()
		{
			Cards = new List<EquipmentCard>();
		}

		/// <summary>
		/// Each EquipmentCard is rebuilt from its cardId and amount, so the clone's list and card
		/// objects are independent of the source. A null Cards list on the source throws here.
		/// </summary>
		protected CardsProperty(CardsProperty other)
		{
			Cards = new List<EquipmentCard>();
			foreach (EquipmentCard card in other.Cards)
			{
				Cards.Add(new EquipmentCard()
				{
					cardId = card.cardId,
					amount = card.amount,
				});
			}
		}
		
		public override object Clone()
		{
			return new CardsProperty(this);
		}
	}

	[ItemProperty(Name = "Replace Cards")]
	[ProtoBuf.ProtoContract]
	public class ReplaceCardsProperty : ItemProperty
	{
		[ProtoBuf.ProtoMember(1, OverwriteList = true)]
		public List<EquipmentReplaceCard> ReplaceCards
		{
			get;
			set;
		}

		public ReplaceCardsProperty()
		{
			ReplaceCards = new List<EquipmentReplaceCard>();
		}

		protected ReplaceCardsProperty(ReplaceCardsProperty other)
		{
			ReplaceCards = new List<EquipmentReplaceCard>();
			foreach (EquipmentReplaceCard card in other.ReplaceCards)
			{
				// Each entry is rebuilt through the two-argument EquipmentReplaceCard constructor.
				// A null ReplaceCards on the source throws.
				ReplaceCards.Add(new EquipmentReplaceCard(card.cardId1, card.cardId2));
			}
		}

		public override object Clone()
		{
			return new ReplaceCardsProperty(this);
		}
	}

	[ItemProperty(Name = "Stats")]
	[ProtoBuf.ProtoContract]
	public class StatsProperty : ItemProperty
	{
		[XmlArray, ProtoBuf.ProtoMember(1, OverwriteList = true)]
		public Stat[] Stats
		{
			get;
			set;
		}

		/// <summary>
		/// FinalStats is skipped by XmlSerializer and by the Polenter serializer, and it has no
		/// ProtoMember, so none of the three serializers writes it. After loading it is whatever
		/// the constructor set, an empty array.
		/// </summary>
		[XmlIgnore, ExcludeFromSerialization]
		public Stat[] FinalStats
		{
			get;
			set;
		}

		[XmlArray, ProtoBuf.ProtoMember(2, OverwriteList = true)]
		public float[] ItemValues
		{
			get;
			set;
		}

		/// <summary>
		/// Prefers FinalStats, falls back to Stats, and otherwise returns a new empty array,
		/// treating null and empty alike. For example, an empty FinalStats and a Stats of three
		/// entries returns the Stats array itself. The array returned is the live one, so changing
		/// its elements changes this property.
		/// </summary>
		public Stat[] GetStats()
		{
			if (FinalStats != null && FinalStats.Length > 0)
				return FinalStats;

			if (Stats != null && Stats.Length > 0)
				return Stats;

			return new Stat[0];
		}

		/// <summary>
		/// Same as GetStats but ignores FinalStats, giving the stored stats even after FinalStats
		/// has been filled.
		/// </summary>
		public Stat[] GetRawStats()
		{
			if (Stats != null && Stats.Length > 0)
				return Stats;

			return new Stat[0];
		}
		
		public StatsProperty()
		{
			Stats = new Stat[0];
			FinalStats = new Stat[0];
			ItemValues = new float[0];
		}

		protected StatsProperty(StatsProperty other)
		{
			// Assumes the source's Stats is not null and throws otherwise. Each Stat is copied
			// with its own Clone, so the two objects do not share Stat instances.
			Stats = new Stat[other.Stats.Length];
			for (int i = 0; i < Stats.Length; ++i)
			{
				Stats[i] = other.Stats[i].Clone();
			}

			// If the source's ItemValues is null, the clone's stays null, since this constructor
			// skips the parameterless one.
			if (other.ItemValues != null)
			{
				ItemValues = new float[other.ItemValues.Length];
				Array.Copy(other.ItemValues, ItemValues, ItemValues.Length);
			}

			// Unlike ItemValues, a null FinalStats is turned into an empty array in the clone.
			if (other.FinalStats != null)
			{
				FinalStats = new Stat[other.FinalStats.Length];
				for (int i = 0; i < FinalStats.Length; ++i)
				{
					FinalStats[i] = other.FinalStats[i].Clone();
				}
			}
			else
			{
				FinalStats = new Stat[0];
			}
		}
		
		public override object Clone()
		{
			return new StatsProperty(this);
		}
	}

	[ItemProperty(Name = "Status Effects")]
	[ProtoBuf.ProtoContract]
	public class StatusEffectsProperty : ItemProperty
	{
		[ProtoBuf.ProtoMember(1, OverwriteList = true)]
		public StatusEffect[] StatusEffects
		{
			get;
			set;
		}

		public StatusEffectsProperty()
		{
			StatusEffects = new StatusEffect[0];
		}

		protected StatusEffectsProperty(StatusEffectsProperty other)
		{
			// Each StatusEffect is copied with its own Clone. A null StatusEffects array on the
			// source throws.
			StatusEffects = new StatusEffect[other.StatusEffects.Length];
			for (int i = 0; i < StatusEffects.Length; ++i)
			{
				StatusEffects[i] = other.StatusEffects[i].Clone();
			}
		}
		
		public override object Clone()
		{
			return new StatusEffectsProperty(this);
		}
	}

	[ItemProperty(Name = "Attacker Effect Tags")]
	[ProtoBuf.ProtoContract]
	public class AttackerEffectTagsProperty : ItemProperty
	{
		[ProtoBuf.ProtoMember(1, OverwriteList = true)]
		public string[] AttackerEffectTags
		{
			get;
			set;
		}

		public AttackerEffectTagsProperty()
		{
			AttackerEffectTags = new string[0];
		}

		protected AttackerEffectTagsProperty(AttackerEffectTagsProperty other)
		{
			// Array.Clone makes a new array holding the same strings. Strings cannot be changed,
			// so the two tag lists stay independent. A null source array throws.
			AttackerEffectTags = (string[])other.AttackerEffectTags.Clone();
		}
		
		public override object Clone()
		{
			return new AttackerEffectTagsProperty(this);
		}
	}

	[ItemProperty(Name = "Defender Effect Tags")]
	[ProtoBuf.ProtoContract]
	public class DefenderEffectTagsProperty : ItemProperty
	{
		[ProtoBuf.ProtoMember(1, OverwriteList = true)]
		public string[] DefenderEffectTags
		{
			get;
			set;
		}

		public DefenderEffectTagsProperty()
		{
			DefenderEffectTags = new string[0];
		}

		protected DefenderEffectTagsProperty(DefenderEffectTagsProperty other)
		{
			// Same copy as the attacker tags: a new array of the same immutable strings, and a
			// null source array throws.
			DefenderEffectTags = (string[])other.DefenderEffectTags.Clone();
		}
		
		public override object Clone()
		{
			return new DefenderEffectTagsProperty(this);
		}
	}

	[ItemProperty(Name = "Scripts")]
	[ProtoBuf.ProtoContract]
	public class ScriptsProperty : ItemProperty
	{
		[ProtoBuf.ProtoMember(1)]
		public string OnPickupScript
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(2)]
		public string OnUseScript
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(3)]
		public string OnStartCombatScript
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(4)]
		public string OnStartCombatFunction
		{
			get;
			set;
		}

		public ScriptsProperty()
		{
		}

		/// <summary>
		/// Copies all four script strings. The start-of-combat script and function are kept as
		/// separate members.
		/// </summary>
		protected ScriptsProperty(ScriptsProperty other)
		{
			OnPickupScript = other.OnPickupScript;
			OnUseScript = other.OnUseScript;
			OnStartCombatScript = other.OnStartCombatScript;
			OnStartCombatFunction = other.OnStartCombatFunction;
		}
		
		public override object Clone()
		{
			return new ScriptsProperty(this);
		}
	}

	[ItemProperty(Name = "Unique Equipment")]
	[ProtoBuf.ProtoContract]
	public class UniqueEquipmentProperty : ItemProperty
	{
		[ProtoBuf.ProtoMember(1)]
		public string Name
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(2)]
		public string LocalizedFormatKey
		{
			get;
			set;
		}

		[ProtoBuf.ProtoMember(3)]
		public string OnStartCombatFunction
		{
			get;
			set;
		}

		[XmlArray, ProtoBuf.ProtoMember(4, OverwriteList = true)]
		public float[] Values
		{
			get;
			set;
		}

		public UniqueEquipmentProperty()
		{
			Values = new float[0];
		}

		/// <summary>
		/// Copies the three strings directly. Values gets its own array only when the source has
		/// one, otherwise it stays null in the clone.
		/// </summary>
		protected UniqueEquipmentProperty(UniqueEquipmentProperty other)
		{
			Name = other.Name;
			LocalizedFormatKey = other.LocalizedFormatKey;
			OnStartCombatFunction = other.OnStartCombatFunction;

			if (other.Values != null)
			{
				Values = new float[other.Values.Length];
				Array.Copy(other.Values, Values, Values.Length);
			}
		}
		
		public override object Clone()
		{
			return new UniqueEquipmentProperty(this);
		}
	}

	[ItemProperty(Name = "Charges")]
	[ProtoBuf.ProtoContract]
	public class ChargesProperty : ItemProperty
	{
		[ProtoBuf.ProtoMember(1)]
		public int Charges
		{
			get;
			set;
		}

		public ChargesProperty()
		{
		}

		protected ChargesProperty(ChargesProperty other)
		{
			Charges = other.Charges;
		}
		
		public override object Clone()
		{
			return new ChargesProperty(this);
		}
	}

	[ItemProperty(Name = "Random Values")]
	[ProtoBuf.ProtoContract]
	public class RandomItemValuesProperty : ItemProperty
	{
		/// <summary>
		/// Values is a public field rather than a property. XmlSerializer and protobuf-net both
		/// still handle it, the latter because of the ProtoMember attribute.
		/// </summary>
		[ProtoBuf.ProtoMember(1, OverwriteList = true)]
		public List<NamedItemValue> Values;

		public RandomItemValuesProperty()
		{
			Values = new List<NamedItemValue>();
		}

		/// <summary>
		/// A null Values list on the source gives the clone an empty list. Null entries are carried
		/// over as null.
		/// </summary>
		public RandomItemValuesProperty(RandomItemValuesProperty other)
		{
			Values = new List<NamedItemValue>();

			if (other.Values != null)
			{
				// Each element is copied with its own Clone method, so the clone does not share
				// NamedItemValue instances with the source.
				foreach (NamedItemValue value in other.Values)
				{
					Values.Add(value != null ? value.Clone() : null);
				}
			}
		}
		
		public override object Clone()
		{
			return new RandomItemValuesProperty(this);
		}
	}

	[ItemProperty(Name = "DLC")]
	[ProtoBuf.ProtoContract]
	public class DLCProperty : ItemProperty
	{
		[ProtoBuf.ProtoMember(1)]
		public int DLCRequired
		{
			get;
			set;
		}

		public DLCProperty()
		{
		}

		/// <summary>
		/// Copies the single integer. Unlike most copy constructors here, this one is public, so it
		/// can be called directly instead of through Clone.
		/// </summary>
		public DLCProperty(DLCProperty other)
		{
			DLCRequired = other.DLCRequired;
		}
		
		public override object Clone()
		{
			return new DLCProperty(this);
		}
	}
}
