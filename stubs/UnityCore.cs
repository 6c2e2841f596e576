// Stand-in for the host (Unity): plain replacement so the plug-in runs; not the real API.
// Objects, the GameObject/Component tree, behaviours, time, coroutines, and StandIn, which drives frames and scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public class Object
{
    static int nextId;
    [NonSerialized] internal int id = ++nextId;
    [NonSerialized] internal bool destroyed;
    string m_Name;
    public Object() { StandIn.live.Add(this); }
    public virtual string name { get => m_Name; set => m_Name = value; }
    static bool Gone(Object o) => o is null || o.destroyed;
    // Destroyed objects compare equal to null, as in the engine.
    public static bool operator ==(Object a, Object b) { bool an = Gone(a), bn = Gone(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Gone(o);
    public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
    public override int GetHashCode() => id;
    public override string ToString() => name + " (" + GetType().FullName + ")";

    public static void Destroy(Object o) => StandIn.DestroyLater(o);
    public static void DontDestroyOnLoad(Object o)
    {
        var g = o as GameObject ?? (o as Component)?.gameObject;
        if (g == null) return; // assets are never unloaded by a scene load
        if (g.tf.m_Parent != null) Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects."); else g.ddol = true;
    }
    public static T Instantiate<T>(T original) where T : Object => (T)StandIn.Clone(original, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)StandIn.Clone(original, parent);
    // Instantiate of a non-GameObject: a copy whose serialized arrays and lists are its own.
    internal virtual Object Copy()
    {
        // Unlike Unity, which sends Awake and OnEnable to an instantiated ScriptableObject, this
        // copy gets no messages.
        var c = (Object)MemberwiseClone();
        c.id = ++nextId; c.destroyed = false; StandIn.live.Add(c);
        StandIn.CopyFields(this, c, new Dictionary<Object, Object>());
        return c;
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0, m_Type1;
    public RequireComponent(Type t) { m_Type0 = t; }
    public RequireComponent(Type t0, Type t1) { m_Type0 = t0; m_Type1 = t1; }
}

public sealed class GameObject : Object
{
    [NonSerialized] internal readonly List<Component> components = new();
    [NonSerialized] internal Transform tf;
    [NonSerialized] internal bool self = true, ddol, asset;
    public GameObject(string name) : this(name, false) { }
    public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform))) { foreach (var t in components) AddComponent(t); }
    internal GameObject(string name, bool rect) { this.name = name; tf = rect ? new RectTransform() : new Transform(); tf.go = this; components.Add(tf); }

    public Transform transform => tf;
    public bool activeSelf => self;
    public bool activeInHierarchy => self && !destroyed && (tf.m_Parent == null || tf.m_Parent.go.activeInHierarchy);
    internal bool IsAsset => tf.root.go.asset;
    public void SetActive(bool value)
    {
        if (self == value) return;
        var was = activeInHierarchy; self = value;
        if (was != activeInHierarchy) StandIn.Activation(this, !was);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (typeof(Transform).IsAssignableFrom(type))
        {
            // The engine swaps the Transform for a RectTransform; a second transform is refused.
            if (type == typeof(RectTransform) && !(tf is RectTransform)) SwapToRect();
            return tf;
        }
        foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var need in new[] { r.m_Type0, r.m_Type1 }) if (need != null && GetComponent(need) == null) AddComponent(need);
        var c = (Component)Activator.CreateInstance(type, true);
        c.go = this; components.Add(c);
        if (c is MonoBehaviour m && activeInHierarchy && !IsAsset)
        {
            m.awake = true; StandIn.Send(m, "Awake");
            if (m.enabled && !m.destroyed && activeInHierarchy) StandIn.Send(m, "OnEnable");
        }
        return c;
    }
    void SwapToRect()
    {
        var old = tf; var r = new RectTransform { go = this, m_Parent = old.m_Parent };
        r.localRotation = old.localRotation; r.localScale = old.localScale; r.localPosition = old.localPosition;
        r.children.AddRange(old.children); foreach (var ch in r.children) ch.m_Parent = r;
        if (old.m_Parent != null) old.m_Parent.children[old.m_Parent.children.IndexOf(old)] = r;
        components[0] = tf = r; old.destroyed = true;
    }

    public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }
    public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    internal static IEnumerable<GameObject> Tree(GameObject g, bool inactive)
    {
        if (!inactive && !g.activeInHierarchy) yield break;
        yield return g;
        foreach (var t in g.tf.children.ToArray()) foreach (var x in Tree(t.go, inactive)) yield return x;
    }
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(this, includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    // Walks up from this object; inactive objects are skipped unless asked for.
    public T[] GetComponentsInParent<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        for (var t = tf; t != null; t = t.m_Parent) if (includeInactive || t.go.activeInHierarchy) found.AddRange(t.go.components.OfType<T>());
        return found.ToArray();
    }
    public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

    // "A/B/C" finds an active C under B under A anywhere; a leading '/' starts at a root.
    public static GameObject Find(string name)
    {
        var parts = name.Trim('/').Split('/');
        foreach (var g in StandIn.live.OfType<GameObject>().ToArray())
        {
            if (g.destroyed || !g.activeInHierarchy || g.IsAsset) continue;
            var t = g.tf; int i = parts.Length - 1;
            for (; i >= 0 && t != null && t.go.name == parts[i]; i--) t = t.m_Parent;
            if (i < 0 && (!name.StartsWith("/") || t == null)) return g;
        }
        return null;
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject go;
    public GameObject gameObject => go;
    public Transform transform => go?.tf;
    public override string name { get => go?.name; set { if (go != null) go.name = value; } }
    public T GetComponent<T>() => go.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    bool m_Enabled = true;
    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            if (this is MonoBehaviour m && m.awake && go.activeInHierarchy && !go.IsAsset) StandIn.Send(m, value ? "OnEnable" : "OnDisable");
        }
    }
    public bool isActiveAndEnabled => m_Enabled && go != null && go.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    [NonSerialized] internal bool awake, started;
    public Coroutine StartCoroutine(IEnumerator routine) => StandIn.StartCoroutine(this, routine);
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject
    {
        var o = (T)Activator.CreateInstance(typeof(T), true);
        StandIn.Send(o, "Awake"); StandIn.Send(o, "OnEnable");
        return o;
    }
}

public class Transform : Component, IEnumerable
{
    [NonSerialized] internal Transform m_Parent;
    [NonSerialized] internal readonly List<Transform> children = new();
    Vector3 m_Position, m_Scale = Vector3.one;
    Quaternion m_Rotation = Quaternion.identity;
    public virtual Vector3 localPosition { get => m_Position; set => m_Position = value; }
    public Quaternion localRotation { get => m_Rotation; set => m_Rotation = value; }
    public virtual Vector3 localScale { get => m_Scale; set => m_Scale = value; }
    public Transform parent { get => m_Parent; set => SetParent(value, true); }
    public Transform root => m_Parent == null ? this : m_Parent.root;
    public Vector3 position
    {
        get => m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition);
        set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => m_Parent == null ? m_Rotation : m_Parent.rotation * m_Rotation;
        set => m_Rotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
    }
    public Vector3 lossyScale => m_Parent == null ? localScale : Vector3.Scale(m_Parent.lossyScale, localScale);
    public Vector3 TransformPoint(Vector3 p)
    {
        var local = localRotation * Vector3.Scale(localScale, p) + localPosition;
        return m_Parent == null ? local : m_Parent.TransformPoint(local);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        if (m_Parent != null) p = m_Parent.InverseTransformPoint(p);
        var q = Quaternion.Inverse(localRotation) * (p - localPosition); var s = localScale;
        return new Vector3(q.x / s.x, q.y / s.y, q.z / s.z);
    }
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (!p) p = null;
        for (var a = p; a != null; a = a.m_Parent) if (a == this) throw new InvalidOperationException("A transform cannot become its own descendant.");
        var wp = position; var wr = rotation; var ws = lossyScale; var was = go.activeInHierarchy;
        m_Parent?.children.Remove(this); m_Parent = p; p?.children.Add(this);
        if (worldPositionStays)
        {
            rotation = wr; position = wp;
            var ps = p == null ? Vector3.one : p.lossyScale; localScale = new Vector3(ws.x / ps.x, ws.y / ps.y, ws.z / ps.z);
        }
        if (was != go.activeInHierarchy) StandIn.Activation(go, !was);
    }
    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.go.name == part); if (t == null) return null; }
        return t;
    }
    /// <summary>
    /// A root object reports 0 here, while Unity gives its index among the scene's root objects.
    /// </summary>
    public int GetSiblingIndex() => m_Parent?.children.IndexOf(this) ?? 0;
    public void SetSiblingIndex(int index)
    {
        // On a root object this returns without any change, while Unity reorders the scene's root
        // objects.
        var s = m_Parent?.children; if (s == null) return;
        s.Remove(this); s.Insert(Math.Max(0, Math.Min(index, s.Count)), this);
    }
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
}

public static class Time
{
    public static float deltaTime { get; private set; }
    public static float unscaledTime { get; private set; }
    public static int frameCount { get; private set; }
    internal static void Advance(float dt) { deltaTime = dt; unscaledTime += dt; frameCount++; }
    internal static void Reset() { deltaTime = unscaledTime = 0; frameCount = 0; }
}

public class WaitForSecondsRealtime
{
    readonly float until;
    public WaitForSecondsRealtime(float time) { until = Time.unscaledTime + time; }
    public bool keepWaiting => Time.unscaledTime < until;
}

public sealed class Coroutine
{
    internal IEnumerator routine;
    internal MonoBehaviour owner;
    internal bool done;
    Func<bool> wait;
    // Runs to the next yield: a WaitForSecondsRealtime waits its time, anything else one frame. Deactivation or destruction ends it.
    internal void Resume()
    {
        if (done) return;
        if (owner == null || !owner.gameObject.activeInHierarchy) { done = true; return; }
        if (wait != null && !wait()) return;
        bool more;
        try { more = routine.MoveNext(); } catch (Exception e) { Debug.LogException(e); done = true; return; }
        if (!more) { done = true; return; }
        // Unlike Unity, every yield other than WaitForSecondsRealtime waits exactly one frame
        // here. A yielded Coroutine or nested IEnumerator is not waited on, and WaitForSeconds and
        // WaitForEndOfFrame are not honoured.
        if (routine.Current is WaitForSecondsRealtime r) wait = () => !r.keepWaiting;
        else { var f = Time.frameCount; wait = () => Time.frameCount > f; }
    }
}

public static class Debug
{
    public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    public static void LogException(Exception e) => Console.Error.WriteLine(e);
}

public static class Resources
{
    /// <summary>
    /// Only paths registered through RegisterResource are found, unlike Unity, which loads any
    /// asset under a Resources folder.
    /// </summary>
    public static T Load<T>(string path) where T : Object => StandIn.resources.TryGetValue(path, out var o) && o is T t && t ? t : null;
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => StandIn.live.OfType<T>().Where(o => !o.destroyed).ToArray();
}

/// <summary>Drives the stand-in: frames, scene loads, destruction, copies and resets.</summary>
public static class StandIn
{
    internal static readonly List<Object> live = new();
    internal static readonly Dictionary<string, Object> resources = new();
    static readonly List<Object> doomed = new();
    static readonly List<Coroutine> routines = new();
    static readonly Dictionary<(Type, string), MethodInfo> messages = new();
    internal static string pendingScene;
    public static readonly Dictionary<string, Action> SceneBuilders = new();
    public static event Action OnReset;

    public static void RegisterResource(string path, Object o) => resources[path] = o;
    // Marks a prefab: out of every scene (no messages, not found, survives loads and Reset) yet copied by Instantiate.
    // Mark it before adding behaviours, so they are not woken.
    public static GameObject Asset(GameObject prefab) { prefab.tf.root.go.asset = true; return prefab; }

    public static void Frame(float dt = 1f / 30f)
    {
        Time.Advance(dt);
        if (pendingScene != null) LoadNow();
        var behaviours = live.OfType<MonoBehaviour>().ToArray();
        foreach (var b in behaviours) if (Runs(b) && !b.started) { b.started = true; Send(b, "Start"); }
        foreach (var b in behaviours) if (Runs(b) && b.started) Send(b, "Update");
        foreach (var c in routines.ToArray()) c.Resume();
        routines.RemoveAll(c => c.done);
        foreach (var b in behaviours) if (Runs(b) && b.started) Send(b, "LateUpdate");
        foreach (var cam in Camera.cameras.ToArray()) if (cam && cam.isActiveAndEnabled && !cam.go.IsAsset) Camera.onPreCull?.Invoke(cam);
        Flush();
    }
    public static void Run(float seconds, float dt = 1f / 30f) { for (int i = 0, n = (int)Math.Ceiling(seconds / dt - 1e-4); i < n; i++) Frame(dt); }
    public static void Reset()
    {
        foreach (var g in Roots().Where(g => !g.asset).ToList()) Kill(g);
        Flush(); routines.Clear(); pendingScene = null;
        SceneManager.Clear(); Time.Reset();
        OnReset?.Invoke();
    }
    static bool Runs(MonoBehaviour b) => !b.destroyed && b.isActiveAndEnabled && !b.go.IsAsset;
    static IEnumerable<GameObject> Roots() => live.OfType<GameObject>().Where(g => !g.destroyed && g.tf.m_Parent == null);

    static void LoadNow()
    {
        var name = pendingScene; pendingScene = null;
        if (!SceneBuilders.TryGetValue(name, out var build)) { Debug.LogException(new ArgumentException("Scene '" + name + "' couldn't be loaded: it has no builder.")); return; }
        foreach (var g in Roots().Where(g => !g.ddol && !g.asset).ToList()) Kill(g);
        SceneManager.loaded = name;
        try { build(); } catch (Exception e) { Debug.LogException(e); }
        SceneManager.Raise(new Scene(name), LoadSceneMode.Single);
    }

    // Engine messages are private methods found by name.
    internal static void Send(Object target, string message)
    {
        var type = target.GetType();
        if (!messages.TryGetValue((type, message), out var m))
        {
            for (var k = type; k != null && m == null; k = k.BaseType)
                m = k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, message)] = m;
        }
        if (m == null) return;
        try { m.Invoke(target, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }

    // g became active (on) or inactive in the hierarchy: wake or notify its active subtree.
    internal static void Activation(GameObject g, bool on)
    {
        if (g.IsAsset) return;
        foreach (var m in g.components.OfType<MonoBehaviour>().ToArray())
        {
            if (m.destroyed) continue;
            if (!on) { if (m.awake && m.enabled) Send(m, "OnDisable"); continue; }
            if (!m.awake) { m.awake = true; Send(m, "Awake"); }
            if (m.enabled && g.activeInHierarchy) Send(m, "OnEnable");
        }
        foreach (var t in g.tf.children.ToArray()) if (t.go.activeSelf) Activation(t.go, on);
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine == null) throw new ArgumentNullException(nameof(routine));
        if (!owner.go.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!"); return null; }
        var c = new Coroutine { owner = owner, routine = routine };
        routines.Add(c); c.Resume();
        return c;
    }

    internal static void DestroyLater(Object o) { if (o && !doomed.Contains(o)) doomed.Add(o); }
    static void Flush()
    {
        while (doomed.Count > 0) { var now = doomed.ToArray(); doomed.Clear(); foreach (var o in now) Kill(o); }
        live.RemoveAll(o => o.destroyed);
    }
    // Destroys at once: OnDisable, then OnDestroy over the whole subtree, then every object is gone.
    internal static void Kill(Object o)
    {
        if (!o) return;
        if (o is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
        if (o is GameObject g)
        {
            var all = GameObject.Tree(g, true).ToList();
            if (g.activeInHierarchy && !g.IsAsset)
                foreach (var x in all) if (x.activeInHierarchy) foreach (var m in x.components.OfType<MonoBehaviour>().ToArray()) if (m.awake && m.enabled) Send(m, "OnDisable");
            foreach (var x in all) foreach (var m in x.components.OfType<MonoBehaviour>().ToArray()) if (m.awake) Send(m, "OnDestroy");
            foreach (var x in all) { foreach (var c in x.components) c.destroyed = true; x.destroyed = true; }
            g.tf.m_Parent?.children.Remove(g.tf);
            return;
        }
        if (o is MonoBehaviour b && b.awake) { if (b.isActiveAndEnabled) Send(b, "OnDisable"); Send(b, "OnDestroy"); }
        if (o is Component comp) comp.go?.components.Remove(comp);
        o.destroyed = true;
    }

    // A GameObject (or a component's GameObject) is copied with its subtree; other objects by Copy.
    internal static Object Clone(Object original, Transform parent)
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        var src = original as GameObject ?? (original as Component)?.gameObject;
        if (src == null) { var c = original.Copy(); c.name = original.name + "(Clone)"; return c; }
        var map = new Dictionary<Object, Object>();
        var copy = CopyTree(src, map);
        foreach (var pair in map) if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
        copy.name = src.name + "(Clone)";
        if (parent) { copy.tf.m_Parent = parent; parent.children.Add(copy.tf); }
        if (copy.activeInHierarchy) Activation(copy, true);
        return map[original];
    }
    static GameObject CopyTree(GameObject s, Dictionary<Object, Object> map)
    {
        var g = new GameObject(s.name, s.tf is RectTransform) { self = s.self };
        map[s] = g; map[s.tf] = g.tf;
        foreach (var c in s.components.Where(c => !(c is Transform)))
        { var n = (Component)Activator.CreateInstance(c.GetType(), true); n.go = g; g.components.Add(n); map[c] = n; }
        foreach (var t in s.tf.children) { var child = CopyTree(t.go, map); child.tf.m_Parent = g.tf; g.tf.children.Add(child.tf); }
        return g;
    }
    // Copies the fields the engine would serialize; references into the copied tree point at the copies.
    internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
    {
        // Every instance field not marked NonSerialized is copied, private ones included. Unity's
        // Instantiate carries over only public fields and fields marked SerializeField, and leaves
        // other private fields as the constructor sets them.
        for (var k = src.GetType(); k != typeof(Object); k = k.BaseType)
            foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsNotSerialized && Serial(f.FieldType)) f.SetValue(dst, Dup(f.GetValue(src), map));
    }
    static bool Serial(Type t) =>
        t.IsArray ? Serial(t.GetElementType())
        : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? Serial(t.GetGenericArguments()[0])
        : t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
          || t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");
    static readonly MethodInfo shallow = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    static object Dup(object v, Dictionary<Object, Object> map)
    {
        switch (v)
        {
            case null: return null;
            case Object o: return map.TryGetValue(o, out var m) ? m : o;
            case string: return v;
            case Array a:
                var n = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType) for (int i = 0; i < n.Length; i++) n.SetValue(Dup(a.GetValue(i), map), i);
                return n;
            case IList l:
                var list = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) list.Add(Dup(e, map));
                return list;
            // A serializable class instance is copied shallowly here, so objects nested inside it
            // stay shared with the original. Unity serializes such nested classes by value all the
            // way down.
            default: return v.GetType().IsValueType ? v : shallow.Invoke(v, null);
        }
    }
}
