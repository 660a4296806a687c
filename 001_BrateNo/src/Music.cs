using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace BrateNo
{
	/// <summary>
	/// Background music, mixed by hand in the audio callback.
	///
	/// A child AudioSource loops a short silent clip only so that Unity calls
	/// OnAudioFilterRead. That callback mixes finished <see cref="MusicTrack"/>s.
	/// A render thread uses <see cref="MusicSynth"/> to turn each <see cref="Score"/> into a track.
	/// Finished tracks are kept in a small cache.
	///
	/// The game state, the current zone, nearby bosses and the fight's intensity decide
	/// which score plays.
	/// </summary>
	public class Music : MonoBehaviour
	{
		public static Music Instance { get; private set; }
		public static string NowPlaying { get; private set; } = "";

		/// <summary>Fixed gain on top of the player's music volume.</summary>
		public const float MixLevel = 1.26f;	// roughly +2 dB
		/// <summary>RAM we are willing to spend on finished tracks.</summary>
		const long CacheBytes = 50331648L;

		// one deck per sounding track, so an outgoing track can fade out while the new one rises
		sealed class Deck
		{
			public MusicTrack track;
			public double position;         // frames, from the start of track.bed
			public float fade;              // 0..1, always glided toward target
			public float target;
			public float speed;             // fades per second
		}
		volatile Deck[] decks = new Deck[0];   // replaced, never edited - the audio thread copies the reference
		volatile float volumeTarget;
		volatile float combatTarget;
		volatile float muffleTarget;
		float volume;		// the gain actually heard, smoothed
		float combat;
		float muffle;
		float lowL, lowR;	// the pause muffle's little one-pole lowpass
		volatile int outputRate = 48000;

		AudioSource carrier;		// keeps OnAudioFilterRead alive
		MusicTrack current;
		string wanted;				// null or a score name
		string candidate;
		float candidateSince;
		// where a track stopped, so the next visit to it carries on from there
		readonly Dictionary<string, double> resume = new Dictionary<string, double>();
		readonly List<Enemy> near = new List<Enemy>();
		float nextScan, nextMenuCheck;
		bool menuUp;
		GameManager run;			// the run these resume positions belong to
		Enemy warden;				// a nearby warden boss, kept until it dies or is left behind

		// ----- render thread --------------------------------------------------------------
		static readonly object gate = new object();
		static readonly List<Score> jobs = new List<Score>();					// pending renders, newest last
		static readonly List<MusicTrack> finished = new List<MusicTrack>();
		static readonly List<string> failures = new List<string>();
		static readonly Dictionary<string, MusicTrack> cache = new Dictionary<string, MusicTrack>();
		static readonly List<string> recent = new List<string>();				// oldest first, for eviction
		static readonly HashSet<string> pending = new HashSet<string>();		// in the queue or rendering
		static readonly HashSet<string> broken = new HashSet<string>();			// failed once; not retried every frame
		static Thread worker;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			lock (gate)
			{
				jobs.Clear();
				finished.Clear();
				failures.Clear();
			}
			cache.Clear();
			recent.Clear();
			pending.Clear();
			broken.Clear();
			Instance = null;
			NowPlaying = "";
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Boot()
		{
			if (Application.isBatchMode || Instance != null) { return; }
			GameObject go = new GameObject("Music (persistent)");
			DontDestroyOnLoad(go);
			go.AddComponent<Music>();
		}

		// ----- worker ---------------------------------------------------------------------
		static void Request(Score score)
		{
			// Runs on the main thread only; cache and broken are read here without the lock.
			if (score == null || cache.ContainsKey(score.name) || broken.Contains(score.name)) { return; }
			lock (gate)
			{
				// A score being rendered right now is pending but no longer queued; it is left alone.
				if (pending.Contains(score.name) && !jobs.Exists(j => j.name == score.name)) { return; }
				// Re-adding moves a repeated request to the end, where the worker takes it next.
				jobs.Remove(score);		// the newest request is rendered first
				jobs.Add(score);
				pending.Add(score.name);
				Monitor.Pulse(gate);
			}
			// Started lazily on the first request; a background thread does not hold the process
			// open on exit.
			if (worker == null || !worker.IsAlive)
			{
				worker = new Thread(Work) { IsBackground = true, Name = "Music render", Priority = System.Threading.ThreadPriority.BelowNormal };
				worker.Start();
			}
		}

		static void Work()
		{
			MusicSynth synth = new MusicSynth();
			while (true)
			{
				Score score;
				lock (gate)
				{
					// Wait releases the gate while sleeping; the loop guards against wakeups with
					// nothing queued.
					while (jobs.Count == 0) { Monitor.Wait(gate); }
					score = jobs[jobs.Count - 1];
					jobs.RemoveAt(jobs.Count - 1);
				}
				try
				{
					MusicTrack track = synth.Render(score);
					lock (gate) { finished.Add(track); }
				}
				catch (Exception e)
				{
					// The name comes first so Collect can split it back off at the first colon; a
					// score name containing a colon would be cut short there.
					lock (gate) { failures.Add(score.name + ": " + e); }
				}
			}
		}

		/// <summary>Main thread: takes in finished renders and evicts old tracks over the budget.</summary>
		void Collect()
		{
			lock (gate)
			{
				foreach (MusicTrack t in finished)
				{
					cache[t.name] = t;
					pending.Remove(t.name);
					Touch(t.name);
				}
				finished.Clear();
				foreach (string f in failures)
				{
					string failed = f.Substring(0, f.IndexOf(':'));
					pending.Remove(failed);
					broken.Add(failed);
					Debug.LogError("[Music] Couldn't render " + f);
				}
				failures.Clear();
			}

			long total = 0;
			foreach (MusicTrack t in cache.Values) { total += t.Bytes; }
			// Evicts oldest-first until under budget, skipping any track still on a deck. If every
			// cached track is playing the cache may stay over the budget.
			for (int i = 0; i < recent.Count && total > CacheBytes; i++)
			{
				string name = recent[i];
				if (cache.TryGetValue(name, out MusicTrack t) && !OnDeck(t))
				{
					cache.Remove(name);
					// Step back so the entry that slides into slot i is not skipped.
					recent.RemoveAt(i--);
					total -= t.Bytes;
				}
			}
		}

		static void Touch(string name)	// most recent at the end
		{
			recent.Remove(name);
			recent.Add(name);
		}

		// ----- audio thread ---------------------------------------------------------------
		//
		// Fades are in seconds, so the device's output rate does not matter. The main thread
		// picks the target levels. This thread only moves the heard levels toward them.
		void OnAudioFilterRead(float[] data, int channels)
		{
			// Read the volatile field once; the main thread swaps in whole new arrays, so this
			// copy stays consistent for the whole buffer.
			Deck[] snapshot = decks;
			int frames = data.Length / channels;
			Array.Clear(data, 0, data.Length);
			if (snapshot.Length == 0 || frames == 0) { return; }

			// Buffer length in seconds, so glide rates below are per second. E.g. 1024 frames at
			// 48000 Hz is about 0.021 s.
			float dt = frames / (float)outputRate;
			float volFrom = volume;
			float volTo = Approach(volume, volumeTarget, dt * 1.5f);

			float combatGoal = combatTarget;
			float combatFrom = combat;
			// Rising by 0.6 per second, a silent-to-full swell takes about 1.7 s; the release at
			// 0.15 takes about 6.7 s.
			float combatTo = Approach(combat, combatGoal, dt * (combatGoal > combat ? 0.6f : 0.15f));	// swells fast, releases slowly

			float muffleFrom = muffle;
			float muffleTo = Approach(muffle, muffleTarget, dt * 2.5f);

			volume = volTo;
			combat = combatTo;
			muffle = muffleTo;

			foreach (Deck deck in snapshot)
			{
				MusicTrack track = deck.track;
				if (track == null) { continue; }
				float f0 = deck.fade;
				float f1 = Approach(deck.fade, deck.target, dt * deck.speed);
				deck.fade = f1;
				// A deck silent at both ends of the buffer is skipped and its position is not
				// advanced, so it holds where it stopped.
				if (f0 <= 0f && f1 <= 0f) { continue; }

				// read speed: 1 when the track's rate matches the device's
				double rate = track.rate / (double)outputRate;
				double p = deck.position;
				short[] bed = track.bed;
				short[] comb = track.combat;
				int tf = track.frames;

				for (int n = 0; n < frames; n++)
				{
					// k runs 0..1 across the buffer so fades, volume and combat level ramp per
					// frame instead of stepping once per callback, which would zipper.
					float k = (float)n / frames;
					int i0 = (int)p;
					// The wrap to frame 0 only matches the read-speed loop wrap below, so a track
					// whose end does not meet its start clicks here; i0 is always below tf because
					// p is folded back each frame.
					int i1 = i0 + 1 == tf ? 0 : i0 + 1;	// the loop is built to meet itself
					float frac = (float)(p - i0);

					float fade = f0 + (f1 - f0) * k;
					// Smoothstep on the linear fade gives an S-curve crossfade; 1/32768 scales
					// 16-bit samples to -1..1.
					float g = fade * fade * (3f - 2f * fade)
						* (volFrom + (volTo - volFrom) * k) * (1f / 32768f);
					// The combat stem is added on top of the bed, never crossfaded against it, so
					// at sep 1 both sound at full level.
					float sep = combatFrom + (combatTo - combatFrom) * k;	// 0 bed only .. 1 full combat stem

					float l0 = bed[2 * i0] + sep * comb[2 * i0];
					float r0 = bed[2 * i0 + 1] + sep * comb[2 * i0 + 1];
					float l1 = bed[2 * i1] + sep * comb[2 * i1];
					float r1 = bed[2 * i1 + 1] + sep * comb[2 * i1 + 1];
					float l = (l0 + (l1 - l0) * frac) * g;
					float r = (r0 + (r1 - r0) * frac) * g;

					// Mono output folds the stereo pair at half level; with more than two channels
					// only the first two get music.
					if (channels == 1) { data[n] += 0.5f * (l + r); }
					else
					{
						data[n * channels] += l;
						data[n * channels + 1] += r;
					}

					p += rate;
					// A single subtraction suffices because rate is far below tf; p stays in
					// 0..tf.
					if (p >= tf) { p -= tf; }
				}
				deck.position = p;
			}

			// while the pause menu is up the mix rolls off above 700 Hz; the soft ceiling
			// comes after the filter
			float cutoffNow = Mathf.Lerp(20000f, 700f, muffleFrom);
			float cutoffToward = Mathf.Lerp(20000f, 700f, muffleTo);
			for (int n = 0; n < frames; n++)
			{
				float k = (float)n / frames;
				// One-pole lowpass coefficient, recomputed per frame as the cutoff glides. At
				// 48000 Hz and 700 Hz, a is about 0.087; at 20000 Hz it is about 0.93, so the
				// filter is near transparent when not muffled.
				float a = 1f - Mathf.Exp(-2f * Mathf.PI * (cutoffNow + (cutoffToward - cutoffNow) * k) / outputRate);
				int o = n * channels;
				// The filter state runs even when unmuffled so a later muffle starts from the real
				// signal without a jump.
				lowL += a * (data[o] - lowL);
				data[o] = Ceiling(lowL);
				if (channels > 1)
				{
					lowR += a * (data[o + 1] - lowR);
					data[o + 1] = Ceiling(lowR);
				}
			}
		}

		static float Approach(float from, float to, float maxStep)
		{
			if (from < to) { return Mathf.Min(to, from + maxStep); }
			return Mathf.Max(to, from - maxStep);
		}

		/// <summary>Soft ceiling: linear up to 0.8, then a tanh knee toward full scale.</summary>
		static float Ceiling(float x)
		{
			const float knee = 0.8f;
			float m = x < 0f ? -x : x;
			if (m <= knee) { return x; }
			// Above the knee, tanh maps any magnitude into 0.8..1.0, so output never reaches full
			// scale. E.g. 1.0 in gives about 0.95.
			float y = knee + (1f - knee) * (float)Math.Tanh((m - knee) / (1f - knee));
			return x < 0f ? -y : y;
		}

		// ----- main thread ------------------------------------------------------------------
		void Awake()
		{
			if (Instance != null && Instance != this)
			{
				Destroy(gameObject);
				return;
			}
			Instance = this;
			// Floor of 8000 keeps the rate nonzero and plausible for the division in the audio
			// callback.
			outputRate = Mathf.Max(8000, AudioSettings.outputSampleRate);
			AudioSettings.OnAudioConfigurationChanged += OnAudioChanged;

			carrier = gameObject.AddComponent<AudioSource>();
			// 1024 frames of a never-filled clip: only silence, so the output is just what the
			// filter writes.
			carrier.clip = AudioClip.Create("Music carrier", 1024, 1, outputRate, false);
			carrier.loop = true;
			carrier.spatialBlend = 0f;
			carrier.priority = 0;									// highest priority, so it is never culled
			carrier.playOnAwake = false;
			carrier.Play();

			// Start rendering the first region's opening zone and the menu theme right away.
			Request(MusicLibrary.ForZone("keep", "THE GALLOWS ROAD"));
			Request(MusicLibrary.Get("VELRALIA"));
		}

		void OnDestroy()
		{
			AudioSettings.OnAudioConfigurationChanged -= OnAudioChanged;
			if (Instance == this) { Instance = null; }
		}

		void OnAudioChanged(bool deviceWasChanged)
		{
			outputRate = Mathf.Max(8000, AudioSettings.outputSampleRate);
			if (carrier != null && !carrier.isPlaying) { carrier.Play(); }	// the rebuild can stop a Play() issued on the old graph
		}

		void Update()
		{
			Collect();
			MasterLimiter.Ensure();								// the output ceiling
			// Restarted unless the listener is globally paused, in which case Play would be
			// stopped again.
			if (carrier != null && !carrier.isPlaying && !AudioListener.pause) { carrier.Play(); }

			Choose(out Score next, out bool urgent, out float fade, out float duck, out float muffled, out float intensity);
			volumeTarget = GameSettings.MusicGain * MixLevel * duck;
			muffleTarget = muffled;
			combatTarget = intensity;

			// What the run *wants* right now, and how firmly.
			string want = next != null ? next.name : null;
			// Time starts when a new want first appears; a value that keeps flickering never gets
			// past 1.2 s.
			if (want != candidate)
			{
				candidate = want;
				candidateSince = Time.unscaledTime;
			}
			if (want != null && want != wanted)
			{
				// An urgent change is taken at once; any other has to hold for 1.2 seconds
				// first, so a passing change does not swap the song.
				bool deliberate = urgent || (Time.unscaledTime - candidateSince) > 1.2f;
				if (deliberate) { wanted = want; }
			}
			// With nothing wanted yet, the current decks keep playing unchanged.
			if (wanted == null) { return; }

			Score score = MusicLibrary.Get(wanted);
			if (score == null) { return; }

			if (cache.TryGetValue(score.name, out MusicTrack track))
			{
				Touch(score.name);
				if (track != current) { Play(track, fade); }
			}
			else
			{
				Request(score);
				// Nothing has to stop: whatever is on keeps playing until the score is in.
			}
			NowPlaying = current != null ? current.name : "";
			Retire();
		}

		// ----- choosing the score -----------------------------------------------------------

		void Choose(out Score score, out bool urgent, out float fade, out float duck, out float muffled, out float intensity)
		{
			score = null; urgent = false; fade = 3f; duck = 1f; muffled = 0f;
			intensity = combat;

			GameManager g = GameManager.Instance;
			StageDirector d = StageDirector.Current;
			// Compared by reference: a new GameManager instance counts as a new run, including
			// going to null.
			if (g != run)
			{
				run = g;		// a new run: forget where each score stopped
				resume.Clear();
				warden = null;
			}

			if (g == null || d == null)
			{
				// Outside a run. Poll at a modest rate; FindAnyObjectByType
				// is not a per-frame call.
				if (Time.unscaledTime > nextMenuCheck)
				{
					nextMenuCheck = Time.unscaledTime + 0.5f;
					menuUp = FindAnyObjectByType<MainMenu>() != null;
				}
				if (menuUp)
				{
					score = MusicLibrary.Get("VELRALIA");
					urgent = true;
					fade = 2f;
					intensity = 0f;
				}
				return;
			}

			RegionDefinition station = CampaignDefinition.ForStage(d.stage);

			switch (g.State)
			{
				case GameState.GameOver:
					score = MusicLibrary.Get("REQUIEM"); urgent = true; fade = 1.5f; intensity = 0f;
					return;
				case GameState.Victory:
					score = MusicLibrary.Get("VELRALIA"); urgent = true; fade = 3f; intensity = 0f;
					return;
				case GameState.Shopping:
					score = MusicLibrary.Get("THE WIZARD'S WARES"); urgent = true; fade = 1f; intensity = 0f;
					return;
				case GameState.Paused:
					duck = 0.55f; muffled = 1f;
					break;
				case GameState.LevelUp:
					duck = 0.7f;
					break;
				case GameState.Jackpot:
					duck = 0.3f;
					break;
			}
			duck = duck * DragonEvent.MusicDuck;

			// How busy the fight is. Only worth asking while the game is being played.
			if (g.IsPlaying && Time.unscaledTime > nextScan)
			{
				nextScan = Time.unscaledTime + 0.25f;
				Scan(out intensity);
			}
			else intensity = combatTarget;

			// A boss phase plays the region's boss piece.
			if (d.Phase == CampaignPhase.Boss)
			{
				score = MusicLibrary.Boss(station.id);
				urgent = true; fade = 1.5f; intensity = 1f;
				return;
			}
			if (warden != null && warden.IsAlive && warden.IsWarden)
			{
				// A living warden boss nearby plays the boss piece of its home region.
				score = MusicLibrary.Boss(HomeRegion(warden));
				urgent = true; fade = 1.5f; intensity = 1f;
				return;
			}
			if (d is OpenStageDirector open && open.ActiveLair != null && open.ActiveLair.PlayerInArena)
			{
				// Entering an active boss lair on the open map plays that lair's boss piece.
				score = MusicLibrary.Boss(open.ActiveLair.HomeRegion);
				urgent = true; fade = 1.5f; intensity = 1f;
				return;
			}

			// Otherwise the zone the player is in picks the piece.
			string zone = d.ZoneName;
			// The player zone is used only when the director reports no zone name and has zones.
			if (string.IsNullOrEmpty(zone) && d.zones.Count > 0)
			{
				zone = d.PlayerZone.name;
			}
			score = MusicLibrary.ForZone(station.id, zone);
			fade = 3.5f;

			if (d.SealEventRunning) { intensity = 1f; }
		}

		/// <summary>How busy the player's fight is, and which warden boss is close by.</summary>
		void Scan(out float intensity)
		{
			intensity = 0f;
			Player player = Player.Instance;
			if (player == null) { return; }
			Vector3 at = player.Position;
			EnemyRegistry.Query(at, 18f, near, true);

			int pressing = 0;
			float rank = 0f;
			foreach (Enemy e in near)
			{
				if (e.Dormant || e.IsPuppet) { continue; }
				pressing++;
				if (e.IsBoss || e.IsElite) { rank = Mathf.Max(rank, e.IsBoss ? 1f : 0.5f); }
			}

			// Intensity starts rising past three close hostiles and is full at seventeen.
			// A nearby elite or boss counts for at least half or full intensity.
			intensity = Mathf.Clamp01(Mathf.Max((pressing - 3) / 14f, rank));

			// Keep the warden until it dies, stops being a warden or is left far behind.
			if (warden != null && (!warden.IsAlive || !warden.IsWarden || (warden.Position - at).sqrMagnitude > 45f * 45f))
			{
				warden = null;
			}
			if (warden == null)
			{
				EnemyRegistry.Query(at, 28f, near, true);
				foreach (Enemy e in near)
				{
					if (e.IsBoss && e.IsWarden && !e.Dormant) { warden = e; break; }
				}
			}
		}

		static string HomeRegion(Enemy e)
		{
			EnemyModel model = e.Definition != null ? e.Definition.model : default(EnemyModel);
			foreach (RegionDefinition r in CampaignDefinition.Regions)
			{
				if (r.boss == model) { return r.id; }
			}
			// With no matching region the first region's id is used.
			return "keep";
		}

		void Play(MusicTrack track, float fadeSeconds)
		{
			Deck[] old = decks;
			List<Deck> next = new List<Deck>();

			// fadeSeconds is turned into fades per second; the 0.1 s floor caps the rate at 10.
			float rate = 1f / Mathf.Max(0.1f, fadeSeconds);
			foreach (Deck d in old)
			{
				// Every other deck, including ones already fading out, is sent toward silence at
				// the new rate.
				if (d.track != track) { d.target = 0f; d.speed = rate; next.Add(d); }
			}
			// Reuse the deck already holding this track, or start a new one where the track
			// last stopped.
			Deck use = null;
			foreach (Deck d in old) { if (d.track == track) { use = d; } }
			if (use == null)
			{
				// A new deck rises from silence; a reused one keeps its fade and position, so a
				// track half faded out comes back without restarting.
				use = new Deck { track = track, fade = 0f };
				if (resume.TryGetValue(track.name, out double at))
				{
					// The stored position is folded into range in case the track was re-rendered
					// with a different length.
					use.position = at % track.frames;
				}
			}
			use.target = 1f;
			use.speed = rate;
			next.Add(use);

			decks = next.ToArray();
			current = track;
		}

		/// <summary>Drops decks that have faded out, remembering where each track stopped.</summary>
		void Retire()
		{
			Deck[] old = decks;
			bool done = false;
			// Cheap check first so the array is only rebuilt when a deck has fully faded.
			foreach (Deck d in old) { if (d.target <= 0f && d.fade <= 0f) { done = true; break; } }
			if (!done) { return; }

			// rebuilt, never edited in place: the audio thread may be reading either array
			List<Deck> next = new List<Deck>();
			foreach (Deck d in old)
			{
				// The resume position is stored only when the deck is dropped, so it holds where
				// the fade ended.
				if (d.target <= 0f && d.fade <= 0f) { resume[d.track.name] = d.position; }
				else { next.Add(d); }
			}
			decks = next.ToArray();
		}

		static bool OnDeck(MusicTrack t)
		{
			if (Instance == null) { return false; }
			// Reads the deck array of the single instance; a track held only by a stale array in
			// the audio thread is not seen here.
			foreach (Deck d in Instance.decks) { if (d.track == t) { return true; } }
			return false;
		}
	}
}
