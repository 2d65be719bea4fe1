using UnityEngine;

namespace Jam
{
    /// <summary>
    /// The world feels inhabited, not pinned: a slow breath bob plus noise drift for ambient
    /// life, and a trauma shake (Perlin-driven rotation, quadratic falloff) that any
    /// system can kick with CameraBreath.I.Shake(amplitude, duration).
    /// </summary>
    public class CameraBreath : MonoBehaviour
    {
        public float bobAmount = 0.004f; // metres
        public float bobSpeed = 0.9f;
        public float driftDegrees = 0.35f; // max ambient rotation
        public static CameraBreath I { get; private set; }

        Vector3 _basePos;

        Quaternion _baseRot;

        // Shake state.
        float _shakeAmp;
        float _shakeTime;
        float _shakeDur;

        /// <summary>
        /// The most recently awakened instance becomes I, replacing any earlier one.
        /// </summary>
        void Awake() => I = this;

        void Start()
        {
            _basePos = transform.localPosition;
            _baseRot = transform.localRotation;
        }

        public void Shake(float amplitude, float duration)
        {
            // Keeps the larger of the new kick and what is left of the current one, so a weak kick
            // cannot cut a strong shake short. For example, amplitude 1 halfway through leaves
            // 0.5, so a new 0.3 kick stays at 0.5. The Max guard avoids dividing by zero before
            // any shake.
            _shakeAmp = Mathf.Max(_shakeAmp * (1f - _shakeTime / Mathf.Max(_shakeDur, 0.0001f)), amplitude);
            _shakeDur = duration;
            _shakeTime = 0f;
        }

        void LateUpdate()
        {
            float t = Time.time;
            transform.localPosition = _basePos + new Vector3(0f, Mathf.Sin(t * bobSpeed * Mathf.PI) * bobAmount, 0f);
            float yaw = (Mathf.PerlinNoise(t * 0.15f, 0f) - 0.5f) * 2f * driftDegrees;
            float pitch = (Mathf.PerlinNoise(0f, t * 0.12f) - 0.5f) * 2f * driftDegrees;
            float roll = 0f;
            // A shake runs only while elapsed time is below its duration, so a zero duration never
            // shakes.
            if (_shakeTime < _shakeDur)
            {
                _shakeTime += Time.deltaTime;
                // f falls from 1 to 0, and squaring it gives the quadratic falloff.
                float f = 1f - _shakeTime / _shakeDur;
                float amp = _shakeAmp * f * f;
                yaw += (Mathf.PerlinNoise(t * 25f, 3f) - 0.5f) * 2f * amp;
                pitch += (Mathf.PerlinNoise(7f, t * 25f) - 0.5f) * 2f * amp;
                roll = (Mathf.PerlinNoise(t * 18f, 11f) - 0.5f) * amp;
            }

            transform.localRotation = _baseRot * Quaternion.Euler(pitch, yaw, roll);
        }
    }
}
