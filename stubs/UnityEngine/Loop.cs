// Stand-in for the Unity engine: not the real code, written from the plug-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

// stand-in control: steps frames, presses keys, sets the ground, records what OnGUI drew
public static class StandIn
{
    public static float GroundHeight { get; set; }
    public static readonly List<string> Labels = new List<string>();
    public static readonly List<Rect> Rects = new List<Rect>();
    public static readonly List<Exception> Errors = new List<Exception>();
    public static void PressKey(KeyCode key) => Input.next.Add(key);
    public static void StepSeconds(float seconds) => Step((int)Math.Round(seconds / 0.02f));

    public static void Reset()
    {
        Loop.inFrame = false;
        foreach (GameObject g in Loop.all.ToList()) if (g.transform.parent is null) Loop.Kill(g);
        Loop.all.Clear();
        Loop.doomed.Clear();
        Time.frameCount = 0;
        Time.time = GroundHeight = 0f;
        Input.next.Clear();
        Labels.Clear();
        Rects.Clear();
        Errors.Clear();
        GUI.color = Color.white;
        Random.rng = new System.Random(1);
    }

    public static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            Loop.inFrame = true;
            Time.time = (float)(++Time.frameCount * 0.02);
            Input.down = Input.next;
            Input.next = new HashSet<KeyCode>();
            foreach (MonoBehaviour b in Loop.Behaviours())
            {
                if (Loop.Runs(b) && !b.started)
                {
                    b.started = true;
                    Loop.Call(b, "Start");
                }
            }
            // FixedUpdate runs exactly once per frame with a fixed 0.02 s step, while Unity may
            // run it zero, one or several times in a frame depending on elapsed real time. For
            // example, StepSeconds(1f) gives exactly 50 FixedUpdate calls.
            Loop.Phase("FixedUpdate");
            Loop.Phase("Update");
            Loop.Phase("LateUpdate");
            Labels.Clear();
            Rects.Clear();
            // OnGUI gets a single call per frame with only a Repaint event, while Unity calls it
            // several times per frame, with Layout and input events as well.
            Event.current.type = EventType.Repaint;
            Loop.Phase("OnGUI");
            Input.down.Clear();
            Loop.inFrame = false;
            Loop.doomed.ForEach(Loop.Kill);
            Loop.doomed.Clear();
        }
    }
}

internal static class Loop
{
    internal const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    internal static bool inFrame;
    internal static readonly List<GameObject> all = new List<GameObject>();
    internal static readonly List<Object> doomed = new List<Object>();
    private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
    internal static List<MonoBehaviour> Behaviours() => all.ToArray().SelectMany(g => g.comps.ToArray()).OfType<MonoBehaviour>().ToList();
    internal static bool Runs(MonoBehaviour b) => !b.dead && b.on && b.awoke && b.go.activeInHierarchy;
    internal static void Phase(string m) => Behaviours().ForEach(b => { if (b.started && Runs(b)) Call(b, m); });

    // Most derived type first, private methods included; exceptions are recorded, not thrown.
    internal static void Call(Component c, string m)
    {
        Type ct = c.GetType();
        if (!Methods.TryGetValue((ct, m), out MethodInfo mi))
        {
            for (Type t = ct; mi == null && typeof(MonoBehaviour).IsAssignableFrom(t) && t != typeof(MonoBehaviour); t = t.BaseType)
                mi = t.GetMethod(m, Any, null, Type.EmptyTypes, null);
            Methods[(ct, m)] = mi;
        }
        try
        {
            mi?.Invoke(c, null);
        }
        catch (TargetInvocationException e)
        {
            StandIn.Errors.Add(e.InnerException);
            Console.Error.WriteLine($"{ct.Name}.{m}: {e.InnerException}");
        }
    }

    internal static void WakeOne(Component c)
    {
        if (!c.awoke)
        {
            c.awoke = true;
            Call(c, "Awake");
        }
        if (c is Behaviour b && b.on && !c.dead && c.go.activeInHierarchy) Call(c, "OnEnable");
    }

    internal static void Wake(GameObject g)
    {
        foreach (Component c in g.transform.Tree().SelectMany(t => t.go.comps).ToList())
            if (!c.dead && c.go.activeInHierarchy) WakeOne(c);
    }

    internal static void Kill(Object o)
    {
        if (!o) return;
        if (o is Component k && !(k is Transform))
        {
            if (k.awoke) Call(k, "OnDestroy");
            k.dead = true;
            k.go.comps.Remove(k);
            return;
        }
        GameObject g = o as GameObject ?? (o as Transform)?.go;
        if (g is null)
        {
            o.dead = true;
            return;
        }
        List<Transform> tree = g.transform.Tree().ToList();
        foreach (Transform t in tree)
            foreach (Component c in t.go.comps.ToList())
                if (c.awoke && !c.dead) Call(c, "OnDestroy");
        g.transform.parent?.kids.Remove(g.transform);
        foreach (Transform t in tree)
        {
            t.go.dead = true;
            t.go.comps.ForEach(c => c.dead = true);
            all.Remove(t.go);
        }
    }
}

internal static class Clone
{
    private static readonly MethodInfo Shallow = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static Object Make(Object o, Transform parent, bool place, Vector3 pos, Quaternion rot)
    {
        if (o is Component oc) return ((GameObject)Make(oc.go, parent, place, pos, rot)).comps[oc.go.comps.IndexOf(oc)];
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        if (!(o is GameObject src))
        {
            var copy = (Object)Shallow.Invoke(o, null);
            copy.name = o.name + "(Clone)";
            Fields(o, copy, map);
            return copy;
        }
        GameObject root = Build(src, map);
        Transform rt = root.transform;
        root.self = false;
        root.name = src.name + "(Clone)";
        foreach (var kv in map.ToList())
        {
            if (!(kv.Key is Component c) || c is Transform) continue;
            Fields(c, kv.Value, map);
            if (c is Behaviour b) ((Behaviour)kv.Value).on = b.on;
        }
        rt.SetParent(parent, false);
        if (place)
        {
            rt.position = pos;
            rt.rotation = rot;
        }
        root.SetActive(src.self);
        return root;
    }

    private static GameObject Build(GameObject s, Dictionary<object, object> map)
    {
        var g = new GameObject(s.name) { layer = s.layer, self = s.self };
        Transform st = s.transform, gt = g.transform;
        map[s] = g;
        map[st] = gt;
        gt.localPosition = st.localPosition;
        gt.localRotation = st.localRotation;
        gt.localScale = st.localScale;
        foreach (Component c in s.comps.Skip(1))
        {
            var n = (Component)Activator.CreateInstance(c.GetType(), true);
            n.go = g;
            g.comps.Add(n);
            map[c] = n;
        }
        foreach (Transform k in st.kids.ToList()) Build(k.go, map).transform.SetParent(gt, false);
        return g;
    }

    // Not copied: fields of the engine's base classes, readonly, [NonSerialized] and events.
    private static void Fields(object src, object dst, Dictionary<object, object> map)
    {
        for (Type t = src.GetType(); t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
            && t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(Loop.Any))
                if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                    f.SetValue(dst, Copy(f.GetValue(src), f.IsPublic || f.IsDefined(typeof(SerializeField)), map));
    }

    // Refs into the hierarchy are remapped, arrays and lists are new, data classes in public fields deep copied.
    private static object Copy(object v, bool deep, Dictionary<object, object> map)
    {
        if (v == null || v is string || v.GetType().IsValueType) return v;
        if (map.TryGetValue(v, out object m)) return m;
        Type t = v.GetType();
        if (v is Array a)
        {
            Array n = Array.CreateInstance(t.GetElementType(), a.Length);
            for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), deep, map), i);
            return n;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var l = (IList)Activator.CreateInstance(t);
            foreach (object e in (IList)v) l.Add(Copy(e, deep, map));
            return l;
        }
        if (!deep || v is Object || v is Delegate || t.Namespace?.StartsWith("System") == true) return v;
        object c = map[v] = Shallow.Invoke(v, null);
        Fields(v, c, map);
        return c;
    }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime => 0.02f;
    public static float fixedDeltaTime => 0.02f;
    public static int frameCount { get; internal set; }
}

public static class Input
{
    internal static HashSet<KeyCode> next = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
    public static bool GetKeyDown(KeyCode key) => down.Contains(key);
}
