/*
 * Stand-in for the Unity engine (namespaces UnityEngine, UnityEngine.Events, UnityEngine.UI),
 * which cannot be had here. It holds only what the plug-in, the start example and the other
 * stand-ins call: objects with a destroyed state that compares equal to null, GameObjects with
 * components and a transform tree, copying and destroying them, the math types, a frame counter,
 * held keys, a button, a text and a line renderer that keep what they are given. Nothing is drawn.
 * PlayerLoop.RunFrame and Input.SetKey are the host's side: they play one frame and say which key
 * is held.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Compares only references unless an object is destroyed.
    /// </summary>
    public class Object
    {
        internal bool m_destroyed;

        public virtual string name { get; set; } = "";

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.m_destroyed;
            bool yNull = y is null || y.m_destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = original.Copy(original.name + "(Clone)");
            copy.transform.SetParent(parent);
            return copy;
        }

        /// <summary>
        /// Unity only marks the object here and destroys it after the current Update loop. This
        /// stub destroys the object, its children and its components at once, and sends OnDestroy
        /// during the call, so a test sees null on the very next line.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed)
                return;
            if (obj is GameObject go)
                go.DestroyTree();
            else if (obj is Component component)
                component.gameObject.RemoveComponent(component);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        /// <summary>
        /// Unity adds every listed component type. This stub only checks the list for
        /// RectTransform, to choose the transform, and ignores the other types.
        /// </summary>
        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            // A RectTransform among the components takes the place of the plain Transform.
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
        }

        public Transform transform { get; private set; }

        public bool activeSelf => m_active;

        public bool activeInHierarchy => m_active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Attach(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && c is T match)
                    return match;
            return default;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && c.GetType().Name == type)
                    return c;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        /// <summary>
        /// Unity's GetComponentInParent skips inactive GameObjects by default. This walk checks
        /// every ancestor, whatever its active state.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T match = t.gameObject.GetComponent<T>();
                if (match != null)
                    return match;
            }
            return default;
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !m_active)
                return;
            foreach (Component c in m_components)
                if (!c.m_destroyed && c is T match)
                    found.Add(match);
            foreach (Transform child in transform.m_children)
                child.gameObject.Collect(found, includeInactive);
        }

        private void Attach(Component component)
        {
            m_components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.s_live.Add(behaviour);
                // Unity calls Awake only once the GameObject is active. Here Awake runs inside
                // AddComponent, and for each copied behaviour, even on an inactive object.
                behaviour.SendMessage("Awake");
            }
        }

        internal GameObject Copy(string copyName)
        {
            var copy = new GameObject(copyName) { m_active = m_active };
            copy.m_components.Clear();
            copy.transform = (Transform)transform.CopyTo(copy);
            copy.m_components.Add(copy.transform);
            foreach (Component c in m_components)
                if (c != transform && !c.m_destroyed)
                    copy.Attach(c.CopyTo(copy));
            foreach (Transform child in transform.m_children)
                child.gameObject.Copy(child.gameObject.name).transform.SetParent(copy.transform);
            return copy;
        }

        internal void RemoveComponent(Component component)
        {
            m_components.Remove(component);
            component.m_destroyed = true;
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.s_live.Remove(behaviour);
                behaviour.SendMessage("OnDestroy");
            }
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.DestroyTree();
            foreach (Component c in m_components.ToArray())
                RemoveComponent(c);
            transform.SetParent(null);
            m_destroyed = true;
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

        public Component GetComponent(string type) => gameObject.GetComponent(type);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component CopyTo(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => !m_destroyed && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();

        // Unity calls Awake, Update and OnDestroy by name, whatever their access.
        internal void SendMessage(string method)
        {
            // Unity's SendMessage is public and reaches every script on the GameObject. This one
            // reaches only this behaviour.
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class Transform : Component
    {
        internal List<Transform> m_children = new List<Transform>();

        /// <summary>
        /// In Unity, position is world space and moves with the parent. Here it is a plain stored
        /// value, so moving a parent leaves its children where they are.
        /// </summary>
        public Vector3 position { get; set; }

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }

        /// <summary>
        /// Unity's Find also takes slash-separated paths to deeper children. This one matches
        /// direct children by exact name only.
        /// </summary>
        public Transform Find(string childName)
        {
            foreach (Transform child in m_children)
                if (child.gameObject.name == childName)
                    return child;
            return null;
        }

        internal override Component CopyTo(GameObject owner)
        {
            var copy = (Transform)base.CopyTo(owner);
            copy.m_children = new List<Transform>();
            copy.parent = null;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    /// <summary>Keeps the ring points and colours it is given; nothing is drawn.</summary>
    public class LineRenderer : Component
    {
        private Vector3[] m_positions = new Vector3[0];

        public bool enabled { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, value);
        }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;

        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static float SqrMagnitude(Vector3 v) => v.x * v.x + v.y * v.y + v.z * v.z;

        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt(SqrMagnitude(a - b));
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color red => new Color(1f, 0f, 0f, 1f);
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;

        public static float Max(float a, float b) => Math.Max(a, b);

        public static int Max(int a, int b) => Math.Max(a, b);

        public static int Min(int a, int b) => Math.Min(a, b);

        public static float Cos(float f) => MathF.Cos(f);

        public static float Sin(float f) => MathF.Sin(f);
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    /// <summary>The host's frame loop: one call plays one frame.</summary>
    public static class PlayerLoop
    {
        /// <summary>
        /// Unity also calls Start, LateUpdate and the other frame messages. This frame only counts
        /// up and calls Update.
        /// </summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            foreach (MonoBehaviour behaviour in MonoBehaviour.s_live.ToArray())
                if (behaviour.isActiveAndEnabled)
                    behaviour.SendMessage("Update");
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);

        /// <summary>The host's side: says whether a key is held.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held)
                s_held.Add(key);
            else
                s_held.Remove(key);
        }
    }

    public enum KeyCode
    {
        None,
        Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in m_listeners.ToArray())
                call();
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Button : MonoBehaviour
    {
        public UnityEvent onClick { get; set; } = new UnityEvent();
    }

    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
    }
}
