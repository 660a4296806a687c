/*
 * Sets up and runs the game from an otherwise empty scene. It keeps itself as the single live
 * instance, loads settings, makes sure there is a sun and fog, then either shows the runtime menu
 * or starts a run with the first character. Starting, restarting and advancing a stage all hide
 * behind a loading screen. Each one covers the screen, tears down the world hanging under
 * World.Root, rebuilds the level, player, camera and managers, and then lets Settle reveal the
 * result. The shared counter `loads` is bumped by every start, restart and menu trip, and each
 * routine checks its captured copy after yielding so a routine that has been overtaken stops.
 * IsTransitioning keeps stage advances from overlapping, and in co-op a client asks the host to
 * advance while the host tells clients to follow.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public class GameBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake to the first bootstrap that wakes; a later duplicate destroys its own
        /// GameObject and leaves this unchanged.
        /// </summary>
        public static GameBootstrap Instance { get; private set; }

        [Header("Flow")]
        [Tooltip("Show the start screen and character select. Off = jump straight into a run as the first character (handy while testing).")]
        public bool showMainMenu = true;

        /// <summary>
        /// Set to 1 by BeginRun and Restart and incremented by NextStageRoutine; GoToStage sets it
        /// one below its target so the increment lands on that target.
        /// </summary>
        public int Stage { get; private set; } = 1;
        /// <summary>
        /// The first roster entry is what a run uses when the menu is off; BeginRun replaces it
        /// with the player's choice.
        /// </summary>
        public CharacterDefinition Character { get; private set; } = CharacterRoster.All[0];

        [Header("Arena")]
        [Tooltip("CursedStages = the four-zone stage (road, village, bridge, cathedral) built by StageBuilder. OpenField = the original random pillars and ramps with a timed boss.")]
        public ArenaStyle arenaStyle = ArenaStyle.CursedStages;
        /// <summary>
        /// Full width of the open field; bounds, walls and scatter points all use half of it (100
        /// for the default 200).
        /// </summary>
        public float arenaSize = 200f;
        /// <summary>
        /// Used only when BuildArena builds the open field.
        /// </summary>
        public int pillarCount = 45;
        public int rampCount = 16;
        /// <summary>
        /// Only used when neither co-op nor the daily run supplies a seed; a nonzero value reseeds
        /// Random before the world is built.
        /// </summary>
        [Tooltip("0 = random layout every run")] public int seed = 0;

        public enum ArenaStyle { CursedStages, OpenField }

        [Header("Colors")]
        public Color groundColorA = new Color(0.36f, 0.58f, 0.32f);
        public Color groundColorB = new Color(0.32f, 0.53f, 0.29f);
        public Color pillarColor = new Color(0.58f, 0.54f, 0.50f);
        public Color rampColor = new Color(0.78f, 0.62f, 0.38f);

        /// <summary>
        /// The level built by StageBuilder: set in BuildRun for cursed stages, destroyed and
        /// rebuilt by NextStageRoutine, and dropped by ClearRun along with the root it hangs under.
        /// </summary>
        StageDirector stageDirector;
        MainMenu menu;

        // Bumped by every restart and menu trip, so a run that is still waking up
        // can tell it has been overtaken and stop before it spawns into a new one.
        int loads;

        void Awake()
        {
            // A second bootstrap removes itself right away, so only one set of flow coroutines
            // ever drives the game.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        void Start()
        {
            // Lighting goes in before either branch so the menu and the first run both have a
            // light and fog.
            EnsureLighting();
            // Read the saved settings now, before the menu or the run reads them.
            GameSettings.Load();

            if (showMainMenu) ShowMenu();
            else BeginRun(CharacterRoster.All[0]);
        }

        // ------------------------------------------------------------ flow

        void ShowMenu()
        {
            // Resets the time scale so the menu runs at normal speed, whatever the previous run
            // left it at.
            Time.timeScale = 1f;
            var go = new GameObject("Main Menu (runtime)");
            menu = go.AddComponent<MainMenu>();
        }

        /// <summary>
        /// Label for the loading screen: the first campaign stage's name for cursed stages,
        /// otherwise a fixed phrase.
        /// </summary>
        string PlaceName => arenaStyle == ArenaStyle.CursedStages
            ? CampaignDefinition.ForStage(1).name : "the arena";

        /// <summary>Called by the start screen with the character the player chose.</summary>
        public void BeginRun(CharacterDefinition character)
        {
            Character = character;
            // The pre-increment hands the routine the new load number, so any later BeginRun,
            // Restart or ReturnToMenu bumps the counter and makes this routine stop at its next
            // check.
            StartCoroutine(BeginRunRoutine(++loads));
        }

        IEnumerator BeginRunRoutine(int load)
        {
            // The menu is only disabled here, so it stops updating while the cover fades in; it is
            // destroyed once the screen is covered.
            if (menu != null) menu.enabled = false;
            var loading = LoadingScreen.Show(Character, PlaceName);
            yield return loading.Cover();
            // If another load started while the cover was fading in, that load now owns the
            // loading screen and this one leaves without touching anything.
            if (load != loads) yield break;

            if (menu != null) Destroy(menu.gameObject);
            menu = null;

            // Let Destroy land before the new arena is spawned.
            yield return null;

            // Popups from an earlier run are cleared before the new world appears.
            DamagePopups.Clear();
            Stage = 1;
            BuildRun();

            // Settle holds the loading screen until the new level has woken, then reveals it.
            yield return Settle(loading, load);
        }

        public void ReturnToMenu() => StartCoroutine(ReturnToMenuRoutine());

        IEnumerator ReturnToMenuRoutine()
        {
            loads++; // abandon whatever run is still waking up
            // No reveal follows a menu trip, so the loading screen is hidden at once instead of
            // being settled.
            LoadingScreen.Hide();
            Time.timeScale = 1f;
            // Destroy takes effect at the end of the frame, so the one-frame wait lets the old
            // world go before the registries are emptied and the menu is built.
            ClearRun();
            yield return null;
            ClearStatics();
            EnsureLighting();
            ShowMenu();
        }

        public void Restart() => StartCoroutine(RestartRoutine(++loads));

        IEnumerator RestartRoutine(int load)
        {
            var loading = LoadingScreen.Show(Character, PlaceName);
            yield return loading.Cover();
            // Same overtaken check as in BeginRunRoutine; the old world is left standing until the
            // newer load clears it.
            if (load != loads) yield break;

            Time.timeScale = 1f;
            ClearRun();
            yield return null;
            ClearStatics();
            Stage = 1;
            // Restart rebuilds on the same Character at stage 1, with a fresh seed pick inside
            // BuildRun.
            BuildRun();

            yield return Settle(loading, load);
        }

        /// <summary>Waits for the new level to wake up, then reveals it.</summary>
        IEnumerator Settle(LoadingScreen loading, int load)
        {
            var gm = GameManager.Instance;
            // The game is held in its transition state while the loading screen waits;
            // EndTransition below releases it.
            if (gm != null) gm.BeginTransition();

            // The predicate lets the loading screen see whether this load is still the current one
            // while it waits.
            yield return loading.Settle(() => load == loads);
            // A newer load took over during the wait, so neither the game state nor the loading
            // screen is this routine's to close.
            if (load != loads) yield break;

            // The transition only ends if the state is still Transition, so a state that something
            // else set during the wait is left as it is.
            if (gm != null && gm.State == GameState.Transition) gm.EndTransition();
            if (loading != null) loading.Close();
        }

        void ClearRun()
        {
            // Everything the run spawned is parented under World.Root (arena or stage, player,
            // managers), so one Destroy takes all of it.
            if (World.Root != null) Destroy(World.Root.gameObject);
            World.Root = null;
            stageDirector = null;
        }

        static void ClearStatics()
        {
            // These static registries outlive the destroyed objects, so they are emptied between
            // runs.
            EnemyRegistry.Clear();
            DamagePopups.Clear();
            Lure.Active.Clear();
        }

        // ------------------------------------------------------------ build

        void BuildRun()
        {
            DailyRun.BeginRun();
            Curses.Reset();

            // The daily and the co-op countdown each pin their own seed; everything
            // after this point reads the world it describes.
            int runSeed = Coop.Active ? Coop.Seed : DailyRun.Active ? DailyRun.Seed : seed;
            // A seed of 0 leaves Random in whatever state it already had, so the layout differs
            // from run to run.
            if (runSeed != 0) Random.InitState(runSeed);
            StatusReactions.ResetRun();

            // A fresh root each run, which ClearRun later destroys as a whole.
            World.Root = new GameObject("World (runtime)").transform;

            // Open-field start: the controller is 2 high and centred on its position, so at y 1.1
            // its bottom sits at 0.1, just above the ground top at 0.
            Vector3 start = new Vector3(0f, 1.1f, 0f);
            if (arenaStyle == ArenaStyle.CursedStages)
            {
                stageDirector = StageBuilder.Build(World.Root, Stage);
                start = stageDirector.playerStart;
            }
            else
            {
                // Half of arenaSize, e.g. 100 for 200, which BuildArena reads back through
                // World.HalfSize.
                World.SetSquareBounds(arenaSize * 0.5f);
                BuildArena();
            }

            // Each co-op player is offset by its local id; solo play uses id 0.
            var player = BuildPlayer(start + Coop.StartOffset(Coop.Active ? Coop.Session.LocalId : 0));
            SetupCamera(player.transform);

            var managers = new GameObject("Managers");
            managers.transform.SetParent(World.Root);
            // Only the open field turns on the timed boss; cursed stages leave it off.
            managers.AddComponent<GameManager>().timedBoss = arenaStyle == ArenaStyle.OpenField;
            managers.AddComponent<PickupSpawner>();
            managers.AddComponent<EnemySpawner>();
            managers.AddComponent<Hubris>();
            managers.AddComponent<HordeDirector>();
            managers.AddComponent<BonkBack>();
            managers.AddComponent<HotStreak>();
            managers.AddComponent<SecondWind>();
            managers.AddComponent<RunContracts>();
            managers.AddComponent<PaceGhost>();
            managers.AddComponent<RunHooks>();
            managers.AddComponent<HUD>();
            managers.AddComponent<MapHUD>();
            managers.AddComponent<WaypointBeacon>();

            // Equipment and build trackers live on the player; the economy and its HUD on the managers.
            player.gameObject.AddComponent<EquipmentInventory>();
            player.gameObject.AddComponent<GodRelics>();
            player.gameObject.AddComponent<BuildLedger>();
            player.gameObject.AddComponent<BuildMoments>();
            player.gameObject.AddComponent<ComicMoments>();
            player.gameObject.AddComponent<SigilEffects>();
            player.gameObject.AddComponent<FusionHost>();
            player.gameObject.AddComponent<CapstoneHost>();
            player.gameObject.AddComponent<DoctrineHost>();
            managers.AddComponent<RunEconomy>();
            managers.AddComponent<EquipmentHUD>();
            managers.AddComponent<ChestJackpot>();

            // The starting weapon is added last, after every component on the player and managers
            // exists.
            player.Weapons.Add(Character.WeaponType);

            // Co-op is told once the whole run is built, both here and after each stage rebuild.
            if (Coop.Active) Coop.Session.OnRunBuilt();
        }

        /// <summary>True while a stage transition is in flight, so a second request cannot start another.</summary>
        public bool IsTransitioning { get; private set; }

        /// <summary>Clears the room and moves to the next stage.</summary>
        public void NextStage()
        {
            // A request arriving while an advance is in flight is dropped, not queued.
            if (IsTransitioning) return;

            // A client does not advance itself; it asks the host to.
            if (Coop.IsClient && !CoopWorld.Applying) { CoopWorld.RequestNextStage(); return; }

            // The flag is raised before the co-op message and the coroutine, so a second call in
            // the meantime is refused.
            IsTransitioning = true;

            // The host drives, and the clients are told to follow before the room is cleared.
            if (Coop.IsHost) CoopWorld.NextStage(Stage + 1);

            StartCoroutine(NextStageRoutine());
        }

        /// <summary>Jump straight to a specific stage.</summary>
        public void GoToStage(int stage)
        {
            if (IsTransitioning) return;
            // For example, GoToStage(4) sets Stage to 3, and NextStageRoutine's increment brings
            // it to 4.
            Stage = stage - 1; // NextStage steps forward
            NextStage();
        }

        IEnumerator NextStageRoutine()
        {
            // Settle the inventory before the world tears down under it.
            EquipmentCombat.Inventory?.Transition();

            // Solo: a dead player does not advance. In co-op the level rebuilds anyway.
            if (!Coop.Active && Player.Instance != null && Player.Instance.Health.IsDead)
            {
                // The flag is cleared so a later request can still advance once the player is
                // alive again.
                IsTransitioning = false;
                yield break;
            }

            // The current load number is captured without bumping it, so a restart or menu trip
            // during the cover cancels this advance, but the advance never cancels them.
            int load = loads;
            GameManager.Instance.BeginTransition();

            var loading = LoadingScreen.Show(Character, PlaceName);
            yield return loading.Cover();
            // When overtaken, the flag is cleared and the old level is left for the newer load to
            // tear down.
            if (load != loads) { IsTransitioning = false; yield break; }

            // Stations are cleared before teardown and set up again for the new region after the
            // rebuild.
            RunEconomy.Instance?.ClearStations();

            Stage++;

            // Tear the old level down in an order that cannot leave a corpse
            // chasing a dying player, or a player standing in a dead arena.
            EnemySpawner.DespawnAll();
            RegionLifetime.Clear();
            // The loop walks a copy, so XpGem.Active can change during Discard without disturbing
            // the iteration.
            foreach (var gem in XpGem.Active.ToArray()) gem.Discard();
            // Pickups are found by type across the whole scene, not just under World.Root.
            foreach (var pickup in Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None))
                Object.Destroy(pickup.gameObject);
            // Only the stage object goes; the player, managers and World.Root stay for the next
            // stage.
            if (stageDirector != null) Object.Destroy(stageDirector.gameObject);

            // Waits one frame so the destroyed objects are gone before the new stage is built.
            yield return null;

            // The daily pins a per-stage stream, so the same seed walks the same waves.
            if (Coop.Active) Random.InitState(Coop.Seed * 31 + Stage * 7919);
            else if (DailyRun.Active) Random.InitState(DailyRun.Seed * 31 + Stage * 7919);

            // The stage is rebuilt with StageBuilder whatever arenaStyle the run began with.
            stageDirector = StageBuilder.Build(World.Root, Stage);

            var player = Player.Instance;
            if (player != null)
            {
                // The player lands on the start plus its co-op offset, while the checkpoint uses
                // the start without the offset.
                player.Controller.Teleport(stageDirector.playerStart + Coop.StartOffset(Coop.Active ? Coop.Session.LocalId : 0), 0f);
                player.Controller.SetCheckpoint(stageDirector.playerStart);

                // Companions follow, and the camera snaps back behind the player.
                RegionLifetime.RepositionCompanions(stageDirector.playerStart);
                if (Camera.main && Camera.main.TryGetComponent(out ThirdPersonCamera cam)) cam.SnapBehindTarget();

                // Heals by the full Max, which restores the player to full health.
                player.Health.Heal(player.Health.Max);
            }

            if (GameManager.Instance != null)
            {
                // The legendary pack is queued only for a living player, which in co-op may not be
                // the case here.
                GameManager.Instance.ResetForNewStage();
                // Stage clear reward: give the player a legendary pack.
                if (player != null && !player.Health.IsDead) GameManager.Instance.QueueUpgrade(49f, "LEGENDARY PACK!");
            }

            // The spawner is found by type because BuildRun keeps no reference to it.
            var spawner = Object.FindAnyObjectByType<EnemySpawner>();
            if (spawner != null) spawner.SpawnStartingEnemies();

            // Cleared before Settle, so a new advance can be requested while the loading screen is
            // still settling.
            IsTransitioning = false;

            // New region, so its stations are set up again.
            RunEconomy.Instance?.SetupRegion();

            if (Coop.Active) Coop.Session.OnRunBuilt();

            // Hold the fade until the new level has settled.
            yield return Settle(loading, load);
        }

        // ------------------------------------------------------------ pieces

        void BuildArena()
        {
            var root = new GameObject("Arena").transform;
            root.SetParent(World.Root);

            // Ground
            var ground = Prims.Make(PrimitiveType.Cube, Color.white, root, "Ground");
            // The ground is a 1-thick slab; centring it at y -0.5 puts its top at 0.
            ground.transform.localScale = new Vector3(arenaSize, 1f, arenaSize);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            // The third argument is arenaSize/8, which is 25 for the default 200.
            ground.GetComponent<Renderer>().sharedMaterial = Prims.CheckerMat(groundColorA, groundColorB, arenaSize / 8f);

            // HalfSize comes from the SetSquareBounds call made just before BuildArena.
            float h = World.HalfSize;
            for (int i = 0; i < 4; i++)
            {
                var wall = Prims.Make(PrimitiveType.Cube, pillarColor * 0.8f, root, "Wall");
                // Indices 0 and 1 give walls along X at z = ±(h+1); indices 2 and 3 give walls
                // along Z at x = ±(h+1).
                bool horizontal = i < 2;
                float sign = (i % 2 == 0) ? 1f : -1f;
                // A wall is 2 thick, so with h 100 its centre at 101 puts the inner face at 100;
                // the extra 2 in length closes the corners.
                wall.transform.localScale = horizontal
                    ? new Vector3(arenaSize + 2f, 8f, 2f)
                    : new Vector3(2f, 8f, arenaSize + 2f);
                wall.transform.position = horizontal
                    ? new Vector3(0f, 4f, sign * (h + 1f))
                    : new Vector3(sign * (h + 1f), 4f, 0f);
            }

            for (int i = 0; i < pillarCount; i++)
            {
                Vector3 p = RandomArenaPoint(12f);
                float height = Random.Range(2f, 7f);
                var pillar = Prims.Make(PrimitiveType.Cube, pillarColor, root, "Pillar");
                pillar.transform.localScale = new Vector3(Random.Range(2f, 5f), height, Random.Range(2f, 5f));
                // Each pillar is lifted by half its height so its base sits on the ground at y 0.
                pillar.transform.position = new Vector3(p.x, height * 0.5f, p.z);
                pillar.transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 90f), 0f);
            }

            for (int i = 0; i < rampCount; i++)
            {
                Vector3 p = RandomArenaPoint(12f);
                float slope = Random.Range(12f, 24f);
                float length = Random.Range(8f, 14f);
                var ramp = Prims.Make(PrimitiveType.Cube, rampColor, root, "Ramp");
                ramp.transform.localScale = new Vector3(4f, 0.4f, length);
                ramp.transform.rotation = Quaternion.Euler(-slope, Random.Range(0f, 360f), 0f);
                // Half the rise along the tilted length, less 0.1, sinks the low end just under
                // the ground; slope 20 and length 10 give 0.342*5 - 0.1, about 1.61.
                ramp.transform.position = new Vector3(p.x, Mathf.Sin(slope * Mathf.Deg2Rad) * length * 0.5f - 0.1f, p.z);
            }
        }

        Vector3 RandomArenaPoint(float keepClearOfCenter)
        {
            // Makes up to 20 tries inside a square of half-width HalfSize-6 (94 for 100),
            // accepting the first point farther than keepClearOfCenter from the centre.
            for (int tries = 0; tries < 20; tries++)
            {
                var candidate = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)) * (World.HalfSize - 6f);
                if (candidate.magnitude > keepClearOfCenter) return candidate;
            }
            // After 20 misses the point falls back to half the half-size along +X, e.g. (50, 0,
            // 0).
            return new Vector3(World.HalfSize * 0.5f, 0f, 0f);
        }

        Player BuildPlayer(Vector3 position)
        {
            var character = Character;
            var go = new GameObject("Player (" + character.Name + ")");
            go.transform.SetParent(World.Root);
            go.transform.position = position;
            go.layer = 2; // Ignore Raycast — the aim ray must never hit the player himself

            var cc = go.AddComponent<CharacterController>();
            cc.height = 2f;
            cc.radius = 0.5f;
            // A zero centre makes the 2-high capsule span from one unit below the object's
            // position to one unit above it.
            cc.center = Vector3.zero;
            cc.stepOffset = 0.55f;
            cc.slopeLimit = 50f;

            var modelRoot = new GameObject("Model").transform;
            // Passing false keeps the model at the player's local origin.
            modelRoot.SetParent(go.transform, false);
            character.BuildModel(modelRoot);

            var anim = modelRoot.gameObject.AddComponent<WalkAnimator>();
            anim.armAngle = character.ArmSwing;
            anim.armRestL = character.ArmRestL;
            anim.armRestR = character.ArmRestR;
            anim.swayAmount = character.Sway;

            var stats = go.AddComponent<PlayerStats>();
            // Each stat pair from the character becomes a base value before the other components
            // are added.
            foreach (var (stat, value) in character.Stats) stats.SetBase(stat, value);

            go.AddComponent<PlayerHealth>();
            go.AddComponent<PlayerHurtFeedback>();
            go.AddComponent<PlayerExperience>();
            go.AddComponent<WeaponInventory>();
            go.AddComponent<PlayerController>();
            go.AddComponent<SlideMomentum>();
            // AddComponent wakes each component as it is added, so Player and the kit come after
            // the pieces they sit beside.
            var player = go.AddComponent<Player>();
            player.HitRadius = character.HitRadius;
            // The kit type comes from the character and is cast to CharacterKit so its Definition
            // can be set.
            var kit = (CharacterKit)go.AddComponent(character.KitType);
            kit.Definition = character;

            return player;
        }

        void SetupCamera(Transform target)
        {
            var cam = Camera.main;
            // Without a tagged camera a new one is made and tagged MainCamera, so Camera.main
            // finds it from then on.
            if (cam == null)
            {
                var go = new GameObject("Main Camera");
                go.tag = "MainCamera";
                cam = go.AddComponent<Camera>();
                go.AddComponent<AudioListener>();
            }
            cam.farClipPlane = 500f;
            cam.fieldOfView = 60f;

            var tpc = cam.GetComponent<ThirdPersonCamera>();
            // An existing ThirdPersonCamera is reused across runs and given the new player as its
            // target.
            if (tpc == null) tpc = cam.gameObject.AddComponent<ThirdPersonCamera>();
            tpc.target = target;
            tpc.SnapBehindTarget();
        }

        static void EnsureLighting()
        {
            // Only build a sun if the scene does not already have one
            if (Object.FindAnyObjectByType<Light>() == null)
            {
                var sun = new GameObject("Sun").AddComponent<Light>();
                sun.type = LightType.Directional;
                sun.intensity = 1.1f;
                sun.shadows = LightShadows.Soft;
                sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            }

            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = new Color(0.7f, 0.8f, 0.9f);
            RenderSettings.fogStartDistance = 45f;
            RenderSettings.fogEndDistance = 140f;
        }
    }
}
