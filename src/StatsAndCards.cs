/*
 * Defines the card data model: XML-serialized template fields for each card plus runtime state for
 * one card instance in play. CreateInstance builds an instance by copying a database template, and
 * CopyTo copies an existing instance. In both, stats and values are deep-copied and other arrays
 * are shared. Script text is loaded lazily from an asset bundle and cached. ExpandValues fills
 * text placeholders from CardValue entries, using optional Lua expressions and skill bonuses. A
 * counter lets several independent effects disable the same card. A small extension maps card
 * types to localized skill names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Language.Lua;
using Polenter.Serialization;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// Has no members of its own; any behaviour comes from Unity's PropertyAttribute base.
    /// </summary>
    public class CardPropertyAttribute : PropertyAttribute
    {
    }

    /// <summary>
    /// Named numeric value of a card that ExpandValues substitutes into text. Value is the default,
    /// a non-empty ValueExpression can replace it, and BonusType selects the skill bonus applied
    /// afterwards.
    /// </summary>
    [Serializable]
    public class CardValue
    {
        [XmlElement]
        public string Name { get; set; }
        [XmlElement]
        public float Value { get; set; }
        [XmlElement]
        public SkillBonusType BonusType { get; set; }
        [XmlElement]
        public string ValueExpression { get; set; }

        /// <summary>
        /// Every member is a string, float or enum, so the copy shares nothing that can be changed
        /// in place.
        /// </summary>
        public CardValue Clone()
        {
            var newCardValue = new CardValue();
            newCardValue.Name = Name;
            newCardValue.Value = Value;
            newCardValue.BonusType = BonusType;
            newCardValue.ValueExpression = ValueExpression;
            return newCardValue;
        }
    }

    /// <summary>
    /// One class serves both as the database template and as a live instance. Members marked
    /// XmlIgnore/ExcludeFromSerialization are runtime context that is never written out.
    /// </summary>
    [XmlRoot]
    public class Card : DatabaseEntry, IEquatable<Card>, IModifierSource, IStatSource
    {
        [XmlAttribute("ID")]
        public string CardID { get { return DatabaseID.ToString(); } }    // just for database xml, do not use
        [XmlElement] public CardType Type { get; set; }
        [XmlElement] public CardSymbolType Symbol { get; set; }
        [XmlElement] public string SymbolText { get; set; }
        [XmlArray, XmlArrayItem("Icon")] public StatusIconType[] StatusIcons { get; set; }

        [XmlElement] public string Name { get; set; }
        /// <summary>
        /// Key built from CardID, so every instance of one database card resolves to the same
        /// localized text.
        /// </summary>
        public string LocalizedNameKey { get { return String.Format("Card/{0}/Name", CardID); } }
        public string LocalizedName { get { return Localize.GetText(LocalizedNameKey, Localize.TextTable.Cards); } }
        [XmlElement] public string Group { get; set; }
        [XmlIgnore][ExcludeFromSerialization]
        public string NameWithGroup
        {
            // Group "Guns" with Name "Burst" gives "Guns/Burst"; a null or empty Group gives Name
            // alone.
            get
            {
                if (!String.IsNullOrEmpty(Group))
                    return String.Format("{0}/{1}", Group, Name);
                else
                    return Name;
            }
        }

        [XmlElement] public string Description { get; set; }
        public string LocalizedDescriptionKey { get { return String.Format("Card/{0}/Description", CardID); } }
        public string LocalizedDescription { get { return Localize.GetText(LocalizedDescriptionKey, Localize.TextTable.Cards); } }

        [XmlArray] public CardValue[] Values { get; set; }

        private string _script;
        [XmlIgnore][ExcludeFromSerialization] public string Script
        {
            // Reads and caches the script on first access. If the asset is not found, _script
            // stays null and the load is tried again on the next get.
            get
            {
                if (_script != null)
                    return _script;
                var sourceCode = (TextAsset) AssetLoader.LoadAsset("cardscripts", ScriptPath);
                if (sourceCode != null)
                {
                    _script = sourceCode.text;
                }
                return _script;
            }
            // Overrides the cache; assigning null makes the next get reload from the asset.
            set
            {
                _script = value;
            }
        }

        /// <summary>
        /// Returns the asset path of the card script.
        /// </summary>
        public string GetScriptAssetPath()
        {            
            // Prefixes ScriptPath with the CardScripts folder; the Script getter passes ScriptPath
            // alone together with the cardscripts bundle name.
            return Path.Combine("CardScripts", ScriptPath);
        }

        [XmlElement] public string ScriptPath { get; set; }
        [XmlElement] public bool IsAttack { get; set; }
        [XmlElement] public bool HideDamageValue { get; set; }
        [XmlElement] public bool IsMelee { get; set; }
        [XmlElement] public bool IsRanged { get; set; }
        [XmlElement] public bool IsMultiHit { get; set; }
        [XmlElement] public bool IsAbility { get; set; }
        [XmlIgnore][ExcludeFromSerialization] public int AbilityRank { get; set; }
        [XmlArray] public Stat[] Stats { get; set; }

        [XmlArray] public StatusEffect[] StatusEffects { get; set; }

        [XmlArray] public string[] AttackerAnimations { get; set; }
        [XmlArray] public string[] DefenderAnimations { get; set; }
        [XmlElement] public bool DisableShieldEffect { get; set; }

        [XmlArray] public string[] AttackerEffectTags { get; set; }
        [XmlArray] public string[] DefenderEffectTags { get; set; }

        [XmlArray] public string[] AttackerSoundTags { get; set; }
        [XmlArray] public string[] DefenderSoundTags { get; set; }

        [XmlArray] public string[] TipTags { get; set; }
        [XmlArray] public string[] Properties { get; set; }
        [XmlElement] public string Comments { get; set; }

        [XmlIgnore][ExcludeFromSerialization] public bool IsHidden { get; set; }
        [XmlIgnore][ExcludeFromSerialization] public bool DeleteOnDiscard { get; set; }

        /// <summary>
        /// Matches Name ignoring case. When several entries match, the first in the database's
        /// enumeration order wins; when none match, the result is null. Building goes through
        /// CreateInstance, so the copying rules are the same.
        /// </summary>
        public static Card CreateInstanceWithName (string cardName)
        {
            var cards = Database.Instance.GetEntries<Card>().Where(c => c.Name.Equals(cardName, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (cards.Length > 0)
            {
                return Card.CreateInstance(cards[0].DatabaseID.ToString());
            }
            return null;
        }
        /// <summary>
        /// Logs an error and returns null for an unknown id. Values and Stats are deep-copied;
        /// StatusIcons, StatusEffects, animation, effect, sound, tip and Properties arrays are
        /// assigned by reference, so they are shared with the template. Owner, Source and Character
        /// are left unset for the caller to assign.
        /// </summary>
        public static Card CreateInstance(string databaseId)
        {
            var database = Database.Instance.GetEntry<Card>(databaseId);
            if (database == null)
            {
                Debug.LogError("Card not found: " + databaseId);
                return null;
            }

            var card = new Card();

            // copy instance variables from database to card
            card.DatabaseID = ID.GetID(databaseId);
            card.Type = database.Type;
            card.Symbol = database.Symbol;
            card.SymbolText = database.SymbolText;
            card.StatusIcons = database.StatusIcons;
            card.Name = database.Name;
            card.Group = database.Group;
            card.Description = database.Description;
            card.ScriptPath = database.ScriptPath;
            // Reading database.Script loads and caches the text on the template entry itself, so
            // later instances of the same card reuse it without another asset load.
            card.Script = database.Script;
            card.IsAttack = database.IsAttack;
            card.HideDamageValue = database.HideDamageValue;
            card.IsMelee = database.IsMelee;
            card.IsRanged = database.IsRanged;
            card.IsMultiHit = database.IsMultiHit;
            card.IsAbility = database.IsAbility;
            card.AbilityRank = database.AbilityRank;
            // deepcopy values
            if (database.Values != null)
            {
                // When the template has no Values, the instance keeps the empty array set by the
                // constructor.
                card.Values = new CardValue[database.Values.Length];
                for (int i = 0; i < database.Values.Length; ++i)
                    card.Values[i] = database.Values[i].Clone();
            }
            // deepcopy stats
            if (database.Stats != null)
            {
                card.Stats = new Stat[database.Stats.Length];
                for (int i = 0; i < database.Stats.Length; ++i)
                {
                    card.Stats[i] = database.Stats[i].Clone();
                    // The clone is re-pointed at the new instance so stat consumers see this card,
                    // not the template, as the source.
                    card.Stats[i].Source = card;
                }
            }
            else
                card.Stats = new Stat[0];

            card.StatusEffects = database.StatusEffects;

            card.AttackerAnimations = database.AttackerAnimations;
            card.DefenderAnimations = database.DefenderAnimations;
            card.DisableShieldEffect = database.DisableShieldEffect;

            card.AttackerEffectTags = database.AttackerEffectTags;
            card.DefenderEffectTags = database.DefenderEffectTags;

            card.AttackerSoundTags = database.AttackerSoundTags;
            card.DefenderSoundTags = database.DefenderSoundTags;

            card.TipTags = database.TipTags;
            card.Properties = database.Properties;
            card.Comments = database.Comments;
            // Runtime state always starts fresh: enabled, visible and kept on discard, whatever
            // the template holds.
            card.DisableCount = 0;
            card.IsHidden = false;
            card.DeleteOnDiscard = false;

            return card;
        }

        /// <summary>
        /// Returns an empty string rather than null for an unknown id.
        /// </summary>
        public static string GetCardName(string cardId)
        {
            Card dbEntry = Database.Instance.GetEntry<Card>(cardId);
            if (dbEntry == null)
                return "";
            else
                return dbEntry.Name;
        }

        /// <summary>
        /// Starts every array empty, so loops such as those in ExpandValues, ExpandAbilityStats and
        /// HasProperty run zero times instead of failing on a card whose arrays were never
        /// assigned.
        /// </summary>
        public Card()
        {
            Stats = new Stat[0];
            Values = new CardValue[0];
            StatusIcons = new StatusIconType[0];
            StatusEffects = new StatusEffect[0];
            AttackerAnimations = new string[0];
            DefenderAnimations = new string[0];
            AttackerEffectTags = new string[0];
            DefenderEffectTags = new string[0];
            AttackerSoundTags = new string[0];
            DefenderSoundTags = new string[0];
            TipTags = new string[0];
            Properties = new string[0];
        }

        public static ID CreateID()
        {
            return DatabaseManager.CreateUniqueID("Card");
        }

        // context methods and values for card script context
        [XmlIgnore][ExcludeFromSerialization]
        public ICardSource Source { get { return _source; } set { _source = value; } }
        [XmlIgnore][ExcludeFromSerialization]
        public CombatUnit Owner { get { return _owner; } 
            // The value must be non-null, because its Character is read to set Character; CopyTo
            // only assigns Owner when it is non-null.
            set
            {
                _owner = value;
                Character = _owner.Character;
            } 
        }
        [XmlIgnore][ExcludeFromSerialization]
        public Character Character { get; set; }
        [XmlIgnore][ExcludeFromSerialization]
        public InventoryItem Mod { get; set; }
        [XmlIgnore][ExcludeFromSerialization]
        public bool IsQueued { get; set; } // set when added into a CardStack so dynamic effects know not to refresh the owner's deckUI

        /// <summary>
        /// Example: two effects each call Disable (count 2); the card becomes enabled again only
        /// after both have called Enable.
        /// </summary>
        [XmlIgnore][ExcludeFromSerialization]
        public bool Enabled { get { return DisableCount == 0; } }     // card enabled

        [XmlIgnore][ExcludeFromSerialization]
        public int DisableCount { get; set; }                         // counter to track enable/disable state with multiple effects
        [XmlIgnore][ExcludeFromSerialization]
        public string DisableReason { get; set; }                     // disable reason for card detail window display

        private ICardSource _source;
        private CombatUnit _owner;              // owner of card

        /// <summary>
        /// Shows Name with the ID string minus its first five characters; the ID text must be at
        /// least five characters long, or Substring throws.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} ({1})", Name, DatabaseID.ToString().Substring(5));
        }

        /// <summary>
        /// Reference equality: two instances created from the same database card are not equal.
        /// </summary>
        public bool Equals(Card other)
        {
            return this == other;
        }

        /// <summary>
        /// Builds the lookup set from Properties on first call and caches it, so later changes to
        /// the Properties array are not seen. Matching is case-sensitive.
        /// </summary>
        public bool HasProperty(string prop)
        {
            if (_properties == null)
                _properties = new HashSet<string>(Properties);
            return _properties.Contains(prop);
        }
        HashSet<string> _properties;

        /// <summary>
        /// Used by an owned card to take the stats of the ability and replace the textvalues with the rank values.
        /// </summary>
        public void ExpandAbilityStats(int rank)
        {
            var passiveAbility = (CharacterAbility)Source;
            foreach(var stat in Stats)
            {
                float floatValue = 0;
                if (Single.TryParse(stat.TextValue, out floatValue))
                    stat.Value = floatValue;
                else
                {
                    stat.Value = passiveAbility.GetValue(stat.TextValue, rank);
                    if (Character != null)          // character might be null if ability preview is showing
                    {
                        var skillStats = Character.Stats;
                        skillStats.AddStats(Character.Inventory.GetBonusAttackStats());
                        stat.Value = Skills.ApplyBonus(passiveAbility.GetValueBonusType(stat.TextValue), Type, skillStats, stat.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Each CardValue starts from Value; a numeric Lua result replaces it, and a non-numeric
        /// result or an exception keeps Value. The skill bonus is then applied when skillStats is
        /// given. Example with value 1.25 named Dmg and roundToInt false: "%%Dmg" becomes 25,
        /// "%Dmg" becomes 125, "$Dmg" becomes 1.25, and "$(Dmg:shot)" becomes
        /// UIHelpers.Pluralize(1, "shot", false).
        /// </summary>
        public string ExpandValues(string text, Stats skillStats, bool roundToInt)
        {
            var newText = text;
            foreach(var val in Values)
            {
                // apply expression if we have one
                var value = val.Value;
                if (!string.IsNullOrEmpty(val.ValueExpression))
                {                    
                    try
                    {
                        // Prefixing "return" makes the expression's value come back as the run
                        // result.
                        var valExpressionResult = Lua.Run("return " + val.ValueExpression, true, true);                        
                        if (valExpressionResult.HasReturnValue && valExpressionResult.luaValue is LuaNumber)
                        {
                            value = valExpressionResult.AsFloat;
                        }
                    }
                    catch(System.Exception ex)
                    {
                        Debug.LogError("Error in value expression (card = " + _DatabaseIDSurrogate + ", value = " + val.Name + ": " + ex);
                    }
                }

                // apply skill multiplier to final value
                if (skillStats != null)
                {
                    value = Skills.ApplyBonus(val.BonusType, Type, skillStats, value);
                }

                // create display value (shown on card)
                var displayValue = value * 100.0f;
                if (roundToInt)
                    displayValue = Derelicts.Stats.RoundToInt(displayValue);
                // "%%" forms must be replaced before "%" forms; otherwise "%Name" would match
                // inside "%%Name" and leave a stray percent sign.
                newText = newText.Replace("%%" + val.Name, (displayValue - 100.0f).ToString());
                newText = newText.Replace("%" + val.Name, displayValue.ToString());

                // create raw value for IF-ELSE expressions
                var rawValue = roundToInt ? Derelicts.Stats.RoundToInt(value) : value;
                newText = newText.Replace("$" + val.Name, rawValue.ToString());

                // Matches "$(Name:word)"; the word inside is passed to Pluralize with the raw
                // value truncated to int. This runs after the plain "$Name" replacement, which
                // cannot match here because "$(" differs from "$Name".
                var optionalWordRegex = new Regex(String.Format(@"\$\({0}:([^)]*)\)", val.Name));
                newText = optionalWordRegex.Replace(newText,
                    (m) => UIHelpers.Pluralize((int)rawValue, m.Groups[1].Value, false));
            }
            return newText;
        }

        /// <summary>
        /// Decrements, never going below zero, and clears DisableReason once the count is zero. It
        /// returns true whenever the card ends up enabled, including a call on a card that was
        /// already enabled.
        /// </summary>
        public bool Enable()
        {
            DisableCount = Math.Max(DisableCount - 1, 0);
            if (DisableCount == 0)
            {
                DisableReason = "";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only on the 0 to 1 transition, the call that actually disables the card. An
        /// empty reason leaves any earlier DisableReason in place.
        /// </summary>
        public bool Disable(string reason="")
        {
            DisableCount += 1;
            if (reason != "")
                DisableReason = reason;
            return DisableCount == 1;
        }

        /// <summary>
        /// Copies the same template fields as CreateInstance plus runtime state (IsHidden,
        /// DisableCount, Source, Character, Owner, DeleteOnDiscard). DisableReason, Mod and
        /// IsQueued are not copied. If this card's Stats or Values are null, the target keeps its
        /// own.
        /// </summary>
        public void CopyTo(Card copy)
        {
            copy.DatabaseID = DatabaseID;
            copy.Type = Type;
            copy.Symbol = Symbol;
            copy.SymbolText = SymbolText;
            copy.StatusIcons = StatusIcons;
            copy.Name = Name;
            copy.Group = Group;
            copy.Description = Description;
            copy.ScriptPath = ScriptPath;
            // Reading Script here triggers the lazy asset load if it has not happened yet.
            copy.Script = Script;
            copy.IsAttack = IsAttack;
            copy.HideDamageValue = HideDamageValue;
            copy.IsMelee = IsMelee;
            copy.IsRanged = IsRanged;
            copy.IsMultiHit = IsMultiHit;
            copy.IsAbility = IsAbility;
            copy.AbilityRank = AbilityRank;
            copy.IsHidden = IsHidden;
            // deepcopy stats
            if (Stats != null)
            {
                copy.Stats = new Stat[Stats.Length];
                for (int i = 0; i < Stats.Length; ++i)
                {
                    copy.Stats[i] = Stats[i].Clone();
                    copy.Stats[i].Source = copy;
                }
            }
            // deepcopy values
            if (Values != null)
            {
                copy.Values = new CardValue[Values.Length];
                for (int i = 0; i < Values.Length; ++i)
                    copy.Values[i] = Values[i].Clone();
            }
            copy.StatusEffects = StatusEffects;
            copy.AttackerAnimations = AttackerAnimations;
            copy.DefenderAnimations = DefenderAnimations;
            copy.DisableShieldEffect = DisableShieldEffect;
            copy.AttackerEffectTags = AttackerEffectTags;
            copy.DefenderEffectTags = DefenderEffectTags;
            copy.AttackerSoundTags = AttackerSoundTags;
            copy.DefenderSoundTags = DefenderSoundTags;
            copy.TipTags = TipTags;
            copy.Properties = Properties;
            copy.Comments = Comments;
            copy.DisableCount = DisableCount;
            copy.Source = Source;
            // Assigning Owner afterwards overwrites Character with Owner's Character, so the
            // Owner's character wins when both are set.
            copy.Character = Character;
            if (Owner != null)
            {
                copy.Owner = Owner;
            }
            copy.DeleteOnDiscard = DeleteOnDiscard;
        }
    }

    public static class CardTypeExtensions
    {
        /// <summary>
        /// Only the listed types have entries; a CardType value without an entry makes
        /// GetDisplayName throw KeyNotFoundException.
        /// </summary>
        public static Dictionary<CardType, string> fieldNames = new Dictionary<CardType, string>
        {
            { CardType.None, "" },
            { CardType.Weapon, "Skill/Weaponry" },
            { CardType.Tech, "Skill/Tech" },
            { CardType.Medical, "Skill/Medical" },
            { CardType.Speech, "Skill/Speech" },
            { CardType.Scavenging, "Skill/Scavenging" }
        };

        public static string GetDisplayName(this CardType type)
        {
            return Localize.GetText(fieldNames[type], Localize.TextTable.Default);
        }
    }
}
