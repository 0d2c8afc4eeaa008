// Stand-in for the Unity engine's physics, rendering and input surface: colliders found by
// OverlapSphere, one layer table, key state and the frame call that the host (the example or a
// test) makes. Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class Rigidbody : Component
    {
    }

    public class Joint : Component
    {
    }

    public class Light : Behaviour
    {
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class Material : Object
    {
        public Material()
        {
        }

        public Material(Material source)
        {
            name = source.name;
        }
    }

    public class Sprite : Object
    {
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => m_bools[name] = value;

        public bool GetBool(string name) => m_bools.TryGetValue(name, out bool value) && value;
    }

    public static class Physics
    {
        /// <summary>
        /// Enabled colliders of active objects whose position lies within the radius, filtered by
        /// layer bit.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1)
        {
            List<Collider> hits = new List<Collider>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0)
                {
                    continue;
                }

                foreach (Component component in go.m_components)
                {
                    if (component is Collider collider && collider.enabled && Vector3.Distance(position, go.transform.position) <= radius)
                    {
                        hits.Add(collider);
                    }
                }
            }

            return hits.ToArray();
        }
    }

    public struct LayerMask
    {
        private static readonly string[] Layers =
        {
            "Default", "ghost", "item", "piece", "piece_nonsolid", "static_solid", "Default_small"
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }

            return mask;
        }
    }

    public enum KeyCode
    {
        Delete = 127,
        LeftShift = 304
    }

    /// <summary>
    /// Keys held and keys pressed this frame are set by the host.
    /// </summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => keysHeld.Contains(key);

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;

        /// <summary>
        /// The host's frame: advances the clock and runs Start once, then Update, of each enabled
        /// behaviour on an active object, as the engine's loop does.
        /// </summary>
        public static void Frame(float dt)
        {
            deltaTime = dt;
            time += dt;
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                foreach (Component component in go.m_components.ToArray())
                {
                    if (!(component is Behaviour behaviour) || !behaviour.enabled || !go.activeInHierarchy || component == null)
                    {
                        continue;
                    }

                    if (!component.m_started)
                    {
                        component.m_started = true;
                        component.Invoke("Start");
                    }

                    component.Invoke("Update");
                }
            }
        }
    }
}
