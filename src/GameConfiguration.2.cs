/*
 * Serves as a single Unity asset of shared game values: set piece icon tables, character
 * templates, economy costs, audio clips and the option lists for video and UI settings. Lookups
 * find a MapPieceSet's entry by linear search, then turn a map symbol into an index into that
 * entry's gridIcons. Symbols below the set-piece range fall back to the background set. Character
 * templates are found by enum value, by array position or by matching their class ID string, and
 * map item types by asset name.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Derelicts
{
    // @class GameConfiguration
    //
    // Holds game shared parameters, like:
    //  - character data
    //  - ship generation info
    //  - level generation info
    //  - RPG stuff
    // etc.
    public class GameConfiguration : ScriptableObject
    {
        /// <summary>
        /// One entry per MapPieceSet. gridIcons is indexed by how far a symbol sits from the set's
        /// character offset, so its order must follow letter order; the HowTo note on the list asks
        /// for this.
        /// </summary>
        [Serializable]
        public class SetPieceConfiguration
        {
            public MapPieceSet set;
            public UIMapIconInfo[] gridIcons;
            public string[] gridBundles;
            public string[] mapBundles;
        }

        public GameObject systemMenuPrefab;
        public UIMapIconInfo[] mapGridIcons;
        public UIMapIconInfo defaultGridIcon;
        [HowTo("List of all set pieces, ensure that their arrays are sorted by letter.")]
        [Header("Set pieces")]
        public SetPieceControlsHelp setPieceControlsHelp = new SetPieceControlsHelp();
        /// <summary>
        /// Searched linearly by SetPieceIndex; if a set appears more than once, only the first
        /// entry is ever returned.
        /// </summary>
        public SetPieceConfiguration[] setPiecesConfiguration = new SetPieceConfiguration[0];

        [Space]
        public UnitTemplate[] characterTemplates;
        public string aiWaitResponseKey = "...";

        public float nonCombatLightLevel = 0.2f;
        public float combatLightLevel = 0.1f;

        /// <summary>
        /// Not read by any lookup here; GetMapItemType searches MapItemType.AllTypes instead of
        /// this array.
        /// </summary>
        public MapItemType[] resourceTypes;
        public string creditsDetachmentName = "Credits";

        public int initialCredits = 100;
        public int baseStationAdvisorCost = 50;
        public int explorationAdvisorCost = 25;
        public int shipLevelCost = 150;
        public int cloakCost = 250;

        public float minShipScreenPan = -2.4f;
        public float maxShipScreenPan = 2.4f;

        [Space]
        public AudioClip baseMusic;
        public AudioClip explorationMusic;
        public AudioClip combatMusic;
        public AudioClip victoryMusic;
        public AudioClip defeatMusic;
        public AudioClip gameOverMusic;
        [Space]

        public AudioClip[] buttonSounds;
        public AudioClip radarSweepSound;
        public AudioClip radarQueryActivateSound;
        public AudioClip radarQueryDeactivateSound;
        public AudioClip activateMovementSound;
        public AudioClip unitLevelUpSound;
        public AudioClip lootReceivedSound;
        public AudioClip failureSound;
        public AudioClip outOfEnergySound;
        public AudioClip radioStaticSound;
        public AudioClip dialogueOverSound;
        public AudioClip pcDialogueOverSound;
        public AudioClip unitSelectionReceivedSound;

        [Space]
        public BarkSound[] hitBarkSounds;
        public BarkSound[] damagedBarkSounds;
        [Space]
        public BarkSound[] characterBarkSounds;

        [Serializable]
        public class IntSetting
        {
            public string label;
            public int value;
        }

        [Serializable]
        public class FloatSetting
        {
            public string label;
            public float value;
        }

        [Serializable]
        public class VideoResolution
        {
            public string label;
            public int width;
            public int height;

            /// <summary>
            /// Builds the menu text for one resolution, e.g. label "HD" with 1280 and 720 gives "HD
            /// (1280x720)".
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0} ({1}x{2})", label, width, height);
            }
        }

        public IntSetting[] frameRates;
        public VideoResolution[] resolutions;
        public FloatSetting[] qualities;
        public FloatSetting[] plateSizes;

        /// <summary>
        /// Groups bark clips with a minLevel threshold; hitBarkSounds, damagedBarkSounds and
        /// characterBarkSounds each hold a list of these.
        /// </summary>
        [Serializable]
        public class BarkSound
        {
            public int minLevel;
            public AudioClip[] clips;
        }

        
        
        /// <summary>
        /// The enum's numeric value is used directly as the array position, so characterTemplates
        /// must be ordered to match CharacterClass.
        /// </summary>
        public UnitTemplate GetCharacterTemplate(CharacterClass characterClass)
        {
            int lookup = (int)characterClass;
            return GetCharacterTemplate(lookup);
        }

        /// <summary>
        /// Returns the position of the first entry whose set matches, or -1 when none does.
        /// GetSetPiece and GetUIMapIconInfoFor both rely on that -1.
        /// </summary>
        public int SetPieceIndex(MapPieceSet set)
        {
            
            return Array.FindIndex(setPiecesConfiguration, x => x.set == set);
        }
        /// <summary>
        /// An unknown set throws NotImplementedException rather than returning null, so callers
        /// never get a null entry back.
        /// </summary>
        public SetPieceConfiguration GetSetPiece(MapPieceSet set)
        {
            int index = SetPieceIndex(set);
            if (index != -1)
            {
                return setPiecesConfiguration[index];
            }
            else
            {
                throw new NotImplementedException("Unknown set piece");
            }
        }

        /// <summary>
        /// Maps a grid symbol to its icon: it subtracts the set-piece character offset from the
        /// symbol and uses the result as an index into the set's gridIcons.
        /// </summary>
        public UIMapIconInfo GetUIMapIconInfoFor(MapPieceSet set, char symbol)
        {
            UIMapIconInfo uimii = null;
            int index = SetPieceIndex(set);

            if (index == -1)
            {
                throw new NotImplementedException("Unknown set piece!");
            }

            // A symbol below the set-piece offset is treated as a background symbol. It is
            // re-indexed against the Background entry using that set's own offset, so the
            // requested set is ignored for it.
            int indexInMii = symbol - SetPieceDictionaries.SetPieceCharacterOffset;
            if (indexInMii < 0)
            {
                index = SetPieceIndex(MapPieceSet.Background);
                indexInMii = symbol - SetPieceDictionaries.BackgroundCharacterOffset;
            }

            uimii = setPiecesConfiguration[index].gridIcons[indexInMii];
            return uimii;
        }

        public UnitTemplate GetCharacterTemplate(int index)
        {
            return characterTemplates[index];
        }

        /// <summary>
        /// Returns the template's unitView, or null when the template slot in characterTemplates
        /// holds null.
        /// </summary>
        public GameObject GetCharacterTemplatePrefab(CharacterClass characterClass)
        {
            UnitTemplate template = GetCharacterTemplate(characterClass);
            if (template != null)
            {
                return template.unitView;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Compares classID against each template's cls with ordinal string equality and returns
        /// the first match, or -1 when none matches.
        /// </summary>
        public int FindCharacterClassIndex(string classID)
        {
            for (int i = 0; i < characterTemplates.Length; ++i)
            {
                if (classID == characterTemplates[i].cls)
                {
                    return i;
                }
            }
            return -1;
        }


        /// <summary>
        /// Logs an error when no template has the given class ID, then still passes the result
        /// index on to GetCharacterTemplate.
        /// </summary>
        public UnitTemplate GetDefaultCharacterForClass(string classID)
        {
            int index = FindCharacterClassIndex(classID);
            if (index == -1)
            {
                UnityEngine.Debug.LogError("Couldn't find character configuration for class " + classID);
            }
            return GetCharacterTemplate(index);
        }

        /// <summary>
        /// Picks one entry from buttonSounds through the Random extension. Returns null when the
        /// array is empty, so callers must allow for having no clip.
        /// </summary>
        public AudioClip GetButtonClip()
        {
            if (buttonSounds.Length > 0)
            {
                return buttonSounds.Random();
            }
            return null;
        }

        /// <summary>
        /// Returns the first type in MapItemType.AllTypes whose assetName matches, or null. Count()
        /// and First() each run the query, so the list is walked twice on a hit.
        /// </summary>
        public MapItemType GetMapItemType(string assetName)
        {
            var mapItemTypes = MapItemType.AllTypes;
            var items = from i in mapItemTypes
                        where i.assetName == assetName
                        select i;

            if (items.Count() > 0)
            {
                return items.First();
            }
            return null;
        }
    }
}
