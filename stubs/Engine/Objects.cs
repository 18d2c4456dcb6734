/*
 * Stand-in for UnityEngine's object model: objects that exist until destroyed (a destroyed object
 * compares equal to null, as in the engine), game objects in a transform hierarchy with an active
 * flag, and components attached to them. Every live object is listed in All, which
 * Resources.FindObjectsOfTypeAll searches, and every MonoBehaviour in Behaviours, which the frame
 * loop runs.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        internal static readonly List<Object> All = new();
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public Object() { lock (All) All.Add(this); }

        /// <summary>
        /// Takes effect at once, with the object's components and child objects, and calls no
        /// OnDestroy; Unity delays actual destruction until after the current Update loop and calls
        /// OnDestroy on destroyed behaviours.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null) return;
            if (o is GameObject go)
            {
                foreach (var c in go.components) Destroy(c);
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null);
            }
            o.destroyed = true;
            lock (All) All.Remove(o);
        }

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) && Dead(b) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : base.Equals(o);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        /// <summary>
        /// Only sets the flag; Unity also calls OnEnable or OnDisable on the behaviours whose
        /// active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        Component Attach(Component c)
        {
            if (c is Transform t)
            {
                // A RectTransform takes the place of the plain transform, keeping the hierarchy.
                if (transform != null)
                {
                    t.SetParent(transform.parent);
                    foreach (var child in transform.children.ToArray()) child.SetParent(t);
                    transform.SetParent(null);
                    components.Remove(transform);
                    Destroy(transform);
                }
                transform = t;
            }
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            // No Awake or OnEnable is called on the new behaviour here, unlike Unity's
            // AddComponent on an active object.
            if (c is MonoBehaviour b) lock (MonoBehaviour.Behaviours) MonoBehaviour.Behaviours.Add(b);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Every behaviour ever attached, in the order attached; the frame loop skips destroyed and inactive ones.</summary>
        internal static readonly List<MonoBehaviour> Behaviours = new();
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => $"({x:0.#}, {y:0.#}, {z:0.#})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => default;
    }
}
