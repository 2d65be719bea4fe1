/*
 * Rocks an object's local rotation around X and Z, driven by two Perlin noise curves over scaled
 * time. Start stores the rest rotation and a random seed, so instances move out of step with each
 * other.
 */
using UnityEngine;

namespace Jam
{
    /// <summary>
    /// Медленное шевеление теней шумом Перлина.
    /// </summary>
    public class ShadowWisp : MonoBehaviour
    {
        public float amplitude = 6f;
        public float speed = 0.5f;

        Quaternion _base;
        float _seed;

        void Start()
        {
            _base = transform.localRotation;
            _seed = Random.value * 50f;
        }

        void Update()
        {
            float t = Time.time * speed + _seed;
            // PerlinNoise returns about 0..1, so centring and doubling gives about
            // −amplitude..+amplitude degrees.
            float x = (Mathf.PerlinNoise(t, 0.3f) - 0.5f) * 2f * amplitude;
            float z = (Mathf.PerlinNoise(0.7f, t * 1.3f) - 0.5f) * 2f * amplitude;
            transform.localRotation = _base * Quaternion.Euler(x, 0, z);
        }
    }
}
