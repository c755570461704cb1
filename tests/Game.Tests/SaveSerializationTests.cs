/*
 * Checks the save handlers on a small hand-built map: ProtoBufSaveHandlerV2 and
 * SharpSerializerSaveHandlerV1 must each serialize a map and read back the same tiles, content
 * data, landing list and counters. BuildMap and AssertSameTiles are a matched pair, so a change to
 * one needs the same change in the other. The SharpSerializer handler is also checked on SaveData
 * carrying a version-1 container, and both handlers on bytes that are not a save at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Derelicts;
using Xunit;

namespace Game.Tests
{
    public class SaveSerializationTests
    {
        // As at game start: the SaveManager ctor sets protobuf's SupportNull, which must happen
        // before any serializer for those types (reached through Map's contents) is built.
        static SaveSerializationTests() => new SaveManager(true);

        static Map BuildMap()
        {
            // Seed 42 and serial 7 are arbitrary values that AssertSameTiles looks for after
            // loading.
            var map = new Map { RandomSeed = 42, MovableIdSerial = 7 };
            for (int x = 0; x < 3; x++)
                map.SetTile(new Vector2i(x, 1), new MapTile { ContentTitle = "Room" + x, Tags = new[] { "tag" + x }, IsExplored = x == 1 });
            var landing = map.GetTile(0, 1);
            // The landing tile carries the landing data and is also added to LandingTiles, so
            // after a load both must point to one tile object.
            landing.AddContentData(new LandingTileData { Unlocked = true });
            map.GetTile(2, 1).AddContentData(new EncounterTileData { ConversationTitle = "Hello", DisplayName = "Bridge" });
            map.LandingTiles.Add(landing);
            // An int goes in here; the two handlers return it as different types, as the
            // round-trip tests show.
            map.SetData("Depth", 3);
            return map;
        }

        static void AssertSameTiles(Map loaded)
        {
            // Only the three tiles that were set come back.
            Assert.Equal(3, loaded.Tiles.Count);
            for (int x = 0; x < 3; x++)
            {
                var tile = loaded.GetTile(x, 1);
                Assert.Equal("Room" + x, tile.ContentTitle);
                Assert.Equal(new[] { "tag" + x }, tile.Tags);
                Assert.Equal(x == 1, tile.IsExplored);
            }
            Assert.True(loaded.GetTile(0, 1).GetContentData<LandingTileData>().Unlocked);
            var encounter = loaded.GetTile(2, 1).GetContentData<EncounterTileData>();
            Assert.Equal("Hello", encounter.ConversationTitle);
            Assert.Equal("Bridge", loaded.GetTile(2, 1).DisplayName);
            // The landing tile is the map's own tile, not a copy.
            Assert.Same(loaded.GetTile(0, 1), Assert.Single(loaded.LandingTiles));
            Assert.Equal(42, loaded.RandomSeed);
            Assert.Equal(7, loaded.MovableIdSerial);
        }

        [Fact]
        public void ProtoBufHandler_RoundTripsMap()
        {
            var handler = new ProtoBufSaveHandlerV2();
            // DeserializeMap reports failure through the out exception; null means the read
            // succeeded.
            var loaded = handler.DeserializeMap(handler.SerializeMap(BuildMap()), out Exception e);

            Assert.Null(e);
            AssertSameTiles(loaded);
            // MapData goes through the float wrapper, so an int comes back as a float.
            Assert.Equal(3f, loaded.GetData("Depth"));
        }

        [Fact]
        public void SharpSerializerHandler_RoundTripsMapInBinary()
        {
            var handler = new SharpSerializerSaveHandlerV1();
            var loaded = handler.DeserializeMap(handler.SerializeMap(BuildMap()), out Exception e);

            Assert.Null(e);
            AssertSameTiles(loaded);
            // SharpSerializer stores the concrete type of each MapData value.
            Assert.Equal(3, loaded.GetData("Depth"));
        }

        [Fact]
        public void SharpSerializerHandler_ReadsVersion1SaveWithContainer()
        {
            var handler = new SharpSerializerSaveHandlerV1();
            var data = new SaveData
            {
                Filename = "slot.sav", Version = 1, Title = "Derelict", Level = 4, GameVersion = "1.2.1",
                Timestamp = new DateTime(2020, 5, 6, 7, 8, 9), RequiredDLCs = new List<int> { 0 },
            };
            var mapBytes = new byte[] { 1, 2, 3 };
            handler.WriteContainerToSaveData(new SaveContainerV1
            {
                Maps = new Dictionary<string, byte[]> { ["Ship_A_1_0"] = mapBytes },
                DialogueSystem = "Variable={}",
            }, data);

            // The SaveData part is written as XML; TrimStart drops a leading byte-order mark, if
            // there is one, before the check.
            var bytes = handler.SerializeSaveData(data);
            Assert.StartsWith("<?xml", Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
            var loaded = (SaveData)handler.DeserializeSaveData(bytes, false);

            // The file name is not in the written data and comes back null, while the other fields
            // survive.
            Assert.Null(loaded.Filename);
            Assert.Equal("Derelict", loaded.Title);
            Assert.Equal(4, loaded.Level);
            Assert.Equal(data.Timestamp, loaded.Timestamp);
            Assert.Equal(new[] { 0 }, loaded.RequiredDLCs);
            // The container's map bytes and dialogue state come back unchanged inside V1Container.
            Assert.Equal(mapBytes, loaded.V1Container.Maps["Ship_A_1_0"]);
            Assert.Equal("Variable={}", loaded.V1Container.DialogueSystem);
        }

        [Fact]
        public void Handlers_ReportUnreadableData()
        {
            var junk = Encoding.UTF8.GetBytes("not a save");

            // Unreadable bytes give a null map with the exception in the out argument, for both
            // handlers, and DeserializeSaveData also gives null.
            Assert.Null(new ProtoBufSaveHandlerV2().DeserializeMap(junk, out Exception protoError));
            Assert.NotNull(protoError);
            Assert.Null(new SharpSerializerSaveHandlerV1().DeserializeMap(junk, out Exception sharpError));
            Assert.NotNull(sharpError);
            Assert.Null(new SharpSerializerSaveHandlerV1().DeserializeSaveData(junk, true));
        }
    }
}
