/*
 * Renders map chunks into a square render texture from a top-down orthographic camera that draws
 * only when asked. The constructor builds the camera and its texture, framed on the map's centre.
 * Each Update culls chunks against the frustum at that centre, then moves the camera by a fixed
 * offset. It then draws the visible chunk meshes with that same offset and renders once. Dispose
 * destroys the texture and the camera object.
 */
using UnityEngine;

namespace Fennelia.Cartography.Internal.Minimap
{
    internal class MinimapCamera : System.IDisposable
    {
        public RenderTexture Texture => _renderTexture;

        /// <summary>
        /// Added to the culling position to get the render position, and the same vector is passed
        /// to each mesh's Render call in Update.
        /// </summary>
        private static readonly Vector3 _offset = new Vector3(10000, 10000, 10000);
        /// <summary>
        /// Reused on every Update; CalculateFrustumPlanes fills all six entries in place.
        /// </summary>
        private readonly Plane[] _cameraFrustumPlanes = new Plane[6];

        private Camera _camera = null;
        private RenderTexture _renderTexture = null;
        private readonly Vector3 _cullingPosition;
        private readonly Vector3 _renderPosition;

        public MinimapCamera(MinimapSettings settings, ICartographyProvider provider)
        {
            GameObject cameraObject = new GameObject("Cartography Minimap Camera");
            if (!settings.ShowInEditorHierarchy)
            {
                cameraObject.hideFlags = HideFlags.HideInHierarchy;
            }

            // A 90 degree turn about X points the camera straight down the world Y axis.
            cameraObject.transform.localRotation = Quaternion.Euler(90, 0, 0);

            // Centre of the map in X and Z; e.g. Width 64 and Height 32 give (32, 0, 16).
            _cullingPosition = new Vector3(provider.Width / 2f, 0f, provider.Height / 2f);
            _renderPosition = _cullingPosition + _offset;

            _camera = cameraObject.AddComponent<Camera>();
            // An orthographic camera accepts a negative near plane, so it captures geometry from
            // 16 units above to 16 units below its position along the downward view.
            _camera.nearClipPlane = -16;
            _camera.farClipPlane = 16;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = Color.black;

            _camera.orthographic = true;
            // Half the map height fills the vertical view; with the square texture the visible
            // width equals the height, e.g. Height 32 shows 32 units across.
            _camera.orthographicSize = provider.Height / 2f;
            // Disabled so it renders only through the explicit Render call in Update.
            _camera.enabled = false;
            _renderTexture = new RenderTexture(settings.TextureSize, settings.TextureSize, 8, RenderTextureFormat.Default, RenderTextureReadWrite.sRGB);
            _renderTexture.filterMode = settings.FilterMode;

            _camera.targetTexture = _renderTexture;
        }

        public void Update(TileChunk[] chunks)
        {
            // Frustum planes are taken at the unshifted position, so chunk Bounds are tested in
            // map space before the camera moves to its render position.
            _camera.transform.localPosition = _cullingPosition;
            GeometryUtility.CalculateFrustumPlanes(_camera, _cameraFrustumPlanes);

            _camera.transform.localPosition = _renderPosition;

            for (int i = 0; i < chunks.Length; i++)
            {
                TileChunk chunk = chunks[i];
                if (GeometryUtility.TestPlanesAABB(_cameraFrustumPlanes, chunk.Bounds))
                {
                    for (int j = 0; j < chunk.Meshes.Count; j++)
                    {
                        chunk.Meshes[j].Render(_camera, 0, _offset);
                    }
                }
            }

            // One render per Update, into _renderTexture.
            _camera.Render();
        }

        public void Dispose()
        {
            // The null check turns every Dispose after the first into a no-op.
            if (_camera != null)
            {
                // The texture is detached from the camera before it is released.
                _camera.targetTexture = null;
                _renderTexture.Release();
                // Release frees only the texture's memory; the object itself is destroyed too.
                if (Application.isPlaying) Object.Destroy(_renderTexture);
                else Object.DestroyImmediate(_renderTexture);
                _renderTexture = null;

                if (Application.isPlaying)
                {
                    Object.Destroy(_camera.gameObject);
                }
                else
                {
                    Object.DestroyImmediate(_camera.gameObject);
                }

                _camera = null;
            }
        }
    }
}
