/*
 * Disposable mesh builder that takes points, each optionally with a color, and returns a mesh from
 * Generate.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Generators
{
    public interface ISimpleMeshGenerator : IDisposable
    {
        void Clear();
        void Add(int2 point);
        void Add(int2 point, Color color);
        Mesh Generate();
    }
}
