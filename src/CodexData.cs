/*
 * Builds the codex's tabbed catalogue from localization tables. Initialize scans the TutorialTips
 * table for fields whose names start with "Codex/Tab/", builds an entry list for each one, and
 * keeps the tab keys in a sorted list so integer indices map to tabs. Glossary tabs take title and
 * description key pairs from the CardTips table, while other tabs collect matching
 * "Codex/<tab>/…/Name" fields from TutorialTips. Entries hold only keys and a table id, so their
 * text is looked up when it is shown. Initialize must run before any lookup, because the
 * dictionary and key list start out null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Derelicts
{
	public class CodexData
	{
		private Dictionary<string, List<CodexEntry>> _contents;
		private List<string> _tabKeys;

		public class CodexEntry
		{
			public string nameKey;
			public string descriptionKey;
			public Localize.TextTable textTable;

			public string GetName()
			{
				return Localize.GetTable(textTable)[nameKey];
			}

			public string GetText()
			{
				return Localize.GetTable(textTable)[descriptionKey].Replace("[ABILITY TREE]", "");
			}
		}

		public void Initialize()
		{
			_contents = new Dictionary<string, List<CodexEntry>>();

			LocalizedTextTable localizationTable = Localize.GetTable(Localize.TextTable.TutorialTips);
			foreach (var field in localizationTable.fields) {
				if (field.name.StartsWith("Codex/Tab/")) {
					List<CodexEntry> entries = GetEntries(localizationTable, field.name);
					// Dictionary.Add throws if two fields produce the same tab key.
					_contents.Add(field.name, entries);
				}
			}

			_tabKeys = _contents.Keys.ToList();
			// The default string sort fixes tab order, and index 0 is the first key in that order.
			// GetEntries(int) and the panel's tab buttons rely on this order.
			_tabKeys.Sort();
		}

		public List<string> GetTabNameKeys()
		{
			return _tabKeys;
		}

		/// <summary>
		/// Unlike the int overload, an unknown tab name throws KeyNotFoundException here.
		/// </summary>
		public List<CodexEntry> GetEntries(string tabName)
		{
			return _contents[tabName];
		}

		public List<CodexEntry> GetEntries(int index)
		{
			// An out-of-range index is logged and answered with a fresh empty list instead of an
			// exception.
			if (index < 0 || index >= _tabKeys.Count) {
				Debug.LogError("Invalid codex index: " + index);
				return new List<CodexEntry>();
			}

			return _contents[_tabKeys[index]];
		}

		private List<CodexEntry> GetEntries(LocalizedTextTable table, string tabName)
		{
			var entries = new List<CodexEntry>();

			if (tabName.EndsWith("Glossary")) {
				var cardTipTable = Localize.GetTable(Localize.TextTable.CardTips);
				List<string> facetNameKeys =
					cardTipTable.fields.Where(f => f.name.EndsWith("_title")).Select(f => f.name).ToList();

				foreach (string key in facetNameKeys) {
					// Each title key is paired with its description key by swapping the suffix,
					// e.g. "Burn_title" becomes "Burn_desc".
					string descriptionKey = key.Substring(0, key.LastIndexOf("_title")) + "_desc";
					entries.Add(new CodexEntry {
						nameKey = key,
						descriptionKey = descriptionKey,
						textTable = Localize.TextTable.CardTips
					});
				}

				// Entries are ordered by their localized display names, not by key.
				entries.Sort((a, b) => cardTipTable[a.nameKey].CompareTo(cardTipTable[b.nameKey]));
			} else {
				string groupExpression = "Codex/" + tabName.Substring(tabName.LastIndexOf('/') + 1) + "/.*/Name";
				Regex groupRegexp = new Regex(groupExpression);

				foreach (var f in table.fields.Where(f => groupRegexp.Match(f.name).Success)) {
					// Fields whose names contain "DLC1" are left out unless that DLC is installed.
					if (f.name.Contains("DLC1") && !GameManager.SaveManager.DLC.IsDLCInstalled((int)DLCManager.DLCType.DLC1)) continue;
				
					entries.Add(new CodexEntry {
						nameKey = f.name,
						descriptionKey = f.name.Replace("/Name", "/Description"),
						textTable = Localize.TextTable.TutorialTips
					});
				}

				// Entries are ordered by their localized names in the TutorialTips table.
				entries.Sort((a, b) => table[a.nameKey].CompareTo(table[b.nameKey]));
			}

			return entries;
		}
	}

}
