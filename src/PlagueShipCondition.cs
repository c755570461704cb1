/*
 * Gives every tile the Plague flag and, while active, responds to each combat start by running the
 * Lua global PlagueShipCombatStart with a fresh AbilityModifier set as the callback owner.
 * Activate and Deactivate must stay paired so the handler is neither left subscribed nor added
 * twice. Initialize and Save have nothing to do.
 */
using UnityEngine;
using Language.Lua;
using PixelCrushers.DialogueSystem;

namespace Derelicts
{
    /// <summary>
    /// Plague condition. At the start of the battle, plague stacks are added through a Lua callback.
    /// </summary>
    public class PlagueShipCondition : IShipCondition
    {
        public string Name { get { return "Plague"; } }
        public string LocalizedName { get { return Localize.GetText("Map/Hazard/PlagueShip/Name", Localize.TextTable.Default); } }

        public Sprite GetIcon() { return IconUtility.Instance.GetHazardIcon(MapTile.StatusFlags.Plague); }
        public string GetCurrentDescription() { return null; }
        public bool IsActive() { return true; }
        public MapTile.StatusFlags GetRoomConditionForIcon(MapTile tile, MapTile.StatusFlags current) { return current; }

        public MapTile.StatusFlags GetRoomConditions(MapTile tile, MapTile.StatusFlags current)
        {
            // The flag is added for any tile, so the whole ship counts as plagued.
            current |= MapTile.StatusFlags.Plague;
            return current;
        }

        public void Initialize(Ship ship)
        {
        }

        public void Activate()
        {
            Events.OnCombatStarted += AddPlagueStacks;
        }

        public void Deactivate()
        {
            Events.OnCombatStarted -= AddPlagueStacks;
        }

        public void Save()
        {
        }

        private void AddPlagueStacks()
        {
            var modifier = new AbilityModifier();
            modifier.Description = "Plague Ship";
            modifier.LocalizedDescription = LocalizedName;
            var owner = LuaCombat.callbackOwner;
            // Whatever the Lua function does through LuaCombat is credited to the new modifier.
            // The previous owner is saved first and put back afterwards.
            LuaCombat.SetCallbackOwner(modifier);
            // If the global is missing or is not a function, the cast gives null and the call is
            // skipped.
            var func = Lua.Environment.GetValue("PlagueShipCombatStart") as LuaFunction;
            if (func != null) func.Invoke(new LuaValue[0]);
            LuaCombat.SetCallbackOwner(owner);
        }
    }
}
