/*
 * Extends Chunk with cached statistics and two holders, one for the chunk's tile brush container
 * GameObject and one for its chunk brush container. Each holder tracks one GameObject, whether it
 * is still valid and whether it is visible, and TryClear destroys the object and marks the holder
 * invalid.
 */
using System;
using Fennelia.Cartography.Common;
using UnityEngine;

namespace Fennelia.Cartography.Internal
{
    public class TileChunk : Chunk
    {
        public ContainerManager TileBrushContainer {get; private set;} = new();
        public ContainerManager ChunkBrushContainer {get; private set;} = new();
        public ChunkStatistics Statistics = ChunkStatistics.Create(0);

        public class ContainerManager
        {
            /// <summary>
            /// _isVisible tracks only what SetVisible last applied; Set resets it to true without
            /// calling SetActive.
            /// </summary>
            private GameObject _gameObject;
            private bool _isValid;
            private bool _isVisible = true;

            public bool IsValid => _isValid;

            public void Set(GameObject gameObject)
            {
                _gameObject = gameObject;
                _isValid = true;
                _isVisible = true;
            }

            public GameObject Get() => _gameObject;

            public void TryClear()
            {
                if (!_isValid)
                    return;

                // Unity does not allow Destroy outside play mode, so edit mode uses
                // DestroyImmediate.
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(_gameObject);
                else
                    UnityEngine.Object.DestroyImmediate(_gameObject);

                _isValid = false;
            }

            public void SetVisible(bool isVisible)
            {
                if (!_isValid || _isVisible == isVisible)
                    return;

                // Unity's == null is also true for an object destroyed elsewhere; in that case the
                // call returns without changing the state.
                if (_gameObject == null)
                    return;

                _gameObject.SetActive(isVisible);
                _isVisible = isVisible;
            }
        }
    }
}
