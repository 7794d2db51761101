// Stand-in for Unity: the legacy Input Manager (UnityEngine.Input) and the KeyCode enum, fed by InputFeed.
namespace UnityEngine
{
    /// <summary>
    /// Only part of Unity's KeyCode enum is defined here.
    /// </summary>
    public enum KeyCode
    {
        Return = 13, Escape = 27, Space = 32, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => InputFeed.held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => InputFeed.downAt.TryGetValue(key, out int f) && f == InputFeed.frame;
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => new Vector3(InputFeed.mouseX, Screen.height - InputFeed.mouseY, 0);
    }
}
