/*
 * Fills the combat roster when a room holding an NPC tile is prepared. It removes all enemy units
 * and then, unless an encounter on the tile is cleared, adds one unit per template path in the
 * save data. Each template's character map is picked once and stored in CharacterMaps, so later
 * preparations reuse it.
 */
using System.Collections.Generic;

namespace Derelicts
{
    public class TileNPC : TileContents
    {
        public TileNPCData saveData;
        
        public override TileContentData SaveData
        {
            get { return saveData; }
            set { saveData = (TileNPCData) value; }
        }

        public string ButtonText
        {
            // Falls back to the UI/Talk key when the save data has no button text.
            get { return !string.IsNullOrEmpty(saveData.ButtonText) ? saveData.ButtonText : "UI/Talk"; }
        }

        public override void OnPrepareRoom()
        {
            // Enemy units are removed even when none are added, so a cleared encounter leaves the
            // room with no enemy units.
            CombatManager.Instance.RemoveEnemyUnits();
            
            var encounter = Tile.GetContents<EncounterTile>();
            if (encounter == null 
                || !encounter.IsCleared)
            {
                if (saveData.UnitTemplatePaths != null)
                {
                    // The map array is recreated, dropping earlier picks, only when it is missing
                    // or shorter than the template list.
                    if (saveData.CharacterMaps == null || saveData.CharacterMaps.Length < saveData.UnitTemplatePaths.Length)
                    {
                        saveData.CharacterMaps = new string[saveData.UnitTemplatePaths.Length];
                    }
                    
                    List<UnitTemplate> templates;
                    // The returned indices address both templates and CharacterMaps and are
                    // visited in the order GetSortedTemplates gives.
                    var templateIndices = EnemySpawnGenerator.GetSortedTemplates(saveData.UnitTemplatePaths, out templates);
                    
                    foreach (int index in templateIndices)
                    {
                        var template = templates[index];
                        if (saveData.CharacterMaps[index] == null)
                        {
                            saveData.CharacterMaps[index] = template.PickCharacterMap();
                        }
                        CombatManager.Instance.AddUnit(template.GetUnit(), template.GetUnitView(), saveData.CharacterMaps[index]);
                    }
                }
            }
        }
    }
}
