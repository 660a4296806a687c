/*
 * Runs a slot-machine presentation of a won item on its own unscaled clock, driven each frame from
 * Update and drawn from the same fields in OnGUI. Play only queues a Win. Update dequeues it while
 * the game is playing and calls Begin, which resets all per-spin state, builds the reel's cast of
 * symbols and asks the GameManager to enter its jackpot state. Step then advances the clock, fires
 * sounds as time marks are crossed, lands the reel at stopAt and calls Won, which throws coins.
 * Afterwards Update waits for input: collect starts a short fade and then ends the jackpot, and
 * reroll asks RunEconomy for another item, either spinning again or calling BlowUp when it gets 0.
 * OnGUI swallows mouse clicks into a flag that the next Update reads, and every colour it draws
 * passes through A, so the outro alpha fades the whole overlay at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A treasure-chest opening shaped like a slot machine. The machine drops in, the lever is
    /// pulled and the reel spins before landing on the item that was won; rarer items spin
    /// longer and get a bigger coin shower. The card then shows the item until the player
    /// collects it, or rerolls it - a reroll either spins again for a new item or blows the
    /// machine up.
    /// </summary>
    public sealed class ChestJackpot : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this object; Play does
        /// nothing while it is null.
        /// </summary>
        public static ChestJackpot Instance { get; private set; }

        /// <summary>
        /// Card geometry. TextW = 1000 - 289 = 711, which is the card (1000) minus both Edge insets
        /// (26), the art panel (220), its 3-unit divider and Pad (20) on each side of the text.
        /// </summary>
        const float CardW = 1000f, Outer = 4f, Band = 7f, Rule = 2f;
        const float Edge = 13f, ArtW = 220f, Mast = 40f, Pad = 20f, TextW = CardW - 289f;
        /// <summary>
        /// Body text of the bust card; DrawBust measures its height to size that card.
        /// </summary>
        const string BustLine = "Went up in smoke with it. Better luck on the next chest.";

        static readonly Color Gold = Hex(0xFFC93D), Fire = new Color(1f, 0.45f, 0.12f);
        static readonly Color Stock = Hex(0xC8213A), StockDark = Hex(0x6E0E1E), StockLight = Hex(0xFF7A62);
        static readonly Color Steel = Hex(0xA9B4C2), Ball = Hex(0xE8483B);
        static readonly Color Brass = Hex(0xC98A12), Shine = Hex(0xFFF3B0), Mouth = Hex(0x120C12);
        /// <summary>
        /// Coins per row of the tray heap, bottom row first, 42 in all; Heap fills rows in this
        /// order.
        /// </summary>
        static readonly int[] HeapRows = { 12, 10, 8, 6, 4, 2 };

        // All times are seconds on the machine's own unscaled clock
        const float IntroTime = 0.45f, LeverAt = 0.28f, SpinAt = 0.5f, StopTime = 1.6f;
        /// <summary>
        /// InputGuard ignores clicks in the first 0.3 s of every spin, respins included. ReadDelay
        /// is both the wait before the card's buttons appear and the wait before Update accepts
        /// collect or reroll. OutroTime is the fade length and is also reused as the timing of the
        /// title and explosion bursts.
        /// </summary>
        const float Decel = 0.3f, InputGuard = 0.3f, ReadDelay = 1f, OutroTime = 0.25f;
        /// <summary>
        /// SkipSpeed multiplies the clock while the player skips before the win. Speed is the
        /// reel's full speed in bays per second.
        /// </summary>
        const float SkipSpeed = 5f, Speed = 17f;
        /// <summary>
        /// Land is the bay index the reel comes to rest on, where SymbolAt always puts the won
        /// item. MaxCoins caps the live coin list.
        /// </summary>
        const int Land = 1000, MaxCoins = 260;
        const float Cell = 112f, ReelW = 280f;
        const float MarqueeY = 96f, MarqueeH = 92f;
        const float BodyY = 184f, BodyW = 760f, BodyH = 412f;
        const float ReelY = 216f, TrayY = 566f, CardY = 646f;

        /// <summary>
        /// Null means the machine is idle. Update and OnGUI both key on this field.
        /// </summary>
        EquipmentDefinition item;
        Win win;

        /// <summary>
        /// winAt and boomAt are set to float.MaxValue in Begin, so Since stays hugely negative
        /// until Won or BlowUp records the real time.
        /// </summary>
        float clock, stopAt, decel, winAt, boomAt;
        /// <summary>
        /// closing is -1 while the machine is up, and otherwise the seconds spent in the outro.
        /// alpha goes from 1 to 0 over that outro and scales every drawn colour.
        /// </summary>
        float closing, alpha = 1f;
        bool stopped, skipping, won, blownUp;
        /// <summary>
        /// respin marks a reroll's spin, where the machine is already on screen. clicked is set by
        /// OnGUI and consumed by the next Update.
        /// </summary>
        bool respin, clicked;
        /// <summary>
        /// Per-spin hash seed for SymbolAt, in 1..int.MaxValue-1, so each spin shows a different
        /// strip.
        /// </summary>
        uint seed;

        float shake, flash;
        /// <summary>
        /// rain is the remaining seconds of falling coins, rainRate is the coins per second, and
        /// rainCarry holds the fractional coin left over between frames.
        /// </summary>
        float rain, rainRate, rainCarry;
        float heartbeat;
        /// <summary>
        /// The bay the payline showed on the previous Step. A tick sound plays when it changes.
        /// </summary>
        int lastTick;

        GUIStyle titleStyle, amountStyle, nameStyle;
        /// <summary>
        /// Built once per spin in Caption, so repaints don't rebuild the strings.
        /// </summary>
        string betText, tierLine, stackLine, stackTab, crestText, rerollText, hintText;
        /// <summary>
        /// Wins waiting their turn. One is taken only when item is null and the game is playing.
        /// </summary>
        readonly Queue<Win> queue = new Queue<Win>();
        readonly List<Coin> coins = new List<Coin>();
        readonly List<Chunk> wreck = new List<Chunk>();
        /// <summary>
        /// Ids the reel may show around the landing bay. It is rebuilt in Begin and is never left
        /// empty.
        /// </summary>
        readonly List<int> symbols = new List<int>();
        /// <summary>
        /// Built lazily in EnsureTextures and shared by every instance.
        /// </summary>
        static Texture2D rays, dots;

        bool Legendary => item.Tier == Rarity.Legendary;
        /// <summary>
        /// True for any tier ordered above Common, so it also holds for Legendary wherever the enum
        /// puts Legendary above Common.
        /// </summary>
        bool Rare => item.Tier > Rarity.Common;
        // The suspense stretch before a rarer item lands
        bool Teasing => !won && !stopped && Rare && clock >= 1.3f;
        /// <summary>
        /// Seconds since the win, or since the explosion once the machine has blown up. Because won
        /// stays true after a bust, readiness and card timing restart from boomAt.
        /// </summary>
        float Since => blownUp ? clock - boomAt : clock - winAt;

        /// <summary>Canvas width at a GUI scale that is 1080 units high.</summary>
        static float CanvasWidth => Screen.width * 1080f / Mathf.Max(1, Screen.height);

        /// <summary>
        /// Ignores the call when there is no live instance or the catalog has no such item. Nothing
        /// plays until a later Update picks the win up.
        /// </summary>
        public static void Play(int itemId, int stacks, int price, bool free)
        {
            if (Instance == null || EquipmentCatalog.Get(itemId) == null) return;
            // Queued, not played: Update starts it once the game is playing
            Instance.queue.Enqueue(new Win
            {
                Item = itemId, Stacks = stacks, Price = price, Free = free
            });
        }

        void Awake() => Instance = this;

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Order each frame: start a queued win, or drop everything if the game left the jackpot
        /// state, then Step, the time scale, the outro, and finally input.
        /// </summary>
        void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null) return;
            if (item == null)
            {
                // Only one spin runs at a time. Further wins wait in the queue until item goes
                // back to null.
                if (queue.Count > 0 && gm.IsPlaying) Begin(queue.Dequeue(), gm);
                return;
            }
            // Something else ended the jackpot state: drop the machine
            if (gm.State != GameState.Jackpot)
            {
                // Clearing item returns the machine to idle without calling EndJackpot, because
                // the game state has already moved on.
                item = null;
                coins.Clear(); wreck.Clear();
                return;
            }

            // Clamped to 0.1 s so a hitch can't leap the reel, the coins or the sound marks far
            // past their timings.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // A click from OnGUI counts the same as the interact and confirm inputs. The flag is
            // reset at once so each click is read only once.
            bool click = clicked || GameInput.InteractPressed || GameInput.ConfirmPressed;
            clicked = false;
            Step(dt);
            // Outside coop the run slows to a stop while the machine opens
            float intro = clock / IntroTime;
            // Only outside coop, this eases game time down with 1 - intro², so clock 0.225 gives
            // intro 0.5 and a time scale of 0.75. From IntroTime on, and at once on a respin, the
            // time scale is 0.
            if (!Coop.Active) Time.timeScale = intro < 1f && !respin ? 1f - intro * intro : 0f;

            // During the outro no input is read. After 0.25 s the machine clears itself and hands
            // control back through EndJackpot.
            if (closing >= 0f)
            {
                closing += dt;
                alpha = 1f - Mathf.Clamp01(closing / OutroTime);
                if (closing >= OutroTime)
                {
                    item = null;
                    coins.Clear(); wreck.Clear();
                    gm.EndJackpot();
                }
                return;
            }

            // Ready one ReadDelay after the win or the bust, which is the same moment DrawCard and
            // DrawBust show their buttons.
            bool ready = won && Since >= ReadDelay;
            // Reroll takes its own key rather than a click, and is refused after a bust.
            if (ready && !blownUp && GameInput.RerollPressed) { Reroll(gm); return; }
            if (!click || clock < InputGuard) return;
            // A click before the win only sets skipping, which runs the clock at SkipSpeed until
            // Won.
            if (!won) { skipping = true; return; }
            // Once ready, a click collects the item or, after a bust, continues. A click while won
            // but not yet ready is dropped.
            if (ready)
            {
                closing = 0f;
                Sfx.Play(SfxId.Confirm, 0.6f, 1f, 0.06f);
            }
        }

        /// <summary>
        /// RunEconomy.Reroll returns a new item id, or 0. A new id restarts the spin with
        /// again=true, carrying the price and free flag over and reading the stack count from the
        /// inventory; 0 blows the machine up. With no RunEconomy nothing happens.
        /// </summary>
        void Reroll(GameManager gm)
        {
            var run = RunEconomy.Instance;
            if (run == null) return;
            int next = run.Reroll(item.Id);
            if (next != 0)
            {
                Sfx.Play(SfxId.Ding, 0.8f, 1.3f, 0f);
                Begin(new Win
                {
                    Item = next, Stacks = EquipmentCombat.Inventory.Stacks(next),
                    Price = win.Price, Free = win.Free, Rerolled = true
                }, gm, true);
            }
            else BlowUp();
        }

        /// <summary>
        /// Keeps won true and starts the bust phase: from here Since counts from boomAt, the coin
        /// rain stops, and the machine, its coins and tray are replaced by the explosion in OnGUI.
        /// </summary>
        void BlowUp()
        {
            blownUp = true;
            boomAt = clock;
            rain = 0f;
            coins.Clear();
            flash = 1f;
            // StopTime is reused as the shake amount. 1.6 decays at 2.2 per second, so the shake
            // lasts about 0.73 s, with its strength falling off by the square.
            shake = StopTime;

            Sfx.Play(SfxId.FireballBoom, 0.9f, 1.1f, 0f);
            Sfx.Play(SfxId.Shatter, 0.8f, 0.8f, 0f);
            Sfx.Play(SfxId.Clang, 0.5f, 0.5f, 0f);

            var colors = new[] { Gold, Stock, StockDark, Steel, ComicTheme.Paper, ComicTheme.Ink };
            // The same y as OnGUI's pivot. Chunk x is an offset from the screen centre, and y is
            // absolute canvas height.
            float mid = 369.4f;
            // 70 pieces of wreckage. Subtracting 0.6 from the sine biases the throw upward on the
            // y-down canvas before gravity in Step pulls them down.
            for (int i = 0; i < 70; i++)
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float sp = UnityEngine.Random.Range(500f, 1700f);
                wreck.Add(new Chunk
                {
                    Pos = new Vector2(UnityEngine.Random.Range(-300f, 300f),
                        mid + UnityEngine.Random.Range(-200f, 200f)),
                    Vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a) - 0.6f) * sp,
                    Size = UnityEngine.Random.Range(12f, 54f),
                    Spin = UnityEngine.Random.Range(0f, 360f),
                    SpinRate = UnityEngine.Random.Range(-720f, 720f),
                    Color = colors[UnityEngine.Random.Range(0, colors.Length)]
                });
            }
            // Smoke rolls up out of the wreck
            for (int i = 0; i < 14; i++)
            {
                // Smoke has no gravity in Step and rises at 50 to 140 units per second. A starting
                // Age up to 0.3 s puts some puffs past their 0.15 s fade-in at once.
                wreck.Add(new Chunk
                {
                    Pos = new Vector2(UnityEngine.Random.Range(-220f, ArtW), mid + UnityEngine.Random.Range(-120f, 120f)),
                    Vel = new Vector2(UnityEngine.Random.Range(-60f, 60f), UnityEngine.Random.Range(-140f, -50f)),
                    Size = UnityEngine.Random.Range(160f, 320f),
                    Age = UnityEngine.Random.Range(0f, 0.3f),
                    Smoke = true,
                    Color = Color.Lerp(new Color(0.2f, 0.18f, 0.2f), new Color(0.36f, 0.33f, 0.35f), UnityEngine.Random.value)
                });
            }
        }

        /// <summary>
        /// Resets every per-spin field, so the caller only supplies the Win. Clearing coins and
        /// wreck here also wipes the previous spin's particles on a reroll.
        /// </summary>
        void Begin(Win next, GameManager gm, bool again = false)
        {
            win = next;
            item = EquipmentCatalog.Get(next.Item);
            clock = shake = flash = rain = rainCarry = heartbeat = 0f;
            winAt = boomAt = float.MaxValue;
            closing = -1f;
            alpha = 1f;
            skipping = won = blownUp = clicked = false;
            respin = again;
            seed = (uint)UnityEngine.Random.Range(1, int.MaxValue);
            coins.Clear(); wreck.Clear();

            // The reel's cast: only gear the player can actually reach
            symbols.Clear();
            foreach (var e in EquipmentCatalog.All)
            {
                // The cast is gear that is not a bargain item, is eligible for the current player
                // and is unlocked by progression.
                if (!e.Bargain && e.Eligible(Player.Instance) && Progression.Available(e))
                    symbols.Add(e.Id);
            }
            // Falls back to the won item so SymbolAt's modulo never runs on an empty list.
            if (symbols.Count == 0) symbols.Add(item.Id);

            // Rarer wins spin longer before they land
            float hold = Legendary ? 1.3f : Rare ? 0.5f : 0f;
            stopAt = StopTime + hold;
            decel = Decel + hold;
            stopped = false;
            // Seeds lastTick with the current bay so the first Step doesn't play a spurious tick.
            lastTick = Mathf.FloorToInt(ReelPos() + 0.5f);
            Caption();
            // A respin skips BeginJackpot and leaves the time scale alone, because the game is
            // already paused under the machine.
            if (respin) return;   // the machine is already up
            gm.BeginJackpot();
            // Full game speed at the start of the intro, which Update then eases down to 0.
            Time.timeScale = 1f;
        }

        void Step(float dt)
        {
            float before = clock;
            // True only on the one step whose clock passes the mark, so each sound fires once even
            // at SkipSpeed.
            bool Crossed(float at) => before < at && clock >= at;

            clock += dt * (skipping && !won ? SkipSpeed : 1f);

            if (Crossed(LeverAt))
            {
                Sfx.Play(SfxId.Reel, 0.7f, StopTime, 0f);
                Sfx.Play(SfxId.Clang, 0.3f, 0.6f, 0f);
            }
            if (Crossed(SpinAt)) Sfx.Play(SfxId.Whoosh, 0.5f, 1.4f, 0f);

            // Landing happens once per spin. From then on ReelPos switches to its settle wobble.
            if (!stopped && clock >= stopAt)
            {
                stopped = true;
                Sfx.Play(SfxId.ReelStop, 0.85f, 1f, 0f);
                if (Legendary) Sfx.Play(SfxId.Thud, 0.9f, 0.8f, 0f);
                shake = Mathf.Max(shake, Legendary ? 1f : 0.5f);
            }
            else if (!stopped)
            {
                // One tick per symbol passing the payline
                int tick = Mathf.FloorToInt(ReelPos() + 0.5f);
                if (tick != lastTick)
                {
                    lastTick = tick;
                    Sfx.Play(SfxId.ReelTick, 0.3f, 1f, 0.03f);
                }
            }

            // Only while a legendary is teasing. heartbeat starts at 0, so the first beat plays on
            // the first teasing step and then every 0.45 s.
            if (Teasing && Legendary)
            {
                heartbeat -= dt;
                if (heartbeat <= 0f)
                {
                    heartbeat = 0.45f;
                    Sfx.Play(SfxId.Heartbeat, 0.9f, 1f, 0f);
                }
            }

            // Won fires 0.12 s after the reel stops, so the stop sound and the landing flash come
            // before the fanfare.
            if (!won && stopped && clock >= stopAt + 0.12f)
                Won();

            shake = Mathf.Max(0f, shake - dt * 2.2f);
            flash = Mathf.Max(0f, flash - dt * 2.8f);
            if (rain > 0f)
            {
                rain -= dt;
                // Example: rainRate 26 with a 0.016 s frame adds 0.416 per frame, so a coin spawns
                // about every 2 to 3 frames.
                rainCarry += dt * rainRate;
                // Rain spawns across the whole canvas width, because coin x is an offset from the
                // centre, and starts 40 units above the top edge.
                float spill = CanvasWidth * 0.5f;
                while (rainCarry >= 1f)
                {
                    AddCoin(new Vector2(UnityEngine.Random.Range(-spill, spill), -40f),
                        new Vector2(UnityEngine.Random.Range(-80f, 80f),
                                   UnityEngine.Random.Range(100f, 450f)));
                    rainCarry -= 1f;
                }
            }

            // Coins are structs, so each one is copied, changed and written back. Walking backward
            // lets RemoveAt run without skipping the next element. Gravity is 2400 units/s², and
            // coins are dropped once they are 60 units below the 1080-high canvas.
            for (int i = coins.Count - 1; i >= 0; i--)
            {
                var c = coins[i];
                c.Vel.y += 2400f * dt;
                c.Pos += c.Vel * dt;
                c.Spin += c.SpinRate * dt;
                if (c.Pos.y > 1140f) coins.RemoveAt(i);
                else coins[i] = c;
            }
            // Same walk for the wreckage. Smoke skips gravity and is also dropped once it is 3 s
            // old, which matches its fade-out in DrawExplosion.
            for (int i = wreck.Count - 1; i >= 0; i--)
            {
                var c = wreck[i];
                c.Age += dt;
                if (!c.Smoke) c.Vel.y += 2400f * dt;
                c.Pos += c.Vel * dt;
                c.Spin += c.SpinRate * dt;
                if (c.Pos.y > 1160f || (c.Smoke && c.Age > 3f))
                    wreck.RemoveAt(i);
                else
                    wreck[i] = c;
            }
        }

        /// <summary>
        /// Called once per spin from Step, guarded by won. It records winAt and sets off the sound,
        /// the flash and the coins.
        /// </summary>
        void Won()
        {
            won = true;
            winAt = clock;
            ComicMoments.Jackpot(item);
            flash = 1f;
            shake = Mathf.Max(shake, 0.7f);
            Sfx.Play(SfxId.WinFanfare, 0.8f, Legendary ? 0.94f : 1f, 0f);
            Sfx.Play(SfxId.Jackpot, 0.75f, Rare ? 1.06f : 1f, 0f);
            Sfx.Play(SfxId.CoinShower, 0.7f, 1f, 0.05f);
            if (Legendary) Sfx.Play(SfxId.AlarmBell, 0.5f, 1f, 0f);

            // A burst of coins thrown up out of the payout tray
            int shower = Legendary ? 150 : Rare ? 90 : 50;
            // 150, 90 or 50 coins thrown up from the tray mouth at y 586. AddCoin's cap can cut
            // this short.
            for (int i = 0; i < shower; i++)
            {
                AddCoin(new Vector2(UnityEngine.Random.Range(-90f, 90f), 586f),
                    new Vector2(UnityEngine.Random.Range(-950f, 950f), UnityEngine.Random.Range(-1750f, -700f)));
            }

            // Common wins get no rain. A legendary rains 60 a second for 3.5 s, up to 210 more
            // coins, held under MaxCoins together with the burst.
            rain = Legendary ? 3.5f : Rare ? 1.6f : 0f;
            rainRate = Legendary ? 60f : 26f;
        }

        void AddCoin(Vector2 pos, Vector2 vel)
        {
            // Coins past MaxCoins are dropped without notice. Size runs from 22 up to Mast (40),
            // and Spin starts anywhere within about one turn of radians.
            if (coins.Count >= MaxCoins) return;
            coins.Add(new Coin { Pos = pos, Vel = vel, Size = UnityEngine.Random.Range(22f, Mast), Spin = UnityEngine.Random.value * 6.3f, SpinRate = UnityEngine.Random.Range(5f, 14f) });
        }

        /// <summary>The reel is a tape of symbols: position counts bays, landing on bay Land.</summary>
        float ReelPos()
        {
            // t is the time left until the stop. Before SpinAt it is measured from SpinAt, so the
            // reel holds still (apart from the lever knock) until the spin starts.
            float t = stopAt - Mathf.Max(clock, SpinAt);
            // After landing, an overshoot of at most 0.2 bay dies out as e^(10t) while it
            // oscillates. At t = 0 both terms give exactly Land, so there is no jump.
            if (t <= 0f)
            {
                // Elastic settle onto the payline: over-shoot, then a few small wobbles
                return Land + 0.2f * Mathf.Exp(t * 10f) * Mathf.Sin(-t * 30f);
            }
            // vel holds the bays still to travel. Beyond the slowdown that is full-speed travel
            // plus Speed*decel/2, and inside the slowdown it is Speed*t²/(2*decel); both give
            // Speed*decel/2 at t = decel. Example for Common at clock 1.45: t = 0.15, so
            // 17*0.0225/0.6 ≈ 0.64 bay remains.
            float vel = t > decel ? Speed * (t - decel * 0.5f) : Speed * t * t / (2f * decel);
            // A small kick back while the lever is pulled
            float knock = (clock > LeverAt && clock < SpinAt)
                ? -0.3f * Mathf.Sin((clock - LeverAt) / (SpinAt - LeverAt) * Mathf.PI) : 0f;
            return Land - vel + knock;
        }

        float ReelSpeed()
        {
            // The rate of change of ReelPos: full Speed, then falling linearly to 0 over the last
            // decel seconds, and 0 before SpinAt and after the stop. DrawReel divides it by Speed
            // to get the blur.
            float t = stopAt - clock;
            return t > 0f && clock >= SpinAt ? Mathf.Min(1f, t / decel) * Speed : 0f;
        }

        /// <summary>Symbol at a given bay: the won item on the landing bay, a hashed pick from the cast elsewhere.</summary>
        int SymbolAt(int k)
        {
            if (k == Land) return item.Id;
            // A different hash every bay, so the tape shows no pattern
            int bits = (k * unchecked((int)0x9E3779B1)) ^ (int)seed;
            bits = (bits ^ (int)((uint)bits >> 15)) * unchecked((int)0x85EBCA77);
            // The mix is taken as unsigned so the remainder is never negative.
            int i = (int)((uint)(bits ^ (int)((uint)bits >> 13)) % (uint)symbols.Count);
            // With more than one id in the cast, the bays directly above and below Land step to
            // the next entry if they hashed to the won item.
            if (symbols[i] == item.Id && symbols.Count > 1 && Mathf.Abs(k - Land) <= 1) i = (i + 1) % symbols.Count;
            return symbols[i];
        }

        static bool Calm => GameSettings.ReducedMotion;
        static Color Ink => ComicTheme.Ink;
        static Color Paper => ComicTheme.Paper;
        Color RarityC => ComicTheme.RarityColor(item.Tier);
        /// <summary>
        /// Common wins use the yellow accent instead of their rarity colour.
        /// </summary>
        Color PrizeColor => item.Tier == Rarity.Common ? ComicTheme.Yellow : RarityC;

        // region draw

        void OnGUI()
        {
            if (item == null) return;
            // A lower GUI.depth draws over OnGUI layers that use a higher depth.
            GUI.depth = -20;

            // Swallow any click that lands while the machine is up: the next Update reads it
            if (Event.current.type == EventType.MouseDown)
            {
                clicked = true;
                Event.current.Use();
            }
            // All drawing happens on Repaint only; layout and other events stop here.
            if (Event.current.type != EventType.Repaint) return;

            float wPx = UIKit.Begin();
            // The canvas is always 1080 units high, and its width comes from UIKit.Begin.
            float hPx = 1080f;
            float cx = wPx * 0.5f;

            EnsureStyles();
            EnsureTextures();

            var restore = GUI.matrix;
            // Intro progress from 0 to 1. A respin starts at 1, so the machine doesn't drop in
            // again.
            float open = respin ? 1f : Mathf.Clamp01(clock / IntroTime);
            // Oscillates between 0 and 1 about 1.4 times per second, on real time so it runs even
            // when game time is paused.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 9f);
            Box(new Rect(0f, 0f, wPx, hPx), ComicTheme.A(ComicTheme.Backdrop, 0.86f * Mathf.SmoothStep(0f, 1f, open)));
            if (Teasing)
            {
                // Red creeping in around the edges while the reel slows
                UIKit.Vignette(new Rect(0f, 0f, wPx, hPx), A(new Color(1f, 0.15f, 0.1f, 0.3f + 0.3f * pulse)));
            }
            if (blownUp)
            {
                UIKit.Vignette(new Rect(0f, 0f, wPx, hPx), A(ComicTheme.A(Fire, Mathf.Lerp(0.6f, 0.2f, Mathf.Clamp01(Since / 1.5f)))));
            }
            else if (won)
            {
                UIKit.Vignette(new Rect(0f, 0f, wPx, hPx), A(ComicTheme.A(PrizeColor, 0.08f + 0.06f * pulse)));
            }

            var pivot = new Vector2(cx, 369.4f);
            // The shake is squared, then scaled by 22: shake 1 moves up to 22 units and 0.5 only
            // 5.5. Reduced motion turns it off.
            Vector2 tx = Calm ? Vector2.zero : shake * shake * 22f *
                new Vector2(Mathf.Sin(Time.unscaledTime * 71f), Mathf.Cos(Time.unscaledTime * 53f));

            // Drawn first so the burst sits behind the machine and the title.
            if (won) DrawTitleBurst(cx, Since);

            // After a bust the machine, rays and coins are no longer drawn; the explosion stands
            // in their place.
            if (blownUp) DrawExplosion(cx, pivot);
            else
            {
                // Slowly turning rays behind the machine
                Color glow = won ? ComicTheme.A(PrizeColor, 0.16f) : ComicTheme.A(Gold, 0.07f);
                glow.a *= open;
                // The rays turn 14 degrees per second around the pivot, and stand still under
                // reduced motion.
                GUI.matrix = restore * Around(pivot, Calm ? 0f : Time.unscaledTime * 14f, 1f);
                Tex(new Rect(pivot.x - 650f, pivot.y - 650f, 1300f, 1300f), rays, glow);

                // The machine drops in from above as it opens
                float drop = Calm ? 0f : (1f - EaseOutBack(open)) * -760f;
                GUI.matrix = restore * Matrix4x4.Translate(new Vector3(tx.x, tx.y + drop, 0f));
                DrawMachine(cx);
                GUI.matrix = restore;

                // Coins are drawn after the matrix is reset, so they neither shake nor drop with
                // the machine.
                DrawCoins(cx);
            }

            if (won)
            {
                // Only the title shakes with the machine; the card and the prompts stay still.
                GUI.matrix = restore * Matrix4x4.Translate((Vector3)tx);
                DrawTitle(cx, Since);
                GUI.matrix = restore;

                if (blownUp) DrawBust(wPx, cx, Since);
                else DrawCard(wPx, cx, Since);
            }
            else if (clock > InputGuard) SkipHint(wPx, hPx);

            // The flash is drawn last, over everything. It is warmer and stronger after a bust.
            if (flash > 0f)
            {
                Box(new Rect(0f, 0f, wPx, hPx),
                    blownUp ? new Color(1f, 0.75f, 0.4f, flash * 0.9f)
                            : new Color(1f, 0.97f, 0.85f, flash * 0.8f));
            }

            GUI.matrix = restore;
        }

        /// <summary>The machine as it stands: cabinet, marquee, lever, reel, plaques and payout tray.</summary>
        void DrawMachine(float cx)
        {
            var body = new Rect(cx - 380f, BodyY, BodyW, BodyH);
            var marquee = new Rect(cx - 300f, MarqueeY, 600f, MarqueeH);
            Box(new Rect(body.x + 10f, body.y + 12f, body.width, body.height), ComicTheme.A(Ink, 0.5f));
            Box(new Rect(marquee.x + 10f, marquee.y + 12f, marquee.width, body.y - marquee.y - 12f), ComicTheme.A(Ink, 0.5f));

            DrawLever(body);
            Cabinet(body);
            Marquee(marquee);

            // The reel window in its gilt frame
            var reel = new Rect(cx - 140f, ReelY, ReelW, 336f);
            var frame = Grow(reel, 15f);
            Box(new Rect(frame.x + 5f, frame.y + 6f, frame.width, frame.height), ComicTheme.A(Ink, 0.4f));
            Box(frame, Ink);
            var gilt = Grow(frame, -4f);
            Box(gilt, Gold);
            Box(new Rect(gilt.x, gilt.y, gilt.width, 3f), new Color(1f, 1f, 1f, 0.45f));
            Box(new Rect(gilt.x, gilt.yMax - 3f, gilt.width, 3f), Color.Lerp(Gold, Color.black, 0.35f));
            Box(Grow(reel, 3f), Ink);
            DrawReel(reel);

            // 168 is the middle of the middle cell (112 to 224), where the landed symbol rests.
            float payline = reel.y + 168f;
            if (won)
            {
                // After the win, a blinking frame rings the middle cell, and the red payline bar
                // is no longer drawn. The blink toggles 3 times a second on the machine clock.
                var lit = new Rect(reel.x - 7f, reel.y + Cell - 5f, reel.width + 14f, 122f);
                bool blink = Mathf.Repeat(clock * 3f, 1f) < 0.5f;
                Frame(lit, 3f, Ink);
                Frame(Grow(lit, -3f), 5f, blink ? Color.Lerp(PrizeColor, Color.white, 0.6f) : PrizeColor);
                Frame(Grow(lit, -8f), 2f, Ink);
            }
            else
            {
                Box(new Rect(reel.x - 4f, payline - 4f, reel.width + 8f, 8f), ComicTheme.A(Ink, 0.85f));
                Box(new Rect(reel.x - 4f, payline - 2f, reel.width + 8f, 4f), ComicTheme.A(Ball, 0.9f));
            }
            Marker(new Vector2(frame.x - 2f, payline));
            Marker(new Vector2(frame.xMax + 2f, payline));

            // The bet plaque spans from the cabinet's inner margin to 22 units short of the reel
            // frame. The right plaque mirrors it and is drawn only while a RunEconomy exists.
            float plaqueY = 462f;
            float left = body.x + 44f;
            Plaque(new Rect(left, plaqueY, frame.x - 22f - left, 74f), "BET", betText, true);
            var run = RunEconomy.Instance;
            if (run != null)
                Plaque(new Rect(frame.xMax + 22f, plaqueY, body.xMax - 44f - frame.xMax - 22f, 74f), "NEXT SPIN", Money(run.ChestPrice), false);

            DrawTray(cx);
        }

        void Marker(Vector2 p)
        {
            Diamond(p, 36f, Ink);
            Diamond(p, 24f, won ? PrizeColor : ComicTheme.Yellow);
        }

        /// <summary>The cabinet: an ink and paper border around a red dotted panel ringed with bulbs.</summary>
        void Cabinet(Rect body)
        {
            Box(body, Ink);
            var paper = Grow(body, -5f);
            Box(paper, Paper);
            Grain(paper, 0.6f);
            // Layers inward: ink edge, paper border with grain, ink panel, then the red face with
            // a light burst, a dot screen and a darker bottom 35%.
            var panel = Grow(body, -22f);
            Box(panel, Ink);
            var face = Grow(panel, -3f);
            Box(face, Stock);
            ComicTheme.BurstIn(face, new Vector2(body.center.x, 384f), 1100f, A(ComicTheme.A(StockLight, 0.28f)));
            // The texture rect repeats the dot tile once every 15 canvas units across the face.
            CollectorCards.Tex(face, dots, new Rect(0f, 0f, face.width / 15f, face.height / 15f),
                A(ComicTheme.A(StockDark, 0.3f)));
            Fade(new Rect(face.x, face.yMax - face.height * 0.35f, face.width, face.height * 0.35f), UIKit.Side.Bottom, ComicTheme.A(StockDark, 0.75f));
            Box(new Rect(face.x + 6f, face.y, 6f, face.height), new Color(1f, 1f, 1f, 0.14f));
            Box(new Rect(face.xMax - 18f, face.y, 18f, face.height), ComicTheme.A(Ink, 0.18f));
            Diamond(new Vector2(panel.x, panel.y), 30f, Ink);
            Diamond(new Vector2(panel.xMax, panel.y), 30f, Ink);
            Diamond(new Vector2(panel.x, panel.yMax), 30f, Ink);
            Diamond(new Vector2(panel.xMax, panel.yMax), 30f, Ink);
            // The bulb ring runs through the middle of the 5 to 22 unit paper border.
            Bulbs(Grow(body, -13.5f), 40f);
        }

        /// <summary>The marquee on top of the cabinet, with the machine's name in lights.</summary>
        void Marquee(Rect m)
        {
            Box(m, Ink);
            var paper = Grow(m, -5f);
            Box(paper, Paper);
            Grain(paper, 0.6f);
            var panel = Grow(m, -19f);
            Box(panel, Ink);
            var field = Grow(panel, -3f);
            Box(field, StockDark);
            ComicTheme.BurstIn(field, field.center, 900f, A(ComicTheme.A(Stock, 0.7f)));
            Box(new Rect(field.x, field.y, field.width, field.height * 0.4f), new Color(1f, 1f, 1f, 0.08f));
            Bulbs(Grow(m, -12f), 32f);

            // After the win the name blinks white at 4 Hz.
            bool blink = won && Mathf.Repeat(clock * 4f, 1f) < 0.5f;
            UIKit.Outlined(new Rect(m.x, m.y + 2f, m.width, m.height), "BONK-A-MILLION",
                HudKit.Display(48, TextAnchor.MiddleCenter), A(blink ? Color.white : ComicTheme.Yellow), A(Ink), 3f, default(Color));
        }

        /// <summary>Flashing bulbs around a rectangle's edge.</summary>
        void Bulbs(Rect r, float spacing)
        {
            float perimeter = 2f * (r.width + r.height);
            // Example: the cabinet ring is 733 by 385, so its perimeter is 2236, giving 56 bulbs
            // at spacing 40. At least 4 bulbs are drawn on any rectangle.
            int bulbs = Mathf.Max(4, Mathf.RoundToInt(perimeter / spacing));
            // The chase moves one bulb 14 times per second of machine clock. (i + chase) % 4 < 2
            // lights runs of two bulbs with gaps of two.
            int chase = Mathf.FloorToInt(clock * 14f);
            bool flick = Mathf.Repeat(Time.unscaledTime * 8f, 1f) < 0.5f;
            Color unlitColor = Color.Lerp(Ink, Gold, 0.25f);

            for (int i = 0; i < bulbs; i++)
            {
                var p = OnRect(r, perimeter * i / bulbs);
                // Reads as (i % 2 == 0) == flick, so even and odd bulbs swap 8 times a second.
                bool firstSet = i % 2 == 0 == flick;
                bool lit = true;
                Color color = ComicTheme.Yellow;
                // Cases in priority order: legendary win cycles a rainbow offset along the ring,
                // rare win alternates yellow with the rarity colour, common win blinks alternate
                // bulbs, teasing alternates red and yellow, and otherwise the chase runs.
                if (won && Legendary) color = Color.HSVToRGB(Mathf.Repeat(i * 2f / bulbs + Time.unscaledTime * 0.7f, 1f), 0.6f, 1f);
                else if (won && Rare) color = firstSet ? ComicTheme.Yellow : RarityC;
                else if (won) lit = firstSet;
                else if (Teasing) color = firstSet ? Ball : ComicTheme.Yellow;
                else lit = (i + chase) % 4 < 2;

                if (lit)
                {
                    UIKit.Glow(new Rect(p.x - 18f, p.y - 18f, 36f, 36f), A(ComicTheme.A(color, 0.8f)));
                }
                // Unlit bulbs are still drawn, in a dim gold mixed into ink.
                InkDisc(p, 8f, lit ? color : unlitColor, 2.5f);
                if (lit) Disc(new Vector2(p.x - 2f, p.y - 2f), 2.2f, new Color(1f, 1f, 1f, 0.9f));
            }
        }

        /// <summary>A paper plaque with a captioned tab: the bet, or the price of the next spin.</summary>
        void Plaque(Rect r, string caption, string amount, bool bet)
        {
            Box(new Rect(r.x + 5f, r.y + 6f, r.width, r.height), ComicTheme.A(Ink, 0.5f));
            Plate(r, Paper, 3f);
            Grain(Grow(r, -3f), 0.6f);

            var tab = HudKit.Display(17, TextAnchor.MiddleCenter);
            float tabW = HudKit.Width(caption, tab) + 22f;
            // The caption tab is centred and raised Edge (13) units above the plaque's top edge.
            var label = new Rect(r.x + (r.width - tabW) * 0.5f, r.y - Edge, tabW, 26f);
            Plate(label, bet ? ComicTheme.Yellow : Ink, 2.5f);
            Label(label, caption, tab, bet ? Ink : Paper);

            // amountStyle is shared by both plaques, so it goes through ComicTheme.Fit right
            // before each amount is drawn.
            ComicTheme.Fit(amountStyle, amount, r.width - Pad, 40, 16);
            Label(new Rect(r.x, r.y + 8f, r.width, r.height - 8f), amount, amountStyle, bet ? Ink : ComicTheme.Muted);
        }

        /// <summary>The reel strip, with the symbols around the current position.</summary>
        void DrawReel(Rect r)
        {
            Box(r, Paper);
            Grain(r, 0.7f);
            float pos = ReelPos();
            // 1 at full speed, falling to 0 as the reel stops. Symbol uses it for the ghosting.
            float blur = ReelSpeed() / Speed;

            // Coordinates below are local to the reel window, and anything outside it is clipped.
            GUI.BeginGroup(r);
            // Five bays starting two below the current position cover the three visible cells plus
            // partly visible ones at both ends.
            int first = Mathf.FloorToInt(pos) - 2;
            for (int k = first; k <= first + 4; k++)
            {
                // y = Cell - (k - pos)*Cell. At pos 1000, bay 1000 sits at 112 (the middle cell),
                // 1001 at 0 and 999 at 224, so rising positions move the strip downward.
                float y = Cell - (k - pos) * Cell;
                Box(new Rect(0f, y - 1.5f, r.width, 3f), ComicTheme.A(Ink, 0.3f));
                // Only the landed bay glows, and only after the win.
                Symbol(new Rect(0f, y, r.width, Cell), SymbolAt(k), blur, won && k == Land);
            }

            var local = new Rect(0f, 0f, r.width, r.height);
            Fade(new Rect(0f, 0f, r.width, 92f), UIKit.Side.Top, ComicTheme.A(Ink, 0.62f));
            Fade(new Rect(0f, r.height - 92f, r.width, 92f), UIKit.Side.Bottom, ComicTheme.A(Ink, 0.62f));
            Fade(new Rect(0f, 0f, 26f, r.height), UIKit.Side.Left, ComicTheme.A(Ink, 0.22f));
            Fade(new Rect(r.width - 26f, 0f, 26f, r.height), UIKit.Side.Right, ComicTheme.A(Ink, 0.22f));
            CollectorCards.Tex(local, CardArt.Sheen, new Rect(0.35f, 0f, 1f, r.height / r.width), A(new Color(1f, 1f, 1f, 0.16f)));

            // A white flash as the reel lands
            float landed = clock - stopAt;
            // A fading white flash over the first 0.2 s after the stop. landed is negative before
            // it.
            if (landed >= 0f && landed < 0.2f)
                Box(local, new Color(1f, 1f, 1f, 0.5f * (1f - landed / 0.2f)));
            GUI.EndGroup();
        }

        /// <summary>One symbol on the reel: the item's icon on a rarity-tinted disc, smeared while spinning.</summary>
        void Symbol(Rect r, int id, float blur, bool lit)
        {
            var def = EquipmentCatalog.Get(id);
            // Ids missing from the catalog draw nothing, leaving an empty bay.
            if (def == null) return;
            var c = r.center;
            Color tint = ComicTheme.RarityColor(def.Tier);
            if (lit)
            {
                UIKit.Glow(new Rect(c.x - 95f, c.y - 70f, 190f, 140f),
                    A(ComicTheme.A(PrizeColor, 0.55f + 0.25f * Mathf.Sin(Time.unscaledTime * 10f))));
            }
            InkDisc(c, 44f, Color.Lerp(Paper, tint, 0.5f), 3f);
            Disc(c, 33f, ComicTheme.A(Color.Lerp(Paper, tint, 0.75f), 0.6f));

            var icon = new Rect(c.x - 50f, c.y - 48f, 100f, 96f);
            var oldTint = GUI.color;
            // While the reel is fast, two faint copies are drawn 34*blur units above and below.
            // The main icon thins to 60% opacity at full speed.
            if (blur > 0.05f)
            {
                GUI.color = A(new Color(1f, 1f, 1f, 0.28f * blur));
                EquipmentHUD.Icon(new Rect(icon.x, icon.y - 34f * blur, icon.width, icon.height), id);
                EquipmentHUD.Icon(new Rect(icon.x, icon.y + 34f * blur, icon.width, icon.height), id);
            }
            GUI.color = A(new Color(1f, 1f, 1f, 1f - 0.4f * blur));
            EquipmentHUD.Icon(icon, id);
            // Restores the tint so later GUI drawing isn't affected.
            GUI.color = oldTint;
        }

        /// <summary>The lever on the cabinet's side: pulled down as the spin starts, then springing back.</summary>
        void DrawLever(Rect body)
        {
            // Pull goes 0 to 1 between LeverAt and SpinAt, then eases back to 0 over the 0.35 s
            // after SpinAt. SmoothStep clamps, so it stays at 0 from clock 0.85 on.
            float pull = clock < LeverAt ? 0f
                       : clock < SpinAt ? Mathf.SmoothStep(0f, 1f, (clock - LeverAt) / (SpinAt - LeverAt))
                       : 1f - Mathf.SmoothStep(0f, 1f, (clock - SpinAt) / 0.35f);

            var swing = new Vector2(body.xMax + 26f, body.y + 250f);
            // pull 0 puts the knob 190 units above the pivot and pull 1 puts it 190 below, so the
            // shaft swings through the axle as seen side on.
            float top = swing.y - 190f * Mathf.Cos(pull * Mathf.PI);
            // The knob swells by up to 30% at mid-pull, when it is nearest the viewer.
            float knob = 26f * (1f + 0.3f * Mathf.Sin(pull * Mathf.PI));

            // The shaft spans from the pivot to the knob whichever side the knob is on, with its
            // height always positive.
            float shaftY = Mathf.Min(swing.y, top);
            float shaftH = Mathf.Abs(top - swing.y);
            Box(new Rect(swing.x - 8f, shaftY, 16f, shaftH), Ink);
            Box(new Rect(swing.x - 5f, shaftY, 10f, shaftH), Steel);
            Box(new Rect(swing.x - 3f, shaftY, 2f, shaftH), new Color(1f, 1f, 1f, 0.6f));

            InkDisc(new Vector2(swing.x, top), knob, Ball, 3.5f);
            Disc(new Vector2(swing.x - knob * 0.32f, top - knob * 0.32f), knob * 0.28f, new Color(1f, 1f, 1f, 0.75f));

            var mount = new Rect(body.xMax - 4f, swing.y - 46f, 40f, 92f);
            Box(new Rect(mount.x + 6f, mount.y + 7f, mount.width, mount.height), ComicTheme.A(Ink, 0.45f));
            Box(mount, Ink);
            var plate = Grow(mount, -3.5f);
            Box(plate, Gold);
            Box(new Rect(plate.x, plate.y, plate.width, 3f), new Color(1f, 1f, 1f, 0.45f));
            Box(new Rect(plate.xMax - 6f, plate.y, 6f, plate.height), Color.Lerp(Gold, Color.black, 0.3f));
            // The axle over the mount
            Box(new Rect(swing.x - 6f, swing.y - 32f, 12f, 64f), Ink);
        }

        /// <summary>The catch tray the coins pour out into.</summary>
        void DrawTray(float cx)
        {
            var body = new Rect(cx - 150f, TrayY, 300f, 58f);
            Box(new Rect(body.x + 7f, body.y + 9f, body.width, body.height), ComicTheme.A(Ink, 0.5f));

            var slot = new Rect(body.x + 10f, body.y, body.width - 20f, 36f);
            Box(slot, Ink);
            Box(Grow(slot, -4f), Mouth);
            Fade(new Rect(slot.x + 4f, slot.y + 4f, slot.width - 8f, 14f), UIKit.Side.Top, new Color(0f, 0f, 0f, 0.8f));

            // Coins fill the slot up to a heap whose level tracks how much has landed
            float heap = won && !blownUp ? Mathf.Clamp01(Since / 0.6f) * (Legendary ? 1f : Rare ? 0.75f : 0.45f) : 0f;
            Heap(new Rect(slot.x + 6f, slot.y, slot.width - 12f, slot.height), heap);

            // The gold label overlaps the lower part of the slot, covering the heap's bottom row.
            var label = new Rect(body.x, body.y + 24f, body.width, 34f);
            Box(label, Ink);
            var inner = Grow(label, -3.5f);
            Box(inner, Gold);
            Box(new Rect(inner.x, inner.y, inner.width, 5f), Color.Lerp(Gold, Color.white, 0.45f));
            Box(new Rect(inner.x, inner.yMax - 6f, inner.width, 6f), Color.Lerp(Gold, Color.black, 0.3f));
            Label(new Rect(label.x, label.y + 1f, label.width, label.height), "PAYOUT", HudKit.Display(20, TextAnchor.MiddleCenter), ComicTheme.A(Ink, 0.85f));
        }

        void Heap(Rect r, float k)
        {
            if (k <= 0f) return;
            int total = 0;
            foreach (int row in HeapRows) total += row;
            // The share of HeapRows' 42 coins to show, rounded. Example: k = 1 shows all 42.
            int shown = Mathf.RoundToInt(total * k);

            int placed = 0;
            for (int row = 0; row < HeapRows.Length && shown > 0; row++)
            {
                int n = HeapRows[row];
                float span = (n - 1) * 21f;
                for (int i = 0; i < n && shown > 0; i++, shown--)
                {
                    // Rows rise 8 units each and are centred with 21-unit spacing. The jitter
                    // comes from sin and cos of the coin index, so the heap looks the same every
                    // frame.
                    var c = new Vector2(r.center.x - span * 0.5f + i * 21f + Mathf.Sin(placed * 12.9898f) * 3f,
                        r.y + 28f - row * 8f + Mathf.Cos(placed * 7.31f) * 1.5f);
                    FlatCoin(c);
                    placed++;
                }
            }
        }

        /// <summary>One flattened coin, side on: rim, brass edge, gold face and a glint.</summary>
        void FlatCoin(Vector2 c)
        {
            Ellipse(new Rect(c.x - 13f, c.y - 7f, 26f, 14f), Ink);
            Ellipse(new Rect(c.x - 10.5f, c.y - 5f, 21f, 10f), Brass);
            Ellipse(new Rect(c.x - 9f, c.y - 5f, 18f, 7.5f), Gold);
            Ellipse(new Rect(c.x - 5f, c.y - 4f, 8f, 3f), new Color(1f, 1f, 1f, 0.7f));
        }

        /// <summary>
        /// Coins as flat ellipses spinning on their axis: the width is the vertical
        /// extent times |cos|.
        /// </summary>
        void DrawCoins(float cx)
        {
            foreach (var cs in coins)
            {
                var coin = cs;
                float edge = Mathf.Abs(Mathf.Cos(coin.Spin));
                // Example: Size 30 with Spin at a right angle gives |cos| = 0, so the width is
                // clamped to 3.
                float w = Mathf.Max(3f, coin.Size * edge); // a knife edge, never degenerate
                var c = new Rect(cx + coin.Pos.x - w * 0.5f, coin.Pos.y - coin.Size * 0.5f, w, coin.Size);

                Ellipse(c, Ink);
                // The rim is capped at 22% of the width, so even a 3-unit coin keeps a face of
                // positive width.
                float rim = Mathf.Min(2.5f, w * 0.22f);
                var face = new Rect(c.x + rim, c.y + 2.5f, c.width - rim * 2f, c.height - 5f);
                // The face shades toward brass as the coin turns edge-on and toward gold as it
                // faces the viewer.
                Ellipse(face, Color.Lerp(Brass, Gold, edge));
                Ellipse(new Rect(face.x + face.width * 0.18f, face.y + face.height * 0.18f,
                    face.width * 0.64f, face.height * 0.64f), Color.Lerp(Gold, Shine, edge * 0.6f));
            }
        }

        void DrawExplosion(float cx, Vector2 center)
        {
            float since = clock - boomAt;
            // The bursts hold at full strength until 0.25 s after the blast, then fade out over
            // the next 0.5 s.
            float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((since - OutroTime) / 0.5f));
            // The bursts grow from 55% to full size with a cubic ease-out over 0.3 s. Reduced
            // motion shows them at full size at once.
            float grow = Calm ? 1f : 0.55f + 0.45f * (1f - Mathf.Pow(1f - Mathf.Clamp01(since / 0.3f), 3f));

            UIKit.Glow(new Rect(center.x - 700f, center.y - 700f, 1400f, 1400f), A(ComicTheme.A(Fire, 0.6f * fade)));

            // Two bursts, one inside the other
            var restore = GUI.matrix;
            if (fade > 0f)
            {
                GUI.matrix = restore * Around(center, 8f, 1f);
                var near = new Rect(center.x - 520f * grow, center.y - 380f * grow, 1040f * grow, 760f * grow);
                Starburst(near, ComicTheme.A(ComicTheme.Yellow, fade), 7f);
                Starburst(Grow(near, -150f * grow), ComicTheme.A(Fire, fade), 5f);
                GUI.matrix = restore;
            }
            // Smoke first, the wreckage over it. The ink pass beds its core.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < wreck.Count; i++)
                {
                    var cs = wreck[i];
                    if (!cs.Smoke) continue;
                    float radius = cs.Size * (1f + cs.Age * 0.6f);
                    float a = Mathf.Clamp01(cs.Age / 0.15f) * Mathf.Clamp01(3f - cs.Age);
                    var s = new Vector2(cx + cs.Pos.x, cs.Pos.y);
                    if (pass == 0) Disc(s, radius * 0.5f + 4f, ComicTheme.A(Ink, a));
                    else Disc(s, radius * 0.5f, ComicTheme.A(cs.Color, a));
                }
            }
            // Each chunk rotates about its own centre. Its colour shifts from fire to its own
            // colour over its first 0.6 s.
            for (int i = 0; i < wreck.Count; i++)
            {
                var cs = wreck[i];
                if (cs.Smoke) continue;
                var pos = new Vector2(cx + cs.Pos.x, cs.Pos.y);
                GUI.matrix = restore * Around(pos, cs.Spin, 1f);
                var r = new Rect(pos.x - cs.Size * 0.5f, pos.y - cs.Size * 0.3f, cs.Size, cs.Size * 0.6f);
                Box(Grow(r, 3f), Ink);
                Box(r, Color.Lerp(Fire, cs.Color, Mathf.Clamp01(cs.Age / 0.6f)));
            }
            GUI.matrix = restore;
        }

        void DrawTitleBurst(float cx, float since)
        {
            // Common wins get no burst behind the title; busts and rarer wins do.
            if (!blownUp && !Rare) return;

            // The burst reaches full opacity and size by OutroTime (0.25 s) after the event, with
            // EaseOutBack overshooting near 1.1 on the way.
            float burst = Mathf.Clamp01(since / OutroTime);
            float scale = Calm ? 1f : 0.4f + 0.6f * EaseOutBack(burst);
            var center = new Vector2(cx, 52f);

            // The legendary hue runs half a cycle ahead of DrawTitle's, so the burst behind never
            // matches the plate's colour.
            Color fill = blownUp ? ComicTheme.Yellow
                       : Legendary ? Color.HSVToRGB(Mathf.Repeat(Time.unscaledTime * 0.6f + 0.5f, 1f), 0.35f, 1f)
                       : Color.Lerp(RarityC, Color.white, 0.45f);
            var restore = GUI.matrix;
            GUI.matrix = restore * Around(center, Calm ? 0f : Time.unscaledTime * 10f, 1f);
            Starburst(new Rect(center.x - 330f * scale, center.y - 200f * scale, 660f * scale, 400f * scale), ComicTheme.A(fill, burst), 5f);
            GUI.matrix = restore;
        }

        void DrawTitle(float cx, float since)
        {
            // blownUp is checked first, because won also stays true after a bust.
            string title = blownUp ? "KA-BOOM!"
                         : Legendary ? "JACKPOT!!!"
                         : Rare ? "BIG WIN!!" : "WINNER!";

            Color fill = blownUp ? Fire
                       : Legendary ? Color.HSVToRGB(Mathf.Repeat(Time.unscaledTime * 0.6f, 1f), 0.42f, 1f)
                       : Rare ? Color.Lerp(RarityC, Color.white, 0.15f) : ComicTheme.Yellow;
            float width = HudKit.Width(title, titleStyle) + 70f;
            var plate = new Rect(cx - width * 0.5f, 4f, width, 96f);

            // Slams in oversized, then settles with a slight breathing
            float settle = Mathf.Clamp01(since / 0.2f);
            float show = Calm ? settle : Mathf.Clamp01(since / 0.06f);
            float scale = Calm ? 1f : 1f + 1.3f * Mathf.Pow(1f - settle, 3f) + 0.03f * settle * Mathf.Sin(since * 7f);

            var restore = GUI.matrix;
            // Tilted -3 degrees and scaled around the plate's centre, so it grows in place.
            GUI.matrix = restore * Around(plate.center, -3f, scale);
            Box(new Rect(plate.x + 7f, plate.y + 8f, plate.width, plate.height), ComicTheme.A(Ink, 0.6f * show));
            Diamond(new Vector2(cx, plate.yMax + 2f), 44f, ComicTheme.A(Ink, show));
            Box(plate, ComicTheme.A(Ink, show));
            var face = Grow(plate, -5f);
            Box(face, ComicTheme.A(fill, show));
            Diamond(new Vector2(cx, plate.yMax - 4f), 32f, ComicTheme.A(fill, show));
            Box(new Rect(face.x, face.y, face.width, face.height * 0.32f), new Color(1f, 1f, 1f, 0.28f * show));
            // A white copy offset by 3 units sits under the ink text as a highlight.
            Label(new Rect(plate.x + 3f, plate.y + 3f, plate.width, plate.height), title, titleStyle, new Color(1f, 1f, 1f, 0.55f * show));
            Label(plate, title, titleStyle, ComicTheme.A(Ink, show));
            GUI.matrix = restore;
        }

        void DrawCard(float w, float cx, float since)
        {
            // The card starts 0.1 s after the win and eases in over 0.35 s from 420 units below
            // CardY. EaseOutBack can exceed 1, so it overshoots above CardY before settling.
            float popT = EaseOutBack(Mathf.Clamp01((since - 0.1f) / 0.35f));
            if (popT <= 0f) return;

            Color tier = RarityC;
            var effect = HudKit.Body(23, TextAnchor.UpperLeft, true);
            var detail = HudKit.Body(20, TextAnchor.UpperLeft, true);
            // The card's height is the fixed header (145), plus the measured description, a 22
            // gap, the stacking box and an 18 margin, so long descriptions grow the card downward.
            float effectH = HudKit.Height(item.Description, effect, TextW);
            // The stacking box has 18 units above its text and 10 below, and the text is measured
            // 26 narrower than TextW.
            float boxH = 18f + HudKit.Height(stackLine, detail, TextW - 26f) + 10f;
            float cardH = 145f + effectH + 22f + boxH + 18f;

            float cardX = cx - CardW * 0.5f;
            var card = new Rect(cardX, CardY + (1f - popT) * 420f, CardW, cardH);

            UIKit.Glow(Grow(card, 50f), A(ComicTheme.A(PrizeColor, 0.35f)));
            Box(new Rect(card.x + 8f, card.y + 10f, card.width, card.height), ComicTheme.A(Ink, 0.5f));
            Box(card, Ink);
            // Edge (13) insets the content so the CardFrame layers drawn later sit over the card's
            // rim.
            var inner = Grow(card, -Edge);

            // Art panel with a burst behind the portrait, as on a holo pack card
            var art = new Rect(inner.x, inner.y, ArtW, inner.height);
            Box(art, Color.Lerp(Ink, tier, 0.42f));
            ComicTheme.BurstIn(art, new Vector2(art.center.x, art.y + art.height * 0.55f), art.width * 2.2f,
                A(ComicTheme.A(Color.Lerp(tier, Color.white, 0.35f), 0.3f)));
            Tex(art, ComicTheme.Halftone, ComicTheme.A(Color.Lerp(tier, Color.white, 0.55f), 0.4f));
            UIKit.Glow(new Rect(art.x + 10f, art.center.y - 90f, art.width - Pad, 180f), A(ComicTheme.A(Color.Lerp(tier, Color.white, 0.4f), 0.5f)));

            var oldTint = GUI.color;
            GUI.color = A(Color.white);
            EquipmentHUD.Icon(new Rect(art.x + 14f, art.center.y - 84f, art.width - 28f, 168f), item.Id);
            GUI.color = oldTint;
            // Legendaries get a holo sheen sweeping across the art
            if (Legendary)
            {
                // The sheen scrolls at half a texture width per second. Under reduced motion it
                // holds at a fixed offset.
                CollectorCards.Tex(art, CardArt.Sheen,
                    new Rect(Calm ? 0.15f : -Time.unscaledTime * 0.5f, 0f, 1f, art.height / art.width),
                    A(ComicTheme.A(tier, 0.4f)));
            }
            UIKit.Vignette(art, A(ComicTheme.A(Ink, 0.5f)));

            Box(new Rect(art.xMax, inner.y, 3f, inner.height), Ink);
            var bodyPanel = new Rect(art.xMax + 3f, inner.y, inner.xMax - art.xMax - 3f, inner.height);
            Box(bodyPanel, Paper);
            Grain(bodyPanel, 0.6f);
            Masthead(new Rect(bodyPanel.x, bodyPanel.y, bodyPanel.width, Mast), tier, tierLine);

            // Name on its own line, shrunk to fit
            float bodyX = bodyPanel.x + Pad;
            float y = bodyPanel.y + Mast + 12f;
            // nameStyle is shared with DrawBust and fitted again each time before use.
            ComicTheme.Fit(nameStyle, item.Name, TextW - 70f, 46, 28);
            Label(new Rect(bodyX + 2.5f, y + 2.5f, TextW, 52f), item.Name, nameStyle, ComicTheme.A(Color.Lerp(tier, Ink, 0.15f), 0.9f));
            Label(new Rect(bodyX, y, TextW, 52f), item.Name, nameStyle, Ink);
            y += 52f;
            Box(new Rect(bodyX, y, TextW, 3f), Ink);
            y += 15f;

            Label(new Rect(bodyX, y, TextW, effectH), item.Description, effect, Ink);
            y += effectH + 22f;

            // The stacking rule sits in a stat-card box
            var box = new Rect(bodyX, y, TextW, boxH);
            Box(new Rect(box.x + 3f, box.y + 4f, box.width, box.height), ComicTheme.A(Ink, 0.25f));
            Plate(box, Color.Lerp(Paper, ComicTheme.Yellow, 0.3f), 2.5f);

            var tab = HudKit.Display(16, TextAnchor.MiddleCenter);
            // The tab sits 12 units above the box's top edge, straddling its border.
            var label = new Rect(bodyX + 10f, y - 12f, HudKit.Width(stackTab, tab) + 22f, 24f);
            Plate(label, ComicTheme.Yellow, 2f);
            Label(label, stackTab, tab, Ink);
            Label(new Rect(bodyX + Edge, y + 16f, TextW - 26f, boxH - 18f), stackLine, detail, Ink);

            // The frame is drawn after the panels so it covers their edges.
            CardFrame(card, tier);

            // Corner crest: the stack count bursting off the card, or NEW! on a first copy
            Crest(new Vector2(card.xMax - 34f, card.y + 22f), crestText);

            // The buttons appear with the same ReadDelay that Update waits on. The time passed to
            // Prompts starts at 0 there, which keeps the blink in step.
            if (since < ReadDelay) return;
            Prompts(w, card.yMax + 24f, since - ReadDelay, "COLLECT", rerollText, hintText);
        }

        void DrawBust(float w, float cx, float since)
        {
            // The bust card waits 0.3 s instead of 0.1, giving the explosion time to show first.
            float popT = EaseOutBack(Mathf.Clamp01((since - 0.3f) / 0.35f));
            if (popT <= 0f) return;

            var effect = HudKit.Body(23, TextAnchor.UpperLeft, true);
            // The bust card is at least 230 units tall, or taller if the bust text needs it.
            float cardH = Mathf.Max(230f, 145f + HudKit.Height(BustLine, effect, TextW) + 26f);

            float cardX = cx - CardW * 0.5f;
            var card = new Rect(cardX, CardY + (1f - popT) * 420f, CardW, cardH);
            Box(new Rect(card.x + 8f, card.y + 10f, card.width, card.height), ComicTheme.A(Ink, 0.5f));
            Box(card, Ink);
            var inner = Grow(card, -Edge);

            var art = new Rect(inner.x, inner.y, ArtW, inner.height);
            Box(art, Color.Lerp(Ink, new Color(0.4f, 0.36f, 0.34f), 0.35f));
            Tex(art, ComicTheme.Halftone, new Color(0.55f, 0.5f, 0.48f, 0.35f));

            var oldTint = GUI.color;
            GUI.color = A(new Color(0.42f, 0.4f, 0.39f, 0.85f));
            // The item dimmed to grey and X-ed out
            EquipmentHUD.Icon(new Rect(art.x + 24f, art.center.y - 74f, art.width - 48f, 148f), item.Id);
            GUI.color = oldTint;

            var centre = art.center;
            // Each diagonal is drawn twice, a 16-wide ink stroke and then an 8-wide fire stroke
            // over it, giving an outlined X.
            for (int i = 0; i < 2; i++)
            {
                Color c = i == 0 ? Ink : Fire;
                float stroke = i == 0 ? 16f : 8f;
                Line(new Vector2(centre.x - 62f, centre.y - 62f),
                    new Vector2(centre.x + 62f, centre.y + 62f), c, stroke);
                Line(new Vector2(centre.x + 62f, centre.y - 62f),
                    new Vector2(centre.x - 62f, centre.y + 62f), c, stroke);
            }
            UIKit.Vignette(art, A(ComicTheme.A(Ink, 0.55f)));

            Box(new Rect(art.xMax, inner.y, 3f, inner.height), Ink);
            var bodyPanel = new Rect(art.xMax + 3f, inner.y, inner.xMax - art.xMax - 3f, inner.height);
            Box(bodyPanel, Color.Lerp(Paper, new Color(0.62f, 0.56f, 0.5f), 0.35f));
            ComicTheme.GrainIn(bodyPanel, A(new Color(0.3f, 0.25f, 0.22f, 0.5f)));
            Fade(new Rect(bodyPanel.x, bodyPanel.yMax - 60f, bodyPanel.width, 60f), UIKit.Side.Bottom, ComicTheme.A(Ink, 0.35f));

            Masthead(new Rect(bodyPanel.x, bodyPanel.y, bodyPanel.width, Mast), Fire, "THE MACHINE BLEW UP");

            float bodyX = bodyPanel.x + Pad;
            float y = bodyPanel.y + Mast + 12f;
            ComicTheme.Fit(nameStyle, item.Name, TextW - 70f, 46, 28);
            Label(new Rect(bodyX, y, TextW, 52f), item.Name, nameStyle, ComicTheme.Muted);
            // A strike through the name: the item is gone
            Box(new Rect(bodyX - 4f, y + 26f, Mathf.Min(TextW, HudKit.Width(item.Name, nameStyle)) + 8f, 5f), ComicTheme.A(Ink, 0.85f));
            y += 52f;
            Box(new Rect(bodyX, y, TextW, 3f), Ink);
            y += 15f;
            Label(new Rect(bodyX, y, TextW, 60f), BustLine, effect, Ink);

            CardFrame(card, Color.Lerp(Ink, Fire, 0.55f));

            // Rubber stamp over the art
            var stamp = new Rect(art.center.x - 110f, art.yMax - 74f, ArtW, 66f);
            var stem = GUI.matrix;
            GUI.matrix = stem * Around(stamp.center, -12f, 1f);
            Box(new Rect(stamp.x + 5f, stamp.y + 6f, stamp.width, stamp.height), ComicTheme.A(Ink, 0.55f));
            Box(stamp, Ink);
            Box(Grow(stamp, -4f), Fire);
            Frame(Grow(stamp, -9f), 2f, Ink);
            Label(stamp, "BUSTED!", HudKit.Display(42, TextAnchor.MiddleCenter), Ink);
            GUI.matrix = stem;

            if (since < ReadDelay) return;
            // Only a continue button is offered, matching Update's refusal to reroll after a bust.
            Prompts(w, card.yMax + 24f, since - ReadDelay, "CONTINUE", null, null);
        }

        /// <summary>The card's frame: ink, its highlight band, and rule-and-diamonds.</summary>
        void CardFrame(Rect c, Color band)
        {
            Frame(c, Outer, Ink);
            var glow = Grow(c, -Outer);
            Frame(glow, Band, band);
            Box(new Rect(glow.x, glow.y, glow.width, Rule), new Color(1f, 1f, 1f, 0.35f));

            // The 11-unit inset is Outer (4) plus Band (7), so the thin rule lies just inside the
            // coloured band.
            var f = Grow(c, -11f);
            Frame(f, Rule, Ink);
            Diamond(new Vector2(f.x, f.y), 18f, Ink);
            Diamond(new Vector2(f.xMax, f.y), 18f, Ink);
            Diamond(new Vector2(f.x, f.yMax), 18f, Ink);
            Diamond(new Vector2(f.xMax, f.yMax), 18f, Ink);
        }

        /// <summary>The coloured stripe across the top of the card's text panel.</summary>
        void Masthead(Rect m, Color fill, string text)
        {
            Box(m, fill);
            Fade(new Rect(m.x, m.y, m.width, m.height * 0.6f), UIKit.Side.Top, new Color(1f, 1f, 1f, 0.22f));
            Box(new Rect(m.x, m.yMax - 3f, m.width, 3f), Ink);
            Label(new Rect(m.x + Pad - 4f, m.y, m.width, m.height - 2f), text, HudKit.Display(24, TextAnchor.MiddleLeft), Ink);
        }

        /// <summary>The stack count, or NEW!, burst off the card's corner.</summary>
        void Crest(Vector2 c, string text)
        {
            var restore = GUI.matrix;
            GUI.matrix = restore * Around(c, -10f, 1f);
            Starburst(new Rect(c.x - 48f, c.y - 48f, 96f, 96f), ComicTheme.Yellow, 3.5f);
            Label(new Rect(c.x - Mast, c.y - 22f, Mast * 2f, 44f),
                text, HudKit.Display(text.Length > 3 ? 27 : 32, TextAnchor.MiddleCenter), Ink);
            GUI.matrix = restore;
        }

        /// <summary>The collect/reroll buttons, shop-styled, with an optional hint line below.</summary>
        void Prompts(float w, float y, float t, string first, string second, string hint)
        {
            var word = HudKit.Display(30, TextAnchor.MiddleLeft);
            // Each key falls back to "?" when no binding prompt is available.
            string key = KeyBindings.Prompt(GameAction.Interact, "?");
            string altKey = KeyBindings.Prompt(GameAction.Restart, "?");
            float wide = PromptWidth(key, first, word, Mast);
            float alt = second != null ? PromptWidth(altKey, second, word, Mast) : 0f;
            // Centres the buttons as a group: the first button's width plus, when a second one
            // exists, a 22 gap and its width. The result is rounded to whole units.
            float x = Mathf.Round((w - wide - (second != null ? 22f + alt : 0f)) * 0.5f);

            // Only the first button's key blinks, on for half of each second.
            KeySlab(new Rect(x, y, wide, 54f), key, first, word, Mast, Mathf.Repeat(t, 1f) < 0.5f, 1f);
            if (second != null) KeySlab(new Rect(x + wide + 22f, y, alt, 54f), altKey, second, word, Mast, false, 1f);

            if (hint == null) return;
            var note = HudKit.Body(17, TextAnchor.MiddleCenter, false);
            float noteW = HudKit.Width(hint, note);
            UIKit.Glow(new Rect((w - noteW) * 0.5f - 70f, y + 54f + 2f, noteW + 140f, 50f), A(new Color(0f, 0f, 0f, 0.5f)));
            Text(new Rect(0f, y + 54f + 12f, w, 28f), hint, note, new Color(1f, 0.96f, 0.88f, 0.7f));
        }

        /// <summary>Skip chip: one centered slab at the bottom of the screen.</summary>
        void SkipHint(float w, float h)
        {
            var word = HudKit.Display(24, TextAnchor.MiddleLeft);
            string key = KeyBindings.Prompt(GameAction.Interact, "?");
            // Uses a smaller key cap (34) and sits 92 units above the canvas bottom.
            float wide = PromptWidth(key, "SKIP", word, 34f) - 6f;
            KeySlab(new Rect(Mathf.Round((w - wide) * 0.5f), h - 92f, wide, 46f),
                key, "SKIP", word, 34f, false, 0.8f);
        }

        /// <summary>
        /// Slab width: 14 padding, the key cap, a 14 gap, the label text and 18 trailing.
        /// </summary>
        static float PromptWidth(string key, string text, GUIStyle st, float cap) => 14f + HudKit.KeyWidth(key, cap) + 14f + HudKit.Width(text, st) + 18f;

        void KeySlab(Rect r, string key, string text, GUIStyle st, float cap, bool lit, float a)
        {
            // The slab's opacity is its own factor times the outro alpha, so the buttons fade out
            // with everything else.
            HudKit.Panel(r, HudKit.Slab, 3f, a * alpha);
            float keyEnd = HudKit.Key(r.x + 14f, r.y + (r.height - cap) * 0.5f + 1f, cap, key, lit, a * alpha);
            HudKit.Letter(new Rect(keyEnd + 14f, r.y, HudKit.Width(text, st) + 10f, r.height), text, st, A(ComicTheme.A(Paper, a)), 2f);
        }

        void Caption()
        {
            // A reroll label takes priority over free, and free over the price.
            betText = win.Rerolled ? "REROLL!" : win.Free ? "FREE SPIN!" : Money(win.Price);
            tierLine = EquipmentCatalog.TierName(item.Tier) + " ITEM";
            // With one copy or fewer, the line adds a nudge to find another.
            stackLine = win.Stacks > 1 ? "Each copy adds " + item.Stacking + "." : "Each copy adds " + item.Stacking + ". Find another to stack it.";
            stackTab = win.Stacks > 1 ? $"STACKED  ×{win.Stacks}" : "STACKS";
            // A first copy shows NEW! in the crest; from two copies up it shows the stack count.
            crestText = win.Stacks > 1 ? $"×{win.Stacks}" : "NEW!";
            rerollText = "REROLL  ·  ???";
            hintText = "Reroll trashes " + item.Name + " and spins again: maybe a new item, maybe the machine blows up   ·   Enter or click also collects";
        }

        /// <summary>Whole dollars, thousands-grouped and always under a $.</summary>
        static string Money(int amount) => "$" + amount.ToString("N0", CultureInfo.InvariantCulture);
        // endregion

        // region helpers
        Color A(Color c)
        {
            c.a *= alpha;
            return c;
        }
        void Box(Rect r, Color c) => UIKit.Fill(r, A(c));
        void Text(Rect r, string s, GUIStyle style, Color c) => UIKit.Shadow(r, s, style, A(c));
        void Label(Rect r, string s, GUIStyle style, Color c) => ComicTheme.Label(r, s, style, A(c));
        void Fade(Rect r, UIKit.Side solid, Color c) => UIKit.Fade(r, solid, A(c));
        void Grain(Rect r, float a = 0.6f) => ComicTheme.GrainIn(r, A(ComicTheme.A(ComicTheme.PaperShadow, a)));
        void Tex(Rect r, Texture2D tex, Color c) => ComicTheme.Tex(r, tex, A(c));
        void Disc(Vector2 c, float radius, Color col) => ComicTheme.Disc(c, radius, A(col));
        void Ellipse(Rect r, Color c) => ComicTheme.Tex(r, ComicTheme.DiscTex, A(c));
        void Diamond(Vector2 c, float size, Color col) => CollectorCards.Diamond(c, size, A(col));
        void Line(Vector2 a, Vector2 b, Color col, float thick) => ComicTheme.Line(a, b, A(col), thick);

        /// <summary>A filled disc with its ink rim: the bulb, the lever knob, the reel symbol.</summary>
        void InkDisc(Vector2 c, float radius, Color fill, float rim)
        {
            // The ink disc is the full radius and the fill is drawn rim units smaller on top of
            // it, leaving a ring of that width.
            Disc(c, radius, Ink);
            Disc(c, radius - rim, fill);
        }

        /// <summary>The little shop plate: ink rim, fill set well in, so the rim shows all round.</summary>
        void Plate(Rect r, Color fill, float border)
        {
            Box(r, Ink);
            // A negative Grow insets the fill by border on every side, leaving the ink showing
            // around it.
            Box(Grow(r, -border), fill);
        }

        /// <summary>A starburst with an ink rim behind its fill.</summary>
        void Starburst(Rect r, Color fill, float rim)
        {
            // The rim takes the fill's alpha, so the outline fades together with the burst.
            Tex(Grow(r, rim), ComicTheme.StarburstTex, ComicTheme.A(Ink, fill.a));
            Tex(r, ComicTheme.StarburstTex, fill);
        }

        /// <summary>
        /// Four strips of thickness t inside r; the corners are covered twice.
        /// </summary>
        void Frame(Rect r, float t, Color c)
        {
            Box(new Rect(r.x, r.y, r.width, t), c);
            Box(new Rect(r.x, r.yMax - t, r.width, t), c);
            Box(new Rect(r.x, r.y, t, r.height), c);
            Box(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        /// <summary>
        /// Example: 0x336699 gives 0.2, 0.4, 0.6. Alpha is always 1.
        /// </summary>
        static Color Hex(int rgb) => new Color((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        /// <summary>
        /// Grows by the same amount on every side; a negative value shrinks the rect.
        /// </summary>
        static Rect Grow(Rect r, float by) => new Rect(r.x - by, r.y - by, r.width + by * 2f, r.height + by * 2f);

        /// <summary>A point a distance along a rectangle's perimeter, clockwise from its top-left.</summary>
        static Vector2 OnRect(Rect r, float d)
        {
            if (d < r.width) return new Vector2(r.x + d, r.y);
            d -= r.width;
            if (d < r.height) return new Vector2(r.xMax, r.y + d);
            d -= r.height;
            if (d < r.width) return new Vector2(r.xMax - d, r.yMax);
            return new Vector2(r.x, r.yMax - (d - r.width));
        }

        static float EaseOutBack(float x)
        {
            float c = x - 1f;
            // Maps 0 to 0 and 1 to 1, overshooting to about 1.1 near x 0.58. This is what makes
            // the drop-in, the card and the burst pass their target and settle back.
            return 1f + 2.70158f * c * c * c + 1.70158f * c * c;
        }

        /// <summary>
        /// Moves the pivot to the origin, rotates and scales, then moves it back, so the change
        /// happens in place. Callers multiply this after the current GUI.matrix.
        /// </summary>
        static Matrix4x4 Around(Vector2 pivot, float degrees, float scale) => Matrix4x4.TRS((Vector3)pivot, Quaternion.Euler(0f, 0f, degrees), new Vector3(scale, scale, 1f)) * Matrix4x4.Translate(-(Vector3)pivot);

        // endregion

        void EnsureStyles()
        {
            // The three styles are built once, keyed on titleStyle being null. new GUIStyle(other)
            // makes private copies of the HudKit styles.
            if (titleStyle != null) return;
            titleStyle = new GUIStyle(HudKit.Display(78, TextAnchor.MiddleCenter));
            amountStyle = new GUIStyle(HudKit.Display(40, TextAnchor.MiddleCenter));
            nameStyle = new GUIStyle(HudKit.Display(46, TextAnchor.MiddleLeft));
        }

        static void EnsureTextures()
        {
            // The textures are static, built on first use and kept for the rest of the session.
            if (rays != null && dots != null) return;
            // Soft rays behind the machine, and a dot screen for the cabinet panel
            rays = MakeTexture(256, TextureWrapMode.Clamp, (x, y) =>
            {
                // Maps the 256-pixel texture to -1..1 around its centre.
                float nx = (x + 0.5f) / 128f - 1f, ny = (y + 0.5f) / 128f - 1f;
                float r = Mathf.Sqrt(nx * nx + ny * ny);
                // cos(6θ) makes six bright lobes. Multiplying by the radius in pixels (r*128)
                // keeps each lobe's soft edge roughly the same number of pixels wide from the
                // centre outward.
                float ray = Mathf.Clamp01(0.5f + Mathf.Cos(Mathf.Atan2(ny, nx) * 6f) * r * 128f / 6f);
                // The rays fade in over the innermost 8% of the radius and fade out toward the
                // edge. Beyond r = 1 the value is negative and clamps to transparent.
                return ray * Mathf.Clamp01(r / 0.08f) * Mathf.Clamp01((1f - r) / 0.92f);
            });
            dots = MakeTexture(16, TextureWrapMode.Repeat, (x, y) =>
            {
                float px = x + 0.5f, py = y + 0.5f;
                // Each pixel's distance to the tile's centre dot, or to its nearest corner. With
                // Repeat wrap, the four corner quarters join into a second dot, giving an offset
                // dot grid.
                float disc = 3.3f - Mathf.Min(Mathf.Sqrt((px - 8f) * (px - 8f) + (py - 8f) * (py - 8f)),
                    Mathf.Sqrt(Mathf.Min(px, 16f - px) * Mathf.Min(px, 16f - px) + Mathf.Min(py, 16f - py) * Mathf.Min(py, 16f - py))) + 0.5f;
                // Fully opaque within 2.8 pixels of a dot centre and transparent beyond 3.8, with
                // a one-pixel soft edge.
                return disc;
            });
        }

        /// <summary>A white square texture whose alpha comes from a function of the pixel.</summary>
        static Texture2D MakeTexture(int size, TextureWrapMode wrap, Func<int, int, float> alphaAt)
        {
            // No mipmaps. HideAndDontSave keeps the texture out of the scene and off scene
            // unloads.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            tex.wrapMode = wrap;
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixels are stored row by row. RGB is always white, so the colour comes
                    // entirely from the tint each draw passes in.
                    pixels[y * size + x] = new Color32(255, 255, 255,
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(alphaAt(x, y)) * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Value types: Step copies each one out of its list and writes it back after changing it.
        /// </summary>
        struct Coin { public Vector2 Pos, Vel; public float Size, Spin, SpinRate; }
        struct Chunk { public Vector2 Pos, Vel; public float Size, Spin, SpinRate, Age; public Color Color; public bool Smoke; }
        struct Win { public int Item, Stacks, Price; public bool Free, Rerolled; }
    }
}
