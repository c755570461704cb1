/*
 * Holds the relative paths of the XML database, with DLC1 variants under a "DLC1/" prefix. Load
 * rebuilds the Database singleton from the asset bundle and then notifies subscribers. The Save
 * methods serialize entries from Database.Instance into XML files under Application.dataPath.
 * Several of them split entries into a base file and a DLC1 file by bundle name. CreateUniqueID
 * draws random hex-suffixed ids until it finds one that ID does not know yet.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using UnityEngine;

namespace Derelicts
{
public static class DatabaseManager
{
    public const string DatabaseXMLPath = "XMLDatabase";
    public const string DLC1DatabaseXMLPath = "DLC1/XMLDatabase";
    public const string SceneAssetXMLPath = "XMLDatabase/Backgrounds";
    public const string DLC1SceneAssetXMLPath = "DLC1/XMLDatabase/Backgrounds";
    public const string SceneAssetXMLFilename = "SceneAssets.xml";

    public const string AudioAssetXMLPath = "XMLDatabase/Audio";
    public const string DLC1AudioAssetXMLPath = "DLC1/XMLDatabase/Audio";
    public const string AudioAssetXMLFilename = "AudioAssets.xml";
    
    public const string ComicPanelEffectXMLPath = "XMLDatabase/ComicPanelEffects";
    public const string ComicPanelEffectXMLFilename = "ComicPanelEffects.xml";
    public const string ComicPanelEffectDLC1XMLPath = "DLC1/XMLDatabase/ComicPanelEffects";
    
    public const string EquipmentXMLPath = "XMLDatabase/Equipment";

    public const string ModTemplateXMLFilename = "ModTemplates.xml";
    
    public const string CardXMLPath = "XMLDatabase/Cards";
    /// <summary>
    /// This differs from CardScriptPath only by its leading "Assets/" folder.
    /// </summary>
    public const string CardScriptAssetPath = "Assets/CardScripts";
    public const string CardScriptPath = "CardScripts";

    public const string CharacterXMLPath = "XMLDatabase/Characters";
    public const string CharacterAbilityXMLFilename = "CharacterAbilities.xml";

    public const string ShipXMLPath = "XMLDatabase/Ships";
    public const string ShipPiecesXMLFilename = "Pieces.xml";

	public const string InventoryItemXMLPath = "XMLDatabase/Items";

    public const string PortraitPath = "Resources/CharacterPortraits";
    /// <summary>
    /// This is also the exact bundle name that selects base-game portraits in
    /// SaveCharacterPortraitsToXML.
    /// </summary>
    public const string PortraitResourcePath = "CharacterPortraits";
	public const string PortraitXMLPath = "XMLDatabase/Characters";
    public const string DLC1PortraitXMLPath = "DLC1/XMLDatabase/Characters";
	public const string PortraitXMLFilename = "CharacterPortraits.xml";
	public const string PlayerPortraitResourcePath = "CharacterPortraits/PlayerPortraits";

	/// <summary>
	/// With XmlType "Database", each single-entry card or item file gets a root element named
	/// Database, the same as the array files written by SaveAssetsToXML.
	/// </summary>
	[XmlType("Database")]
	public class DatabaseCardWrapper
	{
        public Card Card { get; set; }
	}

	[XmlType("Database")]
	public class DatabaseItemWrapper
	{
        public InventoryItem InventoryItem { get; set; }
	}

    public static Action OnDatabaseLoadComplete;

    public static void Load(bool forceClearIDs = false)
    {
        Database.Instance.Clear();
            
        // IDs are reset when the caller forces it, or whenever the game is not in play mode, such
        // as in the editor.
        if (forceClearIDs || !Application.isPlaying)
        {
            ID.ClearIDs();
        }

        // The order is clear, optional ID reset, read, then notify. Subscribers therefore only see
        // a fully rebuilt database.
        Database.Instance.ReadFromAssetBundle();
        OnDatabaseLoadComplete.SafeInvoke();
    }

    /// <summary>
    /// When assets is null, every entry of T in the database is written. The output is an array
    /// under a Database root. For example, SceneAssetXMLPath with SceneAssetXMLFilename writes to
    /// dataPath/XMLDatabase/Backgrounds/SceneAssets.xml.
    /// </summary>
    public static void SaveAssetsToXML<T>(string path, string filename, T[] assets = null) where T : DatabaseEntry
    {
        Type t = typeof(T);
        string saveFile = Path.Combine(Path.Combine(Application.dataPath, path), filename);

        var xmlSerializer = new XmlSerializer(t.MakeArrayType(), new XmlRootAttribute("Database"));
        StreamWriter fileStream = new StreamWriter(saveFile);
        // This forces "\n" line endings whatever platform the file is written on.
        fileStream.NewLine = "\n"; 

        if (assets != null)
        {
            xmlSerializer.Serialize(fileStream, assets);
        }
        else
        {
            T[] db = Database.Instance.GetEntries<T>();
            xmlSerializer.Serialize(fileStream, db);
        }
        fileStream.Close();
    }

    public static void SaveCardToXML(Card card)
    {
        // Each card gets its own file at dataPath/XMLDatabase/Cards/<Type>/<DatabaseID>.xml.
        // CreateDirectory makes the type folder when it is missing.
        string path = Path.Combine(Path.Combine(Application.dataPath, CardXMLPath), card.Type.ToString());
        Directory.CreateDirectory(path);

        var cardWrapper = new DatabaseCardWrapper();
        cardWrapper.Card = card;
            
        var xmlSerializer = new XmlSerializer(typeof(DatabaseCardWrapper));
        string filename = string.Format("{0}.xml", card.DatabaseID);
        // Backslashes are turned into forward slashes so the path has a single separator style.
        StreamWriter fileStream = new StreamWriter(Path.Combine(path, filename).Replace("\\", "/"));
        fileStream.NewLine = "\n"; 

        xmlSerializer.Serialize(fileStream, cardWrapper);
        fileStream.Close();
    }

    public static void SaveInventoryItemToXML(InventoryItem item)
    {
        string path = Path.Combine(Application.dataPath, InventoryItemXMLPath);

        var itemWrapper = new DatabaseItemWrapper();
        itemWrapper.InventoryItem = item;
            
        var xmlSerializer = new XmlSerializer(typeof(DatabaseItemWrapper));
        string filename = string.Format("{0}.xml", item.DatabaseID);
        StreamWriter fileStream = new StreamWriter(Path.Combine(path, filename).Replace("\\", "/"));
        fileStream.NewLine = "\n"; 

        xmlSerializer.Serialize(fileStream, itemWrapper);
        fileStream.Close();
    }

    public static string GetCardXMLAssetPath(Card card)
    {
        // Builds a project-relative path from card.CardID, such as
        // "Assets/XMLDatabase/Cards/<Type>/<CardID>.xml".
        string path = Path.Combine("Assets/" + CardXMLPath, card.Type.ToString());
        string filename = string.Format("{0}.xml", card.CardID);
        return Path.Combine(path, filename).Replace("\\", "/");
    }

    public static string GetInventoryItemXMLAssetPath(InventoryItem item)
    {
        string filename = string.Format("{0}.xml", item.DatabaseID);
        return Path.Combine("Assets/" + InventoryItemXMLPath, filename).Replace("\\", "/");
    }

    public static void SaveSceneAssetsToXML()
    {
        // Scene assets are split by bundle name prefix. An asset whose bundle starts with neither
        // prefix is written to neither file.
        var assets = Database.Instance.GetEntries<SceneAsset>().Where(a => a.GetAssetBundleName().StartsWith("SceneAssets/")).ToArray();
        SaveAssetsToXML<SceneAsset>(SceneAssetXMLPath, SceneAssetXMLFilename, assets);

        var dlcAssets = Database.Instance.GetEntries<SceneAsset>().Where(a => a.GetAssetBundleName().StartsWith("DLC1/SceneAssets/")).ToArray();
        SaveAssetsToXML<SceneAsset>(DLC1SceneAssetXMLPath, SceneAssetXMLFilename, dlcAssets);
    }

    public static void SaveComicPanelEffectsToXML()
    {
        // The base file takes entries with no bundle name or one not starting with "DLC". The DLC1
        // file takes only the exact name "DLC1". A bundle named "DLC2" would therefore go into
        // neither file.
        var assets = Database.Instance.GetEntries<ComicPanelEffect>().Where(e => e.BundleName == null || !e.BundleName.StartsWith("DLC")).ToArray();
        SaveAssetsToXML<ComicPanelEffect>(ComicPanelEffectXMLPath, ComicPanelEffectXMLFilename, assets);

        var dlcAssets = Database.Instance.GetEntries<ComicPanelEffect>().Where(e => e.BundleName == "DLC1").ToArray();
        SaveAssetsToXML<ComicPanelEffect>(ComicPanelEffectDLC1XMLPath, ComicPanelEffectXMLFilename, dlcAssets);
    }
        
    public static void SaveSoundEffectsToXML()
    {
        var assets = Database.Instance.GetEntries<AudioAsset>().Where(e => e.BundleName == null || !e.BundleName.StartsWith("DLC")).ToArray();
        SaveAssetsToXML<AudioAsset>(AudioAssetXMLPath, AudioAssetXMLFilename, assets);

        var dlcAssets = Database.Instance.GetEntries<AudioAsset>().Where(e => e.BundleName == "DLC1").ToArray();
        SaveAssetsToXML<AudioAsset>(DLC1AudioAssetXMLPath, AudioAssetXMLFilename, dlcAssets);
    }

    public static void SaveShipPiecesToXML()
    {
        // No array is passed, so every ShipPiece in the database is written.
        SaveAssetsToXML<ShipPiece>(ShipXMLPath, ShipPiecesXMLFilename);
    }

    public static void SaveCardsToXML()
    {
        Card[] cards = Database.Instance.GetEntries<Card>();
        // Cards of type None are never saved.
        CardType[] types = (CardType[])System.Enum.GetValues(typeof(CardType));
        // Types are visited in enum order, and each matching card is written to its own file
        // through SaveCardToXML.
        foreach (CardType type in types)
        {
            if (type == CardType.None)
                continue;

            Card[] typeCards = cards.Where(c => c.Type == type).ToArray();
            if (typeCards == null || typeCards.Length == 0)
                continue;

            foreach (Card card in typeCards)
            {
                SaveCardToXML(card);
            }
        }
    }

    public static void SaveAbilitiesToXML()
    {
        SaveAssetsToXML<CharacterAbility>(CharacterXMLPath, CharacterAbilityXMLFilename);
    }

    public static void SaveCharacterPortraitsToXML()
    {
        // Base portraits are those with bundle "CharacterPortraits" and DLC1 portraits those with
        // "DLC1/CharacterPortraits". Any other bundle name is not saved.
        var assets = Database.Instance.GetEntries<CharacterPortrait>().Where(p => p.BundleName == PortraitResourcePath).ToArray();
        SaveAssetsToXML<CharacterPortrait>(CharacterXMLPath, PortraitXMLFilename, assets);

        var dlcAssets = Database.Instance.GetEntries<CharacterPortrait>().Where(p => p.BundleName == "DLC1/CharacterPortraits").ToArray();
        // This only logs the tag count of one DLC portrait and has no effect on what is written.
        var leonie = dlcAssets.FirstOrDefault(p => p.AssetPath.Contains("leonie"));
        if (leonie != null)
            Debug.Log("*** tags " + leonie.Tags.Length);
        SaveAssetsToXML<CharacterPortrait>(DLC1PortraitXMLPath, PortraitXMLFilename, dlcAssets);
    }

    public static ID CreateUniqueID(string prefix)
    {
        // The database is loaded first so that the ID lookup below sees the ids that already
        // exist.
        if (!Database.HasInstance())
        {
            Load();
        }
        
        string uniqueID = null;
        bool found = false;
        do
        {
            // Random.Range excludes its upper bound here, so the value runs from 1 to 16777214 and
            // always fits six hex digits. For example, 255 with prefix "card" gives "card_0000FF".
            // The draw repeats until ID.GetID reports NoID.
            var value = UnityEngine.Random.Range(1, 16777215);
            uniqueID = string.Format("{0}_{1:X6}", prefix, value);
            if (ID.GetID(uniqueID) == ID.NoID)
            {
                found = true;
            }
        } while (!found);

        return ID.CreateID(uniqueID);
    }
}
}
