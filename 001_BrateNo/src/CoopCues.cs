using System;
using System.Collections.Generic;
using System.Linq;
using VelraLia.Net;
using UnityEngine;

namespace BrateNo
{
	/// <summary>
	/// Lets a friend see what you fire, without sharing a scene.
	///
	/// <para>Weapon visuals are built by weapon objects that only exist in the game that
	/// simulates them, so a friend could not draw a teammate's attack directly.</para>
	///
	/// <para>Instead the teammate's own game announces each attack as a small note ("this
	/// weapon, at this level, fired here, pointing there") plus, when it hits, roughly where
	/// it landed. The friend's game builds its own copy of the visual and plays it on the
	/// decoy. Because the copy is built by the same code the owner uses, every weapon gets
	/// its own effect, and new weapons are covered without per-weapon network code.</para>
	///
	/// <para>It is cosmetic by construction. It spends nothing, waits on nothing, and
	/// nothing here touches the owner's weapons or the enemies they hit.</para>
	/// </summary>
	public static class CoopCues
	{
		/// <summary>Weapon-catalog indices for cues that are not weapon shots.</summary>
		public const byte Ability = 255;
		/// <summary>
		/// Both this and Ability sit at or above 254, so no catalog index is ever sent with these
		/// values.
		/// </summary>
		public const byte Unknown = 254;

		/// <summary>You have to be near someone to see them, and they see you. Beyond this
		/// the whole exchange is skipped.</summary>
		public const float Range = 60f;
		/// <summary>One cue packet carries at most this many entries; more are dropped.</summary>
		const int MaxPerBatch = 24;
		/// <summary>Above this new cues are dropped rather than queued, so the teammate's screen
		/// is free for their own projectiles, hit numbers, and pickups.</summary>
		const int MaxPending = 64;
		const float SendRate = 12f;
		const float SendBurst = 6f;
		const float HostRate = 18f;
		const float HostBurst = 10f;

		// ---- owner side -------------------------------------------------------

		static readonly List<Cue> outgoing = new List<Cue>();
		/// <summary>Relayed cues queued per receiver. Relaying waits for the next Flush instead of
		/// sending inline, so several teammates' cues land in one packet.</summary>
		static readonly List<Cue>[] relay = new List<Cue>[4];
		/// <summary>
		/// The local bucket starts full.
		/// </summary>
		static float tokens = SendBurst;
		static float tokenTime;

		static readonly Dictionary<Weapon, Track> tracks = new Dictionary<Weapon, Track>();
		static readonly Dictionary<Type, byte> sources = new Dictionary<Type, byte>();
		static readonly List<Weapon> scratchWeapons = new List<Weapon>();

		/// <summary>
		/// Runs before the first scene loads, so statics start empty even when the domain is not
		/// reloaded between play sessions.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			Unbind();
			outgoing.Clear();
			pending.Clear();
			for (int i = 0; i < relay.Length; i++)
			{
				if (relay[i] != null)
				{
					relay[i].Clear();
				}
			}
		}

		public static void Clear()
		{
			Unbind();
			outgoing.Clear();
			pending.Clear();
			for (int i = 0; i < relay.Length; i++)
			{
				if (relay[i] != null)
				{
					relay[i].Clear();
				}
				// Each host bucket starts full, so a sender's first burst after Clear gets
				// through.
				hostTokens[i] = HostBurst;
				hostTokenTime[i] = 0f;
			}
			tokens = SendBurst;
			CoopCueLooks.Clear();
		}

		/// <summary>Watch the local player's weapons. Each weapon is hooked once and stays hooked
		/// while it is in the kit, so the only bookkeeping needed is to subscribe a new one
		/// and release one that left the kit.</summary>
		static void Bind(Player p)
		{
			Unbind();
			bound = p;
			if (p == null)
			{
				return;
			}
			boundInventory = p.Weapons;
			if (boundInventory != null)
			{
				boundInventory.Changed += OnInventoryChanged;
				OnInventoryChanged();
			}
			boundKit = p.Kit;
			if (boundKit != null)
			{
				boundKit.AbilityUsed += OnAbility;
			}
			boundGuard = boundKit as CrossingGuardKit;
			if (boundGuard != null)
			{
				boundGuard.SignalChanged += OnSignal;
			}
		}

		static void Unbind()
		{
			if (boundInventory != null)
			{
				boundInventory.Changed -= OnInventoryChanged;
			}
			// Every tracked weapon is unhooked before the map is cleared. Otherwise its events
			// would keep calling into this class after a rebind.
			foreach (KeyValuePair<Weapon, Track> pair in tracks)
			{
				Unhook(pair.Key);
			}
			tracks.Clear();
			if (boundKit != null)
			{
				boundKit.AbilityUsed -= OnAbility;
			}
			if (boundGuard != null)
			{
				boundGuard.SignalChanged -= OnSignal;
			}
			bound = null;
			boundKit = null;
			boundInventory = null;
			boundGuard = null;
		}

		static void OnInventoryChanged()
		{
			if (boundInventory == null)
			{
				return;
			}
			foreach (Weapon w in boundInventory.Weapons)
			{
				if (w != null && !tracks.ContainsKey(w))
				{
					tracks[w] = new Track();
					w.Fired += OnFired;
					w.Hit += OnHit;
					TheHumWeapon hum = w as TheHumWeapon;
					if (hum != null)
					{
						hum.Stung += OnStung;
					}
				}
			}
			// Stale weapons are collected first and removed afterwards, because a Dictionary
			// cannot be changed while it is being enumerated.
			scratchWeapons.Clear();
			foreach (KeyValuePair<Weapon, Track> pair in tracks)
			{
				// A destroyed Unity weapon compares equal to null, so it is released here too.
				if (pair.Key == null || !boundInventory.Weapons.Contains(pair.Key))
				{
					scratchWeapons.Add(pair.Key);
				}
			}
			foreach (Weapon w in scratchWeapons)
			{
				Unhook(w);
				tracks.Remove(w);
			}
		}

		static void Unhook(Weapon w)
		{
			if (w == null)
			{
				return;
			}
			w.Fired -= OnFired;
			w.Hit -= OnHit;
			TheHumWeapon hum = w as TheHumWeapon;
			if (hum != null)
			{
				hum.Stung -= OnStung;
			}
		}

		/// <summary>The Hum's hive bees sting on their own, so each sting is announced as a hit
		/// of the Hum itself.</summary>
		static void OnStung(HiveBee bee, Enemy e, float damage)
		{
			// A sting is only announced while the Hum is still in the inventory.
			Weapon w = boundInventory != null ? boundInventory.Get(typeof(TheHumWeapon)) : null;
			if (w != null)
			{
				OnHit(w, e, damage, false);
			}
		}

		/// <summary>The catalog index is what crosses the wire rather than the type's own name:
		/// every client has the same catalog, so a byte is enough.</summary>
		static byte SourceOf(Type t)
		{
			byte v;
			if (sources.TryGetValue(t, out v))
			{
				return v;
			}
			int i = Array.FindIndex(WeaponCatalog.All, e => e.Type == t);
			// Indices 254 and up would collide with Unknown and Ability, so those weapons fall
			// back to Unknown. The result is cached per type, including the fallback, so the
			// catalog is searched once per type.
			v = i >= 0 && i < 254 ? (byte)i : Unknown;
			sources[t] = v;
			return v;
		}

		static float AreaOf(Weapon w)
		{
			return w.PlayerStats != null ? w.PlayerStats.Get(StatType.Area) : 1f;
		}

		static void OnFired(Weapon w)
		{
			Track t;
			if (!Coop.Active || w == null || bound == null || !tracks.TryGetValue(w, out t))
			{
				return;
			}
			// Some weapons send nothing when they fire.
			CoopCueLooks.Aim aim = CoopCueLooks.AimFor(w.GetType());
			if (aim.NoFire)
			{
				return;
			}
			// Once a weapon has been seen to fire, its hits are no longer announced.
			t.EverFired = true;
			float now = Time.unscaledTime;
			if (now < t.NextCue)
			{
				return;
			}
			t.NextCue = now + aim.Interval;
			t.Count++;

			Vector3 from = bound.Position;
			Vector3 to;
			// Point at the nearest enemy in range, or ahead of the player when there is none.
			Enemy near = AreaHits.Nearest(from, aim.Range, null);
			// With no enemy in range, the cue points 60% of the aim range ahead. For example, a
			// range of 10 puts the target 6 units in front of the player.
			to = near != null ? (aim.Ground ? near.FeetPosition : near.Position) : from + Facing() * aim.Range * 0.6f;

			// Alternates between 0 and 1 with each cue, for weapons that swap sides.
			byte variant = (byte)(t.Count & 1);
			// Team Spirit's variant instead says whether the mascot is feral.
			if (w is TeamSpiritWeapon)
			{
				MascotKit mk = boundKit as MascotKit;
				if (mk != null)
				{
					variant = (byte)(mk.Feral ? 1 : 0);
				}
			}
			Emit(SourceOf(w.GetType()), w.Level, variant, AreaOf(w), from, to);
		}

		static void OnHit(Weapon w, Enemy e, float damage, bool crit)
		{
			Track t;
			if (!Coop.Active || w == null || e == null || bound == null || !tracks.TryGetValue(w, out t))
			{
				return;
			}
			// A weapon that fires has already been announced at its target; the announcement
			// here only speaks for the ones that hit without that.
			if (t.EverFired)
			{
				return;
			}
			float now = Time.unscaledTime;
			if (now < t.NextCue)
			{
				return;
			}
			CoopCueLooks.Aim aim = CoopCueLooks.AimFor(w.GetType());
			if (aim.NoHits)
			{
				return;
			}
			// Hits run on their own interval.
			t.NextCue = now + aim.HitInterval;
			t.Count++;
			Emit(SourceOf(w.GetType()), w.Level, (byte)(t.Count & 1), AreaOf(w), bound.Position,
				aim.Ground ? e.FeetPosition : e.Position);
		}

		/// <summary>Crossing Guard's Stop and Go each send their own cue when the signal
		/// changes.</summary>
		static void OnSignal(CrossingGuardKit.Signal signal)
		{
			if (!Coop.Active || bound == null || signal == CrossingGuardKit.Signal.Walk ||
				boundInventory == null)
			{
				return;
			}
			RightOfWayWeapon w = boundInventory.Get(typeof(RightOfWayWeapon)) as RightOfWayWeapon;
			if (w == null)
			{
				return;
			}
			bool stop = signal == CrossingGuardKit.Signal.Stop;
			// The sigil's size is the radius over a fixed reference.
			float size = stop ? w.StopRadius / 7f : w.GoRadius / 6.5f;
			Emit(SourceOf(typeof(RightOfWayWeapon)), w.Level, (byte)(stop ? 0 : 1), size,
				bound.Position, bound.Position);
		}

		/// <summary>Each character's ability is announced on its own, since it does not pass
		/// through a weapon.</summary>
		static void OnAbility(Vector3 start)
		{
			if (!Coop.Active || bound == null)
			{
				return;
			}
			CharacterDefinition def = boundKit != null ? boundKit.Definition : null;
			Vector3 target = bound.Position;
			Vector3 facing = Facing();
			// If the player moved during the ability, it ends where they are now; otherwise the
			// character's own target is used.
			bool moved = (target - start).sqrMagnitude > 1f;
			// With no kit definition, an empty id is passed on as is.
			Vector3 to = moved ? target : CoopCueLooks.AbilityTarget(def != null ? def.Id : "", start, facing);
			float size = bound.Stats != null ? bound.Stats.Get(StatType.Area) : 1f;
			Emit(Ability, boundKit != null ? boundKit.AbilityLevel : 1, 0, size, start, to);
		}

		/// <summary>The player's flat aim direction, or world forward when it is zero.</summary>
		static Vector3 Facing()
		{
			Vector3 f = bound.Controller != null ? bound.Controller.AimDirection : bound.transform.forward;
			f.y = 0f;
			// The threshold keeps a near-zero aim from being normalized into noise.
			return f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
		}

		static void Emit(byte source, int level, byte variant, float size, Vector3 origin, Vector3 target)
		{
			CoopSession s = Coop.Session;
			if (s == null || !s.InRun || s.PlayerCount < 2)
			{
				return;
			}
			// Rate-limit what this game actually sends, independent of the host's per-sender
			// limit further down the path, so cues do not crowd out other traffic.
			float now = Time.unscaledTime;
			// Token bucket refilled at SendRate per second and capped at SendBurst. For example,
			// from 0 tokens, 0.25 s of quiet gives 3 tokens, and 1 s or more gives the full 6. A
			// cue that finds less than one token is dropped, not delayed.
			tokens = Mathf.Min(SendBurst, tokens + (now - tokenTime) * SendRate);
			tokenTime = now;
			if (tokens < 1f)
			{
				return;
			}
			tokens--;

			Cue c = new Cue
			{
				Player = (byte)s.LocalId,
				Source = source,
				Level = (byte)Mathf.Clamp(level, 0, 255),
				Variant = variant,
				Size = Mathf.Clamp(size, 0.25f, 7.9f),
				Origin = origin,
				Target = target
			};
			if (s.IsHost)
			{
				RelayFrom(s, c);
				return;
			}
			// A client keeps at most 24 cues per Flush. Extras are dropped. The host skips this
			// queue and relays at once.
			if (outgoing.Count < MaxPerBatch)
			{
				outgoing.Add(c);
			}
		}

		/// <summary>Queue a cue for every other connected player it is near, except the one who
		/// sent it. Sent on the next Flush rather than now, so a teammate's many cues share a
		/// packet.</summary>
		static void RelayFrom(CoopSession s, Cue cue)
		{
			foreach (CoopPlayer q in s.Players)
			{
				// Skips the local player, the sender, players with no peer or no known position
				// yet, and ids outside the four relay slots.
				if (!q.Local && q.Id != cue.Player && q.Peer >= 0 && q.HasState &&
					q.Id >= 0 && q.Id < relay.Length)
				{
					// Compared squared: 60 units is 3600.
					if ((q.State.Position - cue.Origin).sqrMagnitude <= Range * Range)
					{
						List<Cue> list = relay[q.Id] ?? (relay[q.Id] = new List<Cue>());
						// Each receiver's queue is capped at MaxPerBatch until the next Flush.
						// Later cues are dropped.
						if (list.Count < MaxPerBatch)
						{
							list.Add(cue);
						}
					}
				}
			}
		}

		/// <summary>Called from Coop.Flush, where positions travel too. Each teammate's relayed
		/// cues go in their own packet.</summary>
		public static void Flush(CoopSession s)
		{
			if (s.IsHost)
			{
				foreach (CoopPlayer q in s.Players)
				{
					if (!q.Local && q.Id >= 0 && q.Id < relay.Length)
					{
						List<Cue> list = relay[q.Id];
						if (list != null && list.Count > 0)
						{
							s.SendTo(q, CoopMsg.Cue, Pack(s, list), false);
							list.Clear();
						}
					}
				}
				return;
			}
			if (outgoing.Count > 0)
			{
				s.SendHost(CoopMsg.Cue, Pack(s, outgoing), false);
				outgoing.Clear();
			}
		}

		static NetWriter Pack(CoopSession s, List<Cue> cues)
		{
			NetWriter w = s.Begin();
			// The count fits in one byte because every list is capped at 24.
			w.U8((byte)cues.Count);
			foreach (Cue c in cues)
			{
				c.Write(w);
			}
			return w;
		}

		// ---- receiving --------------------------------------------------------

		/// <summary>The host validates and relays. It knows which peer each cue is from,
		/// so a client cannot claim to speak for someone else.</summary>
		public static void HostReceive(CoopPlayer from, NetReader r)
		{
			CoopSession s = Coop.Session;
			if (s == null || from == null || from.Id < 0 || from.Id >= relay.Length)
			{
				return;
			}
			int count = r.U8();
			float now = Time.unscaledTime;
			// Once the reader fails, the rest of the packet is ignored. Cues already read stay
			// scheduled.
			for (int i = 0; i < count && !r.Failed; i++)
			{
				Cue c = Cue.Read(r);
				if (r.Failed)
				{
					break;
				}
				// The host fills this in; what the sender said about themselves is not trusted.
				c.Player = (byte)from.Id;
				// A per-sender budget turns away the overflow rather than delaying everything
				// else the room sends.
				hostTokens[from.Id] = Mathf.Min(HostBurst, hostTokens[from.Id] + (now - hostTokenTime[from.Id]) * HostRate);
				hostTokenTime[from.Id] = now;
				if (hostTokens[from.Id] < 1f)
				{
					continue;
				}
				hostTokens[from.Id]--;
				if (!Plausible(c))
				{
					continue;
				}
				// The host draws the cue itself as well as relaying it.
				Schedule(c);
				RelayFrom(s, c);
			}
		}

		static readonly float[] hostTokens = new float[4];
		static readonly float[] hostTokenTime = new float[4];

		public static void ClientReceive(NetReader r)
		{
			CoopSession s = Coop.Session;
			if (s == null)
			{
				return;
			}
			int count = r.U8();
			for (int i = 0; i < count && !r.Failed; i++)
			{
				Cue c = Cue.Read(r);
				if (r.Failed)
				{
					break;
				}
				// One's own weapons are already on screen: played again here they would be
				// doubled.
				if (c.Player == s.LocalId || !Plausible(c))
				{
					continue;
				}
				Schedule(c);
			}
		}

		static bool Plausible(Cue c)
		{
			// Ability and Unknown sit above the catalogue but are valid sources too.
			return (c.Source < WeaponCatalog.All.Length || c.Source == Ability || c.Source == Unknown) && World.InBounds(c.Origin, -50f);
		}

		static void Schedule(Cue c)
		{
			// Above the cap new cues are dropped rather than queued.
			if (pending.Count >= MaxPending)
			{
				return;
			}
			Player me = Player.Instance;
			// Before the local player exists, the range check is skipped.
			if (me != null && (c.Origin - me.Position).sqrMagnitude > Range * Range)
			{
				return;
			}
			// Every accepted cue is held 0.12 s before it is drawn.
			pending.Add(new Due { At = Time.unscaledTime + 0.12f, Cue = c });
		}

		// ---- drawing ----------------------------------------------------------

		public struct Cue
		{
			public byte Player;
			public byte Source;
			public byte Level;
			public byte Variant;
			public float Size;
			public Vector3 Origin;
			public Vector3 Target;

			public void Write(NetWriter w)
			{
				w.U8(Player);
				w.U8(Source);
				w.U8(Level);
				w.U8(Variant);
				// Size goes over as a byte in 1/32 units. The clamp in Emit keeps it at 0.25 to
				// 7.9, which is 8 to 253 here, so it never saturates. For example, 1.5 becomes 48,
				// and Read turns that back into 1.5.
				w.U8((byte)Mathf.Clamp(Mathf.RoundToInt(Size * 32f), 0, 255));
				CoopWire.Pos(w, Origin);
				// The target travels as an offset from the origin, at most 31 units long.
				Vector3 offset = Target - Origin;
				// Compared squared to avoid a square root. A target 40 units away is pulled in
				// along the same direction to 31, so the far end of a long shot lands short on the
				// receiver.
				if (offset.sqrMagnitude > 31f * 31f)
				{
					offset = offset.normalized * 31f;
				}
				CoopWire.Vel(w, offset);
			}

			public static Cue Read(NetReader r)
			{
				Cue c = new Cue
				{
					Player = r.U8(),
					Source = r.U8(),
					Level = r.U8(),
					Variant = r.U8(),
					Size = r.U8() / 32f
				};
				c.Origin = CoopWire.Pos(r);
				// The target is rebuilt from the decoded origin plus the decoded offset, so both
				// ends share whatever rounding the wire applies.
				c.Target = c.Origin + CoopWire.Vel(r);
				return c;
			}
		}

		struct Due
		{
			public float At;
			public Cue Cue;
		}

		static readonly List<Due> pending = new List<Due>();
		static Player bound;
		static CharacterKit boundKit;
		static WeaponInventory boundInventory;
		static CrossingGuardKit boundGuard;

		/// <summary>Per-weapon cadence state for the local player's weapons.</summary>
		sealed class Track
		{
			public float NextCue;
			public bool EverFired;
			public int Count;
		}

		/// <summary>Draw due cues and let the drawing settle.</summary>
		public static void Tick()
		{
			CoopSession s = Coop.Session;
			if (s == null || !s.InRun)
			{
				return;
			}
			// Re-bind when the local player changes, and also when the player did not have
			// its kit yet the first time around.
			Player current = Player.Instance;
			// Bind runs again once the kit appears, because the first bind had no kit to hook
			// AbilityUsed on.
			if (current != bound || (bound != null && boundKit == null && bound.Kit != null))
			{
				Bind(current);
			}
			float now = Time.unscaledTime;
			// Every cue drawn this frame, plus the looks' own tick, runs inside one AttackFx
			// scope.
			using (AttackFx.Scope scope = AttackFx.Begin())
			{
				for (int i = 0; i < pending.Count; i++)
				{
					if (now < pending[i].At)
					{
						continue;
					}
					Cue c = pending[i].Cue;
					// Removing at i and stepping i back keeps the next entry from being skipped. A
					// due cue is removed even when it is then not drawn.
					pending.RemoveAt(i--);
					CoopAvatar a = s.Find(c.Player)?.Avatar;
					if (a == null || !a.gameObject.activeInHierarchy)
					{
						continue;   // left the game in the moment's gap
					}
					// A downed teammate's cues are thrown away, not postponed.
					if (a.Shown.IsDowned)
					{
						continue;
					}
					try
					{
						CoopCueLooks.Play(a, c);
					}
					catch (Exception ex)
					{
						// One weapon's effect faltering must not silence every other teammate's
						// cue, or break what the local game does with its own weapons.
						UnityEngine.Debug.LogWarning("[Co-op] Drawing a teammate's attack failed: " + ex.Message);
					}
				}
				CoopCueLooks.Tick();
			}
		}
	}
}
