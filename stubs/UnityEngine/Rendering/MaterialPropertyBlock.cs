// Stand-in for Unity's MaterialPropertyBlock, written from the game's callers: a property store that renderers keep.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public MaterialPropertyBlock() { }


        public void Clear() => values.Clear();

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values[nameID] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other != null) foreach (var kv in other.values) values[kv.Key] = kv.Value;
        }
    }
}
