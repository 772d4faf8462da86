// Stand-in for the engine's keyboard input: the host presses keys; a pressed key reads as down
// during the next frame only.
namespace UnityEngine
{
    /// <summary>The engine's key codes (real names and values) for the keys a config may name.</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_down = new();

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        /// <summary>Host: the key goes down; GetKeyDown reads true until the end of the next frame.</summary>
        public static void Press(KeyCode key) => s_down.Add(key);

        internal static void EndFrame() => s_down.Clear();
    }
}
