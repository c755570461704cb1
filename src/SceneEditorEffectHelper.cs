/*
 * On start, finds the scene's SceneGenerator and shows the inspector-selected room-condition
 * effect.
 */
using UnityEngine;

namespace Derelicts
{
	public class SceneEditorEffectHelper: MonoBehaviour
	{
		public MapTile.StatusFlags testRoomCondition;

		void Start()
		{
			SceneGenerator sceneGenerator = FindObjectOfType<SceneGenerator>();
			sceneGenerator.ShowRoomConditionEffect(testRoomCondition);
		}
	}
}
