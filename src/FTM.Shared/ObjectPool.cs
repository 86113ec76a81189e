using System.Collections.Concurrent;

namespace FTM.Shared
{
    /// <summary>Keeps one instance of each equal value, so that many equal values share it.</summary>
    public interface IObjectPool<T>
    {
        /// <summary>The pool's instance equal to the value (the value itself, the first time).</summary>
        T GetObject(T value);
        /// <summary>Forgets the instances.</summary>
        void Release();
    }

    public class ObjectPool<T> : IObjectPool<T>
    {
        private readonly ConcurrentDictionary<T, T> _objects = new ConcurrentDictionary<T, T>();

        public T GetObject(T value) => value == null ? value : _objects.GetOrAdd(value, value);

        public void Release() => _objects.Clear();
    }
}
