using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using static UnityEngine.TextureWrapMode;

namespace BrateNo;

/// <summary>
/// Runs a keyed paint in parallel, then makes the textures from it on the main thread, where Unity's API is legal.
/// </summary>
public sealed class EmblemSet<TKey>(string label, System.Func<TKey, Color32[]> paint, int width = 256, int height = 256)
{
    readonly object gate = new();
    int generation;
    readonly Dictionary<TKey, Color32[]> painted = new();
    readonly Dictionary<TKey, Texture2D> textures = new();

    /// <summary>
    /// Paints <paramref name="keys"/> in the background, so their textures are ready by the time something asks. Not awaited: <see cref="Get"/> returns null until a key's paint is done.
    /// </summary>
    public void Warm(IEnumerable<TKey> keys)
    {
        var jobs = new List<TKey>(keys);
        // Captured now so that a Clear during the paint makes its results stale, and they are
        // thrown away.
        var gen = generation;
        // Parallel.ForEach blocks its thread, so it is sent off to the pool. paint is called from
        // many threads at once and must allow that.
        Task.Run(() => Parallel.ForEach(jobs, key => PaintInto(key, gen)));
    }

    /// <summary>Drops every paint and texture; paints still running are discarded when they finish.</summary>
    public void Clear()
    {
        lock (gate)
        {
            generation++;
            painted.Clear();
        }
        // Textures are touched only outside the lock; Clear and Get both call Unity and must run
        // on the main thread.
        foreach (var t in textures.Values)
            if (t != null) Object.Destroy(t);
        textures.Clear();
    }

    /// <summary>
    /// Used for a repaint, which belongs to the generation current at the time of the call.
    /// </summary>
    void PaintInto(TKey key) => PaintInto(key, generation);

    void PaintInto(TKey key, int gen)
    {
        try
        {
            var pixels = paint(key);
            // A null result is dropped, so Get keeps returning null for that key until it is
            // painted again.
            if (pixels != null)
                lock (gate) if (gen == generation) painted[key] = pixels;
        }
        catch (System.Exception e)
        {
            // A failed paint is logged and never stored, so Get returns null for that key for
            // good.
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// The key's finished texture, or null while its paint is still running.
    /// </summary>
    public Texture2D Get(TKey key)
    {
        if (textures.TryGetValue(key, out var t))
        {
            if (t != null) return t;
            // Destroyed elsewhere: paint it again rather than hand back null for good.
            textures.Remove(key);
            // textures is only used on the main thread, where Get runs; only the paint itself goes
            // to the background.
            Task.Run(() => PaintInto(key));
            return null;
        }
        Color32[] pixels;
        lock (gate)
        {
            if (!painted.TryGetValue(key, out pixels)) return null;   // still painting
            // The pixels are handed over once, and from then on the texture in textures is the
            // key's only copy.
            painted.Remove(key);
        }
        t = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: true)
        {
            name = $"{label} {key}",
            // Not serialised: destroyed with the rest of the set.
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = Clamp,
            filterMode = FilterMode.Trilinear,
        };
        t.SetPixels32(pixels);
        // Making it no longer readable frees the CPU copy; from then on the texture cannot be read
        // back or repainted in place.
        t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        textures[key] = t;
        return t;
    }
}
