/*
 * Two interchangeable holders for the six sky values that ISkyColor exposes: shadow and highlight
 * colours for sky and clouds, fog colour and wind speed. SkyColor is an asset edited in the
 * inspector and created from the asset menu. SkyColorStruct is an immutable value built in code.
 * Either one can be passed to SkyRenderer.SetColor.
 */
using UnityEngine;

namespace Fennelia.Cartography.Sky
{
    [CreateAssetMenu(fileName = "SkyColor", menuName = "Fennelia/Cartography/Sky Color")]
    public class SkyColor : ScriptableObject, ISkyColor
    {
        [SerializeField] Color _dark;
        [SerializeField] Color _bright;
        [SerializeField] Color _cloudDark;
        [SerializeField] Color _cloudBright;
        [SerializeField] Color _fog;
        [SerializeField] float _wind;

        public Color Dark => _dark;
        public Color Bright => _bright;
        public Color CloudDark => _cloudDark;
        public Color CloudBright => _cloudBright;
        public Color Fog => _fog;
        public float Wind => _wind;
    }

    public readonly struct SkyColorStruct : ISkyColor
    {
        public Color Dark { get; }
        public Color Bright { get; }
        public Color CloudDark { get; }
        public Color CloudBright { get; }
        public Color Fog { get; }
        public float Wind { get; }

        public SkyColorStruct(
            Color dark,
            Color bright,
            Color cloudDark,
            Color cloudBright,
            Color fog,
            float wind)
        {
            Dark = dark;
            Bright = bright;
            CloudDark = cloudDark;
            CloudBright = cloudBright;
            Fog = fog;
            Wind = wind;
        }
    }
}
