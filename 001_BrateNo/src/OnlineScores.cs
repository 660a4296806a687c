/*
 * Queues finished runs in a JSON outbox on disk and posts them to the leaderboard site one at a
 * time. It also reads the world boards and single-run loadouts back. Submit builds a Post, packing
 * the loadout into a Kit, and replaces any queued row for the same run. It trims the queue, saves
 * it and calls Send. Send posts the head of the queue with an HMAC signature header; on a final
 * answer it drops that post and calls itself for the next. Fetch and FetchLoadout send GETs and
 * rebuild RunRecord and RunLoadout objects through Read, Records and ToLoadout. All state is
 * static: the outbox, the in-flight flag and the loadout cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace BrateNo
{
    /// <summary>World leaderboards: posts finished runs and reads the top boards back.</summary>
    public static class OnlineScores
    {
        private const string PostUrl = "https://leaderboard.example/api/scores";
        public const string BoardUrl = "https://leaderboard.example/scores";
        private const string Key = "YOUR_SIGNING_KEY";
        /// <summary>
        /// Caps the outbox: once a 21st post is queued, the oldest is dropped. Send also uses it as
        /// the POST timeout in seconds.
        /// </summary>
        private const int MaxWaiting = 20;
        
        private static string FilePath =>
            System.IO.Path.Combine(Application.persistentDataPath, "online-scores.json");
        /// <summary>
        /// Builds on the "dev" track never post, whatever the player's setting.
        /// </summary>
        public static bool BuildPosts => BuildInfo.Track != "dev";
        /// <summary>
        /// Every public entry that posts checks this first, so bots, batch-mode runs and players
        /// who opted out queue nothing.
        /// </summary>
        private static bool Enabled =>
            BuildPosts && GameSettings.PostScores && !BotInput.Active && !Application.isBatchMode;
        /// <summary>
        /// A stable per-install id. Any stored value that isn't 32 characters long, including the
        /// empty default, is replaced by a fresh GUID in "N" format, which is exactly 32 hex
        /// digits, and saved at once.
        /// </summary>
        internal static string PlayerId
        {
            get
            {
                var id = PlayerPrefs.GetString("bonk.scores.player", "");
                if (id.Length != 32)
                {
                    id = Guid.NewGuid().ToString("N");
                    PlayerPrefs.SetString("bonk.scores.player", id);
                    PlayerPrefs.Save();
                }
                return id;
            }
        }

        /// <summary>
        /// Runs at subsystem registration so that a new play session starts with no outbox, no
        /// in-flight flag and an empty loadout cache, even when statics survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            outbox = null;
            sending = false;
            fetched.Clear();
            fetching.Clear();
        }

        /// <summary>
        /// Unsubscribing before subscribing keeps SendWaiting attached once, however many times
        /// this runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Hook()
        {
            GameSettings.Changed -= SendWaiting;
            GameSettings.Changed += SendWaiting;
        }

        /// <summary>Flush the outbox, e.g. once posting has been switched on.</summary>
        private static void SendWaiting()
        {
            // When posting has just been switched on, this loads the queue from disk and starts
            // draining it; when it is off, nothing is read.
            if (!Enabled) return;
            Load();
            Send();
        }

        /// <summary>Queue a landed run to be posted; it waits out any failure. A broken client must never break the game.</summary>
        public static void Submit(RunRecord record)
        {
            // A record without an Id is ignored, because the run id is the key used to replace
            // earlier queued rows.
            if (!Enabled || record == null || string.IsNullOrEmpty(record.Id)) return;
            var post = new Post
            {
                run = record.Id, version = BuildInfo.Version, player = PlayerId,
                name = Coop.PlayerName,
                hero = record.CharacterName, seconds = record.Seconds, kills = record.Kills,
                gold = record.Gold, level = record.Level, stage = Mathf.Max(1, record.Stage),
                difficulty = record.Difficulty, won = record.Won,
                players = Mathf.Clamp(record.Players, 1, 4),
                loadout = SafeKit(record.Loadout),
                daily = record.Daily ?? "", heat = record.Heat, revived = record.Revived
            };
            // The outbox must be loaded before the dedupe below, or an earlier queued row for this
            // run would survive on disk.
            Load();
            outbox.Posts.RemoveAll(p => p.run == post.run); // one row per run
            outbox.Posts.Add(post);
            // For example, 23 queued posts remove the first 3 (the oldest), leaving 20.
            if (outbox.Posts.Count > MaxWaiting)
                outbox.Posts.RemoveRange(0, outbox.Posts.Count - MaxWaiting);
            // The file is saved before sending, so the post survives a quit while the request is
            // in flight.
            Save();
            Send();
        }

        /// <summary>The run's loadout as the site stores it, names and descriptions included.</summary>
        [Serializable]
        private class Kit
        {
            public string build, ability;
            public int abilityLevel, abilityMax;
            public Gun[] weapons;
            public Item[] items;
            public Relic[] relics;
            public Stat[] stats;
            public float maxHealth, dealt, taken;
            public string killedBy;
            public long spent;
            public int chests;

            /// <summary>
            /// JsonUtility serializes the public fields of [Serializable] classes, so these field
            /// names are the JSON keys the site sees.
            /// </summary>
            [Serializable] public class Gun { public string name; public int level, max; public bool sig; }
            [Serializable] public class Item
            {
                public int id, tier, stacks;
                public float dealt;
                public string name, desc, color;
            }
            [Serializable] public class Relic
            {
                public string region, name, desc, color;
                public int rank;
            }
            [Serializable] public class Stat
            {
                public int type, change;
                public float value, start;
                public string name, text;
            }
        }

        /// <summary>Null when the loadout is missing or can't be packed.</summary>
        private static Kit SafeKit(RunLoadout l)
        {
            // Any exception while packing is logged and the post goes out with a null loadout
            // rather than failing the submit.
            try { return ToKit(l); }
            catch (Exception e)
            {
                Debug.LogWarning("[OnlineScores] Couldn't pack the loadout: " + e.Message);
                return null;
            }
        }

        private static Kit ToKit(RunLoadout l)
        {
            // A loadout with no stats counts as absent, matching the test in ToLoadout.
            if (l == null || l.Stats == null || l.Stats.Count == 0) return null;
            var kit = new Kit
            {
                build = l.Build ?? "", ability = l.Ability ?? "",
                abilityLevel = l.AbilityLevel, abilityMax = 5,
                maxHealth = l.MaxHealth, dealt = l.DamageDealt, taken = l.DamageTaken,
                killedBy = l.KilledBy ?? "", spent = l.Spent, chests = l.Chests,
                weapons = l.Weapons.ConvertAll(w => new Kit.Gun { name = w.Name, level = w.Level, max = w.MaxLevel, sig = w.Signature }).ToArray()
            };
            var items = new List<Kit.Item>();
            // Items whose catalog entry is unknown are left out. The tier, name, description and
            // colour come from the catalog, not the record.
            foreach (var it in l.Items)
            {
                var def = EquipmentCatalog.Get(it.Id);
                if (def == null) continue;
                items.Add(new Kit.Item { id = it.Id, tier = (int)def.Tier, stacks = it.Stacks, dealt = Mathf.Round(it.Dealt),
                    name = def.Name, desc = def.Description, color = UIKit.Hex(def.TierColor) });
            }
            kit.items = items.ToArray();
            var relics = new List<Kit.Relic>();
            // Relics whose region has no catalog entry are skipped in the same way.
            foreach (var r in l.Relics)
            {
                var god = GodRelicCatalog.ForRegion(r.Region);
                if (god == null) continue;
                relics.Add(new Kit.Relic { region = r.Region, rank = r.Rank,
                    name = god.Name, desc = god.Description, color = UIKit.Hex(god.Color) });
            }
            kit.relics = relics.ToArray();
            kit.stats = l.Stats.ConvertAll(st =>
            {
                var t = (StatType)st.Type;
                float step = st.Value - st.Base;
                // A stat counts as changed when it moved at least 0.005 from its base for
                // percent-shown stats, or 0.05 otherwise. Example: a flat stat at 1.2 from a base
                // of 1.0 has a step of 0.2, so change is 1. It would be -1 if lowered, and 2 when
                // the type is Difficulty.
                bool ch = Mathf.Abs(step) >= (PlayerStats.ShowAsPercent(t) ? 0.005f : 0.05f);
                // For stat type 0 with a positive MaxHealth, the text is the rounded max health
                // rather than the formatted stat value.
                return new Kit.Stat { type = st.Type, value = st.Value, start = st.Base, name = PlayerStats.DisplayName(t),
                    text = (int)t == 0 && l.MaxHealth > 0f ? $"{l.MaxHealth:0}" : InventoryPanel.Value(t, st.Value),
                    change = !ch ? 0 : t == StatType.Difficulty ? 2 : step > 0f ? 1 : -1 };
            }).ToArray();
            return kit;
        }

        /// <summary>Back to the form the menus read. Null when the kit came empty, so those panels fall back cleanly.</summary>
        private static RunLoadout ToLoadout(Kit kit)
        {
            // The same emptiness rule as ToKit, so a kit packed from an empty loadout comes back
            // as null.
            if (kit == null || kit.stats == null || kit.stats.Length == 0) return null;
            var l = new RunLoadout
            {
                Build = kit.build ?? "", Ability = kit.ability ?? "",
                AbilityLevel = Mathf.Max(1, kit.abilityLevel),
                MaxHealth = kit.maxHealth, DamageDealt = kit.dealt, DamageTaken = kit.taken,
                KilledBy = kit.killedBy ?? "", Spent = kit.spent, Chests = kit.chests
            };
            if (kit.weapons != null)
                foreach (var w in kit.weapons)
                    l.Weapons.Add(new RunLoadout.Gun { Name = w.name, Level = w.level, MaxLevel = w.max, Signature = w.sig });
            if (kit.items != null)
                foreach (var it in kit.items)
                {
                    if (EquipmentCatalog.Get(it.id) == null) continue; // Ours will not have heard of it.
                    l.Items.Add(new RunLoadout.Item { Id = it.id, Stacks = it.stacks, Dealt = it.dealt });
                }
            if (kit.relics != null)
                foreach (var r in kit.relics)
                    l.Relics.Add(new RunLoadout.Relic { Region = r.region, Rank = r.rank });
            // Stat types the local StatType enum does not define are dropped rather than cast into
            // unknown values.
            foreach (var st in kit.stats)
                if (Enum.IsDefined(typeof(StatType), st.type))
                    l.Stats.Add(new RunLoadout.Stat { Type = st.type, Value = st.value, Base = st.start });
            return l;
        }

        public enum LoadoutState { Ready, Loading, Missing }
        /// <summary>
        /// Run id to fetched loadout. A null value records that the site had nothing or the request
        /// failed, so later lookups answer Missing without asking again.
        /// </summary>
        private static readonly Dictionary<string, RunLoadout> fetched = new Dictionary<string, RunLoadout>();
        /// <summary>
        /// Run ids with a request in flight, so repeated polls don't start duplicate requests.
        /// </summary>
        private static readonly HashSet<string> fetching = new HashSet<string>();

        /// <summary>
        /// Serialized whole by JsonUtility in Send, so renaming a field changes the JSON the site
        /// receives.
        /// </summary>
        [Serializable]
        private class Post
        {
            public string run, version, player, name, hero, daily;
            public float seconds;
            public int kills, stage;
            public long gold;
            public int level;
            public int difficulty, players, heat;
            public bool won, revived;
            public Kit loadout;
        }

        [Serializable]
        private class Outbox { public List<Post> Posts = new List<Post>(); }

        /// <summary>A failed post stays queued and goes again. 4xx except 408/429 means the site refused for good, so retrying would not help; anything else waits.</summary>
        private static bool sending;
        /// <summary>
        /// Null until the first Load; after that it stays in memory for the session, and every
        /// change goes to disk through Save.
        /// </summary>
        private static Outbox outbox;

        private static void Load()
        {
            if (outbox != null) return;
            outbox = SafeJsonFile.Load<Outbox>(FilePath, "[OnlineScores]") ?? new Outbox();
            // Guards against a saved file whose Posts field came back null.
            if (outbox.Posts == null) outbox.Posts = new List<Post>();
        }
        private static void Save() => SafeJsonFile.Save(FilePath, outbox, "[OnlineScores]");

        private static void Send()
        {
            // The outbox is not loaded here, so callers run Load first.
            if (sending || outbox == null || outbox.Posts.Count == 0) return;
            Post post = outbox.Posts[0];
            // The signature is computed over these exact bytes. The body must be the one uploaded,
            // or the signature won't match it.
            var body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(post));
            var req = new UnityWebRequest(PostUrl, UnityWebRequest.kHttpVerbPOST)
            {
                uploadHandler = new UploadHandlerRaw(body) { contentType = "application/json" },
                downloadHandler = new DownloadHandlerBuffer(), timeout = MaxWaiting
            };
            req.SetRequestHeader("X-Bonk-Signature", Sign(body));
            sending = true;
            req.SendWebRequest().completed += _ =>
            {
                sending = false;
                long code = req.responseCode;
                // ProtocolError means the server answered with an error status. Connection and
                // data-processing errors mean it was never reached, so the post waits.
                bool reached = req.result == UnityWebRequest.Result.Success || req.result == UnityWebRequest.Result.ProtocolError;
                // Done means 200, or a 4xx other than 408 or 429. For example, 400 or 404 drops
                // the post after logging the reply, while 408, 429, 5xx or no connection leaves it
                // queued.
                bool done = reached && (code == 200 || code >= 400 && code < 500 && code != 408 && code != 429);
                if (!done)
                    Debug.Log("[OnlineScores] Couldn't post a run yet (" + (reached ? "HTTP " + code : req.error) + "); it'll go next time.");
                else if (code != 200)
                    Debug.Log($"[OnlineScores] The site turned a run away (HTTP {code}): {req.downloadHandler.text}");
                req.Dispose();
                // A post that isn't done stays at the head; it is sent again on the next Submit or
                // settings change.
                if (!done) return;
                // Remove can fail if Submit replaced this post with a newer one for the same run
                // while it was in flight. Then nothing is saved here, and the newer row goes next.
                if (outbox.Posts.Remove(post)) Save();
                // Drains the queue one post at a time, each after the previous one finishes.
                Send();
            };
        }

        /// <summary>
        /// Maps the co-op flag to mode 1 and everything else to mode 0.
        /// </summary>
        public static void Fetch(bool coop, Action<WorldBoards> done) => Fetch(coop ? 1 : 0, done);

        /// <param name="mode">0 every run, 1 co-op only, 2 that day's shared Daily Run.</param>
        public static void Fetch(int mode, Action<WorldBoards> done)
        {
            string url;
            switch (mode)
            {
                // The daily board is selected by DailyRun.Today, passed as the day query value.
                case 2: url = PostUrl + "?mode=daily&day=" + BrateNo.DailyRun.Today; break;
                case 1: url = PostUrl + "?mode=coop"; break;
                default: url = PostUrl; break;
            }
            var req = UnityWebRequest.Get(url);
            req.timeout = 15;
            req.SetRequestHeader("Accept", "application/json");
            req.SendWebRequest().completed += _ =>
            {
                // Stays null on a failed request or an unreadable reply, and the callback still
                // runs with it.
                WorldBoards boards = null;
                try
                {
                    if (req.result == UnityWebRequest.Result.Success)
                        boards = Read(JsonUtility.FromJson<BoardsReply>(req.downloadHandler.text));
                    else
                        Debug.Log("[OnlineScores] Couldn't fetch the boards (" + req.error + ").");
                }
                catch (Exception e) { Debug.Log("[OnlineScores] The boards came back garbled: " + e.Message); }
                req.Dispose();
                // The callback is invoked exactly once per Fetch, after the request is disposed.
                done?.Invoke(boards);
            };
        }

        /// <summary>Looks up a run's loadout on the site when the record lacks one.</summary>
        /// <returns><see cref="LoadoutState.Missing"/> when the site has nothing to send.</returns>
        public static LoadoutState FetchLoadout(RunRecord rec)
        {
            if (rec == null) return LoadoutState.Missing;
            // Callers can poll this every frame: Ready or Missing return at once, and Loading
            // means a request is under way.
            if (rec.HasLoadout) return LoadoutState.Ready;
            if (string.IsNullOrEmpty(rec.Id)) return LoadoutState.Missing;

            // Remembered misses included: they are the rows that would otherwise ask again on every screen change.
            if (fetched.TryGetValue(rec.Id, out RunLoadout cached))
            {
                rec.Loadout = cached;
                return cached == null ? LoadoutState.Missing : LoadoutState.Ready;
            }
            // If the id is already in flight, this returns Loading without sending a second
            // request.
            if (!fetching.Add(rec.Id)) return LoadoutState.Loading;

            // The id is URL-escaped, since it goes into the query string.
            var req = UnityWebRequest.Get(PostUrl + "/run?id=" + UnityWebRequest.EscapeURL(rec.Id));
            req.timeout = 15;
            req.SetRequestHeader("Accept", "application/json");
            req.SendWebRequest().completed += _ =>
            {
                RunLoadout got = null;
                try
                {
                    if (req.result == UnityWebRequest.Result.Success)
                        got = ToLoadout(JsonUtility.FromJson<RunReply>(req.downloadHandler.text)?.loadout);
                    else if (req.responseCode != 404) // 404 is the site being honest: it has no such run.
                        Debug.Log("[OnlineScores] Couldn't fetch a loadout (" + req.error + ").");
                }
                catch (Exception e) { Debug.Log("[OnlineScores] A loadout came back garbled: " + e.Message); }
                req.Dispose();
                // Clearing the in-flight mark before caching means the next poll finds the result
                // in fetched.
                fetching.Remove(rec.Id);
                // A failed request is stored as null too, so the run reads Missing for the rest of
                // the session.
                fetched[rec.Id] = got;
                // The record is filled only on success; a later call with the same record then
                // takes the cache or HasLoadout path.
                if (got != null) rec.Loadout = got;
            };
            return LoadoutState.Loading;
        }

        #region Boards

        [Serializable]
        private class BoardsReply
        {
            public bool available;
            public string version;
            public int runs, players;
            public Boards boards;
        }

        /// <summary>
        /// Returns null only for a null reply. An unavailable site yields boards with empty Rows,
        /// which Top reads as empty lists.
        /// </summary>
        private static WorldBoards Read(BoardsReply reply)
        {
            if (reply == null) return null;
            var boards = new WorldBoards { Available = reply.available, Version = reply.version, Runs = reply.runs, Players = reply.players };
            if (!reply.available || reply.boards == null) return boards;
            boards.Rows[ScoreBoard.Time] = Records(reply.boards.time);
            boards.Rows[ScoreBoard.Kills] = Records(reply.boards.kills);
            boards.Rows[ScoreBoard.Gold] = Records(reply.boards.gold);
            boards.Rows[ScoreBoard.Level] = Records(reply.boards.level);
            return boards;
        }

        /// <summary>What one Fetch came back with, kept per board so each option can be read on its own.</summary>
        public class WorldBoards
        {
            public bool Available;
            public string Version;
            public int Runs, Players;
            public readonly Dictionary<ScoreBoard, List<RunRecord>> Rows = new Dictionary<ScoreBoard, List<RunRecord>>();
            /// <summary>
            /// A missing board returns a new empty list that isn't stored, so adding to it changes
            /// nothing in Rows.
            /// </summary>
            public List<RunRecord> Top(ScoreBoard board) => Rows.TryGetValue(board, out var l) ? l : new List<RunRecord>();
        }

        [Serializable]
        private class Boards
        {
            public Row[] time, kills, gold, level;
        }

        [Serializable]
        private class Row
        {
            public string id, name, hero, when;
            public float seconds;
            public int kills, level, difficulty, players;
            public long gold;
            public bool won;
        }

        #endregion
        [Serializable]
        private class RunReply
        {
            public bool ok;
            public Kit loadout;
        }

        /// <summary>
        /// Turns site rows into RunRecords for the board UI. A null array gives an empty list.
        /// </summary>
        private static List<RunRecord> Records(Row[] rows)
        {
            var list = new List<RunRecord>();
            if (rows == null) return list;
            foreach (var s in rows)
            {
                var hero = s.hero ?? "";
                // The character id is recovered from the first roster entry whose Name matches the
                // hero name. An unmatched or empty hero gets an empty CharacterId.
                var def = Array.Find(CharacterRoster.All, d => d.Name == hero);
                // Blank names show as "Player". Ending is 2 for a won run and 1 otherwise.
                list.Add(new RunRecord
                {
                    Id = s.id,
                    Player = string.IsNullOrWhiteSpace(s.name) ? "Player" : s.name,
                    CharacterId = def != null ? def.Id : "",
                    CharacterName = hero,
                    Seconds = s.seconds, Kills = s.kills, Gold = s.gold, Level = s.level,
                    Difficulty = s.difficulty, Won = s.won, Ending = s.won ? 2 : 1,
                    Players = s.players,
                    When = DateTime.TryParse(s.when, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) ? t.Ticks : 0L
                });
            }
            return list;
        }

        /// <summary>
        /// HMAC-SHA256 of the body keyed with Key, written as lowercase hex. The 32-byte digest
        /// gives exactly 64 characters, the StringBuilder capacity.
        /// </summary>
        internal static string Sign(byte[] body)
        {
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(Key)))
            {
                var sb = new StringBuilder(64);
                foreach (var b in h.ComputeHash(body))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
