/*
 * Declares the callbacks an ability button owner receives on focus and unfocus, plus whether
 * editing is allowed, and the kinds of icons the map can show.
 */
using Polenter.Serialization;
using System;
using System.Xml.Schema;

namespace Derelicts
{
    public interface IAbilityButtonOwner
    {
        bool IsEditingAllowed { get; }

        void OnAbilityButtonFocus(AbilityButton button, CharacterAbility ability);

        void OnAbilityButtonUnfocus(AbilityButton button, CharacterAbility ability);
    }

    public enum MapIconType
    {
        None,
        Console,
        Energy,
        Friendly,
        Landing,
        Locked,
        LootWeak,
        LootMedium,
        LootStrong,
        Self,
        Unknown,
        PowerGenerator,
        FieldScanner,
        Debris,
        Trap,
        HabitationEntry,
        QuestTarget
    }
}
