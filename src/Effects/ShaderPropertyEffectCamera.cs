/*
 * Renders chosen layers top-down with an orthographic camera into a square render texture,
 * publishes that texture as a global shader texture, and on each update fits the camera to the
 * ground area the main camera can see. The constructor builds the camera and its URP data, then
 * SetQuality sizes the texture through SetRenderTextureSize, which replaces the texture and
 * registers the new one globally. Update calls RenderCamera, which projects the main camera's far
 * corners onto the y=0 plane, then pads, squares and texel-snaps that area. It publishes the
 * area's bounds under the property name plus "Data". Dispose detaches and frees the texture, then
 * destroys the camera object.
 */
using System;
using Fennelia.Cartography.Internal.Utilities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Fennelia.Cartography.Effects
{

    public class ShaderPropertyEffectCamera: IEffectCamera, IDisposable
    {
        GameObject _gameObject;
        Camera _camera;
        RenderTexture _renderTexture;
        Settings _settings;
        readonly string _globalShaderPropertyName;
        readonly string _globalShaderPropertyNameWithData;

        public Camera Camera => _camera;
        public int LayerMask => _settings.LayerMask;
        public int Layer => _settings.Layer;
        public RenderTexture Texture => _renderTexture;

        /// <summary>
        /// Set by the BackgroundColor setter; once true, RenderCamera stops copying the settings
        /// colour onto the camera each frame.
        /// </summary>
        bool _isColorOveridden = false;
        /// <summary>
        /// x and y hold the world x and z of the captured square's lower corner, z holds its width
        /// in world units, and w stays zero.
        /// </summary>
        Vector4 _data;
        public Vector4 Data => _data;


        #region Private Fields

        /// <summary>
        /// Buffer reused by every RenderCamera call for the main camera's four far-plane corners,
        /// in that camera's local space.
        /// </summary>
        Vector3[] frustumCorners = new Vector3[4];
        Ray _ray;
        /// <summary>
        /// Ground plane at y=0, facing up; each corner ray is intersected with it.
        /// </summary>
        Plane _plane = new Plane(Vector3.up, Vector3.zero);
        Rect _rect;

        #endregion
        
        #region Init
        
        /// <summary>
        /// High uses Settings.TextureSize, Medium half of it and Low a quarter (integer division);
        /// Off shrinks the texture to 1x1 and culls every layer.
        /// </summary>
        public enum Quality
        {
            High,
            Medium,
            Low,
            Off
        }
        [Serializable]
        public class Settings
        {
            public bool Enabled = true;
            public Color BackgroundColor;
            public int MapSize;
            public int TextureSize;
            public FilterMode FilterMode;
            public RenderTextureFormat Format = RenderTextureFormat.Default;
            [Layer]
            public int LayerMask;
            [SingleLayer]
            public int Layer;
        }
        #endregion
        
        public ShaderPropertyEffectCamera(Settings settings, string globalShaderPropertyName, Quality initialQuality = Quality.High)
        {
            _settings = settings;
            _globalShaderPropertyName = globalShaderPropertyName;
            _globalShaderPropertyNameWithData = _globalShaderPropertyName + "Data";

            _gameObject = new GameObject(globalShaderPropertyName);
            // Starts centred over a square map spanning 0 to MapSize on x and z, looking straight
            // down; RenderCamera moves it once a main camera exists.
            _gameObject.transform.localPosition = new Vector3(_settings.MapSize / 2f, 0, _settings.MapSize / 2f);
            _gameObject.transform.localRotation = Quaternion.Euler(90, 0, 0);
            _camera = _gameObject.AddComponent<Camera>();
            // A negative near plane lets the camera capture geometry up to 32 units above its own
            // height as well as 32 below it.
            _camera.nearClipPlane = -32f;
            _camera.farClipPlane = 32f;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.cullingMask = _settings.LayerMask;
            _camera.backgroundColor = this._settings.BackgroundColor;
            _camera.orthographic = true;
            // Half of MapSize, so the first view covers the whole map until RenderCamera replaces
            // it with the fitted size.
            _camera.orthographicSize = _settings.MapSize / 2f;
            
            var cameraData = _gameObject.AddComponent<UniversalAdditionalCameraData>();
            cameraData.renderPostProcessing = false;
            cameraData.renderShadows = false;
            cameraData.antialiasing = AntialiasingMode.None;
            cameraData.renderType = CameraRenderType.Base;
            cameraData.requiresDepthTexture = false;
            cameraData.requiresColorTexture = false;

            // Placeholder 16x16 texture so SetRenderTextureSize has a width to compare against; it
            // is not the camera's target, so the first SetQuality replaces it.
            _renderTexture = new RenderTexture(16, 16, 0)
            {
                filterMode = _settings.FilterMode,
                wrapMode = TextureWrapMode.Mirror
            };
            
            SetQuality(initialQuality);
        }
        
        public Color BackgroundColor
        {
            set
            {
                _camera.backgroundColor = value;
                _isColorOveridden = true;
            }
        }
        
        public void SetQuality(Quality quality)
        {
            // Stored before resizing so Update knows whether to keep refitting the camera.
            _currentQuality = quality;
            switch (quality)
            {
                case Quality.High:
                    SetRenderTextureSize(_settings.TextureSize);
                    break;
                case Quality.Medium:
                    SetRenderTextureSize(_settings.TextureSize / 2);
                    break;
                case Quality.Low:
                    SetRenderTextureSize(_settings.TextureSize / 4);
                    break;
                case Quality.Off:
                    TurnOff();
                    break;
            }
        }
        
        void TurnOff()
        {
            // The resize comes first because SetRenderTextureSize restores the culling mask;
            // zeroing the mask afterward is what keeps it at 0.
            SetRenderTextureSize(1);
            _camera.cullingMask = 0;
            // Refits once more so the published data is current, because Update skips all work
            // while Off.
            RenderCamera();
        }
        
        void SetRenderTextureSize(int size)
        {
            // Same size on the camera's own target means nothing to rebuild; this also skips restoring
            // the culling mask.
            if (_renderTexture.width == size && _camera.targetTexture == _renderTexture)
                return;

            _camera.cullingMask = _settings.LayerMask;
            _renderTexture.Release();
            // Release frees only the texture's memory; the object itself is destroyed too, at once
            // in the editor, where Destroy is not allowed.
            if (Application.isPlaying) UnityEngine.Object.Destroy(_renderTexture);
            else UnityEngine.Object.DestroyImmediate(_renderTexture);
            var rtDesc = new RenderTextureDescriptor(size, size)
            {
                depthBufferBits = 0,
                msaaSamples = 1,
                useMipMap = false,
                sRGB = true,
                colorFormat = _settings.Format
            };

            _renderTexture = new RenderTexture(rtDesc)
            {
                filterMode = _settings.FilterMode,
                wrapMode = TextureWrapMode.Mirror
            };

            // Each new texture is registered globally, so shaders do not keep sampling the
            // destroyed one; the camera then draws into the new texture.
            Shader.SetGlobalTexture(_globalShaderPropertyName, _renderTexture);
            _camera.targetTexture = _renderTexture;
        }
        
        public void Dispose()
        {
            if (_camera != null)
            {
                // Detaches the target before the texture is destroyed below.
                _camera.targetTexture = null;
                _camera = null;
            }

            if (_renderTexture != null)
            {
                _renderTexture.Release();
                if (Application.isPlaying) UnityEngine.Object.Destroy(_renderTexture);
                else UnityEngine.Object.DestroyImmediate(_renderTexture);
                _renderTexture = null;
            }

            // Destroying the object also removes the Camera and URP data components added to it.
            if (_gameObject != null)
            {
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(_gameObject);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(_gameObject);
                }
            }
        }
        
        public void Update()
        {
            // While Off, the camera keeps its last position and the published data stays
            // unchanged.
            if (this._currentQuality == Quality.Off)
                return;
            
            RenderCamera();
        }
        
        private void RenderCamera()
        {
            // Reapplied every frame, so edits to the settings colour take effect until an override
            // is set.
            if (!_isColorOveridden)
            {
                _camera.backgroundColor = _settings.BackgroundColor;
            }
            Camera mainCamera = Camera.main;
            
            // Without a main camera, the capture area and the published data stay as they were.
            if (mainCamera != null)
            {
                // Corners lie at the far clip distance, in the main camera's local space.
                mainCamera.CalculateFrustumCorners(new Rect(0, 0, 1, 1), mainCamera.farClipPlane, Camera.MonoOrStereoscopicEye.Mono, frustumCorners);
                
                var topLeft = RayCastForFrustumCorner(mainCamera, 0);
                var topRight = RayCastForFrustumCorner(mainCamera, 1);
                var bottomRight = RayCastForFrustumCorner(mainCamera, 2);
                var bottomLeft = RayCastForFrustumCorner(mainCamera, 3);
                
                // The average of the four ground points is the origin for padding and, once
                // snapped, the camera position.
                var center = (topLeft + topRight + bottomRight + bottomLeft) * 0.25f;
                
                topLeft = AddPadding(center, topLeft);
                topRight = AddPadding(center, topRight);
                bottomRight = AddPadding(center, bottomRight);
                bottomLeft = AddPadding(center, bottomLeft);
                
                // Only the minimum and maximum of the four corners are used, so the order of the
                // corners does not affect the result; the "Y" bounds come from world z.
                var minX = math.min(topLeft.x, math.min(topRight.x, math.min(bottomRight.x, bottomLeft.x)));
                var maxX = math.max(topLeft.x, math.max(topRight.x, math.max(bottomRight.x, bottomLeft.x)));
                var minY = math.min(topLeft.z, math.min(topRight.z, math.min(bottomRight.z, bottomLeft.z)));
                var maxY = math.max(topLeft.z, math.max(topRight.z, math.max(bottomRight.z, bottomLeft.z)));
                var xDiff = maxX - minX;
                var yDiff = maxY - minY; 
                var width = Mathf.Max(xDiff, yDiff); //Needs to be square, so use the largest dimension
                // Example: corners spanning x 10..50 and z 0..20 give width 40 and halfSize 20, so
                // the orthographic size of 20 covers 40 units across the square texture.
                var halfSize = width * 0.5f;

                //Snap the center so that texture texels don't flicker when the camera moves
                center = RoundValues(center, width);
                
                _camera.transform.position = center;
                _camera.orthographicSize = halfSize;
                // Computed from the snapped center, so the bounds match what the camera now sees.
                _data = new Vector4(center.x - halfSize, center.z - halfSize, width);
                Shader.SetGlobalVector(_globalShaderPropertyNameWithData, _data);
            }
        }
        
        Vector3 RoundValues(Vector3 value, float size)
        {
            // Texels per world unit. Example: a 512 texture over a width of 64 gives 8, so x 10.07
            // becomes round(80.56)/8 = 10.125, a whole-texel step.
            var toTexelConversion = _renderTexture.width / size;
            var xDiff = Mathf.Round(value.x * toTexelConversion) / toTexelConversion - value.x;
            var yDiff = Mathf.Round(value.y * toTexelConversion) / toTexelConversion - value.y;
            var zDiff = Mathf.Round(value.z * toTexelConversion) / toTexelConversion - value.z;
            return value + new Vector3(xDiff, yDiff, zDiff);
        }

        
        Vector3 RayCastForFrustumCorner(Camera mainCamera, int index)
        {
            // TransformVector turns the local corner into a world direction, applying rotation and
            // scale; the ray starts at the camera's position.
            var localToWorld = mainCamera.transform.TransformVector(frustumCorners[index]);
            _ray = new Ray(mainCamera.transform.position, localToWorld);
            // Plane.Raycast returns false when the ray runs parallel to the plane or away from it,
            // as for a corner above the horizon; in that case the transformed vector itself is
            // returned as the point.
            if (_plane.Raycast(_ray, out var distance))
            {
                return _ray.origin + _ray.direction * distance;
            }
            return localToWorld;
        }

        Vector3 AddPadding(Vector3 center, Vector3 toPad)
        {
            // Zeroing y after normalizing keeps the push horizontal and at most one world unit
            // long. Example: center (0,0,0) and corner (3,0,4) give direction (0.6,0,0.8), so the
            // method returns (3.6,0,4.8).
            var direction = (toPad - center).normalized;
            direction.y = 0;
            return toPad + direction;
        }
        
        /// <summary>
        /// Assigned by SetQuality, which the constructor calls, so the default value is never read.
        /// </summary>
        Quality _currentQuality;
    }

}
