// A stand-in for Unity's Input System: the keyboard's keys, pressed and released by the host.
namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        public bool isPressed { get; private set; }
        public void Set(bool pressed) => isPressed = pressed;
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; } = new();

        public KeyControl wKey { get; } = new();
        public KeyControl aKey { get; } = new();
        public KeyControl sKey { get; } = new();
        public KeyControl dKey { get; } = new();
        public KeyControl upArrowKey { get; } = new();
        public KeyControl downArrowKey { get; } = new();
        public KeyControl leftArrowKey { get; } = new();
        public KeyControl rightArrowKey { get; } = new();
    }
}
