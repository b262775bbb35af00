// Stand-in for the Unity player loop: time, frames, messages, coroutines and deferred destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class Time
{
    public static float time { get; internal set; }

    public static float deltaTime { get; internal set; }

    public static int frameCount { get; internal set; }
}

public class YieldInstruction
{
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;

    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

public class AsyncOperation : YieldInstruction
{
    public bool isDone { get; internal set; }
}

public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour owner;
    internal readonly Stack<IEnumerator> stack = new();
    internal int readyFrame;
    internal float resumeAt;
    internal AsyncOperation waitingFor;
    internal bool stopped;

    internal Coroutine(MonoBehaviour owner) => this.owner = owner;
}

/// <summary>
/// What the host does to run the engine: step frames, and clear the scene between rounds.
/// </summary>
public static class Engine
{
    internal static readonly List<GameObject> roots = new();
    internal static readonly List<Object> doomed = new();
    private static readonly List<Coroutine> coroutines = new();
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    /// <summary>Advances time by one frame: Start, Update, coroutines, LateUpdate, then deferred destruction.</summary>
    public static void Step(float seconds = 0.02f)
    {
        Time.frameCount++;
        Time.deltaTime = seconds;
        Time.time += seconds;
        var running = Object.FindObjectsOfType<Behaviour>().Where(b => b.enabled).ToList();
        foreach (var behaviour in running.Where(b => !b.started))
        {
            behaviour.started = true;
            Send(behaviour, "Start");
        }
        Physics.SendTriggers();
        foreach (var behaviour in running.Where(b => b.isActiveAndEnabled)) Send(behaviour, "Update");
        foreach (var routine in coroutines.ToArray()) Resume(routine);
        coroutines.RemoveAll(c => c.stopped);
        foreach (var behaviour in running.Where(b => b.isActiveAndEnabled)) Send(behaviour, "LateUpdate");
        foreach (var obj in doomed.ToArray()) DestroyNow(obj);
        doomed.Clear();
    }

    /// <summary>Steps frames of the given length until that much time has passed.</summary>
    public static void Run(float seconds, float step = 0.02f)
    {
        for (float passed = 0f; passed < seconds - step * 0.5f; passed += step) Step(step);
    }

    /// <summary>Destroys every root that was not kept with DontDestroyOnLoad.</summary>
    public static void ClearScene()
    {
        foreach (var root in roots.ToArray())
            if (!root.persistent) DestroyNow(root);
    }

    // Messages are found by name, private ones and those of base classes included.
    internal static bool Send(Component target, string message, params object[] args)
    {
        var key = (target.GetType(), message);
        if (!messages.TryGetValue(key, out var method))
        {
            for (var type = target.GetType(); type != null && method == null; type = type.BaseType)
                method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
            messages[key] = method;
        }
        if (method == null || target.destroyed) return false;
        try
        {
            method.Invoke(target, args);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException);
        }
        return true;
    }

    internal static void Awaken(Component component)
    {
        if (component.awoken) return;
        component.awoken = true;
        Send(component, "Awake");
        if (component is Behaviour b && b.enabled && b.isActiveAndEnabled) Send(component, "OnEnable");
    }

    // Called when a game object becomes active or inactive in the hierarchy.
    internal static void Activate(GameObject go, bool active)
    {
        foreach (var component in go.components.ToArray())
        {
            if (active && !component.awoken) Awaken(component);
            else if (component is Behaviour b && b.enabled && component.awoken) Send(component, active ? "OnEnable" : "OnDisable");
        }
        foreach (var child in go.transform.children.ToArray())
            if (child.gameObject.activeSelf) Activate(child.gameObject, active);
        if (!active)
            foreach (var routine in coroutines.Where(c => !c.owner.gameObject.activeInHierarchy)) routine.stopped = true;
    }

    internal static void DestroyNow(Object obj)
    {
        if (obj is null || obj.destroyed) return;
        if (obj is Transform t) obj = t.gameObject;
        if (obj is GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
            bool wasActive = go.activeInHierarchy;
            foreach (var component in go.components.ToArray()) Retire(component, wasActive);
            if (go.transform.parentTransform is not null) go.transform.parentTransform.children.Remove(go.transform);
            else roots.Remove(go);
            go.destroyed = true;
            return;
        }
        if (obj is Component c)
        {
            Retire(c, c.gameObject.activeInHierarchy);
            c.gameObject.components.Remove(c);
            return;
        }
        obj.destroyed = true;
    }

    private static void Retire(Component component, bool wasActive)
    {
        if (wasActive && component is Behaviour b && b.enabled && component.awoken) Send(component, "OnDisable");
        if (component.awoken) Send(component, "OnDestroy");
        component.destroyed = true;
        foreach (var routine in coroutines.Where(r => r.owner == (object)component)) routine.stopped = true;
    }

    /// <summary>
    /// The routine runs to its first yield at once even when the owner's game object is inactive,
    /// and the next Resume then stops it; Unity refuses to start a coroutine on an inactive object
    /// and logs an error.
    /// </summary>
    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        var coroutine = new Coroutine(owner);
        coroutine.stack.Push(routine);
        Advance(coroutine);
        if (!coroutine.stopped) coroutines.Add(coroutine);
        return coroutine;
    }

    private static void Resume(Coroutine routine)
    {
        if (routine.stopped) return;
        if (routine.owner.destroyed || !routine.owner.gameObject.activeInHierarchy)
        {
            routine.stopped = true;
            return;
        }
        if (Time.frameCount < routine.readyFrame || Time.time < routine.resumeAt) return;
        if (routine.waitingFor != null && !routine.waitingFor.isDone) return;
        routine.waitingFor = null;
        Advance(routine);
    }

    // Runs the routine to its next yield; a nested routine runs to its end before its parent goes on.
    private static void Advance(Coroutine routine)
    {
        routine.readyFrame = Time.frameCount + 1;
        routine.resumeAt = 0f;
        while (!routine.stopped)
        {
            if (routine.stack.Count == 0)
            {
                routine.stopped = true;
                return;
            }
            var top = routine.stack.Peek();
            bool more;
            try
            {
                more = top.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                routine.stopped = true;
                return;
            }
            if (!more)
            {
                routine.stack.Pop();
                continue;
            }
            switch (top.Current)
            {
                case IEnumerator nested:
                    routine.stack.Push(nested);
                    continue;
                case WaitForSeconds wait:
                    routine.resumeAt = Time.time + wait.seconds;
                    return;
                case AsyncOperation operation:
                    routine.waitingFor = operation;
                    return;
                // Any other yielded value, a Coroutine included, only waits one frame here, while
                // Unity makes a routine that yields a Coroutine wait until that coroutine has
                // finished.
                default:
                    return;
            }
        }
    }
}
