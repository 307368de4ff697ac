// Stands in for Unity's assemblies UnityEngine.CoreModule (UnityEngine.Rendering) and
// Unity.RenderPipelines.Universal.Runtime (UnityEngine.Rendering.Universal), because Unity can't be had here.
namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum CameraRenderType { Base = 0, Overlay = 1 }

    /// <summary>The pipeline's per-camera settings, kept as set.</summary>
    [RequireComponent(typeof(Camera))]
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;
        public bool requiresDepthTexture { get; set; }
        public bool requiresColorTexture { get; set; }
    }
}
