using System;
using UnityEngine;

namespace Fennelia.Cartography {
    /// <summary>
    /// Base asset for chunk brushes; subclasses override Initialize and Dispose to set up and
    /// release their own resources.
    /// </summary>
    public abstract class ChunkBrush : ScriptableObject, IDisposable {
        [Header("Chunk Brush")]
        [SerializeField]
        private string _description = "";

        /// <summary>
        /// Called to initialize this brush
        /// </summary>
        public virtual void Initialize() {
        }

        /// <summary>
        /// Called when this brush is going to be disposed
        /// </summary>
        public virtual void Dispose() {
        }
    }
}
