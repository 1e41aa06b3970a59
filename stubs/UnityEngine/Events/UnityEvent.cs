// Stand-in for UnityEngine.Events' UnityAction delegates and UnityEvent listener lists.
namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void RemoveListener(UnityAction call) => _listeners.Remove(call);

        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke()
        {
            foreach (var listener in _listeners.ToArray()) listener();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        /// <summary>
        /// Removing a listener that was added twice drops only its first copy here, while Unity's
        /// RemoveListener removes every matching copy.
        /// </summary>
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);

        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (var listener in _listeners.ToArray()) listener(arg0);
        }
    }
}
