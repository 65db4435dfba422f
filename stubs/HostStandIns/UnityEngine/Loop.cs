// Stands in for Unity's player loop: Time, Debug, coroutines and yield instructions, Application, plus
// HostLoop, a stand-in-only API through which the host program advances frames, sets input and reads GUI labels.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

/// <summary>Stand-in only (not part of the engine): the host program drives frames, keys and GUI clicks here and reads the GUI labels.</summary>
public static class HostLoop
{
    static readonly List<GameObject> Live = new();
    static readonly List<Coroutine> Routines = new();
    static readonly List<(Object obj, double at)> Doomed = new();
    static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
    static readonly List<string> Clicks = new();
    internal static readonly List<string> Drawn = new();
    internal static readonly HashSet<KeyCode> Held = new();
    internal static readonly Dictionary<KeyCode, int> DownFrame = new(), UpFrame = new();
    static readonly System.Diagnostics.Stopwatch Wall = System.Diagnostics.Stopwatch.StartNew();
    static double _frameEnd;

    /// <summary>The GameObjects that exist and are not destroyed, in creation order.</summary>
    public static IReadOnlyList<GameObject> LiveGameObjects => Live;

    /// <summary>The texts GUI.Label drew in the last frame's OnGUI pass.</summary>
    public static IReadOnlyList<string> Labels => Drawn;

    /// <summary>Set once the plug-in called Application.Quit.</summary>
    public static bool QuitRequested { get; internal set; }

    /// <summary>Runs one frame: Start where due, Update, LateUpdate, OnGUI, coroutines, then pending Destroys.</summary>
    public static void Tick(float deltaTime)
    {
        // Destroys asked for between frames (by the host) are done before the next frame, as the engine's are.
        for (List<(Object obj, double at)> asked; (asked = Doomed.Where(d => d.at <= Time.timeAsDouble).ToList()).Count > 0;)
            foreach (var d in asked) { Doomed.Remove(d); DestroyNow(d.obj); }
        Time.Advance(deltaTime);
        var behaviours = new List<MonoBehaviour>();
        foreach (var go in Live.ToArray())
            if (go.activeInHierarchy) behaviours.AddRange(go._components.OfType<MonoBehaviour>());
        foreach (var b in behaviours)
            if (!b._started && Runs(b))
            {
                b._started = true;
                if (Send(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
        // This frame's OnGUI pass draws its labels anew.
        Drawn.Clear();
        foreach (var message in new[] { "Update", "LateUpdate", "OnGUI" })
            foreach (var b in behaviours)
                if (Runs(b)) Send(b, message);
        foreach (var c in Routines.ToArray())
        {
            if (c._done || c._owner == null || !c._owner.gameObject.activeInHierarchy) c._done = true;
            else if (Time.frameCount >= c._frame && Time.timeAsDouble >= c._until && (c._waitFor is null || c._waitFor._done)) Step(c);
        }
        Routines.RemoveAll(c => c._done);
        var due = Doomed.Where(d => d.at <= Time.timeAsDouble).ToList();
        Doomed.RemoveAll(d => d.at <= Time.timeAsDouble);
        foreach (var d in due) DestroyNow(d.obj);
        // As on a real machine a frame lasts its deltaTime, so the wall clock (which the plug-in's cooldowns read)
        // keeps pace with the game clock.
        double wait = _frameEnd + deltaTime - Wall.Elapsed.TotalSeconds;
        if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
        // Sleep counts whole milliseconds, so a frame ends at its due time (or later), never earlier.
        _frameEnd = Math.Max(_frameEnd + deltaTime, Wall.Elapsed.TotalSeconds);
    }

    /// <summary>Presses or releases a key; GetKeyDown/GetKeyUp answer true in the next frame only.</summary>
    public static void SetKey(KeyCode key, bool down)
    {
        if (down ? Held.Add(key) : Held.Remove(key)) (down ? DownFrame : UpFrame)[key] = Time.frameCount + 1;
    }

    /// <summary>Releases every held key (GetKeyUp answers true in the next frame) and forgets pending presses.</summary>
    public static void ClearKeys()
    {
        foreach (var key in Held.ToArray()) SetKey(key, false);
        DownFrame.Clear();
    }

    /// <summary>Makes the next IMGUI button, toggle or toolbar entry with this text report a click.</summary>
    public static void Click(string text) => Clicks.Add(text);

    internal static bool TakeClick(string text) => text is not null && Clicks.Remove(text);

    static bool Runs(MonoBehaviour b) => !b._destroyed && b.enabled && b.gameObject.activeInHierarchy;

    internal static void Register(GameObject go) => Live.Add(go);

    // Calls a message method (public or private, no parameters) if the component's type declares one.
    internal static object Send(Component c, string message)
    {
        var type = c.GetType();
        if (!Messages.TryGetValue((type, message), out MethodInfo m))
        {
            for (var t = type; m is null && t is not null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            Messages[(type, message)] = m;
        }
        try
        {
            return m?.Invoke(c, null);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException);
            return null;
        }
    }

    internal static void Wake(Component c)
    {
        if (c._awoken) return;
        c._awoken = true;
        Send(c, "Awake");
        if (c is Behaviour { enabled: true } && !c._destroyed) Send(c, "OnEnable");
    }

    internal static void ActivationChanged(GameObject go, bool active)
    {
        foreach (var c in go._components.ToArray())
        {
            if (active && !c._awoken) Wake(c);
            else if (c._awoken && c is Behaviour { enabled: true }) Send(c, active ? "OnEnable" : "OnDisable");
        }
        foreach (var child in go.transform._children.ToArray())
            if (child.gameObject._active) ActivationChanged(child.gameObject, active);
    }

    internal static void QueueDestroy(Object obj, float delay)
    {
        if (obj is not null) Doomed.Add((obj, Time.timeAsDouble + delay));
    }

    internal static void DestroyNow(Object obj)
    {
        if (obj is null || obj._destroyed || obj is Transform) return;
        if (obj is GameObject go)
        {
            foreach (var child in go.transform._children.ToArray()) DestroyNow(child.gameObject);
            bool active = go.activeInHierarchy;
            foreach (var c in go._components.ToArray()) TearDown(c, active);
            go.transform._parent?._children.Remove(go.transform);
            Live.Remove(go);
        }
        else if (obj is Component c)
        {
            TearDown(c, c.gameObject.activeInHierarchy);
            c.gameObject._components.Remove(c);
        }
        obj._destroyed = true;
    }

    static void TearDown(Component c, bool active)
    {
        if (c._awoken)
        {
            if (active && c is Behaviour { enabled: true }) Send(c, "OnDisable");
            Send(c, "OnDestroy");
        }
        c._destroyed = true;
    }

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        var c = new Coroutine(owner);
        c._stack.Push(routine);
        Step(c);
        if (!c._done) Routines.Add(c);
        return c;
    }

    // Runs a coroutine up to its next yield and notes when it may resume.
    static void Step(Coroutine c)
    {
        while (c._stack.Count > 0 && !c._done)
        {
            IEnumerator top = c._stack.Peek();
            bool more;
            try
            {
                more = top.MoveNext();
            }
            catch (Exception e)
            {
                // As in Unity: logged, and only the throwing routine ends; the one that waits on it resumes.
                Debug.LogException(e);
                c._stack.Pop();
                continue;
            }
            if (!more)
            {
                c._stack.Pop();
                continue;
            }
            c._frame = Time.frameCount + 1;
            c._until = 0;
            c._waitFor = null;
            switch (top.Current)
            {
                case WaitForSeconds w: c._until = Time.timeAsDouble + w._seconds; break;
                case WaitForEndOfFrame: c._frame = Time.frameCount; break;
                case Coroutine other: c._waitFor = other; break;
                case IEnumerator nested: c._stack.Push(nested); continue;
            }
            return;
        }
        c._done = true;
    }
}

public static class Time
{
    static double _time;

    internal static void Advance(float dt)
    {
        frameCount++;
        deltaTime = dt;
        _time += dt;
    }

    public static float time => (float)_time;
    public static double timeAsDouble => _time;
    public static float unscaledTime => (float)_time;
    public static float realtimeSinceStartup => (float)_time;
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime => deltaTime;
    public static int frameCount { get; private set; }
}

public static class Debug
{
    public static void Log(object message) => System.Console.WriteLine(message);
    public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);
    public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
    public static void LogException(Exception exception) => System.Console.Error.WriteLine(exception);
}

public class YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour _owner;
    internal readonly Stack<IEnumerator> _stack = new();
    internal bool _done;
    internal int _frame;
    internal double _until;
    internal Coroutine _waitFor;

    internal Coroutine(MonoBehaviour owner) => _owner = owner;
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float _seconds;

    public WaitForSeconds(float seconds) => _seconds = seconds;
}

public sealed class WaitForEndOfFrame : YieldInstruction { }

public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}

public class WaitForSecondsRealtime : CustomYieldInstruction
{
    readonly float _until;

    public WaitForSecondsRealtime(float time) => _until = Time.realtimeSinceStartup + time;

    public override bool keepWaiting => Time.realtimeSinceStartup < _until;
}

public class UnityException : Exception { }

public static class Application
{
    public static void Quit() => HostLoop.QuitRequested = true;

    public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
}

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public static class JsonUtility
{
    // Public fields only, as the engine writes them.
    static readonly System.Text.Json.JsonSerializerOptions FieldsOnly = new()
    {
        IncludeFields = true,
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
        {
            Modifiers = { info => { foreach (var p in info.Properties.Where(p => p.AttributeProvider is PropertyInfo).ToList()) info.Properties.Remove(p); } },
        },
    };

    public static string ToJson(object obj) => System.Text.Json.JsonSerializer.Serialize(obj, obj.GetType(), FieldsOnly);
}
