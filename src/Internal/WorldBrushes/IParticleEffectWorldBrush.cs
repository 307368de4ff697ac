/*
 * Declares a world brush that draws particle effects. It receives a per-tile predicate, the map
 * renderer, the converter, a mesh generator, a parent transform and an unsigned random seed.
 */
using System;
using UnityEngine;
using Fennelia.Cartography.Internal.Generators;
using Fennelia.Cartography.Rendering;

namespace Fennelia.Cartography.Internal.WorldBrushes
{
	public interface IParticleEffectWorldBrush
	{
		void Draw(Func<Tile, bool> method, CartographyRenderer map, ICartographyConverter converter, ISimpleMeshGenerator meshGenerator, Transform parent, uint randomSeed);
	}
}
