/*
 * XML-serialized database entry for a ship piece made of tiles, where each tile can carry tags, an
 * in/out connector type and a set of connector directions. Directions are four bit flags, Right,
 * Down, Left and Up in that bit order. Rotating is therefore a 4-bit left rotation, and finding
 * the opposite side swaps bits two apart. GetConnectors and GetConnectorTiles filter the piece's
 * tiles by those two connector fields, and loading fills in all four rotations when none are set.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using UnityEngine;

namespace Derelicts
{
    [XmlRoot]
    public class ShipPiece : DatabaseEntry
    {
        [System.Flags]
        public enum ConnectorTypes
        {
            In = 1 << 0,
            Out = 1 << 1
        }

        [System.Flags]
        public enum Direction
        {
            Right = 1 << 0,
            Down = 1 << 1,
            Left = 1 << 2,
            Up = 1 << 3
        }

        [XmlElement]
        public string Name
        {
            get; set;
        }

        [XmlRoot]
        public class Tile
        {
            [XmlElement]
            public Vector2i Position
            {
                get; set;
            }

            [XmlArray]
            public string[] Tags
            {
                get; set;
            }

            [XmlElement]
            public ConnectorTypes Connector
            {
                get; set;
            }

            [XmlElement]
            public Direction Connectors
            {
                get; set;
            }

            /// <summary>
            /// Each step shifts every direction one bit up and wraps Up back to Right: Right
            /// becomes Down, Down becomes Left, Left becomes Up and Up becomes Right. Right|Up (9)
            /// becomes Right|Down (3), and zero or negative counts change nothing.
            /// </summary>
            public void RotateConnectors(int numRotations)
            {
                for (int i = 0; i < numRotations; i++)
                {
                    int con = (int)Connectors;
                    con = (con << 1 | con >> 3) & 0xF;

                    Connectors = (Direction)con;
                }
            }

            /// <summary>
            /// Swaps bit 0 with bit 2 and bit 1 with bit 3, turning each direction into its
            /// opposite: Right|Down (3) becomes Left|Up (12). Bits above Up are dropped.
            /// </summary>
            public static Direction GetMatchingDirection(Direction dir)
            {
                int d = (int)dir;
                d = (((d & 1) << 2) | ((d & 2) << 2) | ((d & 4) >> 2) | ((d & 8) >> 2));

                return (Direction)d;
            }

            /// <summary>
            /// Same 4-bit rotation as RotateConnectors, applied to a value instead of this tile's
            /// connectors.
            /// </summary>
            public static Direction GetRotatedDirection(Direction dir, int numRotations)
            {
                int d = (int)dir;

                for (int i = 0; i < numRotations; i++)
                {
                    d = (d << 1 | d >> 3) & 0xF;
                }

                return (Direction)d;
            }

            public bool HasTag(string tag)
            {
                if (Tags == null)
                {
                    return false;
                }

                return Array.IndexOf(Tags, tag) != -1;
            }

            /// <summary>
            /// Tags get a new array, so changing the clone's tags leaves this tile's untouched; a
            /// null Tags stays null.
            /// </summary>
            public Tile Clone()
            {
                var clone = new Tile();
                clone.Position = Position;
                if (Tags != null)
                {
                    clone.Tags = new string[Tags.Length];
                    System.Array.Copy(Tags, clone.Tags, Tags.Length);
                }

                clone.Connector = Connector;
                clone.Connectors = Connectors;
                return clone;
            }
        }

        [XmlArray]
        public Tile[] Tiles
        {
            get; set;
        }

        [XmlElement]
        public Direction AllowedRotations
        {
            get; set;
        }

        [XmlElement]
        public string ColorTheme
        {
            get; set;
        }

        /// <summary>
        /// Starting with an empty array lets the filtering methods run on a piece that has no
        /// tiles.
        /// </summary>
        public ShipPiece()
        {
            Tiles = new Tile[0];
        }

        /// <summary>
        /// With the default zero direction, every tile with any connector direction is returned.
        /// Otherwise only tiles whose Connectors include the opposite of matchDirection are
        /// returned, so asking for Right returns tiles with a Left connector.
        /// </summary>
        public Tile[] GetConnectors(Direction matchDirection = default(Direction))
        {
            List<Tile> connectors = new List<Tile>();

            // switch direction bits
            Direction matchingDirection = Tile.GetMatchingDirection(matchDirection);
            
            foreach (Tile tile in Tiles)
            {
                if (tile.Connectors == (Direction)0)
                {
                    continue;
                } 

                if (matchDirection == (Direction)0 || (tile.Connectors & matchingDirection) > 0)
                {
                    connectors.Add(tile);
                }
            }

            return connectors.ToArray();
        }

        /// <summary>
        /// Filters on the Connector type rather than the Connectors directions; the default In|Out
        /// returns every tile whose Connector is non-zero.
        /// </summary>
        public Tile[] GetConnectorTiles(ConnectorTypes connectorTypes = ConnectorTypes.In | ConnectorTypes.Out)
        {
            List<Tile> connectorTiles = new List<Tile>();

            foreach(Tile tile in Tiles)
            {
                if ((tile.Connector & connectorTypes) > 0)
                {
                    connectorTiles.Add(tile);
                }
            }

            return connectorTiles.ToArray();
        }

        /// <summary>
        /// A zero AllowedRotations after loading is read as allowing all four directions.
        /// </summary>
        protected override void OnPostLoad()
        {
            if (AllowedRotations == 0)
            {
                AllowedRotations = Direction.Right | Direction.Down | Direction.Left | Direction.Up;
            }
        }
    }

}
