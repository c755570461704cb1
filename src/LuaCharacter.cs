/*
 * Exposes a Character to Lua with its name, a class ID that is empty when the character has no
 * class, and a GetEquipment function that lists equipped items.
 */
using Language.Lua;

using UnityEngine;

namespace Derelicts
{
	public class LuaCharacter : MonoBehaviour
	{
		public static LuaUserdata Create(Character character)
		{
			var table = new LuaTable();

			table.SetNameValue("Name", new LuaString(character.Name));
			var classID = character.Class == null ? "" : character.Class.DatabaseID.ToString();
			table.SetNameValue("ClassID", new LuaString(classID));
			table.Register("GetEquipment", GetEquipment);
			table.SetNameValue("__index", table);

			return new LuaUserdata(character, table);
		}

		static LuaValue GetEquipment(LuaValue[] args)
		{
			// The arguments are not checked here. If the first argument is not a Character, the
			// function returns an empty table.
			var character = args[0].Value as Character;
			var table = new LuaTable();

			if (character != null)
			{
				foreach (var equipment in character.Inventory.Equipment)
				{
					// Empty slots and items with no Type are left out, so the list can be shorter
					// than the number of slots.
					if (equipment != null && equipment.Type != null)
					{
						table.AddValue(LuaWrappers.Equipment(equipment));
					}
				}
			}

			return table;
		}
	}
}
