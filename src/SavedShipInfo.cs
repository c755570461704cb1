/*
 * Serializes, through protobuf-net, what the game keeps about a ship: its names, travel figures,
 * map presentation flags, quests and condition names. It is built from a SceneShipInfo asset by
 * copying the asset's fields and taking ShipParameters from the asset's template. Ship later reads
 * ShipConditions to decide which condition classes to create.
 */
using ProtoBuf;

namespace Derelicts
{
    [ProtoContract]
    public class SavedShipInfo
    {
        /// <summary>
        /// ProtoMember numbers identify fields in stored data, so existing numbers must not be
        /// changed or reused.
        /// </summary>
        [ProtoMember(50)]
        public string ShipName { get; set; }

        /// <summary>
        /// Not serialized; ShipName serves as the lookup key and is returned unchanged when no
        /// entry exists.
        /// </summary>
        public string LocalizedShipName
        {
            get
            {
                if (Localize.ContainsField(ShipName, Localize.TextTable.ActorsQuests))
                {
                    return Localize.GetText(ShipName, Localize.TextTable.ActorsQuests);
                }
                return ShipName;
            }
        }

        [ProtoMember(52)]
        public string MapName { get; set; }

        [ProtoMember(53)]
        public ShipParameters ShipParameters { get; set; }

        [ProtoMember(54)]
        public int TravelPrice { get; set; }

        [ProtoMember(55)]
        public string Registry { get; set; }

        [ProtoMember(56)]
        public float Heading { get; set; }

        [ProtoMember(57)]
        public float Distance { get; set; }

        [ProtoMember(58)]
        public string Mass { get; set; }

        [ProtoMember(59)]
        public string ColorTheme { get; set; }

        [ProtoMember(60)]
        public int VisitCount { get; set; }

        [ProtoMember(61)]
        public bool HasBeenShownOnMap { get; set; }

        /// <summary>
        /// OverwriteList makes deserialization replace the empty arrays set by the constructor
        /// instead of appending to them.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        public string[] Quests { get; set; }

        [ProtoMember(2, OverwriteList = true)]
        public string[] ShipConditions { get; set; }

        /// <summary>
        /// Leaves both arrays empty rather than null.
        /// </summary>
        public SavedShipInfo()
        {
            Quests = new string[0];
            ShipConditions = new string[0];
        }

        /// <summary>
        /// VisitCount and HasBeenShownOnMap are not taken from the asset and start at their default
        /// values.
        /// </summary>
        public SavedShipInfo(SceneShipInfo info)
        {
            ShipName = info.shipName;
            MapName = info.mapName;
            TravelPrice = info.travelPrice;
            Registry = info.registry;
            Heading = info.heading;
            Distance = info.distance;
            Mass = info.mass;
            ColorTheme = info.colorTheme;
            Quests = new string[0];

            if (info.shipTemplate != null)
            {
                // Without a template, ShipParameters stays null.
                this.ShipParameters = info.shipTemplate.GetParameters();
            }
            // The level only applies when a template was set and ShipParameters exists.
            if (info.shipLevel > 0 && this.ShipParameters != null)
            {
                this.ShipParameters.ShipLevel = info.shipLevel;
            }

            if (info.shipConditions != null && info.shipConditions.Length > 0)
            {
                // A separate copy, so the saved info does not share the asset's array.
                ShipConditions = new string[info.shipConditions.Length];
                System.Array.Copy(info.shipConditions, ShipConditions, ShipConditions.Length);
            }
            else
            {
                ShipConditions = new string[0];
            }
        }
    }
}
