// Stand-in for Unity's scene objects: GameObject (always active), Component, Behaviour, MonoBehaviour (messages
// sent as Unity sends them; Start/Update come from UnityEngine.StandIn.Player.Frame) and Transform (hierarchy, TRS).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            c.Added();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        // This object first, then its children depth first.
        public T GetComponentInChildren<T>()
        {
            var found = GetComponent<T>();
            foreach (var child in transform.children)
                if (found == null) found = child.gameObject.GetComponentInChildren<T>();
            return found;
        }

        // This object first, then its parents.
        public T GetComponentInParent<T>()
        {
            var found = GetComponent<T>();
            return found == null && !(transform.parent is null) ? transform.parent.gameObject.GetComponentInParent<T>() : found;
        }

        internal override void OnDestroyInternal()
        {
            // Destroy acts at once in this stub, so children and components are gone before
            // Destroy returns, whereas Unity's Object.Destroy waits until after the current Update
            // loop.
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            for (int i = components.Count - 1; i >= 0; i--) if (!(components[i] is Transform)) Destroy(components[i]);
            transform.Detach();
            transform.destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal virtual void Added() { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal override void OnDestroyInternal() => gameObject.components.Remove(this);
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                EnabledChanged();
            }
        }

        internal virtual void EnabledChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Only these six messages are ever sent here; Unity also sends others, such as FixedUpdate
        /// and LateUpdate.
        /// </summary>
        enum Message { Awake, OnEnable, Start, Update, OnDisable, OnDestroy }

        static readonly ConcurrentDictionary<Type, MethodInfo[]> messagesByType = new ConcurrentDictionary<Type, MethodInfo[]>();
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        bool started;

        internal override void Added()
        {
            lock (live) live.Add(this);
            Send(Message.Awake);
            if (enabled) Send(Message.OnEnable);
        }

        internal override void EnabledChanged() => Send(enabled ? Message.OnEnable : Message.OnDisable);

        internal override void OnDestroyInternal()
        {
            if (enabled) Send(Message.OnDisable);
            Send(Message.OnDestroy);
            lock (live) live.Remove(this);
            base.OnDestroyInternal();
        }

        // One frame of Unity's script phase: Start for behaviours enabled since the last frame, then Update.
        internal static void RunFrame()
        {
            MonoBehaviour[] now;
            lock (live) now = live.ToArray();
            foreach (var mb in now)
                if (!mb.started && mb.enabled && !mb.destroyed)
                {
                    mb.started = true;
                    mb.Send(Message.Start);
                }
            foreach (var mb in now)
                if (mb.started && mb.enabled && !mb.destroyed) mb.Send(Message.Update);
        }

        void Send(Message message)
        {
            var method = messagesByType.GetOrAdd(GetType(), FindMessages)[(int)message];
            if (method is null) return;
            try
            {
                // The return value is dropped, so a Start written as an IEnumerator never runs its
                // body here, while Unity runs such a Start as a coroutine.
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        static MethodInfo[] FindMessages(Type type)
        {
            var names = Enum.GetNames(typeof(Message));
            var found = new MethodInfo[names.Length];
            for (var t = type; t != typeof(MonoBehaviour); t = t.BaseType)
                for (int i = 0; i < names.Length; i++)
                    found[i] ??= t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return found;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;

        public int childCount => children.Count;

        /// <summary>
        /// Unity also offers a one-argument SetParent that keeps the world position; only this
        /// overload exists here.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentTransform)) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Detach();
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
        }

        internal void Detach()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform is null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => localToWorldMatrix.lossyScale;
        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// Destroying a Transform here only marks it destroyed, so it compares equal to null while
        /// staying on its GameObject; Unity refuses to destroy a Transform and logs an error.
        /// </summary>
        internal override void OnDestroyInternal() { }
    }
}
