using System.Collections.Generic;
using UnityEngine;

namespace BrateNo;

/// <summary>
/// Damage numbers spawned above an enemy when it takes a hit. The renderer reads
/// <see cref="Active"/>; the list is cleared on entering play mode.
/// </summary>
public static class DamagePopups
{
    public struct Popup
    {
        public Vector3 Position;
        public string Text;
        public Color Color;
        public float Size;
        public float StartTime;
    }

    /// <summary>How long each number floats. Long enough to read, short enough to clear.</summary>
    public const float Lifetime = 0.8f;

    /// <summary>The cap on popups on screen at once; the oldest goes first when a burst exceeds it.</summary>
    public static int MaxPopups = 80;

    /// <summary>
    /// Whether damage popups are spawned at all.
    /// </summary>
    public static bool ShowDamageNumbers = true;

    /// <summary>The live popups, oldest first.</summary>
    public static readonly List<Popup> Active = new();
    static readonly Color NormalColor = Color.white;
    static readonly Color CritColor = new(1f, 0.85f, 0.2f);

    // Int to string, cached, so a hit below 10000 does not build a new string each time.
    static readonly string[] numbers = new string[10000];

    /// <summary>The string for whole number <paramref name="n"/>, each built once.</summary>
    static string Number(int n) => n >= 0 && n < numbers.Length ? numbers[n] ??= n.ToString() : n.ToString();

    /// <summary>
    /// Runs on entering play mode, so popups left over from an earlier run are dropped when domain
    /// reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    public static void Clear() => Active.Clear();

    /// <summary>
    /// Spawns a popup at <paramref name="position"/> showing the rounded <paramref name="amount"/>
    /// (rounded to keep the text short; the damage itself is not rounded).
    /// </summary>
    public static void SpawnDamage(Vector3 position, float amount, bool crit)
    {
        if (!ShowDamageNumbers) return;
        // The random offset keeps several hits on one spot from stacking exactly on top of each
        // other. It only ever moves up, by 0 to 0.3.
        var jitter = new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(0f, 0.3f), Random.Range(-0.3f, 0.3f));
        Spawn(position + jitter, Number(Mathf.RoundToInt(amount)), crit ? CritColor : NormalColor,
            crit ? 1.35f : 1f);
    }

    /// <summary>Spawns an arbitrary popup; <paramref name="size"/> multiplies the renderer's base size.</summary>
    public static void Spawn(Vector3 position, string text, Color color, float size = 1f)
    {
        // Removing from the front keeps Active ordered oldest first, and each spawn adds at most
        // one.
        if (Active.Count >= MaxPopups) Active.RemoveAt(0);
        Active.Add(new Popup
        {
            Position = position,
            Text = text,
            Color = color,
            Size = size,
            StartTime = Time.time
        });
    }
}
