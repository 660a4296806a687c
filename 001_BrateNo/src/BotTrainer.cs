using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using VelraLia.Net;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Keeps a copy of the brain improving while you play: one island, its own champion,
    /// its own working folder, and its own status file for the round it is training.
    /// </summary>
    public class BotTrainer
    {
        // ------------------------------------------------------------- candidates ---

        public class Candidate
        {
            public BotGenome Genome;
            public string Role;                 // champion / contender / migrant / gradient / mutant
            public float[] Fit;                 // combined score, one per map
            public float[] Minutes;             // minutes alive (capped)
            public bool[] Valid;
            public bool[] Done;
        }

        public class Item
        {
            public CharacterDefinition Hero;
            public int Seed;
        }

        public class Generation
        {
            public int Number;
            public float CapMinutes;            // run-length cap for this round's maps
            public readonly List<Candidate> Candidates = new List<Candidate>();
            public readonly List<Item> Items = new List<Item>();
            public DateTime Started;
            public int RunsDone;
            public int Invalid;
        }

        // ------------------------------------------------ one island's own working folder ---

        public readonly TrainState S;
        private readonly BotConfig cfg;
        public readonly string Dir;                 // the shared training folder
        public readonly string IslandDir;           // this island's own state, brains and benchmark runs
        private readonly string statePath;
        public readonly DateTime Deadline;
        private readonly System.Random rng;
        private readonly DateTime sessionStart = DateTime.Now;      // when this trainer was created
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private const float SigmaMin = 0.12f, SigmaMax = 0.35f;

        private BotTrainer(BotConfig config, TrainState state, string dir)
        {
            cfg = config; S = state; Dir = dir;
            IslandDir = Path.Combine(dir, "island-" + state.island);
            statePath = Path.Combine(IslandDir, "state.json");
            Deadline = cfg.TrainUntil;
            // The stream depends on the seed, the island and the generation, so resuming at the
            // same generation replays the same mutant seeds, and two islands never share a stream.
            rng = new System.Random(cfg.Seed * 31 + state.island * 977 + state.generation * 7);
        }

        /// <summary>
        /// Opens this island's copy of the shared folder: its own state, its own champion and its own
        /// benchmark record, so the other islands can never overwrite them.
        /// </summary>
        public static BotTrainer Open(BotConfig cfg)
        {
            string root = cfg.TrainDir;
            string mine = Path.Combine(root, "island-" + cfg.Island);
            Directory.CreateDirectory(mine);
            Directory.CreateDirectory(Path.Combine(root, "data"));

            string path = Path.Combine(mine, "state.json");
            TrainState s = null;
            foreach (string f in new[] { path, path + ".bak" })
            {
                // A read that throws is treated like a missing file, so the loop goes on to
                // state.json.bak, which WriteAtomic leaves behind on every replace.
                try { s = ReadState(f); } catch (Exception e) { Debug.LogWarning("[Train] Couldn't read " + f + " (" + e.Message + ")."); s = null; }
                if (s != null)
                {
                    // Genes are brought back into range after loading, because a state file edited
                    // by hand or written by another build can hold values outside it.
                    s.champion.Clamped(); s.contender.Clamped();
                    s.log.Add(Now() + " resumed at generation " + s.generation + (f == path ? "" : " from the backup (state.json was unreadable)"));
                    break;
                }
            }
            if (s == null && File.Exists(path)) Debug.LogWarning("[Train] " + path + " and its backup are unreadable; starting fresh.");
            if (s == null)
            {
                s = new TrainState { island = cfg.Island, started = Now() };
                var start = !string.IsNullOrEmpty(cfg.BrainPath) && File.Exists(cfg.BrainPath)
                    ? BotGenome.Load(cfg.BrainPath) : new BotGenome();
                // A brain loaded from cfg.BrainPath that still carries the default name but
                // differs from the default genome is renamed, so the log and the benchmarks never
                // confuse it with the real default.
                if (start.name == "default" && !start.SameAs(new BotGenome())) start.name = "start";
                s.champion = start.Clone(); s.start = start.Clone();
                s.log.Add(Now() + " island " + cfg.Island + " started from " + (start.SameAs(new BotGenome()) ? "the default brain" : "'" + start.name + "' (" + cfg.BrainPath + ")"));
            }
            // The configured island always wins over whatever number the file carries, so a state
            // folder copied from another island is filed under this one.
            s.island = cfg.Island;
            var t = new BotTrainer(cfg, s, root);
            // This only runs while the readout is empty, so earlier runs are never filed twice.
            if (s.heroRuns.Count == 0) t.BackfillHeroRuns();
            return t;
        }

        /// <summary>
        /// Files this island's earlier runs (its past rounds and its benchmarks) into the all-runs balance
        /// readout, by reading their runs.csv back, so the readout covers every run it has played rather
        /// than only the ones played since the readout existed.
        /// </summary>
        private void BackfillHeroRuns()
        {
            int added = 0;
            try
            {
                foreach (string dir in Directory.GetDirectories(IslandDir))
                {
                    string tag = Path.GetFileName(dir);
                    string csv = Path.Combine(dir, "runs.csv");
                    if (!File.Exists(csv)) continue;
                    float cap;
                    // Benchmark folders always used the benchmark cap. A round folder such as
                    // "gen-012" parses to 12 and takes that round's cap from history; a round
                    // missing from history is skipped, because its cap is unknown.
                    if (tag.StartsWith("bench-")) cap = cfg.TrainBenchCap;
                    else if (tag.StartsWith("gen-") && int.TryParse(tag.Substring(4), out int gn))
                    {
                        TrainGen tg = S.history.Find(h => h.gen == gn);
                        if (tg == null) continue;
                        cap = tg.cap;
                    }
                    else continue;

                    string[] lines = File.ReadAllLines(csv);
                    // A file holding only the header, or nothing at all, has no runs to file.
                    if (lines.Length < 2) continue;
                    // Index the columns by their header, so this still reads the earlier, shorter runs.csv.
                    List<string> head = new List<string>(SplitCsv(lines[0]));
                    int iChar = head.IndexOf("character"), rRes = head.IndexOf("result"), rSim = head.IndexOf("sim_s"),
                        rLvl = head.IndexOf("level"), rKil = head.IndexOf("killed_by");
                    // Level and killer are optional columns; without character, result or sim time
                    // a row can't be scored, so the whole file is skipped.
                    if (iChar < 0 || rRes < 0 || rSim < 0) continue;
                    for (int li = 1; li < lines.Length; li++)
                    {
                        string[] f = SplitCsv(lines[li]);
                        // A row shorter than the furthest required column is skipped rather than
                        // indexed out of range.
                        if (f.Length <= Mathf.Max(iChar, rRes, rSim)) continue;
                        BotRun r = new BotRun { Result = f[rRes], Character = f[iChar] };
                        if (!IsValid(r)) continue;
                        // Characters that are no longer in the roster are dropped, because their
                        // runs have nowhere to be filed.
                        CharacterDefinition ch = Array.Find(CharacterRoster.All, c => c.Name == f[iChar]);
                        if (ch == null) continue;
                        float.TryParse(f[rSim], NumberStyles.Float, Inv, out r.SimSeconds);
                        if (rLvl >= 0 && rLvl < f.Length) int.TryParse(f[rLvl], out r.Level);
                        if (rKil >= 0 && rKil < f.Length) r.KilledBy = f[rKil];
                        // Progress is passed as 0 because runs.csv has no column for it, so
                        // backfilled runs add minutes and levels but no progress.
                        AddHeroRun(ch, r, Mathf.Min(r.SimSeconds / 60f, cap), cap, 0f);
                        added++;
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[Train] Couldn't backfill the hero runs: " + e.Message); }
            if (added > 0) S.log.Add(Now() + " filed " + added + " earlier runs into the all-runs balance readout");
        }

        /// <summary>Splits one line of a CSV the way runs.csv is written: quoted fields keep their commas, and a doubled quote is a literal one.</summary>
        private static string[] SplitCsv(string line)
        {
            List<string> parts = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    // Inside quotes, "" is one literal quote, and i is advanced past the second
                    // quote character.
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else cur.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { parts.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(c);
            }
            // The last field has no trailing comma, so it is added here; an empty line yields one
            // empty field.
            parts.Add(cur.ToString());
            return parts.ToArray();
        }

        public bool OutOfTime { get { return DateTime.Now >= Deadline; } }
        public bool StopRequested { get { return File.Exists(Path.Combine(Dir, "stop")); } }
        public double MinutesLeft { get { return (Deadline - DateTime.Now).TotalMinutes; } }

        // ------------------------------------------------------------ planning -----

        /// <summary>
        /// The next round: the champion, a current contender if there is one, (about one round in two)
        /// a neighbour's champion from another island, a step along the measured gradient, and mutants
        /// of the champion.  Every candidate runs the same maps with the same seeds, so the comparison is fair.
        /// </summary>
        public Generation NextGeneration()
        {
            // A hand edit of the log, or an old state.json, can carry a budget this trainer could never
            // have written itself.  Clamp once, here, rather than trusting every reader to remember.
            S.cap = Mathf.Clamp(S.cap, cfg.TrainMinCap, cfg.TrainMaxCap);
            // Clamping sigma as well keeps both the mutation size and the gradient step size
            // within SigmaMin..SigmaMax.
            S.sigma = Mathf.Clamp(S.sigma, SigmaMin, SigmaMax);
            Generation g = new Generation { Number = S.generation + 1, CapMinutes = S.cap, Started = DateTime.Now };

            // A different slice of the roster every round, and folded into the seeds, so over time every
            // character meets many different maps rather than always the same ones.
            List<CharacterDefinition> all = cfg.Characters;
            int per = Mathf.Max(2, cfg.TrainItems);
            // The slice starting point for round 3 of island 1 with 4 maps per round is (2*4 + 5)
            // % count, so successive rounds walk through the roster and islands start at different
            // places.
            int offset = ((g.Number - 1) * per + S.island * 5) % all.Count;
            for (int i = 0; i < per; i++)
            {
                // The primes keep seeds apart across islands, rounds and slots. A seed of 0 is
                // replaced by 1 on the next line.
                int seed = cfg.Seed + S.island * 100003 + g.Number * 1009 + i * 7919;   // per-island and per-round
                g.Items.Add(new Item { Hero = all[(offset + i) % all.Count], Seed = seed == 0 ? 1 : seed });
            }

            Add(g, S.champion, "champion");
            if (S.hasContender) Add(g, S.contender, "contender");
            BotGenome migrant = PickMigrant();
            if (migrant != null) Add(g, migrant, "migrant");
            // Where the estimate of the gradient says to step, one candidate for it, so a
            // good direction is tested the round after it has been found rather than picked at random.
            BotGenome smart = GradientBrain(g.Number);
            // The gradient brain is added only when at least one slot stays free, so every round
            // keeps at least one mutant.
            if (smart != null && g.Candidates.Count < Mathf.Max(3, cfg.TrainPopulation) - 1) Add(g, smart, "gradient");

            // Fill the rest of the population with mirrored pairs of mutants of the champion.
            int want = Mathf.Max(3, cfg.TrainPopulation);
            int created = 0;
            while (g.Candidates.Count < want)
            {
                int seed = rng.Next();
                // Each mutant pair changes between 2 and 5 genes.
                int count = 2 + rng.Next(4);
                string idea = "i" + S.island + "g" + g.Number + "m" + created;
                // Both halves of a pair use the same seed, so they move the same genes by the same
                // amounts in opposite directions (+1 and -1). Comparing the two separates a gene's
                // effect from the luck of the maps.
                Add(g, S.champion.Mutant(new System.Random(seed), S.sigma, count, 1f, idea + "+"), "mutant");
                // If the population is odd, the last pair is left with only its + half.
                if (g.Candidates.Count < want) Add(g, S.champion.Mutant(new System.Random(seed), S.sigma, count, -1f, idea + "-"), "mutant");
                created++;
            }

            S.status = "generation " + g.Number + ": " + g.Candidates.Count + " brains x " + g.Items.Count + " maps";
            return g;
        }

        /// <summary>
        /// Every candidate here ran the same maps with the same seeds, so the gap between a mutant's
        /// score and the round's champion's, per gene that moved, is a comparison between two brains on
        /// the same maps, which is what an estimate of the gradient is built from.
        /// </summary>
        private void Accumulate(Generation g)
        {
            var genes = BotGenome.Genes;
            Pad(S.gradSum, genes.Length); Pad(S.gradSq, genes.Length); Pad(S.gradMove, genes.Length);
            while (S.gradCount.Count < genes.Length) S.gradCount.Add(0);
            // The champion is always candidate 0, because NextGeneration adds it first.
            Candidate champ = g.Candidates[0];
            for (int c = 1; c < g.Candidates.Count; c++)
            {
                Candidate k = g.Candidates[c];
                // Only mutants and the gradient brain are steps taken from the current champion;
                // the contender and the migrant are not, so their differences would not measure
                // local effects.
                if (k.Role != "mutant" && k.Role != "gradient") continue;
                for (int i = 0; i < g.Items.Count; i++)
                {
                    if (!k.Valid[i] || !champ.Valid[i]) continue;
                    float diff = k.Fit[i] - champ.Fit[i];
                    for (int j = 0; j < genes.Length; j++)
                    {
                        // Each move is scaled by the gene's span, so genes with very different
                        // ranges add comparable amounts. Genes that did not move are skipped, so
                        // they collect no evidence.
                        float dz = (k.Genome.Get(genes[j]) - champ.Genome.Get(genes[j])) / genes[j].Span;
                        if (Mathf.Abs(dz) < 1e-4f) continue;
                        // The sums of diff*dz and (diff*dz)^2 are what GeneZ turns into a t-like
                        // value.
                        S.gradSum[j] += diff * dz; S.gradSq[j] += diff * diff * dz * dz;
                        S.gradMove[j] += dz * dz; S.gradCount[j]++;
                    }
                }
            }
        }

        private static void Pad(List<float> l, int n) { while (l.Count < n) l.Add(0); }

        /// <summary>What was measured about one gene: the mean estimated effect over the size of its noise (a t-like statistic).</summary>
        private float GeneZ(int j)
        {
            // A gene with no recorded movement, or with noise too small to measure, reports 0
            // rather than dividing by about zero.
            if (j >= S.gradSq.Count || S.gradSq[j] <= 1e-6f) return 0;
            // Example: a sum of 3 with a squared sum of 4 gives z = 1.5, which is just enough for
            // GradientBrain to act on.
            return S.gradSum[j] / Mathf.Sqrt(S.gradSq[j]);
        }

        /// <summary>
        /// One step along the gradient that has been measured so far: up to six of the largest effects,
        /// each weighted by how sure the measurement is, turned into a brain to try.  A gene without
        /// enough evidence is left alone.
        /// </summary>
        private BotGenome GradientBrain(int gen)
        {
            var genes = BotGenome.Genes;
            List<int> xs = new List<int>();
            for (int j = 0; j < genes.Length && j < S.gradCount.Count; j++)
                if (S.gradCount[j] >= 6 && Mathf.Abs(GeneZ(j)) >= 1.5f) xs.Add(j);
            if (xs.Count == 0) return null;
            xs.Sort((p, q) => Mathf.Abs(GeneZ(q)).CompareTo(Mathf.Abs(GeneZ(p))));
            BotGenome b = S.champion.Clone();
            b.name = "i" + S.island + "g" + gen + "grad";
            b.parent = S.champion.name;
            for (int k = 0; k < xs.Count && k < 6; k++)
            {
                int j = xs[k];
                float z = GeneZ(j);
                // The step is sigma*span scaled by |z|/3, clamped to 0.5..1.2. So z = 1.5 gives
                // half a sigma step, and any z of 3.6 or more gives 1.2 steps.
                b.Set(genes[j], b.Get(genes[j]) + Mathf.Sign(z) * S.sigma * genes[j].Span * Mathf.Clamp(Mathf.Abs(z) / 3f, 0.5f, 1.2f));
            }
            // If the steps leave the brain identical to the champion, there is nothing new to
            // test, so null is returned.
            return b.SameAs(S.champion) ? null : b;
        }

        /// <summary>The measured effects, largest first, e.g. "SpawnInterval +0.8, ColdStayOffSlime +0.3, ...".</summary>
        public string EvidenceLine(int max = 6)
        {
            var genes = BotGenome.Genes;
            List<int> xs = new List<int>();
            // Genes are listed once they reach 6 comparisons, whatever their z. That differs from
            // GradientBrain, which also needs |z| ≥ 1.5.
            for (int j = 0; j < genes.Length && j < S.gradCount.Count; j++) if (S.gradCount[j] >= 6) xs.Add(j);
            xs.Sort((a, b) => Mathf.Abs(GeneZ(b)).CompareTo(Mathf.Abs(GeneZ(a))));
            List<string> parts = new List<string>();
            for (int k = 0; k < xs.Count && k < max; k++) parts.Add(genes[xs[k]].Name + " " + (GeneZ(xs[k]) >= 0 ? "+" : "") + GeneZ(xs[k]).ToString("0.0"));
            return parts.Count > 0 ? string.Join(", ", parts) : "none yet";
        }

        private void Add(Generation g, BotGenome genome, string role)
        {
            int n = g.Items.Count;
            // Each candidate gets its own clone and per-map arrays sized to this round's maps, so
            // later changes to the genome passed in never touch the round.
            g.Candidates.Add(new Candidate { Genome = genome.Clone(), Role = role, Fit = new float[n], Minutes = new float[n], Valid = new bool[n], Done = new bool[n] });
        }

        /// <summary>A neighbour island's champion, offered occasionally so the good ideas spread between islands.</summary>
        private BotGenome PickMigrant()
        {
            // This returns before looking, so a migrant is offered in roughly one round in two.
            if (rng.NextDouble() > 0.5) return null;
            try
            {
                foreach (string other in Directory.GetDirectories(Dir, "island-*"))
                {
                    if (Path.GetFileName(other) == "island-" + S.island) continue;
                    string path = Path.Combine(other, "champion.json");
                    if (!File.Exists(path)) continue;
                    BotGenome g = BotGenome.Load(path);
                    // Migrants are remembered by name, so a neighbour's champion is tried once. It
                    // is only offered again after that island renames its champion by promoting a
                    // new one.
                    if (!g.SameAs(S.champion) && !S.migrantsTried.Contains(g.name)) { S.migrantsTried.Add(g.name); return g; }
                }
            }
            catch (Exception e) { Debug.LogWarning("[Train] Couldn't read another island's champion: " + e.Message); }
            return null;
        }

        // ------------------------------------------------------------- scoring -----

        /// <summary>One run, scored.</summary>
        public void Record(Generation g, int c, int i, BotRun r)
        {
            Candidate k = g.Candidates[c];
            k.Done[i] = true; g.RunsDone++; S.runs++;
            // Runs that never started, or ended in any other result, count as invalid: they get no
            // score and are left out of every comparison and of the balance readout.
            if (r == null || !IsValid(r)) { k.Valid[i] = false; g.Invalid++; S.invalid++; Bump(S.invalidReasons, r == null ? "never started" : r.Result); return; }
            k.Valid[i] = true;
            float minutes, progress;
            k.Fit[i] = Fitness(r, g.CapMinutes, out minutes, out progress);
            k.Minutes[i] = minutes;
            AddHeroRun(g.Items[i].Hero, r, minutes, g.CapMinutes, progress);
        }

        /// <summary>
        /// Files a valid run under its character.  These accumulate for the whole of this island's history,
        /// so the all-runs balance readout covers every run it has played.
        /// </summary>
        public void AddHeroRun(CharacterDefinition hero, BotRun r, float minutes, float cap, float progress)
        {
            HeroRuns h = S.heroRuns.Find(x => x.id == hero.Id);
            if (h == null) S.heroRuns.Add(h = new HeroRuns { id = hero.Id, name = hero.Name });
            h.minutes.Add(minutes);
            h.caps.Add(cap);
            h.levels.Add(r.Level);
            h.progress += progress;
            // Killers are only tallied for deaths, and a death with no recorded killer is filed
            // under "?".
            if (r.Result == "died") Bump(h.killers, string.IsNullOrEmpty(r.KilledBy) ? "?" : r.KilledBy);
        }

        public static bool IsValid(BotRun r)
        {
            return r.Result == "died" || r.Result == "time-cap" || r.Result == "stages-cleared" || r.Result == "stuck";
        }

        /// <summary>
        /// The score a run earns: minutes alive, plus twice what was achieved (wardens, seals, bosses,
        /// the portal), plus, for a run that reached the cap or cleared the stages, how much of the health
        /// bar was left when it ended.
        /// </summary>
        public static float Fitness(BotRun r, float capMinutes, out float minutes, out float progress)
        {
            // Counted from where the bot actually entered the run (see BotRun.StartMinute).
            float alive = Mathf.Max(0f, r.SimSeconds - r.StartMinute * 60f) / 60f;
            minutes = Mathf.Min(alive, capMinutes);
            int w, s; bool boss, portal;
            progress = Progress(r, out w, out s, out boss, out portal);
            float fit = minutes + 2f * progress;
            // The remaining health can add at most 1, and only to runs that lasted or cleared; a
            // death earns nothing for it.
            if (r.Result == "time-cap" || r.Result == "stages-cleared") fit += Mathf.Clamp01(r.EndHp01);
            return fit;
        }

        /// <summary>Wardens, seals, bosses and portals in one run, each counted once.</summary>
        public static float Progress(BotRun r, out int wardens, out int seals, out bool boss, out bool portal)
        {
            wardens = seals = 0; boss = portal = false;
            float p = 0;
            foreach (string mark in r.Marks.Keys)
            {
                // The checks run in order, so a mark counts under the first kind it matches only.
                // Marks are dictionary keys, so each one counts once.
                if (mark.Contains(".warden.")) { wardens++; p += 0.5f; }
                else if (mark.Contains(".seal.")) { seals++; p += 0.5f; }
                else if (mark.EndsWith(".boss.dead")) { boss = true; p += 1f; }
                else if (mark.EndsWith(".portal")) { portal = true; p += 1f; }
            }
            return p;
        }

        // ----------------------------------------------------------- concluding ----

        /// <summary>
        /// Decides the generation: the contender is promoted only where its gain over the champion on this
        /// round's maps is significant; the best mutant becomes the next contender; the run-length cap is
        /// retuned from the champion's median minutes alive.
        /// </summary>
        public void Conclude(Generation g)
        {
            Candidate champ = g.Candidates[0];
            TrainGen gen = new TrainGen { gen = g.Number, at = Now(), cap = g.CapMinutes, sigma = S.sigma, runs = g.RunsDone, invalid = g.Invalid, realMinutes = (float)(DateTime.Now - g.Started).TotalMinutes };
            foreach (Item it in g.Items) gen.heroes.Add(it.Hero.Name);

            // This must run before any promotion, because Accumulate takes candidate 0 as the
            // champion that the mutants were derived from.
            Accumulate(g);

            // Did the last contender hold up?  Its result here is measured on fresh maps, not the ones
            // it was picked on.
            int ci = g.Candidates.FindIndex(c => c.Role == "contender");
            int promoted = 0;
            List<string> verdict = new List<string>();
            if (ci >= 0)
            {
                List<float> d = Diffs(g, ci, 0);
                // Promotion needs at least four fresh maps, a positive mean gain and t of at least 1.64.
                // The result pooled with the maps it was picked on is only reported.
                List<float> pool = new List<float>(S.contenderDiffs); pool.AddRange(d);
                float seen; float tSeen; Stats(pool, out seen, out tSeen);
                float fresh; float tFresh; Stats(d, out fresh, out tFresh);
                string name = g.Candidates[ci].Genome.name;
                // 1.64 is about the one-sided 95% level of a normal distribution. With fewer than
                // four fresh maps, no promotion is possible.
                if (d.Count >= 4 && fresh > 0 && tFresh >= 1.64f)
                {
                    BotGenome winner = g.Candidates[ci].Genome.Clone();
                    S.champion = winner; S.promotions++;
                    promoted = ci;
                    // Sums are scaled by 0.6 and squares by 0.36, so each gene's z stays the same,
                    // but older evidence now weighs less against runs measured around the new
                    // champion.
                    for (int j = 0; j < S.gradSum.Count; j++) { S.gradSum[j] *= 0.6f; S.gradSq[j] *= 0.6f * 0.6f; S.gradMove[j] *= 0.6f; }
                    verdict.Add("PROMOTED " + name + " (fresh maps +" + fresh.ToString("0.00") + " per run over " + d.Count + ", t " + tFresh.ToString("0.0") + "; pooled +" + seen.ToString("0.00") + ", t " + tSeen.ToString("0.0") + ")");
                    S.log.Add(Now() + " gen " + g.Number + ": promoted " + name + ": " + winner.DescribeChanges(S.start, 8));
                }
                else
                {
                    verdict.Add("contender " + name + " didn't hold up (fresh maps " + fresh.ToString("+0.00;-0.00") + " over " + d.Count + ", t " + tFresh.ToString("0.0") + ")");
                    S.log.Add(Now() + " gen " + g.Number + ": contender " + name + " rejected on fresh maps");
                }
                // The contender gets a single try: promoted or not, it is cleared here.
                S.hasContender = false; S.contenderDiffs.Clear();
            }

            // Replace the contender with the strongest candidate of the round whose mean gain over the
            // champion is positive with t of at least 1, on enough maps to count.
            int need = Mathf.Max(3, (g.Items.Count + 1) / 2);
            int bestC = -1; float bestD = 0, bestT = 0; List<float> bestDiffs = null;
            for (int c = 0; c < g.Candidates.Count; c++)
            {
                // Candidate 0, the contender just judged and any promoted brain are excluded.
                // Diffs is taken against the promoted brain when there is one, so the new
                // contender is measured against the new champion.
                if (c == promoted || c == ci || c == 0) continue;
                List<float> d = Diffs(g, c, promoted);
                if (d.Count < need) continue;
                float mean; float t; Stats(d, out mean, out t);
                if (bestC < 0 || mean > bestD)
                {
                    // Only a candidate with a positive mean and t ≥ 1 can replace the best so far,
                    // and it must also beat the best mean already seen.
                    if (mean > 0 && t >= 1.0f) { bestC = c; bestD = mean; bestT = t; bestDiffs = d; }
                }
                // The round's best is recorded for history whatever its t, so this can name a
                // candidate that did not qualify as contender.
                if (gen.best == "" || mean > gen.bestDiff) { gen.best = g.Candidates[c].Genome.name; gen.bestDiff = mean; gen.bestT = t; }
            }
            if (bestC >= 0)
            {
                S.contender = g.Candidates[bestC].Genome.Clone(); S.hasContender = true; S.contenderDiffs = bestDiffs;
                // Sigma shrinks 5% after a success and grows 4% after a miss, always within
                // SigmaMin..SigmaMax.
                S.sigma = Mathf.Max(SigmaMin, S.sigma * 0.95f);               // that worked: try closer to it
                verdict.Add("new contender " + S.contender.name + " (" + g.Candidates[bestC].Role + ", +" + bestD.ToString("0.00") + ", t " + bestT.ToString("0.0") + "): " + S.contender.DescribeChanges(S.champion, 4));
            }
            else
            {
                S.sigma = Mathf.Min(SigmaMax, S.sigma * 1.04f);               // nothing worked: try somewhat further out
                if (verdict.Count == 0) verdict.Add("no mutant beat the champion");
            }

            // Set the next cap from the champion's median minutes alive.
            Candidate ch = g.Candidates[promoted];
            List<float> alive = new List<float>();
            float fitSum = 0f; int valid = 0;
            for (int i = 0; i < g.Items.Count; i++) if (ch.Valid[i]) { alive.Add(ch.Minutes[i]); fitSum += ch.Fit[i]; valid++; }
            gen.championMean = valid > 0 ? fitSum / valid : 0f;
            gen.championMedianMinutes = Median(alive);
            // Example: a median of 6 minutes gives round(1.8*6 + 2) = 13, clamped to the
            // configured range. A round with no valid champion run leaves the cap as it was.
            if (alive.Count > 0) S.cap = Mathf.Clamp(Mathf.Round(1.8f * gen.championMedianMinutes + 2f), cfg.TrainMinCap, cfg.TrainMaxCap);

            gen.outcome = string.Join(" · ", verdict.ToArray());
            S.history.Add(gen);
            Dump(g);

            // The running picture, for the status file and for the next round to start from.
            S.log.Add(Now() + " gen " + g.Number + " evidence: " + EvidenceLine());
            // The generation number advances only once the whole round is concluded, so a resume
            // before that point replays the same round.
            S.generation = g.Number;
            // Wall-clock time spent on the round.
            S.realSeconds += (DateTime.Now - g.Started).TotalSeconds;

            Debug.Log("[Train] Island " + S.island + " generation " + g.Number + ": " + gen.outcome + ". Champion mean " + gen.championMean.ToString("0.00")
                + ", median " + gen.championMedianMinutes.ToString("0.0") + " min; next cap " + S.cap.ToString("0") + " min, sigma " + S.sigma.ToString("0.000") + ".");
        }

        private void Dump(Generation g)
        {
            try
            {
                GenDump d = new GenDump { gen = g.Number, maps = g.Items.Count, cap = g.CapMinutes };
                foreach (Item it in g.Items) { d.heroes.Add(it.Hero.Id); d.seeds.Add(it.Seed); }
                foreach (Candidate c in g.Candidates)
                {
                    d.roles.Add(c.Role); d.brains.Add(c.Genome);
                    // Invalid runs are written as -1, so every candidate keeps one entry per map
                    // in map order.
                    for (int i = 0; i < g.Items.Count; i++) d.fitness.Add(c.Valid[i] ? c.Fit[i] : -1f);
                }
                string genDir = Path.Combine(IslandDir, "gen-" + g.Number.ToString("000"));
                Directory.CreateDirectory(genDir);
                WriteAtomic(Path.Combine(genDir, "candidates.json"), JsonUtility.ToJson(d));
            }
            catch (Exception e) { Debug.LogWarning("[Train] Couldn't write the generation's candidates: " + e.Message); }
        }

        private static List<float> Diffs(Generation g, int c, int b)
        {
            List<float> d = new List<float>();
            Candidate k = g.Candidates[c]; Candidate champ = g.Candidates[b];
            for (int i = 0; i < g.Items.Count; i++) if (k.Valid[i] && champ.Valid[i]) d.Add(k.Fit[i] - champ.Fit[i]);
            return d;
        }

        private static void Stats(List<float> d, out float mean, out float t)
        {
            mean = 0f; t = 0f;
            if (d.Count == 0) return;
            foreach (float x in d) mean += x;
            mean /= d.Count;
            if (d.Count < 2) return;
            float v = 0f;
            foreach (float x in d) v += (x - mean) * (x - mean);
            float sd = Mathf.Sqrt(v / (d.Count - 1));
            // With all differences equal, sd is about 0; a positive mean then gets t = 10, so it
            // passes every threshold, and anything else gets 0.
            t = sd > 1e-5f ? mean / (sd / Mathf.Sqrt(d.Count)) : (mean > 0 ? 10f : 0f);
        }

        private static float Median(List<float> v)
        {
            if (v.Count == 0) return 0f;
            List<float> x = new List<float>(v); x.Sort();
            // For example, {2, 5, 9} gives 5, and {2, 5, 9, 11} gives 7.
            return x.Count % 2 == 1 ? x[x.Count / 2] : 0.5f * (x[x.Count / 2 - 1] + x[x.Count / 2]);
        }

        // ------------------------------------------------------------ benchmark ----

        /// <summary>
        /// The benchmark set: the same one for every brain and every build, so two numbers are comparable.
        /// Built on demand rather than stored, and derived from the island's own character set and a fixed
        /// seed rather than from anything that changes, so the same app always gets the same maps.
        /// </summary>
        public List<Item> BenchItems()
        {
            List<Item> items = new List<Item>();
            for (int r = 0; r < Mathf.Max(1, cfg.TrainBenchSeeds); r++)
                for (int i = 0; i < cfg.Characters.Count; i++)
                {
                    int n = Array.IndexOf(CharacterRoster.All, cfg.Characters[i]);
                    // The seed follows the character's place in the full roster, not in
                    // cfg.Characters, so a character keeps its benchmark maps when the island's
                    // set changes. A character not found in the roster falls back to 0.
                    items.Add(new Item { Hero = cfg.Characters[i], Seed = 777001 + Mathf.Max(0, n) * 7919 + r * 104729 });
                }
            return items;
        }

        /// <summary>
        /// Whether the champion should be benchmarked now: it is not the starting brain, it has not been
        /// benchmarked in this build yet, and either this is the final benchmark, at least two generations
        /// have passed since the last one, or it is the brain that was benchmarked last.
        /// </summary>
        public bool BenchDue(bool final)
        {
            if (S.champion.SameAs(S.start)) return false;                 // still the starting brain
            if (S.bench.Exists(b => b.brain == S.champion.name && b.build == CurrentBuild)) return false;   // already measured, with this exact code
            // The last condition lets an unchanged champion be measured again once the build
            // differs, even before two generations have passed.
            return final || S.generation - S.lastBenchGen >= 2 || S.champion.name == S.lastBenchBrain;
        }

        /// <summary>How long the last benchmark took in real minutes: the reserve the clock waits for.</summary>
        public float LastBenchMinutes { get { return S.bench.Count > 0 ? S.bench[S.bench.Count - 1].realMinutes : 15f; } }

        /// <summary>
        /// What one benchmark is a benchmark of: the game AND the bot's own code.  Rebuilding the scripts
        /// changes what the bot does on the same game, so the build identity has to change too, or yesterday's
        /// runs would be filed under today's numbers.  This is the hash of the mod's own source; the game
        /// version is the fallback for a build without that stamp.
        /// </summary>
        public static string CurrentBuild
        {
            get
            {
                if (!string.IsNullOrEmpty(BuildStamp.ScriptsHash)) return BuildStamp.ScriptsHash;
                return Application.version;
            }
        }

        /// <summary>Whether a given brain has already been benchmarked in this build (by its label).</summary>
        public bool HasBench(string label) { return S.bench.Exists(b => b.label == label && b.build == CurrentBuild); }

        /// <summary>
        /// Works out what a benchmark means from its raw runs: the medians and the means a reader would
        /// expect, which enemies dealt the damage, and the brain is saved next to the numbers so this build's
        /// runs can be compared with this brain's runs from another build.
        /// </summary>
        public BenchRun SummarizeBench(string label, BotGenome brain, List<Item> items, List<BotRun> runs, DateTime started)
        {
            BenchRun b = new BenchRun
            {
                label = label, brain = brain.name, at = Now(), gen = S.generation, cap = cfg.TrainBenchCap,
                changes = brain.DescribeChanges(new BotGenome(), 10), build = CurrentBuild,
            };
            List<float> alive = new List<float>();
            float fit = 0f;
            Dictionary<string, float> killers = new Dictionary<string, float>();
            float totalKills = 0f;
            for (int i = 0; i < items.Count; i++)
            {
                // Items past the end of runs are listed as "never started" and count as invalid.
                BotRun r = i < runs.Count ? runs[i] : null;
                BenchHero h = new BenchHero { hero = items[i].Hero.Name, heroId = items[i].Hero.Id, result = r != null ? r.Result : "never started" };
                if (r != null)
                {
                    h.valid = IsValid(r);
                    h.fitness = Fitness(r, cfg.TrainBenchCap, out h.minutes, out h.progress);
                    int w, sl; bool bo, po; Progress(r, out w, out sl, out bo, out po);
                    h.wardens = w; h.seals = sl; h.boss = bo; h.portal = po; h.level = r.Level; h.kills = r.Kills; h.stage = r.Stage; h.killedBy = r.KilledBy ?? "";
                    if (h.valid)
                    {
                        AddHeroRun(items[i].Hero, r, h.minutes, cfg.TrainBenchCap, h.progress);
                        b.valid++; alive.Add(h.minutes); fit += h.fitness;
                        if (r.Result == "died") b.died++; else b.capped++;
                        // Damage per enemy is summed over valid runs only; the top 8 below are
                        // stored as shares of that total.
                        foreach (var kv in r.DamageByEnemy) { float x; killers.TryGetValue(kv.Key, out x); killers[kv.Key] = x + kv.Value; totalKills += kv.Value; }
                    }
                }
                b.heroes.Add(h);
            }
            b.meanFitness = b.valid > 0 ? fit / b.valid : 0f;
            b.medianMinutes = Median(alive);
            float sum = 0f; foreach (float a in alive) sum += a;
            b.meanMinutes = alive.Count > 0 ? sum / alive.Count : 0f;
            List<KeyValuePair<string, float>> ks = new List<KeyValuePair<string, float>>(killers);
            ks.Sort((x, y) => y.Value.CompareTo(x.Value));
            for (int i = 0; i < ks.Count && i < 8; i++) b.killers.Add(new NamedValue { name = ks[i].Key, value = totalKills > 0 ? ks[i].Value / totalKills : 0f });
            b.realMinutes = (float)(DateTime.Now - started).TotalMinutes;
            S.bench.Add(b);
            try { brain.Save(Path.Combine(IslandDir, "brains", brain.name + ".json")); }
            catch (Exception e) { Debug.LogWarning("[Train] Couldn't save the benchmarked brain: " + e.Message); }
            // Only the champion benchmark moves the timing that BenchDue checks.
            if (label == "champion") { S.lastBenchBrain = brain.name; S.lastBenchGen = S.generation; }
            S.log.Add(Now() + " benchmark '" + label + "' (" + brain.name + "): median " + b.medianMinutes.ToString("0.0") + " min alive, mean score " + b.meanFitness.ToString("0.00") + ", " + b.valid + "/" + items.Count + " valid");
            return b;
        }

        /// <summary>Folds the things that would actually hurt a run into the standing list of what is wrong.</summary>
        public void MergeFindings(BotReport report)
        {
            foreach (BotFinding f in report.Findings)
            {
                if (f.Severity == "info") continue;
                // Findings merge by severity, category and a message cut to 160 characters, so
                // repeats add to one count. Info-level findings are never kept.
                Bump(S.findings, f.Severity + " · " + f.Category + " · " + Trunc(f.Message, 160), f.Count);
            }
            S.findings.Sort((a, b) => b.value.CompareTo(a.value));
            // After sorting by count, only the 60 largest are kept.
            if (S.findings.Count > 60) S.findings.RemoveRange(60, S.findings.Count - 60);
        }

        private static void Bump(List<NamedValue> list, string name, float by = 1f)
        {
            NamedValue e = list.Find(v => v.name == name);
            if (e == null) list.Add(new NamedValue { name = name, value = by });
            else e.value += by;
        }

        // --------------------------------------------------------- persistence -----

        /// <summary>Writes a timestamped note of what the island is doing, ignoring any failure.</summary>
        public void Heartbeat(string what)
        {
            try { File.WriteAllText(Path.Combine(IslandDir, "heartbeat.txt"), Now() + " " + what); } catch { }
        }

        /// <summary>Saves the island's own state, its champion, and a status script in the shared data folder.</summary>
        public void Save()
        {
            S.updated = Now();
            // The log is trimmed to its newest 200 lines before saving, so state.json stays
            // bounded.
            if (S.log.Count > 200) S.log.RemoveRange(0, S.log.Count - 200);
            try
            {
                // State is written first; if a later write throws, state.json is already current.
                WriteAtomic(statePath, JsonUtility.ToJson(S, true));
                S.champion.Save(Path.Combine(IslandDir, "champion.json"));
                string dataDir = Path.Combine(Dir, "data");
                WriteAtomic(Path.Combine(dataDir, "island-" + S.island + ".js"),
                    "window.BONK=window.BONK||{islands:{}};BONK.islands[" + S.island + "]=" + JsonUtility.ToJson(View()) + ";\n");
            }
            catch (Exception e) { Debug.LogWarning("[Train] Couldn't save the training state: " + e.Message); }
        }

        private TrainView View()
        {
            TrainView v = new TrainView
            {
                island = S.island, generation = S.generation, promotions = S.promotions, runs = S.runs, invalid = S.invalid,
                sigma = S.sigma, cap = S.cap, realHours = (float)(S.realSeconds / 3600.0), status = S.status, started = S.started, updated = S.updated, finishedAt = S.finishedAt,
                champion = S.champion.name, championChanges = S.champion.DescribeChanges(new BotGenome(), 40),
                hasContender = S.hasContender, contender = S.hasContender ? S.contender.name : "",
                build = Application.version + " · " + BuildInfo.Fingerprint,
                evidence = EvidenceLine(10),
                history = S.history, bench = S.bench, findings = S.findings, invalidReasons = S.invalidReasons, log = S.log, heroRuns = S.heroRuns,
            };
            foreach (var info in BotGenome.Genes)
                v.genes.Add(new GeneRow { name = info.Name, group = info.Group, help = info.Help, min = info.Min, max = info.Max, def = info.Default, value = S.champion.Get(info) });
            return v;
        }

        /// <summary>Write-then-replace, so a reader never sees a half-written file.  Written through a stream with write-through, and flushed to disk before the replace.</summary>
        private static void WriteAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            byte[] b = new UTF8Encoding(false).GetBytes(text);
            using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                f.Write(b, 0, b.Length);
                f.Flush(true);
            }
            // Never delete the copy that still works before the new one is written.  File.Replace does that
            // in one step and keeps a backup of what it replaced.
            if (File.Exists(path)) File.Replace(tmp, path, path + ".bak", true);
            else File.Move(tmp, path);
        }

        /// <summary>Null, rather than an exception, when there is nothing there, an empty file, or a null byte in the middle of it: everything around it has to treat those as "no usable state" rather than die.</summary>
        private static TrainState ReadState(string path)
        {
            if (!File.Exists(path)) return null;
            string txt = File.ReadAllText(path);
            // Anything that doesn't start with '{' after leading whitespace, or has a null byte,
            // is not parsed and yields null.
            if (txt.Length == 0 || txt.IndexOf('\0') >= 0 || txt.TrimStart()[0] != '{') return null;
            return JsonUtility.FromJson<TrainState>(txt);
        }

        private static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv); }
        /// <summary>
        /// Strings of n characters or fewer, and null or empty ones, are returned unchanged.
        /// </summary>
        private static string Trunc(string s, int n) { return !string.IsNullOrEmpty(s) && s.Length > n ? s.Substring(0, n) + "…" : s; }
    }
}
