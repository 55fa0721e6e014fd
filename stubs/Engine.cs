// Stand-in for the Unity engine, which cannot be had here: a plain scene of game objects with
// components and a transform hierarchy, vector math, layers, sphere and box overlap queries and a
// frame step. Only what the plug-in, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;
    public virtual string name { get; set; }

    internal static bool Alive(Object o) => o is not null && !o.destroyed;
    public static implicit operator bool(Object o) => Alive(o);
    // A destroyed object compares equal to null, as in the engine.
    public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !Alive(a) && !Alive(b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => base.Equals(o);
    public override int GetHashCode() => base.GetHashCode();

    public static T[] FindObjectsOfType<T>() => GameObject.scene.SelectMany(g => g.components.OfType<T>()).ToArray();

    // Immediately, with OnDestroy on each behaviour that goes.
    public static void Destroy(Object o)
    {
        // Unity delays the actual destruction to the end of the frame. Here the object is gone,
        // and its OnDestroy has run, before Destroy returns.
        if (!Alive(o)) return;
        if (o is GameObject g) { g.transform.SetParent(null); g.Kill(); }
        else if (o is Component c) { c.gameObject.components.Remove(c); c.Kill(); }
    }

    public static GameObject Instantiate(GameObject original) => Instantiate(original, original.transform.localPosition, original.transform.localRotation);

    // Copies the hierarchy; references into it point at the copies and item data is copied, not
    // shared. Awake runs once the whole copy is made.
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        var map = new Dictionary<Object, Object>();
        var made = new List<Component>();
        var copy = Copy(original, map, made);
        copy.name = original.name + "(Clone)";
        copy.transform.localPosition = position;
        copy.transform.localRotation = rotation;
        foreach (var c in made)
            for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out var to)) f.SetValue(c, to);
                    else if (v is Object[] array)
                    {
                        var mapped = (Object[])array.Clone();
                        for (var i = 0; i < mapped.Length; i++) if (mapped[i] is not null && map.TryGetValue(mapped[i], out var m)) mapped[i] = m;
                        f.SetValue(c, mapped);
                    }
                    else if (v is ItemDrop.ItemData item) f.SetValue(c, item.Clone());
                }
        foreach (var c in made) c.Send("Awake");
        return copy;
    }

    private static GameObject Copy(GameObject g, Dictionary<Object, Object> map, List<Component> made)
    {
        var copy = new GameObject(g.name) { layer = g.layer };
        map[g] = copy;
        map[g.transform] = copy.transform;
        copy.transform.localPosition = g.transform.localPosition;
        copy.transform.localRotation = g.transform.localRotation;
        copy.transform.localScale = g.transform.localScale;
        foreach (var c in g.components.Skip(1))
        {
            // Every field, private ones too, is copied shallowly. Unity's Instantiate copies only
            // serialized fields, so its clone gets new lists and default values elsewhere. Here
            // other fields keep their values and lists stay shared.
            var k = (Component)c.MemberwiseClone();
            k.gameObject = copy;
            k.started = false;
            copy.components.Add(k);
            map[c] = k;
            made.Add(k);
        }
        foreach (var child in g.transform.children) Copy(child.gameObject, map, made).transform.SetParent(copy.transform, false);
        return copy;
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> scene = new();
    // While set, new objects are prefabs: out of the scene, with no Awake, Start or Update.
    internal static bool building;
    internal readonly List<Component> components = new();
    private readonly bool asset = building;
    public int layer;
    public Transform transform { get; }

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        if (!asset) scene.Add(this);
    }

    public bool activeInHierarchy => !asset && !destroyed;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.gameObject = this;
        components.Add(c);
        if (!asset) c.Send("Awake");
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
    /// <summary>
    /// includeInactive is ignored and every descendant is searched; Unity skips inactive objects
    /// when it is false.
    /// </summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive) =>
        components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    public T GetComponentInParent<T>() where T : class =>
        GetComponent<T>() ?? (transform.parent ? transform.parent.gameObject.GetComponentInParent<T>() : null);

    internal void Kill()
    {
        destroyed = true;
        scene.Remove(this);
        foreach (var t in transform.children.ToArray()) t.gameObject.Kill();
        foreach (var c in components.ToArray()) c.Kill();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public bool enabled = true;
    internal bool started;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();

    internal void Kill()
    {
        destroyed = true;
        // Only OnDestroy is sent; Unity sends OnDisable to an enabled behaviour first.
        if (this is MonoBehaviour) Send("OnDestroy");
    }

    // Calls the engine message (Awake, Start, Update, OnDestroy) that the behaviour declares.
    internal void Send(string message)
    {
        MethodInfo m = null;
        for (var t = GetType(); m == null && t != typeof(Component); t = t.BaseType)
            m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
        m?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}

public class MonoBehaviour : Component { }

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new();
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;
    public Transform parent { get; private set; }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        var (pos, rot) = (position, rotation);
        parent?.children.Remove(this);
        parent = p;
        p?.children.Add(this);
        if (worldPositionStays) { position = pos; rotation = rot; }
    }

    public Vector3 position
    {
        get => parent ? parent.TransformPoint(localPosition) : localPosition;
        set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
    }
    public Quaternion rotation
    {
        get => parent ? parent.rotation * localRotation : localRotation;
        set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
    }
    public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 TransformPoint(Vector3 p)
    {
        var q = localPosition + localRotation * Vector3.Scale(localScale, p);
        return parent ? parent.TransformPoint(q) : q;
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var q = Quaternion.Inverse(localRotation) * ((parent ? parent.InverseTransformPoint(p) : p) - localPosition);
        return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
    }
}

public abstract class Collider : Component
{
    public bool isTrigger;
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    internal abstract Vector3 ClosestPoint(Vector3 p);
}

public sealed class SphereCollider : Collider
{
    public float radius = 0.5f;

    internal override Vector3 ClosestPoint(Vector3 p)
    {
        var s = transform.lossyScale;
        var r = radius * Math.Max(s.x, Math.Max(s.y, s.z));
        var d = p - transform.position;
        // Unity's sphere collider has a center offset; this one always sits at the transform's
        // position.
        return d.magnitude <= r ? p : transform.position + d.normalized * r;
    }
}

public sealed class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;

    internal override Vector3 ClosestPoint(Vector3 p)
    {
        var l = transform.InverseTransformPoint(p) - center;
        var h = size * 0.5f;
        return transform.TransformPoint(center + new Vector3(Math.Clamp(l.x, -h.x, h.x), Math.Clamp(l.y, -h.y, h.y), Math.Clamp(l.z, -h.z, h.z)));
    }
}

public sealed class Rigidbody : Component
{
    public bool isKinematic;
    /// <summary>
    /// Nothing here moves a body by its velocity or by gravity, as Unity's physics would.
    /// </summary>
    public Vector3 linearVelocity;
}

public class Renderer : Component
{
    // The mesh's size; the bounds follow the object's position and scale.
    public Vector3 size = Vector3.one;
    /// <summary>
    /// Rotation is ignored, whereas Unity's bounds enclose the mesh as it is rotated.
    /// </summary>
    public Bounds bounds => new(transform.position, Vector3.Scale(transform.lossyScale, size));
}

public sealed class MeshRenderer : Renderer { }

public sealed class SkinnedMeshRenderer : Renderer
{
    public Transform[] bones = Array.Empty<Transform>();
}

public sealed class Animator : Component { }

public sealed class Sprite : Object { }

public readonly record struct Bounds(Vector3 center, Vector3 size)
{
    public Vector3 extents => size * 0.5f;
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => default;
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 forward => new(0, 0, 1);
    public static Vector3 up => new(0, 1, 0);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-6f ? this * (1f / magnitude) : zero;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float k) => new(a.x * k, a.y * k, a.z * k);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new(0, 0, 0, 1);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        var t = Vector3.Cross(u, v) * 2f;
        return v + t * q.w + Vector3.Cross(u, t);
    }

    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    public static Quaternion AngleAxis(float degrees, Vector3 axis)
    {
        var half = degrees * MathF.PI / 360f;
        var a = axis.normalized * MathF.Sin(half);
        return new(a.x, a.y, a.z, MathF.Cos(half));
    }

    // Turned about up, then tilted, so that forward points along the given direction.
    public static Quaternion LookRotation(Vector3 forward)
    {
        var f = forward.normalized;
        return AngleAxis(MathF.Atan2(f.x, f.z) * 180f / MathF.PI, Vector3.up) * AngleAxis(-MathF.Asin(f.y) * 180f / MathF.PI, new Vector3(1, 0, 0));
    }
}

public static class Mathf
{
    public static int Max(int a, int b) => Math.Max(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
}

public static class Random
{
    private static readonly System.Random rng = new();

    public static Vector3 insideUnitSphere
    {
        get
        {
            Vector3 v;
            do v = new Vector3(rng.NextSingle() * 2 - 1, rng.NextSingle() * 2 - 1, rng.NextSingle() * 2 - 1);
            while (v.sqrMagnitude > 1f);
            return v;
        }
    }
}

public static class LayerMask
{
    private static readonly string[] names = { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "item", "character", "vehicle", "Water" };

    public static int NameToLayer(string name) => Array.IndexOf(names, name);
    public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
}

public static class Physics
{
    // The enabled colliders on the masked layers that reach into the sphere.
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
        GameObject.scene.Where(g => (layerMask & 1 << g.layer) != 0).SelectMany(g => g.components.OfType<Collider>())
            .Where(c => c.enabled && (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
}

public static class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }

    // One frame: time moves on, and each enabled behaviour gets Start once, then Update.
    public static void Step(float seconds)
    {
        deltaTime = seconds;
        time += seconds;
        // Only Start and Update are sent; Unity also calls FixedUpdate and LateUpdate each frame.
        foreach (var c in GameObject.scene.ToArray().SelectMany(g => g.components.ToArray()))
        {
            if (c.destroyed || !c.enabled || c is not MonoBehaviour) continue;
            if (!c.started) { c.started = true; c.Send("Start"); }
            if (!c.destroyed) c.Send("Update");
        }
    }
}
