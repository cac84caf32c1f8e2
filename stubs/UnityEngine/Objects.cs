// Stand-in for Unity's scene objects (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform):
// a plain in-memory scene. Objects get instance IDs, game objects hold components and a transform
// hierarchy, and Destroy takes a component or game object out of the scene at once (Unity waits for the
// end of the frame). MonoBehaviours are registered with the PlayerLoop stand-in when added.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int s_NextInstanceID;
        private readonly int m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextInstanceID);
        internal bool m_Destroyed;

        public string name { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;
            obj.OnDestroyObject();
            obj.m_Destroyed = true;
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        internal virtual void OnDestroyObject() { }

        // Like Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_Destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_Destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override int GetHashCode() => m_InstanceID;
    }

    public sealed class GameObject : Object
    {
        // Every game object in the scene, for the raycasts and lookups of the stand-in.
        internal static readonly List<GameObject> s_All = new List<GameObject>();

        internal readonly List<Component> m_Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            m_Components.Add(new Transform { gameObject = this });
            lock (s_All) s_All.Add(this);
        }

        public Transform transform => (Transform)m_Components[0];
        public int layer { get; set; }
        /// <summary>
        /// Nothing here can set an object inactive, so this is false only when the object or one of
        /// its ancestors has been destroyed; in Unity it also follows each object's SetActive
        /// state.
        /// </summary>
        public bool activeInHierarchy => !m_Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_Components.Add(component);
            if (component is MonoBehaviour behaviour)
                PlayerLoop.Register(behaviour);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in m_Components)
                if (component is T match)
                    return match;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (var component in m_Components)
                if (component is T match)
                    found.Add(match);
            return found.ToArray();
        }

        /// <summary>This object's components of type T, then its children's, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
                return;
            found.AddRange(t.gameObject.GetComponents<T>());
            for (int i = 0; i < t.childCount; i++)
                Collect(t.GetChild(i), includeInactive, found);
        }

        /// <summary>Destroys the children, then every component, and leaves the scene.</summary>
        internal override void OnDestroyObject()
        {
            for (int i = transform.childCount - 1; i >= 0; i--)
                Destroy(transform.GetChild(i).gameObject);
            for (int i = m_Components.Count - 1; i >= 1; i--)
                Destroy(m_Components[i]);
            transform.SetParent(null);
            lock (s_All) s_All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Takes the component off its game object; a transform stays with its object.</summary>
        internal override void OnDestroyObject()
        {
            // Destroy still flags a Transform as destroyed after this early return, so it stays in
            // the list and then compares equal to null; Unity refuses to destroy a Transform and
            // logs an error instead.
            if (this is Transform || gameObject == null)
                return;
            gameObject.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;

        internal override void OnDestroyObject()
        {
            base.OnDestroyObject();
            PlayerLoop.Unregister(this);
        }
    }

    /// <summary>Position, rotation and scale relative to the parent.</summary>
    public class Transform : Component
    {
        private Transform m_Parent;
        private readonly List<Transform> m_Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => m_Parent;

        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_Parent?.m_Children.Remove(this);
            m_Parent = newParent;
            m_Parent?.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_Parent == null ? localPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? localRotation : m_Parent.rotation * localRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        /// <summary>The world scale, taken as the product of the local scales (exact without rotated, skewed parents).</summary>
        public Vector3 lossyScale => m_Parent == null ? localScale : Vector3.Scale(m_Parent.lossyScale, localScale);
    }
}
