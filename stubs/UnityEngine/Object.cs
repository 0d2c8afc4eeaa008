// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform,
// MonoBehaviour): plain but working, as ../shared/STANDIN.md lays out. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name
        {
            get => m_name;
            set => m_name = value;
        }

        internal virtual bool IsDestroyed => m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.IsDestroyed;
            bool bNull = ReferenceEquals(b, null) || b.IsDestroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        internal Object CloneShallow() => (Object)MemberwiseClone();

        /// <summary>
        /// Destroys at once: a GameObject with its children, running OnDestroy of each woken
        /// behaviour; a component alone.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            if (obj is GameObject go)
            {
                go.DestroyObject();
                return;
            }

            if (obj is Component component && !(component is Transform))
            {
                component.gameObject.m_components.Remove(component);
                component.RunOnDestroy();
                component.m_destroyed = true;
                return;
            }

            obj.m_destroyed = true;
        }

        /// <summary>
        /// Every live component of that type, on active objects or, with includeInactive, on all.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Component
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.s_all)
            {
                if (includeInactive || go.activeInHierarchy)
                {
                    found.AddRange(go.m_components.OfType<T>());
                }
            }

            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Instantiate(original, null, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original, position, rotation, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Instantiate(original, null, null, parent);
        }

        private static T Instantiate<T>(T original, Vector3? position, Quaternion? rotation, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject clone = GameObject.CloneHierarchy(source, parent);
            // Unity adds "(Clone)" to the name even when a parent is given; this stub keeps the
            // source's name in that case.
            clone.name = source.name + (parent == null ? "(Clone)" : "");
            if (position.HasValue)
            {
                clone.transform.position = position.Value;
                clone.transform.rotation = rotation.Value;
            }

            clone.WakeHierarchy();
            if (original is GameObject)
            {
                return clone as T;
            }

            int index = source.m_components.IndexOf(original as Component);
            return clone.m_components[index] as T;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public int layer;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_all.Add(this);
            Type transformType = Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            AddComponent(transformType);
            foreach (Type type in components)
            {
                if (type != transformType)
                {
                    AddComponent(type);
                }
            }
        }

        private GameObject(bool bare)
        {
            s_all.Add(this);
        }

        public Transform transform => (Transform)m_components[0];

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only activation does anything here, and it runs only Awake; Unity also calls OnEnable,
        /// and on deactivation it calls OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
            {
                return;
            }

            m_activeSelf = value;
            if (value)
            {
                WakeHierarchy();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (activeInHierarchy)
            {
                component.RunAwake();
            }

            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T match)
                {
                    return match;
                }
            }

            return default;
        }

        /// <summary>
        /// This searches inactive parents too; Unity's version without includeInactive skips
        /// components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> results = new List<T>();
            Collect(this, includeInactive, results);
            return results.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }

            foreach (Component component in go.m_components)
            {
                if (component is T match)
                {
                    results.Add(match);
                }
            }

            foreach (Transform child in go.transform.m_children)
            {
                Collect(child.gameObject, includeInactive, results);
            }
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<Renderer>();
            go.AddComponent<CapsuleCollider>();
            return go;
        }

        /// <summary>
        /// Runs the pending Awake of each component of this object and its children that is now
        /// active in the hierarchy.
        /// </summary>
        internal void WakeHierarchy()
        {
            if (!activeInHierarchy)
            {
                return;
            }

            foreach (Component component in m_components.ToArray())
            {
                component.RunAwake();
            }

            foreach (Transform child in transform.m_children.ToArray())
            {
                child.gameObject.WakeHierarchy();
            }
        }

        internal void DestroyObject()
        {
            foreach (Transform child in transform.m_children.ToArray())
            {
                child.gameObject.DestroyObject();
            }

            foreach (Component component in m_components.ToArray())
            {
                component.RunOnDestroy();
            }

            transform.SetParent(null, true);
            m_destroyed = true;
            s_all.Remove(this);
        }

        /// <summary>
        /// Copies the hierarchy with its components; fields pointing inside it are pointed at the
        /// copies, others keep their value, and arrays and lists get copies of their own.
        /// </summary>
        internal static GameObject CloneHierarchy(GameObject source, Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject root = CloneObject(source, map);
            foreach (Object copy in map.Values)
            {
                if (copy is Component component)
                {
                    RemapFields(component, map);
                }
            }

            // Linked without waking: Instantiate places the copy first and wakes it after.
            root.transform.m_parent = parent;
            parent?.m_children.Add(root.transform);
            return root;
        }

        private static GameObject CloneObject(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(true) { name = source.name, layer = source.layer, m_activeSelf = source.m_activeSelf };
            map[source] = copy;
            foreach (Component component in source.m_components)
            {
                Component clone = (Component)component.CloneShallow();
                clone.m_gameObject = copy;
                clone.m_awoken = false;
                clone.m_started = false;
                copy.m_components.Add(clone);
                map[component] = clone;
            }

            copy.transform.m_children = new List<Transform>();
            foreach (Transform child in source.transform.m_children)
            {
                GameObject childCopy = CloneObject(child.gameObject, map);
                childCopy.transform.m_parent = copy.transform;
                copy.transform.m_children.Add(childCopy.transform);
            }

            return copy;
        }

        private static void RemapFields(Component component, Dictionary<Object, Object> map)
        {
            for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.DeclaringType == typeof(Transform))
                    {
                        continue;
                    }

                    object value = field.GetValue(component);
                    if (value is Object obj && map.TryGetValue(obj, out Object mapped))
                    {
                        field.SetValue(component, mapped);
                    }
                    else if (value is Array array)
                    {
                        Array copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                        {
                            if (copy.GetValue(i) is Object element && map.TryGetValue(element, out Object mappedElement))
                            {
                                copy.SetValue(mappedElement, i);
                            }
                        }

                        field.SetValue(component, copy);
                    }
                    else if (value is System.Collections.IList list && value.GetType().IsGenericType)
                    {
                        System.Collections.IList copy = (System.Collections.IList)Activator.CreateInstance(value.GetType());
                        foreach (object element in list)
                        {
                            copy.Add(element is Object o && map.TryGetValue(o, out Object m) ? m : element);
                        }

                        field.SetValue(component, copy);
                    }
                }
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        internal bool m_started;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject.transform;

        public override string name
        {
            get => m_gameObject.name;
            set => m_gameObject.name = value;
        }

        internal override bool IsDestroyed => m_destroyed || m_gameObject == null || m_gameObject.m_destroyed;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void RunAwake()
        {
            if (m_awoken)
            {
                return;
            }

            m_awoken = true;
            Invoke("Awake");
        }

        internal void RunOnDestroy()
        {
            if (m_awoken && !m_destroyed)
            {
                Invoke("OnDestroy");
            }

            m_destroyed = true;
        }

        /// <summary>
        /// Calls the engine message of that name, as the engine finds it: declared on the class or
        /// a base class, public or not.
        /// </summary>
        internal void Invoke(string message)
        {
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(this, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }

                    return;
                }
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform parent => m_parent;

        public Vector3 position
        {
            // The parents' scale is left out here; Unity also scales localPosition by the parents'
            // scale, so under a scaled parent the results differ.
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition;
            set => localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }

            gameObject.WakeHierarchy();
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.m_children.Find(child => child.name == part);
                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }

    public enum PrimitiveType
    {
        Cylinder
    }
}
