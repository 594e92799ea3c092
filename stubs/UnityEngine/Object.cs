// Stand-in for the engine object model: Object lifetime, GameObject/Component/Transform hierarchy, lifecycle by name, Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }

    public class Object
    {
        // Every live object, in creation order.
        internal static readonly List<Object> Live = new();
        private static readonly Dictionary<(Type, string), MethodInfo> LifecycleMethods = new();
        private static readonly MethodInfo MemberwiseCloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private string objectName = "";
        internal bool destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : objectName;
            set
            {
                if (this is Component c && c.gameObject is not null)
                {
                    c.gameObject.name = value;
                }
                else
                {
                    objectName = value;
                }
            }
        }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (a is null || b is null)
            {
                return !(a is null ? (bool)b : (bool)a);
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Clone(original, null, true, false, default, default);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Clone(original, null, true, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Clone(original, parent, worldPositionStays, false, default, default);
        }

        /// <summary>
        /// Destroys at once: OnDisable and OnDestroy run inside this call, and the object tests
        /// false straight away. Unity delays destruction until after the current Update loop, so
        /// there the object still compares non-null for the rest of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
            {
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go, true);
                    break;
                case Transform:
                    break; // the engine refuses to destroy a Transform on its own
                case Component c:
                    DestroyComponent(c, true);
                    break;
                default:
                    // A ScriptableObject is only marked here, with no OnDisable or OnDestroy call,
                    // whereas Unity invokes both when one is destroyed.
                    obj.MarkDestroyed();
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Marks the root of target's hierarchy even when target sits under a parent, where
            // Unity only logs a warning for non-root objects. The object's scene also stays the
            // one it was created in, whereas Unity moves it into its own DontDestroyOnLoad scene.
            if (go)
            {
                go.transform.Root().gameObject.kept = true;
            }
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return Live.Where(o => type.IsInstanceOfType(o) && IsFindable(o)).ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Live.OfType<T>().Where(IsFindable).ToArray();
        }

        private static bool IsFindable(Object o)
        {
            return o switch
            {
                Component c => c.gameObject is not null && c.gameObject.activeInHierarchy,
                GameObject go => go.activeInHierarchy,
                _ => true
            };
        }

        private void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        private static void DestroyGameObject(GameObject go, bool detach)
        {
            bool wasActive = go.activeInHierarchy;
            foreach (var child in go.transform.children.ToArray())
            {
                DestroyGameObject(child.gameObject, false);
            }
            foreach (var c in go.components.ToArray())
            {
                DestroyComponent(c, false, wasActive);
            }
            if (detach && go.transform.parent is not null)
            {
                go.transform.parent.children.Remove(go.transform);
            }
            go.MarkDestroyed();
        }

        private static void DestroyComponent(Component c, bool detach, bool? active = null)
        {
            if (c.destroyed)
            {
                return;
            }
            if (c is Behaviour b && b.enabled && c.awoken && (active ?? c.gameObject.activeInHierarchy))
            {
                c.CallLifecycle("OnDisable");
            }
            if (c.awoken)
            {
                c.CallLifecycle("OnDestroy");
            }
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
            }
            if (detach)
            {
                c.gameObject.components.Remove(c);
            }
            c.MarkDestroyed();
        }

        internal bool HasLifecycle(string method) => FindLifecycle(GetType(), method) is not null;

        // Runs a parameterless lifecycle method found by name; like the engine, an exception is logged, not thrown.
        internal void CallLifecycle(string method)
        {
            var m = FindLifecycle(GetType(), method);
            if (m is null)
            {
                return;
            }
            try
            {
                m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("[Error  : Unity Log] " + (e.InnerException ?? e));
            }
        }

        private static MethodInfo FindLifecycle(Type type, string method)
        {
            lock (LifecycleMethods)
            {
                if (!LifecycleMethods.TryGetValue((type, method), out var found))
                {
                    for (var t = type; t is not null && found is null; t = t.BaseType)
                    {
                        found = t.GetMethod(method,
                            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                            null, Type.EmptyTypes, null);
                    }
                    LifecycleMethods[(type, method)] = found;
                }
                return found;
            }
        }

        private static Object Clone(Object original, Transform parent, bool worldPositionStays, bool place,
            Vector3 position, Quaternion rotation)
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo is null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.objectName = original.objectName + "(Clone)";
                Live.Add(copy);
                Remap(copy, new Dictionary<Object, Object>());
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            var root = CloneTree(sourceGo, map);
            root.name = sourceGo.name + "(Clone)";
            var src = sourceGo.transform;
            var t = root.transform;
            if (place)
            {
                t.localPosition = position;
                t.localRotation = rotation;
            }
            else
            {
                t.localPosition = src.position;
                t.localRotation = src.rotation;
            }
            if (parent is not null)
            {
                t.SetParentQuiet(parent, worldPositionStays);
                if (!worldPositionStays && !place)
                {
                    t.localPosition = src.localPosition;
                    t.localRotation = src.localRotation;
                }
            }
            foreach (var clone in map.Values)
            {
                if (clone is Component c)
                {
                    Remap(c, map);
                }
            }
            root.Activate(root.CollectTree(), root.CollectTree().Select(g => false).ToArray());
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform.GetType() == typeof(RectTransform)
                ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.layer = source.layer;
            go.activeSelfFlag = source.activeSelf;
            map[source] = go;
            var st = source.transform;
            go.transform.CopyLocal(st);
            map[st] = go.transform;
            foreach (var c in source.components)
            {
                if (c is Transform)
                {
                    continue;
                }
                var copy = (Component)c.MemberwiseClone();
                copy.gameObject = go;
                copy.awoken = false;
                copy.destroyed = false;
                Live.Add(copy);
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in st.children)
            {
                var childClone = CloneTree(child.gameObject, map);
                childClone.transform.parent = go.transform;
                go.transform.children.Add(childClone.transform);
            }
            return go;
        }

        // Points the copied fields (declared outside the engine) that refer into the cloned tree at the clones;
        // arrays and lists are copied so the clone does not share them with the original.
        private static void Remap(Object clone, Dictionary<Object, Object> map)
        {
            // Every instance field declared outside the engine is copied and remapped here,
            // including private fields, [NonSerialized] fields and dictionaries. Unity's
            // Instantiate clones only serialized data, so on a Unity clone such fields start from
            // their initial values instead.
            for (var t = clone.GetType(); t is not null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public
                             | BindingFlags.NonPublic))
                {
                    f.SetValue(clone, RemapValue(f.GetValue(clone), map));
                }
            }
        }

        private static bool IsGameStruct(Type type)
        {
            return type.IsValueType && !type.IsPrimitive && !type.IsEnum
                   && type.Assembly != typeof(Object).Assembly && type.Assembly != typeof(object).Assembly;
        }

        private static object RemapValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var clone) ? clone : o;
                case Array array when array.Rank == 1:
                    var copy = (Array)array.Clone();
                    var elementType = array.GetType().GetElementType();
                    if (!elementType.IsValueType || IsGameStruct(elementType))
                    {
                        for (int i = 0; i < copy.Length; i++)
                        {
                            copy.SetValue(RemapValue(copy.GetValue(i), map), i);
                        }
                    }
                    return copy;
                case IList list when value.GetType().IsGenericType
                                     && value.GetType().GetGenericTypeDefinition() == typeof(List<>)
                                     && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list)
                    {
                        newList.Add(RemapValue(item, map));
                    }
                    return newList;
                case IEnumerable collection when value.GetType().IsGenericType
                                                 && value.GetType().Namespace == "System.Collections.Generic":
                    // Other lists, dictionaries and sets are copied too, so a clone does not share them.
                    return Activator.CreateInstance(value.GetType(), collection);
                default:
                    var type = value.GetType();
                    if (IsGameStruct(type) || (type.IsClass && !typeof(Delegate).IsAssignableFrom(type)
                                               && type.Assembly != typeof(Object).Assembly && type.Assembly != typeof(object).Assembly))
                    {
                        // A game-defined struct or plain class is copied field by field.
                        if (type.IsClass)
                        {
                            value = MemberwiseCloneMethod.Invoke(value, null);
                        }
                        foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            f.SetValue(value, RemapValue(f.GetValue(value), map));
                        }
                    }
                    return value;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelfFlag = true;
        internal bool kept;
        private readonly Transform transformComponent;
        private readonly Scene sceneAtCreation;

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneAtCreation = SceneManager.GetActiveScene();
            transformComponent = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transformComponent.gameObject = this;
            this.components.Add(transformComponent);
            foreach (var type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform => transformComponent;

        public GameObject gameObject => this;

        public int layer { get; set; }

        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy => activeSelfFlag && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public Scene scene => sceneAtCreation;

        public void SetActive(bool value)
        {
            if (value == activeSelfFlag)
            {
                return;
            }
            var tree = CollectTree();
            var before = tree.Select(g => g.activeInHierarchy).ToArray();
            activeSelfFlag = value;
            Activate(tree, before);
        }

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, nonPublic: true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy)
            {
                c.Wake();
            }
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return InChildren(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => InChildren(includeInactive).OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(includeInactive).OfType<T>().ToArray();

        public Component GetComponentInParent(Type type)
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent(type) is { } found)
                {
                    return found;
                }
            }
            return null;
        }

        private IEnumerable<Component> InChildren(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }
            foreach (var c in components.ToArray())
            {
                yield return c;
            }
            foreach (var child in transform.children.ToArray())
            {
                foreach (var c in child.gameObject.InChildren(includeInactive))
                {
                    yield return c;
                }
            }
        }

        internal List<GameObject> CollectTree()
        {
            var list = new List<GameObject> { this };
            for (int i = 0; i < list.Count; i++)
            {
                list.AddRange(list[i].transform.children.Select(c => c.gameObject));
            }
            return list;
        }

        // Runs Awake / OnEnable / OnDisable for the objects of tree whose activeInHierarchy changed from before.
        internal void Activate(List<GameObject> tree, bool[] before)
        {
            for (int i = 0; i < tree.Count; i++)
            {
                var go = tree[i];
                bool now = go.activeInHierarchy;
                if (now == before[i] || go.destroyed)
                {
                    continue;
                }
                foreach (var c in go.components.ToArray())
                {
                    if (c.destroyed)
                    {
                        continue;
                    }
                    if (now)
                    {
                        c.Wake();
                    }
                    else if (c is Behaviour b && b.enabled && c.awoken)
                    {
                        c.CallLifecycle("OnDisable");
                        (c as MonoBehaviour)?.StopAllCoroutines();
                    }
                }
            }
        }
    }

    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject?.transform;

        // Awake on first activation, then OnEnable when enabled.
        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                CallLifecycle("Awake");
            }
            if (this is Behaviour b && b.enabled && !destroyed && gameObject.activeInHierarchy)
            {
                CallLifecycle("OnEnable");
            }
        }

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
    }

    public class Behaviour : Component
    {
        private bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (value == enabledFlag)
                {
                    return;
                }
                enabledFlag = value;
                if (awoken && !destroyed && gameObject.activeInHierarchy)
                {
                    CallLifecycle(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => enabledFlag && awoken && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts even when the GameObject is inactive, whereas Unity logs an error that the
            // coroutine could not be started and returns null.
            var c = new Coroutine(this, routine);
            Coroutine.Running.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in Coroutine.Running.Where(c => ReferenceEquals(c.owner, this)).ToArray())
            {
                c.Stop();
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, nonPublic: true);
            so.CallLifecycle("Awake");
            so.CallLifecycle("OnEnable");
            return so;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();

        public Vector3 localPosition { get; set; }

        internal Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get; internal set; }

        public int childCount => children.Count;

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 up => rotation * Vector3.up;

        public Transform GetChild(int index) => children[index];

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var tree = gameObject.CollectTree();
            var before = tree.Select(g => g.activeInHierarchy).ToArray();
            SetParentQuiet(p, worldPositionStays);
            gameObject.Activate(tree, before);
        }

        internal void SetParentQuiet(Transform p, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            // Only position and rotation are restored. Unity's SetParent with worldPositionStays
            // also adjusts localScale to keep the world scale.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        internal Transform Root() => parent is null ? this : parent.Root();

        internal void CopyLocal(Transform source)
        {
            localPosition = source.localPosition;
            localRotation = source.localRotation;
            localScale = source.localScale;
            if (this is RectTransform rt)
            {
                rt.anchoredPosition = ((RectTransform)source).anchoredPosition;
            }
        }

        /// <summary>
        /// Scales by this transform's own localScale but not by its ancestors', so nested scales do
        /// not compound as they do in Unity's TransformPoint.
        /// </summary>
        private Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(localScale, p);

        private Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Divide(local.x, localScale.x), Divide(local.y, localScale.y), Divide(local.z, localScale.z));
        }

        private static float Divide(float a, float b) => b == 0f ? 0f : a / b;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
    }
}
