/*
 * Declares the conversion layer between integer tile points and world positions, along with
 * neighbour and shape queries, distances, raycasts, bounds checks, elevation and lean handling. It
 * is disposable, and Copy takes a provider, so each converter is tied to an ICartographyProvider.
 * An area of interest can be set and tested apart from the full map bounds.
 */
using System;
using Fennelia.Grid;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography
{
    public interface ICartographyConverter : IDisposable
    {
        TranslatorType Type { get; }
        Translator Translator { get; }

        float ElevationStep { get; set; }
        int MaxElevations { get; }
        bool EnableLean { get; set; }
        void SetRandomSeed(uint seed);

        int2 WorldSize { get; }
        int2 Offset { get; set; }
        RectInt AreaOfInterest { get; }
        void SetAreaOfInterest(RectInt area);

        int2 WorldToPoint(float3 world);
        float3 PointToWorld(float2 point);
        float3 PointToWorld(int2 point, int index = -1);
        float3 PointToRandomWorld(int2 point, TileRandomness randomness);

        /// <summary>
        /// Returns several random positions at once; the per-count randomness and spread arrays are
        /// optional and default to null.
        /// </summary>
        public NativeSlice<float3> PointToRandomWorld(int2 point, int count,
            TileRandomness randomness, float[] countRandomness = null, float2[] countSpread = null);

        NativeSlice<int2> NeighbouringPoints(int2 point);
        NativeSlice<int2> AllNeighbouringPoints(int2 point);
        int2[] PointsInCircle(int2 point, float radius);
        int2[] PointsInLine(int2 start, int2 end);

        int Distance(int2 a, int2 b);
        int DistancePythagorean(int2 a, int2 b);

        /// <summary>
        /// One raycast reports the hit tile and its elevation; the other reports a world position.
        /// </summary>
        bool Raycast(Ray ray, out int2 hit, out int elevation);
        bool Raycast(Ray ray, out float3 hit);

        bool IsWithinMap(int2 point);
        bool IsWithinAreaOfInterest(int2 point);

        ICartographyConverter Copy(ICartographyProvider newProvider);

        float3 ApplyLean(float3 original);
        float3 RemoveLean(float3 leaned);
        int GetElevationAt(int2 point);
        int ChunkSize { get; }
    }
}
