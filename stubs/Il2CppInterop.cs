// Stand-in for Il2CppInterop, which wraps the game's IL2CPP objects and arrays for managed code:
// here the objects are plain managed ones and the arrays wrap a managed array.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>
        /// Null when the object is not a T.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T>
    {
        private readonly T[] _items;

        protected Il2CppArrayBase(T[] items)
        {
            _items = items;
        }

        public int Length
        {
            get { return _items.Length; }
        }

        public T this[int index]
        {
            get { return _items[index]; }
        }

        public static implicit operator T[](Il2CppArrayBase<T> array)
        {
            return array == null ? null : (T[])array._items.Clone();
        }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items)
        {
        }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items)
        {
        }
    }
}
