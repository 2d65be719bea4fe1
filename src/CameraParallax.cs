using UnityEngine;
using UnityEngine.InputSystem;

namespace Jam
{
    /// <summary>
    /// Parallax: the camera keeps AIMING at the focus point (the candle) while POSITION
    /// slides gently with the pointer, plus a small extra rotation towards the cursor. Shifting a
    /// camera sideways relative to a nearer object makes the object drift in screen space faster
    /// than distant ones (near-over-far parallax), and since it still looks at the candle the drift
    /// happens around the flame.
    ///
    /// Gameplay can blend the view towards a closer "lean in" pose.
    /// </summary>
    public class CameraParallax : MonoBehaviour
    {
        [Tooltip("Point the camera keeps looking at (the candle).")]
        public Transform focus;

        public Vector3 focusOffset = new Vector3(0f, 0.06f, 0f);

        [Tooltip("Max sideways / vertical slide in meters.")]
        public Vector2 maxOffset = new Vector2(0.06f, 0.035f);

        [Tooltip("Extra small rotation towards the cursor, degrees.")]
        public Vector2 maxLookDegrees = new Vector2(1.2f, 0.8f);

        [Tooltip("Smoothing time, seconds.")]
        public float smoothTime = 0.35f;

        [Tooltip("On: the view shifts the same way the cursor moves (cursor left -> view slides left).")]
        public bool followCursor = true;

        [Header("Lean in (set by gameplay)")]
        [Range(0f, 1f)] public float lean;

        public Vector3 leanPosition = new Vector3(0f, 1.18f, -0.5f);

        public Vector3 leanLookAt = new Vector3(0f, 0.98f, 0.4f);

        Vector3 _basePos;

        Vector3 _baseFocus;

        Vector2 _current;

        Vector2 _velocity;

        void Start()
        {
            _basePos = transform.position;
            // Without a focus the aim point sits 1 m ahead of the starting pose.
            float d = focus != null ? Vector3.Distance(transform.position, focus.position + focusOffset) : 1f;
            // Captured once along the starting forward, so a focus that moves later is not
            // followed.
            _baseFocus = transform.position + transform.forward * d;
        }

        void LateUpdate()
        {
            Vector2 raw = ReadPointer();
            Vector2 target = followCursor ? -raw : raw;
            // Unscaled delta keeps the smoothing moving while timeScale is 0.
            _current = Vector2.SmoothDamp(_current, target, ref _velocity, smoothTime, Mathf.Infinity, Time.unscaledDeltaTime);

            // The aim always tracks the focus point, so the candle stays the
            // subject while the camera glides off-axis.
            Vector3 view = (_baseFocus - _basePos).normalized;
            // Built from world up, so this needs a view that is not straight up or down, or the
            // cross product is zero.
            Vector3 right = Vector3.Cross(Vector3.up, view).normalized;
            Vector3 up = Vector3.Cross(view, right);

            // Eases the lean so that values near 0 and 1 settle gently; lean 0.5 still gives 0.5.
            float t = Mathf.SmoothStep(0f, 1f, lean);
            Vector3 basePos = Vector3.Lerp(_basePos, leanPosition, t);
            Vector3 baseAt = Vector3.Lerp(_baseFocus, leanLookAt, t);

            transform.position = basePos + right * (_current.x * maxOffset.x) + up * (_current.y * maxOffset.y);
            // Aim is taken after the offset, so the camera stays pointed at baseAt from its
            // shifted position.
            Quaternion look = Quaternion.LookRotation(baseAt - transform.position, Vector3.up);
            transform.rotation = look * Quaternion.Euler(-_current.y * maxLookDegrees.y, _current.x * maxLookDegrees.x, 0f);
        }

        static Vector2 ReadPointer()
        {
            if (Mouse.current == null) return Vector2.zero;
            Vector2 p = Mouse.current.position.ReadValue();
            // Guards the divisions below against a zero-sized screen.
            if (Screen.width <= 0 || Screen.height <= 0) return Vector2.zero;
            // Maps pixels to -1..1 with 0 at the centre; x 480 on a 1920-wide screen gives -0.5.
            Vector2 n = new Vector2(p.x / Screen.width, p.y / Screen.height) * 2f - Vector2.one;
            // Outside the viewport, leave the view centered instead of treating it as a corner pan.
            if (Mathf.Abs(n.x) > 1.05f || Mathf.Abs(n.y) > 1.05f)
                return Vector2.zero;

            n = Vector2.ClampMagnitude(n, 1f);
            // 0.4·n|n| + 0.6·n keeps the sign and maps ±1 to ±1 but softens the centre: 0.5 gives
            // 0.4.
            return new Vector2(Mathf.Sign(n.x) * n.x * n.x * 0.4f + n.x * 0.6f,
                               Mathf.Sign(n.y) * n.y * n.y * 0.4f + n.y * 0.6f);
        }
    }
}
