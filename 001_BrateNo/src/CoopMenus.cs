/*
 * Keeps co-op menu timers on unscaled time. OnStateChanged records when the timed menus (pause,
 * shop, jackpot) open and close, ShieldLeft counts the shield down from shieldFrom, and CardsLeft
 * counts the card deadline from the current offer. Hold moves every stored timestamp forward by
 * frozen seconds, so a team pause uses none of them up.
 */
using UnityEngine;

namespace BrateNo;

/// Menu timers in co-op: the shield window of timed menus, the upgrade card countdown,
/// and a short grace period after a menu closes.
public static class CoopMenus
{
    static float shieldFrom, carried, enteredAt, nextGrace;
    /// <summary>
    /// leftAt starts far in the past so the first timed menu normally gets a fresh shield instead
    /// of a carried one.
    /// </summary>
    static float leftAt = -99f, cardKey = -1f, cardHeld;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => Clear();

    public static void Clear()
    {
        cardHeld = nextGrace = enteredAt = carried = shieldFrom = 0f;
        leftAt = -99f;
        cardKey = -1f;
    }

    public static void Hold(float seconds)
    {
        // Example: shieldFrom is 10 and the hold is 2 seconds; at time 15 the shield counts 3
        // seconds used, not 5.
        shieldFrom += seconds;
        enteredAt += seconds;
        leftAt += seconds;
        nextGrace += seconds;
        GameManager gm = GameManager.Instance;
        if (gm == null || gm.State != GameState.LevelUp) return;
        var key = CardKey(gm);
        // A different key means a new card offer, so held time from the previous offer is dropped.
        if (key != cardKey) { cardKey = key; cardHeld = 0f; }
        cardHeld += seconds;
    }
    static float CardKey(GameManager gm) => Mathf.Max(gm.ChoiceShownAt, gm.Pack.DoneAt);
    public static bool IsMenu(GameState s) => s is GameState.LevelUp or GameState.Paused or GameState.Shopping or GameState.Jackpot;
    static bool Timed(GameState s) => s is GameState.Paused or GameState.Shopping or GameState.Jackpot;

    public static float ShieldLeft(GameState s)
        => Timed(s) ? Mathf.Max(0f, Coop.MenuShieldSeconds - (Time.unscaledTime - shieldFrom)) : float.PositiveInfinity;

    /// Seconds left to pick an upgrade card; time spent frozen by a team pause does not count.
    public static float CardsLeft(GameManager gm)
        => gm.State != GameState.LevelUp || gm.Pack.Opening || gm.RevealIndex >= 0 || gm.Choices.Count == 0
            ? float.PositiveInfinity
            : Coop.CardSeconds - (Time.unscaledTime - CardKey(gm) - (CardKey(gm) == cardKey ? cardHeld : 0f));

    public static void OnStateChanged(GameState was, GameState now)
    {
        float t = Time.unscaledTime;
        bool leaving = Timed(was), entering = Timed(now);
        // Re-entering soon after leaving resumes the old shield: left at 20 after 4 seconds, back
        // at 21, shieldFrom becomes 17, so 4 seconds are already used.
        if (entering && !leaving) shieldFrom = t - (t - leftAt < Coop.MenuRejoinSeconds ? carried : 0f);
        if (leaving && !entering) { carried = t - shieldFrom; leftAt = t; }
        // Moving from one menu to another keeps enteredAt, so Grace measures the whole menu visit.
        if (!IsMenu(was) && IsMenu(now)) enteredAt = t;
        if (IsMenu(was) && now == GameState.Playing) Grace(t);
    }

    static void Grace(float t)
    {
        Player p = Player.Instance;
        CoopSession s = Coop.Session;
        if (p == null || s == null || s.LocalDowned || t - enteredAt < Coop.MenuGraceAfter || t < nextGrace) return;
        nextGrace = t + Coop.MenuGraceCooldown;
        p.Health.GrantInvulnerability(Coop.MenuGrace);
        CoopRevive.Shove(p.Position, Coop.MenuShoveRadius, Coop.MenuShove, Coop.SlotColor(s.LocalId));
    }
}
