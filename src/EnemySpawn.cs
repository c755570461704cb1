using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Derelicts
{
    /// <summary>
    /// A space for enemy units to spawn in
    /// </summary>
    public class EnemySpawn : TileContents
    {
        public EnemySpawnData saveData;

        public override TileContentData SaveData { get => saveData; set => saveData = (EnemySpawnData)value; }

        public override void OnPrepareRoom()
        {
            TileNPC npc = Tile.GetContents<TileNPC>();
            // When a TileNPC supplies templates, the spawn adds no units itself and only copies
            // the NPC's character maps.
            if (npc != null && npc.saveData.UnitTemplatePaths != null && npc.saveData.UnitTemplatePaths.Length > 0)
            {
                // The array is resized only when it is too short; existing longer arrays keep
                // their entries.
                if (saveData.CharacterMaps == null || saveData.CharacterMaps.Length < saveData.UnitTemplatePaths.Length)
                {
                    saveData.CharacterMaps = new string[saveData.UnitTemplatePaths.Length];
                    if (npc.saveData.CharacterMaps != null)
                        Array.Copy(npc.saveData.CharacterMaps, saveData.CharacterMaps, Mathf.Min(saveData.UnitTemplatePaths.Length, npc.saveData.CharacterMaps.Length));
                }
                return;
            }
            // Spawns are the only things that actually have to add to the combat manager
            if (CombatManager.Instance.Units.Any(u => u.Team == CombatTeam.Enemy))
            {
                return;
            }

            // If the enemy spawn doesn't have any overridden levels/equipment rolled,
            // do it now so that that it doesn't change on re-prepare
            EnemySpawnGenerator.RollSpawnLevelsAndEquipment(this, GameManager.Instance.MapView.Map, GameManager.Instance.CurrentShipLevel);
            
            List<UnitTemplate> sortedTemplates = new List<UnitTemplate>();
            // The indexes give the spawn order; templates, OverrideLevels and CharacterMaps are
            // all indexed by the original template position.
            var sortedTemplateIndexes = EnsureCharacterMaps(ref sortedTemplates);

            foreach (int i in sortedTemplateIndexes)
            {

                UnitTemplate template = sortedTemplates[i];
                CombatManager.Instance.AddUnit(
                    template.GetUnit(saveData.OverrideLevels[i]), template.GetUnitView(), 
                    saveData.CharacterMaps[i]).View.ShowHUD(false);
            }
        }

        /// <summary>
        /// Makes sure we have a parallel array of character maps to the character IDs, and that they are actually set.
        /// </summary>
        public int[] EnsureCharacterMaps(ref List<UnitTemplate> templates)
        {
            if (saveData.CharacterMaps == null || saveData.CharacterMaps.Length < saveData.UnitTemplatePaths.Length)
            {
                saveData.CharacterMaps = new string[saveData.UnitTemplatePaths.Length];
            }
            TileNPC npc = Tile.GetContents<TileNPC>();
            if (npc != null && npc.saveData.UnitTemplatePaths != null && npc.saveData.UnitTemplatePaths.Length > 0 &&
                npc.saveData.CharacterMaps != null && npc.saveData.CharacterMaps.Length > 0)
            {
                Array.Copy(npc.saveData.CharacterMaps, saveData.CharacterMaps, Mathf.Min(saveData.UnitTemplatePaths.Length, npc.saveData.CharacterMaps.Length));
                return null;
            }

            int[] sortedTemplateIndexes = EnemySpawnGenerator.GetSortedTemplates(saveData.UnitTemplatePaths, out templates);

            foreach (int i in sortedTemplateIndexes)
            {
                UnitTemplate template = templates[i];

                // A map is picked only once and then saved, so a unit keeps the same look on later
                // visits.
                if (saveData.CharacterMaps[i] == null)
                {
                    saveData.CharacterMaps[i] = template.PickCharacterMap();
                }
            }
            return sortedTemplateIndexes;
        }
    }
}
