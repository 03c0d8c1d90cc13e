// Stand-in for the Unity engine (UnityEngine): the frame loop (Engine.Step), Time, messages and coroutines.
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
    /// <summary>
    /// There is no timeScale here, so time and unscaledTime always advance together; in Unity,
    /// scaled time slows or stops with Time.timeScale.
    /// </summary>
    public static float unscaledTime { get; internal set; }
    public static int frameCount { get; internal set; }
}

// Step(dt) is one frame, UnloadScene() a scene change
public static class Engine
{
    static readonly List<(Object obj, float at)> s_destroy = new();
    static readonly List<Coroutine> s_routines = new();
    static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();

    public static void Step(float dt)
    {
        // FixedUpdate below reads this same frame delta; in Unity, Time.deltaTime inside
        // FixedUpdate returns Time.fixedDeltaTime.
        Time.deltaTime = dt;
        Time.time += dt;
        Time.unscaledTime += dt;
        Time.frameCount++;
        var live = Behaviours();
        foreach (var b in live)
            if (!b.m_started && Runs(b))
            {
                b.m_started = true;
                Send(b, "Start");
            }
        // One physics step a frame: FixedUpdate runs before Update, as in Unity
        foreach (var message in new[] { "FixedUpdate", "Update" })
            foreach (var b in live) if (b.m_started && Runs(b)) Send(b, message);
        // LateUpdate is never sent here, though Unity calls it every frame after Update.
        foreach (var c in s_routines.ToArray()) c.Tick();
        s_routines.RemoveAll(c => c.m_done);
        GUI.Labels.Clear();
        foreach (var b in Behaviours()) if (Runs(b)) Send(b, "OnGUI");
        Flush();
    }

    public static void UnloadScene()
    {
        foreach (var go in GameObject.All.Where(g => g.transform.m_parent == null && !g.m_keep).ToList()) Object.Kill(go);
        Flush();
    }

    internal static IEnumerable<Object> Scene() =>
        GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.m_comps.Prepend<Object>(g)).ToList();

    static List<MonoBehaviour> Behaviours() => Scene().OfType<MonoBehaviour>().ToList();
    static bool Runs(MonoBehaviour b) => b.m_state == 0 && b.m_awoken && b.m_go.activeInHierarchy;

    internal static void QueueDestroy(Object obj, float at) => s_destroy.Add((obj, at));

    static void Flush()
    {
        // OnDestroy may queue further destroys
        int i;
        while ((i = s_destroy.FindIndex(d => d.at <= Time.time)) >= 0)
        {
            var obj = s_destroy[i].obj;
            s_destroy.RemoveAt(i);
            Object.Kill(obj);
        }
    }

    internal static void AwakeTree(GameObject go)
    {
        foreach (var c in go.m_comps.ToArray()) if (!c.m_awoken) Awake(c);
        foreach (var ch in go.transform.m_children.ToArray()) if (ch.m_go.m_active) AwakeTree(ch.m_go);
    }

    internal static void Awake(Component c)
    {
        if (c.m_state != 0 || c.m_awoken) return;
        c.m_awoken = true;
        if (c is MonoBehaviour) Send(c, "Awake");
        else if (c is AudioSource a && a.playOnAwake) a.Play();
    }

    internal static void Send(object target, string message)
    {
        var type = target.GetType();
        if (!s_messages.TryGetValue((type, message), out var m))
        {
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            s_messages[(type, message)] = m;
        }
        try { m?.Invoke(target, null); }
        catch (TargetInvocationException e) { Log(e.InnerException); }
    }

    internal static void Log(Exception e) => System.Console.Error.WriteLine(e);

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        // An inactive owner makes the first Tick end the routine silently; Unity refuses to start
        // it and logs an error.
        var c = new Coroutine(owner, routine);
        c.Tick();       // runs up to its first yield at once
        if (!c.m_done) s_routines.Add(c);
        return c;
    }
}

public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float m_seconds;
    public WaitForSeconds(float seconds) => m_seconds = seconds;
}

public sealed class WaitForSecondsRealtime : YieldInstruction
{
    internal readonly float m_seconds;
    public WaitForSecondsRealtime(float time) => m_seconds = time;
}

public class AsyncOperation : YieldInstruction
{
    public bool isDone { get; internal set; }
}

public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour m_owner;
    internal bool m_done;
    readonly Stack<IEnumerator> m_stack = new();
    Func<bool> m_ready;
    int m_frame = int.MinValue;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        m_owner = owner;
        m_stack.Push(routine);
    }

    // Never resumes in the frame it yielded in
    internal void Tick()
    {
        if (m_done) return;
        if (!m_owner || !m_owner.m_go.activeInHierarchy) { m_done = true; return; }
        if (Time.frameCount <= m_frame || m_ready != null && !m_ready()) return;
        m_ready = null;
        while (m_stack.Count > 0)
        {
            var e = m_stack.Peek();
            bool more;
            try { more = e.MoveNext(); }
            catch (Exception x) { Engine.Log(x); m_done = true; return; }
            if (!more) { m_stack.Pop(); continue; }
            m_frame = Time.frameCount;
            switch (e.Current)
            {
                case IEnumerator inner: m_stack.Push(inner); continue;     // runs to its end first
                case WaitForSeconds w: { var until = Time.time + w.m_seconds; m_ready = () => Time.time >= until; return; }
                case WaitForSecondsRealtime w: { var until = Time.unscaledTime + w.m_seconds; m_ready = () => Time.unscaledTime >= until; return; }
                case AsyncOperation op: m_ready = () => op.isDone; return;
                // A yielded Coroutine also lands here and resumes next frame, whereas Unity waits
                // until that coroutine finishes.
                default: return;        // the next frame
            }
        }
        m_done = true;
    }
}
