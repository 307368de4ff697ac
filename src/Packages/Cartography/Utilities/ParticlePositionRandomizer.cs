/*
 * Adds positional noise to a particle system. Start scales the particle cap and jitters the
 * particles already alive once. It then begins moving the shape module's position to a random
 * offset from where it started, every 0.1 seconds after a random first delay. Offsets span plus or
 * minus _randomness on x and z, but only 0 up to _randomness on y.
 */
using UnityEngine;

namespace Packages.Cartography.Utilities
{
    public class ParticlePositionRandomizer : MonoBehaviour
    {
        [SerializeField] private Vector3 _randomness;
        [SerializeField] private float _maxParticleModifier = 1f;
        private ParticleSystem _particleSystem;
        private Vector3 _originalPosition;

        private void Start()
        {
            _particleSystem = GetComponent<ParticleSystem>();
            // The starting shape position is kept so each later offset replaces the previous one
            // instead of accumulating.
            _originalPosition = _particleSystem.shape.position;


            var main = _particleSystem.main;
            // The cap never drops below 1, e.g. 1000 × 0.25 gives 250, but 3 × 0.1 rounds to 0 and
            // becomes 1.
            main.maxParticles = Mathf.Max(1, Mathf.RoundToInt(main.maxParticles * _maxParticleModifier));

            // The random first delay means separate instances do not all move on the same frame.
            InvokeRepeating(nameof(ChangePosition), Random.Range(0.1f, 0.3f), 0.1f);

            // Sized to the new cap; GetParticles fills only the live ones, and only those are
            // jittered and written back.
            ParticleSystem.Particle[] particles = new ParticleSystem.Particle[_particleSystem.main.maxParticles];

            int count = _particleSystem.GetParticles(particles, particles.Length);
            for (int i = 0; i < count; i++)
            {
                ParticleSystem.Particle newParticle = particles[i];
                newParticle.position += GetRandomPosition();
                particles[i] = newParticle;
            }

            _particleSystem.SetParticles(particles, count);
        }

        private void ChangePosition()
        {
            ParticleSystem.ShapeModule shapeModule = _particleSystem.shape;
            shapeModule.position = _originalPosition + GetRandomPosition();
        }

        private Vector3 GetRandomPosition()
        {
            return new Vector3(
                _randomness.x * Random.Range(-1f, 1f),
                _randomness.y * Random.Range(0f, 1f),
                _randomness.z * Random.Range(-1f, 1f)
            );
        }
    }
}
