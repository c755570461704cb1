/*
 * Holds a character's four equipment slots and derives what other code needs from them. It offers
 * lookups by equipment type or parent type, the strongest weapon, flattened mod stats, support and
 * bonus attack stat totals, and the playable cards. Initialize sets up each equipped piece, so
 * call it after the slots are filled. Every query skips empty slots. The aggregate queries return
 * null only when the slot array itself is null.
 */
using UnityEngine;
using System.Collections;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Derelicts
{
	public class CharacterInventory {
		public Equipment[] Equipment { get; set; }
		public DatabaseEntryRef<EquipmentType>[] AllowedEquipmentTypes { get; set; }

		public CharacterInventory () {
			// Slots start out null, and every query below skips null entries.
			Equipment = new Equipment[4];
		}

		public void Initialize() {
			if ( AllowedEquipmentTypes == null ) {
				// Four empty allowed-type entries are created only when none were loaded.
				AllowedEquipmentTypes = new DatabaseEntryRef<EquipmentType>[4];
			}
			foreach ( Equipment e in Equipment ) {
				if ( e != null ) {
					// Each equipped item's Initialize gets the fixed value 5.
					e.Initialize (5);
				}
			}
		}
		
		/// <summary>
		/// Returns the first equipment of the specified type
		/// </summary>
		/// <returns>The equipment.</returns>
		/// <param name="equipmentTypeId">Equipment type identifier.</param>
		public Equipment GetEquipment( string equipmentTypeId ) {
			foreach ( Equipment e in Equipment ) {
				if ( e == null ) {
					continue;
				}
				if ( e.Type == null ) {
					continue;
				}
				// A slot matches when its type, or that type's direct parent, has the database ID
				// that ID.GetID gives for the string. Only one parent level is checked, and the
				// first match in slot order wins.
				if ( e.Type.Entry.DatabaseID == ID.GetID( equipmentTypeId ) 
				    || (e.Type.Entry.ParentType != null && e.Type.Entry.ParentType.Entry.DatabaseID == ID.GetID( equipmentTypeId ) ) ) {
					return e;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Returns the first equipment withe the highest damage of the specified type
		/// </summary>
		/// <returns>The equipment.</returns>
		/// <param name="typeId">Equipment type identifier.</param>
		public Equipment GetBestWeapon( string typeId ) {
			Equipment best = null;
			float bestDamage = 0f;
			foreach ( Equipment e in Equipment ) {
				if ( e == null ) {
					continue;
				}
				if ( e.Type == null )
					continue;
				// A null or empty typeId matches every typed item.
				if ( string.IsNullOrEmpty( typeId ) || e.Type.Entry.DatabaseID == ID.GetID( typeId ) 
				    || (e.Type.Entry.ParentType != null && e.Type.Entry.ParentType.Entry.DatabaseID == ID.GetID( typeId ) ) ) {
					// Because the test is strictly greater-than, the earliest slot wins ties.
					// Damages 3, 5, 5 select the second slot. The best == null test means the
					// first match is taken even at 0 damage.
					if ( best == null || e.Stats.GetValue( StatType.Damage ) > bestDamage ) {
						bestDamage = e.Stats.GetValue ( StatType.Damage );
						best = e;
					}
				}
			}
			return best;
		}

		public List<Stat> GetAllStats() {
			if ( Equipment == null ) {
				return null;
			}
			return Equipment.Where( e=>e!=null).SelectMany( e=>e.Mods ).Where( m=>m!=null )
				.SelectMany( m=> m.Stats ).ToList();
		}
		
		public Stats GetSupportStats()
		{
			if ( Equipment == null )
			{
				return null;
			}

			IEnumerable<Stat> stats = Equipment
				.Where( e=>e!=null).SelectMany( e=>e.Mods )
				.Where( m=>m!=null )
					.SelectMany( m=> m.Stats ).Where( s=> s.StatType.IsSupport() );

			Stats supportStats = new Stats ();
			supportStats.AddStats( stats );
			return supportStats;
		}
		
		public Stats GetBonusAttackStats() {
			if ( Equipment == null ) {
				return null;
			}

			Stats s = new Stats();
			// Only the first shield and the first tool found add their attack stats.
			Equipment shield = GetEquipment( "Equipment_Shield");
			Equipment tool = GetEquipment( "Equipment_Tool" );
			
			if ( shield != null ) {
				s.AddStats( shield.GetAttackStats() );
			}
			if ( tool != null ) {
				s.AddStats( tool.GetAttackStats() );
			}
			return s;
		}
		
		public List<Card> GetAllCards() {
			if ( Equipment == null ) {
				return null;
			}
			return Equipment
				.Where( e=>e!=null).SelectMany( e=>e.CreateCards() ).ToList();
		}
	}
}
