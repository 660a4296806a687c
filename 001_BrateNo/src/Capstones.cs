using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrateNo;

/// <summary>
/// The capstone effects: their tuning values, live flags and the multipliers they apply.
/// </summary>
public static class Capstones
{
    // PYRE.
    public const float PyreRadius = 2.5f;
    /// <summary>
    /// A fraction from 0 to 1. With a share of 0.4, a 50-damage hit would pass on 20.
    /// </summary>
    public const float PyreShare = 0.4f;
    public const float PyrePush = 6f;
    /// <summary>
    /// A per-second cap on PYRE triggers. Anything over 6 in one second is not spent.
    /// </summary>
    public const int MaxPyrePerSecond = 6;

    // CONDUIT.
    public const float ConduitRange = 4f;
    /// <summary>
    /// Free strikes hit at 60% strength, so a 10-damage strike lands for 6.
    /// </summary>
    public const float FreeStrikeScale = 0.6f;

    // OVERLOAD.
    public const float OverloadRange = 3f;
    public const float OverloadStun = 0.3f;
    public const float OverloadEvery = 1.5f;
    public const int ConduitJumps = 2;
    /// <summary>
    /// Four charged hits are needed per strike.
    /// </summary>
    public const int ChargedHitsPerStrike = 4;

    // SANCTUM.
    public const float SanctumStill = 1f;
    public const float SanctumRadius = 5f;
    public const float SanctumBonus = 1.25f;
    /// <summary>
    /// A per-second rate. If it scales max health, 0.01 would be 1% each second.
    /// </summary>
    public const float SanctumHealPerSecond = 0.01f;
    /// <summary>
    /// A speed threshold: below 0.6 the player counts as still for SANCTUM.
    /// </summary>
    public const float StillSpeed = 0.6f;
    /// <summary>
    /// With a 0.5 s tick the heal is applied twice a second, 0.005 each time.
    /// </summary>
    public const float SanctumTick = 0.5f;

    // REAPER.
    public const float ReaperBleedBonus = 1.3f;
    public const float ReaperBladeSeconds = 5f;
    public const float ReaperOrbit = 2.2f;
    public const float ReaperHitRange = 0.9f;
    /// <summary>
    /// Degrees per second, so one full orbit takes 1.8 s.
    /// </summary>
    public const float ReaperSpin = 200f;
    public const float ReaperTick = 0.25f;
    /// <summary>
    /// A cap on live REAPER blades, each lasting ReaperBladeSeconds.
    /// </summary>
    public const int MaxReaperBlades = 6;

    // BANK / ECHO.
    public const float BankFallbackEvery = 3f;
    /// <summary>
    /// An integer count: every fourth event echoes, at EchoShare of its value.
    /// </summary>
    public const int EchoEvery = 4;
    public const float EchoShare = 0.6f;
    public const float EchoRadius = 2.5f;
    public const float EchoCooldownShare = 0.05f;

    // SWARM.
    public const float SwarmLife = 1.2f;
    public const float SwarmEliteEvery = 8f;
    /// <summary>
    /// Elites are scaled 2× compared with a normal summon.
    /// </summary>
    public const float EliteScale = 2f;
    public const float BloomRadius = 2.5f;
    public const float BloomSeconds = 3f;
    /// <summary>
    /// A per-second cap on blooms, as with MaxPyrePerSecond.
    /// </summary>
    public const int MaxBloomPerSecond = 4;

    // CAUTERIZE.
    public const float BloodMoonCauterize = 1.5f;

    // the live flags, reset on load.
    internal static bool sanctum, reaper, swarm, bloodMoon;
    /// <summary>
    /// Only meaningful while sanctumUp is true. IncomingScale ignores it otherwise.
    /// </summary>
    internal static Vector3 sanctumAt;
    internal static bool sanctumUp;

    /// <summary>
    /// SubsystemRegistration runs before the first scene loads, including when domain reload is
    /// disabled in the editor. Without it, flags left over from the last play session would stay
    /// set.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        // sanctumAt is not cleared, but sanctumUp being false keeps it from being read.
        sanctum = reaper = swarm = bloodMoon = sanctumUp = false;
    }

    /// <summary>
    /// Inbound multiplier for ONE enemy: REAPER pays anything that is bleeding, SANCTUM
    /// boosts anything standing within its radius.
    /// </summary>
    public static float IncomingScale(Enemy e)
    {
        // The bonuses multiply together, so a bleeding enemy inside SANCTUM takes 1.3 × 1.25 =
        // 1.625×. With neither bonus active the result stays 1.
        float m = 1f;
        // The bleed bonus is checked only while REAPER is live.
        if (reaper && e.IsBleeding) m *= ReaperBleedBonus;
        if (sanctumUp)
        {
            // Only horizontal distance counts, so an enemy above or below the sanctum centre still
            // counts as inside. Comparing squared distances avoids a square root.
            Vector3 d = e.Position - sanctumAt;
            // The bound is strict: an enemy exactly 5 units away gets no bonus. Inside, squared
            // horizontal distance must be under 25.
            if (d.x * d.x + d.z * d.z < SanctumRadius * SanctumRadius) m *= SanctumBonus;
        }

        // Always 1 or more, because both bonuses are above 1.
        return m;
    }

    /// <summary>+1 cap while SWARM is on.</summary>
    public static int SwarmCapBonus => swarm ? 1 : 0;

    /// <summary>Summon lifetime factor: SwarmLife while SWARM is on, else 1.</summary>
    public static float SummonLife => swarm ? SwarmLife : 1f;

    /// <summary>Cauterize's multiplier while Blood Moon is on, else 1.</summary>
    public static float CauterizeScale => bloodMoon ? BloodMoonCauterize : 1f;
}
