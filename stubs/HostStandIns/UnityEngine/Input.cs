// Stands in for UnityEngine.Input and KeyCode (letters, digits, F keys, modifiers, mouse): key state is set by the host through HostLoop.SetKey.
namespace UnityEngine;

public static class Input
{
    public static bool GetKey(KeyCode key) => HostLoop.Held.Contains(key);

    public static bool GetKeyDown(KeyCode key) => HostLoop.DownFrame.TryGetValue(key, out int f) && f == Time.frameCount;

    public static bool GetKeyUp(KeyCode key) => HostLoop.UpFrame.TryGetValue(key, out int f) && f == Time.frameCount;
}

public enum KeyCode
{
    // The engine's values: the plug-in tells keyboard keys (below 323) from mouse buttons by them.
    None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    BackQuote = 96,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
}
