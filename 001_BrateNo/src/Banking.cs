using UnityEngine;

namespace BrateNo;

/// <summary>
/// Crowd-control banking. While active, damage done to a stunned foe is banked on it instead of
/// applied; ReleaseAll then deals the banked amount at once as a payoff.
/// With the capstone, marked foes and the save states (>=3 snares, full infestation) are held too.
/// </summary>
public static class Banking
{
    /// <summary>Is this foe currently held by any banking-qualifying state?</summary>
    public static bool IsHeld(Enemy e) => e.IsStunned || e.IsMarked ||
        e.Infestation >= 1f || e.SnareStacks >= 3;
    /// <summary>
    /// While false, only the capstone path can bank.
    /// </summary>
    public static bool Active;
    public static bool CapstoneActive;    // bank also holds marked foes and the save states
    public static float FineBonus;        // extra share on release while the foe is both exposed and burning
    static readonly System.Collections.Generic.List<EnemyRef> banked = new(MaxBanked);
    public static event System.Action<Enemy, float> Released;
    /// <summary>
    /// Depth counter rather than a flag, so nested Signal scopes keep banking off until the
    /// outermost is disposed.
    /// </summary>
    static int signalDepth;
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { Active = CapstoneActive = false; FineBonus = 0f; signalDepth = 0; banked.Clear(); Released = null; }
    /// <summary>While held, TryBank returns false and the damage lands live.</summary>
    public static SignalScope Signal() { signalDepth++; return default; }
    /// <summary>
    /// Signal increments immediately; disposing the returned scope decrements, so every call needs
    /// a matching dispose.
    /// </summary>
    public readonly struct SignalScope : System.IDisposable { public void Dispose() => signalDepth--; }
    /// <summary>+20% payoff on release.</summary>
    public const float ReleaseScale = 1.20f;
    /// <summary>Hard ceiling on simultaneously banked foes.</summary>
    public const int MaxBanked = 200;
    /// <summary>Track a banked foe. If the ceiling is reached, the foe just takes its hit live.</summary>
    public static bool TryBank(Enemy e, float amount)
    {
        // Dead foes and zero or negative amounts never bank, so the damage is applied live.
        if (signalDepth > 0 || !e.IsAlive || amount <= 0f) return false;
        // Base rule banks only stunned foes; without the capstone nothing else qualifies.
        if (!Active || !e.IsStunned)
        {
            if (!(CapstoneActive && IsHeld(e))) return false;
        }
        // A foe is listed only on its first deposit; later hits add to its existing bank without a
        // new entry.
        if (e.BankedDamage <= 0f)
        {
            // At the ceiling a new foe is refused, but foes already banked keep accumulating.
            if (banked.Count >= MaxBanked) return false;
            banked.Add(new EnemyRef(e));
        }
        e.BankedDamage += amount;
        return true;
    }
    /// <summary>Release every banked foe as a payoff: the bank value (plus FineBonus while the foe is
    /// exposed and burning) is run through the foe's own TakeDamage as real damage with banking suppressed.</summary>
    public static void ReleaseAll()
    {
        if (banked.Count == 0) return;
        // Banking is suppressed so the released damage cannot be banked again on a still-held foe.
        using var release = Signal();
        using var queue = ElementContext.Quiet();
        for (int i = 0; i < banked.Count; i++)
        {
            var r = banked[i];
            if (!r.Valid) continue; // died / released / pool-reused since it banked
            var e = r.Enemy;
            // Payoff example: 50 banked gives 60, and with FineBonus 0.25 on an exposed, burning
            // foe, 75.
            float amt = e.BankedDamage * ReleaseScale;
            if (FineBonus > 0f && e.IsExposed && e.IsBurning) amt *= 1f + FineBonus;
            e.BankedDamage = 0f; // before TakeDamage so lethal paths don't also see the bank
            if (amt <= 0f) continue;
            DamagePopups.SpawnDamage(e.Position + Vector3.up * (e.HalfHeight + 0.4f), amt, crit: true);
            e.TakeDamage(amt, false, default, EquipmentDamage.Other);
            Released?.Invoke(e, amt);
        }
        // List is cleared only after the loop, so entries are walked once each and the next cycle
        // starts empty.
        banked.Clear();
    }
    public static int Count => banked.Count;
}
