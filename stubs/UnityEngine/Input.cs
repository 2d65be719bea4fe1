// Stand-in for Unity's Input System, written for this game: the Mouse and Keyboard devices and the controls it reads.
// Stub-only Press() and Set() let the player drive them one frame at a time.
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        int _frame = int.MinValue;
        // Pressed for the next frame to run: the core bumps Time.frameCount at the start of each frame.
        public void Press() => _frame = Time.frameCount + 1;
        public bool wasPressedThisFrame => _frame == Time.frameCount;
    }

    public class Vector2Control
    {
        Vector2 _value;
        public Vector2 ReadValue() => _value;
        public void Set(Vector2 value) => _value = value;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public ButtonControl enterKey { get; } = new ButtonControl();
        public ButtonControl spaceKey { get; } = new ButtonControl();
    }
}
