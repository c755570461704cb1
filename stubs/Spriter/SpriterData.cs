// Stands in for SpriterDotNet's data model (Spriter, entities, animations, character maps, frame data) as plain serializable fields.
using System;
using System.Collections.Generic;

namespace SpriterDotNet
{
    [Serializable]
    public class Spriter
    {
        public SpriterFolder[] Folders = new SpriterFolder[0];
        public SpriterEntity[] Entities = new SpriterEntity[0];
    }

    [Serializable]
    public class SpriterFolder
    {
        public int Id;
        public string Name;
        public SpriterFile[] Files = new SpriterFile[0];
    }

    [Serializable]
    public class SpriterFile
    {
        public int Id;
        public string Name;
        public SpriterFileType Type;
        public float Width, Height, PivotX, PivotY = 1;
    }

    [Serializable]
    public class SpriterObjectInfo
    {
        public string Name;
        public SpriterObjectType ObjectType;
        public float Width, Height;
    }

    [Serializable]
    public class SpriterEntity
    {
        public int Id;
        public string Name;
        public SpriterObjectInfo[] ObjectInfos = new SpriterObjectInfo[0];
        public SpriterCharacterMap[] CharacterMaps = new SpriterCharacterMap[0];
        public SpriterAnimation[] Animations = new SpriterAnimation[0];
    }

    [Serializable]
    public class SpriterCharacterMap
    {
        public int Id;
        public string Name;
        public SpriterMapInstruction[] Maps = new SpriterMapInstruction[0];
    }

    // Replaces file (FolderId, FileId) by (TargetFolderId, TargetFileId); a target file of -1 hides it.
    [Serializable]
    public class SpriterMapInstruction
    {
        public int FolderId, FileId, TargetFolderId = -1, TargetFileId = -1;
    }

    [Serializable]
    public class SpriterAnimation
    {
        public int Id;
        public string Name;
        public float Length;
        public bool Looping = true;
        public SpriterEventline[] Eventlines = new SpriterEventline[0];
    }

    [Serializable]
    public class SpriterEventline
    {
        public string Name;
        public SpriterKey[] Keys = new SpriterKey[0];
    }

    [Serializable]
    public class SpriterKey
    {
        public int Id;
        public float Time;
    }

    // One object's state in a frame.
    public class SpriterObject
    {
        public int FolderId, FileId;
        public float X, Y, Angle, ScaleX = 1, ScaleY = 1, Alpha = 1, PivotX, PivotY;
    }

    public class FrameData
    {
        public readonly List<SpriterObject> SpriteData = new List<SpriterObject>();
        public readonly Dictionary<string, SpriterObject> PointData = new Dictionary<string, SpriterObject>();
        public readonly Dictionary<int, SpriterObject> BoxData = new Dictionary<int, SpriterObject>();
        public readonly List<string> Events = new List<string>();
    }
}
