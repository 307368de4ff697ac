/*
 * Builds and draws the grid overlay as meshes split into chunks of 8 by 8 cells. The chunk manager
 * calls UpdateChunk for each chunk it rebuilds. That method passes the chunk in turn to four
 * ChunkUpdater instances, one per GridBlend value, and each appends meshes for the cells of its
 * own blend. Provider reloads and position changes trigger those rebuilds, and Render draws the
 * meshes the chunks hold. All three do nothing while the settings report the grid disabled.
 */
using System;
using System.Collections.Generic;
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Grid.Internal;
using Fennelia.Cartography.Effects;
using Fennelia.Grid;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Grid
{
	using Debug = UnityEngine.Debug;

	public class GridRenderer : ICartographyGridRenderer, IDisposable
	{
		static readonly int2 _chunkSize = new int2(8, 8);
		ICartographyGridProvider _provider;
		GridSettings _settings;
		ChunkManager<Chunk> _chunkManager;
		ChunkUpdater _normalUpdater;
		ChunkUpdater _decalUpdater;
		ChunkUpdater _lightmapUpdater;
		ChunkUpdater _lightmapGroundUpdater;
		
		public GridRenderer(GridSettings settings, ICartographyGridProvider provider, ICartographyConverter converter, ShaderPropertyEffectCamera decalCamera, ShaderPropertyEffectCamera lightmapCamera)
		{
			_settings = settings;

			_provider = provider;
			// No camera is passed in the editor; otherwise Camera.main is used. UpdateChunk is the
			// callback that rebuilds a chunk's meshes.
			_chunkManager = new ChunkManager<Chunk>(Application.isEditor ? null : Camera.main, converter, _chunkSize, 16, 0, UpdateChunk, null, null);

			_normalUpdater			= new ChunkUpdater(converter, provider, _settings.generatorSettings, GridBlend.Normal, _settings.Normal);
			_decalUpdater			= new ChunkUpdater(converter, provider, _settings.generatorSettings, GridBlend.Decal, _settings.Decal);
			_lightmapUpdater		= new ChunkUpdater(converter, provider, _settings.generatorSettings, GridBlend.Lightmap, _settings.Lightmap);
			_lightmapGroundUpdater	= new ChunkUpdater(converter, provider, _settings.generatorSettings, GridBlend.LightmapGround, _settings.LightmapGround);

			_provider.OnReload += HandleReload;
			_provider.OnPositionChanged += HandlePositionChanged;
			// Builds the chunks once at construction, so they are filled without waiting for the
			// first reload event.
			HandleReload();
		}

		void HandleReload()
		{
			if (!_settings.Enabled)
				return;
			_chunkManager.Update();
		}

		void HandlePositionChanged(int2[] points)
		{
			if (!_settings.Enabled)
				return;
			_chunkManager.Update(points);
		}

		/// <summary>
		/// The old meshes are disposed and removed first because each updater only appends; without
		/// this, every rebuild would stack duplicate geometry. All four updaters add to the same
		/// list, so it ends up holding the meshes of every blend.
		/// </summary>
		void UpdateChunk(Chunk chunk)
		{
			foreach (MeshContainer mesh in chunk.Meshes)
				mesh.Dispose();
			chunk.Meshes.Clear();	
			_normalUpdater.Draw(chunk);
			_decalUpdater.Draw(chunk);
			_lightmapUpdater.Draw(chunk);
			_lightmapGroundUpdater.Draw(chunk);
		}

		public void Render()
		{
			if (!_settings.Enabled)
				return;
			_chunkManager.Render(true, true);
		}

		public void Dispose()
		{
			// Unsubscribing comes first, so provider events cannot reach the chunk manager or
			// updaters after they are disposed.
			_provider.OnReload -= HandleReload;
			_provider.OnPositionChanged -= HandlePositionChanged;
			
			_chunkManager.Dispose();
			
			_normalUpdater.Dispose();
			_decalUpdater.Dispose();
			_lightmapUpdater.Dispose();
			_lightmapGroundUpdater.Dispose();
		}

		/// <summary>
		/// Turns the cells of one blend in a chunk into one mesh per material. It reuses a single
		/// native mesh buffer and per-material point lists across calls.
		/// </summary>
		sealed class ChunkUpdater : IDisposable
		{
			readonly GridBlend _blend;
			readonly ICartographyGridProvider _provider;
			readonly GridSettings.GeneratorSettings _generatorSettings;
			readonly GridSettings.BlendSettings _blendSettings;
			NativeMesh                                                _nativeMesh;
			NativeArray<float3>                                       _nativeCorners;
			Dictionary<Material, NativeList<GridPoint>>	_materialGrid = new Dictionary<Material, NativeList<GridPoint>>();

			public ChunkUpdater(ICartographyConverter converter, ICartographyGridProvider provider, GridSettings.GeneratorSettings generatorSettings, GridBlend blend, GridSettings.BlendSettings blendSettings)
			{
				_provider          = provider;
				_generatorSettings = generatorSettings;
				_blend             = blend;
				_blendSettings     = blendSettings;
				// The buffer capacity scales with the cell count of a chunk: 8 × 8 × 32 = 2048.
				_nativeMesh        = new NativeMesh(_chunkSize.x * _chunkSize.y * 32, Allocator.Persistent);
				// The corner offsets are copied once into a persistent native array, so the Burst
				// job can read them.
				_nativeCorners     = new NativeArray<float3>(converter.Translator.cornerCount, Allocator.Persistent);
				for (int i = 0; i < converter.Translator.cornerCount; i++)
					_nativeCorners[i] = converter.Translator.GetWorldSpaceCorner(i);
			}

			public void Draw(Chunk chunk)
			{
				// The lists are emptied, but their dictionary entries are kept, so materials met
				// in earlier chunks are still iterated below.
				ClearMaterialGrid();
				for (int x = 0; x < chunk.Size.x; x++)
				for (int y = 0; y < chunk.Size.y; y++)
				{
					int2      localPos  = new int2(x, y);
					int2      globalPos = chunk.LocalToGlobal(localPos);
					GridEntry entry     = _provider.GetGrid(globalPos);
					if (entry.point.Blend != _blend)
						continue;
				
					// A cell without its own material falls back to the first material of the
					// blend settings.
					AddMaterialGrid(entry.material != null ? entry.material : _blendSettings.materials[0], entry.point);
				}
				
				foreach (KeyValuePair<Material, NativeList<GridPoint>> item in _materialGrid)
				{
					// The one native buffer is shared by every material, so it is cleared first.
					// The job is completed before ToMesh reads the buffer.
					_nativeMesh.Clear();
					GridGeneratorJob job = new GridGeneratorJob
						                       {
							                       FilterBlend = _blend,
							                       GridPoints  = item.Value.AsArray(),
							                       Corners     = _nativeCorners,
							                       Settings    = _generatorSettings,
							                       Mesh        = _nativeMesh
						                       };

					JobHandle handle = default;
					handle = job.Schedule(handle);
					handle.Complete();

					chunk.Meshes.Add(new MeshContainer()
						                 {
							                 Mesh     = _nativeMesh.ToMesh(30),
							                 Materials     = new[] { item.Key },
							                 Position      = float3.zero,
							                 CastShadows   = _blendSettings.castShadows,
							                 ReceiveShadows= _blendSettings.receiveShadows,
							                 Layer         = _blendSettings.layer,
						                 });
				}

			}

			void ClearMaterialGrid()
			{
				foreach (KeyValuePair<Material, NativeList<GridPoint>> item in _materialGrid)
					item.Value.Clear();
			}
			
			/// <summary>
			/// Creates a persistent list the first time a material is met; these lists live until
			/// Dispose.
			/// </summary>
			void AddMaterialGrid(Material material, GridPoint point)
			{
				if (!_materialGrid.ContainsKey(material))
					_materialGrid.Add(material, new NativeList<GridPoint>(Allocator.Persistent));
				_materialGrid[material].Add(point);
			}

			public void Dispose()
			{
				_nativeMesh.Dispose();
				_nativeCorners.Dispose();
				
				foreach (KeyValuePair<Material, NativeList<GridPoint>> item in _materialGrid)
					item.Value.Dispose();
				
				_materialGrid.Clear();
			}
		}
	}
}
