// Stand-in for the engine's object model (UnityEngine): objects, game objects, components, transforms and behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId;
        private int instanceId = ++nextInstanceId;
        private string objectName = string.Empty;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => instanceId;

        public static bool operator ==(Object? left, Object? right)
        {
            bool leftNull = left is null || left.destroyed;
            bool rightNull = right is null || right.destroyed;
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }
        public static bool operator !=(Object? left, Object? right) => !(left == right);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => instanceId;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>A game object is copied with its whole hierarchy; a component brings its object along; any other asset is copied field by field.</summary>
        public static T Instantiate<T>(T original, Transform? parent) where T : Object
        {
            if (original is GameObject gameObject)
            {
                return (T)(Object)CopyHierarchy(gameObject, parent);
            }
            if (original is Component component)
            {
                GameObject copy = CopyHierarchy(component.gameObject, parent);
                return (T)(Object)copy.components[component.gameObject.components.IndexOf(component)];
            }
            // This copy is shallow, so an array, list or nested object in a field is shared with
            // the original. Unity instead gives a clone its own copy of the serialized data.
            Object clone = (Object)original.MemberwiseClone();
            clone.instanceId = ++nextInstanceId;
            clone.name = original.name + "(Clone)";
            return (T)clone;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = CopyHierarchy(original, null, position, rotation);
            return copy;
        }

        public static void Destroy(Object obj, float t = 0f) => Engine.QueueDestroy(obj, t);

        public static void DontDestroyOnLoad(Object target)
        {
            // There is one scene, so every object already survives for the whole session.
        }

        private static GameObject CopyHierarchy(GameObject original, Transform? parent, Vector3? position = null, Quaternion? rotation = null)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CloneObjects(original, map, false);
            copy.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component source && source is not Transform)
                {
                    CopyFields(source, pair.Value, map);
                }
            }
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = position ?? original.transform.localPosition;
            copy.transform.localRotation = rotation ?? original.transform.localRotation;
            copy.SetActive(original.activeSelf);
            return copy;
        }

        /// <summary>The copy's root stays inactive until every field is copied, so no Awake sees a half-made copy.</summary>
        private static GameObject CloneObjects(GameObject original, Dictionary<Object, Object> map, bool active)
        {
            GameObject copy = new GameObject(original.name, active);
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (Component component in original.components)
            {
                if (component is not Transform)
                {
                    Component added = (Component)Activator.CreateInstance(component.GetType())!;
                    copy.Attach(added);
                    map[component] = added;
                }
            }
            foreach (Transform child in original.transform.children)
            {
                GameObject childCopy = CloneObjects(child.gameObject, map, child.gameObject.activeSelf);
                childCopy.transform.SetParent(copy.transform, false);
                childCopy.transform.localPosition = child.localPosition;
                childCopy.transform.localRotation = child.localRotation;
            }
            return copy;
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (Type? type = source.GetType(); type != null && type != typeof(Component) && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(target, CopyValue(field.GetValue(source), map));
                }
            }
        }

        /// <summary>
        /// Engine objects inside the copied hierarchy map to their copies and other engine objects are kept.
        /// The game's own [Serializable] data, arrays and lists are copied deeply; anything else is shared.
        /// </summary>
        private static object? CopyValue(object? value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object engineObject:
                    return map.TryGetValue(engineObject, out Object? mapped) ? mapped : engineObject;
                case Array array:
                    Array arrayCopy = Array.CreateInstance(array.GetType().GetElementType()!, array.Length);
                    for (int index = 0; index < array.Length; index++)
                    {
                        arrayCopy.SetValue(CopyValue(array.GetValue(index), map), index);
                    }
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    IList listCopy = (IList)Activator.CreateInstance(value.GetType())!;
                    foreach (object? item in list)
                    {
                        listCopy.Add(CopyValue(item, map));
                    }
                    return listCopy;
            }
            Type type = value.GetType();
            if (type.IsValueType || type == typeof(string) || !IsSerializable(type) || (type.Namespace ?? string.Empty).StartsWith("System", StringComparison.Ordinal))
            {
                return value;
            }
            object copy = RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, copy, map);
            return copy;
        }

#pragma warning disable SYSLIB0050 // [Serializable] marks the data the engine copies with its owner.
        private static bool IsSerializable(Type type) => type.IsSerializable;
#pragma warning restore SYSLIB0050
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active;

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool active)
        {
            this.name = name;
            this.active = active;
            transform = new Transform();
            Attach(transform);
            Engine.roots.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            Engine.Awaken(this);
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType)!;
            Attach(component);
            // The particle system's renderer comes with it, as the engine adds it.
            if (component is ParticleSystem)
            {
                Attach(new ParticleSystemRenderer());
            }
            Engine.Awaken(this);
            return component;
        }

        public T? GetComponent<T>() where T : class
        {
            foreach (Component component in components)
            {
                if (component is T match && !component.destroyed)
                {
                    return match;
                }
            }
            return null;
        }

        public T? GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            List<T> found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component component in components)
            {
                if (component is T match && !component.destroyed)
                {
                    found.Add(match);
                }
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.CollectInChildren(found, includeInactive);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject? owner;
        internal bool awoken;
        internal bool started;

        public GameObject gameObject => owner!;
        public Transform transform => gameObject.transform;
        public override string name { get => owner != null ? owner.name : string.Empty; set { if (owner != null) owner.name = value; } }
        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T? GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();

        /// <summary>
        /// Parents that are inactive are searched here too. Unity's GetComponentInParent skips
        /// components on inactive objects unless it is told to include them.
        /// </summary>
        public T? GetComponentInParent<T>() where T : class
        {
            for (Transform? current = transform; current != null; current = current.parent)
            {
                T? found = current.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here only stores the flag. In Unity it also calls OnEnable or OnDisable
        /// on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform? parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform? parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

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

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Transform root
        {
            get
            {
                Transform current = this;
                while (current.parent != null)
                {
                    current = current.parent;
                }
                return current;
            }
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform? current = this; current != null; current = current.parent)
            {
                if (current == parent)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// There is no scale here, so TransformPoint and InverseTransformPoint only rotate and
        /// offset a point. Unity also applies the lossy scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

        public void SetParent(Transform? parent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
            }
            else
            {
                Engine.roots.Remove(gameObject);
            }
            parentTransform = parent;
            if (parent != null)
            {
                parent.children.Add(this);
            }
            else
            {
                Engine.roots.Add(gameObject);
            }
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            Engine.Awaken(gameObject);
        }
    }
}
