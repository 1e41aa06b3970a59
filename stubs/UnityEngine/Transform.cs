// Stand-in for UnityEngine's Transform: parent, ordered children and sibling order (no 3D placement).
using StandIn;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new();

        /// <summary>Moves this object under parent, as its last child, keeping its local layout values (src only
        /// passes worldPositionStays false; true is not modelled).</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            for (var p = parent; p is not null; p = p._parent)
                if (ReferenceEquals(p, this)) throw new InvalidOperationException("A transform can't be its own ancestor.");
            RemoveFrom(Siblings);
            _parent = parent;
            Siblings.Add(this);
        }

        public int GetSiblingIndex() => Siblings.FindIndex(t => ReferenceEquals(t, this));

        public void SetAsLastSibling()
        {
            var siblings = Siblings;
            RemoveFrom(siblings);
            siblings.Add(this);
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is not null; t = t._parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        private List<Transform> Siblings => _parent is null ? Engine.Roots : _parent._children;

        /// <summary>Takes the old transform's parent, sibling slot and children (a Transform turned RectTransform).</summary>
        internal void TakePlaceOf(Transform old)
        {
            _parent = old._parent;
            var siblings = Siblings;
            siblings[old.GetSiblingIndex()] = this;
            foreach (var child in old._children)
            {
                child._parent = this;
                _children.Add(child);
            }
            old._children.Clear();
        }

        /// <summary>Detaches this object from the hierarchy (it was destroyed).</summary>
        internal void Detach()
        {
            RemoveFrom(Siblings);
            _parent = null;
        }

        private void RemoveFrom(List<Transform> siblings)
        {
            int index = siblings.FindIndex(t => ReferenceEquals(t, this));
            if (index >= 0) siblings.RemoveAt(index);
        }

        /// <summary>Maps a point in this transform's local space to the parent's space.</summary>
        internal virtual Vector2 ToParentSpace(Vector2 point) => point;

        /// <summary>Maps a point in this transform's local space to screen pixels.</summary>
        internal Vector2 ToScreen(Vector2 point)
        {
            for (var t = this; t is not null; t = t._parent) point = t.ToParentSpace(point);
            return point;
        }
    }
}
