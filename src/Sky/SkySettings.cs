/*
 * Inspector-serialized inputs for SkyRenderer: source material and reset colour.
 */
using System;
using UnityEngine;

namespace Fennelia.Cartography.Sky
{
    [Serializable]
    public class SkySettings
    {
        public Material Material;
        public SkyColor DefaultColor;
    }
}
