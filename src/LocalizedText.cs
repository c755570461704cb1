/*
 * Holds serializable font and material sets for each language, gathered in a LanguageFonts asset
 * that can be created from the editor's Derelicts menu. LocalizedTextAttribute has no members and
 * serves only as a property attribute marker.
 */
using System;
using TMPro;
using UnityEngine;

namespace Derelicts
{
	[Serializable]
	public class LanguageFontMaterials
	{
		public TMP_FontAsset font;
		public Material normalMaterial;
		public Material activeGlowMaterial;
		public Material hoverMaterial;
		public Material outlineMaterial;
		public Material softMaskMaterial;
	}

	[Serializable]
	public class LanguageFont
	{
		public LanguageFontMaterials exoFont;

		public LanguageFontMaterials komikaFont;
		/// <summary>
		/// Each size and line-spacing value sits beside the font set it follows.
		/// </summary>
		public float komikaSize;
		public LanguageFontMaterials komikaTitleFont;
		public float komikaTitleSize;

		public LanguageFontMaterials actionManFont;
		public float actionManSize;
		public float actionManLineSpacing;

		public LanguageFontMaterials heavyweightFont;
	}

	[CreateAssetMenu(menuName = "Derelicts/LanguageFonts")]
	public class LanguageFonts : ScriptableObject
	{
		public string[] languageCodes;
		public LanguageFont[] languageFonts;
	}

	public class LocalizedTextAttribute : PropertyAttribute
	{
	}
}
