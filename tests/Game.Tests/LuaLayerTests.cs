/*
 * Checks both directions across the Lua boundary: scripts call game functions that LuaWrappers
 * registers, and the game turns the tables and userdata that scripts return into its own types.
 * Each test gets a fresh environment, so globals that one test defines are gone for the next.
 */
using Derelicts;
using Language.Lua;
using PixelCrushers.DialogueSystem;
using Xunit;

namespace Game.Tests
{
	// One Lua environment serves the whole program, so these run alone.
	[CollectionDefinition("Lua", DisableParallelization = true)]
	public class LuaCollection { }

	[Collection("Lua")]
	public class LuaLayerTests
	{
		public LuaLayerTests()
		{
			// xUnit builds a new instance for every test, so this reset runs before each one;
			// Initialize follows it so the game functions are registered into the fresh
			// environment.
			Lua.ResetEnvironment();
			LuaWrappers.Initialize();
		}

		[Fact]
		public void ScriptCallsGameFunctionAndGameReadsItsTableBack()
		{
			// The script adds 3 to the created Value, so the assertion on 7 below holds only if
			// the effect was created with a Value of 4.
			var result = Lua.Run(
				"local eff = CreateStatusEffect(50, 2, true, 3, 1, 4, 2, 'Burn')\n" +
				"eff.Value = eff.Value + 3\n" +
				"return { effect = eff, valid = IsUnitValid(eff) }", false, true);

			var table = Assert.IsType<LuaTable>(result.luaValue);
			Assert.Same(LuaBoolean.False, table.GetValue("valid"));
			var userdata = Assert.IsType<LuaUserdata>(table.GetValue("effect"));
			Assert.IsType<StatusEffect>(userdata.Value);

			// A field the script wrote lands in the wrapper's metatable, where the game reads it.
			var effect = LuaWrappers.TableToStatusEffect(userdata.MetaTable);
			Assert.Equal(7f, effect.Value);
			Assert.Equal(50f, effect.ChancePct);
			Assert.Equal((StatType)3, effect.StatType);
			Assert.Equal(2, effect.Turns);
			Assert.Equal("Burn", effect.EffectPrefabName);
		}

		[Fact]
		public void GameFunctionRejectsArgumentsOfTheWrongType()
		{
			// A string where a number belongs makes the call yield nil, so the comparison returns
			// true.
			var result = Lua.Run("return CreateStatusEffect('fifty', 2, true, 3, 1, 4, 2, 'Burn') == nil", false, true);
			Assert.True(result.AsBool);
		}

		[Fact]
		public void AnItemWithStatsButNoRolledValuesRunsItsUseScript()
		{
			var item = new InventoryItem();
			item.AddProperty(new ScriptsProperty { OnUseScript = "return true" });
			item.AddProperty(new StatsProperty());
			Assert.True(item.Use());
		}

		[Fact]
		public void HandlerEditsTheShotTableAndTheGameConvertsItBack()
		{
			Lua.Run("function DoubleDamage(shot) shot.damage = shot.damage * 2; table.insert(shot.effects, 5); return shot end", false, true);
			var shot = new ShotResult { damage = 6, hit = (HitResult)1, focusGained = 2 };

			var handler = Assert.IsType<LuaFunction>(Lua.Environment.GetValue("DoubleDamage"));
			// The shot goes out as a table, the handler doubles damage 6 to 12 and appends 5 to
			// effects, and the table comes back with that 5 read as a triggered effect.
			var back = LuaWrappers.TableToShotResult((LuaTable)handler.Invoke(LuaWrappers.ShotResult(shot)));

			Assert.Equal(12f, back.damage);
			Assert.Equal(shot.hit, back.hit);
			Assert.Equal(2, back.focusGained);
			Assert.Contains((StatType)5, back.triggeredEffects);
			Assert.Empty(back.statusEffects);
		}

		[Fact]
		public void QuestTagsSetByScriptDecideTheTier()
		{
			Lua.Run("Item.Hero_Quest = { Name = 'Hero Quest', State = 'active', Tags = 'Side, Tier2 Tier3' }", false, true);

			// Tiers are looked up by the quest's Name and tags by its table key; with both Tier2
			// and Tier3 tagged the tier is 2, and an unknown quest gives 0.
			Assert.Equal(2, QuestTracker.GetQuestTier("Hero Quest"));
			Assert.True(QuestTracker.QuestHasTag("Hero_Quest", "Side"));
			Assert.Equal(new[] { "Hero Quest" }, QuestLog.GetAllQuests(QuestState.Active));
			Assert.Equal(0, QuestTracker.GetQuestTier("Unknown Quest"));
		}
	}
}
