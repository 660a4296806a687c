/*
 * Runs a shared pause that moves from Running to Paused to Resuming and back to Running. Clients
 * ask the host with PauseAsk. The host checks the request in HostApply and broadcasts PauseState,
 * and every peer, the host included through its own state, takes the phase from that. Tick runs
 * each frame on every peer. It ends Resuming against the host clock, sets Time.timeScale to zero
 * while frozen and holds the menu and player timers. It also plays the pause and countdown sounds.
 */
using VelraLia.Net;
using UnityEngine;

namespace BrateNo;

public static class CoopPause
{
    public enum State : byte { Running, Paused, Resuming }
    public const float CountdownSeconds = 3f;
    public static State Phase { get; private set; }
    /// <summary>
    /// -1 means nobody is pausing.
    /// </summary>
    public static int By { get; private set; } = -1;
    static float resumeAt;
    static bool frozenApplied; // whether we set the shared Time.timeScale this frame

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { Phase = State.Running; By = -1; resumeAt = 0f; frozenApplied = false; shownPhase = State.Running; shownCount = 0; }

    public static bool Frozen => Coop.Active && Phase != State.Running;
    public static float CountdownLeft
    {
        get
        {
            CoopSession s = Coop.Session;
            // resumeAt is on the host clock, so every peer counts down to the same deadline.
            return Phase == State.Resuming && s != null ? Mathf.Max(0f, resumeAt - s.HostNow) : 0f;
        }
    }
    public static CoopPlayer Pauser => Coop.Session != null && By >= 0 ? Coop.Session.Find(By) : null;
    public static bool LocalCanResume
    {
        get { CoopSession s = Coop.Session; return s != null && (s.IsHost || By == s.LocalId); }
    }
    public static void Clear()
    {
        shownPhase = State.Running;
        Phase = State.Running; By = -1;
        shownCount = 0;
        // Only a timeScale this class set is restored.
        if (frozenApplied) Time.timeScale = 1f;
        frozenApplied = false;
    }

    public static bool EscFromPlay()
    {
        CoopSession s = Coop.Session;
        if (!Coop.Active || s == null || !s.TeamPause) return false; // solo and shared-hit: normal menu
        // Returns true only when Esc was turned into a resume request.
        if (Phase == State.Paused && LocalCanResume) { Ask(false); return true; }
        // During Resuming this asks to pause again, which the host accepts because the phase is
        // not Paused.
        if (Phase != State.Paused) Ask(true);
        return false; // either way the local menu is not opening
    }
    public static void LeftPauseMenu()
    {
        CoopSession s = Coop.Session;
        if (Coop.Active && s != null && Phase == State.Paused && By == s.LocalId) Ask(false);
    }

    static void Ask(bool pause)
    {
        CoopSession s = Coop.Session;
        if (s == null) return;
        // The host applies its own request directly, without a network round trip.
        if (s.IsHost) { HostApply(s.LocalId, pause); return; }
        var w = s.Begin(); w.Bool(pause);
        s.SendHost(CoopMsg.PauseAsk, w, true);
    }
    public static void HostAsk(CoopPlayer p, NetReader r)
    {
        bool pause = r.Bool();
        if (!r.Failed) HostApply(p.Id, pause);
    }
    static void HostApply(int who, bool pause)
    {
        CoopSession s = Coop.Session;
        if (s == null || !s.IsHost || !s.TeamPause) return;
        GameManager gm = GameManager.Instance;
        // No pause or resume is accepted during game over, victory or a transition.
        if (gm == null || gm.State == GameState.GameOver || gm.State == GameState.Victory || gm.State == GameState.Transition) return;
        if (pause)
        {
            // A second pause request is ignored, so the first pauser keeps By.
            if (Phase == State.Paused) return;
            Phase = State.Paused; By = who;
        }
        else
        {
            // Only the pauser or the host can start the resume.
            if (Phase != State.Paused || (who != By && who != s.LocalId)) return;
            Phase = State.Resuming; resumeAt = s.HostNow + CountdownSeconds;
        }
        Send(s);
    }
    static void Send(CoopSession s)
    {
        var w = s.Begin();
        // By is clamped into a byte. When it is -1 it goes out as 0, which OnState ignores for
        // Running.
        w.U8((byte)Phase); w.U8((byte)Mathf.Clamp(By, 0, 255)); w.F32(resumeAt);
        s.Broadcast(CoopMsg.PauseState, w, true, -1);
    }
    public static void OnState(NetReader r)
    {
        // Clamping keeps an out-of-range byte inside the three phases.
        var ph = (State)Mathf.Clamp(r.U8(), 0, 2);
        int by = r.U8();
        float at = r.F32();
        if (r.Failed) return;
        Phase = ph; By = ph == State.Running ? -1 : by; resumeAt = at;
    }
    // A Paused phase whose pauser left would wedge the whole game; Resuming always
    // expires on its own, so only Paused needs the nudge. Called by the player-left
    // paths; the phase machine in Tick then times the resume out normally.
    public static void OnPlayerLeft(CoopPlayer p)
    {
        CoopSession s = Coop.Session;
        if (s == null || !s.IsHost || Phase != State.Paused || p.Id != By) return;
        Phase = State.Resuming; resumeAt = s.HostNow + CountdownSeconds;
        Send(s);
    }

    public static void Tick(CoopSession s)
    {
        // Each peer ends Resuming on its own from HostNow. The host also broadcasts Running so
        // late peers match.
        if (Phase == State.Resuming && s.HostNow >= resumeAt)
        {
            Phase = State.Running; By = -1;
            if (s.IsHost) Send(s);
        }
        bool frozen = Frozen;
        GameManager gm = GameManager.Instance;
        if (frozen) Time.timeScale = 0f;
        else if (frozenApplied && gm != null && gm.State != GameState.GameOver && gm.State != GameState.Victory)
            // restore only when we wrote the value, i.e. when a pause actually happened
            Time.timeScale = 1f;
        // Remembering this lets the first unfrozen frame restore the time scale once.
        frozenApplied = frozen;
        if (frozen)
        {
            // time spent frozen does not count against the menu and player timers
            float dt = Time.unscaledDeltaTime;
            // Unscaled delta is needed because the scaled delta is zero while frozen.
            CoopMenus.Hold(dt);
            CoopPlayers.Hold(dt);
        }
        Announce(s);
    }

    /// <summary>
    /// The last announced phase and count let each sound play once per change.
    /// </summary>
    static State shownPhase;
    static int shownCount;
    static void Announce(CoopSession s)
    {
        if (Phase != shownPhase)
        {
            if (Phase == State.Paused)
            {
                CoopPlayer p = Pauser;
                // half volume at most: a pause click that is as loud as gunfire is noise on top
                Sfx.Play(SfxId.Clang, 0.45f, 0.7f, 0f);
                CoopHud.Toast(p == null ? "The game is paused" : p.Local ? "You paused the game for everyone" : p.Name + " paused the game for everyone");
            }
            else if (Phase == State.Running && shownPhase == State.Resuming)
                Sfx.Play(SfxId.Confirm, 0.7f, 1.1f, 0.06f);
            shownPhase = Phase;
        }
        // Example: 2.4 seconds left rounds up to 3. Each new whole second clicks at pitch 0.8, 0.9
        // and then 1.0, and zero stays silent.
        int c = Phase == State.Resuming ? Mathf.CeilToInt(CountdownLeft) : 0;
        if (c != shownCount && c > 0) Sfx.Play(SfxId.Click, 0.7f, 0.8f + 0.1f * (3 - c), 0.06f);
        shownCount = c;
    }
}
