/*
 * Moves its object to the curved-world position of where it stood when enabled, plus a vertical
 * Offset. It repeats that move whenever CurvedWorld raises OnUpdated. One to two seconds after
 * enabling, it removes itself if the effect is off. Disabling puts the object back at its
 * remembered position plus Offset.
 */
using UnityEngine;

namespace Fennelia.Cartography
{
    public class CurvedWorldTranslatorBehavior : MonoBehaviour
    {
        public float Offset;
        
        private Vector3 _originalPosition;

        private void OnEnable()
        {
            _originalPosition = transform.position;
            CurvedWorld.OnUpdated += HandleUpdate;
            
            HandleUpdate();
            Invoke(nameof(Cleanup), Random.Range(1f, 2f));
        }

        private void Cleanup()
        {
            if (CurvedWorld.Enabled)
            {
                return;
            }

            CurvedWorld.OnUpdated -= HandleUpdate;
            Destroy(this);
        }

        private void OnDisable()
        {
            CurvedWorld.OnUpdated -= HandleUpdate;
            transform.position = _originalPosition + new Vector3(0, Offset, 0);
        }

        private void HandleUpdate()
        {
            var translated = CurvedWorld.Translate(_originalPosition);
            translated.y += Offset;
            transform.position = translated;
        }
        
        /// <summary>
        /// Takes the current position as the new base. If the object is still bent when this is
        /// called, the bent position becomes the base.
        /// </summary>
        public void Refresh()
        {
            _originalPosition = transform.position;
            HandleUpdate();
        }
    }
}
