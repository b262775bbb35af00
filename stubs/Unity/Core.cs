// Stand-in for the Unity engine's object model: objects, game objects, components, transforms and messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum HideFlags
{
    None = 0,
    HideAndDontSave = 61,
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute
{
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
{
}

public class Object
{
    internal bool destroyed;
    // Set by DontDestroyOnLoad: Engine.ClearScene leaves such roots standing.
    internal bool persistent;
    private string objectName = "";
    public HideFlags hideFlags;

    public virtual string name
    {
        get => objectName;
        set => objectName = value;
    }

    // A destroyed object compares equal to null, as in the engine.
    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
        if (aNull || bNull) return aNull && bNull;
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Only the flag on the object passed is set, and ClearScene checks it on roots only, so
    /// passing a component does not keep its game object here; Unity keeps the whole hierarchy the
    /// component belongs to.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) => target.persistent = true;

    // The engine destroys at the end of the frame.
    public static void Destroy(Object obj)
    {
        if (obj is not null) Engine.doomed.Add(obj);
    }

    public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

    /// <summary>
    /// Only components on active game objects in the scene are found here, so
    /// FindObjectsOfType&lt;GameObject&gt;() always gives an empty array in this stub; Unity also
    /// finds game objects themselves and loaded ScriptableObjects.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : Object
    {
        var found = new List<T>();
        foreach (var root in Engine.roots.ToArray())
            if (root.activeInHierarchy) Collect(root, found);
        return found.ToArray();
    }

    private static void Collect<T>(GameObject go, List<T> found) where T : Object
    {
        found.AddRange(go.components.OfType<T>());
        foreach (var child in go.transform.children)
            if (child.gameObject.activeSelf) Collect(child.gameObject, found);
    }

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
        var source = SourceOf(original);
        return (T)Clone(original, parent, copy =>
        {
            if (!worldPositionStays || parent == null) return;
            copy.transform.position = source.transform.position;
            copy.transform.rotation = source.transform.rotation;
        });
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Instantiate(original, position, rotation, null);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
        (T)Clone(original, parent, copy => copy.transform.SetPositionAndRotation(position, rotation));

    /// <summary>
    /// Any Object other than a game object or component, such as a ScriptableObject, throws
    /// ArgumentException here, while Unity's Instantiate clones it.
    /// </summary>
    private static GameObject SourceOf(Object original) =>
        original as GameObject ?? (original as Component)?.gameObject
        ?? throw new ArgumentException("Only game objects and components can be instantiated here.");

    // Copies the whole hierarchy inactive, points references inside it at the copies, places it,
    // and only then activates it, so Awake sees every reference set.
    private static Object Clone(Object original, Transform parent, Action<GameObject> place)
    {
        var source = SourceOf(original);
        var map = new Dictionary<Object, Object>();
        var copy = CopyTree(source, map);
        foreach (var pair in map)
            if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
        copy.name = source.name + "(Clone)";
        copy.transform.SetParent(parent, false);
        place(copy);
        copy.SetActive(source.activeSelf);
        return map[original];
    }

    private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
        copy.SetActive(false);
        copy.layer = source.layer;
        copy.tag = source.tag;
        copy.hideFlags = source.hideFlags;
        map[source] = copy;
        map[source.transform] = copy.transform;
        foreach (var component in source.components.Skip(1))
            map[component] = copy.Attach(component.GetType());
        var t = copy.transform;
        t.localPosition = source.transform.localPosition;
        t.localRotation = source.transform.localRotation;
        t.localScale = source.transform.localScale;
        foreach (var child in source.transform.children)
        {
            var childCopy = CopyTree(child.gameObject, map);
            childCopy.transform.SetParent(t, false);
            childCopy.SetActive(child.gameObject.activeSelf);
        }
        return copy;
    }

    // Public and [SerializeField] fields are copied, as the engine serializes them; the rest start
    // as the class leaves them.
    private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        for (var type = from.GetType(); type != typeof(Component) && type != typeof(Transform); type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute)) || !Serialized(field.FieldType)) continue;
                if (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                    field.SetValue(to, Remap(field.GetValue(from), map));
            }
        }
    }

    private static bool Serialized(Type type)
    {
        if (type.IsArray) return Serialized(type.GetElementType());
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Serialized(type.GetGenericArguments()[0]);
        // Every value type passes this test, while Unity serializes custom structs only when they
        // are [Serializable], so in this stub such fields reach the clone when Unity would leave
        // them as the class sets them.
        return type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type)
            || type.IsDefined(typeof(SerializableAttribute), false);
    }

    private static object Remap(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case Object o:
                return map.TryGetValue(o, out var mapped) ? mapped : o;
            case Array array:
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            case IList list when value.GetType().IsGenericType:
                var listCopy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) listCopy.Add(Remap(item, map));
                return listCopy;
            default:
                // An instance of a [Serializable] class falls through to here and is shared by the
                // original and the clone, while Unity serializes such objects by value and gives
                // the clone its own copy.
                return value;
        }
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

    public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
}

public enum PrimitiveType
{
    Cube = 3,
    Quad = 5,
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    private bool active = true;
    // Only meaningful for a root: false for assets, which live outside the scene.
    internal bool inScene = true;
    public int layer;
    public string tag = "Untagged";

    public Transform transform { get; private set; }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
        Engine.roots.Add(this);
        foreach (var type in components)
            if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
    }

    // An asset is a game object outside the scene: it never runs and is never found.
    internal static GameObject Asset(string name)
    {
        var asset = new GameObject(name);
        Engine.roots.Remove(asset);
        asset.inScene = false;
        return asset;
    }

    public bool activeSelf => active;

    public bool activeInHierarchy =>
        active && !destroyed && (transform.parentTransform is null ? inScene : transform.parentTransform.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (active == value) return;
        bool was = activeInHierarchy;
        active = value;
        if (was != activeInHierarchy) Engine.Activate(this, !was);
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = type == PrimitiveType.Cube ? Mesh.Box(Vector3.one) : Mesh.Box(new Vector3(1f, 1f, 0f));
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        // A Quad gets a BoxCollider with zero depth here, while Unity gives a Quad primitive a
        // MeshCollider.
        go.AddComponent<BoxCollider>().size = type == PrimitiveType.Cube ? Vector3.one : new Vector3(1f, 1f, 0f);
        return go;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        if (typeof(UI.Graphic).IsAssignableFrom(type)) UseRectTransform();
        var component = Attach(type);
        if (activeInHierarchy) Engine.Awaken(component);
        return component;
    }

    internal Component Attach(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        components.Add(component);
        return component;
    }

    // UI components live on a RectTransform; the plain one is swapped for it in place.
    private void UseRectTransform()
    {
        if (transform is RectTransform) return;
        var old = transform;
        var rect = new RectTransform { gameObject = this, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
        rect.parentTransform = old.parentTransform;
        if (old.parentTransform is not null) old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = rect;
        foreach (var child in old.children)
        {
            child.parentTransform = rect;
            rect.children.Add(child);
        }
        components[0] = rect;
        transform = rect;
        old.destroyed = true;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Gather(this, includeInactive, found);
        return found.ToArray();
    }

    private static void Gather<T>(GameObject go, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        found.AddRange(go.components.OfType<T>());
        foreach (var child in go.transform.children) Gather(child.gameObject, includeInactive, found);
    }

    /// <summary>
    /// Inactive game objects are searched here too, while Unity's overload without includeInactive
    /// skips them.
    /// </summary>
    public T GetComponentInParent<T>()
    {
        for (var t = transform; t is not null; t = t.parentTransform)
        {
            var found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }
}

public class Component : Object
{
    internal bool awoken;

    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public override string name
    {
        get => gameObject.name;
        set => gameObject.name = value;
    }

    public bool CompareTag(string tag) => gameObject.tag == tag;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
}

public class Behaviour : Component
{
    [SerializeField]
    private bool m_Enabled = true;
    internal bool started;

    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            if (awoken && gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
        }
    }

    public bool isActiveAndEnabled => m_Enabled && !destroyed && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

    public void StopCoroutine(Coroutine routine)
    {
        if (routine != null) routine.stopped = true;
    }
}

public class Transform : Component, IEnumerable
{
    internal Transform parentTransform;
    internal readonly List<Transform> children = new();
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent => parentTransform;

    public Transform GetChild(int index) => children[index];

    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        if (ReferenceEquals(newParent, parentTransform)) return;
        var worldPosition = position;
        var worldRotation = rotation;
        var worldScale = lossyScale;
        bool was = gameObject.activeInHierarchy;
        if (parentTransform is not null) parentTransform.children.Remove(this);
        else Engine.roots.Remove(gameObject);
        parentTransform = newParent;
        if (newParent is not null) newParent.children.Add(this);
        else
        {
            gameObject.inScene = true;
            Engine.roots.Add(gameObject);
        }
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
            var scale = newParent is null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(worldScale.x / scale.x, worldScale.y / scale.y, worldScale.z / scale.z);
        }
        if (was != gameObject.activeInHierarchy) Engine.Activate(gameObject, !was);
    }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
            return parentTransform is null ? local : parentTransform.localToWorldMatrix * local;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 position
    {
        get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
        set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 eulerAngles
    {
        get => rotation.eulerAngles;
        set => rotation = Quaternion.Euler(value);
    }

    public Vector3 localEulerAngles => localRotation.eulerAngles;

    public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 up => rotation * Vector3.up;

    public Vector3 right => rotation * Vector3.right;

    public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
    {
        position = newPosition;
        rotation = newRotation;
    }

    public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);

    // The world-space box that holds a box given in this transform's space, turned and scaled.
    internal Bounds BoxToWorld(Vector3 center, Vector3 extents)
    {
        var matrix = localToWorldMatrix;
        var world = new Bounds(matrix.MultiplyPoint3x4(center), Vector3.zero);
        for (int i = 0; i < 8; i++)
            world.Encapsulate(matrix.MultiplyPoint3x4(center + Vector3.Scale(extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
        return world;
    }

    public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
}

public class RectTransform : Transform
{
    public Vector2 sizeDelta = new(100f, 100f);
    public Vector2 anchorMin = new(0.5f, 0.5f);
    public Vector2 anchorMax = new(0.5f, 0.5f);
    public Vector2 pivot = new(0.5f, 0.5f);
    public Vector2 anchoredPosition;
    /// <summary>
    /// These fields are independent of one another in this stub, while in Unity sizeDelta,
    /// anchoredPosition, offsetMin and offsetMax all describe the same rect, so setting one changes
    /// the others.
    /// </summary>
    public Vector2 offsetMin;
    public Vector2 offsetMax;
}

public static class Debug
{
    public static void LogException(Exception exception) => Console.WriteLine("[Error:Unity] " + exception);
}
