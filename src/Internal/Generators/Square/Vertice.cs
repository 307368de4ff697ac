using UnityEngine;

namespace Fennelia.Cartography.Internal.Generators.Square
{
    /// <summary>
    /// A corner handed to TiledMeshGenerator: its position, texture index and occlusion alpha.
    /// </summary>
    public struct Vertice
    {
        public Vector3 Position;
        public int Texture;
        public float Alpha;
    }
}
