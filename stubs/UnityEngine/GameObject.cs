// Stand-in for UnityEngine's GameObject: name, layer, active state, components and its transform.
using StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private Transform _transform;
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform { gameObject = this };
            components.Add(_transform);
            Engine.Roots.Add(_transform);
        }

        public Transform transform => _transform;

        public int layer { get; set; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (_transform._parent is null || _transform._parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here, while Unity also sends OnEnable or OnDisable to the
        /// behaviours whose active state changes.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(T) == typeof(RectTransform))
            {
                // Only one transform per object: a plain Transform becomes a RectTransform.
                if (_transform is RectTransform existing) return (T)(Component)existing;
                return (T)(Component)UseRectTransform();
            }
            var component = new T { gameObject = this };
            if (component.NeedsRectTransform && _transform is not RectTransform) UseRectTransform();
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in components)
                if (c is T t) return t;
            return null;
        }

        /// <summary>Replaces the plain Transform by a RectTransform in the same place of the hierarchy.</summary>
        private RectTransform UseRectTransform()
        {
            var old = _transform;
            var rect = new RectTransform { gameObject = this };
            rect.TakePlaceOf(old);
            components[components.IndexOf(old)] = rect;
            _transform = rect;
            old.destroyed = true;
            Engine.Objects.Remove(old);
            return rect;
        }
    }
}
