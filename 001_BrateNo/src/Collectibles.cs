/*
 * Keeps a saved binder of collector cards. The card list is built lazily from the hero roster, the
 * campaign regions, the relic catalog and a fixed set of places, and each card-and-finish pair is
 * tracked as one Entry. RollPack counts every pack and rolls whether it holds a card. A caller
 * passes a hit to Collect, which records copies, first-pull time, unseen state and the current
 * run's pulls. Reads of owned state go through Load, which fills data and the owned index once.
 * Each change calls Save, and both steps touch collection.json only while Progression.Tracking is
 * on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The collector-card binder. Every hero, boss, relic and place has one collector card, in
    /// four finishes. About one level-up pack in 250 holds one; the finish is then Common 62%,
    /// Shiny 26%, Legendary 10% or Mythic 2%. The binder keeps how many copies of each finish are
    /// owned, when each was first pulled and whether it is still unseen, in collection.json.
    /// Like Progression, bot, batch and fast-forwarded runs neither read nor write the file.
    /// </summary>
    public static class Collectibles
    {
        /// <summary>One card out of a pack: Count is the copies owned once it is collected.</summary>
        public struct Pull
        {
            public Collectible Card;
            public CardFinish Finish;
            public bool IsNew;
            public int Count;
        }

        /// <summary>
        /// Base chance per pack before luck is applied.
        /// </summary>
        const float PackChance = 1f / 250f;
        /// <summary>Finish odds in percent, Common to Mythic.</summary>
        static readonly int[] FinishOdds = { 62, 26, 10, 2 };
        const int Finishes = 4;

        /// <summary>
        /// Cached card list, built on first access to All.
        /// </summary>
        static List<Collectible> all;
        /// <summary>
        /// Null means not yet loaded; Load uses it as that flag.
        /// </summary>
        static SaveData data;
        /// <summary>
        /// Index by Key(card, finish) over the same Entry objects held in data.Cards, so changing
        /// an entry through either one updates the saved list.
        /// </summary>
        static readonly Dictionary<string, Entry> owned = new Dictionary<string, Entry>();

        /// <summary>
        /// Pulls collected during the run named by RunId; Collect clears it when it sees a
        /// different run.
        /// </summary>
        public static readonly List<Pull> RunPulls = new List<Pull>();
        /// <summary>The run RunPulls belong to.</summary>
        public static string RunId { get; private set; }

        /// <summary>
        /// Runs at subsystem registration, so the binder is read afresh each play session even when
        /// Unity skips domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            data = null;
            owned.Clear();
            RunPulls.Clear();
            RunId = null;
        }

        static string FilePath => Path.Combine(Application.persistentDataPath, "collection.json");

        /// <summary>Every card in album order: heroes, bosses, relics, places.</summary>
        public static IReadOnlyList<Collectible> All
        {
            get
            {
                if (all == null) all = Build();
                return all;
            }
        }

        /// <summary>Cards counted once per finish.</summary>
        public static int Total => All.Count * Finishes;
        /// <summary>
        /// Counts each card once, whatever its finish.
        /// </summary>
        public static int Subjects => All.Count;

        public static int UniqueOwned
        {
            get
            {
                Load();
                int n = 0;
                // Counts owned card-finish pairs, so the most it can reach is Total.
                foreach (Entry o in owned.Values) if (o.Count > 0) n++;
                return n;
            }
        }

        public static int SubjectsOwned
        {
            get
            {
                int n = 0;
                // A card counts once any of its finishes is owned.
                foreach (Collectible c in All) if (BestOwned(c) >= 0) n++;
                return n;
            }
        }

        public static int PacksOpened { get { Load(); return data.PacksOpened; } }
        public static int Hits { get { Load(); return data.Hits; } }

        public static int UnseenCount
        {
            get
            {
                Load();
                int n = 0;
                foreach (Entry o in owned.Values) if (o.Count > 0 && o.Unseen) n++;
                return n;
            }
        }

        /// <summary>Counts the pack opened and rolls whether it holds a collector card.</summary>
        public static bool RollPack(float luck, out Pull pull)
        {
            // On a miss Card stays null, so only a hit's pull may be passed to Collect.
            pull = default(Pull);
            Load();
            // Every pack is counted and saved, hit or not.
            data.PacksOpened++;
            // Luck raises the chance in proportion: +0.3 luck makes it 1 in about 192.
            bool hit = All.Count > 0 && UnityEngine.Random.value < PackChance * (1f + Mathf.Max(0f, luck));
            if (hit)
            {
                // The integer Range excludes its maximum, so each card index from 0 to Count-1 is
                // equally likely.
                pull.Card = All[UnityEngine.Random.Range(0, All.Count)];
                pull.Finish = RollFinish();
            }
            Save();
            return hit;
        }

        static CardFinish RollFinish()
        {
            // Example: a roll of 90 drops past Common (90-62=28) and Shiny (28-26=2), and 2 < 10
            // gives Legendary. A roll of 99 ends at 1 < 2, which is Mythic.
            int roll = UnityEngine.Random.Range(0, 100);
            for (int f = 0; f < Finishes; f++)
            {
                if (roll < FinishOdds[f]) return (CardFinish)f;
                roll -= FinishOdds[f];
            }
            return CardFinish.Common;
        }

        /// <summary>Puts a rolled card in the binder and the run's pulls; returns it with IsNew and Count.</summary>
        public static Pull Collect(Pull pull)
        {
            Load();
            string key = Key(pull.Card, pull.Finish);
            // The first copy of a pair creates its entry in both the index and the saved list.
            if (!owned.TryGetValue(key, out Entry o))
            {
                o = new Entry { Key = key };
                owned[key] = o;
                data.Cards.Add(o);
            }
            // IsNew is also true for an entry loaded with Count 0.
            pull.IsNew = o.Count == 0;
            if (pull.IsNew) o.FirstPulled = DateTime.UtcNow.Ticks;
            o.Count++;
            // Every copy marks the pair unseen again, duplicates included.
            o.Unseen = true;
            pull.Count = o.Count;
            data.Hits++;

            // With no GameManager the run id is null, and pulls still gather under that null run.
            string run = GameManager.Instance != null ? GameManager.Instance.RunId : null;
            if (run != RunId) { RunId = run; RunPulls.Clear(); }
            RunPulls.Add(pull);
            Save();
            return pull;
        }

        public static int Owned(Collectible c, CardFinish finish)
        {
            Load();
            // A null card or an unknown pair counts as zero copies.
            return c != null && owned.TryGetValue(Key(c, finish), out Entry o) ? o.Count : 0;
        }

        /// <summary>The best finish owned as its index, or -1 when none is.</summary>
        public static int BestOwned(Collectible c)
        {
            // Walks from Mythic down and returns the first owned index; owning Common and
            // Legendary returns 2.
            for (int f = Finishes - 1; f >= 0; f--) if (Owned(c, (CardFinish)f) > 0) return f;
            return -1;
        }

        public static bool IsUnseen(Collectible c, CardFinish finish)
        {
            Load();
            return c != null && owned.TryGetValue(Key(c, finish), out Entry o) && o.Count > 0 && o.Unseen;
        }

        public static bool AnyUnseen(Collectible c)
        {
            for (int f = 0; f < Finishes; f++) if (IsUnseen(c, (CardFinish)f)) return true;
            return false;
        }

        public static void MarkSeen(Collectible c, CardFinish finish)
        {
            Load();
            // Nothing is saved when the pair is already seen or not in the binder.
            if (c == null || !owned.TryGetValue(Key(c, finish), out Entry o) || !o.Unseen) return;
            o.Unseen = false;
            Save();
        }

        /// <summary>Local time the finish was first pulled, or null when it is not owned.</summary>
        public static DateTime? FirstPulled(Collectible c, CardFinish finish)
        {
            Load();
            // Pairs never pulled, or holding no positive timestamp, give null.
            if (c == null || !owned.TryGetValue(Key(c, finish), out Entry o) || o.Count == 0 || o.FirstPulled <= 0) return null;
            // The timestamp is stored as UTC ticks and shown in local time.
            return new DateTime(o.FirstPulled, DateTimeKind.Utc).ToLocalTime();
        }

        /// <summary>
        /// Example: card 7 of 31 reads "#07 / 31".
        /// </summary>
        public static string NumberText(Collectible c) => $"#{c.Number:00} / {All.Count:00}";

        public static string FinishName(CardFinish f)
        {
            switch (f)
            {
                case CardFinish.Shiny: return "SHINY";
                case CardFinish.Legendary: return "LEGENDARY";
                case CardFinish.Mythic: return "MYTHIC";
                default: return "COMMON";
            }
        }

        public static Color FinishColor(CardFinish f) => ComicCollector.FinishColor(f);

        public static string CategoryName(CardCategory c)
        {
            switch (c)
            {
                case CardCategory.Hero: return "HERO";
                case CardCategory.Boss: return "BOSS";
                case CardCategory.Item: return "RELIC";
                default: return "PLACE";
            }
        }

        /// <summary>
        /// Example: the Legendary finish of a card is its key followed by "/2".
        /// </summary>
        static string Key(Collectible c, CardFinish f) => c.Key + "/" + (int)f;

        /// <summary>Reads the file once; while not tracking the binder starts empty and stays in memory.</summary>
        static void Load()
        {
            if (data != null) return;
            // A null from the file loader, or tracking being off, both start an empty binder.
            data = (Progression.Tracking ? SafeJsonFile.Load<SaveData>(FilePath, "[Collectibles]") : null) ?? new SaveData();
            // Guards against a file whose card list is missing.
            if (data.Cards == null) data.Cards = new List<Entry>();
            owned.Clear();
            foreach (Entry o in data.Cards)
                if (o != null && !string.IsNullOrEmpty(o.Key)) owned[o.Key] = o;
        }

        static void Save()
        {
            // With tracking off, changes live only in memory until ResetStatics clears them.
            if (!Progression.Tracking || data == null) return;
            SafeJsonFile.Save(FilePath, data, "[Collectibles]");
        }

        static List<Collectible> Build()
        {
            var list = new List<Collectible>();
            // The order of these sections sets each card's Number: heroes, region bosses, the two
            // fixed bosses, relics, then places.
            foreach (CharacterDefinition hero in CharacterRoster.All)
            {
                if (hero == null) continue;
                // Chaos is clamped to 0–9 in the stats line; the other stats are shown as they
                // are.
                list.Add(new Collectible
                {
                    Key = "hero:" + hero.Id, Category = CardCategory.Hero, Name = hero.Name, Subtitle = hero.Title,
                    Stats = $"HP {hero.Durability} SPEED {hero.Mobility} DAMAGE {hero.Damage} CHAOS {Mathf.Clamp(hero.Chaos, 0, 9)}",
                    Flavor = hero.Quote, Accent = hero.Accent, Hero = hero, Initials = Initials(hero.Name),
                });
            }
            foreach (RegionDefinition region in CampaignDefinition.Regions)
            {
                // Each region gives one boss card, and the accent follows that region's relic when
                // one exists.
                EnemyDefinition boss = CampaignDefinition.Enemy(region.boss, true);
                GodRelicDefinition relic = GodRelicCatalog.ForRegion(region.id);
                list.Add(new Collectible
                {
                    Key = "boss:" + region.id, Category = CardCategory.Boss, Name = boss.name, Subtitle = "Boss of " + region.name,
                    Stats = relic != null ? "Drops " + relic.Name : "", Flavor = "It rules " + region.name + " and waits at its end.",
                    Accent = relic != null ? relic.Color : region.color, Monster = region.boss, HasMonster = true, Initials = Initials(boss.name),
                });
            }
            list.Add(new Collectible
            {
                Key = "boss:dragon", Category = CardCategory.Boss, Name = "The Dragon", Subtitle = "Wings over the map",
                Stats = "", Flavor = "When the sky goes dark, run.", Accent = new Color(1f, 0.45f, 0.15f), ArtId = "dragon", Initials = "D",
            });
            list.Add(new Collectible
            {
                Key = "boss:watcher", Category = CardCategory.Boss, Name = "The Watcher", Subtitle = "In the bell tower",
                Stats = "", Flavor = "It never moves while you look at it.", Accent = new Color(0.74f, 0.71f, 0.64f), ArtId = "watcher", Initials = "W",
            });
            foreach (GodRelicDefinition relic in GodRelicCatalog.All)
            {
                // When a relic's region id matches no campaign region, the subtitle drops the "of"
                // part and the flavour uses the raw id.
                RegionDefinition region = Region(relic.Region);
                list.Add(new Collectible
                {
                    Key = "relic:" + relic.Region, Category = CardCategory.Item, Name = relic.Name,
                    Subtitle = "God relic" + (region != null ? " of " + region.name : ""), Stats = relic.Description,
                    Flavor = "Dropped by the boss of " + (region != null ? region.name : relic.Region) + ".",
                    Accent = relic.Color, ArtId = relic.Region, Initials = Initials(relic.Name),
                });
            }
            // The places: the keep and its four sectors, then every other region.
            foreach (var (id, name, region) in new[]
            {
                ("keep", "The Forsaken Keep", "keep"), ("bailey", "The Outer Bailey", "keep"),
                ("graveyard", "The Royal Graveyard", "keep"), ("catacombs", "The Catacombs", "keep"),
                ("demongate", "The Demon Gate", "keep"), ("blackwood", "The Blackwood Hunt", "blackwood"),
                ("prison", "The Living Prison", "prison"), ("parish", "The Drowned Parish", "parish"),
                ("ruins", "The Walking Ruins", "ruins"), ("expanse", "The Unborn Expanse", "expanse"),
            })
            {
                // Subtitle, Flavor and Accent read home directly, so each region id in this table
                // has to name a campaign region.
                RegionDefinition home = Region(region);
                // An entry whose id equals its region is the region itself; the others are sectors
                // of it.
                list.Add(new Collectible
                {
                    Key = "place:" + id, Category = CardCategory.Place, Name = name,
                    Subtitle = id == region ? "Region" : "Sector of " + home.name, Stats = "",
                    Flavor = id == region ? "Boss: " + CampaignDefinition.Enemy(home.boss, true).name : "",
                    Accent = Color.Lerp(home.color, Color.white, 0.35f), ArtId = id, Initials = Initials(name),
                });
            }
            // Numbers are 1-based in list order and feed NumberText.
            for (int i = 0; i < list.Count; i++) list[i].Number = i + 1;
            return list;
        }

        static RegionDefinition Region(string id)
        {
            foreach (RegionDefinition r in CampaignDefinition.Regions) if (r.id == id) return r;
            return null;
        }

        /// <summary>Up to two initials, skipping "The".</summary>
        static string Initials(string name)
        {
            string s = "";
            // Example: "The Forsaken Keep" gives "FK"; a null name gives an empty string.
            foreach (string word in (name ?? "").Split(' '))
                if (word.Length > 0 && word != "The" && s.Length < 2) s += char.ToUpperInvariant(word[0]).ToString();
            return s;
        }

        [Serializable]
        class SaveData
        {
            /// <summary>
            /// Written to the file with every save.
            /// </summary>
            public int Version = 1;
            public int PacksOpened;
            public int Hits;
            public List<Entry> Cards = new List<Entry>();
        }

        /// <summary>One finish of one card: "card key/finish".</summary>
        [Serializable]
        class Entry
        {
            /// <summary>
            /// The pair's key as built by Key, and also its lookup key in owned.
            /// </summary>
            public string Key;
            public int Count;
            public bool Unseen;
            /// <summary>UTC ticks.</summary>
            public long FirstPulled;
        }
    }
}
