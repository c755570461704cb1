/*
 * Plain data record that pairs a Lua callback function with its handler type, source, owning unit,
 * ability and rank, plus flags and userdata.
 */
using Language.Lua;

namespace Derelicts
{
    public class LuaEventCallback
    {
        public int id;
        public LuaHandlerType type;
        public bool isEffect;
        public bool ignoreSecondaryAttacks;
        public IModifierSource source;
        public CombatUnit ownerUnit;
        public CharacterAbility ability;
        public int abilityRank;
        public LuaFunction callback;
        public LuaValue userdata;
    }
}
