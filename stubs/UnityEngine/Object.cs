// Stand-in for UnityEngine's object model: Object (Unity-style null for destroyed objects), Component, Behaviour, MonoBehaviour with its coroutines, HideFlags.
using System.Collections;
using StandIn;

namespace UnityEngine
{
    public partial class Object
    {
        internal bool destroyed;

        public Object() => Engine.Objects.Add(this);

        public string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }

        /// <summary>Destroyed at the end of the frame (Engine.EndFrame).</summary>
        public static void Destroy(Object obj)
        {
            if (!IsAlive(obj)) return;
            Engine.PendingDestroys.Add(obj);
        }

        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>The IL2CPP interop cast: here the object already is its managed type.</summary>
        public T Cast<T>() where T : Object => (T)this;

        internal static bool IsAlive(Object o) => o is not null && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !IsAlive(a), bNull = !IsAlive(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => IsAlive(o);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().Name})";
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        /// <summary>UI components need a RectTransform on their object, as in Unity.</summary>
        internal virtual bool NeedsRectTransform => false;
    }

    public partial class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine up to its first yield now, then one step a frame (Engine.StepCoroutines).</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            if (coroutine.Step()) Engine.Coroutines.Add(coroutine);
            return coroutine;
        }
    }

    /// <summary>A running coroutine: its behaviour and its enumerator.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        /// <summary>One step; false when the routine has finished, failed, or its object is gone.</summary>
        internal bool Step()
        {
            if (owner == null) return false;
            try { return routine.MoveNext(); }
            catch (System.Exception ex)
            {
                Engine.LogException(ex);
                return false;
            }
        }
    }

    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }
}
