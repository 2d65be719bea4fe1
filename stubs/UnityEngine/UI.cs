// Stand-in for Unity, written for this game: RectTransform, Canvas, CanvasGroup, RectTransformUtility,
// UnityEngine.UI (Graphic, Text, Image, Button, Slider), UnityEngine.Events and UnityEngine.EventSystems.
// Nothing is drawn; layout, text measuring and pointer raycasts are worked out for real.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.Events;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        static readonly Vector2 Half = new Vector2(0.5f, 0.5f);
        Vector2 _anchorMin = Half, _anchorMax = Half, _pivot = Half, _sizeDelta = new Vector2(100f, 100f), _anchoredPosition;
        internal Canvas _canvas;

        public Vector2 anchoredPosition { get => _anchoredPosition; set { _anchoredPosition = value; Place(false); } }
        public Vector2 anchorMin { get => _anchorMin; set { _anchorMin = value; Place(true); } }
        public Vector2 anchorMax { get => _anchorMax; set { _anchorMax = value; Place(true); } }
        public Vector2 pivot { get => _pivot; set { _pivot = value; Place(true); } }
        public Vector2 sizeDelta { get => _sizeDelta; set { _sizeDelta = value; Place(true); } }

        // The root of a screen canvas is the screen itself (Screen Space Overlay: one world unit is one pixel).
        bool IsScreen => _canvas != null && !(parent is RectTransform);

        public Rect rect
        {
            get
            {
                if (IsScreen) return new Rect(-Screen.width * 0.5f, -Screen.height * 0.5f, Screen.width, Screen.height);
                float pw = 0f, ph = 0f;
                if (parent is RectTransform p) { Rect r = p.rect; pw = r.width; ph = r.height; }
                float w = pw * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x, h = ph * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y;
                return new Rect(-_pivot.x * w, -_pivot.y * h, w, h);
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            float x0 = r.x, y0 = r.y, x1 = r.x + r.width, y1 = r.y + r.height;
            corners[0] = TransformPoint(new Vector3(x0, y0, 0f));
            corners[1] = TransformPoint(new Vector3(x0, y1, 0f));
            corners[2] = TransformPoint(new Vector3(x1, y1, 0f));
            corners[3] = TransformPoint(new Vector3(x1, y0, 0f));
        }

        protected internal override void OnParentChanged()
        {
            base.OnParentChanged();
            Place(true);
        }

        // Keeps Unity's relation: the pivot sits at anchoredPosition from the anchor reference point in the parent's
        // rect. Children are re-placed when this rect's size or pivot may have changed.
        internal void Place(bool deep)
        {
            float z = localPosition.z;
            if (IsScreen)
            {
                _anchorMin = _anchorMax = Vector2.zero;
                _pivot = Half;
                _sizeDelta = new Vector2(Screen.width, Screen.height);
                _anchoredPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                localPosition = new Vector3(_anchoredPosition.x, _anchoredPosition.y, z);
            }
            else
            {
                float x = _anchoredPosition.x, y = _anchoredPosition.y;
                if (parent is RectTransform p)
                {
                    Rect r = p.rect;
                    x += r.x + r.width * (_anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x);
                    y += r.y + r.height * (_anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y);
                }
                localPosition = new Vector3(x, y, z);
            }
            if (deep)
                for (int i = 0; i < childCount; i++)
                    if (GetChild(i) is RectTransform c) c.Place(true);
        }
    }

    /// <summary>
    /// There is no renderMode here, so any canvas root is treated as Screen Space Overlay. Unity
    /// lets the mode be set to camera or world space.
    /// </summary>
    public class Canvas : Behaviour
    {
        protected internal override void OnAttached()
        {
            base.OnAttached();
            if (!(gameObject.transform is RectTransform)) gameObject.AddComponent<RectTransform>();
            // The root is placed only when the canvas is attached. If the screen is later resized,
            // its stored size and position stay as they were, unlike Unity, where the root keeps
            // following the screen.
            Fit();
        }

        void Fit()
        {
            if (gameObject.transform is RectTransform rt) { rt._canvas = this; rt.Place(true); }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }

        // True when every enabled group on t and above passes ok, stopping after a group that ignores its parents.
        internal static bool Allows(Transform t, Func<CanvasGroup, bool> ok)
        {
            for (; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                if (!ok(g)) return false;
                if (g.ignoreParentGroups) return true;
            }
            return true;
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Screen Space Overlay (the game passes no camera): world units are pixels.
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            // The result is always true, and cam is ignored even when one is given. Unity casts
            // through that camera instead and can return false.
            return true;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var c in _calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        protected internal override void OnAttached()
        {
            base.OnAttached();
            if (!(gameObject.transform is RectTransform)) gameObject.AddComponent<RectTransform>();
        }
    }

    public class Text : Graphic
    {
        static readonly Regex RichTags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>");
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;

        // Measured as if glyphs averaged 0.5 × fontSize wide, word-wrapped at the rect's width; a line is 1.15 × fontSize.
        public float preferredHeight
        {
            get
            {
                if (string.IsNullOrEmpty(text)) return 0f;
                string s = RichTags.Replace(text, "");
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                int max = width > 0f && fontSize > 0 ? Math.Max(1, (int)(width / (0.5f * fontSize))) : int.MaxValue;
                int lines = 0;
                foreach (var para in s.Split('\n'))
                {
                    int len = 0;
                    lines++;
                    foreach (var word in para.Split(' '))
                    {
                        int w = word.Length;
                        if (len > 0 && len + 1 + w <= max) { len += 1 + w; continue; }
                        if (len > 0) lines++;
                        for (; w > max; w -= max) lines++;
                        len = w;
                    }
                }
                return lines * fontSize * 1.15f;
            }
        }
    }

    public class Image : Graphic
    {
        float _fillAmount = 1f;
        public Sprite sprite { get; set; }
        public float fillAmount { get => _fillAmount; set => _fillAmount = Mathf.Clamp01(value); }
    }

    /// <summary>
    /// Nothing here turns a pointer click into onClick. Listeners run only when code calls
    /// onClick.Invoke(), and interactable does not block that. In Unity the EventSystem does both.
    /// </summary>
    public class Button : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class Slider : MonoBehaviour
    {
        float _value;
        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();
        public float value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float v, bool notify)
        {
            // The range is fixed at 0 to 1. There is no minValue, maxValue or wholeNumbers, unlike
            // Unity's Slider.
            v = Mathf.Clamp01(v);
            if (v == _value) return;
            _value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }
}

namespace UnityEngine.EventSystems
{
    using UnityEngine.UI;

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }

        void OnEnable() => current = this;
        void OnDisable() { if (current == this) current = null; }
        void OnDestroy() => OnDisable();

        // Over UI when the pointer is inside the screen rect of an active, enabled raycast target whose
        // CanvasGroups let raycasts through.
        public bool IsPointerOverGameObject()
        {
            Vector2 p = InputSystem.Mouse.current.position.ReadValue();
            var c = new Vector3[4];
            // Every Graphic in the scene is tested, including ones with no Canvas above them.
            // Unity's GraphicRaycaster only sees graphics under a canvas that has one.
            foreach (var g in Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None))
            {
                var rt = g.rectTransform;
                if (!g.isActiveAndEnabled || !g.raycastTarget || rt == null) continue;
                rt.GetWorldCorners(c);
                if (p.x >= Mathf.Min(c[0].x, c[2].x) && p.x <= Mathf.Max(c[0].x, c[2].x) &&
                    p.y >= Mathf.Min(c[0].y, c[2].y) && p.y <= Mathf.Max(c[0].y, c[2].y) &&
                    CanvasGroup.Allows(rt, cg => cg.blocksRaycasts)) return true;
            }
            return false;
        }
    }
}
