/*
 * Applies an ISkyColor to a private copy of the configured sky material by writing its colours and
 * wind speed to cached shader property IDs. It also sets the scene's global fog colour. The
 * constructor copies the material and applies the default colour, and ResetColor reapplies that
 * default later. Callers get the copy through the material property.
 */
using UnityEngine;

namespace Fennelia.Cartography.Sky
{
    public class SkyRenderer : ISkyRenderer
    {
        static readonly int SkyColorShadow = Shader.PropertyToID("_SkyColorShadow");
        static readonly int SkyColorHighlight = Shader.PropertyToID("_SkyColorHighlight");
        static readonly int CloudColorShadow = Shader.PropertyToID("_CloudColorShadow");
        static readonly int CloudColorHighlight = Shader.PropertyToID("_CloudColorHighlight");
        static readonly int FogColor = Shader.PropertyToID("_FogColor");
        static readonly int Speed = Shader.PropertyToID("_Speed");

        readonly SkySettings _settings;
        readonly Material _materialCopy;

        public SkyRenderer(SkySettings settings)
        {
            _settings = settings;
            // Copying the material keeps SetColor from changing the shared material asset.
            _materialCopy = new Material(_settings.Material);
            ResetColor();
        }

        public void ResetColor()
        {
            SetColor(_settings.DefaultColor);
        }

        public void SetColor(ISkyColor color)
        {
            _materialCopy.SetColor(SkyColorShadow, color.Dark);
            _materialCopy.SetColor(SkyColorHighlight, color.Bright);
            _materialCopy.SetColor(CloudColorShadow, color.CloudDark);
            _materialCopy.SetColor(CloudColorHighlight, color.CloudBright);
            _materialCopy.SetColor(FogColor, color.Fog);
            _materialCopy.SetFloat(Speed, color.Wind);
            // The scene's fog follows the sky's fog colour whenever a colour is applied.
            RenderSettings.fogColor = color.Fog;
        }

        public Material material => _materialCopy;
    }
}
