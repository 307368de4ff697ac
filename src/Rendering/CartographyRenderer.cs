/*
 * Builds, refreshes and draws the meshes of a chunked tile map whose per-tile data comes from a
 * visual provider. The constructor subscribes to quality changes and runs that handler once, so
 * materials, layers, texture arrays and mesh generators exist before the chunk manager is created
 * with UpdateChunk and CullChunk as its callbacks. The Update overloads hand chunks to the chunk
 * manager, which calls UpdateChunk to dispose a chunk's old meshes and rebuild them; world brushes
 * are then regenerated across all chunks. Render pushes a billboard vector to shaders, draws the
 * chunks and now and then sums the statistics of visible chunks. The generators receive this
 * renderer, and its getters pass each tile query on to the provider.
 */
using System;
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Internal;
using Fennelia.Cartography.Internal.ChunkBrushes;
using Fennelia.Cartography.Internal.Generators;
using Fennelia.Cartography.Internal.Generators.Hexagon;
using Fennelia.Cartography.Internal.Generators.Shared;
using Fennelia.Cartography.Internal.Generators.Square;
using Fennelia.Cartography.Internal.TileBrushes;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Internal.WorldBrushes;
using Fennelia.Grid;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Rendering
{
	public class CartographyRenderer : ICartographyRenderer, IDisposable
	{
		/// <summary>
		/// Degrees-to-radians factor, applied to the camera's Euler angles in Render; for example
		/// 90 * PiStep ≈ 1.5708.
		/// </summary>
		private const float PiStep = Mathf.PI / 180f;

		/// <summary>
		/// Shader property IDs are resolved once, so each set call skips the string lookup.
		/// </summary>
		private static readonly int Billboard = Shader.PropertyToID("_Billboard");
		private static readonly int TextureArray = Shader.PropertyToID("_TextureArray");

		// Params
		private readonly CartographySettings _settings;
		/// <summary>
		/// Not readonly because Dispose sets it to null.
		/// </summary>
		private ICartographyVisualProvider _provider;
		/// <summary>
		/// Used only by IsWithinMap, which tests points against the map after removing this
		/// converter's offset.
		/// </summary>
		private readonly ICartographyConverter _originalConverter;
		/// <summary>
		/// Drives chunk sizes, neighbour points, world positions and area-of-interest offsets for
		/// everything else.
		/// </summary>
		private readonly ICartographyConverter _converter;
		private readonly bool _debug;

		// Materials
		private Material[] _terrainMaterial;
		/// <summary>
		/// Each material array holds one element taken from the quality settings and is replaced on
		/// every quality change.
		/// </summary>
		private Material[] _waterMaterial;
		private Material[] _roadsMaterial;

		// Utilities
		private readonly ChunkManager<TileChunk> _chunkManager;
		/// <summary>
		/// Builds the per-chunk statistics at the start of UpdateChunk.
		/// </summary>
		private readonly ChunkStatisticsBuilder _chunkStatisticsBuilder;
		private MinimapGenerator _minimapGenerator;

		// Layers
		private int _terrainLayer;
		/// <summary>
		/// Render layers come from the same quality settings as the materials.
		/// </summary>
		private int _waterLayer;
		private int _roadLayer;

		// Size
		public int Width { get; private set; }
		/// <summary>
		/// Width and Height are copied from the provider here and again on every Render;
		/// PointToIndex clamps and indexes against them.
		/// </summary>
		public int Height { get; private set; }

		// Settings
		public static bool TurnOffAllBillboarding = false;

		// Generators
		private IChunkMeshGenerator _terrainGenerator;
		/// <summary>
		/// The road generator is created only for square maps, so it stays null on hexagonal maps
		/// and UpdateChunk checks for that.
		/// </summary>
		private IChunkMeshGenerator _waterGenerator;
		private IChunkMeshGenerator _roadGenerator;
		private TileBrushGenerator _tileBrushGenerator;
		private ChunkBrushGenerator _chunkBrushGenerator;
		private WorldBrushGenerator _worldBrushGenerator;
		/// <summary>
		/// Shared by the chunk brush and world brush generators.
		/// </summary>
		private ISimpleMeshGenerator _simpleMeshGenerator;

		// State
		private bool _enableRendering = true;
		/// <summary>
		/// Countdown in real seconds. It starts at zero, so the first Render computes statistics at
		/// once.
		/// </summary>
		private float _statisticsUpdateDelay;
		/// <summary>
		/// Holds the sum over visible chunks and is cleared and refilled on each statistics pass.
		/// </summary>
		private ChunkStatistics _globalStatistics = ChunkStatistics.Create(0);
		/// <summary>
		/// Reset at the start of every chunk update and logged only when debug is on.
		/// </summary>
		private readonly Measurements _debugMeasurements = new Measurements("CartographyRenderer - Chunk Update", 8, 8);


		/// <summary>
		/// ctor
		/// </summary>
		public CartographyRenderer(CartographySettings settings, ICartographyVisualProvider provider, ICartographyConverter originalConverter, ICartographyConverter converter, bool debug = false)
		{
			_settings = settings;
			_provider = provider;
			_originalConverter = originalConverter;
			_converter = converter;
			_debug = debug;
			Width = _provider.Width;
			Height = _provider.Height;

			// Quality change support
			CartographyConstants.onQualityChanged += HandleQualityChanged;
			// Must run before the chunk manager is created, because chunk updates use the
			// generators and materials this call sets up.
			HandleQualityChanged();

			// Statistics
			_chunkStatisticsBuilder = new ChunkStatisticsBuilder();

			// Minimap
			_minimapGenerator = new MinimapGenerator(new int2(provider.Width, provider.Height), provider);

			// Chunk Manager
			_chunkManager = new ChunkManager<TileChunk>(null, _converter, new int2(_converter.ChunkSize, _converter.ChunkSize), _settings.ChunkHeight, 0, UpdateChunk, OnUpdateComplete, CullChunk);
		}

		/// <summary>
		/// Order matters: the material arrays must be filled before ReloadTextureArrays indexes
		/// element 0, and the generators are rebuilt last.
		/// </summary>
		private void HandleQualityChanged()
		{
			// Fetch quality settings
			var terrainQualitySettings = _settings.Terrain.Quality.GetForQuality(CartographyConstants.quality);
			_terrainMaterial = new Material[] { terrainQualitySettings.Material };
			_terrainLayer = terrainQualitySettings.Layer;

			var waterQualitySettings = _settings.Water.Quality.GetForQuality(CartographyConstants.quality);
			_waterMaterial = new Material[] { waterQualitySettings.Material };
			_waterLayer = waterQualitySettings.Layer;

			var roadQualitySettings = _settings.Roads.Quality.GetForQuality(CartographyConstants.quality);
			_roadsMaterial = new Material[] { roadQualitySettings.Material };
			_roadLayer = roadQualitySettings.Layer;

			// Reassign texture arrays
			ReloadTextureArrays();

			// New generators
			ReloadGenerators();
		}
		
		/// <summary>
		/// Refreshes chunks through the chunk manager, then world brushes, because world brushes
		/// are generated from the full chunk set.
		/// </summary>
		public void Update()
		{
			// Update all chunks
			_chunkManager.Update();
			
			// Update world brushes
			UpdateWorldBrushes();
		}

		public void Update(int2 point)
		{
			// Update chunk the point is occupying
			_chunkManager.Update(point);
			
			// Update world brushes
			UpdateWorldBrushes();
		}
		
		public void Update(int2[] points)
		{
			// Update all chunks the points are occupying
			_chunkManager.Update(points);
			
			// Update world brushes
			UpdateWorldBrushes();
		}
		
		/// <summary>
		/// Runs after every Update overload and covers all chunks, whether one point or many
		/// changed.
		/// </summary>
		private void UpdateWorldBrushes()
		{
			if(_settings.WorldBrush.Enabled)
				_worldBrushGenerator.Generate(_chunkManager.All);
		}

		public void Render()
		{
			// Update map size
			Width = _provider.Width;
			Height = _provider.Height;

			// Update billboard vector
			if(Camera.main != null)
			{
				// The pitch is clamped to MaxBillboardRotation. For example, a pitch of 80 with a
				// maximum of 60 gives 60 degrees, about 1.047 radians. Unity reports angles in
				// 0–360, so a slight upward tilt of 350 is also clamped to the maximum.
				var euler = Camera.main.transform.rotation.eulerAngles;
				euler.x = Mathf.Min(euler.x, _settings.MaxBillboardRotation);
				// When the static switch is on, a fixed right vector replaces the camera-derived
				// angles.
				var billboard = TurnOffAllBillboarding ? Vector3.right : euler * PiStep;
				Shader.SetGlobalVector(Billboard, billboard);
			}
			
			// Render geometry
			_chunkManager.Render(_settings.UseChunkCulling, _enableRendering);
			
			// Update statistics
			TryUpdateStatistics();
		}

		/// <summary>
		/// Delegates to the chunk manager, which calls completeCallback when it is done.
		/// </summary>
		public void ForceUpdate(Action completeCallback)
		{
			_chunkManager.ForceUpdate(completeCallback);
		}
		
		/// <summary>
		/// A single point is a span whose start and end are the same.
		/// </summary>
		public void ForceUpdate(int2 point, int radius, Action completeCallback)
		{
			ForceUpdateBetween(point, point, radius, completeCallback);
		}
		
		public void ForceUpdateBetween(int2 start, int2 end, int radius, Action completeCallback)
		{
			_chunkManager.ForceUpdateBetween(start, end, radius, completeCallback);
		}

		/// <summary>
		/// Unscaled time keeps statistics refreshing while the game is paused. With an interval of
		/// 0.5, sums happen at most twice per real second.
		/// </summary>
		private void TryUpdateStatistics()
		{
			_statisticsUpdateDelay -= Time.unscaledDeltaTime;
			if(_statisticsUpdateDelay <= 0f)
			{
				_statisticsUpdateDelay = _settings.StatisticsUpdateInterval;
				// Cleared first so visible chunks are not added twice; hidden chunks add nothing.
				_globalStatistics.Clear();

				foreach(var chunk in _chunkManager.All)
					if(chunk.IsVisible)
						_globalStatistics.Add(chunk.Statistics);
			}
		}

		public Texture2D GenerateMinimap()
		{
			return _minimapGenerator.Generate();
		}
		
		public ChunkStatistics Statistics => _globalStatistics;

		/// <summary>
		/// Called by the chunk manager for each chunk it refreshes. Statistics are built first,
		/// then meshes are added in this order: terrain, water, roads, tile brushes, chunk brushes.
		/// Each step is timed under its own label.
		/// </summary>
		private void UpdateChunk(TileChunk chunk)
		{
			// Reset measurement
			_debugMeasurements.Reset();

			// Statistics
			_debugMeasurements.Measure("Build Statistics", () => chunk.Statistics = _chunkStatisticsBuilder.Build(chunk, this));

			// Destroy old meshes
			for(var i = 0; i < chunk.Meshes.Count; i++)
				chunk.Meshes[i].Dispose();

			// Old meshes are disposed before the list is cleared, so their resources are released
			// and no stale mesh stays attached to the chunk.
			chunk.Meshes.Clear();

			// Terrain mesh
			if(_settings.Terrain.Enabled && _terrainGenerator != null)
			{
				// Terrain is the only generated layer that casts shadows. Water and roads only
				// receive them.
				_debugMeasurements.Measure("Generate Terrain", () =>
				{
					var terrain = new MeshContainer
					{
						Mesh = _terrainGenerator.Generate(chunk),
						Materials = _terrainMaterial,
						Position = float3.zero,
						CastShadows = true,
						ReceiveShadows = true,
						Layer = _terrainLayer
					};
					chunk.Meshes.Add(terrain);
				});
			}

			// Water mesh
			if(_settings.Water.Enabled && _waterGenerator != null)
			{
				_debugMeasurements.Measure("Generate Water", () =>
				{
					var water = new MeshContainer
					{
						Mesh = _waterGenerator.Generate(chunk),
						Materials = _waterMaterial,
						Position = float3.zero,
						CastShadows = false,
						ReceiveShadows = true,
						Layer = _waterLayer
					};
					chunk.Meshes.Add(water);
				});
			}

			// Road mesh
			if(_settings.Roads.Enabled && _roadGenerator != null)
			{
				_debugMeasurements.Measure("Generate Roads", () =>
				{
					var road = new MeshContainer
					{
						Mesh = _roadGenerator.Generate(chunk),
						Materials = _roadsMaterial,
						Position = float3.zero,
						CastShadows = false,
						ReceiveShadows = true,
						Layer = _roadLayer
					};
					chunk.Meshes.Add(road);
				});
			}

			// Tile brushes
			if(_settings.TileBrush.Enabled)
				_debugMeasurements.Measure("Generate Tile Brushes", () => chunk.Meshes.AddRange(_tileBrushGenerator.Generate(chunk)));

			// Chunk brushes
			if(_settings.ChunkBrush.Enabled)
				_debugMeasurements.Measure("Generate Chunk Brushes", () => chunk.Meshes.AddRange(_chunkBrushGenerator.Generate(chunk)));

			// Debug
			if(_debug)
				Debug.Log(_debugMeasurements.ToString());
		}

		private void OnUpdateComplete()
		{
			// Currently unused
		}

		/// <summary>
		/// Chunk manager callback. Only the two brush containers are switched here.
		/// </summary>
		private void CullChunk(TileChunk chunk, bool isVisible)
		{
			chunk.TileBrushContainer.SetVisible(isVisible);
			chunk.ChunkBrushContainer.SetVisible(isVisible);
		}

		/// <summary>
		/// The tile data index is clamped into the map, while the allow-brushes index is taken
		/// relative to the area of interest. For example, with area origin (10,5), point (12,7) is
		/// looked up at (2,2). Tiles outside the map always allow brushes, and the lookup is
		/// skipped for them.
		/// </summary>
		internal Tile GetTile(int2 point)
		{
			var index = PointToIndex(point);
			var lookupIndex = PointToIndex(point - new int2(_converter.AreaOfInterest.x, _converter.AreaOfInterest.y));
			var worldPoint = _converter.PointToWorld(point, index);
			// Same world position as worldPoint, with the converter's lean removed.
			var noLeanPoint = _converter.RemoveLean(_converter.PointToWorld(point, index));
			var withinMap = IsWithinMap(point);
			return new Tile(point,
				worldPoint,
				noLeanPoint,
				GetElevation(index),
				GetTheme(index),
				GetType(index),
				GetCustomType(index),
				GetDecoration(index),
				GetEffect(index),
				GetRoad(index),
				GetBridge(index),
				GetWater(index),
				GetStandaloneDecoration(index),
				GetVariation(index),
				withinMap,
				GetTintColor(index),
				GetColorIndex(index),
				!withinMap || GetAllowBrushes(lookupIndex),
				GetSeedOffset()
			);
		}

		/// <summary>
		/// Row-major index with both axes clamped, so points off the map read edge tiles. With
		/// Width 100 and Height 50, the point (-3,60) clamps to (0,49) and gives 4900.
		/// </summary>
		internal int PointToIndex(int2 point)
		{
			// Returns array index for point
			return math.clamp(point.y, 0, Height - 1) * Width + math.clamp(point.x, 0, Width - 1);
		}

		/// <summary>
		/// The converter decides how many neighbours there are. Each neighbour goes through
		/// GetTile, so off-map neighbours carry clamped edge data.
		/// </summary>
		internal Tile[] GetNeighbours(Tile tile)
		{
			// Get neighbour points
			var neighbourPoints = _converter.NeighbouringPoints(tile.Point);

			// Fetch tile for all neighbours
			var tiles = new Tile[neighbourPoints.Length];
			for(var i = 0; i < tiles.Length; i++)
			{
				tiles[i] = GetTile(neighbourPoints[i]);
			}

			// Return tiles
			return tiles;
		}

		/// <summary>
		/// The index overloads expect PointToIndex's row-major layout. The point overloads leave
		/// the mapping to the provider.
		/// </summary>
		internal byte GetElevation(int index)
		{
			return _provider.GetElevation(index);
		}

		internal byte GetElevation(int2 point)
		{
			return _provider.GetElevation(point);
		}

		internal byte GetTheme(int index)
		{
			return _provider.GetTheme(index);
		}

		internal byte GetTheme(int2 point)
		{
			return _provider.GetTheme(point);
		}

		internal byte GetType(int index)
		{
			return _provider.GetType(index);
		}

		internal byte GetType(int2 point)
		{
			return _provider.GetType(point);
		}

		internal byte GetCustomType(int index)
		{
			return _provider.GetCustomType(index);
		}

		internal byte GetCustomType(int2 point)
		{
			return _provider.GetCustomType(point);
		}

		internal byte GetDecoration(int index)
		{
			return _provider.GetDecoration(index);
		}

		internal byte GetDecoration(int2 point)
		{
			return _provider.GetDecoration(point);
		}

		internal byte GetEffect(int index)
		{
			return _provider.GetEffect(index);
		}

		internal byte GetEffect(int2 point)
		{
			return _provider.GetEffect(point);
		}

		internal byte GetWater(int index)
		{
			return _provider.GetWater(index);
		}

		internal byte GetWater(int2 point)
		{
			return _provider.GetWater(point);
		}

		internal byte GetStandaloneDecoration(int index)
		{
			return _provider.GetStandaloneDecoration(index);
		}

		internal byte GetStandaloneDecoration(int2 point)
		{
			return _provider.GetStandaloneDecoration(point);
		}

		internal byte GetVariation(int index)
		{
			return _provider.GetVariation(index);
		}

		internal byte GetVariation(int2 point)
		{
			return _provider.GetVariation(point);
		}

		internal byte GetRoad(int index)
		{
			return _provider.GetRoad(index);
		}

		internal byte GetRoad(int2 point)
		{
			return _provider.GetRoad(point);
		}

		internal byte GetBridge(int index)
		{
			return _provider.GetBridge(index);
		}

		internal byte GetBridge(int2 point)
		{
			return _provider.GetBridge(point);
		}

		internal float3 GetTintColor(int index)
		{
			return _provider.GetTintColor(index);
		}

		internal float3 GetTintColor(int2 point)
		{
			return _provider.GetTintColor(point);
		}

		internal int GetColorIndex(int index)
		{
			return _provider.GetColorIndex(index);
		}

		internal int GetColorIndex(int2 point)
		{
			return _provider.GetColorIndex(point);
		}

		/// <summary>
		/// Texture and brush lookups are keyed by the theme, type, custom type, decoration, effect,
		/// water and bridge bytes that GetTile gathers.
		/// </summary>
		internal TextureSet GetTextureSet(byte theme, byte type, byte road)
		{
			return _provider.GetTextureSet(theme, type, road);
		}

		internal int GetTerrainTextureIndex(byte theme, byte type)
		{
			return _provider.GetTerrainTextureIndex(theme, type);
		}

		internal int GetTerrainCustomTextureIndex(byte customType)
		{
			return _provider.GetTerrainCustomTextureIndex(customType);
		}

		internal ChunkBrush[] GetThemeChunkBrushes(byte theme)
		{
			return _provider.GetThemeChunkBrushes(theme);
		}

		internal WorldBrush[] GetThemeWorldBrushes(byte theme)
		{
			return _provider.GetThemeWorldBrushes(theme);
		}

		internal TileBrush[] GetTypeTileBrushes(byte theme, byte type)
		{
			return _provider.GetTypeTileBrushes(theme, type);
		}

		internal TileBrush[] GetCustomTypeTileBrushes(byte customType)
		{
			return _provider.GetCustomTypeTileBrushes(customType);
		}

		internal ChunkBrush[] GetTypeChunkBrushes(byte theme, byte type)
		{
			return _provider.GetTypeChunkBrushes(theme, type);
		}

		internal ChunkBrush[] GetCustomTypeChunkBrushes(byte customType)
		{
			return _provider.GetCustomTypeChunkBrushes(customType);
		}

		internal WorldBrush[] GetTypeWorldBrushes(byte theme, byte type)
		{
			return _provider.GetTypeWorldBrushes(theme, type);
		}

		internal WorldBrush[] GetCustomTypeWorldBrushes(byte customType)
		{
			return _provider.GetCustomTypeWorldBrushes(customType);
		}

		internal TileBrush[] GetDecorationTileBrushes(byte theme, byte type, byte decoration)
		{
			return _provider.GetDecorationTileBrushes(theme, type, decoration);
		}

		internal ChunkBrush[] GetDecorationChunkBrushes(byte theme, byte type, byte decoration)
		{
			return _provider.GetDecorationChunkBrushes(theme, type, decoration);
		}

		internal WorldBrush[] GetDecorationWorldBrushes(byte theme, byte type, byte decoration)
		{
			return _provider.GetDecorationWorldBrushes(theme, type, decoration);
		}
		
		internal TileBrush[] GetEffectTileBrushes(byte effect)
		{
			return _provider.GetEffectTileBrushes(effect);
		}
		
		internal TileBrush[] GetBridgeTileBrushes(byte bridge)
		{
			return _provider.GetBridgeTileBrushes(bridge);
		}

		internal ChunkBrush[] GetEffectChunkBrushes(byte effect)
		{
			return _provider.GetEffectChunkBrushes(effect);
		}

		internal WorldBrush[] GetEffectWorldBrushes(byte effect)
		{
			return _provider.GetEffectWorldBrushes(effect);
		}

		internal TileBrush[] GetWaterTileBrushes(byte theme, byte water)
		{
			return _provider.GetWaterTileBrushes(theme, water);
		}

		internal ChunkBrush[] GetWaterChunkBrushes(byte theme, byte water)
		{
			return _provider.GetWaterChunkBrushes(theme, water);
		}

		internal WorldBrush[] GetWaterWorldBrushes(byte theme, byte water)
		{
			return _provider.GetWaterWorldBrushes(theme, water);
		}

		internal TileBrush[] GetStandaloneDecorationTileBrushes(byte decoration)
		{
			return _provider.GetStandaloneDecorationTileBrushes(decoration);
		}

		internal ChunkBrush[] GetStandaloneDecorationChunkBrushes(byte decoration)
		{
			return _provider.GetStandaloneDecorationChunkBrushes(decoration);
		}

		internal WorldBrush[] GetStandaloneDecorationWorldBrushes(byte decoration)
		{
			return _provider.GetStandaloneDecorationWorldBrushes(decoration);
		}

		internal ChunkBrush[] GetPermanentChunkBrushes()
		{
			return _provider.GetPermanentChunkBrushes();
		}

		internal WorldBrush[] GetPermanentWorldBrushes()
		{
			return _provider.GetPermanentWorldBrushes();
		}

		/// <summary>
		/// Called only from GetTile, with an index relative to the area of interest.
		/// </summary>
		private bool GetAllowBrushes(int index)
		{
			return _provider.GetAllowBrushes(index);
		}

		internal int2 GetSeedOffset()
		{
			return _provider.GetSeedOffset();
		}

		/// <summary>
		/// The point is shifted by the original converter's offset before testing, so the bounds
		/// are those of the original map.
		/// </summary>
		internal bool IsWithinMap(int2 point)
		{
			return _originalConverter.IsWithinMap(point - _originalConverter.Offset);
		}

		/// <summary>
		/// Integer hash: the same (x, y) always yields the same seed. In an unchecked context the
		/// multiplications wrap on overflow. For (0,0), the value starts at 289374 before mixing.
		/// </summary>
		internal static int GetRandomSeed(int x, int y)
		{
			var seed = 289374 + x * 374761393 + y * 668265263;
			var other = (seed ^ (seed >> 13)) * 1274126177;
			return other ^ (other >> 16);
		}

		/// <summary>
		/// After this the renderer must not be updated or rendered, because the getters and Render
		/// read the provider, which is now null.
		/// </summary>
		public void Dispose()
		{
			// Unassign provider
			_provider = null;

			// Release materials
			_terrainMaterial = null;
			_waterMaterial = null;
			_roadsMaterial = null;

			// Dispose generators
			DisposeGenerators();

			// Chunk manager
			_chunkManager.Dispose();

			// Minimap generator
			_minimapGenerator?.Dispose();
			_minimapGenerator = null;

			// Quality events
			CartographyConstants.onQualityChanged -= HandleQualityChanged;
		}

		/// <summary>
		/// Null-conditional calls cover generators that were never created, such as roads on
		/// hexagonal maps. Setting the fields to null lets the null checks in UpdateChunk skip
		/// them.
		/// </summary>
		private void DisposeGenerators()
		{
			_terrainGenerator?.Dispose();
			_terrainGenerator = null;
			_waterGenerator?.Dispose();
			_waterGenerator = null;
			_roadGenerator?.Dispose();
			_roadGenerator = null;
			_tileBrushGenerator?.Dispose();
			_tileBrushGenerator = null;
			_chunkBrushGenerator?.Dispose();
			_chunkBrushGenerator = null;
			_worldBrushGenerator?.Dispose();
			_worldBrushGenerator = null;
			_simpleMeshGenerator?.Dispose();
			_simpleMeshGenerator = null;
		}

		/// <summary>
		/// Sets the texture on the Material objects held by the quality settings, not on copies, so
		/// every user of those materials sees the change.
		/// </summary>
		public void ReloadTextureArrays()
		{
			_terrainMaterial[0].SetTexture(TextureArray, _settings.Terrain.TextureArray);
			_roadsMaterial[0].SetTexture(TextureArray, _settings.Roads.TextureArray);
			_waterMaterial[0].SetTexture(TextureArray, _settings.Water.TextureArray);
		}

		/// <summary>
		/// Needs the brush generators, which exist only after ReloadGenerators has run.
		/// </summary>
		public void ReinitializeBrushes()
		{
			_tileBrushGenerator.ReinitializeBrushes();
			_chunkBrushGenerator.ReinitializeBrushes();
		}

		/// <summary>
		/// Disposes the old generators before creating new ones. For any map type other than Square
		/// or Hexagonal it throws before the brush generators are created, and they are left null.
		/// </summary>
		public void ReloadGenerators()
		{
			DisposeGenerators();

			// Square and Hexagonal generators are only ones for now
			_simpleMeshGenerator = new SimpleTileMeshGenerator(_converter);
			switch(_settings.Type)
			{
				case TranslatorType.Square:
					_terrainGenerator = new SquareTerrainGenerator(_settings, _converter, this, _settings.Terrain);
					_waterGenerator = new SquareWaterGenerator(_settings, _converter, this, _settings.Water);
					_roadGenerator = new SquareRoadGenerator(_settings, this, _settings.Roads, _converter);
					break;

				case TranslatorType.Hexagonal:
					_terrainGenerator = new HexagonalTerrainGenerator(_settings, _converter, this, _settings.Terrain.SmoothnessAngle, _settings.Terrain.UvScale, 3);
					_waterGenerator = new HexagonalWaterGenerator(_settings, _converter, this, _settings.Water.SmoothnessAngle, _settings.Water.UvScale, _settings.Water.WaterLevel);
					break;

				default:
					throw new NotImplementedException($"Implementation missing for {_settings.Type}");
			}

			// Custom
			_tileBrushGenerator = new TileBrushGenerator(_converter, this, new int2(_converter.ChunkSize, _converter.ChunkSize), _settings.TileBrush.ShowInEditorHierarchy);
			_chunkBrushGenerator = new ChunkBrushGenerator(this, _converter, _simpleMeshGenerator, _settings.ChunkBrush.ShowInEditorHierarchy);
			_worldBrushGenerator = new WorldBrushGenerator(this, _converter, _simpleMeshGenerator, _settings.WorldBrush.ShowInEditorHierarchy);
		}

		/// <summary>
		/// Disables rendering on maps
		/// </summary>
		public void DisableRendering()
		{
			// The flag is passed to the chunk manager on every Render, so it takes effect on the
			// next frame.
			_enableRendering = false;
		}

		/// <summary>
		/// Enables rendering on maps
		/// </summary>
		public void EnableRendering()
		{
			_enableRendering = true;
		}

		public int GetCustomTypeStartIndex()
		{
			// The result is a product of the provider's counts. For example, 8 themes and 16 types
			// per theme give 8 * 16 * 4 = 512.
			return _provider.maxThemeCount * _provider.TypesPerThemeCount * 4;
		}
	}
}
