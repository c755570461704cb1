/*
 * Tile contents that register with the game clock for ticks and can relocate to another tile,
 * taking everything under their container object along.
 */
using UnityEngine;

namespace Derelicts
{
	public abstract class MovableObject : TileContents, IMapObject
	{
		public abstract void Tick(int time);

		public override void Initialize()
		{
			base.Initialize();
			MapContainer = gameObject;
			GameManager.Clock.AddObject(this);
		}

		/// <summary>
		/// Deregisters from the clock only while a GameManager instance still exists.
		/// </summary>
		protected virtual void OnDestroy()
		{
			if (GameManager.HasInstance)
			{
				GameManager.Clock.RemoveObject(this);
			}
		}

		/// <summary>
		/// Sibling components move first, each with its record. The loop also finds this object and
		/// skips it, so it moves last, after the content title. The container is then placed at the
		/// new tile's world position and shifted 0.01 along negative z.
		/// </summary>
		public virtual void MoveTo(MapTile newTile)
		{
			// Move all other contents of the container along to the new tile
			var contents = MapContainer.GetComponentsInChildren<TileContents>();
			foreach (var content in contents)
			{
				if ((content as MovableObject) != this)
				{
					Tile.RemoveContent(content);
					content.Tile = newTile;
					newTile.AddContents(content);
					newTile.AddContentData(content.SaveData);
				}
			}

			newTile.ContentTitle = Tile.ContentTitle;
			Tile.ContentTitle = null;

			Tile.RemoveContent(this);
			newTile.AddContents(this);
			newTile.AddContentData(SaveData);

			Tile = newTile;

			MapContainer.transform.position = GameManager.Instance.MapView.TileToWorldPosition(newTile.Position);
			MapContainer.transform.Translate(0, 0, -0.01f);
		}
	}
}
