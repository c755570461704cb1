using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;


namespace Derelicts
{
  ///Procedurally generates a mesh based on Tile XY coordinates contained in the current TileMap
  [RequireComponent(typeof(MeshFilter))]
  [RequireComponent(typeof(MeshRenderer))]
  [ExecuteInEditMode]
  public class TileMapMesh : MonoBehaviour
  {
    const float tileSize = 1.0f;

    /// the tileset from which to sample textures for each mesh quad
    public Texture2D mapTexture;

    public Texture2D overlayTexture;

    /// the number of possible textures inside the tileset
    /// (used to randomly-select a texture per grid quad)
    public int numTileTextures;

    /// number of rows in the tileset texture
    public int textureRows;

    /// number of columns in the tileset texture
    public int textureColumns;

    /// number of rows in the overlay tileset texture
    public int overlayTextureRows;

    /// number of columns in the overlay tileset texture
    public int overlayTextureColumns;

    /// for overlay artworks
    public GameObject overlayPrefab;


    // cached UV size of texture (for faster generation later)
    Vector2 _uvExtents;

    Vector2 _overlayUVExtents;

    // cached mesh data (for faster refresh of individual verts)
    List<Vector3> _vertices = new List<Vector3>();
    List<int> _triangles = new List<int>();
    List<Vector2> _uvs = new List<Vector2>();
    List<Vector2> _overlayUVs = new List<Vector2>();
    List<Color> _colors = new List<Color>();
    List<Color> _overlayColors = new List<Color>();
    Dictionary<Vector2i, int> _tileVertexBase = new Dictionary<Vector2i, int>();


    // Unity objects cached for faster processing
    Mesh _mesh;
    Mesh _overlayMesh;
    GameObject _overlayObject;

    Map _map;

    // track map and colors updates to trigger mesn updates
    bool _isMapUpdated;
    bool _colorsUpdated;


    public float GetTileSize()
    {
      return tileSize;
    }

    public Map Map
    {
      set
      {
        // unsubscribe from current map
        if (_map != null)
        {
          _map.OnTileAdded -= OnMapChanged;
          _map.OnTileRemoved -= OnMapChanged;
          _map.OnTileChanged -= OnTileChanged;
          _map.OnMapReset -= OnMapReset;
        }

        // set the new map
        _map = value;

        // Assigning a map turns AutoRefresh back on even if a caller had switched it off for the
        // previous map.
        AutoRefresh = true;

        if (_map != null)
        {
          // subscribe to the new map events
          _map.OnTileAdded += OnMapChanged;
          _map.OnTileRemoved += OnMapChanged;
          _map.OnTileChanged += OnTileChanged;
          _map.OnMapReset += OnMapReset;

          // create new mesh
          GenerateMesh();
        }
      }
      get { return _map; }
    }

    /// auto-refresh
    public bool AutoRefresh { get; set; }

    // Conversion methods between tile and world coordinates.
    // use these for mouse hit testing or drawing
    public Vector2i WorldToTilePosition(Vector3 worldPos)
    {
      Vector3 lp = (worldPos - transform.position) / tileSize;
      return new Vector2i(Mathf.FloorToInt(lp.x), Mathf.FloorToInt(lp.y));
    }

    /// this returns the central world position of the tile,
    /// so batch drawing skeleton sprites on each tile in the map would be easy
    public Vector3 TileToWorldPosition(Vector2i tilePos)
    {
      return new Vector3((tilePos.x * tileSize) + (tileSize * .5f),
          (tilePos.y * tileSize) + (tileSize * .5f)) + transform.position;
    }

    public Vector3 TileToLocalPosition(Vector2i tilePos)
    {
      return new Vector3((tilePos.x * tileSize),
      (tilePos.y * tileSize));
    }

    /// Refresh to visually match the Map data
    /// Can get expensive if many objects are updated often
    public void Refresh()
    {
      GenerateMesh();
    }

    /// Refresh only the colors, not the rest of the mesh
    /// This is less expensive than refreshing the whole mesh
    public void RefreshColors()
    {
      _colorsUpdated = true;
    }


    // Functions *************************************************************
    void OnValidate()
    {
      // edit-time safety
      if (textureRows < 1)
        textureRows = 1;

      if (textureColumns < 1)
        textureColumns = 1;

    }

    void UpdateTileColor(MapTile tile, ref Color32[] meshColors, ref Color32[] overlayColors)
    {
      // Throws KeyNotFoundException if the tile was added after the last GenerateMesh, so colors
      // must only be refreshed after the mesh has been rebuilt for the current tile set.
      int tileVertexBase = _tileVertexBase[tile.Position];
      Color32 newMeshColor = tile.HighlightColor.HasValue ? tile.HighlightColor.Value : tile.Color;

      // Each tile owns four consecutive vertices starting at its base index, in the order
      // CreateTile adds them.
      for (int i = 0; i < 4; i++)
      {
        meshColors[tileVertexBase + i] = newMeshColor;
        overlayColors[tileVertexBase + i] = tile.OverlayColor;
      }

    }

    //clean up event listeners on destroy
    void OnDestroy()
    {
      if (_map != null)
      {
        _map.OnTileAdded -= OnMapChanged;
        _map.OnTileRemoved -= OnMapChanged;
        _map.OnTileChanged -= OnTileChanged;
        _map.OnMapReset -= OnMapReset;
      }
    }

    // event handlers
    void OnMapReset()
    {
      GenerateMesh();
    }

    void OnMapChanged(MapTile tile)
    {
      if (!AutoRefresh)
      {
        return;
      }

      if (Application.isPlaying)
      {
        // In play mode, structural changes are batched into one rebuild in LateUpdate, so adding
        // 50 tiles in one frame costs one GenerateMesh instead of 50.
        _isMapUpdated = true;
      }
      else
      {
        // In edit mode LateUpdate is not guaranteed to run every frame, so the mesh is rebuilt at
        // once.
        GenerateMesh();
      }
    }

    void OnTileChanged(MapTile tile)
    {
      RefreshColors();
    }

    void LateUpdate()
    {
      if (_map == null)
      {
        return;
      }

      if (_isMapUpdated)
      {
        GenerateMesh();

        _isMapUpdated = false;
      }

      // Updating colors on a tile is cheaper than re-generating the mesh
      if (_colorsUpdated)
      {
        // colors32 returns copies, so both arrays are edited here and written back below; editing
        // them without reassigning would change nothing on screen.
        Color32[] meshColors = _mesh.colors32, overlayColors = _overlayMesh.colors32; ;

        foreach (MapTile tile in _map.Tiles)
        {
          UpdateTileColor(tile, ref meshColors, ref overlayColors);
        }

        _mesh.colors32 = meshColors;
        _overlayMesh.colors32 = overlayColors;

        _colorsUpdated = false;
      }
    }

    ///create a Mesh of planar quads, one quad per Tile in the Map
    void GenerateMesh()
    {
      if (_map == null)
      {
        return;
      }

      Stopwatch stopWatch = new Stopwatch();
      stopWatch.Start();

      EnsureOverlay();

      MeshRenderer renderer = GetComponent<MeshRenderer>();
      renderer.sharedMaterial.mainTexture = mapTexture;

      MeshRenderer overlayRenderer = _overlayObject.GetComponent<MeshRenderer>();
      overlayRenderer.sharedMaterial.mainTexture = overlayTexture;
      overlayRenderer.sharedMaterial.hideFlags = HideFlags.DontSaveInEditor;

      // Half the size of one tileset cell in UV space; with 4 columns and 2 rows this is (0.125,
      // 0.25), so a quad spans exactly one cell around its center.
      _uvExtents = new Vector2(.5f / (float)textureColumns, .5f / (float)textureRows);
      _overlayUVExtents = new Vector2(.5f / (float)overlayTextureColumns, .5f / (float)overlayTextureRows);

      _vertices.Clear();
      _triangles.Clear();
      _uvs.Clear();
      _colors.Clear();
      _overlayUVs.Clear();
      _overlayColors.Clear();

      _tileVertexBase.Clear();

      if (_map.Tiles.Count > 0)
      {
        foreach (MapTile tile in _map.Tiles)
        {
          CreateTile(tile);
        }
      }

      _mesh = CreateMesh(_mesh, false);
      GetComponent<MeshFilter>().sharedMesh = _mesh;

      _overlayMesh = CreateMesh(_overlayMesh, true);
      _overlayObject.GetComponent<MeshFilter>().sharedMesh = _overlayMesh;

      // Vertex colors from CreateTile ignore highlights and overlay colors, so a full color pass
      // is queued for the next LateUpdate.
      RefreshColors();
    }

    void EnsureOverlay()
    {
      if (_overlayObject == null)
      {
        // Reuses an overlay child that already exists under this object so that repeated edit-mode
        // rebuilds do not stack duplicate overlay objects.
        Transform overlayTransform = transform.Find("Map Overlay");

        if (overlayTransform == null)
        {
          _overlayObject = (GameObject)Instantiate(overlayPrefab);
          _overlayObject.name = "Map Overlay";
          _overlayObject.transform.SetParent(transform, false);
          // Placed 0.1 units toward the camera (negative z) so the overlay draws over the base
          // quads without z-fighting.
          _overlayObject.transform.localPosition = new Vector3(0, 0, -0.1f);
        }
        else
        {
          _overlayObject = overlayTransform.gameObject;
        }
      }
    }

    void CreateTile(MapTile tile)
    {
      int baseIndex = _vertices.Count;
      Vector3 pos = TileToLocalPosition(tile.Position);

      // geometry verts
      _vertices.Add(new Vector3(pos.x, pos.y));
      _vertices.Add(new Vector3(pos.x, pos.y + 1));
      _vertices.Add(new Vector3(pos.x + 1, pos.y + 1));
      _vertices.Add(new Vector3(pos.x + 1, pos.y));

      //colors
      _colors.Add(tile.Color);
      _colors.Add(tile.Color);
      _colors.Add(tile.Color);
      _colors.Add(tile.Color);

      _overlayColors.Add(Color.clear);
      _overlayColors.Add(Color.clear);
      _overlayColors.Add(Color.clear);
      _overlayColors.Add(Color.clear);

      // tris
      _triangles.Add(baseIndex);
      _triangles.Add(baseIndex + 1);
      _triangles.Add(baseIndex + 2);

      _triangles.Add(baseIndex);
      _triangles.Add(baseIndex + 2);
      _triangles.Add(baseIndex + 3);


      // uvs
      if (tile.TextureIndex == -1)
      {
        // A tile keeps its randomly chosen texture once picked, so later rebuilds do not reshuffle
        // the floor; the range excludes numTileTextures, giving 0 to numTileTextures-1.
        tile.TextureIndex = UnityEngine.Random.Range(0, numTileTextures);
      }

      var uvCenter = GetUVCenter(tile.TextureIndex);

      _uvs.Add(new Vector2(uvCenter.x - _uvExtents.x, uvCenter.y - _uvExtents.y));
      _uvs.Add(new Vector2(uvCenter.x - _uvExtents.x, uvCenter.y + _uvExtents.y));
      _uvs.Add(new Vector2(uvCenter.x + _uvExtents.x, uvCenter.y + _uvExtents.y));
      _uvs.Add(new Vector2(uvCenter.x + _uvExtents.x, uvCenter.y - _uvExtents.y));

      // Every overlay quad starts on the base tileset's cell 0 with base extents;
      // SetOverlayTileTexture replaces these with overlay-tileset coordinates.
      uvCenter = GetUVCenter(0);

      _overlayUVs.Add(new Vector2(uvCenter.x - _uvExtents.x, uvCenter.y - _uvExtents.y));
      _overlayUVs.Add(new Vector2(uvCenter.x - _uvExtents.x, uvCenter.y + _uvExtents.y));
      _overlayUVs.Add(new Vector2(uvCenter.x + _uvExtents.x, uvCenter.y + _uvExtents.y));
      _overlayUVs.Add(new Vector2(uvCenter.x + _uvExtents.x, uvCenter.y - _uvExtents.y));

      // Keyed by position, so two tiles at the same position leave only the later one reachable
      // for color and texture updates.
      _tileVertexBase[tile.Position] = baseIndex;
    }

    Vector2 GetUVCenter(int textureIndex)
    {
      float extW = 1.0f / textureColumns;
      float extH = 1.0f / textureRows;
      // Row-major index: with 4 columns, index 6 is row 1, column 2, centered at UV (0.625, 0.75)
      // when there are 2 rows.
      int centerRow = textureIndex / textureColumns;
      int centerColumn = textureIndex - (centerRow * textureColumns);

      return new Vector2(extW * (centerColumn + 0.5f), extH * (centerRow + 0.5f));
    }

    Vector2 GetOverlayUVCenter(int textureIndex)
    {
      float extW = 1.0f / overlayTextureColumns;
      float extH = 1.0f / overlayTextureRows;
      int centerRow = textureIndex / overlayTextureColumns;
      int centerColumn = textureIndex - (centerRow * overlayTextureColumns);

      return new Vector2(extW * (centerColumn + 0.5f), extH * (centerRow + 0.5f));
    }

    public void SetTileTexture(Vector2i position, int textureIndex, bool secondaryTexture = false)
    {
      int tileVertexBase = _tileVertexBase[position];

      if (secondaryTexture)
      {
        // Shifts the index into the lower half of the tileset's rows; with 4 rows and 3 columns,
        // index 1 becomes 7.
        textureIndex += ((textureRows / 2) * textureColumns);
      }

      var uvCenter = GetUVCenter(textureIndex);

      _uvs[tileVertexBase] = new Vector2(uvCenter.x - _uvExtents.x, uvCenter.y - _uvExtents.y);
      _uvs[tileVertexBase + 1] = new Vector2(uvCenter.x - _uvExtents.x, uvCenter.y + _uvExtents.y);
      _uvs[tileVertexBase + 2] = new Vector2(uvCenter.x + _uvExtents.x, uvCenter.y + _uvExtents.y);
      _uvs[tileVertexBase + 3] = new Vector2(uvCenter.x + _uvExtents.x, uvCenter.y - _uvExtents.y);

      // The whole UV list is reuploaded because Mesh keeps its own copy; changing _uvs alone does
      // not affect the mesh.
      _mesh.SetUVs(0, _uvs);
    }

    public void SetOverlayTileTexture(Vector2i position, int textureIndex)
    {
      int tileVertexBase = _tileVertexBase[position];

      var uvCenter = GetOverlayUVCenter(textureIndex);

      _overlayUVs[tileVertexBase] = new Vector2(uvCenter.x - _overlayUVExtents.x, uvCenter.y - _overlayUVExtents.y);
      _overlayUVs[tileVertexBase + 1] = new Vector2(uvCenter.x - _overlayUVExtents.x, uvCenter.y + _overlayUVExtents.y);
      _overlayUVs[tileVertexBase + 2] = new Vector2(uvCenter.x + _overlayUVExtents.x, uvCenter.y + _overlayUVExtents.y);
      _overlayUVs[tileVertexBase + 3] = new Vector2(uvCenter.x + _overlayUVExtents.x, uvCenter.y - _overlayUVExtents.y);

      _overlayMesh.SetUVs(0, _overlayUVs);
    }

    Mesh CreateMesh(Mesh mesh, bool overlay)
    {
      // destroy old mesh since it gets regenerated
      if (mesh != null)
      {
        // Destroy is deferred and only valid in play mode; edit mode needs DestroyImmediate to
        // avoid leaking meshes.
        if (Application.isPlaying)
        {
          Destroy(mesh);
        }
        else
        {
          DestroyImmediate(mesh);
        }
      }

      mesh = new Mesh();
      // Runtime-only mesh: it is hidden and never saved with the scene, since it is regenerated
      // from the map.
      mesh.hideFlags = HideFlags.HideAndDontSave;

      mesh.SetVertices(_vertices);
      mesh.SetUVs(0, overlay ? _overlayUVs : _uvs);
      mesh.SetColors(overlay ? _overlayColors : _colors);

      // All quads lie flat in the XY plane facing the camera down negative z, so one shared normal
      // is enough.
      Vector3 normal = new Vector3(0, 0, -1);
      Vector3[] normals = new Vector3[_vertices.Count];

      for (int i = 0; i < _vertices.Count; i++)
      {
        normals[i] = normal;
      }
      mesh.normals = normals;


      mesh.SetTriangles(_triangles, 0);
      mesh.RecalculateBounds();

      return mesh;
    }
  }

}
