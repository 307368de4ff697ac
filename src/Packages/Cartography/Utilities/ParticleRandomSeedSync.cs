/*
 * Gives a particle system and all its child systems one shared random seed. Start stops and clears
 * them, waits a frame, sets the seed, waits 0.1 seconds, and then plays them. OnEnable and
 * OnDisable play and stop the systems. OnEnable runs before Start has set _parent, so that first
 * call does nothing.
 */
using System.Collections;
using UnityEngine;

namespace Packages.Cartography.Utilities
{
    public class ParticleRandomSeedSync : MonoBehaviour
    {
        private ParticleSystem _parent;

        private IEnumerator Start()
        {
            _parent = GetComponent<ParticleSystem>();
            StopParticles();
            yield return null;
            SyncRandomSeed();
            yield return new WaitForSeconds(0.1f);
            PlayParticles();
        }

        private void OnEnable()
        {
            PlayParticles();
        }

        private void OnDisable()
        {
            StopParticles();
        }

        private void StopParticles()
        {
            if (_parent == null)
            {
                return;
            }

            _parent.Stop(true);
            _parent.Clear(true);
        }

        private void SyncRandomSeed()
        {
            // Range returns an int from -1000000 up to 999999; negative values wrap to large uint
            // seeds.
            uint seed = (uint)Random.Range(-1000000, 1000000);
            _parent.randomSeed = seed;

            // GetComponentsInChildren also returns this object's own system, so the parent
            // receives the same seed twice.
            ParticleSystem[] children = GetComponentsInChildren<ParticleSystem>();
            foreach (ParticleSystem child in children)
            {
                child.randomSeed = seed;
            }
        }

        private void PlayParticles()
        {
            if (_parent == null)
            {
                return;
            }

            _parent.Play(true);
        }
    }
}
