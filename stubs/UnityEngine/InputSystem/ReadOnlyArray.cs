// Stand-in for the Input System's UnityEngine.InputSystem.Utilities.ReadOnlyArray<TValue>: the type of
// Keyboard.allKeys, which KeyBindings.cs walks with foreach.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;

        internal ReadOnlyArray(TValue[] array) { this.array = array; }

        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];

        public IEnumerator<TValue> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return array[i];
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
