/*
 * Holds the game body of a version-1 save: map blobs by name, characters, mercenaries, game state
 * and dialogue data.
 */
using System.Collections.Generic;

namespace Derelicts
{
	public class SaveContainerV1
	{
		public Dictionary<string, byte[]> Maps { get; set; }

		public List<SavedCharacter> Characters { get; set; }

		public List<SavedMercenary> Mercenaries { get; set; }

		public GameState State { get; set; }

		public string DialogueSystem { get; set; }

		public SaveContainerV1() { }
	}
}
