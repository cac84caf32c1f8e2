using System;
using System.Buffers;

namespace Valsafen {
    /// <summary>
    /// Simple wrapper around <see cref="ArrayPool{T}"/> that acts like a stack.
    /// </summary>
    public class StackArrayPoolWrapper<T> : IDisposable
    {
        private readonly ArrayPool<T> _pool;
        private T[] _array;
        private int _count;
        private bool _disposed;

        /// <summary>
        /// Gets the number of items currently in the stack.
        /// </summary>
        public int Count => _count;

        /// <summary>
        /// Gets whether the stack is empty.
        /// </summary>
        public bool IsEmpty => _count == 0;

        /// <summary>
        /// Gets the current capacity of the underlying array.
        /// </summary>
        public int Capacity => _array?.Length ?? 0;

        /// <summary>
        /// Creates and initializes a new instance with specified settings.
        /// </summary>
        public static StackArrayPoolWrapper<T> Create(int initialCapacity = 64, ArrayPool<T> pool = null)
        {
            // Falls back to the shared pool when no pool is given.
            pool = pool ?? ArrayPool<T>.Shared;
            return new StackArrayPoolWrapper<T>(pool, initialCapacity);
        }

        /// <summary>
        /// Private constructor to enforce initialization through factory method.
        /// </summary>
        private StackArrayPoolWrapper(ArrayPool<T> pool, int initialCapacity)
        {
            _pool = pool ?? throw new ArgumentNullException(nameof(pool));
            // Rent may return an array longer than requested, so Capacity can exceed
            // initialCapacity.
            _array = pool.Rent(initialCapacity);
            _count = 0;
            _disposed = false;
        }

        /// <summary>
        /// Pushes an item onto the stack.
        /// </summary>
        public void Push(T item)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(StackArrayPoolWrapper<T>));

            // Capacity is checked before writing, so the array grows before it can overflow.
            EnsureCapacity(_count + 1);
            _array[_count++] = item;
        }

        /// <summary>
        /// Removes and returns the item at the top of the stack.
        /// </summary>
        public T Pop()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(StackArrayPoolWrapper<T>));
            if (_count == 0)
                throw new InvalidOperationException("Stack is empty.");

            // The popped slot keeps its reference until it is overwritten, cleared or the array is
            // returned.
            return _array[--_count];
        }

        /// <summary>
        /// Attempts to pop an item from the stack.
        /// </summary>
        public bool TryPop(out T item)
        {
            // Unlike Pop, this reports false after disposal instead of throwing.
            if (_disposed || _count == 0)
            {
                item = default;
                return false;
            }

            item = _array[--_count];
            return true;
        }

        /// <summary>
        /// Returns the item at the top of the stack without removing it.
        /// </summary>
        public T Peek()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(StackArrayPoolWrapper<T>));
            if (_count == 0)
                throw new InvalidOperationException("Stack is empty.");

            return _array[_count - 1];
        }

        /// <summary>
        /// Removes all items from the stack.
        /// </summary>
        public void Clear()
        {
            if (!_disposed)
            {
                _count = 0;
                // Reference slots are cleared so the pooled array holds no objects that would
                // otherwise stay reachable.
                if (!typeof(T).IsValueType)
                {
                    Array.Clear(_array, 0, _array.Length);
                }
            }
        }

        /// <summary>
        /// Ensures the internal array has at least the specified capacity.
        /// </summary>
        private void EnsureCapacity(int capacity)
        {
            if (_array.Length >= capacity)
                return;

            // Doubling keeps growth amortised; e.g. a 64-slot array becomes at least 128.
            var newCapacity = Math.Max(_array.Length * 2, capacity);
            var newArray = _pool.Rent(newCapacity);
            // Only the first _count slots hold live items, so only those are copied.
            Array.Copy(_array, 0, newArray, 0, _count);
            // The old array is cleared as it returns to the pool so its contents do not leak into
            // the next renter.
            _pool.Return(_array, clearArray: true);
            _array = newArray;
        }

        public void Dispose() {
            // Repeated Dispose calls do nothing after the first.
            if (!_disposed && _array != null)
            {
                _pool.Return(_array, clearArray: true);
                _array = null;
                _count = 0;
                _disposed = true;
            }
        }
    }

}
