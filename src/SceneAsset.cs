/*
 * Describes one background sprite entry read from XML: its texture path, layer, anchors, fixed
 * position and tags. The asset bundle name is derived from the first folder under the background
 * root, cached, and used by LoadSprite to fetch the sprite. Tag helpers let callers select entries
 * by any or all tags.
 */
namespace Derelicts
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Xml.Serialization;

	using UnityEngine;

	[XmlRoot]
	public class SceneAsset: DatabaseEntry
	{
		public const string SceneAssetPath = "Assets/Sprites/Backgrounds";
		public const string DLC1SceneAssetPath = "Assets/DLC1/Sprites/Backgrounds";

		/// <summary>
		/// Background folder names under the DLC1 background root.
		/// </summary>
		public static string[] DLC1Folders = { "desert", "desertwreck", "habitations", "iceland", "icewreck" };

		private string _assetBundleName = null;

		[XmlElement]
		public string TexturePath { get; set; }

		[XmlElement]
		public int Layer { get; set; }

		public enum Anchor
		{
			None,
			Left,
			Right,
			Top,
			Bottom,
			Center,
			Fixed
		}

		[XmlArray]
		public Anchor[] AnchorX { get; set; }

		[XmlArray]
		public Anchor[] AnchorY { get; set; }

		[XmlElement]
		public Vector2 FixedPosition { get; set; }

		[XmlArray]
		[XmlArrayItem("Tag")]
		public string[] Tags { get; set; }

		public string DisplayName { get => GetDisplayName(TexturePath); }

		/// <summary>
		/// Example: "Assets/Sprites/Backgrounds/Ice Land/rock.png" becomes "IceLand/rock.png", then
		/// "iceland", then "SceneAssets/iceland". The result is cached, so a later change to
		/// TexturePath is ignored.
		/// </summary>
		public string GetAssetBundleName()
		{
			if (_assetBundleName != null) return _assetBundleName;

			string name = TexturePath.Replace("\\", "/");
			name = name.Replace("Assets/Sprites/Backgrounds/", "");
			name = name.Replace("Assets/DLC1/Sprites/Backgrounds/", "");
			name = name.Replace(" ", "");

			int slashIx = name.IndexOf("/");
			if (slashIx > 0) name = name.Substring(0, slashIx);
			name = name.ToLower();

			if (TexturePath.StartsWith("Assets/DLC1"))
				_assetBundleName = $"DLC1/SceneAssets/{name}";
			else
				_assetBundleName = $"SceneAssets/{name}";

			return _assetBundleName;
		}

		public Sprite LoadSprite()
		{
			return (Sprite)AssetLoader.LoadAsset(GetAssetBundleName(), TexturePath);
		}

		/// <summary>
		/// True if any given tag is in Tags; false for an empty input or when Tags is null.
		/// </summary>
		public bool MatchesTags(IEnumerable<string> tags)
		{
			foreach (var tag in tags)
			{
				if (Tags != null && Array.IndexOf(Tags, tag) != -1) return true;
			}
			return false;
		}

		/// <summary>
		/// True only if every given tag is in Tags; an entry with no tags never matches, even for
		/// an empty input.
		/// </summary>
		public bool MatchesAllTags(string[] tags)
		{
			if (Tags == null || Tags.Length==0) return false;

			for (int i = 0; i < tags.Length; i++)
			{
				if (Array.IndexOf(Tags, tags[i]) == -1) return false;
			}

			return true;
		}

		/// <summary>
		/// Strips the background root plus its separator and a .png or .jpg extension. For example,
		/// "Assets/Sprites/Backgrounds/desert/dune.png" gives "desert/dune".
		/// </summary>
		public static string GetDisplayName(string texturePath)
		{
			string name;
			if (texturePath.StartsWith(DLC1SceneAssetPath))
				name = texturePath.Substring(DLC1SceneAssetPath.Length + 1);
			else
				name = texturePath.Substring(SceneAssetPath.Length + 1);
			if (name.EndsWith(".png") || name.EndsWith(".jpg"))
				name = name.Substring(0, name.Length - 4);
			name = name.Replace("\\", "/");
			return name;
		}
	}
}
