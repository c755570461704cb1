/*
 * Splits saving into three contracts: ISaveBackend lists, reads, writes and deletes raw byte files
 * by name, ISaveFormatHandler turns those bytes into ISaveData and maps and back again, and
 * ISaveData holds a save's header fields and game state. SaveMode separates normal saves from
 * hardcore ones.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using Polenter.Serialization;

namespace Derelicts
{
    public enum SaveMode
    {
        None,
        Normal,
        Hardcore
    }

    public interface ISaveBackend
    {
        string[] GetAllSaveFileNames();

        byte[] ReadSaveFile(string filename);

        bool WriteSaveData(string filename, byte[] data, bool compress);

        void DeleteSaveFile(string filename);

        bool IsNewSaveSlotAvailable();
    }

    public interface ISaveData
    {
        string Filename { get; set; }

        int Version { get; set; }

        string Title { get; set; }

        DateTime Timestamp { get; set; }

        int Level { get; set; }

        string Details { get; set; }

        string GameVersion { get; set; }

        string InitialGameVersion { get; set; }

        SaveMode SaveMode { get; set; }

        string OriginalLanguageCode { get; set; }

        List<int> RequiredDLCs { get; set; }

        /// <summary>
        /// Each map is kept as bytes, the same type SerializeMap produces and DeserializeMap
        /// consumes.
        /// </summary>
        Dictionary<string, byte[]> Maps { get; set; }

        List<SavedCharacter> Characters { get; set; }

        List<SavedMercenary> Mercenaries { get; set; }

        GameState State { get; set; }

        string DialogueSystem { get; set; }
    }

    public interface ISaveFormatHandler
    {
        ISaveData DeserializeSaveData(byte[] data, bool headersOnly);

        ISaveData CreateSaveData();

        byte[] SerializeSaveData(ISaveData data);

        /// <summary>
        /// Passes any exception back through the out parameter alongside the returned map.
        /// </summary>
        Map DeserializeMap(byte[] mapData, out Exception e);

        byte[] SerializeMap(Map map);
    }
}
