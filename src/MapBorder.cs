/*
 * Draws the outline of a group of tiles as a mesh of thin quads. Each tile yields four edges,
 * edges that two tiles share cancel out, and the rest are chained end to end. Each remaining edge
 * becomes one quad of four vertices whose colors start clear. Initialize must run before
 * RefreshColors, which paints a quad white when a tile on either side of its edge is visible.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Derelicts
{
    public class MapBorder : MonoBehaviour
    {
        public float lineWidth;

        private Map _map;
        private Mesh _mesh;

        private List<Edge> _edges;

        /// <summary>
        /// One side of a tile. tile1 is the tile that produced it and tile2 is the map tile across
        /// it, or null. baseMeshColorIndex is the first of its four vertices in the mesh.
        /// </summary>
        class Edge
        {
            public MapTile tile1;
            public MapTile tile2;
            public Vector2 p0;
            public Vector2 p1;

            public int baseMeshColorIndex;
        }

        public void Initialize(Map map, TileMapMesh mesh, List<MapTile> tiles)
        {
            _map = map;

            _edges = CreateVertexList(mesh, tiles);
            CreateMesh(_edges);
        }

        /// <summary>
        /// Rewrites the four vertex colors of each edge in a copy of the color array and assigns
        /// the whole array back, since reading colors32 returns a copy.
        /// </summary>
        public void RefreshColors()
        {
            var colors = _mesh.colors32;
            foreach (var edge in _edges)
            {
                var c = Color.clear;
                if(edge.tile1 != null && edge.tile1.IsVisible() || edge.tile2 != null && edge.tile2.IsVisible())
                {
                    c = Color.white;
                }
                for (int i = 0; i < 4; i++)
                {
                    colors[edge.baseMeshColorIndex + i] = c;
                }
            }
            _mesh.colors32 = colors;
        }

        /// <summary>
        /// The mesh is created with HideAndDontSave, so it is destroyed here by hand. Destroy is
        /// only allowed in play mode, hence DestroyImmediate in the editor.
        /// </summary>
        private void OnDestroy()
        {
            if(_mesh != null)
            {
                if(Application.isPlaying)
                {
                    Destroy(_mesh);
                }
                else
                {
                    DestroyImmediate(_mesh);
                }
            }
        }

        private List<Edge> CreateVertexList(TileMapMesh mesh, List<MapTile> tiles)
        {
            var pointList = new List<Edge>();

            var dim = mesh.GetTileSize();

            foreach (var tile in tiles)
            {
                var worldPos = mesh.TileToWorldPosition(tile.Position);
                var bounds = new Bounds(worldPos, new Vector3(dim, dim, 0));

                pointList.Add(new Edge
                {
                    tile1 = tile,
                    tile2 = _map.GetNeighbor(tile, TileDirection.W),
                    p0 = bounds.min,
                    p1 = new Vector2(bounds.min.x, bounds.max.y)
                });

                pointList.Add(new Edge
                {
                    tile1 = tile,
                    tile2 = _map.GetNeighbor(tile, TileDirection.N),
                    p0 = new Vector2(bounds.min.x, bounds.max.y),
                    p1 = bounds.max
                });

                pointList.Add(new Edge
                {
                    tile1 = tile,
                    tile2 = _map.GetNeighbor(tile, TileDirection.E),
                    p0 = new Vector2(bounds.max.x, bounds.min.y),
                    p1 = bounds.max
                });

                pointList.Add(new Edge
                {
                    tile1 = tile,
                    tile2 = _map.GetNeighbor(tile, TileDirection.S),
                    p0 = bounds.min,
                    p1 = new Vector2(bounds.max.x, bounds.min.y)
                });
            }

            // Each side is listed with its lower or left end as p0, so the east side of one tile
            // and the west side of its right neighbor get equal points. Both copies are removed,
            // leaving only the sides on the outer border of the tile set.
            var edges = new List<Edge>(pointList);
            foreach (var edge in edges)
            {
                foreach (var edge2 in edges)
                {
                    if (edge != edge2 && edge.p0 == edge2.p0 && edge.p1 == edge2.p1)
                    {
                        pointList.Remove(edge);
                        pointList.Remove(edge2);
                    }
                }
            }

            edges.Clear();
            edges.AddRange(pointList);

            // Chains the border edges. Starting from the first edge's p1, each pass takes an
            // unused edge touching the current point and moves to its far end, stopping when no
            // edge touches. Edges not connected to that chain, such as a separate island or an
            // inner hole, are left out. At least one border edge must exist, or pointList[0]
            // throws.
            var sorted = new List<Edge>();
            var first = pointList[0];
            sorted.Add(first);
            edges.Remove(first);

            var changed = true;
            var pos = first.p1;
            while (edges.Count > 0 && changed)
            {
                changed = false;

                for (int i = edges.Count - 1; i >= 0; i--)
                {
                    if (edges[i].p0 == pos || edges[i].p1 == pos)
                    {
                        sorted.Add(edges[i]);
                        if (edges[i].p0 == pos)
                        {
                            pos = edges[i].p1;
                        }
                        else
                        {
                            pos = edges[i].p0;
                        }

                        edges.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }

            return sorted;
        }

        private void CreateMesh(List<Edge> edges)
        {
            var meshRenderer = GetComponent<MeshRenderer>();

            var points = new List<Vector3>();
            var uvs = new List<Vector2>();
            var colors = new List<Color>();
            var triangles = new List<int>();

            var edgeIndex = 0;

            // Each quad spans from p0 minus half the width to p1 plus half the width on both axes.
            // For a vertical edge from (0,0) to (0,1) with lineWidth 0.1, it covers x −0.05 to
            // 0.05 and y −0.05 to 1.05.
            var hw = lineWidth / 2.0f;
            foreach (var edge in edges)
            {
                var p0 = edge.p0;
                var p1 = edge.p1;

                points.Add(new Vector3(p0.x - hw, p0.y - hw));
                points.Add(new Vector3(p0.x - hw, p1.y + hw));
                points.Add(new Vector3(p1.x + hw, p1.y + hw));
                points.Add(new Vector3(p1.x + hw, p0.y - hw));

                var diffx = p1.x - p0.x - hw;
                var diffy = p1.y - p0.y - hw;

                // The UV coordinate along the edge grows with the edge's length, so longer edges
                // span a larger UV range.
                uvs.Add(new Vector2(0, 0));
                uvs.Add(new Vector2(0, 1.0f + (diffy * 9.0f)));
                uvs.Add(new Vector2(1.0f + (diffx * 9.0f), 1.0f + diffy * 9.0f));
                uvs.Add(new Vector2(1.0f + diffx * 9.0f, 0));

                // Vertices start clear, so the border stays hidden until RefreshColors runs.
                edge.baseMeshColorIndex = edgeIndex;
                colors.Add(Color.clear);
                colors.Add(Color.clear);
                colors.Add(Color.clear);
                colors.Add(Color.clear);

                triangles.Add(edgeIndex);
                triangles.Add(edgeIndex + 1);
                triangles.Add(edgeIndex + 2);
                triangles.Add(edgeIndex);
                triangles.Add(edgeIndex + 2);
                triangles.Add(edgeIndex + 3);

                edgeIndex += 4;
            }

            _mesh = new Mesh();
            _mesh.hideFlags = HideFlags.HideAndDontSave;
            _mesh.SetVertices(points);
            _mesh.SetUVs(0, uvs);
            _mesh.SetColors(colors);

            var normals = new Vector3(0, 0, -1);
            var normalsArray = new Vector3[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                normalsArray[i] = normals;
            }
            _mesh.normals = normalsArray;

            _mesh.SetTriangles(triangles, 0);

            _mesh.RecalculateBounds();
            GetComponent<MeshFilter>().sharedMesh = _mesh;
        }
    }

}
