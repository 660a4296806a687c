using VelraLia.Net;
using UnityEngine;

namespace BrateNo;

/// One participant in a co-op session.
public sealed class CoopPlayer
{
    /// <summary>
    /// Id also picks the slot color and goes on the wire as the pauser byte.
    /// </summary>
    public int Id, Character;
    public bool Ready, Local;
    public CoopPlayerState State;
    public bool HasState;                 // until this arrives the capsule sits at the spawn
    public CoopAvatar Avatar;             // the visible puppet
    public PlayerTarget Target;           // how enemies see this player
    public int Peer = -1;
    public string Name = "";
    public int PingMs = -1;

    /// <summary>
    /// Clamped so an out-of-range character index from the network still maps to a roster entry.
    /// </summary>
    public CharacterDefinition Definition => CharacterRoster.All[Mathf.Clamp(Character, 0, CharacterRoster.All.Length - 1)];
    public Color Color => Coop.SlotColor(Id);
}

/// A player's state as sent to the other players.
public struct CoopPlayerState
{
    /// <summary>
    /// Single-bit values so all eight states fit in the one Flags byte sent on the wire.
    /// </summary>
    public const byte Grounded = 1, Sliding = 2, Dashing = 4, Downed = 8,
        Shielded = 16, AirJumped = 32, Reviving = 64, InMenu = 128;
    public Vector3 Position, Velocity;
    /// <summary>
    /// Health is a 0..1 fraction of MaxHealth, not hit points, so Unit encoding can hold it.
    /// </summary>
    public float Yaw, Health, Revive;
    public int MaxHealth, Level;
    public byte Flags;

    public bool IsDowned => (Flags & Downed) != 0;
    public bool IsShielded => (Flags & Shielded) != 0;

    public void Write(NetWriter w)
    {
        // Read must take the fields in exactly this order; any change breaks the other end.
        CoopWire.Pos(w, Position); w.Angle(Yaw); CoopWire.Vel(w, Velocity);
        // Example: MaxHealth 70000 goes out as 65535 and Level 300 as 255.
        w.U8(Flags); w.Unit(Health); w.U16((ushort)Mathf.Clamp(MaxHealth, 0, 65535)); w.U8((byte)Mathf.Clamp(Level, 0, 255));
        w.Unit(Revive);
    }
    public static CoopPlayerState Read(NetReader r)
        => new CoopPlayerState { Position = CoopWire.Pos(r), Yaw = r.Angle(), Velocity = CoopWire.Vel(r),
            Flags = r.U8(), Health = r.Unit(), MaxHealth = r.U16(), Level = r.U8(), Revive = r.Unit() };

    public static CoopPlayerState Capture()
    {
        Player p = Player.Instance;
        var s = new CoopPlayerState();
        // Without a local player this sends a zeroed state with no flags set.
        if (p == null) return s;
        s.Position = p.Position;
        s.Yaw = p.transform.eulerAngles.y;
        PlayerController c = p.Controller;
        if (c != null)
        {
            s.Velocity = c.Velocity;
            if (c.IsGrounded) s.Flags |= Grounded;
            if (c.IsSliding) s.Flags |= Sliding;
            if (c.IsDashing) s.Flags |= Dashing;
            if (c.AirJumped) s.Flags |= AirJumped;
        }
        if (Coop.LocalDowned) s.Flags |= Downed;
        // Reviving is only set while downed, so a standing player never shows revive progress.
        if (Coop.LocalDowned && CoopPlayers.BeingRevived) s.Flags |= Reviving;
        if (Coop.LocalShielded) s.Flags |= Shielded;
        if (Coop.LocalInMenu) s.Flags |= InMenu;
        // A zero max gives 0 so the fraction never divides by zero.
        s.Health = p.Health.Max > 0f ? p.Health.Current / p.Health.Max : 0f;
        s.MaxHealth = Mathf.RoundToInt(p.Health.Max);
        s.Level = p.Experience != null ? p.Experience.Level : 1;
        s.Revive = CoopPlayers.ReviveProgress;
        return s;
    }
}

/// What a player is to the rest of the game: a thing with a position, a size and
/// a way to be hurt. Wraps the real Player for the local id; everyone else is a
/// capsule plus the snapshot that drives it.
public sealed class PlayerTarget
{
    public readonly CoopPlayer Owner;       // null for the local player
    float nextHit;                          // earliest time the next hit may be sent
    float nextSlow;
    public PlayerTarget(CoopPlayer owner) => Owner = owner;

    public bool IsLocal => Owner == null;
    /// <summary>
    /// A remote player counts only once both the avatar and a first snapshot exist.
    /// </summary>
    public bool Valid => IsLocal ? Player.Instance != null : Owner.Avatar != null && Owner.HasState;
    public Vector3 Position
    {
        // the avatar's live position, not the last snapshot
        get => IsLocal ? (Player.Instance != null ? Player.Instance.Position : Vector3.zero)
            : Owner.Avatar.LivePosition;
    }
    public float HitRadius
    {
        // 0.55 is used when no local player exists.
        get => IsLocal ? (Player.Instance != null ? Player.Instance.HitRadius : 0.55f) : Owner.Definition.HitRadius;
    }
    // Alive: the player is standing. Fighting: standing and not shielded.
    public bool Alive => !IsLocal ? Owner.HasState && !Owner.State.IsDowned
        : Player.Instance != null && !Player.Instance.Health.IsDead;
    public bool Fighting => Alive && !(IsLocal ? Coop.LocalShielded : Owner.State.IsShielded);

    public void Hurt(float amount, Enemy by)
    {
        if (IsLocal) { if (Player.Instance != null) Player.Instance.Health.TakeDamage(amount, by); return; }
        // a remote player is hurt by message, at most once every 0.35 seconds
        if (Time.time < nextHit) return;
        // A downed or shielded remote player gets no hit message, and the 0.35 second window is
        // not started.
        if (!Alive || Owner.State.IsShielded) return;
        nextHit = Time.time + 0.35f;
        CoopPlayers.SendHit(Owner, amount, by, 0);
    }
    // Brief presentation only. It never changes health or vessel state.
    public void HazardSlow(float seconds)
    {
        if (IsLocal) { if (Player.Instance != null) Player.Instance.Controller.ApplyHazardSlow(seconds); return; }
        if (Time.time < nextSlow) return;
        nextSlow = Time.time + 0.1f;
        // Sent as a hit of kind 1 with the duration in the amount field and no attacker.
        CoopPlayers.SendHit(Owner, seconds, null, 1);
    }
}

public static class PlayerTargets
{
    static readonly System.Collections.Generic.List<PlayerTarget> all = new System.Collections.Generic.List<PlayerTarget>();
    static int builtFrame = -1;
    static int spawnTurn;
    public static readonly PlayerTarget Local = new PlayerTarget(null);
    public static System.Collections.Generic.List<PlayerTarget> All
    {
        get
        {
            // Built once per frame and the same list handed back, so callers must not keep or
            // change it past the frame.
            if (builtFrame == Time.frameCount) return all;
            builtFrame = Time.frameCount;
            // Local is always first, so the list is never empty.
            all.Clear(); all.Add(Local);
            if (Coop.Active) foreach (CoopPlayer p in Coop.Session.Players)
                if (!p.Local && p.Target != null && p.Target.Valid) all.Add(p.Target);
            return all;
        }
    }
    /// Standing players are the attention target when anyone is standing. A downed body is
    /// the deliberate fallback, preserving the old host-body rally signal when nobody can help.
    public static PlayerTarget Nearest(Vector3 from)
    {
        if (!Coop.Active) return Local;
        PlayerTarget bestFighting = null, best = null, any = null;
        float fighting = float.MaxValue, alive = float.MaxValue, anyDist = float.MaxValue;
        foreach (PlayerTarget t in All)
        {
            if (!t.Valid) continue;
            float d = (t.Position - from).sqrMagnitude;
            if (d < anyDist) { anyDist = d; any = t; }
            if (!t.Alive) continue;
            if (d < alive) { alive = d; best = t; }
            if (d < fighting && t.Fighting) { fighting = d; bestFighting = t; }
        }
        // Falls back from fighting, to standing, to any present, to local.
        return bestFighting ?? best ?? any ?? Local;
    }
    /// The nearest present player, standing or downed.
    public static PlayerTarget NearestPresent(Vector3 from)
    {
        if (!Coop.Active) return Local;
        PlayerTarget best = Local;
        float bd = float.MaxValue;
        foreach (PlayerTarget t in All)
        {
            if (!t.Valid) continue;
            float d = (t.Position - from).sqrMagnitude;
            if (d < bd) { bd = d; best = t; }
        }
        return best;
    }

    /// Distance to the nearest present player, standing or downed.
    public static float NearestDistance(Vector3 from)
    {
        float best = float.MaxValue;
        foreach (PlayerTarget t in All)
            if (t.Valid) best = Mathf.Min(best, (t.Position - from).magnitude);
        return best;
    }

    /// Where new things such as pickups appear. The players take turns: fighting players
    /// first, then any standing one; with nobody standing the local player is the anchor.
    public static UnityEngine.Vector3 SpawnAnchor()
    {
        System.Collections.Generic.List<PlayerTarget> v = All;
        // With just one entry the turn order is skipped and the anchor is always local.
        if (v.Count <= 1) return Local.Position;
        for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < v.Count; i++)
            {
                // Starts at the saved turn so successive spawns rotate through the players.
                PlayerTarget t = v[(spawnTurn + i) % v.Count];
                if (t.Valid && (pass == 0 ? t.Fighting : t.Alive))
                {
                    // The next search starts after the chosen player.
                    spawnTurn = (spawnTurn + i + 1) % v.Count;
                    return t.Position;
                }
            }
        // Reached only when nobody is standing.
        return Local.Position;
    }
}
