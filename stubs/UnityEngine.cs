// Stand-in for Unity's engine classes, which can't be had here. Objects have a name; a GameObject
// holds components and children and calls a component's Awake when it is added, as Unity does.
// Transforms, bounds, colliders and renderers carry plain values: no rotation, no physics, no drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; } = "";

        /// <summary>A copy of the object, its components and its children, named with "(Clone)".</summary>
        public static GameObject Instantiate(GameObject original)
        {
            // MemberwiseClone copies every field shallowly, so the copy shares arrays and other
            // references with the original, such as m_drops or m_effectPrefabs, and it also keeps
            // non-serialized fields such as m_placedByPlayer. Unity copies only serialized fields
            // and gives the copy its own arrays.
            var copy = Copy(original);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject Copy(GameObject original)
        {
            var copy = new GameObject(original.name);
            copy.SetActive(original.activeSelf);
            copy.transform.position = original.transform.position;
            copy.transform.localScale = original.transform.localScale;
            // Components attached here never have Awake called. Unity runs Awake on the components
            // of an instantiated active object.
            foreach (var component in original.Components) copy.Attach((Component)component.MemberwiseClone());
            foreach (var child in original.transform.Children) Copy(child.gameObject).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every GameObject made, for Jotunn's prefab cache.</summary>
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Live.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        internal Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));

        /// <summary>
        /// Inactive children are included here, as with the broken mesh under the wood wall.
        /// Unity's parameterless GetComponentsInChildren skips components on inactive GameObjects.
        /// </summary>
        public T[] GetComponentsInChildren<T>() where T : Component =>
            Components.OfType<T>().Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    /// <summary>Position and scale only; position is in world space.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 position;
        public Vector3 localScale = new Vector3(1, 1, 1);
        public Transform parent { get; private set; }

        public void SetParent(Transform value)
        {
            parent?.Children.Remove(this);
            parent = value;
            value?.Children.Add(this);
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var scale = lossyScale;
            return new Vector3((point.x - position.x) / scale.x, (point.y - position.y) / scale.y, (point.z - position.z) / scale.z);
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public sealed class MeshCollider : Collider
    {
        public bool convex;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>World-space box around what is drawn.</summary>
        public Bounds bounds;
    }

    public sealed class Sprite : Object { }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }

        /// <summary>Grows the box to hold the other one too.</summary>
        public void Encapsulate(Bounds other)
        {
            float Min(float c1, float s1, float c2, float s2) => Math.Min(c1 - s1 / 2, c2 - s2 / 2);
            float Max(float c1, float s1, float c2, float s2) => Math.Max(c1 + s1 / 2, c2 + s2 / 2);
            var min = new Vector3(Min(center.x, size.x, other.center.x, other.size.x), Min(center.y, size.y, other.center.y, other.size.y), Min(center.z, size.z, other.center.z, other.size.z));
            var max = new Vector3(Max(center.x, size.x, other.center.x, other.size.x), Max(center.y, size.y, other.center.y, other.size.y), Max(center.z, size.z, other.center.z, other.size.z));
            center = new Vector3((min.x + max.x) / 2, (min.y + max.y) / 2, (min.z + max.z) / 2);
            size = new Vector3(max.x - min.x, max.y - min.y, max.z - min.z);
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }
}
