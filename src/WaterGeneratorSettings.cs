/*
 * Water generator settings that add a water level and a perturbation frequency and strength.
 */
using System;
using UnityEngine;

namespace Fennelia.Cartography
{
    [Serializable]
    public class WaterGeneratorSettings : GeneratorSettings
    {
        public float WaterLevel = 0.16F;
        public float PerturbFreq = 1F;
        public float PerturbStrength = 0.1F;    
    }
}
