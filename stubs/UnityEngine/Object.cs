// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour, Transform).
// Not the engine: it keeps the scene in memory so that the plug-in's components run as Unity would run them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        public override string ToString() => name;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, position, rotation);
        public static void Destroy(Object target) { if (target != null) Scene.pendingDestroy.Add(target); }
        public static void DontDestroyOnLoad(Object target) { GameObject root = target as GameObject ?? (target as Component)?.gameObject; if (root != null) root.keepOnLoad = true; }
        public static T FindAnyObjectByType<T>() where T : Object => Scene.Components().OfType<T>().FirstOrDefault();
        public static T[] FindObjectsByType<T>() where T : Object => Scene.Components().OfType<T>().ToArray();

        static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.Attach(parent);
            foreach (var pair in map) if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            if (position.HasValue) { copy.transform.position = position.Value; copy.transform.rotation = rotation.Value; }
            Scene.WakeTree(copy);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, active = source.active };
            map[source] = copy; map[source.transform] = copy.transform;
            Transform from = source.transform, to = copy.transform;
            to.localPosition = from.localPosition; to.localRotation = from.localRotation; to.localScale = from.localScale;
            foreach (Component component in source.components.Skip(1))
            {
                var made = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(made); map[component] = made;
            }
            foreach (Transform child in from.children) CopyTree(child.gameObject, map).transform.Attach(to);
            return copy;
        }

        // Fields are copied as Unity serializes them: public or [SerializeField], not readonly or static.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly && !field.IsNotSerialized && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                        field.SetValue(to, Remap(field.GetValue(from), map));
        }

        /// <summary>
        /// Only generic lists get new instances here, with Object references inside them remapped.
        /// Arrays and other serializable class values are shared between original and clone,
        /// whereas Unity's instantiation deep-copies serialized arrays and serializable classes.
        /// </summary>
        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object target) return map.TryGetValue(target, out Object copy) ? copy : target;
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, keepOnLoad;
        public Transform transform { get; }
        public int layer { get; set; }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Scene.objects.Add(this);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { active = value; Scene.WakeTree(this); }
        internal void Attach(Component component) { component.gameObject = this; components.Add(component); }

        // Awake runs at once when the object is active in the hierarchy, else when it becomes so.
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            if (activeInHierarchy) Scene.Wake(component);
            return component;
        }
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }
        static void Collect<T>(GameObject from, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !from.activeInHierarchy) return;
            found.AddRange(from.components.Where(c => !c.destroyed).OfType<T>());
            foreach (Transform child in from.transform.children) Collect(child.gameObject, found, includeInactive);
        }
        /// <summary>
        /// Searches inactive objects as well. Unity's GetComponentInParent without includeInactive
        /// skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.gameObject.GetComponent<T>();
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
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        /// <summary>
        /// Only sets the flag. Unity also calls OnEnable or OnDisable when this changes on an
        /// active object.
        /// </summary>
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Scene.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal AsyncOperation waiting;
    }

    public class AsyncOperation { public bool isDone { get; internal set; } }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position), scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position; Quaternion worldRotation = rotation;
            Attach(value);
            // Restores world position and rotation but keeps localScale. Unity's SetParent also
            // adjusts the local scale so that the world scale is kept.
            if (worldPositionStays) { position = worldPosition; rotation = worldRotation; }
            Scene.WakeTree(gameObject);
        }
        internal void Attach(Transform value)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }
        /// <summary>
        /// Matches only a direct child by exact name. Unity's Find also accepts a path of names
        /// separated by '/'.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => !c.destroyed && c.name == childName);
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }
}
