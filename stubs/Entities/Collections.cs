// Stand-in for Unity.Collections: allocator labels, native arrays over managed arrays, fixed-capacity strings.
using System.Collections;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] _items;

        /// <summary>
        /// Keeps the caller's array itself and ignores the allocator, so writes through the indexer
        /// reach the passed array; Unity's NativeArray copies the elements into memory it
        /// allocates.
        /// </summary>
        public NativeArray(T[] items, Allocator allocator) => _items = items;
        public NativeArray(int length, Allocator allocator) => _items = new T[length];

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Dispose() => _items = null;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Cuts text to a UTF-8 byte capacity without splitting a character.</summary>
    internal static class FixedText
    {
        public static string Fit(string text, int capacity)
        {
            text ??= string.Empty;
            if (Encoding.UTF8.GetByteCount(text) <= capacity) return text;
            var sb = new StringBuilder();
            int bytes = 0;
            foreach (var rune in text.EnumerateRunes())
            {
                bytes += rune.Utf8SequenceLength;
                if (bytes > capacity) break;
                sb.Append(rune.ToString());
            }
            return sb.ToString();
        }
    }

    public struct FixedString64Bytes
    {
        private string _value;

        public FixedString64Bytes(string text) => _value = FixedText.Fit(text, 61);

        public string Value => _value ?? string.Empty;
        public static implicit operator FixedString64Bytes(string text) => new(text);
        public override string ToString() => Value;
    }

    public struct FixedString512Bytes
    {
        private string _value;

        public FixedString512Bytes(string text) => _value = FixedText.Fit(text, 509);

        public string Value => _value ?? string.Empty;
        public static implicit operator FixedString512Bytes(string text) => new(text);
        public override string ToString() => Value;
    }
}
