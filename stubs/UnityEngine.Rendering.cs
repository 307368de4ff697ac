// Stands in for Unity's assembly Unity.RenderPipelines.Universal.Runtime (UnityEngine.Rendering.Universal),
// because Unity can't be had here.
namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0 }
    public enum CameraRenderType { Base = 0 }

    /// <summary>The pipeline's per-camera settings; only renderShadows is kept (nothing reads the others).</summary>
    [RequireComponent(typeof(Camera))]
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { set { } }
        public bool renderShadows { get; set; } = true;
        public AntialiasingMode antialiasing { set { } }
        public CameraRenderType renderType { set { } }
        public bool requiresDepthTexture { set { } }
        public bool requiresColorTexture { set { } }
    }
}
