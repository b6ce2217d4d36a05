// Stand-in for Il2CppInterop (Il2CppInterop.Runtime.InteropTypes.Arrays): an IL2CPP array of
// references, here a wrapper around the same managed array.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> where T : class
    {
        internal readonly T[] Array;

        public Il2CppReferenceArray(T[] array) { Array = array; }

        public static implicit operator Il2CppReferenceArray<T>(T[] array) => new Il2CppReferenceArray<T>(array);

        public T this[int index] => Array[index];
    }
}
