/*
 * Exposes a Card to Lua as userdata. The id, name, description, type, attack and ability flags,
 * rank and tags are copied into the table when it is created. The registered functions act on the
 * card itself: IsEnabled reads its current state, HasTag searches Properties, and SetHidden and
 * SetTemporary change flags on it.
 */
using Language.Lua;

namespace Derelicts
{

	public static class LuaCard
	{
		public static LuaUserdata Create(Card card)
		{
			var table = new LuaTable();

			table.SetNameValue("__index", table);
			table.SetNameValue("Id", new LuaString(card.DatabaseID.ToString()));
			// Type is exposed as the integer value of the enum, not as its name.
			table.SetNameValue("Type", new LuaNumber((int)card.Type));
			table.SetNameValue("Owner", LuaWrappers.Unit(card.Owner));
			table.SetNameValue("Name", new LuaString(card.Name));
			table.SetNameValue("Description", new LuaString(card.Description));
			table.SetNameValue("IsAttack", LuaBoolean.From(card.IsAttack));
			table.SetNameValue("IsMelee", LuaBoolean.From(card.IsMelee));
			table.SetNameValue("IsRanged", LuaBoolean.From(card.IsRanged));
			table.SetNameValue("IsMultiHit", LuaBoolean.From(card.IsMultiHit));
			table.SetNameValue("IsAbility", LuaBoolean.From(card.IsAbility));
			table.SetNameValue("AbilityRank", new LuaNumber(card.AbilityRank));
			var tags = new LuaTable();

			// Properties becomes a 1-based Lua list named Tags, in the same order.
			foreach (var tag in card.Properties)
			{
				tags.AddValue(new LuaString(tag));
			}

			table.SetNameValue("Tags", tags);

			table.Register("SetHidden", SetHidden);
			table.Register("IsEnabled", IsEnabled);
			table.Register("HasTag", HasTag);
			table.Register("SetTemporary", SetTemporary);

			return new LuaUserdata(card, table);
		}

		static LuaValue IsEnabled(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaCard", "IsEnabled", true, args, typeof(Card)))
				return LuaNil.Nil;
			var card = args[0].Value as Card;

			return LuaBoolean.From(card.Enabled);
		}

		static LuaValue HasTag(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaCard", "HasTag", true, args, typeof(Card), typeof(LuaString)))
				return LuaNil.Nil;
			var card = args[0].Value as Card;
			var tag = ((LuaString) args[1]).ToString();

			// Array.IndexOf uses string equality, so the match is exact and case-sensitive.
			return LuaBoolean.From(System.Array.IndexOf(card.Properties, tag) != -1);
		}

		static LuaValue SetHidden(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaCard", "SetHidden", true, args, typeof(Card), typeof(LuaBoolean)))
				return LuaNil.Nil;
			var card = args[0].Value as Card;
			var flag = args[1].GetBooleanValue();

			card.IsHidden = flag;

			return LuaNil.Nil;
		}

		static LuaValue SetTemporary(LuaValue[] args)
		{
			if (!LuaWrappers.CheckArguments("LuaCard", "SetTemporary", true, args, typeof(Card)))
				return LuaNil.Nil;
			var card = args[0].Value as Card;

			// This sets the flag to true only; there is no Lua call here that clears it again.
			card.DeleteOnDiscard = true;

			return LuaNil.Nil;
		}
	}
}
