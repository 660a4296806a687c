// Stand-in for Unity's UnityEngine.Rendering.AsyncGPUReadback, written from the game's callers. There is no GPU
// (SystemInfo.supportsAsyncGPUReadback is false): a request completes at once with an error.
using System;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        public bool done => true;
        public bool hasError => true;
        public int layerCount => 0;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            throw new InvalidOperationException("Cannot access the data as the readback encountered an error.");
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            var request = new AsyncGPUReadbackRequest();
            callback?.Invoke(request);
            return request;
        }
    }
}
