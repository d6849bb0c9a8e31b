// Stand-in for the Unity engine: objects, components, transforms, the clock and one frame driver.
// It calls a component's Awake when it is added to an active object, Update once a frame and
// OnDestroy when it is destroyed. Prefabs are inactive and never wake; their clones do.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        internal bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroys at once here, while Unity waits until the end of the frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is GameObject go) go.DestroyTree();
            else if (target is Component c && !c.destroyed) { c.gameObject.components.Remove(c); c.destroyed = true; Engine.Call(c, "OnDestroy"); }
        }

        /// <summary>
        /// Only each object's own active flag is checked, while Unity also skips objects under an
        /// inactive parent.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => Engine.Scene.Where(g => g.active && !g.destroyed).SelectMany(g => g.components).OfType<T>().ToArray();

        /// <summary>Clones a GameObject tree, named name + "(Clone)", active, and wakes it.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position)
        {
            // The clone is always active and woken here, even from an inactive prefab; Unity gives
            // the clone the original's active state.
            var clone = original.CloneTree(null, original.name + "(Clone)");
            clone.transform.position = position;
            clone.Wake();
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly List<GameObject> children = new List<GameObject>();
        internal bool active = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Engine.Scene.Add(this);
        }

        /// <summary>
        /// Activating here never runs Awake, while Unity wakes a never-woken object when it first
        /// becomes active.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (active) Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        internal GameObject CloneTree(GameObject parent, string cloneName)
        {
            var clone = new GameObject(cloneName);
            if (parent != null) clone.transform.parent = parent.transform;
            foreach (var c in components)
            {
                // Like the engine, a clone copies the public (serialised) fields; the rest start fresh.
                var copy = (Component)Activator.CreateInstance(c.GetType());
                foreach (var f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) f.SetValue(copy, f.GetValue(c));
                copy.gameObject = clone;
                clone.components.Add(copy);
            }
            foreach (var child in children) child.CloneTree(clone, child.name);
            return clone;
        }

        internal void Wake()
        {
            foreach (var c in components.ToArray()) Engine.Call(c, "Awake");
            foreach (var child in children.ToArray()) child.Wake();
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var child in children.ToArray()) child.DestroyTree();
            foreach (var c in components.ToArray()) Destroy(c);
            destroyed = true;
            Engine.Scene.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        Transform parentTransform;
        /// <summary>
        /// A plain field here: moving a parent leaves its children's positions as they are, unlike
        /// Unity.
        /// </summary>
        public Vector3 position;
        public Transform parent
        {
            get => parentTransform;
            set { parentTransform?.gameObject.children.Remove(gameObject); parentTransform = value; value?.gameObject.children.Add(gameObject); }
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b)
            => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public sealed class Sprite : Object { }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>The host's frame driver: advances the clocks, hands on due messages and runs Update.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        public static Action<string> Print = Console.WriteLine;
        public static event Action<float> BeforeUpdate;

        public static void Frame(float seconds)
        {
            Time.unscaledTime += seconds;
            BeforeUpdate?.Invoke(seconds);
            foreach (var go in Scene.Where(g => g.active).ToArray())
                foreach (var c in go.components.ToArray())
                    if (!c.destroyed && c is MonoBehaviour) Call(c, "Update");
        }

        /// <summary>Destroys every scene object, as the engine does when the program ends.</summary>
        public static void Reset()
        {
            foreach (var go in Scene.ToArray()) if (go.transform.parent == null) go.DestroyTree();
            Scene.Clear();
            BeforeUpdate = null;
            Time.unscaledTime = 0;
        }

        /// <summary>Like the engine, an exception in a message is logged and the frame goes on.</summary>
        internal static void Call(Component c, string method)
        {
            try { c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null); }
            catch (TargetInvocationException e) { Print("[Error  :Engine] " + e.InnerException); }
        }
    }
}
