/*
 * Abstract ScriptableObject base for tile brushes. It holds inspector flags for enabling,
 * variations and importance, plus a serializable Modifier struct. Initialize and Dispose do
 * nothing unless a subclass overrides them.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography
{
    public abstract class TileBrush : ScriptableObject
    {
        /// <summary>
        /// Static and readonly, so one value is shared by all brushes: 0.01 on the y axis only.
        /// </summary>
        public static readonly float3 HEIGHT_OFFSET = new float3(0f, 0.01f, 0f);
        
        [SerializeField] private string _description;
        [Header("Tile Brush")]
        [SerializeField] private bool _enabled = true;
        [SerializeField] private bool _allowVariations;
        [SerializeField] private bool _isImportant;
        
        public virtual void Initialize() { }
        public virtual void Dispose() { }

        public bool AllowVariations { get { return _allowVariations; } } 
        public bool Enabled { get { return _enabled; } } 
        public bool IsImportant { get { return _isImportant; } }
        
        [System.Serializable]
        public struct Modifier
        {
            public float scale;
            public float amount;
            public float3 offset;
        }
    }
}
