// Stand-in for the Unity engine: not the real code, written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Object
{
    internal bool dead;
    private string _name = "";
    public virtual string name { get => _name; set => _name = value; }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !(o is null || o.dead);
    public override bool Equals(object o) => o is Object x ? this == x : o == null && !this;
    public override int GetHashCode() => base.GetHashCode();

    public static bool operator ==(Object a, Object b)
    {
        bool an = !a, bn = !b;
        return an || bn ? an && bn : ReferenceEquals(a, b);
    }

    public static void Destroy(Object o)
    {
        if (!o) return;
        // Outside a frame this stub destroys the object at once, unlike Unity, where Destroy
        // always waits until after the current Update loop.
        if (Loop.inFrame) Loop.doomed.Add(o);
        else Loop.Kill(o);
    }

    public static void DestroyImmediate(Object o) => Loop.Kill(o);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone.Make(original, parent, false, default, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone.Make(original, null, true, position, rotation);

    public static T[] FindObjectsOfType<T>() where T : Object =>
        Loop.all.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.comps.OfType<T>()).ToArray();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> comps = new List<Component>();
    internal bool self = true;
    public int layer;
    public Transform transform { get; }

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { go = this, awoke = true };
        comps.Add(transform);
        Loop.all.Add(this);
    }

    public bool activeInHierarchy => self && !dead && (transform.parent is null || transform.parent.go.activeInHierarchy);

    public void SetActive(bool value)
    {
        bool was = activeInHierarchy;
        self = value;
        // Deactivating calls nothing in this stub, unlike Unity, which calls OnDisable on the
        // object's enabled behaviours.
        if (!was && activeInHierarchy) Loop.Wake(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type t)
    {
        var c = (Component)Activator.CreateInstance(t, true);
        c.go = this;
        comps.Add(c);
        if (activeInHierarchy) Loop.WakeOne(c);
        return c;
    }

    public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type t) => comps.FirstOrDefault(t.IsInstanceOfType);
    public Component GetComponent(string type) => comps.FirstOrDefault(c => c.GetType().Name == type);
    public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        transform.Tree().Where(t => includeInactive || t.go.activeInHierarchy).SelectMany(t => t.go.GetComponents<T>()).ToArray();

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = transform; t != null; t = t.parent)
        {
            T c = includeInactive || t.go.activeInHierarchy ? t.go.GetComponent<T>() : default;
            if (c != null) return c;
        }
        return default;
    }
}

public class Component : Object
{
    internal GameObject go;
    internal bool awoke, started;
    public GameObject gameObject => go;
    public Transform transform => go.transform;
    public override string name { get => go.name; set => go.name = value; }
    public T GetComponent<T>() => go.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool on = true;

    public bool enabled
    {
        get => on;
        set
        {
            bool was = on;
            on = value;
            // Turning a behaviour off calls nothing here, unlike Unity, which calls OnDisable when
            // an active, enabled behaviour is disabled.
            if (value && !was && awoke && go.activeInHierarchy) Loop.Call(this, "OnEnable");
        }
    }
}

public class MonoBehaviour : Behaviour
{
    public bool useGUILayout = true;
}

public class ScriptableObject : Object
{
    /// <summary>
    /// This stub only constructs the instance, unlike Unity, which also calls Awake and OnEnable on
    /// a new ScriptableObject.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
}

public class Transform : Component
{
    private Transform _parent;
    internal readonly List<Transform> kids = new List<Transform>();
    public Vector3 localPosition, localScale = Vector3.one;
    public Quaternion localRotation = Quaternion.identity;
    public Transform parent => _parent;
    public int childCount => kids.Count;
    public Transform GetChild(int i) => kids[i];
    internal IEnumerable<Transform> Tree() => kids.ToList().SelectMany(k => k.Tree()).Prepend(this);
    public Vector3 eulerAngles => rotation.eulerAngles;
    public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 TransformPoint(Vector3 p)
    {
        p = localPosition + localRotation * Vector3.Scale(localScale, p);
        return _parent == null ? p : _parent.TransformPoint(p);
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        p = Quaternion.Inverse(localRotation) * ((_parent == null ? p : _parent.InverseTransformPoint(p)) - localPosition);
        return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
    }

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        bool was = go.activeInHierarchy;
        Vector3 pos = position, s = lossyScale, ps = p == null ? Vector3.one : p.lossyScale;
        Quaternion rot = rotation;
        _parent?.kids.Remove(this);
        _parent = p;
        p?.kids.Add(this);
        if (worldPositionStays)
        {
            position = pos;
            rotation = rot;
            localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
        }
        if (!was && go.activeInHierarchy) Loop.Wake(go);
    }
}
