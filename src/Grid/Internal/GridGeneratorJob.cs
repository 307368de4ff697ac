/*
 * Generates grid geometry for a batch of grid points as a Burst-compiled job that writes into a
 * NativeMesh. Execute skips points whose blend differs from FilterBlend. For the rest, each
 * point's GridType chooses a combination of filled fan, outline ring, shaded fan or faded border,
 * all built around the point's world position. Every shape walks Corners in order and pairs each
 * corner with the next, wrapping the last back to the first. AddUvs sets the UVs of each triangle,
 * and types outside the switch add nothing.
 */
using Fennelia.Cartography.Common;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Grid.Internal
{
	[BurstCompile]
	public struct GridGeneratorJob : IJob
	{
		/// <summary>
		/// Small upward lift; the point's groundOffset is added on top of it.
		/// </summary>
		static readonly float3             OFFSET = new float3(0 , 0.02f , 0);

		[ReadOnly]
		public GridBlend                   FilterBlend;
		[ReadOnly]
		public NativeArray<GridPoint>      GridPoints;
		[ReadOnly]
		public NativeArray<float3>         Corners;
		[ReadOnly]
		public GridSettings.GeneratorSettings Settings;
		
		public NativeMesh Mesh;
		
		public void Execute()
		{
			for (int i = 0; i < GridPoints.Length; i++)
			{
				GridPoint point = GridPoints[i];
				if (point.Blend != FilterBlend)
					continue;
				
				float3 offset = OFFSET + new float3(0, point.groundOffset, 0);
				
				switch (point.Type)
				{
					case GridType.Simple:
						Outline(point, offset);
						break;
					case GridType.Filled:
						Fill(point, offset, Settings.FillSize * point.scale, point.alphaModifier);
						break;
					// A full outline plus a smaller fill sized by MarkSize.
					case GridType.Marked:
						Outline(point, offset);
						Fill(point, offset, Settings.MarkSize * point.scale, point.alphaModifier);
						break;
					case GridType.Outlined:
						// The fill spans the whole cell (1 × point.scale), and the outline is
						// added after it.
						Fill(point, offset, 1f * point.scale, point.alphaModifier);
						Outline(point, offset);
						break;
					case GridType.BattleGrid:
						BattleGrid(point, offset, Settings.FillSize * point.scale);
						// point is a local copy of the array element, so changing its color only
						// tints the outline drawn next.
						point.Color = Settings.outlineColor;
						Outline(point, offset);
						break;
					case GridType.Faded:
						Faded(point, offset);
						break;
				}

			}
		}
		
		/// <summary>
		/// A triangle fan from the cell center to each corner pair, pulled in by fillRate. With six
		/// corners and fillRate 0.5, six triangles reach halfway to each corner. The vertex alpha
		/// is multiplied by alphaMod.
		/// </summary>
		void Fill(GridPoint point, float3 offset, float fillRate = 0.9f, float alphaMod = 1)
		{
			for (int i = 0; i < Corners.Length; i++)
			{
				float3 v1 = Lerp(float3.zero, Corners[i], fillRate);
				float3 v2 = Lerp(float3.zero, Corners[i + 1 < Corners.Length ? i + 1 : 0], fillRate);
				
				Color color = new Color(point.Color.r, point.Color.g, point.Color.b, point.Color.a * alphaMod);
				float3 prime  = point.WorldPosition + offset;
				float3 second = point.WorldPosition + v1 + offset;
				float3 third  = point.WorldPosition + v2 + offset;
				Mesh.AddTriangle(prime, second, third, color);
				AddUvs(point, prime, second, third);
			}
		}

		/// <summary>
		/// A ring with two triangles per edge. The outer corners sit at OutlineSize × scale of the
		/// corner offset, and the inner ones at that times (1 − OutlineThickness × scale ×
		/// secondaryScale). For example, OutlineSize 1, thickness 0.1 and both scales 1 give an
		/// outer edge on the corners and an inner edge at 0.9.
		/// </summary>
		void Outline(GridPoint point, float3 offset, float alphaMod = 1)
		{
			for (int i = 0; i < Corners.Length; i++)
			{
				float3 v1 = Lerp(float3.zero, Corners[i], Settings.OutlineSize * point.scale);
				float3 v2 = Lerp(float3.zero, Corners[i + 1 < Corners.Length ? i + 1 : 0], Settings.OutlineSize * point.scale);
				
				float3 v3 = Lerp(float3.zero, v1, 1f - Settings.OutlineThickness * point.scale * point.secondaryScale);
				float3 v4 = Lerp(float3.zero, v2, 1f - Settings.OutlineThickness * point.scale * point.secondaryScale);
				
				Color color = new Color(point.Color.r, point.Color.g, point.Color.b, point.Color.a * alphaMod);
				
				float3 prime  = point.WorldPosition + v3 + offset;
				float3 second = point.WorldPosition + v1 + offset;
				float3 third  = point.WorldPosition + v2 + offset;
				Mesh.AddTriangle(prime, second, third, color);
				AddUvs(point, prime, second, third);
				second = point.WorldPosition + v2 + offset;
				third  = point.WorldPosition + v4 + offset;
				Mesh.AddTriangle(prime, second, third, color);
				AddUvs(point, prime, second, third);
			}
		}
		
		/// <summary>
		/// A fan like Fill, but with per-vertex colors. The center always uses defaultColor, while
		/// the two rim vertices take light, default or dark colors by corner index. Each color is
		/// multiplied by point.Color, and indices above 5 keep the colors set for index 5.
		/// </summary>
		void BattleGrid(GridPoint point, float3 offset, float fillRate = 0.9f, float alphaMod = 1)
		{
			Color color1 = Settings.defaultColor;
			Color color2 = Settings.defaultColor;
			Color color3 = Settings.defaultColor;
			for (int i = 0; i < Corners.Length; i++)
			{
				switch (i)
				{
					case 0:
						color2 = color3 = Settings.lightColor;
						break;
					case 1:
						color2 = Settings.lightColor;
						color3 = Settings.defaultColor;
						break;
					case 2:
						color2 = Settings.defaultColor;
						color3 = Settings.darkColor;
						break;
					case 3:
						color2 = color3 = Settings.darkColor;
						break;
					case 4:
						color2 = Settings.darkColor;
						color3 = Settings.defaultColor;
						break;
					case 5:
						color2 = Settings.defaultColor;
						color3 = Settings.lightColor;
						break;
				}
				
				float3 v1 = Lerp(float3.zero, Corners[i], fillRate);
				float3 v2 = Lerp(float3.zero, Corners[i + 1 < Corners.Length ? i + 1 : 0], fillRate);
				float3 prime = point.WorldPosition + offset;
				float3 second = point.WorldPosition + v1 + offset;
				float3 third  = point.WorldPosition + v2 + offset;
				Mesh.AddTriangle(prime, second, third);
				Mesh.AddTriangleColor(color1 * point.Color, color2 * point.Color, color3 * point.Color);
				AddUvs(point, prime, second, third);
			}
		}

		/// <summary>
		/// An inner fan at point.scale in full color, then a band out to point.scale +
		/// secondaryScale whose outer vertices have alpha multiplied by alphaModifier. With a scale
		/// of 0.8 and a secondaryScale of 0.2, the band runs from 80% to 100% of each corner
		/// offset.
		/// </summary>
		void Faded(GridPoint point, float3 offset)
		{
			float secondaryFade = point.secondaryScale;
			for (int i = 0; i < Corners.Length; i++)
			{
				float3 v1 = Lerp(float3.zero, Corners[i], point.scale);
				float3 v2 = Lerp(float3.zero, Corners[i + 1 < Corners.Length ? i + 1 : 0], point.scale);
				
				float3 v3 = Lerp(float3.zero, Corners[i], point.scale + secondaryFade);
				float3 v4 = Lerp(float3.zero, Corners[i + 1 < Corners.Length ? i + 1 : 0], point.scale + secondaryFade);
				
				Color c1 = new Color(point.Color.r, point.Color.g, point.Color.b, point.Color.a);
				Color c2 = new Color(point.Color.r, point.Color.g, point.Color.b, point.Color.a * point.alphaModifier);
				float3 prime = point.WorldPosition + offset;
				float3 second = point.WorldPosition + v1 + offset;
				float3 third  = point.WorldPosition + v2 + offset;
				float3 fourth = point.WorldPosition + v3 + offset;
				float3 fifth  = point.WorldPosition + v4 + offset;
				Mesh.AddTriangle(prime, second, third, c1);
				AddUvs(point, prime, second, third);
				
				Mesh.AddTriangle(second, fourth, fifth);
				Mesh.AddTriangleColor(c1, c2, c2);
				AddUvs(point, second, fourth, fifth);
				
				Mesh.AddTriangle(second, fifth, third);
				Mesh.AddTriangleColor(c1, c2, c1);
				AddUvs(point, second, fifth, third);
			}
		}

		/// <summary>
		/// Lerping from zero just scales b by t, so t = 0.9 puts a corner 90% of the way out.
		/// </summary>
		float3 Lerp(float3 a, float3 b, float t)
		{
			return math.lerp(a, b, t);
		}
		
		/// <summary>
		/// The first UV set holds each vertex's offset from the point's WorldOrigin. The second
		/// holds WorldOrigin itself, widened to four components by repeating z, on all three
		/// vertices.
		/// </summary>
		void AddUvs(GridPoint point, float3 v1, float3 v2, float3 v3)
		{
			float3 uv1 = point.WorldOrigin - v1;
			float3 uv2 = point.WorldOrigin - v2;
			float3 uv3 = point.WorldOrigin - v3;

			
			Mesh.AddTriangleUv(uv1, uv2, uv3);
			Mesh.AddTriangleUv2(point.WorldOrigin.xyzz, point.WorldOrigin.xyzz, point.WorldOrigin.xyzz);
		}
	}
}
