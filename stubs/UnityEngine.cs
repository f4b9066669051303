// Stand-in for Unity's scene objects (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform), which only run inside Unity. Every GameObject lives in one scene list, a
// transform hierarchy gives world positions and rotations, and a destroyed object compares equal to
// null as in Unity. Destroy takes effect at once.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Destroy marks the object so that == treats it as null. A GameObject then leaves the scene
    /// list and releases its components over a copy of the list, since each one removes itself. The
    /// Transform among them destroys its child objects and leaves its parent's child list, so a
    /// whole branch goes with one call. Searches walk the scene list, or a transform's children
    /// depth first, and skip inactive objects unless asked.
    /// </summary>
    public class Object : Il2CppObjectBase
    {
        private static int _nextInstanceId;
        private readonly int _instanceId = ++_nextInstanceId;
        private string _name = "";

        internal bool IsDestroyed { get; private set; }

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                obj.Release();
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] found = FindObjectsOfType<T>(false);
            return found.Length > 0 ? found[0] : null;
        }

        /// <summary>
        /// Finds GameObjects and components of the scene, those of inactive objects only when asked.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in GameObject.All)
            {
                if (!includeInactive && !gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (gameObject is T self)
                {
                    found.Add(self);
                }

                foreach (Component component in gameObject.Components)
                {
                    if (component is T match)
                    {
                        found.Add(match);
                    }
                }
            }

            return found.ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsOfType<T>(false);
        }

        internal virtual void Release()
        {
            IsDestroyed = true;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = ReferenceEquals(a, null) || a.IsDestroyed;
            bool bGone = ReferenceEquals(b, null) || b.IsDestroyed;
            if (aGone || bGone)
            {
                return aGone && bGone;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return _instanceId;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            All.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf
        {
            get { return _activeSelf; }
        }

        public bool activeInHierarchy
        {
            get { return _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // No OnEnable or OnDisable runs on the object's behaviours when the flag changes,
            // unlike Unity.
            _activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // No Awake or OnEnable runs on the new component, unlike Unity, which calls them for a
            // MonoBehaviour as it is added.
            T component = new T();
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in Components)
            {
                if (component is T match)
                {
                    return match;
                }
            }

            return null;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject gameObject in All)
            {
                // Only the whole name is compared, while Unity also reads a name with slashes as a
                // path down the hierarchy.
                if (gameObject.name == name && gameObject.activeInHierarchy)
                {
                    return gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// A unit sphere or cube with a mesh, a renderer and a matching collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new GameObject(type.ToString());
            // The MeshFilter gets no mesh and the renderer no material, while Unity gives the
            // primitive its built-in mesh and a default material.
            primitive.AddComponent<MeshFilter>();
            primitive.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere)
            {
                primitive.AddComponent<SphereCollider>();
            }
            else
            {
                primitive.AddComponent<BoxCollider>();
            }

            return primitive;
        }

        internal override void Release()
        {
            base.Release();
            All.Remove(this);
            foreach (Component component in Components.ToArray())
            {
                component.Release();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component
        {
            Il2CppArrayBase<T> found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : null;
        }

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T component = current.gameObject.GetComponent<T>();
                if (component != null)
                {
                    return component;
                }
            }

            return null;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            List<T> found = new List<T>();
            CollectInChildren(transform, includeInactive, found);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        private static void CollectInChildren<T>(Transform current, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !current.gameObject.activeInHierarchy)
            {
                return;
            }

            foreach (Component component in current.gameObject.Components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }

            foreach (Transform child in current.Children)
            {
                CollectInChildren(child, includeInactive, found);
            }
        }

        internal override void Release()
        {
            base.Release();
            gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get; private set; }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get { return parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Transform root
        {
            get { return parent == null ? this : parent.root; }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? inParent : parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parent == null ? point : parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }

        /// <summary>
        /// Finds a direct child by name.
        /// </summary>
        public Transform Find(string name)
        {
            foreach (Transform child in Children)
            {
                // Unity also reads a slash path such as a/b here, which this stub matches only as
                // one literal name.
                if (child.name == name)
                {
                    return child;
                }
            }

            return null;
        }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (parent != null)
            {
                parent.Children.Remove(this);
            }

            parent = newParent;
            if (newParent != null)
            {
                newParent.Children.Add(this);
            }

            // Only world position and rotation are kept; Unity also changes localScale so the
            // world scale stays the same.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion turn = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            if (relativeTo == Space.Self)
            {
                localRotation = localRotation * turn;
            }
            else
            {
                rotation = turn * rotation;
            }
        }

        /// <summary>
        /// The children go with their parent, and the parent forgets the transform.
        /// </summary>
        internal override void Release()
        {
            base.Release();
            foreach (Transform child in Children.ToArray())
            {
                Destroy(child.gameObject);
            }

            if (parent != null)
            {
                parent.Children.Remove(this);
            }
        }
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Cube = 3
    }

    public enum Space
    {
        World = 0,
        Self = 1
    }

    public enum FindObjectsSortMode
    {
        None = 0
    }
}
