using UnityEngine;

namespace BrateNo;

/// <summary>
/// Elemental attunement: a character's kit (CharacterKit) declares which carriers it uses,
/// and the highest-level shared weapon decides which element those carriers apply.
/// Up to level 3 attributed damage is 15% weaker, from level 4 it is full, and from
/// level 8 each element adds its signature behavior.
/// </summary>
public static class Attunement
{
    /// <summary>
    /// Attributed hits at levels 1 through DiscountUntilLevel are scaled by 1 - 0.15 = 0.85.
    /// </summary>
    public const float Discount = 0.15f;
    public const int DiscountUntilLevel = 3;
    public const int SignatureLevel = 8;
    public const float FireBurstRadius = 1.5f;
    public const float HolyHealShare = 0.01f;
    /// <summary>
    /// Shock arc deals this share of the triggering hit, e.g. 40 damage arcs 12 to the nearest
    /// other foe.
    /// </summary>
    public const float ShockArcShare = 0.30f;
    public const float ShockArcRange = 4f;
    public const float SteelCritBonus = 0.30f;

    /// <summary>Per-frame cap on signature FX.</summary>
    public const int MaxSignatureFxPerFrame = 6;
    
    static Element element;
    static int level;
    /// <summary>
    /// One bit per carrier, so CarrierType values must stay below 32 for the shift to fit an int.
    /// </summary>
    static int carrierMask;   // bit (1 << CarrierType)

    static int fxCount;
    static System.Type weapon;

    /// <summary>Carrier set declared by a character's kit (empty if unknown).</summary>
    public static CarrierType[] CarriersOf(string character) => character switch
    {
        "ropeboy" => new[] { CarrierType.Signature },
        "drunkunc" => new[] { CarrierType.Signature, CarrierType.Ground },
        "major" => new[] { CarrierType.Signature },
        "trashwizard" => new[] { CarrierType.Signature, CarrierType.Summon, CarrierType.Mine },
        "lunchlady" => new[] { CarrierType.Signature, CarrierType.Ground, CarrierType.Summon },
        "janitor" => new[] { CarrierType.Signature, CarrierType.Ground },
        "repoman" => new[] { CarrierType.Signature, CarrierType.Summon },
        "insomniac" => new[] { CarrierType.Signature, CarrierType.Echo, CarrierType.Summon },
        "exterminator" => new[] { CarrierType.Signature, CarrierType.Summon, CarrierType.Mine },
        "clown" => new[] { CarrierType.Signature, CarrierType.Mine, CarrierType.Summon },
        "fisherman" => new[] { CarrierType.Signature, CarrierType.Summon },
        "crossingguard" => new[] { CarrierType.Signature, CarrierType.Summon, CarrierType.Ground },
        "beekeeper" => new[] { CarrierType.Summon },
        "photographer" => new[] { CarrierType.Signature, CarrierType.Echo },
        "gravedigger" => new[] { CarrierType.Signature, CarrierType.Ground, CarrierType.Summon },
        "mascot" => new[] { CarrierType.Signature, CarrierType.Summon, CarrierType.Mine },
        _ => System.Array.Empty<CarrierType>()
    };

    // Static state survives between play sessions without a domain reload, so reset it.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        element = Element.None;
        level = 0;
        carrierMask = 0;
        weapon = null;
    }

    /// <summary>This frame's element (None = vanilla).</summary>
    public static Element Current => element;
    public static int WeaponLevel => level;
    /// <summary>Which weapon type set the element.</summary>
    public static System.Type WeaponType => weapon;

    /// <summary>Does the local character's kit declare this carrier?</summary>
    public static bool Has(CarrierType c) => (carrierMask & (1 << (int)c)) != 0;

    /// <summary>Element applied by a carrier (None if the kit doesn't declare it).</summary>
    public static Element ElementFor(CarrierType c)
        => (carrierMask & (1 << (int)c)) != 0 ? element : Element.None;

    /// <summary>Begin an attributed region for a carrier path that applies
    /// damage inline.</summary>
    public static ElementContext.Saved Begin(CarrierType c) => ElementContext.Set(ElementFor(c), c);

    /// <summary>Recompute the element from the player's kit and weapons. Signature weapons
    /// are skipped; the highest level wins, and equal levels prefer the newer weapon.</summary>
    public static void Refresh(Player player)
    {
        // Everything is cleared first so a null player or a kit with no shared weapons leaves
        // vanilla (None, level 0).
        element = Element.None;
        level = 0;
        weapon = null;
        carrierMask = 0;
        if (player == null) return;
        var kit = player.Kit;
        if (kit != null)
            foreach (var c in kit.Carriers) carrierMask |= 1 << (int)c;
        // Holds the AddedAt of the current winner, so a later-added weapon at the same level
        // replaces an earlier one.
        float best = float.MinValue;
        foreach (var w in player.Weapons.Weapons)
        {
            if (w.Signature) continue;
            var e = TagTable.ElementOf(w.GetType());
            if (e == Element.None) continue;
            float at = player.Weapons.AddedAt(w.GetType());
            // Lower level loses outright; on a level tie only a weapon added at the same time or
            // later takes over.
            if (w.Level < level || (w.Level == level && at < best)) continue;
            element = e;
            level = w.Level;
            weapon = w.GetType();
            best = at;
        }
    }

    /// <summary>Multiplier on a hit's damage. Only our own carried element
    /// attributes (else 1.) L1-3 = 0.85; Steel's L8 bleeding-crit bonus.</summary>
    public static float DamageScale(Enemy target, Element e, bool crit)
    {
        // Hits carrying another element, or no element, are left at full scale even while attuned.
        if (e == Element.None || e != element) return 1f;
        float m = level <= DiscountUntilLevel ? 1f - Discount : 1f;
        // Steel's bonus stacks on the level multiplier, e.g. 1.0 * 1.3 = 1.3 for a bleeding crit
        // at level 8 or above.
        if (level >= SignatureLevel && e == Element.Steel && crit && target.IsBleeding)
            m *= 1f + SteelCritBonus;
        return m;
    }

    /// <summary>After attributed damage at level 8: Fire spreads ignition around the target,
    /// Holy heals the player a share of the damage, Shock arcs to the nearest other foe.
    /// FX are budgeted per frame.</summary>
    public static void AfterHit(Enemy target, Element e, float amount)
    {
        // Signature effects fire only for the element this frame's weapon set, and only from
        // SignatureLevel on.
        if (level < SignatureLevel || e != element || e == Element.None) return;
        switch (e)
        {
            case Element.Fire:
            {
                if (FxBudget())
                    Fx.Burst(FxKind.Spark, target.Position, StatusTuning.BurnColor, 5, 3f, 0.16f, 0.35f, 0.3f);
                // Pooled list, so it must be returned on every path after being rented.
                var hits = AreaHits.Rent();
                EnemyRegistry.Query(target.Position, FireBurstRadius, hits, true);
                // Ignition damage is applied without element attribution, so it cannot trigger
                // another AfterHit chain.
                using (ElementContext.Quiet())
                    foreach (var h in hits) if (h != target && h.IsAlive) h.Ignite(amount, 3f);
                AreaHits.Return(hits);
                break;
            }
            case Element.Holy:
            {
                var player = Player.Instance;
                if (player != null) player.Health.Heal(amount * HolyHealShare, false, true);
                break;
            }
            case Element.Shock:
            {
                // The predicate reads arcFrom, so it is set just for this query and cleared right
                // after.
                arcFrom = target;
                Enemy arc = AreaHits.Nearest(target.Position, ShockArcRange, NotArcFrom);
                arcFrom = null;
                if (arc == null) break;
                if (FxBudget())
                    ZapArc.Play(target.Position + Vector3.up * 0.3f, arc.Position + Vector3.up * 0.3f, StatusTuning.ShockColor, Discount, 0.06f);
                // Arc damage is unattributed so it cannot chain further arcs through AfterHit.
                using (ElementContext.Quiet())
                    arc.TakeDamage(amount * ShockArcShare, false, Vector3.zero, EquipmentDamage.Other);
                break;
            }
        }
    }

    static int fxFrame = -1;

    // Area-query predicate, hoisted so a hit doesn't allocate a delegate each time.
    // The one capture is parked in a static field for the query's duration.
    static Enemy arcFrom;
    static readonly System.Predicate<Enemy> NotArcFrom = e => e != arcFrom;
    static bool FxBudget()
    {
        // Counter restarts on the first call of each new frame.
        if (fxFrame != Time.frameCount) { fxFrame = Time.frameCount; fxCount = 0; }
        // Post-increment lets exactly MaxSignatureFxPerFrame calls pass per frame; later calls
        // that frame get false.
        return fxCount++ < MaxSignatureFxPerFrame;
    }

    /// <summary>HUD label for this frame's attunement.</summary>
    public static string Describe()
    {
        if (element == Element.None) return "Attunement: none (no shared weapon)";
        // Bands checked from the top down: level 8 and above is signature, 1 to 3 discounted, 4 to
        // 7 full.
        string band = level >= SignatureLevel ? "signature behavior"
            : level <= DiscountUntilLevel ? $"-{Discount * 100f:0}% carrier damage" : "full damage";
        return $"Attunement: {ElementContext.Name(element)} (Lv {level}, {band})";
    }
}
