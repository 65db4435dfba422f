// Stands in for UnityEngine.Input and KeyCode: key state is set by the host through HostLoop.SetKey.
namespace UnityEngine;

public static class Input
{
    public static bool GetKey(KeyCode key) => HostLoop.Held.Contains(key);

    public static bool GetKeyDown(KeyCode key) => HostLoop.DownFrame.TryGetValue(key, out int f) && f == Time.frameCount;

    public static bool GetKeyUp(KeyCode key) => HostLoop.UpFrame.TryGetValue(key, out int f) && f == Time.frameCount;
}

public enum KeyCode
{
    None, Tab, Return, Escape, Space, BackQuote, Alpha7, Alpha8,
    A, B, D, E, G, K, P, S, T, U, W, Y,
    F5, F8, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse6,
}
