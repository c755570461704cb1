/*
 * Defines enums for quip categories, card highlight states and card symbol icons, and the contract
 * a container meets to control how the card panels inside it zoom.
 */
using InControl;
using System.Xml.Schema;
using UnityEngine;

namespace Derelicts
{
    public enum QuipType
    {
        None,
        Attack,
        Defense,
        Buff,
        Debuff,
        Idle,
        DOT,
        Summon,
    }

    public enum CardHighlight
    {
        None,
        Highlight,
        Dim
    }

    public enum CardSymbolType
    {
        None,
        ArmorBuff,
        ArmorDebuff,
        BuffGeneral,
        DrawCards,
        Invisibility,
        PickCards,
        DamageArea,
        DamageGeneral,
        DamageMelee,
        DamageRanged,
        DebuffMissChance,
        DebuffRestrictive,
        DebuffSevere,
        MedicalEnergize,
        MedicalHeal,
        MedicalPurify,
        ShieldsDamageArea,
        ShieldsDamageMelee,
        ShieldsDamageRanged,
        Summon,
        DamageResistanceDebuff,
        DamageResistanceBuff,
        Reflect,
        ShieldsRecharge
    }

    public interface ICardPanelContainer
    {
        bool KeepCardPanelInside();

        /// <summary>
        /// Receives the panel and the current mouse position, so the container can decide zoom
        /// separately for each panel.
        /// </summary>
        bool CardPanelShouldZoom(CardPanel panel, Vector2 mousePosition);

        void CardPanelChangedZoom(CardPanel panel, bool zoomed);

        bool ShowHiddenCards { get; }
    }

}
