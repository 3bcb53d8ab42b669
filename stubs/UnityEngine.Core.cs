// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform, the
// behaviours, ScriptableObject and a frame step for the host. Not the engine: no scenes, no physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private bool destroyed;
        private string objectName = "";

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        /// <summary>As in the engine, a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>
        /// Clones the whole tree of a GameObject (or of a component's GameObject): every component is
        /// copied, references into the tree point at the clones, assets stay shared.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (!source)
                throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneObjects(source, map);
            clone.name = source.name + "(Clone)";
            foreach (Component component in map.Values.OfType<Component>().ToList())
            {
                if (component is Transform)
                    continue;
                for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(AllInstance | BindingFlags.DeclaredOnly))
                        field.SetValue(component, Remap(field.GetValue(component), map));
                }
            }
            clone.transform.SetParent(parent, false);
            clone.WakeUp();
            return (T)map[original];
        }

        private static GameObject CloneObjects(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name) { activeSelf = source.activeSelf };
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components.Skip(1))
            {
                // MemberwiseClone copies every instance field, including private fields that are
                // not serialized. Unity copies only serialized fields, so in its clones the other
                // fields start at their defaults.
                var copy = (Component)component.MemberwiseClone();
                copy.gameObject = clone;
                if (copy is MonoBehaviour behaviour)
                {
                    behaviour.awoken = false;
                    behaviour.started = false;
                }
                clone.components.Add(copy);
                map[component] = copy;
            }
            foreach (Transform child in source.transform.children)
                CloneObjects(child.gameObject, map).transform.SetParent(clone.transform, false);
            return clone;
        }

        /// <summary>References into the cloned tree are pointed at the clones; arrays, lists and structs are copied.</summary>
        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object asset:
                    return map.TryGetValue(asset, out Object clone) ? clone : asset;
                case Array array:
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++)
                        copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                        listCopy.Add(Remap(item, map));
                    return listCopy;
            }
            Type type = value.GetType();
            if (!type.IsValueType || type.IsPrimitive || type.IsEnum)
                return value;
            foreach (FieldInfo field in type.GetFields(AllInstance))
            {
                if (!field.FieldType.IsPrimitive)
                    field.SetValue(value, Remap(field.GetValue(value), map));
            }
            return value;
        }

        /// <summary>
        /// Destruction takes effect at once and sends no OnDestroy. Unity defers destruction to the
        /// end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
                return;
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                foreach (Transform t in gameObject.GetComponentsInChildren<Transform>(true))
                {
                    foreach (Component component in t.gameObject.components)
                        component.destroyed = true;
                    t.gameObject.destroyed = true;
                    GameObject.all.Remove(t.gameObject);
                }
                return;
            }
            // This stub removes a Transform like any other component, while Unity refuses to
            // destroy a Transform.
            if (obj is Component part)
                part.gameObject.components.Remove(part);
            obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // There is only one scene, so nothing is unloaded.
        }

        internal static void Call(object target, string methodName)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, AllInstance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;
                // Unity catches an exception thrown from a message, logs it and carries on. Here
                // the exception reaches the caller.
                try
                {
                    method.Invoke(target, null);
                }
                catch (TargetInvocationException e)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                return;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            all.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public bool activeSelf { get; internal set; } = true;

        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable is sent, here or anywhere in this stub, while Unity sends both.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            WakeUp();
        }

        /// <summary>Awake runs once, when a behaviour's object is first active.</summary>
        internal void WakeUp()
        {
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(false))
            {
                if (behaviour.awoken)
                    continue;
                behaviour.awoken = true;
                Call(behaviour, "Awake");
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
            {
                behaviour.awoken = true;
                Call(behaviour, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        /// <summary>Depth first, each object first, its components in the order added.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
                return;
            found.AddRange(gameObject.components.OfType<T>());
            foreach (Transform child in gameObject.transform.children)
                Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        /// <summary>
        /// worldPositionStays is ignored, so the local values never change. Unity, when the flag is
        /// true, adjusts them to keep the world position.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>Finds a descendant by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (!current)
                    return null;
            }
            return current;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
    }

    public class ScriptableObject : Object
    {
        /// <summary>Runs the type's Awake, as the engine does, through any hook placed on it.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T instance = Activator.CreateInstance<T>();
            Call(instance, "Awake");
            return instance;
        }
    }

    /// <summary>The host's frame: Start once, then FixedUpdate and Update on enabled behaviours of active objects.</summary>
    public static class PlayerLoop
    {
        /// <summary>
        /// FixedUpdate runs exactly once per frame here. Unity runs it zero or more times per
        /// frame, depending on its fixed timestep.
        /// </summary>
        public static void RunFrame()
        {
            List<MonoBehaviour> running = GameObject.all.ToList()
                .Where(g => g && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour behaviour in running.Where(b => b && b.enabled && !b.started))
            {
                behaviour.started = true;
                Object.Call(behaviour, "Start");
            }
            foreach (string step in new[] { "FixedUpdate", "Update" })
            {
                foreach (MonoBehaviour behaviour in running.Where(b => b && b.enabled && b.gameObject.activeInHierarchy))
                    Object.Call(behaviour, step);
            }
        }
    }
}
